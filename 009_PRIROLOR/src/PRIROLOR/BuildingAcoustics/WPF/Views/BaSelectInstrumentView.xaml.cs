/*
 * Shows a window that hosts a SelectInstrumentViewModel and also holds a BaImportViewModel. The
 * two constructors differ only in where the import view model comes from. Both then load the XAML
 * and call Initialize. Initialize creates the view model, attaches handlers for its three requests
 * (upload permission, status message, password) and signals that both view models appeared.
 * OnClosing signals their disappearance and detaches the handlers. The handlers answer the view
 * model with dialogs on the UI thread.
 */
namespace PRIROLOR.BuildingAcoustics.WPF.Views;

using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using ExCSS;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

public partial class BaSelectInstrumentView : BKWindow
{
    /// <summary>
    /// Each Initialize call sets this, so it refers to the most recently created window.
    /// </summary>
    public static BaSelectInstrumentView BaSelectInstrumentViewWindow { get; set; }

    /// <summary>
    /// Valid only after Initialize has assigned the DataContext.
    /// </summary>
    public SelectInstrumentViewModel ViewModel => (SelectInstrumentViewModel)DataContext;
    public BaImportViewModel ImportViewmodel { get; set; }

    /// <summary>
    /// The import view model gets a back-reference to this window before the XAML is loaded.
    /// </summary>
    public BaSelectInstrumentView(BaImportViewModel importMeasurementsViewModel)
    {

        this.ImportViewmodel = importMeasurementsViewModel;
        importMeasurementsViewModel.MyView = this;

        this.InitializeComponent();
        this.Initialize();
        this.Icon = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PRIROLOR.Platform.Presentation.WPFStyles.BKIcons.AddSLM);
    }

    public BaSelectInstrumentView()
    {
        // The import view model is built by the container here, and its MyView is not set.
        this.ImportViewmodel = MvvmCross.Mvx.IoCProvider.IoCConstruct<BaImportViewModel>();

        this.InitializeComponent();
        this.Initialize();
        this.Icon = DORRIBEX.Shared.WPF.Helpers.ImageHelper.InvertImage(PRIROLOR.Platform.Presentation.WPFStyles.BKIcons.AddSLM);
    }

    private void Initialize()
    {
        BaSelectInstrumentViewWindow = this;
        this.DataContext = MvvmCross.Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();

        // Removing before adding leaves exactly one subscription of each handler on this view
        // model.
        ViewModel.NeedUploadPermission -= this.ViewModel_NeedUploadPermission;
        ViewModel.NeedUploadPermission += this.ViewModel_NeedUploadPermission;

        ViewModel.ShowStatusMessagebox -= this.ViewModelShowStatusMessagebox;
        ViewModel.ShowStatusMessagebox += this.ViewModelShowStatusMessagebox;

        ViewModel.NeedPassword -= this.ViewModel_NeedPassword;
        ViewModel.NeedPassword += this.ViewModel_NeedPassword;

        // The window makes these lifecycle calls itself; OnClosing makes the matching
        // ViewDisappeared calls.
        this.ViewModel.ViewAppeared();
        this.ImportViewmodel.ViewAppeared();

    }

    /// <summary>
    /// The event may be raised off the UI thread, so the message box is shown through the MvvmCross
    /// main-thread dispatcher. Success picks the OK icon and failure picks the Error icon.
    /// </summary>
    private async void ViewModelShowStatusMessagebox(object sender, StatusBoxEventArgs e)
    {
        var _mainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();
        await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
        {
            var msgBoxOwner = Application.Current.MainWindow;

            EnvMessageBox.Show(this, e.Message, e.Title, MessageBoxButton.OK, e.Success ? BKMessageBoxIcons.OK : BKMessageBoxIcons.Error, MessageBoxResult.OK);
        }).ConfigureAwait(false);
    }

    private void ViewModel_NeedUploadPermission(object? sender, NeedUploadPermissionEventArgs e)
    {
        var msgBoxOwner = Application.Current.MainWindow;
        // BeginInvoke queues the prompt and returns at once, so the raiser does not wait for the
        // user's answer.
        msgBoxOwner.Dispatcher.BeginInvoke(new Action(async () =>
        {
            // The localized prompt gets the event's path formatted in, and No is the default
            // button.
            var msgResult = EnvMessageBox.Show(this, string.Format(this.ViewModel["UploadLogsPermission"], e.Path), this.ViewModel["Warning"], MessageBoxButton.YesNo, BKMessageBoxIcons.Question, MessageBoxResult.No);

            if (msgResult != MessageBoxResult.Yes)
                return;

            // Logs are uploaded only after an explicit Yes, for the serial number and files
            // carried by the event.
            await ViewModel.UploadLogsAsync(e.SerialNumber, e.Files).ConfigureAwait(false);
        }));
    }

    /// <summary>
    /// ShowDialog blocks until the dialog closes, so the view model can read NewPasswordSet as soon
    /// as the event returns. A false or null dialog result both count as cancelled.
    /// </summary>
    private void ViewModel_NeedPassword(object sender, EventArgs e)
    {
        var dialog = new DORRIBEX.Shared.WPF.Views.PasswordView(this);

        var showResult = dialog.ShowDialog();

        if (showResult.HasValue && showResult.Value)
        {
            ViewModel.NewPassword = dialog.ViewModel.NewPassword;
            ViewModel.NewPasswordSet = true;
        }
        else
        {
            ViewModel.NewPasswordSet = false;
        }
    }

    /// <summary>
    /// The view models are told they disappeared before the base closing logic runs, and the
    /// handlers are detached afterwards.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        this.ViewModel.ViewDisappeared();
        this.ImportViewmodel.ViewDisappeared();
        base.OnClosing(e);
        ViewModel.NeedUploadPermission -= this.ViewModel_NeedUploadPermission;
        ViewModel.ShowStatusMessagebox -= this.ViewModelShowStatusMessagebox;
        ViewModel.NeedPassword -= this.ViewModel_NeedPassword;
    }
}
