/*
 * Turns a measurement's setup string into a bool. It parses the setup mode the same way as
 * MeasurementModeConverter: three '$' characters mean the last character is the mode digit;
 * otherwise the mode is SLM.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class MeasurementModeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string xml)
            {
                SetupMode setupMode = SetupMode.Unknown;
                if(xml.Count(x => x == '$') == 3)
                {
                    setupMode = int.TryParse(xml.Last().ToString(), out int intMode) ? (SetupMode)intMode : SetupMode.Unknown;
                }
                else
                {
                    setupMode = SetupMode.SLM;
                }

                // Each listed mode and the default branch return false, so every string gives
                // false; a non-string value also returns false below.
                switch (setupMode)
                {
                    case SetupMode.SLM:
                        return false;
                    case SetupMode.Infrasound:
                        return false;
                    case SetupMode.BuildingAcoustics:
                        return false;
                    case SetupMode.Ultrasound:
                        return false;
                    case SetupMode.BuildingAcousticsRT:
                        return false;

                    default:
                        return false;
                }
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
