/*
 * Builds the measurement tables of a Word report as tab-separated text, one row per line, and
 * hands each text to CreateTable before storing the result in the shared Hashtable.
 * AddMeasurementTable picks the layout from the partition's test type and standard. SPC tests go
 * to AddSPCResultTable, which fills a per-position result table and then a per-band averages
 * table. Acoustics tests get a band table of levels, reverberation and result, and room background
 * measurements get a band table of noise levels. Because Hashtable.Add throws ArgumentException on
 * an existing key, each table key can be filled only once per Hashtable. GetLocalDomainDataName
 * separately maps internal keys to English labels.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class WordExport
    {
        #region Private Methods
        /// <summary>
        /// Chooses one of three layouts and adds at most one table. A null partition adds nothing.
        /// If the test is not SPC, the standard is not Acoustics and the test is not a room
        /// background measurement, nothing is added either. An Acoustics room background test falls
        /// through to the last branch, because the middle branch excludes that test type.
        /// </summary>
        private static void AddMeasurementTable(IProject project, Partition partition, System.Collections.Hashtable texts, MvvmCross.Localization.IMvxTextProvider textProvider, BckSpectrumsWrapper bckSpectrums, int nrDecimals)
        {
            if (partition == null) return;
            if (partition.TestType == SuppTask.SPC)
                AddSPCResultTable(project, partition, texts, textProvider, nrDecimals);
            else if (project.AppSetup.Standard == SuppStd.Acoustics && partition.TestType != SuppTask.RoomBckMeasurement)
            {
                var sb = new StringBuilder();
                // The result column is the first result not named "ShiftedRefCurve", taken in the
                // enumeration order of the Values collection; L1, L2 and B2 are averages found by
                // exact name.
                var deltaL = project.Results?.Values.FirstOrDefault(v => v.ParameterName != "ShiftedRefCurve");
                var l1 = project.Averages?.Values.FirstOrDefault(v => v.ParameterName == "L1");
                var l2 = project.Averages?.Values.FirstOrDefault(v => v.ParameterName == "L2");
                var b2 = project.Averages?.Values.FirstOrDefault(v => v.ParameterName == "B2");
                // The reverberation spectrum is the T20 or T30 average, as chosen by the project
                // setup's CalculateUsing value.
                var cNR = project.Averages?.Values.FirstOrDefault(v => v.ParameterName == (project.AppSetup.CalculateUsing == CalculateUsing.T20 ? "T20" : "T30"));

                // An NR result has no reverberation column, so the reverberation spectrum is
                // dropped before any header is written.
                if (deltaL?.ParameterName == "NR")
                    cNR = null;

                // The first spectrum found in this order fixes the band count for every row. All
                // other spectra are indexed by the same band number, so each one must hold at
                // least NoOfBands values or indexing throws. With no spectrum at all, the text
                // stays empty.
                var axisDescriptor = deltaL?.AxisDescriptor ?? l2?.AxisDescriptor ?? l1?.AxisDescriptor ?? b2?.AxisDescriptor ?? cNR?.AxisDescriptor;
                if (axisDescriptor != null)
                {
                    // Three kinds of rows follow: names, then units, then one row per band.
                    // Columns appear in the same order in each row (frequency, L1, L2, B2,
                    // reverberation, result), so a change to one row must be mirrored in the other
                    // two.
                    sb.Append(textProvider.GetText("", "", "Frequency") + "\t");
                    if (l1 != null)
                    {
                        sb.Append("L1\t");
                    }

                    if (l2 != null)
                    {
                        sb.Append("L2\t");
                    }

                    if (b2 != null)
                    {
                        sb.Append("B2\t");
                    }

                    // The reverberation column appears only when at least one band differs from
                    // float.MinValue, which marks a band without data. It is headed A2 when the
                    // result is FTL and the receiver room has a known volume, and T2 otherwise.
                    if (cNR?.Values != null && cNR.Values.Any(p => p != float.MinValue))
                    {
                        if (deltaL?.ParameterName == "FTL" && partition?.ReceiverRoom != null && !float.IsNaN(partition.ReceiverRoom.Volume))
                            sb.Append("A2\t");
                        else
                            sb.Append("T2\t");
                    }

                    if (deltaL != null)
                        sb.Append(deltaL.LocalName + "\t");
                    sb.AppendLine();
                    sb.Append("[Hz]\t");
                    if (l1 != null)
                        sb.Append("[dB]\t");

                    if (l2 != null)
                        sb.Append("[dB]\t");

                    if (b2 != null)
                        sb.Append("[dB]\t");

                    // These conditions must stay identical to the header ones above, so that the
                    // unit lands under the matching name, square metres for A2 and seconds for T2.
                    if (cNR?.Values != null && cNR.Values.Any(p => p != float.MinValue))
                    {
                        if (deltaL?.ParameterName == "FTL" && partition?.ReceiverRoom != null && !float.IsNaN(partition.ReceiverRoom.Volume))
                            sb.Append("[" + textProvider.GetText("", "", "SquareMeter") + "]\t");
                        else
                            sb.Append("[" + textProvider.GetText("", "", "SecondUnit") + "]\t");
                    }
                    if (deltaL != null)
                        sb.Append("[dB]\t");
                    sb.AppendLine();
                    for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                    {
                        // A band label is reduced to a plain number in hertz. For example,
                        // "1.25kHz" becomes "1.25k", the k sets a multiplier of 1000, parsing
                        // gives 1.25, and the cell reads 1250.
                        var freql = AxisDescriptor.FrequencyFromDescriptors(i, axisDescriptor.FirstValue, axisDescriptor.Delta).Replace("Hz", "");
                        int multiple = 1;
                        if (freql.Contains("k"))
                        {
                            multiple = 1000;
                            freql = freql.Replace("k", "");
                        }

                        // The label is read with the invariant culture first, so a decimal point
                        // is not taken as a group separator; the current culture is tried next.
                        if (double.TryParse(freql, NumberStyles.Float, CultureInfo.InvariantCulture, out var freq) || double.TryParse(freql, out freq))
                        {
                            freq = multiple * freq;
                            // f0 rounds to a whole hertz. A label that parses in neither culture
                            // is written as it stands, without the "Hz".
                            sb.Append(freq.ToString("f0") + "\t");
                        }
                        else
                            sb.Append(freql + "\t");
                        // Levels are printed with one decimal, so 63.47 shows as 63.5.
                        if (l1?.Values != null)
                            sb.Append(l1.Values[i].ToString("f1") + "\t");
                        if (l2?.Values != null)
                            sb.Append(l2.Values[i].ToString("f1") + "\t");
                        if (b2?.Values != null)
                            sb.Append(b2.Values[i].ToString("f1") + "\t");
                        // The same test as in the header rows decides whether this band gets a
                        // reverberation cell, which keeps the column count equal across rows.
                        if (cNR?.Values != null && cNR.Values.Any(p => p != float.MinValue))
                        {
                            // A2 is the equivalent absorption area from the Sabine relation A =
                            // 0.16·V/T; for V = 50 m³ and T = 0.8 s this prints 10.0 m². A zero
                            // reverberation value yields infinity in the cell. A band without data
                            // shows as "---".
                            if (cNR.Values[i] == float.MinValue)
                                sb.Append("---\t");
                            else if (deltaL?.ParameterName == "FTL" && partition?.ReceiverRoom != null && !float.IsNaN(partition.ReceiverRoom.Volume))
                                sb.Append((0.16 * partition.ReceiverRoom.Volume / cNR.Values[i]).ToString("f1") + "\t");
                            else
                                sb.Append(cNR.Values[i].ToString("f2") + "\t");
                        }

                        if (deltaL?.Values != null)
                        {
                            // The result value is formatted with one decimal, and then it and the
                            // band index go to AddBackgroundIndication, whose returned text
                            // becomes the cell.
                            sb.Append(AddBackgroundIndication(project, deltaL.Values[i].ToString("f1"), i) + "\t");
                        }
                        sb.AppendLine();
                    }

                }


                // The table is built and stored even when no axis was found, in which case its
                // text is empty.
                var table = CreateTable(sb.ToString(), false, null, false, false);
                texts.Add("measurementTable", table);
            }
            else if (partition.TestType == SuppTask.RoomBckMeasurement)
            {
                // Without background spectra there is nothing to show, so no table is added under
                // this key.
                if (bckSpectrums == null) return;
                var sb = new StringBuilder();
                // The result spectrum, or the LAeq spectrum when that is the chosen result
                // parameter, is used only to find the band axis; the cells come from the average
                // background spectrum.
                CPBSpectrum deltaL = bckSpectrums.ResultSpectrum.Item1;
                var averageSpectrumOfBackground = bckSpectrums.AverageSpectrum;
                if (bckSpectrums.ResultParameter == RoomBackgroundResultParameter.LAeq)
                    deltaL = bckSpectrums.LAeqSpectrum.Item1;
                // The axis comes from the result spectrum, or failing that from the average
                // spectrum. The average's Values must then cover NoOfBands entries.
                var axisDescriptor = deltaL?.AxisDescriptor ?? averageSpectrumOfBackground?.AxisDescriptor;
                if (axisDescriptor != null)
                {
                    sb.Append(textProvider.GetText("", "", "Frequency") + "\t");
                    if (averageSpectrumOfBackground != null)
                    {
                        sb.Append(textProvider.GetText("", "", "NoiseLevel") + "\t");
                    }

                    sb.AppendLine();
                    sb.Append("[Hz]\t");
                    // The dB unit appears only if some band holds a number and not NaN, the same
                    // test that decides whether data cells are written below.
                    if (averageSpectrumOfBackground?.Values != null && averageSpectrumOfBackground.Values.Any(p => !float.IsNaN(p)))
                        sb.Append("[dB]\t");
                    sb.AppendLine();
                    for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                    {
                        var freql = AxisDescriptor.FrequencyFromDescriptors(i, axisDescriptor.FirstValue, axisDescriptor.Delta).Replace("Hz", "");
                        int multiple = 1;
                        if (freql.Contains("k"))
                        {
                            multiple = 1000;
                            freql = freql.Replace("k", "");
                        }

                        if (double.TryParse(freql, NumberStyles.Float, CultureInfo.InvariantCulture, out var freq) || double.TryParse(freql, out freq))
                        {
                            freq = multiple * freq;
                            // The frequency uses the default double formatting of the current
                            // culture rather than f0, so a fractional band such as 31.5 keeps its
                            // decimal part.
                            sb.Append(freq + "\t");
                        }
                        else
                            sb.Append(freql + "\t");

                        if (averageSpectrumOfBackground?.Values != null && averageSpectrumOfBackground.Values.Any(p => !float.IsNaN(p)))
                            sb.Append(!float.IsNaN(averageSpectrumOfBackground.Values[i]) ? $"{averageSpectrumOfBackground.Values[i].ToString($"f{nrDecimals}")}\t" : "---\t");

                        sb.AppendLine();
                    }

                }


                var table = CreateTable(sb.ToString(), false, null, true, false);
                texts.Add("measurementTable", table);
            }
        }

        /// <summary>
        /// Builds two tables. The first, under SPCResultTable, has one row per Lr receiving
        /// position with the Lr, Lb, LD and SPC values. The second, under SPCAverageTable, shows
        /// the per-band averages across the configured SPC band range. If any of the five result
        /// lists is missing, neither table is added. If the averages are incomplete, only the first
        /// table is added.
        /// </summary>
        private static void AddSPCResultTable(IProject project, Partition partition, System.Collections.Hashtable texts, MvvmCross.Localization.IMvxTextProvider textProvider, int nrDecimals)
        {
            if (project.SPCResults == null || project.SPCResults.Count() <= 0) return;
            var averagesSb = new StringBuilder();
            // When no key has the given name, FirstOrDefault returns a default pair whose Value is
            // null, which the check below catches.
            var lsL = project.SPCResults.FirstOrDefault(r => r.Key.Name == "Ls").Value;
            var lrL = project.SPCResults.FirstOrDefault(r => r.Key.Name == "Lr").Value;
            var ldL = project.SPCResults.FirstOrDefault(r => r.Key.Name == "LD").Value;
            var lbL = project.SPCResults.FirstOrDefault(r => r.Key.Name == "Lb").Value;
            var spcL = project.SPCResults.FirstOrDefault(r => r.Key.Name == "SPC").Value;

            if (lsL == null || lrL == null || ldL == null || lbL == null || spcL == null) return;
            var sb = new StringBuilder();
            // Only the first Ls entry is used and shown in the header; an empty Ls list shows
            // "---" instead of a value.
            var lsValue = lsL.FirstOrDefault();
            var avgGetText = textProvider.GetText("", "", "Avg");
            sb.Append($"Ls ({avgGetText}) = {(lsValue != null ? lsValue.Value.ToString($"f{nrDecimals}") : "---")} dB" + "\t");
            sb.Append("Lr (" + avgGetText + ")\t");
            sb.Append("Lb (" + avgGetText + ")\t");
            sb.Append("LD (" + avgGetText + ")\t");
            sb.Append("SPC" + "\t");
            sb.AppendLine();
            // The unit row leaves the SPC cell empty, as SPC carries no dB unit.
            sb.Append(textProvider.GetText("", "", "ReceivingPoint") + "\t");
            sb.Append("[dB]\t");
            sb.Append("[dB]\t");
            sb.Append("[dB]\t");
            sb.Append("\t");
            sb.AppendLine();
            // The row count follows the Lr list. Shorter Lb, LD or SPC lists, or null entries in
            // them, show "---", and extra entries beyond the Lr count are not printed.
            for (int i = 0; i < lrL.Count; i++)
            {
                var position = lrL[i].PositionNumber;
                // The position label is the localized prefix followed directly by the position
                // number, with no separator.
                sb.Append($"{textProvider.GetText("", "", "ReceivingPointPrefix")}{position}" + "\t");
                sb.Append(lrL[i].Value.ToString($"f{nrDecimals}") + "\t");
                var val = lbL.Count > i ? lbL[i] : null;
                sb.Append(val != null ? val.Value.ToString($"f{nrDecimals}") + "\t" : "---" + "\t");
                var val1 = ldL.Count > i ? ldL[i] : null;
                sb.Append(val1 != null ? val1.Value.ToString($"f{nrDecimals}") + "\t" : "---" + "\t");
                var val2 = spcL.Count > i ? spcL[i] : null;
                sb.Append(val2 != null ? val2.Value.ToString($"f{nrDecimals}") + "\t" : "---" + "\t");
                sb.AppendLine();
            }

            var table = CreateTable(sb.ToString(), true, null, false, true);
            texts.Add("SPCResultTable", table);

            // The averages table is optional; by this point the result table has already been
            // stored.
            if (project.SPCAverages == null || project.SPCAverages.Count() <= 0) return;
            var lsA = project.SPCAverages.FirstOrDefault(a => a.Key.Name == "Ls").Value;
            var lrA = project.SPCAverages.FirstOrDefault(a => a.Key.Name == "Lr").Value;
            var lbA = project.SPCAverages.FirstOrDefault(a => a.Key.Name == "Lb").Value;
            var ldA = project.SPCAverages.FirstOrDefault(a => a.Key.Name == "LD").Value;

            if (lsA == null || lrA == null || ldA == null || lbA == null) return;
            // The frequency axis and band count come from the first Ls average. If it has no
            // values or no axis, the averages table is skipped.
            var ls = lsA.FirstOrDefault();
            if (ls?.Values == null) return;
            var axisDescriptor = ls.AxisDescriptor;
            if (axisDescriptor == null) return;
            // The bottom and top settings are inclusive band indices. For example, 2 and 5 give
            // four columns if the axis has at least six bands.
            var bottomSPCFrequency = project.AppSetup.SPCBottomFrequency;
            var topSPCFrequency = project.AppSetup.SPCTopFrequency;
            averagesSb.Append(textProvider.GetText("", "", "Frequency") + "\t");
            averagesSb.Append("[Hz]\t");
            for (var j = bottomSPCFrequency; j <= topSPCFrequency; j++)
            {
                // The frequency header stops at the axis's band count, while the value rows below
                // run the full configured range and write "---" past the end of their data.
                if (j >= axisDescriptor.NoOfBands) { break; }
                // Spaces are stripped here as well as "Hz", so a label such as "1.25 kHz" becomes
                // "1.25k" before the multiplier is applied.
                var freql = AxisDescriptor.FrequencyFromDescriptors(j, axisDescriptor.FirstValue, axisDescriptor.Delta).Replace("Hz", "").Replace(" ", "");
                int multiple = 1;
                if (freql.Contains("k"))
                {
                    multiple = 1000;
                    freql = freql.Replace("k", "");
                }

                if (double.TryParse(freql, NumberStyles.Float, CultureInfo.InvariantCulture, out var freq) || double.TryParse(freql, out freq))
                {
                    freq = multiple * freq;
                    averagesSb.Append(freq.ToString("f0") + "\t");
                }
                else
                    averagesSb.Append(freql + "\t");
            }
            averagesSb.AppendLine();
            averagesSb.Append("Ls" + "\t");
            averagesSb.Append("[dB]\t");
            for (var s = bottomSPCFrequency; s <= topSPCFrequency; s++)
            {
                if (s >= ls.Values.Length)
                {
                    averagesSb.Append("---\t");
                }
                else
                {
                    // Math.Round with no mode uses banker's rounding, so 62.5 becomes 62 and 63.5
                    // becomes 64. The band value is then printed without decimals.
                    averagesSb.Append(Math.Round(ls.Values[s], 0).ToString("f0") + "\t");
                }
            }
            averagesSb.AppendLine();
            // Each Lr average position gets its own row. A null Values array fills the whole row
            // with "---".
            foreach (var la in lrA)
            {
                averagesSb.Append($"Lr {textProvider.GetText("", "", "ReceivingPointPrefix")}" + la.PositionNumber + "\t");
                averagesSb.Append("[dB]\t");
                for (var s = bottomSPCFrequency; s <= topSPCFrequency; s++)
                {
                    if (la.Values == null)
                    {
                        averagesSb.Append("---\t");
                    }
                    else if (s < la.Values.Length)
                    {
                        var val = Math.Round(la.Values[s], 0).ToString("f0");
                        // A band whose status word has the background flag set gets a "B" suffix,
                        // so 48 prints as "48B". A missing or short Status array leaves the value
                        // unmarked.
                        if (la.Status != null && s < la.Status.Length && IsContaminatedByBackground(la.Status[s]))
                            val += "B";

                        averagesSb.Append(val + "\t");
                    }
                    else
                        averagesSb.Append("---\t");
                }

                averagesSb.AppendLine();
            }

            // LD rows follow the same rules as Lr rows, including the "B" marker for bands
            // affected by background noise.
            foreach (var lda in ldA)
            {
                averagesSb.Append($"LD {textProvider.GetText("", "", "ReceivingPointPrefix")}" + lda.PositionNumber + "\t");
                averagesSb.Append("[dB]\t");
                for (var s = bottomSPCFrequency; s <= topSPCFrequency; s++)
                {
                    if (lda.Values == null)
                    {
                        averagesSb.Append("---\t");
                    }
                    else if (s < lda.Values.Length)
                    {
                        var val = Math.Round(lda.Values[s], 0).ToString("f0");
                        if (lda.Status != null && s < lda.Status.Length && IsContaminatedByBackground(lda.Status[s]))
                            val += "B";

                        averagesSb.Append(val + "\t");
                    }
                    else
                        averagesSb.Append("---\t");
                }

                averagesSb.AppendLine();
            }

            // Background rows show rounded levels with no "B" marker.
            foreach (var lbl in lbA)
            {
                averagesSb.Append($"Lb {textProvider.GetText("", "", "ReceivingPointPrefix")}" + lbl.PositionNumber + "\t");
                averagesSb.Append("[dB]\t");
                for (var s = bottomSPCFrequency; s <= topSPCFrequency; s++)
                {
                    if (lbl.Values == null)
                    {
                        averagesSb.Append("---\t");
                    }
                    else if (s < lbl.Values.Length)
                    {
                        averagesSb.Append(Math.Round(lbl.Values[s], 0).ToString("f0") + "\t");
                    }
                    else
                        averagesSb.Append("---\t");
                }

                averagesSb.AppendLine();
            }

            var table2 = CreateTable(averagesSb.ToString(), false, null, false, true);
            texts.Add("SPCAverageTable", table2);
        }

        /// <summary>
        /// True when the BACKGRUNACC bit is set in the band's status bits, whatever the other bits
        /// hold.
        /// </summary>
        private static bool IsContaminatedByBackground(long status)
        {
            return (status & CalculationSupport.BACKGRUNACC) != 0;
        }
        #endregion
        /// <summary>
        /// Returns the English label for a known key. Matching is exact and case-sensitive. An
        /// unknown key is returned unchanged, and a null name reaches the default case and comes
        /// back as null.
        /// </summary>
        public static string GetLocalDomainDataName(string name)
        {
            var localeData = name;
            switch (name)
            {
                case "singleresult":
                    localeData = "Single result ISO style";
                    break;
                case "C1":
                    localeData = "Spectrum adaptation term (pink) 1";
                    break;
                case "C2":
                    localeData = "Spectrum adaptation term (pink) 2";
                    break;
                case "C3":
                    localeData = "Spectrum adaptation term (pink) 3";
                    break;
                case "Ctr1":
                    localeData = "Spectrum adaptation term (traffic) 1";
                    break;
                case "Ctr2":
                    localeData = "Spectrum adaptation term (traffic) 2";
                    break;
                case "Ctr3":
                    localeData = "Spectrum adaptation term (traffic) 3";
                    break;
                case "singleresultName":
                    localeData = "Result spectrum";
                    break;
                case "singleresultDesc":
                    localeData = "Result spectrum description";
                    break;
                case "Octave":
                    localeData = "Bandwidth";
                    break;
                case "BackgroundCorrection":
                    localeData = "Background correction";
                    break;
                case "ReportStandard":
                    localeData = "Report standard";
                    break;
                case "RatingStandard":
                    localeData = "Rating standard";
                    break;
                case "MeasurementType":
                    localeData = "Measurement type";
                    break;
                case "singleresultAbsolute":
                    localeData = "Single result (abs)";
                    break;
                case "C1Absolute":
                    localeData = "Spectrum adaptation term (pink) (abs) 1";
                    break;
                case "C2Absolute":
                    localeData = "Spectrum adaptation term (pink) (abs) 2";
                    break;
                case "C3Absolute":
                    localeData = "Spectrum adaptation term (abs) (pink) 3";
                    break;
                case "Ctr1Absolute":
                    localeData = "Spectrum adaptation term (traffic) (abs) 1";
                    break;
                case "Ctr2Absolute":
                    localeData = "Spectrum adaptation term (traffic) (abs) 2";
                    break;
                case "Ctr3Absolute":
                    localeData = "Spectrum adaptation term (traffic) (abs) 3";
                    break;
                case "PartAreaName":
                    localeData = "Partition area name";
                    break;
                case "PartAreaValue":
                    localeData = "Partition area value";
                    break;
                case "SourceRoomVolName":
                    localeData = "Source room volume name";
                    break;
                case "SourceRoomVolValue":
                    localeData = "Source room volume value";
                    break;
                case "ReceivingRoomVolName":
                    localeData = "Receiving room volume name";
                    break;
                case "ReceivingRoomVolValue":
                    localeData = "Receiving room volume value";
                    break;
                case "Result":
                    localeData = "Single result";
                    break;
                case "ResultC":
                    localeData = "Single result C";
                    break;
                case "ResultCtr":
                    localeData = "Single result Ctr";
                    break;
                case "T0":
                    localeData = "T0";
                    break;
                case "SumUnfavDeviations":
                    localeData = "Sum of unfavourable deviations";
                    break;
                case "calc1":
                    localeData = "Single result extra parameter 1";
                    break;
                case "calc2":
                    localeData = "Single result extra parameter 2";
                    break;
                case "GraphType":
                    localeData = "Graph type";
                    break;
                case "SingleValueType":
                    localeData = "Single result type";
                    break;
                case "RatingStandardType":
                    localeData = "Rating standard type";
                    break;
                case "Frequency":
                    localeData = "Frequency";
                    break;
                case "DINStandardType":
                    localeData = "DIN standard type";
                    break;
                case "NoiseType":
                    localeData = "Noise type";
                    break;
                case "FilterType":
                    localeData = "Filter type";
                    break;
                default:
                    break;

            }
            return localeData;
        }
    }
    
}
