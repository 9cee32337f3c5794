/*
 * Presentation state for the measurement view: which spectrum type (CPB or FFT) is shown, whether
 * spectra and the spectrum panel are visible, engineering-unit propagation, and the localized FFT
 * scaling and cursor choices. The constructor wires the view model to the project, plot, settings
 * and messenger events, so selection changes, cursor moves, tone-search changes and language
 * changes all come back through the handlers here. The SpectrumType setter is the hub: the CPB/FFT
 * flags, tone-search messages and the flac/spectra flags all end up there. It keeps the FFT and
 * CPB child view models' visibility and tone tables in step with the choice.
 */
using System;


using DevExpress.Mvvm.Native;

using Microsoft.Extensions.Logging;

using MvvmCross;
using MvvmCross.Binding;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using OxyPlot;

using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.WPF.Converters;

using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using Style = System.Windows.Style;
using DataGridCell = System.Windows.Controls.DataGridCell;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.Forms.DataFormats;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

using static OxyPlot.Axes.Axis;

#nullable disable
#pragma warning disable CA1416

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        
        /// <summary>
        /// Calls the icon lookup on every read; no image is stored in this class.
        /// </summary>
        public ImageSource FFTImage => Icons.GetImageSourceFromNodeTypeName(IconsTypes.FFT);

        private readonly DateToFormattedDateConverter _dateTimeConverter = new DateToFormattedDateConverter();

        private List<ParameterColumnData> _columnsData = new List<ParameterColumnData>();

        /// <summary>
        /// Links each measurement to the data-table row built for it, so a cursor message from
        /// elsewhere can select that measurement's row.
        /// </summary>
        private readonly Dictionary<Measurement, DataRow> _cursorRows = new Dictionary<Measurement, DataRow>();


        private readonly Hashtable _rowObjects = new Hashtable();
        private Hashtable _setupCache = new Hashtable();
        private List<string> _expandedGroups = new List<string>();

        public ObservableCollection<RightClickItemViewModel> HiddenTableItems { get; set; } = new ObservableCollection<RightClickItemViewModel>(); 



        /// <summary>
        /// Starts at -1, which is below any valid index.
        /// </summary>
        private int _CursorIndex = -1;

        /// <summary>
        /// The decimal separator is read once, from the culture current when the view model is
        /// built.
        /// </summary>
        private FrequencyIndexConverter _frequencyIndexConverter = new FrequencyIndexConverter("", "k", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

        private CICStatusValueConverter _cICStatusConverter = new CICStatusValueConverter();

        private IList<FFTAudioFile> _audioFiles = new List<FFTAudioFile>();

        /// <summary>
        /// Default of one decimal place; the constructor replaces it with the program setting when
        /// settings are supplied.
        /// </summary>
        private int _numbersOfDecimals = 1;

        private MvxObservableCollection<SpectrumSelectorMeasInfo> _fftMeasurementSelection = new MvxObservableCollection<SpectrumSelectorMeasInfo>();

        private SpectrumSelectorMeasInfo _fFTMeasurement = new SpectrumSelectorMeasInfo
        {
            MeasGuid = Guid.Empty,
            Name = string.Empty
        };

        /// <summary>
        /// CPB is the starting type, which also matches the fallback the setter forces for
        /// sound-meter measurements.
        /// </summary>
        private SpectrumTypes _spectrumType = SpectrumTypes.CPB;
        
        /// <summary>
        /// Validates and sets value for the associated property.<br/>
        /// Updates the state of UI controls affecting <i>spectra</i> visibility and spectrum tone data table visibility.<br/>
        /// Tries getting the last selected <i>spectrum tone</i> table(FFT or CPB) and if it's different from the current one:<br/>
        /// - Updates the value to the latest <i>spectrum tone</i> table state user could have pressed
        /// </summary>
        public SpectrumTypes SpectrumType
        {
            get => _spectrumType;
            set
            {
                // The forcing rules apply only when no calculation is selected. With a calculation
                // selected, any requested type is kept.
                if(_projectService?.CurrentProject?.SelectedCalculation == null)                                            // only when measurement-mode (doesn't matter if measure contains FFT or not)
                {
                    // Sound-meter data, or enviro data without flac audio, cannot show FFT, so a
                    // request for FFT becomes CPB.
                    if (!IsEnviro || (!AnyFlac && value == SpectrumTypes.FFT))                                              // sound-meter types measurements - always set to CPB - no question
                    { value = SpectrumTypes.CPB; }
                    // Since AnyFlac already implies IsEnviro, this rule only ever meets enviro
                    // data. For example, enviro with flac and CPB spectra hidden: a request for
                    // CPB becomes FFT, because FFT is then the only spectrum that can be shown.
                    if(AnyFlac && !_showSpectra)                                                                            // enviro types measurements with flac spectrum audio-files only - always set to FFT - no question
                    { value = SpectrumTypes.FFT; }
                }
                // Change notifications for the derived flags follow the store, because
                // ShowFFTSpectra and ShowAnySpectras are computed from it.
                SetProperty(ref _spectrumType, value);
                RaisePropertyChanged(nameof(ShowSpectra));
                RaisePropertyChanged(nameof(ShowFFTSpectra));
                // The FFT child is refreshed and told it appeared only when it becomes visible.
                // Otherwise it is told it disappeared, so it can drop work tied to being on
                // screen.
                FFTSpectrumViewModel.IsVisible = SpectrumType == SpectrumTypes.FFT;
                if (FFTSpectrumViewModel.IsVisible)
                {
                    UpdateFFT();
                    FFTSpectrumViewModel.ViewAppeared();
                }
                else 
                { 
                    FFTSpectrumViewModel.ViewDisappeared(); 
                }
                RaisePropertyChanged(nameof(ShowAnySpectras));

                RaisePropertyChanged(nameof(IsCPBSelected));
                RaisePropertyChanged(nameof(IsFFTSelected));

                // Broadcasts the chosen type as a named command so other listeners can follow the
                // switch.
                _messenger.Publish(new CommandMessage(this, null, SpectrumType == SpectrumTypes.FFT ? "SpectrumTypeFFT" : "SpectrumTypeCPB", null));

                if (SpectrumType == SpectrumTypes.FFT && FFTSpectrumViewModel.ToneTableToggled != SpectrumGroupViewModel.ToneTableToggled)          // default is OFF: FFTSpectrumViewModel.ToneTableViewModel.Active == false (when spectrumType == .FFT)
                { FFTSpectrumViewModel.ToneTableToggled = SpectrumGroupViewModel.ToneTableToggled; }                                                // cont.
                else if (SpectrumType == SpectrumTypes.CPB)                                                                                         // default is ON:  SpectrumGroupViewModel.ToneTableViewModel.Active == true (when spectrumType == .CPB)
                {
                    // Both branches of the condition give the FFT toggle's value (when the toggles
                    // are equal either one is the same), so in effect the CPB tone-table toggle
                    // takes over the FFT one. The user's last toggle carries across the switch.
                    SpectrumGroupViewModel.ToneTableToggled = FFTSpectrumViewModel.ToneTableToggled != SpectrumGroupViewModel.ToneTableToggled ? FFTSpectrumViewModel.ToneTableToggled : SpectrumGroupViewModel.ToneTableToggled; 
                }

                // At most one tone table is active: the one for the selected type, and only if its
                // toggle is on.
                if (SpectrumType == SpectrumTypes.CPB)
                {
                    FFTSpectrumViewModel.ToneTableViewModel.Active = false;
                    SpectrumGroupViewModel.ToneTableViewModel.Active = SpectrumGroupViewModel.ToneTableToggled;
                }
                else
                {
                    SpectrumGroupViewModel.ToneTableViewModel.Active = false;
                    FFTSpectrumViewModel.ToneTableViewModel.Active = FFTSpectrumViewModel.ToneTableToggled;
                }
            }
        }
        
        private void CursorMeasurementChanged(CursorMeasurementMessage message)
        {
            // Ignores cursor messages for measurements that are not in the current selection.
            if (message.Measurement == null || !_projectService.SelectedMeasurements.Contains(message.Measurement)) return;
            // Messages raised by a spectrum selector matter only while FFT is shown.
            if (message.Sender is SpectrumSelectorMeasInfo && !IsFFTSelected)
                return;
            if (message.Sender == this)
            {
                // A cursor change raised here also selects that measurement for the FFT view,
                // copying its name, id, frequency weighting and vibration flag.
                if (IsFFTSelected)
                    FFTMeasurement = new SpectrumSelectorMeasInfo() { Name = message.Measurement.MeasurementName, MeasGuid = message.Measurement.Id, SoundFreqWeight = message.Measurement.SoundFreqWeight, IsVibration = message.Measurement.IsVibration };
            }
            else if (_cursorRows.TryGetValue(message.Measurement, out DataRow row))
            {
                // Searches the default view rather than the table, so the selected item is the row
                // as sorted or filtered on screen. If the row is filtered out, SelectedRow becomes
                // null.
                SelectedRow = _dataTable.DefaultView.Cast<DataRowView>().FirstOrDefault(r => r.Row == row);
            }
        }

        /// <summary>
        /// Any tone-search type other than FFT maps to CPB. The switch goes through the
        /// SpectrumType setter, so the measurement-mode forcing rules still apply.
        /// </summary>
        private void ToneSearchTypeChanged(ChangeToneSearchTypeMessage message)
        {
            if (message.ToneSearchChangedType == ToneSearchTypes.FFT)
            {
                SpectrumType = SpectrumTypes.FFT;
            }
            else
            {
                SpectrumType = SpectrumTypes.CPB;
            }
        }

        public bool IsCPBSelected
        {
            // Derived from SpectrumType. Any write, true or false, selects CPB, and the
            // notification comes from the SpectrumType setter.
            get => SpectrumType == SpectrumTypes.CPB;
            set => SpectrumType = SpectrumTypes.CPB;
        }

        public bool IsFFTSelected
        {
            // Same pattern as IsCPBSelected: any write selects FFT, subject to the setter's
            // forcing rules.
            get => SpectrumType == SpectrumTypes.FFT;
            set => SpectrumType = SpectrumTypes.FFT;
        }
        

        public bool IsVibration
        {
            get => _isVibration;
            set
            {
                _isVibration = value;
                RaisePropertyChanged(nameof(IsVibration));
            }
        } 


        /// <summary>
        /// Changing the flag immediately pushes it to every dependent view model and service.
        /// </summary>
        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                SetProperty(ref _useEngineeringUnit, value);
                UpdateEngineeringUnit();
            }
        }



        /// <summary>
        /// Pushes the engineering-unit choice to the FFT service and the child view models,
        /// touching each only when it differs unless force is set. force also turns on when the FFT
        /// service or the global vibration unit is out of step with the settings. For example,
        /// toggling from off to on leaves the FFT service still off, so force becomes true, every
        /// child is updated and the profile runs its after-update step.
        /// </summary>
        private void UpdateEngineeringUnit(bool force = false)
        {
            force = force || _fFTService.UseEngineeringUnit != UseEngineeringUnit || UnitHelper.VibrationUnit != _programSettings.VibrationUnit;
            // sets default vibration unit setting if engineering is off
            UnitHelper.VibrationUnit = UseEngineeringUnit ? _programSettings.VibrationUnit : VibrationUnitType.DeviceSettings;

            // save the profile plot cursor time because the cursor will disappear when changing profile plot's vibration unit
            var timePlotCursor = _plotService.CursorTime;

            // Reapplies the Y-axis scaling, falling back to linear when the scaling choice is
            // hidden.
            UpdateYAxisScaling((ShowYAxisScaling) ? YAxisScaling.Value : Shared.Core.Enums.AxisScalings.Linear);

            if (_fFTService.UseEngineeringUnit != UseEngineeringUnit || force) { _fFTService.UseEngineeringUnit = UseEngineeringUnit; }

            if (MainProfileViewModel.UseEngineeringUnit != UseEngineeringUnit || force) { MainProfileViewModel.UseEngineeringUnit = UseEngineeringUnit; }

            if (OverviewViewModel.UseEngineeringUnit != UseEngineeringUnit || force)
                OverviewViewModel.UseEngineeringUnit = UseEngineeringUnit;

            // The profile's follow-up step runs only on a forced update, not on each per-child
            // difference.
            if (force) MainProfileViewModel.AfterUpdateEngineeringUnit();

            if (SpectrumGroupViewModel.UseEngineeringUnit != UseEngineeringUnit || force) { SpectrumGroupViewModel.UseEngineeringUnit = UseEngineeringUnit; }

            if (FFTSpectrumViewModel.UseEngineeringUnit != UseEngineeringUnit || force) { FFTSpectrumViewModel.UseEngineeringUnit = UseEngineeringUnit; }

            // Rebuilds the measurement-dependent state as if the selection changed, unless an
            // update is already in progress.
            if (!_isUpdating) ProjectServiceSelectedMeasurementsChanged(null, null);

            // restore the profile plot cursor time because the cursor will disappear when changing profile plot's vibration unit
            _plotService.CursorTime = timePlotCursor;

            // The audio plot margin is adjusted after the rebuild, since the unit change can alter
            // the profile's axis labels.
            MainProfileViewModel.ProfileAudioPlayer.UpdateAudioPlotMargin();

            RaisePropertyChanged(nameof(ShowYAxisScaling));
        }

        public IVisibleParametersService VisibleParametersService { get; }

        public bool AnyAudio
        {
            get => _anyAudio;
            set => SetProperty(ref _anyAudio, value);
        }

        public bool IsEnviro
        {
            get => _isEnviro;
            set => SetProperty(ref _isEnviro, value);
        }


        /// <summary>
        /// Having spectra also turns on showing them, which can re-open the spectrum panel through
        /// HideSpectrumPanel.
        /// </summary>
        public bool AnySpectra
        {
            get => _anySpectra;
            set
            {
                SetProperty(ref _anySpectra, value);
                ShowSpectra = _anySpectra;
            }
        }

        public bool ShowSpectra
        {
            get => _showSpectra;
            set
            {
                // Both derived flags depend on this field, so they are re-announced before the
                // panel state is re-evaluated.
                SetProperty(ref _showSpectra, value);
                RaisePropertyChanged(nameof(ShowFFTSpectra));
                RaisePropertyChanged(nameof(ShowAnySpectras));
                HideSpectrumPanel();
            }
        }

        public bool AnyFlac
        {
            // The stored flag counts only for enviro measurements, so sound-meter data never
            // reports flac.
            get 
            { 
                return _anyFlac && IsEnviro; 
            }
            set
            {
                SetProperty(ref _anyFlac, value);
                // FFT spectra are shown exactly when flac audio is available.
                ShowFFTSpectra = AnyFlac;

                if (_projectService?.CurrentProject?.SelectedCalculation == null)                                           // only when measurement-mode (doesn't matter if measure contains FFT or not)
                {
                    // Re-runs the SpectrumType rules when flac availability changes: losing flac
                    // moves FFT back to CPB, and gaining it while CPB spectra are hidden moves to
                    // FFT.
                    if (!AnyFlac && IsFFTSelected) { SpectrumType = SpectrumTypes.CPB; }                                    // ... but always set to to CPB - no question
                    if (AnyFlac && !_showSpectra && !IsFFTSelected) { SpectrumType = SpectrumTypes.FFT; }                   // enviro types measurements with flac spectrum audio-files only - always set to FFT - no question
                }
            }
        }

        public bool ShowFFTSpectra
        {
            // Shown only when flac data allows it, FFT is the selected type and the main spectrum
            // panel is toggled on.
            get => _showFFTSpectra && SpectrumType == SpectrumTypes.FFT && MainSpectrumToggleButton; 
            set
            {
                SetProperty(ref _showFFTSpectra, value);
                RaisePropertyChanged(nameof(ShowSpectra));
                RaisePropertyChanged(nameof(ShowAnySpectras));
                HideSpectrumPanel();
            }
        }
        
        /// <summary>
        /// Reads the raw fields, not the getters, so it ignores the selected type and the panel
        /// toggle; otherwise the panel could not reopen itself.
        /// </summary>
        public bool ShowAnySpectras => _showSpectra || _showFFTSpectra;

        /// <summary>
        /// Closes the spectrum panel when there is nothing to show and remembers that it did so. It
        /// reopens the panel only if it was the one that closed it, so a panel the user closed
        /// stays closed.
        /// </summary>
        private void HideSpectrumPanel()
        {
            if(!ShowAnySpectras && MainSpectrumToggleButton) 
            {
                MainSpectrumToggleButton = false;
                _spectrumToggleButtonForcedOff = true;
            }
            else if(_spectrumToggleButtonForcedOff && ShowAnySpectras) 
            {
                MainSpectrumToggleButton = true;
                _spectrumToggleButtonForcedOff = false;
            }                
        }

        /// <summary>
        /// Each entry is a configuration path plus a second key. The Signal entries carry null as
        /// the second key, the Frame/Module entries a field name.
        /// </summary>
        private readonly List<string[]> MeasurementChain = new List<string[]>() { new [] { "Configuration/Frame/Module", "Type" }, new [] { "Configuration/Frame/Module", "Description" }, new [] { "Configuration/Frame/Module", "SerialNumber" }, new [] { "Configuration/Frame/Module", "Version" }, new [] { "Configuration/Frame/Module", "SoftwareType" }, new [] { "Configuration/Frame/Module", "SoftwareDescription" }, new [] { "Configuration/Frame/Module", "SoftwareVersion" }, new [] { "Configuration/Signal/TransducerType", null }, new [] { "Configuration/Signal/TransducerSerialNumber", null }, new [] { "Configuration/Signal/TransducerManufacturer", null }, new [] { "Configuration/Signal/PhysicalQuantity", null }, new [] { "Configuration/Signal/SoundField", null }, new [] { "Configuration/Signal/CalibrationDateTime", null }, new [] { "Configuration/Signal/CalibrationSensitivity", null }, new [] { "Configuration/Signal/HighpassFilter", null }, new[] { "Configuration/Signal/Windscreen", null } };
        /// <summary>
        /// Setup paths listed in a fixed order.
        /// </summary>
        private readonly List<string> SetupParameters = new List<string>()
        {
            "Setup/ControlLoggingMode",  "Setup/ControlMeasurementTimeControl",
            "Setup/ControlPresetTime", "Setup/ControlLoggingInterval",
            "Setup/ControlBBFastLoggingInterval", "Setup/ControlCPBFastLoggingInterval",
            "Setup/ControlBackEraseMode",
            "Setup/ControlBackEraseTime", "Setup/FrequencyCPBBandwidth",
            "Setup/FrequencyCPBBandwidth2nd", "Setup/FrequencyRange", "Setup/BBStatisticsBasedOn",
            "Setup/CPBStatisticsBasedOn", "Setup/StatisticsPercentile1", "Setup/StatisticsPercentile2",
            "Setup/StatisticsPercentile3", "Setup/StatisticsPercentile4", "Setup/StatisticsPercentile5",
            "Setup/AudioRecordingListenQuality", "Setup/AudioRecordingAnalysisQuality",
            "Setup/AudioRecordingTrigger", "Setup/AudioRecordingPrerecordingTime",
            "Setup/ControlMeasurementStartControl", "Setup/ControlImpulseTriggerLevel",
            "Setup/ControlImpulseTriggerRepeat"
        };

        /// <summary>
        /// Holds a spectrum type and two flags; null until something stores a state.
        /// </summary>
        private Tuple<SpectrumTypes, bool, bool> _visualStateBeforeCalculationSelected = null;
        /// <summary>
        /// The panel toggles and their first-update flags all start true, so the table, profile and
        /// spectrum panels begin open.
        /// </summary>
        private bool _mainTableWasSelected = true;
        private bool _firstMainTableUpdate = true;
        private bool _mainTableToggleButton = true;
        private bool _firstMainProfileUpdate = true;
        private bool _mainProfileToggleButton = true;
        private bool _firstMainSpectrumUpdate = true;
        private bool _mainSpectrumToggleButton = true;

        public MeasurementViewModel(IProjectService projectService, IMvxTextProvider textProvider,
            IVisibleParametersService visibleParametersService, IPlotService plotService,
            IMvxMessenger messenger, IProgramSettings programSettings, IMarkerService markerService, IFFTService fFTService)
        {
            // Without a project service the constructor stops here: no events are hooked, no
            // settings are read and the data table is not created.
            if (projectService == null) return;
            _projectService = projectService;
            _projectService.SelectedMeasurementsChanged += ProjectServiceSelectedMeasurementsChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
            _plotService = plotService;
            _plotService.CursorTimeChanged += PlotServiceCursorTimeChanged;
            _plotService.SelectedMarkerChanged += PlotServiceSelectedMarkerChanged;
            _plotService.MainProfileInteractionEnded += MainProfileViewModelInteractionEnded;
            _programSettings = programSettings;
            _textProvider = textProvider;
            _markerService = markerService;
            VisibleParametersService = visibleParametersService;
            VisibleParametersService.PropertyChanged += VisibleParametersService_PropertyChanged;
            _fFTService = fFTService;
            if (programSettings != null)
            {
                // On a language change, the localized lists are rebuilt and the scalings re-picked
                // from the saved settings. The backing fields are written directly and the changes
                // announced afterwards, so the setters' side effects do not run.
                programSettings.LanguageChanged += (object sender, EventArgs args) =>
                {
                    MarkersReloaded(this);

                    SetFFTParameters();

                    // Matching is on the enum value, because the display keys have just changed
                    // language. If no entry matches, FirstOrDefault yields a default pair with a
                    // null key.
                    _yScaling = YScalings.FirstOrDefault(x => x.Value == programSettings.FFTYScaling);      // Update YScaling
                    _xScaling = AxisScalings.FirstOrDefault(x => x.Value == programSettings.FFTXScaling);
                    _yAxisScaling = AxisScalings.FirstOrDefault(x => x.Value == programSettings.YAxisScaling);
                    RaisePropertyChanged(nameof(YScaling));
                    RaisePropertyChanged(nameof(XScaling));
                    RaisePropertyChanged(nameof(YAxisScaling));
                    RaisePropertyChanged(nameof(LocalizableString));    // To update "Text" property
                };
                _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
                programSettings.DecimalPlacesChanged += ProgramSettings_DecimalPlacesChanged;

                // Each weather unit is watched individually, so a change to any one of them
                // reaches WeatherUnitChanged.
                programSettings.WeatherUnits.ForEach(w => w.PropertyChanged += WeatherUnitChanged);

                // Same initial selection as the language handler, but without change
                // notifications, since no view is bound yet.
                SetFFTParameters();
                _yScaling = YScalings.FirstOrDefault(x => x.Value == programSettings.FFTYScaling);
                _xScaling = AxisScalings.FirstOrDefault(x => x.Value == programSettings.FFTXScaling);
                _yAxisScaling = AxisScalings.FirstOrDefault(x => x.Value == programSettings.YAxisScaling);
            }

            // Room for two spectrum parameter sets.
            _selectedMeasurementSpectrumsParameters = new (string, int, HashSet<string>, List<string>)[2];

            // The application kind is read once from the IoC container and fixed for the life of
            // this instance.
            IsEnviro = Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro;

            // Sound-meter mode collapses the marker toolbar instead of switching it per state,
            // because its tick icons would otherwise stay visible.
            MarkerToolBarVisible = (IsEnviro) ? Visibility.Visible : Visibility.Collapsed;     // For SoundMeter, cannot alwasys hide, because tick icons are visible

            _dataTable = new DataTable();
        
            // Strong references keep these handlers alive inside the messenger for as long as the
            // subscriptions exist.
            messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded, MvxReference.Strong);
            messenger?.Subscribe<ChangeToneSearchTypeMessage>(ToneSearchTypeChanged, MvxReference.Strong);
            messenger?.Subscribe<CursorMeasurementMessage>(CursorMeasurementChanged, MvxReference.Strong);
            _messenger = messenger;
            MainProfileViewModel.MainProfileUpdated += MainProfileViewModelMainProfileUpdated;
            MainProfileViewModel.PropertyChanged += MainProfileViewModelPropertyChanged;
            // Post weightings start at Z.
            SetPostWeightings(FreqWeight.Z);  
        }

        private void MainProfileViewModelInteractionEnded(object sender, EventArgs e)
        {
            // Treats the end of a profile interaction as a cursor move, so dependent views refresh
            // once at the final position.
            PlotServiceCursorTimeChanged(this, null);
        }

        private void MainProfileViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to ShowFastData matters, because fast CPB data counts as spectra only
            // while fast data is shown.
            if (e.PropertyName != nameof(MainProfileViewModel.ShowFastData)) return;         
            // Measurements that raised an unexpected exception are left out of the check.
            var measures = _projectService.SelectedMeasurements
                .Where(m => m.UnexpectedException == null)
                .OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
           
            AnySpectra = measures.Any(c => c.AnyLoggedSpectra || c.AnyTotalSpectra 
                || ( MainProfileViewModel.ShowFastData && c.AnyFastCPBData ));
            // Asks the spectrum group to recompute from the current selection.
            SpectrumGroupViewModel.SelectedMeasurementsChanged(null, null);
        } 

        public string GetText(string text)
        {
            // Looks the key up with empty namespace and type names. With no text provider the
            // result is null, and list labels then consist of only the appended space.
            return _textProvider?.GetText(string.Empty, string.Empty, text);
        }

        private void SetFFTParameters()
        {
            // Each display key is the localized enum name plus a trailing space, and the enum
            // value travels with it.
            YScalings = new MvxObservableCollection<KeyValuePair<string, FFTYScalings>>(new[]
            {
                new KeyValuePair<string, FFTYScalings>(GetText(FFTYScalings.Linear.ToString()) + " ", FFTYScalings.Linear),
                new KeyValuePair<string, FFTYScalings>(GetText(FFTYScalings.Spectrum.ToString()) + " ", FFTYScalings.Spectrum),
                new KeyValuePair<string, FFTYScalings>(GetText(FFTYScalings.Density.ToString()) + " ", FFTYScalings.Density),
                new KeyValuePair<string, FFTYScalings>(GetText(FFTYScalings.NotCorrectedSpectrum.ToString()) + " ", FFTYScalings.NotCorrectedSpectrum)
            });
            RaisePropertyChanged(nameof(YScalings));
            // KeyValuePair equality compares both key and value. After a language change the old
            // key text no longer matches, so this falls back to the first entry (Linear) until the
            // caller restores the saved choice.
            YScaling = YScalings.Contains(YScaling) ? YScaling : YScalings[0];

            AxisScalings = new MvxObservableCollection<KeyValuePair<string, AxisScalings>>(new[]
            {
                new KeyValuePair<string, AxisScalings>(GetText(Shared.Core.Enums.AxisScalings.Linear.ToString()) + " ", Shared.Core.Enums.AxisScalings.Linear),
                new KeyValuePair<string, AxisScalings>(GetText(Shared.Core.Enums.AxisScalings.Logarithmic.ToString()) + " ", Shared.Core.Enums.AxisScalings.Logarithmic)
            });
            // Same keep-or-first rule as the Y scaling. Here the selection is assigned before the
            // list change is announced.
            XScaling = AxisScalings.Contains(XScaling) ? XScaling : AxisScalings[0];
            RaisePropertyChanged(nameof(AxisScalings));

            // Seven cursor modes, in the order listed, with Off first as the fallback.
            XCursors = new MvxObservableCollection<KeyValuePair<string, FFTCursors>>(new[]
            {
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.Off.ToString()) + " ", Shared.Core.Models.FFTCursors.Off),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.X.ToString()) + " ", Shared.Core.Models.FFTCursors.X),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.XX.ToString()) + " ", Shared.Core.Models.FFTCursors.XX),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.Automatic.ToString()) + " ", Shared.Core.Models.FFTCursors.Automatic),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.Automatic2.ToString()) + " ", Shared.Core.Models.FFTCursors.Automatic2),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.Tone.ToString()) + " ", Shared.Core.Models.FFTCursors.Tone),
                new KeyValuePair<string, FFTCursors>(GetText(Shared.Core.Models.FFTCursors.Band.ToString()) + " ", Shared.Core.Models.FFTCursors.Band)
            });
            // Keeps the current cursor only if its localized text is unchanged, otherwise falls
            // back to Off.
            XCursor = XCursors.Contains(XCursor) ? XCursor : XCursors[0];
            RaisePropertyChanged(nameof(XCursors));
        }
    }
}
