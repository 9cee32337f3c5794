using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class SidebarNotesView
    {
        public SidebarNotesView()
        {
            InitializeComponent();
            NoteListView.SelectionChanged += NoteListView_SelectionChanged;
        }

        private void NoteListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model marks and reports the notes now selected in the list.
            (DataContext as NotesViewModel)?.SelectionChangedCommand.Execute(NoteListView.SelectedItems);

            // RemovedItems-only changes, such as clearing the selection, need no scrolling.
            if (e.AddedItems.Count > 0)
            {
                // Ensures the selected item stays within view
                NoteListView.ScrollIntoView(e.AddedItems[0]);
            }
        }

        private void PART_NoteContent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && sender is TextBox textBox && textBox.IsFocused)
            {
                // Clears keyboard focus first so LostFocus fires and the box returns to read-only.
                // Focus then moves to the previous element.
                Keyboard.ClearFocus();
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
        }

        private void PART_NoteContent_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // We want to allow the NotesTextBox text to be copyable
            // Therefore, toggle its IsReadOnly to false before it handles focus internally and enables editing
            if (sender is BKTextBox textBox)
            {
                // Runs in the preview phase, before the text box handles the click. That makes the
                // text editable for this focus, while read-only still allows selecting and
                // copying.
                textBox.IsReadOnly = false;
                textBox.Focus();
            }
        }

        private void PART_NoteContent_LostFocus(object sender, RoutedEventArgs e)
        {
            // Every loss of focus ends editing, so a note is editable only while focused.
            if (sender is BKTextBox textBox)
                textBox.IsReadOnly = true;
        }
    }
}
