using System.Threading;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.ViewModels;
using MvvmCross;
using System;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// One voice, video, text or photo note with its file paths, its upload and download flags, and
    /// how it is linked to a measurement.
    /// </summary>
    public class Annotation : MvxNotifyPropertyChanged
    {
        private ISaveAndLoad _saveAndLoad;
        private AnnotationStatus _status;
        private TimeSpan _duration;
        /// <summary>
        /// Resolved lazily so that an annotation can be deserialised before the IoC container is
        /// ready.
        /// </summary>
        private ISaveAndLoad SaveAndLoad => _saveAndLoad ?? (_saveAndLoad = Mvx.IoCProvider.Resolve<ISaveAndLoad>());

        /// <summary>
        /// The id of the measurement
        /// </summary>
        public Guid ParentId { get; set; }

        /// <summary>
        /// The id of the annotation
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The name of the annotation, in case we need it
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The type of annotation (Voice/Video/Text/Photo)
        /// </summary>
        public AnnotationType Type { get; set; }

        /// <summary>
        /// The uploaded or downloaded local path
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The local path to the source on the DORRIBEX
        /// </summary>
        public string ValueOnDORRIBEX { get; set; }

        /// <summary>
        /// Whether the Sample has been uploaded
        /// </summary>
        public bool Uploaded { get; set; }

        /// <summary>
        /// Whether or not the annotation has been downloaded
        /// </summary>
        public bool Downloaded { get; set; }

        /// <summary>
        /// The saved file for the measurement
        /// </summary>
        public string AnnotationMetaDataFilePath { get; set; }

        /// <summary>
        /// The local path to the destination on the SLM
        /// </summary>
        public string DestinationOnSLM { get; set; }

        /// <summary>
        /// The Status
        /// </summary>
        public AnnotationStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value);
                // DetailText depends on Status, so the UI must be told to refresh it as well.
                RaisePropertyChanged(nameof(DetailText));
            }
        }

        /// <summary>
        /// Whether the annotation was made while disconnected
        /// </summary>
        public bool MadeWhileDisconnected { get; set; }

        /// <summary>
        /// Whether the annotation is from the currently opened measurement, or from other measurements
        /// If true, the attach to measurement button will be non-enabled
        /// </summary>
        public bool FromOtherMeasurements { get; set; }

        /// <summary>
        /// Annotation state
        /// </summary>
        public AnnotationState LinkState { get; set; }

        /// <summary>
        /// Enum to describing state
        /// </summary>
        public enum AnnotationState
        {
            Pending, //video/audio/photo with location annotation pending to be made
            UnAttached, //annotation that has been made
            Attached, //annotation that is attached to a measurement
            OutOfDate //names the WPF apps use
        }

        /// <summary>
        /// The location of the annotation
        /// </summary>
        public GeoCoordinate Location { get; set; }

        /// <summary>
        /// Cancellation token source for recording
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Validate if ids are Guid.Empty or not.
        /// </summary>
        /// <returns>true if ids are Guid.Empty otherwise false.</returns>
        public bool ValidateIds()
        {
            return this.Id != Guid.Empty && this.ParentId != Guid.Empty;
        }

        public TimeSpan Duration
        {
            // Zero ticks means not yet known, so the duration is read from the file at most once
            // while it stays non-zero. A file that really has zero length is read again on every
            // access.
            get
            {
                if (_duration.Ticks == 0)
                    _duration = SaveAndLoad.WavFileDuration(this.File);
                return _duration;
            }
            set => _duration = value;
        }

        public string DetailText
        {
            get
            {
                // Detail text is shown only in these four states; every other state returns an
                // empty string.
                if (Status != AnnotationStatus.None &&
                    Status != AnnotationStatus.SLMLocally &&
                    Status != AnnotationStatus.CanAttachLocally &&
                    Status != AnnotationStatus.Uploading) return "";

                switch (Type)
                {
                    case AnnotationType.Voice:
                    case AnnotationType.Video:
                        // Formats as hours, minutes and seconds plus a trailing space, for example
                        // "00:01:05 ".
                        return this.Duration.ToString("hh\\:mm\\:ss") + " ";
                    case AnnotationType.Text:
                    {
                        // Opens the file on every read of the property. A missing file throws
                        // rather than returning an empty string.
                        using var file = new System.IO.StreamReader(this.File);
                        // Returns the first non-empty line of the text note, or an empty string if
                        // every line is empty.
                        while (file.ReadLine() is { } line)
                        {
                            if (line != "")
                                return line;
                        }
                        return "";
                    }
                    default:
                        return "";
                }
            }
        }

        public string FormatTimeString => FormatTime(Time);

        public string File => Value;

        public string FileonDORRIBEX => ValueOnDORRIBEX;

        public string AnnotationName => FormatTime(Time);

        public DateTime Time { get; set; } = DateTime.Now;

        public DateTime ProfileTime { get; set; } = DateTime.MinValue;

        public string FormatTime(DateTime time)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // "g" gives the short date and short time in the current culture.
            return time.ToString("g", culture.DateTimeFormat);
        }

        public string SlmSerialNumber { get; set; }
    }
}
