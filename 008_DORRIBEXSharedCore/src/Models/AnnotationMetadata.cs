/*
 * Plain data for an annotation's saved metadata, shaped for XmlSerializer: Duration is excluded
 * from the XML, and its text form DurationString is what gets stored.
 */
using System;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Models
{
    public class AnnotationMetadata
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Uncertainty { get; set; }

        public AnnotationType Type { get; set; }

        public string File { get; set; }

        public DateTime CreationDate { get; set; }

        public double Version { get; set; } = 0f;

        public DateTime ProfileTime { get; set; } = DateTime.MinValue;

        [XmlIgnore]
        public TimeSpan Duration
        {
            get
            {
                // Null and empty text both mean no duration; any other text goes through
                // TimeSpan.Parse, so "00:01:30" gives 90 seconds and malformed text throws.
                if (DurationString == null)
                    return TimeSpan.Zero;
                return DurationString == String.Empty ? TimeSpan.Zero : TimeSpan.Parse(DurationString);
            }
        }

        public string DurationString { get; set; }

        public string DestinationOnDorribex { get; set; }
    }
}
