/*
 * Decides whether the current measurement step may be accepted automatically, using the project's
 * test type, function, source, decay and serial-band counters and its app setup. The public check
 * first runs a few early exits and then tries one branch each for airborne, facade, impact and T2,
 * each gated by an auto-accept setting. A branch whose condition fails falls through to the next,
 * and only the T2 branch can return false itself. The serial-band helper feeds the airborne,
 * facade and T2 branches. The manual-stop flag is static, so every caller shares one value.
 */
using DORRIBEX.Shared.Core.Enums;
using System.Linq;

using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.Models
{
    public class AutoAcceptMeasurements
    {
        // måste hålla koll pååm manual stop blev använd senast
        public static bool ManualStopActivated { get; set; } = false;

        public static bool IsAutoAcceptEnabledForCurrentMeasurement(IProject project, bool usingMeasurementAssintent = false)
        {
            // SPC tests are never auto-accepted, and neither is anything once
            // EverythingInCurrentPositionMeasured reports true.
            if (project.CurrentTestType == SuppTask.SPC)
                return false;

            if (project.EverythingInCurrentPositionMeasured())
                return false;

            // With the measurement assistant, each source limit is one higher. For example,
            // L1L2NoOfSourcesAirborne = 2 gives a limit of 3, so sources 1 and 2 pass the
            // CurrentSourceNumber < 3 test.
            int noSourcesAirBornForAutoAccepment = usingMeasurementAssintent ? project.AppSetup.L1L2NoOfSourcesAirborne + 1 : project.AppSetup.L1L2NoOfSourcesAirborne;
            int noSourcesFacadeForAutoAccepment = usingMeasurementAssintent ? project.AppSetup.L1L2NoOfSourcesFacade + 1 : project.AppSetup.L1L2NoOfSourcesFacade;
            int noSourcesImpactForAutoAccepment = usingMeasurementAssintent ? project.AppSetup.L2NoOfSourcesImpact + 1 : project.AppSetup.L2NoOfSourcesImpact;
            int noSourcesT2ForAutoAccepment = usingMeasurementAssintent ? project.AppSetup.T2NoOfSources + 1 : project.AppSetup.T2NoOfSources;

            if (usingMeasurementAssintent)
            {
                // With the assistant, the very first step (source 1, decay 1) is never
                // auto-accepted.
                bool inFirstPosition = project.CurrentSourceNumber == 1 && project.CurrentDecayNumber == 1;
                if (inFirstPosition)
                {
                    return false;
                }

            }

            // Only the airborne and facade branches require L1, L2 or L1andL2; the impact and T2
            // branches ignore this flag.
            bool shouldIncrementState = (project.CurrentFunction == SuppFunc.L1
                || project.CurrentFunction == SuppFunc.L2
                || project.CurrentFunction == SuppFunc.L1andL2);
            bool isSerialMeasurement = CheckSerialMeasurement(project);

            if (project.CurrentTestType == SuppTask.Airborne && project.AppSetup.AutoAcceptMeasurement
                && (project.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Ixvolio || project.IxvolioUnreachable))
            {
                // && binds tighter than ||, so this reads serial || (source below limit &&
                // source-position-first increment). Any serial band before the last therefore
                // accepts whatever the source count.
                bool shouldAutoAccept = isSerialMeasurement || project.CurrentSourceNumber < noSourcesAirBornForAutoAccepment
                    && project.AppSetup.L1L2Increment == MeasurementIncrement.SourcePositionFirst;

                if (shouldAutoAccept && shouldIncrementState)
                    return true;

            }

            if (project.CurrentTestType == SuppTask.Facade && project.AppSetup.AutoAcceptMeasurement
                && (project.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Ixvolio || project.IxvolioUnreachable))
            {
                bool shouldAutoAccept = isSerialMeasurement || project.CurrentSourceNumber < noSourcesFacadeForAutoAccepment
                    && project.AppSetup.L1L2Increment == MeasurementIncrement.SourcePositionFirst;

                if (shouldIncrementState && shouldAutoAccept)
                    return true;
            }

            // Impact needs no source-control, function or serial-band check, only the source limit
            // with source-position-first increment.
            if (project.CurrentTestType == SuppTask.Impact && project.AppSetup.AutoAcceptMeasurement)
            {
                bool shouldAutoAccept = project.CurrentSourceNumber < noSourcesImpactForAutoAccepment
                    && project.AppSetup.L1L2Increment == MeasurementIncrement.SourcePositionFirst;

                if (shouldAutoAccept)
                    return true;
            }

            // T2 is keyed on the function, not the test type, and accepts while decays remain,
            // inside a non-final serial band, or while sources remain. For example, with
            // NoOfDecays = 3, decays 1 and 2 accept outright.
            if (project.CurrentFunction == SuppFunc.T2 && project.AppSetup.AutoAcceptMeasurementT2
                && (project.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio || project.IxvolioUnreachable))
            {
                bool isWithinLastDecays = project.CurrentDecayNumber < project.AppSetup.NoOfDecays;
                bool hasSourcesLeft = project.CurrentSourceNumber < noSourcesT2ForAutoAccepment
                    && project.AppSetup.T2Increment == MeasurementIncrement.SourcePositionFirst;

                if (isWithinLastDecays || isSerialMeasurement || hasSourcesLeft)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads T2SerialBands for T2 and SerialBands otherwise, as a single-space-separated list.
        /// The last entry goes through GetSerialBand, and the project counts as serial while
        /// CurrentSerialBand is below that number. A blank setting means not serial.
        /// </summary>
        private static bool CheckSerialMeasurement(IProject project)
        {
            string bands = project.CurrentFunction == SuppFunc.T2 ? project.AppSetup.T2SerialBands : project.AppSetup.SerialBands;
            if (!string.IsNullOrWhiteSpace(bands))
            {
                var serialBands = bands.Split(" ").ToList();
                var currentSerialBand = project.CurrentSerialBand;
                int lastSerial = project.AppSetup.GetSerialBand(serialBands.LastOrDefault());
                return currentSerialBand < lastSerial;
            }
            return false;
        }
    }
}
