/*
 * Relays grid edits in the marker settings to MarkerSettingsViewModel. A type selection change is
 * forwarded only when one item replaced another. Name text is committed when the text box loses
 * focus, unless Escape was the last key pressed in it. Keyboard focus toggles the view model's
 * IsEditing flag.
 */
namespace PRIROLOR.BuildingAcoustics.WPF.Views
{
    using System.Windows.Controls;
    using System.Windows.Input;
    using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
    using PRIROLOR.Platform.Presentation.WPFStyles;

    /// <summary>
    /// Interaction logic for MarkerSettingsView.xaml
    /// </summary>
    public partial class MarkerSettingsView : UserControl
    {
        /// <summary>
        /// True when the last key pressed in the text box was Escape; any other key clears it.
        /// </summary>
        private bool _isEscaped;

        public MarkerSettingsView()
        {
            InitializeComponent();
        }

        private void PART_Text_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var currentColumn = _grid.CurrentColumn;

            // Filters out selection events that are not one-for-one swaps. For example, an initial
            // fill with one added and zero removed items is ignored, while picking a new type (1
            // added, 1 removed) is forwarded.
            if (currentColumn == null || e.AddedItems.Count != 1 || e.RemovedItems.Count != 1)
                return;

            (DataContext as MarkerSettingsViewModel)?.TypeChanged(_grid, e.AddedItems[0]);
        }

        /// <summary>
        /// The name is committed unless editing ended with Escape; IsEditing is cleared in both
        /// cases.
        /// </summary>
        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is BKTextBox textbox)
            {
                if (!_isEscaped)
                {
                    (DataContext as MarkerSettingsViewModel)?.NameChanged(_grid, textbox.Text);
                }
            }

            (DataContext as MarkerSettingsViewModel).IsEditing = false;
        }

        /// <summary>
        /// PreviewKeyDown runs before the text box handles the key, so the flag is set before any
        /// focus loss that the key causes.
        /// </summary>
        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _isEscaped = true;
            }
            else
            {
                _isEscaped = false;
            }
        }

        /// <summary>
        /// Marks the view model as editing while the text box has focus.
        /// </summary>
        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (DataContext as MarkerSettingsViewModel).IsEditing = true;
        }
    }
}
