/*
 * Serves as the view model behind a project menu. It shows and edits the current project's name,
 * opens instrument configuration or settings, and jumps straight back into a running or paused
 * measurement when the view appears. Sharing is split across a message round trip.
 * ShareMeasurementAsync checks for measurements and an internet connection, subscribes to
 * PasswordChangedMessage and opens the password page. OnPasswordChanged then passes the chosen
 * password to SendProjectAsync, which groups measurement metadata by instrument serial number and
 * hands it to the import service while a cancellable dialog is shown. ViewAppeared and
 * ViewDisappeared attach and detach a PropertyChanged handler on the current project so the
 * displayed name follows renames.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.WebBrowser;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross.Views;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class ProjectMenuViewModel : BaseViewModel, IDisposable
    {
        private readonly IEnvProjectService _projectService;
        private readonly IMeasureToolbarService _measureToolbarService;
        private readonly IUploadService _uploadService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IImportService _importService;
        private readonly IOpenMeasurementDialogService _openMeasurementDialogService;
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;
        private readonly IMultiWebXiService _webXi;

        public IMultiWebXiService WebXi => _webXi;
        public IUploadService UploadService => _uploadService;
        public IMeasureToolbarService MeasureToolbarService => _measureToolbarService;

        /// <summary>
        /// Holding the token keeps the PasswordChangedMessage subscription alive between opening
        /// the password page and the message arriving; disposing it ends the subscription.
        /// </summary>
        private MvxSubscriptionToken _passwordChangedSubscription;
        /// <summary>
        /// Set for the duration of SendProjectAsync after a password arrives, so CanShare reports
        /// false while a share is in progress.
        /// </summary>
        private bool _isSharing;
        private string _projectName;
        private MvxCommand _navigateToInstrumentCommand;
        private MvxCommand _navigateToSettingsCommand;
        private MvxCommand _finishedEditingProjectNameCommand;
        private MvxAsyncCommand _shareCommand;
        /// <summary>
        /// Created each time an active measurement is reopened; the progress dialog's cancel action
        /// calls Cancel on it.
        /// </summary>
        CancellationTokenSource _loadingMeasurementCancellationSource;

        public ProjectMenuViewModel(IMvxTextProvider textProvider,
                                    IEnvProjectService projectService,
                                    IMultiWebXiService webXi,
                                    IMeasureToolbarService measureToolbarService,
                                    IUploadService uploadService,
                                    IImportService importService,
                                    IOpenMeasurementDialogService openMeasurementDialogService,
                                    IMvxMessenger messenger,
                                    IMvxNavigationService navigationService) : base(textProvider)
        {
            _projectService = projectService;
            _navigationService = navigationService;
            _webXi = webXi;
            _measureToolbarService = measureToolbarService;
            _uploadService = uploadService;
            _importService = importService;
            _openMeasurementDialogService = openMeasurementDialogService;
            _messenger = messenger;

            // Resolved optionally: if no dialog service is registered the field stays null, and
            // every alert and progress call below is skipped through the null-conditional
            // operator.
            Mvx.IoCProvider.TryResolve(out _userDialogs);

            // The name is only copied here when a project already exists; ViewAppeared reads it
            // again and expects CurrentProject to be non-null by then.
            if (_projectService?.CurrentProject != null)
                ProjectName = _projectService.CurrentProject.Name;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _loadingMeasurementCancellationSource?.Dispose();
            }
        }

        public override void ViewAppeared()
        {
            ProjectName = _projectService.CurrentProject.Name;

            // Removing before adding keeps exactly one subscription when the view appears
            // repeatedly; removing a handler that is not attached does nothing.
            _projectService.CurrentProject.PropertyChanged -= CurrentProject_PropertyChanged;
            _projectService.CurrentProject.PropertyChanged += CurrentProject_PropertyChanged;

            // A measurement still running or paused takes over the screen at once instead of
            // leaving the user on the menu.
            if (MeasureToolbarService.MeasureState == MeasurementState.Running ||
                MeasureToolbarService.MeasureState == MeasurementState.Paused)
                NavigateToActiveMeasurement();

            base.ViewAppeared();
        }


        public override void ViewDisappeared()
        {
            _loadingMeasurementCancellationSource?.Dispose();
            // Detaching here pairs with the attach in ViewAppeared so the project does not keep
            // calling into a hidden view model.
            _projectService.CurrentProject.PropertyChanged -= CurrentProject_PropertyChanged;

            base.ViewDisappeared();
        }

        public string ProjectName
        {
            get => _projectName;
            set => SetProperty(ref _projectName, value);
        }


        public ICommand NavigateToInstrumentCommand => _navigateToInstrumentCommand ??
                (_navigateToInstrumentCommand = new MvxCommand(NavigateToInstrument));

        private void NavigateToInstrument()
        {
            _navigationService.Navigate<EnvConfigurationViewModel>();
        }

        public ICommand NavigateToSettingsCommand => _navigateToSettingsCommand ??
                (_navigateToSettingsCommand = new MvxCommand(NavigateToSettings));

        private void NavigateToSettings()
        {
            _navigationService.Navigate<SettingsViewModel>();
        }

        public ICommand FinishedEditingProjectNameCommand =>
            _finishedEditingProjectNameCommand ??= new MvxCommand(FinishedEditingProjectName);


        private void FinishedEditingProjectName()
        {
            // The project service both renames the current project and uploads the new name; the
            // name comes from the bound ProjectName property.
            _projectService.SetAndUploadCurrentProjectName(ProjectName);
        }

        public ICommand ShareCommand => _shareCommand ??=
new MvxAsyncCommand(ShareMeasurementAsync, () => CanShare);


        /// <summary>
        /// False while the master instrument's connection is temporarily lost or while a share is
        /// being sent.
        /// </summary>
        public bool CanShare
        {
            get
            {
                return _webXi.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost
                   && !_isSharing;
            }
        }

        private async Task ShareMeasurementAsync()
        {
            // A project without measurements is silently ignored, with no dialog shown.
            if (_projectService.CurrentProject.MeasurementsMetadata.Count == 0)
                return;

            if (!_importService.HasInternetConnection)
            {
                await (_userDialogs?.AlertAsync(GetText("SharingNoInternetConnectionText"),
                   GetText("SharingNoInternetConnectionHeader"),
                   GetText("OK")) ?? Task.CompletedTask).ConfigureAwait(false);
                return;
            }

            // Any earlier subscription is disposed first, so abandoning the password page and
            // sharing again still leaves only one live handler.
            _passwordChangedSubscription?.Dispose();
            _passwordChangedSubscription = _messenger.Subscribe<PasswordChangedMessage>(OnPasswordChanged);
            // The password is not returned by this navigation; it arrives later through
            // PasswordChangedMessage and is handled in OnPasswordChanged.
            await _navigationService.Navigate<PasswordViewModel, PasswordViewModelPrepareData>(new PasswordViewModelPrepareData
            {
                TypeAndSerialNumber = string.Empty,
                ChangeOnInstrument = false,
                PasswordType = PasswordType.ShareDocument
            }).ConfigureAwait(false);
        }

        private async void OnPasswordChanged(PasswordChangedMessage passwordMessage)
        {
            // Unsubscribing first makes the handler run once per share attempt, whether or not a
            // password was set.
            _passwordChangedSubscription?.Dispose();

            if (passwordMessage.PassWordSet)
            {
                _isSharing = true;
                string projectName = _projectService.CurrentProject.Name;
                string pw = passwordMessage.Password;
                // Spaces and quotes are rewritten only when the password contains a double quote.
                // For example, a b"c becomes a!$!b"c after the first Replace and a!$!b!%!c after
                // the second, while a password with spaces but no quote passes through unchanged.
                if (!string.IsNullOrEmpty(pw) && pw.Contains("\""))
                {
                    pw = pw.Replace(" ", "!$!");
                    pw = pw.Replace("\"", "!%!");
                }
                await SendProjectAsync(projectName, pw).ConfigureAwait(false);
                _isSharing = false;
            }
        }

        private async Task SendProjectAsync(string projectName, string password)
        {
            // A single source serves the whole send: the dialog's cancel action cancels it, and
            // the same instance is handed to SendMeasurementsAsync so the import service can see
            // the request.
            CancellationTokenSource measurementSource = new CancellationTokenSource();


            _openMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource> { measurementSource },
                                                     new List<Action>
                                                     {
                                                        () =>
                                                        {
                                                            measurementSource.Cancel();
                                                        }
                                                     }
                                                     , GetText("PreparingMeasurementForSharing"));

            Dictionary<string, List<ImportMetadata>> measurementfiles = new Dictionary<string, List<ImportMetadata>>();

            // The multi-instrument path is taken only when the project is flagged as
            // multi-instrument and more than one client exists. Otherwise all measurements are
            // filed under the master instrument.
            if (_projectService.CurrentProject.IsMultiInstrumentProject && _webXi.Count > 1)
            {
                IEnvMultiProjectService multiProjectService = Mvx.IoCProvider.Resolve<IEnvMultiProjectService>();
                ProjectMetadata multiProject = multiProjectService.ReadProjectMeasurements(_projectService.CurrentProject.SettingsFile);
                // Measurement lists come from the project's settings file and are kept only for
                // clients whose connection is not temporarily lost. A serial number with no
                // matching entry yields a default pair with a null Key, which is skipped.
                foreach (IWebxiServiceClient client in _webXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost))
                {
                    var v = multiProject.Measurements.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation.SerialNumber);
                    if (v.Key != null)
                        measurementfiles.Add(v.Key, v.Value.ToList());
                }
            }
            else
            {
                ObservableCollection<MeasurementMetadata> measurements = _projectService.CurrentProject.MeasurementsMetadata;
                List<ImportMetadata> measurementsToAdd = new List<ImportMetadata>();
                foreach (MeasurementMetadata meas in measurements)
                {
                    // Each measurement is mapped to import metadata: Name carries the measurement
                    // number as text, and AdditionalInformation carries the elapsed seconds
                    // formatted with the invariant culture, so 90.5 seconds is always written as
                    // 90.5 whatever the device locale.
                    ImportMetadata impItem = new ImportMetadata
                    {
                        CreationTime = meas.CreationTime,
                        Name = meas.MeasurementNumber.ToString(),
                        AdditionalInformation = meas.ElapsedTime.TotalSeconds.ToString(CultureInfo.InvariantCulture),
                        MeasurementName = meas.MeasurementName
                    };

                    measurementsToAdd.Add(impItem);
                }

                measurementfiles.Add(_webXi.Master.DORRIBEXDeviceInformation.SerialNumber, measurementsToAdd);
            }
            
            // An empty dictionary, for example when no connected client matched the settings file,
            // sends nothing but still hides the dialog below.
            if (measurementfiles.Count > 0)
            {
                if (!await _importService.SendMeasurementsAsync(projectName, password,
                                                                          measurementfiles, measurementSource).ConfigureAwait(false))
                {
                    // A failure caused by the user cancelling shows no error. Otherwise the
                    // progress dialog is hidden first so the alert is not covered; the HideDialog
                    // call after this block runs in every case.
                    if (!measurementSource.IsCancellationRequested)
                    {
                        _openMeasurementDialogService?.HideDialog();
                        await (_userDialogs?.AlertAsync(GetText("SharingErrorText"), GetText("Error"),
                            GetText("OK")) ?? Task.CompletedTask).ConfigureAwait(false);
                    }
                }
            }

            _openMeasurementDialogService?.HideDialog();
        }

        private void NavigateToActiveMeasurement()
        {
            // The progress dialog stays up while the measurement toolbar service creates the new
            // measurement, then it is hidden.
            _loadingMeasurementCancellationSource = new CancellationTokenSource();
            IProgressDialog progressDialog = StartOpenMeasurementDialog();

            _measureToolbarService.CreateNewMeasurement();
            progressDialog?.Hide();
        }

        private IProgressDialog StartOpenMeasurementDialog()
        {
            ProgressDialogConfig settings = new ProgressDialogConfig
            {
                Title = GetText("LoadingMeasurement"),
                OnCancel = () =>
                {
                    _loadingMeasurementCancellationSource.Cancel();
                }
            };
            // Returns null when no dialog service is registered, which is why the caller hides the
            // dialog through the null-conditional operator.
            return _userDialogs?.Progress(settings);
        }

        private void CurrentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Name changes are taken over, which keeps the displayed title in step with
            // renames made elsewhere.
            if (e.PropertyName == nameof(IProject.Name))
                ProjectName = ((IProject)sender).Name;
        }
    }
}
