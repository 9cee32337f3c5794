/*
 * Forwards edits in a marker grid to MarkerSettingsViewModel. It passes type selections and
 * committed names, and sets IsEditing while the text box has focus. A name is not committed when
 * Escape was the last key pressed.
 */
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Views;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.EnviroNoiseApp.WPF.Views
{
    public partial class MarkerSettingsView : UserControl
    {
        private bool _isEscaped;

        public MarkerSettingsView()
        {
            InitializeComponent();
        }

        private void PART_Text_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections without a current grid column and any change that does not swap
            // exactly one item for one, such as the first selection.
            if (_grid.CurrentColumn == null ||
                e.AddedItems.Count != 1 ||
                e.RemovedItems.Count != 1) return;

            (DataContext as MarkerSettingsViewModel)?.TypeChanged(_grid, e.AddedItems[0]);
        }

        private void PART_Text_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var text = sender as BKTextBox;

            // IsEditing is cleared whether or not the name was committed.
            if (text != null && !_isEscaped)
                (DataContext as MarkerSettingsViewModel)?.NameChanged(_grid, text.Text);
            (DataContext as MarkerSettingsViewModel).IsEditing = false;
        }

        private void PART_Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Holds only the latest key, so any later key clears it.
            _isEscaped = e.Key == Key.Escape;
        }

        private void PART_Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (DataContext as MarkerSettingsViewModel).IsEditing = true;
        }
    }
}
