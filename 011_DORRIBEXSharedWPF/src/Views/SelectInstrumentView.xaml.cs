/*
 * Runs an instrument selection window alongside an import view model. Construction loads the
 * layout, creates a fresh SelectInstrumentViewModel through MvvmCross IoC as the DataContext,
 * subscribes to its three events and tells both view models the view appeared. Closing tells both
 * that the view disappeared. The status and upload-permission handlers show their message boxes
 * through the main window's dispatcher. The password handler opens a modal dialog and writes the
 * outcome back to the view model.
 */
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;
using System;
using System.Windows;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for SelectInstrumentView.xaml
    /// </summary>
    public partial class SelectInstrumentView : BKWindow
    {
        /// <summary>
        /// Casts DataContext on each access, so it is only usable once Initialize has assigned it.
        /// </summary>
        public SelectInstrumentViewModel ViewModel => (SelectInstrumentViewModel)DataContext;

        public ImportMeasurementViewModelWpf ImportViewmodel { get; set; }

        public SelectInstrumentView(ImportMeasurementViewModelWpf importMeasurementsViewModel)
        {
            // Must be set before Initialize, which calls ImportViewmodel.ViewAppeared().
            ImportViewmodel = importMeasurementsViewModel;
            InitializeComponent();
            Initialize();
            Icon = ImageHelper.InvertImage(BKIcons.Import);
        }

        public SelectInstrumentView()
        {
            // Without a caller-supplied import view model, a new one is built through IoC.
            ImportViewmodel = Mvx.IoCProvider.IoCConstruct<ImportMeasurementViewModelWpf>();
            InitializeComponent();
            Initialize();
            Icon = ImageHelper.InvertImage(BKIcons.Import);
        }

        void Initialize()
        {
            DataContext = Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();
            // Removing each handler before adding it keeps it attached once per view model.
            ViewModel.NeedUploadPermission -= ViewModel_NeedUploadPermission;
            ViewModel.NeedUploadPermission += ViewModel_NeedUploadPermission;
            ViewModel.ShowStatusMessagebox -= ViewModelShowStatusMessagebox;
            ViewModel.ShowStatusMessagebox += ViewModelShowStatusMessagebox;
            ViewModel.NeedPassword -= ViewModel_NeedPassword;
            ViewModel.NeedPassword += ViewModel_NeedPassword;
            // Runs after the subscriptions, so events raised during appearance already reach the
            // handlers.
            ViewModel.ViewAppeared();
            ImportViewmodel.ViewAppeared();
        }

        private void ViewModelShowStatusMessagebox(object sender, StatusBoxEventArgs e)
        {
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            // BeginInvoke queues the box on the main window's UI thread and returns at once, so
            // the event may come from any thread.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                EnvMessageBox.Show(this, e.Message, e.Title, MessageBoxButton.OK, e.Success ? BKMessageBoxIcons.OK : BKMessageBoxIcons.Error, MessageBoxResult.OK);
            }));
        }

        private void ViewModel_NeedUploadPermission(object sender, NeedUploadPermissionEventArgs e)
        {
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Takes the localized text from the view model indexer and inserts e.Path. The
                // default button is No.
                var result = EnvMessageBox.Show(this, string.Format(ViewModel["UploadLogsPermission"], e.Path), ViewModel["Warning"], MessageBoxButton.YesNo, BKMessageBoxIcons.Question, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    var task = ViewModel.UploadLogsAsync(e.SerialNumber, e.Files);
                    // Blocks this dispatched callback until the upload finishes.
                    task.Wait();
                }
            }));
        }

        private void ViewModel_NeedPassword(object sender, EventArgs e)
        {
            var win = new PasswordView(Owner);
            // ShowDialog returns a nullable bool, so both false and null take the else branch.
            if (win.ShowDialog() == true)
            {
                ViewModel.NewPassword = win.ViewModel.NewPassword;
                ViewModel.NewPasswordSet = true;
            }
            else
            {
                ViewModel.NewPasswordSet = false;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Both view models are notified before base closing logic runs.
            ViewModel.ViewDisappeared();
            ImportViewmodel.ViewDisappeared();
            base.OnClosing(e);
        }
    }
}
