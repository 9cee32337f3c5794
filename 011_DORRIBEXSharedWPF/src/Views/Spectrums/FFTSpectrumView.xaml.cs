/*
 * Shows or hides two optional side panels of MainGrid, a cursor table and a tone table, each with
 * its own splitter, by removing and reinserting the grid's column definitions. The view waits for
 * its first FFTSpectrumViewModel data context and then listens to that model's PropertyChanged.
 * The first notification of any kind records the original columns and trims the layout to match
 * the current CursorTableToggled and Tones values. Later notifications for those two properties
 * insert or remove the matching column pair and renumber Grid.Column on the elements that move.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.WPF.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for FFTSpectrumView.xaml
    /// </summary>
    public partial class FFTSpectrumView : UserControl
    {
        /// <summary>
        /// Stays null until a data context of this type arrives.
        /// </summary>
        public FFTSpectrumViewModel FFTSpectrumViewModel { get; set; }
        public FFTSpectrumView()
        {
            InitializeComponent();
            DataContextChanged += FFTSpectrumViewDataContextChanged;
        }

        /// <summary>
        /// Only the first FFTSpectrumViewModel that becomes the data context is tracked: once one
        /// is found, the handler unsubscribes itself, so later data context changes do not rewire
        /// PropertyChanged.
        /// </summary>
        private void FFTSpectrumViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FFTSpectrumViewModel = DataContext as FFTSpectrumViewModel;
            if (FFTSpectrumViewModel != null)
            {
                DataContextChanged -= FFTSpectrumViewDataContextChanged;
                FFTSpectrumViewModel.PropertyChanged += FFTSpectrumViewModelPropertyChanged;
            }
        }

        /// <summary>
        /// Snapshot of MainGrid's original column definitions, indexed as declared in XAML, so that
        /// removed columns can be reinserted later; it is null until the first property
        /// notification.
        /// </summary>
        private BKColumnDefinition[] _columnDefinitions;
        private void FFTSpectrumViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Initialize
            if (_columnDefinitions == null)
            {
                _columnDefinitions = new BKColumnDefinition[MainGrid.ColumnDefinitions.Count];
                for (var i = 0; i < MainGrid.ColumnDefinitions.Count; i++)
                {
                    _columnDefinitions[i] = MainGrid.ColumnDefinitions[i] as BKColumnDefinition;
                }
                // Tone columns 3 and 4 are removed before cursor columns 1 and 2, and each pair
                // highest index first, so the indexes still waiting to be removed keep pointing at
                // the intended columns.
                if (!FFTSpectrumViewModel.Tones)
                {
                    MainGrid.ColumnDefinitions.RemoveAt(4);
                    MainGrid.ColumnDefinitions.RemoveAt(3);

                    // Index 100 lies past every remaining column, which parks the hidden splitter
                    // and table outside the live layout.
                    SplitterToneTable.SetValue(Grid.ColumnProperty, 100);
                    ToneTable.SetValue(Grid.ColumnProperty, 100);

                    toneTableView.Visibility = Visibility.Collapsed;
                    SplitterToneTable.Visibility = Visibility.Collapsed;
                }
                if (!FFTSpectrumViewModel.CursorTableToggled)
                {
                    MainGrid.ColumnDefinitions.RemoveAt(2);
                    MainGrid.ColumnDefinitions.RemoveAt(1);

                    SplitterCursorTable.SetValue(Grid.ColumnProperty, 100);
                    CursorTable.SetValue(Grid.ColumnProperty, 100);

                    cursorTableView.Visibility = Visibility.Collapsed;
                    SplitterCursorTable.Visibility = Visibility.Collapsed;
                }
                // The trimmed layout already reflects this change, so it is not applied again.
                return;
            }
            if (e.PropertyName == "CursorTableToggled")
            {
                if (FFTSpectrumViewModel.CursorTableToggled)
                {
                    CursorTable.MinWidth = 200;
                    cursorTableView.Visibility = Visibility.Visible;
                    SplitterCursorTable.Visibility = Visibility.Visible;
                    MainGrid.ColumnDefinitions.Insert(1, _columnDefinitions[1]);
                    MainGrid.ColumnDefinitions.Insert(2, _columnDefinitions[2]);
                    SplitterCursorTable.SetValue(Grid.ColumnProperty, 1);
                    CursorTable.SetValue(Grid.ColumnProperty, 2);
                    // The tone pair sits after the cursor pair, so inserting two columns ahead of
                    // it moves its index up by two; the hide branch moves it back down by two.
                    SplitterToneTable.SetValue(Grid.ColumnProperty, (int)SplitterToneTable.GetValue(Grid.ColumnProperty) + 2);
                    ToneTable.SetValue(Grid.ColumnProperty, (int)ToneTable.GetValue(Grid.ColumnProperty) + 2);
                }
                else
                {
                    // Clearing MinWidth means the hidden table no longer holds a minimum width of
                    // 200.
                    CursorTable.MinWidth = 0;
                    cursorTableView.Visibility = Visibility.Collapsed;
                    SplitterCursorTable.Visibility = Visibility.Collapsed;
                    MainGrid.ColumnDefinitions.RemoveAt(2);
                    MainGrid.ColumnDefinitions.RemoveAt(1);
                    SplitterCursorTable.SetValue(Grid.ColumnProperty, 100);
                    CursorTable.SetValue(Grid.ColumnProperty, 100);
                    SplitterToneTable.SetValue(Grid.ColumnProperty, (int)SplitterToneTable.GetValue(Grid.ColumnProperty) - 2);
                    ToneTable.SetValue(Grid.ColumnProperty, (int)ToneTable.GetValue(Grid.ColumnProperty) - 2);
                }
            }
            else if (e.PropertyName == "Tones")
            {
                // The tone pair goes right after column 0 and, when it is shown, the cursor pair.
                // With the cursor table visible the splitter lands in column 3 and the table in
                // column 4; otherwise they land in 1 and 2.
                var offset = FFTSpectrumViewModel.CursorTableToggled ? 3 : 1;
                if (FFTSpectrumViewModel.Tones)
                {
                    ToneTable.MinWidth = 200;
                    toneTableView.Visibility = Visibility.Visible;
                    SplitterToneTable.Visibility = Visibility.Visible;
                    MainGrid.ColumnDefinitions.Insert(offset, _columnDefinitions[3]);
                    MainGrid.ColumnDefinitions.Insert(offset + 1, _columnDefinitions[4]);
                    SplitterToneTable.SetValue(Grid.ColumnProperty, offset);
                    ToneTable.SetValue(Grid.ColumnProperty, offset + 1);
                }
                else
                {
                    ToneTable.MinWidth = 0;
                    toneTableView.Visibility = Visibility.Collapsed;
                    SplitterToneTable.Visibility = Visibility.Collapsed;
                    // offset + 1 is removed before offset, so the second removal still targets the
                    // splitter column.
                    MainGrid.ColumnDefinitions.RemoveAt(offset + 1);
                    MainGrid.ColumnDefinitions.RemoveAt(offset);
                    SplitterToneTable.SetValue(Grid.ColumnProperty, 100);
                    ToneTable.SetValue(Grid.ColumnProperty, 100);
                }
            }
        }
    }
}
