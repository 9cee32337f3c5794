/*
 * Turns unit strings into a ParameterUnit plus a power of ten, and keeps a weather parameter's
 * chosen unit setting with its options. UnitModel first tries the string as an enum name, then
 * maps a few textual forms such as "hPa" and "mm" onto base units with an exponent. WeatherUnit
 * picks its unit from substrings of its name and whether Unit is exactly "SI".
 */
using System;
using System.Collections.Generic;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Models
{
    public class UnitModel
    {
        public UnitModel()
        {

        }

        public UnitModel(string unit)
        {
            // TryParse is case-sensitive here and leaves parsed at the enum's zero value when the
            // string names no member.
            Enum.TryParse<ParameterUnit>(unit, out var parsed);
            Unit = parsed;

            // Any non-zero parsed unit is used as is, with TenPower left at 0, except "mm", which
            // the mappings below give as m with -3.
            if (parsed != 0 && !unit.Equals("mm"))
                return;

            // E.g. "hPa" gives Pa with TenPower 2, a factor of 10^2; a string that reaches here
            // and matches none of these four keeps the TryParse result and TenPower 0.
            if (unit.Equals("hPa"))
            {
                Unit = ParameterUnit.Pa;
                TenPower = 2;
            }
            else if (unit.Equals("mm"))
            {
                Unit = ParameterUnit.m;
                TenPower = -3;
            }
            else if (unit.Equals("%"))
            {
                Unit = ParameterUnit.Percentage;
                TenPower = 0;
            }
            else if (unit.Equals("m/s"))
            {
                Unit = ParameterUnit.MetersPerSecond;
                TenPower = 0;
            }
        }

        public ParameterUnit Unit { get; set; } = ParameterUnit.None;

        /// <summary>
        /// Exponent on Unit: the value in Unit is the stated value times 10^TenPower, so "mm" gives
        /// 10^-3 m.
        /// </summary>
        public double TenPower { get; set; }
    }

    /// <summary>
    /// Based on, where weather units should be set. For example Rainfall can be in mm or inch, where each metric is defined in the instrument dorribex-[instrument]-localweather -> scaleoffset.json
    /// </summary>
    public class WeatherUnit : MvxNotifyPropertyChanged
    {
        private string _unit;
        private List<string> _unitPossibilities;

        public WeatherUnit(string name, string unit, List<string> posibilities)
        {
            Name = name;
            Unit = unit;
            UnitPossiblilities = posibilities;
        }

        public string Name { get; set; }

        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        public List<string> UnitPossiblilities
        {
            get => _unitPossibilities;
            set => SetProperty(ref _unitPossibilities, value);
        }

        /// <summary>
        /// Names are tested in this order with case-sensitive Contains and the first match wins;
        /// only Unit exactly "SI" selects the metric unit, any other value the alternative, e.g.
        /// Name "MaxWindSpeed" with Unit "US" gives MilesPerHour.
        /// </summary>
        public ParameterUnit GetParameterUnit()
        {
            if (Name.Contains("Rainfall"))
                return Unit == "SI" ? ParameterUnit.mm : ParameterUnit.inch;

            if(Name.Contains("Temperature"))
                return Unit == "SI" ? ParameterUnit.DegreesCelcius : ParameterUnit.DegreesFahrenheit;
            
            if(Name.Contains("WindSpeed"))
                return Unit == "SI" ? ParameterUnit.MetersPerSecond : ParameterUnit.MilesPerHour;
            
            if(Name.Contains("Pressure"))
                return Unit == "SI" ? ParameterUnit.Pa : ParameterUnit.Ibar;
            
            if(Name.Contains("WindDirection"))
                return ParameterUnit.deg;

            return ParameterUnit.None;
        }
    }
}
