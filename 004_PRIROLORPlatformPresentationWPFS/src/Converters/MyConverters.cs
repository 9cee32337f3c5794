/*
 * WPF IValueConverter implementations for bindings: matching an enum value against an expected
 * value given as ConverterParameter, formatting and parsing integers, comparing an int with a
 * threshold, inverting a bool into Visibility, and building automation IDs from strings. Each
 * converter reads its settings from the parameter. ConvertBack either reverses Convert or returns
 * a placeholder such as Binding.DoNothing or DependencyProperty.UnsetValue, which makes that
 * binding one-way.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters {
    using PRIROLOR.Platform.Presentation.WPFStyles;
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// Returns true when the bound enum value matches ConverterParameter, given either as a value
    /// of the same enum or as a member name, optionally prefixed with the enum type name;
    /// ConvertBack writes the parameter's value back only for true.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool?))]
    public class EnumExpectedValueToNullableBooleanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The parameter is checked first, so a missing ConverterParameter throws even when the
            // value is null.
            if (parameter == null) throw new InvalidOperationException("Forgot to specify the 'ConverterParameter'!");

            // Only bool?, bool and object targets are accepted; any other target type throws
            // NotSupportedException.
            if(targetType != typeof(bool?) && targetType != typeof(bool) && targetType != typeof(object)) {
                throw new NotSupportedException(string.Format("TargetType must be (nullable) boolean (and not '{0}')!", targetType));
            }

            // A null value yields false instead of throwing.
            if(value == null) return false;
            Type valueType = value.GetType();
            if(!valueType.IsEnum) throw new InvalidOperationException("This converter must only be used with enumeration values!");

            Type parameterType = parameter.GetType();
            // Boxed enums of the same type compare by value, so Equals decides directly.
            if (parameterType == valueType) return value.Equals(parameter);
            else {
                string valueTypeName = valueType.Name;
                string enumExpectedValueName = parameter.ToString()!;

                // Strips a leading type name, so "BKThemeMode.Dark" becomes "Dark" for a
                // BKThemeMode value; this prefix check is case-sensitive.
                if(enumExpectedValueName.StartsWith(valueTypeName + "."))
                    enumExpectedValueName = enumExpectedValueName.Substring(valueTypeName.Length + 1);

                string[] allowedNames = Enum.GetNames(valueType);
                // The name must exist in the enum, compared ignoring case, and the match is then
                // compared with value.ToString(), also ignoring case. Example: value Light with
                // parameter "dark" finds Dark, then "dark" against "Light" gives false. A
                // parameter of another enum type also takes this path and matches by member name
                // alone.
                for (int i = 0; i < allowedNames.Length; i++) {
                    if(string.Compare(allowedNames[i], enumExpectedValueName, StringComparison.OrdinalIgnoreCase) == 0)
                        return string.Compare(enumExpectedValueName, value.ToString(), StringComparison.OrdinalIgnoreCase) == 0;
                } // for

                // A name the enum does not define throws ArgumentException rather than returning
                // false.
                throw new ArgumentException(string.Format("'{0}' is not defined in the specified in enumeration '{1}'!", parameter, valueTypeName), nameof(parameter));
            } // if-else
        } // Convert()

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // Only true writes back; false or null returns Binding.DoNothing and leaves the source
            // unchanged.
            if(!((bool?)value).GetValueOrDefault()) return Binding.DoNothing;
            else if(parameter == null) return Binding.DoNothing;

            Type parameterType = parameter.GetType();
            // A parameter already of the target enum type is returned as it is.
            if(parameterType == targetType) return parameter;
            else {
                string targetTypeName = targetType.Name;
                string enumExpectedValueName = parameter.ToString()!;

                if(enumExpectedValueName.StartsWith(targetTypeName + "."))
                    enumExpectedValueName = enumExpectedValueName.Substring(targetTypeName.Length + 1);

                // Enum.Parse here is case-sensitive, unlike the match in Convert, and also accepts
                // numeric text; an unknown name throws ArgumentException.
                return Enum.Parse(targetType, enumExpectedValueName);
            } // if-else
        } // ConvertBack()
    } // EnumExpectedValueToNullableBooleanConverter

    /// <summary>
    /// Turns a long into the leading digits of its zero-padded text, and back. The format string's
    /// length sets the padded width, and the position of its first '#' sets how many digits are
    /// kept.
    /// </summary>
    [ValueConversion(typeof(long), typeof(string))]
    public class Int64ToFormattedStringConverter : BaseConverter, IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            string formatstring;
            string result;

            // The value must be a boxed long; the default format is 15 characters with 3 before
            // the first '#'.
            long inputvalue = (long)value;
            if(parameter != null) formatstring = (string)parameter;
            else formatstring = "000############";
            int formatlength = formatstring.Length;

            if(targetType == typeof(string) && formatstring != null) {
                try {
                    result = inputvalue.ToString(); // wert
                    int prefixlength = formatstring.IndexOf("#");
                    var prefix = formatstring.Substring(0, prefixlength);
                    // Example with the default format: 12345 pads to "000000000012345" and yields
                    // "000"; 123456789012345 yields "123". Text already longer than the format is
                    // not padded.
                    if(result.Length < formatlength) result = new string('0', formatlength - result.Length) + result;
                    return result.Substring(0, prefixlength);
                } catch {
                    return inputvalue.ToString();
                }
            } else return null;
        } // Convert()

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if(value is string inputstring) {
                string formatstring = (string)parameter ?? "000############";
                int prefixlength = formatstring.IndexOf("#");
                string prefix = formatstring.Substring(0, prefixlength);
                int formatlength = formatstring.Length;
                // Blank or whitespace-only text yields 0.
                if(inputstring.Trim() == "") {
                    return 0;
                } else {
                    try {
                        // Short input gets trailing zeros up to the format length, so "123" with
                        // the default format parses as 123000000000000.
                        if(inputstring.Length < formatlength) inputstring += new string('0', formatlength - inputstring.Length);
                        return long.Parse(inputstring);
                    } catch {
                        return 0;
                    }
                }
            } else return 0;
        } // ConvertBack()
    } // Int64ToFormattedStringConverter

    /// <summary>
    /// Yields true when an int value is strictly greater than a threshold taken from the parameter,
    /// 0 by default.
    /// </summary>
    public class IntGreaterThanToBooleanConverter : BaseConverter, IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            int threshold = 0;
            // An int parameter is used directly and a string is parsed with Convert.ToInt32, which
            // throws on non-numeric text; other parameter types leave the threshold at 0.
            if(parameter is int) threshold = (int)parameter;
            else if(parameter != null && parameter is string) {
                threshold = System.Convert.ToInt32(parameter);
            }

            int obj;
            // Only a boxed int is accepted; any other type throws InvalidOperationException naming
            // that type.
            if(value is int) {
                obj = (int)value;
            } else {
                var typename = value.GetType();
                throw new InvalidOperationException("Unsupported type [" + typename.Name + "] for value. Expected integer.");
            }
            // Example: value 3 with parameter "2" gives true; value 2 gives false.
            return obj > threshold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // ConvertBack returns UnsetValue, so the binding is one-way.
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Formats an int with the parameter as a .NET numeric format string, and parses text back to
    /// an int.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class IntToFormattedStringConverter : BaseConverter, IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {

            string formatstring;
            int inputValue = (int)value;
            // A null parameter becomes "", which int.ToString treats as the general format; "D5"
            // turns 42 into "00042".
            if(parameter != null) formatstring = (string)parameter;
            else formatstring = "";

            if(targetType == typeof(string) && formatstring != null) {
                try {
                    return inputValue.ToString(formatstring);
                } catch {
                    return inputValue.ToString();
                }
            } else return null;
        } // Convert()

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if(value is string stringValue) {
                if(stringValue.Trim() == "") {
                    return 0;
                } else {
                    try {
                        // int.Parse uses the current culture and plain integer style, so "00042"
                        // parses to 42, while group separators as in "1,234" or an overflow fail
                        // and yield 0.
                        return int.Parse(stringValue);
                    } catch {
                        return 0;
                    }
                }
            } else return 0;
        } // ConvertBack()
    } // IntToFormattedStringConverter

    /// <summary>
    /// Shows an element when the bound bool is false and hides it when true, using Collapsed unless
    /// the parameter picks another hidden state.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InvertedBooleanToVisibilityConverterEx : BaseConverter, IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {

            // Any target type other than Visibility gets UnsetValue.
            if(targetType != typeof(Visibility)) return DependencyProperty.UnsetValue;

            Visibility invisibleState;
            if(parameter == null) invisibleState = Visibility.Collapsed;
            else {
                // The parameter must be a Visibility other than Visible; a plain string such as
                // "Hidden" is not a Visibility and also yields UnsetValue.
                if(!(parameter is Visibility) || (Visibility)parameter == Visibility.Visible) return DependencyProperty.UnsetValue;
                invisibleState = (Visibility)parameter;
            } // if-else

            bool booleanValue = (bool)value;

            if(booleanValue) return invisibleState;
            return Visibility.Visible;
        } // Convert()

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // Non-Visibility values map to false; Visible gives false and Hidden or Collapsed give
            // true, inverting Convert.
            if(!(value is Visibility)) return false;

            Visibility visibilityValue = (Visibility)value;

            if(visibilityValue == Visibility.Visible) return false;
            return true;
        } // ConvertBack()
    } // InvertedBooleanToVisibilityConverterEx

    /// <summary>
    /// Builds an automation ID by removing spaces from the bound string and joining it with the
    /// parameter, which also loses its spaces.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class StringToAutomationIDConverter : BaseConverter, IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            string result = "";
            // A null or non-string value leaves the base empty.
            if(value != null && value is string) {
                result = ((string)value).Replace(" ", "");
            }
            if(parameter != null && parameter is string) {
                string concatenateWith = ((string)parameter).Replace(" ", "");
                // A parameter starting with '+' becomes a suffix, otherwise a prefix, and every
                // '+' is removed, not just the first. Example: "Save As" with "+Button" gives
                // "SaveAsButton"; with "Main Menu" it gives "MainMenuSaveAs".
                if(concatenateWith.IndexOf("+") == 0) result += concatenateWith.Replace("+", "");
                else result = concatenateWith.Replace("+", "") + result;
            }
            return result;
        } // Convert

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // ConvertBack returns UnsetValue, so the binding is one-way.
            return DependencyProperty.UnsetValue;
        } // ConvertBack
    } // StringToAutomationIDConverter
} // namespace
