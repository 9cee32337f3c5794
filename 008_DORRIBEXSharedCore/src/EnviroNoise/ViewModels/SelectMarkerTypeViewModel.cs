/*
 * Offers a pick list of marker types and reports the choice by messenger when the view goes away.
 * Prepare turns the caller's type name into SelectedType, and the view binds SelectedType against
 * MarkerTypes. ViewDisappeared then publishes it, so leaving the view by any route sends a
 * MarkerTypeMessage, even when nothing was changed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectMarkerTypeViewModelPrepareData
{
    public string MarkerType { get; set; }
}

public class SelectMarkerTypeViewModel : BaseViewModel<SelectMarkerTypeViewModelPrepareData>
{
    #region members
    
    private readonly IMvxMessenger _messenger;
    private BKMarkerType _selectedType;
    private string _description;
    #endregion
    
    public BKMarkerType SelectedType
    {
        get => _selectedType;
        set => SetProperty(ref _selectedType, value, nameof(SelectedType));
    }

    public ObservableCollection<BKMarkerType> MarkerTypes { get; }
    
    public SelectMarkerTypeViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger) : base(textProvider)
    {
        _messenger = messenger;
        // Only the types up to Misc are choices here; the later members are the WPF views' names.
        MarkerTypes = new ObservableCollection<BKMarkerType>(Enum.GetValues(typeof(BKMarkerType)).Cast<BKMarkerType>().Where(t => t <= BKMarkerType.Misc));
        // Total, TotalMinusExclude and Selection are taken out of the offered list. Remove on an
        // absent item just returns false, so this causes no error if the filter already dropped
        // one of them.
        MarkerTypes.Remove(BKMarkerType.Total);
        MarkerTypes.Remove(BKMarkerType.TotalMinusExclude);
        MarkerTypes.Remove(BKMarkerType.Selection);
        Name = TextProvider.GetText("General", "EnviroNoise", "Function");
        Description = TextProvider.GetText("General", "EnviroNoise", "MarkerTypeDescription");
    }
    public override void ViewDisappeared()
    {
        // SelectedType is published as it stands, so if Prepare got a null parameter the enum
        // default goes out.
        _messenger.Publish(new MarkerTypeMessage(this, SelectedType));
        base.ViewDisappeared();
    }
    
    public override void Prepare(SelectMarkerTypeViewModelPrepareData parameter)
    {
        // An unparsable or missing MarkerType string falls back to None; a null
        // parameter leaves SelectedType at the enum default instead.
        if (parameter != null) SelectedType = Enum.TryParse<BKMarkerType>(parameter.MarkerType, out var val) ? val : BKMarkerType.None;
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value, nameof(Description));
    }
}
