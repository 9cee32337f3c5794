/*
 * Code-behind for the instrument selection list. On load it wires up the SelectInstrumentViewModel
 * found in the DataContext. It offers two ways to add a device: a static-IP dialog, and a folder
 * picker whose path becomes a StaticHostMessage. List clicks and Enter presses become
 * SelectedInstrumentChangedCommand calls. The view model's ChangeUiEnabled event enables or
 * disables the whole hosting BKWindow, which is found by walking up the visual tree.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Converters;
using DORRIBEX.Shared.WPF.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SelectInstrumentUserControl.xaml
    /// </summary>
    public partial class SelectInstrumentUserControl : UserControl
    {
        public SelectInstrumentUserControl()
        {
            InitializeComponent();

            // Removing before adding guarantees a single Loaded subscription.
            Loaded -= SelectInstrumentUserControl_Loaded;
            Loaded += SelectInstrumentUserControl_Loaded;

            if (BKApp.IsInDarkMode)
            {
                AddIcon.Source = ImageHelper.InvertImage( BKIcons.Add);
                AddSLMIcon.Source = ImageHelper.InvertImage(BKIcons.AddSLM);
                AddNASIcon.Source = ImageHelper.InvertImage(BKIcons.Folder);
            }
        }

        private void SelectInstrumentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is SelectInstrumentViewModel vm)
            {
                // Loaded can fire more than once, so unsubscribing first keeps a single
                // ChangeUiEnabled handler on the view model.
                vm.ChangeUiEnabled -= Vm_ChangeUiEnabled;
                vm.ChangeUiEnabled += Vm_ChangeUiEnabled;

                // Menu headers are read through the view model's string indexer by key.
                _addInstrument.Header = vm["AddInstrumentFromIP"];
                _addNAS.Header = vm["AddNAS"];
            }
        }

        private void Vm_ChangeUiEnabled(object? sender, bool e)
        {
            // viene chiamato da un altro thread per cui usiamo Dispatcher per invocare la stessa l'azione
            Dispatcher.Invoke(() =>
            {
                // If the control has no BKWindow ancestor, the event changes nothing.
                if (FindParent<BKWindow>(this) is { } win)
                    win.IsEnabled = e;
            });
        }

        private void AddStatic_Click(object sender, RoutedEventArgs e)
        {
            var win = FindParent<BKWindow>(this);
            // The window found may be null when the control sits outside a BKWindow; it is passed
            // as the owner regardless.
            AddStaticIpView view = new(win);
            view.ShowDialog();
        }

        // Trova il parent di tipo specificato
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Recurses one parent at a time and returns the nearest matching ancestor, never the
            // starting element itself, or null at the tree root.
            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent is T parentWithType)
                return parentWithType;
            else if (parent is null)
                return null;
            else
                return FindParent<T>(parent);
        }

        private void AddNas_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                ValidateNames = false,
                InitialDirectory = "::{20d04fe0-3aea-1069-a2d8-08002b30309d}"    //"This PC" shell folder
            };

            var showDialog = dialog.ShowDialog();
            if (showDialog == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                if (DataContext as SelectInstrumentViewModel  is { } vm  && Uri.TryCreate(dialog.FolderName,UriKind.Absolute,out Uri? hostname))
                    vm.OnNewStaticDevice(new StaticHostMessage(this) { IpHostName = hostname });
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left click toggles the add-device menu; a second click closes it.
            if(e.ChangedButton == MouseButton.Left)
                AddStaticContextMenu.IsOpen = !AddStaticContextMenu.IsOpen;
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is SelectInstrumentViewModel vm
                && sender is ListViewItem listViewItem
                && listViewItem.Content is DorribexInstrumentInformation strument)
            {
                // Ctrl- or Shift-clicking an item that is already selected clears the selection
                // (null). Any other click, including a plain click on the selected item, selects
                // the clicked instrument.
                DorribexInstrumentInformation? newInstrumentSelection = (listViewItem.IsSelected
                                                                    && (Keyboard.IsKeyDown(Key.LeftCtrl)
                                                                        || Keyboard.IsKeyDown(Key.RightCtrl)
                                                                        || Keyboard.IsKeyDown(Key.LeftShift)
                                                                        || Keyboard.IsKeyDown(Key.RightShift)))
                                                                         ? null
                                                                         : strument;

                // The property is set before the command runs, so the command sees the new
                // selection.
                vm.SelectedInstrument = newInstrumentSelection;

                // A cleared selection is reported as an empty collection, and a chosen one as a
                // one-element collection.
                if (newInstrumentSelection is not null)
                    vm.SelectedInstrumentChangedCommand.Execute([newInstrumentSelection]);
                else
                    vm.SelectedInstrumentChangedCommand.Execute([]);

            }
        }
        private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled here; every other key passes through untouched.
            if (e.Key != Key.Enter || DataContext is not SelectInstrumentViewModel vm)
                return;

            // Re-sends the current selection, which may be null, as a one-element collection.
            vm.SelectedInstrumentChangedCommand.Execute([vm.SelectedInstrument]);
        }
    }
}
