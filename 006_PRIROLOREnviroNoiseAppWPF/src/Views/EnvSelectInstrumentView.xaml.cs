/*
 * Drives a window for choosing an instrument to import from. It pairs a SelectInstrumentViewModel,
 * created as the DataContext, with an import view model that is either passed in or built through
 * the MvvmCross container. The window answers view-model events with UI: a permission box, a
 * status box, a password dialog and a list of measurements that cannot be imported. Handlers are
 * hooked during construction and unhooked in OnClosing, and both view models are told when the
 * view appears and disappears.
 */
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

namespace PRIROLOR.EnviroNoiseApp.WPF.Views
{
    public partial class EnvSelectInstrumentView : BKWindow
    {
        /// <summary>
        /// Holds the most recently constructed instance, set in Initialize; a later window replaces
        /// it.
        /// </summary>
        public static EnvSelectInstrumentView EnvSelectInstrumentViewWindow { get; set; }

        /// <summary>
        /// Casts DataContext on every access, so it is only valid while DataContext holds the
        /// SelectInstrumentViewModel set in Initialize.
        /// </summary>
        public SelectInstrumentViewModel ViewModel => (SelectInstrumentViewModel)DataContext;

        public EnvImportViewModel ImportViewmodel { get; set; }

        public EnvSelectInstrumentView(EnvImportViewModel importMeasurementsViewModel)
        {
            // Must be assigned before Initialize, whose DataContext assignment fires the handler
            // that hooks this view model's CannotImportMeasurement event; if it were still null
            // that hook would be skipped.
            ImportViewmodel = importMeasurementsViewModel;

            InitializeComponent();
            Initialize();

            Icon = ImageHelper.InvertImage(BKIcons.Import);
        }

        public EnvSelectInstrumentView()
        {
            // Built through the container before Initialize, for the same reason as in the other
            // constructor.
            ImportViewmodel = Mvx.IoCProvider.IoCConstruct<EnvImportViewModel>();

            InitializeComponent();
            Initialize();

            Icon = ImageHelper.InvertImage(BKIcons.Import);
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            EnvSelectInstrumentViewWindow = this;
            // Subscribed before DataContext is set, so this first assignment already raises
            // DataContextChanged and wires the import warning.
            DataContextChanged += ImportMeasurementsWindow_DataContextChanged;
            DataContext = Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();


            // Removing each handler before adding it keeps it attached at most once.
            ViewModel.NeedUploadPermission -= ViewModel_NeedUploadPermission;
            ViewModel.NeedUploadPermission += ViewModel_NeedUploadPermission;

            ViewModel.ShowStatusMessagebox -= ViewModelShowStatusMessagebox;
            ViewModel.ShowStatusMessagebox += ViewModelShowStatusMessagebox;

            ViewModel.NeedPassword -= ViewModel_NeedPassword;
            ViewModel.NeedPassword += ViewModel_NeedPassword;

            // Both view models are signalled only after their events are wired, so events raised
            // while appearing reach this window.
            ViewModel.ViewAppeared();
            ImportViewmodel.ViewAppeared();

            Loaded += (s, e) =>
            {
            };
        }


        /// <summary>
        /// Shows the rejection message box.
        /// </summary>
        /// <param name="sender">The view model.</param>
        /// <param name="e">The event data holding the measurements.</param>
        private void ShowCannotImportMeasurement(object sender, CannotImportEventArgs e)
        {
            var viewModel = (BaseViewModel)sender;


            // Messagebox-text.
            var measurementsMessage = "";

            // Each measurement adds a space, the localised abbreviation, Item1, and Item2 in the
            // current culture, then a comma. For example, two entries give " {abbr}3 {a}, {abbr}5
            // {b},", and the next two lines turn the final comma into a period.
            e.Measurements.ForEach(m => measurementsMessage += $" {viewModel.GetText("MeasurementAbbreviation")}{m.Item1} {m.Item2.ToString(CultureInfo.CurrentCulture)},");
            measurementsMessage = measurementsMessage.Remove(measurementsMessage.Length - 1);
            measurementsMessage += ".";

            // Shows the box through the main window's dispatcher with BeginInvoke, so it runs on
            // that UI thread and this handler returns before the box appears.
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            window.Dispatcher.BeginInvoke(() =>
                    EnvMessageBox.Show(this, viewModel.GetText("CannotImportMeasurement") + measurementsMessage, viewModel.GetText("Warning"), MessageBoxButton.OK, BKMessageBoxIcons.Warning)
                );
        }

        /// <summary>
        /// Imports the measurements window data context changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void ImportMeasurementsWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ImportViewmodel != null)
            {
                // Removing before adding keeps a single subscription however often DataContext
                // changes.
                ImportViewmodel.CannotImportMeasurement -= ShowCannotImportMeasurement;
                ImportViewmodel.CannotImportMeasurement += ShowCannotImportMeasurement;
            }
        }


        /// <summary>
        /// Viewmodels the show statusmessagebox.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="StatusBoxEventArgs"/> instance containing the event data.</param>
        private void ViewModelShowStatusMessagebox(object sender, StatusBoxEventArgs e)
        {
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            // The icon follows e.Success: OK on success, Error otherwise.
            window.Dispatcher.BeginInvoke(() =>
                EnvMessageBox.Show(this, e.Message, e.Title, MessageBoxButton.OK, e.Success ? BKMessageBoxIcons.OK : BKMessageBoxIcons.Error, MessageBoxResult.OK)
            );
        }

        private void ViewModel_NeedUploadPermission(object sender, NeedUploadPermissionEventArgs e)
        {
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            window.Dispatcher.BeginInvoke(() =>
                    {
                        // No is the default answer, and any result other than Yes leaves the logs
                        // unsent.
                        var result = EnvMessageBox.Show(this, string.Format(ViewModel["UploadLogsPermission"], e.Path), ViewModel["Warning"], MessageBoxButton.YesNo, BKMessageBoxIcons.Question, MessageBoxResult.No);

                        if (result != MessageBoxResult.Yes)
                            return;
                        // The upload runs inside the dispatched callback and is waited on there;
                        // its bool result is not used.
                        Task<bool> t = ViewModel.UploadLogsAsync(e.SerialNumber, e.Files);
                        t.Wait();
                    }
                );
        }

        /// <summary>
        /// Runs synchronously on the thread that raises the event, so the view model sees
        /// NewPassword and NewPasswordSet once the raise returns.
        /// </summary>
        private void ViewModel_NeedPassword(object sender, EventArgs e)
        {


            var passwordView = new PasswordView(this);
            var dialogResult = passwordView.ShowDialog();

            // ShowDialog yields null or false when the dialog is cancelled or closed. Only true
            // copies the new password, and the password is written before the flag.
            if (dialogResult != null && dialogResult.Value)
            {

                ViewModel.NewPassword = passwordView.ViewModel.NewPassword;
                ViewModel.NewPasswordSet = true;
            }

            else
            {
                ViewModel.NewPasswordSet = false;
            }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Window.Closing" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.ComponentModel.CancelEventArgs" /> that contains the event data.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Both view models are told first, then the base raises Closing, and the handlers
            // hooked during construction are removed last.
            ViewModel.ViewDisappeared();
            ImportViewmodel.ViewDisappeared();

            base.OnClosing(e);

            ImportViewmodel.CannotImportMeasurement -= ShowCannotImportMeasurement;

            ViewModel.NeedUploadPermission -= ViewModel_NeedUploadPermission;
            ViewModel.ShowStatusMessagebox -= ViewModelShowStatusMessagebox;
            ViewModel.NeedPassword -= ViewModel_NeedPassword;
        }
    }
}
