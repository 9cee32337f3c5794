/*
 * Works out which result views (total, profile, spectra, spectra-only, audio, FLAC) should be
 * enabled. It recomputes when the master instrument connects or disconnects, when chosen project
 * properties change, or when UpdateVisibility is called. On phones it combines flags from the
 * selected measurements. On other devices it reads either the current measurement loaded from file
 * or the connected master instrument. Each result goes into a notifying property, and then
 * AnyChanged is raised once so listeners refresh after all the flags are settled.
 */
using System.ComponentModel;
using System.Linq;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Services
{
    public class VisibleParametersService : MvxNotifyPropertyChanged, IVisibleParametersService
    {
        /// <summary>
        /// Name of the configuration item that LoggingEnabledOnDorribex looks for in the master's
        /// configuration groups.
        /// </summary>
        private const string ControlMeasurementMode = "ControlLoggingMode";
        private readonly IMultiWebXiService _webXIService;
        private readonly IProjectService _projectService;
        private readonly DeviceType _deviceType;
        private bool _enableTotal;
        private bool _enableProfile;
        private bool _enableSpectra;
        private bool _enableSpectraOnly;
        private bool _anyAudio;
        private bool _anyFlac;
        private int _timesShownAfterConnect;

        public VisibleParametersService(IMultiWebXiService webXIService, IProjectService projectService, IDeviceInfo deviceInfo)
        {
            _webXIService = webXIService;
            _webXIService.Master.OnConnected += WebXIServiceConnectionChanged;
            _webXIService.Master.OnDisconnected += WebXIServiceConnectionChanged;

            _projectService = projectService;
            _projectService.PropertyChanged += ProjectServicePropertyChanged;
            _deviceType = deviceInfo.DeviceType;
        }

        private void WebXIServiceConnectionChanged(object sender, System.EventArgs e)
        {
            SetButtons();
        }

        private void ProjectServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Phones refresh on IsDirty and other devices on CurrentMeasurement; both refresh on
            // MeasurementsCollectionChanged, and every other property name is ignored.
            switch (e.PropertyName)
            {
                case "IsDirty":
                    if (_deviceType != DeviceType.Phone)
                        return;
                    break;

                case "CurrentMeasurement":
                    if (_deviceType == DeviceType.Phone)
                        return;
                    break;

                case "MeasurementsCollectionChanged":
                    break;

                default:
                    return;
            }
            SetButtons();
        }

        private void SetButtons()
        {
            var enabledTotal = false;
            var enableProfile = false;
            var enableSpectra = false;
            var enableAudio = false;
            var enableFlac = false;
            // enable only spectra (linear and/or loglin) if there is not broadband spectra but either linear or loglin spectra available.
            if (_deviceType == DeviceType.Phone)
            {
                // Measurements that recorded an UnexpectedException are left out, and the flags
                // are OR-ed, so one remaining measurement with data is enough to enable a view.
                var list = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
                foreach (var selectedMeasurement in list)
                {
                    enabledTotal |= selectedMeasurement.AnyTotal;
                    enableProfile |= selectedMeasurement.AnyLogged;
                    enableSpectra |= selectedMeasurement.AnyTotalSpectra;
                    enableSpectra |= selectedMeasurement.AnyLoggedSpectra;
                    enableAudio |= selectedMeasurement.AnyAudio;
                    enableFlac |= selectedMeasurement.AnyFlac;
                }
            }
            else
            {
                // On a non-phone device with the master disconnected, every local flag stays
                // false, so all views end up disabled.
                if (_webXIService.Master.Connected)
                {
                    var currentMeasurement = _projectService?.CurrentProject?.CurrentMeasurement;
                    // If loaded from file
                    if (currentMeasurement is { IsLoadedFromFile: true })
                    {
                        enabledTotal = currentMeasurement.BroadbandBufferTotal?.Any() ?? false;
                        // Once the master reports ResultMeasured, the profile flag follows the
                        // instrument's logging setting; before that it depends on whether the file
                        // has time-axis data.
                        enableProfile = _webXIService.Master.State == MeasurementState.ResultMeasured
                            ? LoggingEnabledOnDorribex()
                            : (currentMeasurement.TimeAxisBuffer?.Any() ?? false);
                        enableSpectra = currentMeasurement.SpectrumBufferTotal?.Any() ?? false;

                        enableFlac = currentMeasurement.AnyFlac;
                    }
                    else
                    {
                        // A live instrument is judged by whether it has any broadband or spectrum
                        // sequences, plus its logging and FLAC settings.
                        enabledTotal = _webXIService.Master.BroadbandSequences.Count() > 0;
                        enableSpectra = _webXIService.Master.SpectrumSequences.Count() > 0;
                        enableProfile = LoggingEnabledOnDorribex();
                        enableFlac = _webXIService.Master.FlacEnabledOnDorribex();
                    }
                }
            }

            // Spectra alone also enable the total view. For example, with no broadband data,
            // spectra present and profile data present: EnableTotal is true, EnableProfile is
            // true, EnableSpectraOnly is true.
            EnableTotal = enabledTotal || enableSpectra;
            EnableProfile = EnableTotal && enableProfile;
            EnableSpectra = enableSpectra;
            EnableSpectraOnly = !enabledTotal && enableSpectra;

            AnyAudio = enableAudio;
            AnyFlac = enableFlac;
            // AnyChanged is a plain auto-property that does not notify, so it is raised by hand
            // only after every other flag has been set.
            AnyChanged = true;

            RaisePropertyChanged(nameof(AnyChanged));
        }

        private bool LoggingEnabledOnDorribex()
        {
            var controlLoggingEnabled = false;
            // Walks every nested configuration group. The first group whose ControlLoggingMode
            // item holds a long decides the result: 1 means enabled and any other number means
            // disabled. If no group holds a long, the result is false.
            var allGroups = _webXIService.Master.DORRIBEXConfiguration.Groups.Flatten(configGroup => true, configGroup => configGroup.Groups);
            foreach (var configGroup in allGroups)
            {
                var item = configGroup.Items.FirstOrDefault(i => i.Name == ControlMeasurementMode);
                var itemValue = item?.Value;
                // A missing item, a null value or a value that is not a long does not end the
                // search; the next group is tried.
                if (itemValue is not long value)
                    continue;

                controlLoggingEnabled = value == 1;
                break;
            }
            return controlLoggingEnabled;
        }

        public bool AnyChanged { get; set; }

        public bool EnableTotal
        {
            get => _enableTotal;
            set => SetProperty(ref _enableTotal, value);
        }

        public bool EnableProfile
        {
            get => _enableProfile;
            set => SetProperty(ref _enableProfile, value);
        }

        public bool EnableSpectra
        {
            get => _enableSpectra;
            set => SetProperty(ref _enableSpectra, value);
        }

        public bool EnableSpectraOnly
        {
            get => _enableSpectraOnly;
            set => SetProperty(ref _enableSpectraOnly, value);
        }

        public bool AnyAudio
        {
            get => _anyAudio;
            set => SetProperty(ref _anyAudio, value);
        }

        public bool AnyFlac
        {
            get => _anyFlac;
            set => SetProperty(ref _anyFlac, value);
        }

        public int TimesShownAfterConnect
        {
            get => _timesShownAfterConnect;
            set
            {
                _timesShownAfterConnect = value;
                // Values above 2 are stored as 2, so setting 5 gives 2, while values of 2 or less,
                // negatives included, are stored as given.
                if (_timesShownAfterConnect > 2)
                    _timesShownAfterConnect = 2;

                // Only a stored value of exactly 1 re-raises AnyChanged, so listeners can refresh
                // on the first showing after a connect.
                if (_timesShownAfterConnect == 1 )
                    RaisePropertyChanged(nameof(AnyChanged));
            }
        }

        /// <summary>
        /// Public way to force the same recomputation that the event handlers trigger.
        /// </summary>
        public void UpdateVisibility()
        {
            SetButtons();
        }
    }
}
