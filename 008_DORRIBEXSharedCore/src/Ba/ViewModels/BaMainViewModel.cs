/*
 * Measurement page for this area that wraps one MainViewModel held in a static field, so every
 * instance shares the same measurement state. Prepare stores the import flag before Initialize.
 * Initialize clears the project averages, then either imports a measurement or loads stored
 * averages. ViewAppeared advances the position, refreshes status and watches selection changes. A
 * loaded measurement that is not yet in the project brings up an action sheet to add it or reset
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

public class BaMainViewModelPrepare
{
    public bool ImportFromDorribex { get; set; }
}

public class BaMainViewModel : BaseViewModel<BaMainViewModelPrepare>
{
    /// <summary>
    /// Created by the first constructor call and then reused by all later instances.
    /// </summary>
    private static MainViewModel _mainViewModel { get; set; }
    private readonly IBKUserDialogs _dialogService;
    private readonly IMvxNavigationService _navigationService;
    /// <summary>
    /// Handle of the open add-or-reset action sheet; while it is set, MeasurementLoaded shows no
    /// second sheet.
    /// </summary>
    private IDisposable _measLoadedAction;
    private MvxCommand _navigateToDeviceConfigurationPageCommand;
    /// <summary>
    /// True only for the instance that created the shared MainViewModel, so an import requested on
    /// a later instance is skipped.
    /// </summary>
    private readonly bool _firstTimeForMainViewModel;
    public IMarkerService MarkerService { get; set; }

    public MainViewModel MainViewModel => _mainViewModel;
    public string BackbuttonText => _mainViewModel.ProjectService.CurrentProject.Name;

    public BaMainViewModel(IMvxTextProvider textProvider, IMeasureToolbarService measToolbarService,
        IMultiWebXiService webXiService,
        IBaProjectService projectService, IImportService importService, IVisibleParametersService visibleParameterService,
        IMarkerService markerService, IOpenMeasurementDialogService openMeasurementDialogService,
        IUploadService uploadService, IPlotService plotService, IMvxMessenger messenger,
        ILogger log, IMvxNavigationService navigationService, IAppDetails appDetails) : base(textProvider)
    {
        // Resolved from the IoC container rather than injected; the action sheet in
        // MeasurementLoaded depends on it.
        Mvx.IoCProvider.TryResolve(out _dialogService);
        MarkerService = markerService;
        _navigationService = navigationService;

        if (_mainViewModel == null)
        {
            // The navigation command placed in the shared MainViewModel calls the creating
            // instance's method; it can run only while MainViewModel is not busy.
            _mainViewModel = new MainViewModel(textProvider, measToolbarService, webXiService, projectService,
                importService, visibleParameterService, openMeasurementDialogService, uploadService, plotService,
                messenger, log, navigationService, appDetails)
            {
                NavigateToDeviceConfigurationPageCommand = new MvxCommand(DoNavigateToDeviceConfigurationPage,
                    () => !_mainViewModel.IsBusy)
            };
            _firstTimeForMainViewModel = true;
        }

        Name = GetText("Measurement");
    }

    public override async Task Initialize()
    {
        // Averages are cleared on every initialize, before they are imported or reloaded.
        _mainViewModel.ProjectService?.CurrentProject.Averages.Clear();
        _mainViewModel.ProjectService?.CurrentProject.SPCAverages.Clear();

        // When the import is skipped, stored calculated averages are loaded only if SelectedIndex
        // is 0.
        if (_importFromDorribex && _firstTimeForMainViewModel)
            await _mainViewModel.ImportMeasurementFromDorribexAsync(false, false, false, false, false).ConfigureAwait(false);
        else if (_mainViewModel.SelectedIndex == 0)
            PELTAVELStorageService.LoadCalculatedAverages(_mainViewModel.ProjectService?.CurrentProject);
        await base.Initialize().ConfigureAwait(false);
    }

    public override void Prepare(BaMainViewModelPrepare parameter)
    {
        if (parameter != null)
            _importFromDorribex = parameter.ImportFromDorribex;

        // Clears any busy state left from the last navigation so the configuration command can run
        // again.
        if (_mainViewModel != null)
            _mainViewModel.IsBusy = false;
    }

    private bool _importFromDorribex;

    /// <summary>
    /// The position is advanced only when there is no loaded, measured or running result and no
    /// import is pending. The import flag is then cleared, so only the first appearance after an
    /// import is treated differently.
    /// </summary>
    public override async void ViewAppeared()
    {
        _mainViewModel.IsBusy = false;
        if (_mainViewModel.MeasToolbarService.MeasureState != MeasurementState.ResultLoaded
            && _mainViewModel.MeasToolbarService.MeasureState != MeasurementState.ResultMeasured
            && _mainViewModel.MeasToolbarService.MeasureState != MeasurementState.Running
            && !_importFromDorribex)
        {
            _mainViewModel.ProjectService.CurrentProject.IncrementPosition(false, false, false);
            _mainViewModel.ProjectService.CurrentProject.CurrentPosition =
                _mainViewModel.ProjectService.CurrentProject.NextPosition;
        }

        await _mainViewModel.UpdateStatusAsync().ConfigureAwait(false);

        // Remove-then-add keeps a single subscription across repeated appearances.
        _mainViewModel.ProjectService.SelectedMeasurementsChanged -= SelectedMeasurementsChanged;
        _mainViewModel.ProjectService.SelectedMeasurementsChanged += SelectedMeasurementsChanged;

        if (_mainViewModel.MeasToolbarService.MeasureState == MeasurementState.ResultLoaded && !_importFromDorribex)
            MeasurementLoaded();

        _importFromDorribex = false;
        // When no import is in progress and the current measurement has a non-zero number, the
        // open-measurement dialog is hidden.
        if (!_mainViewModel.ProjectService.MeasurementBeingImported &&
            _mainViewModel?.ProjectService?.CurrentProject?.CurrentMeasurement != null &&
            _mainViewModel.ProjectService.CurrentProject.CurrentMeasurement.MeasurementNumber != 0)
            _mainViewModel.OpenMeasurementDialogService.HideDialog();
        base.ViewAppeared();
    }

    private void SelectedMeasurementsChanged(object sender, EventArgs e)
    {
        // The sender must be the project service; the prompt is offered only when at least one
        // measurement is selected.
        var projectService = (IProjectService)sender;

        if (projectService.SelectedMeasurements.Count > 0)
            MeasurementLoaded();
    }

    /// <summary>
    /// Returns with no prompt when there is no measurement, an import is in progress, the start
    /// time is before 1971, or the project metadata already has an entry with the same creation
    /// time and serial number. It also returns when a sheet is already open.
    /// </summary>
    private void MeasurementLoaded()
    {
        var meas = _mainViewModel.ProjectService.CurrentProject.CurrentMeasurement;

        if (meas is null || _mainViewModel.ProjectService.MeasurementBeingImported)
        {
            return;
        }

        if (meas.StartDateTimeOffset.Year < 1971)
            return;

        if (_mainViewModel.ProjectService.CurrentProject.MeasurementsMetadata.Any(m =>
                m.CreationTime.Equals(meas.StartDateTimeOffset.DateTime) && m.SerialNo == meas.SerialNumber))
            return;

        if (_measLoadedAction != null)
            return;

        var options = new List<ActionSheetOption>
        {
            new ActionSheetOption(this["AddToProject"], AddMeasurmentToCurrentProject),
            new ActionSheetOption(this["ResetMeas"], ResetMeasurement)
        };
        var config = new ActionSheetConfig()
        {
            Options = options, Title = this["MeasLoadedTitle"], Message = this["MeasLoadedMessage"]
        };

        // The returned handle is kept so that each option handler can dismiss the sheet and allow
        // a later prompt.
        _measLoadedAction = _dialogService.ActionSheet(config);
    }

    /// <summary>
    /// Links the measurement to the project's current source and receiver rooms. It then writes its
    /// metadata together with the project's current setup values, decay number and serial band.
    /// </summary>
    private void AddMeasurmentToCurrentProject()
    {
        var meas = _mainViewModel.ProjectService.CurrentProject.CurrentMeasurement;
        if (meas is null)
        {
            return;
        }

        meas.SourceRoom = _mainViewModel.ProjectService.CurrentProject.CurrentSourceRoom;
        meas.ReceiverRoom = _mainViewModel.ProjectService.CurrentProject.CurrentReceiverRoom;

        _mainViewModel.ProjectService.UpdateCurrentProjectMeasurementMetadata(meas.MeasurementNumber,
            meas.StartDateTimeOffset.DateTime, _mainViewModel.WebXIService.Master.Function, meas.SourceRoom.RoomID,
            meas.ReceiverRoom.RoomID, meas.TestType,
            meas.Excluded, meas.SourceNumber, meas.Position, meas.ReUsedInPartitionIDs, meas.OriginalProject,
            _mainViewModel.ProjectService.CurrentProject.AppSetup.Excitation,
            _mainViewModel.ProjectService.CurrentProject.AppSetup.TriggerLevel,
            _mainViewModel.ProjectService.CurrentProject.AppSetup.TriggerLevelInterrupted,
            _mainViewModel.ProjectService.CurrentProject.AppSetup.MeasurementMode,
            _mainViewModel.ProjectService.CurrentProject.CurrentDecayNumber,
            _mainViewModel.ProjectService.CurrentProject.CurrentSerialBand, meas.PowerAmpID, meas.SerialNumber);

        // Dismissing and clearing the handle lets MeasurementLoaded show a sheet again.
        _measLoadedAction?.Dispose();
        _measLoadedAction = null;
    }

    private void ResetMeasurement()
    {
        // Resets through the toolbar's reset command, then dismisses the sheet the same way.
        _mainViewModel.MeasToolbarService.ResetMeasurementCommand.Execute(null);
        _measLoadedAction?.Dispose();
        _measLoadedAction = null;
    }


    public override void ViewDisappeared()
    {
        _mainViewModel.ProjectService.SelectedMeasurementsChanged -= SelectedMeasurementsChanged;
        base.ViewDisappeared();
    }

    public ICommand NavigateToDeviceConfigurationPageCommand => _navigateToDeviceConfigurationPageCommand ??= new MvxCommand(
        DoNavigateToDeviceConfigurationPage,
        () => !_mainViewModel.IsBusy);

    /// <summary>
    /// Setting IsBusy makes the command's CanExecute false until Prepare or ViewAppeared clears it.
    /// The navigation is started but not awaited.
    /// </summary>
    private void DoNavigateToDeviceConfigurationPage()
    {
        _mainViewModel.IsBusy = true;
        _mainViewModel.ProjectService.CurrentProject.PreventDisplayAssistant = true;
        _navigationService.Navigate<BaConfigurationViewModel>();
    }
}
