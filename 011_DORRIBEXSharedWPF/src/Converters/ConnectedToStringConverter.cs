/*
 * Shows a bool connection state as localized text. The Connected and Disconnected strings are
 * fetched once in the constructor from the registered IMvxTextProvider. An instance must therefore
 * be created after that provider is registered, and it keeps those texts for its lifetime.
 * Non-bool input gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class ConnectedToStringConverter : IValueConverter
    {
        private readonly string _falseString;

        private readonly string _trueString;

        public ConnectedToStringConverter()
        {
            var manager = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            _falseString = manager.GetText("", "", "Disconnected");
            _trueString = manager.GetText("", "", "Connected");
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not bool result)
            {
                return null;
            }

            return result ? _trueString : _falseString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
