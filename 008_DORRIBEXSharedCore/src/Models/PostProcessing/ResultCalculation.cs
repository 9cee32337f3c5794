/*
 * Turns a project's averaged room measurements into sound-insulation result spectra and
 * single-number ratings for airborne, facade and impact tests, and writes them into
 * project.Results and project.SingleValues. ResultCalculations is the entry point. It first checks
 * that the room volume and partition area are present. It then gathers the L1, L2 and T20/T30
 * averages into per-source arrays in hundredths and, where the settings call for it, applies the
 * ISO 16283 low-frequency corrections. Finally it hands everything to the BACalculation routines
 * and packages their output as spectra. The low-frequency helpers load per-position LF
 * measurements, take per-source maxima and write corrected values back into project.Averages.
 * Settings and status live in static properties, so formulas, single values and SourceNumberToShow
 * must be set before a call and CalculationStatus read after it.
 */
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Every member is static, so the chosen formulas, single values, SourceNumberToShow and
    /// CalculationStatus are one shared set for the whole process; a setting changed by one caller
    /// is seen by every later calculation.
    /// </summary>
    public static class ResultCalculation
    {
        /// <summary>
        /// Reset to Ok at the start of every ResultCalculations call and set to one of the
        /// Undefined values when the selected formula needs a receiving-room volume or partition
        /// area that is missing. Other early returns and a swallowed exception leave it at Ok, so
        /// Ok alone does not mean that results were produced.
        /// </summary>
        public static CalculationStati CalculationStatus { get; set; }
        /// <summary>
        /// 0 means every source is calculated, one result per source when project.ResultsPerSource
        /// is set. A positive n selects only source n, counted from 1: the gathering loops map
        /// result row j to source j + 1, and the LF code uses n - 1 as a row index.
        /// ISO16283LFCorrectionLeq reads it too, so it must not change between the two.
        /// </summary>
        public static int SourceNumberToShow { get; set; } = 0;

        /// <summary>
        /// Clears and rebuilds the project's results for the current test type. singleValues, when
        /// given, is read and written: each key's Name must parse as a single-value enum member of
        /// the current task, and its value is replaced by the computed rating. Missing inputs end
        /// the call early with empty results. Any exception inside ends it silently through the
        /// empty catch at the bottom, keeping whatever was added before the failure.
        /// </summary>
        public static void ResultCalculations(IProject project, AxisDescriptor axisDescriptor, Dictionary<ParameterConfiguration, float> singleValues = null)
        {
            try
            {
                // Both collections are cleared before any check, so every early return leaves the
                // project without results instead of with stale ones from an earlier call.
                project.Results.Clear();
                project.SingleValues.Clear();
                CalculationStatus = CalculationStati.Ok;
                // Resolved from the MvvmCross IoC container. It is used only to look up display
                // names for result parameters, and every lookup passes empty strings as the first
                // two keys.
                IMvxTextProvider iTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                // The test type and standard come from the project, but which formula of that test
                // type is calculated is decided by the static Formula, ImpactFormula and
                // FacadeFormula properties.
                BACalculation.SuppTask task = project.CurrentTestType;
                BACalculation.SuppStd standard = project.AppSetup.Standard;
                Partition partition = project.CurrentPartition;
                // Projects with the ISO16283LF standard produce no results here; the collections
                // have already been cleared and CalculationStatus stays Ok.
                if (standard == BACalculation.SuppStd.ISO16283LF)
                    return;
                // NaN marks a missing receiving room or partition so that the checks below can use
                // double.IsNaN. For example, no receiver room gives recVol = NaN, and a Dn
                // calculation then stops with ReceivingRoomVolumeUndefined.
                double recVol = project.CurrentReceiverRoom != null ? project.CurrentReceiverRoom.Volume : double.NaN;
                double volArea = partition != null ? partition.Area : double.NaN;
                // Passed only to the airborne calculation.
                int noOfElements = project.AppSetup.NumberOfElements;

                // The checks run top to bottom, so when both volume and area are missing the
                // combined VolumeAndAreaUndefined is reported before the volume-only or area-only
                // cases can match. Formulas not named in a branch pass without any check.
                if (task == BACalculation.SuppTask.Airborne)
                {
                    if (Formula == BACalculation.Airb_Formula.Dn && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.ReceivingRoomVolumeUndefined;
                        return;
                    }
                    else if ((Formula == BACalculation.Airb_Formula.R_ || Formula == BACalculation.Airb_Formula.R || Formula == BACalculation.Airb_Formula.TL || Formula == BACalculation.Airb_Formula.FTL) && double.IsNaN(volArea) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.VolumeAndAreaUndefined;
                        return;
                    }
                    else if ((Formula == BACalculation.Airb_Formula.R_ || Formula == BACalculation.Airb_Formula.R || Formula == BACalculation.Airb_Formula.TL || Formula == BACalculation.Airb_Formula.FTL) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.ReceivingRoomVolumeUndefined;
                        return;
                    }
                    else if ((Formula == BACalculation.Airb_Formula.R_ || Formula == BACalculation.Airb_Formula.R || Formula == BACalculation.Airb_Formula.TL || Formula == BACalculation.Airb_Formula.FTL) && double.IsNaN(volArea))
                    {
                        CalculationStatus = CalculationStati.PartitionAreaUndefined;
                        return;
                    }
                }
                else if (task == BACalculation.SuppTask.Impact)
                {
                    // Impact checks only the receiving-room volume; the partition area is never
                    // passed to the impact calculation.
                    if ((ImpactFormula == BACalculation.Impact_Formula.L_n || ImpactFormula == BACalculation.Impact_Formula.Ln) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.ReceivingRoomVolumeUndefined;
                        return;
                    }
                }
                else if (task == BACalculation.SuppTask.Facade)
                {
                    // Facade follows the airborne pattern. Dls2mn and Dtr2mn need only the volume,
                    // while R_trs, R_45 and OITL need both volume and area, with the combined case
                    // tested first.
                    if ((FacadeFormula == BACalculation.Facade_Formula.Dls2mn || FacadeFormula == BACalculation.Facade_Formula.Dtr2mn) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.ReceivingRoomVolumeUndefined;
                        return;
                    }
                    else if ((FacadeFormula == BACalculation.Facade_Formula.R_trs || FacadeFormula == BACalculation.Facade_Formula.R_45 || FacadeFormula == BACalculation.Facade_Formula.OITL) && double.IsNaN(volArea) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.VolumeAndAreaUndefined;
                        return;
                    }
                    else if ((FacadeFormula == BACalculation.Facade_Formula.R_trs || FacadeFormula == BACalculation.Facade_Formula.R_45 || FacadeFormula == BACalculation.Facade_Formula.OITL) && double.IsNaN(recVol))
                    {
                        CalculationStatus = CalculationStati.ReceivingRoomVolumeUndefined;
                        return;
                    }
                    else if ((FacadeFormula == BACalculation.Facade_Formula.R_trs || FacadeFormula == BACalculation.Facade_Formula.R_45 || FacadeFormula == BACalculation.Facade_Formula.OITL) && double.IsNaN(volArea))
                    {
                        CalculationStatus = CalculationStati.PartitionAreaUndefined;
                        return;
                    }
                }

                // Without an axis or at least one averaged spectrum nothing is calculated, and
                // CalculationStatus still reads Ok.
                if (axisDescriptor == null || !project.Averages.Any())
                    return;

                //Calculating formulars
                double t0 = project.AppSetup.T0;
                // A band spacing of 3 is cast from 0 and any other Delta from 1, selecting the
                // BandwidthCpb members with those numeric values; it is passed to every
                // single-value call.
                BandwidthCpb bandwidth = (BandwidthCpb)(axisDescriptor.Delta == 3 ? 0 : 1);
                double c = 20;
                // Kept as an int so it can be compared with the boxed entries of formularList and
                // with the numeric formula codes in the reverberation checks further down.
                int formula;
                switch (task)
                {
                    case BACalculation.SuppTask.Impact:
                        formula = (int)ImpactFormula;
                        break;
                    case BACalculation.SuppTask.Facade:
                        formula = (int)FacadeFormula;
                        break;
                    default:
                        formula = (int)Formula;
                        break;
                }

                BACalculation calc = new BACalculation();
                // formularList receives the formulas that this standard, task, outdoor method and
                // traffic setting allow.
                calc.GetReductionFormulars(standard, task, project.AppSetup.OutDoorMethod, project.AppSetup.TrafficMeasured, out object[] formularList, out short testDelta);
                // Tasks without a reduction calculation, and a selected formula that the standard
                // does not offer, end the call with no results. The comparison unboxes each list
                // entry to int, so the list must hold enum values whose underlying type is int.
                if (task == BACalculation.SuppTask.NoOfTasks || task == BACalculation.SuppTask.RoomBckMeasurement ||
                    task == BACalculation.SuppTask.SPC || !formularList.Any(f => (int)f == formula))
                    return;

                //Static Values
                short cr = (short)(project.AppSetup.Cr * 100);
                // Like cr above, the configured corrections are scaled by 100 and truncated to
                // short to match the hundredths scale of the band arrays. For example 2.5 becomes
                // 250 and 0.456 becomes 45. All four are used only by the facade calculation.
                short cL = (short)(project.AppSetup.CL * 100);
                short COILR_Correction = (short)(project.AppSetup.COILR_Correction * 100);
                short OITL_Correction = (short)(project.AppSetup.OITL_Correction * 100);
                // trafficType is passed only to the facade single-value calls.
                BACalculation.TrafficType trafficType = project.AppSetup.TrafficType;
                // Fixed at 1. F0Lf goes to the airborne single-value calls and F0Rf to the facade
                // ones.
                short F0Lf = 1;
                short F0Rf = 1;
                // The rubber-hammer flag and floor type reach only the impact calculation and the
                // impact single-value calls.
                bool rubberHammer = project.AppSetup.RubberHammer;
                BACalculation.FloorType floorType = project.AppSetup.FloorType;

                //Dynamic Values
                short[] ReductionCpb_Lb = new short[axisDescriptor.NoOfBands];
                // ReductionCpb_Lb receives the calculated spectrum in hundredths, and
                // ReductionStatusLb the per-band status flags. Some of those flags are set here
                // before the calculation runs: L1L2DIFFSER and NOLFCORRECTION.
                long[] ReductionStatusLb = new long[axisDescriptor.NoOfBands];
                long ReductionStatus = 0;
                // Passed to every single-value call. After the first configured single value, its
                // contents become the base of the ShiftedRefCurve, RefCurve and Deviations
                // spectra.
                short[] RefCurveValues = new short[axisDescriptor.NoOfBands];
                short FirstValue = (short)axisDescriptor.FirstValue;
                // Band indices on the axis. For example, FirstValue 10 with 21 bands gives
                // LastValue 30. Both go to the single-value calls, and FirstValue is later
                // subtracted from the reported start band to position the reference curve.
                short LastValue = (short)(FirstValue + axisDescriptor.NoOfBands - 1);
                short[] BuildingShiftedStandardLb = new short[axisDescriptor.NoOfBands];
                int shiftRef;

                // Jagged arrays with one row per result: one per source when results are per
                // source, otherwise one. The B-suffixed arrays hold the L1 average and the others
                // the L2 average. LXLF_Avg is reused for the standard deviations of whichever
                // level is being checked. Each starts with one null row that the branch matching
                // the task fills or replaces.
                short[][] LXLF_Avg = new short[1][];
                short[][] LXRF_AvgB = new short[1][];
                double[][] LX_AVGExactB = new double[1][];
                long[][] LX_StatusB = new long[1][];
                short[][] LXRF_Avg = new short[1][];
                double[][] LX_AVGExact = new double[1][];
                long[][] LX_Status = new long[1][];
                BACalculation.Sound_Insulation_Calc calcInsulationLbG = new BACalculation.Sound_Insulation_Calc();
                BACalculation.Impact_calc calcImpactLbG = new BACalculation.Impact_calc();
                BACalculation.Background_Correction_calc calcBackCorrLbG = new BACalculation.Background_Correction_calc();
                // The same precision setting that UpdateRefCurveIncrementStatus reads from the
                // project is handed to every single-value call.
                BACalculation.Precision refCurveIncrement = project.AppSetup.RefCurveIncrement;
                bool isTraffic = project.IsTraffic;
                bool trafficFormula = project.IsTrafficFormula;
                // A traffic formula without traffic data in the project ends the call with no
                // results.
                if (trafficFormula && !isTraffic)
                    return;

                //Calculate either single sums or sums per source 
                int noOfResultsToCalc = 1;
                // With per-source results, the source count comes from the setup field for the
                // current test type, and the facade field is used for every type other than impact
                // and airborne. Choosing one source through SourceNumberToShow brings the count
                // back to 1; for example, 3 airborne sources with SourceNumberToShow 2 give a
                // single result for source 2.
                if (project.ResultsPerSource)
                {
                    int noOfSources;
                    switch (project.CurrentTestType)
                    {
                        case BACalculation.SuppTask.Impact:
                            noOfSources = project.AppSetup.L2NoOfSourcesImpact;
                            break;
                        case BACalculation.SuppTask.Airborne:
                            noOfSources = project.AppSetup.L1L2NoOfSourcesAirborne;
                            break;
                        default:
                            noOfSources = project.AppSetup.L1L2NoOfSourcesFacade;
                            break;
                    }
                    noOfResultsToCalc = SourceNumberToShow == 0 ? noOfSources : 1;
                }

                // Traffic data take the place of the L1 input. The Dtr values fill the B-suffixed
                // arrays, the exact L1 row is built from the converted short values, and the exact
                // L2 row is all zero. No standard-deviation or 6 dB checks run on this path.
                if (trafficFormula && isTraffic) //Traffic data
                {
                    // A missing Dtr or Dtr.Values ends the call with no results.
                    if (project.Dtr?.Values == null)
                        return;
                    LXRF_AvgB[0] = project.Dtr.Values.Select(v => GeneralHelper.TodB100(v)).ToArray();
                    // Here the traffic spectrum's own length sets the row length instead of the
                    // axis band count.
                    int trafficLength = LXRF_AvgB[0].Length;
                    LX_AVGExactB[0] = new double[trafficLength];
                    LX_AVGExact[0] = new double[trafficLength];
                    LX_StatusB[0] = project.Dtr.Status;
                    // L1 and L2 share the same Dtr.Status array, so a flag written through one row
                    // is visible through the other.
                    LX_Status[0] = LX_StatusB[0];
                    for (int tf = 0; tf < trafficLength; tf++)
                    {
                        LX_AVGExactB[0][tf] = LXRF_AvgB[0][tf];
                        LX_AVGExact[0][tf] = 0;
                    }
                }
                else if (task == BACalculation.SuppTask.Impact) //Both Impact
                {
                    //Save L2 Avg
                    ParameterConfiguration Configuration = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "L2");
                    // An average named exactly L2 is preferred; otherwise the first key whose name
                    // contains L2 is taken. With per-source results this lookup only decides
                    // whether L2 data exist, because each source then looks up its own entry.
                    if (Configuration == null)
                        Configuration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L2"));
                    if (Configuration != null)
                    {
                        if (project.ResultsPerSource)
                        {
                            LXRF_Avg = new short[noOfResultsToCalc][];
                            LX_AVGExact = new double[noOfResultsToCalc][];
                            LX_Status = new long[noOfResultsToCalc][];
                            LXLF_Avg = new short[noOfResultsToCalc][];
                            // Row j reads the average whose name contains L2 and whose
                            // SourceNumber matches. For example, with SourceNumberToShow 0 and two
                            // sources, rows 0 and 1 come from sources 1 and 2. Values are
                            // converted to hundredths, while ValuesExact, Status and StdDeviations
                            // are copied band by band.
                            for (int j = 0; j < noOfResultsToCalc; j++)
                            {
                                int sourceNumber = SourceNumberToShow == 0 ? j + 1 : SourceNumberToShow;
                                Configuration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L2") && project.Averages[a].SourceNumber == sourceNumber);
                                LXRF_Avg[j] = new short[axisDescriptor.NoOfBands];
                                LX_AVGExact[j] = new double[axisDescriptor.NoOfBands];
                                LX_Status[j] = new long[axisDescriptor.NoOfBands];
                                LXLF_Avg[j] = new short[axisDescriptor.NoOfBands];
                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                {
                                    LXRF_Avg[j][i] = GeneralHelper.TodB100(project.Averages[Configuration].Values[i]);
                                    LX_AVGExact[j][i] = project.Averages[Configuration].ValuesExact[i];
                                    LX_Status[j][i] = project.Averages[Configuration].Status[i];
                                    LXLF_Avg[j][i] = project.Averages[Configuration].StdDeviations[i];
                                }
                            }
                        }
                        else
                        {
                            // In the single-result case the found average fills row 0 and must
                            // hold at least the axis band count in each of its arrays.
                            LXRF_Avg[0] = new short[axisDescriptor.NoOfBands];
                            LX_AVGExact[0] = new double[axisDescriptor.NoOfBands];
                            LX_Status[0] = new long[axisDescriptor.NoOfBands];
                            LXLF_Avg[0] = new short[axisDescriptor.NoOfBands];
                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                LXRF_Avg[0][i] = GeneralHelper.TodB100(project.Averages[Configuration].Values[i]);
                                LX_AVGExact[0][i] = project.Averages[Configuration].ValuesExact[i];
                                LX_Status[0][i] = project.Averages[Configuration].Status[i];
                                LXLF_Avg[0][i] = project.Averages[Configuration].StdDeviations[i];
                            }
                        }
                    }
                    else
                    {
                        LXRF_Avg = null;
                    }

                    // Without any L2 average the call ends here with no results.
                    if (LXRF_Avg == null || LX_AVGExact == null || LX_Status == null || LXLF_Avg[0] == null)
                    {
                        return;
                    }

                    // Each row's L2 deviations and status go to
                    // RoomAverageCalculation.CheckStandardDeviation. Whatever it records in the
                    // status row reaches the impact calculation, because the same arrays are
                    // passed on.
                    for (int i = 0; i < LXLF_Avg.GetLength(0); i++)
                    {
                        RoomAverageCalculation.CheckStandardDeviation(project, LXLF_Avg[i], LX_Status[i], BACalculation.SuppFunc.L2, axisDescriptor);
                    }
                }
                else
                {
                    // Airborne and facade need both levels: L1 goes into the B-suffixed arrays and
                    // L2 into the others, either per source or as a single row.
                    if (project.ResultsPerSource)
                    {
                        ParameterConfiguration lfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "L1");
                        if (lfConfiguration == null)
                            lfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L1"));
                        if (lfConfiguration != null)
                        {
                            LXRF_AvgB = new short[noOfResultsToCalc][];
                            LX_AVGExactB = new double[noOfResultsToCalc][];
                            LX_StatusB = new long[noOfResultsToCalc][];
                            LXLF_Avg = new short[noOfResultsToCalc][];
                            for (int j = 0; j < noOfResultsToCalc; j++)
                            {
                                int sourceNumber = SourceNumberToShow == 0 ? j + 1 : SourceNumberToShow;
                                lfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L1") && project.Averages[a].SourceNumber == sourceNumber);
                                LXRF_AvgB[j] = new short[axisDescriptor.NoOfBands];
                                LX_AVGExactB[j] = new double[axisDescriptor.NoOfBands];
                                LX_StatusB[j] = new long[axisDescriptor.NoOfBands];
                                LXLF_Avg[j] = new short[axisDescriptor.NoOfBands];
                                // A source without a matching L1 average, or with a spectrum
                                // length different from the axis, keeps an all-zero row instead of
                                // ending the call.
                                if (lfConfiguration != null)
                                {
                                    if (project.Averages[lfConfiguration].Values.Length == axisDescriptor.NoOfBands)
                                    {
                                        for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                        {
                                            LXRF_AvgB[j][i] = GeneralHelper.TodB100(project.Averages[lfConfiguration].Values[i]);
                                            LX_AVGExactB[j][i] = project.Averages[lfConfiguration].ValuesExact[i];
                                            LX_StatusB[j][i] = project.Averages[lfConfiguration].Status[i];
                                            LXLF_Avg[j][i] = project.Averages[lfConfiguration].StdDeviations[i];
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LXRF_AvgB = null;
                        }
                        // Only LXRF_AvgB can be null at this point, so this returns exactly when
                        // no L1 average exists in the project.
                        if (LXRF_AvgB == null || LX_AVGExactB == null || LX_StatusB == null || LXLF_Avg == null)
                            return;

                        // The L1 rows get the deviation check and CheckFor6dBRule with their own
                        // status rows. This happens before LXLF_Avg is reallocated for the L2
                        // deviations below.
                        for (int i = 0; i < LXLF_Avg.GetLength(0); i++)
                        {
                            RoomAverageCalculation.CheckStandardDeviation(project, LXLF_Avg[i], LX_StatusB[i], BACalculation.SuppFunc.L1, axisDescriptor);
                            RoomAverageCalculation.CheckFor6dBRule(project, LXRF_AvgB[i], LX_StatusB[i]);
                        }

                        ParameterConfiguration hfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "L2");
                        if (hfConfiguration == null)
                            hfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L2"));
                        // As for L1, a source without its own L2 average, or with a mismatched
                        // length, keeps a zero row; only a project without any L2 average ends the
                        // call.
                        if (hfConfiguration != null)
                        {
                            LXRF_Avg = new short[noOfResultsToCalc][];
                            LX_AVGExact = new double[noOfResultsToCalc][];
                            LX_Status = new long[noOfResultsToCalc][];
                            LXLF_Avg = new short[noOfResultsToCalc][];
                            for (int j = 0; j < noOfResultsToCalc; j++)
                            {
                                int sourceNumber = SourceNumberToShow == 0 ? j + 1 : SourceNumberToShow;
                                hfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L2") && project.Averages[a].SourceNumber == sourceNumber);
                                LXRF_Avg[j] = new short[axisDescriptor.NoOfBands];
                                LX_AVGExact[j] = new double[axisDescriptor.NoOfBands];
                                LX_Status[j] = new long[axisDescriptor.NoOfBands];
                                LXLF_Avg[j] = new short[axisDescriptor.NoOfBands];
                                if (hfConfiguration != null)
                                {
                                    if (project.Averages[hfConfiguration].Values.Length == axisDescriptor.NoOfBands)
                                    {
                                        for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                        {
                                            LXRF_Avg[j][i] = GeneralHelper.TodB100(project.Averages[hfConfiguration].Values[i]);
                                            LX_AVGExact[j][i] = project.Averages[hfConfiguration].ValuesExact[i];
                                            LX_Status[j][i] = project.Averages[hfConfiguration].Status[i];
                                            LXLF_Avg[j][i] = project.Averages[hfConfiguration].StdDeviations[i];
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LXRF_Avg = null;
                        }
                        if (LXRF_Avg == null || LX_AVGExact == null || LX_Status == null || LXLF_Avg == null)
                            return;

                        // Only the deviation check runs for L2.
                        for (int i = 0; i < LXLF_Avg.GetLength(0); i++)
                        {
                            RoomAverageCalculation.CheckStandardDeviation(project, LXLF_Avg[i], LX_Status[i], BACalculation.SuppFunc.L2, axisDescriptor);
                        }
                    }
                    else
                    {
                        //Save L1 Avg
                        ParameterConfiguration lfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "L1");
                        // The single-result path fills row 0 of the arrays allocated above in
                        // place, and it requires the found L1 average to hold at least the axis
                        // band count.
                        if (lfConfiguration == null)
                            lfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L1"));
                        if (lfConfiguration != null)
                        {
                            LXRF_AvgB[0] = new short[axisDescriptor.NoOfBands];
                            LX_AVGExactB[0] = new double[axisDescriptor.NoOfBands];
                            LX_StatusB[0] = new long[axisDescriptor.NoOfBands];
                            LXLF_Avg[0] = new short[axisDescriptor.NoOfBands];
                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                LXRF_AvgB[0][i] = GeneralHelper.TodB100(project.Averages[lfConfiguration].Values[i]);
                                LX_AVGExactB[0][i] = project.Averages[lfConfiguration].ValuesExact[i];
                                LX_StatusB[0][i] = project.Averages[lfConfiguration].Status[i];
                                LXLF_Avg[0][i] = project.Averages[lfConfiguration].StdDeviations[i];
                            }
                        }
                        else
                        {
                            LXRF_AvgB = null;
                        }
                        if (LXRF_AvgB == null || LX_AVGExactB == null || LX_StatusB == null || LXLF_Avg == null)
                            return;

                        for (int i = 0; i < LXLF_Avg.GetLength(0); i++)
                        {
                            RoomAverageCalculation.CheckStandardDeviation(project, LXLF_Avg[i], LX_StatusB[i], BACalculation.SuppFunc.L1, axisDescriptor);
                            RoomAverageCalculation.CheckFor6dBRule(project, LXRF_AvgB[i], LX_StatusB[i]);
                        }

                        //Save L2 Avg
                        ParameterConfiguration hfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "L2");
                        if (hfConfiguration == null)
                            hfConfiguration = project.Averages?.Keys?.FirstOrDefault(a => a.Name.Contains("L2"));
                        // The L2 average likewise fills row 0, and a project without one ends the
                        // call below.
                        if (hfConfiguration != null)
                        {
                            LXRF_Avg[0] = new short[axisDescriptor.NoOfBands];
                            LX_AVGExact[0] = new double[axisDescriptor.NoOfBands];
                            LX_Status[0] = new long[axisDescriptor.NoOfBands];
                            LXLF_Avg[0] = new short[axisDescriptor.NoOfBands];
                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                LXRF_Avg[0][i] = GeneralHelper.TodB100(project.Averages[hfConfiguration].Values[i]);
                                LX_AVGExact[0][i] = project.Averages[hfConfiguration].ValuesExact[i];
                                LX_Status[0][i] = project.Averages[hfConfiguration].Status[i];
                                LXLF_Avg[0][i] = project.Averages[hfConfiguration].StdDeviations[i];
                            }
                        }
                        else
                        {
                            LXRF_Avg = null;
                        }
                        if (LXRF_Avg == null || LX_AVGExact == null || LX_Status == null || LXLF_Avg == null)
                            return;

                        for (int i = 0; i < LXLF_Avg.GetLength(0); i++)
                        {
                            RoomAverageCalculation.CheckStandardDeviation(project, LXLF_Avg[i], LX_Status[i], BACalculation.SuppFunc.L2, axisDescriptor);
                        }
                    }
                }

                //Get T20/T30 Avg
                long[] T2_Status = null;
                // The reverberation inputs stay null, with a positive status of 0, unless the
                // block below loads a T20/T30 average.
                double[] T2_AVGExact = null;
                long T2_PosStatus = 0L;
                bool t20availabe = false;
                bool t30availabe = false;

                // For the formula codes listed here no T20/T30 average is loaded, so the
                // calculation receives null reverberation arrays: airborne 0 and 5, facade 5, 8
                // and 13, and impact 6 and 9. Facade code 0 also sets t30availabe, which later
                // suppresses the facade reference-curve spectra.
                if (task == BACalculation.SuppTask.Airborne)
                {
                    if (formula == 0 || formula == 5)
                    {
                        t20availabe = true;
                    }
                }
                else if (task == BACalculation.SuppTask.Facade)
                {
                    if (formula == 5 || formula == 8 || formula == 13)
                    {
                        t20availabe = true;
                    }
                    if (formula == 0)
                    {
                        t30availabe = true;
                    }
                }
                else if (task == BACalculation.SuppTask.Impact)
                {
                    if (formula == 6 || formula == 9)
                    {
                        t20availabe = true;
                    }
                }

                //Positive status per source
                long[] LX_PosStatusB = new long[noOfResultsToCalc];
                // For each result, DATAPRESENT becomes the positive status when that bit is set in
                // band 0 of the row's status; no other bits are carried into the positive status.
                long[] LX_PosStatus = new long[noOfResultsToCalc];
                for (int j = 0; j < noOfResultsToCalc; j++)
                {
                    if (LX_StatusB[0] != null && CalculationSupport.Get(LX_StatusB[j][0], CalculationSupport.DATAPRESENT) != 0)
                        LX_PosStatusB[j] = CalculationSupport.DATAPRESENT;
                    if (LX_Status[0] != null && CalculationSupport.Get(LX_Status[j][0], CalculationSupport.DATAPRESENT) != 0)
                        LX_PosStatus[j] = CalculationSupport.DATAPRESENT;
                }

                // When reverberation is needed, an average named exactly T20 must exist and hold
                // at least one converted value other than short.MinValue; otherwise the call ends
                // with no results. T30 is optional and fills the second slot only if an average
                // named exactly T30 exists.
                if (!t20availabe)
                {
                    short[][] T2LF_AvgB;
                    double[][] T2LF_AvgExactB;
                    long[][] T2LF_StatusB;
                    ParameterConfiguration rt = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "T20");
                    if (rt != null)
                    {
                        // Slot 0 holds T20 and slot 1 T30, matching the CalculateUsing choice
                        // below.
                        T2LF_AvgB = new short[2][];
                        T2LF_AvgB[0] = new short[axisDescriptor.NoOfBands];
                        T2LF_AvgExactB = new double[2][];
                        T2LF_AvgExactB[0] = new double[axisDescriptor.NoOfBands];
                        T2LF_StatusB = new long[2][];
                        T2LF_StatusB[0] = new long[axisDescriptor.NoOfBands];
                        for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                        {
                            T2LF_AvgB[0][i] = GeneralHelper.TodB100(project.Averages[rt].Values[i]);
                            T2LF_AvgExactB[0][i] = project.Averages[rt].ValuesExact[i];
                            T2LF_StatusB[0][i] = project.Averages[rt].Status[i];
                        }
                    }
                    else
                    {
                        T2LF_AvgB = null;
                        T2LF_AvgExactB = null;
                        T2LF_StatusB = null;
                    }
                    if (T2LF_AvgB == null || T2LF_AvgExactB == null || T2LF_StatusB == null || T2LF_AvgB[0].All(v => v == short.MinValue))
                        return;

                    rt = project.Averages?.Keys?.FirstOrDefault(a => a.Name == "T30");
                    if (rt != null)
                    {
                        T2LF_AvgB[1] = new short[axisDescriptor.NoOfBands];
                        T2LF_AvgExactB[1] = new double[axisDescriptor.NoOfBands];
                        T2LF_StatusB[1] = new long[axisDescriptor.NoOfBands];
                        for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                        {
                            T2LF_AvgB[1][i] = GeneralHelper.TodB100(project.Averages[rt].Values[i]);
                            T2LF_AvgExactB[1][i] = project.Averages[rt].ValuesExact[i];
                            T2LF_StatusB[1][i] = project.Averages[rt].Status[i];
                        }
                    }

                    // When T30 is chosen but no "T30" average exists, the T30 slot was never
                    // filled, so the reverberation input is null and, as without T20, no result
                    // is produced.
                    if (project.AppSetup.CalculateUsing == CalculateUsing.T20)
                    {
                        T2_AVGExact = T2LF_AvgExactB[0];
                        T2_Status = T2LF_StatusB[0];
                    }
                    else
                    {
                        T2_AVGExact = T2LF_AvgExactB[1];
                        T2_Status = T2LF_StatusB[1];
                    }
                    if (T2_Status == null)
                        return;

                    // The positive status is the OR of every band's status; for example, bands
                    // flagged 0x1, 0x4 and 0 give 0x5.
                    T2_PosStatus = 0;
                    for (int i = 0; i < T2_Status.Length; i++)
                    {
                        T2_PosStatus |= T2_Status[i];
                    }
                }

                //Check any difference in serial number
                if (task != BACalculation.SuppTask.Impact)
                {
                    // For airborne and facade, a band gets L1L2DIFFSER in the shared band status
                    // whenever its SERIALMEAS bit differs between the L1 and L2 status of any
                    // result. The XOR keeps only differing bits, so both set or both clear raises
                    // nothing. With traffic data both rows are the same array, so nothing is
                    // flagged. The band count comes from L2 row 0.
                    for (int i = 0; i < LX_Status.Length; i++)
                        for (int n = 0; n < LX_Status[0].Length; n++)
                            if (((LX_StatusB[i][n] ^ LX_Status[i][n]) & CalculationSupport.SERIALMEAS) != 0)
                                ReductionStatusLb[n] |= CalculationSupport.L1L2DIFFSER;
                }

                //Calculate low frequencies
                if (UseLFProject(project))
                {
                    // Low-frequency handling runs only when UseLFProject allows it. With LF
                    // measurements present, L1 is corrected only for a source room under 24.5. L2
                    // is corrected only for a receiving room under 24.5 or an extended range.
                    // Reverberation is corrected only when it was loaded above and the partition
                    // names a low-frequency project. Without LF measurements, every LF band of the
                    // shared band status is flagged NOLFCORRECTION.
                    if (project.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.LF_l1 || m.Function == BACalculation.SuppFunc.LF_l2 || m.Function == BACalculation.SuppFunc.LF_b2 || m.Function == BACalculation.SuppFunc.LF_t2))
                    {
                        //LF_l1
                        if (UseLFProjectSourceRoom(project))
                            ISO16283LFCorrectionLeq(project, BACalculation.SuppFunc.LF_l1, ref LX_AVGExactB, ref LX_StatusB, ref LX_PosStatusB);
                        //LF_l2
                        if (UseLFProjectReceiverRoom(project))
                        {
                            // The arrays are passed by ref, so the corrections can alter or
                            // replace the L2 and reverberation inputs used by the calculation
                            // below. The LF_t2 step reads partition.LowFrequencyProject, so a
                            // current partition is needed there.
                            ISO16283LFCorrectionLeq(project, BACalculation.SuppFunc.LF_l2, ref LX_AVGExact, ref LX_Status, ref LX_PosStatus);
                            //LF_t2
                            if (!t20availabe && !string.IsNullOrEmpty(partition.LowFrequencyProject))
                                ISO16283LFCorrectionRT(project, BACalculation.SuppFunc.LF_t2, ref T2_AVGExact, ref T2_Status, ref T2_PosStatus);
                        }
                    }
                    else
                    {
                        //No low frequency meassurements
                        for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                            ReductionStatusLb[i] |= CalculationSupport.NOLFCORRECTION;
                    }
                }

                //Calculate first ref and corrected curve
                switch (task)
                {
                    case BACalculation.SuppTask.Airborne:
                        // Fills ReductionCpb_Lb, ReductionStatusLb and the broadband
                        // ReductionStatus from the L1, L2 and reverberation inputs; the per-source
                        // rows are handed over as whole jagged arrays.
                        calcInsulationLbG.Calculate_Airborne_Sound_Insulation(standard, (BACalculation.Airb_Formula)formula,
                            recVol, volArea, t0, c,
                            LX_AVGExactB, LX_StatusB, LX_PosStatusB,
                            LX_AVGExact, LX_Status, LX_PosStatus,
                            T2_AVGExact, T2_Status, T2_PosStatus,
                            ReductionCpb_Lb, ReductionStatusLb, out ReductionStatus, noOfElements);
                        // Sets or clears the tenth-dB increment bit on the broadband status before
                        // it is copied into the result spectrum.
                        UpdateRefCurveIncrementStatus(project, ref ReductionStatus, standard);
                        {
                            // The result key is the static Formula's name. Under ISO10140 the Dn
                            // formula keeps that key but the configuration's display name uses the
                            // Dne text; the spectrum's own LocalName is still looked up from the
                            // formula name.
                            string parameterName = Formula.ToString();
                            string parameterLocalName = iTextProvider.GetText("", "", parameterName);
                            //Dn => Dne
                            if (project.AppSetup.Standard == BACalculation.SuppStd.ISO10140 && Formula == BACalculation.Airb_Formula.Dn)
                                parameterLocalName = iTextProvider.GetText("", "", "Dne");
                            // Result spectra carry an axis configuration from which the spectrum
                            // takes its AxisDescriptor; the single-value configurations further
                            // down have none.
                            ParameterConfiguration configuration = new ParameterConfiguration()
                            {
                                Name = parameterName,
                                LocalName = parameterLocalName,
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None,
                                AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                            };

                            CPBSpectrum average = new CPBSpectrum
                            {
                                AxisDescriptor = configuration.AxisConfiguration.AxisDescriptor,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                ParameterName = parameterName,
                                BBParameters = new List<BroadbandValue>(),
                                Values = new float[axisDescriptor.NoOfBands],
                                Status = new long[axisDescriptor.NoOfBands],
                                BroadbandStatus = ReductionStatus
                            };

                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                // Each band is converted back from hundredths and keeps its
                                // status; the broadband status was already set in the initializer.
                                average.Values[i] = GeneralHelper.FromdB100(ReductionCpb_Lb[i]);
                                average.Status[i] = ReductionStatusLb[i];
                            }

                            project.Results.Add(configuration, average);

                            // The loop runs over a copy of the keys so it can assign values into
                            // the same dictionary. A key name that is not an Airb_SingleVal member
                            // makes Enum.Parse throw, and the outer catch then stops the whole
                            // calculation after the main spectrum has been added.
                            if (singleValues != null)
                            {
                                foreach (ParameterConfiguration configurationSingleValue in singleValues.Keys.ToList())
                                {
                                    BACalculation.Airb_SingleVal singleValue = (BACalculation.Airb_SingleVal)Enum.Parse(typeof(BACalculation.Airb_SingleVal), configurationSingleValue.Name);
                                    calcInsulationLbG.Calc_Airborne_SingleValue(standard, singleValue, refCurveIncrement, recVol, volArea, t0, F0Lf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min250, out var min500, out var rwpl, out var corr, out var mk, out var mi);
                                    singleValues[configurationSingleValue] = GeneralHelper.FromdB100(rwpl);
                                }
                            }

                            shiftRef = (int)AirborneSingleValue1;
                            // The first configured single value is stored in SingleValues under
                            // its enum member name, for example R_w. Its min2501 output places the
                            // reference curve, and mi1 is the amount subtracted for RefCurve.
                            calcInsulationLbG.Calc_Airborne_SingleValue(standard, (BACalculation.Airb_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, F0Lf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2501, out var min5001, out var rwpl1, out var corr1, out var mk1, out var mi1);
                            parameterName = AirborneSingleValue1.ToString();
                            configuration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(configuration, GeneralHelper.FromdB100(rwpl1));
                            // This is a reference to the same array, not a copy. Later
                            // single-value calls that write into RefCurveValues do not reach the
                            // spectra, which are built from it right away.
                            BuildingShiftedStandardLb = RefCurveValues;

                            {
                                parameterName = "ShiftedRefCurve";
                                configuration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = configuration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };
                                // i1 is the offset of the reference curve's first band on the
                                // axis. For example, min2501 14 with FirstValue 10 gives 4: bands
                                // 0 to 3 are NaN and band 4 takes element 0. A reference array
                                // shorter than the remaining bands ends the call here, so the
                                // second and third single values are not stored.
                                int i1 = min2501 - FirstValue;
                                if (BuildingShiftedStandardLb.Length < (axisDescriptor.NoOfBands - i1))
                                    return;

                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = i < i1 ? float.NaN : GeneralHelper.FromdB100(BuildingShiftedStandardLb[i - (i1)]);
                                project.Results.Add(configuration, average);

                                parameterName = "RefCurve";
                                configuration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = configuration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };

                                // RefCurve is the shifted curve minus mi1 in hundredths; for
                                // example, 5200 with mi1 300 gives 4900. short.MinValue entries
                                // and bands before the start stay NaN.
                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(BuildingShiftedStandardLb[i - (i1)] - mi1));
                                project.Results.Add(configuration, average);

                                parameterName = "Deviations";
                                configuration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = configuration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };

                                // Deviations are the measured band minus the shifted reference;
                                // for example, 5000 against 5200 gives -200. The value is NaN
                                // where either side is short.MinValue or the band lies before the
                                // curve starts.
                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue || ReductionCpb_Lb[i] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(ReductionCpb_Lb[i] - BuildingShiftedStandardLb[i - (i1)]));
                                project.Results.Add(configuration, average);
                            }

                            //Calc 2nd and last
                            shiftRef = (int)AirborneSingleValue2;
                            // The second and third single values only add SingleValues entries.
                            // They receive the same RefCurveValues array, but the reference
                            // spectra have already been added.
                            calcInsulationLbG.Calc_Airborne_SingleValue(standard, (BACalculation.Airb_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, F0Lf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2502, out var min5002, out var rwpl2, out var corr2, out var mk2, out var mi2);
                            parameterName = AirborneSingleValue2.ToString();
                            configuration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(configuration, GeneralHelper.FromdB100(rwpl2));

                            shiftRef = (int)AirborneSingleValue3;
                            calcInsulationLbG.Calc_Airborne_SingleValue(standard, (BACalculation.Airb_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, F0Lf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2503, out var min5003, out var rwpl3, out var corr3, out var mk3, out var mi3);
                            parameterName = AirborneSingleValue3.ToString();
                            configuration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(configuration, GeneralHelper.FromdB100(rwpl3));
                        }
                        break;
                    case BACalculation.SuppTask.Facade:
                        // The facade calculation also receives the scaled corrections. Unlike
                        // airborne and impact, the increment bit on its broadband status is not
                        // updated afterwards.
                        calcInsulationLbG.Calculate_Facade_Sound_Insulation(standard, (BACalculation.Facade_Formula)formula,
                            recVol, volArea, t0, COILR_Correction, OITL_Correction, cr, cL,
                            LX_AVGExactB, LX_StatusB, LX_PosStatusB,
                            LX_AVGExact, LX_Status, LX_PosStatus,
                            T2_AVGExact, T2_Status, T2_PosStatus,
                            ReductionCpb_Lb, ReductionStatusLb, out ReductionStatus);
                        {
                            string parameterName = FacadeFormula.ToString();

                            var parameterConfiguration = new ParameterConfiguration()
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None,
                                AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                            };

                            var average = new CPBSpectrum
                            {
                                AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                ParameterName = parameterName,
                                BBParameters = new List<BroadbandValue>(),
                                Values = new float[axisDescriptor.NoOfBands],
                                Status = new long[axisDescriptor.NoOfBands],
                                BroadbandStatus = ReductionStatus
                            };

                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                average.Values[i] = GeneralHelper.FromdB100(ReductionCpb_Lb[i]);
                                average.Status[i] = ReductionStatusLb[i];
                            }

                            project.Results.Add(parameterConfiguration, average);

                            if (singleValues != null)
                            {
                                foreach (ParameterConfiguration configurationSingleValue in singleValues.Keys.ToList())
                                {
                                    // Key names must be Facade_SingleVal members; the traffic type
                                    // takes part only in these facade ratings.
                                    BACalculation.Facade_SingleVal singleValue = (BACalculation.Facade_SingleVal)Enum.Parse(typeof(BACalculation.Facade_SingleVal), configurationSingleValue.Name);
                                    calcInsulationLbG.Calc_Facade_SingleValue(standard, singleValue, refCurveIncrement, recVol, volArea, t0, trafficType, F0Rf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min250, out var min500, out var rwpl, out var corr, out var mk, out var mi);
                                    singleValues[configurationSingleValue] = GeneralHelper.FromdB100(rwpl);
                                }
                            }

                            shiftRef = (int)FacadeSingleValue1;
                            calcInsulationLbG.Calc_Facade_SingleValue(standard, (BACalculation.Facade_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, trafficType, F0Rf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2501, out var min5001, out var rwpl1, out var corr1, out var mk1, out var mi1);
                            parameterName = FacadeSingleValue1.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl1));

                            // Reference-curve spectra are added for facade only when hasRefCurve
                            // reports a curve for the project's standard and facade formula code
                            // 0, which sets t30availabe, is not selected.
                            bool referenceFormular = false;
                            calc.hasRefCurve(project.AppSetup.Standard, ref referenceFormular);
                            if (referenceFormular && !t30availabe)
                            {
                                BuildingShiftedStandardLb = RefCurveValues;

                                {
                                    parameterName = "ShiftedRefCurve";
                                    parameterConfiguration = new ParameterConfiguration()
                                    {
                                        Name = parameterName,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        AveragingMode = AveragingMode.LinearMath,
                                        Weighting = AcousticalWeightingType.None,
                                        AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                    };

                                    average = new CPBSpectrum()
                                    {
                                        AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        ParameterName = parameterName,
                                        BBParameters = new List<BroadbandValue>(),
                                        Values = new float[axisDescriptor.NoOfBands],
                                        Status = new long[axisDescriptor.NoOfBands],
                                    };
                                    // The same placement applies as for airborne: a reference
                                    // array too short for the bands from i1 onward ends the call
                                    // before the second and third facade single values are stored.
                                    int i1 = min2501 - FirstValue;
                                    if (BuildingShiftedStandardLb.Length < (axisDescriptor.NoOfBands - i1))
                                        return;

                                    for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                        average.Values[i] = i < i1 ? float.NaN : GeneralHelper.FromdB100(BuildingShiftedStandardLb[i - (i1)]);
                                    project.Results.Add(parameterConfiguration, average);

                                    parameterName = "RefCurve";
                                    parameterConfiguration = new ParameterConfiguration()
                                    {
                                        Name = parameterName,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        AveragingMode = AveragingMode.LinearMath,
                                        Weighting = AcousticalWeightingType.None,
                                        AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                    };

                                    average = new CPBSpectrum()
                                    {
                                        AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        ParameterName = parameterName,
                                        BBParameters = new List<BroadbandValue>(),
                                        Values = new float[axisDescriptor.NoOfBands],
                                        Status = new long[axisDescriptor.NoOfBands],
                                    };

                                    for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                        average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(BuildingShiftedStandardLb[i - (i1)] - mi1));
                                    project.Results.Add(parameterConfiguration, average);

                                    parameterName = "Deviations";
                                    parameterConfiguration = new ParameterConfiguration()
                                    {
                                        Name = parameterName,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        AveragingMode = AveragingMode.LinearMath,
                                        Weighting = AcousticalWeightingType.None,
                                        AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                    };

                                    average = new CPBSpectrum()
                                    {
                                        AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                        LocalName = iTextProvider.GetText("", "", parameterName),
                                        ParameterName = parameterName,
                                        BBParameters = new List<BroadbandValue>(),
                                        Values = new float[axisDescriptor.NoOfBands],
                                        Status = new long[axisDescriptor.NoOfBands],
                                    };

                                    for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                        average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue || ReductionCpb_Lb[i] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(ReductionCpb_Lb[i] - BuildingShiftedStandardLb[i - (i1)]));
                                    project.Results.Add(parameterConfiguration, average);
                                }
                            }

                            shiftRef = (int)FacadeSingleValue2;
                            calcInsulationLbG.Calc_Facade_SingleValue(standard, (BACalculation.Facade_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, trafficType, F0Rf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2502, out var min5002, out var rwpl2, out var corr2, out var mk2, out var mi2);
                            parameterName = FacadeSingleValue2.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl2));

                            shiftRef = (int)FacadeSingleValue3;
                            calcInsulationLbG.Calc_Facade_SingleValue(standard, (BACalculation.Facade_SingleVal)shiftRef, refCurveIncrement, recVol, volArea, t0, trafficType, F0Rf, bandwidth, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2503, out var min5003, out var rwpl3, out var corr3, out var mk3, out var mi3);
                            parameterName = FacadeSingleValue3.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl3));
                        }
                        break;
                    case BACalculation.SuppTask.Impact:
                        // Impact uses only the L2 and reverberation inputs, together with the
                        // rubber-hammer and floor-type settings; no L1 arrays are passed.
                        calcImpactLbG.Calculate_Impact_Sound_Insulation(standard, (BACalculation.Impact_Formula)formula,
                            recVol, t0, FirstValue, rubberHammer, floorType,
                            LX_AVGExact, LX_Status, LX_PosStatus,
                            T2_AVGExact, T2_Status, T2_PosStatus,
                            ReductionCpb_Lb, ReductionStatusLb, out ReductionStatus);

                        UpdateRefCurveIncrementStatus(project, ref ReductionStatus, standard);

                        {
                            string parameterName = ImpactFormula.ToString();

                            var parameterConfiguration = new ParameterConfiguration()
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None,
                                AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                            };

                            var average = new CPBSpectrum
                            {
                                AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                ParameterName = parameterName,
                                BBParameters = new List<BroadbandValue>(),
                                Values = new float[axisDescriptor.NoOfBands],
                                Status = new long[axisDescriptor.NoOfBands],
                                BroadbandStatus = ReductionStatus
                            };

                            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                            {
                                average.Values[i] = GeneralHelper.FromdB100(ReductionCpb_Lb[i]);
                                average.Status[i] = ReductionStatusLb[i];
                            }

                            project.Results.Add(parameterConfiguration, average);

                            if (singleValues != null)
                            {
                                foreach (ParameterConfiguration configurationSingleValue in singleValues.Keys.ToList())
                                {
                                    // Key names must be Impact_SingleVal members; a name that does
                                    // not parse stops the calculation through the outer catch.
                                    BACalculation.Impact_SingleVal singleValue = (BACalculation.Impact_SingleVal)Enum.Parse(typeof(BACalculation.Impact_SingleVal), configurationSingleValue.Name);
                                    calcImpactLbG.Calc_Impact_SingleValue(standard, singleValue, refCurveIncrement, recVol, t0, bandwidth, rubberHammer, floorType, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min250, out var min500, out var rwpl, out var corr, out var mk, out var mi);
                                    singleValues[configurationSingleValue] = GeneralHelper.FromdB100(rwpl);
                                }
                            }

                            shiftRef = (int)ImpactSingleValue1;
                            calcImpactLbG.Calc_Impact_SingleValue(standard, (BACalculation.Impact_SingleVal)shiftRef, refCurveIncrement, recVol, t0, bandwidth, rubberHammer, floorType, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2501, out var min5001, out var rwpl1, out var corr1, out var mk1, out var mi1);
                            parameterName = ImpactSingleValue1.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl1));
                            BuildingShiftedStandardLb = RefCurveValues;
                            {
                                parameterName = "ShiftedRefCurve";
                                parameterConfiguration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };
                                // Impact always builds the three reference spectra, as airborne
                                // does, and a too-short reference array likewise ends the call
                                // before the second and third impact values are stored.
                                int i1 = min2501 - FirstValue;
                                if (BuildingShiftedStandardLb.Length < (axisDescriptor.NoOfBands - i1))
                                    return;

                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = i < i1 ? float.NaN : GeneralHelper.FromdB100(BuildingShiftedStandardLb[i - (i1)]);
                                project.Results.Add(parameterConfiguration, average);

                                parameterName = "RefCurve";
                                parameterConfiguration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };

                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(BuildingShiftedStandardLb[i - (i1)] - mi1));
                                project.Results.Add(parameterConfiguration, average);

                                parameterName = "Deviations";
                                parameterConfiguration = new ParameterConfiguration()
                                {
                                    Name = parameterName,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    AveragingMode = AveragingMode.LinearMath,
                                    Weighting = AcousticalWeightingType.None,
                                    AxisConfiguration = new DataAxisConfiguration(axisDescriptor)
                                };

                                average = new CPBSpectrum()
                                {
                                    AxisDescriptor = parameterConfiguration.AxisConfiguration.AxisDescriptor,
                                    LocalName = iTextProvider.GetText("", "", parameterName),
                                    ParameterName = parameterName,
                                    BBParameters = new List<BroadbandValue>(),
                                    Values = new float[axisDescriptor.NoOfBands],
                                    Status = new long[axisDescriptor.NoOfBands],
                                };

                                for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                                    average.Values[i] = (i < i1 || BuildingShiftedStandardLb[i - i1] == short.MinValue || ReductionCpb_Lb[i] == short.MinValue) ? float.NaN : GeneralHelper.FromdB100((short)(ReductionCpb_Lb[i] - BuildingShiftedStandardLb[i - (i1)]));
                                project.Results.Add(parameterConfiguration, average);
                            }

                            shiftRef = (int)ImpactSingleValue2;
                            calcImpactLbG.Calc_Impact_SingleValue(standard, (BACalculation.Impact_SingleVal)shiftRef, refCurveIncrement, recVol, t0, bandwidth, rubberHammer, floorType, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2502, out var min5002, out var rwpl2, out var corr2, out var mk2, out var mi2);
                            parameterName = ImpactSingleValue2.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl2));

                            shiftRef = (int)ImpactSingleValue3;
                            calcImpactLbG.Calc_Impact_SingleValue(standard, (BACalculation.Impact_SingleVal)shiftRef, refCurveIncrement, recVol, t0, bandwidth, rubberHammer, floorType, ReductionCpb_Lb, ReductionStatusLb, FirstValue, LastValue, ReductionStatus, RefCurveValues, out var min2503, out var min5003, out var rwpl3, out var corr3, out var mk3, out var mi3);
                            parameterName = ImpactSingleValue3.ToString();
                            parameterConfiguration = new ParameterConfiguration
                            {
                                Name = parameterName,
                                LocalName = iTextProvider.GetText("", "", parameterName),
                                AveragingMode = AveragingMode.LinearMath,
                                Weighting = AcousticalWeightingType.None
                            };
                            project.SingleValues.Add(parameterConfiguration, GeneralHelper.FromdB100(rwpl3));
                        }
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies to every standard except NEN and NEN2006. tenthdB precision sets
        /// REFCURVEINCREMENTTENTHDB in the broadband status and onedB clears it. Any other
        /// precision, and both NEN standards, leave the bit as the calculation returned it.
        /// </summary>
        private static void UpdateRefCurveIncrementStatus(IProject project, ref long ReductionStatus, BACalculation.SuppStd standard)
        {
            if (standard != BACalculation.SuppStd.NEN && standard != BACalculation.SuppStd.NEN2006)
            {
                switch (project.AppSetup.RefCurveIncrement)
                {
                    case BACalculation.Precision.tenthdB:
                        ReductionStatus |= CalculationSupport.REFCURVEINCREMENTTENTHDB;
                        break;
                    case BACalculation.Precision.onedB:
                        ReductionStatus &= ~CalculationSupport.REFCURVEINCREMENTTENTHDB;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Decides whether ISO 16283 low-frequency handling applies. A setup or partition passed in
        /// overrides the project's, and the test type comes from the partition when one is given.
        /// Both rules below require standard ISO16283, CTEISO16283 or NEN2019, a band spacing of 3
        /// and a bottom display band of 6.
        /// </summary>
        public static bool UseLFProject(IProject project, ProjectAppSetup setup = null, Partition partition = null)
        {
            if (project == null)
                return false;

            BACalculation.SuppTask task = partition == null ? project.CurrentTestType : partition.TestType;
            ProjectAppSetup thisSetup = setup ?? project.AppSetup;
            // Without a partition argument, the current partition's frequency range is used only
            // when it exists and its BandwidthDelta is non-zero, otherwise the setup's. The same
            // BandwidthDelta test decides where the bottom band and extend flag are read from. For
            // example, a current partition with BandwidthDelta 0 makes all three come from the
            // setup.
            int bandwidthDelta = partition != null ? partition?.FrequencyRange?.BandwidthDelta ?? thisSetup.BandwidthDelta : project.CurrentPartition != null && project.CurrentPartition.FrequencyRange != null && project.CurrentPartition.FrequencyRange.BandwidthDelta != 0 ? project.CurrentPartition.FrequencyRange.BandwidthDelta : thisSetup.BandwidthDelta;
            int bottomFrequencyDisplay = partition != null ? partition?.FrequencyRange?.BottomFrequencyDisplay ?? thisSetup.BottomFrequencyDisplay : project.CurrentPartition != null && project.CurrentPartition.FrequencyRange != null && project.CurrentPartition.FrequencyRange.BandwidthDelta != 0 ? project.CurrentPartition.FrequencyRange.BottomFrequencyDisplay : thisSetup.BottomFrequencyDisplay;
            bool extendFrequencyRange = partition != null ? partition?.FrequencyRange?.ExtendFrequencyRange ?? thisSetup.ExtendFrequencyRange : project.CurrentPartition != null && project.CurrentPartition.FrequencyRange != null && project.CurrentPartition.FrequencyRange.BandwidthDelta != 0 ? project.CurrentPartition.FrequencyRange.ExtendFrequencyRange : thisSetup.ExtendFrequencyRange;

            // LF_l1:
            if ((thisSetup.Standard == BACalculation.SuppStd.ISO16283 || thisSetup.Standard == BACalculation.SuppStd.CTEISO16283 || thisSetup.Standard == BACalculation.SuppStd.NEN2019) && bandwidthDelta == 3 && bottomFrequencyDisplay == 6 && task == BACalculation.SuppTask.Airborne &&
                (project.CurrentSourceRoom?.Volume < 24.5 || project.CurrentReceiverRoom?.Volume < 24.5))
            {
                // The first rule needs an airborne test with a source or receiving room below
                // 24.5. A missing room gives a null volume, and the lifted comparison with null is
                // false, so a missing room never counts as small.
                return true;
            }
            // LF_l2:
            if ((thisSetup.Standard == BACalculation.SuppStd.ISO16283 || thisSetup.Standard == BACalculation.SuppStd.CTEISO16283 || thisSetup.Standard == BACalculation.SuppStd.NEN2019) && bandwidthDelta == 3 && bottomFrequencyDisplay == 6 &&
                (project.CurrentReceiverRoom?.Volume < 24.5 || extendFrequencyRange))
            {
                // The second rule holds for any test type with a receiving room below 24.5 or the
                // extended-range flag, so impact and facade reach LF handling only through this
                // rule.
                return true;
            }
            return false;
        }

        public static bool UseLFProjectReceiverRoom(IProject project, ProjectAppSetup setup = null, Partition partition = null)
        {
            // Requires UseLFProject and then a receiving room below 24.5 or an extended range. The
            // extended flag here is read from the current partition's range or the project setup,
            // not from the setup and partition arguments.
            return UseLFProject(project, setup, partition) && (project?.CurrentReceiverRoom?.Volume < 24.5 || (project?.CurrentPartition?.FrequencyRange?.ExtendFrequencyRange ?? project.AppSetup.ExtendFrequencyRange));
        }

        /// <summary>
        /// Source-room correction needs an airborne test, UseLFProject, and a source room that
        /// exists with a volume below 24.5.
        /// </summary>
        public static bool UseLFProjectSourceRoom(IProject project, ProjectAppSetup setup = null, Partition partition = null)
        {
            if (project == null)
                return false;

            BACalculation.SuppTask task = partition == null ? project.CurrentTestType : partition.TestType;
            return task == BACalculation.SuppTask.Airborne && UseLFProject(project, setup, partition) && project.CurrentSourceRoom != null && project.CurrentSourceRoom.Volume < 24.5;
        }

        /// <summary>
        /// Wraps the array as a one-row jagged array so the overload below does the flagging. The
        /// row is changed in place and written back; null or empty arrays are left alone.
        /// </summary>
        public static void SetBadLFData(ref long[] status, IProject project)
        {
            if (status == null || status.Length == 0)
                return;
            long[][] tmp = { status };
            SetBadLFData(ref tmp, project);
            status = tmp[0];
        }

        /// <summary>
        /// ORs NOLFCORRECTION into the first NoOfLFBands bands of every row and keeps the other
        /// flags. The band count comes from the current partition's frequency range, so every row
        /// must be at least that long. Null or empty outer arrays are left alone.
        /// </summary>
        public static void SetBadLFData(ref long[][] statusPerSource, IProject project)
        {
            if (statusPerSource == null || statusPerSource.Length == 0)
                return;

            for (int j = 0; j < statusPerSource.Length; j++)
                for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                    statusPerSource[j][i] |= CalculationSupport.NOLFCORRECTION;
        }

        /// <summary>
        /// Runs the low-frequency procedure for one level, LF_l1 for the source room or LF_l2 for
        /// the receiving room. It loads the per-position LF measurements and, for LF_l2, may
        /// correct them for background noise. It takes per-source maxima as corner values and lets
        /// BACalculation.ISO16283LFCalculateCorrections adjust LX_AVGExact. It then writes values
        /// and status into the matching project.Averages entries and, with CorrectLowFrequency on,
        /// into the caller's status arrays.
        /// </summary>
        public static void ISO16283LFCorrectionLeq(IProject project, BACalculation.SuppFunc function, ref double[][] LX_AVGExact, ref long[][] Lx_Status, ref long[] Lx_PosStatus)
        {
            if (project == null)
                return;
            long[][] Status;
            int NoOfSources;
            string averageName;
            //Save L1/L2 corrected for background noise
            if (project.ResultsPerSource && SourceNumberToShow == 0 && project.AppSetup.CorrectLowFrequency)
            {
                // When every source is shown and any per-source average named like S1L2 (source
                // number plus level) is already marked LFCorrected, the whole correction is
                // skipped. This keeps repeated calculations from correcting the stored averages
                // twice.
                averageName = function == BACalculation.SuppFunc.LF_l1 ? "L1" : "L2";
                if (project.Averages.Any(a => a.Value.SourceNumber != 0 && a.Key.Name == $"S{a.Value.SourceNumber}{averageName}" && a.Value.LFCorrected))
                {
                    return;
                }
            }

            //Save L1/L2 corrected for background noise
            project.LF_l2Corrected.Clear();

            // LF_l2Corrected is emptied on every call that gets this far, including LF_l1 calls,
            // and refilled only for LF_l2 with background correction. LF_B2 has one row per LF
            // measurement in hundredths, with excluded positions filled with float.MinValue. It
            // comes back null when no measurement is included.
            double[][] LF_B2 = LoadISO16283LFRelationParametersLeq(project, function, out Status, out NoOfSources);
            //No LF measurements
            double[][] LFHData;
            long[][] LFHData2 = null;
            if (LF_B2 == null)
            {
                // Without usable measurements the caller's status rows get only the NOLFCORRECTION
                // flag and no values change.
                SetBadLFData(ref Lx_Status, project);
            }
            else
            {
                // One positive-status slot per measurement row, filled by the background
                // correction below.
                long[] corrHData = new long[LF_B2.Length];
                if (function == BACalculation.SuppFunc.LF_l2 && project.AppSetup.CorrectForBackgroundNoise)
                {
                    long[][] LF_B2_Status;
                    int NoOfSources1;
                    double[][] LF_B2_B2 = LoadISO16283LFRelationParametersLeq(project, BACalculation.SuppFunc.LF_b2, out LF_B2_Status, out NoOfSources1);
                    // Missing background measurements flag the caller's status and stop before any
                    // corner value or average is written.
                    if (LF_B2_B2 == null)
                    {
                        SetBadLFData(ref Lx_Status, project);
                        return;
                    }
                    //B2 = same measurements for all source positions
                    double[][] LFHDataTemp = new double[NoOfSources * LF_B2_B2.Length][];
                    long[][] LFHStatusTemp = new long[NoOfSources * LF_B2_Status.Length][];
                    // The loader reports zero sources for LF_b2, so the background rows and their
                    // status are repeated once per source to line up with the L2 rows. For
                    // example, 2 sources and 5 background rows give slots 0 to 4 and 5 to 9
                    // holding the same arrays.
                    if (NoOfSources1 == 0)
                    {
                        for (int i = 0; i < LF_B2_B2.Length * NoOfSources; i += LF_B2_B2.Length)
                        {
                            for (int j = 0; j < LF_B2_B2.Length; j++)
                            {
                                LFHDataTemp[j + i] = LF_B2_B2[j];
                                LFHStatusTemp[j + i] = LF_B2_Status[j];
                            }
                        }
                    }
                    else
                        LFHDataTemp = LF_B2_B2;
                    // Corrects LF_B2, Status and corrHData in place; the corrected rows then feed
                    // the corner values.
                    ISO16283LFBackgroundCorrection(project, ref Status, ref corrHData, ref LF_B2, LFHDataTemp, LFHStatusTemp);

                    //Save corrected L2
                    var averages = DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, function), project, function, false, true, false);
                    int totalNumberExcluded = averages.Count(p => !p.Item2.Excluded);
                    int i1 = -1;
                    // Each corrected row, divided by 100, is stored with its status under the
                    // metadata of the measurement at the same position. The rows are matched to
                    // the metadata by order, because both come from the same
                    // LoadMeasurementsAverages call.
                    foreach ((CPBSpectrum, DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata) p in averages)
                    {
                        i1++;
                        float[] tt = new float[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                        for (int ii = 0; ii < project.CurrentPartition.FrequencyRange.NoOfLFBands; ii++)
                            tt[ii] = (float)LF_B2[i1][ii] / 100;
                        project.LF_l2Corrected.Add(p.Item2, (tt, Status[i1]));
                    }
                }

                //Find corner values
                LFHData = ISO16283FindCornerValues(LF_B2, Status, out LFHData2, NoOfSources, project);

                // LFHData holds one row of per-band maxima per source, and LFHData2 the status of
                // the measurement that produced each maximum. The corrections routine takes
                // LX_AVGExact by ref and returns the values for the corner averages in
                // LF_AVGExactTemp.
                double[][] LF_AVGExactTemp;
                BACalculation.ISO16283LFCalculateCorrections(project, ref LX_AVGExact, LFHData, SourceNumberToShow, out LF_AVGExactTemp);

                //Set positive status
                long[][] LXLF_PosStatus = new long[NoOfSources][];
                // LXLF_PosStatus has one row per source over the LF bands. Impact gathers every
                // source's corner status into row 0, while airborne and facade with all sources
                // shown keep one row each. In those two cases fewer than two sources also flags
                // row 0 with NOLFCORRECTION. With a single source shown, only that source's row is
                // set, or it gets NOLFCORRECTION when it lies beyond the available data.
                for (int i = 0; i < NoOfSources; i++)
                    LXLF_PosStatus[i] = new long[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                {
                    if (project.CurrentTestType == BACalculation.SuppTask.Impact || SourceNumberToShow == 0)
                    {
                        for (int j = 0; j < NoOfSources; j++)
                        {
                            if (project.CurrentTestType == BACalculation.SuppTask.Impact)
                                LXLF_PosStatus[0][i] |= LFHData2[j][i];
                            else
                                LXLF_PosStatus[j][i] |= LFHData2[j][i];
                        }
                        if (NoOfSources < 2)
                            LXLF_PosStatus[0][i] |= CalculationSupport.NOLFCORRECTION;
                    }
                    else
                    {
                        if (LXLF_PosStatus.Length > SourceNumberToShow - 1)
                            LXLF_PosStatus[SourceNumberToShow - 1][i] = NoOfSources > SourceNumberToShow - 1 && SourceNumberToShow > 0 && LFHData2.Length > SourceNumberToShow - 1 ? LFHData2[SourceNumberToShow - 1][i] : CalculationSupport.NOLFCORRECTION;
                    }
                }

                //Save L1/L2 corrected for background noise
                if (SourceNumberToShow != 0)
                {
                    // With one source shown, row 0 of LX_AVGExact holds that source's level. The
                    // S{n}L1 or S{n}L2 average receives it once, guarded by LFCorrected, and the
                    // corner average named like S2LF_l2 is overwritten every time. MANUAL bands
                    // keep their values, but their OriginalValues are still updated.
                    averageName = function == BACalculation.SuppFunc.LF_l1 ? "L1" : "L2";
                    KeyValuePair<ParameterConfiguration, CPBSpectrum> configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == SourceNumberToShow && a.Key.Name == $"S{SourceNumberToShow}{averageName}");
                    // The status row is 0 for impact, whose corner status was gathered there, and
                    // n - 1 otherwise; for example, source 3 reads row 2.
                    int i1 = project.CurrentTestType == BACalculation.SuppTask.Impact ? 0 : SourceNumberToShow - 1;
                    if (project.AppSetup.CorrectLowFrequency && configuration.Value?.Values != null && !configuration.Value.LFCorrected)
                    {
                        for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                        {
                            if (configuration.Value.OriginalValues != null)
                                configuration.Value.OriginalValues[i] = (float)LX_AVGExact[0][i] / 100;
                            if ((configuration.Value.Status[i] & CalculationSupport.MANUAL) == 0)
                            {
                                configuration.Value.Values[i] = (float)LX_AVGExact[0][i] / 100;
                                configuration.Value.ValuesExact[i] = LX_AVGExact[0][i];
                                configuration.Value.Status[i] |= LXLF_PosStatus.Length > i1 ? LXLF_PosStatus[i1][i] : CalculationSupport.NOLFCORRECTION;
                            }
                        }
                        configuration.Value.LFCorrected = true;
                    }

                    //Replace L1/L2 with corner values
                    configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == SourceNumberToShow && a.Key.Name == $"S{SourceNumberToShow}{function}");
                    if (configuration.Value?.Values != null)
                    {
                        for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                        {
                            if (configuration.Value.OriginalValues != null)
                                configuration.Value.OriginalValues[i] = (float)LF_AVGExactTemp[0][i];
                            if ((configuration.Value.Status[i] & CalculationSupport.MANUAL) == 0)
                            {
                                configuration.Value.ValuesExact[i] = LF_AVGExactTemp[0][i];
                                // float.MinValue marks a band where no measurement qualified, and
                                // that band is shown as NaN.
                                configuration.Value.Values[i] = configuration.Value.ValuesExact[i] != float.MinValue ? (float)configuration.Value.ValuesExact[i] / 100 : float.NaN;
                                configuration.Value.Status[i] |= LXLF_PosStatus.Length > i1 ? LXLF_PosStatus[i1][i] : CalculationSupport.NOLFCORRECTION;
                            }
                        }
                    }
                }
                else if (project.CurrentTestType == BACalculation.SuppTask.Impact)
                {
                    //Save both impact levels
                    KeyValuePair<ParameterConfiguration, CPBSpectrum> configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == SourceNumberToShow && a.Key.Name == $"{function}");
                    // Impact with all sources shown updates the corner average named only by the
                    // function, with SourceNumber 0, from row 0.
                    int i1 = 0;
                    //Replace L1/L2 with corner values
                    if (configuration.Value?.Values != null)
                    {
                        for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                        {
                            if (configuration.Value.OriginalValues != null)
                                configuration.Value.OriginalValues[i] = (float)LF_AVGExactTemp[0][i];
                            if ((configuration.Value.Status[i] & CalculationSupport.MANUAL) == 0)
                            {
                                configuration.Value.ValuesExact[i] = LF_AVGExactTemp[0][i];
                                configuration.Value.Values[i] = configuration.Value.ValuesExact[i] != float.MinValue ? (float)configuration.Value.ValuesExact[i] / 100 : float.NaN;
                                configuration.Value.Status[i] |= LXLF_PosStatus[i1][i];
                            }
                        }
                    }

                    // With per-source results, each source's level average and corner average take
                    // row 0 of the corner values and status, because impact collected them in one
                    // row; the level values still come from row i of LX_AVGExact.
                    if (project.ResultsPerSource)
                    {
                        averageName = function == BACalculation.SuppFunc.LF_l1 ? "L1" : "L2";

                        for (int i = 0; i < LX_AVGExact.Length; i++)
                        {
                            int sourceNr = i + 1;
                            configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == sourceNr && a.Key.Name == $"S{sourceNr}{averageName}");
                            if (project.AppSetup.CorrectLowFrequency && configuration.Value?.Values != null && !configuration.Value.LFCorrected)
                            {
                                for (int j = 0; j < project.CurrentPartition.FrequencyRange.NoOfLFBands; j++)
                                {
                                    if (configuration.Value.OriginalValues != null)
                                        configuration.Value.OriginalValues[j] = (float)LX_AVGExact[i][j] / 100;
                                    if ((configuration.Value.Status[j] & CalculationSupport.MANUAL) == 0)
                                    {
                                        configuration.Value.Values[j] = (float)LX_AVGExact[i][j] / 100;
                                        configuration.Value.ValuesExact[j] = LX_AVGExact[i][j];
                                        configuration.Value.Status[j] |= LXLF_PosStatus[0][j];
                                    }
                                }
                                configuration.Value.LFCorrected = true;
                            }

                            //Replace L1/L2 with corner values
                            configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == sourceNr && a.Key.Name == $"S{sourceNr}{function}");
                            if (configuration.Value?.Values != null)
                            {
                                for (int j = 0; j < project.CurrentPartition.FrequencyRange.NoOfLFBands; j++)
                                {
                                    if (configuration.Value.OriginalValues != null)
                                        configuration.Value.OriginalValues[j] = (float)LF_AVGExactTemp[0][j];
                                    if ((configuration.Value.Status[j] & CalculationSupport.MANUAL) == 0)
                                    {
                                        configuration.Value.ValuesExact[j] = LF_AVGExactTemp[0][j];
                                        configuration.Value.Values[j] = configuration.Value.ValuesExact[j] != float.MinValue ? (float)configuration.Value.ValuesExact[j] / 100 : float.NaN;
                                        configuration.Value.Status[j] |= LXLF_PosStatus[0][j];
                                    }
                                }
                            }
                        }
                    }
                }
                else if (project.ResultsPerSource)
                {
                    // For airborne and facade per source, source i + 1 uses row i of LX_AVGExact,
                    // LF_AVGExactTemp and the positive status.
                    averageName = function == BACalculation.SuppFunc.LF_l1 ? "L1" : "L2";

                    for (int i = 0; i < NoOfSources; i++)
                    {
                        int sourceNr = i + 1;
                        KeyValuePair<ParameterConfiguration, CPBSpectrum> configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == sourceNr && a.Key.Name == $"S{sourceNr}{averageName}");
                        if (project.AppSetup.CorrectLowFrequency && configuration.Value?.Values != null && !configuration.Value.LFCorrected)
                        {
                            for (int j = 0; j < project.CurrentPartition.FrequencyRange.NoOfLFBands; j++)
                            {
                                if (configuration.Value.OriginalValues != null)
                                    configuration.Value.OriginalValues[j] = (float)LX_AVGExact[i][j] / 100;
                                if ((configuration.Value.Status[j] & CalculationSupport.MANUAL) == 0)
                                {
                                    configuration.Value.Values[j] = (float)LX_AVGExact[i][j] / 100;
                                    configuration.Value.ValuesExact[j] = LX_AVGExact[i][j];
                                    configuration.Value.Status[j] |= LXLF_PosStatus[i][j];
                                }
                            }
                            configuration.Value.LFCorrected = true;
                        }

                        //Replace L1/L2 with corner values
                        configuration = project.Averages.FirstOrDefault(a => a.Value.SourceNumber == sourceNr && a.Key.Name == $"S{sourceNr}{function}");
                        if (configuration.Value?.Values != null)
                        {
                            for (int j = 0; j < project.CurrentPartition.FrequencyRange.NoOfLFBands; j++)
                            {
                                if (configuration.Value.OriginalValues != null)
                                    configuration.Value.OriginalValues[j] = (float)LF_AVGExactTemp[i][j];
                                if ((configuration.Value.Status[j] & CalculationSupport.MANUAL) == 0)
                                {
                                    configuration.Value.ValuesExact[j] = LF_AVGExactTemp[i][j];
                                    configuration.Value.Values[j] = configuration.Value.ValuesExact[j] != float.MinValue ? (float)configuration.Value.ValuesExact[j] / 100 : float.NaN;
                                    configuration.Value.Status[j] |= LXLF_PosStatus[i][j];
                                }
                            }
                        }
                    }
                }

                //Low Frequency Correction
                if (!project.AppSetup.CorrectLowFrequency)
                    return;
                // When CorrectLowFrequency is off, the caller's status arrays get no LF flags,
                // although the corner averages above have still been updated.
                long LXLF_PosStatus1 = 0;
                // With one source shown, or for impact, row 0 is ORed into the caller's first
                // status row and collected into its first positive status. Otherwise each source's
                // corner status row goes into its own status row, and i and j advance together.
                if (SourceNumberToShow != 0 || project.CurrentTestType == BACalculation.SuppTask.Impact)
                {
                    LXLF_PosStatus1 = 0;
                    for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                    {
                        Lx_Status[0][i] |= LXLF_PosStatus[0][i];
                        LXLF_PosStatus1 |= LXLF_PosStatus[0][i];
                    }
                    Lx_PosStatus[0] |= LXLF_PosStatus1;
                }
                else
                {
                    for (int i = 0, j = 0; j < NoOfSources; j++)
                    {
                        LXLF_PosStatus1 = 0;
                        for (int n = 0; n < LFHData2[0].Length; n++)
                        {
                            Lx_Status[i][n] |= LFHData2[j][n];
                            LXLF_PosStatus1 |= LFHData2[j][n];
                        }
                        Lx_PosStatus[i] |= LXLF_PosStatus1;
                        ++i;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the reverberation time in the top three LF bands with a single room value read
        /// from the LF_t20 or LF_t30 average, chosen by CalculateUsing. No LF_t2 measurements, an
        /// indexing failure or an exact zero only flag the LF bands of T2_Status with
        /// NOLFCORRECTION.
        /// </summary>
        public static void ISO16283LFCorrectionRT(IProject project, BACalculation.SuppFunc function, ref double[] T2_AVGExact, ref long[] T2_Status, ref long T2_PosStatus)
        {
            if (project == null)
                return;
            //No LF measurements
            long[][] roomAverageStatus;
            long roomPosStatus;
            // Row 0 of the returned data and of roomAverageStatus belongs to T20, and row 1 to
            // T30.
            double[][] LF_RT2 = LoadISO16283LFRelationParametersRT(project, out roomAverageStatus);
            if (LF_RT2 == null)
            {
                SetBadLFData(ref T2_Status, project);
            }
            else
            {
                // A missing LF_t20 or LF_t30 average is read as NaN, and NaN does not equal 0, so
                // only an exact zero takes the no-data branch below.
                double mT2 = .0;
                //Find corner values
                try
                {
                    if (project.AppSetup.CalculateUsing == CalculateUsing.T20)
                    {
                        mT2 = LF_RT2[0][0];
                        roomPosStatus = roomAverageStatus[0][0];
                    }
                    else
                    {
                        mT2 = LF_RT2[1][0];
                        roomPosStatus = roomAverageStatus[1][0];
                    }
                }
                catch
                {
                    SetBadLFData(ref T2_Status, project);
                    return;
                }
                //No data or all data are 0
                if (mT2 == 0)
                {
                    SetBadLFData(ref T2_Status, project);
                }
                else
                {
                    //Save T20/30
                    if (project.AppSetup.CorrectLowFrequency)
                    {
                        // Only the last three LF bands are replaced; for example, with 5 LF bands
                        // these are bands 2, 3 and 4. Bands with MANUAL status keep their values.
                        for (int i = project.CurrentPartition.FrequencyRange.NoOfLFBands - 3; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                        {
                            if ((T2_Status[i] & CalculationSupport.MANUAL) == 0)
                            {
                                T2_AVGExact[i] = mT2;
                                T2_Status[i] |= roomPosStatus;
                                T2_PosStatus |= roomPosStatus;
                            }
                        }
                        // The stored T20 or T30 average gets the same value. Its status is
                        // replaced by the room status instead of ORed, and OriginalValues follows
                        // Values.
                        var configuration = project.Averages.FirstOrDefault(a => a.Key.Name == (project.AppSetup.CalculateUsing == CalculateUsing.T20 ? "T20" : "T30"));
                        if (configuration.Value?.Values != null)
                        {
                            for (int i = project.CurrentPartition.FrequencyRange.NoOfLFBands - 3; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                            {
                                if ((configuration.Value.Status[i] & CalculationSupport.MANUAL) == 0)
                                {
                                    configuration.Value.Values[i] = (float)mT2 / 100;
                                    configuration.Value.ValuesExact[i] = mT2;
                                    configuration.Value.Status[i] = roomPosStatus;
                                    if (configuration.Value.OriginalValues != null)
                                        configuration.Value.OriginalValues[i] = configuration.Value.Values[i];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prepares and runs the BACalculation background-noise correction for LF levels, changing
        /// them in place. Lab mode is chosen only for formulas named R or Ln; every other formula,
        /// and every facade test, uses Field. Before the call, each row's background flags and
        /// level flags are ORed across the bands into B2H2Hr_Status and L2LF_PosStatus.
        /// </summary>
        public static void ISO16283LFBackgroundCorrection(IProject project, ref long[][] L2LF_Status, ref long[] L2LF_PosStatus, ref double[][] L2LF_AvgExact, double[][] B2_AvgExact, long[][] B2_Status)
        {
            int K2HHrLength = L2LF_AvgExact.Length;
            // The band count comes from row 0 and is used for every row of both the level status
            // and the background status.
            int K2HHrInnerLength = L2LF_AvgExact[0].Length;
            long[] B2H2Hr_Status = new long[K2HHrLength];

            string testName = "";
            switch (project.CurrentTestType)
            {
                case BACalculation.SuppTask.Airborne:
                    testName = Formula.ToString();
                    break;
                case BACalculation.SuppTask.Impact:
                    testName = ImpactFormula.ToString();
                    break;
                default:
                    break;
            }
            BACalculation.LabOrField labOrField;
            if (testName.Equals("R") || testName.Equals("Ln"))
                labOrField = BACalculation.LabOrField.Lab;
            else
                labOrField = BACalculation.LabOrField.Field;
            BACalculation.Background_Correction_calc calcBackCorrLbG = new BACalculation.Background_Correction_calc();

            // The per-row OR runs whenever either background input is non-null.
            if (B2_AvgExact != null || B2_Status != null)
            {
                for (int i = 0; i < K2HHrLength; i++)
                {
                    for (int j = 0; j < K2HHrInnerLength; j++)
                    {
                        B2H2Hr_Status[i] |= B2_Status[i][j];
                        L2LF_PosStatus[i] |= L2LF_Status[i][j];
                    }
                }
            }
            // The correction runs only when level data and status are present and, when background
            // data are given, row 0 of the levels and of the background has the same length.
            if (L2LF_AvgExact != null && L2LF_AvgExact[0] != null && L2LF_Status != null && L2LF_Status[0] != null && (B2_AvgExact == null || B2_Status == null || L2LF_AvgExact[0].Length == B2_AvgExact[0].Length))
            {
                calcBackCorrLbG.ISO16283LFBackground_Correction(project.AppSetup.Standard, labOrField, ref L2LF_Status, ref L2LF_PosStatus, B2_AvgExact, B2_Status, B2H2Hr_Status, ref L2LF_AvgExact);
            }
        }

        /// <summary>
        /// Splits the measurement rows into equal consecutive blocks, one per source, and for each
        /// LF band takes the largest value in the block together with that measurement's status.
        /// For example, 10 rows and 2 sources give rows 0 to 4 and 5 to 9. With 11 rows the integer
        /// division leaves row 10 unread.
        /// </summary>
        private static double[][] ISO16283FindCornerValues(double[][] LFData, long[][] LFStatus, out long[][] StatusPrSource, int NumberOfSources, IProject project)
        {
            //Find corner values
            double[][] output = new double[NumberOfSources][];
            StatusPrSource = new long[NumberOfSources][];
            int iterateEvery = LFData.Length / NumberOfSources;
            int iIndex = 0;
            for (int ii = 0; ii < NumberOfSources; ii++)
            {
                output[ii] = new double[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                StatusPrSource[ii] = new long[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                double[] max = new double[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                long[] status = new long[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                {
                    // Excluded rows are filled with float.MinValue and so never exceed this start
                    // value, and NaN comparisons are false. A band with no other data keeps
                    // float.MinValue and NOLFCORRECTION.
                    max[i] = float.MinValue;
                    status[i] = CalculationSupport.NOLFCORRECTION;
                }
                if (ii < NumberOfSources)
                {
                    for (int i = iIndex; i < iterateEvery + iIndex; i++)
                    {
                        for (int n = 0; n < project.CurrentPartition.FrequencyRange.NoOfLFBands; n++)
                        {
                            if (LFData[i][n] > max[n])
                            {
                                max[n] = LFData[i][n];
                                status[n] = LFStatus[i][n];
                            }
                        }
                    }
                }

                for (int i = 0; i < project.CurrentPartition.FrequencyRange.NoOfLFBands; i++)
                {
                    output[ii][i] = max[i];
                    // The status is ORed into a fresh zero row, so it equals the winning
                    // measurement's status.
                    StatusPrSource[ii][i] |= status[i];
                }

                iIndex += iterateEvery;
            }
            return output;
        }

        /// <summary>
        /// Loads the stored LF averages for the function as rows in hundredths over the LF bands,
        /// one row per measurement, and reports the number of distinct source numbers.
        /// totalNumberExcluded counts the measurements that are not excluded. The method returns
        /// null when that count is zero, or for LF_b2 when it is below four.
        /// </summary>
        private static double[][] LoadISO16283LFRelationParametersLeq(IProject project, BACalculation.SuppFunc function, out long[][] StatusPrSource, out int NumberOfSources)
        {
            StatusPrSource = null;
            NumberOfSources = 0;
            if (project == null)
                return null;
            // Uses the same arguments as the corrected-L2 bookkeeping in ISO16283LFCorrectionLeq,
            // which is why that code can match rows to metadata by position.
            var measurements = DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, function), project, function, false, true, false);
            int totalNumberOfMeasurements = measurements.Count();
            int totalNumberExcluded = measurements.Count(p => !p.Item2.Excluded);
            short[] avgs;
            long[] stat;
            // Counted before the null return, so a caller sees the source count even without data;
            // the LF_b2 branch later resets it.
            NumberOfSources = measurements.Select(p => p.Item1.SourceNumber).Distinct().Count();
            if (totalNumberExcluded == 0)
                return null;
            double[][] LFHData = new double[totalNumberOfMeasurements][];
            StatusPrSource = new long[totalNumberOfMeasurements][];
            for (int i = 0; i < totalNumberOfMeasurements; i++)
            {
                LFHData[i] = new double[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                StatusPrSource[i] = new long[project.CurrentPartition.FrequencyRange.NoOfLFBands];
                for (int j = 0; j < project.CurrentPartition.FrequencyRange.NoOfLFBands; j++)
                {
                    LFHData[i][j] = Double.NaN;
                    StatusPrSource[i][j] = 0;
                }
            }

            int iterator = 0;
            foreach ((CPBSpectrum, DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata) p in measurements)
            {
                // Excluded positions get float.MinValue so the corner search never picks them, and
                // their status stays 0. Included positions are converted to hundredths, and their
                // status is 1 when the spectrum carries no status array.
                if (p.Item2.Excluded)
                {
                    for (int i1 = 0; i1 < project.CurrentPartition.FrequencyRange.NoOfLFBands; i1++)
                        LFHData[iterator][i1] = float.MinValue;
                }
                else
                {
                    avgs = p.Item1.Values.Select(v => GeneralHelper.TodB100(v)).ToArray();
                    stat = p.Item1.Status;
                    for (int i1 = 0; i1 < project.CurrentPartition.FrequencyRange.NoOfLFBands; i1++)
                    {
                        LFHData[iterator][i1] = avgs[i1];
                        StatusPrSource[iterator][i1] = stat != null ? stat[i1] : 1;
                    }
                }

                iterator++;
            }

            if (function != BACalculation.SuppFunc.LF_b2)
            {
                //Less than 4 measurements
                float numberOfMeasurementsPerSource;
                // The per-source count uses integer division before the float conversion. For
                // example, 9 included over 2 sources gives 4 and passes, while 7 over 2 gives 3
                // and flags every row NOLFCORRECTION. Fewer than two sources also flags the rows,
                // except for facade tests. The data are still returned.
                if (NumberOfSources == 0)
                    numberOfMeasurementsPerSource = 0;
                else
                    numberOfMeasurementsPerSource = totalNumberExcluded / NumberOfSources;
                if (numberOfMeasurementsPerSource < 4 || (NumberOfSources < 2 && project.CurrentTestType != BACalculation.SuppTask.Facade))
                {
                    SetBadLFData(ref StatusPrSource, project);
                }
            }
            else if (function == BACalculation.SuppFunc.LF_b2)
            {
                // Background LF_b2 needs at least four included positions in total. Its source
                // count is reset to 0 because ISO16283LFCorrectionLeq repeats the background rows
                // for every source.
                if (totalNumberExcluded < 4)
                {
                    SetBadLFData(ref StatusPrSource, project);
                    NumberOfSources = 0;
                    return null;
                }

                NumberOfSources = 0;
            }

            return LFHData;
        }

        /// <summary>
        /// Needs at least one included LF_t2 measurement. It then reads only band 0 of the averages
        /// named LF_t20 and LF_t30 into rows 0 and 1, with their band-0 status. A missing average
        /// gives NaN and status 0.
        /// </summary>
        private static double[][] LoadISO16283LFRelationParametersRT(IProject project, out long[][] roomAverageStatus)
        {
            roomAverageStatus = null;
            if (project == null)
                return null;
            var measurements = DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, BACalculation.SuppFunc.LF_t2), project, BACalculation.SuppFunc.LF_t2, false, true, false);
            int totalNumberOfMeasurements = measurements.Count();
            int totalNumberExcluded = measurements.Count(p => !p.Item2.Excluded);
            if (totalNumberExcluded == 0)
                return null;

            roomAverageStatus = new long[2][];
            double[][] LFRT2B = new double[2][];

            LFRT2B[0] = new double[1];
            KeyValuePair<ParameterConfiguration, CPBSpectrum> configuration = project.Averages.FirstOrDefault(a => a.Key.Name == "LF_t20");
            LFRT2B[0][0] = configuration.Value?.ValuesExact != null ? configuration.Value.ValuesExact[0] : Double.NaN;
            roomAverageStatus[0] = new long[1];
            roomAverageStatus[0][0] = configuration.Value?.Status != null ? configuration.Value.Status[0] : 0;

            LFRT2B[1] = new double[1];
            configuration = project.Averages.FirstOrDefault(a => a.Key.Name == "LF_t30");
            LFRT2B[1][0] = configuration.Value?.ValuesExact != null ? configuration.Value.ValuesExact[0] : Double.NaN;
            roomAverageStatus[1] = new long[1];
            roomAverageStatus[1][0] = configuration.Value?.Status != null ? configuration.Value.Status[0] : 0;
            return LFRT2B;
        }

        #region Properties

        /// <summary>
        /// Read by ResultCalculations for the volume and area checks, the formula code and the
        /// result name, and by ISO16283LFBackgroundCorrection for the lab or field choice.
        /// </summary>
        public static BACalculation.Airb_Formula Formula { get; set; } = BACalculation.Airb_Formula.R_;

        //Airborne Single
        public static BACalculation.Airb_SingleVal AirborneSingleValue1 { get; set; } = BACalculation.Airb_SingleVal.R_w;
        /// <summary>
        /// Together with AirborneSingleValue1, these select the three airborne ratings stored in
        /// SingleValues under their member names; only the first one drives the reference-curve
        /// spectra.
        /// </summary>
        public static BACalculation.Airb_SingleVal AirborneSingleValue2 { get; set; } = BACalculation.Airb_SingleVal.R_wC;
        public static BACalculation.Airb_SingleVal AirborneSingleValue3 { get; set; } = BACalculation.Airb_SingleVal.R_wCtr;
        public static string AirborneReference { get; set; } = "ShiftedRefCurve";


        //Impact
        public static BACalculation.Impact_Formula ImpactFormula { get; set; } = BACalculation.Impact_Formula.L_n;

        //Impact Single
        public static BACalculation.Impact_SingleVal ImpactSingleValue1 { get; set; } = BACalculation.Impact_SingleVal.Lnw;
        /// <summary>
        /// Together with ImpactSingleValue1, these select the three impact ratings stored in
        /// SingleValues; only the first one drives the reference-curve spectra.
        /// </summary>
        public static BACalculation.Impact_SingleVal ImpactSingleValue2 { get; set; } = BACalculation.Impact_SingleVal.LnwCi;
        public static BACalculation.Impact_SingleVal ImpactSingleValue3 { get; set; } = BACalculation.Impact_SingleVal.L_nTw;


        //Facade
        public static BACalculation.Facade_Formula FacadeFormula { get; set; } = BACalculation.Facade_Formula.R_45;

        //Facade Single
        public static BACalculation.Facade_SingleVal FacadeSingleValue1 { get; set; } = BACalculation.Facade_SingleVal.R_45w;
        /// <summary>
        /// Together with FacadeSingleValue1, these select the three facade ratings; only the first
        /// one can drive reference-curve spectra, and only when hasRefCurve allows it.
        /// </summary>
        public static BACalculation.Facade_SingleVal FacadeSingleValue2 { get; set; } = BACalculation.Facade_SingleVal.R_45wC;
        public static BACalculation.Facade_SingleVal FacadeSingleValue3 { get; set; } = BACalculation.Facade_SingleVal.R_45wCtr;

        /// <summary>
        /// Outcome codes for CalculationStatus. ResultCalculations sets only Ok and the three
        /// Undefined values.
        /// </summary>
        public enum CalculationStati
        {
            Ok,
            ReceivingRoomVolumeUndefined,
            PartitionAreaUndefined,
            VolumeAndAreaUndefined,
            // Names the WPF settings and views use.
            Init
        }
        #endregion
    }
}
