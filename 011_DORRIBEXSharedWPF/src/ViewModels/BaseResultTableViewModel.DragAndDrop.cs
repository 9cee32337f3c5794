/*
 * Provides copy/paste and drag-and-drop of measurements and annotations in the result table.
 * Drag-over resolves the grid row or tree node under the cursor and shows Copy (with Ctrl), Move
 * or None, based on CanPasteAnnotation. Drop does not paste directly: it writes the dragged
 * payload, or one payload per supported file, onto the system clipboard and runs
 * PastePositionCommand, so drops go through the same command as Ctrl+V. TryPasteAnnotation reads
 * that clipboard and sets _dropEventHandeled, which Drop copies into e.Handled and then resets.
 * MovePositionToPartition and MovePositionToFunction reassign a measurement to another partition
 * or function at the next free position and then refresh averages, plots and the project.
 */
using DevExpress.Mvvm.Native;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        #region Methods

        #region Copy / Paste

        /// <summary>
        /// Decides whether a copied measurement may be pasted on a target. A table position accepts
        /// it when the target is a real measurement and either the source is a project image or the
        /// function or location differs. Any other non-null target takes the partition branch. That
        /// branch searches for a partition whose test type and source and receiver room IDs match
        /// the source measurement, with a missing room counted as -1. It returns true only when
        /// that partition exists and is not the current partition.
        /// </summary>
        protected bool CanPasteAnnotation(MeasurementMetadata? sourceMeasurement, object? destinationOverviewPosition)
        {
            // With no source metadata or no target there is nothing to compare, so pasting is
            // refused.
            if (sourceMeasurement == null || destinationOverviewPosition == null) return false;

            SuppFunc movingMeasurementFunction = sourceMeasurement.Function;

            // Only a table row mapped to a position model reaches this branch; the destination
            // object itself is not inspected in the partition branch below.
            if (destinationOverviewPosition is OverviewPositionModel overviewPositionModel)
            {
                // disable paste to NM
                if (overviewPositionModel.Measurement.MeasurementNumber == -1)
                    return false;
                // Project images skip the function and location checks that follow.
                if (sourceMeasurement.AdditionalInformation == "Project Image")
                    return true; // always allow project image (as previously)
                // pasting into another function is always possible
                if (overviewPositionModel.Function != movingMeasurementFunction)
                    return true;
                // From here on the source and target share one function. Example: a velocity
                // difference level from position 2 dropped on position 2 gives false, and on
                // position 3 gives true. For FF and Rw a differing source number is enough, even
                // at the same position.
                return movingMeasurementFunction switch
                {
                    // In the case of DD the source and receiver are the same room – unlike Rw … Rw’, the individual location needs to be checked
                    SuppFunc.VelocityDifferenceLevel => sourceMeasurement.Position != overviewPositionModel.Measurement.Position,
                    // Recheck both source and position for FF, Rw, Rw'
                    SuppFunc.FlankingTransmissionLoss or SuppFunc.WeightedSoundReductionIndex or SuppFunc.WeightedSoundReductionIndexAll
                        => sourceMeasurement.SourceNumber != overviewPositionModel.Measurement.SourceNumber || sourceMeasurement.Position != overviewPositionModel.Measurement.Position,
                    // other functions cannot be pasted into their own function
                    _ => false,
                };
            }
            else
            {
                //if Partition is clicked
                //ignore by copy outside of current test type or drop files
                Partition? partition = ProjectService.CurrentProject.Partitions.FirstOrDefault(x =>
                x.TestType == sourceMeasurement.TestType &&
                (x.SourceRoom?.RoomID ?? -1) == sourceMeasurement.SourceRoomID &&
                (x.ReceiverRoom?.RoomID ?? -1) == sourceMeasurement.ReceiverRoomID);
                //partition is not in current project (outside of current test types)
                if (partition == null) return false;
                //clicked on another partition (but of same test type)
                if (partition.PartitionID != ProjectService.CurrentProject.CurrentPartition.PartitionID) return true;
                //else
                return false;
            }
        }


        /// <summary>
        /// This is triggert when pasting with CTRL+V
        /// </summary>
        public ICommand? PastePositionCommand => _pastePositionCommand ??= new MvxAsyncCommand<object?>(Paste, IsSelectionCopyable);

        /// <summary>
        /// If the pasting of the annotation or measurement is not possible, an error message should be returned.
        /// </summary>
        /// <param name="obj">Position where the paste should be performed</param>
        private void TryPasteAnnotation(object? obj)
        {
            // A partition target with copy-format data takes the whole annotation through
            // CopyAnnotationCommand, without choosing a row.
            if (obj is Partition && Clipboard.ContainsData(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                // Null means the clipboard content could not be read as measurement metadata, and
                // the paste is dropped silently.
                MeasurementMetadata? meta = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCopyFormat);
                if (meta == null) return;
                _copyPasteService.CopyAnnotationCommand.Execute(meta);
            }
            else
            {
                // Otherwise the target is resolved to a table row; -1 marks "no row found".
                int index = -1;
                // With no target given, as with Ctrl+V, the currently selected row is used.
                obj ??= DataTable.DefaultView[SelectedRowIndex];
                // RowObjects pairs each DataRow with its position or average model; the index is
                // looked up by row identity.
                if (obj is DataRowView targetRowView) index = RowObjects.IndexOf<KeyValuePair<DataRow, object>>(p => p.Key == targetRowView.Row);
                if (index < 0) return;
                // Only position rows accept annotations; average rows and unmatched rows end the
                // paste here.
                object? targetPosition = RowObjects.ElementAtOrDefault(index).Value;
                if (targetPosition is not OverviewPositionModel overviewPositionModel) return;

                //disable paste to NM
                if (overviewPositionModel.Measurement.MeasurementNumber == -1)
                {
                    // Pasting onto a row with measurement number -1 does nothing, but the drop is
                    // still flagged as handled so Drop consumes the event.
                    _dropEventHandeled = true;
                }
                else
                {
                    //by default, paste by action both
                    string key = Keyboard.Modifiers == ModifierKeys.Control ? CopyPasteHelper.BaseAnnotationCopyFormat : CopyPasteHelper.BaseAnnotationCutFormat;

                    //check, is current clipboard all still data?
                    MeasurementMetadata? meta = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCopyFormat);
                    // Parsed copy-format metadata takes priority over cut-format metadata.
                    if (meta != null) key = CopyPasteHelper.BaseAnnotationCopyFormat;
                    if (meta == null)
                    {
                        // The cut format is tried only when the copy format gave no metadata.
                        meta = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCutFormat);
                        if (meta != null) key = CopyPasteHelper.BaseAnnotationCutFormat;
                    }

                    // no old clipboard data -> maybe the user wants to paste new one
                    if (meta == null)
                    {
                        // When neither format parses as metadata, the raw clipboard object is
                        // passed on as text, copy format first and then cut format.
                        object? clipboardData = Clipboard.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                        if (clipboardData != null)
                        {
                            _copyPasteService.PasteAnnotationsToMeasurement(clipboardData.ToString(), overviewPositionModel.Measurement, CopyPasteHelper.BaseAnnotationCopyFormat);
                            _dropEventHandeled = true;
                        }
                        else
                        {
                            clipboardData = Clipboard.GetData(CopyPasteHelper.BaseAnnotationCutFormat);
                            // Nothing usable in either format: the event stays unhandled.
                            if (clipboardData == null) return;
                            _copyPasteService.PasteAnnotationsToMeasurement(clipboardData.ToString(), overviewPositionModel.Measurement, CopyPasteHelper.BaseAnnotationCutFormat);
                            _dropEventHandeled = true;
                        }
                    }
                    else
                    {
                        // old clipboard data = drag & drop into possition, handle it independent on keymodifier
                        if (!CopyPasteHelper.SourceEqualsDestination(meta, ProjectService.CurrentProject.SettingsFile))
                            key = CopyPasteHelper.BaseAnnotationCopyFormat;
                        // Metadata from another settings file is always pasted as a copy, so a cut
                        // from a different project does not remove its source. Metadata from the
                        // same file keeps the format it was read from.
                        _copyPasteService.PasteAnnotationsToMeasurement(meta, overviewPositionModel.Measurement, key);
                        _dropEventHandeled = true;
                    }
                }
            }
        }

        #region Column selection by arrow keys

        /// <summary>
        /// Moves the keyboard cell selection to the clicked column while keeping the current row.
        /// </summary>
        public virtual void DataGridColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Clicks on anything other than a column header are ignored.
            if (e?.Source is not DataGridColumnHeader clickedHeader) return;
            // Falls back to row 0 when the current cell is not a data row, for example before any
            // cell has been focused.
            SelectedRowIndex = DataGrid.CurrentCell.Item is DataRowView item ? DataTable.Rows.IndexOf(item.Row) : 0;
            // Header display indices count the leading non-value columns; subtracting
            // FirstValueColumn gives the value column index. Example: FirstValueColumn 2 and
            // DisplayIndex 5 give value column 3.
            UpdateSelectedCell(clickedHeader.DisplayIndex - FirstValueColumn, SelectedView);
        }

        #endregion

        /// <summary>
        /// Created once on first access and reused afterwards.
        /// </summary>
        public ICommand? MeasDragOverCommand => _measDragOverCommand ??= new MvxCommand<DragEventArgs>(MeasurementDragOver);

        /// <summary>
        /// Drop Event triggert columns/position, where drop is allowed to show
        /// </summary>
        /// <param name="e"></param>
        private void MeasurementDragOver(DragEventArgs? e)
        {
            // Sets the drop effect shown while dragging: Copy with Ctrl, Move without it, None
            // where pasting is not allowed.
            if (e == null) return;
            // Marked handled so the default drag-over handling does not override the effect set
            // here.
            e.Handled = true;

            // get relevant datarow
            object? position = null;

            //if drop on specific position
            try
            {
                // A hit on a grid cell resolves to the model stored in RowObjects for that row;
                // any other hit is tried as a tree node.
                if (e.Source is FrameworkElement element
                    && element.DataContext is DataRowView dataView && RowObjects.ContainsKey(dataView.Row))
                {
                    // position becomes the model object (position, average or other), unlike Drop,
                    // which keeps the DataRowView.
                    position = RowObjects[dataView.Row];
                }
                //if drop on node
                else
                {
                    // Tree nodes carry their own target object, for example a partition.
                    TreeViewNode? node = CopyPasteHelper.NodeFromDragEventArgs(e);
                    if (node != null) position = node.NodeObject;
                }
            }
            catch (Exception)
            {
                // cancel copy process
                e.Effects = DragDropEffects.None;
                // Any failure while resolving the target blocks the drop instead of letting the
                // exception escape during dragging.
                return;
            }

            // no drop possible on NM
            if (position is OverviewPositionModel model && model.Measurement.MeasurementNumber == -1)
            {
                // Rows with measurement number -1 never accept drops.
                e.Effects = DragDropEffects.None;
                return;
            }

            // Only the annotation copy format and file drops can show a Copy or Move effect here.
            // Any other data, including the cut and measurement formats, gets None.
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                //check if the copied data can be inserted on this position
                string? serializedCopy = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                // Payload present but empty: blocked.
                if (serializedCopy == null)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                // A drag over empty space ends the evaluation here.
                if (position == null)
                {
                    e.Effects |= DragDropEffects.None;
                    return;
                }
                // Turns the dragged text back into metadata so the source function and location
                // can be checked against the target.
                MeasurementMetadata? originalMov = CopyPasteHelper.MeasurementFromString(serializedCopy);
                if (originalMov == null) //<-compatibility, if one of the user created the annotation copy before this change
                {
                    // Text that does not parse as metadata falls back to the single-argument
                    // check, which looks only at the target.
                    e.Effects = CanPasteAnnotation(position) ? (Keyboard.Modifiers == ModifierKeys.Control ?
                            DragDropEffects.Copy : DragDropEffects.Move) : DragDropEffects.None;
                }
                else
                {
                    // Effect example: an allowed target with Ctrl held shows Copy, without Ctrl
                    // shows Move; a refused target always shows None.
                    e.Effects = CanPasteAnnotation(originalMov, position) ? (Keyboard.Modifiers == ModifierKeys.Control ?
                            DragDropEffects.Copy : DragDropEffects.Move) : DragDropEffects.None;
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                //catch but ignore global dropping without dropping on the datatable
                if (!CopyPasteService.CheckForFileDrops(e)) return;
                //check for valid file inside
                e.Effects = CanPasteAnnotation(position) ? (Keyboard.Modifiers == ModifierKeys.Control ?
                        DragDropEffects.Copy : DragDropEffects.Move) : DragDropEffects.None;
            }
            else e.Effects = DragDropEffects.None;
        }

        #region Drag and drop

        /// <summary>
        /// Created once on first access and reused afterwards.
        /// </summary>
        public ICommand? DropCommand => _dropCommand ??= new MvxCommand<DragEventArgs>(Drop);

        /// <summary>
        /// Carries out a drop by putting its data on the system clipboard and running the paste
        /// command with the drop target. Files are pasted one by one; other payloads are pasted
        /// once.
        /// </summary>
        private void Drop(DragEventArgs e)
        {
            // position stays null when the drop lands neither on a table row nor on a tree node.
            if (e == null) return;
            object? position = null;

            //if drop on specific position
            if (e.Source is FrameworkElement element)
            {
                // The DataRowView itself is kept, not its RowObjects model, because
                // TryPasteAnnotation looks the row up in RowObjects again.
                if (element.DataContext is DataRowView dataView && RowObjects.ContainsKey(dataView.Row))
                    position = dataView;
                //if drop on nodenode
                else
                {
                    // Elements that are not table rows, such as tree items, are resolved through
                    // the tree node under the drag.
                    TreeViewNode? node = CopyPasteHelper.NodeFromDragEventArgs(e);
                    if (node != null) position = node.NodeObject;
                }
            }
            //if drop on node
            else
            {
                // Drop sources that are not framework elements are resolved the same way.
                TreeViewNode? node = CopyPasteHelper.NodeFromDragEventArgs(e);
                if (node != null) position = node.NodeObject;
            }

            //object to extract data from drop
            string? toClipboard = string.Empty;
            // The clipboard format is kept alongside the text so the payload is put back under the
            // same format.
            string? clipboardKind = string.Empty;
            // Formats are checked in order: annotation copy, annotation cut, measurement copy,
            // then files. The first match wins.
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                clipboardKind = CopyPasteHelper.BaseAnnotationCopyFormat;
                toClipboard = (string)e.Data.GetData(clipboardKind);
            }
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCutFormat))
            {
                // Cut payloads keep the cut format, so the paste path can treat them as a move.
                clipboardKind = CopyPasteHelper.BaseAnnotationCutFormat;
                toClipboard = (string)e.Data.GetData(clipboardKind);
            }
            // A measurement dragged from the measurement list is pasted like a cut position, so
            // it moves to the partition it is dropped on.
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                // Measurement payloads are copied to the clipboard under their own format, not
                // converted to an annotation format.
                clipboardKind = CopyPasteHelper.BaseMeasurementCopyFormat;
                toClipboard = (string)e.Data.GetData(clipboardKind);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // File drops without a string array of paths are ignored and e.Handled is not set.
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] pathsToFiles) return;
                foreach (string fileName in pathsToFiles)
                {
                    // The file extension alone picks the annotation type.
                    AnnotationType type = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(fileName));
                    // Unknown types and FOC overlays are skipped; the remaining files continue.
                    if (type == AnnotationType.None || type == AnnotationType.FOCOverlay) continue;
                    // Each file replaces the clipboard content, so only the last pasted file
                    // remains on the clipboard afterwards.
                    Clipboard.Clear();
                    DataObject data = new();
                    // The file path is wrapped in otherwise empty metadata under the copy format,
                    // so the paste path handles it like a copied annotation.
                    MeasurementMetadata meta = new() { FilePaths = [fileName] };
                    data.SetData(CopyPasteHelper.BaseAnnotationCopyFormat, CopyPasteHelper.MeasurementToString(meta));
                    Clipboard.SetDataObject(data);
                    // Set before each paste so the command does not refuse the payload just placed
                    // on the clipboard.
                    CanPasteMeas = true;
                    //use try-paste to agree on which position to paste as project image
                    PastePositionCommand?.Execute(position);
                }
            }
            // check if something was dropped
            if (!string.IsNullOrEmpty(toClipboard))
            {
                // The dragged payload replaces whatever the user had on the clipboard.
                Clipboard.Clear();
                DataObject data = new();
                data.SetData(clipboardKind, toClipboard);
                Clipboard.SetDataObject(data);
                // Set before pasting so the command accepts the payload just written to the
                // clipboard.
                CanPasteMeas = true;
                //use try-paste to agree on which position to paste
                PastePositionCommand?.Execute(position);
                // Runs the view's appearance refresh after the paste, but only while the view is
                // visible.
                if (IsVisible) ViewAppeared();
            }
            // Reports whether a paste marked the drop as done, either by a paste or by rejecting a
            // row with measurement number -1.
            e.Handled = _dropEventHandeled;
            // Reset so the next drop starts unhandled.
            _dropEventHandeled = false;
        }

        /// <summary>
        /// Moves a measurement into another partition and returns the updated measurement, or null
        /// when the move is not possible or the measurement already belongs there. It picks the
        /// source number from the selected source and the position as the first free one, and takes
        /// the function from the selected table row. It then hands the change to
        /// ChangeSupportFunction, refreshes averages or the decay plot and saves the project in the
        /// background.
        /// </summary>
        private Measurement? MovePositionToPartition(MeasurementMetadata sourcePosition, Partition targetPartition)
        {
            // Only the facade test type may have no source room; every target needs a receiver room.
            if (sourcePosition == null
                || (targetPartition?.TestType != SuppTask.Facade && targetPartition?.SourceRoom == null)
                || targetPartition?.ReceiverRoom == null
            )
                return null;
            // Flanking transmission loss measurements are never moved into impact partitions.
            if (sourcePosition.Function == SuppFunc.FlankingTransmissionLoss && targetPartition?.TestType == SuppTask.Impact)
                return null;
            //search the measurement to the selected location (name, day, seriennumber WebXi file)
            //If not exist ignore the try
            MeasurementMetadata? meas = ProjectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(p =>
                p.OriginalProject == sourcePosition.OriginalProject
                && p.Function == sourcePosition.Function
                && p.SourceNumber == sourcePosition.SourceNumber
                && p.Position == sourcePosition.Position
                && p.CreationTime == sourcePosition.CreationTime
            );
            // Because && binds tighter than ||, this returns null when no metadata matches, or
            // when the match already has the target's rooms and test type.
            if (meas == null || (meas.SourceRoomID == (targetPartition.SourceRoom?.RoomID ?? -1))
            && meas.ReceiverRoomID == targetPartition.ReceiverRoom.RoomID
            && meas.TestType == targetPartition.TestType)
                return null;
            //increase source number if the paste was in another source overview
            int newSourceNumber = (this is ResultViewModel) ? Sources.IndexOf(SelectedSource) : Sources.IndexOf(SelectedSource) + 1;
            // Example: outside ResultViewModel, with the selected source at index 1, the new
            // source number is 2. In ResultViewModel, index 0 gives 0, so the measurement keeps
            // its own number; velocity difference level measurements always keep theirs.
            newSourceNumber = meas.Function != SuppFunc.VelocityDifferenceLevel && newSourceNumber > 0 ? newSourceNumber : meas.SourceNumber;
            //search for the next free destination position
            IEnumerable<int> measPOS = ProjectService.CurrentProject.GetFunctionMeasurementsMetadata(false, meas.Function, targetPartition.SourceRoom, targetPartition.ReceiverRoom, targetPartition.TestType)
                .Where(p => p.TestType == targetPartition.TestType && p.SourceNumber == newSourceNumber).Select(p => p.Position);
            // Smallest unused position from 1 upwards; the range 1..max+1 always has a gap.
            // Example: used {1,2,4} gives 3, {1,2,3} gives 4, none used gives 1.
            int newSource = measPOS.Any() ? Enumerable.Range(1, measPOS.Max() + 1).Except(measPOS).First() : 1;
            //change temporary metadata
            meas.SourceNumber = newSourceNumber;
            // A target with no source room (facade) is stored as room ID -1.
            meas.SourceRoomID = targetPartition.SourceRoom?.RoomID ?? -1;
            meas.ReceiverRoomID = targetPartition.ReceiverRoom.RoomID;
            meas.TestType = targetPartition.TestType;
            // Reuse links are cleared on the moved metadata; links may be added to the source
            // metadata below.
            meas.ReUsedInPartitionIDs.Clear();
            //target is the current partition of the own project
            if (!((ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade
                ? meas.ReceiverRoomID != ProjectService.CurrentProject.CurrentReceiverRoom.RoomID || meas.OriginalProject != ProjectService.CurrentProject.Name
                : meas.SourceRoomID != ProjectService.CurrentProject.CurrentSourceRoom.RoomID || meas.ReceiverRoomID != ProjectService.CurrentProject.CurrentReceiverRoom.RoomID || meas.OriginalProject != ProjectService.CurrentProject.Name)
                || meas.TestType != ProjectService.CurrentProject.CurrentTestType))
            {
                // Reuse is only recorded when the moved measurement now lies in the current
                // partition of this project and the source is not excluded.
                if (!sourcePosition.Excluded)
                {
                    // These checks compare room IDs that were just rewritten to the target,
                    // alongside the current test type for FF.
                    bool reUsed = false;
                    switch (sourcePosition.Function)
                    {
                        case SuppFunc.FlankingTransmissionLoss:
                            reUsed = ProjectService.CurrentProject.CurrentTestType == SuppTask.Airborne && meas.SourceRoomID == targetPartition.SourceRoom.RoomID;
                            break;
                        case SuppFunc.VelocityDifferenceLevel:
                            reUsed = meas.ReceiverRoomID == targetPartition.ReceiverRoom.RoomID;
                            break;
                        case SuppFunc.WeightedSoundReductionIndex:
                            reUsed = meas.ReceiverRoomID == targetPartition.ReceiverRoom.RoomID;
                            break;
                        default:
                            reUsed = false;
                            break;
                    }
                    if (reUsed)
                    {
                        // The link points to the first partition of the current test type, not
                        // necessarily the target partition.
                        int pID = ProjectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == ProjectService.CurrentProject.CurrentTestType).PartitionID;
                        sourcePosition.ReUsedInPartitionIDs.Add(pID);
                    }
                    // A measurement is not kept as reused in the partition it has just moved into.
                    if (sourcePosition.ReUsedInPartitionIDs.Contains(targetPartition.PartitionID)) sourcePosition.ReUsedInPartitionIDs.Remove(targetPartition.PartitionID);
                }
            }

            // The full measurement is found through the measurement number of the matched
            // metadata.
            Measurement? selectedMeas = ProjectService?.CurrentProject.Measurements.FirstOrDefault(p => p.MeasurementNumber == meas.MeasurementNumber);
            //update original function component
            selectedMeas.SourceNumber = newSourceNumber;

            // The function before the move is kept for the averages update below.
            SuppFunc function = selectedMeas.Function;
            //check if the RowObject list is filled with previous data, if not, you are now moving the first measurement
            if (RowObjects.Count != 0)
            {
                // The row selected in the table decides the new function; when the table is still
                // empty the function stays unchanged.
                if (RowObjects[DataTable.Rows[SelectedRowIndex]] is OverviewPositionModel destinationPos)
                    selectedMeas.Function = destinationPos.Function;
                if (RowObjects[DataTable.Rows[SelectedRowIndex]] is OverviewAverageModel destinationAverage)
                    selectedMeas.Function = destinationAverage.Function;
            }

            // reusable function, but changed partition
            ProjectService.ChangeSupportFunction(sourcePosition, selectedMeas.Function, selectedMeas.SourceNumber, newSource, targetPartition);
            //change rest of metadata for correct propagation for recalculation
            selectedMeas.Position = newSource;
            selectedMeas.SourceRoom = targetPartition.SourceRoom;
            selectedMeas.ReceiverRoom = targetPartition.ReceiverRoom;
            selectedMeas.TestType = targetPartition.TestType;
            // Rw measurements refresh their decay plot; all other functions have their stored
            // averages recalculated for the old function.
            if (function != SuppFunc.WeightedSoundReductionIndex)
            {
                // update CalculateAllAverages in JSON
                PELTAVELStorageService.UpdateCalculatedAverages(ProjectService?.CurrentProject, selectedMeas, function);
            }
            else
            {
                // Builds the position label used to find the plot entry for this measurement.
                string position = PositionHelper.PositionText(ProjectService.CurrentProject, selectedMeas.Function, selectedMeas.SourceNumber, selectedMeas.Position, 1, false, false);
                //needed to update the decay plot
                UpdateDecayPlot(position, targetPartition, false, false);
            }
            // Adding the moved measurement to the selection drives the follow-up recalculation.
            ProjectService.SelectedMeasurements.Add(selectedMeas);
            sourcePosition.RaisePropertyChanged("Excluded");
            // Saving runs on a background task and is not awaited, so the method returns before
            // the project is written.
            Task.Run(() => ProjectService.CurrentProject.Save());
            return selectedMeas;
        }

        /// <summary>
        /// Moves a measurement to another function or source within the current partition, using
        /// the table row it was dropped on as target. Returns null for same-group moves, Rw on
        /// either side, or when no measurement matches the source.
        /// </summary>
        private Measurement? MovePositionToFunction(MeasurementMetadata source, DataRowView targetRowView)
        {
            // Row lookup as in TryPasteAnnotation; -1 means the row has no model.
            int index = RowObjects.IndexOf<KeyValuePair<DataRow, object>>(p => p.Key == targetRowView.Row);
            if (source == null || index < 0) return null;

            object? targetRowViewData = RowObjects.ElementAtOrDefault(index).Value;
            int targetSourceNumber;
            SuppFunc source_function = source.Function;

            //we cant move position to the same position, return
            SuppFunc targetRowFunction;
            // Dropping into the same function and source number gives nothing to move.
            if (source == null || targetRowViewData == null) return null;
            // A position row supplies both the target function and the source number.
            if (targetRowViewData is OverviewPositionModel targetRowPositionModel)
            {
                targetRowFunction = targetRowPositionModel.Measurement.Function;
                targetSourceNumber = targetRowPositionModel.Measurement.SourceNumber;
                if (source.Function == targetRowFunction && source.SourceNumber == targetSourceNumber) return null;
            }
            else if (targetRowViewData is OverviewAverageModel targetRowPositionAverage)
            {
                // An average row supplies only the function; the source number stays that of the
                // source.
                targetRowFunction = targetRowPositionAverage.Function;
                targetSourceNumber = source.SourceNumber;
            }
            else return null;
            //ignore functions which cant be averaged
            if (source.Function == SuppFunc.WeightedSoundReductionIndex ||
                targetRowFunction == SuppFunc.WeightedSoundReductionIndex) return null;

            // The current function is switched to the target before the remaining checks, so it
            // stays switched even if no measurement is found.
            ProjectService.CurrentProject.CurrentFunction = targetRowFunction;
            //get the measurements from the destination position
            IEnumerable<int> measPOS = targetRowFunction == SuppFunc.VelocityDifferenceLevel ?
                ProjectService.CurrentProject.GetFunctionMeasurementsMetadata(false, targetRowFunction).Select(p => p.Position) :
                ProjectService.CurrentProject.GetFunctionMeasurementsMetadata(false, targetRowFunction).Where(x =>
                x.SourceNumber == targetSourceNumber).Select(p => p.Position);
            //search for the next free destination position
            int newposition = measPOS.Any() ? Enumerable.Range(1, measPOS.Max() + 1).Except(measPOS).First() : 1;
            //search the measurement to the selected location (seriennumber, time)
            Measurement? selectedMeas = ProjectService.CurrentProject.Measurements.FirstOrDefault(p =>
                p.UnexpectedException == null
                && p.StartDateTimeOffset.DateTime == source.CreationTime
                && p.SerialNumber == source.SerialNo);
            // The measurement is matched by serial number and start time against the metadata's
            // creation time, skipping measurements that recorded an exception.
            if (selectedMeas == null) return null;
            // No partition is passed because the move stays within the current partition.
            ProjectService.ChangeSupportFunction(source, targetRowFunction, targetSourceNumber, newposition, null);
            selectedMeas.Function = targetRowFunction;
            selectedMeas.Position = newposition;
            // update also recalculated values in CalculateAllAverages JSON file
            PELTAVELStorageService.UpdateCalculatedAverages(ProjectService?.CurrentProject, selectedMeas, source_function);
            source.RaisePropertyChanged("Excluded");
            // The recalculation is queued back to the UI thread and runs after this method has
            // returned. IsRecalculating is true only while the selection handler runs; the
            // override cursor is cleared at the end.
            Task.Run(() => InvokeOnMainThread(() =>
            {
                IsRecalculating = true;
                ShouldRefocus = true;
                ProjectServiceSelectedMeasurementsChanged(this, null);
                IsRecalculating = false;
                Mouse.OverrideCursor = null;
            }));
            return selectedMeas;
        }
        #endregion

        #endregion

        #endregion
    }
}
