/*
 * Lets the user add, edit and delete the rooms and partitions of the project held by the project
 * service. Add and edit open a settings view model that returns the resulting object, or null on
 * cancel. Each change edits the current project's collections, then calls SaveMetaData and
 * UploadProjectToSlm and raises property changes so bound lists refresh. Deleting a room either
 * drops its partitions directly or shows an action sheet that moves its measurements into another
 * room (MoveRoom) or deletes them (RemoveRoom), and then re-selects a valid current source room,
 * receiver room and test type. Deleting a partition that has measurements asks for confirmation
 * and removes those measurements too.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The generic parameter is the value handed to Prepare, which picks whether rooms or
    /// partitions are shown.
    /// </summary>
    public class RoomsAndPartitionsViewModel : BaseViewModel<ShowRoomOrPartition>
    {
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// The injected navigation service is cast with 'as', so this field is null unless the
        /// registered implementation is a BKNavigationService; every Navigate call in this class
        /// goes through it.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        /// <summary>
        /// Filled by TryResolve in the constructor rather than by injection, so it stays null when
        /// no implementation is registered.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;

        /// <summary>
        /// Returns the project's own collection rather than a copy, so adding to or removing from
        /// it updates bound views through CollectionChanged; null when there is no current project.
        /// </summary>
        public ObservableCollection<Room> Rooms => _projectService?.CurrentProject?.Rooms;

        /// <summary>
        /// Room is the default until Prepare supplies the caller's choice.
        /// </summary>
        private ShowRoomOrPartition _showRoomOrPartition = ShowRoomOrPartition.Room;

        public ShowRoomOrPartition ShowRoomOrPartition
        {
            get => _showRoomOrPartition;
            set => SetProperty(ref _showRoomOrPartition, value);
        }

        /// <summary>
        /// Each command is created on first access and cached in its backing field below, so
        /// bindings always get the same instance.
        /// </summary>
        public IMvxAsyncCommand CreateNewRoomCommand => _createNewRoomCommand ??= new MvxAsyncCommand(CreateNewRoomAsync);
        public IMvxAsyncCommand<Room> EditRoomCommand => _editRoomCommand ??= new MvxAsyncCommand<Room>(EditRoomAsync);
        /// <summary>
        /// A plain command because DeleteRoom only decides and shows dialogs; the actual move or
        /// delete runs later in the action sheet callbacks.
        /// </summary>
        public IMvxCommand<Room> DeleteRoomCommand => _deleteRoomCommand ??= new MvxCommand<Room>(DeleteRoom);
        public IMvxAsyncCommand CreateNewPartitionCommand => _createNewPartitionCommand ??= new MvxAsyncCommand(CreateNewPartitionAsync);
        public IMvxAsyncCommand<Partition> EditPartitionCommand => _editPartitionCommand ??= new MvxAsyncCommand<Partition>(EditPartitionAsync);
        public IMvxAsyncCommand<Partition> DeletePartitionCommand => _deletePartitionCommand ??= new MvxAsyncCommand<Partition>(DeletePartitionAsync);

        private IMvxAsyncCommand _createNewRoomCommand;
        private IMvxAsyncCommand<Room> _editRoomCommand;
        private IMvxCommand<Room> _deleteRoomCommand;
        private IMvxAsyncCommand _createNewPartitionCommand;
        private IMvxAsyncCommand<Partition> _editPartitionCommand;
        private IMvxAsyncCommand<Partition> _deletePartitionCommand;

        /// <summary>
        /// Bugs 32287 and 31511 - A BCK only measurement should not be displayed in the list of existing partition (same with SPC).
        /// </summary>
        public ObservableCollection<Partition> Partitions => new ObservableCollection<Partition>(GeneralHelper.OrderPartitions(_projectService?.CurrentProject?.Partitions
                    .Where(x => x.TestType != SuppTask.RoomBckMeasurement && x.TestType != SuppTask.SPC).ToList(),
                _projectService?.CurrentProject.AppSetup.PartitionOrder));

        /// <summary>
        /// The project name is read once here, with an empty string when no project is loaded.
        /// </summary>
        public RoomsAndPartitionsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService) : base(
            textProvider)
        {
            _projectService = projectService;
            _navigationService = navigationService as BKNavigationService;
            Name = _projectService?.CurrentProject?.Name ?? "";

            // TryResolve returns false instead of throwing when the service is missing, leaving
            // _userDialogs null.
            MvvmCross.Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        public override void Prepare(ShowRoomOrPartition parameter)
        {
            // Resolve is called on every Prepare and, unlike TryResolve, throws when no
            // IIxvolioService is registered.
            MvvmCross.Mvx.IoCProvider.Resolve<IIxvolioService>().StopReconnect();
            ShowRoomOrPartition = parameter;
        }

        #region Room

        /// <summary>
        /// Creates a new room
        /// </summary>
        private async Task CreateNewRoomAsync()
        {
            // A null parameter opens the room settings for a new room; a null result means the
            // user cancelled. Because of ConfigureAwait(false), the steps after the await may run
            // on a thread-pool thread.
            var room = await _navigationService.Navigate<RoomSettingsViewModel, Room, Room>(null).ConfigureAwait(false);
            if (room == null) return;

            // No explicit property change is raised because Rooms is the live ObservableCollection
            // and reports the addition itself.
            _projectService.CurrentProject.Rooms.Add(room);

            // Metadata is saved before the upload so the uploaded project matches what was stored.
            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
        }

        /// <summary>
        /// Edit an existing room
        /// </summary>
        private async Task EditRoomAsync(Room room)
        {
            // The position is taken before navigating so the edited room replaces the original in
            // the same slot; a room not in the list (index -1) is ignored.
            var index = _projectService.CurrentProject.Rooms.IndexOf(room);
            if (index < 0) return;

            var newRoom = await _navigationService.Navigate<RoomSettingsViewModel, Room, Room>(room).ConfigureAwait(false);
            if (newRoom == null) return;

            // Assigning by index replaces the item in place, so room order is kept.
            _projectService.CurrentProject.Rooms[index] = newRoom;
            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
            await RaisePropertyChanged(()=>Rooms).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete room with all connected measurements
        /// </summary>
        private void DeleteRoom(Room room)
        {
            // True when any partition is Impact, or when the current test type is Impact and at
            // least one partition exists; with no partitions, Any returns false even if the
            // current type is Impact.
            var whatPartitionCanBeErased = _projectService.CurrentProject.Partitions.Any(x =>
                x.TestType == SuppTask.Impact || _projectService.CurrentProject.CurrentTestType == SuppTask.Impact);
            // Sets the minimum room count: with Impact involved, deletion needs at least three
            // rooms, otherwise two. Example: 2 rooms and an Impact partition gives 2 <= 2, so the
            // DeleteRoomError alert is shown and nothing is removed.
            if (_projectService.CurrentProject.Rooms.Count <= (whatPartitionCanBeErased ? 2 : 1))
            {
                var message = new AlertConfig
                {
                    Message = GetText(whatPartitionCanBeErased ? "DeleteRoomError" : "DeleteOneRoomError"),
                    Title = GetText("Error"),
                    OkText = GetText("OK")
                };
                _userDialogs.Alert(message);
                return;
            }

            // In the Impact case a measurement counts as connected if the room is its source or
            // receiver; otherwise only the receiver side is checked.
            var anyConnectedtoThisRoom = whatPartitionCanBeErased ?
                _projectService.CurrentProject.MeasurementsMetadata.Any(m => m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID) :
                _projectService.CurrentProject.MeasurementsMetadata.Any(m => m.ReceiverRoomID == room.RoomID);

            if (!anyConnectedtoThisRoom)
            {
                // With no measurements referring to the room, every partition using it on either
                // side is removed outright, together with its calculations file. The file is
                // matched by the substring calculations{PartitionID}.peltavel. ToList snapshots
                // the matches before the collection is changed.
                var partitions = _projectService.CurrentProject.Partitions
                    .Where(x => (x.SourceRoom?.RoomID ?? -1) == room.RoomID || x.ReceiverRoom?.RoomID == room.RoomID).ToList();
                foreach (var partition in partitions)
                {
                    _projectService.CurrentProject.Partitions.Remove(partition);
                    _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(
                        c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                }
                RemoveRoom(room);
                return;
            }

            // Two choices are offered: move the room's measurements into another room, or delete
            // them. Cancel leaves everything unchanged.
            var deleteRoomOption1 = new List<ActionSheetOption>();

            deleteRoomOption1.Add(new ActionSheetOption(
                GetText("DeleteRoomOption1"),
                async () =>
                {
                    // Opens the room selector with this room preselected; the result is the room
                    // picked, or null.
                    var chosenRoom = await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(new RoomSelectorViewModelPrepare
                    {
                        Rooms = _projectService.CurrentProject.Rooms,
                        SelectedRoom = room,
                        Title = this["MoveToRoom"]
                    }).ConfigureAwait(false);
                    // If nothing or the same room is picked, DeleteRoom is called again. Because
                    // measurements still reference the room, that call shows this same action
                    // sheet again.
                    if (chosenRoom != null && chosenRoom != room)
                    {
                        // Snapshot of every measurement that uses the room as source or receiver;
                        // these are the entries rewritten below.
                        var monitorAvg = _projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                            m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID).ToList();

                        // These two queries find measurements running between the two rooms.
                        // Example: room 3, chosenRoom 5 and a measurement with source 5 and
                        // receiver 3 matches the first query. Merging room 3 into room 5 would
                        // give that measurement the same room on both sides, so the move is
                        // refused.
                        var alreadyPresents = monitorAvg.Where(m =>
                            m.SourceRoomID == chosenRoom.RoomID && m.ReceiverRoomID != chosenRoom.RoomID);
                        var alreadyPresentsReceiver = monitorAvg.Where(m =>
                            m.SourceRoomID != chosenRoom.RoomID && m.ReceiverRoomID == chosenRoom.RoomID);

                        if (alreadyPresents.Any() || alreadyPresentsReceiver.Any())
                        {
                            var message = new AlertConfig
                            {
                                Message =
                                    string.Format(GetText("MoveMeasurementSameRoomError"), room, chosenRoom),
                                Title = GetText("MoveMeasurementsErrorTitle"),
                                OkText = GetText("OK")
                            };
                            _userDialogs.Alert(message);
                            return;
                        }

                        // Partitions using the doomed room are cloned so the compatibility check
                        // can retarget them without touching the real partitions if the move is
                        // refused.
                        var partitions = _projectService.CurrentProject.Partitions
                            .Where(c => (c.SourceRoom?.RoomID ?? -1) == (room?.RoomID ?? -1) ||
                                        (c.ReceiverRoom?.RoomID ?? -1) == (room?.RoomID ?? -1)).ToList();

                        var backupPartitions =partitions.Select(x => x.Clone()).ToList();
                        // Partitions already using chosenRoom, collected before anything is
                        // changed, to compare against the retargeted clones.
                        var otherPartition = _projectService.CurrentProject.Partitions.Where(c=> (c.SourceRoom?.RoomID ?? -1) == (chosenRoom?.RoomID ?? -1) ||
                                                                                                  (c.ReceiverRoom?.RoomID ?? -1) == (chosenRoom?.RoomID ?? -1)).ToList();
                        
                        // On each clone the source side is replaced first; a clone with room on
                        // both sides only gets its source changed.
                        foreach (var partition in backupPartitions)
                        {
                            if (partition.SourceRoom == room)
                            {
                                partition.SourceRoom = chosenRoom;
                            }
                            else if (partition.ReceiverRoom == room)
                            {
                                partition.ReceiverRoom = chosenRoom;
                            }
                        }

                        // Refuses the move when a retargeted clone would match an existing
                        // partition's rooms and test type but CompareFrequencySetting reports
                        // differing frequency ranges. Matching partitions with equal settings are
                        // allowed and are merged later by the duplicate removal in MoveRoom.
                        foreach (var comPartition in backupPartitions)
                        {
                            if (otherPartition.Any(c=> 
                                    (c.ReceiverRoom?.RoomID ?? -1) == (comPartition.ReceiverRoom?.RoomID ?? -1) &&
                                    (c.SourceRoom?.RoomID ?? -1) == (comPartition.SourceRoom?.RoomID ?? -1) &&
                                    c.TestType == comPartition.TestType && !comPartition.FrequencyRange.CompareFrequencySetting(c.FrequencyRange)))
                            {
                                var message = new AlertConfig
                                {
                                    Message =
                                        string.Format(GetText("MoveMeasurementUnCompatible"), room, chosenRoom),
                                    Title = GetText("MoveMeasurementsErrorTitle"),
                                    OkText = GetText("OK")
                                };
                                _userDialogs.Alert(message);
                                return;
                            }
                        }

                        // Rewrites the room IDs of each affected measurement. B1 and LF_l1
                        // measurements only have their source side moved. B2, LF_b2, L2, LF_l2, T2
                        // and LF_t2 measurements only have their receiver side moved. Any other
                        // function has both sides checked. Whenever the moved side would equal the
                        // other side, that side is set to -1 instead.
                        foreach (var measurementMetadata in monitorAvg)
                        {
                            if (measurementMetadata.SourceRoomID == room.RoomID && (
                                    measurementMetadata.Function == SuppFunc.B1 ||
                                    measurementMetadata.Function == SuppFunc.LF_l1))
                            {
                                measurementMetadata.SourceRoomID = chosenRoom.RoomID;
                                if (measurementMetadata.ReceiverRoomID == chosenRoom.RoomID)
                                    measurementMetadata.ReceiverRoomID = -1;
                            }
                            else if (measurementMetadata.ReceiverRoomID == room.RoomID && (
                                         measurementMetadata.Function == SuppFunc.B2 ||
                                         measurementMetadata.Function == SuppFunc.LF_b2 ||
                                         measurementMetadata.Function == SuppFunc.L2 ||
                                         measurementMetadata.Function == SuppFunc.LF_l2 ||
                                         measurementMetadata.Function == SuppFunc.T2 ||
                                         measurementMetadata.Function == SuppFunc.LF_t2))
                            {
                                measurementMetadata.ReceiverRoomID = chosenRoom.RoomID;
                                if (measurementMetadata.SourceRoomID == chosenRoom.RoomID)
                                    measurementMetadata.SourceRoomID = -1;
                            }
                            else
                            {
                                // Example for other functions: room 3, chosenRoom 5 and a
                                // measurement with source 3 and receiver 7 ends with source 5 and
                                // receiver 7. The receiver check below reads the already updated
                                // SourceRoomID.
                                if (measurementMetadata.SourceRoomID == room.RoomID)
                                    measurementMetadata.SourceRoomID =
                                        measurementMetadata.ReceiverRoomID == chosenRoom.RoomID ? -1 : chosenRoom.RoomID;
                                if (measurementMetadata.ReceiverRoomID == room.RoomID)
                                    measurementMetadata.ReceiverRoomID =
                                        measurementMetadata.SourceRoomID == chosenRoom.RoomID
                                            ? -1
                                            : chosenRoom.RoomID;
                            }
                        }

                        // MoveRoom runs only after the measurement IDs are rewritten. Averages are
                        // then reloaded because measurements now belong to different rooms.
                        MoveRoom(room, chosenRoom);
                        PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                    }
                    else
                    {
                        DeleteRoom(room);
                    }
                }));

            deleteRoomOption1.Add(new ActionSheetOption(
                GetText("DeleteRoomOption2"),
                () =>
                {
                    // Snapshot taken so entries can be removed from MeasurementsMetadata while
                    // looping.
                    var monitorAvg = _projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                        m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID).ToList();

                    // Every branch removes the measurement from the metadata and from its
                    // calculation file, so each measurement touching the room is deleted whatever
                    // its function.
                    foreach (var measurementMetadata in monitorAvg)
                    {
                        if (measurementMetadata.SourceRoomID == room.RoomID &&
                            (measurementMetadata.Function == SuppFunc.B1 ||
                             measurementMetadata.Function == SuppFunc.LF_l1))
                        {
                            _projectService.CurrentProject.MeasurementsMetadata.Remove(measurementMetadata);
                            PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject,
                                measurementMetadata);

                        }
                        else if (measurementMetadata.ReceiverRoomID == room.RoomID && (
                                     measurementMetadata.Function == SuppFunc.B2 ||
                                     measurementMetadata.Function == SuppFunc.LF_b2 ||
                                     measurementMetadata.Function == SuppFunc.L2 ||
                                     measurementMetadata.Function == SuppFunc.LF_l2 ||
                                     measurementMetadata.Function == SuppFunc.T2 ||
                                     measurementMetadata.Function == SuppFunc.LF_t2))
                        {
                            _projectService.CurrentProject.MeasurementsMetadata.Remove(measurementMetadata);
                            PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject,
                                measurementMetadata);
                        }
                        else
                        {
                            _projectService.CurrentProject.MeasurementsMetadata.Remove(measurementMetadata);
                            PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject,
                                measurementMetadata);
                        }
                    }

                    // RemoveRoom is called without a replacement room, so the repair step clears
                    // references to the deleted room and drops partitions left without rooms.
                    RemoveRoom(room);
                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                }));

            // The title is filled with the room's Description through string.Format.
            var deleteRoomOptions = new ActionSheetConfig()
            {
                Title = string.Format(GetText("DeleteRoom"), room.Description),
                Cancel = new ActionSheetOption(GetText("Cancel")),
                Options = deleteRoomOption1
            };
            // ActionSheet returns at once; the move or delete happens only in the chosen option's
            // callback.
            _userDialogs.ActionSheet(deleteRoomOptions);
        }

        /// <summary>
        /// Move room (with all connected partitions) into another room
        /// </summary>
        private void MoveRoom(Room room, Room chosenRoom)
        {
            // The background-measurement flag is only ever copied when true, so a room without it
            // never clears the flag on chosenRoom.
            if (room.RoomBckMeasuremet)
                chosenRoom.RoomBckMeasuremet = room.RoomBckMeasuremet;

            // The room is removed before partitions are re-pointed; partitions are then matched by
            // RoomID, with a missing room counted as -1.
            _projectService.CurrentProject.Rooms.Remove(room);

            var partitions = _projectService.CurrentProject.Partitions
                .Where(c => (c.SourceRoom?.RoomID ?? -1) == (room?.RoomID ?? -1) ||
                            (c.ReceiverRoom?.RoomID ?? -1) == (room?.RoomID ?? -1)).ToList();

            // Receiver is checked first, so a partition using the room on both sides only has its
            // receiver replaced.
            foreach (var partition in partitions)
            {
                if (partition.ReceiverRoom?.RoomID == room.RoomID)
                    partition.ReceiverRoom = chosenRoom;
                else if (partition.SourceRoom?.RoomID == room.RoomID)
                    partition.SourceRoom = chosenRoom;
            }

            // Re-pointing can produce partitions with the same rooms and test type. The first one
            // in list order is kept and later ones are removed; rooms are compared by reference.
            // Example: 1→3 and 1→5 of the same type, after moving room 5 into room 3, become two
            // 1→3 partitions, and the second is removed.
            var noDuplicatesList = new List<Partition>();
            var removeList = new List<Partition>();

            foreach (var partition in _projectService.CurrentProject.Partitions)
            {
                if (!noDuplicatesList.Any(p => p.SourceRoom == partition.SourceRoom &&
                                               p.ReceiverRoom == partition.ReceiverRoom &&
                                               p.TestType == partition.TestType))
                    noDuplicatesList.Add(partition);
                else
                    removeList.Add(partition);
            }

            foreach (var partition in removeList)
                _projectService.CurrentProject.Partitions.Remove(partition);

            // When the project reports no current partition, the first partition touching
            // chosenRoom becomes the current selection.
            if (_projectService.CurrentProject.CurrentPartition == null)
            {
                var setNewPartition = _projectService.CurrentProject.Partitions.First(c =>
                    (c.SourceRoom?.RoomID ?? -1) == (chosenRoom?.RoomID ?? -1) ||
                    (c.ReceiverRoom?.RoomID ?? -1) == (chosenRoom?.RoomID ?? -1));
                if (setNewPartition != null)
                    _projectService.CurrentProject.SetRoomsAndTestType(setNewPartition.SourceRoom, setNewPartition.ReceiverRoom,
                        setNewPartition.TestType);
            }

            // Save, upload, then notify Rooms, matching the order used by the other edit paths.
            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
            RaisePropertyChanged(() => Rooms);
        }

        /// <summary>
        /// Both callers in this class pass only the room, so chosenRoom is null and the repair step
        /// clears references to the removed room rather than re-pointing them.
        /// </summary>
        private void RemoveRoom(Room room, Room chosenRoom = default)
        {
            _projectService.CurrentProject.Rooms.Remove(room);

            EnsureCurrentRoomsAndPartitions(chosenRoom);

            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
            RaisePropertyChanged(() => Rooms);
            // Partitions builds a new filtered, ordered collection on each read, so it has to be
            // re-announced for views to pick up the changes.
            RaisePropertyChanged(() => Partitions);
        }

        #endregion

        #region Partition

        /// <summary>
        /// Create a new partition
        /// </summary>
        private async Task CreateNewPartitionAsync()
        {
            // ConfigureAwait(true) resumes on the captured context, so the collection changes and
            // property notifications below run there.
            var partition = await _navigationService.Navigate<PartitionSettingsViewModel, Partition, Partition>(null).ConfigureAwait(true);
            if (partition == null) return;

            // The current selection is saved before SetRoomsAndTestType switches it to the new
            // partition, so it can be restored when PlannedMeasurements is on.
            var sourceRoom = _projectService.CurrentProject.CurrentSourceRoom;
            var receiverRoom = _projectService.CurrentProject.CurrentReceiverRoom;
            var testType = _projectService.CurrentProject.CurrentTestType;

            _projectService.CurrentProject.Partitions.Add(partition);
            _projectService.CurrentProject.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType);


            //SWM 14899
            if (partition.TestType != SuppTask.Impact && _projectService.CurrentProject.AppSetup.BandwidthDelta == 1 && (_projectService.CurrentProject.AppSetup.Standard == SuppStd.CTE || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283))
            {
                // EnforceRequiredSettings is only applied when the new partition is not Impact,
                // BandwidthDelta is 1 and the standard is CTE or CTEISO16283.
                _projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard);
            }
            // The calculations file is created first. Averages are then cleared and reloaded while
            // the new partition is selected.
            _projectService.CurrentProject.CreatePartitionCalculationsFile(partition);
            _projectService.CurrentProject.Averages.Clear();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            // With planned measurements, the selection goes back to what it was before the
            // partition was added.
            if (_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                _projectService.CurrentProject.SetRoomsAndTestType(sourceRoom, receiverRoom, testType);
            RaisePropertyChanged(() => Partitions);
            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
        }

        /// <summary>
        /// Edit an existing partition
        /// </summary>
        private async Task EditPartitionAsync(Partition partition)
        {
            // As with rooms, the index is fixed before navigating so the edited partition replaces
            // the original in place; -1 means the partition is not in the project.
            var index = _projectService.CurrentProject.Partitions.IndexOf(partition);
            if (index < 0) return;

            // Captured before navigation so the pre-edit test type is kept even if the editor
            // changes this same object.
            SuppTask oldTestType = partition.TestType;
            var newPartition =
                await _navigationService.Navigate<PartitionSettingsViewModel, Partition, Partition>(partition).ConfigureAwait(false);
            if (newPartition == null) return;

            _projectService.CurrentProject.Partitions[index] = newPartition;
            _projectService.CurrentProject.SetRoomsAndTestType(newPartition.SourceRoom, newPartition.ReceiverRoom, newPartition.TestType);

            // Settings are enforced only when the type changes from Impact to another type, under
            // CTE or CTEISO16283 with BandwidthDelta 1, and no measurement exists yet for the new
            // partition's rooms and test type.
            if (oldTestType == SuppTask.Impact
                && newPartition.TestType != SuppTask.Impact
                && _projectService.CurrentProject.AppSetup.BandwidthDelta == 1
                && (_projectService.CurrentProject.AppSetup.Standard == SuppStd.CTE ||
                    _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283)

                //SWM 15169
                && !_projectService.CurrentProject.MeasurementsMetadata.Any(c=> (c?.SourceRoomID ?? -1) == (newPartition.SourceRoom?.RoomID ?? -1) && c.ReceiverRoomID == newPartition.ReceiverRoom.RoomID && c.TestType == newPartition.TestType))
            {
                _projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard);
            }

            // The extended range is switched on when the current partition's bottom frequency
            // equals 2 (if already extended) or 6 (if not), the new type is Impact, and app setup
            // enables extension. Example: bottom 6, not extended, Impact and setup on, so
            // ExtendFrequencyRange becomes true.
            if (_projectService.CurrentProject.CurrentPartition.FrequencyRange.BottomFrequency == (_projectService.CurrentProject.CurrentPartition.FrequencyRange.ExtendFrequencyRange ? 2 : 6) && newPartition.TestType == SuppTask.Impact && _projectService.CurrentProject.AppSetup.ExtendFrequencyRange)
            {
                _projectService.CurrentProject.CurrentPartition.FrequencyRange.ExtendFrequencyRange = true;
            }

            RaisePropertyChanged(() => Partitions);

            // Averages are reloaded for the updated selection before the project is saved and
            // uploaded.
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            _projectService.CurrentProject.SaveMetaData();
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
        }

        /// <summary>
        /// Delete partition with all connected measurements
        /// </summary>
        private async Task DeletePartitionAsync(Partition partition)
        {
            var project = _projectService.CurrentProject;
            if (project == null) return;

            // At least one partition that is not a background measurement must remain. Example:
            // one Impact partition plus one RoomBckMeasurement partition gives a count of 1, so
            // the deletion is refused.
            if (project.Partitions.Where(x => x.TestType != SuppTask.RoomBckMeasurement).Count() <= 1)
            {
                _userDialogs.Alert(this["DeletePartitionError"], this["Error"], this["OK"]);
                return;
            }

            // Under ISO10140 the deletion is refused unless another partition that is not Facade
            // remains.
            if (project.AppSetup.Standard == SuppStd.ISO10140 &&
                !project.Partitions.Any(x => x.TestType != SuppTask.Facade && x != partition))
            {
                _userDialogs.Alert(this["DeletePartitionISO10140"], this["Error"], this["OK"]);
                return;
            }

            if (project.AppSetup.Standard == SuppStd.ISO10140 && !project.Partitions.Any(x => x.TestType != SuppTask.Facade && x != partition))
            {
                _userDialogs.Alert(this["DeletePartitionISO10140"], this["Error"], this["OK"]);
                return;
            }

            // When measurements match the partition's room IDs (-1 for a missing room) and test
            // type, deletion needs confirmation and removes those measurements as well.
            if (_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                    m.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) &&
                    m.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) && m.TestType == partition.TestType).Count() > 0)
            {
                var partitionOptions = new List<ActionSheetOption>();

                partitionOptions.Add(new ActionSheetOption(
                    GetText("Accept"),
                    async () =>
                    {
                        // The helper also makes this partition's rooms and test type the current
                        // selection before the check below runs.
                        RemovePartitionCorrelatedMeasurements(partition);

                        if (project.CurrentPartition == partition)
                        {
                            // The earlier count check leaves at least one other partition in the
                            // list, so FirstOrDefault finds one here.
                            var newPartition =
                                project.Partitions.FirstOrDefault(p => p != partition);
                            _projectService.CurrentProject.SetRoomsAndTestType(newPartition.SourceRoom,newPartition.ReceiverRoom,newPartition.TestType);
                        }

                        project.Partitions.Remove(partition);
                        // The partition's calculations file is found by the same substring pattern
                        // used elsewhere for PartitionID.
                        project.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));

                        project.SaveMetaData();
                        _projectService.UploadProjectToSlm(project);

                        await RaisePropertyChanged(() => Partitions).ConfigureAwait(false);
                    }));

                var partitionOptionsActionSheet = new ActionSheetConfig()
                {
                    Title = string.Format(GetText("DeletePartitionMessage"), partition),
                    Cancel = new ActionSheetOption(GetText("Cancel")),
                    Options = partitionOptions
                };

                // Returns right after showing the sheet; nothing is deleted unless Accept is
                // chosen.
                _userDialogs.ActionSheet(partitionOptionsActionSheet);
                return;
            }

            // Evaluated before removal: the current selection is compared with this partition by
            // room IDs and test type, with a missing source room counted as -1.
            var thisoneIsCurrentPartition =
                (project.CurrentSourceRoom?.RoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) &&
                project.CurrentReceiverRoom.RoomID == partition.ReceiverRoom.RoomID &&
                project.CurrentTestType == partition.TestType;

            project.Partitions.Remove(partition);
            project.PartitionCalculationsFiles.RemoveWhere(
                c => c.Contains($"calculations{partition.PartitionID}.peltavel"));

            if (thisoneIsCurrentPartition)
            {
                // The earlier count check guarantees a partition remains, so First finds one.
                var newPartition = project.Partitions.First();
                project.SetRoomsAndTestType(newPartition.SourceRoom, newPartition.ReceiverRoom, newPartition.TestType);
            }

            project.SaveMetaData();
            _projectService.UploadProjectToSlm(project);
            await RaisePropertyChanged(() => Partitions)
                .ConfigureAwait(false);
        }

        #endregion

        #region Helper

        /// <summary>
        /// Repairs partitions and the current selection after rooms are removed. Dangling room
        /// references are re-pointed to chosenRoom or set to null, and partitions left without a
        /// required room are removed. Duplicates are then merged, and if the current source or
        /// receiver room is gone a new selection is chosen, creating a partition as a last resort.
        /// </summary>
        private void EnsureCurrentRoomsAndPartitions(Room chosenRoom = default)
        {
            //SWM 14923
            foreach (var partition in _projectService.CurrentProject.Partitions.Where(p =>
                         p.TestType != SuppTask.Facade && p.TestType != SuppTask.RoomBckMeasurement &&
                         !_projectService.CurrentProject.Rooms.Contains(p.SourceRoom)))
            {
                // The source becomes chosenRoom unless chosenRoom is null or is already the
                // receiver; otherwise it is set to null. Facade and background partitions are
                // skipped because they do not need a source room.
                partition.SourceRoom = ((partition.ReceiverRoom != chosenRoom) && (chosenRoom != null) ? chosenRoom : default!);
            }

            // Partitions of types that need a source but have none are deleted with their
            // calculations files. ToList lets the loop remove from the collection.
            var sourceRoom = _projectService.CurrentProject.Partitions.Where(p =>
                p.TestType != SuppTask.Facade && p.TestType != SuppTask.RoomBckMeasurement &&
                p.SourceRoom == null).ToList();
            foreach (var partition in sourceRoom)
            {
                _projectService.CurrentProject.Partitions.Remove(partition);
                _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(
                    c => c.Contains($"calculations{partition.PartitionID}.peltavel"));

                RaisePropertyChanged(() => Partitions);
            }

            // Every partition whose receiver was removed gets chosenRoom, except that it gets null
            // when chosenRoom is null or when a source-bearing partition already has chosenRoom as
            // its source. This avoids a partition from a room to itself.
            foreach (var partition in _projectService.CurrentProject.Partitions.Where(p =>
                         !_projectService.CurrentProject.Rooms.Contains(p.ReceiverRoom)))
                partition.ReceiverRoom =
                    ((partition.TestType != SuppTask.Facade && partition.TestType != SuppTask.RoomBckMeasurement &&
                      partition.SourceRoom == chosenRoom) || (chosenRoom == null)
                        ? default!
                        : chosenRoom);

            // Partitions left without a receiver are deleted, except SPC partitions.
            var receiverRoom = _projectService.CurrentProject.Partitions.Where(p =>
                p.TestType != SuppTask.SPC && p.ReceiverRoom == null).ToList();
            foreach (var partition in receiverRoom)
            {
                _projectService.CurrentProject.Partitions.Remove(partition);
                _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(
                    c => c.Contains($"calculations{partition.PartitionID}.peltavel"));

                RaisePropertyChanged(() =>Partitions);
            }

            // Keeps the first partition for each source, receiver and test type (rooms compared by
            // reference) and removes the later copies.
            var noDuplicatesList = new List<Partition>();
            var removeList = new List<Partition>();

            foreach (var partition in _projectService.CurrentProject.Partitions)
            {
                if (!noDuplicatesList.Any(p => p.SourceRoom == partition.SourceRoom &&
                                               p.ReceiverRoom == partition.ReceiverRoom &&
                                               p.TestType == partition.TestType))
                    noDuplicatesList.Add(partition);
                else
                    removeList.Add(partition);
            }

            foreach (var partition in removeList)
            {
                _projectService.CurrentProject.Partitions.Remove(partition);
                RaisePropertyChanged(() => Partitions);
            }

            // A new selection is needed when the current receiver room is gone, or when the
            // current source room is gone for a test type that uses one.
            if ((_projectService.CurrentProject.CurrentTestType != SuppTask.Facade &&
                 _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement &&
                 !_projectService.CurrentProject.Rooms.Contains(_projectService.CurrentProject.CurrentSourceRoom)) ||
                !_projectService.CurrentProject.Rooms.Contains(_projectService.CurrentProject.CurrentReceiverRoom))
            {
                // First choice: a partition whose source is the current source or chosenRoom and
                // whose receiver is the current receiver or chosenRoom. For Facade and background
                // types, the source must equal chosenRoom, which is null when none was passed.
                var setNewPartition = (_projectService.CurrentProject.CurrentTestType != SuppTask.Facade && _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement ? _projectService.CurrentProject.Partitions.FirstOrDefault(p =>
                    (p.SourceRoom == _projectService.CurrentProject.CurrentSourceRoom ||
                    p.SourceRoom == chosenRoom) &&
                    (p.ReceiverRoom == _projectService.CurrentProject.CurrentReceiverRoom ||
                    p.ReceiverRoom == chosenRoom)) :
                    _projectService.CurrentProject.Partitions.FirstOrDefault(p => p.SourceRoom == chosenRoom &&
                    (p.ReceiverRoom == _projectService.CurrentProject.CurrentReceiverRoom || p.ReceiverRoom == chosenRoom)));

                // Second choice, looser: a partition whose source is the current source or
                // chosenRoom, or whose receiver is the current receiver or chosenRoom. For Facade
                // and background types, only the receiver is checked.
                if (setNewPartition == null)
                    setNewPartition = (_projectService.CurrentProject.CurrentTestType != SuppTask.Facade && _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement && _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement ? _projectService.CurrentProject.Partitions.FirstOrDefault(p =>
                        !(p.SourceRoom != _projectService.CurrentProject.CurrentSourceRoom &&
                          p.SourceRoom != chosenRoom &&
                          p.ReceiverRoom != _projectService.CurrentProject.CurrentReceiverRoom) ||
                        p.ReceiverRoom == chosenRoom) :
                        _projectService.CurrentProject.Partitions.FirstOrDefault(p => p.ReceiverRoom == _projectService.CurrentProject.CurrentReceiverRoom ||
                        p.ReceiverRoom == chosenRoom));

                // No partition connected to currentRoom?
                if (setNewPartition == null) 
                    setNewPartition = _projectService.CurrentProject.Partitions.FirstOrDefault();

                // Still no Partition? Create a new default partition where the connection is Room 0 to Room 1
                if (setNewPartition == null)
                {
                    // Last resort; with a single room left, that room is the receiver and no
                    // source room is set.
                    var newPartition = new Partition
                    {
                        SourceRoom = _projectService.CurrentProject.CurrentTestType != SuppTask.Facade && _projectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement && _projectService.CurrentProject.Rooms.Count > 1 ? _projectService.CurrentProject.Rooms[0] : null,
                        ReceiverRoom = _projectService.CurrentProject.Rooms[_projectService.CurrentProject.Rooms.Count > 1 ? 1 : 0],
                        TestType = _projectService.CurrentProject.CurrentTestType,
                    };

                    // When the new partition has no usable frequency range (null, or
                    // BandwidthDelta 0), one is built from the app setup values; the extended
                    // range is only carried over for Impact.
                    if (newPartition.FrequencyRange == null || newPartition.FrequencyRange.BandwidthDelta == 0)
                        newPartition.FrequencyRange = new FrequencyRangeSetting(_projectService.CurrentProject.AppSetup.BottomFrequency,
                            _projectService.CurrentProject.AppSetup.BandwidthDelta,
                            _projectService.CurrentProject.AppSetup.TopFrequency,
                            newPartition.TestType == SuppTask.Impact ? _projectService.CurrentProject.AppSetup.ExtendFrequencyRange : false, _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay,
                            _projectService.CurrentProject.AppSetup.TopFrequencyDisplay,_projectService.CurrentProject.AppSetup.UseDisplayFrequencies, _projectService.CurrentProject.AppSetup.AllowDisplayFrequencies);

                    // IDs are renumbered before the calculations file is created, so the file is
                    // made after the new partition has its ID.
                    _projectService.CurrentProject.Partitions.Add(newPartition);
                    _projectService.CurrentProject.UpdatePartitionIDs();
                    _projectService.CurrentProject.CreatePartitionCalculationsFile(newPartition);
                    _projectService.CurrentProject.SaveMetaData();
                    setNewPartition = newPartition;

                    RaisePropertyChanged(() => Partitions);
                }

                // The chosen partition's rooms and test type become the project's current
                // selection.
                _projectService.CurrentProject.SetRoomsAndTestType(setNewPartition.SourceRoom, setNewPartition.ReceiverRoom, setNewPartition.TestType);
            }
        }

        /// <summary>
        /// Makes the partition's rooms and test type current, then deletes each measurement
        /// matching its room IDs (-1 for a missing room) and test type, both from the metadata and
        /// from the calculation file. This uses the same match as the check in
        /// DeletePartitionAsync.
        /// </summary>
        private void RemovePartitionCorrelatedMeasurements(Partition partition)
        {
            _projectService.CurrentProject.CurrentSourceRoom = partition.SourceRoom;
            _projectService.CurrentProject.CurrentReceiverRoom = partition.ReceiverRoom;
            _projectService.CurrentProject.CurrentTestType = partition.TestType;

            // Materialized with ToList so removing from MeasurementsMetadata does not disturb the
            // enumeration.
            var measurementsList = _projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                    m.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) &&
                    m.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) && m.TestType == partition.TestType)
                .ToList();

            foreach (var measurement in measurementsList)
            {
                _projectService.CurrentProject.MeasurementsMetadata.Remove(measurement);
                PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject, measurement);
            }
        }

        #endregion
    }
}
