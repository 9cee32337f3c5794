/*
 * Edits the current project's list of post-processing parameters. The view model copies the
 * project's saved parameters into a static observable collection. The list commands add an entry,
 * open an entry's details page or remove an entry. When the view disappears, the whole list is
 * written back through the project service. ParameterSetupModel is a name/value row for one
 * setting of a single parameter: each value the user enters is written into the matching field of
 * that parameter, and the row's localized display name picks the field.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

/// <summary>
/// Model for setting up post-processing parameters
/// </summary>
public class ParameterSetupModel : MvxNotifyPropertyChanged
{
    /// <summary>
    /// Resolved from the IoC container when the row is created, so each row relies on a registered
    /// text provider instead of taking one as an argument.
    /// </summary>
    private readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
    private string _name;
    private object _value;

    public PostProcessingParameter Parameter { get; set; }
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public object Value
    {
        get => _value;
        set
        {
            SetProperty(ref _value, value);

            // Branches compare Name with localized display text, so a row only updates its
            // parameter if its Name was set from the same text provider and the same text keys; a
            // name that matches no branch stores the value without touching Parameter.
            if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterParameter")))
            {
                Parameter.ParameterName = (string)value;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterDifferenceParameter")))
            {
                Parameter.DifferenceParameterName = (string)value;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterTime")))
            {
                Parameter.Time = (TimeSpan)value;
                // Stores the value read back from Parameter.Time a second time, so the bound value
                // matches what the parameter actually holds after assignment.
                SetProperty(ref _value, Parameter.Time);
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterType")))
            {
                Parameter.PostProcessingParameterType = (PostProcessingTypes)value;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "SynchronizeWithMidnight")))
            {
                Parameter.SynchronizeWithMidnight = (bool)value;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterPercentile")))
            {
                // Drops the last two characters of the value's text before parsing, so a value
                // displayed as "90 %" gives a Percentile of 90.
                Parameter.Percentile = double.Parse(value.ToString().Substring(0, value.ToString().Length - 2));
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterDayStart")))
            {
                // Lden start times are stored as whole seconds since midnight: a TimeSpan of 07:00
                // becomes 25200, and any fractional second is cut off by the int cast.
                Parameter.LdenDayStart = (int)((TimeSpan)value).TotalSeconds;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterEveningStart")))
            {
                Parameter.LdenEveningStart = (int)((TimeSpan)value).TotalSeconds;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterNightStart")))
            {
                Parameter.LdenNightStart = (int)((TimeSpan)value).TotalSeconds;
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterEveningPenalty")))
            {
                // The penalty is parsed from the value's text, so both numeric and string inputs
                // are accepted as long as they parse as a double.
                Parameter.LdenEveningPenalty = double.Parse(value.ToString());
            }
            else if (Name.Equals(_textProvider.GetText("", "", "PostProcessingParameterNightPenalty")))
            {
                Parameter.LdenNightPenalty = double.Parse(value.ToString());
            }
        }
    }
}

/// <summary>
/// View model for the post-processing settings
/// </summary>
public class PostProcessingViewModel : BaseViewModel
{
    private readonly IProjectService _projectService;
    private readonly IMvxNavigationService _navigationService;
    /// <summary>
    /// Static, so every instance shares one collection; each constructor replaces it, and the
    /// static accessor below then exposes the list of the most recently created instance.
    /// </summary>
    private static MvxObservableCollection<PostProcessingParameter> _postProcessingParameters = new();

    public MvxObservableCollection<PostProcessingParameter> PostProcessingParameters => _postProcessingParameters;
    public static IList<PostProcessingParameter> PostProcessingParametersStatic => _postProcessingParameters;

    private MvxCommand _addCommand;
    private MvxCommand<PostProcessingParameter> _navigateToSelectTypeCommand;
    private MvxCommand<PostProcessingParameter> _deleteCommand;

    public MvxCommand AddCommand => _addCommand ?? (_addCommand = new MvxCommand(Add));
    public IMvxCommand NavigateToSelectTypeCommand => _navigateToSelectTypeCommand ?? (_navigateToSelectTypeCommand = new MvxCommand<PostProcessingParameter>((item) => NavigateToSelectType(item)));
    /// <summary>
    /// Removes the item only from this in-memory list; the project keeps it until ViewDisappeared
    /// writes the list back.
    /// </summary>
    public IMvxCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new MvxCommand<PostProcessingParameter>((item) => PostProcessingParameters?.Remove(item)));

    /// <summary>
    /// Initalizes a new instance of <see cref="PostProcessingViewModel"/>
    /// </summary>
    public PostProcessingViewModel(IMvxTextProvider textProvider, IProjectService projectService, IMvxNavigationService navigationService) : base(textProvider)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        Name = textProvider?.GetText("", "", "PostProcessing");

        // Starts from an empty list on each construction, so entries left from an earlier instance
        // are discarded before the project's saved parameters are copied in.
        _postProcessingParameters = new MvxObservableCollection<PostProcessingParameter>();
        // To be safe the post-processing parameters are completely new objects and must not reference the ones in the current project.
        List<PostProcessingParameter> postProcessingParameters = projectService.CurrentProject.ReadPostProcessingParametersSettings();
        foreach (PostProcessingParameter item in postProcessingParameters)
        {
            PostProcessingParameters.Add(new PostProcessingParameter()
            {
                PostProcessingParameterType = item.PostProcessingParameterType,
                ParameterName = item.ParameterName,
                ParameterInternalName = item.ParameterInternalName,
                Time = item.Time,
                Percentile = item.Percentile,
                DifferenceParameterName = item.DifferenceParameterName,
                DifferenceParameterInternalName = item.DifferenceParameterInternalName,
                SynchronizeWithMidnight = item.SynchronizeWithMidnight,
                LdenDayStart = item.LdenDayStart,
                LdenEveningStart = item.LdenEveningStart,
                LdenNightStart = item.LdenNightStart,
                LdenEveningPenalty = item.LdenEveningPenalty,
                LdenNightPenalty = item.LdenNightPenalty
            });
        }
    }

    /// <summary>
    /// Persists the edited list each time the view disappears, but only when the project service is
    /// an EnvProjectService; with any other implementation, changes stay in memory.
    /// </summary>
    public override void ViewDisappeared()
    {
        if (_projectService is EnvProjectService project)
        {
            project.SetAndUploadCurrentProjectPostProcessingParameters(PostProcessingParameters.ToList());
        }
        base.ViewDisappeared();
    }

    /// <summary>
    /// Navigates to the details page of the given parameter
    /// </summary>
    /// <param name="item"></param>
    private void NavigateToSelectType(PostProcessingParameter item)
    {
        // The details page receives only the parameter's name and ID and looks up the entry
        // itself.
        _navigationService.Navigate<PostProcessingDetailsViewModel, PostProcessingDetailsViewModelPrepareData>(new PostProcessingDetailsViewModelPrepareData()
        {
            ParameterName = item.Name,
            Id = item.ID
        });
    }

    /// <summary>
    /// Navigates to the details page to add a new parameter without an id
    /// </summary>
    private void Add()
    {
        string name = TextProvider.GetText("", "", "AddParameter");
        // An empty Id tells the details page to create a new parameter, with the localized
        // "AddParameter" text as its initial name.
        _navigationService.Navigate<PostProcessingDetailsViewModel, PostProcessingDetailsViewModelPrepareData>(new PostProcessingDetailsViewModelPrepareData()
        {
            ParameterName = name,
            Id = String.Empty
        });
    }
}
