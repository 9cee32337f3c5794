/*
 * Builds an ordered measurement plan for one project setup, optionally for one partition. The
 * constructor fills Steps with one list of source/position steps per measurement function, in the
 * order they are to be measured. Counts of sources, microphone positions, corners, decays and
 * serial bands all come from ProjectAppSetup. The test type comes from the partition when one is
 * given. The static helpers pick source and microphone counts per test type and fall back to 1
 * when planned measurements are off. GetNumbersOfSources answers the source count per function
 * without building a plan.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// All steps are generated once, in the constructor; Steps is get-only, but its dictionary and
    /// lists are ordinary mutable collections that callers can still change.
    /// </summary>
    public class MeasurementPlan
    {
        /// <summary>
        /// Keyed by measurement function, with each list in measuring order. A key exists only for
        /// a function the constructor reached, so a plan that hit the guard has no keys. A reached
        /// function whose count is zero or less keeps an empty list. Each key is added by exactly
        /// one Add call, so Dictionary.Add never meets a duplicate.
        /// </summary>
        public Dictionary<SuppFunc, List<MeasurementPlanStep>> Steps { get; }

        /// <summary>
        /// When partition is null, the project's current test type drives the plan, and serial
        /// bands fall back through the project's current partition to the setup.
        /// </summary>
        public MeasurementPlan(IProject project, ProjectAppSetup setup, Partition partition = null)
        {
            // Created before the guard so that Steps is never null, even when the guard returns
            // early.
            Steps = new Dictionary<SuppFunc, List<MeasurementPlanStep>>();

            // The guard reads project.CurrentTestType, not the partition's type. It returns with
            // no steps when setup or project is null, when a test type other than room background
            // or SPC has PlannedMeasurements off, or when a room background test has
            // RoomBckplannedMeasurements off.
            if (setup == null || project == null ||
                !(project.CurrentTestType == SuppTask.RoomBckMeasurement || project.CurrentTestType == SuppTask.SPC || setup.PlannedMeasurements)
                || (project.CurrentTestType == SuppTask.RoomBckMeasurement && !setup.RoomBckplannedMeasurements))
                return;

            // From here on this type, the partition's when given, decides the counts and which
            // functions are added.
            SuppTask currentTestType = partition == null ? project.CurrentTestType : partition.TestType;

            int noOfSources = GetNoOfSourcesForPartition(setup, currentTestType);
            int l1NoOfMicPos = GetL1NoOfMicPosForPartition(setup, currentTestType);
            int l2NoOfMicPos = GetL2NoOfMicPosForPartition(setup, currentTestType);
            // Combined means L1 and L2 are measured as one function with one shared list. It needs
            // MeasureL1L2 at its default value in project.AppSetup, not in the setup argument, and
            // an airborne or facade test.
            bool combined = (project.AppSetup.MeasureL1L2 == default && (currentTestType == SuppTask.Airborne || currentTestType == SuppTask.Facade));

            // The conditional binds looser than ??, so a given partition's bands are used as they
            // are, even if null. Without a partition, the project's current partition is tried,
            // and the setup's bands are used when that partition or its bands are null.
            string serialBands = partition != null ? partition.SerialBands : project.CurrentPartition?.SerialBands ?? setup.SerialBands;
            string serialBandsT2 = partition != null ? partition.T2SerialBands : project.CurrentPartition?.T2SerialBands ?? setup.T2SerialBands;

            // L1 and L2
            if (currentTestType != SuppTask.Impact)
            {
                // The combined list is sized by l2NoOfMicPos; l1NoOfMicPos is not used on this
                // path.
                if (combined)
                {
                    Steps.Add(SuppFunc.L1andL2, new List<MeasurementPlanStep>());
                    // MicPositionFirst puts the source loop outside, so positions advance first.
                    // With 2 sources and 3 positions the order is
                    // (1,1),(1,2),(1,3),(2,1),(2,2),(2,3).
                    if (setup.L1L2Increment == MeasurementIncrement.MicPositionFirst)
                    {
                        for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                        {
                            for (int micPositionNo = 1; micPositionNo <= l2NoOfMicPos; micPositionNo++)
                            {
                                Steps[SuppFunc.L1andL2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                                // In serial mode each position gets its plain step followed by one
                                // step per band in the serial band list, so 2 bands give 3 entries
                                // per source and position.
                                if (setup.MeasurementMode == MeasurementMode.Serial && (currentTestType != SuppTask.Impact))
                                {
                                    (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                    foreach (string frequency in noSerialBands.Item2)
                                        Steps[SuppFunc.L1andL2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                                }
                            }
                        }
                    }
                    else
                    {
                        // The other increment swaps the loops, so sources advance first. For 2
                        // sources and 3 positions the order is
                        // (1,1),(2,1),(1,2),(2,2),(1,3),(2,3).
                        for (int micPositionNo = 1; micPositionNo <= l2NoOfMicPos; micPositionNo++)
                        {
                            for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                            {
                                Steps[SuppFunc.L1andL2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                                if (setup.MeasurementMode == MeasurementMode.Serial && (currentTestType != SuppTask.Impact))
                                {
                                    (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                    foreach (string frequency in noSerialBands.Item2)
                                        Steps[SuppFunc.L1andL2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Separate source-room list sized by l1NoOfMicPos; the matching L2 list is
                    // built in its own block further down.
                    Steps.Add(SuppFunc.L1, new List<MeasurementPlanStep>());
                    if (setup.L1L2Increment == MeasurementIncrement.MicPositionFirst)
                    {
                        for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                        {
                            for (int micPositionNo = 1; micPositionNo <= l1NoOfMicPos; micPositionNo++)
                            {
                                Steps[SuppFunc.L1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                                if (setup.MeasurementMode == MeasurementMode.Serial)
                                {
                                    (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                    foreach (string frequency in noSerialBands.Item2)
                                        Steps[SuppFunc.L1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int micPositionNo = 1; micPositionNo <= l1NoOfMicPos; micPositionNo++)
                        {
                            for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                            {
                                Steps[SuppFunc.L1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                                if (setup.MeasurementMode == MeasurementMode.Serial)
                                {
                                    (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                    foreach (string frequency in noSerialBands.Item2)
                                        Steps[SuppFunc.L1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                                }
                            }
                        }
                    }
                }
                // Low-frequency corner steps in the source room are added only when
                // ResultCalculation says this project, setup and partition use them.
                if (ResultCalculation.UseLFProjectSourceRoom(project, setup, partition))
                {
                    Steps.Add(SuppFunc.LF_l1, new List<MeasurementPlanStep>());
                    for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                    {
                        // One step per source and corner; PositionNumber holds the corner number
                        // here.
                        for (int cornerNo = 1; cornerNo <= setup.L1L2NoOfLFSourceCorners; cornerNo++)
                        {
                            Steps[SuppFunc.LF_l1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = cornerNo });
                            if (setup.MeasurementMode == MeasurementMode.Serial)
                            {
                                (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                // Only the 50, 63 and 80 entries of the serial list get band
                                // steps. If none of them is in the list, only the plain corner
                                // steps remain.
                                foreach (string frequency in noSerialBands.Item2.Where(f => f == "50" || f == "63" || f == "80")) // only low frequency
                                    Steps[SuppFunc.LF_l1].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = cornerNo, SerialBand = setup.GetSerialBand(frequency) });
                            }
                        }
                    }
                }
            }

            // L2
            if (!combined)
            {
                // Reached by every non-combined test, including impact, where L2 is the only level
                // list. Impact never gets serial band steps here because of the test-type check.
                Steps.Add(SuppFunc.L2, new List<MeasurementPlanStep>());
                if (setup.L1L2Increment == MeasurementIncrement.MicPositionFirst)
                {
                    for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                    {
                        for (int micPositionNo = 1; micPositionNo <= l2NoOfMicPos; micPositionNo++)
                        {
                            Steps[SuppFunc.L2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                            if (setup.MeasurementMode == MeasurementMode.Serial && (currentTestType != SuppTask.Impact))
                            {
                                (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                foreach (string frequency in noSerialBands.Item2)
                                    Steps[SuppFunc.L2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                            }
                        }
                    }
                }
                else
                {
                    for (int micPositionNo = 1; micPositionNo <= l2NoOfMicPos; micPositionNo++)
                    {
                        for (int sourceNo = 1; sourceNo <= noOfSources; sourceNo++)
                        {
                            Steps[SuppFunc.L2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                            if (setup.MeasurementMode == MeasurementMode.Serial && (currentTestType != SuppTask.Impact))
                            {
                                (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                                foreach (string frequency in noSerialBands.Item2)
                                    Steps[SuppFunc.L2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, SerialBand = setup.GetSerialBand(frequency) });
                            }
                        }
                    }
                }
            }

            // Receiver-room low-frequency steps are decided separately from the source-room ones
            // and apply to impact tests too.
            if (ResultCalculation.UseLFProjectReceiverRoom(project, setup, partition))
            {
                Steps.Add(SuppFunc.LF_l2, new List<MeasurementPlanStep>());
                // Impact under ISO16283, CTEISO16283 or NEN2019 caps the sources at 2: 4 planned
                // sources give 2, and 1 stays 1. Every other case uses noOfSources unchanged.
                // GetNumbersOfSources applies the same cap for LF_l2.
                int NoSourcesCaclc = currentTestType == SuppTask.Impact && (project.AppSetup.Standard == SuppStd.ISO16283 || project.AppSetup.Standard == SuppStd.CTEISO16283 || project.AppSetup.Standard == SuppStd.NEN2019) ? noOfSources <= 2 ? noOfSources : 2 : noOfSources;
                for (int sourceNo = 1; sourceNo <= NoSourcesCaclc; sourceNo++)
                {
                    for (int cornerNo = 1; cornerNo <= setup.L1L2NoOfLFReceiverCorners; cornerNo++)
                    {
                        Steps[SuppFunc.LF_l2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = cornerNo });
                        if (setup.MeasurementMode == MeasurementMode.Serial && (currentTestType != SuppTask.Impact))
                        {
                            (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBands);
                            foreach (string frequency in noSerialBands.Item2.Where(f => f == "50" || f == "63" || f == "80")) // only low frequency
                                Steps[SuppFunc.LF_l2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = cornerNo, SerialBand = setup.GetSerialBand(frequency) });
                        }
                    }
                }
                // Low-frequency background has one step per receiver corner, always with source 1,
                // whatever the source count.
                Steps.Add(SuppFunc.LF_b2, new List<MeasurementPlanStep>());
                for (int cornerNo = 1; cornerNo <= setup.L1L2NoOfLFReceiverCorners; cornerNo++)
                    Steps[SuppFunc.LF_b2].Add(new MeasurementPlanStep { SourceNumber = 1, PositionNumber = cornerNo });
            }

            //b2
            Steps.Add(SuppFunc.B2, new List<MeasurementPlanStep>());
            // B2 is added to every plan that passes the guard, with the source fixed at 1,
            // B2NoOfMic positions and no serial bands.
            for (int micPositionNo = 1; micPositionNo <= setup.B2NoOfMic; micPositionNo++)
                Steps[SuppFunc.B2].Add(new MeasurementPlanStep { SourceNumber = 1, PositionNumber = micPositionNo });

            //T2
            Steps.Add(SuppFunc.T2, new List<MeasurementPlanStep>());
            // T2 uses its own sources, microphones, increment, serial mode and band list,
            // independent of the level functions.
            if (setup.T2Increment == MeasurementIncrement.MicPositionFirst)
            {
                for (int sourceNo = 1; sourceNo <= setup.T2NoOfSources; sourceNo++)
                {
                    for (int micPositionNo = 1; micPositionNo <= setup.T2NoOfMic; micPositionNo++)
                    {
                        // Decays repeat only with interrupted noise; otherwise each position gets
                        // one decay. For example, 2 sources, 3 microphones and 2 decays, without
                        // serial mode, give 12 steps.
                        for (int decayNo = 1; decayNo <= (setup.Excitation == Excitation.InterruptedNoise ? setup.NoOfDecays : 1); decayNo++)
                        {
                            Steps[SuppFunc.T2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, DecayNumber = decayNo });
                            // Band steps carry the same source, position and decay numbers as the
                            // plain step they follow.
                            if (setup.MeasurementModeT2 == MeasurementMode.Serial)
                            {
                                (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBandsT2);
                                foreach (string frequency in noSerialBands.Item2)
                                    Steps[SuppFunc.T2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, DecayNumber = decayNo, SerialBand = setup.GetSerialBand(frequency) });
                            }
                        }
                    }
                }
            }
            else
            {
                for (int micPositionNo = 1; micPositionNo <= setup.T2NoOfMic; micPositionNo++)
                {
                    for (int sourceNo = 1; sourceNo <= setup.T2NoOfSources; sourceNo++)
                    {
                        for (int decayNo = 1; decayNo <= (setup.Excitation == Excitation.InterruptedNoise ? setup.NoOfDecays : 1); decayNo++)
                        {
                            Steps[SuppFunc.T2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, DecayNumber = decayNo });
                            if (setup.MeasurementModeT2 == MeasurementMode.Serial)
                            {
                                (string, List<string>) noSerialBands = project.CreateFrequencyList(serialBandsT2);
                                foreach (string frequency in noSerialBands.Item2)
                                    Steps[SuppFunc.T2].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo, DecayNumber = decayNo, SerialBand = setup.GetSerialBand(frequency) });
                            }
                        }
                    }
                }
            }

            //background
            bool anyBckMeasurement = project.Rooms.Any(x => x.RoomBckMeasuremet);
            // Room background steps are added when any room of the project is flagged, whatever
            // the test type or partition.
            if (anyBckMeasurement)
            {
                Steps.Add(SuppFunc.RoomBackground, new List<MeasurementPlanStep>());
                for (int micPositionNo = 1; micPositionNo <= setup.RoomBckb2NoOfMic; micPositionNo++)
                {
                    Steps[SuppFunc.RoomBackground].Add(new MeasurementPlanStep { SourceNumber = 1, PositionNumber = micPositionNo });
                }
            }

            //SPC
            bool anySPCMeasurement = project.Rooms.Any(x => x.RoomSPCMeasurement);
            // The three SPC lists are filled together, per source. Ls gets SPCNoOfSRMic positions,
            // while Lr and Lb each get SPCNoOfRPMic, so Lr and Lb always have equal length. For
            // example, 2 sources with 3 and 4 microphones give 6, 8 and 8 steps.
            if (anySPCMeasurement)
            {
                Steps.Add(SuppFunc.Ls, new List<MeasurementPlanStep>());
                Steps.Add(SuppFunc.Lr, new List<MeasurementPlanStep>());
                Steps.Add(SuppFunc.Lb, new List<MeasurementPlanStep>());
                for (int sourceNo = 1; sourceNo <= setup.SPCNoOfSources; sourceNo++)
                {
                    for (int micPositionNo = 1; micPositionNo <= setup.SPCNoOfSRMic; micPositionNo++)
                        Steps[SuppFunc.Ls].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                    for (int micPositionNo = 1; micPositionNo <= setup.SPCNoOfRPMic; micPositionNo++)
                    {
                        Steps[SuppFunc.Lr].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                        Steps[SuppFunc.Lb].Add(new MeasurementPlanStep { SourceNumber = sourceNo, PositionNumber = micPositionNo });
                    }
                }
            }
        }

        /// <summary>
        /// Room background always uses one source, and impact and airborne use their own counts.
        /// Any other type, including facade and SPC, reads the facade count. Outside room
        /// background, each returns 1 when PlannedMeasurements is off.
        /// </summary>
        private static int GetNoOfSourcesForPartition(ProjectAppSetup AppSetup, SuppTask currentTestType)
        {
            return currentTestType == SuppTask.RoomBckMeasurement ? 1 : 
                currentTestType == SuppTask.Impact ? AppSetup.PlannedMeasurements ? AppSetup.L2NoOfSourcesImpact : 1 : 
                currentTestType == SuppTask.Airborne ? AppSetup.PlannedMeasurements ? AppSetup.L1L2NoOfSourcesAirborne : 1 : AppSetup.PlannedMeasurements ? AppSetup.L1L2NoOfSourcesFacade : 1;
        }

        /// <summary>
        /// Impact returns the same impact microphone count as the L2 helper. There is no room
        /// background case, so that type takes the facade branch.
        /// </summary>
        public static int GetL1NoOfMicPosForPartition(ProjectAppSetup AppSetup, SuppTask currentTestType)
        {
            return 
                currentTestType == SuppTask.Impact ? AppSetup.PlannedMeasurements ? AppSetup.L2L2NoOfMicImpact : 1 : 
                currentTestType == SuppTask.Airborne ? AppSetup.PlannedMeasurements ? AppSetup.L1L2L1NoOfMicAirborne : 1 : AppSetup.PlannedMeasurements ? AppSetup.L1L2L1NoOfMicFacade : 1;
        }

        /// <summary>
        /// Same shape as the L1 helper, but with the L2 microphone counts for airborne and facade.
        /// </summary>
        public static int GetL2NoOfMicPosForPartition(ProjectAppSetup AppSetup, SuppTask currentTestType)
        {
            return 
                currentTestType == SuppTask.Impact ? AppSetup.PlannedMeasurements ? AppSetup.L2L2NoOfMicImpact : 1 : 
                currentTestType == SuppTask.Airborne ? AppSetup.PlannedMeasurements ? AppSetup.L1L2L2NoOfMicAirborne : 1 : AppSetup.PlannedMeasurements ? AppSetup.L1L2L2NoOfMicFacade : 1;
        }

        /// <summary>
        /// Works only from project.CurrentTestType and project.AppSetup, with no partition. For a
        /// partition of another test type, the result can differ from the counts a plan built for
        /// that partition uses.
        /// </summary>
        public static int GetNumbersOfSources(IProject project, SuppFunc function)
        {
            switch (function)
            {
                case SuppFunc.L1:
                case SuppFunc.L2:
                case SuppFunc.L1andL2:
                case SuppFunc.Result:
                case SuppFunc.LF_l1:
                case SuppFunc.LF_l2:
                    // LF_l2 under impact with the listed standards gives at most 2 when planned,
                    // else 1. The other level functions follow the same choice as
                    // GetNoOfSourcesForPartition, except that a room background test falls into
                    // the facade branch.
                    return
                        project.CurrentTestType == SuppTask.Impact && (project.AppSetup.Standard == SuppStd.ISO16283 || project.AppSetup.Standard == SuppStd.CTEISO16283 || project.AppSetup.Standard == SuppStd.NEN2019) && function == SuppFunc.LF_l2 ?
                            project.AppSetup.PlannedMeasurements ? project.AppSetup.L2NoOfSourcesImpact <= 2 ? project.AppSetup.L2NoOfSourcesImpact : 2 : 1
                            :
                            project.CurrentTestType == SuppTask.Impact ?
                                project.AppSetup.PlannedMeasurements ? project.AppSetup.L2NoOfSourcesImpact : 1 :
                                project.CurrentTestType == SuppTask.Airborne ? project.AppSetup.PlannedMeasurements ? project.AppSetup.L1L2NoOfSourcesAirborne : 1 : project.AppSetup.PlannedMeasurements ? project.AppSetup.L1L2NoOfSourcesFacade : 1;
                case SuppFunc.T2:
                    // T2 sources come from T2NoOfSources only when PlannedMeasurements is on.
                    return project.AppSetup.PlannedMeasurements ? project.AppSetup.T2NoOfSources : 1;
                case SuppFunc.Ls:
                case SuppFunc.Lr:
                case SuppFunc.Lb:
                    // The SPC source count is returned whether or not PlannedMeasurements is on.
                    return project.AppSetup.SPCNoOfSources;
                // Single-source functions, and any function not listed above, report 1.
                case SuppFunc.B2:
                case SuppFunc.NoOfFuncs:
                    return 1;
                default:
                    return 1;
            }
        }
    }
}
