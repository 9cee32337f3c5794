/*
 * Edits one post-processing parameter on a working copy and merges it into
 * PostProcessingViewModel's static list when done. Prepare records the label and id; Initialize
 * copies the matching list entry, or builds a default one, and InitSetupSplitted turns it into
 * rows: type, parameter, then time for Moving or difference parameter otherwise. Tapping a row
 * remembers it, subscribes to the messenger for the matching picker message and navigates to that
 * picker. Each handler first disposes its subscription, then writes the choice through the row's
 * Value setter, which updates the working Parameter. Cancel closes without touching the list; Done
 * copies the working fields into it.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Ba.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public class PostProcessingDetailsViewModel : BaseViewModel<PostProcessingDetailsViewModelPrepareData>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IWebXiService _webXi;
        private readonly IParameterSelectionService _paraService;
        private readonly IMeasurementService _measurementService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// One subscription per picker kind; each is disposed before it is replaced, so at most one
        /// handler per kind is live.
        /// </summary>
        private IDisposable _parameterChangedSubscription;
        private IDisposable _timeChangedSubscription;
        private IDisposable _typeChangeSubscription;
        private string _id = string.Empty;
        /// <summary>
        /// Working copy shared by every row in SetupSplitted; it is only written into the static
        /// list by Done, so cancelling discards edits.
        /// </summary>
        public PostProcessingParameter Parameter;

        public MvxObservableCollection<ParameterSetupModel> SetupSplitted { get; } = new MvxObservableCollection<ParameterSetupModel>();

        private MvxCommand<ParameterSetupModel> _navigateToSelectTypeCommand;
        public IMvxCommand NavigateToSelectTypeCommand
        {
            get
            {
                return _navigateToSelectTypeCommand ?? (_navigateToSelectTypeCommand = new MvxCommand<ParameterSetupModel>(item => { NavigateToSelectType(item); }));
            }
        }

        private MvxCommand _cancelCommand;
        public MvxCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new MvxCommand(() => _navigationService.Close(this)));
            }
        }

        private MvxCommand _doneCommand;
        public MvxCommand DoneCommand
        {
            get
            {
                return _doneCommand ?? (_doneCommand = new MvxCommand(Done));
            }
        }

        public PostProcessingDetailsViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IWebXiService webXi, IParameterSelectionService parametersService, IMeasurementService measurementService, IMvxNavigationService navigationService) : base(textProvider)
        {
            _messenger = messenger;
            _paraService = parametersService;
            _webXi = webXi;
            _measurementService = measurementService;
            _navigationService = navigationService;
        }

        /// <summary>
        /// The row that the next picker result is written into; every handler dereferences it, so
        /// it must be set by NavigateToSelectType before a message arrives.
        /// </summary>
        private ParameterSetupModel _setupBeingChanged;

        private void NavigateToSelectType(ParameterSetupModel item)
        {
            _setupBeingChanged = item;
            // Rows are told apart only by their localised label text, the same texts
            // InitSetupSplitted assigns.
            if (item.Name == TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterParameter"))
            {
                // Moving parameters may not use Leq function types, so those are left out of the
                // list offered to the picker.
                if (item.Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                    _paraService.Configurations = GetParameterConfigurationParameters().Where(s => s.FunctionType != FunctionType.Leq).ToList();
                else
                    _paraService.Configurations = GetParameterConfigurationParameters();
                // With no available configurations (for example while the measurement state is
                // Undefined) nothing is subscribed and no picker opens.
                if (_paraService.Configurations.Count > 0)
                {
                    // Both parameter rows share this subscription, so opening one picker drops a
                    // pending handler from the other.
                    _parameterChangedSubscription?.Dispose();
                    _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                    _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { SelectedParameter = item?.Parameter?.ParameterInternalName });
                }
            }
            else if (item.Name == TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterTime"))
            {
                _timeChangedSubscription?.Dispose();
                _timeChangedSubscription = _messenger.Subscribe<TimeSpanMessage>(OnTimeChanged);
                // The picker receives the time as text; a null value passes null.
                _navigationService.Navigate<TimePickerViewModel, TimePickerViewModelPrepareData>(new TimePickerViewModelPrepareData { Time = item.Value?.ToString() });
            }
            else if (item.Name == TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterType"))
            {
                _typeChangeSubscription?.Dispose();
                _typeChangeSubscription = _messenger.Subscribe<PostProcessingTypeMessage>(PostProcessingTypeChanged);

                // A missing value is sent as an empty string rather than null.
                _navigationService.Navigate<SelectPostProcessingTypeViewModel, SelectPostProcessingTypeViewModelPrepareData>(new SelectPostProcessingTypeViewModelPrepareData { PostProcessingType = item.Value?.ToString() ?? "" });
            }
            else if (item.Name == TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterDifferenceParameter"))
            {
                _paraService.Configurations = GetParameterConfigurationParameters();
                if (_paraService.Configurations.Count > 0)
                {
                    _parameterChangedSubscription?.Dispose();
                    _parameterChangedSubscription = _messenger.Subscribe<ParameterSelectionMessage>(OnDifferenceParameterChanged);
                    _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData { SelectedParameter = item?.Parameter?.DifferenceParameterInternalName });
                }
            }
        }

        /// <summary>
        /// Handles the type picker result as a one-shot: it unsubscribes first, ignores an
        /// unchanged type and otherwise writes the new type through the row, then resets the
        /// parameter choices. Moving takes the first non-Leq configuration. Any other type takes
        /// the first configuration as difference parameter and the next entry as parameter; with
        /// configurations [A, B, C] that gives difference A and parameter B, and with only [A] the
        /// parameter becomes null. The rows are rebuilt because the third row switches between time
        /// and difference parameter.
        /// </summary>
        private void PostProcessingTypeChanged(PostProcessingTypeMessage postProcessingTypeMessage)
        {
            _typeChangeSubscription?.Dispose();

            if (postProcessingTypeMessage == null) return;
            // The row's Value holds a boxed PostProcessingTypes, put there by InitSetupSplitted or
            // an earlier change.
            if ((PostProcessingTypes)_setupBeingChanged.Value == postProcessingTypeMessage.PostProcessingType)
                return;
            _setupBeingChanged.Value = postProcessingTypeMessage.PostProcessingType;
            var availableParameters = GetParameterConfigurationParameters();

            if (postProcessingTypeMessage.PostProcessingType == PostProcessingTypes.Moving)
            {
                var firstNonLeqParameter = availableParameters.FirstOrDefault(s => s.FunctionType != FunctionType.Leq);
                Parameter.ParameterName = firstNonLeqParameter?.LocalName;
                Parameter.ParameterInternalName = firstNonLeqParameter?.Name;
            }
            else
            {
                var defaultParameterDifference = availableParameters.FirstOrDefault();
                var availableParameter = availableParameters.FirstOrDefault(p => p != defaultParameterDifference);
                Parameter.ParameterName = availableParameter?.LocalName;
                Parameter.ParameterInternalName = availableParameter?.Name;
                Parameter.DifferenceParameterName = defaultParameterDifference?.LocalName;
                Parameter.DifferenceParameterInternalName = defaultParameterDifference?.Name;
            }

            InitSetupSplitted();
        }

        /// <summary>
        /// The row's setter casts its value to TimeSpan and stores it in Parameter.Time, so the
        /// message value must be a TimeSpan.
        /// </summary>
        public void OnTimeChanged(TimeSpanMessage timeMessage)
        {
            _timeChangedSubscription?.Dispose();

            if (timeMessage == null) return;
            _setupBeingChanged.Value = timeMessage.Value;
        }

        /// <summary>
        /// The internal name is set directly on Parameter, while the display name goes through the
        /// row's Value setter into ParameterName. When no sequence has the chosen name, the display
        /// name becomes null.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();

            if (parameterMessage?.Value == null) return;
            _setupBeingChanged.Parameter.ParameterInternalName = parameterMessage.Value;
            _setupBeingChanged.Value = GetSequences().FirstOrDefault(s => s.Name == parameterMessage.Value)?.General?.Description;
        }

        /// <summary>
        /// Same as OnParameterChanged but for the difference fields; it shares the parameter
        /// subscription.
        /// </summary>
        public void OnDifferenceParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();

            if (parameterMessage?.Value == null) return;
            _setupBeingChanged.Parameter.DifferenceParameterInternalName = parameterMessage.Value;
            _setupBeingChanged.Value = GetSequences().FirstOrDefault(s => s.Name == parameterMessage.Value)?.General?.Description;
        }

        /// <summary>
        /// Builds one configuration per filtered sequence, using the sequence description as the
        /// local name. While MeasurementState is Undefined the list is empty, which makes the row
        /// pickers do nothing and the defaults null.
        /// </summary>
        protected virtual List<ParameterConfiguration> GetParameterConfigurationParameters()
        {
            if (_measurementService.MeasurementState != MeasurementState.Undefined)
            {
                var parameterConfigurations = new List<ParameterConfiguration>();
                foreach (var name in GetSequences())
                {
                    parameterConfigurations.Add(new ParameterConfiguration
                    {
                        Name = name.Name,
                        Weighting = name.AcousticalWeighting.AcousticalWeighting,
                        LocalName = name.General.Description,
                        AveragingMode = name.Averaging.AveragingMode,
                        FunctionType = name.FunctionType
                    });
                }

                return parameterConfigurations;
            }
            else
                return new List<ParameterConfiguration>();
        }

        /// <summary>
        /// Keeps broadband sequences whose node parent is named "Total" and whose name does not
        /// contain "Fast"; an empty list is returned when the service or its sequences are null.
        /// </summary>
        protected virtual List<PRIROLOR.Platform.Communication.WebXi.WebXiSequence> GetSequences()
        {
            if (_webXi?.BroadbandSequences == null) return new List<PRIROLOR.Platform.Communication.WebXi.WebXiSequence>();
            return _webXi.BroadbandSequences.Where(s => s.SequenceNode.Parent?.Name == "Total" && !s.Name.Contains("Fast")).ToList();
        }

        /// <summary>
        /// Matches by ID in the static list. A match is updated field by field so the list keeps
        /// its own object; with no match the working copy itself is added. The view then closes.
        /// </summary>
        private void Done()
        {
            var item = PostProcessingViewModel.PostProcessingParametersStatic.FirstOrDefault(p => p.ID == Parameter.ID);

            if (item != null)
            {
                item.ParameterName = Parameter.ParameterName;
                item.ParameterInternalName = Parameter.ParameterInternalName;
                item.DifferenceParameterName = Parameter.DifferenceParameterName;
                item.DifferenceParameterInternalName = Parameter.DifferenceParameterInternalName;
                item.PostProcessingParameterType = Parameter.PostProcessingParameterType;
                item.Time = Parameter.Time;
            }
            else
            {
                PostProcessingViewModel.PostProcessingParametersStatic.Add(Parameter);
            }

            _navigationService.Close(this);
        }

        /// <summary>
        /// A null argument leaves Name and the empty id unchanged.
        /// </summary>
        public override void Prepare(PostProcessingDetailsViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                Name = parameter.ParameterName;
                _id = parameter.Id;
            }
        }

        /// <summary>
        /// The default for a new entry is Moving over 20 minutes with the first non-Leq parameter;
        /// it gets no ID here. An existing entry is copied so edits reach the list only through
        /// Done.
        /// </summary>
        public override Task Initialize()
        {
            var result = PostProcessingViewModel.PostProcessingParametersStatic.FirstOrDefault(p => p.ID == _id);

            if (result == null)
            {
                var availableParameters = GetParameterConfigurationParameters();
                var availableParameter = availableParameters.FirstOrDefault(s => s.FunctionType != FunctionType.Leq);
                Parameter = new PostProcessingParameter
                {
                    PostProcessingParameterType = PostProcessingTypes.Moving,
                    ParameterName = availableParameter?.LocalName,
                    Time = TimeSpan.FromMinutes(20),
                    ParameterInternalName = availableParameter?.Name
                };
            }
            else
            {
                Parameter = new PostProcessingParameter
                {
                    PostProcessingParameterType = result.PostProcessingParameterType,
                    ParameterName = result.ParameterName,
                    Time = result.Time,
                    ID = result.ID,
                    ParameterInternalName = result.ParameterInternalName,
                    DifferenceParameterName = result.DifferenceParameterName,
                    DifferenceParameterInternalName = result.DifferenceParameterInternalName
                };
            }

            InitSetupSplitted();
            return base.Initialize();
        }

        /// <summary>
        /// Each initializer sets Parameter and Name before Value, because the Value setter uses
        /// both to write back into Parameter. Clearing first means calling this again after a type
        /// change replaces all rows.
        /// </summary>
        private void InitSetupSplitted()
        {
            SetupSplitted.Clear();
            SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterType"), Value = Parameter.PostProcessingParameterType });
            SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterParameter"), Value = Parameter.ParameterName });
            if (Parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterTime"), Value = Parameter.Time });
            else
                SetupSplitted.Add(new ParameterSetupModel { Parameter = Parameter, Name = TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterDifferenceParameter"), Value = Parameter.DifferenceParameterName });
        }
    }
}
