/*
 * Shows the marker service's markers plus a trailing None entry. When one is tapped, it publishes
 * that marker in a MarkerSelectionMessage and closes itself. The highlighted entry comes from the
 * static SelectedParameter, which is shared by every instance and is not set anywhere in this
 * class.
 */
using System.Drawing;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectMarkerViewModel : BaseViewModel
{
    #region members
    
    private readonly IMvxMessenger _messenger;
    private readonly IMvxNavigationService _navigationService;
    private MvxCommand<Marker> _markerChosenCommand;
    #endregion
    
    public MvxObservableCollection<Marker> Markers { get; }
    
    public static string SelectedParameter { get; set; }
    
    public string SelectedMarker => SelectedParameter;
    
    public SelectMarkerViewModel(IMvxTextProvider textProvider, IMarkerService markerService, IMvxMessenger messenger, IMvxNavigationService navigationService) : base(textProvider)
    {
        Name = GetText("Marker");
        _messenger = messenger;
        _navigationService = navigationService;
        if (markerService != null) 
            Markers = new MvxObservableCollection<Marker>(markerService.Markers);
        // None is a placeholder Marker carrying only a localized name and a white brush, so
        // choosing it publishes that object rather than null.
        Markers.Add(new Marker { Name = GetText("None"), MarkerBrush = Color.White});
    }
    
    /// <summary>
    /// Created on first read and reused afterwards, so every binding gets the same command
    /// instance.
    /// </summary>
    public ICommand MarkerChosenCommand => _markerChosenCommand
        ??= new MvxCommand<Marker>(MarkerChosen);

    private void MarkerChosen(Marker marker)
    {
        _messenger.Publish(new MarkerSelectionMessage(this, marker));
        _navigationService.Close(this);
    }
}
