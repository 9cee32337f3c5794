using System;
using System.Globalization;
using System.Windows.Data;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.Converters;

/// <summary>
/// An ExportType to Enabled converter to only enable one radio button at any time
/// </summary>
public class ExportTypeToEnabledConverter : IValueConverter
{
    /// <summary>
    /// Returns whether the bound export type equals the export type named by the parameter.
    /// </summary>
    /// <param name="value">The bound export type.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null binding source leaves every radio button unchecked.
        if (value == null)
            return false;

        // An empty or missing parameter falls back to Text; a name that is not an ExportType
        // member makes Enum.Parse throw.
        ExportType exportType = parameter is string param && !string.IsNullOrEmpty(param) ? (ExportType)Enum.Parse(typeof(ExportType), param) : ExportType.Text;
        return (ExportType)value == exportType;
    }

    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return false;

        // Throws if the target pushes back anything other than a bool.
        bool isChecked = (bool)value;
        // Only the Text button being checked yields Text; unchecking it, or any state of another
        // button, yields Excel.
        ExportType exportType = parameter is string param && !string.IsNullOrEmpty(param) ? (ExportType)Enum.Parse(typeof(ExportType), param) : ExportType.Text;
        return exportType == ExportType.Text && isChecked ? ExportType.Text : ExportType.Excel;
    }
}
