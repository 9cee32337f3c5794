using System;
using System.Drawing;
using System.Xml.Serialization;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models;

/// <summary>
/// Represents single cell on the broadband measurement
/// </summary>
[XmlRoot("ModelData", Namespace = "http://tempuri.org/ModelData")]
public class BroadbandCellModel : MvxNotifyPropertyChanged
{
    #region Fields

    private string _instrument;
    private string _parameterName;
    private string _displayName;
    private float _value;
    private bool _addQuestionMark;
    private readonly DBValueConverter _dBConverter = new DBValueConverter();
    private readonly WeatherValueConverter _weatherConverter = new WeatherValueConverter();
    private bool _useEngineeringUnit;
    private Color _color;
    private Color _displayColor;
    private string _frequency = "1 kHz";
    private float _liveValue;
    private ParameterUnit _unit;
    private bool _isWeather;
    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the specific index of instrument it belongs to
    /// </summary>
    public int ParameterIndex { get; set; }

    /// <summary>
    /// Gets or sets sound level instrument name
    /// </summary>
    public string Instrument
    {
        get => _instrument;
        set
        {
            SetProperty(ref _instrument, value);
            RaisePropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>
    /// Gets or sets sound level instrument name
    /// </summary>
    public InstrumentIdentification InstrumentName { get; set; }

    /// <summary>
    /// Gets or sets parameter name
    /// </summary>
    public string ParameterName
    {
        get => _parameterName;

        set => SetProperty(ref _parameterName, value);
    }

    /// <summary>
    /// Gets or sets name of the parameter in the corner
    /// </summary>
    public string DisplayName
    {
        get => _displayName;

        set => SetProperty(ref _displayName, value);
    }

    /// <summary>
    /// Gets or sets value of the parameter
    /// </summary>
    public float Value
    {
        get => _value;

        set
        {
            // When the parameter name is "None", float.MinValue is always stored instead of the
            // value given, and DisplayValue then shows empty text.
            SetProperty(ref _value, _parameterName == "None" ? float.MinValue : value);
            RaisePropertyChanged(nameof(DisplayValue));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether question mark should appear near the value
    /// </summary>
    public bool AddQuestionMark
    {
        get => _addQuestionMark;

        set
        {
            if (SetProperty(ref _addQuestionMark, value))
            {
                RaisePropertyChanged(nameof(DisplayValue));
            }
        }
    }

    /// <summary>
    /// Tells whether a parameter should have units after value
    /// </summary>
    public bool UseEngineeringUnit
    {
        get => _useEngineeringUnit;

        set
        {
            if (_useEngineeringUnit != value)
            {
                _useEngineeringUnit = value;
                RaisePropertyChanged(nameof(DisplayValue));
            }
        }
    }

    /// <summary>
    /// Gets the formatted text of the parameter value
    /// </summary>
    [XmlIgnore]
    public virtual string DisplayValue
    {
        get
        {
            // The checks run in this order: "None", then weather, then crest factor, then the
            // engineering-unit or dB format. Moving a check changes which format applies to a
            // cell.
            if (_parameterName == "None")
            {
                return string.Empty;
            }
            
            // Weather values are formatted with the unit the user chose.
            if (IsWeather)
            {
                return $"{_weatherConverter.Convert(Value, null, Unit, null)}{(AddQuestionMark ? "?" : "")}";
            }

            // Crest factor goes through the dB converter with false as its parameter, while other
            // dB values pass null.
            if (_parameterName.Contains("Crestfactor"))
            {
                return $"{_dBConverter.Convert(Value, null, false, null)}{(AddQuestionMark ? "?" : "")}";
            }
                
            // The engineering format shows NaN as "---" with no question mark, and always appends
            // the vibration unit.
            return UseEngineeringUnit ? (float.IsNaN(Value) ? "---" : GeneralHelper.ToEngineeringUnitString(Value, "0.#") + " " + UnitHelper.UnitVibration + (AddQuestionMark ? "?" : "")) : $"{_dBConverter.Convert(Value, null, null, null)}{(AddQuestionMark ? "?" : "")}";
        }
    }

    /// <summary>
    /// Gets or sets color for the string resource
    /// </summary>
    [XmlIgnore]
    public Color Color
    {
        get => _color;

        set => SetProperty(ref _color, value);
    }

    /// <summary>
    /// Gets or sets frequency of live data
    /// </summary>
    [XmlIgnore]
    public virtual string Frequency
    {
        get => _frequency;

        set => SetProperty(ref _frequency, value);
    }

    /// <summary>
    /// Gets or sets color of live data
    /// </summary>
    [XmlIgnore]
    public Color DisplayColor
    {
        get => _displayColor;

        set => SetProperty(ref _displayColor, value);
    }

    /// <summary>
    /// Gets or sets value of live data
    /// </summary>
    [XmlIgnore]
    public float LiveValue
    {
        get => _liveValue;

        set
        {
            SetProperty(ref _liveValue, value);
        }
    }

    /// <summary>
    /// Gets or sets user defined unit for displaying value
    /// </summary>
    public ParameterUnit Unit
    {
        get => _unit;

        set
        {
            if (SetProperty(ref _unit, value))
            {
                RaisePropertyChanged(nameof(DisplayValue));
            }
        }
    }

    /// <summary>
    /// Weather type special unit or not
    /// </summary>
    public bool IsWeather
    {
        get => _isWeather;

        set
        {
            if (SetProperty(ref _isWeather, value))
            {
                RaisePropertyChanged(nameof(DisplayValue));
            }
        }
    }

    /// <summary>
    /// Vibration type special unit or not
    /// </summary>
    public bool IsVibration
    {
        // Throws when ParameterName is null.
        get => ParameterName.Contains("Vibration");
    }

    #endregion
}
