using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models.Settings;
using System;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// An object representing an SPC result value. May be a single value, or an element of a spectrum. This object is primarily used to draw the chart
    /// </summary>
    public class SPCResultValue
    {
        /// <summary>
        /// The Axis Descriptor, which describes what the X-Axis will show and how it should be displayed (and what the values represent)
        /// For Spectrum Values, this will be set
        /// However, for Single Values, when drawing the table, this is null
        /// </summary>
        public AxisDescriptor AxisDescriptor { get; set; }
        /// <summary>
        /// The Parameter Name of the SPCResult
        /// </summary>
        public string ParameterName { get; set; }
        /// <summary>
        /// The Locally Defined Name of the SPCResult
        /// </summary>
        public string LocalName { get; set; }
        /// <summary>
        /// The Date and Time the SPC Result was Recorded.
        /// </summary>
        public DateTimeOffset MeasurementTime { get; set; }
        /// <summary>
        /// The Calculated "Value" of the SPC Result.
        /// For Spectrum parameters, an individual value from a Spectrum will be saved as a SPCResultValue with this setting
        /// </summary>
        public float Value { get; set; }
        /// <summary>
        /// The SPC Source Number the Result was recorded for
        /// </summary>
        public int SourceNumber { get; set; }
        /// <summary>
        /// The SPC Position Number the Result was recorded for
        /// </summary>
        public int PositionNumber { get; set; }
        /// <summary>
        /// The Serial Number of the instrument the Result was recorded on.
        /// </summary>
        public string Instrument { get; set; }
        /// <summary>
        /// The Original Value of a parameter before a "Manual Edit" (Edits that have a value of ".5" as the 3rd unknown value) of the Status
        /// </summary>
        public float OriginalValue { get; set; }
        /// <summary>
        /// The 4-Digit Status of the Parameter (read from the XML)
        /// </summary>
        public long Status { get; set; }
    }
}
