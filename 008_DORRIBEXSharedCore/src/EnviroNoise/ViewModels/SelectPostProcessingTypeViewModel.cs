/*
 * Offers the post-processing parameter types for selection and reports the chosen one by messenger
 * when the view goes away. Prepare parses the caller's type name into SelectedType, and the view
 * binds it against PostProcessingTypes. ViewDisappeared publishes it, so any exit sends a
 * PostProcessingTypeMessage with the current value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectPostProcessingTypeViewModelPrepareData
{ 
    public string PostProcessingType { get; set; }
}

public class SelectPostProcessingTypeViewModel : BaseViewModel<SelectPostProcessingTypeViewModelPrepareData>
{
    #region members
    
    private readonly IMvxMessenger _messenger;
    private PostProcessingTypes _selectedType;
    private string _description;
    #endregion
    
    public PostProcessingTypes SelectedType
    {
        get => _selectedType;
        set => SetProperty(ref _selectedType, value, nameof(SelectedType));
    }

    /// <summary>
    /// This property shares its name with the enum type, which is why the constructor's filter
    /// names the enum by its full namespace.
    /// </summary>
    public ObservableCollection<PostProcessingTypes> PostProcessingTypes { get; }
    
    public SelectPostProcessingTypeViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger) : base(textProvider)
    {
        _messenger = messenger;
        // Every enum value up to Profile is offered; the later members are the WPF apps' names.
        PostProcessingTypes = new ObservableCollection<PostProcessingTypes>(Enum.GetValues(typeof(PostProcessingTypes)).Cast<PostProcessingTypes>().Where(t => t <= DORRIBEX.Shared.Core.Models.PostProcessingTypes.Profile));
        Name = TextProvider.GetText("General", "EnviroNoise", "PostProcessingParameterType");
        Description = TextProvider.GetText("General", "EnviroNoise", "PostProcessingParameterTypeDescription");
    }
    public override void ViewDisappeared()
    {
        _messenger.Publish(new PostProcessingTypeMessage(this, SelectedType));
        base.ViewDisappeared();
    }
    
    public override void Prepare(SelectPostProcessingTypeViewModelPrepareData parameter)
    {
        // Enum.TryParse accepts case-matching member names and numeric strings, so "Profile"
        // parses to that member, while null or an unknown name falls back to the enum's zero
        // value. A null parameter leaves SelectedType untouched.
        if (parameter != null) SelectedType = Enum.TryParse<PostProcessingTypes>(parameter.PostProcessingType, out var val) ? val : default;
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value, nameof(Description));
    }
}
