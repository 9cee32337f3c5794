/*
 * Flat copy of a marker's name, type, colour string, pre-trigger and start and end times,
 * converted both ways by FromMarker and ToMarker. FromMarker writes the brush as an RGB string and
 * returns null for a null marker. ToMarker parses the colour with ',' as separator and sets start
 * and end only when they differ from DateTime.MinValue, which serves as "not set".
 */
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Helpers;
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class MarkerDefinition
    {
        public BKMarkerType MarkerType { get; set; } = BKMarkerType.None;

        /// <summary>
        /// DateTime.MinValue means no start time; ToMarker then leaves the marker's start
        /// untouched.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.MinValue;

        public DateTime EndTime { get; set; } = DateTime.MinValue;
        public MarkerDefinition()
        {
        }

        /// <summary>
        /// The name of the marker.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The color of the marker as an RGB string.
        /// </summary>
        public string Color { get; set; }

        public int PreTrigger { get; set; }


        #region Methods

        /// <summary>
        /// Create a MarkerDefinition from a Marker object.
        /// </summary>
        /// <param name="marker">The Marker.</param>
        public static MarkerDefinition FromMarker(Core.Models.Marker marker)
        {
            if (marker == null)
                return null;

            var md = new MarkerDefinition
            {
                Name = marker.Name,
                MarkerType = marker.MarkerType,
                Color = marker.MarkerBrush.ToRgbString(),
                PreTrigger = marker.PreTrigger,
                StartTime = marker.StartTime,
                EndTime = marker.EndTime,
            }; return md;
        }

        /// <summary>
        /// Create a Marker instance from this object.
        /// </summary>
        public Core.Models.Marker ToMarker()
        {
            Core.Models.Marker marker = new Core.Models.Marker
            {
                Name = Name,
                MarkerType = MarkerType,
                PreTrigger = PreTrigger
            };

            // A null or empty colour leaves the marker's default brush in place.
            if (!string.IsNullOrEmpty(Color))
                marker.MarkerBrush = Color.ToColor(',');
            
            if (StartTime != DateTime.MinValue)
            {
                // The time is relabelled as Unspecified kind so its clock reading is kept as-is
                // with a zero offset, and a Local kind cannot clash with that offset in the
                // constructor; the high-resolution start receives the same value.
                marker.StartDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(StartTime, DateTimeKind.Unspecified), TimeSpan.Zero);
                marker.StartDateTimeOffsetHighRes = marker.StartDateTimeOffset;
            }

            if (EndTime != DateTime.MinValue)
            {
                // Same handling as the start time, applied to the end.
                marker.EndDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(EndTime, DateTimeKind.Unspecified), TimeSpan.Zero);
                marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset;
            }

            return marker;
        }

        #endregion
    }
}
