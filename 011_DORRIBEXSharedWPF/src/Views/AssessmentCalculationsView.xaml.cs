/*
 * Code-behind for a merged calculations grid. On every layout pass it sizes the grouped header
 * columns to match the data columns beneath them. It tracks which row the mouse is over and sends
 * that row's key to the view model for profile highlighting, and it blocks duration edits on rows
 * that do not allow them. The hover state is shared between the mouse-move and mouse-leave
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class AssessmentCalculationsView : UserControl
    {
        public AssessmentCalculationsViewModel ViewModel => (AssessmentCalculationsViewModel)DataContext;

        // Last key reported to the ViewModel, avoids re-highlighting on every
        // micro-movement within the same row.
        private string _lastHoveredRowKey;

        public AssessmentCalculationsView()
        {
            InitializeComponent();
        }

        // Sums each sub-panel's live column widths and pins the matching group
        // header column to the same width, so the headers track any user resize
        // or autosize of the data columns.
        private void MergedGrid_LayoutUpdated(object sender, System.EventArgs e)
        {
            // For example, data columns 120, 60 and 80 pixels wide give a sound group header 260
            // pixels wide.
            double soundWidth = ColCalculation.ActualWidth + ColLAeq.ActualWidth + ColDuration.ActualWidth;
            double correctionsWidth = ColCorrDuration.ActualWidth + ColCorrTonality.ActualWidth + ColCorrImpulsivity.ActualWidth + ColCorrManual.ActualWidth;
            double ratingLevelWidth = ColLA90.ActualWidth + ColLAr.ActualWidth;

            SetColumnWidth(GroupSpecificSoundColumn, soundWidth);
            SetColumnWidth(GroupCorrectionsColumn, correctionsWidth);
            SetColumnWidth(GroupRatingLevelColumn, ratingLevelWidth);
        }

        private static void SetColumnWidth(System.Windows.Controls.ColumnDefinition column, double width)
        {
            // Widths at or below zero are clamped to 0, since a negative pixel length is invalid.
            double newWidth = width > 0 ? width : 0;
            // Setting Width invalidates the grid's layout, which raises LayoutUpdated again;
            // skipping unchanged widths lets that cycle settle instead of repeating.
            if (column.Width.IsAbsolute && column.Width.Value == newWidth)
                return;
            column.Width = new GridLength(newWidth, GridUnitType.Pixel);
        }

        private void MergedGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // The key is null when the pointer is not over a data row, for example over a header,
            // so the view model is told to clear its highlight.
            string key = GetRowKeyUnderMouse(e.OriginalSource as DependencyObject);
            if (key == _lastHoveredRowKey)
                return;

            _lastHoveredRowKey = key;
            ViewModel?.HighlightCalculationInProfile(key);
        }

        private void MergedGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Nothing is sent if no row is highlighted, which avoids a redundant clear call.
            if (_lastHoveredRowKey == null)
                return;

            _lastHoveredRowKey = null;
            ViewModel?.HighlightCalculationInProfile(null);
        }

        // Block edits of the Duration column for rows whose duration is not editable.
        private void MergedGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column == ColDuration
                && e.Row?.Item is AssessmentCalculationRowViewModel row
                && !row.IsDurationEditable)
            {
                e.Cancel = true;
            }
        }

        private static string GetRowKeyUnderMouse(DependencyObject source)
        {
            // The event source is usually a cell's inner element, so the method walks up the
            // visual tree until it reaches the containing row.
            while (source != null && !(source is DataGridRow))
                source = VisualTreeHelper.GetParent(source);

            return (source as DataGridRow)?.DataContext is AssessmentCalculationRowViewModel row
                ? row.RowKey
                : null;
        }
    }
}
