/*
 * Adds and deletes rooms of the current project and keeps its partitions, measurement metadata,
 * measurements and calculation-file entries in step with the room list. Both actions open modal
 * dialogs owned by the main window and rebuild the tree with PopulateTree(true) after a change.
 * Deleting acts on the right-clicked node. A room without dependent measurements is removed at
 * once along with its partitions. Otherwise the user either moves the room's measurements to
 * another room or deletes them along with the room. All state is read from and written to
 * _projectService.CurrentProject, whose current rooms and test type may change along the way.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using Serilog;
using PRIROLOR.BuildingAcoustics.WPF.Helpers;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using DORRIBEX.Shared.Core.Ba.Services;
using static DORRIBEX.Shared.Core.Constants;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using WinForms = System.Windows.Forms;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    private void NewRoom()
    {
        // The view model comes from the MvvmCross container so its dependencies are injected; the
        // tree is refreshed only when the dialog returns true, so a cancelled or closed dialog
        // leaves it untouched.
        RoomViewModel vm = Mvx.IoCProvider.IoCConstruct<RoomViewModel>();
        RoomView view = new(vm)
        {
            Owner = MainWindow.TheMainWindow,
            ShowInTaskbar = false,
        };

        bool? res = view.ShowDialog();

        if (res is true)
        {
            PopulateTree(true);
        }
    }

    /// <summary>
    /// The ??= creates the command on first access and returns that same instance afterwards.
    /// </summary>
    public ICommand DeleteRoomCommand => _deleteRoomCommand ??= new MvxCommand(DeleteRoom);

    private void DeleteRoom()
    {
        // The minimum is two rooms when any partition has test type SrbA or SrbB. The
        // CurrentTestType check sits inside the Any lambda, so it counts only when at least one
        // partition exists.
        bool isSuppTask = _projectService.CurrentProject.Partitions.Any(x => x.TestType == SuppTask.SrbA || x.TestType == SuppTask.SrbB || _projectService.CurrentProject.CurrentTestType == SuppTask.SrbB);
        // Example: with an SrbB partition and two rooms, 2 <= 2 blocks deletion; with no such
        // partition, one room is the floor.
        if (_projectService.CurrentProject.Rooms.Count <= (isSuppTask ? 2 : 1))
        {
            EnvMessageBox.Show(GetText(isSuppTask ? "DeleteRoomError" : "DeleteOneRoomError"), GetText("DeleteRoomErrorTitle"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return;
        }


        // The room comes from the node last right-clicked in the tree; any other node type yields
        // null and the method does nothing.
        Room? room = _rightClickNode?.NodeObject as Room;
        if (room is null)
            return;

        //No measurements for room, delete it and all relevant partitions

        if (!(_projectService.CurrentProject.CurrentTestType != SuppTask.ReverberationTime && _projectService.CurrentProject.CurrentTestType != SuppTask.MTA_ReverberationTime || _projectService.CurrentProject.MeasurementsMetadata.Any(m => m.ReceiverRoomID == room.RoomID)) ||
            _projectService.CurrentProject.CurrentTestType != SuppTask.ReverberationTime && _projectService.CurrentProject.CurrentTestType != SuppTask.MTA_ReverberationTime && !_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID))
        {
            // Reached when no measurement needs the room: in ReverberationTime or
            // MTA_ReverberationTime mode, none uses it as receiver; in other modes, none uses it
            // as source or receiver. Every partition touching the room is dropped together with
            // its calculation-file entries.
            List<Partition> roomPartitions = _projectService.CurrentProject.Partitions.Where(p => p.SourceRoom?.RoomID == room.RoomID || p.ReceiverRoom?.RoomID == room.RoomID).ToList();
            foreach (Partition partition in roomPartitions)
            {
                _projectService.CurrentProject.Partitions.Remove(partition);
                // Entries are matched by the substring "calculations{PartitionID}.peltavel".
                _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
            }

            RemoveRoom(room);
            PopulateTree(true);

            return;
        }

        // From here on, measurements refer to the room, so the user chooses between moving them to
        // another room (option 1) or deleting them.
        RoomOptionSelectorViewModel vm = Mvx.IoCProvider.IoCConstruct<RoomOptionSelectorViewModel>();
        vm.Title = GetText("Delete") + " " + room.Name;
        vm.Rooms.AddRange(_projectService.CurrentProject.Rooms.Where(x => x.RoomID != room.RoomID));
        // The first remaining room is preselected; the room count check above guarantees at least
        // one other room exists.
        vm.SelectedRoom = vm.Rooms.FirstOrDefault();

        RoomOptionSelectorView view = new(vm)
        {
            Owner = MainWindow.TheMainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        bool? res = view.ShowDialog();
        if (res is not true)
            return;

        if (vm.IsOption1Selected)
        {
            Room? chosenRoom = vm.SelectedRoom;

            // Comparison is by reference; a null selection or the room itself aborts without
            // changes.
            if (chosenRoom is null || chosenRoom == room) return;

            // Any measurement whose other end is already the chosen room would end with source and
            // receiver in the same room after the move, so the move is refused.
            List<MeasurementMetadata> roomMeasurements = _projectService.CurrentProject.MeasurementsMetadata.Where(m => m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID).ToList();
            //check if already measurements exist with source or receiver in other room
            if (roomMeasurements.Any(m => m.SourceRoomID == chosenRoom.RoomID && m.ReceiverRoomID != chosenRoom.RoomID) || roomMeasurements.Any(m => m.SourceRoomID != chosenRoom.RoomID && m.ReceiverRoomID == chosenRoom.RoomID))
            {
                EnvMessageBox.Show(string.Format(GetText("MoveMeasurementSameRoomError"), room, chosenRoom), GetText("MoveMeasurementsErrorTitle"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                return;
            }

            //check if there is a partition with movingated room where oposite room is the same
            List<Partition> partitionsWithRoom = _projectService.CurrentProject.Partitions.Where(c => c.SourceRoom?.RoomID == room?.RoomID || c.ReceiverRoom?.RoomID == room?.RoomID).ToList();
            // Clones get the chosen room substituted for the deleted one. They are used only to
            // detect a clash with an existing partition on the same room pair and test type whose
            // frequency setting differs; they are never added to the project.
            List<Partition> clonedPartitions = partitionsWithRoom.Select(x => x.Clone()).ToList();
            List<Partition> partitionsWithChosenRoom = _projectService.CurrentProject.Partitions.Where(c => c.SourceRoom?.RoomID == chosenRoom?.RoomID || c.ReceiverRoom?.RoomID == chosenRoom?.RoomID).ToList();
            foreach (Partition clonedPartition in clonedPartitions)
            {
                // Rooms are compared by reference here, and the source side wins when both sides
                // are the room.
                if (clonedPartition.SourceRoom == room)
                    clonedPartition.SourceRoom = chosenRoom;
                else if (clonedPartition.ReceiverRoom == room)
                    clonedPartition.ReceiverRoom = chosenRoom;
            }

            foreach (Partition comPartition in clonedPartitions)
            {
                if (partitionsWithChosenRoom.Any(c => c.ReceiverRoom?.RoomID == comPartition.ReceiverRoom?.RoomID && c.SourceRoom?.RoomID == comPartition.SourceRoom?.RoomID && c.TestType == comPartition.TestType && !comPartition.FrequencyRange.CompareFrequencySetting(c.FrequencyRange)))
                {
                    EnvMessageBox.Show(string.Format(GetText("MoveMeasurementUnCompatible"), room, chosenRoom), GetText("MoveMeasurementsErrorTitle"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    return;
                }
            }

            foreach (MeasurementMetadata measurement in roomMeasurements)
            {
                // Metadata is linked to its Measurement by start time and serial number. The
                // null-forgiving uses below assume a match is always found.
                Measurement? meas = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == measurement.CreationTime && m.SerialNumber == measurement.SerialNo);

                // Source-side functions (adding a source and the mta ambient, impulse and source
                // noise recordings) move only the source room; receiver-side functions in the next
                // branch move only the receiver room.
                if (measurement.SourceRoomID == room.RoomID && (measurement.Function == SuppFunc.AddSource || measurement.Function == SuppFunc.AddSourceRT || measurement.Function == SuppFunc.mtaAmbientNoise || measurement.Function == SuppFunc.mtaImpulseResponse || measurement.Function == SuppFunc.mtaSourceNoise))
                {
                    measurement.SourceRoomID = chosenRoom.RoomID;
                    meas!.SourceRoom = chosenRoom;
                }
                else if (measurement.ReceiverRoomID == room.RoomID && (measurement.Function == SuppFunc.AddReceiver || measurement.Function == SuppFunc.AddReceiverRT || measurement.Function == SuppFunc.EndSource || measurement.Function == SuppFunc.EndSourceRT || measurement.Function == SuppFunc.Calibration || measurement.Function == SuppFunc.mtaBackgroundNoise))
                {
                    measurement.ReceiverRoomID = chosenRoom.RoomID;
                    meas!.ReceiverRoom = chosenRoom;
                }
                else
                {
                    // Any other function moves whichever side, or both sides, refers to the
                    // deleted room.
                    if (measurement.SourceRoomID == room.RoomID)
                    {
                        measurement.SourceRoomID = chosenRoom.RoomID;
                        meas!.SourceRoom = chosenRoom;
                    }
                    if (measurement.ReceiverRoomID == room.RoomID)
                    {
                        measurement.ReceiverRoomID = chosenRoom.RoomID;
                        meas!.ReceiverRoom = chosenRoom;
                    }
                }
            }


            // The current source and receiver selections are redirected afterwards so they do not
            // keep pointing at the removed room.
            MoveRoom(room, chosenRoom);
            if (_projectService.CurrentProject.CurrentSourceRoom == room)
                _projectService.CurrentProject.CurrentSourceRoom = chosenRoom;

            if (_projectService.CurrentProject.CurrentReceiverRoom == room)
                _projectService.CurrentProject.CurrentReceiverRoom = chosenRoom;


            // Calculated averages are reloaded so they reflect the new room assignments, except
            // for the MTA_Default test type.
            if (_projectService.CurrentProject.CurrentTestType != SuppTask.MTA_Default) PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);

            PopulateTree(true);
        }
        else
        {
            // delete all measuremnets in roomMeasurements and the room, if there are measurements in other rooms 
            List<Partition> partitionsWithTests = _projectService.CurrentProject.Partitions.Where(c => c.SourceRoom?.RoomID == room?.RoomID || c.ReceiverRoom?.RoomID == room?.RoomID).ToList();
            // Partitions are de-duplicated by their source and receiver room pair (reference
            // equality) for the confirmation text.
            List<Partition> allPartitions = [];
            foreach (Partition partition in partitionsWithTests)
            {
                if (!allPartitions.Any(p => p.SourceRoom == partition.SourceRoom && p.ReceiverRoom == partition.ReceiverRoom))
                    allPartitions.Add(partition);
            }

            // Collects the rooms on the opposite side of each affected partition; the HashSet
            // keeps each room once.
            HashSet<Room> doubleRooms = [];
            doubleRooms.AddRange(partitionsWithTests.Where(c => c.ReceiverRoom?.RoomID == room?.RoomID).Select(c => c.SourceRoom));
            doubleRooms.AddRange(partitionsWithTests.Where(c => c.SourceRoom?.RoomID == room?.RoomID).Select(c => c.ReceiverRoom));

            MessageBoxResult result = EnvMessageBox.Show(string.Format(_textProvider.GetText(string.Empty, string.Empty, "DeleteRoomClarificationMessage"), string.Join(", ", allPartitions), string.Join(", ", doubleRooms)), GetText("Warning"), MessageBoxButton.OKCancel, BKMessageBoxIcons.Warning);

            if (result == MessageBoxResult.OK)
            {
                // Nothing is deleted unless the user confirms with OK.
                List<MeasurementMetadata> roomMeasurements = _projectService.CurrentProject.MeasurementsMetadata.Where(m => m.SourceRoomID == room.RoomID || m.ReceiverRoomID == room.RoomID).ToList();

                foreach (MeasurementMetadata measurement in roomMeasurements)
                {
                    // Unlike the move branch, a missing Measurement is not checked for here.
                    Measurement meas = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == measurement.CreationTime && m.SerialNumber == measurement.SerialNo);

                    if ((measurement.SourceRoomID == room.RoomID && (measurement.Function == SuppFunc.AddSource || measurement.Function == SuppFunc.AddSourceRT)) ||
                        (measurement.ReceiverRoomID == room.RoomID && (measurement.Function == SuppFunc.AddReceiver || measurement.Function == SuppFunc.AddReceiverRT || measurement.Function == SuppFunc.EndSource || measurement.Function == SuppFunc.EndSourceRT || measurement.Function == SuppFunc.Calibration || measurement.Function == SuppFunc.mtaBackgroundNoise)))
                    {
                        // A measurement is deleted when it was recorded in this room as a source
                        // addition or as a receiver-side function. The calculation-file call
                        // receives only the project and the metadata, so the project's current
                        // rooms and test type are set to this measurement's values first.
                        _projectService.CurrentProject.MeasurementsMetadata.Remove(measurement);
                        _projectService.CurrentProject.CurrentSourceRoom = meas.SourceRoom;
                        _projectService.CurrentProject.CurrentReceiverRoom = meas.ReceiverRoom;
                        _projectService.CurrentProject.CurrentTestType = meas.TestType;

                        PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject, measurement);

                        // The measurement's folder on disk is deleted before the object leaves the
                        // Measurements list.
                        SaveAndLoad.DeleteDirectory(meas.MeasurementFolder);
                        _projectService.CurrentProject.Measurements.Remove(meas);
                    }
                    else
                    {
                        // Other measurements are deleted only when a partition exists for the
                        // measurement's source and receiver room pair; without one, the metadata
                        // and the measurement stay in the project.
                        Partition p = _projectService.CurrentProject.Partitions.FirstOrDefault(c => c.ReceiverRoom?.RoomID == meas.ReceiverRoom?.RoomID && c.SourceRoom?.RoomID == meas.SourceRoom?.RoomID);
                        if (p is not null)
                        {
                            _projectService.CurrentProject.MeasurementsMetadata.Remove(measurement);
                            _projectService.CurrentProject.CurrentSourceRoom = meas.SourceRoom;
                            _projectService.CurrentProject.CurrentReceiverRoom = meas.ReceiverRoom;
                            _projectService.CurrentProject.CurrentTestType = meas.TestType;

                            PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject, measurement);

                            SaveAndLoad.DeleteDirectory(meas.MeasurementFolder);
                            _projectService.CurrentProject.Measurements.Remove(meas);
                        }
                    }
                }
                // Averages are reloaded after the room is gone, here regardless of test type, and
                // the tree is rebuilt last.
                RemoveRoom(room);
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                PopulateTree(true);
            }
        }
    }
}
