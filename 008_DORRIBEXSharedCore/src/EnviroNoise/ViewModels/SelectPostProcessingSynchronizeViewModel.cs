/*
 * Lets the user switch midnight synchronization of post-processing on or off, working in localized
 * text throughout. Prepare copies the caller's string into SelectedSynchronize, and the view picks
 * between the localized On and Off entries. ViewDisappeared turns the choice into a bool and
 * publishes it, so every exit from the view sends a PostProcessingSynchronizeMessage.
 */
using System.Collections.ObjectModel;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectPostProcessingSynchronizeViewModelPrepareData
{ 
    public string PostProcessingSynchronize { get; set; }
}

public class SelectPostProcessingSynchronizeViewModel : BaseViewModel<SelectPostProcessingSynchronizeViewModelPrepareData>
{
    private readonly IMvxMessenger _messenger;
    
    #region members
    
    private string _selectedSynchronize;
    private string _description;
    #endregion
    
    public string SelectedSynchronize
    {
        get => _selectedSynchronize;
        set => SetProperty(ref _selectedSynchronize, value, nameof(SelectedSynchronize));
    }

    public ObservableCollection<string> PostProcessingSynchronizeTypes { get; }

    public SelectPostProcessingSynchronizeViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger) : base(textProvider)
    {
        _messenger = messenger;
        PostProcessingSynchronizeTypes = new ObservableCollection<string>
        {
            TextProvider.GetText("General", "General", "On"),
            TextProvider.GetText("General", "General", "Off")
        };
        Name = TextProvider.GetText("General", "EnviroNoise", "SynchronizeWithMidnight");
        Description = TextProvider.GetText("General", "EnviroNoise", "SynchronizeWithMidnightToolTip");
    }
    
    public override void ViewDisappeared()
    {
        // True only when the selection equals the current localized On text. Off, null or any
        // other string, such as an unlocalized value passed to Prepare, yields false.
        _messenger.Publish(new PostProcessingSynchronizeMessage(this, SelectedSynchronize == TextProvider.GetText("General", "General", "On")));
        base.ViewDisappeared();
    }
    
    public override void Prepare(SelectPostProcessingSynchronizeViewModelPrepareData parameter)
    {
        // Stored as given, with no check against the two list entries. A null parameter leaves
        // SelectedSynchronize null.
        if (parameter != null) SelectedSynchronize = parameter.PostProcessingSynchronize;
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value, nameof(Description));
    }
}
