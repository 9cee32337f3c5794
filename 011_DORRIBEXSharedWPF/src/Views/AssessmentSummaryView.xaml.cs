/*
 * Makes the commentary column of the summary grid fill the leftover width when it can, and lets it
 * size to its content when it cannot. It also cancels edits of the Value column on rows that are
 * not editable.
 */
using System.Windows;
using System.Windows.Controls;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class AssessmentSummaryView : UserControl
    {
        public AssessmentSummaryView()
        {
            InitializeComponent();
        }

        private void SummaryGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Returns early if the named columns are not yet available.
            if (ColResult == null || ColValue == null || ColCommentary == null)
                return;

            double total = SummaryGrid.ActualWidth;
            if (total <= 0) return;

            // The vertical scroll bar width plus 4 pixels is reserved, so the star column does not
            // slide under a scroll bar.
            double scrollBarReserve = SystemParameters.VerticalScrollBarWidth + 4;

            // For example, a 600 width minus 150 and 100 for the other columns and 21 reserved
            // leaves 329; against a MinWidth of 200 that fits, so star sizing is used.
            double candidate = total
                - ColResult.ActualWidth
                - ColValue.ActualWidth
                - scrollBarReserve;

            bool fits = candidate >= ColCommentary.MinWidth;

            if (fits)
            {
                // The width is only reassigned when its kind changes, which avoids triggering a
                // relayout on every resize.
                if (!ColCommentary.Width.IsStar)
                    ColCommentary.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
            else
            {
                if (!ColCommentary.Width.IsAuto)
                    ColCommentary.Width = DataGridLength.Auto;
            }
        }

        // Only rows whose value is editable allow editing the Value column.
        private void SummaryGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column == ColValue
                && e.Row?.Item is AssessmentSummaryRowViewModel row
                && !row.IsValueEditable)
            {
                e.Cancel = true;
            }
        }
    }
}
