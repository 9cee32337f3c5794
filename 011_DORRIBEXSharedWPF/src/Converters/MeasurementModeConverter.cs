/*
 * Chooses the data-type icon for a measurement. The setup mode is derived from a setup string, a
 * Measurement or an int, mapped to an image file name and passed to ImageHelper.ConvertImg. Values
 * of any other type, and ints that aren't SetupMode members, give null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class MeasurementModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string xml)
            {
                SetupMode setupMode = SetupMode.Unknown;
                // A string with exactly three '$' characters carries the mode as its final
                // character, so "a$b$c$4" parses 4 and casts it to SetupMode. Only that one
                // character is read, and a non-digit gives Unknown. Any other count of '$' is
                // taken as SLM.
                if (xml.Count(x => x == '$') == 3)
                {
                    setupMode = int.TryParse(xml.Last().ToString(), out int intMode) ? (SetupMode)intMode : SetupMode.Unknown;
                }
                else
                {
                    setupMode = SetupMode.SLM;
                }

                return ImageHelper.ConvertImg(ConvertSetupModeToString(setupMode));
            }

            if (value is Measurement measurement)
            {
                // Measurements delegate the parsing to GetSetupModeFromSetupXml.
                return ImageHelper.ConvertImg(ConvertSetupModeToString(measurement.GetSetupModeFromSetupXml()));
            }

            // Enum.IsDefined stops unknown integers from being cast to a SetupMode.
            if (value is int valueToNumber && Enum.IsDefined(typeof(SetupMode), valueToNumber))
            {
                return ImageHelper.ConvertImg(ConvertSetupModeToString((SetupMode)valueToNumber));
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// File-name lookup shared with other code through internal access. Unknown, and any mode
        /// without a case here, including an undefined value cast from a parsed digit, falls
        /// through to the unknown icon.
        /// </summary>
        internal static string ConvertSetupModeToString(SetupMode setupMode)
        {
            switch (setupMode)
            {
                case SetupMode.SLM:
                    return "data_type_SLM.png";
                case SetupMode.Infrasound:
                    return "data_type_Infrasound.png";
                case SetupMode.BuildingAcoustics:
                    return "data_type_BA.png";
                case SetupMode.Ultrasound:
                    return "data_type_Ultrasound.png";
                case SetupMode.BuildingAcousticsRT:
                    return "data_type_revtime.png";
                case SetupMode.SLMCIC:
                    return "data_type_CIC@2x.png";
                case SetupMode.Vibration:
                    return "data_type_Vib.png";
            }
            return "data_type_unknown.png";
        }
    }
}
