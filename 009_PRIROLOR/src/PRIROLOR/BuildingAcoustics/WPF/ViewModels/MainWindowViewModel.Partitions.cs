/*
 * Edits the project's partitions, each a pairing of source room, receiver room and test type, and
 * decides what may be pasted or dragged onto them. When a room goes away, its partitions are
 * either repointed to a chosen room or dropped. Duplicates with the same rooms and test type are
 * then removed. Any calculation file whose name holds the partition ID is discarded along with its
 * partition. Deleting a partition also deletes its measurements, and a new partition comes from a
 * modal dialog before IDs are renumbered and metadata saved. All methods work on
 * `_projectService.CurrentProject` and usually end by rebuilding the tree with `PopulateTree`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using Path = System.IO.Path;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
	internal partial class MainWindowViewModel : MvxViewModel
	{
		/// <summary>
		/// Funktion som kallas på om ett rum tas bort i baservisen
		/// </summary>
		private void MoveRoom(Room room, Room chosenRoom)
		{
			_projectService.CurrentProject.Rooms.Remove(room);

			// Partitions are matched by RoomID rather than by reference, with -1 standing in for a
			// missing room on either side; the list is materialised before any room on it is
			// reassigned.
			var roomPartitions = _projectService.CurrentProject.Partitions.Where(c =>
				(c.SourceRoom?.RoomID ?? -1) == (room?.RoomID ?? -1) || (c.ReceiverRoom?.RoomID ?? -1) == (room?.RoomID ?? -1)).ToList();

			// A flag is only ever copied when true, so a true flag already on the chosen room is
			// never cleared by a false one.
			if (room.RoomBckMeasuremet)
			{
				chosenRoom.RoomBckMeasuremet = room.RoomBckMeasuremet;
			}

			if (room.RoomSPCMeasurement)
			{
				chosenRoom.RoomSPCMeasurement = room.RoomSPCMeasurement;
			}
			
			// Set partition rooms to chosen room
			foreach (var partition in roomPartitions)
			{
				// The receiver side is checked first, so a partition whose two ends both matched
				// the removed room gets only its ReceiverRoom replaced.
				if (partition.ReceiverRoom?.RoomID == room.RoomID)
					partition.ReceiverRoom = chosenRoom;
				else if (partition.SourceRoom?.RoomID == room.RoomID)
					partition.SourceRoom = chosenRoom;
			}

			// Remove duplicate partitions
			var distinctPartitions = new List<Partition>();
			// Repointing can create duplicates; for example, with A→B and C→B both airborne,
			// moving C into A yields two A→B airborne partitions, and the later one in list order
			// is collected here while the first is kept.
			var partitionsToRemove = new List<Partition>();
			foreach (var partition in _projectService.CurrentProject.Partitions)
			{
				// Rooms are compared with ==, after the loop above has made repointed partitions
				// share the same chosenRoom object.
				if (distinctPartitions.Any(p => p.SourceRoom == partition.SourceRoom && p.ReceiverRoom == partition.ReceiverRoom && p.TestType == partition.TestType))
					partitionsToRemove.Add(partition);
				else
					distinctPartitions.Add(partition);
			}

			foreach (var partition in partitionsToRemove)
			{
				// Removal happens in a second loop because removing inside the loop above would
				// change the collection being enumerated.
				_projectService.CurrentProject.Partitions.Remove(partition);
				// Calculation files are matched by a substring on the partition ID, for example
				// "calculations3.peltavel" for PartitionID 3.
				_projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
			}
			
			// MoveRoom saves metadata but leaves rebuilding the tree to its caller.
			_projectService.CurrentProject.SaveMetaData();
		}

		/// <summary>
		/// The command is built on first access and cached in its backing field.
		/// </summary>
		public ICommand DeletePartitionCommand => _deletePartitionCommand ??= new MvxCommand(DeletePartition);

		/// <summary>
		/// Font som kallas på om en partition tas bort i baservisen
		/// </summary>
		private void DeletePartition()
		{
			// The command acts on the right-clicked node, not on SelectedNode, and does nothing
			// unless that node holds a Partition.
			var node = (_rightClickNode?.NodeObject);
			if (node is Partition partition)
			{
				if (EnvMessageBox.Show(string.Format(GetText("DeletePartitionMessage"), _rightClickNode.Title),
					GetText("Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning) == MessageBoxResult.Yes)
				{
					// Measurements are removed while the partition is still in the project, before
					// the partition itself and its calculation file entries go.
					RemovePartitionCorrelatedMeasurements(partition);
					//remove partition from project
					_projectService.CurrentProject.Partitions.Remove(partition);
					_projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
					PopulateTree();
				}
			}
		}

		private void RemovePartitionCorrelatedMeasurements(Partition partition)
		{
			// remove measurements
			_projectService.CurrentProject.CurrentSourceRoom = partition.SourceRoom;
			// These lines make the partition being deleted the project's current selection, and it
			// is left set when the method returns.
			_projectService.CurrentProject.CurrentReceiverRoom = partition.ReceiverRoom;
			_projectService.CurrentProject.CurrentTestType = partition.TestType;
			var measMetadatas = _projectService.CurrentProject.MeasurementsMetadata.Where(c => c.IsUsed(partition)).ToList(); ;
			foreach (var measMetadata in measMetadatas)
			{
				// The measurement is looked up by start time and serial number before its metadata
				// entry is removed, since those fields come from that entry.
				var measurement = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == measMetadata.CreationTime && m.SerialNumber == measMetadata.SerialNo);
				_projectService.CurrentProject.MeasurementsMetadata.Remove(measMetadata);
				//remove measurement from calculations file
				PELTAVELStorageService.RemoveMeasurementFromCalculationFile(_projectService.CurrentProject, measMetadata);

				// Metadata and the calculation file entry are removed for every match, but the
				// folder and the measurement object only when a measurement with a folder was
				// found.
				if (measurement != null && measurement.MeasurementFolder != null)
				{
					SaveAndLoadSLM.DeleteDirectory(measurement.MeasurementFolder);
					_projectService.CurrentProject.Measurements.Remove(measurement);
				}
			}
		}

		public ICommand PastePartitionCommand
		{
			get
			{
				return _pastePartitionCommand ??= new CommandHandler(() =>
				{
					var measurements = CopyPasteHelper.MeasurementListFromClipBoard;
					// A measurement list from a different settings file is imported as a batch; a
					// list from this same project, or no list, falls through to single-measurement
					// paste.
					if (!string.IsNullOrEmpty(measurements) && !CopyPasteHelper.SourceEqualsDestination(measurements, ProjectService.CurrentProject.SettingsFile))
					{
						CreateImportMeasurementsTask(measurements);
					}
					else
					{
						var measMetadata = CopyPasteHelper.MeasurementFromClipBoard;
						// An Included measurement may not go onto an Impact partition; the method
						// returns early and leaves the clipboard as it is.
						if (measMetadata is not null &&
							SelectedNode.NodeObject is Partition {TestType: SuppTask.Impact} &&
							measMetadata.Function == SuppFunc.Included)
						{
							return;
						}
						
						// Other single pastes are handed to LevelsViewModel with the right-clicked
						// node, and the clipboard is cleared afterwards.
						LevelsViewModel.CanPasteMeas = true;
						LevelsViewModel.PastePositionCommand?.Execute(_rightClickNode);
						Clipboard.Clear();
					}
				}, true);
			}
		}

		public ICommand CopyMeasurementsCommand => _copyMeasurementsCommand ??= new CommandHandler(() =>
				{
					// Only room and partition nodes can be copied from.
					if (_rightClickNode != null && (_rightClickNode.Type == NodeType.Room || _rightClickNode.Type == NodeType.Partition))
						CopyPasteHelper.CopyMeasurementsStringToClipboard(GetMeasurementsString(_rightClickNode));
				},
				_projectService.CurrentProject?.Measurements.Any() ?? false);

		/// <summary>
		/// All three commands share NewPartition and differ only in the test type the dialog starts
		/// with.
		/// </summary>
		public ICommand NewPartitionCommandAirborne => _newPartitionCommandAirborne ??= new MvxCommand(() => NewPartition(SuppTask.Airborne));

		public ICommand NewPartitionCommandImpact => _newPartitionCommandImpact ??= new MvxCommand(() => NewPartition(SuppTask.Impact));

		public ICommand NewPartitionCommandFacade => _newPartitionCommandFacade ??= new MvxCommand(() => NewPartition(SuppTask.Facade));

		private void NewPartition(SuppTask defaultTask)
		{
			// A Facade partition is refused under ISO10140 without opening the dialog.
			if (defaultTask == SuppTask.Facade && ProjectService.CurrentProject.AppSetup.Standard == SuppStd.ISO10140)
			{
				EnvMessageBox.Show(GetText("NotPossibleISO10140"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
			}
			else
			{
				var partitionViewModel = Mvx.IoCProvider.IoCConstruct<PartitionViewModel>();
				// The dialog's test type is preset through its localised display text, not the
				// enum value.
				partitionViewModel.SelectedTestType = GetText(defaultTask.ToString());
				var partitionView = new PartitionView(partitionViewModel)
				{
					Owner = MainWindow.TheMainWindow,
					ShowInTaskbar = false,
				};
				var result = partitionView.ShowDialog();
				// A null or false dialog result means the user cancelled, and the project is not
				// changed.
				if (result.HasValue && result.Value)
				{
					// Every frequency setting is copied from the app setup, except the extended
					// range, which only Impact partitions can have; all other types get false.
					partitionViewModel.Partition.FrequencyRange =
						new FrequencyRangeSetting(_projectService.CurrentProject.AppSetup.BottomFrequency,
							_projectService.CurrentProject.AppSetup.BandwidthDelta,
							_projectService.CurrentProject.AppSetup.TopFrequency,
							partitionViewModel.Partition.TestType == SuppTask.Impact ? _projectService.CurrentProject.AppSetup.ExtendFrequencyRange : false,
							_projectService.CurrentProject.AppSetup.BottomFrequencyDisplay,
							_projectService.CurrentProject.AppSetup.TopFrequencyDisplay,
							_projectService.CurrentProject.AppSetup.UseDisplayFrequencies,
							_projectService.CurrentProject.AppSetup.AllowDisplayFrequencies);

					// This test uses the command's default task, while the frequency range above
					// uses the test type chosen in the dialog.
					if (_projectService.CurrentProject.AppSetup.BandwidthDelta == 1 &&
					    _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO16283 &&
					    defaultTask != SuppTask.Impact)
						_projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard, partitionViewModel.Partition, false);

					_projectService.CurrentProject.Partitions.Add(partitionViewModel.Partition);
					// IDs are renumbered before the calculation file is created, so the file is
					// created after the new partition's ID is assigned.
					_projectService.CurrentProject.UpdatePartitionIDs();
					_projectService.CurrentProject.CreatePartitionCalculationsFile(partitionViewModel.Partition);
					_projectService.CurrentProject.SaveMetaData();
					PopulateTree(false);
				}
			}
		}

		/// <summary>
		/// Funktion som kallas på om ett rum tas bort i baservisen
		/// </summary>
		private void RemoveRoom(Room room, Room chosenRoom = null)
		{
			_projectService.CurrentProject.Rooms.Remove(room);
			// Partitions are repaired against the room list as it stands after the removal.
			EnsureCurrentRoomsAndPartitions(chosenRoom);
			_projectService.CurrentProject.SaveMetaData();
		}

		private void EnsureCurrentRoomsAndPartitions(Room chosenRoom = null)
		{
			// Facade and ImpactMobile partitions are excluded here; for the others, a missing
			// source becomes chosenRoom, or null when chosenRoom is null or already the receiver.
			foreach (var partition in _projectService.CurrentProject.Partitions.Where(p =>
				         p.TestType != SuppTask.Facade && p.TestType != SuppTask.ImpactMobile && !_projectService.CurrentProject.Rooms.Contains(p.SourceRoom)))
			{
				// For example, deleting R1 with R2 chosen turns R1→R2 into a partition with no
				// source room, because R2 is already its receiver; the step below then drops it.
				partition.SourceRoom = chosenRoom != partition.ReceiverRoom ? chosenRoom : null;
			}

			// Partitions left without a source are dropped, again sparing Facade and ImpactMobile.
			var partitionsToRemove = _projectService.CurrentProject.Partitions
				.Where(p => p.TestType != SuppTask.ImpactMobile && p.TestType != SuppTask.Facade && p.SourceRoom == null).ToList();
			foreach (var partition in partitionsToRemove)
			{
				_projectService.CurrentProject.Partitions.Remove(partition);
				_projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
			}

			// Reverberation partitions are skipped; for ordinary types, a missing receiver becomes
			// null when chosenRoom equals the source, while Facade and ImpactMobile always take
			// chosenRoom.
			foreach (var partition in _projectService.CurrentProject.Partitions.Where(p =>
				         p.TestType != SuppTask.Reverberation && !_projectService.CurrentProject.Rooms.Contains(p.ReceiverRoom)))
			{
				partition.ReceiverRoom = partition.TestType != SuppTask.Facade &&
				                         partition.TestType != SuppTask.ImpactMobile &&
				                         chosenRoom == partition.SourceRoom
					? null
					: chosenRoom;
			}

			// Partitions still without a receiver are dropped, except Reverberation partitions.
			partitionsToRemove = _projectService.CurrentProject.Partitions
				.Where(p => p.TestType != SuppTask.Reverberation && p.ReceiverRoom == null).ToList();
			foreach (var partition in partitionsToRemove)
			{
				_projectService.CurrentProject.Partitions.Remove(partition);
				_projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
			}
			
			
			// Remove duplicate partitions
			var distinctPartitions = new List<Partition>();
			var duplicatePartitions = new List<Partition>();
			// The first partition of each source, receiver and test type triple is kept; later
			// ones are removed along with their calculation files.
			foreach (var partition in _projectService.CurrentProject.Partitions)
			{
				if (distinctPartitions.Any(p => p.SourceRoom == partition.SourceRoom && p.ReceiverRoom == partition.ReceiverRoom && p.TestType == partition.TestType))
					duplicatePartitions.Add(partition);
				else
					distinctPartitions.Add(partition);
			}
			
			foreach (var partition in duplicatePartitions)
			{
				_projectService.CurrentProject.Partitions.Remove(partition);
				_projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
			}

			//make sure that CurrentPartition is still an existing partition, new if currently chosen room was erased
			if (_projectService.CurrentProject.CurrentPartition == null)
			{
				// When no current partition resolves, the first remaining partition becomes
				// current; with no partitions left, the current selection is not changed.
				var firstPartition = _projectService.CurrentProject.Partitions.FirstOrDefault();
				if (firstPartition != null)
				{
					_projectService.CurrentProject.CurrentSourceRoom = firstPartition.SourceRoom;
					_projectService.CurrentProject.CurrentReceiverRoom = firstPartition.ReceiverRoom;
					_projectService.CurrentProject.CurrentTestType = firstPartition.TestType;
				}
			}

			PopulateTree();
		}

		public ICommand TaskAreaDragOverCommand => _taskAreaDragOverCommand ??= new MvxCommand<DragEventArgs>(OnDragOver);

		private void OnDragOver(DragEventArgs e)
		{
			// The drag effect follows a fixed precedence: a measurement file list first, then
			// annotations, then single measurements, annotations or files dropped on a partition
			// or annotation area.
			var node = CopyPasteHelper.NodeFromDragEventArgs(e);
			var isAnnotationContainer = CopyPasteHelper.IsDragEventToAnnotations(e);

			if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementsFileCopyFormat))
			{
				var measurements = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementsFileCopyFormat)!;
				// A file list from this project's own settings file is refused.
				e.Effects = CopyPasteHelper.SourceEqualsDestination(measurements, _projectService.CurrentProject.SettingsFile)
					? DragDropEffects.None
					: DragDropEffects.Copy;
			}
			else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat) ||
			         e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCutFormat))
			{
				// The copy format is checked first; only when it holds nothing is the cut format
				// read, which gives Move.
				var annotations = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
				if (annotations == null)
				{
					annotations = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCutFormat);
					if (annotations == null)
					{
						e.Effects = DragDropEffects.None;
						// Both early returns skip setting e.Handled.
						return;
					}

					e.Effects = DragDropEffects.Move;
					return;
				}

				e.Effects = DragDropEffects.Copy;
			}
			else if ((node != null && node.Type == NodeType.Partition || isAnnotationContainer) && CanDrop(e))
			{
				// This branch is reached when the target is a partition node or an annotation area
				// and CanDrop passes; for a same-project measurement, Move is given only when the
				// node exists and allows dropping.
				if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
				{
					var measurements = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat)!;
					var measMetadata = CopyPasteHelper.MeasurementFromString(measurements);

					if (measMetadata.Function == SuppFunc.Included &&
					    node?.NodeObject is Partition { TestType: SuppTask.Impact })
					{
						e.Effects = DragDropEffects.None;
					}
					else if (!CopyPasteHelper.SourceEqualsDestination(measMetadata, _projectService.CurrentProject.SettingsFile))
					{
						// A measurement from another project is refused when one with the same
						// creation time and serial number is already in this project.
						if (_projectService.CurrentProject.MeasurementsMetadata.Any(x => x.CreationTime == measMetadata.CreationTime && x.SerialNo == measMetadata.SerialNo))
							e.Effects = DragDropEffects.None;
						else
							e.Effects = DragDropEffects.Copy;
					}
					else
						e.Effects = node != null && node.CanDrop ? DragDropEffects.Move : DragDropEffects.None;
				}
				else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
				{
					e.Effects = DragDropEffects.Copy;
				}
				else if (e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					// The return value is discarded, and this branch sets no effect itself.
					CopyPasteService.CheckForFileDrops(e);
				}
			}
			else
				e.Effects = DragDropEffects.None;

			e.Handled = true;
		}

		private bool CanDrop(DragEventArgs e)
		{
			if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
			{
				var measurements = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat)!;
				var apart = measurements.Split(new[] { CopyPasteHelper.Delimiter }, StringSplitOptions.None);
				// The dragged measurement text must split into at least five fields; for example,
				// four delimiters give five fields and pass.
				return apart.Length >= 5;
			}

			if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
			{
				var annotationData = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat)!;
				var annotationCmf = CopyPasteHelper.MeasurementFromString(annotationData);
				// An annotation can be dropped only when the extension of its first file path maps
				// to an image type.
				return GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(annotationCmf.FilePaths.FirstOrDefault())) == AnnotationType.Image;
			}

			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				return CopyPasteService.CheckForFileDrops(e);
			}

			// Any other data format cannot be dropped.
			return false;
		}

		private void PastedMeasurementToProject(object sender, EventArgs e)
		{
			// After a paste, a selected partition's rooms and test type become the project's
			// current ones.
			if (SelectedNode.NodeObject is Partition partition)
				ProjectService.CurrentProject.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType, false);
			
			// The empty-data view is shown only when the project has no measurements left.
			ShowEmptyDataView = !_projectService.CurrentProject.Measurements.Any();

			PopulateMeasurements(true);
		}
	}
}
