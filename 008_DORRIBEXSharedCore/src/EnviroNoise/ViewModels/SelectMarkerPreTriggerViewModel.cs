/*
 * Lets the user edit a marker pre-trigger value and hands it back by messenger. Prepare seeds
 * PreTrigger from the caller's data and the view binds to it. SaveValueAndNavigateBack publishes a
 * clamped value before closing, while NavigateBack closes without publishing.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectMarkerPreTriggerViewModel : BaseViewModel<SelectMarkerPreTriggerViewModelPrepareData>
{
    #region members
    private readonly IMvxNavigationService _navigationService;
    private readonly IMvxMessenger _messenger;
    private int _preTrigger;
    private string _description;
    #endregion
    
    public int PreTrigger
    {
        get => _preTrigger;
        set => SetProperty(ref _preTrigger, value, nameof(PreTrigger));
    }
    
    public SelectMarkerPreTriggerViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IMvxNavigationService navigationService) : base(textProvider)
    {
        _navigationService = navigationService;
        _messenger = messenger;
        Name = TextProvider.GetText("General", "EnviroNoise", "PreTrigger");
        Description = TextProvider.GetText("General", "EnviroNoise", "PreTriggerDescription");
    }
    public override void Prepare(SelectMarkerPreTriggerViewModelPrepareData parameter)
    {
        // A null parameter leaves PreTrigger at 0. The prepared value is not clamped here, only on
        // save.
        if(parameter != null) PreTrigger = parameter.PreTrigger;
    }
    
    #region functions
    
    public void SaveValueAndNavigateBack()
    {
        const int maxVal = 60;
        // Clamps to 0..60 before publishing: for example, 75 becomes 60, -5 becomes 0 and 30 stays
        // 30.
        _messenger.Publish(new MarkerPreTriggerMessage(this, PreTrigger > maxVal ? maxVal : PreTrigger < 0 ? 0 : PreTrigger));
        _navigationService.Close(this);
    }
    
    /// <summary>
    /// Closes without sending a message, so an edited value never reaches subscribers.
    /// </summary>
    public void NavigateBack()
    {
        _navigationService.Close(this);
    }
    #endregion
    
    #region properties
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value, nameof(Description));
    }

    #endregion
}
