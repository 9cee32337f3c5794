/*
 * Converts between degrees and radians and turns kilometres into degrees of latitude or longitude
 * on a sphere of radius EarthRadius.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public static class GeoCoordinateExtensions
    {
        private const double EarthRadius = 6361;

        public static double DegreesToRadians(this double degrees) => degrees * (Math.PI / 180);
        public static double RadiansToDegrees(this double radians) => radians * (180 / Math.PI);

        public static double KmToLongitudeDegrees(this double km, double atLatitude)
        {
            // Longitude circles shrink by cos(latitude). For example, 1 km is about 0.009 degrees
            // of latitude, and at 60 degrees latitude about 0.018 degrees of longitude.
            var radiusAtLatitude = EarthRadius * Math.Cos(DegreesToRadians(atLatitude));
            return RadiansToDegrees(km / radiusAtLatitude);
        }

        public static double KmToLatitudeDegrees(this double km)
        {
            return RadiansToDegrees(km / EarthRadius);
        }
    }
}
