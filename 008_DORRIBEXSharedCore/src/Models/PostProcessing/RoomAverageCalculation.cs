/*
 * Averages measured spectra into room results and stores each result in project.Averages, then
 * lays any user-edited band values over it. CalculateRoomAverage handles level functions: it
 * combines the spectra, averages them in total and per source, optionally applies background
 * correction from the "B2" average, flags bands that fail the standard-deviation and 6 dB checks,
 * and builds the Dtr spectrum once matching L1 and L2 sets are both stored on the project.
 * CalculateRoomAverageRT handles reverberation time: it averages per source and position, patches
 * serial-band values in, then averages those position results into a total. Each stored average is
 * passed to ApplyEditedAverage right after it is added.
 */
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public static class RoomAverageCalculation
    {
        /// <summary>
        /// Puts the band values the user edited for this average (keyed by its parameter name, in
        /// dB; NaN = band not edited) over the values just calculated, keeping these in
        /// OriginalValues, and marks those bands MANUAL.
        /// </summary>
        public static void ApplyEditedAverage(this Dictionary<string, float[]> editedAverageValues, IProject project, string parameterName)
        {
            // Any missing input, or no edit stored under this name, leaves the calculated average
            // as it is.
            if (editedAverageValues == null || parameterName == null || !editedAverageValues.TryGetValue(parameterName, out var edited) || edited == null)
                return;
            // FirstOrDefault over the key/value pairs gives a default pair with a null Value when
            // no average has this name. The null check below relies on that. When several averages
            // share the name, only the first is edited.
            var average = project.Averages.FirstOrDefault(a => a.Value.ParameterName == parameterName).Value;
            if (average?.Values == null)
                return;
            // Set only while null, so applying edits a second time to the same average does not
            // overwrite the unedited values with already edited ones.
            average.OriginalValues ??= (float[])average.Values.Clone();
            // Stops at the shorter of the two arrays, so an edit list of a different band count
            // neither throws nor runs past either array.
            for (int i = 0; i < edited.Length && i < average.Values.Length; i++)
            {
                // A NaN entry means the band was not edited, so its calculated value stays.
                if (float.IsNaN(edited[i]))
                    continue;
                average.Values[i] = edited[i];
                // The exact array holds hundredths of a dB. An edit of 52.3 is stored there as
                // 5230.
                if (average.ValuesExact != null && i < average.ValuesExact.Length)
                    average.ValuesExact[i] = edited[i] * 100;
                // Added to the existing flags with OR, so the band's other status bits are kept.
                if (average.Status != null && i < average.Status.Length)
                    average.Status[i] |= CalculationSupport.MANUAL;
            }
        }

        /// <summary>
        /// Averages one level function (L1, L2, B2 and the like, as chosen by function) over the
        /// given spectra. It adds the total and, when results per source are on, one average per
        /// source to project.Averages. Status flags are packed into long bit masks throughout, and
        /// levels are carried as short values in hundredths of a dB ("dB100"). editedAverageValues
        /// is used by ApplyEditedAverage after each Add.
        /// </summary>
        public static void CalculateRoomAverage(IProject project, BACalculation.SuppFunc function, ParameterConfiguration spectrumConfig, List<CPBSpectrum> spectra, Dictionary<string, float[]>
            editedAverageValues)
        {
            // Nothing is stored and no earlier L1/L2 spectra or Dtr are touched when an input is
            // missing.
            if (project is null || spectrumConfig is null || spectra is null)
            {
                return;
            }

            // Works on a copy whose axis comes from the partition's display frequency range. The
            // caller's configuration is left unchanged, and every array below is sized from this
            // display axis.
            spectrumConfig = new ParameterConfiguration() { Name = spectrumConfig.Name, LocalName = spectrumConfig.LocalName, AveragingMode = spectrumConfig.AveragingMode, Weighting = spectrumConfig.Weighting,
                AxisConfiguration = new DataAxisConfiguration(project.GetDisplayAxisDescriptor(project.CurrentPartition.FrequencyRange)) };

            // Each spectrum is converted to its display form before serial spectra are combined.
            // From here on the combined list is used, and it is also what gets stored as L1Spectra
            // or L2Spectra at the end.
            spectra = PELTAVELStorageService.CombineSerials(spectra.Select(s => project.GetDisplaySpectrum(s)).ToList(), project.CurrentPartition);

            int i, source;

            // Counts the combined spectra, so this may be smaller than the caller's list.
            int numberOrSpectra = spectra.Count; // number of spectra to average, in case of multiple sources += no of sources

            int numberOfDecays = 1;
            // For planned L1/L2 measurements, the number of per-source slots comes from the setup
            // for the current test type: impact, airborne, or otherwise facade. B2 and LF_b2
            // always use a single slot.
            if (project.AppSetup.L1L2PlannedMeasurement && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2)
            {
                numberOfDecays = project.CurrentTestType == BACalculation.SuppTask.Impact ? project.AppSetup.L2NoOfSourcesImpact :
                    project.CurrentTestType == BACalculation.SuppTask.Airborne ? project.AppSetup.L1L2NoOfSourcesAirborne : project.AppSetup.L1L2NoOfSourcesFacade;
            }

            // The highest source number present decides the number of averages per source.
            if (spectra.Any())
            {
                // SourceNumber is 1-based and is used as slot SourceNumber-1 below. Raising the
                // slot count to the highest source number keeps every spectrum inside the
                // calculator's arrays. For example, a setup of 2 sources with a spectrum from
                // source 3 gives 3 slots.
                int newnoOfDecays = spectra.Max(m => m.SourceNumber);
                if (newnoOfDecays > numberOfDecays)
                {
                    numberOfDecays = newnoOfDecays;
                }
            }

            // Checked after the slot count is found but before any array is allocated. With no
            // spectra nothing is averaged and the stored L1/L2 spectra stay unchanged.
            if (numberOrSpectra == 0)
            {
                return;
            }

            AxisDescriptor axisDescriptor = spectrumConfig.AxisConfiguration.AxisDescriptor;

            // Narrowed to short to match the band count the averaging calculator takes.
            short noOfBands = (short)axisDescriptor.NoOfBands;
            short[] spectrum = new short[noOfBands];
            long[] spectrumStatus = new long[noOfBands];

            short[] averageLeqdB100 = null;
            double[] averageLeq = null;
            long[] averageLeqStatus = null;
            short[] averageLeqSDdB100 = null;
            RoomAverageLeq averageLeqCalculation = new RoomAverageLeq();

            // individual decays, may be ignored after averaging completed
            short[][] serialLeqdB100 = null;
            double[][] serialLeq = null;
            long[][] serialLeqStatus = null;
            short[][] serialLeqSDdB100 = null;

            // Stays true until the first spectrum has been fed in. Later it tells whether any
            // average exists to fetch.
            bool isFirstSpectrum = true;
            for (i = 0; i < numberOrSpectra; i++)
            {
                // Zero-based source slot for this spectrum.
                source = spectra[i].SourceNumber - 1;
                for (short band = 0; band < noOfBands; band++)
                {
                    // Converts the band level to hundredths of a dB, the form the averaging
                    // calculator accumulates.
                    spectrum[band] = spectra[i].Values[band].TodB100();
                    // A spectrum without a status array counts as plain DATAPRESENT in every band.
                    spectrumStatus[band] = spectra[i].Status != null ? spectra[i].Status[band] : CalculationSupport.DATAPRESENT;
                    // Clears the 6 dB and exclusion flags on the input copy, so that earlier rule
                    // results do not flow into the new average. CheckFor6dBRule sets its flag
                    // again on the result.
                    CalculationSupport.Clr(ref spectrumStatus[band], CalculationSupport.VIOLATED6dBRULE | CalculationSupport.EXCLUDED);
                }

                // The calculator is sized once, from the slot count and band count, before the
                // first spectrum is added.
                if (isFirstSpectrum)
                    averageLeqCalculation.InitAverageLeq(numberOfDecays, noOfBands);

                // Accumulates this spectrum into the total and into its source slot.
                averageLeqCalculation.AverageLeq(source, spectrum, spectrumStatus);

                isFirstSpectrum = false;
            }

            BACalculation.SuppStd standard = project.AppSetup.Standard;
            // Averages are only fetched if at least one spectrum was fed in. Otherwise all average
            // arrays stay null and the storage block below is skipped.
            if (!isFirstSpectrum)
            {
                // Get average of total spectra
                if (standard == BACalculation.SuppStd.BREW)
                    averageLeqCalculation.GetAverageLeqRoundTo01(out averageLeqdB100, out averageLeq, out averageLeqStatus, out averageLeqSDdB100);
                else
                    averageLeqCalculation.GetAverageLeq(out averageLeqdB100, out averageLeq, out averageLeqStatus, out averageLeqSDdB100);

                // Get average spectra per source for L1 and L2
                if (project.ResultsPerSource && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2)
                {
                    // The BREW standard uses the variant that rounds to 0.1 dB, for the per-source
                    // averages as well as for the total above.
                    if (standard == BACalculation.SuppStd.BREW)
                        averageLeqCalculation.GetAverageLeqPerSourceRoundTo01(out serialLeqdB100, out serialLeq, out serialLeqStatus, out serialLeqSDdB100);
                    else
                        averageLeqCalculation.GetAverageLeqPerSource(out serialLeqdB100, out serialLeq, out serialLeqStatus, out serialLeqSDdB100);
                }
            }

            // Read once and reused by the L2 correction, the total correction and the Dtr
            // correction.
            bool correctForB2 = project.AppSetup.CorrectForBackgroundNoise;

            // Complete background noise correction for average and average of between decays.
            if (function == BACalculation.SuppFunc.L2 && averageLeqdB100 != null && correctForB2)
            {
                // Only runs for L2 with per-source results. The per-source arrays were filled
                // above under the same condition, so they are not null here.
                if (project.ResultsPerSource && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2)
                {
                    // The band count is taken from the averaged result rather than from the axis.
                    int noOfBands2 = averageLeqdB100.Length;

                    short[][] averageDecayLeqdB100 = new short[numberOfDecays][];
                    long[][] averageDecayLeqStatus = new long[numberOfDecays][];
                    long[] averageDecayLeqPosStatus = new long[numberOfDecays];
                    double[][] averageDecayLeq = new double[numberOfDecays][];
                    long combinedPosStatus = 0;

                    // Copies each source's average into fresh arrays in the jagged form
                    // BackgroundCorrection takes. One row is made per source slot.
                    for (int decay = 0; decay < numberOfDecays; decay++)
                    {
                        // Reset for each slot, so every slot gets an OR of only its own band
                        // statuses.
                        combinedPosStatus = 0;
                        averageDecayLeqdB100[decay] = new short[noOfBands2];
                        averageDecayLeqStatus[decay] = new long[noOfBands2];
                        averageDecayLeq[decay] = new double[noOfBands2];

                        for (int band = 0; band < noOfBands2; band++)
                        {
                            averageDecayLeqdB100[decay][band] = serialLeqdB100[decay][band];
                            averageDecayLeq[decay][band] = serialLeq[decay][band];
                            averageDecayLeqStatus[decay][band] = serialLeqStatus[decay][band];
                            // Collects every status bit seen in any band of this slot into one
                            // combined status for the slot.
                            combinedPosStatus |= averageDecayLeqStatus[decay][band];
                        }

                        averageDecayLeqPosStatus[decay] = combinedPosStatus;
                    }

                    // Corrects every source row against the stored "B2" average. If no B2 average
                    // exists yet, BackgroundCorrection returns with the rows unchanged.
                    if (correctForB2)
                        BackgroundCorrection(project.CurrentTestType, ref averageDecayLeqdB100, ref averageDecayLeqStatus, ref averageDecayLeqPosStatus, ref averageDecayLeq, project.Averages.Values.FirstOrDefault(v => v.ParameterName == "B2"), project.AppSetup.Standard);

                    // Set the source average values, so that they match the total average
                    for (int decay = 0; decay < numberOfDecays; decay++)
                    {
                        // Writes the corrected values back into the per-source arrays, which are
                        // the ones stored as the S1, S2... averages further down.
                        for (int band = 0; band < noOfBands2; band++)
                        {
                            serialLeqdB100[decay][band] = averageDecayLeqdB100[decay][band];
                            serialLeq[decay][band] = averageDecayLeq[decay][band];
                            serialLeqStatus[decay][band] = averageDecayLeqStatus[decay][band];
                        }
                    }
                }
            }

            if (!isFirstSpectrum)
            {
                // Checked on the total. The per-source averages are checked separately when they
                // are stored.
                if (function == BACalculation.SuppFunc.L1 || function == BACalculation.SuppFunc.L2)
                    CheckStandardDeviation(project, averageLeqSDdB100, averageLeqStatus, function, axisDescriptor);

                // Only L1 gets the 6 dB check, and it may set VIOLATED6dBRULE on the total's
                // status bands.
                if (function == BACalculation.SuppFunc.L1)
                    CheckFor6dBRule(project, averageLeqdB100, averageLeqStatus);

                // Background correction of the total is a second, separate step. It runs whether
                // or not per-source results were corrected above.
                if (function == BACalculation.SuppFunc.L2 && averageLeqdB100 != null && correctForB2)
                {
                    switch (standard)
                    {
                        // Under these four standards the total is not background-corrected here.
                        case BACalculation.SuppStd.ISO16283:
                        case BACalculation.SuppStd.CTEISO16283:
                        case BACalculation.SuppStd.ISO10140:
                        case BACalculation.SuppStd.NEN2019:
                            break;
                        // The total is wrapped as a single-row jagged array so that the same
                        // BackgroundCorrection call as for the per-source rows can be used, then
                        // unwrapped again.
                        default:
                            // Complete background noise correction for total average.
                            int noOfBands2 = averageLeqdB100.Length;
                            short[][] averageLeqdB1002 = new short[1][];
                            long[][] averageLeqStatus2 = new long[1][];
                            long[] averageLeqPosStatus = new long[1];
                            double[][] averageLeq2 = new double[1][];
                            long combinedPosStatus = 0;

                            // A loop over exactly one row, shaped to match the per-source copy
                            // above.
                            for (int decay = 0; decay < 1; decay++)
                            {
                                combinedPosStatus = 0;
                                averageLeqdB1002[decay] = new short[noOfBands2];
                                averageLeqStatus2[decay] = new long[noOfBands2];
                                averageLeq2[decay] = new double[noOfBands2];

                                for (int band = 0; band < noOfBands2; band++)
                                {
                                    averageLeqdB1002[decay][band] = averageLeqdB100[band];
                                    averageLeq2[decay][band] = averageLeq[band];
                                    averageLeqStatus2[decay][band] = averageLeqStatus[band];
                                    combinedPosStatus |= averageLeqStatus2[decay][band];
                                }

                                averageLeqPosStatus[decay] = combinedPosStatus;
                            }

                            // correctForB2 is already true on this path, so BackgroundCorrection
                            // is always called here.
                            if (correctForB2)
                            {
                                BackgroundCorrection(project.CurrentTestType, ref averageLeqdB1002, ref averageLeqStatus2, ref averageLeqPosStatus, ref averageLeq2, project.Averages.Values.FirstOrDefault(v => v.ParameterName == "B2"), project.AppSetup.Standard);
                            }

                            // Copies the corrected single row back into the total arrays that are
                            // stored below.
                            for (int decay = 0; decay < 1; decay++)
                            {
                                for (int band = 0; band < noOfBands2; band++)
                                {
                                    averageLeqdB100[band] = averageLeqdB1002[decay][band];
                                    averageLeq[band] = averageLeq2[decay][band];
                                    averageLeqStatus[band] = averageLeqStatus2[decay][band];
                                }
                            }
                            break;
                    }
                }

                // The enum name becomes the parameter name, so the total is found later by names
                // such as "L1" or "L2".
                string functionName = function.ToString();

                ParameterConfiguration pc = new ParameterConfiguration() { Name = functionName, LocalName = functionName, AveragingMode = spectrumConfig.AveragingMode, Weighting = spectrumConfig.Weighting,
                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor) };
                // SourceNumber 0 marks a total that is split into per-source averages.
                // SourceNumber 1 marks a single plain average.
                CPBSpectrum avg = new CPBSpectrum
                {
                    AxisDescriptor = pc.AxisConfiguration.AxisDescriptor,
                    LocalName = pc.LocalName,
                    ParameterName = functionName,
                    SourceNumber = project.ResultsPerSource && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2 ? 0 : 1,
                    BBParameters = new List<BroadbandValue>(),
                    Values = new float[noOfBands],
                    ValuesExact = new double[noOfBands],
                    Status = new long[noOfBands],
                    StdDeviations = new short[noOfBands]
                };
                // With per-source results the total entry holds no levels. Every band is set to
                // float.MinValue, DATAPRESENT and short.MinValue, and the S1, S2... entries stored
                // below carry the values.
                if (project.ResultsPerSource && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2)
                {
                    for (int band = 0; band < noOfBands; band++)
                    {
                        avg.Values[band] = float.MinValue;
                        avg.ValuesExact[band] = float.MinValue;
                        avg.Status[band] = CalculationSupport.DATAPRESENT;
                        avg.StdDeviations[band] = short.MinValue;
                    }
                }
                else
                {
                    // FromdB100 turns hundredths back into dB for Values. ValuesExact takes the
                    // unrounded average.
                    for (int band = 0; band < noOfBands; band++)
                    {
                        avg.Values[band] = averageLeqdB100[band].FromdB100();
                        avg.ValuesExact[band] = averageLeq[band];
                        avg.Status[band] = averageLeqStatus[band];
                        avg.StdDeviations[band] = averageLeqSDdB100[band];
                    }
                }

                // Stored before the per-source entries, so a lookup of functionName finds the
                // total.
                project.Averages.Add(pc, avg);
                // The total can be edited as well. With per-source results the edits then land on
                // the placeholder values.
                editedAverageValues.ApplyEditedAverage(project, avg.ParameterName);

                // Stores one average per source slot, including slots that got no spectra.
                if (project.ResultsPerSource && function != BACalculation.SuppFunc.B2 && function != BACalculation.SuppFunc.LF_b2)
                {
                    // Each slot runs the same checks as the total, on its own standard deviations
                    // and statuses.
                    for (int source2 = 0; source2 < numberOfDecays; source2++)
                    {
                        if (function == BACalculation.SuppFunc.L1 || function == BACalculation.SuppFunc.L2)
                            CheckStandardDeviation(project, serialLeqSDdB100[source2], serialLeqStatus[source2], function, axisDescriptor);

                        if (function == BACalculation.SuppFunc.L1)
                            CheckFor6dBRule(project, serialLeqdB100[source2], serialLeqStatus[source2]);

                        // Named "S" plus the 1-based slot and the function. Slot 0 of L2, for
                        // example, becomes "S1L2". The local name uses the source text from
                        // PositionHelper.
                        pc = new ParameterConfiguration() { Name = "S" + (source2 + 1) + functionName, LocalName = PositionHelper.SourceText(source2 + 1) + ":" + functionName,
                            AveragingMode = spectrumConfig.AveragingMode, Weighting = spectrumConfig.Weighting, AxisConfiguration = new DataAxisConfiguration(axisDescriptor) };
                        avg = new CPBSpectrum
                        {
                            AxisDescriptor = pc.AxisConfiguration.AxisDescriptor,
                            LocalName = pc.LocalName,
                            ParameterName = pc.Name,
                            SourceNumber = source2 + 1,
                            BBParameters = new List<BroadbandValue>(),
                            Values = new float[noOfBands],
                            ValuesExact = new double[noOfBands],
                            Status = new long[noOfBands],
                            StdDeviations = new short[noOfBands]
                        };
                        // Copies the slot's averaged bands, possibly after background correction,
                        // into the stored spectrum.
                        for (int band = 0; band < noOfBands; band++)
                        {
                            avg.Values[band] = serialLeqdB100[source2][band].FromdB100();
                            avg.ValuesExact[band] = serialLeq[source2][band];
                            avg.Status[band] = serialLeqStatus[source2][band];
                            avg.StdDeviations[band] = serialLeqSDdB100[source2][band];
                        }

                        project.Averages.Add(pc, avg);
                        // Edits stored under the source name, such as "S1L2", are applied to this
                        // source's average.
                        editedAverageValues.ApplyEditedAverage(project, avg.ParameterName);
                    }
                }
            }

            // save L1 and L2 for Dtr and STApprox calc
            if (function == BACalculation.SuppFunc.L1)
                project.L1Spectra = spectra;
            else if (function == BACalculation.SuppFunc.L2)
                project.L2Spectra = spectra;

            // calc Dtr
            if ((function == BACalculation.SuppFunc.L1 || function == BACalculation.SuppFunc.L2) && project.L1Spectra != null && project.L2Spectra != null && project.L1Spectra.Count == project.L2Spectra.Count && project.L1Spectra.Count > 0)
            {
                // L1 and L2 spectra are paired by list index, so the i-th L1 spectrum is compared
                // with the i-th L2 spectrum.
                int i2 = project.L1Spectra.Count;
                // Running sum, per band, of the power ratios of all pairs.
                double[] sum = new double[noOfBands];
                long[] status = new long[noOfBands];
                short[] avgDtrdB = new short[noOfBands];
                short[][] b2Spectrum = new short[1][];
                b2Spectrum[0] = new short[noOfBands];
                long[][] b2SpectrumStatus = new long[1][];
                double[][] b2SpectrumExact = new double[1][];
                b2SpectrumStatus[0] = new long[noOfBands];
                b2SpectrumExact[0] = new double[noOfBands];
                long[] combinedB2Status = new long[1];
                // Each L2 spectrum is corrected on its own before it is paired. The background
                // correction is not applied to an average.
                for (int i3 = 0; i3 < i2; i3++)
                {
                    // Reset per pair, so the combined status covers only this L2 spectrum.
                    combinedB2Status[0] = 0;
                    for (int k = 0; k < noOfBands; k++)
                    {
                        b2Spectrum[0][k] = project.L2Spectra[i3].Values[k].TodB100();
                        b2SpectrumExact[0][k] = project.L2Spectra[i3].Values[k].TodB100();
                        // A missing L2 status array counts as status 1 in every band.
                        b2SpectrumStatus[0][k] = project.L2Spectra[i3].Status == null ? 1 : project.L2Spectra[i3].Status[k];
                        combinedB2Status[0] |= b2SpectrumStatus[0][k];
                    }

                    // The same "B2" average as above is used. If it does not exist, the L2 row
                    // stays uncorrected.
                    if (correctForB2)
                        BackgroundCorrection(project.CurrentTestType, ref b2Spectrum, ref b2SpectrumStatus, ref combinedB2Status, ref b2SpectrumExact, project.Averages.Values.FirstOrDefault(v => v.ParameterName == "B2"), project.AppSetup.Standard);

                    // Both levels are in hundredths. Dividing the difference by 10 and by 100
                    // gives the usual power term of the dB difference. For example, a 40 dB
                    // difference (4000) gives 10^4.
                    for (int band2 = 0; band2 < noOfBands; band2++)
                    {
                        // With traffic measured, the exponent is negated and the power of the L2
                        // minus L1 difference is summed. The result below is negated as well.
                        if (project.AppSetup.TrafficMeasured)
                        {
                            sum[band2] += Math.Pow(10, -(project.L1Spectra[i3].Values[band2].TodB100() - b2Spectrum[0][band2]) / 10.0d / 100.0d);
                        }
                        else
                        {
                            sum[band2] += Math.Pow(10, (project.L1Spectra[i3].Values[band2].TodB100() - b2Spectrum[0][band2]) / 10.0d / 100.0d);
                        }

                        // The Dtr status for a band is an OR of the statuses of every L1 and every
                        // corrected L2 spectrum. A missing L1 status counts as 1.
                        status[band2] |= (project.L1Spectra[i3].Status != null ? project.L1Spectra[i3].Status[band2] : 1) | b2SpectrumStatus[0][band2];
                    }
                }

                // Averages the power sums over the pairs. For example, pairs 40 dB and 30 dB apart
                // sum to 11000, and Log10 is taken of the mean 5500.
                for (int band3 = 0; band3 < noOfBands; band3++)
                {
                    if (project.AppSetup.TrafficMeasured)
                    {
                        avgDtrdB[band3] = BACalculation.RoundTodB100(-BACalculation.Log10(sum[band3] / i2));
                    }
                    else
                    {
                        // The log result is rounded into hundredths of a dB before being stored.
                        avgDtrdB[band3] = BACalculation.RoundTodB100(BACalculation.Log10(sum[band3] / i2));
                    }
                }

                // A new Dtr spectrum replaces the previous one on the project each time both lists
                // are present and match.
                project.Dtr = new CPBSpectrum();
                project.Dtr.AxisDescriptor = axisDescriptor;
                // The display name is looked up through the MvvmCross IoC container's text
                // provider, so this line needs that provider registered.
                project.Dtr.LocalName = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("Projects", "ProjectModels", "Dtr");
                project.Dtr.ParameterName = "L1andL2";
                project.Dtr.BBParameters = new List<BroadbandValue>();
                // Values and ValuesExact both come from the rounded short values, so the exact
                // array carries no extra precision for Dtr.
                project.Dtr.Values = avgDtrdB.Select(v => v.TodB100Float()).ToArray();
                project.Dtr.ValuesExact = avgDtrdB.Select<short, double>(v => v.TodB100Float()).ToArray();
                project.Dtr.Status = status;
                project.Dtr.StdDeviations = new short[noOfBands];
                ParameterConfiguration pconfig = new ParameterConfiguration() { Name = project.Dtr.ParameterName, LocalName = project.Dtr.LocalName, AveragingMode = spectrumConfig.AveragingMode, Weighting = spectrumConfig.Weighting,
                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor) };
                // Stored under the fixed name "L1andL2", which is also the key edited values are
                // looked up by.
                project.Averages.Add(pconfig, project.Dtr);
                editedAverageValues.ApplyEditedAverage(project, project.Dtr.ParameterName);
            }
        }

        /// <summary>
        /// Applies background correction to one or more rows of levels against the B2 spectrum. The
        /// rows, statuses, combined statuses and exact values are replaced through ref. Row 0 must
        /// exist, and every row is expected to have the band count of B2.
        /// </summary>
        public static void BackgroundCorrection(BACalculation.SuppTask testType, ref short[][] L2_Avg, ref long[][] L2_Status, ref long[] L2_PosStatus, ref double[][] L2_AvgExact, CPBSpectrum B2, BACalculation.SuppStd currentStandard)
        {
            // With no background spectrum there is nothing to correct, and all ref arrays are left
            // as they are.
            if (B2 == null)
            {
                return;
            }

            BACalculation.LabOrField lorf;
            // The lab or field choice follows the result formula for this test type. The formulas
            // "R" and "Ln" are lab, and every other formula is field.
            string formula = testType == BACalculation.SuppTask.Impact ? ResultCalculation.ImpactFormula.ToString() : ResultCalculation.Formula.ToString();
            if (formula.Equals("R") || formula.Equals("Ln"))
                lorf = BACalculation.LabOrField.Lab;
            else
                lorf = BACalculation.LabOrField.Field;

            // Will hold an OR of all B2 band statuses. It stays 0 when B2 has no exact values or
            // no status.
            long b2B1 = 0;

            BACalculation.Background_Correction_calc bc = new BACalculation.Background_Correction_calc();

            // The loop runs over ValuesExact but reads Status, so Status must be at least as long
            // as ValuesExact.
            if (B2.ValuesExact != null && B2.Status != null)
            {
                for (int band = 0; band < B2.ValuesExact.Length; band++)
                {
                    b2B1 |= B2.Status[band];
                }
            }

            // The correction runs only when row 0 and its status exist. When B2 has both arrays,
            // their band count must also equal row 0's length. A mismatch skips the correction
            // without any error.
            if (L2_Avg != null && L2_Avg[0] != null && L2_Status != null && L2_Status[0] != null && (!(B2.ValuesExact != null && B2.Status != null) || L2_Avg[0].Length == B2.ValuesExact.Length))
            {
                bc.Background_Correction(currentStandard, lorf, ref L2_Avg, ref L2_Status, ref L2_PosStatus, B2.ValuesExact, B2.Status, b2B1, ref L2_AvgExact);
            }
        }
        /// <summary>
        /// Flags neighbouring bands whose levels, in hundredths of a dB, differ by more than the
        /// limit. Both bands of such a pair get VIOLATED6dBRULE in spectrumStatus, which is changed
        /// in place. Nothing happens unless the check is enabled and the partition's BandwidthDelta
        /// is 3.
        /// </summary>
        public static void CheckFor6dBRule(IProject project, short[] spectrum, long[] spectrumStatus)
        {
            if (!project.AppSetup.L1Check6dBRule || project.CurrentPartition.FrequencyRange.BandwidthDelta != 3)
            {
                return;
            }

            // ASTM projects are never checked.
            if (project.AppSetup.Standard == BACalculation.SuppStd.ASTM)
                return;

            if (project.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || project.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || project.AppSetup.Standard == BACalculation.SuppStd.NEN2019)
            {
                // These three standards check only from 10 bands below the 1000 Hz band index
                // upwards, and use an 800 limit, i.e. 8 dB.
                int idx = project.CurrentPartition.FrequencyRange.IndexOf1000Hz - 10;

                // Clears old flags in the checked range first, so a band that now passes loses a
                // flag from an earlier run.
                for (int i = idx; i < spectrum.Length; i++)
                    CalculationSupport.Clr(ref spectrumStatus![i], CalculationSupport.VIOLATED6dBRULE);

                for (int i = idx; i < spectrum.Length - 1; i++)
                {
                    // A pair where either band carries SERIALMEAS is skipped, and neither band is
                    // flagged on its account.
                    if (((spectrumStatus![i] | spectrumStatus[i + 1]) & CalculationSupport.SERIALMEAS) == 0)
                    {
                        // For example, 5210 and 4300 differ by 910, above 800, so both bands are
                        // flagged. 5210 and 4500 differ by 710, which passes here but fails the
                        // 600 limit below.
                        int delta = Math.Abs(spectrum[i] - spectrum[i + 1]);
                        if (delta > 800)
                        {
                            spectrumStatus[i] |= CalculationSupport.VIOLATED6dBRULE;
                            spectrumStatus[i + 1] |= CalculationSupport.VIOLATED6dBRULE;
                        }
                    }
                }
            }
            else
            {
                // All other standards check every band from the first, with a 600 limit, i.e. 6
                // dB.
                for (int i = 0; i < spectrum.Length; i++)
                    CalculationSupport.Clr(ref spectrumStatus![i], CalculationSupport.VIOLATED6dBRULE);

                for (int i = 0; i < spectrum.Length - 1; i++)
                {
                    if (((spectrumStatus![i] | spectrumStatus[i + 1]) & CalculationSupport.SERIALMEAS) == 0)
                    {
                        int delta = Math.Abs(spectrum[i] - spectrum[i + 1]);
                        if (delta > 600)
                        {
                            spectrumStatus[i] |= CalculationSupport.VIOLATED6dBRULE;
                            spectrumStatus[i + 1] |= CalculationSupport.VIOLATED6dBRULE;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets STANDARDDEVIATIONEXCEEDED on bands whose standard deviation, in hundredths of a dB,
        /// is above a limit built from the tables at the end of the class. The table row is chosen
        /// by room volume. The source room volume is used for L1 and the receiver room volume for
        /// L2.
        /// </summary>
        public static void CheckStandardDeviation(IProject project, short[] standardDeviation, long[] spectrumStatus, BACalculation.SuppFunc function, AxisDescriptor axisDescriptor)
        {
            BACalculation.SuppStd standard = project.AppSetup.Standard;

            // Skipped when the check is off, for ASTM, when the axis Delta is 1, and without a
            // current partition.
            if (!project.AppSetup.L1L2CheckStdDeviation || standard == BACalculation.SuppStd.ASTM || axisDescriptor.Delta == 1 || project.CurrentPartition == null)
            {
                return;
            }

            // 20 is used only when the function is neither L1 nor L2. L1 and L2 replace it with a
            // room volume below.
            double volume = 20.0;
            if (function == BACalculation.SuppFunc.L1 && project.CurrentPartition.TestType == BACalculation.SuppTask.Facade)
            {
                return;
            }

            // L1 on a facade test has already returned, so the L1 branch here is for source rooms
            // only.
            if (function == BACalculation.SuppFunc.L2)
                volume = project.CurrentReceiverRoom.Volume;
            else if (function == BACalculation.SuppFunc.L1)
                volume = project.CurrentSourceRoom.Volume;

            // Rows 0 to 4 of the tables cover volumes from below 15 up to below 250. Row 5 covers
            // 250 and above.
            int index = 0;
            double[] standardDeviationLimit = new double[18];
            // Each bracket picks a row of both tables and turns the volume into an offset from the
            // bracket's lower bound, which the slope row scales. Volumes of 250 or more use the
            // last row of the tabulated values, which has no slope.
            if (volume < 15.0)
            {
                index = 0;
                volume -= 10.0;
            }
            else if (volume < 30.0)
            {
                index = 1;
                volume -= 15.0;
            }
            else if (volume < 50.0)
            {
                index = 2;
                volume -= 30.0;
            }
            else if (volume < 100.0)
            {
                index = 3;
                volume -= 50.0;
            }
            else if (volume < 250.0)
            {
                index = 4;
                volume -= 100.0;
            }
            else
            {
                index = 5;
                volume = 0.0;
            }

            // Limit is 3 times the tabulated value plus the offset times the slope. For example,
            // volume 40 gives row 2 with offset 10, and band 0 gets 3*350 + 10*(-1.3) = 1037.
            // Volume 300 gives row 5, and since there is no slope row it gets 3*212 = 636. Volumes
            // below 10 give a negative offset.
            for (int i = 0; i < standardDeviationLimit.Length; i++)
            {
                standardDeviationLimit[i] = 3 * theoreticalStandardDeviations[index][i] + (index < slopeStandardDeviations.Length ? volume * slopeStandardDeviations[index][i] : 0.0);
            }

            // Table column 0 lines up with axis band number 20, and the 18 columns reach band 37.
            int firstBand = axisDescriptor.FirstValue;

            int lastBand = firstBand + axisDescriptor.NoOfBands - 1;

            // The number of the first band of the standardDeviation array parameter which will be checked
            int firstStdDeviation = 0;

            // Check for too low band
            int idx = firstBand - 20;
            // When the axis starts below band 20, its first bands have no table column. The array
            // start moves forward instead. For example, a first band of 17 checks the array from
            // index 3 against column 0.
            if (idx < 0)
            {
                firstStdDeviation = -idx;
                idx = 0;
            }

            // Counts only the bands that are both on the axis and within 20..37. If the two ranges
            // do not overlap, the count is zero or less and nothing is checked.
            int noOfBands = 1 + Math.Min(lastBand, 37) - Math.Max(firstBand, 20);
            for (int i = 0; i < noOfBands; i++)
            {
                // An existing flag is never cleared here. Bands at or under the limit keep
                // whatever status they had.
                if (standardDeviationLimit[i + idx] < standardDeviation[i + firstStdDeviation])
                {
                    spectrumStatus[i + firstStdDeviation] |=
                        CalculationSupport.STANDARDDEVIATIONEXCEEDED;
                }
            }
        }

        #region '------- Methods to calculate reverberation time -------'

        /// <summary>
        /// Averages reverberation-time spectra for the function named in spectrumConfig. With
        /// several interrupted-noise decays, it builds one average per source and position, patches
        /// in the values of each serial band from that band's own decays, and then averages the
        /// position results into a total. Otherwise it makes one average of all spectra. Every
        /// stored result is passed to ApplyEditedAverage.
        /// </summary>
        public static void CalculateRoomAverageRT(IProject project, ParameterConfiguration spectrumConfig, List<CPBSpectrum> spectra, Dictionary<string, float[]> editedAverageValues, List<CPBSpectrum> allSpectra)
        {
            // Works on a display-axis copy of the configuration, as in CalculateRoomAverage.
            spectrumConfig = new ParameterConfiguration() { Name = spectrumConfig.Name, LocalName = spectrumConfig.LocalName, AveragingMode = spectrumConfig.AveragingMode, Weighting = spectrumConfig.Weighting,
                AxisConfiguration = new DataAxisConfiguration(project.GetDisplayAxisDescriptor(project.CurrentPartition.FrequencyRange)) };

            // The combined list supplies the normal position averages.
            spectra = PELTAVELStorageService.CombineSerials(spectra.Select(s => project.GetDisplaySpectrum(s)).ToList(), project.CurrentPartition);

            // The uncombined display spectra still carry SerialBand, so the per-band averages are
            // taken from this list.
            List<CPBSpectrum> allDisplaySpectra = allSpectra.Select(s => project.GetDisplaySpectrum(s)).ToList();
            Partition currentPartition = project.CurrentPartition;

            // The per-position path is taken only for more than one decay with interrupted noise
            // excitation.
            if (project.AppSetup.NoOfDecays > 1 && project.AppSetup.Excitation == Excitation.InterruptedNoise)
            {
                // Holds the distinct serial band numbers, with 0 meaning no serial band. The query
                // runs again each time it is enumerated.
                IEnumerable<int> multisinusBands = allDisplaySpectra.Where(s => s.SerialBand != 0).Select(s => s.SerialBand).Distinct();

                IEnumerable<CPBSpectrum> sortedSpectra;
                // Planned measurements walk the set number of sources and microphone positions.
                // Unplanned ones walk the positions recorded for T2.
                if (project.AppSetup.PlannedMeasurements)
                {
                    int noOfSources = project.AppSetup.T2NoOfSources;
                    int noOfMicPositions = project.AppSetup.T2NoOfMic;

                    for (int source = 1; source <= noOfSources; source++)
                    {
                        for (int position = 1; position <= noOfMicPositions; position++)
                        {
                            // Decays are ordered by DecayNumber before averaging.
                            sortedSpectra = spectra
                                .Where(s => s.SourceNumber == source && s.PositionNumber == position)
                                .OrderBy(m => m.DecayNumber); // spectra data should be sorted

                            // Passing source and position makes the internal method name the
                            // result per position and use ensemble averaging.
                            string param = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList(), source, position);

                            // A null Value means no average was stored under that name, and the
                            // position is skipped, including its band patches and edits.
                            KeyValuePair<ParameterConfiguration, CPBSpectrum> av = project.Averages.FirstOrDefault(a => a.Value.ParameterName == param);
                            if (av.Value is null)
                                continue;

                            foreach (int band in multisinusBands)
                            {
                                // Maps the serial band number to an axis index, using an offset
                                // that depends on BandwidthDelta. For example, with BandwidthDelta
                                // 1 and IndexOf1000Hz 12, band 8 gives index 14.
                                int delta = currentPartition.FrequencyRange.BandwidthDelta == 1 ? band - 6 + currentPartition.FrequencyRange.IndexOf1000Hz : band - 30 + currentPartition.FrequencyRange.IndexOf1000Hz;
                                sortedSpectra = allDisplaySpectra
                                    .Where(s => s.SourceNumber == source && s.PositionNumber == position && s.SerialBand == band)
                                    .OrderBy(m => m.DecayNumber); // spectra data should be sorted

                                // A band with no decays at this position leaves the position's
                                // value for that band unchanged.
                                if (!sortedSpectra.Any())
                                    continue;

                                string bandParamName = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList(), source, position);

                                // The per-band average is also stored in project.Averages, and
                                // only its value at this one index is copied into the position
                                // average.
                                KeyValuePair<ParameterConfiguration, CPBSpectrum> av2 = project.Averages.First(a => a.Value.ParameterName == bandParamName);
                                av.Value.Values[delta] = av2.Value.Values[delta];
                                av.Value.ValuesExact[delta] = av2.Value.ValuesExact[delta];
                            }

                            editedAverageValues.ApplyEditedAverage(project, param);
                        }
                    }
                }
                else
                {
                    // Positions come from the measurement metadata rather than from the spectra,
                    // so a position without spectra still gets an average.
                    var allSpec = project.MeasurementsMetadata.Where(m => m.Function == BACalculation.SuppFunc.T2)
                        .Select(s => s.Position).Distinct().ToList();

                    foreach (int position in allSpec)
                    {
                        sortedSpectra = spectra
                            .Where(s => s.PositionNumber == position)
                            .OrderBy(m => m.DecayNumber); // spectra data should be sorted

                        // Source is fixed at 1. With PlannedMeasurements off, the name is "R" plus
                        // the position.
                        const int source = 1;
                        string param = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList(), source, position);

                        // First throws if no average has this name.
                        KeyValuePair<ParameterConfiguration, CPBSpectrum> av = project.Averages.First(a => a.Value.ParameterName == param);

                        foreach (int band in multisinusBands)
                        {
                            int delta = currentPartition.FrequencyRange.BandwidthDelta == 1 ? band - 6 + currentPartition.FrequencyRange.IndexOf1000Hz : band - 30 + currentPartition.FrequencyRange.IndexOf1000Hz;
                            sortedSpectra = allDisplaySpectra
                                    .Where(s => s.PositionNumber == position && s.SerialBand == band)
                                    .OrderBy(m => m.DecayNumber); // spectra data should be sorted

                            if (!sortedSpectra.Any())
                                continue;

                            string bandParamName = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList(), source, position);

                            KeyValuePair<ParameterConfiguration, CPBSpectrum> av2 = project.Averages.First(a => a.Value.ParameterName == bandParamName);
                            av.Value.Values[delta] = av2.Value.Values[delta];
                            av.Value.ValuesExact[delta] = av2.Value.ValuesExact[delta];
                        }

                        // Edits are applied after the serial-band patches, so an edit wins over a
                        // patched value.
                        editedAverageValues.ApplyEditedAverage(project, param);
                    }
                }

                // A per source and position average of each serial band must also be made.
                sortedSpectra = project.Averages
                    .Where(a => a.Value.ParameterName.EndsWith(spectrumConfig.Name) && a.Value.ParameterName.Length != 3)
                    .Select(a => a.Value)
                    .OrderBy(a => a.SourceNumber).ThenBy(a => a.PositionNumber);

                // Averages the position results, picked by a name that ends in the function name
                // and is not exactly three characters long, e.g. "R1T20" but not "T20". No source
                // or position is given, so the total is named by the function alone.
                string paramName = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList());

                // Looks up the total just stored, to patch its serial bands.
                KeyValuePair<ParameterConfiguration, CPBSpectrum> total = project.Averages.First(a => a.Value.ParameterName == paramName);
                foreach (int band in multisinusBands)
                {
                    int delta = currentPartition.FrequencyRange.BandwidthDelta == 1 ? band - 6 + currentPartition.FrequencyRange.IndexOf1000Hz : band - 30 + currentPartition.FrequencyRange.IndexOf1000Hz;
                    // Selects each position's average for this band. Their ParameterName ends in
                    // the function name, a space and the band number.
                    sortedSpectra = project.Averages
                        .Where(a => a.Value.ParameterName.EndsWith($"{spectrumConfig.Name} {band}") && a.Value.ParameterName.Length != 3)
                        .Select(a => a.Value)
                        .OrderBy(a => a.SourceNumber).ThenBy(a => a.PositionNumber);

                    string bandParamName = project.CalculateRoomAverageRTInternal(spectrumConfig, sortedSpectra.ToList());

                    KeyValuePair<ParameterConfiguration, CPBSpectrum> bandAverage = project.Averages.First(a => a.Value.ParameterName == bandParamName);

                    // Only the band's own index is taken from the band total. The other bands of
                    // the total keep the values averaged from the combined spectra.
                    total.Value.Values[delta] = bandAverage.Value.Values[delta];
                    total.Value.ValuesExact[delta] = bandAverage.Value.ValuesExact[delta];
                }

                // Edits are applied to the total after the band patches.
                editedAverageValues.ApplyEditedAverage(project, paramName);
            }
            else
            {
                // Sorted by source and then position before averaging. Ensemble averaging is used
                // here only if the setup enables it.
                spectra = spectra.OrderBy(a => a.SourceNumber).ThenBy(a => a.PositionNumber).ToList();
                string param = project.CalculateRoomAverageRTInternal(spectrumConfig, spectra);

                editedAverageValues.ApplyEditedAverage(project, param);
            }
        }

        /// <summary>
        /// Averages the given decay spectra into one reverberation-time spectrum, adds it to
        /// project.Averages and returns its ParameterName. A source other than -1 forces ensemble
        /// averaging, and a position other than -1 prefixes the names with the receiver position,
        /// for example "S1R2T20". The useEnsembles parameter is not read.
        /// </summary>
        private static string CalculateRoomAverageRTInternal(this IProject project, ParameterConfiguration spectrumConfig, List<CPBSpectrum> spectra, int source = -1,
            int position = -1, bool useEnsembles = false)
        {
            // Returns an empty name and stores nothing. Callers that look the name up with First
            // would then throw.
            if (project is null)
            {
                return "";
            }

            // Ensemble averaging follows the setup unless a source is given.
            bool useEnsembleAverage = project.AppSetup.EnsembleAveraging;
            // Low-frequency handling needs both a low-frequency receiver room and the setup's
            // low-frequency correction.
            bool isLFCalc = ResultCalculation.UseLFProjectReceiverRoom(project) && project.AppSetup.CorrectLowFrequency;

            if (source != -1)
                useEnsembleAverage = true;

            // If too few spectra are included then skip
            int decays = spectra.Count;
            // Counts spectra with at least one band value that is neither 0 nor float.MinValue.
            // Spectra that are all zero or all placeholder are ignored in the averaging loop as
            // well.
            int count = 0;
            for (int i = 0; i < decays; i++)
            {
                // Get rid of the spectra with only zeros
                if (spectra[i].Values.Any(v => v != 0 && v != float.MinValue))
                    count++;
            }

            // Exactly one function is averaged, so i is always 0 in the loop below.
            string[] functions = { spectrumConfig.Name };

            short noOfFunctions = (short)functions.Length;

            AxisDescriptor axisDescriptor = spectrumConfig.AxisConfiguration.AxisDescriptor;

            short noOfBands = (short)axisDescriptor.NoOfBands;

            { string func = functions[0];
                // The prefix is only used when a position is given. Totals use the bare function
                // name.
                string param = project.AppSetup.PlannedMeasurements ? $"S{source}R{position}" : $"R{position}";
                string paramLocal = project.AppSetup.PlannedMeasurements ? $"{PositionHelper.SourceText(source)}:{PositionHelper.ReceiverText(project, BACalculation.SuppFunc.T2, source, position)}" :
                    $"{PositionHelper.ReceiverText(project, BACalculation.SuppFunc.T2, source, position)}";
                // The serial band is taken from the first spectrum once any spectrum has a nonzero
                // one.
                int serialBand = spectra.Any(s => s.SerialBand != 0) ? spectra.First().SerialBand : 0;
                // The configuration's Name carries " band N" and the spectrum's ParameterName
                // carries " N". Lookups by ParameterName, including the EndsWith filter in
                // CalculateRoomAverageRT, rely on the second form.
                ParameterConfiguration pc = new ParameterConfiguration
                {
                    Name = (position == -1 ? func : param + func) + (serialBand != 0 ? $" band {serialBand}" : ""),
                    LocalName = (position == -1 ? func : paramLocal + " " + func) + (serialBand != 0 ? $" {serialBand}" : ""),
                    AveragingMode = spectrumConfig.AveragingMode,
                    Weighting = spectrumConfig.Weighting,
                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                };

                CPBSpectrum avg = new CPBSpectrum
                {
                    AxisDescriptor = pc.AxisConfiguration.AxisDescriptor,
                    LocalName = (position == -1 ? func : paramLocal + " " + func) + (serialBand != 0 ? $" band {serialBand}" : ""),
                    ParameterName = (position == -1 ? func : param + func) + (serialBand != 0 ? $" {serialBand}" : ""),
                    BBParameters = new List<BroadbandValue>(),
                    Values = new float[noOfBands],
                    ValuesExact = new double[noOfBands],
                    Status = new long[noOfBands],
                    SourceNumber = source,
                    PositionNumber = position,
                    SerialBand = serialBand
                };
                // Added before any averaging, so the entry exists even when no decay is usable.
                // Its arrays are filled in afterwards through the same object.
                project.Averages.Add(pc, avg);
                // With no usable decays the result holds float.MinValue placeholders in every
                // band.
                if (count == 0)
                {
                    for (int band = 0; band < noOfBands; band++)
                    {
                        avg.Values[band] = float.MinValue;
                        avg.ValuesExact[band] = float.MinValue;
                        avg.Status[band] = CalculationSupport.DATAPRESENT;
                    }

                    return avg.ParameterName;
                }

                short[] spectrumRT = new short[noOfBands];
                long[] statusRT = new long[noOfBands];

                // Average values
                short[][] avgRTdB100 = null;
                double[][] avgRTExact = null;
                long[][] avgRTStatus = null;
                short[][] avgRTSDdB100 = null;

                // For exponential ensemble averaging
                short[][] avgRegressionArray = null;
                short[] decayOutputArray = null;

                // Keeps the running sums. In the ensemble case it is also stored in
                // T2EnsembleAverages below.
                RoomAverageRT averageRTCalculation = new RoomAverageRT();

                // Stays true until the calculator has been initialised and given its first decay.
                bool isFirstSpectrum = true;
                for (int j = 0; j < decays; j++)
                {
                    // The same usability test as the count above, so unusable decays are never
                    // averaged.
                    if (spectra[j].Values.Any(v => v != 0 && v != float.MinValue))
                    {
                        for (int i = 0; i < noOfFunctions; i++)
                        {
                            for (int k = 0; k < spectra[j].Values.Length; k++)
                                spectrumRT[k] = spectra[j].Values[k].TodB100();

                            // Linear averaging sizes the calculator once and adds every usable
                            // decay, with a null status treated as all zeros.
                            if (!useEnsembleAverage)
                            {
                                if (isFirstSpectrum)
                                    averageRTCalculation.InitAverageRT(noOfFunctions, noOfBands);

                                // Fills spectrumRT only up to the spectrum's own band count, so
                                // the spectrum must not have more bands than the axis.
                                averageRTCalculation.AverageRT(i, spectrumRT, spectra[j].Status ?? new long[noOfBands]);

                                isFirstSpectrum = false;
                            }
                        }

                        // Ensemble averaging also needs the decay output, and decays without one
                        // are skipped.
                        if (useEnsembleAverage)
                        {
                            for (int k = 0; k < spectra[j].Values.Length; k++)
                                spectrumRT[k] = spectra[j].Values[k].TodB100();

                            if (spectra[j].DecayOutput != null)
                            {
                                // The first usable decay initialises the ensemble with the
                                // sampling interval. Later decays are added without it.
                                if (isFirstSpectrum)
                                {
                                    averageRTCalculation.InitAverageRTEnsemble(spectra[j].Regression, spectra[j].DecayOutput, spectra[j].Status ?? new long[noOfBands],
                                        project.AppSetup.SamplingInterval, project.AppSetup.Standard, spectrumRT, isLFCalc, project.CurrentPartition);

                                    isFirstSpectrum = false;
                                }
                                else
                                {
                                    averageRTCalculation.AverageRTEnsemble(spectra[j].Regression, spectra[j].DecayOutput, spectra[j].Status ?? new long[noOfBands],
                                        project.AppSetup.Standard, spectrumRT, isLFCalc, project.CurrentPartition);
                                }
                            }
                        }
                    }
                }

                // If no decay was averaged, the result keeps the zeros from allocation.
                if (!isFirstSpectrum)
                {
                    // Ensemble averaging also returns regression rows and the decay output.
                    if (!useEnsembleAverage)
                        averageRTCalculation.GetAverageRT(out avgRTdB100, out avgRTExact, out avgRTStatus, out avgRTSDdB100);
                    else
                        averageRTCalculation.GetAverageRTEnsemble(out avgRTdB100, out avgRTExact, out avgRTStatus, out avgRegressionArray, out decayOutputArray,
                                out avgRTSDdB100, project.AppSetup.Standard, isLFCalc, project.CurrentPartition);


                    // Stays null in the linear path, because decayOutputArray is only assigned by
                    // the ensemble call.
                    avg.DecayOutput = decayOutputArray;

                    // In the linear path avgRegressionArray is never assigned, so Regression is
                    // null. In the ensemble path, row 1 is used for T30 and LF_t30 and row 0 for
                    // every other function.
                    avg.Regression = !useEnsembleAverage ? avgRegressionArray != null ? avgRegressionArray.FirstOrDefault() : null :
                        avgRegressionArray[functions[0] == "T30" || functions[0] == "LF_t30" ? 1 : 0];

                    // Fresh arrays replace the ones set up at creation, and each band is written
                    // below.
                    avg.Status = new long[noOfBands];
                    avg.StdDeviations = new short[noOfBands];

                    // Add averages
                    averageRTCalculation.Relation = pc.Name;

                    // Only the function selected by the setup's CalculateUsing, T20 or T30, is
                    // kept in T2EnsembleAverages, keyed by the local name.
                    if (project.AppSetup.CalculateUsing == CalculateUsing.T20 && functions[0] == "T20" ||
                            project.AppSetup.CalculateUsing == CalculateUsing.T30 && functions[0] == "T30")
                        project.T2EnsembleAverages.Add(pc.LocalName, averageRTCalculation);

                    for (int j = 0; j < noOfBands; j++)
                    {
                        // Ensemble rows include the low-frequency bands the partition skips, so
                        // each axis band is read NoOfLowFrequenciesSkipped positions further in.
                        if (useEnsembleAverage)
                        {
                            avg.Values[j] = avgRTdB100[functions[0] == "T30" || functions[0] == "LF_t30" ? 1 : 0][j + project.CurrentPartition.FrequencyRange.NoOfLowFrequenciesSkipped].FromdB100();
                            avg.ValuesExact[j] = avgRTExact[functions[0] == "T30" || functions[0] == "LF_t30" ? 1 : 0][j + project.CurrentPartition.FrequencyRange.NoOfLowFrequenciesSkipped];
                            avg.StdDeviations[j] = avgRTSDdB100[functions[0] == "T30" || functions[0] == "LF_t30" ? 1 : 0][j + project.CurrentPartition.FrequencyRange.NoOfLowFrequenciesSkipped];
                            avg.Status[j] = avgRTStatus[functions[0] == "T30" || functions[0] == "LF_t30" ? 1 : 0][j + project.CurrentPartition.FrequencyRange.NoOfLowFrequenciesSkipped];
                        }
                        else // linear average
                        {
                            avg.Values[j] = avgRTdB100[0][j].FromdB100();
                            avg.ValuesExact[j] = avgRTExact[0][j];
                            avg.StdDeviations[j] = avgRTSDdB100[0][j];
                            avg.Status[j] = avgRTStatus[0][j];
                        }

                        // For the ensemble LF functions, every status from index 3 to the end is
                        // reset to 0 on each pass through this loop.
                        if (useEnsembleAverage && (functions[0] == "LF_t20" || functions[0] == "LF_t30"))
                        {
                            for (int exceeding25Hz = 3; exceeding25Hz < noOfBands; exceeding25Hz++)
                                avg.Status[exceeding25Hz] = 0L;
                        }
                    }

                    // Per-position averages get their own copy of the decay output rather than the
                    // array returned by the calculator.
                    if (source != -1)
                    {
                        avg.DecayOutput = new short[decayOutputArray.Length];
                        for (int i = 0; i < decayOutputArray.Length; i++)
                            avg.DecayOutput[i] = decayOutputArray[i];
                    }
                }

                // Callers use this name to find the stored average and its edited values.
                return avg.ParameterName;
            }
        }
        #endregion

        /// <summary>
        /// Theoretical standard deviations in hundredths, one row per volume bracket of
        /// CheckStandardDeviation and one column per band from 20 to 37. They are tripled when the
        /// limit is built.
        /// </summary>
        private static short[][] theoreticalStandardDeviations = new short[][]
        {
            new short[] { 392, 370, 336, 295, 247, 198, 150, 114, 84, 76, 72, 64, 57, 54, 55, 49, 47, 43 },
            new short[] { 379, 352, 312, 266, 218, 170, 127, 95, 85, 73, 66, 59, 55, 52, 49, 44, 42, 41 },
            new short[] { 350, 313, 264, 215, 170, 128, 94, 88, 77, 67, 60, 56, 50, 47, 44, 41, 39, 38 },
            new short[] { 324, 280, 227, 181, 139, 103, 92, 81, 70, 63, 57, 53, 47, 44, 43, 41, 37, 35 },
            new short[] { 278, 230, 178, 137, 119, 101, 88, 77, 66, 58, 53, 49, 45, 42, 41, 39, 37, 38 },
            new short[] { 212, 182, 155, 136, 116, 96, 81, 70, 62, 56, 52, 48, 45, 44, 41, 39, 39, 40 }
        };

        /// <summary>
        /// Per-unit-volume change of the limit for volume brackets 0 to 4, multiplied by the
        /// volume's offset from the bracket's lower bound. There is no row for the last bracket, so
        /// volumes of 250 and above use the tabulated value alone.
        /// </summary>
        private static double[][] slopeStandardDeviations = new double[][]
        {
            new double[] { -2.6, -3.6, -4.8, -5.8, -5.8, -5.6, -4.6, -3.8, 0.2, -0.6, -1.2, -1.0, -0.4, -0.4, -1.2, -1.0, -1.0, -0.4 },
            new double[] { -1.9333333333333333, -2.6, -3.2, -3.4, -3.2, -2.8, -2.2, -0.4666666666666667, -0.5333333333333333, -0.4, -0.4, -0.2,
                -0.3333333333333333, -0.3333333333333333, -0.3333333333333333, -0.2, -0.2, -0.2 },
            new double[] { -1.3, -1.65, -1.85, -1.7, -1.55, -1.25, -0.1, -0.35, -0.35, -0.2, -0.15, -0.15, -0.15, -0.15, -0.05, 0.0, -0.1, -0.15 },
            new double[] { -0.92, -1.0, -0.98, -0.88, -0.4, -0.04, -0.08, -0.08, -0.08, -0.1, -0.08, -0.08, -0.04, -0.04, -0.04, -0.04, 0.0, 0.06 },
            new double[] { -0.44, -0.32, -0.15333333333333332, -0.006666666666666667, -0.02, -0.03333333333333333, -0.04666666666666667,
                -0.04666666666666667, -0.02666666666666667, -0.013333333333333334, -0.006666666666666667, -0.006666666666666667, 0.0,
                0.013333333333333334, 0.0, 0.0, 0.013333333333333334, 0.013333333333333334 }
        };
    }
}
