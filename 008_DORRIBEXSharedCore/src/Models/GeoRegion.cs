/*
 * Describes a circle by center coordinate and radius, and measures how much two such circles
 * overlap. Intersects treats latitude and longitude as flat x/y values, so the center distance is
 * a plain Euclidean one in coordinate units, and Radius is compared with it directly.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class GeoRegion
    {
        public GeoCoordinate Center { get; set; }

        public double Radius { get; set; }

        /// <summary>
        /// Checks if this region intersects with <paramref name="otherRegion"/>
        /// </summary>
        /// <returns>The amount of area this region and <paramref name="otherRegion"/> intersects</returns>
        // ReSharper disable once UnusedMember.Global
        public double Intersects(GeoRegion otherRegion)
        {
            if (Center == null) throw new InvalidOperationException("Center is not set");
            if(otherRegion == null) throw new ArgumentNullException(nameof(otherRegion));
            if (otherRegion.Center == null) throw new ArgumentNullException(nameof(Center));


            //http://mathworld.wolfram.com/Circle-CircleIntersection.html

            var d = Math.Sqrt(Math.Pow(Center.Longitude - otherRegion.Center.Longitude, 2) + Math.Pow(Center.Latitude - otherRegion.Center.Latitude, 2));
            var dSquared = Math.Pow(d, 2);

            var r1Squared = Math.Pow(Radius, 2);
            var r2Squared = Math.Pow(otherRegion.Radius, 2);


            // separated
            if (d > otherRegion.Radius + Radius) return 0;

            // Fully contained
            if (d <= Math.Abs(Radius - otherRegion.Radius))
            {
                // Containment returns the smaller circle's full area. Radii 3 and 1 with centers 1
                // apart give 1 <= 2, so the result is π·1² ≈ 3.14; equal circles sharing a center
                // also land here.
                if (Radius >= otherRegion.Radius) return Math.PI * r2Squared;
                return Math.PI * r1Squared;
            }

            // Law of cosines gives each half-angle, doubled into the central angle. Radii 1 and 1
            // at distance 1 give acos(0.5)·2 ≈ 2.094, and each segment is (2.094 − sin 2.094)/2 ≈
            // 0.614, for a total of ≈ 1.228.
            var phi1 = Math.Acos((dSquared + r1Squared - r2Squared) / (2 * Radius * d)) * 2;
            var phi2 = Math.Acos((dSquared + r2Squared - r1Squared) / (2 * otherRegion.Radius * d)) * 2;

            var r1Sector = (phi1 * r1Squared) / 2 - r1Squared * Math.Sin(phi1) / 2;
            var r2Sector = (phi2 * r2Squared) / 2 - r2Squared * Math.Sin(phi2) / 2;

            var area = r1Sector + r2Sector;

            // An Acos argument just outside [-1, 1], as rounding near tangency can give, yields
            // NaN, which is reported as 0.
            return double.IsNaN(area) ? 0 : area;
        }
    }
}
