/*
 * Derives SPC results for the current project from cached measurement sequences. CalculateAverages
 * is the entry point. It clears SPCAverages and SPCResults and loads Ls, Lr and Lb spectra through
 * RetreiveSequenceData. It then writes into SPCAverages an energy-averaged Ls spectrum,
 * per-position averages of background-corrected Lr and of Lb, and LD as Ls minus Lr per position.
 * CalculateSingleValues reduces each of those spectra to one number over the configured band
 * range, stores it in SPCResults, and adds SPC as LD plus Lb per position. Each result is keyed by
 * a ParameterConfiguration named after its function, and later steps find earlier results by that
 * name, so the call order matters.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using PRIROLOR.Platform.Data.Peltavel;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Models.PostProcessing;

/// <summary>
/// Static service class performing SPC calculations by merging
/// source room sound pressure (Ls) and receiver room sound pressure with background noise (Lr, Lb)
/// to derive the level difference (LD = Ls - Lr) and the SPC single value (LD + Lb).
/// </summary>
public static class SPCCalculations
{
    /// <summary>
    /// Calculates energy-averaged source room sound pressure (Ls) across all source positions for each band.
    /// Results are stored in project.SPCAverages under a ParameterConfiguration named after the given function.
    /// </summary>
    /// <param name="project">The current project containing spectra and configuration.</param>
    /// <param name="function">The support function enum (Ls) used for naming the output parameter.</param>
    /// <param name="spectrumConfig">The existing ParameterConfiguration for Ls used to derive weighting and averaging mode.</param>
    /// <param name="axisDescriptor">The axis descriptor defining frequency bands and spectral type.</param>
    /// <param name="spectra">List of CPBSpectra representing Ls per source per band from field measurements.</param>
    public static void CalculateMeanSourceRoomSoundPressure(
        IProject project,
        BACalculation.SuppFunc function,
        ParameterConfiguration spectrumConfig,
        AxisDescriptor axisDescriptor,
        List<CPBSpectrum> spectra)
    {
        // 1. Validate input spectra
        if (spectra == null || spectra.Count == 0)
        {
            // With no spectra nothing is added to SPCAverages, so the Ls entry is absent and
            // CalculateAverages later skips the LD step.
            return;
        }

        // 2. Retrieve distinct sorted source numbers
        List<int> distinctSources = spectra
            .Select(s => s.SourceNumber)
            .Distinct()
            .OrderBy(s => s)
            .ToList();

        // Source numbers map to dense indices through their place in distinctSources. For example,
        // sources 2, 5 and 7 become slots 0, 1 and 2 of the accumulator.
        int numSources = distinctSources.Count;
        int numSpectra = spectra.Count;
        short noOfBands = (short)axisDescriptor.NoOfBands;

        // 3. Initialize RoomAverageLeq accumulator
        RoomAverageLeq averageCalculations = new RoomAverageLeq();
        // These arrays are reused for each spectrum as the input rows to AverageLeq, with levels
        // held as shorts in the TodB100 scale.
        short[] levelValues = new short[noOfBands];
        long[] statusValues = new long[noOfBands];

        // GetAverageLeq fills these, and they are read band by band when the output spectrum is
        // built.
        short[] avgLeq = new short[noOfBands];
        double[] avgLeqExact = new double[noOfBands];
        long[] avgStatus = new long[noOfBands];
        short[] stdDev = new short[noOfBands];

        // Per-source averages (non-scanning mode only)
        short[][] avgLeqPerSource = null;
        double[][] avgLeqExactPerSource = null;
        long[][] statusPerSource = null;
        short[][] stdDevPerSource = null;

        // Check if scanning method is active
        bool isScanning = project.AppSetup.SpcIndoorMethod == IndoorMethod.Scanning;
        // Ensures InitAverageLeq runs once, before the first AverageLeq call. It also tells the
        // block below whether any spectrum was accumulated.
        bool firstEverRun = true;

        // 4. Process incoming field measurement spectra grouped by source
        if (!isScanning)
        {
            // Accumulate each spectrum under its source
            for (int i = 0; i < numSpectra; i++)
            {
                // IndexOf gives the dense source index, and it always finds the value because
                // distinctSources was built from this same list.
                int sourceIdx = distinctSources.IndexOf(spectra[i].SourceNumber);

                for (int band = 0; band < noOfBands; band++)
                {
                    levelValues[band] = GeneralHelper.TodB100(spectra[i].Values[band]);
                    // A spectrum without a status array counts every band as DATAPRESENT.
                    statusValues[band] = spectra[i].Status != null ? spectra[i].Status[band] : CalculationSupport.DATAPRESENT;
                }

                if (firstEverRun)
                {
                    averageCalculations.InitAverageLeq(numSources, noOfBands);
                    firstEverRun = false;
                }

                // Adds this spectrum to the running sum of its source slot, so several positions
                // measured for one source build up one per-source average.
                averageCalculations.AverageLeq(sourceIdx, levelValues, statusValues);
            }
        }

        // 5. Compute global averages
        if (isScanning || !firstEverRun)
        {
            if (!isScanning)
            {
                // Reads the per-source means before Clear resets the accumulator for the second
                // stage.
                averageCalculations.GetAverageLeqPerSource(
                    out avgLeqPerSource,
                    out avgLeqExactPerSource,
                    out statusPerSource,
                    out stdDevPerSource);
            }

            // Feed per-source means back into RoomAverageLeq
            averageCalculations.Clear();
            // Clear keeps the sums of the first stage, so the accumulator is sized afresh (in
            // scanning mode for the first time) before the means or the raw spectra are fed in.
            averageCalculations.InitAverageLeq(numSources, noOfBands);

            // In scanning mode, we process raw spectra directly
            if (isScanning)
            {
                // Raw spectra go straight into the second stage here, each under the same source
                // index it would get in the first stage.
                for (int i = 0; i < spectra.Count; i++)
                {
                    int sourceIdx = distinctSources.IndexOf(spectra[i].SourceNumber);

                    for (int band = 0; band < noOfBands; band++)
                    {
                        levelValues[band] = GeneralHelper.TodB100(spectra[i].Values[band]);
                        statusValues[band] = spectra[i].Status != null ? spectra[i].Status[band] : CalculationSupport.DATAPRESENT;
                    }

                    averageCalculations.AverageLeq(sourceIdx, levelValues, statusValues);
                }
            }
            else
            {
                for (int i = 0; i < numSources; i++)
                {
                    for (int band = 0; band < noOfBands; band++)
                    {
                        // The per-source mean, already in the TodB100 scale, becomes the input
                        // level for slot i. The status row of a source may be null.
                        levelValues[band] = avgLeqPerSource[i][band];
                        statusValues[band] = statusPerSource[i] != null ? statusPerSource[i][band] : CalculationSupport.DATAPRESENT;
                    }

                    averageCalculations.AverageLeq(i, levelValues, statusValues);
                }
            }

            // Gives the overall mean, exact mean, combined status and standard deviation per band
            // across everything fed into the second stage.
            averageCalculations.GetAverageLeq(out avgLeq, out avgLeqExact, out avgStatus, out stdDev);
        }

        // 6. Convert back to linear pressure levels and store the final CPBSpectrum
        string name = function.ToString();
        // The output is named after the function and copies weighting and averaging mode from the
        // incoming configuration. CalculateAverages and CalculateLevelDifference look it up by
        // that name.
        ParameterConfiguration config = new ParameterConfiguration
        {
            Name = name,
            LocalName = name,
            AveragingMode = spectrumConfig.AveragingMode,
            Weighting = spectrumConfig.Weighting,
            AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
        };

        // One spectrum stands for the whole source room, so SourceNumber is fixed at 1 and no
        // position number is set.
        CPBSpectrum avgSpectrum = new CPBSpectrum
        {
            AxisDescriptor = config.AxisConfiguration.AxisDescriptor,
            LocalName = config.LocalName,
            ParameterName = config.Name,
            SourceNumber = 1,
            BBParameters = new List<BroadbandValue>(),
            Values = new float[noOfBands],
            ValuesExact = new double[noOfBands],
            Status = new long[noOfBands],
            StdDeviations = new short[noOfBands]
        };

        for (int band = 0; band < noOfBands; band++)
        {
            // Values gets the rounded short mean converted back with FromdB100, while ValuesExact
            // keeps the unrounded double from the accumulator.
            avgSpectrum.Values[band] = GeneralHelper.FromdB100(avgLeq[band]);
            avgSpectrum.ValuesExact[band] = avgLeqExact[band];
            avgSpectrum.Status[band] = avgStatus[band];
            avgSpectrum.StdDeviations[band] = stdDev[band];
        }

        // A new key is added on each call. CalculateAverages clears SPCAverages first, so one run
        // leaves a single Ls entry.
        project.SPCAverages.Add(config, new List<CPBSpectrum> { avgSpectrum });
    }

    /// <summary>
    /// Orchestrates all SPC single value computations: Ls, Lr, Lb, LD, SPC.
    /// Retrieves raw measurement sequences from cache, dispatches them to specialized calculation methods,
    /// and notifies completion at the end.
    /// </summary>
    public static void CalculateAverages(IProjectService _project)
    {
        IProject project = _project.CurrentProject;
        // Both result collections are emptied first, so the name lookups below cannot find entries
        // left over from an earlier run.
        project.SPCAverages.Clear();
        project.SPCResults.Clear();

        // Step 1: Retrieve raw Ls data
        var lsService = RetreiveSequenceData(_project, BACalculation.SuppFunc.Ls);
        
        // Step 2: Retrieve raw Lr data
        var lrService = RetreiveSequenceData(_project, BACalculation.SuppFunc.Lr);
        
        // Step 3: Retrieve raw Lb data
        var lbService = RetreiveSequenceData(_project, BACalculation.SuppFunc.Lb);

        // Step 4: Dispatch to Ls calculation
        if (lsService.Spectras != null && lsService.SpectrumConfig != null)
        {
            // Runs only when Ls sequences were found, because RetreiveSequenceData returns null
            // for both parts when none match.
            CalculateMeanSourceRoomSoundPressure(
                project,
                BACalculation.SuppFunc.Ls,
                lsService.SpectrumConfig,
                lsService.SpectrumConfig.AxisConfiguration.AxisDescriptor,
                lsService.Spectras);
        }

        // Step 5: Dispatch to Lr and Lb calculation with background correction
        if (lrService.Spectras != null && lrService.SpectrumConfig != null &&
            lbService.Spectras != null && lbService.SpectrumConfig != null)
        {
            // Lr needs Lb for the background correction, so neither is averaged unless both have
            // data.
            CalculateAverageReceivedSoundPressureAndBackground(
                project,
                lrService.SpectrumConfig,
                lrService.SpectrumConfig.AxisConfiguration.AxisDescriptor,
                lrService.Spectras,
                lbService.SpectrumConfig,
                lbService.SpectrumConfig.AxisConfiguration.AxisDescriptor,
                lbService.Spectras);
        }

        // Step 6: Compute Ls-Lr difference (LD)
        var lrAveragesEntry = project.SPCAverages.FirstOrDefault(a => a.Key.Name == BACalculation.SuppFunc.Lr.ToString());
        // FirstOrDefault on these pairs yields a default pair with a null Key when the name is
        // absent, and the check below relies on that.
        var lsAveragesEntry = project.SPCAverages.FirstOrDefault(a => a.Key.Name == BACalculation.SuppFunc.Ls.ToString());

        if (lsService.SpectrumConfig != null && lrAveragesEntry.Key != null && lsAveragesEntry.Key != null)
        {
            // LD needs the Ls average and the per-position Lr averages already stored in
            // SPCAverages, which is why it runs after steps 4 and 5.
            CalculateLevelDifference(
                project,
                lsService.SpectrumConfig,
                lsService.SpectrumConfig.AxisConfiguration.AxisDescriptor);
        }

        // Step 7: Compute single numbers (SPC, Lr, Ls, Lb, LD) over the configured range
        CalculateSingleValues(project);

        // Step 8: Signal completion
        project.OnSPCCalculationCompleted();
    }

    /// <summary>
    /// Retrieves the cached sequences for the given supplementary function, converts them into CPBSpectrum objects,
    /// and returns them together with a ParameterConfiguration built from the sequences.
    /// </summary>
    public static (ParameterConfiguration SpectrumConfig, List<CPBSpectrum> Spectras) RetreiveSequenceData(IProjectService _project, BACalculation.SuppFunc function)
    {
        IProject project = _project.CurrentProject;
        string functionName = function.ToString();

        // Query sequences matching the function from cache
        IReadOnlyList<Sequence> dbSequences = PELTAVELStorageService.CachedSequences(project);
        // A sequence is kept when some metadata entry matches it on all of these points. The
        // sequence name must equal the entry's CreationTime in round-trip ("o") format followed by
        // the function name. The entry must also have the same function, the current source and
        // receiver rooms (-1 when none is selected), the current test type and the serial number
        // held in the sequence's Domaindata, and must not be excluded.
        var sequencesForFunction = dbSequences
            .Where(s => project.MeasurementsMetadata.Any(m =>
                (s.Name == $"{m.CreationTime:o}{functionName}") &&
                m.Function == function &&
                (m.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1)) &&
                (m.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1)) &&
                (m.TestType == project.CurrentTestType &&
                 m.SerialNo == s.Domaindata["SerialNumber"].ValueString) &&
                (!m.Excluded)))
            .ToList();

        // Both stay null when nothing matches, which is how callers detect missing data.
        ParameterConfiguration spectrumConfig = null;
        List<CPBSpectrum> cpbSpectras = null;

        if (sequencesForFunction.Any())
        {
            cpbSpectras = new List<CPBSpectrum>();
            foreach (Sequence sequence in sequencesForFunction)
            {
                // A configuration is rebuilt for every sequence, so the one returned comes from
                // the last matching sequence.
                spectrumConfig = new ParameterConfiguration
                {
                    Name = functionName,
                    LocalName = functionName,
                    AveragingMode = sequence.Averaging.AveragingMode,
                    Weighting = sequence.AcousticalWeighting.AcousticalWeighting,
                    AxisConfiguration = new DataAxisConfiguration(sequence)
                };

                // Source, position, decay and serial-band numbers come from the metadata and
                // default to 0 when no entry matches.
                var meas = GetMetadata(sequence, project);
                // Only row 0 of the float sequence becomes Values. Status, Regression and
                // DecayOutput are read as JSON arrays stored under those names in Domaindata.
                CPBSpectrum cpbSpectrum = new CPBSpectrum
                {
                    AxisDescriptor = spectrumConfig.AxisConfiguration.AxisDescriptor,
                    LocalName = functionName,
                    ParameterName = functionName,
                    SourceNumber = meas?.SourceNumber ?? 0,
                    PositionNumber = meas?.Position ?? 0,
                    DecayNumber = meas?.DecayNumber ?? 0,
                    SerialBand = meas?.SerialBand ?? 0,
                    BBParameters = new List<BroadbandValue>(),
                    Values = ((Sequence<float>)sequence).Data.GetRow(0).ToArray(),
                    Status = JsonConvert.DeserializeObject<long[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "Status")?.Value as string ?? ""),
                    Regression = JsonConvert.DeserializeObject<short[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "Regression")?.Value as string ?? ""),
                    DecayOutput = JsonConvert.DeserializeObject<short[]>(sequence.Domaindata?.FirstOrDefault(p => p.Name == "DecayOutput")?.Value as string ?? "")
                };

                cpbSpectras.Add(cpbSpectrum);
            }
        }

        return (spectrumConfig, cpbSpectras);
    }

    /// <summary>
    /// Retrieves the MeasurementMetadata corresponding to a given database Sequence from the project.
    /// </summary>
    private static MeasurementMetadata GetMetadata(Sequence sequence, IProject project)
    {
        // Without a SerialNumber entry no metadata can match, so null is returned before any
        // search.
        bool containsSerial = sequence.Domaindata.Contains("SerialNumber");
        string sequenceSerialNo = containsSerial ? sequence.Domaindata["SerialNumber"].ValueString : null;

        if (!containsSerial)
        {
            return null;
        }

        // This match differs from the filter in RetreiveSequenceData. It uses the metadata's own
        // Function with a prefix test on the name, ignores rooms, test type and the Excluded flag,
        // and returns the first hit.
        return project.MeasurementsMetadata.FirstOrDefault(m => sequenceSerialNo == m.SerialNo &&
                                                                sequence.Name.StartsWith($"{m.CreationTime:o}{m.Function}"));
    }

    /// <summary>
    /// Calculates averaged receiving room sound pressure level (Lr) per receiving point by correcting
    /// raw Lr measurements for background noise (Lb) and computing an energy mean; Lb is averaged as well.
    /// </summary>
    public static void CalculateAverageReceivedSoundPressureAndBackground(
        IProject project,
        ParameterConfiguration lrSpectrumConfig,
        AxisDescriptor lrAxisDescriptor,
        List<CPBSpectrum> lrSpectra,
        ParameterConfiguration lbSpectrumConfig,
        AxisDescriptor lbAxisDescriptor,
        List<CPBSpectrum> lbSpectra)
    {
        // Step 1: Apply background correction
        List<CPBSpectrum> lrCorrectedSpectra = CorrectForBackgroundNoise(lrSpectra, lbSpectra, lrAxisDescriptor);
        
        // Step 2: Compute energy average per receiving position for Lr
        CalculateAveragePerReceivingPoint(project, BACalculation.SuppFunc.Lr, lrSpectrumConfig, lrAxisDescriptor, lrCorrectedSpectra);
        
        // Step 3: Compute energy average per receiving position for Lb (raw)
        CalculateAveragePerReceivingPoint(project, BACalculation.SuppFunc.Lb, lbSpectrumConfig, lbAxisDescriptor, lbSpectra);
    }

    /// <summary>
    /// Computes single-value numbers (Ls, Lr, Lb, LD) by summing the band levels over the configured
    /// frequency range and dividing by the number of bands.
    /// Also computes the SPC value per position as LD + Lb.
    /// </summary>
    public static void CalculateSingleValues(IProject project)
    {
        // Nothing is reduced when no averages exist, and SPCResults keeps whatever it holds.
        // CalculateAverages has already cleared it.
        if (project?.SPCAverages == null || project.SPCAverages.Count() == 0)
        {
            return;
        }

        project.SPCResults.Clear();

        // The configured bottom and top frequencies serve as band indices into each spectrum. For
        // example, bottom 3 and top 5 give noBands 3, covering bands 3, 4 and 5.
        int bottomFreq = project.AppSetup.SPCBottomFrequency;
        int noBands = project.AppSetup.SPCTopFrequency - bottomFreq + 1;

        // Step 1: Integrate Ls, Lr, Lb, LD over frequency range
        BACalculation.SPCSingleValue[] functionsToCalculate = new[]
        {
            BACalculation.SPCSingleValue.Ls,
            BACalculation.SPCSingleValue.Lr,
            BACalculation.SPCSingleValue.Lb,
            BACalculation.SPCSingleValue.LD
        };

        // A function without an entry in SPCAverages is skipped, so SPCResults holds only the
        // functions computed in this run.
        foreach (BACalculation.SPCSingleValue function in functionsToCalculate)
        {
            string functionName = function.ToString();
            KeyValuePair<ParameterConfiguration, List<CPBSpectrum>> spectraPerFunction = project.SPCAverages.FirstOrDefault(a => a.Key.Name == functionName);

            if (spectraPerFunction.Key == null)
            {
                continue;
            }

            ParameterConfiguration config = new ParameterConfiguration
            {
                Name = functionName,
                LocalName = functionName,
                AveragingMode = spectraPerFunction.Key.AveragingMode,
                Weighting = spectraPerFunction.Key.Weighting
            };

            List<SPCResultValue> resultValues = new List<SPCResultValue>();

            for (int i = 0; i < spectraPerFunction.Value.Count; i++)
            {
                if (spectraPerFunction.Value[i].Values == null)
                {
                    continue;
                }

                CPBSpectrum spectrum = spectraPerFunction.Value[i];
                double levelSum = 0;
                long statusSum = 0;

                // Bands outside the spectrum add nothing to levelSum but still count in noBands
                // below. The status is the bitwise OR over all visited bands, so a flag on one
                // band carries into the single value.
                for (int band = 0; band < noBands; band++)
                {
                    int currBand = band + bottomFreq;
                    if (currBand >= 0 && currBand < spectrum.Values.Length)
                    {
                        levelSum += GeneralHelper.TodB100(spectrum.Values[currBand]);
                        statusSum |= spectrum.Status != null && currBand < spectrum.Status.Length ? spectrum.Status[currBand] : CalculationSupport.DATAPRESENT;
                    }
                }

                // Takes the arithmetic mean of the band levels in the TodB100 scale, truncated to
                // short. For example, 6000, 6100 and 6200 sum to 18300 and give 6100, which
                // FromdB100 then converts back.
                float avgLevel = GeneralHelper.FromdB100((short)(levelSum / noBands));

                // The position number is kept so that LD and Lb single values can be paired per
                // position below.
                SPCResultValue resultValue = new SPCResultValue
                {
                    AxisDescriptor = spectraPerFunction.Value[i].AxisDescriptor,
                    LocalName = spectraPerFunction.Value[i].LocalName,
                    ParameterName = spectraPerFunction.Value[i].ParameterName,
                    SourceNumber = 1,
                    PositionNumber = spectraPerFunction.Value[i].PositionNumber,
                    Value = avgLevel,
                    Status = statusSum
                };

                resultValues.Add(resultValue);
            }

            project.SPCResults.Add(config, resultValues);
        }

        // Step 2: Compute SPC = LD + Lb per position
        var spcLsEntry = project.SPCResults.FirstOrDefault(r => r.Key.Name == BACalculation.SPCSingleValue.LD.ToString());
        var spcLbEntry = project.SPCResults.FirstOrDefault(r => r.Key.Name == BACalculation.SPCSingleValue.Lb.ToString());

        // SPC needs both LD and Lb single values. If either is missing or empty, only the
        // per-function results stay in SPCResults.
        if (spcLsEntry.Value == null || spcLsEntry.Value?.Count <= 0 || spcLbEntry.Value == null || spcLbEntry.Value?.Count <= 0)
        {
            return;
        }

        string spcName = BACalculation.SPCSingleValue.SPC.ToString();
        List<SPCResultValue> spcResultValues = new List<SPCResultValue>();
        ParameterConfiguration spcConfig = new ParameterConfiguration
        {
            Name = spcName,
            LocalName = spcName,
            AveragingMode = spcLsEntry.Key.AveragingMode,
            Weighting = spcLsEntry.Key.Weighting
        };

        // Each LD value is paired with the first Lb value at the same position. Positions with no
        // Lb value are left out of SPC.
        for (int i = 0; i < spcLsEntry.Value.Count; i++)
        {
            int pos = spcLsEntry.Value[i].PositionNumber;
            SPCResultValue corLr = spcLbEntry.Value.FirstOrDefault(v => v.PositionNumber == pos);
            if (corLr == null)
            {
                continue;
            }

            // SPC is the plain sum of the two stored values; for example, 45.0 and 30.0 give 75.0.
            // The status is taken from the LD value only.
            float spcValue = spcLsEntry.Value[i].Value + corLr.Value;
            SPCResultValue resultValue = new SPCResultValue
            {
                AxisDescriptor = spcLsEntry.Value[i].AxisDescriptor,
                LocalName = spcName,
                ParameterName = spcName,
                SourceNumber = 1,
                PositionNumber = pos,
                Value = spcValue,
                Status = spcLsEntry.Value[i].Status
            };

            spcResultValues.Add(resultValue);
        }

        project.SPCResults.Add(spcConfig, spcResultValues);
    }

    /// <summary>
    /// Computes the energy mean for each receiving position across all of its spectra.
    /// </summary>
    public static void CalculateAveragePerReceivingPoint(IProject project, BACalculation.SuppFunc function, ParameterConfiguration spectrumConfig, AxisDescriptor axisDescriptor, List<CPBSpectrum> lSpectra)
    {
        // Returns without adding an entry when there is nothing to average, for example when
        // CorrectForBackgroundNoise gave null.
        if (lSpectra == null || lSpectra.Count == 0)
        {
            return;
        }

        short noOfBands = (short)axisDescriptor.NoOfBands;
        
        // Group spectra by position number
        var spectraPerPosition = lSpectra.GroupBy(s => s.PositionNumber);
        // Produces one averaged spectrum per distinct PositionNumber, in the order in which
        // GroupBy first meets each position.
        List<CPBSpectrum> averageSpectras = new List<CPBSpectrum>();
        string name = function.ToString();

        ParameterConfiguration config = new ParameterConfiguration
        {
            Name = name,
            LocalName = name,
            AveragingMode = spectrumConfig.AveragingMode,
            Weighting = spectrumConfig.Weighting,
            AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
        };

        foreach (var group in spectraPerPosition)
        {
            List<CPBSpectrum> posSpectra = group.ToList();
            // Counts all spectra at this position, from any source, and the sum below is divided
            // by this count.
            int numSrc = posSpectra.Count;
            float[] avgSpectraValues = new float[noOfBands];
            double[] avgSpectrumValuesExact = new double[noOfBands];
            long[] avgStatus = new long[noOfBands];

            for (int band = 0; band < noOfBands; band++)
            {
                double linearSum = 0;
                long statusSum = 0;
                for (int src = 0; src < numSrc; src++)
                {
                    // Each level becomes a linear energy term before summing. For example, levels
                    // 6000 and 5000 give 10^6 + 10^5 = 1,100,000, halved to 550,000 before
                    // BACalculation.Log10 turns it back into a level.
                    linearSum += Math.Pow(10, GeneralHelper.TodB100(posSpectra[src].Values[band]) / 1000.0);
                    // A null status row contributes DATAPRESENT, and the OR collects flags from
                    // every spectrum at the position.
                    statusSum |= posSpectra[src].Status?[band] ?? CalculationSupport.DATAPRESENT;
                }

                avgSpectrumValuesExact[band] = BACalculation.Log10(linearSum / numSrc);
                // Values holds the exact mean rounded by RoundTodB100 and converted with
                // FromdB100, while ValuesExact keeps the unrounded level.
                avgSpectraValues[band] = GeneralHelper.FromdB100(BACalculation.RoundTodB100(avgSpectrumValuesExact[band]));
                avgStatus[band] = statusSum;
            }

            averageSpectras.Add(new CPBSpectrum
            {
                AxisDescriptor = config.AxisConfiguration.AxisDescriptor,
                LocalName = config.LocalName,
                ParameterName = config.Name,
                PositionNumber = group.Key,
                SourceNumber = 1,
                BBParameters = new List<BroadbandValue>(),
                Values = avgSpectraValues,
                ValuesExact = avgSpectrumValuesExact,
                Status = avgStatus
            });
        }

        // The entry is stored under the function name so that CalculateLevelDifference and
        // CalculateSingleValues can find it.
        project.SPCAverages.Add(config, averageSpectras);
    }

    /// <summary>
    /// Computes level difference LD = Ls - Lr per spectrum band and stores in project.SPCAverages.
    /// </summary>
    public static void CalculateLevelDifference(IProject project, ParameterConfiguration spectrumConfig, AxisDescriptor axisDescriptor)
    {
        // Takes the single Ls average and all per-position Lr averages from SPCAverages.
        // CalculateAverages calls this only when both entries exist.
        CPBSpectrum fcLs = project.SPCAverages.FirstOrDefault(a => a.Key.Name == BACalculation.SuppFunc.Ls.ToString()).Value.FirstOrDefault();
        var lrSpectra = project.SPCAverages.FirstOrDefault(a => a.Key.Name == BACalculation.SuppFunc.Lr.ToString()).Value;
        short noOfBands = (short)axisDescriptor.NoOfBands;

        string name = BACalculation.SPCSingleValue.LD.ToString();
        List<CPBSpectrum> averageSpectras = new List<CPBSpectrum>();
        ParameterConfiguration config = new ParameterConfiguration
        {
            Name = name,
            LocalName = name,
            AveragingMode = spectrumConfig.AveragingMode,
            Weighting = spectrumConfig.Weighting,
            AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
        };

        // Builds one LD spectrum per Lr position, keeping that position's numbers and status so LD
        // lines up with Lr and Lb later.
        foreach (CPBSpectrum spc in lrSpectra)
        {
            float[] diffValues = new float[noOfBands];
            for (int i = 0; i < noOfBands; i++)
            {
                // Each band is the difference of the stored Values of Ls and Lr.
                diffValues[i] = fcLs.Values[i] - spc.Values[i];
            }

            CPBSpectrum averageSpectrum = new CPBSpectrum
            {
                AxisDescriptor = config.AxisConfiguration.AxisDescriptor,
                LocalName = config.LocalName,
                ParameterName = config.Name,
                SourceNumber = spc.SourceNumber,
                PositionNumber = spc.PositionNumber,
                DecayNumber = spc.DecayNumber,
                SerialBand = spc.SerialBand,
                BBParameters = new List<BroadbandValue>(),
                Values = diffValues,
                Status = spc.Status
            };

            averageSpectras.Add(averageSpectrum);
        }

        // With no Lr spectra no LD entry is added, and CalculateSingleValues then skips both LD
        // and SPC.
        if (averageSpectras.Count > 0)
        {
            project.SPCAverages.Add(config, averageSpectras);
        }
    }

    /// <summary>
    /// Performs background noise correction on receiving room sound pressure spectra (Lr)
    /// by power-domain subtraction of the matching background noise spectrum.
    /// </summary>
    public static List<CPBSpectrum> CorrectForBackgroundNoise(List<CPBSpectrum> spectras, List<CPBSpectrum> backgroundNoises, AxisDescriptor axisDescriptor)
    {
        // Returns null rather than an empty list when either input is missing or empty. Callers
        // treat null as no correction.
        if (spectras == null || spectras.Count == 0 || backgroundNoises == null || backgroundNoises.Count == 0)
        {
            return null;
        }

        short noBands = (short)axisDescriptor.NoOfBands;
        List<CPBSpectrum> correctedSpectras = new List<CPBSpectrum>();

        for (int k = 0; k < spectras.Count; k++)
        {
            // Copies the identifiers and shares the BBParameters list with the input spectrum.
            // Values and Status are new arrays filled below.
            CPBSpectrum corrected = new CPBSpectrum
            {
                AxisDescriptor = spectras[k].AxisDescriptor,
                LocalName = spectras[k].LocalName,
                ParameterName = spectras[k].ParameterName,
                SourceNumber = spectras[k].SourceNumber,
                PositionNumber = spectras[k].PositionNumber,
                DecayNumber = spectras[k].DecayNumber,
                SerialBand = spectras[k].SerialBand,
                BBParameters = spectras[k].BBParameters,
                Values = new float[noBands],
                Status = new long[noBands]
            };

            // Background is matched on both source and position number. Without a match, every Lr
            // band passes through with its original value and status.
            CPBSpectrum bg = backgroundNoises.FirstOrDefault(b => b.SourceNumber == spectras[k].SourceNumber && b.PositionNumber == spectras[k].PositionNumber);

            for (int i = 0; i < noBands; i++)
            {
                short lr = GeneralHelper.TodB100(spectras[k].Values[i]);

                if (bg == null)
                {
                    corrected.Values[i] = spectras[k].Values[i];
                    corrected.Status[i] = spectras[k].Status != null ? spectras[k].Status[i] : CalculationSupport.DATAPRESENT;
                    continue;
                }

                short lb = GeneralHelper.TodB100(bg.Values[i]);
                // The difference is in the TodB100 scale, and the branches below compare it with
                // 1000 and 500.
                float diffSig = lr - lb;
                long status = spectras[k].Status != null ? spectras[k].Status[i] : CalculationSupport.DATAPRESENT;

                // A band keeps its Lr level and status when the difference is above 1000 or the
                // band lies outside indices FirstValue to FirstValue+15. For example, lr 6000 and
                // lb 4800 give 1200, so no correction is made.
                if (diffSig > 1000f || i < axisDescriptor.FirstValue || i > axisDescriptor.FirstValue + 15)
                {
                    corrected.Values[i] = GeneralHelper.FromdB100(lr);
                    corrected.Status[i] = status;
                }
                else if (diffSig >= 500f)
                {
                    // For differences from 500 to 1000, the background energy is subtracted from
                    // the Lr energy and the band is flagged BACKGRCORR. For example, lr 6000 and
                    // lb 5300 give 700 and take this path.
                    corrected.Values[i] = GeneralHelper.FromdB100((short)BACalculation.Log10(Math.Pow(10, lr / 1000.0) - Math.Pow(10, lb / 1000.0)));
                    corrected.Status[i] = status | CalculationSupport.BACKGRCORR;
                }
                else
                {
                    // Below 500, the Lr level is lowered by a fixed 200 and the band is flagged
                    // BACKGRUNACC. For example, lr 6000 and lb 5700 give 300 and a result of 5800
                    // before FromdB100.
                    corrected.Values[i] = GeneralHelper.FromdB100((short)(lr - 200));
                    corrected.Status[i] = status | CalculationSupport.BACKGRUNACC;
                }
            }

            correctedSpectras.Add(corrected);
        }

        return correctedSpectras;
    }

    /// <summary>
    /// Applies the background correction to Lr spectra supplied by the caller and keeps each
    /// corrected spectrum paired with its metadata.
    /// </summary>
    public static IEnumerable<(CPBSpectrum spectrum, MeasurementMetadata meas)> GetBackgroundCorrectedLr(List<(CPBSpectrum, MeasurementMetadata)> lrSpectras)
    {
        // The project service is resolved from the MvvmCross IoC container, so the Lb spectra are
        // read for its current project.
        IProjectService projectService = MvvmCross.Mvx.IoCProvider.Resolve<IProjectService>();
        var (_, bgSpectras) = RetreiveSequenceData(projectService, BACalculation.SuppFunc.Lb);

        // The pairs are split into two parallel lists in the same order, so index i in each refers
        // to the same measurement.
        List<(CPBSpectrum, MeasurementMetadata)> correctedList = lrSpectras.ToList();
        List<CPBSpectrum> cpbSpectras = correctedList.Select(x => x.Item1).ToList();
        List<MeasurementMetadata> measurementMetadata = correctedList.Select(x => x.Item2).ToList();

        // An empty input has no axis, so the input is returned as given.
        AxisDescriptor spectraAxis = cpbSpectras.FirstOrDefault()?.AxisDescriptor;
        if (spectraAxis == null)
        {
            return lrSpectras;
        }

        List<CPBSpectrum> cpbCorrected = CorrectForBackgroundNoise(cpbSpectras, bgSpectras, spectraAxis);
        // Without Lb data the correction returns null, and the uncorrected pairs are returned.
        if (cpbCorrected == null)
        {
            return lrSpectras;
        }

        // CorrectForBackgroundNoise yields one spectrum per input in input order, so zipping with
        // the metadata restores the original pairing. Zip is lazy and runs only when the result is
        // enumerated.
        return cpbCorrected.Zip(measurementMetadata, (spectrum, meas) => (spectrum, meas));
    }
}
