/*
 * Formats one large parameter reading for display. The setters raise change notifications for the
 * formatted Value and UnitDisplay strings and for other dependent properties. Those strings are
 * built through the weather, CIC-status and dB converters or the engineering-unit helper.
 * ViewAppeared reads the UseEngineeringUnit setting and subscribes to connection-quality and
 * measurement-state events. A quality change refreshes the unit label, which gets a "?" suffix
 * while the master connection is temporarily lost. A Reset or Undefined measurement state sets the
 * reading to NaN. SetTheme stores a marker color and raises MarkerBrushColorChanged.
 */
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.Drawing;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class BigParameterViewModel : BaseViewModel
    {
        private readonly IMultiWebXiService _webXiService;
        private readonly IMeasurementService _measService;
        private readonly ISettings _settings;
        private readonly DBValueConverter _dBConverter = new DBValueConverter();
        private readonly WeatherValueConverter _weatherConverter = new WeatherValueConverter();
        private readonly CICStatusValueConverter _cICStatusConverter = new CICStatusValueConverter();
        public event EventHandler MarkerBrushColorChanged;

        private Marker _totalMarker;
        public Marker TotalMarker { get => _totalMarker; set => SetProperty(ref _totalMarker, value); }

        private string _instrumentName;
        public string InstrumentName
        {
            get => _instrumentName;
            set
            {
                // The extra notifications are raised even when SetProperty finds the value
                // unchanged, because Instrument is looked up from this name.
                SetProperty(ref _instrumentName, value);
                RaisePropertyChanged(nameof(Instrument));
                RaisePropertyChanged(nameof(ParameterLocalName));
            }
        }

        /// <summary>
        /// Evaluated on every read through the service, so it holds no cached copy and reflects the
        /// current InstrumentName.
        /// </summary>
        public InstrumentIdentification Instrument => _webXiService.InstrumentIdentification(InstrumentName);

        private string _parameterName;
        public string ParameterName { get => _parameterName;
            set
            {
                // Assigns without an equality check, so every set raises ParameterName and Unit.
                _parameterName = value;
                RaisePropertyChanged(nameof(ParameterName));
                RaisePropertyChanged(nameof(Unit));
            }
        }

        private string _parameterLocalName;
        public string ParameterLocalName { get => _parameterLocalName;
            set
            {
                _parameterLocalName = value;
                RaisePropertyChanged(nameof(ParameterLocalName));
            }
        }

        private float _floatValue;
        public float FloatValue
        {
            get => _floatValue;
            set
            {
                _floatValue = value;
                // Value and UnitDisplay are raised, because both formatted strings depend on the reading.
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged(nameof(UnitDisplay));
            }
        }

        /// <summary>
        /// Branch order decides the format. Weather wins, then CIC status, then any name containing
        /// "Crestfactor", which always uses dB even for vibration. Only then does vibration with
        /// engineering units apply. Example: NaN on a vibration parameter with UseEngineeringUnit
        /// true gives "---".
        /// </summary>
        public string Value
        {
            get
            {
                if (IsWeather) return $"{_weatherConverter.Convert(FloatValue, null, (IsWeather, Unit), null)}";
                else if (IsCICStatus)
                {
                    // NaN has no meaningful int cast, so the fixed code 4 is passed to the
                    // converter instead.
                    return float.IsNaN(FloatValue) ? $"{_cICStatusConverter.Convert(4, null, null, null)}" : $"{_cICStatusConverter.Convert((int)FloatValue, null, null, null)}";
                }
                else if (_parameterName != null && _parameterName.Contains("Crestfactor")) return $"{_dBConverter.Convert(FloatValue, null, false, null)}";
                else return IsVibration && UseEngineeringUnit ? float.IsNaN(FloatValue) ? "---" : GeneralHelper.ToEngineeringUnitString(FloatValue, "0.0") : $"{_dBConverter.Convert(FloatValue, null, false, null)}";
            }
        }

        private ParameterUnit _unit;
        public ParameterUnit Unit
        {
            get => _unit;
            set
            {
                SetProperty(ref _unit, value);
                RaisePropertyChanged(nameof(UnitDisplay));
                RaisePropertyChanged(nameof(ParameterLocalName));
            }
        }
        public string UnitDisplay
        {
            get
            {
                // A null, empty or "None" parameter name yields no unit label at all.
                if (string.IsNullOrEmpty(_parameterName) || _parameterName == "None") return string.Empty;
                else
                {
                    // This is the same lost-connection test that the non-weather branch repeats
                    // inline. With no service, the null-conditional makes it false.
                    bool isLinked = _webXiService?.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost;
                    if (IsCICStatus || _parameterName.Contains("Crestfactor")) return string.Empty;
                    else if (!IsWeather)
                    {
                        // Example: a non-vibration parameter whose name lacks "Crestfactor", shown
                        // while the connection is temporarily lost, gives "dB?".
                        return IsVibration && UseEngineeringUnit ? $"{UnitHelper.UnitVibration}"
                            + (_webXiService?.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost ? "?" : "")
                            : $"{"dB"}"
                            + (_webXiService?.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost ? "?" : "");
                    }
                    else return $"{_weatherConverter.Convert(FloatValue, null, (false, Unit), null)}" + (isLinked ? "?" : "");
                }
            }
        }

        private bool _isWeather;
        public bool IsWeather { get => _isWeather; set => SetProperty(ref _isWeather, value); }

        private bool _isCICStatus;
        public bool IsCICStatus { get => _isCICStatus; set => SetProperty(ref _isCICStatus, value); }

        /// <summary>
        /// A public field rather than a property. The constructor copies its default into
        /// TotalMarker's brush.
        /// </summary>
        public Color MarkerBrushColor = Color.Black;
        public BigParameterViewModel(IMultiWebXiService webxiService, IMeasurementService measurementService, IMvxTextProvider textProvider, ISettings settings) : base(textProvider)
        {
            _webXiService = webxiService;
            // The marker's name comes from the localized "None" text.
            _measService = measurementService; TotalMarker = new Marker
            {
                Name = GetText("None"),
                MarkerBrush = MarkerBrushColor
            };
            _settings = settings;
        }
        /// <summary>
        /// Only stores the color and notifies listeners. It does not change TotalMarker.
        /// </summary>
        public void SetTheme(Color markerBrushColor)
        {
            MarkerBrushColor = markerBrushColor;
            MarkerBrushColorChanged?.Invoke(this, null);
        }

        /// <summary>
        /// The event arguments are ignored; ViewAppeared also calls this directly to refresh once.
        /// </summary>
        void _webXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // Raising UnitDisplay makes bound views read the unit label again, picking up or
            // dropping the "?".
            RaisePropertyChanged(nameof(Unit));
            RaisePropertyChanged(nameof(UnitDisplay));
        }

        private void OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            // All other measurement states leave the reading untouched.
            if (e.MeasurementState == MeasurementState.Reset || e.MeasurementState == MeasurementState.Undefined) OnReset();
        }

        private void OnReset()
        {
            FloatValue = float.NaN;
            RaisePropertyChanged(nameof(Value));
        }

        public override void ViewAppeared()
        {
            // Defaults to false when the setting is absent. It is re-read on every appearance, so
            // a changed setting applies when the view shows again.
            UseEngineeringUnit = _settings.GetValue(nameof(UseEngineeringUnit), false);
            if (_webXiService != null)
            {
                // Removing before adding keeps repeated appearances from attaching the handler
                // twice.
                _webXiService.Master.ConnectionQualityChanged -= _webXiService_ConnectionQualityChanged;
                _webXiService.Master.ConnectionQualityChanged += _webXiService_ConnectionQualityChanged;
                // A synthetic change from Stable to the current quality forces an initial refresh
                // of the unit label.
                _webXiService_ConnectionQualityChanged(_webXiService, new QualityChangedEventArgs(ConnectionQuality.Stable, _webXiService.Master.ConnectionQuality));
            }
            if (_measService != null)
            {
                _measService.OnMeasurementState -= OnMeasurementState;
                _measService.OnMeasurementState += OnMeasurementState;
            }
            base.ViewAppeared();
        }

        /// <summary>
        /// Picks a metric prefix from the value's size. Examples: 250 gives "h", 0.5 gives "m", and
        /// 0.0005 and 0 both give "μ". NaN fails every comparison and gets no prefix.
        /// </summary>
        private string GetWeatherUnit(ParameterUnit unit, float value)
        {
            // The micro range is tested before the milli range because values under 0.001 in
            // magnitude also fall inside ±1.
            if (!WeatherUnitConverter.CanScale(unit) || unit == ParameterUnit.In) return unit.ToString();
            else if (value > 100f) return $"h{WeatherUnitConverter.ToUnitString(unit)}";
            else if (value > -0.001 && value < 0.001) return $"μ{WeatherUnitConverter.ToUnitString(unit)}";
            else if (value > -1 && value < 1) return $"m{WeatherUnitConverter.ToUnitString(unit)}";
            else return WeatherUnitConverter.ToUnitString(unit);
        }
    }
}
