/*
 * Holds a settable current location and computes a distance between two GeoCoordinate values.
 */
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IGeocoderService
    {
        GeoCoordinate CurrentLocation { get; set; }
        double Distance(GeoCoordinate c1, GeoCoordinate c2);
    }
}
