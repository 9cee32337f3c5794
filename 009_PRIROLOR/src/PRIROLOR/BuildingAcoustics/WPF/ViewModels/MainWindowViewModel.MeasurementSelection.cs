/*
 * Decides which measurements and measurement sub-views the main window shows for the selected tree
 * node. GetMeasurementMetadata collects the measurement entries for a partition. It starts with
 * entries recorded directly for the partition's rooms and test type. Depending on the project's
 * reuse settings, it then adds B2, L1 and T2 measurements from compatible partitions, linking
 * metadata records back to entries by creation time and serial number. The SelectedSubtaskIndex
 * setter stores the chosen sub-tab and recomputes the visibility of every measurement sub-view
 * from the selected node and the active task tab.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using DevExpress.Mvvm.Native;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.WPF.Models;
namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvvmCross.ViewModels.MvxViewModel
    {
        #region Properties

        /// <summary>
        /// Builds the list in four passes: direct matches, then B2, L1 and T2 reuse matches, each
        /// pass gated by the project setup. For example, with ReuseB2 set to Automatic, a B2 record
        /// whose source room is 3 and receiver room is 5 is added to a partition whose source room
        /// is 1 and receiver room is 5. This happens only if some compatible partition has source
        /// room 3, receiver room 5 and the same test type.
        /// </summary>
        private IEnumerable<MeasurementListEntry> GetMeasurementMetadata(Partition partition)
        {
            // L1 reuse requires both a reuse mode of On or Automatic and L1/L2 measured
            // simultaneously; any other combination hides L1 measurements from other partitions.
            bool mustShowL1Measurements = (_projectService.CurrentProject.AppSetup.ReUseL1 == ReUseMode.On
                || _projectService.CurrentProject.AppSetup.ReUseL1 == ReUseMode.Automatic)
                && _projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously;
            bool mustShowB2Measurements = _projectService.CurrentProject.AppSetup.ReUseB2 == ReUseMode.On
                || _projectService.CurrentProject.AppSetup.ReUseB2 == ReUseMode.Automatic;
            bool mustShowT2Measurements = _projectService.CurrentProject.AppSetup.ReUseT2 == ReUseMode.On
                || _projectService.CurrentProject.AppSetup.ReUseT2 == ReUseMode.Automatic;

            List<MeasurementListEntry> resultList = [];
            // Direct matches compare room IDs through null-conditional access, so a partition with
            // no source room matches measurements that also have no source room.
            resultList.AddRange(Measurements.Where(m => m.Measurement.SourceRoom?.RoomID == partition.SourceRoom?.RoomID &&
                                      m.Measurement.ReceiverRoom?.RoomID == partition.ReceiverRoom?.RoomID &&
                                      m.Measurement.TestType == partition.TestType));
            // Reused measurements are accepted only when their room pair and test type match one
            // of these compatible partitions.
            List<Partition> compatiblePartitions = _projectService.CurrentProject.GetCompatiblePartitions(partition);

            if (mustShowB2Measurements)
            {
                // B2 records come from a different source room into the same receiver room; a null
                // room on the partition compares as -1.
                IEnumerable<DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata> B2Metadata = _projectService.CurrentProject.MeasurementsMetadata.
                    Where(x => x.Function == SuppFunc.B2 &&
                    x.SourceRoomID != (partition.SourceRoom?.RoomID ?? -1) &&
                    x.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) &&
                    x.TestType == partition.TestType
                    && compatiblePartitions.Any(c => (c.SourceRoom?.RoomID ?? -1) == x.SourceRoomID &&
                                                     (c.ReceiverRoom?.RoomID ?? -1) == x.ReceiverRoomID &&
                                                     c.TestType == x.TestType));
                List<MeasurementListEntry> B2measurements = [];
                // Metadata is tied to list entries by start time and serial number, so one record
                // can add zero, one or several entries.
                B2Metadata.ForEach(x => B2measurements.AddRange(Measurements.Where(m => m.StartTime == x.CreationTime && m.SerialNumber == x.SerialNo)));
                resultList.AddRange(B2measurements);
            }
            // L1 reuse is skipped for impact tests. Otherwise it takes records from the same
            // source room into a different receiver room, the reverse of the B2 and T2 filters.
            if (partition.TestType != SuppTask.Impact && mustShowL1Measurements)
            {
                IEnumerable<DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata> L1Metadata = _projectService.CurrentProject.MeasurementsMetadata
                    .Where(x => x.Function == SuppFunc.L1 &&
                        x.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) &&
                        x.ReceiverRoomID != (partition.ReceiverRoom?.RoomID ?? -1) &&
                        x.TestType == partition.TestType
                        && compatiblePartitions.Any(c => (c.SourceRoom?.RoomID ?? -1) == x.SourceRoomID &&
                                                         (c.ReceiverRoom?.RoomID ?? -1) == x.ReceiverRoomID &&
                                                         c.TestType == x.TestType));
                List<MeasurementListEntry> L1measurements = [];
                L1Metadata.ForEach(x => L1measurements.AddRange(Measurements.Where(m => m.StartTime == x.CreationTime && m.SerialNumber == x.SerialNo)));
                resultList.AddRange(L1measurements);
            }
            if (mustShowT2Measurements)
            {

                // T2 uses the same room rule as B2: another source room, the same receiver room,
                // and a matching compatible partition.
                IEnumerable<DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata> T2Metadata = _projectService.CurrentProject.MeasurementsMetadata
                    .Where(x => x.Function == SuppFunc.T2 &&
                            x.SourceRoomID != (partition.SourceRoom?.RoomID ?? -1) &&
                            x.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) &&
                            x.TestType == partition.TestType
                            && compatiblePartitions.Any(c => (c.SourceRoom?.RoomID ?? -1) == x.SourceRoomID &&
                                                             (c.ReceiverRoom?.RoomID ?? -1) == x.ReceiverRoomID &&
                                                             c.TestType == x.TestType));
                List<MeasurementListEntry> T2measurements = [];
                T2Metadata.ForEach(x => T2measurements.AddRange(Measurements.Where(m => m.StartTime == x.CreationTime && m.SerialNumber == x.SerialNo)));
                resultList.AddRange(T2measurements);
            }
            // Results keep pass order (direct, B2, L1, T2) and are not deduplicated, so an entry
            // matched by more than one pass appears more than once.
            return resultList;
        }
        public int SelectedSubtaskIndex
        {
            get
            {
                return _selectedSubtaskIndex;
            }
            set
            {
                // The field is set before the branches because they read SelectedSubtaskIndex back
                // through the getter.
                _selectedSubtaskIndex = value;
                // External-data nodes show only the measurement list, whatever index was
                // requested.
                if (SelectedNode?.Type == NodeType.ExternalData)
                {
                    ReverberationViewModel.IsVisible = false;
                    LevelsViewModel.IsVisible = false;
                    ResultViewModel.IsVisible = false;
                    PartitionResultViewModel.SetVisible(false);
                    BckResultViewModel.IsVisible = false;
                    MeasurementListViewModel.IsVisible = true;
                    // Overwriting the index here means the notification raised at the end reports
                    // 6 rather than the value the caller set.
                    _selectedSubtaskIndex = 6;
                    SPCSpectrumViewModel.IsVisible = false;
                    SPCSpectrumResultViewModel.IsVisible = false;
                }
                else if (SelectedNode?.NodeObject is Partition partition && partition.TestType == SuppTask.RoomBckMeasurement)
                {
                    ReverberationViewModel.IsVisible = false;
                    LevelsViewModel.IsVisible = false;
                    ResultViewModel.IsVisible = false;
                    PartitionResultViewModel.SetVisible(false);
                    // Background-measurement partitions use sub-tab 3 for their result and 6 for
                    // the list, and only on the measurements task tab.
                    BckResultViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 3;
                    MeasurementListViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 6;
                    SPCSpectrumViewModel.IsVisible = false;
                    SPCSpectrumResultViewModel.IsVisible = false;
                }
                else if (SelectedNode?.NodeObject is Partition { TestType: SuppTask.SPC })
                {
                    ReverberationViewModel.IsVisible = false;
                    LevelsViewModel.IsVisible = false;
                    ResultViewModel.IsVisible = false;
                    PartitionResultViewModel.SetVisible(false);
                    BckResultViewModel.IsVisible = false;
                    // SPC partitions map sub-tab 4 to the spectrum view, 5 to the spectrum result
                    // and 6 to the list.
                    SPCSpectrumViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 4;
                    SPCSpectrumResultViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 5;
                    MeasurementListViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 6;
                }
                else if (SelectedNode?.NodeObject is Partition MaxLEqSpectrumPartition && MaxLEqSpectrumPartition.TestType == SuppTask.MaximumLevelSourceSpectrum)
                {
                    ReverberationViewModel.IsVisible = false;
                    LevelsViewModel.IsVisible = false;
                    ResultViewModel.IsVisible = false;
                    PartitionResultViewModel.SetVisible(false);
                    BckResultViewModel.IsVisible = false;
                    // Maximum-level source spectrum partitions reuse the spectrum views with the
                    // same 4, 5 and 6 mapping as SPC.
                    SPCSpectrumViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 4;
                    SPCSpectrumResultViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 5;
                    MeasurementListViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 6;
                }
                else if (SelectedNode != null)
                {
                    // For all other nodes, sub-tabs 0 to 2 show the reverberation, level and
                    // result views only when the node is a plain partition.
                    ReverberationViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 0 && SelectedNode.Type == NodeType.Partition;
                    LevelsViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 1 && SelectedNode.Type == NodeType.Partition;
                    ResultViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 2 && SelectedNode.Type == NodeType.Partition;
                    MeasurementListViewModel.IsVisible = SelectedTabTask == GetText("MeasurementsTask") && SelectedSubtaskIndex == 6;
                    // Sub-tab 2 on any of the partition-result node types shows the partition
                    // result view instead of ResultViewModel.
                    PartitionResultViewModel.SetVisible(SelectedTabTask == GetText("MeasurementsTask") &&
                                               SelectedSubtaskIndex == 2
                                               && (SelectedNode.Type == NodeType.PartitionResults
                                               || SelectedNode.Type == NodeType.PartitionResults_ImpB
                                               || SelectedNode.Type == NodeType.PartitionResults_LE
                                               || SelectedNode.Type == NodeType.AMax_results));
                    BckResultViewModel.IsVisible = false;
                    SPCSpectrumViewModel.IsVisible = false;
                    SPCSpectrumResultViewModel.IsVisible = false;
                }
                // Raised on every set, even for an unchanged value. When SelectedNode is null, no
                // branch runs and all visibilities keep their previous state.
                RaisePropertyChanged(() => SelectedSubtaskIndex);
            }
        }
        public IList SelectedMeasurements
        {
            get { return _selectedMeasurements; }
            set
            {
                // SetProperty stores the list and raises PropertyChanged only when the new
                // reference differs from the current one.
                SetProperty(ref _selectedMeasurements, value, nameof(SelectedMeasurements));
            }
        }
        public CollectionViewSource MeasCollectionViewSource
        {
            get
            {
                return _measCollectionViewSource;
            }
            set
            {
                // Changes go through SetProperty, so bindings are notified only when a different
                // view source instance is assigned.
                SetProperty(ref _measCollectionViewSource, value, nameof(MeasCollectionViewSource));
            }
        }
        #endregion//Properties
    }
}
