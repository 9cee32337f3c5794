/*
 * Bindable row for a list view describing one measurement: readings, instrument, transducer,
 * calibration and timing details, mostly held as display strings. The text fields plus EndDateTime
 * and ElapsedTime go through MvvmCross SetProperty, which stores the value and raises
 * PropertyChanged only when it differs from the current one. A bound view therefore refreshes when
 * these are updated later. ID, StartDateTime, Room, Partition, ReUsed, MeasurementType, Position
 * and SerialBand are plain auto-properties that raise no notification, so the view does not see a
 * change to them made after binding.
 */
using System;

using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.Models
{
    public class MeasurementListItem: MvxNotifyPropertyChanged
    {
        #region fields

        /// <summary>
        /// Levels are kept as already formatted text; no numeric value is held or converted here.
        /// </summary>
        private string _totalLevel;

        private string _cursorLevel;
        
        private string _serialNumber;

        private string _instrumentType;

        private string _instrumentDescription;

        private string _instrumentVersion;

        private string _instrumentSoftwareType;

        private string _instrumentSoftwareDescription;

        private string _instrumentSoftwareVersion;

        private string _transducerType;

        private string _transducerSerialNumber;

        private string _soundField;

        private string _calibrationDate;

        private string _calibrationSensitivity;

        private string _highPassFilter;

        private string _windscreen;

        private DateTime _endDateTime;

        private TimeSpan _elapsedTime;

        #endregion fields

        #region Properties

        /// <summary>
        /// SetProperty returns false and raises nothing when the same string is assigned again:
        /// setting "54.2" twice notifies once.
        /// </summary>
        public string TotalLevel
        {
            get => _totalLevel;
            set => SetProperty(ref _totalLevel, value);
        }

        public string CursorLevel
        {
            get => _cursorLevel;
            set => SetProperty(ref _cursorLevel, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set => SetProperty(ref _serialNumber, value);
        }

        public string InstrumentType
        {
            get => _instrumentType;
            set => SetProperty(ref _instrumentType, value);
        }

        public string InstrumentDescription
        {
            get => _instrumentDescription;
            set => SetProperty(ref _instrumentDescription, value);
        }

        public string InstrumentVersion
        {
            get => _instrumentVersion;
            set => SetProperty(ref _instrumentVersion, value);
        }

        public string InstrumentSoftwareType
        {
            get => _instrumentSoftwareType;
            set => SetProperty(ref _instrumentSoftwareType, value);
        }

        public string InstrumentSoftwareDescription
        {
            get => _instrumentSoftwareDescription;
            set => SetProperty(ref _instrumentSoftwareDescription, value);
        }

        public string InstrumentSoftwareVersion
        {
            get => _instrumentSoftwareVersion;
            set => SetProperty(ref _instrumentSoftwareVersion, value);
        }

        public string TransducerType
        {
            get => _transducerType;
            set => SetProperty(ref _transducerType, value);
        }

        public string TransducerSerialNumber
        {
            get => _transducerSerialNumber;
            set => SetProperty(ref _transducerSerialNumber, value);
        }

        public string SoundField
        {
            get => _soundField;
            set => SetProperty(ref _soundField, value);
        }

        public string CalibrationDate
        {
            get => _calibrationDate;
            set => SetProperty(ref _calibrationDate, value);
        }

        public string CalibrationSensitivity
        {
            get => _calibrationSensitivity;
            set => SetProperty(ref _calibrationSensitivity, value);
        }

        /// <summary>
        /// The public name is HighpassFilter while the backing field is _highPassFilter; bindings
        /// must use the property's spelling.
        /// </summary>
        public string HighpassFilter
        {
            get => _highPassFilter;
            set => SetProperty(ref _highPassFilter, value);
        }

        public string Windscreen
        {
            get => _windscreen;
            set => SetProperty(ref _windscreen, value);
        }

        public int ID { get; set; }

        /// <summary>
        /// Unlike EndDateTime, the start time raises no change notification.
        /// </summary>
        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime
        {
            get => _endDateTime;
            set => SetProperty(ref _endDateTime, value);
        }

        /// <summary>
        /// Stored as given; nothing here derives it from StartDateTime and EndDateTime, so callers
        /// keep the three consistent.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get => _elapsedTime;
            set => SetProperty(ref _elapsedTime, value);
        }

        public string Room { get; set; }

        public string Partition { get; set; }

        public string ReUsed { get; set; }

        public string MeasurementType { get; set; }

        public string Position { get; set; }

        public string SerialBand { get; set; }

        #endregion Properties
    }
}
