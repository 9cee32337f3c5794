/*
 * Static extension helpers that convert levels and units, evaluate measurement markers, and map
 * names, file extensions and enum values to other values, plus small text and number utilities.
 * TodB and FromdB convert between a linear ratio and decibels, using factor 20 for amplitude or 10
 * for power. ToEngineeringUnit and FromEngineeringUnit wrap them with a fixed 1e-6 reference and a
 * factor from UnitHelper. Stored levels are shorts in hundredths of a dB; GetdB reads
 * short.MinValue as NaN, and TodB100 writes NaN back as short.MinValue. GetSumMarkerValue
 * recalculates a measurement's markers under a lock on that measurement, then sums them from a
 * buffer or from stored data depending on the measurement state, and reads one function result.
 * Two static properties hold modal view state shared across the process.
 */
using System.Collections.Generic;
using System;
using DORRIBEX.Shared.Core.Services;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System.Globalization;
using System.Text;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using FunctionType = PRIROLOR.Platform.Data.Peltavel.FunctionType;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static partial class GeneralHelper
    {
        /// <summary>
        /// Scale between stored hundredths of a dB and dB; a stored 4567 reads as 45.67 dB.
        /// </summary>
        private const float dB100Divisor = 100.0f;
        /// <summary>
        /// Rounds a value to a certain amount of decimals.
        /// </summary>
        /// <param name="self">input value.</param>
        /// <param name="decimals">decimals, i.e. 2.</param>
        /// <returns>rounded value.</returns>
        public static double ToDouble(this float self, int decimals) => Math.Round(Convert.ToDouble(self), decimals, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Converts a double to dB.
        /// </summary>
        /// <returns>The dB value.</returns>
        /// <param name="self">Value.</param>
        /// <param name="reference">Reference value.</param>
        /// <param name="pow">If true conversion is done with power factor 10.</param>
        public static double TodB(this double self, double reference, bool pow = false)
        {
            // Zero or negative input returns 0 instead of the negative infinity or NaN that Log10
            // would give, so silence reads as 0 dB. Example: TodB(2.0, 1.0) is 20·log10(2) ≈ 6.02;
            // with pow it is ≈ 3.01.
            if (self <= 0d)
                return 0;

            // The ratio is taken before the logarithm, so the reference must be nonzero; with a
            // reference of 1e-6, an input of 1 gives 120 dB.
            return (pow ? 10 : 20) * Math.Log10(self / reference);
        }

        /// <summary>
        /// Converts a float to dB.
        /// </summary>
        /// <returns>The dB value.</returns>
        /// <param name="self">Value.</param>
        /// <param name="reference">Reference value.</param>
        /// <param name="pow">If true conversion is done with power factor 10.</param>
        public static float TodB(this float self, double reference, bool pow = false)
        {
            // Same guard as the double overload; the logarithm runs in double and only the result
            // is narrowed to float.
            if (self <= 0d)
                return 0;
            return (float)((pow ? 10 : 20) * Math.Log10(self / reference));
        }

        /// <summary>
        /// Convert a value from dB to it's source value gives a reference value.
        /// </summary>
        /// <returns>The source value.</returns>
        /// <param name="self">The dB value.</param>
        /// <param name="reference">Reference value.</param>
        /// <param name="pow">If true conversion is done with power factor 10.</param>
        public static double FromdB(this double self, double reference, bool pow = false) => reference * Math.Pow(10, (self / (pow ? 10 : 20)));

        /// <summary>
        /// Inverse of TodB: reference·10^(dB/20), or 10^(dB/10) with pow. Example: 20 dB with
        /// reference 1e-6 gives 1e-5, or 1e-4 with pow.
        /// </summary>
        public static float FromdB(this float self, double reference, bool pow = false) => (float)(reference * Math.Pow(10, self / (pow ? 10 : 20)));

        /// <summary>
        /// Convert a double value to a value with engineering unit.
        /// </summary>
        /// <returns>The engineering unit.</returns>
        /// <param name="self">Self.</param>
        public static double ToEngineeringUnit(this double self) => self.FromdB(1e-6) / UnitHelper.UnitConversionFactor;

        /// <summary>
        /// The level is taken as dB re 1e-6, converted to linear and divided by the current global
        /// conversion factor; 120 dB gives 1 divided by that factor.
        /// </summary>
        public static float ToEngineeringUnit(this float self) => self.FromdB(1e-6) / (float)UnitHelper.UnitConversionFactor;

        /// <summary>
        /// Same conversion, but the factor comes from the given vibration unit instead of the
        /// global setting.
        /// </summary>
        public static float ToEngineeringUnit(this float self, VibrationUnitType vibrationUnit) => self.FromdB(1e-6) / (float)UnitHelper.GetUnitConversionFactor(vibrationUnit);
        /// <summary>
        /// Convert a value (i.e. in m/s2) to dB value
        /// </summary>
        /// <returns>The engineering unit.</returns>
        /// <param name="self">Self.</param>
        public static double FromEngineeringUnit(this double self) => (self * UnitHelper.UnitConversionFactor).TodB(1e-6);

        /// <summary>
        /// Inverse of ToEngineeringUnit: scales by the factor, then takes dB re 1e-6 in double
        /// before narrowing. A zero or negative input gives 0 through TodB's guard.
        /// </summary>
        public static float FromEngineeringUnit(this float self) => (float)(self * UnitHelper.UnitConversionFactor).TodB(1e-6);

        /// <summary>
        /// Converts a value to an engineering unit string.
        /// </summary>
        /// <returns>The engineering unit string.</returns>
        /// <param name="self">Self.</param>
        public static string ToEngineeringUnitString(this double self, string s = "0.##") => Conversion.ConvertToString(self.ToEngineeringUnit(), s, true);

        /// <summary>
        /// Unlike the double overload, this one leaves ConvertToString's third argument at its
        /// default instead of passing true.
        /// </summary>
        public static string ToEngineeringUnitString(this float self, string s = "0.##") => Conversion.ConvertToString(self.ToEngineeringUnit(), s);

        /// <summary>
        /// Gets or sets a value indicating whether the modal module being shown.
        /// </summary>
        /// <value><c>true</c> if modal module being shown; otherwise, <c>false</c>.</value>
        public static bool ModalViewBeingShown { get; set; }

        /// <summary>
        /// Gets or sets the modal navigation depth.
        /// </summary>
        /// <value>The modal navigation depth.</value>
        public static int ModalNavigationDepth { get; set; }

        /// <summary>
        /// A NaN becomes double.MaxValue, so in an ascending order a missing value lands after
        /// every real one; other values pass through unchanged.
        /// </summary>
        public static double MaxIfNan(this double self) => Double.IsNaN(self) ? double.MaxValue : self;

        /// <summary>
        /// Divides by 100 without checking for the missing marker, so short.MinValue comes out as
        /// -327.68 instead of NaN.
        /// </summary>
        public static float TodB100Float(this short self)
        {
            return self / dB100Divisor;
        }

        /// <summary>
        /// Hundredths of a dB to dB; short.MinValue is not treated as missing (callers check it).
        /// </summary>
        public static float FromdB100(this short self) => self / dB100Divisor;

        /// <summary>
        /// dB to hundredths of a dB, rounded and clamped to short; NaN becomes short.MinValue,
        /// the marker of a missing value.
        /// </summary>
        public static short TodB100(this float self) =>
            float.IsNaN(self) ? short.MinValue : (short)Math.Round(Math.Clamp(self * 100.0, short.MinValue, short.MaxValue));

        /// <summary>
        /// Hundredths of a second to seconds, as reverberation times are stored.
        /// </summary>
        public static float FromSecond100(this short self) => self / 100f;

        /// <summary>
        /// short.MinValue is the missing marker and gives NaN; any other value is divided by 100,
        /// so -32768 gives NaN and 4500 gives 45.0.
        /// </summary>
        public static float GetdB(this short self) => self.CompareTo(short.MinValue) == 0 ? float.NaN : Convert.ToSingle(self) / dB100Divisor;

        /// <summary>
        /// The int overload checks int.MinValue as its marker, so a short.MinValue held in an int
        /// comes out as -327.68, not NaN.
        /// </summary>
        public static float GetdB(this int self) => self.CompareTo(int.MinValue) == 0 ? float.NaN : Convert.ToSingle(self) / dB100Divisor;

        /// <summary>
        /// The double overload checks against short.MinValue (-32768.0), not double.MinValue.
        /// </summary>
        public static float GetdB(this double self) => self.CompareTo(short.MinValue) == 0 ? float.NaN : Convert.ToSingle(self) / dB100Divisor;

        /// <summary>
        /// Case-insensitive substring tests run in order, so "eq" decides first. Examples: "LAeq"
        /// gives the weighting type, "LAFmax" contains "f" and gives the time-constant type, and
        /// "LCpeak" matches neither and gives Unknown.
        /// </summary>
        public static FunctionType ToBroadbandFunctionType(this string self)
        {
            if (self == null)
                return FunctionType.Unknown;
            if (self.ToLowerInvariant().Contains("eq"))
                return FunctionType.BroadbandFunctionWeighting;
            if (self.ToLowerInvariant().Contains("f") || self.ToLowerInvariant().Contains("s"))
                return FunctionType.BroadbandFunctionTimeConstant;
            return FunctionType.Unknown;
        }

        /// <summary>
        /// Reads the value as fixed point with 32 fractional bits: 2^32 gives 1.0 and 3·2^31 gives
        /// 1.5 seconds.
        /// </summary>
        public static double SecondsFromUnixTime(this long self) => self / Math.Pow(2, 32);

        /// <summary>
        /// Returns annotation type from extension
        /// </summary>
        /// <returns>Annotation type</returns>
        /// <param name="extension">File Extension</param>
        public static AnnotationType GetAnnotationTypeFromExtensionCore(this string extension)
        {
            // The extension must include its leading dot. It is upper-cased before the match, so
            // ".jpg" and ".JPG" both map to Image.
            if (string.IsNullOrEmpty(extension))
                return AnnotationType.Undefined;
            switch (extension.ToUpperInvariant())
            {
                case ".GPS":
                    return AnnotationType.Gps;
                case ".PNG":
                    return AnnotationType.Image;
                case ".JPG":
                    return AnnotationType.Image;
                case ".JPEG":
                    return AnnotationType.Image;
                case ".WAV":
                    return AnnotationType.Voice;
                case ".AAC":
                    return AnnotationType.Voice;
                case ".MP4A":
                    return AnnotationType.Voice;
                case ".MP3":
                    return AnnotationType.Voice;
                case ".TXT":
                    return AnnotationType.Text;
                case ".MP4":
                    return AnnotationType.Video;
                case ".MOV":
                    return AnnotationType.Video;
                case ".PELTAVEL":
                    return AnnotationType.Markers;
                default:
                    return AnnotationType.Undefined;
            }
        }

        /// <summary>
        /// XORs each element with the character code at the same index of the machine name, or with
        /// 129 past the end of the name or when the name is empty. XOR undoes itself, so a second
        /// call on the same machine restores the input, while another machine name gives a
        /// different result. Null or empty input returns null, not an empty array.
        /// </summary>
        public static int[] EncryptDecrypt(int[] textToEncrypt)
        {
            if (textToEncrypt == null || textToEncrypt.Length == 0)
                return null;
            int[] encryptedText = new int[textToEncrypt.Length];
            for (int i = 0; i < textToEncrypt.Length; i++)
            {
                // The name is read on every iteration, so index i uses the i-th character of the
                // machine name.
                var key = string.IsNullOrEmpty(Environment.MachineName) || Environment.MachineName.Length <= i ? 129 : Environment.MachineName[i];
                var value = textToEncrypt[i];
                var encryptedValue = value ^ key;
                encryptedText[i] = encryptedValue;
            }
            return encryptedText;
        }

        /// <summary>
        /// Linear rescale from one range to another: 5 mapped from [0,10] to [100,200] gives 150.
        /// Values outside the source range extrapolate, and an empty source range (fromSource equal
        /// to toSource) divides by zero.
        /// </summary>
        public static double Map(this double self, double fromSource, double toSource, double fromTarget, double toTarget) => (self - fromSource) / (toSource - fromSource) * (toTarget - fromTarget) + fromTarget;

        /// <summary>
        /// Any marker type not listed falls back to Color.Red.
        /// </summary>
        public static Color ToColor(this BKMarkerType self)
        {
            switch (self)
            {
                case BKMarkerType.Ambient:
                    return BKColors.PrimaryGreen;
                case BKMarkerType.Background:
                    return BKColors.PrimaryOrange;
                case BKMarkerType.Residual:
                    return BKColors.SecondaryPurple;
                case BKMarkerType.Exclude:
                    return BKColors.SecondaryRed;
                default:
                    return Color.Red;
            }
        }

        /// <summary>
        /// Four model property names are translated to the Measurement properties that hold their
        /// data. Any other name is looked up on Measurement as given, and GetProperty returns null
        /// when no such property exists.
        /// </summary>
        public static PropertyInfo ToMeasurementProperty(this string property)
        {
            switch (property)
            {
                case nameof(IMeasurementPropertiesModel.ID):
                    return typeof(Measurement).GetProperty(nameof(Measurement.MeasurementNumber));
                case nameof(IMeasurementPropertiesModel.StartTime):
                    return typeof(Measurement).GetProperty(nameof(Measurement.StartDateTimeOffset));
                case nameof(IMeasurementPropertiesModel.EndTime):
                    return typeof(Measurement).GetProperty(nameof(Measurement.EndDateTimeOffset));
                case nameof(IMeasurementPropertiesModel.Elapsed):
                    return typeof(Measurement).GetProperty(nameof(Measurement.ElapsedTime));
                default:
                    return typeof(Measurement).GetProperty(property);
            }
        }

        /// <summary>
        /// Accepts three or four integer fields, as "R,G,B[,A]"; alpha defaults to 255. Other field
        /// counts give Transparent. A non-numeric field throws FormatException, and a value outside
        /// 0 to 255 is rejected by Color.FromArgb.
        /// </summary>
        public static Color ToColor(this string self, char separator = ',')
        {
            var fields = self.Split(separator);
            if (fields.Length < 3 || fields.Length > 4)
                return Color.Transparent;
            var r = Convert.ToInt32(fields[0]);
            var g = Convert.ToInt32(fields[1]);
            var b = Convert.ToInt32(fields[2]);
            int alpha = 255;
            if (fields.Length == 4)
                alpha = Convert.ToInt32(fields[3]);
            return Color.FromArgb(alpha, r, g, b);
        }

        /// <summary>
        /// Writes R, G, B, A with ", " separators. Integer parsing ignores the spaces, so ToColor
        /// reads this string back. An empty Color gives an empty string, which ToColor maps to
        /// Transparent.
        /// </summary>
        public static string ToRgbString(this Color self) => self.IsEmpty ? string.Empty : $"{self.R}, {self.G}, {self.B}, {self.A}";

        /// <summary>
        /// Takes the part after the first hyphen of the culture code ("fr-CA" gives "CA"). It then
        /// returns the first Default.htm found under pathToLook whose parent folder name has that
        /// same part after its own hyphen, such as a file in an "en-CA" folder. The comparison is
        /// case-sensitive, and the result is empty when the code has no second part or nothing
        /// matches.
        /// </summary>
        public static string LookforSimilarLanguage(string countryCode, string pathToLook)
        {
            if (string.IsNullOrEmpty(countryCode))
                return string.Empty;
            var countryCodeSplitted = countryCode.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (countryCodeSplitted.Length < 2)
                return string.Empty;
            string countryCodeCountry = countryCodeSplitted[1];
            var htmls = Directory.GetFiles(pathToLook, "Default.htm", SearchOption.AllDirectories);
            foreach (var file in htmls)
            {
                // GetFileNameWithoutExtension on the directory path yields the last folder name,
                // with anything from its last dot removed.
                var directory = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(file));
                var directorySplitted = directory.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (directorySplitted.Length > 1 && countryCodeCountry == directorySplitted[1])
                    return file;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets SLM status type from two bytes status. Only first one is important or used.
        /// </summary>
        /// <returns>The SLM status type.</returns>
        /// <param name="self">Self.</param>
        public static WebXiSLMStatusType ToSlmStatusType(this int self) => (WebXiSLMStatusType)(self & 0x00FF);

        /// <summary>
        /// StreamWriter writes with its default UTF-8 encoding. The writer is flushed but not
        /// disposed, because disposing it would close the stream. The position is reset to 0 so
        /// readers start at the beginning; the caller owns the returned stream.
        /// </summary>
        public static Stream GenerateStreamFromString(this string self)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(self);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// The negated conjunction is true when Type is Project, ProjectList, Checklist or
        /// TemplateList, and ProjectGroupList is added after it, so the result is true for exactly
        /// these five types.
        /// </summary>
        public static bool IsOtherType(this Annotation self) => !(self.Type != AnnotationType.Project && self.Type != AnnotationType.ProjectList && self.Type != AnnotationType.Checklist && self.Type != AnnotationType.TemplateList) ||
            self.Type == AnnotationType.ProjectGroupList;

        public static string FormatValue(this float self, int numberOfDecimals = 0)
        {
            // -327.68 is short.MinValue divided by 100, so a missing stored level shows as "---"
            // just like NaN.
            if (float.IsNaN(self) || self == -327.68f)
                return "---";
            // Uses the current culture, so 45.678f with one decimal gives "45.7" or "45,7".
            return self.ToString($"F{numberOfDecimals}");
        }

        /// <summary>The text an edit box starts from: as FormatValue, but empty for a missing value.</summary>
        public static string FormatEditValue(float value, int numberOfDecimals) =>
            float.IsNaN(value) || value == -327.68f ? string.Empty : value.ToString($"F{numberOfDecimals}");

        /// <summary>
        /// Returns NaN when the measurement, marker or parameter is null, when the measurement has
        /// no marker list, or when no matching function result is found.
        /// </summary>
        public static float GetSumMarkerValue(this Marker self, ParameterConfiguration parameter, DateTimeOffset latestTime, bool recalculate, Measurement meas, MeasurementState measState)
        {
            List<Marker> marker;
            if (meas == null || self == null || parameter == null)
                return float.NaN;
            // All ranges that share this marker's name are collected, together with every
            // exclusion marker, before recalculation.
            var markers = meas.Markers?.Where(m => m.Name == self.Name).ToList();
            var excludeMarkers = meas.Markers?.Where(m => m.MarkerType == BKMarkerType.Exclude).ToList();
            if (markers == null || excludeMarkers == null)
                return float.NaN;
            // Recalculation runs under a lock on the measurement, so it does not interleave with
            // other code that locks the same object.
            lock (meas)
            {
                foreach (var m in markers)
                {
                    // The condition expands to: no range functions yet, or still active, or ending
                    // after latestTime, or a forced recalculation. Only an inactive, already
                    // calculated range that ended by latestTime is skipped.
                    if (!(m.RangeFunctions != null && !m.IsActive) || m.EndTime > latestTime || recalculate)
                    {
                        // The overlap flag is true when the range intersects any exclusion marker,
                        // and it is passed on to CalculateMarker.
                        var overlaps = excludeMarkers.Any(e => MarkerCalculation.Overlaps(m.StartTime, m.EndTime, e.StartTime, e.EndTime));
                        MarkerCalculation.CalculateMarker(m, meas, overlaps, true);
                    }
                }
            }
            // While the measurement is running, paused or in ResultMeasured, sums come from the
            // live buffer; in any other state they come from the stored measurement wrapped in a
            // one-item list.
            if (measState == MeasurementState.Running || measState == MeasurementState.Paused || measState == MeasurementState.ResultMeasured)
                marker = MarkerCalculation.CalculateMarkerSumsFromBuffer(meas);
            else
                marker = MarkerCalculation.CalculateMarkerSums(new List<Measurement>() { meas });
            
            // Functions with no instrument get the measurement's serial number, so the instrument
            // match in the final lookup can still succeed.
            if (!string.IsNullOrEmpty(meas.SerialNumber))
            {
                foreach (var mark in marker)
                {
                    foreach (var func in mark.RangeFunctions)
                    {
                        func.Description.Instrument = func.Description.Instrument ?? meas.SerialNumber;
                    }
                }                
            }
                
            var value = marker.FirstOrDefault(m => m.Name == self.Name);            
            // Percentile results are divided by 100, so 4500 becomes 45; this applies only when no
            // post-processing setup is set.
            if (parameter.FunctionType == FunctionType.CleanSMPTInputRecordingPercentiles && parameter.PostProcessingParameterSetup == null)
            {
                var spectrumFunction = (StatisticsFunction)value?.RangeFunctions?.FirstOrDefault(f => f.Description?.FunctionType == FunctionType.CleanSMPTInputRecordingPercentiles);
                return spectrumFunction != null ? spectrumFunction.ResultPercentile(parameter.Name) / 100 : float.NaN;
            }

            // A parameter name starting with "StdDev" reads the standard deviation of the octave
            // spectrum statistics function, scaled by 1/100 in the same way.
            if (parameter.Name != null && parameter.Name.StartsWith("StdDev"))
            {
                var statisticsFunction = (StatisticsFunction)value?.RangeFunctions?.FirstOrDefault(f => f.Description?.FunctionType == FunctionType.OctaveSpectrumStatistics);
                return statisticsFunction != null ? statisticsFunction.StdDev() / 100 : float.NaN;
            }

            // The default path takes the first function whose name and instrument both equal the
            // parameter's.
            return value?.RangeFunctions?.FirstOrDefault(f => f.Name == parameter?.Name && f.Description?.Instrument == parameter.Instrument)?.Result() ?? float.NaN;
        }

        /// <summary>
        /// Creates new descriptor for axis
        /// </summary>
        /// <returns>The axis descriptor</returns>
        /// <param name="sequence">Us online sequence.</param>
        public static AxisDescriptor GetAxisDescriptor(this WebXiSequence sequence)
        {
            // A null sequence returns null. Otherwise the first band, fraction count and vector
            // length come from the sequence, while the axis type is always the member named CPB10.
            if (sequence == null)
                return null;
            int firstCpb = Convert.ToInt32(sequence.DataAxis.CpbFirstBand);
            int length = Convert.ToInt32(sequence.VectorLength);
            int fractions = Convert.ToInt32(sequence.DataAxis.CpbNumberFractions);
            var axisType = (AxisType)Enum.Parse(typeof(AxisType), "CPB10");

            return new AxisDescriptor(axisType, firstCpb, fractions, length, false);
        }

        /// <summary>
        /// After "CPB" is removed, the second character is replaced by a dot. Example: "CPB1N12"
        /// becomes "1N12", then "112", then "1.12", and the "2" check cuts it at the first "2" to
        /// give "1.1". At least two characters must remain after "CPB" is removed, or Remove
        /// throws.
        /// </summary>
        public static string GetRegexSpectrumSearchType(this string self)
        {
            if (string.IsNullOrEmpty(self))
                return string.Empty;
            var ret = self.Replace("CPB", "").Remove(1, 1).Insert(1, ".");
            return ret.Contains("2") && !self.Contains("CPBLN2")
                ? ret.Remove(ret.IndexOf("2", StringComparison.InvariantCulture))
                : ret;
        }

        /// <summary>
        /// Any exception during deserialization gives default(T), which is null for reference
        /// types, so a failed read looks the same as an empty result.
        /// </summary>
        public static T DeserializeXmlStream<T>(this Stream stream)
        {
            try
            {
                var metaDataSerializer = new XmlSerializer(typeof(T));
                return (T)metaDataSerializer.Deserialize(stream);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Accepts only names ending in "Metadata.dat" (any case) that are directly preceded by a
        /// 36-character GUID, the length of Guid.Empty in its default format.
        /// </summary>
        private static bool IsUnattachedAnnotation(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || !name.EndsWith("Metadata.dat", StringComparison.InvariantCultureIgnoreCase))
                return false;
            int lastIndex = name.IndexOf("Metadata.dat", StringComparison.InvariantCultureIgnoreCase);
            int firstIndex = lastIndex - Guid.Empty.ToString().Length;
            // Rejects names with no room for a full GUID before the suffix.
            if (lastIndex <= 0 || firstIndex < 0)
                return false;
            var isGuid = Guid.TryParse(name.Substring(firstIndex, Guid.Empty.ToString().Length), out var guid);
            var guidString = guid.ToString();
            // Returns false when the text is not a GUID or when it equals either of the two listed
            // GUIDs; the comparisons ignore case, because Guid.ToString gives lower case.
            if (!(isGuid && string.Compare(guidString, "FD05F39F-D3E7-4372-94FA-10C7E3F751D1", true, CultureInfo.InvariantCulture) != 0) || string.Compare(guidString, "919C94A7-1057-4D1E-A15B-D81756CB775C", true, CultureInfo.InvariantCulture) == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Keeps only names that pass IsUnattachedAnnotation; null names are dropped.
        /// </summary>
        public static IEnumerable<string> GetUnannotachedAnnotationsOnly(this IEnumerable<string> nodes) => nodes.Where(node => IsUnattachedAnnotation(node));

        /// <summary>
        /// A null node passes a null name, which IsUnattachedAnnotation rejects, so null nodes are
        /// filtered out.
        /// </summary>
        public static IEnumerable<IWebXiNode> GetUnannotachedAnnotationsOnly(this IEnumerable<IWebXiNode> nodes) => nodes.Where(node => IsUnattachedAnnotation(node?.Name));

        /// <summary>
        /// Units not listed fall back to "dBAxis", the same key as dB.
        /// </summary>
        public static string GetYAxisKey(this ParameterUnit self)
        {
            switch (self)
            {
                case ParameterUnit.dB:
                    return "dBAxis";
                case ParameterUnit.MetersPerSecond:
                case ParameterUnit.Mph:
                    return "velocityAxis";
                case ParameterUnit.K:
                case ParameterUnit.C:
                case ParameterUnit.F:
                    return "temperatureAxis";
                case ParameterUnit.Percentage:
                    return "percentageAxis";
                case ParameterUnit.Pa:
                case ParameterUnit.Psi:
                    return "pressureAxis";
                case ParameterUnit.m:
                case ParameterUnit.In:
                    return "lengthAxis";
                default:
                    return "dBAxis";
            }
        }

        public static bool IsWeatherSequence(this SequenceDescription self)
        {
            // A null sequence is never a weather sequence.
            if (self == null)
                return false;
            return self.FunctionType == FunctionType.WeatherInfo;
        }

        public static bool IsWeatherParameter(this ParameterConfiguration self)
        {
            if (self == null)
                return false;
            return self.FunctionType == FunctionType.WeatherInfo;
        }

        public static bool IsCICSequence(this SequenceDescription self)
        {
            if (self == null)
                return false;
            // Membership is decided by exact, case-sensitive name, as IsCICName lists.
            return IsCICName(self.Name); 
        }

        /// <summary>
        /// True only for the four listed names, compared exactly and case-sensitively.
        /// </summary>
        private static bool IsCICName(string name)
        {
            if (name == "CICStatus")
                return true;
            if (name == "CIC125Hz")
                return true;
            if (name == "CIC1000Hz")
                return true;
            if (name == "CIC4000Hz")
                return true;
            return false; 
        }

        public static bool IsCICStatusSequence(this SequenceDescription self)
        {
            if (self == null)
                return false;
            // Only the status name counts here, not the three frequency names.
            if (self.Name == "CICStatus")
                return true;
            return false;
        }

        public static bool IsCICParameter(this ParameterConfiguration self)
        {
            // A null parameter is never a CIC parameter.
            if (self == null) 
                return false;
            return IsCICName(self.Name);
        }

        public static bool IsCICStatusParameter(this ParameterConfiguration self)
        {
            if (self == null)
                return false;
            // Only the status name counts here, not the three frequency names.
            if (self.Name == "CICStatus")
                return true;
            return false;
        }
        /// <summary>
        /// Uses the text of the first unit part when the interpretation descriptor group exists,
        /// has that type and has at least one part; otherwise the unit is guessed from the sequence
        /// name.
        /// </summary>
        public static UnitModel GetUnit(this SequenceDescription sequence)
        {
            if (sequence.DescriptorGroups.TryGetValue(DescriptorConstants.InterpretationDescriptorGroup, out var descriptorTemp) && descriptorTemp is InterpretationDescriptorGroup interpretationDescriptorGroup && interpretationDescriptorGroup.Unit?.Parts?.Count > 0)
                return new UnitModel(interpretationDescriptorGroup.Unit.Parts[0].Text);
            return new UnitModel(GetUnit(sequence.Name));
        }

        public static string GetUnit(this string self)
        {
            // Substring tests in order; the first match wins. "WindSpeedAvg" gives "m/s",
            // "WindDirectionMax" gives "°", crest factor names give an empty unit, and any
            // unmatched name gives "dB".
            if (self.Contains("WindSpeed"))
                return "m/s";
            else if (self.Contains("Temperature"))
                return "K";
            else if (self.Contains("Humidity"))
                return "%";
            else if (self.Contains("Pressure"))
                return "hPa";
            else if (self.Contains("Rainfall"))
                return "mm";
            else if (self.Contains("WindDirection"))
                return "°";
            else if (self.Contains("CrestfactorVibration"))
                return string.Empty;
            return "dB";
        }

        public static string GetMpsImportUnit(this string self)
        {
            // Differs from GetUnit only for temperature names, which give "C" instead of "K".
            if (self.Contains("Temperature"))
                return "C";
            return self.GetUnit();
        }

        /// <summary>
        /// Wind direction names are accepted with both single and double underscores; the other
        /// names have one fixed spelling.
        /// </summary>
        public static bool Is2250WeatherParameter(this string self)
        {
            switch (self)
            {
                case "Wind_Dir_avg":
                case "Wind_Dir_min":
                case "Wind_Dir_max":
                case "Wind_Dir__avg":
                case "Wind_Dir__min":
                case "Wind_Dir__max":
                case "Wind_Speed_avg":
                case "Wind_Speed_min":
                case "Wind_Speed_max":
                case "Amb__Temperature":
                case "Amb__Humidity":
                case "Amb__Pressure":
                case "Amb__Rain_Gauge":
                    return true;
                default:
                    return false;

            }            
        }

        public static bool IsWeatherParameter(this string self)
        {
            switch (self)
            {
                case "WindDirectionAvg":
                case "WindDirectionMin":
                case "WindDirectionMax":
                case "WindDirection":
                case "WindSpeedAvg":
                case "WindSpeedMin":
                case "WindSpeedMax":
                case "WindSpeed":
                case "Temperature":
                case "Humidity":
                case "Pressure":
                case "Rainfall":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps each name Is2250WeatherParameter accepts to a name IsWeatherParameter(string)
        /// accepts; any other name is returned unchanged.
        /// </summary>
        public static string ConvertTo2255(this string self)
        {
            switch (self)
            {
                case "Wind_Dir_avg":
                case "Wind_Dir__avg":
                    return "WindDirectionAvg";
                case "Wind_Dir_min":
                case "Wind_Dir__min":
                    return "WindDirectionMin";
                case "Wind_Dir_max":
                case "Wind_Dir__max":
                    return "WindDirectionMax";
                case "Wind_Speed_avg":
                    return "WindSpeedAvg";
                case "Wind_Speed_min":
                    return "WindSpeedMin";
                case "Wind_Speed_max":
                    return "WindSpeedMax";
                case "Amb__Temperature":
                    return "Temperature";
                case "Amb__Humidity":
                    return "Humidity";
                case "Amb__Pressure":
                    return "Pressure";
                case "Amb__Rain_Gauge":
                    return "Rainfall";
                default:
                    return self;
            }
        }

        /// <summary>
        /// Accepts both naming schemes but leaves out every wind direction name.
        /// </summary>
        public static bool IsWeatherLineParameter(this string self)
        {
            switch (self)
            {
                case "Wind_Speed_avg":
                case "Wind_Speed_min":
                case "Wind_Speed_max":
                case "Amb__Temperature":
                case "Amb__Humidity":
                case "Amb__Pressure":
                case "Amb__Rain_Gauge":

                case "WindSpeedAvg":
                case "WindSpeedMin":
                case "WindSpeedMax":
                case "WindSpeed":
                case "Temperature":
                case "Humidity":
                case "Pressure":
                case "Rainfall":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Cuts characters
        /// </summary>
        /// <param name="self">The string to cut.</param>
        /// <param name="maxLength">The new string length.</param>
        public static string CutToLength(this string self, int maxLength)
        {
            StringBuilder newString = new StringBuilder();
            int charCount = 0;
            var charEnum = System.Globalization.StringInfo.GetTextElementEnumerator(self);
            while(charEnum.MoveNext() && charCount < maxLength)
            {
                newString.Append(charEnum.Current);
                charCount++;
            }

            return newString.ToString();            
        }

        /// <summary>
        /// Convert.ToInt32 rounds halves to even (2.5 gives 2, 3.5 gives 4) before N0 adds the
        /// current culture's group separators, so 12345.6 gives "12,346" in en-US.
        /// </summary>
        public static string LabelFormatter(double d) => Convert.ToInt32(d).ToString("N0");

        /// <summary>
        /// Finds the fewest decimals from 0 to 2 at which all tick labels are distinct; {0.1, 0.2}
        /// gives 1, because both read "0" at 0 decimals. If labels still repeat at 2 decimals, the
        /// loop exits with 3. An empty list gives 0.
        /// </summary>
        public static int CalculateNDecimals(IList<double> tickValues)
        {
            int nDecimals = 0;
            var invariant = CultureInfo.InvariantCulture;

            const int maxDecimals = 2;
            while (nDecimals <= maxDecimals)
            {
                var rounded = tickValues.Select(x => Conversion.ConvertToString(x, $"f{nDecimals}", true)).ToList();
                if (rounded.Distinct().Count() == rounded.Count)
                {
                    break;
                }
                nDecimals++;
            }

            return nDecimals;
        }

        /// <summary>
        /// Breaks text into lines of at most width characters at spaces (for the instrument display);
        /// a word longer than width stands on its own line. Existing line breaks are kept.
        /// </summary>
        public static string WordWrap(string text, int width)
        {
            // Example: "aa bb cc" with width 5 gives "aa bb\ncc", because 2+1+2 = 5 does not
            // exceed the width. Runs of spaces collapse to one, empty paragraphs stay as empty
            // lines, and the output always uses "\n".
            if (string.IsNullOrEmpty(text) || width <= 0)
                return text;
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > width)
                    {
                        lines.Add(line);
                        line = string.Empty;
                    }
                    line = line.Length == 0 ? word : line + " " + word;
                }
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// "A=1,B=3" gives buttons 1 and 3. The text before '=' is ignored, entries without '=' are
        /// skipped, and a non-numeric value makes int.Parse throw. Values are cast without checking
        /// that the enum defines them.
        /// </summary>
        public static List<SLMButtonTypes> GetActiveButtonsFromString(string valueToSplit)
        {
            var retVal = new List<SLMButtonTypes>();
            if (string.IsNullOrWhiteSpace(valueToSplit))
                return retVal;
            var splitted = valueToSplit.Split(',');
            foreach(var s in splitted)
            {
                var splitted2 = s.Split('=');
                if (splitted2.Length < 2)
                    continue;
                retVal.Add((SLMButtonTypes)int.Parse(splitted2[1]));
            }
            return retVal;
        }

        /// <summary>
        /// Rounds the magnitude up to a multiple of fixedBase, then caps the result at
        /// FFTService.LastFrequency. Examples with base 100: 1234 gives 1300, and -1234 gives -1300
        /// (away from zero). A zero base or a zero value is only capped.
        /// </summary>
        public static double RoundUp(this double self, double fixedBase)
        {
            if (fixedBase == 0 || self == 0)
                return Math.Min(self, DORRIBEX.Shared.Core.Services.FFTService.LastFrequency);
            double sign = self > 0 ? 1 : -1;
            self *= sign;
            self /= fixedBase;
            int tmp = (int)Math.Ceiling(self);
            self = tmp * fixedBase;
            self *= sign;
            return Math.Min(self, DORRIBEX.Shared.Core.Services.FFTService.LastFrequency);
        }

        /// <summary>
        /// Evaluates the straight line through the two points at dXValue. With (0,0) and (2,4), x =
        /// 3 gives 6. When dXValue equals p2x, p2y is returned directly; otherwise equal p1x and
        /// p2x divide by zero.
        /// </summary>
        public static double Extrapolate(double p1x, double p1y, double p2x, double p2y, double dXValue)
        {
            double dYValue;
            if (p2x == dXValue)
                dYValue = p2y;
            else
            {
                var slope = (p2y - p1y)/(p2x - p1x);
                var y0 = p1y - slope*p1x;
                dYValue = slope*dXValue + y0;
            }            

            return dYValue; 
        }
    }
}
