/*
 * Copies WebXi metadata onto a configuration item: interval limits and step, value unit, a
 * value-to-name list, editability and secure entry. The checks run in a fixed order. The first
 * interval takes precedence over a named value list, and the named list takes precedence over a
 * two-value boolean list. After those branches, string and float types are always made
 * text-editable, and a masked password value turns on secure entry, whichever branch ran.
 */
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    /// <summary>
    /// Class containing helper methods for DORRIBEXConfigurationItem.
    /// </summary>
    public static class DORRIBEXConfigurationHelpers
    {
        private const bool UseSwitchesForBooleans = false;

        /// <summary>
        /// Expects metadata to be non-null, and the item's Path, DisplayHint, Name and Value to be
        /// set wherever the branches below read them. Calling Equals on a null Value would throw.
        /// </summary>
        public static void SetValueDomain(this DORRIBEXConfigurationItem self, IWebXiMetadata metadata)
        {
            // Interval example
            if (metadata.Domain?.Intervals?.FirstOrDefault() != null)
            {
                // Only the first interval is used. Its bounds are unboxed as long, so they must
                // hold long values.
                if (metadata.DataType == typeof(long))
                {
                    self.IntervalLow = (long)metadata.Domain.Intervals.FirstOrDefault().Low;
                    self.IntervalHigh = (long)metadata.Domain.Intervals.FirstOrDefault().High;
                    self.IntervalStepSize = (long)metadata.Domain.Intervals.FirstOrDefault().StepSize;
                    // A display hint of exactly "s" gives enum value 1, and anything else gives 0.
                    // The field is text-editable only when the result is ValueUnit.Unknown.
                    self.ValueUnit = (ValueUnit)((metadata.DisplayHint == "s") ? 1 : 0);
                    self.TextEditable = (self.ValueUnit == ValueUnit.Unknown);

                    // Any path containing ControlCIC is forced to Time and made non-editable,
                    // whatever the hint. Paths containing ControlCICMode keep the hint-based unit.
                    if (self.Path.Contains("ControlCIC") && (!self.Path.Contains("ControlCICMode")))
                    {
                        self.ValueUnit = ValueUnit.Time;
                        self.TextEditable = false;
                    }
                }
                else if (metadata.DataType == typeof(float))
                {
                    // Float intervals are stored as double.
                    self.IntervalLow = (double)metadata.Domain.Intervals.FirstOrDefault().Low;
                    self.IntervalHigh = (double)metadata.Domain.Intervals.FirstOrDefault().High;
                    self.IntervalStepSize = (double)metadata.Domain.Intervals.FirstOrDefault().StepSize;
                }
                else if ((metadata.DataType == typeof(int)) && (self.DisplayHint.Contains("%") || self.Path.Contains("SMTPPort")))
                {
                    self.IntervalLow = metadata.Domain.Intervals.FirstOrDefault().Low;
                    self.IntervalHigh = metadata.Domain.Intervals.FirstOrDefault().High;
                    self.IntervalStepSize = metadata.Domain.Intervals.FirstOrDefault().StepSize;
                    self.TextEditable = true;
                }
            }
            // ValueDomain examples
            else if ((metadata.Domain?.List?.Names != null && metadata.Domain.List.Names.Any()) &&
                     (metadata.Domain.List.Values.Any()))
            {
                // Values and names are paired by position, and Zip stops at the shorter sequence.
                // A repeated value makes ToDictionary throw.
                self.ValueDomain = metadata.Domain.List.Values.Zip(metadata.Domain.List.Names, (i, s) => new { i, s })
                    .ToDictionary(arg => arg.i, arg => arg.s);
            }
            else if ((metadata.DataType == typeof(bool)) && ((!metadata.Domain?.List?.Names?.Any() ?? true)) &&
                     (metadata.Domain?.List?.Values != null && metadata.Domain.List.Values.Count() == 2))
            {
                self.ValueDomain =
                    new Dictionary<object, string>();
                // The first listed value is labelled with the localized "On" text and the last
                // with "Off".
                self.ValueDomain.Add(metadata.Domain.List.Values.First(), self["On"]);
                self.ValueDomain.Add(metadata.Domain.List.Values.Last(), self["Off"]);
                self.OnOffParameter = !self.Name.Contains("FreqWeight"); // Freq weight switches should be displayed as list, because there can be many of them
            }

            // "TextEditable"
            if (metadata.DataType == typeof(string))
                self.TextEditable = true;
            else if (metadata.DataType == typeof(float))
                self.TextEditable = true;

            // Secure entry is enabled only when the current value equals the five-asterisk mask.
            if (self.Name.Contains("Password") && self.Value.Equals("*****"))
                self.SecureTextEntry = true;

        }
    }
}
