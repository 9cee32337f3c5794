/*
 * Builds the set of range functions that summarize each sequence of a stored recording table, and
 * converts values between their stored short form and floating-point form. MakeFunctions walks the
 * table's sequences, skips those it does not summarize, and picks a function class from the
 * sequence's function type and whether its post-processing setup is Moving; Direction sequences
 * are handed to GetWeatherFunction, which chooses by name. Derived functions for crest factor,
 * difference parameters and custom percentiles are then added, looking up functions already in the
 * list, so they must come after the main loop. Every function is reset before the list is
 * returned. The scaling helpers treat short.MinValue as the "no value" marker and store dB values
 * in hundredths.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// This class handles stuff like statistics, filters, weighting and such
///
///
/// Resolution:
/// 2 = 5min / 300s / 600 samples (min since we want 3min per page => 3*4 = 12)
/// 1 = 10min/ 600s / 1200 samples
/// 0 = 20min/ 1200s / 2400 samples
/// -1 = 1h / 3600s / 7200 samples
///
/// </summary>
public partial class GenerateDownSampledRecordings
{
    private string _statsFrom2250 = "None";
    private string _cpbstatsFrom2250 = "None";
    private static int _maxSamplesForLiveMeasurement = 600;
    /// <summary>
    /// Resolved from the MvvmCross IoC container when the instance is constructed, so an
    /// IAppDetails must be registered before any instance is created.
    /// </summary>
    private readonly IAppDetails _appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();

    /// <summary>
    /// FileVersion:
    /// 1: 3D03
    /// 2: 3D04
    /// 3: 3D05
    /// </summary>
    public static int FileVersion { get; set; } = 2;

    private static readonly int _bufferSize = 100; // fixed 100 samples per measurement unit

    /// <summary>
    /// Generate functions for each function in the recording
    /// </summary>
    /// <param name="table"></param>
    /// <returns></returns>
    public List<RangeFunction> MakeFunctions(Table table, Measurement measurement = null, bool generatedMeasurement = false)
    {
        // Any storage whose path does not end in "loggingx1.peltavel" counts as logging. The moving
        // dose, exposure and fourth-power functions receive this flag, and it also decides between
        // max and statistics for moving fourth-power sequences further down.
        var isLogging = !table.Storage.Path.EndsWith("loggingx1.peltavel");

        // Only done when a measurement is given; without one, the statistics constructors below
        // receive _fractiles and _sensitivity as they already stand.
        if (measurement != null)
            SetupStatistics(measurement);

        var functions = new List<RangeFunction>();

        #region Level functions

        foreach (var sequence in table.Sequences)
        {
            // Raw linear, FIR-filtered and resultant 3D time signals get no summarizing function.
            if ((sequence.FunctionType == FunctionType.LinearTimeSignal || sequence.FunctionType == FunctionType.FirFilteredTimeresponse) ||
                sequence.FunctionType == FunctionType.Resultant3DSignal)
            {
                continue;
            }

            // Sequences whose names end in "_lower" or "_upper" are skipped whatever their
            // function type.
            if (sequence.Name.EndsWith("_lower") || sequence.Name.EndsWith("_upper"))
            {
                continue;
            }

            // A fourth-power FIR sequence is kept only when its name contains "$";
            // communication-device sequences are always dropped.
            if ((sequence.FunctionType == FunctionType.FirFilteredFourthtimeresponse && !sequence.Name.Contains("$")) ||
                sequence.FunctionType == FunctionType.Communicationdevice)
            {
                continue;
            }

            // The description is built once per sequence and passed to whichever function the
            // switch picks.
            var p = PELTAVELStorageService.CreateDescription(table.Storage, sequence);
            // Profiles are not supported here
            if (p.PostProcessingParameterSetup is
                {
                    PostProcessingParameterType: PostProcessingTypes.Profile
                } && measurement != null)
            {
                // Profile parameters are skipped only when a measurement is given; with a null
                // measurement they still reach the switch.
                continue;
            }

            // Names containing "Mov" but no "$" are dropped when a measurement is given, and the
            // next check drops them for generated measurements too.
            if (measurement != null && !sequence.Name.Contains("$") && sequence.Name.Contains("Mov"))
            {
                continue;
            }

            if (generatedMeasurement && !sequence.Name.Contains("$") && sequence.Name.Contains("Mov"))
            {
                continue;
            }

            // Most cases follow one rule: a Moving post-processing setup yields the moving
            // variant, while a null setup or any other type yields the plain variant.
            switch (sequence.FunctionType)
            {
                case FunctionType.FirFilteredSquaretimeresponse:
                case FunctionType.SignalDosemeter:
                {
                    if (p.PostProcessingParameterSetup != null &&
                        p.PostProcessingParameterSetup.PostProcessingParameterType ==
                        PostProcessingTypes.Moving)
                    {
                        functions.Add(new MovingDoseAddFunction(p, sequence.Name, isLogging));
                    }
                    else
                    {
                        functions.Add(new DoseAddFunction(p, sequence.Name));
                    }

                    break;
                }
                case FunctionType.FirFilteredHoldtimeresponse:
                case FunctionType.HoldtimeresponseSignal:
                {
                    if (p.PostProcessingParameterSetup != null &&
                        p.PostProcessingParameterSetup.PostProcessingParameterType ==
                        PostProcessingTypes.Moving)
                    {
                        functions.Add(new MovingMaxFunction(p, sequence.Name));
                    }
                    else
                    {
                        functions.Add(new MaxFunction(p, sequence.Name));
                    }

                    break;
                }
                case FunctionType.FirintegratedSignaltimeresponse:
                {
                    if (p.PostProcessingParameterSetup != null &&
                        p.PostProcessingParameterSetup.PostProcessingParameterType ==
                        PostProcessingTypes.Moving)
                    {
                        functions.Add(new MovingMinFunction(p, sequence.Name));
                    }
                    else
                    {
                        functions.Add(new MinFunction(p, sequence.Name));
                    }

                    break;
                }
                case FunctionType.TaktMax:
                    functions.Add(new TaktMaxFunction(p, sequence.Name));
                    break;
                case FunctionType.TimeSignalSoundExposure:
                {
                    if (p.PostProcessingParameterSetup != null &&
                        p.PostProcessingParameterSetup.PostProcessingParameterType ==
                        PostProcessingTypes.Moving)
                    {
                        functions.Add(new MovingSoundExposureFunction(p, sequence.Name, isLogging));
                    }
                    else
                    {
                        // The plain sound-exposure function always gets false for the flag,
                        // whatever isLogging holds.
                        functions.Add(new SoundExposureFunction(p, sequence.Name, false));
                    }

                    break;
                }
                case FunctionType.TimeSignalFourthPowerLavs:
                {
                    // Only avS4 and avS5 averaging produce a function; any other averaging mode
                    // adds nothing for this sequence.
                    if (sequence.Averaging.AveragingMode == AveragingMode.avS4)
                    {
                        if (p.PostProcessingParameterSetup != null &&
                            p.PostProcessingParameterSetup.PostProcessingParameterType ==
                            PostProcessingTypes.Moving)
                        {
                            functions.Add(new MovingLavs4DoseAddFunction(p, sequence.Name, isLogging));
                        }
                        else
                        {
                            functions.Add(new Lavs4DoseAddFunction(p, sequence.Name));
                        }
                    }
                    else if (sequence.Averaging.AveragingMode ==
                             AveragingMode.avS5)
                    {
                        if (p.PostProcessingParameterSetup != null &&
                            p.PostProcessingParameterSetup.PostProcessingParameterType ==
                            PostProcessingTypes.Moving)
                        {
                            functions.Add(new MovingLavs5DoseAddFunction(p, sequence.Name, isLogging));
                        }
                        else
                        {
                            functions.Add(new Lavs5DoseAddFunction(p, sequence.Name));
                        }
                    }

                    break;
                }
                case FunctionType.HoldTimeresponseStatistics:
                {
                    if (p.PostProcessingParameterSetup != null &&
                        p.PostProcessingParameterSetup.PostProcessingParameterType ==
                        PostProcessingTypes.Moving)
                    {
                        functions.Add(new MovingStatisticsFunction(p, sequence.Name, _fractiles, _sensitivity));
                    }
                    else
                    {
                        var stat = new StatisticsFunction(p, sequence.Name, _fractiles, _sensitivity);
                        // True only when a measurement is given and its IsFrom2250 is set; a null
                        // measurement gives false.
                        stat.From2250 = measurement is { IsFrom2250: true };
                        functions.Add(stat);
                    }

                    break;
                }
                case FunctionType.StatisticsCpbSpectrumtimeresponse:
                {
                    // The last argument is VectorLength divided by (statistics counters + 3),
                    // using integer division. For example, a vector length of 330 with 107
                    // counters gives 330 / 110 = 3. If NoOfStatisticsCounters has no value, .Value
                    // throws.
                    var stat = new StatisticsCPBFunction(p, sequence.Name, _fractiles, _sensitivity,
                        sequence.VectorLength / (sequence.DataAxis.NoOfStatisticsCounters.Value + 3));
                    stat.From2250 = measurement is { IsFrom2250: true };
                    functions.Add(stat);
                    break;
                }
                case FunctionType.FirFilteredFourthtimeresponse:
                    // Only a Moving setup creates a function here. A "$" fourth-power sequence
                    // with no setup, or with a non-moving setup, adds nothing. Logging storage
                    // gets a moving max; other storage gets moving statistics.
                    if (p.PostProcessingParameterSetup != null)
                    {
                        if (p.PostProcessingParameterSetup.PostProcessingParameterType ==
                            PostProcessingTypes.Moving)
                        {
                            if (isLogging)
                            {
                                functions.Add(new MovingMaxFunction(p, sequence.Name));
                            }
                            else
                            {
                                functions.Add(new MovingStatisticsFunction(p, sequence.Name, _fractiles,
                                    _sensitivity));
                            }
                        }
                    }

                    break;
                case FunctionType.SpectrumDoseAdd:
                    functions.Add(new SpectrumDoseAddFunction(p, sequence.Name));
                    break;
                case FunctionType.SpectrumMaxhold:
                    functions.Add(new SpectrumMaxFunction(p, sequence.Name));
                    break;
                case FunctionType.SpectrumMinhold:
                    functions.Add(new SpectrumMinFunction(p, sequence.Name));
                    break;
                case FunctionType.Direction:
                    // The weather function class is chosen from the parameter name, not the
                    // function type.
                    functions.Add(GetWeatherFunction(p));
                    break;
                default:
                    // Unmatched function types add a DummyFunction only for generated measurements
                    // whose sequence name contains "Stat" or "Fast"; all other unmatched sequences
                    // add nothing.
                    if ((sequence.Name.Contains("Stat") || sequence.Name.Contains("Fast")) & generatedMeasurement)
                    {
                        functions.Add(new DummyFunction(p, sequence.Name));
                    }

                    break;
            }
        }

        #endregion

        #region Vibrations

        // Built after the main loop because the crest function is handed the functions already
        // created for the linear and peak sequences.
        var crestSequence =
            table.Sequences.FirstOrDefault(s => s.Name == "CrestfactorVibration");
        if (crestSequence != null)
        {
            var linearSequence =
                table.Sequences.FirstOrDefault(s => s.Name == "LinearVibration");
            var peakSequence =
                table.Sequences.FirstOrDefault(s =>
                    s.Name == "PeakVibration");

            if (linearSequence != null && peakSequence != null)
            {
                // FirstOrDefault may return null when the loop created no function for that name,
                // and the null is passed to CrestFunction as it is.
                var linear = functions.FirstOrDefault(k => k.Name == linearSequence.Name);
                var peak = functions.FirstOrDefault(k => k.Name == peakSequence.Name);

                functions.Add(new CrestFunction(
                    PELTAVELStorageService.CreateDescription(table.Storage, crestSequence),
                    crestSequence.Name,
                    linear, peak));
            }
        }

        #endregion

        #region Difference parameter functions

        // Each Difference setting from the project needs both its sequence and its difference
        // sequence in this table, and a resolvable function for each, before a DifferenceFunction
        // is added.
        if (measurement?.Project != null)
        {
            foreach (PostProcessingParameter postProcessedParameter in measurement.Project
                         .ReadPostProcessingParametersSettings()
                         .Where(p => p.PostProcessingParameterType == PostProcessingTypes.Difference))
            {
                var sequence = table.Sequences.FirstOrDefault(s => s.Name ==
                                                                   postProcessedParameter
                                                                       .ParameterInternalName);

                var differenceSequence =
                    table.Sequences.FirstOrDefault(s =>
                        s.Name == postProcessedParameter.DifferenceParameterInternalName);

                if (sequence != null && differenceSequence != null)
                {
                    var parameter =
                        RangeFunction.GetDifferenceParameterFunction(measurement, functions, sequence.Name);
                    var differenceParameter = RangeFunction.GetDifferenceParameterFunction(
                        measurement,
                        functions,
                        differenceSequence.Name);
                    if (parameter != null && differenceParameter != null)
                    {
                        //  Get base parameters of the selected parameters so that we keep the axes
                        var base_param =
                            PELTAVELStorageService.CreateDescription(table.Storage,
                                sequence);

                        // The function is named after the setting's PersistedName, not the
                        // sequence name.
                        functions.Add(new DifferenceFunction(
                            postProcessedParameter.CreateParameterConfiguration(
                                base_param), postProcessedParameter.PersistedName, parameter,
                            differenceParameter));
                    }
                }
            }
        }

        #endregion

        #region Statistics functions

        // Each Percentile setting can add up to two functions, one built on the "LN1" broadband
        // sequence and one on the "CPBLN1" spectrum sequence.
        if (measurement?.Project != null)
            foreach (var postProcessedParameter in measurement.Project.ReadPostProcessingParametersSettings()
                         .Where(p => p.PostProcessingParameterType ==
                                     PostProcessingTypes.Percentile))
            {
                var sequence = table.Sequences.FirstOrDefault(s => s.Name == "LN1");
                if (sequence != null)
                {
                    var param = PELTAVELStorageService.CreateDescription(table.Storage, sequence);
                    var parameter = postProcessedParameter.CreateParameterConfiguration(param);
                    // "F" is checked before "S", and the fallback is an empty suffix. Trace: a
                    // local name containing "F" with percentile 5 gives "LAF", then " " for values
                    // under 10, then "5.0", so "LAF 5.0". Percentile 90 gives "LAF90.0".
                    var localName = "LA" + (param.LocalName.Contains("F") ? "F" : param.LocalName.Contains("S") ? "S" : "");
                    parameter.LocalName = localName +
                                          (postProcessedParameter.Percentile < 10 ? " " : "") +
                                          postProcessedParameter.Percentile.ToString("f1");
                    // The percentile is passed in hundredths (5.0 becomes 500, 99.5 becomes 9950).
                    // The list must already hold a StatisticsFunction, or First() throws.
                    var customStatPParam = new CustomPercentileFunction(parameter, postProcessedParameter.PersistedName,
                        (short)(postProcessedParameter.Percentile * 100),
                        functions.OfType<StatisticsFunction>().First());

                    functions.Add(customStatPParam);
                }

                var cpbSequence = table.Sequences.FirstOrDefault(s => s.Name == "CPBLN1");
                if (cpbSequence != null)
                {
                    var cpbParam = PELTAVELStorageService.CreateDescription(table.Storage, cpbSequence);
                    var cpbParameter = postProcessedParameter.CreateParameterConfiguration(cpbParam);
                    // Unlike the broadband name, this one embeds the weighting and falls back to
                    // "eq". With weighting A and no "F" or "S" in the local name, the result is
                    // "LAeq"; a percentile of 50 then gives "LAeq50.0".
                    var cpblocalName = "L" + cpbParam.Weighting.ToString() + (cpbParam.LocalName.Contains("F")
                        ? "F"
                        : cpbParam.LocalName.Contains("S")
                            ? "S"
                            : "eq");
                    cpbParameter.LocalName = cpblocalName + (postProcessedParameter.Percentile < 10 ? " " : "") +
                                             postProcessedParameter.Percentile.ToString("f1");
                    // The axis configuration is copied from the CPB description so the custom
                    // function keeps the spectrum's band layout.
                    cpbParameter.AxisConfiguration = cpbParam.AxisConfiguration;

                    // Named with cpbParameter.Name, whereas the broadband percentile uses
                    // PersistedName. It requires a StatisticsCPBFunction already in the list.
                    var customCpbStatPparam = new CustomPercentileCPBFunction(cpbParameter, cpbParameter.Name,
                        (short)(postProcessedParameter.Percentile * 100),
                        functions.OfType<StatisticsCPBFunction>().First());

                    functions.Add(customCpbStatPparam);
                }
            }
        #endregion

        // Reset runs on every function, including the derived ones added after the main loop.
        foreach (var function in functions)
        {
            function.Reset();
        }

        return functions;
    }

    /// <summary>
    /// Create the function for a weather parameter
    /// </summary>
    /// <param name="parameter"></param>
    private RangeFunction GetWeatherFunction(ParameterConfiguration parameter)
    {
        // A null setup counts as not moving.
        var isMoving = parameter.PostProcessingParameterSetup is
        {
            PostProcessingParameterType: PostProcessingTypes.Moving
        };


        // Matching is case-insensitive and checked in order, so a name containing both "max" and
        // "min" gets a max function.
        if (parameter.Name.ToLower().Contains("max"))
        {
            if (isMoving)
            {
                return new MovingMaxFunction(parameter, parameter.Name);
            }
            else
            {
                return new MaxFunction(parameter, parameter.Name);
            }
        }
        else if (parameter.Name.ToLower().Contains("min"))
        {
            if (isMoving)
            {
                return new MovingMinFunction(parameter, parameter.Name);
            }
            else
            {
                return new MinFunction(parameter, parameter.Name);
            }
        }
        else if (parameter.Name.ToLower().Contains("rainfall"))
        {
            if (isMoving)
            {
                return new MovingSumFunction(parameter, parameter.Name);
            }
            else
            {
                return new SumFunction(parameter, parameter.Name);
            }
        }
        else if (parameter.Name.ToLower().Contains("winddirection"))
        {
            if (isMoving)
            {
                return new MovingAngularAverageFunction(parameter, parameter.Name);
            }
            else
            {
                return new AngularAverageFunction(parameter, parameter.Name);
            }
        }
        else
        {
            if (isMoving)
            {
                return new MovingAverageFunction(parameter, parameter.Name);
            }
            else
            {
                return new AverageFunction(parameter, parameter.Name);
            }
        }
    }

    /// <summary>
    /// All four level converters behave the same as UnScaleValue with its default dB-hundredths
    /// conversion.
    /// </summary>
    private short UnScaleLevel1(float e) => UnScaleValue(e);

    private short UnScaleLevel2(float e) => UnScaleValue(e);

    private short UnScaleLevel3(float e) => UnScaleValue(e);

    private short UnScaleLevel4(float e) => UnScaleValue(e);

    /// <summary>
    /// NaN maps to short.MinValue, the same marker ScaleValue and ScaleSpectrum read back as NaN.
    /// Otherwise the value is multiplied by 100 and rounded away from zero: 65.436 becomes 6543.6,
    /// then 6544, and 0.005 becomes 0.5, then 1. The scaled value must fit a short, which means
    /// staying within about ±327.67 in dB.
    /// </summary>
    private short UnScaleValue(float value, bool convertFromdB100 = true)
    {
        return float.IsNaN(value)
            ? short.MinValue
            : (short)Math.Round(value * (convertFromdB100 ? 100 : 1), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Reads column 0 of row bufferCount. A short equal to short.MinValue gives NaN; otherwise dB
    /// values are divided by 100 (6544 becomes 65.44) and other units are returned unchanged. A
    /// double equal to double.MinValue gives NaN, and any other element type also gives NaN.
    /// </summary>
    private double ScaleValue(Sequence srcSequence, int bufferCount)
    {
        if (srcSequence.Data[bufferCount, 0] is short sValue)
        {
            if (sValue == short.MinValue)
            {
                return double.NaN;
            }
            else
            {
                return GeneralHelper.GetUnit(srcSequence).Unit == ParameterUnit.dB ? sValue / 100f : sValue;
            }
        }
        else if (srcSequence.Data[bufferCount, 0] is double value)
        {
            return value == double.MinValue ? double.NaN : value;
        }

        return double.NaN;
    }

    /// <summary>
    /// From short with canonical scaling back to float
    ///
    /// </summary>
    /// <param name="srcSequence"></param>
    /// <param name="bufferCount"></param>
    /// <returns></returns>
    private CPBSpectrum ScaleSpectrum(Sequence srcSequence, int bufferCount)
    {
        CPBSpectrum spectrum = new CPBSpectrum();

        var dataAxis = srcSequence.DataAxis;
        // Both the fraction count and the first band are needed to build the CPB axis; without
        // either, the storage is rejected with an ArgumentException.
        if (!dataAxis.CpbNumberFractions.HasValue || !dataAxis.CpbFirstBand.HasValue)
            throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");

        // The axis length comes from the data axis, so the value array below has the same length.
        spectrum.AxisDescriptor = new AxisDescriptor(AxisType.CPB10, dataAxis.Length,
            dataAxis.CpbNumberFractions.Value,
            dataAxis.CpbFirstBand.Value, false);
        // When the data is a Matrix<short>, the whole row is converted at once by dividing each
        // entry by 100.
        if (srcSequence.Data is Matrix<short> data)
            spectrum.Values = data.GetRow(bufferCount).Apply(m => (float)m / 100f, null).ToArray();
        else
        {
            spectrum.Values = new float[srcSequence.DataAxis.Length];
            for (int i = 0, length = srcSequence.DataAxis.Length; i < length; i++)
            {
                // Each element is unboxed as a short, so this path expects short entries.
                // short.MinValue becomes NaN, and other values are divided by 100 (for example,
                // -1234 becomes -12.34).
                var item = (short)srcSequence.Data[bufferCount, i];
                spectrum.Values[i] = item == short.MinValue ? float.NaN : (float)item / 100f;
            }
        }

        return spectrum;
    }
}
