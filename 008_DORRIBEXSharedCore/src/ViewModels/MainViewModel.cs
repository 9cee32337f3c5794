/*
 * Coordinates the main measurement screen by listening to the master instrument connection in
 * IMultiWebXiService and turning its connect, disconnect, measurement-state, CIC and configuration
 * events into view switches, progress dialogs and background imports. State changes start
 * ImportMeasurementFromDorribexAsync, which reads the instrument status, updates the project's
 * current measurement and then loads annotations or data through IImportService from the node path
 * found on the instrument. After a measured result, HandleAutoTransfer may open that measurement
 * on the instrument. Sharing goes through a password page, and its PasswordChangedMessage reply
 * starts SendMeasurementAsync. Commands are created lazily and blocked while IsBusy is set until
 * ViewAppeared clears it, and Dispose detaches the event handlers and messenger subscriptions made
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using Acr.UserDialogs;

using PRIROLOR.Platform.Communication.WebXi;

using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using Microsoft.Extensions.Logging;

using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.ViewModels.Configuration;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Implements IDisposable so the handlers it attaches to the master connection and the project
    /// service, and its messenger tokens, can be removed again.
    /// </summary>
    public class MainViewModel : BaseViewModel, IDisposable
    {
        private readonly IMvxMessenger _messenger;
        protected readonly IImportService ImportService;

        public readonly IOpenMeasurementDialogService OpenMeasurementDialogService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly ILogger _log;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// A single converter instance turns the CIC status parameter into display text, both for
        /// the alert after a CIC run and for the CIC information dialog.
        /// </summary>
        private readonly CICStatusValueConverter cICStatusValueConverter;
        private IAppDetails _appDetails;
        /// <summary>
        /// Handle of the auto-transfer action sheet. Every state change disposes it, so a prompt
        /// raised for one result is dismissed once the measurement state moves on.
        /// </summary>
        private IDisposable _transferPrompt;
        /// <summary>
        /// Used here only to clear the selected live marker when the selected tab leaves index 1.
        /// </summary>
        private IPlotService _plotService;
        public IUploadService UploadService { get; }
        /// <summary>
        /// When true and no CIC run is active, a ResultMeasured state opens the metadata selector
        /// instead of the auto-transfer flow. Auto-transfer then runs when MetaDataAddedMessage
        /// arrives.
        /// </summary>
        private bool _metadataActive;
        public bool MetadataActive
        {
            get { return _metadataActive; }
            set { SetProperty(ref _metadataActive, value); }
        }
        /// <summary>
        /// Built anew on every read, so it always reflects the current flags of
        /// VisibleParametersService. Annotations is always true, so filtering on Value never yields
        /// an empty list.
        /// </summary>
        public ObservableDictionary<string, bool> VisibilityTable
        {
            get { return new ObservableDictionary<string, bool>() { { "Total", VisibleParametersService.EnableTotal }, { "Profile", VisibleParametersService.EnableProfile }, {"Annotations", true } }; }
        }
        /// <summary>
        /// Maps SelectedIndex onto the enabled entries only. Example: EnableTotal false and
        /// EnableProfile true give the list [Profile, Annotations], so index 0 reads as Profile and
        /// index 1 as Annotations.
        /// </summary>
        public ViewType ViewTypeSelected
        {
            // A negative index falls back to 0. An index at or beyond the count of enabled entries
            // makes ElementAt throw, so SelectedIndex must stay inside that range.
            get { return StringToViewType(VisibilityTable.Where(p => p.Value).ElementAt(_selectedIndex >= 0 ? _selectedIndex : 0).Key); }
            set
            {
                // Searches the enabled entries for the name of the requested view type. If the
                // type is disabled, no match is found and SelectedIndex keeps its old value.
                var elements = VisibilityTable.Where(p => p.Value).ToList();
                for (int i = 0; i < elements.Count; i++)
                {
                    if (elements.ElementAt(i).Key == value.ToString())
                    {
                        SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        private int _selectedIndex;
        /// <summary>
        /// Raw tab position in the list of enabled views. It is not a ViewType, so the same index
        /// can mean different views when the visibility flags change.
        /// </summary>
        public int SelectedIndex
        {
            set {
                // Leaving index 1 clears the live marker in the plot service, so a marker picked
                // on that tab does not stay selected after switching.
                if (value != 1 && _selectedIndex == 1 && _plotService != null) _plotService.SelectedLiveMarker = null;
                _selectedIndex = value;
                RaisePropertyChanged(nameof(SelectedIndex));
            }
            get { return _selectedIndex; }
        }
        /// <summary>
        /// Matches case-insensitively. Any unknown string, including one not in the table, maps to
        /// Annotations through the shared default label.
        /// </summary>
        private ViewType StringToViewType(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "total":
                    return ViewType.Total;
                case "profile":
                    return ViewType.Profile;
                default:
                case "annotations":
                    return ViewType.Annotations;
            }
        }


        #region Ctor

        /// <summary>
        /// Title shown until MainWindowTitle is assigned.
        /// </summary>
        private string _mainWindowTitle = "Nickname";
        /// <summary>
        /// Local share flag. CanShare also requires a connection that is not temporarily lost.
        /// </summary>
        private bool _canShare = true;

        /// <summary>
        /// Wires the handlers for the master connection before anything else, because
        /// ViewTypeSelected and the later handlers depend on WebXIService being set.
        /// </summary>
        public MainViewModel(IMvxTextProvider textProvider, IMeasureToolbarService measToolbarService, IMultiWebXiService webXIService, IProjectService projectService, IImportService importService, IVisibleParametersService visibleParameterService,
            IOpenMeasurementDialogService openMeasurementDialogService, IUploadService uploadService, IPlotService plotService, IMvxMessenger messenger, ILogger log, IMvxNavigationService navigationService, IAppDetails appDetails) : base(textProvider)
        {
            MeasToolbarService = measToolbarService;
            WebXIService = webXIService;
            WebXIService.Master.OnConnected += WebXIService_OnConnected;
            WebXIService.Master.OnDisconnected += WebXiService_OnDisconnected;
            WebXIService.Master.OnStateChanged += WebXIService_OnStateChanged;
            WebXIService.Master.OnCICRunningChanged += WebXIService_OnCICRunningChanged;
            WebXIService.Master.OnConfigurationChanged += WebXiOnConfigurationChanged;
            // Removing the handler before adding it keeps at most one subscription of this
            // instance's handler. The same pattern is used for SelectedMeasurementsChanged below.
            WebXIService.Master.ConnectionQualityChanged -= ConnectionQualityChanged;
            WebXIService.Master.ConnectionQualityChanged += ConnectionQualityChanged;
            OpenMeasurementDialogService = openMeasurementDialogService;
            cICStatusValueConverter = new CICStatusValueConverter();
            UploadService = uploadService;
            _plotService = plotService;
            _messenger = messenger;
            _log = log;
            _navigationService = navigationService;
            _appDetails = appDetails;
            
            ProjectService = projectService;
            if (ProjectService != null)
            {
                ProjectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
                ProjectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
            }
            ImportService = importService;
            VisibleParametersService = visibleParameterService;
            // TryResolve leaves _userDialogs null when no IBKUserDialogs is registered.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            // Without a connection only annotations can be shown, so the view starts on
            // Annotations. Connected later switches it to Total or Profile.
            if (!WebXIService.Master.Connected) ViewTypeSelected = ViewType.Annotations;
            // The token is kept in a field so the subscription stays alive and can be released in
            // Dispose.
            _metaDataAddedSubscription = _messenger.Subscribe<MetaDataAddedMessage>(OnMetaDataAddedMessage);
            Name = GetText("Measurement");
        }

        /// <summary>
        /// Only in the Noise application, and only when quality returns to Stable, does this
        /// re-request the current instrument dialog. It runs on a background task, so the event
        /// raiser is not blocked.
        /// </summary>
        private void ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            if (_appDetails.BkApplication == BkApplication.Noise && e.CurrentConnectionQuality == ConnectionQuality.Stable)
            {
                Task.Run(async () =>
                {
                    await WebXIService.Master.ShowCurrentDORRIBEXDialogInformationAndButtonsAsync().ConfigureAwait(false);
                });
            }
        }

        /// <summary>
        /// Reacts only to nodes under the SLM Setup path. Of those, only a change to
        /// ControlLoggingMode refreshes parameter visibility. A node or path that is null is
        /// ignored.
        /// </summary>
        private void WebXiOnConfigurationChanged(object sender, NodeEventArgs e)
        {
            if (e.Node?.Path == null || !e.Node.Path.StartsWith("/WebXi/Applications/SLM/Setup")) return;
            if (e.Node.Name == "ControlLoggingMode") VisibleParametersService.UpdateVisibility();
        }

        /// <summary>
        /// While a CIC run is active, a loading overlay is shown. When the run ends, e.OldValue
        /// tells whether this is a real end of a run (true) or a repeat of the idle state (false).
        /// </summary>
        private void WebXIService_OnCICRunningChanged(object sender, CICRunningEventArgs e)
        {
            if (WebXIService.Master.CICIsRunning) _userDialogs.ShowLoading(GetText("CICRunning"));
            else if (!WebXIService.Master.CICIsRunning)
            {
                // No run was active before, so the overlay is just hidden and no result alert is
                // shown.
                if (!e.OldValue) _userDialogs.HideLoading();
                else
                {
                    // After a finished run, the overlay is hidden and the CIC status from the
                    // current measurement's broadband totals is shown as an alert. This runs on a
                    // background task.
                    Task.Run(async () =>
                    {
                        _userDialogs.HideLoading();
                        if (_userDialogs != null && (ProjectService?.CurrentProject?.CurrentMeasurement != null))
                        {
                            var meas = ProjectService?.CurrentProject?.CurrentMeasurement;
                            // FirstOrDefault picks the first totals entry whose key
                            // IsCICStatusParameter accepts. Its value is converted to text by
                            // cICStatusValueConverter.
                            await _userDialogs.AlertAsync(cICStatusValueConverter.Convert(meas.BroadbandBufferTotal.FirstOrDefault(c => GeneralHelper.IsCICStatusParameter(c.Key)).Value, null, null, null).ToString(), GetText("CICStatus"), GetText("OK")).ConfigureAwait(false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Once the user has selected at least one measurement, the open-measurement dialog is
        /// hidden.
        /// </summary>
        private void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            if (ProjectService.SelectedMeasurements.Count > 0) OpenMeasurementDialogService?.HideDialog();
        }

        protected void WebXIService_OnConnected(object sender, EventArgs e)
        {
            Connected();
        }

        /// <summary>
        /// Records a Connected analytics event with both visibility flags, then prefers Total, then
        /// Profile. If both are off, the current selection stays as it is.
        /// </summary>
        private void Connected()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action,"Connected",(VisibleParametersService.EnableTotal, VisibleParametersService.EnableProfile)));
            if (VisibleParametersService.EnableTotal) ViewTypeSelected = ViewType.Total;
            else if (VisibleParametersService.EnableProfile) ViewTypeSelected = ViewType.Profile;
        }

        /// <summary>
        /// Checks Connected again because the event may arrive after a reconnect has already
        /// happened. In that case the view must not be forced back to Annotations.
        /// </summary>
        protected  void WebXiService_OnDisconnected(object sender, EventArgs e)
        {
            if (!WebXIService.Master.Connected)
            {
                ViewTypeSelected = ViewType.Annotations;
                // Publishes the same fixed argument set (-1, -1, -1, 0, -1) that the Undefined,
                // Reset and cancel paths in this class use.
                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
            }
        }

        #endregion

        #region Service Locations

        public IMultiWebXiService WebXIService { get; }

        public IMeasureToolbarService MeasToolbarService { get; }

        public IVisibleParametersService VisibleParametersService { get; }
        #endregion

        /// <summary>
        /// Central dispatcher for measurement-state changes on the master instrument. ResultLoaded
        /// runs both the dialog block and its own import branch further down. ResultMeasured coming
        /// from Undefined runs the dialog block and the Paused/ResultMeasured branch.
        /// </summary>
        protected virtual void WebXIService_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            if (e == null) return;
            // Dismisses any pending auto-transfer prompt, whatever the new state is.
            _transferPrompt?.Dispose();
            // A transfer dialog is shown for a loaded result, or for a measured result reached
            // directly from Undefined.
            if (e.State == MeasurementState.ResultLoaded || (e.State == MeasurementState.ResultMeasured && e.OldState == MeasurementState.Undefined))
            {
                // In Enviro, the dialog gets a cancel action. Elsewhere it is a plain dialog with
                // the transfer title.
                if (Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro)
                {
                    // The cancel action marks the import cancelled, resets the status, switches
                    // the annotation source back to the instrument and resets the measurement on
                    // every connected instrument. It then blocks the thread for 2 seconds.
                    OpenMeasurementDialogService?.ShowDialog(null, new List<Action> {
                            async () =>
                            {
                                ImportService.IsCancelled = true;
                                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
                                AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                                await Task.WhenAll(WebXIService.Select(async p => p.ResetMeasurementAsync(false).ConfigureAwait(false))).ConfigureAwait(false);
                                Thread.Sleep(2000);
                            }
                        }, GetText("TransferringMeasurement"));
                }
                else
                {
                    OpenMeasurementDialogService?.ShowDialog();
                    OpenMeasurementDialogService?.SetTitle(GetText("TransferringMeasurement"));
                }
            }
            // Undefined and Reset both clear the published status. Reset also starts a status-only
            // import so the measurement count is published again.
            if (e.State == MeasurementState.Undefined)
            {
                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
            }
            else if (e.State == MeasurementState.Reset)
            {
                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
                // Imports run on background tasks, and their exceptions are logged rather than
                // raised into the event source.
                Task.Run(async () => {
                    try
                    {
                        await ImportMeasurementFromDorribexAsync(false, false, true).ConfigureAwait(false); 
                    }
                    catch (Exception ex)
                    {
                        _log.LogError( $"{nameof(MainViewModel)}: {nameof(MainViewModel)} failed with message ex: {{0}}", ex.ToString());
                    }
                });
            }
            else if (e.State == MeasurementState.Running)
            {
                ShowTriggerWarning();
                // The cancellation flag is set before the annotation-only import starts.
                // ImportMeasurementFromDorribexAsync sets it back to false unless it returns early
                // because the current project is null or the instrument is waiting for a trigger.
                ImportService.IsCancelled = true;
                Task.Run(async () =>
                {
                    try
                    {
                        await ImportMeasurementFromDorribexAsync(false, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError( $"{nameof(MainViewModel)}: {nameof(MainViewModel)} failed with message ex: {{0}}", ex.ToString());
                    }
                });
            }
            else if (e.State == MeasurementState.Paused || e.State == MeasurementState.ResultMeasured)
            {
                // A full import is started only when the state was entered from Undefined. Paused
                // imports read from the WebXi tree, and ResultMeasured imports go through the node
                // path.
                if (e.OldState == MeasurementState.Undefined)
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            await ImportMeasurementFromDorribexAsync(false, false, false, e.State == MeasurementState.Paused).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _log.LogError("MainViewModel: MainViewModel failed with message ex: {0}", ex.ToString());
                        }
                    });
                }
                // After a measured result, the metadata selector takes priority when enabled and
                // no CIC run is active. Otherwise the auto-transfer setting decides what happens
                // next.
                if (e.State == MeasurementState.ResultMeasured)
                {
                    if (!WebXIService.Master.CICIsRunning && MetadataActive)
                    {
                        _navigationService.Navigate<MetadataSelectorViewModel>();
                    }
                    else
                    {
                        HandleAutoTransfer();

                    }
                }
            }
            else if (e.State == MeasurementState.ResultLoaded)
            {
                // resultLoaded skips the 2-second delay in the import, since the result is already
                // on the instrument.
                Task.Run(async () =>
                {
                    try
                    {
                        await ImportMeasurementFromDorribexAsync(false, false, false, false, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError( $"{nameof(MainViewModel)}: {nameof(MainViewModel)} failed with message ex: {{0}}", ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Reads the project's auto-transfer mode. Prompt asks the user, Yes opens the measurement
        /// on a background task, and any other mode does nothing.
        /// </summary>
        private void HandleAutoTransfer()
        {
            AutoTransferMode mode = ProjectService.GetAutoTransferMode();
            if (mode == AutoTransferMode.Prompt)
            {
                // The returned disposable is kept so the next state change can dismiss the sheet.
                // The plain "No" option has no action and only closes the sheet.
                _transferPrompt = _userDialogs.ActionSheet(new ActionSheetConfig { Title = GetText("AutoTransferTitle"), Message = GetText("AutoTransferMessage"),
                    Options = new List<ActionSheetOption>
                    {
                        new ActionSheetOption(GetText("AutoTransferYes"), async () => {
                            // The annotation source is set to AutoImporting before opening, so the
                            // annotation menu reflects the automatic import.
                            AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.AutoImporting;
                            using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                            await OpenMeasurementAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                        }),
                        new ActionSheetOption(GetText("AutoTransferNo")),
                        new ActionSheetOption(GetText("AutoTransferAlwaysYes"), async () => {
                            // Stores Yes as the project's auto-transfer mode, so later results
                            // open without a prompt, and then opens the current one.
                            ProjectService.SetAutoTransferMode(AutoTransferMode.Yes);
                            AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.AutoImporting;
                            using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                            await OpenMeasurementAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                        }),
                        new ActionSheetOption(GetText("AutoTransferNoAndDontShowAgain"), async () => {
                            // Stores No, so later results are neither prompted for nor opened.
                            ProjectService.SetAutoTransferMode(AutoTransferMode.No);
                        })
                    }
                });
            }
            else if (mode == AutoTransferMode.Yes)
            {
                Task.Run(async () => {
                    AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.AutoImporting;
                    using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    await OpenMeasurementAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                });

            }
        }

        /// <summary>
        /// Reached after metadata has been added on the selector page. It continues with the
        /// auto-transfer decision that was deferred in the ResultMeasured branch.
        /// </summary>
        private async void OnMetaDataAddedMessage(MetaDataAddedMessage metaDataAddedMessage)
        {

            HandleAutoTransfer();
        }

        /// <summary>
        /// Locates and opens the latest measurement on the master instrument. It returns true only
        /// when a node path was found, opening succeeded and the token was not cancelled.
        /// </summary>
        private async Task<bool> OpenMeasurementAsync(CancellationToken token)
        {
            // forceRefresh asks for a fresh status read, so the start time and number belong to
            // the measurement that just ended.
            DorribexStatus status = await WebXIService.Master.ReadStatusAsync(null, forceRefresh: true).ConfigureAwait(false);
            (DateTime starttime, int measnumber) statusitems = SlmStatusInterpreter.GetStartTimeAndNumberFrom(status);
            string measNodePath = await WebXIService.Master.FindMeasurementNodeAsync(statusitems.starttime, statusitems.measnumber, token).ConfigureAwait(false);
            // When no node matches that start time and number, nothing is changed and false is
            // returned.
            if (string.IsNullOrEmpty(measNodePath)) return false;

            // A new empty Measurement replaces the current one before the node path is stored on
            // it.
            ProjectService.CurrentProject.CurrentMeasurement = new Measurement(ProjectService.CurrentProject, "", false);
            if (ProjectService.CurrentProject.CurrentMeasurement.NodeOnSlm != measNodePath) ProjectService.CurrentProject.CurrentMeasurement.NodeOnSlm = measNodePath;
            // If opening fails, the new current measurement is cleared and the annotation source
            // goes back to the instrument.
            if (!await WebXIService.Master.OpenMeasurement(measNodePath, token).ConfigureAwait(false))
            {
                ProjectService.CurrentProject.CurrentMeasurement = null;
                AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.DORRIBEX;
                return false;
            }
            if (token.IsCancellationRequested) return false;
            return true;
        }


        /// <summary>
        /// Always dismisses an existing trigger alert first. A new one is raised only when the
        /// instrument is waiting for a trigger and this view is visible. The handle lives on the
        /// dialog service, so it can be dismissed from elsewhere.
        /// </summary>
        private void ShowTriggerWarning()
        {
            if (OpenMeasurementDialogService.TriggerWarningDisposable != null) OpenMeasurementDialogService.TriggerWarningDisposable.Dispose();
            OpenMeasurementDialogService.TriggerWarningDisposable = null;
            if (WebXIService.Master.CurrentWebXiState == WebXiState.WaitingForTrigger && IsVisible)
            {
                var config = new AlertConfig() { Title = GetText("Attention"), Message = GetText("WaitingForTrigger") };
                OpenMeasurementDialogService.TriggerWarningDisposable = _userDialogs.Alert(config);
            }
        }

        #region ViewModels
        public IProjectService ProjectService { get; }

        /// <summary>
        /// Created through the IoC container on the first read and reused afterwards. The setter
        /// replaces it and raises change notification. AnnotationsMenuViewModel below follows the
        /// same pattern.
        /// </summary>
        public StatusBarViewModel StatusBarViewModel
        {
            get => _statusBarViewModel ?? (_statusBarViewModel = Mvx.IoCProvider.IoCConstruct<StatusBarViewModel>());
            set => SetProperty(ref _statusBarViewModel, value);
        }
        public AnnotationsMenuViewModel AnnotationsMenuViewModel
        {
            get => _annotationsMenuViewModel ?? (_annotationsMenuViewModel = Mvx.IoCProvider.IoCConstruct<AnnotationsMenuViewModel>());
            set => SetProperty(ref _annotationsMenuViewModel, value);
        }
        #endregion
        #region Properties

        public string MainWindowTitle
        {
            get => _mainWindowTitle;
            set => SetProperty(ref _mainWindowTitle, value);
        }
        #endregion

        #region Commands

        /// <summary>
        /// Each command is created once and cached in its backing field. Navigation commands can
        /// run only while IsBusy is false.
        /// </summary>
        public ICommand NavigateToSettingsPageCommand => _navigateToSettingPageCommand = _navigateToSettingPageCommand ?? new MvxCommand(NavigateToSettingsPage, () => !IsBusy);
        public ICommand NavigateToMetadataSelectorPageCommand => _navigateToMetadataSelectorPageCommand = _navigateToMetadataSelectorPageCommand ?? new MvxCommand(NavigateToMetadataSelectorPage, () => !IsBusy);
        protected virtual void NavigateToSettingsPage()
        {
            // IsBusy stays true after navigating away. ViewAppeared resets it, so the navigation
            // commands are blocked until this view shows again.
            IsBusy = true;
            _navigationService.Navigate<SettingsViewModel>();
        }
        protected virtual void NavigateToMetadataSelectorPage()
        {
            IsBusy = true;
            _navigationService.Navigate<MetadataSelectorViewModel>();
        }
        /// <summary>
        /// Unlike the other commands, this one has a setter. The assigned value is cast to
        /// MvxCommand, so it must be one.
        /// </summary>
        public IMvxCommand NavigateToDeviceConfigurationPageCommand { get => _navigateToDeviceConfigurationPageCommand = _navigateToDeviceConfigurationPageCommand ?? new MvxCommand(DoNavigateToDeviceConfigurationPage, () => !IsBusy); set
            { _navigateToDeviceConfigurationPageCommand = (MvxCommand)value; } }
        public ICommand NavigateToDeviceMeasurementListPageCommand => _navigateToDeviceMeasurementListPageCommand = _navigateToDeviceMeasurementListPageCommand ?? new MvxCommand(NavigateToImportMeasurementPage);

        protected virtual void NavigateToImportMeasurementPage()
        {
            _navigationService.Navigate<ImportMeasurementsViewModel>();
        }
        /// <summary>
        /// Delegates to ImportService's cancel and is disabled while the connection is temporarily
        /// lost. Command creation reads ImportService, so it must not be null at that point.
        /// </summary>
        public ICommand CancelMeasurementLoadOnDORRIBEXCommand => _cancelMeasurementLoadOnDORRIBEXCommand ?? (_cancelMeasurementLoadOnDORRIBEXCommand = new MvxAsyncCommand(ImportService.CancelMeasurementLoadOnDorribexAsync,() => WebXIService.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost));
        public ICommand ShareCommand => _shareCommand ?? (_shareCommand = new MvxAsyncCommand(ShareMeasurementAsync));

        /// <summary>
        /// Combines the local flag with the connection state, so a temporarily lost connection
        /// disables sharing without changing _canShare.
        /// </summary>
        public bool CanShare
        {
            get => _canShare && WebXIService.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost;
            set => SetProperty(ref _canShare, value);
        }
        private MvvmCross.Plugin.Messenger.MvxSubscriptionToken _metaDataAddedSubscription;


        /// <summary>
        /// Starts sharing. It requires a current measurement and an internet connection, then
        /// disables sharing and opens the password page. The actual send happens in
        /// OnPasswordChanged when the page replies.
        /// </summary>
        private async Task ShareMeasurementAsync()
        {
            if (!_canShare || ProjectService?.CurrentProject?.CurrentMeasurement == null) return;
            if (!ImportService.HasInternetConnection)
            {
                if (_userDialogs != null) await _userDialogs.AlertAsync(GetText("SharingNoInternetConnectionText"), GetText("SharingNoInternetConnectionHeader"), GetText("OK")).ConfigureAwait(false);
                return;
            }
            CanShare = false;
            // Any earlier password subscription is dropped first, so only one reply is handled per
            // share.
            _passwordChangedSubscription?.Dispose();
            _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
#pragma warning disable CS0612 // Type or member is obsolete
            // An empty serial number and ChangeOnInstrument false make the password page collect a
            // share password without changing the instrument.
            await _navigationService.Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData { TypeAndSerialNumber = string.Empty, ChangeOnInstrument = false, PasswordType = PasswordType.ShareDocument }).ConfigureAwait(false);
#pragma warning restore CS0612 // Type or member is obsolete
        }

        /// <summary>
        /// Handles the single reply from the password page. The subscription is disposed at once,
        /// and sharing is enabled again when the method finishes, whether or not a password was
        /// set.
        /// </summary>
        private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
        {
            CanShare = false;
            

            _passwordChangedSubscription?.Dispose();
            if (passwordMessage.PassWordSet)
            {
                string pw = passwordMessage.Password;
                // Replacement happens only when the password contains a double quote. Example: a
                // "b becomes a!$!!%!b. A password with spaces but no quotes is passed on
                // unchanged.
                if (!string.IsNullOrEmpty(pw) && pw.Contains("\""))
                {
                    pw = pw.Replace(" ", "!$!");
                    pw = pw.Replace("\"", "!%!");
                }
                await SendMeasurementAsync(GetText("Untitled"), pw).ConfigureAwait(false);
            }
            CanShare = true;
            
        }

        /// <summary>
        /// Collects the measurement files for each instrument serial number and hands them to
        /// ImportService.SendMeasurementsAsync. A progress dialog with a cancel action is shown for
        /// the whole operation.
        /// </summary>
        private async Task SendMeasurementAsync(string projectName, string password)
        {
            CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

            // The dialog's cancel action cancels the same token source that the status read and
            // the send use.
            OpenMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource>() { _cancellationTokenSource }, new List<Action>() { () => { _cancellationTokenSource.Cancel(); } }, GetText("PreparingMeasurementForSharing"));

            Dictionary<string, List<ImportMetadata>> measurementfiles=new Dictionary<string, List<ImportMetadata>>();
            //Multiinstrumentproject
            var status = await WebXIService.Master.ReadStatusAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            // For a multi-instrument project with more than one connection, each instrument's file
            // is found by time. Otherwise one entry is built from the master's status.
            if (ProjectService.CurrentProject.IsMultiInstrumentProject && WebXIService.Count>1)
            {
                IEnvMultiProjectService multiProjectService = Mvx.IoCProvider.Resolve<IEnvMultiProjectService>();
                ProjectMetadata multiProject = multiProjectService.ReadProjectMeasurements(ProjectService.CurrentProject.SettingsFile);
                // midTime is the middle of the master's current measurement. Example: an elapsed
                // time of 600 seconds puts midTime 300 seconds after the start.
                DateTime midTime= DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime.AddSeconds(status.ElapsedTime.Value / 2d);

                //read SN-MeasurementTime from multiproject and get Metadata for SN to sendmeasurements
                foreach (var client in WebXIService.Where(i=>i.ConnectionQuality!=ConnectionQuality.ConnectionTemporarilyLost))
                {
                    // A project entry is looked up by the client's serial number. Clients whose
                    // connection is temporarily lost are skipped.
                    var measurementsKV = multiProject.Measurements.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation.SerialNumber);
                    if (measurementsKV.Key != null && measurementsKV.Value?.Count > 0)
                    {
                        // Picks the first recorded measurement that spans midTime, using
                        // AdditionalInformation as its duration in seconds. Example: created at
                        // 10:00 with "900" covers 10:00 to 10:15, exclusive at both ends.
                        ImportMetadata measurement = measurementsKV.Value.FirstOrDefault(x => x.CreationTime < midTime && midTime < x.CreationTime.AddSeconds(Convert.ToInt32(x.AdditionalInformation)));
                        if (measurement!=null) measurementfiles.Add(measurementsKV.Key,new List<ImportMetadata>() { measurement });
                    }
                }

            }
            //Single instrumentproject
            else
            {                
                // The single-instrument entry stores the master's start time, its measurement
                // count as the name and the elapsed time as AdditionalInformation.
                ImportMetadata measurement = new ImportMetadata { CreationTime = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime, Name = status.MeasurementCount.Value.ToString(), AdditionalInformation = status.ElapsedTime.Value.ToString() };                
                measurementfiles.Add(WebXIService.Master.DORRIBEXDeviceInformation.SerialNumber, new List<ImportMetadata>() { measurement });                
            };
            bool sent = measurementfiles.Count > 0;
            // sent ends true only when at least one file was collected and SendMeasurementsAsync
            // returned false. In that case, unless cancelled, the error alert is shown.
            if(sent)  sent = ! await ImportService.SendMeasurementsAsync(projectName, password, measurementfiles, _cancellationTokenSource).ConfigureAwait(false);
            if (sent && !_cancellationTokenSource.IsCancellationRequested)
            {
                OpenMeasurementDialogService?.HideDialog();
                await _userDialogs.AlertAsync(GetText("SharingErrorText"), GetText("Error"), GetText("OK")).ConfigureAwait(false);
            }
            // The dialog is hidden on every path that reaches the end of the method.
            OpenMeasurementDialogService?.HideDialog();
        }
        #endregion
        #region Methods

        /// <summary>
        /// Goes to the configuration page when the master is connected. Otherwise it goes to
        /// instrument selection.
        /// </summary>
        protected virtual void DoNavigateToDeviceConfigurationPage()
        {
            IsBusy = true;

            if (WebXIService.Master.Connected)
                _navigationService.Navigate<ConfigurationViewModel>();
            else
                _navigationService.Navigate<SelectInstrumentViewModel>();
        }
        #endregion

        /// <summary>
        /// Publishes a SaveMessage, then resets the measurement on every instrument. The local
        /// state is cleared only when every reset returned true.
        /// </summary>
        private async Task CancelMeasurementLoadOnDorribexAsync()
        {            
            _messenger?.Publish(new SaveMessage(this));
            if (!(await Task.WhenAll(WebXIService.Select(async p => await p.ResetMeasurementAsync(true).ConfigureAwait(false)))).All(p => p)) return;
            ImportService.IsCancelled = true;
            DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
            AnnotationsMenuViewModel.MeasurementSource = MeasurementSourceTypes.DORRIBEX;
        }

        #region Hearing thresholds
      
        private MvxCommand _navigateToSettingPageCommand;
        private MvxCommand _navigateToMetadataSelectorPageCommand;
        private MvxCommand _navigateToDeviceConfigurationPageCommand;
        private MvxCommand _navigateToDeviceMeasurementListPageCommand;
        private MvxAsyncCommand _cancelMeasurementLoadOnDORRIBEXCommand;
        private MvxAsyncCommand _shareCommand;
        private StatusBarViewModel _statusBarViewModel;
        private AnnotationsMenuViewModel _annotationsMenuViewModel;

      /// <summary>
      /// Static, so the automatic jump to device configuration happens only on the first
      /// ViewAppeared across all instances.
      /// </summary>
      public static bool FirstTimeShown { get; set; } = true;

        #endregion

        /// <summary>
        /// Refreshes the open-measurement dialog and clears IsBusy, so the commands work again
        /// after returning from another page.
        /// </summary>
        public override void ViewAppeared()
        {
            if (FirstTimeShown)
            {
                DoNavigateToDeviceConfigurationPage();
            }
            FirstTimeShown = false;
            OpenMeasurementDialogService?.UpdateShow();
            base.ViewAppeared();
            IsBusy = false;
            // In the Noise application, the trigger warning is re-evaluated each time the view
            // appears.
            if (_appDetails.BkApplication == BkApplication.Noise) ShowTriggerWarning();
        }
        /// <summary>
        /// Imports the current instrument measurement in stages. A status read publishes count and
        /// timing, the current measurement is updated, and then annotations or data are loaded.
        /// statusOnly stops after publishing the count. A loaded CIC measurement ends with the CIC
        /// information dialog.
        /// </summary>
        public async Task ImportMeasurementFromDorribexAsync(bool broadbandOnly = false, bool annotationsOnly = false, bool statusOnly = false, bool fromWebXiTree = false, bool resultLoaded = false)
        {
            // Nothing is imported without a current project or while the instrument waits for a
            // trigger.
            if (ProjectService?.CurrentProject == null) return;
            // Check if NM is in WaitingForTrigger state
            if (WebXIService.Master.CurrentWebXiState == WebXiState.WaitingForTrigger)
                return;
            
            // The flag is cleared here, so a cancel raised during the delay or the status read is
            // what the next checks detect.
            ImportService.IsCancelled = false;
            // Except for a loaded result, the import waits 2 seconds before reading the status.
            if (!resultLoaded)
                await Task.Delay(2000);
            //read status. in case of webxitree reading status will cause canceling
            var status = await WebXIService.Master.ReadStatusAsync().ConfigureAwait(false);
            // When cancelled meanwhile, only the measurement count is published, or -1 when it is
            // missing.
            if (ImportService.IsCancelled)
            {
                Messages.DorribexStatusMessage.PublishDORRIBEXStatus(this, status.MeasurementCount?.Value ?? -1 , -1, -1, 0, -1);
                return;
            }

            // A status-only import publishes just a non-zero count, and only while the master is
            // still connected.
            if (statusOnly)
            {
                if (status.MeasurementCount != null && status.MeasurementCount.Value != 0 && WebXIService.Master.Connected) Messages.DorribexStatusMessage.PublishDORRIBEXStatus(this, status.MeasurementCount.Value);
                return;
            }
            else
            {
                // A missing or zero start time means no measurement is available, so nothing is
                // published or imported.
                if (status.StartTime == null || status.StartTime.Value == 0) return;
                Messages.DorribexStatusMessage.PublishDORRIBEXStatus(this, status.MeasurementCount.Value, -1, status.ElapsedTime.Value, status.StartTime.Value);
                // measurement data
                //read time, number and broadband from status is appropriate way not requiring streaming measurementdata with all history data which need long time to load (e.g. 3000 SPLs in enviro) - important for enviro
                UpdateCurrentMeasurement(status);
                // Paused imports read from the WebXi tree. All others first find the node path
                // from the status start time and number.
                if (!ImportService.IsCancelled)
                {
                    if (fromWebXiTree)
                    {
                        await ImportService.ReadMeasurementDataFromWebXiAsync();
                    }
                    else
                    {
                        //handle status 1970 after webxi navigation
                        (DateTime starttime, int measnumber) statusitems = SlmStatusInterpreter.GetStartTimeAndNumberFrom(status);
                        // If the stored node path differs from the found one and ends in "6", the
                        // stored path is used instead.
                        string nodePath = await WebXIService.Master.FindMeasurementNodeAsync(statusitems.starttime, statusitems.measnumber).ConfigureAwait(false);
                        //nodepath optimization issue modo5
                        if (ProjectService?.CurrentProject?.CurrentMeasurement?.NodeOnSlm != null
                            && nodePath != ProjectService?.CurrentProject?.CurrentMeasurement?.NodeOnSlm
                            && ProjectService?.CurrentProject?.CurrentMeasurement?.NodeOnSlm?.Last().ToString() == "6")
                            nodePath = ProjectService?.CurrentProject?.CurrentMeasurement?.NodeOnSlm;

                        // Paths under the 1970 data folder are treated as no measurement. The
                        // dialog is hidden and the status cleared instead of importing.
                        if (nodePath.StartsWith("/WebXi/Applications/SLM/Data/1970"))
                        {
                            OpenMeasurementDialogService?.HideDialog();
                            Messages.DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
                            return;
                        }
                        // annotationsOnly loads only annotations from the node. Otherwise the
                        // measurement data is read, limited to broadband values when broadbandOnly
                        // is set.
                        if (annotationsOnly) await ImportService.ReadAnnotationsAsync(nodePath); else await ImportService.ReadMeasurementDataAsync(nodePath, broadbandOnly);
                    }

                }
            }
            //CIC         
            if(ProjectService.CurrentProject.CurrentMeasurement?.IsloadedCICMeasurement==true)
            {
                // For a loaded CIC measurement, the status and the 125 Hz, 1000 Hz and 4000 Hz
                // values are taken from the broadband totals by key name.
                var total = ProjectService.CurrentProject?.CurrentMeasurement?.BroadbandBufferTotal;
                if (total != null)
                {
                    var cicStatusValue= total.FirstOrDefault(c => GeneralHelper.IsCICStatusParameter(c.Key)).Value;
                    var cic125=total.FirstOrDefault(c => c.Key.Name.Contains("CIC125Hz")).Value;
                    var cic1000=total.FirstOrDefault(c => c.Key.Name.Contains("CIC1000Hz")).Value;
                    var cic4000=total.FirstOrDefault(c => c.Key.Name.Contains("CIC4000Hz")).Value;
                    // Each two-backslash-t sequence in the localized template becomes a tab.
                    // Placeholders 0 to 3 receive the status text and the three frequency values.
                    var informationText = TextProvider.GetText($"", $"", $"CICInformationText").Replace("\\\\t", "\t");
                    string message = string.Format(informationText, cICStatusValueConverter.Convert(cicStatusValue, null, null, null), cic125, cic1000,cic4000);

                    // CICUserResponseDialog only shows the alert, so the import continues without
                    // waiting for the user.
                    await CICUserResponseDialog(message).ConfigureAwait(false);
                }
            }
            
            // A cancel raised during the import still clears the published status at the end.
            if (ImportService.IsCancelled) DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, 0, -1);
        }

        /// <summary>
        /// Copies the measurement number and start time from the status onto the current
        /// measurement, then refreshes the project's measurement metadata. It does nothing when
        /// there is no current measurement or no status.
        /// </summary>
        private void UpdateCurrentMeasurement(DorribexStatus status)
        {
            
                if (ProjectService?.CurrentProject?.CurrentMeasurement == null || status == null) return;
                // While the toolbar shows a loaded result, its number and start time are left as
                // they are.
                if (MeasToolbarService.MeasureState != MeasurementState.ResultLoaded)
                {
                    Measurement measurement = ProjectService.CurrentProject.CurrentMeasurement;
                    // Each field is copied only when the status has a value for it. A missing
                    // field keeps the measurement's previous value.
                    if (status.MeasurementCount?.Value is not null) measurement.MeasurementNumber = Convert.ToInt32(status.MeasurementCount.Value);
                    if (status.StartTime?.Value is not null)
                    {
                        measurement.StartDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime;
                    };
                    //set metadata
                    ProjectService.UpdateCurrentProjectMeasurementMetadata(measurement.MeasurementNumber, measurement.StartDateTimeOffset.DateTime, "");
                    
                }
           
        }

        /// <summary>
        /// Clears the cancellation flag, reads the status through ImportService, publishes it and
        /// updates the current measurement.
        /// </summary>
        public async Task UpdateStatusAsync()
        {
            ImportService.IsCancelled = false;
            var status = await ImportService.ReadStatusAsync().ConfigureAwait(false);
            // Missing status fields are published as -1. Example: with no start time, the fourth
            // argument is -1, not the 0 that the reset paths use.
            Messages.DorribexStatusMessage.PublishDORRIBEXStatus(this, (status.MeasurementCount!=null) ? status.MeasurementCount.Value : -1, -1, (status.ElapsedTime != null)? status.ElapsedTime.Value : -1, (status.StartTime != null) ? status.StartTime.Value : -1, -1);
            UpdateCurrentMeasurement(status);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private MvxSubscriptionToken _passwordChangedSubscription;
        /// <summary>
        /// Only the managed path does work. It unsubscribes both messenger tokens and detaches
        /// every handler the constructor attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_passwordChangedSubscription!=null)
                {
                    _messenger?.Unsubscribe<PasswordChangedMessage>(_passwordChangedSubscription);
                    _passwordChangedSubscription.Dispose();
                }
                if (_metaDataAddedSubscription!=null)
                {
                    _messenger?.Unsubscribe<MetaDataAddedMessage>(_metaDataAddedSubscription);
                    _metaDataAddedSubscription.Dispose();
                }
                // Handlers are removed from the same Master instance they were added to, so Master
                // must still return it.
                if (WebXIService != null)
                {
                    WebXIService.Master.OnConnected -= WebXIService_OnConnected;
                    WebXIService.Master.OnDisconnected -= WebXiService_OnDisconnected;
                    WebXIService.Master.OnStateChanged -= WebXIService_OnStateChanged;
                    WebXIService.Master.OnCICRunningChanged -= WebXIService_OnCICRunningChanged;
                    WebXIService.Master.OnConfigurationChanged -= WebXiOnConfigurationChanged;
                    WebXIService.Master.ConnectionQualityChanged -= ConnectionQualityChanged;

                }
                if (ProjectService != null) ProjectService.SelectedMeasurementsChanged -= ProjectService_SelectedMeasurementsChanged;
            }
        }

        /// <summary>
        /// Shows the CIC information alert. Its action cancels the measurement load on the
        /// instrument through ImportService.
        /// </summary>
        private async Task CICUserResponseDialog(string message)
        {
            var alertconfig = new AlertConfig
            {
                Title = TextProvider.GetText($"",$"",$"CICInformation"),
                Message = message,
                OnAction=new Action(async() =>
                {
                    await ImportService.CancelMeasurementLoadOnDorribexAsync().ConfigureAwait(false);
                    
                })

            };
            // Alert returns at once and does not wait for the user to dismiss it.
            _userDialogs.Alert(alertconfig);
        }

        
    }

}
