/*
 * Handles editing, reverting and keyboard navigation for the value cells of the result grid. A
 * finished cell edit is checked in order: is editing allowed, is a T2 time in range, is a dB value
 * in range. A value that passes becomes an EditedCellData, which goes to the storage service as
 * either an average edit or a measurement update. The grid is then reloaded later on the main
 * thread. EditCellData and EscapeEditCell only toggle InEditMode, and the revert command sends the
 * same kind of record back for undoing. Plot key presses move SelectedRowIndex up and down,
 * expanding collapsed group rows through column 0 and jumping between a group and its "LF_" child
 * group.
 */
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using DORRIBEX.LanguageResources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System.Text.RegularExpressions;
using DORRIBEX.Shared.Core.Models;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using System.Threading;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Reads the edited value from the grid's current cell, not from the sender. The first
        /// failing check restores the cell and stops. For example, a T2 value of 100 gets the time
        /// message, and a non-T2 value of 151 gets the dB message. A T2 value of 50 passes the T2
        /// check and then also passes the dB check.
        /// </summary>
        protected void ValueDouble_CellEditedSaveNeeded(object sender, CellEditedEventArgs e)
        {
            var row = (DataGrid.CurrentCell.Item as DataRowView).Row;
            if (row == null)
                return;
            #region Pre-Condition
            var item = RowObjects[row];
            // Value columns begin at FirstValueColumn, and SelectedIndex is the offset within the
            // spectrum. With FirstValueColumn 3 and SelectedIndex 2, the cell is ItemArray[5].
            var valueDouble = ((Models.ValueDouble) row.ItemArray[SelectedIndex + FirstValueColumn]);

            if (!ShowEditContextMenus)
            {
                // Editing is disabled, so the shown value is put back from UnModifiedValue, and
                // the stored original is then set to negative infinity.
                EnvMessageBox.Show(Application.Current.MainWindow, _textProvider.GetText("", "", "CanNotBeEdited"),
                    _textProvider.GetText("", "", "Error"));
                valueDouble.InEditMode = false;
                valueDouble.Value = e.ValueDouble.UnModifiedValue;
                valueDouble.UnModifiedValue = double.NegativeInfinity;
            }
            else if (e.ValueDouble.Group.ToUpper().Contains("T2") && (e.ValueDouble.Value < 0 || e.ValueDouble.Value >= 100))//T2
            {
                const string unValidRangeText = "(0 - 99.99 s)";
                EnvMessageBox.Show($"{string.Format(_textProvider.GetText("", "", "UnValidDataText"), _textProvider.GetText("", "", "Time"))} {unValidRangeText}",
                    _textProvider.GetText("", "", "Error"));
                valueDouble.InEditMode = false;
                valueDouble.Value = valueDouble.Value;
            }
            else if (e.ValueDouble.Value < -20 || e.ValueDouble.Value > 150)//No limit for dB-type, hence input datas are limited to 150 dB
            {
                const string unValidRangeText = "(-20 - 150 dB)";
                EnvMessageBox.Show(Application.Current.MainWindow, $"{string.Format(_textProvider.GetText("", "", "UnValidDataText"), "dB")} {unValidRangeText}",
                    _textProvider.GetText("", "", "Error"));
                valueDouble.InEditMode = false;
                valueDouble.Value = valueDouble.Value;
            }
            #endregion
            else
            {

                // Saves only when the event's value compares equal with == to the value found in
                // the current cell, and a spectrum column is selected.
                if (e.ValueDouble == valueDouble && SelectedIndex != -1)
                {
                    // A position row with no current measurement cannot be stored. The one
                    // exception is a T2 cell under single excitation, which skips this block.
                    if ((!e.ValueDouble.Group.ToUpper().Contains("T2") || ProjectService.CurrentProject.AppSetup.Excitation != Excitation.Single) && ProjectService.CurrentProject.CurrentMeasurement == null && item is OverviewPositionModel)
                    {
                        EnvMessageBox.Show(Application.Current.MainWindow, _textProvider.GetText("", "", "EditUnavailableMissingMeasurement"),
                            _textProvider.GetText("", "", "Error"));
                        valueDouble.InEditMode = false;
                        valueDouble.Value = e.ValueDouble.UnModifiedValue;
                        valueDouble.UnModifiedValue = double.NegativeInfinity;
                        return;
                    }

                    // PositionIndex adds the frequency range display offset to SelectedIndex,
                    // taken from the measurement's partition or else the project's current
                    // partition. For example, 4 + 2 gives 6. LengthOfSpectrum leaves out the two
                    // last columns: with 20 items and FirstValueColumn 3, it is 15.
                    var editedCellDataUnsaved = new EditedCellData
                    {
                        Value = e.ValueDouble.Value,
                        PositionIndex = SelectedIndex + (ProjectService.CurrentProject.CurrentMeasurement?.Partition?.FrequencyRange.OffsetDisplay ?? ProjectService.CurrentProject.CurrentPartition.FrequencyRange.OffsetDisplay),
                        UnModifiedValue = e.ValueDouble.UnModifiedValue,
                        LengthOfSpectrum = row.ItemArray.Count() - FirstValueColumn - 2,
                        Function = e.ValueDouble.Group,
                        PartitionID = ProjectService.CurrentProject.CurrentMeasurement?.Partition?.PartitionID ?? ProjectService.CurrentProject.CurrentPartition.PartitionID,
                    };

                    // The wait cursor stays until the deferred refresh below clears it.
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The average path is used for average rows. It is also used when relations
                    // are shown, the group is T2, and the row name in column 1 has no "#". Every
                    // other row updates the measurement's calculated averages.
                    if (item != null && (item is OverviewAverageModel || (ShowRelations && editedCellDataUnsaved.Function.ToUpper().Contains("T2") && !DataTable.Rows[SelectedRowIndex].ItemArray[1].ToString().Contains("#"))))
                    {
                        // The key is SelectedSource, except when that is null or "Total" or the
                        // group is T2 or B2, in which case it is empty.
                        var groupForAverageStorageKey = !(SelectedSource == null || editedCellDataUnsaved.Function.ToUpper().Contains("T2") || editedCellDataUnsaved.Function.ToUpper().Contains("B2") || (SelectedSource == "Total")) ? SelectedSource : "";//For LF relations, avoid naming as "S?"
                        if (editedCellDataUnsaved.Function.ToUpper().Contains("T2") && ShowRelations)
                        {
                            var nameOfAverage = DataTable.Rows[SelectedRowIndex].ItemArray[1].ToString();
                            // Candidates are averages whose key name ends with the CalculateUsing
                            // text and is not exactly 3 characters long. They are sorted by source
                            // number and then position number, so FirstOrDefault takes the lowest
                            // match.
                            var averageList = ProjectService.CurrentProject.Averages.Where(a => a.Key.Name.EndsWith(ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString())&& a.Key.Name.Length != 3).OrderBy(s => s.Value.SourceNumber).ThenBy(r => r.Value.PositionNumber);

                            // The row name is tried first, with the CalculateUsing text appended.
                            // Only if no average has that local name is the selected relation
                            // tried.
                            if (averageList.Any(r => r.Value.LocalName == $"{nameOfAverage} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                            {
                                var averageKVP = averageList.FirstOrDefault(r => r.Value.LocalName == $"{nameOfAverage} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"); //For Average
                                // Drops the last three characters of the key name. A name of 8
                                // characters yields its first 5.
                                groupForAverageStorageKey = averageKVP.Key.Name.Substring(0, averageKVP.Key.Name.Length - 3);
                            }
                            else if (averageList.Any(r => r.Value.LocalName == $"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                            {
                                var averageKVP = averageList.FirstOrDefault(r => r.Value.LocalName == $"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}");//For Relations
                                groupForAverageStorageKey = averageKVP.Key.Name.Substring(0, averageKVP.Key.Name.Length - 3);
                            }
                        }
                        // The localized source prefix is turned back into "S" so the storage key
                        // uses a fixed prefix.
                        PELTAVELStorageService.EditAveragesData(ProjectService.CurrentProject, editedCellDataUnsaved, groupForAverageStorageKey.Replace(GetText("SourceNumberPrefix"), "S"), null, false);
                    }
                    else PELTAVELStorageService.UpdateCalculatedAverages(ProjectService.CurrentProject, ProjectService.CurrentProject.CurrentMeasurement, editedCellDataUnsaved, false, false);

                    // Task.Run hands the work straight back to the main thread, so the reload runs
                    // after this handler returns. While it runs, IsRecalculating makes
                    // EditCellData, EscapeEditCell and the revert command ignore input.
                    Task.Run(() => InvokeOnMainThread(() =>
                    {
                        IsRecalculating = true;
                        ShouldRefocus = true;
                        ProjectServiceSelectedMeasurementsChanged(this, null);
                        IsRecalculating = false;
                        Mouse.OverrideCursor = null;
                    }, true));
                }
            }

        }

        /// <summary>
        /// To be executed after pressing something like Enter, which is equal to committing on screen edit. Avoid using Click
        /// </summary>
        public void EditCellData()
        {
            // Needs a selected column and row, loaded rows, and no reload running. Only the edit
            // flag is set here; saving happens in the cell-edited handler.
            if (SelectedIndex != -1 && SelectedRowIndex != -1 && RowObjects.Keys.Count != 0 && !IsRecalculating)
            {
                if (DataGrid.CurrentCell.Item is DataRowView currentRowView)
                {
                    if (currentRowView.Row.ItemArray[SelectedIndex + FirstValueColumn] is Models.ValueDouble valueDouble)
                    {
                        valueDouble.InEditMode = true;
                    }
                }
            }
        }

        //Revert the edit current state
        public void EscapeEditCell()
        {
            // Uses the same guards as EditCellData. Only the edit flag is cleared; the cell value
            // is left as it is.
            if (SelectedIndex != -1 && SelectedRowIndex != -1 && RowObjects.Keys.Count != 0 && !IsRecalculating)
            {
                if (DataGrid.CurrentCell.Item is DataRowView currentRowView)
                {
                    if (currentRowView.Row.ItemArray[SelectedIndex + FirstValueColumn] is Models.ValueDouble valueDouble)
                    {
                        valueDouble.InEditMode = false;
                    }
                }
            }
        }

        /// <summary>
        /// To be executed after pressing a keystroke or mouse click, while the focus of mouse is within the cell
        /// </summary>
        public ICommand RevertCellDataCommand =>
            _revertCellDataCommand ?? (_revertCellDataCommand = new CommandHandler(() =>
            {
                #region Pre-Condition
                // Does nothing while rows are empty or a reload is running, or when the current
                // item is not a DataRowView.
                if (RowObjects.Keys.Count == 0 || IsRecalculating)
                {
                    return;
                }
                if (!(DataGrid.CurrentCell.Item is DataRowView currentRowView))
                {
                    return;
                }
                var valueDouble = currentRowView.Row.ItemArray[SelectedIndex + FirstValueColumn] as Models.ValueDouble;
                var item = RowObjects[currentRowView.Row];
                // Empty (NaN) cells and rows without a model object have nothing to revert.
                if (valueDouble == null || double.IsNaN(valueDouble.Value) || item == null)
                {
                    return;
                }
                #endregion

                if (valueDouble != null && SelectedIndex != -1)
                {
                    // LengthOfSpectrum here leaves out one last column: with 20 items and
                    // FirstValueColumn 3, it is 16.
                    var editedCellDataUnsaved = new EditedCellData
                    {
                        Value = valueDouble.Value,
                        PositionIndex = SelectedIndex + (ProjectService.CurrentProject.CurrentMeasurement?.Partition?.FrequencyRange.OffsetDisplay ?? ProjectService.CurrentProject.CurrentPartition.FrequencyRange.OffsetDisplay),
                        UnModifiedValue = valueDouble.UnModifiedValue,
                        LengthOfSpectrum = currentRowView.Row.ItemArray.Count() - FirstValueColumn - 1,
                        Function = valueDouble.Group,
                        PartitionID = ProjectService.CurrentProject.CurrentMeasurement?.Partition?.PartitionID ?? ProjectService.CurrentProject.CurrentPartition.PartitionID,
                    };
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Starts as true, so the average path always does the full reload. Only
                    // RevertMeasurementData can turn it false.
                    bool toResetCurrentMeasurement = true;

                    if (item != null && (item is OverviewAverageModel || (ShowRelations && editedCellDataUnsaved.Function.ToUpper().Contains("T2") && !DataTable.Rows[SelectedRowIndex].ItemArray[1].ToString().Contains("#"))))
                    {
                        var groupForAverageStorageKey = !(SelectedSource == null || editedCellDataUnsaved.Function.ToUpper().Contains("T2") || editedCellDataUnsaved.Function.ToUpper().Contains("B2") || (SelectedSource == "Total")) ? SelectedSource : "";//For LF relations, avoid naming as "S?"
                        if (editedCellDataUnsaved.Function.ToUpper().Contains("T2") && ShowRelations)
                        {
                            var nameOfAverage = DataTable.Rows[SelectedRowIndex].ItemArray[1].ToString();
                            var averageList = ProjectService.CurrentProject.Averages.Where(a => a.Key.Name.EndsWith(ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString()) && a.Key.Name.Length != 3).OrderBy(s => s.Value.SourceNumber).ThenBy(r => r.Value.PositionNumber);

                            if (averageList.Any(r => r.Value.LocalName == $"{nameOfAverage} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                            {
                                var averageKVP = averageList.FirstOrDefault(r => r.Value.LocalName == $"{nameOfAverage} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"); //For Average
                                groupForAverageStorageKey = averageKVP.Key.Name.Substring(0, averageKVP.Key.Name.Length - 3);
                            }
                            else if (averageList.Any(r => r.Value.LocalName == $"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                            {
                                var averageKVP = averageList.FirstOrDefault(r => r.Value.LocalName == $"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}");//For Relations
                                groupForAverageStorageKey = averageKVP.Key.Name.Substring(0, averageKVP.Key.Name.Length - 3);
                            }
                        }
                        PELTAVELStorageService.RevertAveragesData(ProjectService.CurrentProject, editedCellDataUnsaved, groupForAverageStorageKey.Replace(GetText("SourceNumberPrefix"), "S"));
                    }
                    else toResetCurrentMeasurement = PELTAVELStorageService.RevertMeasurementData(ProjectService.CurrentProject, ProjectService.CurrentProject.CurrentMeasurement, editedCellDataUnsaved);

                    // When the measurement revert returns false for a T2 cell, the current values
                    // are reset at once on this thread instead of reloading the grid.
                    if (!toResetCurrentMeasurement && editedCellDataUnsaved.Function.ToUpper().Contains("T2"))
                    {
                        IsRecalculating = true;
                        RevertResetCurrent();
                        IsRecalculating = false;
                        // Redraws the dashed spectrum for the reverted row after the reset.
                        ScaleAndDashSpectrum(currentRowView);
                        Mouse.OverrideCursor = null;
                    }
                    else
                    {
                        // Full reload on the main thread after the command returns. Average rows
                        // skip the dashed spectrum redraw.
                        Task.Run(() => InvokeOnMainThread(() =>
                        {
                            IsRecalculating = true;
                            ShouldRefocus = true;
                            ProjectServiceSelectedMeasurementsChanged(this, null);
                            IsRecalculating = false;
                            if (!(item is OverviewAverageModel))
                                ScaleAndDashSpectrum(currentRowView);
                            Mouse.OverrideCursor = null;
                        }, true));
                    }
                }
            }, true));

        /// <summary>
        /// Invoke only when .NET Property changed event handler is triggered
        /// </summary>
        public void InvokeRefocus()
        {
            // Does nothing until both a row and a column are selected.
            if (SelectedRowIndex != -1 && SelectedIndex != -1)
            {
                // The column sent is absolute, FirstValueColumn plus SelectedIndex.
                // SelectedCellsChanged is then raised by hand with the current cell as the added
                // cell, so selection-driven state updates as if the user had clicked it.
                // ShouldRefocus is cleared afterwards.
                RefocusGrid.Invoke(this, new GridFocusEventArgs(SelectedRowIndex, FirstValueColumn + SelectedIndex));
                SelectedCellsChanged(this, new SelectedCellsChangedEventArgs(new List<DataGridCellInfo> { DataGrid.CurrentCell }, new List<DataGridCellInfo>()));
                ShouldRefocus = false;
            }
        }

        /// <summary>
        /// Column 1 holds the row's TypeText. Decay curve rows first autoscale all plots to one
        /// range. _currentPosition is set to the row text only for the SetDashedSpectrum call.
        /// </summary>
        private void ScaleAndDashSpectrum(DataRowView view)
        {
            var rowItem = view.Row.ItemArray[1] as TypeText;
            if (rowItem?.Group == SuppFunc.DecayCurveDisplay.ToString() || rowItem?.Group == SuppFunc.DecayCurveDisplayFront.ToString())
                AutoscaleAllToSameRange();

            _currentPosition = rowItem.Text;
            SetDashedSpectrum();
            _currentPosition = string.Empty; // reset current position
        }

        /// <summary>
        /// Ignored in the overview view or when there is no data. If the header row named after
        /// SelectedView is collapsed (column 0 false), the key is not applied. Instead that row is
        /// expanded, and the first data row under it is selected, skipping a StdDev row.
        /// </summary>
        protected void PlotService_KeyPressed(object sender, KeyPressedEventArgs e)
        {
            if (SelectedView.ToString() == "OverView" || MeasurementData.Count == 0)
                return;

            for (var i = 0; i < DataTable.Rows.Count; i++)
            {
                if (DataTable.DefaultView[i][0].Equals(false) && DataTable.Rows[i].ItemArray[1].ToString() == SelectedView.ToString())
                {
                    DataTable.DefaultView[i][0] = true;
                    Thread.Sleep(1);
                    // For StdDev GroupBox
                    if (DataTable.Rows[i + 1].ItemArray[1].ToString() != GetText("StdDev"))
                        SelectedRowIndex = i + 1;
                    else
                        SelectedRowIndex = i + 2;

                    // Selecting the current cell https://stackoverflow.com/a/17467704
                    SetGridCurrentCell();
                    return;
                }
            }

            // Up steps back one row when AvoidNavigatingToParentRow allows it and the row is above
            // 0. Otherwise the selection jumps to the parent group.
            if (e.Key == OxyPlot.OxyKey.Up)
            {
                var avoidNavigatingToParentRow = AvoidNavigatingToParentRow();
                if (SelectedRowIndex > 0 & avoidNavigatingToParentRow)
                    SelectedRowIndex--;
                if (!avoidNavigatingToParentRow)
                {
                    NavigateToParentGroup();
                    return;
                }
            }
            else if (e.Key == OxyPlot.OxyKey.Down && SelectedRowIndex + 1 < DataTable.Rows.Count)
            {
                // Down steps one row unless the next row has a different group. In that case it
                // goes into the child group instead.
                if (DataTable.Rows[SelectedRowIndex + 1].ItemArray[1] is TypeText nextRow && DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText currentRow)
                {
                    // If the group is changed to the next cell row, navigate to the child
                    if (nextRow.Group != currentRow.Group)
                    {
                        NavigateToChildGroup();
                        return;
                    }
                }

                SelectedRowIndex++;
            }

            // Moves the grid's current cell to the new SelectedRowIndex.
            SetGridCurrentCell();
        }

        /// <summary>
        /// Only works on non-"LF_" rows. It looks for the first row whose group contains "LF_" plus
        /// the current group, ignoring case; "A1" matches "LF_A1". That row is expanded, and if its
        /// group has rows, the first data row is selected, skipping StdDev.
        /// </summary>
        private void NavigateToChildGroup()
        {
            var currentRow = DataTable.Rows[SelectedRowIndex].ItemArray[1] as TypeText;
            if (currentRow == null || currentRow.Group.Contains("LF_"))
                return;

            // Auto fill if there are child grouping
            for (var i = 0; i < DataTable.Rows.Count; i++)
            {
                if (DataTable.Rows[i].ItemArray[1] is TypeText row && row.Group.ToUpper().Contains("LF_" + currentRow.Group.ToUpper()))
                {
                    if (DataTable.DefaultView[i][0].Equals(false))
                    {
                        DataTable.DefaultView[i][0] = true;
                        Thread.Sleep(1);
                    }
                    // Stops without moving if the child header has no following row in its own
                    // group.
                    if (!DoesGroupContainRows(i, row))
                        return;

                    // For StdDev GroupBox
                    if (DataTable.Rows[i + 1].ItemArray[1].ToString() == GetText("StdDev"))
                        SelectedRowIndex = i + 2;
                    else
                        SelectedRowIndex = i + 1;

                    SetGridCurrentCell();
                    return;
                }
            }
        }

        /// <summary>
        /// Removes "LF_" from the current group and selects the first row whose group contains the
        /// rest and which ends its group. A row ends its group when it is the last row or the next
        /// row's group differs. With no match, or on a non-"LF_" row, MeasurementData raises a
        /// change instead.
        /// </summary>
        private void NavigateToParentGroup()
        {
            if (DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText currentRow && currentRow.Group.Contains("LF_"))
            {
                for (var i = 0; i < DataTable.Rows.Count; i++)
                {
                    if (DataTable.Rows[i].ItemArray[1] is TypeText row &&
                        row.Group.ToUpper().Contains(currentRow.Group.ToUpper().Replace("LF_", "")))
                    {
                        if (i == DataTable.Rows.Count - 1 ||
                            (DataTable.Rows[i + 1].ItemArray[1] is TypeText rowPlus1 && rowPlus1.Group.ToUpper() != row.Group.ToUpper()))
                        {
                            SelectedRowIndex = i;
                            SetGridCurrentCell();
                            return;
                        }
                    }
                }
            }
            RaisePropertyChanged(nameof(MeasurementData));
        }

        /// <summary>
        /// Expands the header row at index. Returns true only if a next row exists and has exactly
        /// the same group. For example, if index is the last row, the result is false.
        /// </summary>
        private bool DoesGroupContainRows(int index, TypeText firstCellIterator)
        {
            if (DataTable.DefaultView[index][0].Equals(false))
                DataTable.DefaultView[index][0] = true;

            if (DataTable.Rows.Count == index + 1)
                return false;

            if (DataTable.Rows[index + 1].ItemArray[1] is TypeText row && firstCellIterator.Group == row.Group)
                return true;

            return false;
        }
    }
}
