/*
 * Backs a WPF dialog that edits one post-processing parameter. The caller assigns Parameter, whose
 * setter copies the time, type, midnight flag and percentile into bindable properties. Through
 * SelectedParameterType, that setter also rebuilds the list of source parameters and the matching
 * selections. Changing the type index (0 to 5) toggles the Is… flags and recomputes default
 * selections from the project's known parameters; when the type equals Lden, it also loads the
 * penalties and period start times from program settings. Any change to the hour, minute or second
 * is compared against the report-period parameters read from the project at construction, and on a
 * match that entry's midnight flag is copied.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using MvvmCross.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DORRIBEX.Shared.WPF.Models;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Helpers;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using DORRIBEX.Shared.WPF.Services;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    /// <summary>
    /// Keeps dialog state as string and int properties for binding. The percentile and penalty
    /// numbers live in double fields, exposed read-only through the matching ...Value properties.
    /// </summary>
    public sealed class PostProcessingDetailsViewModel : BaseViewModel
    {
        ObservableCollection<string> _postProcessingParameterTypes = new ObservableCollection<string>();
        ObservableCollection<string> _postProcessingParameterNames = new ObservableCollection<string>();
        IProjectService _projectService;
        readonly IHelpService _helpService;
        readonly IProgramSettings _programSettings;


        #region Constructors
        /// <summary>
        /// The project's saved post-processing parameters are read once, into _existingParameters,
        /// so later time checks see only what was stored when this object was built. Routing the
        /// stored percentile through the Percentile setter clamps it to 0..100 and writes the
        /// clamped value back to program settings.
        /// </summary>
        public PostProcessingDetailsViewModel(IMvxTextProvider textProvider, IProgramSettings programSettings, IProjectService projectService, IHelpService helpService) : base(textProvider)
        {
            _helpService = helpService;
            _projectService = projectService;
            _programSettings = programSettings;

            PostProcessingParameterDetailsTitle = this["PostProcessingParameterDetails"];
            // The entries are in the order moving, difference, report period, percentile, Lden,
            // Ldn, which are the indexes 0 to 5 that SelectedParameterType tests. Parameter's
            // setter assigns the enum value cast to int, so this order relies on matching
            // PostProcessingTypes.
            PostProcessingParameterTypes = new ObservableCollection<string>
            {
                this["PostProcessingParameterTypesMoving"],
                this["PostProcessingParameterTypesDifference"],
                this["PostProcessingParameterTypesReportPeriod"],
                this["PostProcessingParameterPercentile"],
                this["PostProcessingParameterLden"],
                this["PostProcessingParameterLdn"]
            };
            // These two names are replaced: SetDefaultParameters clears and refills this list from
            // the project's known parameters whenever the type changes.
            PostProcessingParameterNames = new ObservableCollection<string> { "LAeq", "LCeq" };

            _existingParameters = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
            Percentile = _programSettings.Percentile.ToString("f1");
            // At this point SelectedParameterType still holds its default 0, so this loads values
            // only if 0 equals the Lden enum value. The SelectedParameterType setter calls it
            // again later.
            SetupLdenLdn();
        }

        /// <summary>
        /// Loads the Lden penalties and the day, evening and night start times from program
        /// settings, but only while the selected type equals PostProcessingTypes.Lden. Selecting
        /// Ldn leaves these properties as they were.
        /// </summary>
        void SetupLdenLdn()
        {
            if (SelectedParameterType == (int)PostProcessingTypes.Lden)
            {
                LdenEveningPenalty = _programSettings.LdenEveningPenalty.ToString("f1");
                LdenNightPenalty = _programSettings.LdenNightPenalty.ToString("f1");

                // Start times are stored as seconds since midnight; for example, 25200 becomes 7 h
                // 0 min 0 s. TimeSpan.Hours wraps at 24, so 86400 shows as 0 h.
                TimeSpan ts = TimeSpan.FromSeconds(_programSettings.LdenDayStart);
                SelectedHourLdenDay = ts.Hours;
                SelectedMinuteLdenDay = ts.Minutes;
                SelectedSecondLdenDay = ts.Seconds;

                ts = TimeSpan.FromSeconds(_programSettings.LdenEveningStart);
                SelectedHourLdenEvening = ts.Hours;
                SelectedMinuteLdenEvening = ts.Minutes;
                SelectedSecondLdenEvening = ts.Seconds;

                ts = TimeSpan.FromSeconds(_programSettings.LdenNightStart);
                SelectedHourLdenNight = ts.Hours;
                SelectedMinuteLdenNight = ts.Minutes;
                SelectedSecondLdenNight = ts.Seconds;
            }
        }
        #endregion
        #region Bindable properties

        #region NewRegion

        public ObservableCollection<string> PostProcessingParameterTypes
        {
            get { return _postProcessingParameterTypes; }
            set { SetProperty(ref _postProcessingParameterTypes, value); }
        }

        public ObservableCollection<string> PostProcessingParameterNames
        {
            get { return _postProcessingParameterNames; }
            set { SetProperty(ref _postProcessingParameterNames, value); }
        }

        /// <summary>
        /// Index into PostProcessingParameterNames of the chosen source parameter.
        /// SetDefaultParameters sets it by matching ParameterName, with a fallback when the name is
        /// not found.
        /// </summary>
        public int SelectedParameterIndex { get => _selectedParameterIndex; set => SetProperty(ref _selectedParameterIndex, value); }
        #endregion

        /// <summary>
        /// Setting the type drives every dependent value, in this order: the flags, the parameter
        /// list and default selections, the time tooltip, then the Lden settings. The
        /// IsReportPeriod and IsMovingOrReportPeriod setters each also re-run CheckIfExists.
        /// </summary>
        public int SelectedParameterType
        {
            get => _selectedParameterType; set
            {
                SetProperty(ref _selectedParameterType, value);
                IsMoving = _selectedParameterType == 0;
                IsDifference = _selectedParameterType == 1;
                IsReportPeriod = _selectedParameterType == 2;
                IsPercentile = _selectedParameterType == 3;
                IsLden = _selectedParameterType == 4;
                IsLdn = _selectedParameterType == 5;

                IsMovingOrReportPeriod = IsMoving || IsReportPeriod;
                // Percentile, Lden and Ldn have no base parameter selection; types 0 to 2 do.
                HasBasedOn = (!IsPercentile && !IsLden && !IsLdn);

                // SetDefaultParameters reads _parameter, so it needs Parameter to be set first.
                // Parameter's setter assigns this property only after storing the new value.
                SetDefaultParameters();
                // Report periods use a separate time tooltip text; every other type shares one.
                DateTimeTooltip = TextProvider.GetText(string.Empty, string.Empty, IsReportPeriod ? "PostProcessingParameterPeriodTimeToolTip" : "PostProcessingParameterTimeToolTip");
                SetupLdenLdn();
            }
        }

        /// <summary>
        /// Set from Parameter, and overwritten by CheckIfExists whenever the entered time matches a
        /// stored report period.
        /// </summary>
        public bool SynchronizeWithMidnight 
        { 
            get => _synchronizeWithMidnight; 
            set
            {
                SetProperty(ref _synchronizeWithMidnight, value);
            }
        }
        
        public string SynchronizeWithMidnightTooltip 
        { 
            get => _synchronizeWithMidnightTooltip; 
            set
            {
                SetProperty(ref _synchronizeWithMidnightTooltip, value);
            }
        }

        /// <summary>
        /// CheckIfExists sets this to true when no stored report-period parameter has the entered
        /// time, and to false when one does. True selects the normal midnight tooltip and false the
        /// error tooltip.
        /// </summary>
        public bool ReportPeriodConflict 
        { 
            get => _reportPeriodConflict;
            set
            {
                SetProperty(ref _reportPeriodConflict, value);
                SynchronizeWithMidnightTooltip = value ? GetText("SynchronizeWithMidnightToolTip") : GetText("SynchronizeWithMidnightToolTipError");
            }
        }

        /// <summary>
        /// Rebuilds TotalBroadBandSequences and the visible name list for the current type, then
        /// restores the selections from _parameter by matching display names.
        /// </summary>
        void SetDefaultParameters()
        {
            PostProcessingParameterNames.Clear();           
            // Known parameters are read from the folder that holds the project's settings file.
            TotalBroadBandSequences = PELTAVELStorageService.GetKnownParameters(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), false);

            // Moving (type 0) also drops MultipleExtractorRunner entries. Every type drops weather
            // and CIC parameters, names containing StdDev or Crest, and the two impulsive function
            // types.
            if (SelectedParameterType == 0)
                TotalBroadBandSequences = TotalBroadBandSequences.Where(s => s.FunctionType != FunctionType.MultipleExtractorRunner 
                    && !GeneralHelper.IsWeatherParameter(s) 
                    && !GeneralHelper.IsCICParameter(s) 
                    && !s.Name.Contains(@"StdDev") 
                    && !s.Name.Contains(@"Crest") 
                    && s.FunctionType != FunctionType.ImpulsiveDifferenceExceedance 
                    && s.FunctionType != FunctionType.ImpulsivenessAnnoyance).ToList();
            else
                TotalBroadBandSequences = TotalBroadBandSequences.Where(s => !GeneralHelper.IsWeatherParameter(s)
                    && !GeneralHelper.IsCICParameter(s)
                    && !s.Name.Contains(@"StdDev")
                    && !s.Name.Contains(@"Crest")
                    && s.FunctionType != FunctionType.ImpulsiveDifferenceExceedance
                    && s.FunctionType != FunctionType.ImpulsivenessAnnoyance).ToList();

            // Report periods (type 2) can also be based on an all-parameters entry placed first,
            // and on each stored difference parameter, read fresh from the project. Each
            // difference entry is appended under a name joining its two internal names with a
            // dash, so X and Y give "X-Y", and its display name becomes LocalName.
            if (SelectedParameterType == 2)
            {
                TotalBroadBandSequences.Insert(0, new ParameterConfiguration { Name = @"AllParameters", LocalName = TextProvider.GetText(string.Empty, string.Empty, "AllParameters") });

                foreach (var postProcessingParameter in _projectService.CurrentProject.ReadPostProcessingParametersSettings().Where(p => p.PostProcessingParameterType == PostProcessingTypes.Difference))
                    TotalBroadBandSequences.Add(new ParameterConfiguration { Name = postProcessingParameter.ParameterInternalName + @"-" + postProcessingParameter.DifferenceParameterInternalName, LocalName = postProcessingParameter.Name });
            }

            // Entries whose Name contains Fast are left out of the visible list. So a position
            // here matches the same position in TotalBroadBandSequences only when no Fast entry
            // comes before it.
            foreach (ParameterConfiguration broadBandSequence in TotalBroadBandSequences.Where(param => !param.Name.Contains(@"Fast")))
                PostProcessingParameterNames.Add(broadBandSequence.LocalName);

            // Moving and report period select by ParameterName and fall back to the first entry.
            if (SelectedParameterType == 0 || SelectedParameterType == 2)
            {
                var index = PostProcessingParameterNames.IndexOf(_parameter.ParameterName);
                SelectedParameterIndex = index == -1 ? 0 : index;
            }
            else
            {
                // For all other types, a parameter without a difference name has its ParameterName
                // cleared, so the base selection below uses the default.
                if (string.IsNullOrEmpty(_parameter.DifferenceParameterName))
                    _parameter.ParameterName = null;

                var differenceIndex = PostProcessingParameterNames.IndexOf(_parameter.DifferenceParameterName);
                SelectedDifferenceParameterIndex = differenceIndex == -1 ? 0 : differenceIndex;

                differenceIndex = PostProcessingParameterNames.IndexOf(_parameter.ParameterName);
                // When the name is not found, the base selection goes to the second entry if there
                // is one, keeping it apart from the difference default of 0. For example, with
                // names [X, Y] and nothing stored, the difference gets X and the base gets Y.
                SelectedParameterIndex = differenceIndex == -1 ? (PostProcessingParameterNames.Count > 1 ? 1 : 0) : differenceIndex;
            }
        }
        
        /// <summary>
        /// Index into PostProcessingParameterNames of the difference parameter. For types other
        /// than 0 and 2, SetDefaultParameters restores it from DifferenceParameterName, defaulting
        /// to 0.
        /// </summary>
        public int SelectedDifferenceParameterIndex { get => _selectedDifferenceParameterIndex; set => SetProperty(ref _selectedDifferenceParameterIndex, value); }        

        /// <summary>
        /// Every change to hour, minute or second re-runs CheckIfExists against the stored report
        /// periods.
        /// </summary>
        public int SelectedHour { get => _selectedHour; set { SetProperty(ref _selectedHour, value); CheckIfExists(); } }
        public int SelectedMinute { get => _selectedMinute; set { SetProperty(ref _selectedMinute, value); CheckIfExists(); } }
        public int SelectedSecond { get => _selectedSecond; set { SetProperty(ref _selectedSecond, value); CheckIfExists(); } }

        public bool IsMoving { get => _isMoving; set => SetProperty(ref _isMoving, value); }
        public bool IsDifference { get => _isDifference; set => SetProperty(ref _isDifference, value); }
        public bool IsReportPeriod { get => _isReportPeriod; set { SetProperty(ref _isReportPeriod, value); CheckIfExists(); } }
        public bool IsMovingOrReportPeriod { get => _isMovingOrReportPeriod; set { SetProperty(ref _isMovingOrReportPeriod, value); CheckIfExists(); } }

        public bool IsPercentile { get => _isPercentile; set => SetProperty(ref _isPercentile, value); }
        public bool IsLden { get => _isLden; set => SetProperty(ref _isLden, value); }
        public bool IsLdn { get => _isLdn; set => SetProperty(ref _isLdn, value); }

        public bool HasBasedOn { get => _hasBasedOn; set => SetProperty(ref _hasBasedOn, value); }

        public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

        /// <summary>
        /// Assigning a non-null parameter copies its values in this order: the time first (each
        /// part triggers CheckIfExists), then the type, which rebuilds the lists, then the midnight
        /// flag. So a flag that CheckIfExists copied from a matching report period is replaced by
        /// the parameter's own. Null is stored without changing any other property.
        /// </summary>
        public PostProcessingParameter Parameter
        {
            get => _parameter;
            set
            {
                SetProperty(ref _parameter, value);
                if (_parameter != null)
                {
                    SelectedSecond = _parameter.Time.Seconds;
                    SelectedMinute = _parameter.Time.Minutes;
                    SelectedHour = _parameter.Time.Hours;
                    SelectedParameterType = (int)_parameter.PostProcessingParameterType;
                    SynchronizeWithMidnight = _parameter.SynchronizeWithMidnight;
                    // Other types keep the percentile that the constructor loaded from program
                    // settings.
                    if (_parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
                        Percentile = _parameter.Percentile.ToString(@"f1");
                }                
            }
        }

        public string PostProcessingParameterDetailsTitle
        {
            get => _postProcessingParameterDetailsTitle;
            set => SetProperty(ref _postProcessingParameterDetailsTitle, value);
        }

        public string DateTimeTooltip
        {
            get => _dateTimeTooltip;
            set => SetProperty(ref _dateTimeTooltip, value);
        }

        /// <summary>
        /// Stays null until ClickActionCommand sets it to true; nothing in this class sets it to
        /// false.
        /// </summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        /// <summary>
        /// Checks the entered hour, minute and second against the report-period entries in
        /// _existingParameters. Only the time of the parameter built here is compared.
        /// </summary>
        void CheckIfExists()
        {
            PostProcessingParameter parameter = new()
            {
                PostProcessingParameterType = PostProcessingTypes.ReportPeriod
            };
            // new TimeSpan(h, m, s) rolls hours above 23 into days, so 25:00:00 is one day and one
            // hour, and it only matches an entry with the same total.
            parameter.Time = new TimeSpan(SelectedHour, SelectedMinute, SelectedSecond);
            ReportPeriodConflict = !_existingParameters.Any(p => p.PostProcessingParameterType == PostProcessingTypes.ReportPeriod && p.Time == parameter.Time);

            // A match exists here, so First cannot throw, since Any has just found one; that
            // entry's midnight flag is copied.
            if (!ReportPeriodConflict)
                SynchronizeWithMidnight = _existingParameters.First(p => p.PostProcessingParameterType == PostProcessingTypes.ReportPeriod && p.Time == parameter.Time).SynchronizeWithMidnight;
        }
        #endregion

        #region private fields
        string _localizableString;
        PostProcessingParameter _parameter;
        string _postProcessingParameterDetailsTitle;
        string _dateTimeTooltip;
        bool? _dialogResult;
        /// <summary>
        /// Snapshot taken in the constructor and never refreshed, so CheckIfExists does not see
        /// parameters added to the project later.
        /// </summary>
        List<PostProcessingParameter> _existingParameters;
        #endregion
        #region private/internal properties

        /// <summary>
        /// The full source list for the current type, including entries hidden from
        /// PostProcessingParameterNames. SetDefaultParameters replaces it on every type change.
        /// </summary>
        public List<ParameterConfiguration> TotalBroadBandSequences
        {
            get; private set;
        } = new();

        #endregion

        #region Command Handling

        #region ClickActionCommand
        ICommand _clickActionCommand;

        public ICommand ClickActionCommand
        {
            get
            {
                // The command is created on first read and reused afterwards.
                return _clickActionCommand ??= new MvxCommand(() => {
                    DialogResult = true;
                });
            }
        }
        #endregion

        #region ClickHelpCommand
        ICommand _clickHelpCommand;

        public ICommand ClickHelpCommand
        {
            get
            {
                // Opens the help topic for this window.
                return _clickHelpCommand ??= new CommandHandler(() => _helpService.ShowHelp(HelpIdEnums.ENP_postprocessingpara_window), true);
            }
        }
        #endregion

        #region Percentile
        /// <summary>
        /// The numeric percentile; the Percentile getter formats this field, not _percentile.
        /// </summary>
        double _percentileValue;

        public double PercentileValue => _percentileValue;

        /// <summary>
        /// Text that parses is clamped to 0..100, so "150" gives 100.0 and "-3" gives 0.0. Text
        /// that does not parse only raises PropertyChanged, so the binding reads back the last
        /// valid value. Parsing uses the current culture, and the getter shows one decimal while
        /// the stored value keeps full precision.
        /// </summary>
        public string Percentile
        { 
            get => _percentileValue.ToString(@"f1");
            set
            {
                if (double.TryParse(value, out double result))
                {
                    double min = 0;
                    double max = 100;

                    double clampedValue = result;
                    if (result < min)
                        clampedValue = min;
                    else if (result > max)
                        clampedValue = max;

                    if (clampedValue < min || clampedValue > max)
                        clampedValue = result;
                    if (clampedValue < min || clampedValue > max)
                    {
                        RaisePropertyChanged(nameof(Percentile));
                        return;
                    }

                    // Unlike the penalties, the percentile is written straight to program settings
                    // on each accepted change.
                    _percentileValue = _programSettings.Percentile = clampedValue;

                    // _percentile holds the text only so SetProperty raises the change
                    // notification.
                    SetProperty(ref _percentile, _percentileValue.ToString(@"f1"));
                }
                else
                    RaisePropertyChanged(nameof(Percentile));
            }
        }
        #endregion

        #region Mouse Wheel
        /// <summary>
        /// Steps the value of the TextBox under the wheel by 0.1 per event, up for a positive Delta
        /// and down otherwise, whatever the size of Delta. The field is picked by the TextBox Name,
        /// and the new value goes through the matching setter. For example, 100.0 stepped up to
        /// 100.1 is clamped back to 100.0.
        /// </summary>
        public void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox tb) return;

            if (tb.Name == nameof(Percentile))
            {
                _percentileValue += e.Delta > 0 ? 0.1 : -0.1;
                Percentile = _percentileValue.ToString();
            }
            else if (tb.Name == @"EveningPenalty")
            {
                _ldenEveningPenaltyValue += e.Delta > 0 ? 0.1 : -0.1;
                LdenEveningPenalty = _ldenEveningPenaltyValue.ToString();
            }
            else if (tb.Name == @"NightPenalty")
            {
                _ldenNightPenaltyValue += e.Delta > 0 ? 0.1 : -0.1;
                LdenNightPenalty = _ldenNightPenaltyValue.ToString();
            }

            // Any TextBox sender marks the event handled, even one with an unmatched name, which
            // stops the wheel event from routing further. Senders that are not a TextBox returned
            // earlier.
            e.Handled = true;
        }
        #endregion

        #region LdenEveningPenalty/LdenNightPenalty
        double _ldenEveningPenaltyValue;

        public double LdenEveningPenaltyValue => _ldenEveningPenaltyValue;

        /// <summary>
        /// Uses the same parse and clamp as Percentile, with a 0..20 range, so "25" gives 20.0. The
        /// value stays in this object and is not written to program settings.
        /// </summary>
        public string LdenEveningPenalty
        {
            get => _ldenEveningPenaltyValue.ToString(@"f1");
            set
            {
                if (double.TryParse(value, out double result))
                {
                    double min = 0;
                    double max = 20;

                    double clampedValue = result;
                    if (result < min)
                        clampedValue = min;
                    else if (result > max)
                        clampedValue = max;

                    if (clampedValue < min || clampedValue > max)
                        clampedValue = result;
                    if (clampedValue < min || clampedValue > max)
                    {
                        RaisePropertyChanged(nameof(LdenEveningPenalty));
                        return;
                    }

                    _ldenEveningPenaltyValue = clampedValue;

                    SetProperty(ref _ldenEveningPenalty, _ldenEveningPenaltyValue.ToString(@"f1"));
                }
                else
                    RaisePropertyChanged(nameof(LdenEveningPenalty));
            }
        }

        double _ldenNightPenaltyValue;

        public double LdenNightPenaltyValue => _ldenNightPenaltyValue;

        /// <summary>
        /// Follows the same rules as LdenEveningPenalty, with a range of 0..20.
        /// </summary>
        public string LdenNightPenalty
        {
            get => _ldenNightPenaltyValue.ToString(@"f1");
            set
            {
                if (double.TryParse(value, out double result))
                {
                    double min = 0;
                    double max = 20;

                    double clampedValue = result;
                    if (result < min)
                        clampedValue = min;
                    else if (result > max)
                        clampedValue = max;

                    if (clampedValue < min || clampedValue > max)
                        clampedValue = result;
                    if (clampedValue < min || clampedValue > max)
                    {
                        RaisePropertyChanged(nameof(LdenNightPenalty));
                        return;
                    }

                    _ldenNightPenaltyValue = clampedValue;

                    SetProperty(ref _ldenNightPenalty, _ldenNightPenaltyValue.ToString(@"f1"));
                }
                else
                    RaisePropertyChanged(nameof(LdenNightPenalty));
            }
        }


        #region LdenTime
        /// <summary>
        /// SetupLdenLdn fills these from the day start. They are plain properties, so no range is
        /// enforced here.
        /// </summary>
        public int SelectedHourLdenDay { get => _selectedHourLdenDay; set { SetProperty(ref _selectedHourLdenDay, value); } }
        public int SelectedMinuteLdenDay { get => _selectedMinuteLdenDay; set { SetProperty(ref _selectedMinuteLdenDay, value); } }
        public int SelectedSecondLdenDay { get => _selectedSecondLdenDay; set { SetProperty(ref _selectedSecondLdenDay, value); } }

        /// <summary>
        /// Filled by SetupLdenLdn from the evening start.
        /// </summary>
        public int SelectedHourLdenEvening { get => _selectedHourLdenEvening; set { SetProperty(ref _selectedHourLdenEvening, value); } }
        public int SelectedMinuteLdenEvening { get => _selectedMinuteLdenEvening; set { SetProperty(ref _selectedMinuteLdenEvening, value); } }
        public int SelectedSecondLdenEvening { get => _selectedSecondLdenEvening; set { SetProperty(ref _selectedSecondLdenEvening, value); } }

        /// <summary>
        /// Filled by SetupLdenLdn from the night start.
        /// </summary>
        public int SelectedHourLdenNight { get => _selectedHourLdenNight; set { SetProperty(ref _selectedHourLdenNight, value); } }
        public int SelectedMinuteLdenNight { get => _selectedMinuteLdenNight; set { SetProperty(ref _selectedMinuteLdenNight, value); } }
        public int SelectedSecondLdenNight { get => _selectedSecondLdenNight; set { SetProperty(ref _selectedSecondLdenNight, value); } }

        #endregion
        #endregion

        #region Fields
        int _selectedParameterIndex;
        int _selectedParameterType;
        bool _synchronizeWithMidnight;
        string _synchronizeWithMidnightTooltip;
        bool _reportPeriodConflict;
        int _selectedDifferenceParameterIndex;

        int _selectedHour;
        int _selectedMinute;
        int _selectedSecond;

        bool _isMoving;
        bool _isDifference;
        bool _isReportPeriod;
        bool _isMovingOrReportPeriod;

        bool _isPercentile;
        bool _isLden;
        bool _isLdn;
        bool _hasBasedOn;


        string _percentile;

        /// <summary>
        /// Like _percentile, these hold text only for change notification; the getters format the
        /// double fields instead.
        /// </summary>
        string _ldenEveningPenalty;
        string _ldenNightPenalty;

        int _selectedHourLdenDay;
        int _selectedMinuteLdenDay;
        int _selectedSecondLdenDay;

        int _selectedHourLdenEvening;
        int _selectedMinuteLdenEvening;
        int _selectedSecondLdenEvening;

        int _selectedHourLdenNight;
        int _selectedMinuteLdenNight;
        int _selectedSecondLdenNight;
        #endregion
    }
}
#endregion
