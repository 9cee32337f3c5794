namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Converts a boolean value into visibility.
    /// </summary>
    /// <remarks>True gives visibitility.Visible, false gives visibility.Collapsed.</remarks>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BooleanToVisibilityConverterEx : BaseConverter, IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Convert the boolean into a Visibility value.
        /// </summary>
        /// <param name="value">The bool (or "true"/"false" string) to convert.</param>
        /// <param name="targetType">Must be Visibility, otherwise UnsetValue is returned.</param>
        /// <param name="parameter">
        /// Optional Visibility used for false values, Collapsed when not set.
        /// Any other parameter, or Visible, gives UnsetValue.
        /// </param>
        /// <param name="culture">Supplied for the interface definition.</param>
        /// <returns>If the bool is true, visibility.Visible, otherwise the visibility given by the parameter.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other target type, including string or object, gets UnsetValue, so the binding
            // falls back to its fallback or default value.
            if (targetType != typeof(Visibility))
            {
                return DependencyProperty.UnsetValue;
            }

            Visibility falseVisibility;
            if (parameter == null)
            {
                falseVisibility = Visibility.Collapsed;
            }
            else
            {
                // Visible would make both results Visible, so it is rejected like any
                // non-Visibility parameter. A parameter written in XAML as plain text arrives as a
                // string and is rejected here too.
                if (!(parameter is Visibility) || (Visibility)parameter == Visibility.Visible)
                {
                    return DependencyProperty.UnsetValue;
                }

                falseVisibility = (Visibility)parameter;
            }

            if (value is bool)
            {
                return (bool)value ? Visibility.Visible : falseVisibility;
            }
            else if (value is string)
            {
                // Matches "true" in any letter case. Any other string, including an empty one,
                // gives the false visibility.
                return ((string)value).ToUpper() == "TRUE" ? Visibility.Visible : falseVisibility;
            }

            // null and every other value type count as false.
            return falseVisibility;
        }

        /// <summary>
        /// Convert back from Visibility to a bool.
        /// </summary>
        /// <param name="value">The Visibility to convert back.</param>
        /// <param name="targetType">Supplied for the interface definition.</param>
        /// <param name="parameter">Supplied for the interface definition.</param>
        /// <param name="culture">Supplied for the interface definition.</param>
        /// <returns>If the Visibility value is Visibility.Visible then true, otherwise false.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both map back to false, and so does any non-Visibility value.
            if (value is Visibility)
            {
                Visibility visibility = (Visibility)value;

                if (visibility == Visibility.Visible)
                    return true;
                else
                    return false;
            }

            return false;
        }

        #endregion
    }
}
