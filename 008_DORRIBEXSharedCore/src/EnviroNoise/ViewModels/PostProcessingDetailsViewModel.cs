/*
 * Lets the user edit one post-processing parameter as a list of rows, then writes the result into
 * the shared static list kept by PostProcessingViewModel. Prepare stores the id, and Initialize
 * either clones the matching stored entry into Parameter or builds a Moving default; it then
 * builds the rows with InitSetupSplitted. Tapping a row records it in _setupBeingChanged,
 * subscribes a one-shot messenger handler and navigates to a picker screen. The picker replies
 * with a message, and the handler updates that row; type and synchronize changes also rebuild
 * every row. Done merges Parameter into the static list, or adds it, while avoiding duplicate
 * persisted names, and Cancel closes without writing back.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PRIROLOR.Platform.Data.Peltavel;


namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// The screen's state lives in Parameter, the rows in SetupSplitted and the row under edit in
    /// _setupBeingChanged. Messenger subscriptions are the only link between a row tap and the
    /// picker's answer.
    /// </summary>
    public class PostProcessingDetailsViewModel : BaseViewModel<PostProcessingDetailsViewModelPrepareData>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IMultiWebXiService _webXi;
        private readonly IParameterSelectionService _paraService;
        private readonly IMeasurementService _measurementService;
        private readonly IMvxNavigationService _navigationService;
        private readonly IProjectService _projectService;
        /// <summary>
        /// Each subscription is disposed before it is replaced and again when its handler runs, so
        /// at most one handler of each kind is listening. Several rows share a field: parameter and
        /// difference parameter share one, all time rows share one, and percentile and penalties
        /// share one.
        /// </summary>
        private IDisposable _parameterChangedSubscription;
        private IDisposable _timeChangedSubscription;
        private IDisposable _typeChangeSubscription;
        private IDisposable _synchronizeChangeSubscription;
        private IDisposable _percentileChangedSubscription;
        /// <summary>
        /// This is a working copy and never the instance held in the static list. Edits therefore
        /// reach the list only through Done.
        /// </summary>
        public PostProcessingParameter Parameter;


        /// <summary>
        /// Empty until Prepare supplies an id. An id that matches no stored entry makes Initialize
        /// create a new parameter.
        /// </summary>
        private string _id = String.Empty;

        private MvxCommand<ParameterSetupModel> _navigateToSelectTypeCommand;
        private MvxCommand _cancelCommand;
        private MvxCommand _doneCommand;

        /// <summary>
        /// Set before every navigation, so the message handlers know which row to update. Rows
        /// built by InitSetupSplitted all reference Parameter, so _setupBeingChanged.Parameter is
        /// the same object as Parameter.
        /// </summary>
        private ParameterSetupModel _setupBeingChanged;

        /// <summary>
        /// The command is created lazily on first access and then reused. It receives the tapped
        /// row as its argument.
        /// </summary>
        public IMvxCommand NavigateToSelectTypeCommand
        {
            get => _navigateToSelectTypeCommand ?? (_navigateToSelectTypeCommand = new MvxCommand<ParameterSetupModel>(item => { NavigateToSelectType(item); }));
        }

        /// <summary>
        /// Closing here skips Done, so the stored entry stays untouched because only the copy in
        /// Parameter was edited.
        /// </summary>
        public MvxCommand CancelCommand
        {
            get => _cancelCommand ?? (_cancelCommand = new MvxCommand(() => _navigationService.Close(this)));
        }

        public MvxCommand DoneCommand
        {
            get => _doneCommand ?? (_doneCommand = new MvxCommand(Done));
        }

        /// <summary>
        /// Rebuilt from scratch by InitSetupSplitted. The first row is always the type row, and the
        /// rows that follow depend on the type.
        /// </summary>
        public MvxObservableCollection<ParameterSetupModel> SetupSplitted { get; } = new MvxObservableCollection<ParameterSetupModel>();

        public PostProcessingDetailsViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IMultiWebXiService webXi, IParameterSelectionService parametersService, IMeasurementService measurementService, IMvxNavigationService navigationService, IProjectService projectService) : base(textProvider)
        {
            _messenger = messenger;
            _paraService = parametersService;
            _webXi = webXi;
            _measurementService = measurementService;
            _navigationService = navigationService;
            _projectService = projectService;
        }

        /// <summary>
        /// Dispatches on the row's localized display name, which must equal the text
        /// InitSetupSplitted gave that row. A row whose name matches no branch does nothing. Each
        /// branch subscribes to the reply message and then navigates, so the handler is in place
        /// before the picker can answer.
        /// </summary>
        private void NavigateToSelectType(ParameterSetupModel item)
        {
            _setupBeingChanged = item;
            // Parameter choices depend on the type. Moving drops Crest functions and CIC
            // parameters, while Difference and ReportPeriod only drop CIC parameters. The filtered
            // list is handed to the selection screen through _paraService.Configurations.
            if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterParameter"))
            {
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                    _paraService.Configurations = GetParameterConfigurationParameters(PostProcessingTypes.Moving).Where(s => s.FunctionType != FunctionType.Crest && !s.IsCICParameter()).ToList();
                else if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Difference)
                    _paraService.Configurations = GetParameterConfigurationParameters(PostProcessingTypes.Difference).Where(s => !s.IsCICParameter()).ToList();
                else
                    _paraService.Configurations = GetParameterConfigurationParameters(PostProcessingTypes.ReportPeriod).Where(s => !s.IsCICParameter()).ToList();

                // When the filtered list is empty, no subscription is made and no navigation
                // happens. The row is left unchanged.
                if (_paraService.Configurations.Count > 0)
                {
                    _parameterChangedSubscription?.Dispose();
                    _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                    _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { SelectedParameter = item?.Parameter?.ParameterInternalName });
                }
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterTime"))
            {
                // Moving times are capped at 2 h minus 1 s, which gives 01:59:59. Other types
                // allow up to one day.
                _timeChangedSubscription?.Dispose();
                _timeChangedSubscription = _messenger.Subscribe<TimeSpanMessage>(OnTimeChanged);
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                    _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString(), Title = TextProvider.GetText("", "", "MovingTime"), Description = TextProvider.GetText("", "", "MovingTimeDetails"), MaxValue = TimeSpan.FromHours(2) - TimeSpan.FromSeconds(1) });

                else
                    _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString(), Title = TextProvider.GetText("", "", "PostProcessingParameterTime"), Description = TextProvider.GetText("", "", "PeriodTimeDetails"), MaxValue = TimeSpan.FromDays(1) });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterType"))
            {
                // The current type travels as its string form. A null Value becomes an empty
                // string.
                _typeChangeSubscription?.Dispose();
                _typeChangeSubscription = _messenger.Subscribe<PostProcessingTypeMessage>(PostProcessingTypeChanged);

                _navigationService.Navigate<SelectPostProcessingTypeViewModel, SelectPostProcessingTypeViewModelPrepareData>(new SelectPostProcessingTypeViewModelPrepareData { PostProcessingType = item.Value?.ToString() ?? "" });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterDifferenceParameter"))
            {
                // The difference parameter is offered the unfiltered Difference list. Its answer
                // goes to OnDifferenceParameterChanged instead of OnParameterChanged.
                _paraService.Configurations = GetParameterConfigurationParameters(PostProcessingTypes.Difference);
                if (_paraService.Configurations.Count > 0)
                {
                    _parameterChangedSubscription?.Dispose();
                    _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnDifferenceParameterChanged);
                    _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { SelectedParameter = item?.Parameter?.DifferenceParameterInternalName });
                }
            }
            else if (item.Name == TextProvider.GetText("", "", "SynchronizeWithMidnight"))
            {
                // The boolean row value is passed as the localized On or Off text, so Value must
                // hold a bool here or the cast throws.
                _synchronizeChangeSubscription?.Dispose();
                _synchronizeChangeSubscription = _messenger.Subscribe<PostProcessingSynchronizeMessage>(PostProcessingSynchronizeChanged);

                _navigationService.Navigate<SelectPostProcessingSynchronizeViewModel, SelectPostProcessingSynchronizeViewModelPrepareData>(new SelectPostProcessingSynchronizeViewModelPrepareData { PostProcessingSynchronize = (bool)item.Value ? TextProvider.GetText("", "", "On") : TextProvider.GetText("", "", "Off") });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterPercentile"))
            {
                // The percentile row holds text such as "95.0 %". Dropping the last two characters
                // leaves "95.0", which parses to 95.0. Type is set to "Percentile" so the answer
                // gets the " %" suffix back.
                _percentileChangedSubscription?.Dispose();
                _percentileChangedSubscription = _messenger.Subscribe<CustomPercentileMessage>(OnPercentileChanged);
                _navigationService.Navigate<SetCustomPercentileViewModel, SetCustomPercentileViewModelPrepareData>(new SetCustomPercentileViewModelPrepareData { Percentile = double.Parse(item.Value.ToString().Substring(0, (item.Value.ToString().Length - 2))), Name = TextProvider.GetText("", "", "PostProcessingParameterPercentile"), Description = TextProvider.GetText("", "", "PostProcessingParameterPercentileDescription"), Type = "Percentile" });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterDayStart"))
            {
                // Day, evening and night start rows reuse the time handler. Navigation happens
                // only when the parameter type is Lden.
                _timeChangedSubscription?.Dispose();
                _timeChangedSubscription = _messenger.Subscribe<TimeSpanMessage>(OnTimeChanged);
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Lden)
                    _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString(), Title = TextProvider.GetText("", "", "PostProcessingParameterDayStart"), Description = TextProvider.GetText("", "", "PostProcessingParameterLdenTooltip"), MaxValue = TimeSpan.FromDays(1) });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterEveningStart"))
            {
                _timeChangedSubscription?.Dispose();
                _timeChangedSubscription = _messenger.Subscribe<TimeSpanMessage>(OnTimeChanged);
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Lden)
                    _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString(), Title = TextProvider.GetText("", "", "PostProcessingParameterEveningStart"), Description = TextProvider.GetText("", "", "PostProcessingParameterLdenTooltip"), MaxValue = TimeSpan.FromDays(1) });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterNightStart"))
            {
                _timeChangedSubscription?.Dispose();
                _timeChangedSubscription = _messenger.Subscribe<TimeSpanMessage>(OnTimeChanged);
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Lden)
                    _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString(), Title = TextProvider.GetText("", "", "PostProcessingParameterNightStart"), Description = TextProvider.GetText("", "", "PostProcessingParameterLdenTooltip"), MaxValue = TimeSpan.FromDays(1) });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterEveningPenalty"))
            {
                // Penalty rows hold plain text such as "5.0", so they are parsed without trimming.
                // No Type is set, which leads OnPercentileChanged to format the answer without "
                // %".
                _percentileChangedSubscription?.Dispose();
                _percentileChangedSubscription = _messenger.Subscribe<CustomPercentileMessage>(OnPercentileChanged);
                _navigationService.Navigate<SetCustomPercentileViewModel, SetCustomPercentileViewModelPrepareData>(new SetCustomPercentileViewModelPrepareData { Percentile = double.Parse(item.Value.ToString()), Name = TextProvider.GetText("", "", "PostProcessingParameterEveningPenalty"), Description = TextProvider.GetText("", "", "PostProcessingParameterPenalty") });
            }
            else if (item.Name == TextProvider.GetText("", "", "PostProcessingParameterNightPenalty"))
            {
                _percentileChangedSubscription?.Dispose();
                _percentileChangedSubscription = _messenger.Subscribe<CustomPercentileMessage>(OnPercentileChanged);
                _navigationService.Navigate<SetCustomPercentileViewModel, SetCustomPercentileViewModelPrepareData>(new SetCustomPercentileViewModelPrepareData { Percentile = double.Parse(item.Value.ToString()), Name = TextProvider.GetText("", "", "PostProcessingParameterNightPenalty"), Description = TextProvider.GetText("", "", "PostProcessingParameterPenalty") });
            }
        }

        /// <summary>
        /// Runs once per picker visit, because it disposes its own subscription first. A null
        /// message leaves everything as it was.
        /// </summary>
        private void PostProcessingTypeChanged(PostProcessingTypeMessage postProcessingTypeMessage)
        {
            _typeChangeSubscription?.Dispose();
            if (postProcessingTypeMessage == null) return;

            // The type row stores the enum boxed in Value. Picking the same type again does
            // nothing, so defaults are only applied on a real change.
            if ((PostProcessingTypes)_setupBeingChanged.Value != postProcessingTypeMessage.PostProcessingType)
            {
                _setupBeingChanged.Value = postProcessingTypeMessage.PostProcessingType;
                var defaultParameters = GetParameterConfigurationParameters(postProcessingTypeMessage.PostProcessingType);

                // Moving and ReportPeriod take the first entry that is not a Crest function. With
                // no entries, both names become null.
                if (postProcessingTypeMessage.PostProcessingType == PostProcessingTypes.Moving || postProcessingTypeMessage.PostProcessingType == PostProcessingTypes.ReportPeriod)
                {
                    var defaultParameter = defaultParameters.FirstOrDefault(s => s.FunctionType != FunctionType.Crest);
                    Parameter.ParameterName = defaultParameter?.LocalName;
                    Parameter.ParameterInternalName = defaultParameter?.Name;
                }
                else if (postProcessingTypeMessage.PostProcessingType == PostProcessingTypes.Percentile)
                {
                    // Percentile has no selectable source parameter and uses the literal name "LN"
                    // for both fields.
                    Parameter.ParameterName = "LN";
                    Parameter.ParameterInternalName = "LN";
                }
                else
                {
                    // Difference and Lden land here. The first entry becomes the difference
                    // parameter and the next different entry the main one. With a single entry,
                    // the main parameter is null.
                    var defaultParameterDifference = defaultParameters.FirstOrDefault();
                    var defaultParameter = defaultParameters.FirstOrDefault(p => p != defaultParameterDifference);
                    Parameter.ParameterName = defaultParameter?.LocalName;
                    Parameter.ParameterInternalName = defaultParameter?.Name;
                    Parameter.DifferenceParameterName = defaultParameterDifference?.LocalName;
                    Parameter.DifferenceParameterInternalName = defaultParameterDifference?.Name;
                    // Start times are stored as seconds of the day: 7 h is 25200, 19 h is 68400
                    // and 23 h is 82800. The penalties are reset to 5 and 10.
                    Parameter.LdenDayStart = (int)new TimeSpan(7, 0, 0).TotalSeconds;
                    Parameter.LdenEveningStart = (int)new TimeSpan(19, 0, 0).TotalSeconds;
                    Parameter.LdenNightStart = (int)new TimeSpan(23, 0, 0).TotalSeconds;
                    Parameter.LdenEveningPenalty = 5;
                    Parameter.LdenNightPenalty = 10;
                }
                // The type decides which rows exist, so the whole list is rebuilt.
                InitSetupSplitted();
            }
        }

        /// <summary>
        /// Also one-shot. Rows are rebuilt only when the boolean actually changes.
        /// </summary>
        private void PostProcessingSynchronizeChanged(PostProcessingSynchronizeMessage postProcessingSynchronizeMessage)
        {
            _synchronizeChangeSubscription?.Dispose();
            if (postProcessingSynchronizeMessage == null) return;

            if ((bool)_setupBeingChanged.Value != postProcessingSynchronizeMessage.Synchronize)
            {
                _setupBeingChanged.Value = postProcessingSynchronizeMessage.Synchronize;
                InitSetupSplitted();
            }
        }

        /// <summary>
        /// Shared by the Time, Day start, Evening start and Night start rows. _setupBeingChanged
        /// identifies which of them receives the TimeSpan.
        /// </summary>
        public void OnTimeChanged(TimeSpanMessage timeMessage)
        {
            _timeChangedSubscription?.Dispose();
            if (timeMessage == null) return;
            _setupBeingChanged.Value = timeMessage.Value;
        }

        /// <summary>
        /// Stores the chosen internal name on the shared Parameter. It then looks up display text
        /// among broadband sequences first, then weather sequences for Moving, then the
        /// ReportPeriod list, which includes "AllParameters" and saved Difference entries.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();
            if (parameterMessage?.Value == null) return;
            _setupBeingChanged.Parameter.ParameterInternalName = parameterMessage.Value;
            // Row text comes from the broadband sequence description; if no sequence matches,
            // the entries offered for the current type are searched below.
            _setupBeingChanged.Value = GetSequences().FirstOrDefault(s => s.Name == parameterMessage.Value)?.General?.Description;
            if (_setupBeingChanged.Value == null && Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                _setupBeingChanged.Value = GetWeatherSequences().FirstOrDefault(s => s.Name == parameterMessage.Value).LocalName;
            if (_setupBeingChanged.Value == null && Parameter.PostProcessingParameterType == PostProcessingTypes.ReportPeriod)
                _setupBeingChanged.Value = GetParameterConfigurationParameters(PostProcessingTypes.ReportPeriod).FirstOrDefault(s => s.Name == parameterMessage.Value)?.LocalName;
        }

        /// <summary>
        /// Only broadband sequences are searched for the display text. A name not found there
        /// leaves the row Value null.
        /// </summary>
        public void OnDifferenceParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();
            if (parameterMessage?.Value == null) return;
            _setupBeingChanged.Parameter.DifferenceParameterInternalName = parameterMessage.Value;
            _setupBeingChanged.Value = GetSequences().FirstOrDefault(s => s.Name == parameterMessage.Value)?.General?.Description;
        }

        /// <summary>
        /// Formats with one decimal in the current culture, for example 95 becomes "95.0 %" and 5
        /// becomes "5.0". This is the same text that the row tap later parses back.
        /// </summary>
        public void OnPercentileChanged(CustomPercentileMessage message)
        {
            _percentileChangedSubscription?.Dispose();
            if (message == null) return;
            if (message.Type == "Percentile")
                _setupBeingChanged.Value = message.Value.ToString("f1") + " %";
            else _setupBeingChanged.Value = message.Value.ToString("f1") ?? "";
        }

        /// <summary>
        /// Virtual so a derived class can supply its own list. The result is empty while the
        /// measurement state is Undefined.
        /// </summary>
        protected virtual List<ParameterConfiguration> GetParameterConfigurationParameters(PostProcessingTypes type)
        {
            if (_measurementService.MeasurementState != MeasurementState.Undefined)
            {
                var parameters = new List<ParameterConfiguration>();
                // Each filtered broadband sequence becomes one configuration, named by the
                // sequence and labelled with its description.
                foreach (WebXiSequence weighted in GetSequences())
                {
                    parameters.Add(new ParameterConfiguration
                    {
                        Name = weighted.Name,
                        Weighting = weighted.AcousticalWeighting.AcousticalWeighting,
                        LocalName = weighted.General.Description,
                        AveragingMode = weighted.Averaging.AveragingMode,
                        FunctionType = weighted.FunctionType
                    });
                }
                // Only Moving offers weather sequences, which are appended after the broadband
                // entries.
                if (type == PostProcessingTypes.Moving)
                    parameters.AddRange(GetWeatherSequences());
                // ReportPeriod puts an "AllParameters" entry first, at index 0. It then adds one
                // entry per saved Difference parameter, using that entry's ID as Name.
                if (type == PostProcessingTypes.ReportPeriod)
                {
                    parameters.Insert(0, new ParameterConfiguration() { Name = "AllParameters", LocalName = TextProvider.GetText("", "", "AllParameters") });
                    foreach (var difParam in _projectService.CurrentProject.ReadPostProcessingParametersSettings().Where(p => p.PostProcessingParameterType == PostProcessingTypes.Difference))
                    {
                        // The weighting is copied from the configuration whose Name equals the
                        // difference entry's ParameterInternalName. If none matches, it falls back
                        // to the default weighting.
                        var originalParameter = parameters.FirstOrDefault(k => k.Name == difParam.ParameterInternalName);
                        parameters.Add(new ParameterConfiguration { Name = difParam.ID, LocalName = difParam.Name, Weighting = originalParameter?.Weighting ?? default });
                    }
                }
                return parameters;
            }
            return new List<ParameterConfiguration>();
        }

        /// <summary>
        /// Returns an empty list when _webXi is null or the master returns null, so callers can
        /// enumerate the result without checks.
        /// </summary>
        private List<ParameterConfiguration> GetWeatherSequences()
        {
            if (_webXi?.Master.GetTotalWeatherSequences(null) == null)
                return new List<ParameterConfiguration>();
            return _webXi.Master.GetTotalWeatherSequences(null);
        }

        /// <summary>
        /// Virtual so a derived class can change the source sequences. An empty list stands in when
        /// the broadband sequences are null.
        /// </summary>
        protected virtual List<WebXiSequence> GetSequences()
        {
            if (_webXi?.Master.BroadbandSequences == null)
                return new List<WebXiSequence>();
            // Keeps sequences whose parent node is named "Total". It drops any sequence whose name
            // contains Fast, Stat, StdDev, Crest or Mov, using a case-sensitive check, so "Mov"
            // anywhere in a name excludes it.
            return _webXi.Master.BroadbandSequences
                .Where(s => s.SequenceNode.Parent?.Name == "Total" &&
                            !s.Name.Contains("Fast") &&
                            !s.Name.Contains("Stat") &&
                            !s.Name.Contains("StdDev") &&
                            !s.Name.Contains("Crest") &&
                            !s.Name.Contains("Mov"))
                .ToList();
        }

        /// <summary>
        /// Matches the edited copy to the stored entry by ID. A new parameter has no match because
        /// Initialize gave it no ID.
        /// </summary>
        private void Done()
        {
            PostProcessingParameter postProcessingParameter = PostProcessingViewModel.PostProcessingParametersStatic.FirstOrDefault(p => p.ID == Parameter.ID);

            //EDIT
            if (postProcessingParameter != null)
            {
                // An existing entry is updated in place, field by field, only when no stored entry
                // has the edited PersistedName, the entry itself included. Otherwise the entry is
                // removed from the list if some entry with another ID shares that PersistedName,
                // or if both names contain "$Lden"; in any other case nothing is written.
                if (PostProcessingViewModel.PostProcessingParametersStatic.All(x => x.PersistedName != Parameter.PersistedName))
                {
                    postProcessingParameter.ParameterName = Parameter.ParameterName;
                    postProcessingParameter.ParameterInternalName = Parameter.ParameterInternalName;
                    postProcessingParameter.DifferenceParameterName = Parameter.DifferenceParameterName;
                    postProcessingParameter.DifferenceParameterInternalName = Parameter.DifferenceParameterInternalName;
                    postProcessingParameter.PostProcessingParameterType = Parameter.PostProcessingParameterType;
                    postProcessingParameter.Time = Parameter.Time;
                    postProcessingParameter.SynchronizeWithMidnight = Parameter.SynchronizeWithMidnight;
                    postProcessingParameter.Percentile = Parameter.Percentile;
                    postProcessingParameter.LdenDayStart = Parameter.LdenDayStart;
                    postProcessingParameter.LdenEveningStart = Parameter.LdenEveningStart;
                    postProcessingParameter.LdenNightStart = Parameter.LdenNightStart;
                    postProcessingParameter.LdenEveningPenalty = Parameter.LdenEveningPenalty;
                    postProcessingParameter.LdenNightPenalty = Parameter.LdenNightPenalty;
                }
                else if (PostProcessingViewModel.PostProcessingParametersStatic.Any(p => p.ID != Parameter.ID && (p.PersistedName == Parameter.PersistedName || p.PersistedName.Contains("$Lden") && Parameter.PersistedName.Contains("$Lden"))))
                    PostProcessingViewModel.PostProcessingParametersStatic.Remove(postProcessingParameter);
            }

            //New
            else
            {
                // A new parameter is added only when its PersistedName is not already present and
                // it would not be a second entry containing "$Lden". Otherwise it is silently
                // dropped.
                if (PostProcessingViewModel.PostProcessingParametersStatic.All(x => x.PersistedName != Parameter.PersistedName)
                    && !PostProcessingViewModel.PostProcessingParametersStatic.Any(x => x.PersistedName.Contains("$Lden") && Parameter.PersistedName.Contains("$Lden")))
                    PostProcessingViewModel.PostProcessingParametersStatic.Add(Parameter);
            }
            // The screen closes whether or not the list changed.
            _navigationService.Close(this);
        }

        /// <summary>
        /// A null argument leaves _id empty, which makes Initialize start a new parameter.
        /// </summary>
        public override void Prepare(PostProcessingDetailsViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                Name = parameter.ParameterName;
                _id = parameter.Id;
            }
        }

        public override Task Initialize()
        {
            // Initialize must run after Prepare, because the lookup depends on _id.
            var parameter = PostProcessingViewModel.PostProcessingParametersStatic.FirstOrDefault(p => p.ID == _id);
            if (parameter == null)
            {
                // The new default is Moving with a 20-minute time and the first non-Crest
                // parameter. Lden fields get 07:00, 19:00 and 23:00 as seconds, with penalties 5
                // and 10.
                var defaultParameter = GetParameterConfigurationParameters(PostProcessingTypes.Moving).Where(s => s.FunctionType != FunctionType.Crest).FirstOrDefault();
                Parameter = new PostProcessingParameter { PostProcessingParameterType = PostProcessingTypes.Moving, ParameterName = defaultParameter?.LocalName, Time = TimeSpan.FromMinutes(20), ParameterInternalName = defaultParameter?.Name, LdenDayStart = (int)new TimeSpan(7, 0, 0).TotalSeconds, LdenEveningStart = (int)new TimeSpan(19, 0, 0).TotalSeconds, LdenNightStart = (int)new TimeSpan(23, 0, 0).TotalSeconds, LdenEveningPenalty = 5, LdenNightPenalty = 10 };
            }
            else
            {
                // Copying every field into a fresh object keeps the stored entry unchanged until
                // Done runs, which lets Cancel discard edits.
                Parameter = new PostProcessingParameter
                {
                    PostProcessingParameterType = parameter.PostProcessingParameterType,
                    ParameterName = parameter.ParameterName,
                    Time = parameter.Time,
                    Percentile = parameter.Percentile,
                    ID = parameter.ID,
                    ParameterInternalName = parameter.ParameterInternalName,
                    DifferenceParameterName = parameter.DifferenceParameterName,
                    DifferenceParameterInternalName = parameter.DifferenceParameterInternalName,
                    SynchronizeWithMidnight = parameter.SynchronizeWithMidnight,
                    LdenDayStart = parameter.LdenDayStart,
                    LdenEveningStart = parameter.LdenEveningStart,
                    LdenNightStart = parameter.LdenNightStart,
                    LdenEveningPenalty = parameter.LdenEveningPenalty,
                    LdenNightPenalty = parameter.LdenNightPenalty
                };
            }
            // Rows are built before base initialization, so the view has them when it binds.
            InitSetupSplitted();
            return base.Initialize();
        }

        /// <summary>
        /// Clears and rebuilds the list so that it matches the current type. Every row shares the
        /// same Parameter object.
        /// </summary>
        private void InitSetupSplitted()
        {
            SetupSplitted.Clear();
            SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterType"), Value = Parameter.PostProcessingParameterType });
            if (Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
            {
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterParameter"), Value = Parameter.ParameterName });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterTime"), Value = Parameter.Time });

            }
            else if (Parameter.PostProcessingParameterType == PostProcessingTypes.Difference)
            {
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterParameter"), Value = Parameter.ParameterName });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterDifferenceParameter"), Value = Parameter.DifferenceParameterName });
            }
            else if (Parameter.PostProcessingParameterType == PostProcessingTypes.ReportPeriod)
            {
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterParameter"), Value = Parameter.ParameterName });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterTime"), Value = Parameter.Time });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "SynchronizeWithMidnight"), Value = Parameter.SynchronizeWithMidnight });
            }
            else if (Parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
            {
                // The percentile is shown with one decimal and " %". NavigateToSelectType relies
                // on exactly this two-character suffix when it parses the value.
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterPercentile"), Value = Parameter.Percentile.ToString("f1") + " %" });
            }
            else if (Parameter.PostProcessingParameterType == PostProcessingTypes.Lden)
            {
                // Start times stored as seconds become TimeSpan values, for example 68400 becomes
                // 19:00:00.
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterDayStart"), Value = TimeSpan.FromSeconds(Parameter.LdenDayStart) });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterEveningStart"), Value = TimeSpan.FromSeconds(Parameter.LdenEveningStart) });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterNightStart"), Value = TimeSpan.FromSeconds(Parameter.LdenNightStart) });
                // Penalties are shown as text with one decimal, for example 10 becomes "10.0". The
                // penalty branches in NavigateToSelectType parse this text back into a double.
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterEveningPenalty"), Value = Parameter.LdenEveningPenalty.ToString("f1") ?? "" });
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText("", "", "PostProcessingParameterNightPenalty"), Value = Parameter.LdenNightPenalty.ToString("f1") ?? "" });
            }
        }
    }
}
