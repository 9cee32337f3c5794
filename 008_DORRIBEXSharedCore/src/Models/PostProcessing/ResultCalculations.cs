/*
 * Provides localized choice lists for test types and standards, and decides whether a project's
 * frequency setup fits a measurement standard. GetFrequencyFromString turns band label strings
 * into hertz. CheckFrequencyRangeAndBandwidth uses those values to compare each partition against
 * the minimum bandwidth and range that BACalculation reports for the standard.
 * CheckStandardCompatibility runs that check when the standard changes on a project that already
 * holds measurements, and adds rules for facade, impact and airborne partitions and the planned
 * L1L2 measurement setting. The class keeps no state, and the text provider is resolved from the
 * MvvmCross IoC container on each property read.
 */
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public static class ResultCalculations
    {
        /// <summary>
        /// Each read resolves the text provider and builds a new list of three localized names in
        /// the order Airborne, Impact, Facade, so list positions follow that order.
        /// </summary>
        public static List<string> TestTypeList
        {
            get
            {
                IMvxTextProvider textProviderService = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                return new List<string>
                {
                    textProviderService.GetText("", "", SuppTask.Airborne.ToString()),
                    textProviderService.GetText("", "", SuppTask.Impact.ToString()),
                    textProviderService.GetText("", "", SuppTask.Facade.ToString())
                };
            }
        }

        /// <summary>
        /// Each read returns a new observable collection that pairs a localized label with its
        /// standard, with entries in the order written here.
        /// </summary>
        public static MvxObservableCollection<KeyValuePair<string, SuppStd>> StandardList
        {
            get
            {
                IMvxTextProvider textProviderService = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                return new MvxObservableCollection<KeyValuePair<string, SuppStd>>(new List<KeyValuePair<string, SuppStd>>
                {
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "ISO16283"), SuppStd.ISO16283),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "ISO10140"), SuppStd.ISO10140),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "ISO"), SuppStd.ISO),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "SS"), SuppStd.SS),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "DIN"), SuppStd.DIN),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "OeNORM"), SuppStd.OeNORM),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "BS"), SuppStd.BS),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "Sia"), SuppStd.Sia),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "UNI"), SuppStd.UNI),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "NF"), SuppStd.NF),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "NBE"), SuppStd.NBE),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "BREW"), SuppStd.BREW),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "NEN"), SuppStd.NEN),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "NEN2006"), SuppStd.NEN2006),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "NEN2019"), SuppStd.NEN2019),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "ASTM"), SuppStd.ASTM),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "CTE"), SuppStd.CTE),
                    new KeyValuePair<string, SuppStd>(textProviderService.GetText("", "", "CTEISO16283"), SuppStd.CTEISO16283)
                });
            }
        }

        /// <summary>
        /// Parses a band label such as "1.25 kHz" into hertz, where the number must end at the
        /// first space. With a '.' or ',' separator, the separator is at 1 and the space at 4, so l
        /// = 2 and freq = 1 + 25/100 = 1.25, and the 'k' then makes it 1250. Without a separator,
        /// "100 Hz" parses straight to 100.
        /// </summary>
        private static float GetFrequencyFromString(string text)
        {
            float freq = 0;

            // A parse failure is swallowed, which leaves freq at 0 or at the integer part already
            // assigned.
            try
            {
                int il = text.IndexOf(".", StringComparison.InvariantCulture);
                if (il == -1)
                    il = text.IndexOf(",", StringComparison.InvariantCulture);
                if (il > -1)
                {
                    int l = text.IndexOf(' ') - il - 1;
                    freq = int.Parse(text.Substring(0, il));
                    freq += int.Parse(text.Substring(il + 1, l)) / (float)Math.Pow(10d, l);
                }
                else
                {
                    freq = float.Parse(text.Substring(0, text.IndexOf(' ')));
                }
            }
            catch
            {
                // ignored
            }

            // Any 'k' anywhere in the text multiplies by 1000, and this step also runs after a
            // failed parse.
            if (text.IndexOf('k') > -1)
                freq *= 1000f;

            return freq;
        }

        /// <summary>
        /// Returns true only if every non-skipped partition, plus draggedPartition when given,
        /// meets the bandwidth and frequency limits the standard requires. A null project gives
        /// false, and a project with no partitions gives true. No early exit is taken, so every
        /// partition is checked.
        /// </summary>
        public static bool CheckFrequencyRangeAndBandwidth(IProject project, SuppStd standard, Partition draggedPartition = null)
        {
            if (project == null)
                return false;

            bool ok = true;

            List<Partition> checkList = new List<Partition>(project.Partitions);
            if (draggedPartition != null)
                checkList.Add(draggedPartition);

            foreach (var partition in checkList)
            {
                // Room background and SPC partitions carry no frequency-range requirement here and
                // are skipped.
                if (partition.TestType == SuppTask.RoomBckMeasurement || partition.TestType == SuppTask.SPC)
                    continue;
                
                var partitionFrequencyRange = partition.FrequencyRange;
                // The partition's own range overrides the project setup. Bandwidth delta 3 is
                // third-octave, any other (1) octave.
                BandwidthCpb minBc = ((partitionFrequencyRange?.BandwidthDelta ?? project.AppSetup.BandwidthDelta) == 3)
                    ? BandwidthCpb.ThirdOctaves
                    : BandwidthCpb.Octaves;
                // actBc keeps the partition's actual bandwidth, because the following call
                // overwrites minBc with the bandwidth the standard needs.
                BandwidthCpb actBc = minBc;
                
                short range = 0;
                short minDelta = 0;
                string minBf = null;
                string maxBf = null;
                
                int bandwidthDelta = partitionFrequencyRange?.BandwidthDelta ?? project.AppSetup.BandwidthDelta;
                int bottomFrequency = partitionFrequencyRange?.BottomFrequencyDisplay ?? project.AppSetup.BottomFrequencyDisplay;
                int topFrequency = partitionFrequencyRange?.TopFrequencyDisplay ?? project.AppSetup.TopFrequencyDisplay;
                
                // Fills minBc with the required bandwidth and minBf and maxBf with band labels,
                // which are used below as the lower and upper limits for this test type and
                // function.
                BACalculation.GetMinimumFrequencyRange(standard, partition.TestType, project.CurrentFunction, ref minBc, ref range, ref minDelta, ref minBf, ref maxBf);
                if (actBc != minBc)
                {
                    ok = false;
                }
                
                // Only when AllowDisplayFrequencies is false (partition value first, else setup)
                // are the limits enforced. The configured bottom band must not lie above minBf and
                // the top band must not lie below maxBf, and both sides are converted to hertz
                // before comparing.
                if (!(partitionFrequencyRange?.AllowDisplayFrequencies ?? project.AppSetup.AllowDisplayFrequencies))
                {
                    if (GetFrequencyFromString(FrequencyRangeSettingsViewModel.BottomFrequencyString(bandwidthDelta, bottomFrequency, project.AppSetup.Standard)) > GetFrequencyFromString(minBf))
                        ok = false;
                    if (GetFrequencyFromString(FrequencyRangeSettingsViewModel.TopFrequencyString(bandwidthDelta, topFrequency, project.AppSetup.Standard, partition.TestType)) < GetFrequencyFromString(maxBf))
                        ok = false;
                }
            }

            return ok;
        }

        /// <summary>
        /// Decides whether the project may switch from oldStandard to newStandard. A null project
        /// gives false, and a project whose only measurements are room background or SPC is allowed
        /// at once.
        /// </summary>
        public static bool CheckStandardCompatibility(IProject project, SuppStd oldStandard, SuppStd newStandard)
        {
            if (project == null)
                return false;

            bool measurementsTaken = project.MeasurementsMetadata
                .Any((x) => x.TestType != SuppTask.RoomBckMeasurement && x.TestType != SuppTask.SPC);

            bool ok = false;

            if (measurementsTaken)
            {
                // Leaving the ISO16283, CTEISO16283 and NEN2019 group for another standard sets ok
                // when any partition or the setup extends the frequency range. Switches within
                // that group, or from any other standard, leave ok false here.
                switch (oldStandard)
                {
                    case SuppStd.ISO16283:
                    case SuppStd.CTEISO16283:
                    case SuppStd.NEN2019:
                        switch (newStandard)
                        {
                            case SuppStd.ISO16283:
                            case SuppStd.CTEISO16283:
                            case SuppStd.NEN2019:

                                break;
                            default:
                                ok = (project?.Partitions
                                         ?.Any(c => c.FrequencyRange?.ExtendFrequencyRange ?? false) ?? false) ||
                                     project.AppSetup.ExtendFrequencyRange;
                                break;
                        }
                        break;
                    default:

                        break;
                }

                // An extended range found above blocks the switch. Otherwise the switch is blocked
                // for ISO10140 with facade partitions and when leaving ISO16283LF. A target of
                // ISO16283LF also stays false, and any other target is decided by the bandwidth
                // and range check.
                if (ok)
                    ok = false;
                else if (newStandard == SuppStd.ISO10140 && project.Partitions.Any(x => x.TestType == SuppTask.Facade))
                    ok = false;
                else if (oldStandard == SuppStd.ISO16283LF)
                    ok = false;
                else if (newStandard != SuppStd.ISO16283LF)
                    ok = CheckFrequencyRangeAndBandwidth(project, newStandard);

                // For the listed target standards and partition mixes, an allowed switch also
                // depends on the setup's L1L2PlannedMeasurement flag. For example, switching to
                // BREW with an airborne partition returns that flag.
                bool plannedMeasurementRequired;
                if (!ok)
                    plannedMeasurementRequired = false;
                else if (newStandard == SuppStd.BREW && project.Partitions.Any(p => p.TestType == SuppTask.Airborne))
                    plannedMeasurementRequired = true;
                else if (newStandard == SuppStd.ISO16283 && !project.Partitions.Any(p => p.TestType == SuppTask.Facade))
                    plannedMeasurementRequired = true;
                else if (newStandard == SuppStd.ISO10140 && !project.Partitions.Any(p => p.TestType == SuppTask.Facade))
                    plannedMeasurementRequired = true;
                else if (newStandard == SuppStd.CTEISO16283 && !project.Partitions.Any(p => p.TestType == SuppTask.Facade))
                    plannedMeasurementRequired = true;
                else if (newStandard == SuppStd.NEN2019 && !project.Partitions.Any(p => p.TestType == SuppTask.Facade))
                    plannedMeasurementRequired = true;
                else if (newStandard == SuppStd.NEN && !project.Partitions.Any(p => p.TestType == SuppTask.Impact))
                    plannedMeasurementRequired = true;
                else
                    plannedMeasurementRequired = newStandard == SuppStd.NEN2006;

                if (plannedMeasurementRequired)
                    ok = project.AppSetup.L1L2PlannedMeasurement;
            }

            return !measurementsTaken || ok;
        }
    }
}
