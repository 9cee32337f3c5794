using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Services
{
    public partial class ProjectService
    {
        private ProjectAppSetup _defaultProjectAppSetup;
        /// <summary>
        /// The setup a new building-acoustics project starts from; it follows the last setup edited
        /// or loaded.
        /// </summary>
        public ProjectAppSetup DefaultProjectAppSetup
        {
            get => _defaultProjectAppSetup;
            set => SetProperty(ref _defaultProjectAppSetup, value);
        }

        /// <summary>
        /// Set while measurements are imported, so metadata changes are not uploaded one by one.
        /// </summary>
        public bool MeasurementBeingImported { get; set; }

        public void UpdateAppSetup(string propertyName, object value) => CurrentProject?.UpdateAppSetup(propertyName, value);

        private bool _isRoomModified;
        /// <summary>Set when a room of the current project was edited; the tree listens to it.</summary>
        public bool IsRoomModified
        {
            get => _isRoomModified;
            set => SetProperty(ref _isRoomModified, value);
        }

        /// <summary>
        /// Tells the views that the current project's setup changed (as a CurrentProject change);
        /// with recalculate the selected measurements are signalled too, so the results are made
        /// again.
        /// </summary>
        public void SignalCurrentProjectUpdated(bool recalculate = false)
        {
            RaisePropertyChanged(nameof(CurrentProject));
            if (recalculate)
                RaiseSelectedMeasurementsChanged();
        }

        /// <summary>
        /// Brings the frequency settings of a partition (every partition when none is given) in
        /// line with the standard: the bandwidth the standard requires (BACalculation.
        /// GetMinimumFrequencyRange forces it for the standards that fix it) and third-octave bands
        /// within the range the standard allows. With includeAppSetup the project setup follows too.
        /// </summary>
        public void EnforceRequiredSettings(BACalculation.SuppStd standard, Partition partition = null, bool includeAppSetup = false)
        {
            var project = CurrentProject;
            if (project == null)
                return;
            foreach (var p in partition != null ? new List<Partition> { partition } : project.Partitions.ToList())
            {
                if (p.FrequencyRange == null || p.TestType == BACalculation.SuppTask.SPC || p.TestType == BACalculation.SuppTask.RoomBckMeasurement)
                    continue;
                p.FrequencyRange.BandwidthDelta = RequiredBandwidthDelta(standard, p.TestType, p.FrequencyRange.BandwidthDelta);
                FrequencyRangeSettingsViewModel.CorrectThirdOctaveFrequencyToBeValid(project, p);
            }
            if (includeAppSetup)
                EnforceRequiredAppSetupFrequencySettings(standard, project.AppSetup);
        }

        /// <summary>
        /// The same for a project setup: required bandwidth, and in third octaves the bottom band
        /// no higher and the top band no lower than the standard allows for the current test type.
        /// </summary>
        public void EnforceRequiredAppSetupFrequencySettings(BACalculation.SuppStd standard, ProjectAppSetup setup)
        {
            if (setup == null)
                return;
            var testType = CurrentProject?.CurrentTestType ?? BACalculation.SuppTask.Airborne;
            int delta = RequiredBandwidthDelta(standard, testType, setup.BandwidthDelta);
            if (delta != setup.BandwidthDelta)
                setup.SetSetup(nameof(ProjectAppSetup.BandwidthDelta), delta);
            if (delta != 3)
                return;
            int bottomEnd = FrequencyRangeSettingsViewModel.BottomEndFrequencyIndexThirdOctaves(standard, testType);
            if (setup.BottomFrequencyDisplay > bottomEnd)
                setup.SetSetup(nameof(ProjectAppSetup.BottomFrequencyDisplay), bottomEnd);
            int topStart = FrequencyRangeSettingsViewModel.TopStartFrequencyIndexThirdOctaves(standard, testType);
            if (setup.TopFrequencyDisplay < topStart)
                setup.SetSetup(nameof(ProjectAppSetup.TopFrequencyDisplay), topStart);
        }

        /// <summary>
        /// Keeps the project's impact formula among those the standard offers for impact tests
        /// (BACalculation.GetReductionFormulars); otherwise the standard's default formula is set.
        /// Standards that list no impact formulas leave it unchanged.
        /// </summary>
        public void EnforceISOImpactSettings(BACalculation.SuppStd standard)
        {
            var setup = CurrentProject?.AppSetup;
            if (setup == null)
                return;
            new BACalculation().GetReductionFormulars(standard, BACalculation.SuppTask.Impact, out object[] formulars, out short defaultFormular);
            if (formulars == null || formulars.Length == 0 || formulars.Contains(setup.ImpactFormula))
                return;
            UpdateAppSetup(nameof(ProjectAppSetup.ImpactFormula), formulars[defaultFormular < formulars.Length ? defaultFormular : 0]);
        }

        private int RequiredBandwidthDelta(BACalculation.SuppStd standard, BACalculation.SuppTask testType, int bandwidthDelta)
        {
            var bw = bandwidthDelta == 1 ? BandwidthCpb.Octaves : BandwidthCpb.ThirdOctaves;
            short lower = 0, higher = 0;
            string lowerStr = null, higherStr = null;
            BACalculation.GetMinimumFrequencyRange(standard, testType, CurrentProject?.CurrentFunction ?? default, ref bw, ref lower, ref higher, ref lowerStr, ref higherStr);
            return bw == BandwidthCpb.Octaves ? 1 : 3;
        }
    }
}
