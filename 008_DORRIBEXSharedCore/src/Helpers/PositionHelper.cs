/*
 * Builds the labels shown for positions, receivers and sources of a measurement function, and
 * decides whether a position is marked as measured. The supporting services are resolved once from
 * the MvvmCross IoC container. PositionText and ReceiverText build a prefix-plus-number label and
 * decorate it by function. On request they pass the label to AddAsterix, which appends '*' when
 * EverythingMeasured holds, when metadata matches the exact source, position and decay, or while a
 * redo is in progress. HasSources and EverythingMeasured both depend on IsPlanned, which reads the
 * current project's measurement plan, or the planned-measurement flags on tablets.
 */
using System.Linq;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class PositionHelper
    {
        /// <summary>
        /// These are resolved during type initialization, so the IoC container must have the
        /// services registered before any member of this class is first touched.
        /// </summary>
        private static readonly IMvxTextProvider TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        private static readonly IProjectService ProjectService = Mvx.IoCProvider.Resolve<IProjectService>();
        private static readonly IDeviceInfo DeviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();

        /// <summary>
        /// Only L1, L2, T2, their LF and combined forms, and Ls, Lr and Lb can have sources, and
        /// for these the answer is whether the function is planned. Every other function, B2 and
        /// LF_b2 included, returns false and gets the plain position label.
        /// </summary>
        public static bool HasSources(SuppFunc suppFunc)
        {
            var retVal = false;
            switch (suppFunc)
            {
                case SuppFunc.L1:
                case SuppFunc.L2:
                case SuppFunc.T2:
                case SuppFunc.L1andL2:
                case SuppFunc.LF_l1:
                case SuppFunc.LF_l2:
                case SuppFunc.LF_t2:
                case SuppFunc.Ls:
                case SuppFunc.Lr:
                case SuppFunc.Lb:
                    retVal = IsPlanned(suppFunc);
                    break;
            }
            return retVal;
        }

        public static bool IsPlanned(this SuppFunc suppFunc)
        {
	        var setup = ProjectService?.CurrentProject?.AppSetup;
	        // With no current project or setup, nothing counts as planned, so labels fall back to
	        // the position-only form.
	        if (setup == null)
		        return false;

	        // Ls, Lr and Lb are decided only by the plan's step keys, on tablets too.
	        if (suppFunc is SuppFunc.Ls or SuppFunc.Lr or SuppFunc.Lb)
		        return setup.MeasurementPlan?.Steps != null && setup.MeasurementPlan.Steps
			        .ContainsKey(suppFunc);

            // On tablets the plan is not consulted: T2 and LF_t2 use the T2 flag and every other
            // function uses the L1/L2 flag.
            if (DeviceInfo.DeviceType == DeviceType.Tablet)
                return (suppFunc is SuppFunc.T2 or SuppFunc.LF_t2 ? setup.T2PlannedMeasurement : setup.L1L2PlannedMeasurement);

	        // A function is planned if it has its own step list, and L1 or L2 also count as
	        // planned when the plan has a combined step. Example: plan keys {L1andL2} with
	        // suppFunc L2 gives true.
	        return setup.MeasurementPlan?.Steps != null && (setup.MeasurementPlan.Steps
		        .ContainsKey(suppFunc) ||
		        (
			        setup.MeasurementPlan.Steps
				        .ContainsKey(SuppFunc.L1andL2)
		            && suppFunc is SuppFunc.L1 or SuppFunc.L2
		        )
	        );
        }

		/// <summary>
		/// True only when every planned step has a matching measurement. A measurement loaded from
		/// file always gives false.
		/// </summary>
		public static bool EverythingMeasured(IProject project)
        {
	        // L1 and L2 are folded into L1andL2 when the plan has a combined step, so the check
	        // runs against the combined step list.
	        var suppFunc = project.CurrentFunction; 
            if ((suppFunc is SuppFunc.L1 or SuppFunc.L2) &&
                        project.AppSetup.MeasurementPlan?.Steps?.ContainsKey(SuppFunc.L1andL2) == true)
                suppFunc = SuppFunc.L1andL2;

            if (IsPlanned(suppFunc) && (project.CurrentMeasurement == null || !project.CurrentMeasurement.IsLoadedFromFile))
            {
                if (project.AppSetup.MeasurementPlan?.Steps == null || !project.AppSetup.MeasurementPlan.Steps.ContainsKey(suppFunc))
                    return false;
                // Metadata sharing source room, receiver room and test type with any partition
                // returned here is excluded from matching. A missing room on either side compares
                // as -1.
                var updatedNonCompatible = project.GetNonCompatiblePartitions(null);
                
                // When true, metadata of any test type can satisfy a step, and otherwise it must
                // match the current test type. Example: L1 with ReUseL1 and the current test type
                // both at their default values gives true. L2, and L1andL2 after folding, match no
                // branch and give false.
                var alltestTypes = !(suppFunc is SuppFunc.L2) &&
                                   ((suppFunc is SuppFunc.L1 or SuppFunc.LF_l1) &&
                                    project.AppSetup.ReUseL1 == default(ReUseMode) &&
                                    project.CurrentTestType == default(SuppTask) ||
                                    (suppFunc is SuppFunc.B2 or SuppFunc.LF_b2) &&
                                    project.AppSetup.ReUseB2 == default(ReUseMode) ||
                                    (suppFunc is SuppFunc.T2 or SuppFunc.LF_t2) &&
                                    project.AppSetup.ReUseT2 == ReUseMode.Automatic);
                var metaData = project.MeasurementsMetadata
                    .Where(c => !updatedNonCompatible.Any(p => 
                        (c?.SourceRoomID ?? -1) == (p.SourceRoom?.RoomID ?? -1) && 
                        (c?.ReceiverRoomID ?? -1) == (p.ReceiverRoom?.RoomID ?? -1) && 
                        c.TestType == p.TestType));
                // Facade tests match on the receiver room only, while other tests also require the
                // source room to match.
                if (project.CurrentTestType == SuppTask.Facade)
                {
	                // Every planned step needs at least one metadata entry with equal source
	                // number, position, decay number and serial band. For L1andL2 the entry's
	                // function must be L1 when the L1 instrument is Primary, and L2 otherwise.
	                if (project.AppSetup.MeasurementPlan.Steps[suppFunc].All(p => metaData.Any(m =>
		                    m.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1) && (alltestTypes || m.TestType == project.CurrentTestType) && m.Function ==
		                    (suppFunc == SuppFunc.L1andL2
		                        ? (project.AppSetup.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Primary ? SuppFunc.L1 : SuppFunc.L2)
		                        : suppFunc) && m.SourceNumber == p.SourceNumber && m.Position == p.PositionNumber && m.DecayNumber == p.DecayNumber &&
		                    m.SerialBand == p.SerialBand)))
		                return true;
                }
                else
                {
                    if (project.AppSetup.MeasurementPlan.Steps[suppFunc].All(p =>
		                    metaData.Any(m =>
			                    m.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1) && 
			                    (m?.ReceiverRoomID ?? -1) == (project?.CurrentReceiverRoom?.RoomID ?? -1) && (alltestTypes || m.TestType == project.CurrentTestType) &&
			                    m.Function ==
			                    (suppFunc == SuppFunc.L1andL2
				                    ? (project.AppSetup.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Primary
					                    ? SuppFunc.L1
					                    : SuppFunc.L2)
				                    : suppFunc) && m.SourceNumber == p.SourceNumber &&
			                    m.Position == p.PositionNumber && m.DecayNumber == p.DecayNumber &&
			                    m.SerialBand == p.SerialBand)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends at most one '*', because each successful check returns before the next one runs.
        /// </summary>
        private static void AddAsterix(IProject project, int sourceNumber, ref string posText, int position,
            int decayNumber)
        {
	        // Applies the same L1/L2 folding as EverythingMeasured, so both checks look at the
	        // same step list.
	        var suppFunc = project.CurrentFunction; 
            if ((suppFunc is SuppFunc.L1 or SuppFunc.L2) &&
                        project.AppSetup.MeasurementPlan?.Steps?.ContainsKey(SuppFunc.L1andL2) == true)
                suppFunc = SuppFunc.L1andL2;

            // Once every planned step is matched, every label is marked, whatever position it
            // shows.
            if (EverythingMeasured(project))
            {
                posText += '*';
                return;
            }

            if (project.CurrentTestType == SuppTask.Facade)
            {
                // The facade match compares the folded function directly and always requires the
                // current test type. The serial band is not compared.
                if (project.MeasurementsMetadata.Any(m =>
                        m.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1) &&
                        m.TestType == project.CurrentTestType &&
                        m.Function == suppFunc && m.SourceNumber == sourceNumber &&
                        m.Position == position && m.DecayNumber == decayNumber))
                {
                    posText += '*';
                    return;
                }
            }
            else
            {
                // Matches rooms, the current test type, function, source number, position and
                // decay. L1andL2 is mapped to the L1 instrument's function, and the serial band is
                // not compared.
                if (project.MeasurementsMetadata.Any(m =>
                        m.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1) &&
                                                (m?.ReceiverRoomID ?? -1) == (project.CurrentReceiverRoom?.RoomID ?? -1) &&
                                                m.TestType == project.CurrentTestType &&
                        m.Function == (suppFunc == SuppFunc.L1andL2
                            ? (project.AppSetup.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Primary
                                ? SuppFunc.L1
                                : SuppFunc.L2)
                            : suppFunc) && m.SourceNumber == sourceNumber &&
                        m.Position == position && m.DecayNumber == decayNumber))
                {
                    posText += '*';
                    return;
                }
            }

            // While a measurement is being redone, every label not already marked gets the
            // asterisk.
            if (project.MeasurementBeingRedone != null)
                posText += '*';
        }

        public static string PositionText(IProject project, SuppFunc suppFunc, int sourceNumber, int position,
            int decayNumber = 1, bool addAsterix = false, bool addSerialBand = false)
        {
            // With planned sources the label is the source prefix, the source number, ':', the
            // receiver prefix and the position. Example: source 2, position 3 gives source prefix
            // + "2:" + receiver prefix + "3". Without sources it is the position prefix and the
            // position.
            var posText = HasSources(suppFunc)
                ? $"{TextProvider.GetText("", "", "SourceNumberPrefix")}{sourceNumber}:{TextProvider.GetText("", "", "ReceiverPrefix")}{position}"
                : $"{TextProvider.GetText("", "", "PositionPrefix")}{position}";
            switch (suppFunc)
            {
                case SuppFunc.L1andL2:
                    // Traffic projects get a leading "D " on combined labels.
                    if(project.IsTraffic) posText = $"D {posText}";
                    break;
                case SuppFunc.LF_l1:
                case SuppFunc.LF_l2:
                case SuppFunc.LF_b2:
                case SuppFunc.LF_t2:
                    posText = $"{posText} {TextProvider.GetText("", "", "LF")}";
                    break;
                case SuppFunc.T2:
                    // The decay suffix is added only for interrupted noise with more than one
                    // decay, and -1 suppresses it. The default here is 1, so a label gets "#1"
                    // unless -1 is passed. Example: decay 2 gives a label ending in "#2".
                    if (project.AppSetup.Excitation == Excitation.InterruptedNoise &&
                        project.AppSetup.NoOfDecays > 1 && decayNumber != -1)
                        posText += $"#{decayNumber}";
                    break;
                case SuppFunc.Lr:
                case SuppFunc.Lb:
                    // Lr and Lb rebuild the label from scratch, using the receiving-point prefix
                    // in place of the receiver prefix.
                    posText = HasSources(suppFunc)
                        ? $"{TextProvider.GetText("", "", "SourceNumberPrefix")}{sourceNumber}:{TextProvider.GetText("", "", "ReceivingPointPrefix")}{position}"
                        : $"{TextProvider.GetText("", "", "ReceivingPointPrefix")}{position}";
                    break;
            }

            // A serial band of 0 adds no band name.
            if (addSerialBand && project.CurrentSerialBand != 0)
                posText += $" {project.AppSetup.GetSerialBandName(project.CurrentSerialBand)}";

            // Marking runs last, so the '*' follows every suffix.
            if (addAsterix)
                AddAsterix(project, sourceNumber, ref posText, position, decayNumber);

            return posText;
        }

        /// <summary>
        /// Works like PositionText but never shows the source number, which is used only for
        /// asterisk matching. Ls and Lr with sources use the receiving-point prefix, and no LF
        /// suffix or serial band is added. Decay defaults to -1, so T2 labels carry no "#" suffix
        /// unless a decay is passed.
        /// </summary>
        public static string ReceiverText(IProject project, SuppFunc suppFunc, int sourceNumber, int position,
            int decayNumber = -1, bool addAsterix = false)
        {
            var recText = HasSources(suppFunc)
                ? (IsSPCRP(suppFunc)
                    ? $"{TextProvider.GetText("", "", "ReceivingPointPrefix")}{position}"
                    : $"{TextProvider.GetText("", "", "ReceiverPrefix")}{position}")
                : $"{TextProvider.GetText("", "", "PositionPrefix")}{position}";
            switch (suppFunc)
            {
                case SuppFunc.L1andL2:
                    if (project.IsTraffic) recText = $"D {recText}";
                    break;
                case SuppFunc.T2:
                    if (project.AppSetup.Excitation == Excitation.InterruptedNoise &&
                        project.AppSetup.NoOfDecays > 1 && decayNumber != -1)
                        recText += $"#{decayNumber}";
                    break;
            }


            if (addAsterix)
                AddAsterix(project, sourceNumber, ref recText, position, decayNumber);

            return recText;
        }

        public static string SourceText(int sourceNumber)
        {
            // Source number 0 gets the "Total" text instead of a numbered label.
            return sourceNumber == 0
                ? TextProvider.GetText("", "", "Total")
                : $"{TextProvider.GetText("", "", "SourceNumberPrefix")}{sourceNumber}";
        }

        public static string SourceTextShort(int sourceNumber)
        {
            // Same as SourceText, but 0 gets the short total text.
            return sourceNumber == 0
                ? TextProvider.GetText("", "", "TotalShort")
                : $"{TextProvider.GetText("", "", "SourceNumberPrefix")}{sourceNumber}";
        }

        /// <summary>
        /// True only for Ls and Lr. Lb is excluded, so its sourced receiver label uses the receiver
        /// prefix.
        /// </summary>
        public static bool IsSPCRP(SuppFunc suppFunc)
        {
            var retVal = false;
            switch (suppFunc)
            {
                case SuppFunc.Ls:
                case SuppFunc.Lr:
                    retVal = true;
                    break;
            }

            return retVal;
        }

        public static Room GetRoomFromMeasurement(Measurement measurement)
        {
	        var suppfunc = measurement.Function;
	        // Receiver-side functions return the receiver room and source-side ones the source
	        // room. Any other function returns null.
	        switch (suppfunc)
            {
                case SuppFunc.B2:
                case SuppFunc.L2:
                case SuppFunc.T2:
                case SuppFunc.LF_b2: 
                case SuppFunc.LF_l2:
                case SuppFunc.RoomBackground:
                    return measurement.ReceiverRoom;
                case SuppFunc.L1:
                case SuppFunc.LF_l1:
                case SuppFunc.Ls:
                case SuppFunc.Lb:
                case SuppFunc.Lr:
                    return measurement.SourceRoom;
            }

            return null;
        }
    }
}
