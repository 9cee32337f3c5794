/*
 * Backs the profile search sidebar: the user picks a search type (level trigger, tonality,
 * difference, low frequency, impulsivity, weather or time blocks), a parameter and thresholds, and
 * each choice is copied into the shared plot service. SetProfileSearch then writes a readable
 * description and the type there. ProjectChanged and SetDefaultParameters rebuild the parameter
 * dictionaries from the current project's settings folder whenever the project, measurements,
 * language or markers change, and the selected indexes refer to positions in those dictionaries.
 * Text properties parse and range-check user input, many save it to program settings, and weather
 * thresholds are kept in the shown unit but stored and sent in SI. The plot service raises level
 * and search events back into this class, so values travel both ways between the two.
 */
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    ///     Viewmodel for the Sidebarview.
    /// </summary>
    public class SidebarSearchViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Services are injected once in the constructor; _plotService holds the shared search
        /// state that many setters below write into and that its events read back.
        /// </summary>
        private readonly IHelpService _helpService;
        private readonly IMvxMessenger _messenger;
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private IPlotService _plotService;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Maps the local names of wind and rain parameters to their WeatherUnit.
        /// SetDefaultParameters rebuilds it, and HeaderText and UnitText use it as a fallback when
        /// program settings hold no matching unit.
        /// </summary>
        private Dictionary<string, WeatherUnit> _weatherParameterNames;
        /// <summary>
        /// Last accepted wind direction bounds in whole degrees, 0 to 359, mirrored into program
        /// settings and the plot service by the WindDirectionLow and WindDirectionHigh setters.
        /// </summary>
        private int _windDirectionLowValue;
        private int _windDirectionHighValue;
        /// <summary>
        /// Wind speed and rainfall bounds are held in the unit currently shown to the user. Program
        /// settings and the plot service receive the SI form produced by GetWindSpeedValueWithUnit
        /// and GetRainfallValueWithUnit.
        /// </summary>
        private double _windSpeedLowValue;
        private double _windSpeedHighValue;
        private double _rainfallLowValue;
        private double _rainfallHighValue;
        /// <summary>
        /// Last number parsed from DifferenceLevel; DirMouseWheel steps from it.
        /// </summary>
        private double _differenceLevelValue;

        /// <summary>
        /// One-of flags that mirror SelectedSearchType for the view; setting any of them true
        /// clears the others.
        /// </summary>
        private bool _weatherDataSelected = false;
        private bool _levelDataSelected = false;
        private bool _toneDataSelected = false;
        private bool _differenceDataSelected = false;
        private bool _lowFrequencyDataSelected = false;
        private bool _simpleImpulseDataSelected = false;
        private bool _timeBlocksSelected = false;
        private bool _noneDataSelected = false;
        /// <summary>
        /// Start values for the sliced search durations and the time block length. The constructor
        /// replaces the time block value from program settings, and DirMouseWheel keeps all three
        /// at 1 or more.
        /// </summary>
        private int _slicedSearchDurationValue = 10;
        private int _slicedImpulsivitySearchDurationValue = 1800;
        private int _timeBlocksDurationValue = 3600;
        /// <summary>
        /// True only while SelectedToneSearchType publishes its ChangeToneSearchTypeMessage, so
        /// CommandExecuter can tell a reply to that message from an independent command.
        /// </summary>
        private bool _sendingToneSearchTypeMessage = false;
        /// <summary>
        /// Header for the trigger level box; UpdateParameters rewrites it with the unit of the
        /// selected parameter.
        /// </summary>
        private string _triggerLevelHeader = "dB";

        /// <summary>
        /// All parameters known for the current project, reloaded in SetDefaultParameters.
        /// AnyWeatherData searches it by name, so until the first reload it is empty and no weather
        /// search is offered.
        /// </summary>
        public List<ParameterConfiguration> TotalBroadBandSequences { get; private set; } = new();

        /// <summary>
        ///     Creates an instance of the SidebarSearchViewModel class.
        /// </summary>
        /// <param name="projectService"></param>
        /// <param name="programSettings"></param>
        /// <param name="textProvider"></param>
        /// <param name="helpService"></param>
        /// <param name="messenger"></param>
        /// <param name="visibleParametersService"></param>
        /// <param name="plotService"></param>
        public SidebarSearchViewModel(IProjectService projectService, IProgramSettings programSettings, IMvxTextProvider textProvider, IHelpService helpService,
            IMvxMessenger messenger, IVisibleParametersService visibleParametersService, IPlotService plotService)
        {
            // The order of these assignments matters: _messenger and _plotService must be set
            // before ProgramSettings_LanguageChanged runs below. That handler selects search and
            // tone types, and their setters publish messages and write to the plot service.
            _projectService = projectService;
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
            _messenger = messenger;
            _textProvider = textProvider;
            _plotService = plotService;
            _programSettings = programSettings;
            _programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            _programSettings.EngineeringUnitChanged += ProgramSettingsEngineeringUnitChanged;
            // At this point the setter only stores the flag, because UpdateEngineeringUnit does
            // nothing while TriggerParameterNames is still null.
            UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            // Runs the language handler once by hand to build the localized lists and load the
            // project's parameters. It reads CurrentProject, so a project must already be set when
            // this view model is created.
            ProgramSettings_LanguageChanged(null, EventArgs.Empty);

            // Listening to each weather unit lets WeatherUnitChanged convert the shown thresholds
            // when the user switches between SI and the other unit.
            _programSettings.WeatherUnits.ForEach(w => w.PropertyChanged += WeatherUnitChanged);
            // Each assignment goes through the property setter, which validates the value, saves
            // program settings and passes it to the plot service. Stored SI wind speed and
            // rainfall are converted to the shown unit first, because the setters convert the text
            // back to SI.
            WindDirectionHigh = _programSettings.WindDirectionHigh.ToString();
            WindDirectionLow = _programSettings.WindDirectionLow.ToString();
            WindSpeedHigh = GetWindSpeedValueWithUnit(_programSettings.WindSpeedHigh, false).ToString();
            WindSpeedLow = GetWindSpeedValueWithUnit(_programSettings.WindSpeedLow, false).ToString();
            RainfallHigh = GetRainfallValueWithUnit(_programSettings.RainfallHigh, false).ToString();
            RainfallLow = GetRainfallValueWithUnit(_programSettings.RainfallLow, false).ToString();
            // MinimumDuration accepts any parsable number and saves it straight back to program
            // settings.
            MinimumDuration = _programSettings.MinimumDuration.ToString();
            // Goes through the setter so the start value of 10 also reaches the plot service.
            SlicedSearchDuration = _slicedSearchDurationValue.ToString();

            SlicedTonalitySearchTooltip = _textProvider.GetText("", "", "SlicedTonalitySearchTooltip");
            StartSlopeTooltip = _textProvider.GetText("", "", "StartSlopeTooltip");
            SlicedImpulsivitySearchTooltip = _textProvider.GetText("", "", "SlicedImpulsivitySearchTooltip");
            // Goes through the setter so the start value of 1800 also reaches the plot service.
            SlicedImpulsivitySearchDuration = _slicedImpulsivitySearchDurationValue.ToString();

            // Set before SetPlotServiceEvents, so that method's default of 5 applies only when the
            // stored value is rejected. A negative stored value leaves the text empty, and then
            // the default is used.
            MinimumKI = _programSettings.MinimumKI.ToString();
            // The field is set first so the mouse wheel starts from the stored duration. The
            // setter ignores values of 0 or less, which leaves the text empty.
            _timeBlocksDurationValue = _programSettings.TimeBlocksDuration;
            TimeBlocksDuration = _timeBlocksDurationValue.ToString();

            _helpService = helpService;

            // Commands from other view models can switch the tone search type; see
            // CommandExecuter.
            _messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Strong);
            // Only the AnyFlac change is used, and it decides whether FFT tone search is offered.
            visibleParametersService.PropertyChanged += VisibleParametersService_PropertyChanged;

            // Hooks the plot service's change events and fills any level that is still empty with
            // a default.
            SetPlotServiceEvents();

            AnalyzeText = GetText("Analyze");

            // Resets the Analyze button text when an analysis reports done or cancelled.
            _messenger?.Subscribe<ClickAnalyzeMessage>(AnalysisDone, MvxReference.Strong);
            // Already run once inside the language handler; it runs again here after the plot
            // service events are hooked.
            SetImpulseSearchTypeList();
            _programSettings.ToneAssessmentSetupChanged += _programSettings_ToneAssessmentSetupChanged;

            // Cursor and marker changes drive the cursor time label and the time block search that
            // follows the profile cursor.
            _plotService.CursorTimeChanged += _plotService_CursorTimeChanged;
            _plotService.SelectedMarkerChanged += _plotService_SelectedMarkerChanged;
            // Marker reloads rebuild the parameter lists but try to keep the user's selections;
            // see MarkersReloaded.
            messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded, MvxReference.Strong);
        }

        /// <summary>
        /// ProjectChanged resets every parameter index to 0 or -1 when it rebuilds the lists, so
        /// the current choices are captured first and restored afterwards. The trigger parameter is
        /// restored by name, the others only by position.
        /// </summary>
        private void MarkersReloaded(MarkersReloadedMessage sender)
        {
            // Name of the selected trigger parameter. It is null when the index is out of range or
            // the dictionary is null, because a comparison with a null count is false.
            var selectedTriggerParameterName = SelectedTriggerParameterIndex >= 0 && SelectedTriggerParameterIndex < TriggerParameterNames?.Count() ? TriggerParameterNames.ElementAt(SelectedTriggerParameterIndex).Key : null;
            var selectedToneParameterIndex = SelectedToneParameterIndex;
            var selectedDifferenceParameterIndex = SelectedDifferenceParameterIndex;
            var selectedSimpleImpulseParameterIndex = SelectedSimpleImpulseParameterIndex;

            ProjectChanged();

            // Example: if the saved name was at index 3 and the rebuilt list holds it at index 1,
            // the index moves to 1. If the name is gone, the reset value stays.
            if (!String.IsNullOrEmpty(selectedTriggerParameterName) && TriggerParameterNames.Keys.Contains(selectedTriggerParameterName) && SelectedTriggerParameterIndex != TriggerParameterNames.Keys.ToList().IndexOf(selectedTriggerParameterName))
                SelectedTriggerParameterIndex = TriggerParameterNames.Keys.ToList().IndexOf(selectedTriggerParameterName);
            // An old position is reused only when it is not -1 and still fits the new list. When
            // it equals the freshly reset index, there is nothing to do.
            if (selectedToneParameterIndex != -1 && selectedToneParameterIndex != _selectedToneParameterIndex && selectedToneParameterIndex < ToneParameterNames.Count)
                SelectedToneParameterIndex = selectedToneParameterIndex;
            if (selectedDifferenceParameterIndex != -1 && selectedDifferenceParameterIndex != _selectedDifferenceParameterIndex && selectedDifferenceParameterIndex < DifferenceParameterNames.Count)
                SelectedDifferenceParameterIndex = selectedDifferenceParameterIndex;
            if (selectedSimpleImpulseParameterIndex != -1 && selectedSimpleImpulseParameterIndex != _selectedSimpleImpulseParameterIndex && selectedSimpleImpulseParameterIndex < SimpleImpulseParameterNames.Count)
                SelectedSimpleImpulseParameterIndex = selectedSimpleImpulseParameterIndex;
        }

        /// <summary>
        /// Deselecting a marker is handled like a cursor move, so the cursor label and any
        /// cursor-following time block search are refreshed. The cursor handler does not read its
        /// event arguments, so null is passed.
        /// </summary>
        private void _plotService_SelectedMarkerChanged(object sender, EventArgs e)
        {
            if (_plotService.SelectedMarker == null)
                _plotService_CursorTimeChanged(sender, null);
        }

        private void _plotService_CursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
        {
            // The date is shown only when the overview spans more than one calendar day. An
            // overview across midnight shows the full date and time; one inside a single day shows
            // only the time.
            if(_plotService.OverviewRangeStart.Date != _plotService.OverviewRangeEnd.Date)
                ProfileCursorTime = "(" + _plotService.CursorTime.ToString("yyyy-MM-dd HH:mm:ss") + ")";
            else
                ProfileCursorTime = "(" + _plotService.CursorTime.ToString("HH:mm:ss") + ")";


            // Only a time block search that follows the profile cursor is re-applied on cursor
            // moves, and only while no marker is selected.
            if (SelectedSearchType.Value == SearchTypes.TimeBlocks && SynchronizeWithProfileCursor && _plotService.SelectedMarker == null)
            {
                SetProfileSearch(SelectedSearchType.Value);
                _plotService.SynchronizeWithProfileCursor = SynchronizeWithProfileCursor;
            }
        }

        /// <summary>
        /// Reacts to changes made in the tone assessment settings. The backing fields are assigned
        /// directly so the SelectedBandrange setters, which save settings and push the other bound
        /// around, are not triggered. If no list entry matches the stored frequency, the selection
        /// becomes the default pair.
        /// </summary>
        private void _programSettings_ToneAssessmentSetupChanged(object sender, EventArgs e)
        {
            MinimumDuration = _programSettings.MinimumDuration.ToString();
            _selectedBandrangeLower = SelectedBandrangeLowerList.FirstOrDefault(p => p.Value == _programSettings.ToneSearchSelectedBandrangeLow);
            this.RaisePropertyChanged(() => SelectedBandrangeLower);
            _selectedBandrangeHigher = SelectedBandrangeHigherList.FirstOrDefault(p => p.Value == _programSettings.ToneSearchSelectedBandrangeHigh);
            this.RaisePropertyChanged(() => SelectedBandrangeHigher);
        }

        private void ProgramSettingsEngineeringUnitChanged(object sender, EventArgs e)
        {
            // UseEngineeringUnit's setter calls UpdateParameters only outside tonality searches
            // and once lists exist; the explicit call below also covers the other cases.
            UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            UpdateParameters();
        }

        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            // Rebuilds every localized list, resets the selection to None, then reloads the
            // project's parameters. The SelectedSearchType setter calls SetProfileSearch, so
            // picking None here writes None into the plot service when another type was active,
            // and ProjectChanged below then also settles on None.
            SetSearchTypeList();
            SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == SearchTypes.None);
            SetToneSearchTypeList();
            SelectedToneSearchType = ToneSearchTypeList.FirstOrDefault(p => p.Value == ToneSearchTypes.ThirdOctaves);
            // Empty dictionaries replace the old ones until ProjectChanged fills them again. The
            // weather names are a plain field and raise no notification.
            TriggerParameterNames = new Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)>();
            DifferenceParameterNames = new Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)>();
            _weatherParameterNames = new Dictionary<string, WeatherUnit>();
            ToneParameterNames = new Dictionary<string, WeatherUnit>();
            StartSlopeList = new MvxObservableCollection<KeyValuePair<string, StartSlopeTypes>>
            {
                new(GetText("Rising"), StartSlopeTypes.Rising),
                new(GetText("Falling"), StartSlopeTypes.Falling)
            };
            // Rising is the default slope; assigning it also rebuilds the plot service's
            // description.
            SelectedStartSlopeType = StartSlopeList.FirstOrDefault(p => p.Value == StartSlopeTypes.Rising);
            SimpleImpulseParameterNames = new();

            // These lists are replaced rather than changed in place, so bindings are told
            // explicitly.
            RaisePropertyChanged(() => LocalizableString);
            RaisePropertyChanged(() => SearchTypeList);
            RaisePropertyChanged(() => StartSlopeList);
            ProjectChanged();

            // Tooltips and the button text are read again so they follow the new language.
            SlicedTonalitySearchTooltip = _textProvider.GetText("", "", "SlicedTonalitySearchTooltip");
            SlicedImpulsivitySearchTooltip = _textProvider.GetText("", "", "SlicedImpulsivitySearchTooltip");
            StartSlopeTooltip = _textProvider.GetText("", "", "StartSlopeTooltip");
            AnalyzeText = GetText("Analyze");
            SetImpulseSearchTypeList();
        }

        private void SetSearchTypeList()
        {
            // Fast data projects offer only None, level trigger and impulsivity. Other projects
            // offer every search type, plus weather when wind or rain parameters were found.
            if (_projectService.CurrentProject.ShowFastData)
            {
                SearchTypeList = new MvxObservableCollection<KeyValuePair<string, SearchTypes>>
                {    
                    new(GetText("None"), SearchTypes.None),
                    new(GetText("LevelTrigger"), SearchTypes.LevelTrigger),
                    new(GetText("Impulsivity"), SearchTypes.Impulsivity),
                };

                // Falls back to None when the plot service's current search type, for example
                // Tonality, is not offered for fast data.
                if(!SearchTypeList.Any(p=>p.Value == _plotService.ProfileSearchType))
                    SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == SearchTypes.None);
            }
            else
            {
                SearchTypeList = new MvxObservableCollection<KeyValuePair<string, SearchTypes>>
                {    
                    new(GetText("None"), SearchTypes.None),
                    new(GetText("LevelTrigger"), SearchTypes.LevelTrigger),
                    new(GetText("Tonality"), SearchTypes.Tonality),
                    new(GetText("Difference"), SearchTypes.Difference),
                    new(GetText("LowFrequencyProfileSearch"), SearchTypes.LowFrequency),
                    new(GetText("Impulsivity"), SearchTypes.Impulsivity),
                    new(GetText("TimeBlocks"), SearchTypes.TimeBlocks),
                };

                // AnyWeatherData reads TotalBroadBandSequences, so it matches the project only
                // after SetDefaultParameters has run. During construction that list is still
                // empty, and weather is left out.
                if (AnyWeatherData)
                    SearchTypeList.Add(new KeyValuePair<string, SearchTypes>(GetText("Weather"), SearchTypes.Weather));
            }

            RaisePropertyChanged(() => SearchTypeList);
        }

        private void SetToneSearchTypeList()
        {
            // Third octave tone search is always offered; FFT is offered only when analysis audio
            // is present.
            ToneSearchTypeList = new MvxObservableCollection<KeyValuePair<string, ToneSearchTypes>>
            {
                new(GetText("BasedOnOctaves"), ToneSearchTypes.ThirdOctaves)
            };

            if (AnyAnalysisAudio)
                ToneSearchTypeList.Add(new KeyValuePair<string, ToneSearchTypes>(GetText("BasedOnFFT"), ToneSearchTypes.FFT));

            RaisePropertyChanged(() => ToneSearchTypeList);
            // MoreToneSearchTypes is true only when both kinds are offered, which lets the view
            // show the choice.
            MoreToneSearchTypes = ToneSearchTypeList.Count() > 1;
            // IsCPB reads the current selection before it is replaced. A third octave choice stays
            // third octave; anything else asks for FFT from the new list.
            SelectedToneSearchType = ToneSearchTypeList.FirstOrDefault(t => t.Value == (IsCPB ? ToneSearchTypes.ThirdOctaves : ToneSearchTypes.FFT));
        }

        private void SetImpulseSearchTypeList()
        {
            // Fast data projects get only the fastlogging impulse search, and sliced impulsivity
            // search is turned off. Other projects get simple and fastlogging, keeping the
            // previous choice when it is still offered and falling back to simple otherwise.
            if (_projectService.CurrentProject.ShowFastData)
            {
                ImpulseSearchTypeList = new MvxObservableCollection<KeyValuePair<string, ImpulseSearchTypes>>
                {    
                    new(GetText("FastloggingImpulsivity"), ImpulseSearchTypes.FFT),
                };
                RaisePropertyChanged(() => ImpulseSearchTypeList);
                MoreImpulseSearchTypes = ImpulseSearchTypeList.Count() > 1;
                SelectedImpulseSearchType = ImpulseSearchTypeList.FirstOrDefault(t => t.Value == ImpulseSearchTypes.FFT);
                UseSlicedImpusivitySearch = false;
            }
            else
            {
                // Read before the list is replaced, since the new list holds new pairs.
                var previousSelection = SelectedImpulseSearchType.Value;

                ImpulseSearchTypeList = new MvxObservableCollection<KeyValuePair<string, ImpulseSearchTypes>>
                {    
                    new(GetText("SimpleImpulse"), ImpulseSearchTypes.Simple),
                    new(GetText("FastloggingImpulsivity"), ImpulseSearchTypes.FFT),
                };
                RaisePropertyChanged(() => ImpulseSearchTypeList);
                MoreImpulseSearchTypes = ImpulseSearchTypeList.Count() > 1;
                if (ImpulseSearchTypeList.Any(t => t.Value == previousSelection))
                    SelectedImpulseSearchType = ImpulseSearchTypeList.FirstOrDefault(t => t.Value == previousSelection);
                else
                    SelectedImpulseSearchType = ImpulseSearchTypeList.FirstOrDefault(t => t.Value == ImpulseSearchTypes.Simple);
            }
            // IsFastButLogged depends on ShowFastData, which may have changed with the project.
            RaisePropertyChanged(()=>IsFastButLogged);
        }

        private void SetDefaultParameters()
        {
            // Reloads every parameter list from the project's settings folder and resets each
            // selection to the first entry, or to -1 when the list is empty. Results are gathered
            // in locals and assigned once, so each binding sees a single change.
            var triggerParameterNames = new Dictionary<string, (WeatherUnit, bool)>();
            var differenceParameterNames = new Dictionary<string, (WeatherUnit, bool)>();

            // Known parameters come from the folder of the project settings file; ShowFastData
            // chooses which set is loaded.
            TotalBroadBandSequences = PELTAVELStorageService.GetKnownParameters(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), _projectService.CurrentProject.ShowFastData);
            // Level trigger parameters exclude CIC and weather parameters, any name containing
            // StdDev, and one function type.
            var broadbandParameters = TotalBroadBandSequences.Where(c => !c.IsCICParameter() && !c.IsWeatherParameter() && !c.Name.Contains("StdDev") && c.FunctionType != FunctionType.ExDyndBVariation66);

            // Repeated local names are skipped so Add cannot throw; the first parameter with a
            // name wins. The flag next to the unit marks vibration parameters, apart from crest
            // factors, as able to use engineering units.
            foreach (var localNamePar in broadbandParameters.Where(p => triggerParameterNames.All(t => t.Key != p.LocalName)))
                triggerParameterNames.Add(localNamePar.LocalName, (new WeatherUnit(localNamePar.Name, WeatherUnitConverter.ToUnitString(localNamePar.Unit.Unit), []), localNamePar.IsVibration && !localNamePar.Name.Contains("Crestfactor")));

            CreateSimpleImpulseParameters(broadbandParameters);
            // Difference parameters come from the project's post-processing settings. Only entries
            // whose persisted name contains "$Difference$" are kept, the first one per name.
            // Engineering units are allowed only when both internal parameter names contain
            // Vibration.
            var pppList = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
            differenceParameterNames.Clear();
            foreach (var ppp in pppList)
            {
                if (ppp.PersistedName.Contains("$Difference$") && !differenceParameterNames.ContainsKey(ppp.Name))
                    differenceParameterNames.Add(ppp.Name, (new WeatherUnit(ppp.PersistedName, "", []), ppp.ParameterInternalName.Contains("Vibration") && ppp.DifferenceParameterInternalName.Contains("Vibration")));
            }

            DifferenceParameterNames = differenceParameterNames;
            // The difference dictionary is assigned before its index, because the index setter
            // reads it to set the plot service's difference parameter.
            SelectedDifferenceParameterIndex = DifferenceParameterNames.Count > 0 ? 0 : -1;

            TriggerParameterNames = triggerParameterNames;
            SelectedTriggerParameterIndex = TriggerParameterNames.Count > 0 ? 0 : -1;
            // SimpleImpulseParameterNames was already replaced by CreateSimpleImpulseParameters
            // above.
            SelectedSimpleImpulseParameterIndex = SimpleImpulseParameterNames.Count > 0 ? 0 : -1;

            _weatherParameterNames = new Dictionary<string, WeatherUnit>();
            // Only non-CIC weather parameters whose name contains Wind or Rain are kept, for
            // headers and unit text.
            var weatherParameters = TotalBroadBandSequences.Where(c => !c.IsCICParameter() && c.IsWeatherParameter() && (c.Name.Contains("Wind") || c.Name.Contains("Rain")));
            foreach (var localNamePar in weatherParameters)
                _weatherParameterNames.Add(localNamePar.LocalName, new WeatherUnit(localNamePar.Name, WeatherUnitConverter.ToUnitString(localNamePar.Unit.Unit), []));

            var toneParameterNames = new Dictionary<string, WeatherUnit>();
            // Tone parameters are third-octave spectra (NoOfFractions equal to 3), excluding one
            // function type; repeated local names are skipped.
            var spectrumParameters = PELTAVELStorageService.GetKnownSpectrumParameters(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
            foreach (var localNamePar in spectrumParameters.Where(p => p.AxisConfiguration?.NoOfFractions == 3 && p.FunctionType != FunctionType.Exponential67 && toneParameterNames.All(t => t.Key != p.LocalName)))
                toneParameterNames.Add(localNamePar.LocalName, new WeatherUnit(localNamePar.Name, "", []));
            ToneParameterNames = toneParameterNames;
            SelectedToneParameterIndex = ToneParameterNames.Count > 0 ? 0 : -1;
        }

        private void CreateSimpleImpulseParameters(IEnumerable<ParameterConfiguration> parameters)
        {
            // Builds the simple impulse choices as level differences between two parameters that
            // are both present. Each of the four pairs is added only when both members exist, so
            // the result holds 0 to 4 entries. The key joins the two local names with " - ", and
            // the unit is DB.
            var simpleImpulseParameterNames = new Dictionary<string, WeatherUnit>();

            // Example: with LAImax, LAFmax and LASmax but no LAIeq, only the LAImax - LAFmax and
            // LAImax - LASmax entries are added.
            if (parameters.Any(c => c.Name == "LAIeq") && parameters.Any(c => c.Name == "LAeq"))
                simpleImpulseParameterNames.Add($"{parameters.First(c => c.Name == "LAIeq").LocalName} - {parameters.First(c => c.Name == "LAeq").LocalName}", new WeatherUnit("LAIeq - LAeq", "DB", []));
            if (parameters.Any(c => c.Name == "LAImax") && parameters.Any(c => c.Name == "LAFmax"))
                simpleImpulseParameterNames.Add($"{parameters.First(c => c.Name == "LAImax").LocalName} - {parameters.First(c => c.Name == "LAFmax").LocalName}", new WeatherUnit("LAImax - LAFmax", "DB", []));
            if (parameters.Any(c => c.Name == "LAImax") && parameters.Any(c => c.Name == "LASmax"))
                simpleImpulseParameterNames.Add($"{parameters.First(c => c.Name == "LAImax").LocalName} - {parameters.First(c => c.Name == "LASmax").LocalName}", new WeatherUnit("LAImax - LASmax", "DB", []));
            if (parameters.Any(c => c.Name == "LAFTeq") && parameters.Any(c => c.Name == "LAeq"))
                simpleImpulseParameterNames.Add($"{parameters.First(c => c.Name == "LAFTeq").LocalName} - {parameters.First(c => c.Name == "LAeq").LocalName}", new WeatherUnit("LAFTeq - LAeq", "DB", []));

            SimpleImpulseParameterNames = simpleImpulseParameterNames;
        }

        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Project switches, measurement and compression changes, fast data toggles and
            // calculation changes all rebuild the sidebar. ProjectChanged runs first, so
            // TotalBroadBandSequences is current when SetSearchTypeList checks for weather data.
            if (e.PropertyName == "CurrentProject" || e.PropertyName == "MeasurementsCollectionChanged" || e.PropertyName == "CompressionsUpdated" || e.PropertyName == "ShowFastData"||
                e.PropertyName == "SelectedCalculation")
                {
                ProjectChanged();
                SetSearchTypeList();
                SetImpulseSearchTypeList();
                SetToneSearchTypeList();

                //setting "what" to search at project switch
                UseWindDirection = _anyWindDirection;
                UseWindSpeed = _anyWindSpeed;
                UseRainfall = _anyRainfall;
            }
            // Mirrors the project's cancel state; AnalyzeCommand reads it once, when the command
            // is first created.
            if (e.PropertyName == "Cancelling")
                Cancelling = _projectService.CurrentProject.Cancelling;
        }

        private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // Only an empty selection matters: the lists are rebuilt and the search is switched
            // off.
            if (_projectService.SelectedMeasurements.Count == 0)
            {
                ProjectChanged();
                SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == SearchTypes.None);
            }
        }

        private void ProjectChanged()
        {
            // Re-selects the plot service's search type when the list offers it, otherwise None.
            // This happens before SetDefaultParameters, so the setter still sees the previous
            // parameter lists.
            if (SearchTypeList.Any(p => p.Value == _plotService.ProfileSearchType))
                SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == _plotService.ProfileSearchType);
            else
                SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == SearchTypes.None);

            SetDefaultParameters();
            // The three frequency lists are separate instances from PopulateFrequencyList. The
            // band selections are restored from program settings through the backing fields, so
            // nothing is saved or adjusted on the way.
            FrequencyList = ToneAssessmentSettingsViewModel.PopulateFrequencyList();
            SelectedBandrangeLowerList = ToneAssessmentSettingsViewModel.PopulateFrequencyList();
            RaisePropertyChanged(() => SelectedBandrangeLowerList);
            SelectedBandrangeHigherList = ToneAssessmentSettingsViewModel.PopulateFrequencyList();
            RaisePropertyChanged(() => SelectedBandrangeHigherList);
            _selectedBandrangeLower = SelectedBandrangeLowerList.FirstOrDefault(p => p.Value == _programSettings.ToneSearchSelectedBandrangeLow);
            RaisePropertyChanged(() => SelectedBandrangeLower);
            _selectedBandrangeHigher = SelectedBandrangeHigherList.FirstOrDefault(p => p.Value == _programSettings.ToneSearchSelectedBandrangeHigh);
            RaisePropertyChanged(() => SelectedBandrangeHigher);
        }

        /// <summary>
        ///     Bool if any weather data is found. Updates the wind direction, wind speed and rainfall availability.
        /// </summary>
        public bool AnyWeatherData
        {
            get
            {
                // Reading this property has side effects: it refreshes AnyWindDirection,
                // AnyWindSpeed and AnyRainfall from TotalBroadBandSequences and raises their
                // change notifications. The result uses the raw fields, because the public getters
                // also require TriggerEnabled.
                AnyWindDirection = TotalBroadBandSequences.Any(x => x.Name == "WindDirectionAvg");
                AnyWindSpeed = TotalBroadBandSequences.Any(x => x.Name == "WindSpeedAvg");
                AnyRainfall = TotalBroadBandSequences.Any(x => x.Name == "Rainfall");
                return _anyWindDirection || _anyWindSpeed || _anyRainfall;
            }
        }

        private bool _anyAnalysisAudio;

        public bool AnyAnalysisAudio
        {
            get => _anyAnalysisAudio;
            set
            {
                // Every assignment rebuilds the tone search type list, even when the value is
                // unchanged.
                SetProperty(ref _anyAnalysisAudio, value);
                SetToneSearchTypeList();
            }
        }

        private void VisibleParametersService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast to the concrete service type, so this handler relies on that
            // service being the one that raises it.
            if (e.PropertyName == nameof(VisibleParametersService.AnyFlac))
                AnyAnalysisAudio = ((VisibleParametersService)sender).AnyFlac;
        }

        private void WeatherUnitChanged(object sender, PropertyChangedEventArgs e)
        {
            // Converts the shown wind speed or rainfall bounds into the unit just chosen and
            // writes them back through the setters, which convert to SI again, clamp and save.
            // Both headers are refreshed whatever changed.
            if (sender is not WeatherUnit weatherUnit)
                return;

            // isSi describes the new unit. When it is SI, the stored values are still in the old
            // unit and are converted towards SI, and the other way round.
            var isSi = weatherUnit.Unit == "SI";

            if (weatherUnit.Name == "WindSpeed")
            {
                _windSpeedLowValue = isSi ? _windSpeedLowValue.GetWeatherValue("WindSpeed", ParameterUnit.KiloMeterPerHour, ParameterUnit.MetersPerSecond) : _windSpeedLowValue.GetWeatherValue("WindSpeed", ParameterUnit.MetersPerSecond, ParameterUnit.KiloMeterPerHour);
                _windSpeedHighValue = isSi ? _windSpeedHighValue.GetWeatherValue("WindSpeed", ParameterUnit.KiloMeterPerHour, ParameterUnit.MetersPerSecond) : _windSpeedHighValue.GetWeatherValue("WindSpeed", ParameterUnit.MetersPerSecond, ParameterUnit.KiloMeterPerHour);
                WindSpeedHigh = _windSpeedHighValue.ToString();
                WindSpeedLow = _windSpeedLowValue.ToString();
            }
            else if (weatherUnit.Name == "Rainfall")
            {
                // Rainfall conversion wraps GetWeatherValue with a factor of 1000: it multiplies
                // when going to SI and divides first when leaving it, matching
                // GetRainfallValueWithUnit.
                _rainfallLowValue = isSi ? _rainfallLowValue.GetWeatherValue("Rainfall", ParameterUnit.MilliMeterPerHour, ParameterUnit.LiterPerAreaPerHour) * 1000 : (_rainfallLowValue / 1000).GetWeatherValue("Rainfall", ParameterUnit.LiterPerAreaPerHour, ParameterUnit.MilliMeterPerHour);
                _rainfallHighValue = isSi ? _rainfallHighValue.GetWeatherValue("Rainfall", ParameterUnit.MilliMeterPerHour, ParameterUnit.LiterPerAreaPerHour) * 1000 : (_rainfallHighValue / 1000).GetWeatherValue("Rainfall", ParameterUnit.LiterPerAreaPerHour, ParameterUnit.MilliMeterPerHour);
                RainfallHigh = _rainfallHighValue.ToString();
                RainfallLow = _rainfallLowValue.ToString();
            }
            RaisePropertyChanged(() => WindSpeedHeader);
            RaisePropertyChanged(() => RainfallHeader);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether Sidebar is expanded or not.
        /// </summary>
        public virtual bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether a search type other than none is selected.
        /// </summary>
        public virtual bool TriggerEnabled
        {
            get => _isTriggerEnabled;
            set
            {
                // Enabling a search also decides whether the minimum duration applies (not with
                // sliced tonality search) and whether a start slope can be chosen (not for
                // fastlogging impulsivity).
                SetProperty(ref _isTriggerEnabled, value);
                UseMinimumDuration = value && !UseSlicedTonalitySearch;
                SlopeEnabled = TriggerEnabled && !(SelectedSearchType.Value == SearchTypes.Impulsivity && SelectedImpulseSearchType.Value == ImpulseSearchTypes.FFT);
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether the start slope can be selected.
        /// </summary>
        public virtual bool SlopeEnabled
        {
            get => _isSlopeEnabled;
            set => SetProperty(ref _isSlopeEnabled, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether table of properties is shown. Resets the start slope when hidden.
        /// </summary>
        public virtual bool ShowProperties
        {
            get => _showProperties;
            set
            {
                SetProperty(ref _showProperties, value);
                // Hiding the properties resets the slope to Rising, which also updates the plot
                // service.
                if (value == false)
                    SelectedStartSlopeType = StartSlopeList.FirstOrDefault(p => p.Value == StartSlopeTypes.Rising);
            }
        }

        private bool _isExpanded;

        private bool _isTriggerEnabled;

        private bool _isSlopeEnabled;

        private bool _showProperties;

        private string _localizableString = null;

        private string GetText(string text)
        {
            // Looks a key up in the text provider with empty namespace and type names, the same
            // lookup the constructor uses for tooltips.
            return _textProvider.GetText("", "", text);
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private bool _useEngineeringUnit;

        public bool UseEngineeringUnit
        {
            get
            {
                // The getter combines the program-wide flag with the flag of the selected
                // parameter. Difference searches check the difference dictionary, and every other
                // type checks the trigger dictionary. An empty dictionary or an index outside it
                // gives false.
                if (SelectedSearchType.Value == SearchTypes.Difference)
                    return _useEngineeringUnit && DifferenceParameterNames?.Count > 0 && SelectedDifferenceParameterIndex >= 0 && SelectedDifferenceParameterIndex < DifferenceParameterNames.Count && DifferenceParameterNames.ElementAt(SelectedDifferenceParameterIndex).Value.UseEngineeringUnit==true;
                else 
                    return _useEngineeringUnit && TriggerParameterNames?.Count > 0 && SelectedTriggerParameterIndex >= 0 && SelectedTriggerParameterIndex < TriggerParameterNames.Count && TriggerParameterNames.ElementAt(SelectedTriggerParameterIndex).Value.UseEngineeringUnit==true;
            }
            set
            {
                // Only the program-wide flag is stored; the getter adds the parameter check.
                SetProperty(ref _useEngineeringUnit, value);
                UpdateEngineeringUnit();
            }
        }

        private void UpdateEngineeringUnit()
        {
            // Tells the plot service whether the search works on vibration values, then refreshes
            // level text, header and description. This is skipped for tonality searches and while
            // the parameter lists are not yet built.
            if (TriggerParameterNames != null && _plotService != null && SelectedSearchType.Value != SearchTypes.Tonality)
            {
                // An index of -1, or one past the end, yields (null, false), so such a selection
                // counts as not vibration.
                var w = SelectedSearchType.Value == SearchTypes.Difference
                    ? SelectedDifferenceParameterIndex != -1 && DifferenceParameterNames.Count > SelectedDifferenceParameterIndex ? DifferenceParameterNames.ElementAt(SelectedDifferenceParameterIndex).Value : (null, false)
                    : SelectedTriggerParameterIndex != -1 && TriggerParameterNames.Count > SelectedTriggerParameterIndex ? TriggerParameterNames.ElementAt(SelectedTriggerParameterIndex).Value : (null, false);
                var searchIsVibration = w.UseEngineeringUnit && UseEngineeringUnit;
                _plotService.ProfileSearchIsVibration = searchIsVibration;
                UpdateParameters();
                SetProfileSearch(SelectedSearchType.Value);
            }
        }

        private void SetProfileSearch(SearchTypes searchType)
        {
            if (_plotService == null)
                return;
            // The description is cleared first, because the weather case appends to it. The
            // comparison sign follows the start slope: Rising gives " > " and Falling " < ". For
            // example, a level trigger on a parameter whose local name is LAeq at 80 reads "LAeq >
            // 80.00 dB".
            _plotService.ProfileSearchDescription = string.Empty;
            switch (searchType)
            {
                case SearchTypes.LevelTrigger:
                    var triggerParameterName = SelectedTriggerParameterIndex >= 0 && SelectedTriggerParameterIndex < TriggerParameterNames?.Count() ? TriggerParameterNames.ElementAt(SelectedTriggerParameterIndex).Key : String.Empty;
                    var triggerLevel = UseEngineeringUnit ? _plotService.TriggerLevel.ToEngineeringUnitString("f2") : _plotService.TriggerLevel.ToString("f2"); ;
                    _plotService.ProfileSearchDescription = $"{triggerParameterName}{(_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? " > " : " < ")}{triggerLevel} {(UseEngineeringUnit ? UnitHelper.UnitVibration : "dB")}";
                    break;
                case SearchTypes.Tonality:
                    // A tonality description is written only for third-octave search with a
                    // parameter selected; FFT tone search leaves it empty.
                    if (IsCPB && SelectedToneParameterIndex != -1)
                        _plotService.ProfileSearchDescription = $"{GetText("ToneDIN")}: {ToneParameterNames.ElementAt(SelectedToneParameterIndex).Key}, ";
                    break;
                case SearchTypes.Difference:
                    if (SelectedDifferenceParameterIndex != -1)
                    {
                        var diffLevel = UseEngineeringUnit && _plotService.ProfileSearchIsVibration ? _plotService.DifferenceLevel.ConvertToString("f2") : _plotService.DifferenceLevel.ToString("f2");
                        var md = UseEngineeringUnit ? UnitHelper.UnitVibration : "dB";
                        _plotService.ProfileSearchDescription = $"{DifferenceParameterNames.ElementAt(SelectedDifferenceParameterIndex).Key}{(_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? " > " : " < ")}{diffLevel} {md}";
                    }
                    break;
                case SearchTypes.LowFrequency:
                    // The low frequency search always names LCeq minus LAeq, whatever parameters
                    // the project holds.
                    _plotService.ProfileSearchDescription = $"LCeq-LAeq{(_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? " > " : " < ")}{_plotService.LowFrequencyLevel:f2} dB";
                    break;
                case SearchTypes.Impulsivity:
                    // The impulsivity description uses the selected simple impulse pair; with no
                    // pair selected it stays empty.
                    if (SelectedSimpleImpulseParameterIndex != -1)
                        _plotService.ProfileSearchDescription = $"{SimpleImpulseParameterNames.ElementAt(SelectedSimpleImpulseParameterIndex).Key}{(_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? " > " : " < ")}{_plotService.SimpleImpulseLevel:f2} dB";
                    break;
                case SearchTypes.Weather:
                    // Enabled weather conditions are joined with " & ", each written as
                    // low<name<high followed by its unit. Wind direction uses whole degrees, wind
                    // speed two decimals and rainfall four.
                    if (UseWindDirection)
                        _plotService.ProfileSearchDescription += $"{_windDirectionLowValue:f0}<{GetText("WindDirection")}<{_windDirectionHighValue:f0}{UnitText("WindDirection")}";
                    if (UseWindSpeed)
                    {
                        if (!String.IsNullOrEmpty(_plotService.ProfileSearchDescription))
                            _plotService.ProfileSearchDescription += " & ";
                        _plotService.ProfileSearchDescription += $"{_windSpeedLowValue:f2}<{GetText("WindSpeed")}<{_windSpeedHighValue:f2}{UnitText("WindSpeed")}";
                    }
                    if (UseRainfall)
                    {
                        if (!String.IsNullOrEmpty(_plotService.ProfileSearchDescription))
                            _plotService.ProfileSearchDescription += " & ";
                        _plotService.ProfileSearchDescription += $"{_rainfallLowValue:f4}<{GetText("Rainfall")}<{_rainfallHighValue:f4}{UnitText("Rainfall")}";
                    }
                    // A falling slope negates the whole weather condition by wrapping it in "¬("
                    // and ")"; a rising slope leaves it as it is.
                    _plotService.ProfileSearchDescription = (_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? "" : "¬(") + _plotService.ProfileSearchDescription + (_plotService.SelectedStartSlopeType == StartSlopeTypes.Rising ? "" : ")");
                    break;
                case SearchTypes.TimeBlocks:
                    _plotService.ProfileSearchDescription = $"{GetText("TimeBlocks")}. {GetText("Duration")}: ";
                    break;
            }
            // Tonality gets its own Analyze tooltip; every other type, None included, gets the
            // impulses tooltip.
            if (searchType == SearchTypes.Tonality)
                AnalyzeButtonTooltip = GetText("AnalyzeButtonTooltip");
            else
                AnalyzeButtonTooltip = GetText("AnalyzeButtonImpulsesTooltip");

            // The type is written after the description, so the plot service holds both once this
            // method returns.
            _plotService.ProfileSearchType = searchType;
        }

        private string _analyzeButtonTooltip;

        /// <summary>
        ///     Tooltip for AnalyseButton.
        /// </summary>
        public string AnalyzeButtonTooltip
        {
            get => _analyzeButtonTooltip;
            set => SetProperty(ref _analyzeButtonTooltip, value);
        }

        private bool _useWindDirection;

        /// <summary>
        ///     Bool if Winddirectionsearch is selected.
        /// </summary>
        public bool UseWindDirection
        {
            get => _useWindDirection;
            set
            {
                // Switching a weather condition on or off refreshes its enabled state, passes the
                // flag to the plot service and rebuilds the description with the plot service's
                // current search type. UseWindSpeed and UseRainfall follow the same pattern.
                SetProperty(ref _useWindDirection, value);
                RaisePropertyChanged(() => WindDirectionEnabled);
                if (_plotService != null)
                {
                    _plotService.UseWindDirection = UseWindDirection;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        /// <summary>
        ///     Bool if wind direction search is Enabled. Is Enabled when wind direction is Selected and wind direction value is selected.
        /// </summary>
        public bool WindDirectionEnabled => UseWindDirection && TriggerEnabled;

        private bool _anyWindDirection;

        /// <summary>
        ///     Bool if any wind direction is found.
        /// </summary>
        public bool AnyWindDirection
        {
            // Visible only while a search is active. The raw field is what AnyWeatherData sets and
            // what the project handler copies into UseWindDirection.
            get => _anyWindDirection && TriggerEnabled;
            set => SetProperty(ref _anyWindDirection, value);
        }

        private bool _useWindSpeed;

        /// <summary>
        ///     Bool if wind speedsearch is selected.
        /// </summary>
        public bool UseWindSpeed
        {
            get => _useWindSpeed;
            set
            {
                SetProperty(ref _useWindSpeed, value);
                RaisePropertyChanged(() => WindSpeedEnabled);
                if (_plotService != null)
                {
                    _plotService.UseWindSpeed = UseWindSpeed;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        /// <summary>
        ///     Bool if wind speedsearch is Enabled. Is Enabled when wind speedsearch is selected and wind speed value is selected.
        /// </summary>
        public bool WindSpeedEnabled => UseWindSpeed && TriggerEnabled;

        private bool _anyWindSpeed;

        /// <summary>
        ///     Bool if any wind speed is found.
        /// </summary>
        public bool AnyWindSpeed
        {
            get => _anyWindSpeed && TriggerEnabled;
            set => SetProperty(ref _anyWindSpeed, value);
        }

        private bool _useRainfall;

        /// <summary>
        ///     Bool if rainsearch viewmodel is selected.
        /// </summary>
        public bool UseRainfall
        {
            get => _useRainfall;
            set
            {
                SetProperty(ref _useRainfall, value);
                RaisePropertyChanged(() => RainfallEnabled);
                if (_plotService != null)
                {
                    _plotService.UseRainfall = UseRainfall;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        /// <summary>
        ///     Bool if Raiysearch is Enabled. Is Enabled when rainsearch is selected and rain value is selected.
        /// </summary>
        public bool RainfallEnabled => UseRainfall && TriggerEnabled;

        private bool _anyRainfall;

        /// <summary>
        ///     Bool if any rain is found.
        /// </summary>
        public bool AnyRainfall
        {
            get => _anyRainfall && TriggerEnabled;
            set => SetProperty(ref _anyRainfall, value);
        }

        private string _windDirectionLow;

        public string WindDirectionLow
        {
            get => _windDirectionLow;
            set
            {
                // Accepts whole degrees only. A value one turn outside 0 to 359 is wrapped, so -10
                // becomes 350 and 370 becomes 10; anything further out, such as 800, stays out of
                // range and is rejected.
                if (int.TryParse(value, out var newValue))
                {
                    const int min = 0;
                    const int max = 359;
                    int newValueAdjusted = newValue;
                    if (newValue < min)
                        newValueAdjusted = newValue + 360;
                    else if (newValue > max)
                        newValueAdjusted = newValue - 360;
                    // If wrapping did not land in range, the raw value is put back; it is still
                    // outside, so the next check rejects it.
                    if (newValueAdjusted < min || newValueAdjusted > max)
                        newValueAdjusted = newValue;

                    // Rejected or unparsable input only re-raises the change, so the box shows the
                    // last accepted text again.
                    if (newValueAdjusted < min || newValueAdjusted > max)
                        RaisePropertyChanged(() => WindDirectionLow);
                    else
                    {
                        // An accepted value is saved to program settings, stored, shown in its
                        // wrapped form and passed to the plot service.
                        _windDirectionLowValue = _programSettings.WindDirectionLow = newValueAdjusted;
                        _programSettings.Save();
                        SetProperty(ref _windDirectionLow, _windDirectionLowValue.ToString());
                        if (_plotService != null) _plotService.WindDirectionLow = _windDirectionLowValue;
                    }

                }
                else
                    RaisePropertyChanged(() => WindDirectionLow);
            }
        }

        private string _windDirectionHigh;

        public string WindDirectionHigh
        {
            get => _windDirectionHigh;
            set
            {
                // Follows the same parsing and wrapping rules as WindDirectionLow.
                if (int.TryParse(value, out var newValue))
                {
                    const int min = 0;
                    const int max = 359;
                    int newValueAdjusted = newValue;
                    if (newValue < min)
                        newValueAdjusted = newValue + 360;
                    else if (newValue > max)
                        newValueAdjusted = newValue - 360;
                    if (newValueAdjusted < min || newValueAdjusted > max)
                        newValueAdjusted = newValue;

                    if (newValueAdjusted < min || newValueAdjusted > max)
                        RaisePropertyChanged(() => WindDirectionHigh);
                    else
                    {
                        _windDirectionHighValue = _programSettings.WindDirectionHigh = newValueAdjusted;
                        _programSettings.Save();
                        SetProperty(ref _windDirectionHigh, _windDirectionHighValue.ToString());
                        if (_plotService != null) _plotService.WindDirectionHigh = _windDirectionHighValue;
                    }
                }
                else
                    RaisePropertyChanged(() => WindDirectionHigh);
            }
        }

        public string WindSpeedLow
        {
            // Shows the stored value in the shown unit with at most four decimals.
            get => _windSpeedLowValue.ToString("0.####");
            set
            {
                // Input is parsed in the shown unit, converted to SI, clamped to 0 to 50, and then
                // held at or below the high bound. Example in SI with a high bound of 5: typing 8
                // stores 5, and typing 60 becomes 50 and then 5.
                if (double.TryParse(value, out double newValue))
                {
                    newValue = GetWindSpeedValueWithUnit(newValue);
                    const int min = 0;
                    const int max = 50;
                    if (newValue < min)
                        newValue = min;
                    else if (newValue > max)
                        newValue = max;
                    if (newValue < min || newValue > max)
                        RaisePropertyChanged(() => WindSpeedLow);
                    else
                    {
                        var windSpeedHigh = GetWindSpeedValueWithUnit(_windSpeedHighValue);
                        if (newValue > windSpeedHigh)
                            newValue = windSpeedHigh;
                        // Settings and the plot service get the SI value, while the field keeps
                        // the shown unit.
                        _programSettings.WindSpeedLow = newValue;
                        _programSettings.Save();
                        _windSpeedLowValue = GetWindSpeedValueWithUnit(newValue, false);
                        RaisePropertyChanged(() => WindSpeedLow);
                        if (_plotService != null) _plotService.WindSpeedLow = newValue;
                    }
                }
                else
                    RaisePropertyChanged(() => WindSpeedLow);
            }
        }

        public string WindSpeedHigh
        {
            get => _windSpeedHighValue.ToString("0.####");
            set
            {
                // Mirrors WindSpeedLow: clamped to 0 to 50 in SI, then held at or above the low
                // bound. For example, typing 1 with a low bound of 3 stores 3.
                if (double.TryParse(value, out double newValue))
                {
                    newValue = GetWindSpeedValueWithUnit(newValue);
                    const int min = 0;
                    const int max = 50;
                    if (newValue < min)
                        newValue = min;
                    else if (newValue > max)
                        newValue = max;
                    if (newValue < min || newValue > max)
                        RaisePropertyChanged(() => WindSpeedHigh);
                    else
                    {
                        var windSpeedLow = GetWindSpeedValueWithUnit(_windSpeedLowValue);
                        if (newValue < windSpeedLow)
                            newValue = windSpeedLow;
                        _programSettings.WindSpeedHigh = newValue;
                        _programSettings.Save();
                        _windSpeedHighValue = GetWindSpeedValueWithUnit(newValue, false);
                        RaisePropertyChanged(() => WindSpeedHigh);
                        if (_plotService != null) _plotService.WindSpeedHigh = newValue;
                    }
                }
                else
                    RaisePropertyChanged(() => WindSpeedHigh);
            }
        }

        private double GetWindSpeedValueWithUnit(double self, bool toSI = true)
        {
            // Converts between the shown wind speed unit and SI. With no WindSpeed unit in the
            // settings, or with the unit set to SI, the value is returned unchanged. Otherwise
            // toSI converts km/h to m/s, and false converts back.
            var windSpeedUnit = _programSettings?.WeatherUnits?.FirstOrDefault(w => w.Name == "WindSpeed");
            return windSpeedUnit == null ? self : windSpeedUnit.Unit == "SI" ? self : toSI ? self.GetWeatherValue("WindSpeed", ParameterUnit.KiloMeterPerHour, ParameterUnit.MetersPerSecond) : self.GetWeatherValue("WindSpeed", ParameterUnit.MetersPerSecond, ParameterUnit.KiloMeterPerHour);
        }

        public string RainfallLow
        {
            // Shows up to six decimals; the mouse wheel steps rainfall by 0.001.
            get => _rainfallLowValue.ToString("0.######");
            set
            {
                // Input is parsed in the shown unit, converted to SI, clamped to 0 to 10000, and
                // then held at or below the high bound. Only unparsable text is rejected.
                if (double.TryParse(value, out double newValue))
                {
                    newValue = GetRainfallValueWithUnit(newValue);
                    const int min = 0;
                    const int max = 10000;
                    if (newValue < min)
                        newValue = min;
                    else if (newValue > max)
                        newValue = max;
                    if (newValue < min || newValue > max)
                        RaisePropertyChanged(() => RainfallLow);
                    else
                    {
                        var rainfallHigh = GetRainfallValueWithUnit(_rainfallHighValue);
                        if (newValue > rainfallHigh)
                            newValue = rainfallHigh;
                        _programSettings.RainfallLow = newValue;
                        _programSettings.Save();
                        _rainfallLowValue = GetRainfallValueWithUnit(newValue, false);
                        RaisePropertyChanged(() => RainfallLow);
                        if (_plotService != null) _plotService.RainfallLow = newValue;
                    }
                }
                else
                    RaisePropertyChanged(() => RainfallLow);
            }
        }

        public string RainfallHigh
        {
            get => _rainfallHighValue.ToString("0.######");
            set
            {
                // Mirrors RainfallLow, but holds the value at or above the low bound.
                if (double.TryParse(value, out double newValue))
                {
                    newValue = GetRainfallValueWithUnit(newValue);
                    const int min = 0;
                    const int max = 10000;
                    if (newValue < min)
                        newValue = min;
                    else if (newValue > max)
                        newValue = max;
                    if (newValue < min || newValue > max)
                        RaisePropertyChanged(() => RainfallHigh);
                    else
                    {
                        var rainfallLow = GetRainfallValueWithUnit(_rainfallLowValue);
                        if (newValue < rainfallLow)
                            newValue = rainfallLow;
                        _programSettings.RainfallHigh = newValue;
                        _programSettings.Save();
                        _rainfallHighValue = GetRainfallValueWithUnit(newValue, false);
                        RaisePropertyChanged(() => RainfallHigh);
                        if (_plotService != null) _plotService.RainfallHigh = newValue;
                    }
                }
                else
                    RaisePropertyChanged(() => RainfallHigh);
            }
        }

        private double GetRainfallValueWithUnit(double self, bool toSI = true)
        {
            // Rainfall counterpart of GetWindSpeedValueWithUnit. When the unit is not SI, the
            // value passes through GetWeatherValue with a factor of 1000, multiplying towards SI
            // and dividing before converting back.
            var rainfallUnit = _programSettings?.WeatherUnits?.FirstOrDefault(w => w.Name == "Rainfall");
            return rainfallUnit == null ? self : rainfallUnit.Unit == "SI" ? self : toSI ? self.GetWeatherValue("Rainfall", ParameterUnit.MilliMeterPerHour, ParameterUnit.LiterPerAreaPerHour) * 1000 : (self / 1000).GetWeatherValue("Rainfall", ParameterUnit.LiterPerAreaPerHour, ParameterUnit.MilliMeterPerHour);
        }
        
        /// <summary>
        /// Header and unit text are recomputed on every read; WeatherUnitChanged raises both
        /// headers after a unit switch.
        /// </summary>
        public string WindSpeedHeader => HeaderText("WindSpeed");

        public string RainfallHeader => HeaderText("Rainfall");

        private string HeaderText(string parameter)
        {
            // Takes the unit from the program settings weather unit whose name appears in the
            // parameter, falling back to the project's weather parameter entry. For rainfall in
            // LiterPerAreaPerHour, the unit string is written twice in a row.
            var weatherPar = _weatherParameterNames.FirstOrDefault(x => x.Key == parameter);
            var unit = _programSettings?.WeatherUnits?.FirstOrDefault(w => parameter.Contains(w.Name))?.GetParameterUnit() ?? weatherPar.Value.GetParameterUnit();
            if (parameter == "Rainfall" && unit == ParameterUnit.LiterPerAreaPerHour)
                return $"{GetText(parameter)} [{WeatherUnitConverter.ToUnitString(unit)}{WeatherUnitConverter.ToUnitString(unit)}]";
            else
                return $"{GetText(parameter)} [{WeatherUnitConverter.ToUnitString(unit)}]";
        }

        private string UnitText(string parameter)
        {
            // Returns the unit suffix for the weather description: a degree sign for wind
            // direction, otherwise the same unit lookup as HeaderText, with an empty string when
            // no unit text exists.
            if (parameter == "WindDirection")
                return "°";
            else
            {
                var weatherPar = _weatherParameterNames.FirstOrDefault(x => x.Key == parameter);
                var unit = _programSettings?.WeatherUnits?.FirstOrDefault(w => parameter.Contains(w.Name))?.GetParameterUnit() ?? weatherPar.Value.GetParameterUnit();
                if (parameter == "Rainfall" && unit == ParameterUnit.LiterPerAreaPerHour)
                    return WeatherUnitConverter.ToUnitString(unit) + WeatherUnitConverter.ToUnitString(unit);
                else
                    return WeatherUnitConverter.ToUnitString(unit) ?? "";
            }
        }

        /// <summary>
        ///     Bool if weather data search is selected.
        /// </summary>
        public bool WeatherDataSelected
        {
            get => _weatherDataSelected;
            set
            {
                // The seven Selected flags form a one-of group: setting one true sets the other
                // six false. Clearing a flag does nothing more, except that the level and
                // difference setters still run UpdateEngineeringUnit and the simple impulse setter
                // raises its IsFast changes.
                SetProperty(ref _weatherDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                }
            }
        }

        /// <summary>
        ///     Bool if level search is selected.
        /// </summary>
        public bool LevelDataSelected
        {
            get => _levelDataSelected;
            set
            {
                SetProperty(ref _levelDataSelected, value);
                if (value)
                {
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                    // Realigns the plot service with the sidebar. When nothing is selected, or the
                    // plot service's trigger parameter is not at the current index or not in the
                    // list at all, index 0 is selected, which pushes that entry's name into the
                    // plot service. Example: with index 0 and the plot parameter at index 2, index
                    // 0 is set again and the plot service takes entry 0.
                    if (_plotService != null)
                    {
                        //set default if selection not found
                        if ((SelectedTriggerParameterIndex == -1 || TriggerParameterNames.Values.ToList().IndexOf(TriggerParameterNames.Values.FirstOrDefault(v => v.Item1.Name == _plotService.TriggerParameter)) != _selectedTriggerParameterIndex))
                            SelectedTriggerParameterIndex = 0;
                    }
                }
                // Runs on every assignment, true or false, so the vibration state follows the
                // search type.
                UpdateEngineeringUnit();
            }
        }

        /// <summary>
        ///     Bool if tone data search is selected.
        /// </summary>
        public bool ToneDataSelected
        {
            get => _toneDataSelected;
            set
            {
                SetProperty(ref _toneDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                    //set default if selection not found
                    if (_plotService != null && (SelectedToneParameterIndex == -1 || (ToneParameterNames.Keys.ToList().IndexOf(_plotService.ToneParameter) != _selectedToneParameterIndex))
                        && ToneParameterNames.Keys.Count > 0)
                        SelectedToneParameterIndex = 0;
                    // The tone search type and IsCPB are raised again so the tonality panel shows
                    // the current choice.
                    RaisePropertyChanged(() => SelectedToneSearchType);
                    RaisePropertyChanged(() => IsCPB);
                }
            }
        }

        /// <summary>
        ///     Bool if difference data search is selected.
        /// </summary>
        public bool DifferenceDataSelected
        {
            get => _differenceDataSelected;
            set
            {
                SetProperty(ref _differenceDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                }
                // As with level data, the vibration state is recomputed whether the flag is set or
                // cleared.
                UpdateEngineeringUnit();
            }
        }

        /// <summary>
        ///     Bool if lowfrequency data search is selected.
        /// </summary>
        public bool LowFrequencyDataSelected
        {
            get => _lowFrequencyDataSelected;
            set
            {
                SetProperty(ref _lowFrequencyDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                }
            }
        }

        /// <summary>
        ///     Bool if simple impulse data search is selected.
        /// </summary>
        public bool SimpleImpulseDataSelected
        {
            get => _simpleImpulseDataSelected;
            set
            {
                SetProperty(ref _simpleImpulseDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    TimeBlocksSelected = false;
                    NoneDataSelected = false;
                }
                // IsFast and IsFastButLogged are raised on every change so the impulsivity panel
                // updates.
                RaisePropertyChanged(() => IsFast);
                RaisePropertyChanged(() => IsFastButLogged);
            }
        }

        /// <summary>
        ///     Bool if timeblock search is selected.
        /// </summary>
        public bool TimeBlocksSelected
        {
            get => _timeBlocksSelected;
            set
            {
                SetProperty(ref _timeBlocksSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    NoneDataSelected = false;
                }
            }
        }

        /// <summary>
        ///     Bool if none search is selected.
        /// </summary>
        public bool NoneDataSelected
        {
            get => _noneDataSelected;
            set
            {
                SetProperty(ref _noneDataSelected, value);
                if (value)
                {
                    LevelDataSelected = false;
                    WeatherDataSelected = false;
                    ToneDataSelected = false;
                    DifferenceDataSelected = false;
                    LowFrequencyDataSelected = false;
                    SimpleImpulseDataSelected = false;
                    TimeBlocksSelected = false;
                }
            }
        }

        private void SetPlotServiceEvents()
        {
            // Subscribes before writing the defaults, so any change events those writes raise
            // reach the handlers below and fill the text boxes. Each default (trigger 80,
            // difference 5, low frequency 20, simple impulse 10, minimum KI 5) is written only
            // when the matching text is still empty.
            _plotService.ProfileSearchChanged += _plotService_ProfileSearchChanged;
            _plotService.TriggerLevelChanged += _plotService_TriggerLevelChanged;
            _plotService.DifferenceLevelChanged += _plotService_DifferenceLevelChanged;
            _plotService.LowFrequencyLevelChanged += _plotService_LowFrequencyLevelChanged;
            _plotService.SimpleImpulseLevelChanged += _plotService_SimpleImpulseLevelChanged;
            _plotService.WeatherLevelsChanged += _plotService_WeatherLevelsChanged;
            _plotService.ImpulseSearchMinimumKIChanged += _plotService_ImpulseSearchMinimumKIChanged;

            //default values
            if (String.IsNullOrEmpty(TriggerLevel))
                _plotService.TriggerLevel = 80;
            if (String.IsNullOrEmpty(DifferenceLevel))
                _plotService.DifferenceLevel = 5;
            if (String.IsNullOrEmpty(LowFrequencyLevel))
                _plotService.LowFrequencyLevel = 20;
            if (String.IsNullOrEmpty(SimpleImpulseLevel))
                _plotService.SimpleImpulseLevel = 10;
            if (String.IsNullOrEmpty(MinimumKI))
                _plotService.ImpulseSearchMinimumKI = 5;
        }

        private void _plotService_TriggerLevelChanged(object sender, EventArgs e)
        {
            // The text is rewritten only when the plot value differs from the last parsed trigger
            // value by more than 0.01. Otherwise the box keeps what the user typed, so "80.5" is
            // not turned into "80.50".
            if (Math.Abs(_triggerLevelValue - _plotService.TriggerLevel) > 0.01)
            {
                TriggerLevel = UseEngineeringUnit ? _plotService.TriggerLevel.ToEngineeringUnitString("f2") : _plotService.TriggerLevel.ToString("f2");
                SetProfileSearch(_plotService.ProfileSearchType);
            }
        }

        private void _plotService_DifferenceLevelChanged(object sender, EventArgs e)
        {
            // The difference text uses the engineering form only when engineering units are on and
            // the plot service reports a vibration search. Unlike the trigger handler, it always
            // rewrites the text.
            DifferenceLevel = UseEngineeringUnit && _plotService.ProfileSearchIsVibration ? _plotService.DifferenceLevel.ConvertToString("f2") : _plotService.DifferenceLevel.ToString("f2");
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        private void _plotService_LowFrequencyLevelChanged(object sender, EventArgs e)
        {
            LowFrequencyLevel = _plotService.LowFrequencyLevel.ToString("f2");
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        private void _plotService_SimpleImpulseLevelChanged(object sender, EventArgs e)
        {
            SimpleImpulseLevel = _plotService.SimpleImpulseLevel.ToString("f2");
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        private void _plotService_WeatherLevelsChanged(object sender, EventArgs e)
        {
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        private void _plotService_ProfileSearchChanged(object sender, EventArgs e)
        {
            // When the plot service switches to a type this list lacks, the selection becomes the
            // default pair.
            SelectedSearchType = SearchTypeList.FirstOrDefault(p => p.Value == _plotService.ProfileSearchType);
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        private void _plotService_ImpulseSearchMinimumKIChanged(object sender, EventArgs e)
        {
            // Writing MinimumKI also passes the value back to the plot service and saves settings,
            // provided it is 0 or more.
            MinimumKI = _plotService.ImpulseSearchMinimumKI.ToString();
            SetProfileSearch(_plotService.ProfileSearchType);
        }

        /// <summary>
        ///     Gets the collection of search types.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, SearchTypes>> SearchTypeList { get; private set; }

        private KeyValuePair<string, SearchTypes> _selectedSearchType;

        /// <summary>
        ///     Gets or sets the selected search type.
        /// </summary>
        public KeyValuePair<string, SearchTypes> SelectedSearchType
        {
            get => _selectedSearchType;
            set
            {
                // Assigning the same pair again does nothing, so re-selection neither resets flags
                // nor rebuilds the description.
                if (!SetProperty(ref _selectedSearchType, value))
                    return;
                TriggerEnabled = SelectedSearchType.Value != SearchTypes.None;
                if (SelectedSearchType.Value == SearchTypes.LevelTrigger)
                    LevelDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.Weather)
                    WeatherDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.Tonality)
                    ToneDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.Difference)
                    DifferenceDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.LowFrequency)
                    LowFrequencyDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.Impulsivity)
                    SimpleImpulseDataSelected = true;
                else if (SelectedSearchType.Value == SearchTypes.TimeBlocks)
                    TimeBlocksSelected = true;
                else
                    NoneDataSelected = true;

                // Many getters depend on the search type (UseEngineeringUnit, the Any weather
                // flags, the enabled states), so every binding is refreshed.
                RaiseAllPropertiesChanged();

                // The plot service gets the new type and description before UpdateParameters
                // rewrites the level text and header.
                SetProfileSearch(SelectedSearchType.Value);
                UpdateParameters();
            }
        }

        private Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)> _triggerParameterNames;

        /// <summary>
        /// Keys are the parameters' local names shown in the list. Each value pairs the WeatherUnit
        /// carrying the internal name with the engineering-unit flag, and the selected index refers
        /// to a position in this dictionary.
        /// </summary>
        public Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)> TriggerParameterNames
        {
            get => _triggerParameterNames;
            set => SetProperty(ref _triggerParameterNames, value);
        }

        private int _selectedTriggerParameterIndex;

        public int SelectedTriggerParameterIndex
        {
            get => _selectedTriggerParameterIndex;
            set
            {
                // The index reaches the plot service as the parameter's internal name, or as null
                // for -1 or an index past the end. Tonality searches leave the plot service alone.
                SetProperty(ref _selectedTriggerParameterIndex, value);
                if (_plotService != null && SelectedSearchType.Value != SearchTypes.Tonality)
                {
                    _plotService.TriggerParameter = value == -1 || TriggerParameterNames.Count <= value
                    ? null : TriggerParameterNames.ElementAt(value).Value.Item1.Name;
                    UpdateEngineeringUnit();
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        private double _triggerLevelValue;

        private string _triggerLevel;

        public string TriggerLevel
        {
            get => _triggerLevel;
            set
            {
                // The accepted range is 0 to 500 dB, or the engineering-unit value of 500 dB when
                // engineering units are on. Outside it the change is re-raised and the box
                // reverts.
                var maxVal = UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(500) : 500;
                _triggerLevelValue = Conversion.ConvertToDouble(value, _triggerLevelValue);
                if (_triggerLevelValue < 0 || _triggerLevelValue > maxVal)
                    RaisePropertyChanged(() => TriggerLevel);
                else
                {
                    SetProperty(ref _triggerLevel, value);
                    if (_plotService != null)
                    {
                        // The plot service always receives dB, so an engineering-unit entry is
                        // converted back first.
                        _plotService.TriggerLevel = UseEngineeringUnit ? (float)GeneralHelper.FromEngineeringUnit(_triggerLevelValue) : (float)_triggerLevelValue;
                        SetProfileSearch(_plotService.ProfileSearchType);
                    }
                }
            }
        }

        private double _minimumDurationValue;

        private string _minimumDuration;

        public string MinimumDuration
        {
            get => _minimumDuration;
            set
            {
                // Any parsable number is accepted and saved; unparsable text re-raises the change
                // so the box reverts.
                if (double.TryParse(value, out _minimumDurationValue))
                {
                    SetProperty(ref _minimumDuration, value);
                    _programSettings.MinimumDuration = _minimumDurationValue;
                    _programSettings.Save();
                }
                else
                    RaisePropertyChanged(() => MinimumDuration);
            }
        }

        /// <summary>
        ///     Gets the collection of frequencies.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> FrequencyList { get; private set; }

        /// <summary>
        ///     Gets the collection of lower bandranges.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeLowerList { get; private set; }

        private KeyValuePair<string, double> _selectedBandrangeLower;

        /// <summary>
        ///     Gets or sets the selected bandrange below.
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeLower
        {
            get => _selectedBandrangeLower;
            set
            {
                // Saves the lower bound. If it now exceeds the higher bound, the higher bound
                // moves to the first list entry at or above it. That correction goes through the
                // other setter, which stops because the pair is then in order.
                SetProperty(ref _selectedBandrangeLower, value);
                _programSettings.ToneSearchSelectedBandrangeLow = value.Value;
                _programSettings.Save();
                if (_selectedBandrangeLower.Value > _selectedBandrangeHigher.Value)
                    SelectedBandrangeHigher = SelectedBandrangeHigherList.First(p => p.Value >= _selectedBandrangeLower.Value);
            }
        }

        /// <summary>
        ///     Gets the collection of higher bandranges.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeHigherList { get; private set; }

        private KeyValuePair<string, double> _selectedBandrangeHigher;

        /// <summary>
        ///     Gets or sets the selected bandrange above.
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeHigher
        {
            get => _selectedBandrangeHigher;
            set
            {
                // If the higher bound drops below the lower one, the lower bound moves to the last
                // list entry at or below it. For example, a lower bound of 100 with the higher
                // bound set to 50 moves the lower bound to the last frequency not above 50.
                SetProperty(ref _selectedBandrangeHigher, value);
                _programSettings.ToneSearchSelectedBandrangeHigh = value.Value;
                _programSettings.Save();
                if (_selectedBandrangeLower.Value > _selectedBandrangeHigher.Value)
                    SelectedBandrangeLower = SelectedBandrangeLowerList.Last(p => p.Value <= _selectedBandrangeHigher.Value);
            }
        }

        private Dictionary<string, WeatherUnit> _toneParameterNames;

        /// <summary>
        /// Keys are local names; the WeatherUnit holds the internal name sent to the plot service.
        /// </summary>
        public Dictionary<string, WeatherUnit> ToneParameterNames
        {
            get => _toneParameterNames;
            set => SetProperty(ref _toneParameterNames, value);
        }

        private int _selectedToneParameterIndex;

        public int SelectedToneParameterIndex
        {
            get => _selectedToneParameterIndex;
            set
            {
                // The tone parameter reaches the plot service only during a tonality search, as
                // the entry's internal name, or as null when out of range.
                SetProperty(ref _selectedToneParameterIndex, value);
                if (_plotService != null)
                {
                    if (SelectedSearchType.Value == SearchTypes.Tonality)
                        _plotService.ToneParameter = ToneParameterNames.Count <= value || value == -1 ? null : ToneParameterNames.ElementAt(value).Value.Name;
                }
            }
        }

        private ToneAssessmentSettingsViewModel _toneAssessmentSettingsViewModel;

        /// <summary>
        ///     Gets or sets the toneassessment.
        /// </summary>
        public ToneAssessmentSettingsViewModel ToneAssessmentSettingsViewModel
        {
            // Created through the IoC container on first read and kept afterwards.
            get => _toneAssessmentSettingsViewModel ?? (ToneAssessmentSettingsViewModel = Mvx.IoCProvider.IoCConstruct<ToneAssessmentSettingsViewModel>());
            set
            {
                SetProperty(ref _toneAssessmentSettingsViewModel, value);
            }
        }

        private ICommand _clickAddDifferenceParameterCommand;

        private Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)> _differenceParameterNames;

        private bool _anyUsableDifferenceSearchParameters;

        /// <summary>
        ///     Gets or sets the dictionary of parameter namepairs that can be used for differencesearch.
        /// </summary>
        public Dictionary<string, (WeatherUnit WeatherUnit, bool UseEngineeringUnit)> DifferenceParameterNames
        {
            get => _differenceParameterNames;
            set
            {
                // AnyUsableDifferenceSearchParameters is updated with every assignment, so the
                // view can hide the difference choice when the list is empty.
                SetProperty(ref _differenceParameterNames, value);
                AnyUsableDifferenceSearchParameters = value.Count != 0;
            }
        }

        /// <summary>
        ///     Bool indicating any difference parameters found and can be selected.
        /// </summary>
        public bool AnyUsableDifferenceSearchParameters
        {
            get => _anyUsableDifferenceSearchParameters;
            set => SetProperty(ref _anyUsableDifferenceSearchParameters, value);
        }

        private int _selectedDifferenceParameterIndex;

        /// <summary>
        ///     Gets or sets the selectedDifferenceParameterIndex.
        /// </summary>
        public int SelectedDifferenceParameterIndex
        {
            get => _selectedDifferenceParameterIndex;
            set
            {
                // -1 clears the plot service's difference parameter; otherwise the entry's
                // internal name is passed, and then the vibration state is recomputed.
                SetProperty(ref _selectedDifferenceParameterIndex, value);
                if (_plotService != null && SelectedSearchType.Value != SearchTypes.Tonality)
                {
                    _plotService.DifferenceParameter = value == -1 ? null : DifferenceParameterNames.ElementAt(value).Value.WeatherUnit.Name;
                    UpdateEngineeringUnit();
                }
            }
        }

        private string _differenceLevel;

        /// <summary>
        ///     Gets or sets Differencelevel. String representing the difference level search value.
        /// </summary>
        public string DifferenceLevel
        {
            get => _differenceLevel;
            set
            {
                // The accepted range is -999 to 999, and the parsed value goes to the plot service
                // as it is.
                _differenceLevelValue = Conversion.ConvertToDouble(value, _differenceLevelValue);
                if (_differenceLevelValue < -999 || _differenceLevelValue > 999)
                    RaisePropertyChanged(() => DifferenceLevel);
                else
                {
                    SetProperty(ref _differenceLevel, value);
                    if (_plotService != null)
                    {
                        _plotService.DifferenceLevel = (float)_differenceLevelValue;
                        SetProfileSearch(_plotService.ProfileSearchType);
                    }
                }
            }
        }

        /// <summary>
        ///     Command for AddDifferenceParameter.
        /// </summary>
        public ICommand ClickAddDifferenceParameterCommand => _clickAddDifferenceParameterCommand ?? (_clickAddDifferenceParameterCommand = new CommandHandler(() =>
        {
            // Only publishes AddDifferenceParameterMessage; this class does nothing else on the
            // click.
            AddDifferenceParameterMessage.PublishAddDifferenceParameterMessage(this);
        }, true));

        private double _lowFrequencyLevelValue;

        private string _lowFrequencyLevel;

        /// <summary>
        ///     Gets or sets LowFrequencylevel. String representing the low frequency level search value.
        /// </summary>
        public string LowFrequencyLevel
        {
            get => _lowFrequencyLevel;
            set
            {
                // The accepted range is -40 to 250; unparsable or out-of-range text re-raises the
                // change so the box reverts.
                if (double.TryParse(value, out _lowFrequencyLevelValue))
                {
                    if (_lowFrequencyLevelValue < -40 || _lowFrequencyLevelValue > 250)
                        RaisePropertyChanged(() => LowFrequencyLevel);
                    else
                    {
                        SetProperty(ref _lowFrequencyLevel, value);
                        if (_plotService != null)
                        {
                            _plotService.LowFrequencyLevel = (float)_lowFrequencyLevelValue;
                            SetProfileSearch(_plotService.ProfileSearchType);
                        }
                    }
                }
                else
                    RaisePropertyChanged(() => LowFrequencyLevel);
            }
        }

        private Dictionary<string, WeatherUnit> _simpleImpulseParameterNames;

        private bool _anyUsableSimpleSearchParameters;

        /// <summary>
        ///     Gets or sets the dictionary of parameter namepairs that can be used for simple impulsivity search.
        /// </summary>
        public Dictionary<string, WeatherUnit> SimpleImpulseParameterNames
        {
            // Keys join two local names; each value carries the internal pair name passed to the
            // plot service.
            get => _simpleImpulseParameterNames;
            set
            {
                SetProperty(ref _simpleImpulseParameterNames, value);
                AnyUsableSimpleSearchParameters = value.Count != 0;
            }
        }

        /// <summary>
        ///     Bool indicating any simple impulse parameters found and can be selected.
        /// </summary>
        public bool AnyUsableSimpleSearchParameters
        {
            get => _anyUsableSimpleSearchParameters;
            set => SetProperty(ref _anyUsableSimpleSearchParameters, value);
        }

        private int _selectedSimpleImpulseParameterIndex;

        /// <summary>
        ///     Gets or sets the selectedsimpleImpulseParameterIndex.
        /// </summary>
        public int SelectedSimpleImpulseParameterIndex
        {
            get => _selectedSimpleImpulseParameterIndex;
            set
            {
                // -1 clears the plot service's simple impulse parameter; otherwise the pair's
                // WeatherUnit name, such as "LAImax - LAFmax", is passed.
                SetProperty(ref _selectedSimpleImpulseParameterIndex, value);
                if (_plotService != null && SelectedSearchType.Value != SearchTypes.Tonality)
                {
                    _plotService.SimpleImpulseParameter = value == -1 ? null : SimpleImpulseParameterNames.ElementAt(value).Value.Name;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        private double _simpleImpulseLevelValue;

        private string _simpleImpulseLevel;

        /// <summary>
        ///     Gets or sets simpleImpulselevel. String representing the Simple impulse level search value.
        /// </summary>
        public string SimpleImpulseLevel
        {
            get => _simpleImpulseLevel;
            set
            {
                // The accepted range is 0 to 250. Unlike the other level setters, this one does
                // not rebuild the description itself; _plotService_SimpleImpulseLevelChanged does
                // that when the plot service reports the change.
                if (double.TryParse(value, out _simpleImpulseLevelValue))
                {
                    if (_simpleImpulseLevelValue < 0 || _simpleImpulseLevelValue > 250)
                        RaisePropertyChanged(() => SimpleImpulseLevel);
                    else
                    {
                        SetProperty(ref _simpleImpulseLevel, value);
                        if (_plotService != null)
                        {
                            _plotService.SimpleImpulseLevel = (float)_simpleImpulseLevelValue;
                        }
                    }
                }
                else
                    RaisePropertyChanged(() => SimpleImpulseLevel);
            }
        }

        private bool _useSlicedImpusivitySearch;

        public bool UseSlicedImpusivitySearch
        {
            get => _useSlicedImpusivitySearch;
            set
            {
                // The flag is passed straight to the plot service, which must already exist.
                SetProperty(ref _useSlicedImpusivitySearch, value);
                _plotService.SlicedImpulsivitySearchSelected = value;
            }
        }

        private string _slicedImpulsivitySearchTooltip;

        public string SlicedImpulsivitySearchTooltip
        {
            get => _slicedImpulsivitySearchTooltip;
            set
            {
                SetProperty(ref _slicedImpulsivitySearchTooltip, value);
            }
        }

        private bool _useSlicedTonalitySearch;

        public bool UseSlicedTonalitySearch
        {
            get => _useSlicedTonalitySearch;
            set
            {
                // Sliced tonality search turns the minimum duration off while a search is active.
                SetProperty(ref _useSlicedTonalitySearch, value);
                UseMinimumDuration = TriggerEnabled && !value;
                _plotService.SlicedSearchSelected = value;
            }
        }

        private string _slicedTonalitySearchTooltip;

        public string SlicedTonalitySearchTooltip
        {
            get => _slicedTonalitySearchTooltip;
            set
            {
                SetProperty(ref _slicedTonalitySearchTooltip, value);
            }
        }

        private string _startSlopeTooltip;

        public string StartSlopeTooltip
        {
            get => _startSlopeTooltip;
            set
            {
                SetProperty(ref _startSlopeTooltip, value);
            }
        }

        private bool _useMinimumDuration;

        public bool UseMinimumDuration
        {
            get => _useMinimumDuration;
            set => SetProperty(ref _useMinimumDuration, value);
        }

        private string _slicedSearchDuration;

        public string SlicedSearchDuration
        {
            get => _slicedSearchDuration;
            set
            {
                // Negative numbers are dropped without refreshing the box, and 0 is accepted. The
                // parsed number stays in the field for the mouse wheel.
                if (int.TryParse(value, out _slicedSearchDurationValue))
                {
                    if (_slicedSearchDurationValue < 0) return;
                    SetProperty(ref _slicedSearchDuration, value);
                    _plotService.SlicedSearchDuration = _slicedSearchDurationValue;
                }
                else
                    RaisePropertyChanged(() => SlicedSearchDuration);
            }
        }

        private string _slicedImpulsivitySearchDuration;

        public string SlicedImpulsivitySearchDuration
        {
            get => _slicedImpulsivitySearchDuration;
            set
            {
                // Unparsable or negative text is ignored, and the box is not refreshed. A failed
                // TryParse writes 0 into the field, so the next wheel step starts from 0 and is
                // raised to 1.
                if (int.TryParse(value, out _slicedImpulsivitySearchDurationValue))
                {
                    if (_slicedImpulsivitySearchDurationValue < 0) return;
                    SetProperty(ref _slicedImpulsivitySearchDuration, value);
                    _plotService.SlicedImpulsivitySearchDuration = _slicedImpulsivitySearchDurationValue;
                }
            }
        }

        private int _minimumKIValue;

        private string _minimumKI;

        public string MinimumKI
        {
            get => _minimumKI;
            set
            {
                // Only values of 0 or more are saved and passed to the plot service; a failed
                // parse leaves 0 in the field for the wheel.
                if (int.TryParse(value, out _minimumKIValue))
                {
                    if (_minimumKIValue < 0) return;
                    SetProperty(ref _minimumKI, value);
                    _programSettings.MinimumKI = _minimumKIValue;
                    _programSettings.Save();
                    _plotService.ImpulseSearchMinimumKI = _minimumKIValue;
                }
            }
        }

        private string _timeBlocksDuration;

        public string TimeBlocksDuration
        {
            get => _timeBlocksDuration;
            set
            {
                // Only positive whole numbers are taken, and the same value goes to both program
                // settings and the plot service.
                if (int.TryParse(value, out _timeBlocksDurationValue) && _timeBlocksDurationValue > 0)
                {
                    SetProperty(ref _timeBlocksDuration, value);
                    _programSettings.TimeBlocksDuration = _plotService.TimeBlocksDuration = _timeBlocksDurationValue;
                }
            }
        }

        private bool _synchronizeWithProfileCursor;

        public bool SynchronizeWithProfileCursor
        {

            get => _synchronizeWithProfileCursor;
            set
            {
                // Passing the flag on and rebuilding the description lets the time block search
                // follow the profile cursor; see _plotService_CursorTimeChanged.
                SetProperty(ref _synchronizeWithProfileCursor, value);
                if (_plotService != null)
                {
                    _plotService.SynchronizeWithProfileCursor = SynchronizeWithProfileCursor;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        private string _profileCursorTime;

        public string ProfileCursorTime
        {

            get => _profileCursorTime;
            set
            {
                SetProperty(ref _profileCursorTime, value);
            }
        }

        /// <summary>
        ///     Handles the mousewheel event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Steps the value of the text box under the wheel, then sends the result through the
            // property setter, so the usual range checks, saving and plot service updates apply.
            var tb = sender as TextBox;
            if (tb == null)
                return;

            if (tb.Name == "WindDirLow")
            {
                // Wind direction moves by one degree; the setter wraps 360 to 0 and -1 to 359.
                _windDirectionLowValue += e.Delta > 0 ? 1 : -1;
                WindDirectionLow = _windDirectionLowValue.ToString();
            }
            else if (tb.Name == "WindDirHigh")
            {
                _windDirectionHighValue += e.Delta > 0 ? 1 : -1;
                WindDirectionHigh = _windDirectionHighValue.ToString();
            }

            if (tb.Name == "WindSpeedLow")
            {
                // Wind speed moves by 0.1 in the shown unit.
                _windSpeedLowValue += e.Delta > 0 ? 0.1 : -0.1;
                WindSpeedLow = _windSpeedLowValue.ToString();
            }
            else if (tb.Name == "WindSpeedHigh")
            {
                _windSpeedHighValue += e.Delta > 0 ? 0.1 : -0.1;
                WindSpeedHigh = _windSpeedHighValue.ToString();
            }

            // This chain is separate from the two above, so wind direction and wind speed boxes
            // also reach its final else and are passed to the tone assessment view model.
            if (tb.Name == "RainfallLow")
            {
                _rainfallLowValue += e.Delta > 0 ? 0.001 : -0.001;
                RainfallLow = _rainfallLowValue.ToString();
            }
            else if (tb.Name == "RainfallHigh")
            {
                _rainfallHighValue += e.Delta > 0 ? 0.001 : -0.001;
                RainfallHigh = _rainfallHighValue.ToString();
            }
            else if (tb.Name == "MinimumDuration")
            {
                // Duration-like boxes step by 1 and never go below 1.
                _minimumDurationValue += e.Delta > 0 ? 1 : -1;
                if (_minimumDurationValue < 1)
                    _minimumDurationValue = 1;
                MinimumDuration = _minimumDurationValue.ToString();
            }
            else if (tb.Name == "SlicedSearchDuration")
            {
                _slicedSearchDurationValue += e.Delta > 0 ? 1 : -1;
                if (_slicedSearchDurationValue < 1)
                    _slicedSearchDurationValue = 1;
                SlicedSearchDuration = _slicedSearchDurationValue.ToString();
            }
            else if (tb.Name == "SlicedImpulseSearchDuration")
            {
                _slicedImpulsivitySearchDurationValue += e.Delta > 0 ? 1 : -1;
                if (_slicedImpulsivitySearchDurationValue < 1)
                    _slicedImpulsivitySearchDurationValue = 1;
                SlicedImpulsivitySearchDuration = _slicedImpulsivitySearchDurationValue.ToString();
            }
            else if (tb.Name == "MinimumKIBox")
            {
                // The minimum KI steps by 1 and never goes below 0.
                _minimumKIValue += e.Delta > 0 ? 1 : -1;
                if (_minimumKIValue < 0)
                    _minimumKIValue = 0;
                MinimumKI = _minimumKIValue.ToString();
            }
            else if (tb.Name == "LevelTriggerSearch")
            {
                // In vibration mode the step is one fiftieth of the current level, so a level of
                // 10 steps by 0.2; otherwise the step is 0.1. The level is kept between 0 and 9999
                // in vibration mode, or 500 otherwise.
                var value = _plotService.ProfileSearchIsVibration ? _triggerLevelValue / 50 : 0.1;

                _triggerLevelValue += e.Delta > 0 ? value : -value;
                if (_triggerLevelValue < 0) _triggerLevelValue = 0;
                if (_triggerLevelValue > (_plotService.ProfileSearchIsVibration ? 9999f : 500f)) _triggerLevelValue = _plotService.ProfileSearchIsVibration ? 9999f : 500f;
                TriggerLevel = _triggerLevelValue.ConvertToString("f2", true, true, true); ;
            }
            else if (tb.Name == "DifferenceSearch")
            {
                // Differences use the same proportional step, with a floor of 0.00001 so a zero
                // value can still move.
                var value = _plotService.ProfileSearchIsVibration ? _differenceLevelValue / 50 : 0.1;
                value = Math.Max(value, 0.00001);
                _differenceLevelValue += e.Delta > 0 ? value : -value;
                if (_differenceLevelValue < -999) _differenceLevelValue = -999;
                if (_differenceLevelValue > (_plotService.ProfileSearchIsVibration ? 9999f : 500f)) _differenceLevelValue = _plotService.ProfileSearchIsVibration ? 9999f : 500f;
                DifferenceLevel = _differenceLevelValue.ConvertToString("f2", true, true, true); ;
            }
            else if (tb.Name == "LowFrequencySearch")
            {
                // Low frequency and simple impulse levels step by 0.1 and are kept between 0 and
                // 200 here.
                _lowFrequencyLevelValue += e.Delta > 0 ? 0.1f : -0.1f;
                if (_lowFrequencyLevelValue < 0) _lowFrequencyLevelValue = 0;
                if (_lowFrequencyLevelValue > 200) _lowFrequencyLevelValue = 200;
                LowFrequencyLevel = _lowFrequencyLevelValue.ToString("f2");
            }
            else if (tb.Name == "SimpleImpulseSearch")
            {
                _simpleImpulseLevelValue += e.Delta > 0 ? 0.1f : -0.1f;
                if (_simpleImpulseLevelValue < 0) _simpleImpulseLevelValue = 0;
                if (_simpleImpulseLevelValue > 200) _simpleImpulseLevelValue = 200;
                SimpleImpulseLevel = _simpleImpulseLevelValue.ToString("f2");
            }
            else if (tb.Name == "TimeBlocksDuration")
            {
                _timeBlocksDurationValue += e.Delta > 0 ? 1 : -1;
                if (_timeBlocksDurationValue < 1)
                    _timeBlocksDurationValue = 1;
                TimeBlocksDuration = _timeBlocksDurationValue.ToString();
            }
            else
                ToneAssessmentSettingsViewModel.DirMouseWheel(sender, e);


            // The description is refreshed once after any step.
            if (_plotService != null)
                SetProfileSearch(_plotService.ProfileSearchType);
            // Marking the event handled stops the wheel from also scrolling parent controls.
            e.Handled = true;
        }

        /// <summary>
        ///     Gets the list of StartSlopeList.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, StartSlopeTypes>> StartSlopeList { get; private set; }

        private KeyValuePair<string, StartSlopeTypes> _selectedStartSlopeType;

        /// <summary>
        ///     Gets or sets the selected startslope.
        /// </summary>
        public KeyValuePair<string, StartSlopeTypes> SelectedStartSlopeType
        {
            get => _selectedStartSlopeType;
            set
            {
                // The slope is passed to the plot service and flips the comparison sign in the
                // description.
                SetProperty(ref _selectedStartSlopeType, value);
                if (_plotService != null)
                {
                    _plotService.SelectedStartSlopeType = _selectedStartSlopeType.Value;
                    SetProfileSearch(_plotService.ProfileSearchType);
                }
            }
        }

        private bool _cancelling;

        public bool Cancelling
        {
            get => _cancelling;
            set => SetProperty(ref _cancelling, value);
        }

        private string _analyzeText;

        public string AnalyzeText
        {
            get
            {
                // The button text doubles as state: AnalyzeCommand starts an analysis only while
                // the text reads the localized Analyze.
                return _analyzeText;
            }
            set
            {
                SetProperty(ref _analyzeText, value);
            }
        }

        private void AnalysisDone(ClickAnalyzeMessage message)
        {
            // Either a finished or a cancelled analysis makes the button usable again.
            if (message.Done || message.Cancel)
            {
                AnalyzeText = GetText("Analyze");
            }
        }

        private ICommand _analyzeCommand;

        /// <summary>
        ///     Command for Analyze button.
        /// </summary>
        public ICommand AnalyzeCommand => _analyzeCommand ?? (_analyzeCommand = new CommandHandler(() =>
        {
            // A click while the text reads Analyzing does nothing. The command's second argument
            // is the value of !Cancelling at the moment the command is first created.
            if (AnalyzeText == GetText("Analyze"))
            {
                AnalyzeText = GetText("Analyzing");
                ClickAnalyzeMessage.PublishClickAnalyzeMessage(this);
            }
        }, !Cancelling));

        /// <summary>
        ///     Gets the list of ToneSearchType options.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ToneSearchTypes>> ToneSearchTypeList { get; private set; }

        private KeyValuePair<string, ToneSearchTypes> _selectedToneSearchType;

        /// <summary>
        ///     Gets or sets the selected tone search type.
        /// </summary>
        public KeyValuePair<string, ToneSearchTypes> SelectedToneSearchType
        {
            get => _selectedToneSearchType;
            set
            {
                // The message is published only when the selection really changes. The flag set
                // around Publish marks commands that arrive while it runs as replies.
                if (SetProperty(ref _selectedToneSearchType, value))
                {
                    _sendingToneSearchTypeMessage = true;
                    _messenger.Publish(new ChangeToneSearchTypeMessage(this, IsCPB ? ToneSearchTypes.ThirdOctaves : ToneSearchTypes.FFT));
                    _sendingToneSearchTypeMessage = false;
                }
                RaisePropertyChanged(() => IsCPB);
                // The plot service flag is written on every assignment, whether the selection
                // changed or not.
                _plotService.IsToneSearchFFTBased = !IsCPB;
            }
        }

        private bool _moreToneSearchTypes;

        /// <summary>
        ///     Bool indicating more selections in tone search type are available.
        /// </summary>
        public bool MoreToneSearchTypes
        {
            get => _moreToneSearchTypes;
            set => SetProperty(ref _moreToneSearchTypes, value);
        }

        /// <summary>
        ///     Gets if cpb is selected as tone search type.
        /// </summary>
        public bool IsCPB => SelectedToneSearchType.Value == ToneSearchTypes.ThirdOctaves;

        private void CommandExecuter(CommandMessage commandMessage)
        {
            // Handles only spectrum type commands sent by a MeasurementViewModel with a string
            // parameter.
            if (commandMessage.Sender is MeasurementViewModel && commandMessage.Parameter is string parameterString)
            {
                // A CPB reply that arrives while FFT is selected is not applied at once. The
                // switch to third octaves is queued on the main thread after a short delay, so the
                // setter that published the message completes first.
                if (_sendingToneSearchTypeMessage && parameterString == "SpectrumTypeCPB" && _selectedToneSearchType.Value == ToneSearchTypes.FFT)
                {
                    Task.Run(async () => InvokeOnMainThreadAsync(async () =>
                    {
                        await Task.Delay(1).ConfigureAwait(true);//NOTE FIRST HAS TO FINISH
                        SelectedToneSearchType = ToneSearchTypeList.FirstOrDefault(p => p.Value == ToneSearchTypes.ThirdOctaves);
                    }, true));
                    return;
                }

                // Other FFT or CPB commands select the matching tone search type directly; a kind
                // missing from the list yields the default pair.
                if (parameterString == "SpectrumTypeFFT")
                    SelectedToneSearchType = ToneSearchTypeList.FirstOrDefault(p => p.Value == ToneSearchTypes.FFT);
                else if (parameterString == "SpectrumTypeCPB")
                    SelectedToneSearchType = ToneSearchTypeList.FirstOrDefault(p => p.Value == ToneSearchTypes.ThirdOctaves);
            }
        }
        /// <summary>
        ///     Gets the list of ImpulseSearchTypeList options.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ImpulseSearchTypes>> ImpulseSearchTypeList { get; private set; }

        private KeyValuePair<string, ImpulseSearchTypes> _selectedImpulseSearchType;

        /// <summary>
        ///     Gets or sets the selected impulse search type.
        /// </summary>
        public KeyValuePair<string, ImpulseSearchTypes> SelectedImpulseSearchType
        {
            get => _selectedImpulseSearchType;
            set
            {
                // The fastlogging flag reaches the plot service only on a real change, while the
                // fast flags and the slope state are refreshed every time.
                if (SetProperty(ref _selectedImpulseSearchType, value))
                    _plotService.IsImpulseSearchFastBased = value.Value == ImpulseSearchTypes.FFT;
                RaisePropertyChanged(() => IsFast);
                RaisePropertyChanged(() => IsFastButLogged);
                SlopeEnabled = TriggerEnabled && !(SelectedSearchType.Value == SearchTypes.Impulsivity && SelectedImpulseSearchType.Value == ImpulseSearchTypes.FFT);
            }
        }

        private bool _moreImpulseSearchTypes;

        /// <summary>
        ///     Bool indicating more selections in impulse search type are available.
        /// </summary>
        public bool MoreImpulseSearchTypes
        {
            get => _moreImpulseSearchTypes;
            set => SetProperty(ref _moreImpulseSearchTypes, value);
        }

        /// <summary>
        ///     Gets if fast  is selected as impulse search type.
        /// </summary>
        public bool IsFast => SelectedImpulseSearchType.Value == ImpulseSearchTypes.FFT;

        /// <summary>
        ///     Gets if fast is selected as impulse search type while the project does not show fast data.
        /// </summary>
        public bool IsFastButLogged => IsFast && !_projectService.CurrentProject.ShowFastData;

        /// <summary>
        ///     Header for triggerlevel textbox
        /// </summary>
        public string TriggerLevelHeader
        {
            get => _triggerLevelHeader;
            set => SetProperty(ref _triggerLevelHeader, value);
        }

        private void UpdateParameters()
        {
            // Rewrites the level text and header for level trigger and difference searches only;
            // other types keep both as they are.
            if (SelectedSearchType.Value == SearchTypes.LevelTrigger)
            {
                TriggerLevel = UseEngineeringUnit ? _plotService.TriggerLevel.ToEngineeringUnitString("f2") : _plotService.TriggerLevel.ToString("f2");
                // Crest factor parameters get a header with no unit.
                var isCrestfactor = TriggerParameterNames != null && TriggerParameterNames.Count > 0 && SelectedTriggerParameterIndex != -1 && SelectedTriggerParameterIndex < TriggerParameterNames.Count && TriggerParameterNames.ElementAt(SelectedTriggerParameterIndex).Value.WeatherUnit.Name.Contains("Crestfactor");
                TriggerLevelHeader = isCrestfactor ? GetText("TriggerLevel") : GetText("TriggerLevel") + " [" + (UseEngineeringUnit ? UnitHelper.UnitVibration : "dB") + "]";
            }
            else if (SelectedSearchType.Value == SearchTypes.Difference)
            {
                DifferenceLevel = UseEngineeringUnit ? _plotService.DifferenceLevel.ConvertToString("f2") : _plotService.DifferenceLevel.ToString("f2");
                var isCrestFactor = DifferenceParameterNames != null && DifferenceParameterNames.Count > 0 && SelectedDifferenceParameterIndex != -1 && SelectedDifferenceParameterIndex < DifferenceParameterNames.Count && DifferenceParameterNames.ElementAt(SelectedDifferenceParameterIndex).Value.WeatherUnit.Name.Contains("Crestfactor");
                string val;
                // The localized difference header is expected to contain dB. It is swapped for the
                // vibration unit, or, for crest factors, the "[dB]" part is removed; a text
                // without those tokens stays as it is.
                if (!isCrestFactor)
                    val = GetText("DifferenceLevel").Replace("dB", UseEngineeringUnit ? UnitHelper.UnitVibration : "dB");
                else
                    val = GetText("DifferenceLevel").Replace("[dB]", "");

                TriggerLevelHeader = val;
            }
        }

        private ICommand _clickHelpCommand;

        /// <summary>
        ///     Command for the help button.
        /// </summary>
        public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new MvxCommand(() =>
        {
            // Opens the help page for the profile search window.
            _helpService.ShowHelp(HelpIdEnums.ENP_profilesearch_window);
        }));
    }
}
