/*
 * Dialog code-behind that carries out UploadProjectViewModel requests in the WPF UI. It shows
 * status message boxes, runs a password prompt and writes the result back, and closes itself when
 * the view model sets a DialogResult. It also handles instrument list selection, F1 help and a
 * static-IP dialog. The view model is passed in, and the view both reads it and writes to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    using DORRIBEX.Shared.Core.Services;

    /// <summary>
    /// Interaction logic for UploadProjectView.xaml
    /// </summary>
    public partial class UploadProjectView : BKDialog
    {
        private IHelpService _helpService;
        private readonly UploadProjectViewModel ViewModel;

        public UploadProjectView(UploadProjectViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;
            InitializeComponent();
            Loaded += DialogLoaded;
            Unloaded += UploadProjectView_Unloaded;
            KeyDown += UploadProjectViewKeyDown;
            _helpService = Mvx.IoCProvider.Resolve<IHelpService>();
            // Each handler is removed before it is added, so this view's handler is attached at
            // most once.
            ViewModel.ShowStatusMessagebox -= ViewModelShowStatusMessagebox;
            ViewModel.ShowStatusMessagebox += ViewModelShowStatusMessagebox;
            ViewModel.NeedPassword -= ViewModel_NeedPassword;
            ViewModel.NeedPassword += ViewModel_NeedPassword;
            // A non-null view model DialogResult is copied to the window, and setting DialogResult
            // closes a WPF window shown with ShowDialog. A null value leaves the dialog open.
            ViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UploadProjectViewModel.DialogResult) && ViewModel.DialogResult != null) DialogResult = ViewModel.DialogResult; };
        }

        #region EventHandler
        private void UploadProjectView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Tells the view model the dialog is gone once this control is unloaded.
            ViewModel.Closed();
        }

        private void UploadProjectViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1) _helpService.ShowHelp(HelpIdEnums.BAP_upload);
        }

        private void ViewModelShowStatusMessagebox(object sender, StatusBoxEventArgs e)
        {
            // The box is queued on the main window's dispatcher, so it runs on that window's UI
            // thread and the handler returns without waiting for the user. The box is owned by
            // this dialog, and e.Success picks the OK icon over the warning icon.
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            window.Dispatcher.BeginInvoke((Action)(() =>
            {
                EnvMessageBox.Show(
                    this,
                    e.Message,
                    e.Title,
                    MessageBoxButton.OK,
                    e.Success ? BKMessageBoxIcons.OK : BKMessageBoxIcons.Warning,
                    MessageBoxResult.OK);
            }));
        }

        /// <summary>
        /// Shows the password dialog modally as a child of this dialog. A true result copies the
        /// entered password and sets NewPasswordSet. Cancel or close sets NewPasswordSet to false
        /// and leaves NewPassword as it was. If an exception is thrown, both properties stay
        /// untouched.
        /// </summary>
        private void ViewModel_NeedPassword(object sender, EventArgs e)
        {
            try
            {
                var passwordView = new PasswordView(this);
                if (passwordView.ShowDialog() == true)
                {
                    ViewModel.NewPassword = passwordView.ViewModel.NewPassword;
                    ViewModel.NewPasswordSet = true;
                }
                else
                {
                    ViewModel.NewPasswordSet = false;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion EventHandler

        private void DialogLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooking first means the icon inversion below runs only once, even if Loaded is
            // raised again.
            Loaded -= DialogLoaded;

            // The window icon is inverted in every theme; the two add icons are inverted only in
            // dark mode.
            Icon = Helpers.ImageHelper.InvertImage(Icon);
            if (BKApp.IsInDarkMode)
            {
                AddIcon.Source = Helpers.ImageHelper.InvertImage(AddIcon.Source);
                AddSLMIcon.Source = Helpers.ImageHelper.InvertImage(AddSLMIcon.Source);
            }
            // The menu header text comes from the view model's indexer, keyed by
            // AddInstrumentFromIP.
            if (DataContext is UploadProjectViewModel vm)
                _addInstrument.Header = vm["AddInstrumentFromIP"];
        }

        #region ListView Events
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not UploadProjectViewModel vm) return;
            if (sender is not ListViewItem item) return;
            var instrument = item.Content as DorribexInstrumentInformation;
            if (instrument == null) return;
            // Runs in the preview event, before the ListView changes its own selection. Clicking
            // an already selected item with Ctrl or Shift held yields null: SelectedInstrument is
            // cleared and the command is skipped. Any other click selects the clicked instrument
            // and runs SelectedInstrumentChangedCommand.
            DorribexInstrumentInformation selectedInstrument =
                    !(item.IsSelected &&
                    (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
                    ? instrument : null;
            vm.SelectedInstrument = selectedInstrument;
            if (selectedInstrument != null) vm.SelectedInstrumentChangedCommand.Execute(selectedInstrument);
        }

        private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (DataContext is not UploadProjectViewModel vm) return;
            // Enter runs the command again for the current SelectedInstrument, which is null after
            // a Ctrl or Shift click cleared it.
            vm.SelectedInstrumentChangedCommand.Execute(vm.SelectedInstrument);
        }
        #endregion

        private void AddStatic_Click(object sender, RoutedEventArgs e)
        {
            // The static-IP dialog is shown modally with this dialog as owner; its result is not
            // read here.
            var view = new AddStaticIpView(this);
            view.ShowDialog();
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left click toggles AddStaticContextMenu between open and closed.
            if (e.ChangedButton == MouseButton.Left) AddStaticContextMenu.IsOpen = !AddStaticContextMenu.IsOpen;
        }
    }
}
