/*
 * Stores a latitude/longitude pair in degrees with an uncertainty, formats it with invariant
 * culture, and finds the great-circle midpoint to another point on a sphere.
 */
using System;
using System.Globalization;

namespace DORRIBEX.Shared.Core.Models
{
    public class GeoCoordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Uncertainty { get; set; }
        public string Location => Latitude.ToString(CultureInfo.InvariantCulture) + ", " + Longitude.ToString(CultureInfo.InvariantCulture);

        public GeoCoordinate MidPoint(GeoCoordinate c2)
        {
            var lat1 = this.Latitude.DegreesToRadians();
            var lat2 = c2.Latitude.DegreesToRadians();
            var lon1 = this.Longitude.DegreesToRadians();
            var lon2 = c2.Longitude.DegreesToRadians();

            var dLon = lon2 - lon1;

            var x = Math.Cos(lat2) * Math.Cos(dLon);
            var y = Math.Cos(lat2) * Math.Sin(dLon);

            // Example: (0, 0) and (0, 90) give x = 0 and y = 1, so lat3 = atan2(0, √2) = 0 and
            // lon3 = 0 + 45 = 45 degrees. Uncertainty is not carried into the result.
            var lat3 = Math.Atan2(Math.Sin(lat1) + Math.Sin(lat2), Math.Sqrt((Math.Cos(lat1) + x) * (Math.Cos(lat1) + x) + y * y));
            var lon3 = lon1.RadiansToDegrees() + Math.Atan2(y, Math.Cos(lat1) + x).RadiansToDegrees();

            return new GeoCoordinate() { Latitude = lat3.RadiansToDegrees(), Longitude = lon3 };
        }
    }
}
