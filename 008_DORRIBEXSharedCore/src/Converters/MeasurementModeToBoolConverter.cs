/*
 * Turns a setup-mode string into a bool for binding: a string with exactly three '$' characters
 * takes its mode from its final character, and the mode's family decides between true and false.
 */
using System;
using System.Globalization;
using System.Linq;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Converters
{
    public class MeasurementModeToBoolConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string setupMode)
            {
                var mode = SetupMode.NoMode;
                // Any other count of '$' leaves NoMode, which maps to true; a final character that
                // is not a digit gives Debug, which falls to the default and yields false.
                if (setupMode.Count(x => x == '$') == 3)
                    mode = int.TryParse(setupMode.Last() + "", out var lastDigit) ? (SetupMode) lastDigit : SetupMode.Debug;

                switch (mode)
                {
                    case SetupMode.BuildingAcoustics:
                    case SetupMode.BuildingAcousticsRT:
                    case SetupMode.FFT:
                        return false;
                    case SetupMode.SLM:
                    case SetupMode.Infrasound:
                    case SetupMode.Ultrasound:
                    case SetupMode.SLMCIC:
                    case SetupMode.Vibration:
                    case SetupMode.NoMode:
                        return true;
                    default:
                        return false;
                } 
            }

            // Non-string values, including null, yield false.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
