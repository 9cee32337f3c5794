/*
 * Holds the current location for binding: assigning CurrentLocation stores it and raises a
 * property-changed notification, even when the value is unchanged.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
namespace DORRIBEX.Shared.WPF.Services;
public class GeocoderService : MvxNotifyPropertyChanged, IGeocoderService
{
    GeoCoordinate _currentLocation;
    public GeoCoordinate CurrentLocation
    {
        get => _currentLocation;
        set
        {
            _currentLocation = value;
            RaisePropertyChanged(nameof(CurrentLocation));
        }
    }

    public double Distance(GeoCoordinate c1, GeoCoordinate c2)
    {
        return 1;
    }
}
