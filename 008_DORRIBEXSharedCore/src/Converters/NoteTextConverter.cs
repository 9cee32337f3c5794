/*
 * Shows a note's text, or the localized "AddNote" prompt from the registered IMvxTextProvider when
 * the note is null or empty.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.Core.Converters
{
    public class NoteTextConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast requires a string or null; any other value type throws.
            return string.IsNullOrEmpty((string)value) ? Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "AddNote") : (string)value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
