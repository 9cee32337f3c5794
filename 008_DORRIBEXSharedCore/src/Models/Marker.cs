/*
 * Describes a named, colored time span with a type, optional sub-markers, the last data requests,
 * and a link to the Measurement it was added to. Start and end go through a switch: while Edit is
 * true they read and write separate Edit values and leave the committed times untouched.
 * Newtonsoft.Json writes only Version, MarkerType, Name, MarkerBrushStr and PreTrigger, because
 * every other property, times and Id included, is JsonIgnore'd. The color travels as
 * MarkerBrushStr text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models
{
    [DebuggerDisplay("{Name} {MarkerType} - Start: {StartTime.ToString()} End: {EndTime.ToString()}")]
    public class Marker : MvxNotifyPropertyChanged
    {
        public int Version { get; set; } = 1;

        [JsonIgnore]
        public TimeSpan ElapsedTime { get; set; } = TimeSpan.Zero;

        public BKMarkerType MarkerType { get; set; } = BKMarkerType.None;

        /// <summary>
        /// A fresh Guid for each instance, and not serialized, so a marker read back from JSON gets
        /// a new Id.
        /// </summary>
        [JsonIgnore]
		public Guid Id { get; } = Guid.NewGuid();

		/// <summary>
		/// Not serialized, so nested markers do not survive a JSON round trip.
		/// </summary>
		[JsonIgnore]
		public List<Marker> SubMarkers { get; set; } = new List<Marker>();

        private DateTimeOffset _startDateTimeOffset;
        private string _instrument;
        private string _name;
        private Color _markerBrush;
        private string _header;
        /// <summary>
        /// End defaults to DateTimeOffset.MaxValue, so a new marker reads as open-ended until an
        /// end is set. The start stays at DateTimeOffset's default value.
        /// </summary>
        private DateTimeOffset _endDateTimeOffset = DateTimeOffset.MaxValue;

		/// <summary>
		/// type is parsed into BKMarkerType, and text that fails to parse falls back to Misc; the
		/// parameterless constructor leaves None. color goes through GeneralHelper.ToColor with ','
		/// as separator.
		/// </summary>
		public Marker(string instrument, string name, string type, string color, string header = "", int preTrigger = 0)
        {
            this.Instrument = instrument;
            this.Name = name;
		    bool success = Enum.TryParse(type, out BKMarkerType markerType);
			MarkerType = success ? markerType : BKMarkerType.Misc;
            MarkerBrush = GeneralHelper.ToColor(color, ',');
			this.PreTrigger = preTrigger;
        }
	    public Marker() { }

        private Measurement _measurement;

        /// <summary>
        /// The measurement the marker was added to (set by Measurement.AddMarker/AddMarkerRange), or null.
        /// </summary>
        public Measurement GetMeasurement() => _measurement;

        internal void SetMeasurement(Measurement measurement) => _measurement = measurement;

        /// <summary>
        /// Seconds from the start of its measurement to the marker's start: 0 for a marker at the
        /// measurement's start, NaN while the marker belongs to no measurement.
        /// </summary>
        [JsonIgnore]
        public double StartOffset => _measurement == null ? double.NaN : (StartDateTimeOffset - _measurement.StartDateTimeOffset).TotalSeconds;

        /// <summary>
        /// With Edit on, reads and writes go to StartDateTimeOffsetEdit. Turning Edit on copies
        /// nothing, so the Edit value is returned even if it was never assigned. Neither branch
        /// raises PropertyChanged.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset StartDateTimeOffset
        {
            get { return Edit ? StartDateTimeOffsetEdit : _startDateTimeOffset; }
            set
            {
                if (Edit)
                    StartDateTimeOffsetEdit = value;
                else
                  _startDateTimeOffset = value;
            }
        }

        /// <summary>
        /// Same switch as the start: with Edit on, the committed end is hidden and kept as it was.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset EndDateTimeOffset
        {
            get
            {
                return Edit ? EndDateTimeOffsetEdit : _endDateTimeOffset;
            }
            set
            {
                if (Edit)
                    EndDateTimeOffsetEdit = value;
                else
                    _endDateTimeOffset = value;
            }
        }

        /// <summary>
        /// DateTime drops the offset and returns the clock time with Kind Unspecified.
        /// </summary>
        [JsonIgnore]
        public DateTime StartTime => StartDateTimeOffset.DateTime;
        [JsonIgnore]
        public DateTime EndTime => EndDateTimeOffset.DateTime;

        [JsonIgnore]
        public string Instrument
        {
            get { return _instrument; }
            set { SetProperty(ref _instrument, value); }
        }

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        [JsonIgnore]
        public Color MarkerBrush
        {
			// An unset color (Color.IsEmpty, which is the default) falls back to
			// GeneralHelper.ToColor(MarkerType), so a marker with no explicit color still gets one
			// from its type.
			get { return _markerBrush.IsEmpty ? GeneralHelper.ToColor(MarkerType) : _markerBrush; }
            set { SetProperty(ref _markerBrush, value); }
        }

		/// <summary>
		/// The serialized form of the color, since MarkerBrush itself is JsonIgnore'd. The getter
		/// writes the effective color, fallback included, and the setter parses with the same ','
		/// separator the constructor uses.
		/// </summary>
		public string MarkerBrushStr
		{
		    get
		    {
				return GeneralHelper.ToRgbString(MarkerBrush);
			}
		    set
		    {
				MarkerBrush = GeneralHelper.ToColor(value, ',');
		    }
		}

        [JsonIgnore]
        public string Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        [JsonIgnore]
		public List<RangeFunction> RangeFunctions { get; set; }

        [JsonIgnore]
        public bool IsActive { get; set; } = false;

        [JsonIgnore]
        public DateTimeOffset StartDateTimeOffsetEdit { get; set; }

        [JsonIgnore]
        public DateTimeOffset EndDateTimeOffsetEdit { get; set; }

        [JsonIgnore]
        public bool Edit { get; set; } = false;

        [JsonIgnore]
        public DataRequest LastMarkerDataRequest { get; set; }

        [JsonIgnore]
        public DataRequest LastGraphDataRequest { get; set; }

        [JsonIgnore]
        public string Description { get; set; }

        [JsonIgnore]
        public bool Calculated { get; set; } = false;

		public int PreTrigger { get; set; }

        [JsonIgnore]
        public DateTimeOffset StartDateTimeOffsetHighRes { get; set; }

        [JsonIgnore]
        public DateTimeOffset EndDateTimeOffsetHighRes { get; set; }
	}
}
