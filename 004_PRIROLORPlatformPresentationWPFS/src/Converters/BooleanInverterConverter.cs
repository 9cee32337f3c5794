/*
 * Negates a bound boolean in both directions, for bindings that need the opposite of a flag.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Turns true into false and false into true, both ways.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanInverterConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool, including null, counts as false and so converts to
            // true.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
