/*
 * Yields true when the bound configuration item's LocalName equals the string parameter with an
 * ordinal, case-sensitive match, letting each bound row compare itself with a fixed name.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Converters
{
    public class SelectedDorribexConfigurationItemConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing parameter, a different value type or a null item yields false rather than
            // throwing.
            if (parameter is string param && value is DORRIBEXConfigurationItem item && item.LocalName.Equals(param))
                return true;

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
