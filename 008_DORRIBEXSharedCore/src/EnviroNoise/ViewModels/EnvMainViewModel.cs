/*
 * Drives the measurement screen around one MainViewModel kept in a static property. Only the first
 * instance creates it, and later instances reuse it, so its busy flag, metadata flag and services
 * are shared across instances. The constructor attaches to the master WebXi client's connected and
 * configuration events. A connection sets a static first-time flag, and Initialize consumes that
 * flag to run a device import when Prepare asked for one. ViewAppeared refreshes status, may offer
 * to add a loaded measurement to the project or reset it, and can insert project pages into the
 * stack. Back publishes a save message, closes the view, then resets the master's measurement.
 */
using PRIROLOR.Platform.Communication.WebXi;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class EnvMainViewModel : BaseViewModel<EnvMainViewModelPrepare>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IBKUserDialogs _dialogService;
        private readonly IMvxNavigationService _navigationService;
        private readonly IPlotService _plotService;
        /// <summary>
        /// Handle of the open measurement-loaded action sheet. While it is non-null,
        /// MeasurementLoaded will not open another sheet, and both sheet actions dispose and clear
        /// it.
        /// </summary>
        private IDisposable _measLoadedAction;
        private MvxCommand _navigateToDeviceConfigurationPageCommand;
        /// <summary>
        /// Static, so it outlives any one instance. It is set when the shared MainViewModel is
        /// created or the master connects, and cleared by Initialize.
        /// </summary>
        public static bool FirstTimeForMainViewModel;
        private bool _importFromDorribex;
        private bool _insertProjectPages;

        public IMarkerService MarkerService { get; set; }

        /// <summary>
        /// Backing store shared by every instance, assigned once by the first constructor call.
        /// </summary>
        static MainViewModel _mainViewModel { get; set; }
        public MainViewModel MainViewModel => _mainViewModel;
            

        /// <inheritdoc />
        public EnvMainViewModel(IMvxTextProvider textProvider, IMeasureToolbarService measToolbarService, IMultiWebXiService webXiService, IProjectService projectService,
            IImportService importService, IVisibleParametersService visibleParameterService, IMarkerService markerService, IOpenMeasurementDialogService openMeasurementDialogService,
            IUploadService uploadService, IPlotService plotService, IMvxMessenger messenger, 
            ILogger log, IMvxNavigationService navigationService, IAppDetails appDetails) : base(textProvider)
        {
            // Resolved from the IoC container rather than injected; TryResolve leaves the field
            // null when nothing is registered.
            Mvx.IoCProvider.TryResolve(out _dialogService);
            MarkerService = markerService;
            _messenger = messenger;
            _navigationService = navigationService;
            _plotService = plotService;
            // Each constructed instance attaches its own handlers to the master client.
            webXiService.Master.OnConnected += WebxiOnConnected;
            webXiService.Master.OnConfigurationChanged += WebXIService_OnConfigurationChanged;

            // Only the first instance builds MainViewModel; later instances keep the existing one
            // and do not pass their constructor services into it.
            if (_mainViewModel == null)
            {
                _mainViewModel = new MainViewModel(textProvider, measToolbarService, webXiService, projectService, importService, visibleParameterService, openMeasurementDialogService, uploadService, plotService, messenger, log, navigationService, appDetails)
                {
                    NavigateToDeviceConfigurationPageCommand = new MvxCommand(DoNavigateToDeviceConfigurationPage, () => !_mainViewModel.IsBusy)
                };
                MainViewModel.FirstTimeShown = false;
                FirstTimeForMainViewModel = true;
            }

            // The metadata flag is copied from the master only when the device type starts with
            // the checked prefix; any other type forces it false. This is re-evaluated on every
            // construction.
            if(webXiService.Master.DORRIBEXDeviceInformation.Type.StartsWith("2255"))
                _mainViewModel.MetadataActive = webXiService.Master.IsMetaDataActivated;
            else
                _mainViewModel.MetadataActive = false;
            Name = GetText("Measurement");
        }

        private void WebXIService_OnConfigurationChanged(object sender, NodeEventArgs e)
        {
            var node = e.Node;
            // Only nodes whose path ends with MetadataAll from a WebXiServiceClient sender count.
            // The value is parsed as an integer, so 0 gives false and any other integer gives
            // true; a non-numeric value makes int.Parse throw.
            if (node?.Path == null || !node.Path.EndsWith("MetadataAll")) return;
            if (!(sender is WebXiServiceClient) || node?.Value == null) return;
            MainViewModel.MetadataActive = Convert.ToBoolean(int.Parse(node.Value.ToString()));
            RaisePropertyChanged("MetadataActive");
        }

        private void WebxiOnConnected(object sender, EventArgs e)
        {
            FirstTimeForMainViewModel = true;
        }

        public override async Task Initialize()
        {
            // The import runs only if the device has just connected (or MainViewModel was just
            // created) and Prepare requested it. Clearing the flag afterwards stops repeat imports
            // until the next connection.
            if (FirstTimeForMainViewModel && _importFromDorribex)
                await _mainViewModel.ImportMeasurementFromDorribexAsync(false, false, false, false, true).ConfigureAwait(false);
            FirstTimeForMainViewModel = false;
            await base.Initialize().ConfigureAwait(false);
        }

        /// <summary>
        /// A null parameter leaves both flags as they were.
        /// </summary>
        public override void Prepare(EnvMainViewModelPrepare parameter)
        {
            if (parameter != null)
            {
                _importFromDorribex = parameter.ImportFromDorribex;
                _insertProjectPages = parameter.InsertProjectPages;
            }
        }

        /// <summary>
        /// As an async void override, nothing waits for it; everything after the awaited status
        /// update, including base.ViewAppeared, runs once that update completes.
        /// </summary>
        public override async void ViewAppeared()
        {
            // Clears the busy flag that DoNavigateToDeviceConfigurationPage set, re-enabling that
            // command after returning.
            MainViewModel.IsBusy = false;
            await _mainViewModel.UpdateStatusAsync().ConfigureAwait(false);

            // The sheet is skipped on the appearance that follows an import request; the flag is
            // then cleared so later appearances can show it.
            if (_mainViewModel.MeasToolbarService.MeasureState == MeasurementState.ResultLoaded && !_importFromDorribex)
                MeasurementLoaded();

            _importFromDorribex = false;

            //hide measurement dialog if we already have choose measurement number earlier
            if (MainViewModel?.ProjectService?.CurrentProject?.CurrentMeasurement != null && MainViewModel.ProjectService.CurrentProject.CurrentMeasurement.MeasurementNumber != 0)
                MainViewModel.OpenMeasurementDialogService.HideDialog();

            base.ViewAppeared();
            // Assigning the selected live marker to itself runs its setter again with the same
            // value.
            if (_plotService?.SelectedLiveMarker != null)
                _plotService.SelectedLiveMarker = _plotService.SelectedLiveMarker;

            // The flag is reset after the two insertions, so the pages are added only once per
            // Prepare.
            if (_insertProjectPages)
            {
                await _navigationService.ChangePresentation(new AddToStackHint { ViewToAdd = typeof(ProjectSetupViewModel), JustBelowTop = true }).ConfigureAwait(false);
                await _navigationService.ChangePresentation(new AddToStackHint { ViewToAdd = typeof(ProjectMenuViewModel), JustBelowTop = true }).ConfigureAwait(false);
                _insertProjectPages = false;
            }
        }

        /// <summary>
        /// The sheet is shown only when all four conditions hold: a current measurement exists, its
        /// start year is 1971 or later, no metadata entry has its start time, and no sheet is open.
        /// For example, a measurement starting in 1970 is ignored.
        /// </summary>
        private void MeasurementLoaded()
        {
            Measurement meas = MainViewModel.ProjectService.CurrentProject.CurrentMeasurement;

            if (meas == null)
                return;

            if (meas.StartDateTimeOffset.Year < 1971)
                return;

            // AddMeasurmentToCurrentProject stores exactly this DateTime, so a measurement that
            // was already added is not offered again.
            if (MainViewModel.ProjectService.CurrentProject.MeasurementsMetadata.Any(m => m.CreationTime.Equals(meas.StartDateTimeOffset.DateTime)))
                return;

            if (_measLoadedAction != null)
                return;

            List<ActionSheetOption> options = new List<ActionSheetOption>()
            {
                new ActionSheetOption(this["AddToProject"], AddMeasurmentToCurrentProject),
                new ActionSheetOption(this["ResetMeas"], ResetMeasurement),
            };

            ActionSheetConfig config = new ActionSheetConfig()
            {
                Options = options,
                Title = this["MeasLoadedTitle"],
                Message = this["MeasLoadedMessage"],
            };

            // The handle is kept so the sheet actions can dismiss it and the guard above blocks
            // duplicates.
            _measLoadedAction = _dialogService.ActionSheet(config);
        }

        void AddMeasurmentToCurrentProject()
        {
            Measurement meas = MainViewModel.ProjectService.CurrentProject.CurrentMeasurement;
            // Stores the number and start DateTime with an empty third argument; MeasurementLoaded
            // compares against this same DateTime.
            MainViewModel.ProjectService.UpdateCurrentProjectMeasurementMetadata(meas.MeasurementNumber, meas.StartDateTimeOffset.DateTime, "");

            _measLoadedAction?.Dispose();
            _measLoadedAction = null;
        }

        private void ResetMeasurement()
        {
            MainViewModel.MeasToolbarService.ResetMeasurementCommand.Execute(null);
            _measLoadedAction?.Dispose();
            _measLoadedAction = null;
        }

        public ICommand NavigateToDeviceConfigurationPageCommand
        {
            get
            {
                return _navigateToDeviceConfigurationPageCommand ??
                       (_navigateToDeviceConfigurationPageCommand = new MvxCommand(DoNavigateToDeviceConfigurationPage, () => !_mainViewModel.IsBusy));
            }
        }

        private void DoNavigateToDeviceConfigurationPage()
        {
            // Busy is set before navigating, so the command's can-execute check is false until
            // ViewAppeared clears it.
            MainViewModel.IsBusy = true;

            _navigationService.Navigate<EnvConfigurationViewModel>();
        }

        MvxAsyncCommand _backCommand;
        public ICommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new MvxAsyncCommand(DoNavigateBackAsync));

            }
        }              

        /// <summary>
        /// Order: publish the save message (skipped if the messenger is null), close this view, and
        /// only then reset the measurement on the master.
        /// </summary>
        protected async Task DoNavigateBackAsync()
        {
            _messenger?.Publish(new SaveMessage(this));
            await  _navigationService.Close(this).ConfigureAwait(false);
            await MainViewModel.WebXIService.Master.ResetMeasurementAsync().ConfigureAwait(false);
        }
    }
}
