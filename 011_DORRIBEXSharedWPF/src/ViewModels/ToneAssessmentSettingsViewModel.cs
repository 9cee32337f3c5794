/*
 * Backs the tone assessment settings page with dropdown lists of assessment standards, contours
 * and frequencies for a low, mid and high band, plus text fields for three level differences and a
 * tone seek criterion. Setters for selections and successfully parsed values write into
 * IProgramSettings and save at once. ProjectChanged reads every selection back from those settings
 * by assigning the backing fields directly, so a reload neither saves nor starts the band
 * cascades. LanguageChanged rebuilds the lists and then calls ProjectChanged; it runs at
 * construction, on a language or setup change, and whenever IsFFT is set by a spectrum-type
 * message from MeasurementViewModel. The band setters call one another so that each band stays
 * ordered and the three bands sit next to each other in the frequency list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels;

/// <summary>
/// Settings view model for the tone assessment parameters
/// </summary>
public class ToneAssessmentSettingsViewModel: SettingsViewModel
    {
        #region Private Fields

        /// <summary>
        /// Holds whatever a binding last set; LanguageChanged raises its change notification so
        /// bindings read it again.
        /// </summary>
        private string _localizableString;

        /// <summary>
        /// Its CurrentProject gates ProjectChanged, and its change events trigger a reload of every
        /// selection.
        /// </summary>
        private readonly IProjectService _projectService;
        /// <summary>
        /// Supplies the localized labels for the standard and contour dropdowns, read again on each
        /// list rebuild.
        /// </summary>
        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// Persistent store: edits are written here and saved immediately, and ProjectChanged reads
        /// every selection back from it.
        /// </summary>
        private readonly IProgramSettings _programSettings;
        private readonly IHelpService _helpService;

        /// <summary>
        /// Created on the first read of FFTSettingsViewModel unless a binding assigns one first.
        /// </summary>
        private FFTSettingsViewModel _fFTSettingsViewModel;

        /// <summary>
        /// Holds the label-value pair taken from StandardsList; ProjectChanged assigns this field
        /// directly so loading skips the setter's save.
        /// </summary>
        private KeyValuePair<string, ToneAssesmentStandards> _selectedStandard;
        private KeyValuePair<string, ToneAssesmentContours> _selectedContour;

        private ICommand _resetToDefaultCommand;

        /// <summary>
        /// Each selection holds a pair from its band list, and the adjacency checks find it in
        /// FrequencyList by that pair, comparing both label and value.
        /// </summary>
        private KeyValuePair<string, double> _selectedBandrangeLowLower;
        private KeyValuePair<string, double> _selectedBandrangeLowHigher;
        /// <summary>
        /// Numeric backing values for the text-bound level differences; the string properties
        /// format and parse them.
        /// </summary>
        private double _levelDifferenceLowValue;

        private KeyValuePair<string, double> _selectedBandrangeMidLower;
        private KeyValuePair<string, double> _selectedBandrangeMidHigher;
        private double _levelDifferenceMidValue;

        private KeyValuePair<string, double> _selectedBandrangeHighLower;
        private KeyValuePair<string, double> _selectedBandrangeHighHigher;
        private double _levelDifferenceHighValue;

        /// <summary>
        /// Backing value of ToneSeekCriterion, kept within 0.1 to 4 by its setter; 1 is the value
        /// reset and default checks use.
        /// </summary>
        private double _toneSeekCriterionValue;

        private ICommand _clickHelpCommand;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the localizable string.
        /// </summary>
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// Created through the IoC container on first read, so the IsFFT setter can pass the mode
        /// on even if nothing has read this property yet.
        /// </summary>
        public FFTSettingsViewModel FFTSettingsViewModel
        {
            get { if (_fFTSettingsViewModel == null)
                    _fFTSettingsViewModel = Mvx.IoCProvider.IoCConstruct<FFTSettingsViewModel>();
                return _fFTSettingsViewModel;
            }
            set
            {
                SetProperty(ref _fFTSettingsViewModel, value);
            }
        }

        /// <summary>
        /// The list of frequencies
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> FrequencyList { get; private set; }

        /// <summary>
        /// The list of standards
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ToneAssesmentStandards>> StandardsList { get; private set; }

        /// <summary>
        /// The user's currently selected standard
        /// </summary>
        public KeyValuePair<string, ToneAssesmentStandards> SelectedStandard
        {
            get => _selectedStandard;
            set
            {
                // The settings write and save below run on every assignment, whether or not
                // SetProperty saw a change.
                SetProperty(ref _selectedStandard, value);
                // FFT and CPB modes keep separate stored standards, so switching IsFFT brings back
                // the one last picked in that mode.
                if (IsFFT)
                    _programSettings.ToneAssessmentStandardFFT = _selectedStandard.Value;
                else
                    _programSettings.ToneAssessmentStandard = _selectedStandard.Value;
                _programSettings.Save();
                // These derived flags depend on the standard and have no setters, so their changes
                // are raised by hand.
                RaisePropertyChanged(nameof(IsDMStandard));
                RaisePropertyChanged(nameof(IsISOStandard));
                RaisePropertyChanged(nameof(AreSettingsNotDefault));
                RaisePropertyChanged(nameof(UseToneSeekCriterion));
            }
        }

        /// <summary>
        /// The list of contour standards
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ToneAssesmentContours>> ContoursList { get; private set; }
        /// <summary>
        /// The currently selected contour standard
        /// </summary>
        public KeyValuePair<string, ToneAssesmentContours> SelectedContour
        {
            get => _selectedContour;
            set
            {
                // One contour setting is stored for both modes.
                SetProperty(ref _selectedContour, value);
                _programSettings.ToneAssessmentContour = _selectedContour.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));
            }
        }

        /// <summary>
        /// Indicates whether DM is selected as the assessment standard.
        /// </summary>
        public bool IsDMStandard => SelectedStandard.Value == ToneAssesmentStandards.DM;
        /// <summary>
        /// Indicates whether ISO is selected as the assessment standard.
        /// </summary>
        public bool IsISOStandard => SelectedStandard.Value == ToneAssesmentStandards.ISO;

        /// <summary>
        /// Indicates whether ToneSeek Criterion is to be used
        /// </summary>
        public bool UseToneSeekCriterion => SelectedStandard.Value == ToneAssesmentStandards.ISO1996FFT || SelectedStandard.Value == ToneAssesmentStandards.DenmarkFFT;

        /// <summary>
        /// Indicates if the all the settings are NOT the default values
        /// </summary>
        public bool AreSettingsNotDefault
        {
            get
            {
                // Each standard has its own idea of default and only the settings it uses are
                // compared; TM, DINFFT, DINB2FFT and ISOFFT fall to the default branch and never
                // report non-default.
                switch (_selectedStandard.Value)
                {
                    case ToneAssesmentStandards.DM:
                        // DM uses only the contour, and FreeField1987 is its default.
                        return _selectedContour.Value != ToneAssesmentContours.FreeField1987;
                    case ToneAssesmentStandards.ISO:
                        // Level differences are compared as formatted strings, so a stored 15.04
                        // formats with 0.# as 15 and still counts as default; the band defaults
                        // are 25 to 125, 160 to 400 and 500 to 10000.
                        return LevelDifferenceLow != "15" || !(SelectedBandrangeLowLower.Value == 25 && SelectedBandrangeLowHigher.Value == 125 && LevelDifferenceMid == "8" && SelectedBandrangeMidLower.Value == 160 && SelectedBandrangeMidHigher.Value == 400 && LevelDifferenceHigh == "5" && SelectedBandrangeHighLower.Value == 500 && SelectedBandrangeHighHigher.Value == 10000);
                    case ToneAssesmentStandards.ISO1996FFT:
                    case ToneAssesmentStandards.DenmarkFFT:
                        // Compared exactly against 1, the value the reset command restores.
                        return _toneSeekCriterionValue != 1;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Command resets standards and settings to the defaults.
        /// </summary>
        public ICommand ResetToDefaultCommand
        {
            // Built once on first read, it resets only the settings of the current standard;
            // standards outside the switch do nothing.
            get => _resetToDefaultCommand ??= new MvxCommand(() =>
            {
                switch (_selectedStandard.Value)
                {
                    case ToneAssesmentStandards.DM:
                        // FirstOrDefault returns the default pair if the value is not in the list.
                        SelectedContour = ContoursList.FirstOrDefault(p => p.Value == ToneAssesmentContours.FreeField1987);
                        break;
                    case ToneAssesmentStandards.ISO:
                        // Values go through the public setters, so each is saved and the band
                        // cascades run between steps. Setting the low upper limit to 125 while
                        // Mid's lower limit is 250 moves that limit to 160, the first entry above
                        // 125. The Mid assignments then set it again explicitly.
                        LevelDifferenceLow = "15";
                        SelectedBandrangeLowLower = SelectedBandrangeLowLowerList.FirstOrDefault(p => p.Value == 25);
                        SelectedBandrangeLowHigher = SelectedBandrangeLowHigherList.FirstOrDefault(p => p.Value == 125);

                        LevelDifferenceMid = "8";
                        SelectedBandrangeMidLower = SelectedBandrangeMidLowerList.FirstOrDefault(p => p.Value == 160);
                        SelectedBandrangeMidHigher = SelectedBandrangeMidHigherList.FirstOrDefault(p => p.Value == 400);

                        LevelDifferenceHigh = "5";
                        SelectedBandrangeHighLower = SelectedBandrangeHighLowerList.FirstOrDefault(p => p.Value == 500);
                        SelectedBandrangeHighHigher = SelectedBandrangeHighHigherList.FirstOrDefault(p => p.Value == 10000);
                        break;
                    case ToneAssesmentStandards.ISO1996FFT:
                    case ToneAssesmentStandards.DenmarkFFT:
                        // The string goes through the same parse and clamp as user input.
                        ToneSeekCriterion = "1";
                        break;
                }
            });
        }

        /// <summary>
        /// List of Low Bandrange low limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeLowLowerList { get; private set; }
        /// <summary>
        /// Selected Low Bandrange low limits
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeLowLower
        {
            get => _selectedBandrangeLowLower;
            set
            {
                // Saves the new lower limit first and then repairs the band: a lower limit above
                // the upper one pulls the upper one up to the first entry at or above it. For
                // example, with 25 to 125 picking 200 sets the upper limit to 200. That setter
                // then moves Mid's lower limit from 160 to 250 to keep the bands adjacent. Low has
                // no band below, so no adjacency check is made here.
                SetProperty(ref _selectedBandrangeLowLower, value);
                _programSettings.ToneAssessmentSelectedBandrangeLowLow = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align higher value if user chooses lower value that is higher
                if (_selectedBandrangeLowLower.Value > _selectedBandrangeLowHigher.Value)
                    SelectedBandrangeLowHigher = SelectedBandrangeLowHigherList.First(p => p.Value >= _selectedBandrangeLowLower.Value);
            }
        }

        /// <summary>
        /// List of Low Bandrange high limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeLowHigherList { get; private set; }
        /// <summary>
        /// Selected Low Bandrange high limits
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeLowHigher
        {
            get => _selectedBandrangeLowHigher;
            set
            {
                // Keeps two rules: the low band stays ordered, and Mid's lower limit is the entry
                // right after this one in FrequencyList. The adjacency test compares list
                // positions, so 125 and 250, three positions apart, fail it and Mid's lower limit
                // becomes 160. A selection that is not in FrequencyList has position -1 and also
                // fails the test.
                SetProperty(ref _selectedBandrangeLowHigher, value);
                _programSettings.ToneAssessmentSelectedBandrangeLowHigh = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align lower value if user chooses higher value that is lower
                if (_selectedBandrangeLowLower.Value > _selectedBandrangeLowHigher.Value)
                    SelectedBandrangeLowLower = SelectedBandrangeLowLowerList.Last(p => p.Value <= _selectedBandrangeLowHigher.Value);

                //if the bands overlap or are not adjacent, set Mid Lower equal to the next freq
                if (_selectedBandrangeMidLower.Value <= _selectedBandrangeLowHigher.Value ||
                    Math.Abs(FrequencyList.IndexOf(_selectedBandrangeMidLower) - FrequencyList.IndexOf(_selectedBandrangeLowHigher)) != 1)
                    SelectedBandrangeMidLower = SelectedBandrangeMidLowerList.First(p => p.Value > _selectedBandrangeLowHigher.Value);
            }
        }

        /// <summary>
        /// The level difference from free march or diffuse field, for the low freq band
        /// </summary>
        public string LevelDifferenceLow
        {
            // Shows at most one decimal, for example 12.34 as 12.3, while the stored value keeps
            // full precision.
            get => _levelDifferenceLowValue.ToString("0.#");
            set
            {
                // Parsed with the current culture; text that does not parse leaves the value and
                // the settings untouched.
                if (Double.TryParse(value, out double d))
                {
                    // Clamped to 0.1 to 100, so 0 becomes 0.1 and 150 becomes 100.
                    if (d < 0.1)
                        d = 0.1;
                    if (d > 100)
                        d = 100;
                    _levelDifferenceLowValue = d;

                    _programSettings.ToneAssessmentLevelDifferenceLow = d;
                    _programSettings.Save();
                    RaisePropertyChanged(nameof(AreSettingsNotDefault));
                }
                // Raised even when parsing fails or the value is clamped, so bindings read back
                // the formatted stored value, for example the previous number after typing abc.
                RaisePropertyChanged(nameof(LevelDifferenceLow));
            }
        }

        /// <summary>
        /// List of Mid Bandrange low limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeMidLowerList { get; private set; }
        /// <summary>
        /// Selected Mid Bandrange low limits
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeMidLower
        {
            get => _selectedBandrangeMidLower;
            set
            {
                // Mid's lower limit is tied to both neighbours. It pulls Mid's upper limit up when
                // it passes it, and it resets Low's upper limit to the last entry below it
                // whenever the two are not adjacent. For example, choosing 80 while Low is 25 to
                // 125 sets Low's upper limit to 63, whose own check then finds 63 and 80 adjacent
                // and stops.
                SetProperty(ref _selectedBandrangeMidLower, value);
                _programSettings.ToneAssessmentSelectedBandrangeMidLow = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align higher value if user chooses lower value that is higher
                if (_selectedBandrangeMidLower.Value > _selectedBandrangeMidHigher.Value)
                    SelectedBandrangeMidHigher = SelectedBandrangeMidHigherList.First(p => p.Value >= _selectedBandrangeMidLower.Value);

                //if the bands overlap or are not adjacent, set Low Higher equal to the previous freq
                if (_selectedBandrangeMidLower.Value <= _selectedBandrangeLowHigher.Value ||
                    Math.Abs(FrequencyList.IndexOf(_selectedBandrangeMidLower) - FrequencyList.IndexOf(_selectedBandrangeLowHigher)) != 1)
                    SelectedBandrangeLowHigher = SelectedBandrangeLowHigherList.Last(p => p.Value < _selectedBandrangeMidLower.Value);
            }
        }

        /// <summary>
        /// List of Mid Bandrange high limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeMidHigherList { get; private set; }
        /// <summary>
        /// Selected Mid Bandrange high limit
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeMidHigher
        {
            get => _selectedBandrangeMidHigher;
            set
            {
                // Ordered against Mid's lower limit, then kept adjacent to High's lower limit by
                // moving that limit to the first entry above this one. For example, changing 400
                // to 800 moves High's lower limit from 500 to the 1k entry, and that setter finds
                // 800 and 1k adjacent.
                SetProperty(ref _selectedBandrangeMidHigher, value);
                _programSettings.ToneAssessmentSelectedBandrangeMidHigh = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align lower value if user chooses higher value that is lower
                if (_selectedBandrangeMidLower.Value > _selectedBandrangeMidHigher.Value)
                    SelectedBandrangeMidLower = SelectedBandrangeMidLowerList.Last(p => p.Value <= _selectedBandrangeMidHigher.Value);
                //if the bands overlap or are not adjacent, set High Lower equal to the next freq
                if (_selectedBandrangeMidHigher.Value >= _selectedBandrangeHighLower.Value ||
                    Math.Abs(FrequencyList.IndexOf(_selectedBandrangeMidHigher) - FrequencyList.IndexOf(_selectedBandrangeHighLower)) != 1)
                    SelectedBandrangeHighLower = SelectedBandrangeHighLowerList.First(p => p.Value > _selectedBandrangeMidHigher.Value);
            }
        }

        /// <summary>
        /// The level difference from free march or diffuse field, for the mid freq band
        /// </summary>
        public string LevelDifferenceMid
        {
            get => _levelDifferenceMidValue.ToString("0.#");
            set
            {
                // Same current-culture parse and 0.1 to 100 clamp as the low band's level
                // difference.
                if (Double.TryParse(value, out double d))
                {
                    if (d < 0.1)
                        d = 0.1;
                    if (d > 100)
                        d = 100;
                    _levelDifferenceMidValue = d;

                    _programSettings.ToneAssessmentLevelDifferenceMid = d;
                    _programSettings.Save();
                    RaisePropertyChanged(nameof(AreSettingsNotDefault));
                }
                // Raised even on failed parsing, so bindings show the stored value again.
                RaisePropertyChanged(nameof(LevelDifferenceMid));
            }
        }

        /// <summary>
        /// List of High Bandrange low limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeHighLowerList { get; private set; }
        /// <summary>
        /// Selected High Bandrange low limits
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeHighLower
        {
            get => _selectedBandrangeHighLower;
            set
            {
                // Same as Mid's lower limit, one band up: it can pull High's upper limit up, and
                // it resets Mid's upper limit to the last entry below it when the two are not
                // adjacent.
                SetProperty(ref _selectedBandrangeHighLower, value);
                _programSettings.ToneAssessmentSelectedBandrangeHighLow = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align higher value if user chooses lower value that is higher
                if (_selectedBandrangeHighLower.Value > _selectedBandrangeHighHigher.Value)
                    SelectedBandrangeHighHigher = SelectedBandrangeHighHigherList.First(p => p.Value >= _selectedBandrangeHighLower.Value);
                //if the bands overlap or are not adjacent, set Mid Higher equal to the previous freq
                if (_selectedBandrangeHighLower.Value <= _selectedBandrangeMidHigher.Value ||
                    Math.Abs(FrequencyList.IndexOf(_selectedBandrangeMidHigher) - FrequencyList.IndexOf(_selectedBandrangeHighLower)) != 1)
                    SelectedBandrangeMidHigher = SelectedBandrangeMidHigherList.Last(p => p.Value < _selectedBandrangeHighLower.Value);
            }
        }

        /// <summary>
        /// List of High Bandrange high limits
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, double>> SelectedBandrangeHighHigherList { get; private set; }
        /// <summary>
        /// Selected High Bandrange high limits
        /// </summary>
        public KeyValuePair<string, double> SelectedBandrangeHighHigher
        {
            get => _selectedBandrangeHighHigher;
            set
            {
                // The top band has no band above, so only its order is enforced. An upper limit
                // below the lower one moves the lower limit to the last entry at or below it, and
                // that can in turn shift Mid's upper limit.
                SetProperty(ref _selectedBandrangeHighHigher, value);
                _programSettings.ToneAssessmentSelectedBandrangeHighHigh = value.Value;
                _programSettings.Save();
                RaisePropertyChanged(nameof(AreSettingsNotDefault));

                //align lower value if user chooses higher value that is lower
                if (_selectedBandrangeHighLower.Value > _selectedBandrangeHighHigher.Value)
                    SelectedBandrangeHighLower = SelectedBandrangeHighLowerList.Last(p => p.Value <= _selectedBandrangeHighHigher.Value);
            }
        }

        /// <summary>
        /// The level difference from free march or diffuse field, for the high freq band
        /// </summary>
        public string LevelDifferenceHigh
        {
            get => _levelDifferenceHighValue.ToString("0.#");
            set
            {
                // Same current-culture parse and 0.1 to 100 clamp as the other level differences.
                if (Double.TryParse(value, out double d))
                {
                    if (d < 0.1)
                        d = 0.1;
                    if (d > 100)
                        d = 100;
                    _levelDifferenceHighValue = d;

                    _programSettings.ToneAssessmentLevelDifferenceHigh = d;
                    _programSettings.Save();
                    RaisePropertyChanged(nameof(AreSettingsNotDefault));
                }
                RaisePropertyChanged(nameof(LevelDifferenceHigh));
            }
        }

        /// <summary>
        /// ToneSeek Criterion
        /// </summary>
        public string ToneSeekCriterion
        {
            get => _toneSeekCriterionValue.ToString("0.#");
            set
            {
                if (Double.TryParse(value, out double d))
                {
                    // Clamped to 0.1 to 4, a narrower range than the level differences; text that
                    // does not parse is ignored.
                    if (d < 0.1)
                        d = 0.1;
                    if (d > 4)
                        d = 4;
                    _toneSeekCriterionValue = d;

                    _programSettings.ToneSeekCriterion = d;
                    _programSettings.Save();
                }
                // The default check is raised here, so a tone seek change alone refreshes
                // AreSettingsNotDefault.
                RaisePropertyChanged(nameof(AreSettingsNotDefault));
                RaisePropertyChanged(nameof(ToneSeekCriterion));
                RaisePropertyChanged(nameof(UseToneSeekCriterion));
            }
        }

        /// <summary>
        /// Provide scroll ability for a value in a WPF TextBox, and update the host wares props
        /// </summary>
        public void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only TextBox senders are handled, and the control's Name picks which value the wheel
            // changes.
            var ctl = sender as TextBox;
            if (ctl == null)
            {
                return;
            }

            if (ctl.Name == "LevelTrigger")
            {
                // Steps the raw field by one for each event, whatever the size of Delta, then goes
                // through the string setter so the clamp and save apply. At 100 a step up gives
                // 101, which the setter clamps back to 100.
                _levelDifferenceLowValue += e.Delta > 0 ? 1 : -1;
                LevelDifferenceLow = _levelDifferenceLowValue.ToString();
            }
            else if (ctl.Name == "LevelTriggerMid")
            {
                _levelDifferenceMidValue += e.Delta > 0 ? 1 : -1;
                LevelDifferenceMid = _levelDifferenceMidValue.ToString();
            }
            else if (ctl.Name == "LevelTriggerHigh")
            {
                _levelDifferenceHighValue += e.Delta > 0 ? 1 : -1;
                LevelDifferenceHigh = _levelDifferenceHighValue.ToString();
            }
            else if (ctl.Name == "ToneSeekCriterion")
            {
                // Tone seek steps by 0.1 and is clamped to 0.1 to 4 in its setter.
                _toneSeekCriterionValue += e.Delta > 0 ? 0.1 : -0.1;
                ToneSeekCriterion = _toneSeekCriterionValue.ToString();
            }
            // Marked handled for any TextBox sender, even one with an unmatched name, so later
            // handlers on the route skip this wheel event.
            e.Handled = true;
        }

        /// <summary>
        /// Click the help button for a topic
        /// </summary>
        public ICommand ClickHelpCommand
        {
            get => _clickHelpCommand ??= new CommandHandler(() => 
                { }, true);
        }

         #endregion

        #region Constructor

        /// <summary>
        /// The project service, text provider and settings are assigned before LanguageChanged,
        /// because building the lists reads the text provider and the reload reads the project and
        /// the settings.
        /// </summary>
        public ToneAssessmentSettingsViewModel(IProjectService projectService, IMvxTextProvider textProvider, IHelpService helpService, IMvxMessenger messenger)
        {
            // project service
            _projectService = projectService;
            // Either project event reloads the selections from the settings.
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;

            _textProvider = textProvider;

            // Resolved from the container rather than injected like the other services.
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            // A language change rebuilds the labelled lists and reloads the selections.
            _programSettings.LanguageChanged += (sender, args) => LanguageChanged();
            _programSettings.ToneAssessmentSetupChanged += _programSettings_ToneAssessmentSetupChanged;

            // Fills the lists and selections at construction; with no current project the
            // selections stay at their default pairs until a project event arrives.
            LanguageChanged();

            _helpService = helpService;

            // The messenger keeps a strong reference to the handler, so the subscription does not
            // depend on anything else holding the delegate; the returned token is not kept.
            messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Strong);
        }

        #endregion ToneAssessmentSettingsViewModel

        #region Public

        /// <summary>
        /// Flag to indicate if the measurement is FFT for settings
        /// </summary>
        public bool IsFFT { get => _isFFT; 
            set 
            { 
                // Any assignment, even of the same value, rebuilds the lists for the mode and
                // reloads the standard from the FFT or CPB setting. It then passes the mode on to
                // the FFT settings view model, creating that view model if needed.
                SetProperty(ref _isFFT, value); 
                LanguageChanged();
                FFTSettingsViewModel.IsFFT = value;
            }
        }

        #endregion Public

        #region Private

        /// <summary>
        /// Read by PopulateDropdownLists and ProjectChanged to pick the standard list and the
        /// stored standard.
        /// </summary>
        private bool _isFFT;

        /// <summary>
        /// Reacts only to messages from a MeasurementViewModel with a string parameter of
        /// SpectrumTypeFFT or SpectrumTypeCPB; all other messages leave IsFFT unchanged.
        /// </summary>
        private void CommandExecuter(CommandMessage commandMessage)
        {
            if (commandMessage.Sender is MeasurementViewModel)
            {
                if (commandMessage.Parameter is string s)
                {
                    if (s == "SpectrumTypeFFT")
                    {
                        IsFFT = true;
                    }
                    else if(s == "SpectrumTypeCPB")
                    {
                        IsFFT = false;
                    }
                }
            }
        }

        /// <summary>
        /// A change to the stored tone assessment setup triggers the same full rebuild and reload
        /// as a language change.
        /// </summary>
        private void _programSettings_ToneAssessmentSetupChanged(object sender, EventArgs e)
        {
            LanguageChanged();
        }

        /// <summary>
        /// Builds a new collection of 36 fixed entries from 6.3 to 20k and removes those at or
        /// beyond either limit, so both bounds are exclusive: an upperLimit of 12500 keeps 6.3 to
        /// 10k. With the default limits every entry is kept.
        /// </summary>
        public static MvxObservableCollection<KeyValuePair<string, double>> PopulateFrequencyList(double lowerlimit = double.MinValue, double upperLimit = double.MaxValue)
        {
            // Labels are written with a comma decimal and given the current culture's separator,
            // so 12,5 reads 12.5 under a culture that uses a point.
            var modlist = new MvxObservableCollection<KeyValuePair<string, double>>(new[]
            {
                new KeyValuePair<string, double>("6,3".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 6.3),
                new KeyValuePair<string, double>("8", 8),
                new KeyValuePair<string, double>("10", 10),
                new KeyValuePair<string, double>("12,5".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 12.5),
                new KeyValuePair<string, double>("16", 16),
                new KeyValuePair<string, double>("20", 20),
                new KeyValuePair<string, double>("25", 25),
                new KeyValuePair<string, double>("31,5".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 31.5),
                new KeyValuePair<string, double>("40", 40),
                new KeyValuePair<string, double>("50", 50),                
                new KeyValuePair<string, double>("63", 63),
                new KeyValuePair<string, double>("80", 80),
                new KeyValuePair<string, double>("100", 100),
                new KeyValuePair<string, double>("125", 125),
                new KeyValuePair<string, double>("160", 160),
                new KeyValuePair<string, double>("200", 200),
                new KeyValuePair<string, double>("250", 250),
                new KeyValuePair<string, double>("315", 315),
                new KeyValuePair<string, double>("400", 400),
                new KeyValuePair<string, double>("500", 500),
                new KeyValuePair<string, double>("630", 630),
                new KeyValuePair<string, double>("800", 800),
                new KeyValuePair<string, double>("1k", 1000),
                new KeyValuePair<string, double>("1,25k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 1250),
                new KeyValuePair<string, double>("1,6k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 1600),
                new KeyValuePair<string, double>("2k", 2000),
                new KeyValuePair<string, double>("2,5k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 2500),
                new KeyValuePair<string, double>("3,15k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 3150),
                new KeyValuePair<string, double>("4k", 4000),
                new KeyValuePair<string, double>("5k", 5000),
                new KeyValuePair<string, double>("6,3k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 6300),
                new KeyValuePair<string, double>("8k", 8000),
                new KeyValuePair<string, double>("10k", 10000),
                new KeyValuePair<string, double>("12,5k".Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), 12500),
                new KeyValuePair<string, double>("16k", 16000),
                new KeyValuePair<string, double>("20k", 20000),
            });

            // Removes one matching entry per pass until none remain.
            while (modlist.Any(p => p.Value <= lowerlimit || p.Value >= upperLimit))
            {
                modlist.Remove(modlist.First(p => p.Value <= lowerlimit || p.Value >= upperLimit));
            }
            return modlist;
        }
        
        /// <summary>
        /// Replaces every list with a new collection and raises its change, since the list
        /// properties have private setters that do not notify. Labels come from the text provider
        /// in the current language. Selections are not touched here; they are matched again in
        /// ProjectChanged.
        /// </summary>
        private void PopulateDropdownLists()
        {
            // FFT mode offers five FFT standards and CPB mode offers three others; the contour and
            // frequency lists are the same in both modes.
            if (IsFFT)
            {
                StandardsList = new MvxObservableCollection<KeyValuePair<string, ToneAssesmentStandards>>(new[]
                {
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardDINFFT"), ToneAssesmentStandards.DINFFT),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardDINB2FFT"), ToneAssesmentStandards.DINB2FFT),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardISOFFT"), ToneAssesmentStandards.ISOFFT),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardISO1996FFT"), ToneAssesmentStandards.ISO1996FFT),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardDenmark"), ToneAssesmentStandards.DenmarkFFT),
                });
            }
            else
            {
                StandardsList = new MvxObservableCollection<KeyValuePair<string, ToneAssesmentStandards>>(new[]
                {
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardDM"), ToneAssesmentStandards.DM),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardISO"), ToneAssesmentStandards.ISO),
                    new KeyValuePair<string, ToneAssesmentStandards>(_textProvider.GetText("", "", "ToneAssessmentSettingsStandardTM"), ToneAssesmentStandards.TM),
                });
            }            
            RaisePropertyChanged(nameof(StandardsList));

            ContoursList = new MvxObservableCollection<KeyValuePair<string, ToneAssesmentContours>>(new[]
            {
                new KeyValuePair<string, ToneAssesmentContours>(_textProvider.GetText("", "", "ToneAssessmentSettingsContourFreeField1987"), ToneAssesmentContours.FreeField1987),
                new KeyValuePair<string, ToneAssesmentContours>(_textProvider.GetText("", "", "ToneAssessmentSettingsContourDiffuseField1987"), ToneAssesmentContours.DiffuseField1987),
                new KeyValuePair<string, ToneAssesmentContours>(_textProvider.GetText("", "", "ToneAssessmentSettingsContourFreeField2003"), ToneAssesmentContours.FreeField2003),
            });
            RaisePropertyChanged(nameof(ContoursList));

            // The full list is used in this class only for the adjacency checks by position, and
            // no change is raised for it.
            FrequencyList = PopulateFrequencyList();

            // Each band's lower and upper lists share a range: Low 6.3 to 10k, Mid 10 to 12.5k,
            // High 12.5 to 20k. These overlapping ranges give every First and Last call in the
            // band setters a candidate, as long as the selected limits come from these lists.
            SelectedBandrangeLowLowerList = PopulateFrequencyList(upperLimit: 12500);
            RaisePropertyChanged(nameof(SelectedBandrangeLowLowerList));
            SelectedBandrangeLowHigherList = PopulateFrequencyList(upperLimit: 12500);
            RaisePropertyChanged(nameof(SelectedBandrangeLowHigherList));

            SelectedBandrangeMidLowerList = PopulateFrequencyList(8, 16000);
            RaisePropertyChanged(nameof(SelectedBandrangeMidLowerList));
            SelectedBandrangeMidHigherList = PopulateFrequencyList(8, 16000);
            RaisePropertyChanged(nameof(SelectedBandrangeMidHigherList));

            SelectedBandrangeHighLowerList = PopulateFrequencyList(10, double.MaxValue);
            RaisePropertyChanged(nameof(SelectedBandrangeHighLowerList));
            SelectedBandrangeHighHigherList = PopulateFrequencyList(10, double.MaxValue);

            RaisePropertyChanged(nameof(SelectedBandrangeHighHigherList));

            RaisePropertyChanged(nameof(UseToneSeekCriterion));
            RaisePropertyChanged(nameof(AreSettingsNotDefault));
        }

        /// <summary>
        /// The lists must exist before ProjectChanged looks selections up in them, so the rebuild
        /// comes first.
        /// </summary>
        private void LanguageChanged()
        {
            PopulateDropdownLists();

            RaisePropertyChanged(nameof(LocalizableString));

            ProjectChanged();
        }

        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a CurrentProject change reloads; other project properties are ignored.
            if (e.PropertyName == nameof(IProjectService.CurrentProject))
                ProjectChanged();
        }

        private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            ProjectChanged();
        }

        /// <summary>
        /// Copies every stored setting into the backing fields and raises each property by hand
        /// instead of using the setters, so loading neither writes back to the settings nor runs
        /// the band cascades. A stored standard, contour or band limit not found in its list
        /// becomes the default pair with a null label.
        /// </summary>
        private void ProjectChanged()
        {
            // Without a project nothing is reloaded and the current selections stay.
            if (_projectService.CurrentProject == null)
                return;

            //selected standard
            if (IsFFT)
                _selectedStandard = StandardsList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentStandardFFT);
            else
                _selectedStandard = StandardsList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentStandard);
            RaisePropertyChanged(nameof(SelectedStandard));
            
            //selected contour
            _selectedContour = ContoursList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentContour);
            RaisePropertyChanged(nameof(SelectedContour));

            //selected bandranges
            _selectedBandrangeLowLower = SelectedBandrangeLowLowerList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeLowLow);
            // Band lists differ by range, so a stored value outside this band's list, such as
            // 12500 for Low, loads as a pair with value zero.
            RaisePropertyChanged(nameof(SelectedBandrangeLowLower));
            _selectedBandrangeLowHigher = SelectedBandrangeLowHigherList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeLowHigh);
            RaisePropertyChanged(nameof(SelectedBandrangeLowHigher));

            // Level differences are loaded without the setter's clamp, so a stored value outside
            // 0.1 to 100 is shown as it is.
            _levelDifferenceLowValue = _programSettings.ToneAssessmentLevelDifferenceLow;
            RaisePropertyChanged(nameof(LevelDifferenceLow));

            _selectedBandrangeMidLower = SelectedBandrangeMidLowerList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeMidLow);
            RaisePropertyChanged(nameof(SelectedBandrangeMidLower));
            _selectedBandrangeMidHigher = SelectedBandrangeMidHigherList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeMidHigh);
            RaisePropertyChanged(nameof(SelectedBandrangeMidHigher));

            _levelDifferenceMidValue = _programSettings.ToneAssessmentLevelDifferenceMid;
            RaisePropertyChanged(nameof(LevelDifferenceMid));

            _selectedBandrangeHighLower = SelectedBandrangeHighLowerList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeHighLow);
            RaisePropertyChanged(nameof(SelectedBandrangeHighLower));
            _selectedBandrangeHighHigher = SelectedBandrangeHighHigherList.FirstOrDefault(p => p.Value == _programSettings.ToneAssessmentSelectedBandrangeHighHigh);
            RaisePropertyChanged(nameof(SelectedBandrangeHighHigher));

            _levelDifferenceHighValue = _programSettings.ToneAssessmentLevelDifferenceHigh;
            RaisePropertyChanged(nameof(LevelDifferenceHigh));

            // Loaded without the 0.1 to 4 clamp applied by the setter.
            _toneSeekCriterionValue = _programSettings.ToneSeekCriterion;
            RaisePropertyChanged(nameof(ToneSeekCriterion));

            RaisePropertyChanged(nameof(IsDMStandard));
            RaisePropertyChanged(nameof(IsISOStandard));

            // Raised last, once every field it reads has been loaded.
            RaisePropertyChanged(nameof(AreSettingsNotDefault));
            RaisePropertyChanged(nameof(UseToneSeekCriterion));
        }

        #endregion Private
    }
