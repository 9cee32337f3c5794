/*
 * Shows a tab's content only while the bound title equals the localized text for the key in the
 * converter parameter, compared without regard to case.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class SelectedTabTaskToVisibility : IValueConverter
    {
        /// <summary>
        /// Resolved once, when the class is first initialized, so the text provider must be
        /// registered with MvvmCross before the first instance of this converter is created.
        /// </summary>
        private static readonly IMvxTextProvider TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string title = value as string;
            string parameterString = parameter as string;
            // A missing or blank title or key hides the content without consulting the provider.
            if (string.IsNullOrWhiteSpace(parameterString) || string.IsNullOrWhiteSpace(title))
                return Visibility.Hidden;

            Visibility visibility;
            string toCompareWith = TextProvider.GetText("", "", parameterString);
            // Both sides are upper-cased invariantly, so a title "Settings" matches localized text
            // "SETTINGS".
            if (title.ToUpperInvariant() == toCompareWith.ToUpperInvariant())
                visibility = Visibility.Visible;
            else
                visibility = Visibility.Hidden;

            return visibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
