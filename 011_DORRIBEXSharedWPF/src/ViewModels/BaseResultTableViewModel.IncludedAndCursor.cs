/*
 * Handles the include checkboxes of a result table and keeps the table cursor in step with the
 * spectrum plot's frequency cursor. IncludedChanged matches a toggled cell to an overview position
 * for the current source room, receiver room and test type. It then sets the Excluded flags on
 * that position, its measurement and related stored averages, and saves the metadata. Cursor
 * changes copy the band index into every view, choose a row whose group matches the function,
 * scroll the grid, and recolour cells through SetTablecursor.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MvvmApplication = System.Windows.Application;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Acts only while the table is visible and only when the event comes from a BKTableCheckBox
    /// whose DataContext is an IncludedBool. Any other source is ignored silently.
    /// </summary>
    public virtual void IncludedChanged(object sender, RoutedEventArgs e)
    {
        if (IsVisible)
        {
            if (e?.Source is BKTableCheckBox checkBox && checkBox.DataContext is IncludedBool cell)
            {
                var room = ProjectService.CurrentProject.CurrentSourceRoom;
                var receiverRoom = ProjectService.CurrentProject.CurrentReceiverRoom;
                var testType = ProjectService.CurrentProject.CurrentTestType;
                // Rooms are compared by name, with a null room or name read as an empty string, so
                // two missing rooms count as equal. Only the first partition that matches is used
                // below, for its PartitionID.
                var partitions = ProjectService.CurrentProject.Partitions.Where(x => (x.SourceRoom?.Name ?? "") == (room?.Name ?? "") && (x.ReceiverRoom?.Name ?? "") == (receiverRoom?.Name ?? "") && x.TestType == testType);

                var partition = cell.Partition;

                var viewmodel = ViewsCollection[cell.Function].Average;
                // For FRF cells with no partition, a partition is built with just the receiver
                // room and test type. With no source room, the position lookup compares
                // SourceRoomID against -1.
                if (partition == null && testType == SuppTask.FRF)
                    partition = new Partition() { ReceiverRoom = receiverRoom, TestType = testType };

                if (partition == null || viewmodel == null)
                {
                    return;
                }

                // Missing rooms become -1, so this matches only measurements whose own room IDs
                // are also -1. If no position matches, nothing changes and nothing is saved.
                var pos = viewmodel.OverViewPositions.FirstOrDefault(x => x.PositionName == cell.Position && x.Measurement.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) && x.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) && x.Measurement.TestType == partition.TestType);

                if (pos != null)
                {
                    // An indeterminate (null) checkbox state counts as unchecked, which means
                    // exclude.
                    var exclude = !checkBox.IsChecked.GetValueOrDefault();
                    // For a linked position taken from another partition, the include state is
                    // whether the current partition's ID is in the measurement's
                    // ReUsedInPartitionIDs. Unchecking removes the ID and checking adds it, and
                    // neither happens twice.
                    if (pos.Linked && pos.FromAnotherPartition && partitions.Any())
                    {
                        var contains = pos.Measurement.ReUsedInPartitionIDs.Contains(partitions.FirstOrDefault().PartitionID);
                        if (exclude && contains)
                            pos.Measurement.ReUsedInPartitionIDs.Remove(partitions.FirstOrDefault().PartitionID);
                        else if (!exclude && !contains && pos.FromAnotherPartition)
                            pos.Measurement.ReUsedInPartitionIDs.Add(partitions.FirstOrDefault().PartitionID);

                        // Only in Transfer reuse mode does the shared measurement's own Excluded
                        // flag follow the reuse list. The position's flag follows it in every
                        // reuse mode.
                        if (ProjectService.CurrentProject.AppSetup.GetReuse(cell.Function) == ReUseMode.Transfer)
                            pos.Measurement.Excluded = !pos.Measurement.ReUsedInPartitionIDs.Contains(partitions.FirstOrDefault().PartitionID);
                        pos.Excluded = !pos.Measurement.ReUsedInPartitionIDs.Contains(partitions.FirstOrDefault().PartitionID);
                    }
                    else
                    {
                        // When traffic is measured, toggling a CeilFloor, FlankPartition or
                        // BeamsColumns cell excludes or includes the matching airborne and impact
                        // positions together.
                        if (ProjectService.CurrentProject.AppSetup.TrafficMeasured && (cell.Function == SuppFunc.CeilFloor || cell.Function == SuppFunc.FlankPartition || cell.Function == SuppFunc.BeamsColumns))
                        {
                            var viewairModel = ViewsCollection[SuppFunc.AirPartition].Average;
                            var viewimpactModel = ViewsCollection[SuppFunc.CvrImpact].Average;
                            // BeamsColumns table positions carry a "D " prefix that the air and
                            // impact views lack. For example, "D 3" becomes "3". Replace removes
                            // every occurrence, not just a leading one.
                            var position = cell.Function == SuppFunc.BeamsColumns ? cell.Position.Replace("D ", "") : cell.Position;

                            // An air position is looked up only for Airborne tests.
                            OverviewPositionModel airPos = ((testType == SuppTask.Airborne && viewairModel is not null) ? viewairModel.OverViewPositions?.FirstOrDefault(x => x.PositionName == position && x.Measurement.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) && x.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) : null);
                            // For Airborne tests the impact position must match both rooms. For
                            // other test types it is matched by position name and receiver room
                            // only.
                            OverviewPositionModel impactPos = ((testType == SuppTask.Airborne && viewimpactModel is not null) ? viewimpactModel.OverViewPositions?.FirstOrDefault(x => x.PositionName == position && x.Measurement.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1) && x.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) : (viewimpactModel is not null ? viewimpactModel.OverViewPositions?.FirstOrDefault(x => x.PositionName == position && x.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) : null));

                            if (airPos != null && impactPos != null)
                            {
                                // Flags are written and UpdateAll(false) runs only if at least one
                                // of the two measurements differs from the new state.
                                if (airPos.Measurement.Excluded != exclude || impactPos.Measurement.Excluded != exclude)
                                {
                                    airPos.Measurement.Excluded = exclude;
                                    airPos.Excluded = exclude;
                                    impactPos.Measurement.Excluded = exclude;
                                    impactPos.Excluded = exclude;
                                    UpdateAll(false);
                                }
                            }
                            else // It is not a selected position --> the exclude should directed at the measurements associated with the position
                            {
                                // air-borne
                                var air = ((IProjectService)ProjectService).CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.Function == SuppFunc.AirPartition && m.SourceRoomID == (room?.RoomID ?? -1) &&
                                    m.ReceiverRoomID == (receiverRoom?.RoomID ?? -1) && m.TestType == testType && m.SourceNumber == pos.Measurement.SourceNumber && m.Position == pos.Measurement.Position);
                                // If no AirPartition metadata entry shares this measurement's
                                // rooms, test type, source number and position, the toggled
                                // position is left as it was.
                                if (air != null)
                                {
                                    pos.Measurement.Excluded = exclude;
                                    air.Excluded = exclude;
                                    pos.Excluded = exclude;
                                }
                            }
                        }
                        else if (ShowRelations && !ShowingRelation && cell.Function == SuppFunc.AirPartition)
                        {
                            // In relations mode, AirPartition averages are matched by position and
                            // source number only, unlike the default branch, which also matches
                            // the decay number.
                            if (pos.Excluded != exclude)
                            {
                                // Averages are loaded once from the function metadata and once
                                // from the linked metadata. The final flag passed is false here
                                // and true for the linked load.
                                var occupied =
                                    PELTAVELStorageService.LoadMeasurementsAverages(((IProjectService)ProjectService).CurrentProject.CalculationsFile,
                                        ((IProjectService)ProjectService).CurrentProject.GetFunctionMeasurementsMetadata(),
                                        ((IProjectService)ProjectService).CurrentProject, SuppFunc.AirPartition, false, false, false)
                                    .Where(p => p.Item2.Position == pos.Measurement.Position && p.Item2.SourceNumber == pos.Measurement.SourceNumber)
                                    .Select(p => p.Item2);
                                var occupiedLinked =
                                    PELTAVELStorageService.LoadMeasurementsAverages(((IProjectService)ProjectService).CurrentProject.CalculationsFile,
                                        ((IProjectService)ProjectService).CurrentProject.GetLinkedFunctionMeasurementsMetadata(),
                                        ((IProjectService)ProjectService).CurrentProject, SuppFunc.AirPartition, false, false, true)
                                    .Where(p => p.Item2.Position == pos.Measurement.Position && p.Item2.SourceNumber == pos.Measurement.SourceNumber)
                                    .Select(p => p.Item2);
                                // The Where/Select queries are deferred, so loading and filtering
                                // happen when these ForEach calls enumerate them.
                                occupied.ForEach(m => m.Excluded = exclude);
                                occupiedLinked.ForEach(m => m.Excluded = exclude);
                                pos.Excluded = exclude;
                            }
                        }
                        else
                        {
                            // The stored averages are updated only when the position's state
                            // actually changes. This avoids reloading averages on a repeated
                            // event.
                            if (pos.Excluded != exclude)
                            {
                                // Matching includes DecayNumber, so only averages for this exact
                                // position, source and decay are updated.
                                var occupied =
                                        PELTAVELStorageService.LoadMeasurementsAverages(
                                            ((IProjectService)ProjectService).CurrentProject.CalculationsFile,
                                            ((IProjectService)ProjectService).CurrentProject.GetFunctionMeasurementsMetadata(false, cell.Function),
                                            ((IProjectService)ProjectService).CurrentProject,
                                            cell.Function, false, false, false)
                                            .Where(p => p.Item2.Position == pos.Measurement.Position &&
                                                                p.Item2.SourceNumber == pos.Measurement.SourceNumber &&
                                                                p.Item2.DecayNumber == pos.Measurement.DecayNumber)
                                            .Select(p => p.Item2);

                                var occupiedLinked =
                                        PELTAVELStorageService.LoadMeasurementsAverages(
                                            ((IProjectService)ProjectService).CurrentProject.CalculationsFile,
                                            ((IProjectService)ProjectService).CurrentProject.GetLinkedFunctionMeasurementsMetadata(cell.Function),
                                            ((IProjectService)ProjectService).CurrentProject,
                                            cell.Function, false, false, true)
                                            .Where(p => p.Item2.Position == pos.Measurement.Position &&
                                                                p.Item2.SourceNumber == pos.Measurement.SourceNumber &&
                                                                p.Item2.DecayNumber == pos.Measurement.DecayNumber)
                                            .Select(p => p.Item2);
                                occupied.ForEach(m => m.Excluded = exclude);
                                occupiedLinked.ForEach(m => m.Excluded = exclude);

                                pos.Excluded = exclude;
                            }
                            // These flags are set even when the state did not change, so the
                            // measurement ends up agreeing with the checkbox.
                            pos.Measurement.Excluded = exclude;
                            pos.Excluded = exclude;
                        }
                    }
                    // Saved once after whichever branch ran, using the PerResult reuse mode.
                    ProjectService.CurrentProject.SaveMetaData(MeasurementsReuse.PerResult); //PerResult seems to give best result
                }
            }
        }
    }

    /// <summary>
    /// Manual edits are not applied here; they are forwarded to ManualChange subscribers.
    /// </summary>
    public void IncludedManuallyChanged(object sender, RoutedEventArgs e)
    {
        OnManualChange(e);
    }

    public event ManualChangeEventHandler ManualChange;
    protected virtual void OnManualChange(RoutedEventArgs e)
    {
        // Hidden tables raise no ManualChange, which matches the visibility check in
        // IncludedChanged.
        if (!IsVisible)
            return;

        // The delegate is copied to a local first, so a subscriber removed during the call cannot
        // make it null between the check and the invoke.
        var handler = ManualChange;
        handler?.Invoke(this, e);
    }

    /// <summary>
    /// Clears the Selected flag on every overview position and restores each view's plot to its
    /// unselected look.
    /// </summary>
    private void ClearSelectedPositions()
    {
        foreach (var view in ViewsCollection)
        {
            // Views without averages have no positions or plot state to reset.
            if (view.Value.Average == null)
                continue;                    

            foreach (OverviewPositionModel pos in view.Value.Average.OverViewPositions)
                    pos.Selected = false;

            if (view.Value.SpectrumViewModel == null)
                continue;
            // The low-frequency spectrum model is used when present, otherwise the main PlotModel.
            // Either one must be a BKSpectrumPlotModelOffice for this cast to succeed.
            var plot = (BKSpectrumPlotModelOffice)(view.Value.SpectrumViewModel.SpectrumPlotModelLF ??
                           view.Value.SpectrumViewModel.PlotModel);

            PartitionOverviewViewModelHelper.SetDashedSpectrum(plot, view.Value.Average, view.Key.ToString());

            // The plot is invalidated with data update after the dashed spectra are set, so the
            // redraw reflects the cleared selection.
            plot.InvalidatePlot(true);
            // The title falls back to an empty string when the view has none.
            plot.Title = view.Value.Title ?? "";
        }
    }


    private void FrequencyMessageHandler(object sender)
    {
        // Tables with fewer than two rows do not follow frequency messages.
        if ((DataTable.Rows.Count < 2))
            return;

        // Replays the shared band index as a cursor action for the selected view. PlotCursorAction
        // is false, so the row-switching branch further down does not run.
        SpectrumPlotModelCursorAction(this, new CursorActionEventArgs(SelectedView, PlotService.SelectedBandIndex, false));
    }

    protected virtual void SpectrumPlotModelCursorAction(object sender, CursorActionEventArgs e)
    {
        // Copies the band index into every view that does not already have it.
        foreach (var view in ViewsCollection)
        {
            if (view.Value.SelectedIndex == e.Index)
                continue;

            view.Value.SelectedIndex = e.Index;
        }

        if (DataTable.Rows.Count == 0 || DataGrid.Columns.Count == 0)
            return;

        // RT60 keeps its current row and scrolls at once. The bounds are checked because
        // SelectedRowIndex can be -1 or past the end of MeasurementData.
        if (e.Function == SuppFunc.RT60)
        {
            if (SelectedRowIndex >= 0 && SelectedRowIndex < MeasurementData.Count && SelectedIndex + FirstValueColumn >= 0 && DataGrid.Columns.Count > SelectedIndex + FirstValueColumn)
                DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex], DataGrid.Columns[SelectedIndex + FirstValueColumn]);
            SetTablecursor(e.Index, SelectedRowIndex);
            return;
        }

        // When the selected row is past the end of the table, the first row whose second item is a
        // TypeText grouped under the function's name becomes selected. This is skipped while a
        // key-press event is running.
        if (DataTable.Rows.Count <= SelectedRowIndex)
        {
            for (int i = 0; i < DataTable.Rows.Count; i++)
            {
                if ((DataTable.Rows[i].ItemArray[1] is TypeText f && f.Group == e.Function.ToString()) && !PlotService.IsExecutingKeyPressedEvent)
                {
                    SelectedRowIndex = i;
                    break;
                }
            }
        }
        else if ((DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText g && g.Group != e.Function.ToString()) && e.PlotCursorAction)
        {
            // Only a plot cursor action moves the selection to the function's first row when the
            // current row belongs to another group.
            for (int i = 0; i < DataTable.Rows.Count; i++)
            {
                if ((DataTable.Rows[i].ItemArray[1] is TypeText h && h.Group == e.Function.ToString()) && !PlotService.IsExecutingKeyPressedEvent)
                {
                    SelectedRowIndex = i;
                    break;
                }
            }
        }

        // Scrolling is queued on the dispatcher at Input priority, which lets pending grid work
        // finish first.
        if (DataGrid.Columns.Count > SelectedIndex + FirstValueColumn && DataGrid.Columns.Count != 0 && e.Function != SuppFunc.RT60)
        {
            MvvmApplication.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                // The bounds are checked again because the grid or data may change before the
                // queued action runs.
                if (DataGrid.Columns.Count != 0 && SelectedRowIndex < MeasurementData.Count && DataGrid.Columns.Count > SelectedIndex + FirstValueColumn)
                {
                    DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex], DataGrid.Columns[SelectedIndex + FirstValueColumn]);
                    SetGridCurrentCell();
                    SetTablecursor(e.Index, SelectedRowIndex);
                }
            }));
        }
    }

    /// <summary>
    /// The col argument is a band index counted from FirstValueColumn. For example, with
    /// FirstValueColumn 3 and col 2, item 5 of every other row is marked Vertical. All non-empty
    /// cells in the given row are marked Horizontal. The cell at SelectedIndex in SelectedRowIndex
    /// is marked Selected, which overrides both.
    /// </summary>
    protected void SetTablecursor(int col, int row)
    {
        var rowNumber = 0;
        var rows = DataTable.Rows;
        if (row >= 0 && rows.Count > row)
        {
            foreach (var dictRow in RowObjects)
            {
                for (int i = 0; i < dictRow.Key.ItemArray.Length; i++)
                {
                    var item = dictRow.Key.ItemArray[i];
                    // DBNull cells carry no cell object to colour.
                    if (item == DBNull.Value)
                        continue;
                    var selectionMode = TableColorEnums.Unselected;
                    if (dictRow.Key == rows[row])
                        selectionMode = TableColorEnums.Horisontal;
                    else if (dictRow.Key != rows[row] && i - FirstValueColumn == col && item is Models.ValueDouble)
                        selectionMode = TableColorEnums.Vertical;
                    if (i - FirstValueColumn == SelectedIndex && item is Models.ValueDouble && dictRow.Key == rows[SelectedRowIndex])
                        selectionMode = TableColorEnums.Selected; //SelectedRowIndex to solve countings issues

                    // Only BaseCell items receive the selection mode; any other item type is left
                    // as it is.
                    if (item is BaseCell)
                        ((BaseCell)item).SelectionMode = selectionMode;
                }

                rowNumber++;
            }

            // Raised once after all cells are updated, so the grid rebinds and shows the new
            // colours.
            RaisePropertyChanged("MeasurementData");
        }
    }
}
