/*
 * Lays out the target table for a down-sampled copy of a recording and creates the range functions
 * that reduce each sequence. MakeFastSequences walks the first table of the source storage and
 * adds an empty sequence for each supported data type. It stretches time steps by the down-sample
 * ratio and adds "_lower" and "_upper" companions for numeric sequences that do not already have
 * them. MakeFastFunctions turns each sequence of a given table into a RangeFunction chosen by its
 * function type, skipping companions and three function types, and resets the list before
 * returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Helpers
{
    public partial class GenerateDownSampledRecordings
    {
        /// <summary>
        /// Only creates sequences and sets their index mappings and descriptors; no sample values
        /// are written here.
        /// </summary>
        private void MakeFastSequences(Storage srcStorage, Table targetTable, int downSampleRatio)
        {
            var srcTable = srcStorage.FirstTable;
            var loggingPeriod = 0.0;
            foreach (var srcSequence in srcTable.Sequences)
            {
                Sequence newSequence;
                var type = srcSequence.DataType;
                // The int, short and double sequences always get Explicit index mapping, whatever
                // the source used. BKTimeSpan and DataQuality sequences keep the source's mapping
                // type and primary flag.
                if (type == typeof(int))
                {
                    newSequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name, IndexMappingType.Explicit);
                }
                else if (type == typeof(short))
                {
                    newSequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name, IndexMappingType.Explicit);
                }
                else if (type == typeof(double))
                {
                    newSequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name, IndexMappingType.Explicit);
                }
                else if (type == typeof(BKTimeSpan))
                {
                    newSequence = targetTable.AddSequence<BKTimeSpan>(srcSequence.FunctionType, srcSequence.Name, srcSequence.IndexMapping.Type, srcSequence.IsPrimarySequence);

                    // The period grows with the ratio: a 1 s logging period with a ratio of 10
                    // becomes an initial value of 10 s in the target.
                    if (srcSequence.Name.Contains("LoggingPeriodTime") || srcSequence.Name.Equals("ElapsedTime"))
                    {
                        var logPeriod = ((Sequence<BKTimeSpan>)srcSequence).IndexMapping.InitialValue;
                        // A source time sequence without an initial value stops the whole layout
                        // with an ArgumentException.
                        if (!logPeriod.HasValue) throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
                        loggingPeriod = logPeriod.Value.TotalSeconds;
                        ((Sequence<BKTimeSpan>)newSequence).IndexMapping.InitialValue = BKTimeSpan.FromSeconds(logPeriod.Value.TotalSeconds * downSampleRatio);
                    }

                    if (srcSequence.Name == "StartTime")
                    {
                        // The delta is scaled in seconds and turned back into ticks at 10,000,000
                        // per second. For example, 0.5 s with ratio 4 gives 2 s, or 20,000,000
                        // ticks; the long cast drops any fractional tick.
                        var delta = ((BKTimeSpan)srcSequence.IndexMapping.LinearDelta).TotalSeconds * downSampleRatio;
                        ((Sequence<BKTimeSpan>)newSequence).IndexMapping.LinearDelta = new BKTimeSpan(new TimeSpan((long)(delta * 10000000)));
                    }
                }
                else if (type == typeof(DataQuality))
                {
                    newSequence = targetTable.AddSequence<DataQuality>(srcSequence.FunctionType, srcSequence.Name, srcSequence.IndexMapping.Type, srcSequence.IsPrimarySequence);
                }
                else
                {
                    // Sequences of other data types get no target sequence, no descriptors and no
                    // companions.
                    continue;
                }

                // Each companion added below is given the same descriptors from the source
                // sequence.
                SetDescriptors(srcSequence, newSequence);

                if (!srcSequence.Name.Contains("_lower") && !srcSequence.Name.Contains("_upper"))
                {
                    // This is a substring test on names. If the source has "Level" and
                    // "Level_lower", no new companions are added for "Level", so the source's own
                    // bounds are not duplicated.
                    var parentSequence = srcTable.Sequences.All(s => !s.Name.Contains(srcSequence.Name + "_lower"));
                    if (parentSequence)
                    {
                        // Only short, int and double sequences get companions, each of the same
                        // type and function type as their parent.
                        if (type == typeof(short))
                        {
                            newSequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name + "_lower", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                            newSequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name + "_upper", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                        }
                        else if (type == typeof(int))
                        {
                            newSequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name + "_lower", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                            newSequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name + "_upper", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                        }
                        else if (type == typeof(double))
                        {
                            newSequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name + "_lower", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                            newSequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name + "_upper", IndexMappingType.Explicit);
                            SetDescriptors(srcSequence, newSequence);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces at most one function per sequence of the table, in table order.
        /// </summary>
        public List<RangeFunction> MakeFastFunctions(Table table, Measurement measurement = null)
        {
            var functions = new List<RangeFunction>();
            foreach (var sequence in table.Sequences)
            {
                // These three function types never get a function here.
                if (sequence.FunctionType == FunctionType.DoseRangeAdd1H2L || sequence.FunctionType == FunctionType.DoseRange1H2L || sequence.FunctionType == FunctionType.LiveMessages)
                {
                    continue;
                }

                // Companion sequences get no function of their own. This test uses EndsWith, while
                // MakeFastSequences matches "_lower" and "_upper" anywhere in the name.
                if (sequence.Name.EndsWith("_lower") || sequence.Name.EndsWith("_upper"))
                {
                    continue;
                }

                // One description is built per remaining sequence from the table's storage and
                // handed to the chosen function.
                var fd = PELTAVELStorageService.CreateDescription(table.Storage, sequence);
                // Function types without a case fall through and add nothing to the list.
                switch (sequence.FunctionType)
                {
                    case FunctionType.DoseAdd:
                    case FunctionType.DoseIndicator:
                        functions.Add(new DoseAddFunction(fd, sequence.Name));
                        break;
                    case FunctionType.Pressure:
                    case FunctionType.DoseRange:
                    case FunctionType.DoseRangeAdd:
                        functions.Add(new MaxFunction(fd, sequence.Name));
                        break;
                    case FunctionType.DoseMin:
                        functions.Add(new MinFunction(fd, sequence.Name));
                        break;
                    case FunctionType.DoseMax:
                        functions.Add(new TaktMaxFunction(fd, sequence.Name));
                        break;
                    case FunctionType.SoundExposureLevel:
                        functions.Add(new SoundExposureFunction(fd, sequence.Name, false));
                        break;
                    case FunctionType.SoundExposureLevelStandard:
                        // Only the avS4 and avS5 averaging modes add a function; any other mode
                        // adds none for this sequence.
                        if (sequence.Averaging.AveragingMode == AveragingMode.avS4)
                            functions.Add(new Lavs4DoseAddFunction(fd, sequence.Name));
                        else if (sequence.Averaging.AveragingMode == AveragingMode.avS5)
                            functions.Add(new Lavs5DoseAddFunction(fd, sequence.Name));
                        break;
                    case FunctionType.WeightySpectrum:
                        functions.Add(new SpectrumDoseAddFunction(fd, sequence.Name));
                        break;
                    case FunctionType.ChannelSpectrum:
                    case FunctionType.SpectrumMax:
                        functions.Add(new SpectrumMaxFunction(fd, sequence.Name));
                        break;
                    case FunctionType.SpectrumMin:
                        functions.Add(new SpectrumMinFunction(fd, sequence.Name));
                        break;
                    case FunctionType.WeatherValues:
                        // The weather function is built from the description alone, without the
                        // sequence name.
                        functions.Add(GetWeatherFunction(fd));
                        break;
                }
            }

            // Every function is reset before the list is returned, so callers start from the reset
            // state.
            foreach (var function in functions)
            {
                function.Reset();
            }

            return functions;
        }
    }
}
