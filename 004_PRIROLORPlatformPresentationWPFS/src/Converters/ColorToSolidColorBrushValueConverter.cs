namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Binding converter necessary in order to make use
    /// of the SolidColorBrush it is necessary to use
    /// this coverter from Color to SolidColorBrush!!!
    /// </summary>
    public class ColorToSolidColorBrushValueConverter : BaseConverter, IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // null passes through in both directions, so an unset colour leaves the target brush
            // null.
            if (value == null)
            {
                return null;
            }

            if (value is Color)
            {
                Color color = (Color)value;
                // A new brush is created on every call. It is not frozen, so it belongs to the
                // thread that runs the conversion.
                return new SolidColorBrush(color);
            }

            // Difference is important to determine
            Type valueType = value.GetType();
            // Any value other than null or Color throws, naming its type, instead of returning
            // UnsetValue.
            throw new InvalidOperationException("Unsupported type [" + valueType.Name + "]");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            if (value is SolidColorBrush)
            {
                // Only a SolidColorBrush converts back. Gradient and other brushes reach the throw
                // below.
                return ((SolidColorBrush)value).Color;
            }
            else
            {
                // Difference is important to determine
                Type valueType = value.GetType();
                throw new InvalidOperationException("Unsupported type [" + valueType.Name + "]");
            } //end if
        }
        #endregion
    }
}
