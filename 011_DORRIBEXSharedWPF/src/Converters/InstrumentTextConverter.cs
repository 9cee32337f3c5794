/*
 * Builds a one-line instrument label from the type and serial number, prefixing each with a
 * localized caption from the MvvmCross text provider.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MvvmCross.Localization;
using MvvmCross;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Converters
{
    internal class InstrumentTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns an empty string when the value isn't instrument information or no text
            // provider is registered, so Resolve below runs only after CanResolve has confirmed a
            // registration.
            if (value == null || value is not DorribexInstrumentInformation || !Mvx.IoCProvider.CanResolve<IMvxTextProvider>())
                return string.Empty;

            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            DorribexInstrumentInformation instrument = value as DorribexInstrumentInformation;
            string result = string.Empty;

            if (!string.IsNullOrWhiteSpace(instrument.Type))
                result += textProvider.GetText("", "", "Type") + " " + instrument.Type;

            // The " - " separator is added only when the type part was written. An instrument with
            // type X and serial 42 yields "<Type caption> X - <SN caption> 42", while one with
            // only a serial yields just the SN part.
            if (!string.IsNullOrWhiteSpace(instrument.SerialNumber))
                result += (result == string.Empty ? string.Empty : " - ") + textProvider.GetText("", "", "SN") + " " + instrument.SerialNumber;

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
