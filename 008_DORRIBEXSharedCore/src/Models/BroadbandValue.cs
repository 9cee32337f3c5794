/*
 * Holds one broadband reading (time, instrument, parameter, value, unit, weighting, colour and
 * marker) as a bindable MvvmCross object and turns it into display text. Setters go through
 * SetProperty, which raises a change for the property itself. Setters whose value feeds a computed
 * property (DisplayValue, DisplayName or DisplayColor) also raise that property, so bound views
 * re-read the text or colour. DisplayValue picks one of three converters held by each instance.
 * The choice depends on the IsWeather and IsCICStatus flags, the parameter name and
 * UseEngineeringUnit.
 */
using System;
using System.Linq;
using System.Text;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Color = System.Drawing.Color;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Converters;
using MvvmCross;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models
{
    public class BroadbandValue : MvxNotifyPropertyChanged
    {
        private DateTimeOffset _timestamp;
        private string _instrument;
        private string _parameterName;
        private float _value;
        private bool _addQuestionMark;
        private ParameterUnit _unit;
        private bool _isWeather;
        private bool _isCICStatus;

        private AcousticalWeightingType _weighting;

        private Color _color;
        private string _displayName;
        /// <summary>
        /// The converters are created once per instance and reused on every DisplayValue read. Each
        /// is called with Value and a conversion parameter that differs per branch: Unit, false or
        /// null.
        /// </summary>
        private readonly DBValueConverter _dBConverter = new DBValueConverter();
        private readonly WeatherValueConverter _weatherConverter = new WeatherValueConverter();
        private readonly CICStatusValueConverter _cICStatusConverter = new CICStatusValueConverter();
        private Marker _marker;
        private bool _useEngineeringUnit;

        public DateTimeOffset Timestamp
        {
            get => _timestamp;
            set => SetProperty(ref _timestamp, value);
        }

        public string Instrument
        {
            get => _instrument;
            set
            {
                SetProperty(ref _instrument, value);
                RaisePropertyChanged(() => DisplayName);
            }
        }

        public InstrumentIdentification InstrumentName { get; set; }

        public string ParameterName
        {
            get => _parameterName;
            set => SetProperty(ref _parameterName, value);
        }

        public float Value
        {
            get => _value;
            set
            {
                SetProperty(ref _value, value);
                // Value, AddQuestionMark, Unit, IsWeather, IsCICStatus and UseEngineeringUnit all
                // feed DisplayValue, so each of their setters raises it after its own change.
                RaisePropertyChanged(() => DisplayValue);
            }
        }

        public bool AddQuestionMark
        {
            get
            {
                return _addQuestionMark;
            }
            set
            {
                SetProperty(ref _addQuestionMark, value);
                RaisePropertyChanged(() => DisplayValue);
            }
        }

        public string DisplayValue
        {
            get
            {
                // Order matters: the weather and CIC flags win over the parameter name, and
                // _parameterName is read only when neither flag is set. A trailing "?" is added in
                // the weather, crest-factor and plain dB branches, but not for CIC status, "None"
                // or engineering units. In the engineering-unit branch, NaN or a value equal to
                // GeneralHelper.TodB100Float(-32768) shows as "--- " plus
                // UnitHelper.UnitVibration. Any other value is formatted with "0.#" and gets the
                // same unit.
                if (IsWeather)
                    return $"{_weatherConverter.Convert(Value, null, Unit, null)}" + (AddQuestionMark ? "?" : "");
                else if (IsCICStatus)
                    return $"{_cICStatusConverter.Convert((int)Value, null, null, null)}";
                else if (_parameterName == "None")
                    return string.Empty;
                else if (_parameterName.Contains("Crestfactor"))
                    return $"{_dBConverter.Convert(Value, null, false, null)}" + (AddQuestionMark ? "?" : "");
                else
                    return UseEngineeringUnit
                    ? (float.IsNaN(Value) || Value == Helpers.GeneralHelper.TodB100Float(-32768))
                                ? "--- " + Helpers.UnitHelper.UnitVibration
                                : Helpers.GeneralHelper.ToEngineeringUnitString(Value, "0.#") + " " + Helpers.UnitHelper.UnitVibration
                    : $"{_dBConverter.Convert(Value, null, null, null)}" + (AddQuestionMark ? "?" : "");

            }
        }

        public ParameterUnit Unit
        {
            get => _unit;
            set
            {
                SetProperty(ref _unit, value);
                RaisePropertyChanged(() => DisplayValue);
            }
        }

        public bool IsWeather
        {
            get => _isWeather;
            set
            {
                SetProperty(ref _isWeather, value);
                RaisePropertyChanged(() => DisplayValue);
            }
        }
        public bool IsCICStatus
        {
            get => _isCICStatus;
            set
            {
                SetProperty(ref _isCICStatus, value);
                RaisePropertyChanged(() => DisplayValue);
            }
        }

        public AcousticalWeightingType Weighting
        {
            get => _weighting;
            set => SetProperty(ref _weighting, value);
        }


        public Color Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public string DisplayName
        {
            // A null or empty display name falls back to ParameterName, so setting it to ""
            // restores the parameter label.
            get => string.IsNullOrEmpty(_displayName) ? ParameterName : _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public Marker Marker
        {
            get => _marker;
            set
            {
                SetProperty(ref _marker, value);
                RaisePropertyChanged(() => DisplayColor);
            }
        }

        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                SetProperty(ref _useEngineeringUnit, value);
                RaisePropertyChanged(() => DisplayValue);
            }
        }

        public Color DisplayColor
        {
            get
            {
                // Without a marker the value is shown in black. Marker's setter raises
                // DisplayColor, so the colour follows marker changes.
                if (_marker == null)
                    return Color.Black;
                else
                    return _marker.MarkerBrush;
            }
        }

        public bool IsVibration
        {
            // This is a substring test on ParameterName, so any name containing "Vibration"
            // counts. ParameterName must be non-null before this is read, or Contains throws.
            get => ParameterName.Contains("Vibration");
        }
    }
}
