/*
 * Represents one measurement position row: it shows the value and status at the current band of
 * its spectrum, and carries out exclusion, linked-info, cut, paste and detach actions through the
 * IProject and the stored MeasurementMetadata. Exclusion has two modes. When ReuseOn holds,
 * excluding means adding or removing the current partition's ID in
 * Measurement.ReUsedInPartitionIDs, and Excluded is then derived from that list. Otherwise the new
 * flag is written to the matching stored measurements, both own and linked, loaded through
 * PELTAVELStorageService, and to Measurement itself. The Excluded setter raises PropertyChanged,
 * which OverviewAverageModel turns into a recalculation request. Project and Measurement must be
 * set before the commands or Linked are used.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class OverviewPositionModel : MvxNotifyPropertyChanged
    {
        private bool _excluded;
        private bool _linked;
        private CPBSpectrum _spectrum;
        private string _positionName;
        private MvxCommand<bool> _exclusionChangedCommand;
        private MvxCommand _linkedClickedCommand;
        private MvxCommand _statusClickedCommand;
        private bool _selected;
        private string _frequency;
        private int _numberOfDecimals;
        private string _unit;
        private string _serialBandName;

        public event EventHandler<long> StatusClickedEvent;

        public MeasurementMetadata Measurement { get; set; }

        public IProject Project { get; set; }

        public MvvmCross.Localization.IMvxTextProvider TextProvider { get; set; }

        public SuppFunc Function { get; set; }

        public bool FromAnotherProject { get; set; }

        public bool FromAnotherPartition { get; set; }

        public bool Excluded
        {
            get => _excluded;
            set => SetProperty(ref _excluded, value);
        }

        public bool Linked
        {
            get => _linked;
            set
            {
                // After the flag is stored, Excluded is re-derived from the reuse list. This
                // happens on every assignment, even if the value did not change.
                SetProperty(ref _linked, value);
                SetExclusionStateOnLinkedOnMeasurement();
            }
        }

        /// <summary>
        /// In reuse mode, looks for the partition whose source room, receiver room and test type
        /// match the project's current ones. Excluded is then set to whether Measurement is absent
        /// from that partition's reuse list. A missing source room counts as -1 on both sides, so a
        /// partition without a source room matches when there is no current source room. If no
        /// partition matches, Excluded is left as it was.
        /// </summary>
        private void SetExclusionStateOnLinkedOnMeasurement()
        {
            if (ReuseOn)
            {
                var refPart = Project.Partitions.FirstOrDefault(p =>
                                                                (p.SourceRoom?.RoomID ?? -1) == (Project.CurrentSourceRoom?.RoomID ?? -1) &&
                                                                p.ReceiverRoom.RoomID == (Project.CurrentReceiverRoom?.RoomID ?? -1) &&
                                                                p.TestType == Project.CurrentTestType);
                if (refPart != null)
                    Excluded = !Measurement.ReUsedInPartitionIDs.Contains(refPart.PartitionID);
            }
        }

        /// <summary>
        /// Holds only for a measurement taken from another partition. B2 and T2 need their reuse
        /// mode On. L1 also needs an airborne current test type with L1 and L2 measured separately.
        /// </summary>
        private bool ReuseOn => FromAnotherPartition && ((Function == SuppFunc.B2 && Project.AppSetup.ReUseB2 == ReUseMode.On) ||
                                                         (Function == SuppFunc.T2 && Project.AppSetup.ReUseT2 == ReUseMode.On) ||
                                                         (Function == SuppFunc.L1 && Project.AppSetup.ReUseL1 == ReUseMode.On && Project.CurrentTestType == SuppTask.Airborne && Project.AppSetup.MeasureL1L2 == MeasureL1L2.Separately));
        public CPBSpectrum Spectrum
        {
            get => _spectrum;
            set
            {
                _spectrum = value;
                // FrequencyValue and Status depend on the spectrum, so both are announced.
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }

        public string PositionName
        {
            get => _positionName;
            set => SetProperty(ref _positionName, value);
        }

        /// <summary>
        /// Each command is built once on first access and then cached.
        /// </summary>
        public MvxCommand<bool> ExclusionChangedCommand => _exclusionChangedCommand ??= new MvxCommand<bool>(newValue => ChangeExclusion(newValue));
        public MvxCommand LinkedClickedCommand => _linkedClickedCommand ??= new MvxCommand(() => LinkedClicked());
        public MvxCommand StatusClickedCommand => _statusClickedCommand ??= new MvxCommand(() => StatusClicked());

        public bool Selected { get => _selected; set => SetProperty(ref _selected, value); }
        /// <summary>
        /// Assigning the band always notifies the two values that depend on it, without an equality
        /// check.
        /// </summary>
        public string Frequency { get => _frequency; set { _frequency = value; RaisePropertyChanged(nameof(FrequencyValue)); RaisePropertyChanged(nameof(Status)); } }
        public float FrequencyValue
        {
            get
            {
                // A missing spectrum, band or axis gives NaN, so the row shows no value.
                if (Spectrum == null || string.IsNullOrEmpty(Frequency) || Spectrum.AxisDescriptor is null)
                    return float.NaN;

                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);

                // The absolute band index is shifted by FirstValue into the Values array, and the
                // float.MinValue marker becomes NaN.
                return Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] == float.MinValue ? float.NaN : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }

        public long Status
        {
            get
            {
                // The status array and AxisDescriptor are both checked for null. A spectrum with
                // status and no axis descriptor returns 0.
                if (Spectrum?.Status == null || string.IsNullOrEmpty(Frequency) || Spectrum.AxisDescriptor is null)
                    return 0;

                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);

                return Spectrum.Status[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }
        public int NumberOfDecimals { get => _numberOfDecimals; set => SetProperty(ref _numberOfDecimals, value); }
        public string Unit { get => _unit; set => SetProperty(ref _unit, value); }
        public int Position { get; set; }

        public bool HideExclude { get; set; } = false;
        public string SerialBandName { get => _serialBandName; set => SetProperty(ref _serialBandName, value); }



        /// <summary>
        /// Applies the user's exclusion toggle in one of the two modes described above.
        /// </summary>
        private void ChangeExclusion(bool newValue)
        {
            // A placeholder measurement is always forced to excluded, whatever newValue is.
            if (Measurement.Placeholder)
            {
                Excluded = true;
                return;
            }

            // Outside reuse mode, nothing is done when the stored flag already equals the
            // requested one.
            if (!ReuseOn && Measurement.Excluded == newValue) return;

            // In reuse mode newValue is ignored and the toggle flips membership. For example, if
            // the current partition's ID is in the list, it is removed and Excluded becomes true.
            if (ReuseOn)
            {
                var refPart = Project.Partitions.FirstOrDefault(p =>
                                                                (p.SourceRoom?.RoomID ?? -1) == (Project.CurrentSourceRoom?.RoomID ?? -1) &&
                                                                p.ReceiverRoom.RoomID == (Project.CurrentReceiverRoom?.RoomID ?? -1) &&
                                                                p.TestType == Project.CurrentTestType);
                if (refPart != null)
                {
                    if (Measurement.ReUsedInPartitionIDs.Contains(refPart.PartitionID))
                        Measurement.ReUsedInPartitionIDs.Remove(refPart.PartitionID);
                    else
                        Measurement.ReUsedInPartitionIDs.Add(refPart.PartitionID);

                    // Re-derives Excluded from the list that was just changed, so the row matches
                    // the stored state.
                    SetExclusionStateOnLinkedOnMeasurement();
                }
            }
            else
            {
                // For T2 with MeasurementNumber -1, stored T2 averages are matched on Position and
                // SourceNumber only, so every decay at that position and source is switched
                // together. The other branch also requires the same DecayNumber.
                if (Measurement.Function == SuppFunc.T2 && Measurement.MeasurementNumber == -1)
                {
                    var functionMeasurements = PELTAVELStorageService.LoadMeasurementsAverages(Project.CalculationsFile,
                                                                                          Project.GetFunctionMeasurementsMetadata(false,
                                                                                                                                  SuppFunc.T2),
                                                                                          Project,
                                                                                          SuppFunc.T2,
                    false, true, false).Where(p => p.MeasurementMetadata.Position == Measurement.Position && p.MeasurementMetadata.SourceNumber == Measurement.SourceNumber);

                    var linkedFunctionMeasurements = PELTAVELStorageService.LoadMeasurementsAverages(Project.CalculationsFile,
                                                                                                Project.GetLinkedFunctionMeasurementsMetadata(SuppFunc.T2), Project, SuppFunc.T2, false, true, true)
                                                                      .Where(p => p.MeasurementMetadata.Position == Measurement.Position && p.MeasurementMetadata.SourceNumber == Measurement.SourceNumber);

                    // Metadata from the project's own measurements and from linked measurements is
                    // merged, so both sets receive the same flag.
                    var measurements = functionMeasurements.Select(p => p.MeasurementMetadata).ToList();

                    measurements.AddRange(linkedFunctionMeasurements.Select(p => p.MeasurementMetadata).ToList());

                    foreach (var measurement in measurements)
                    {
                        measurement.Excluded = newValue;
                    }

                    // Measurement is updated before Excluded, so the PropertyChanged that triggers
                    // recalculation fires after all the stored flags are written.
                    Measurement.Excluded = newValue;
                    Excluded = newValue;
                }
                else
                {
                    var functionMeasurements = PELTAVELStorageService.LoadMeasurementsAverages(Project.CalculationsFile,
                                                                                          Project.GetFunctionMeasurementsMetadata(false,
                                                                                                                                  Function),
                                                                                          Project,
                                                                                          Function,
                    false, false, false).Where(p => p.MeasurementMetadata.Position == Measurement.Position && p.MeasurementMetadata.SourceNumber == Measurement.SourceNumber && p.MeasurementMetadata.DecayNumber == Measurement.DecayNumber);

                    var linkedFunctionMeasurements = PELTAVELStorageService.LoadMeasurementsAverages(Project.CalculationsFile,
                                                                                                Project.GetLinkedFunctionMeasurementsMetadata(Function), Project, Function, false, false, true)
                                                                      .Where(p => p.MeasurementMetadata.Position == Measurement.Position && p.MeasurementMetadata.SourceNumber == Measurement.SourceNumber && p.MeasurementMetadata.DecayNumber == Measurement.DecayNumber);

                    var measurements = functionMeasurements.Select(p => p.MeasurementMetadata).ToList();

                    measurements.AddRange(linkedFunctionMeasurements.Select(p => p.MeasurementMetadata).ToList());

                    foreach (var measurement in measurements)
                    {
                        measurement.Excluded = newValue;
                    }

                    Measurement.Excluded = newValue;
                    Excluded = newValue;
                }
            }
        }

        /// <summary>
        /// Delegates to the project, passing removeSerialBands through unchanged.
        /// </summary>
        public void DetachFromProject(bool removeSerialBands = false)
        {
            Project.DetachMeasurementFromProject(Measurement, removeSerialBands);
        }

        /// <summary>
        /// Stores this row's measurement as the pending move. The notification uses another view
        /// model's property name, so listeners that filter on that name can refresh their insert
        /// option.
        /// </summary>
        public void CutMeasurement()
        {
            Project.MeasurementTobeMoved = Measurement;
            RaisePropertyChanged(nameof(PartitionOverviewViewModel.ShouldShowInsert));
        }

        /// <summary>
        /// Pasting does nothing unless a measurement was cut first; this row's measurement is
        /// passed as the target.
        /// </summary>
        public void PasteMeasurement()
        {
            if (Project.MeasurementTobeMoved != null)
                Project.PasteMeasurementToNewPosition(Measurement);
        }

        /// <summary>
        /// The dialog service is resolved from the IoC container on each click. A row from another
        /// project shows its original project. A row from another partition shows the partition
        /// found from the measurement's stored room IDs and test type, or a deleted message if none
        /// matches. A row with neither flag shows nothing.
        /// </summary>
        private void LinkedClicked()
        {
            var dialogService = Mvx.IoCProvider.Resolve<IBKUserDialogs>();

            if (FromAnotherProject)
            {
                dialogService.Alert(string.Format(TextProvider.GetText("", "", "LinkedProject"), Measurement.OriginalProject));
            }
            else if (FromAnotherPartition)
            {
                var refPart = Project.Partitions.FirstOrDefault(p => (p.SourceRoom?.RoomID ?? -1) == Measurement.SourceRoomID &&
                                                                     (p?.ReceiverRoom?.RoomID ?? -1) == Measurement.ReceiverRoomID &&
                                                                     p?.TestType == Measurement.TestType);

                if (refPart != null)
                    dialogService.Alert(string.Format(TextProvider.GetText("", "", "LinkedPosition"), refPart, refPart.TestType));
                else
                    dialogService.Alert(TextProvider.GetText("", "", "LinkedPositionDeleted"));
            }
        }
        /// <summary>
        /// Raises the Status value current at the time of the click.
        /// </summary>
        private void StatusClicked()
        {
            StatusClickedEvent?.Invoke(this, Status);
        }
    }
}
