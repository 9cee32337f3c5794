/*
 * Builds and maintains the rows of a result table that shows spectra as a DataTable. AddColumns
 * first lays out the columns and records the FirstValueColumn, SummaryColumn and StatusColumn
 * indices. AddTableData then appends one header row per average and, when that group is in
 * _expandedGroups, its standard-deviation and position sub rows. RowObjects maps each DataRow back
 * to the model behind it. Changing the Toggle column raises _dataTable_ColumnChanged, which calls
 * AddRowsAfter or RemoveRowsAfter to insert or remove a group's sub rows and keeps _expandedGroups
 * in step, so a later rebuild shows the same groups expanded.
 */
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;

using Core.Converters;
using Core.Models.PostProcessing;
using static Core.Models.PostProcessing.BACalculation;
using Core.ViewModels;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DORRIBEX.Shared.Core.Ba.Services;

/// <summary>Represents a model view for the base result table, which stores values that can be shown in table form.</summary>
public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Adds the row of an average to the table, followed by its sub rows when the group is expanded.
    /// </summary>
    protected virtual void AddTableData(SuppFunc suppFunc, OverviewAverageModel average, string? name = null, int insertIndex = -1)
    {
        // Every row array has one slot per column, and the slots are filled left to right in the
        // order AddColumns created the columns. Any slot not written is stored as DBNull when the
        // row is added.
        object[] rowItemArray = new object[_columnsData.Count];
        var rowItemArrayIndex = 0;

        // No row is added at all unless the table has a column whose local name matches the text
        // for "Type" or "Position".
        if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal))
            || _columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Position"), StringComparison.Ordinal)))
        {

            // A null average still produces a header row, with no value cells; see the branch at
            // the end of this method.
            if (average != null)
            {
                // Column 0 is the Toggle column, so a group that was expanded before the rebuild
                // is shown expanded again.
                if (_expandedGroups.Contains(suppFunc.ToString()))
                    rowItemArray[rowItemArrayIndex++] = true;
                else
                    rowItemArray[rowItemArrayIndex++] = false;

                // The TypeText group is always the function name, which RemoveRowsAfter uses to
                // find this group's sub rows. The shown text is the explicit name if one is given,
                // otherwise empty for AverageLimit or the function name for other functions.
                rowItemArray[rowItemArrayIndex++] = new Models.TypeText(suppFunc.ToString(), name ?? (suppFunc == SuppFunc.AverageLimit ? string.Empty : suppFunc.ToString() ?? ""));

                if (average.Spectrum != null)
                {
                    // The per-band warnings are ORed into one mask for the whole row. For example,
                    // bands with warnings 0b01 and 0b10 give 0b11, so the row's quality and
                    // message cover every warning found in any band.
                    long[]? sixdBWarnings = Check6dBRule(average.Spectrum, suppFunc);
                    Status status = 0;
                    string message = string.Empty;

                    if (sixdBWarnings != null)
                    {
                        long warnings = sixdBWarnings.Aggregate(0L, (current, s) => current | s);
                        status = CalculationSupport.EvaluateRTStatus(warnings);
                        message = StatusMessageHelper.GetStatusMessage(warnings);
                    }

                    // The three leading cells after Type match the non-classification layout
                    // (Quality, Included, Link). AverageLimit instead matches the classification
                    // layout, which is Result, Quality, Included, with a NaN result.
                    if (suppFunc != SuppFunc.AverageLimit)
                    {
                        rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(status, message);
                        rowItemArray[rowItemArrayIndex++] =
                            new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                        rowItemArray[rowItemArrayIndex++] = new Models.LinkIcon();
                    }
                    else
                    {
                        rowItemArray[rowItemArrayIndex++] = new Models.ValueDouble(double.NaN);
                        rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, string.Empty);
                        rowItemArray[rowItemArrayIndex++] =
                            new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                    }

                    // One value cell is written per spectrum value, starting right after the
                    // leading cells, so the spectrum length is expected to match the number of
                    // band columns.
                    for (var i = 0; i < average.Spectrum.Values.Count(); i++)
                    {
                        float value = average.Spectrum.Values[i];

                        // Dn-type functions keep every value. Other functions show values below
                        // -20 as empty (NaN); for example, -25 becomes NaN while -20 is kept.
                        Models.ValueDouble spectrumValued = suppFunc switch
                        {
                            SuppFunc.AveragedDnLogarithmic or SuppFunc.AverageDn or SuppFunc.AverageDnT =>
                                new Models.ValueDouble(value),
                            _ => value < -20
                                ? new Models.ValueDouble(double.NaN)
                                : new Models.ValueDouble(value)
                        };

                        // Reverb and LossIndex additionally blank any negative value, so -0.5
                        // becomes NaN here even though it passed the -20 filter. Reverb and
                        // LossIndex are then shown with 2 decimals; all other functions use the
                        // program setting.
                        spectrumValued = suppFunc is SuppFunc.AverageReverb or SuppFunc.AverageLossIndex && value < 0 //Ta bort alla negativa värden från kolumnen Summering
                            ? new Models.ValueDouble(double.NaN)
                            : spectrumValued;

                        (spectrumValued.NumberOfDecimals, spectrumValued.Group) = (suppFunc switch
                        {
                            SuppFunc.AverageReverb or SuppFunc.AverageLossIndex => 2,
                            _ => ProgramSettings.CurrentDecimalPlaces
                        }, suppFunc.ToString());

                        // Removing the handler before adding it keeps it from being attached twice
                        // to the same cell object.
                        spectrumValued.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                        spectrumValued.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;

                        // UnModifiedValue holds the original value only when the cell was changed.
                        // For example, value 45.0 with original 47.5 stores 47.5, while equal
                        // values store negative infinity to mark the cell as unmodified.
                        if (average.Spectrum.OriginalValues != null)
                            spectrumValued.UnModifiedValue = value !=
                                                             average.Spectrum.OriginalValues[i]
                                ? average.Spectrum.OriginalValues[i]
                                : double.NegativeInfinity;

                        // Each band cell also carries its own status and tooltip from that band's
                        // warning bits, separate from the row-wide mask.
                        if (sixdBWarnings != null)
                        {
                            spectrumValued.Status = CalculationSupport.EvaluateRTStatus(sixdBWarnings[i]);
                            spectrumValued.Tooltip = StatusMessageHelper.GetStatusMessage(sixdBWarnings[i]);
                        }

                        rowItemArray[rowItemArrayIndex++] = spectrumValued;
                    }

                    // The summary column shows the combined warning message on one line, with CR
                    // LF pairs replaced by spaces.
                    rowItemArray[rowItemArrayIndex++] =
                        new Models.TypeText(string.Empty, message.Replace("\r\n", " "));
                    // The last column is GroupMarker, a string column, so header rows store "True"
                    // here while sub rows store "False".
                    rowItemArray[rowItemArrayIndex] = true;
                }
                else
                {
                    // Without a spectrum, the same leading placeholders are written as in the
                    // spectrum branch, but there are no warnings, so the quality is 0 with an
                    // empty message.
                    if (suppFunc != SuppFunc.AverageLimit)
                    {
                        rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, string.Empty);
                        rowItemArray[rowItemArrayIndex++] =
                            new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                        rowItemArray[rowItemArrayIndex++] = new Models.LinkIcon();
                    }
                    else
                    {
                        rowItemArray[rowItemArrayIndex++] = new Models.ValueDouble(double.NaN);
                        rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, string.Empty);
                        rowItemArray[rowItemArrayIndex++] =
                            new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                    }


                    // The placeholder band cells are skipped only when the position list exists
                    // and is empty. A null list also enters the loop, because null != 0 is true.
                    if (average.OverViewPositions?.Count != 0)
                    {
                        for (int i = FirstValueColumn; i < _columnsData.Count - 2; i++)
                        {
                            double value = double.NaN;
                            Models.ValueDouble spectrumValued = new Models.ValueDouble(value);
                            (spectrumValued.NumberOfDecimals, spectrumValued.Group) = (suppFunc switch
                            {
                                SuppFunc.AverageReverb or SuppFunc.AverageLossIndex => 2,
                                _ => ProgramSettings.CurrentDecimalPlaces
                            }, suppFunc.ToString());
                            spectrumValued.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                            spectrumValued.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;

                            rowItemArray[i] = spectrumValued;
                        }
                    }

                    // The summary and GroupMarker columns are always the last two columns, so they
                    // are set by absolute index rather than through rowItemArrayIndex.
                    rowItemArray[_columnsData.Count - 2] = new Models.TypeText(string.Empty, string.Empty);
                    rowItemArray[_columnsData.Count - 1] = true;
                }

                // RowObjects links the new DataRow to its average; AddRowsAfter and
                // RemoveRowsAfter rely on this to find the group's model.
                var currentRow = DataTable.Rows.Add(rowItemArray);
                RowObjects.Add(currentRow, average);

                // Sub rows for an expanded group are appended directly after the header. The
                // standard-deviation row comes first, and only for the background, source,
                // receiver and reverb averages when the setting is on. The position rows follow in
                // list order.
                if (_expandedGroups.Contains(suppFunc.ToString()))
                {
                    if (ProgramSettings.ShowStandardDeviation && suppFunc is
                            (SuppFunc.AverageBackgroundLevel or SuppFunc.AverageSourceLevel or SuppFunc.AverageReceiverLevel)
                        or SuppFunc.AverageReverb)
                        AddTableOverViewStdDevData(suppFunc, average);

                    foreach (OverviewPositionModel position in average.OverViewPositions)
                        AddTableOverViewData(suppFunc, position);
                }
            }
            else
            {
                // A header with no average is never expanded. Its TypeText ignores the name
                // argument.
                rowItemArray[rowItemArrayIndex++] = false;

                rowItemArray[rowItemArrayIndex++] =
                    new Models.TypeText(suppFunc.ToString(), suppFunc == SuppFunc.AverageLimit ? string.Empty : suppFunc.ToString() ?? "");

                if (suppFunc != SuppFunc.AverageLimit)
                {
                    rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, string.Empty);
                    rowItemArray[rowItemArrayIndex++] = new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                    rowItemArray[rowItemArrayIndex++] = new Models.LinkIcon();
                }
                else
                {
                    rowItemArray[rowItemArrayIndex++] = new Models.ValueDouble(double.NaN);
                    rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, string.Empty);
                    rowItemArray[rowItemArrayIndex++] = new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
                }

                // The null entry in RowObjects makes AddRowsAfter find no parent, so toggling this
                // row adds no sub rows.
                var currentRow = DataTable.Rows.Add(rowItemArray);
                RowObjects.Add(currentRow, null);
            }
        }
    }

    /// <summary>
    /// Builds one sub row for a measurement position. With the default insertIndex of -1 the row is
    /// appended; any other value inserts the row at that table index, which AddRowsAfter uses to
    /// place it under its header.
    /// </summary>
    protected void AddTableOverViewData(SuppFunc suppFunc, OverviewPositionModel overviewPosition, int insertIndex = -1)
    {
        object[] rowItemArray = new object[_columnsData.Count];
        var rowItemArrayIndex = 0;

        // A null position adds nothing, just like a table without a Type or Position column.
        if ((_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal))
             || _columnsData.Any(x =>
                 x.LocalName.Equals(_textProvider.GetText("", "", "Position"), StringComparison.Ordinal))) &&
            overviewPosition != null)
        {
            // Sub rows store false in Toggle. RemoveRowsAfter keeps removing rows only while this
            // value is false and the group matches, so a header row (true) ends the removal.
            rowItemArray[rowItemArrayIndex++] = false;
            rowItemArray[rowItemArrayIndex++] = new Models.TypeText(suppFunc.ToString(), overviewPosition.PositionName ?? "");

            // Unlike the average rows, the spectrum is not null-checked here; the position is
            // expected to carry one.
            long[]? sixdBWarnings = Check6dBRule(overviewPosition.Spectrum, suppFunc);
            Status status = 0;
            string message = string.Empty;

            // For AverageLimit the combined status and message stay at 0 and empty even when
            // warnings exist, but each band cell still gets its own status below.
            if (suppFunc != SuppFunc.AverageLimit)
            {
                if (sixdBWarnings != null)
                {
                    long warnings = sixdBWarnings.Aggregate(0L, (current, s) => current | s);
                    status = CalculationSupport.EvaluateRTStatus(warnings);
                    message = StatusMessageHelper.GetStatusMessage(warnings);
                }

                rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(status, message);
            }
            else
            {
                rowItemArray[rowItemArrayIndex++] = new Models.ValueDouble(double.NaN);
                rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(status, message);
            }

            //Hitta lagenheten som värdet tillhör
            var partition = ProjectService.CurrentProject.Partitions.FirstOrDefault(p => p.TestType == overviewPosition.Measurement.TestType && (p.SourceRoom?.RoomID ?? -1) == overviewPosition.Measurement.SourceRoomID && (p.ReceiverRoom?.RoomID ?? -1) == overviewPosition.Measurement.ReceiverRoomID);

            // The partition lookup above matches test type and both room IDs, treating a missing
            // room as ID -1 so that it matches a measurement stored with -1. The Included cell is
            // checked unless the position is excluded, and its second flag is false only for
            // AverageDn and AverageDnT.
            rowItemArray[rowItemArrayIndex++] = new Models.IncludedBool(!overviewPosition.Excluded,
                suppFunc is not (SuppFunc.AverageDn or SuppFunc.AverageDnT), suppFunc, overviewPosition.PositionName,
                partition);

            if (suppFunc != SuppFunc.AverageLimit)
            {
                Models.LinkIcon icon = new();

                // Only linked positions get a link image; other positions get an empty LinkIcon.
                if (overviewPosition.Linked)
                {
                    icon.Image = Helpers.Icons.GetImageSourceFromNodeTypeName(Helpers.IconsTypes.Link);

                    // A position from another project names that project in its tooltip and gets
                    // no partition. A local link points to the matching partition, or shows the
                    // deleted-position text when no partition matched.
                    if (overviewPosition.FromAnotherProject)
                    {
                        icon.Tooltip = string.Format(GetText("LinkedProject"),
                            overviewPosition.Measurement.OriginalProject);
                    }
                    else
                    {
                        icon.Tooltip = partition == null ? GetText("LinkedPositionDeleted") :
                            string.Format(GetText("LinkedPosition"), partition, partition.TestType);
                        icon.Partition = partition;
                    }
                }

                rowItemArray[rowItemArrayIndex++] = icon;
            }

            // The value filtering repeats the average-row rule (values below -20 become NaN unless
            // the function is Dn-type). The extra removal of negative values for Reverb and
            // LossIndex is not applied to position rows.
            for (var i = 0; i < overviewPosition.Spectrum.Values.Count(); i++)
            {
                float value = overviewPosition.Spectrum.Values[i];

                Models.ValueDouble spectrumValued = suppFunc switch
                {
                    SuppFunc.AveragedDnLogarithmic or SuppFunc.AverageDn or SuppFunc.AverageDnT =>
                        new Models.ValueDouble(value),
                    _ => value < -20
                        ? new Models.ValueDouble(double.NaN)
                        : new Models.ValueDouble(value)
                };

                (spectrumValued.NumberOfDecimals, spectrumValued.Group) = (suppFunc switch
                {
                    SuppFunc.AverageReverb or SuppFunc.AverageLossIndex => 2,
                    _ => ProgramSettings.CurrentDecimalPlaces
                }, suppFunc.ToString());

                spectrumValued.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                spectrumValued.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;

                if (overviewPosition.Spectrum.OriginalValues != null)
                    spectrumValued.UnModifiedValue = value !=
                                                     overviewPosition.Spectrum.OriginalValues[i]
                        ? overviewPosition.Spectrum.OriginalValues[i]
                        : double.NegativeInfinity;

                if (sixdBWarnings != null)
                {
                    spectrumValued.Status = CalculationSupport.EvaluateRTStatus(sixdBWarnings[i]);
                    spectrumValued.Tooltip = StatusMessageHelper.GetStatusMessage(sixdBWarnings[i]);
                }

                rowItemArray[rowItemArrayIndex++] = spectrumValued;
            }

            rowItemArray[rowItemArrayIndex++] =
                new Models.TypeText(string.Empty, message.Replace("\r\n", " "));
            // The string "False" in GroupMarker marks this as a sub row.
            rowItemArray[rowItemArrayIndex] = false.ToString();

            if (insertIndex == -1)
            {
                var currentRow = DataTable.Rows.Add(rowItemArray);
                RowObjects.Add(currentRow, overviewPosition);
            }
            else
            {
                // When inserting, a detached row is filled through ItemArray and then placed at
                // the given index, which shifts the later rows down.
                var newRow = DataTable.NewRow();
                newRow.ItemArray = rowItemArray;
                DataTable.Rows.InsertAt(newRow, insertIndex);
                RowObjects.Add(newRow, overviewPosition);
            }
        }
    }

    /// <summary>
    /// Builds the standard-deviation sub row of an average, using the five-cell leading layout of
    /// the non-classification table.
    /// </summary>
    private void AddTableOverViewStdDevData(SuppFunc suppFunc, OverviewAverageModel Average, int insertIndex = -1)
    {
        object[] rowItemArray = new object[_columnsData.Count];
        var rowItemArrayIndex = 0;

        // Unlike the other row builders, this one requires a "Type" column only, so it adds
        // nothing in a table laid out with "Position".
        if (_columnsData.Any(x => x.LocalName.Equals(GetText("Type"), StringComparison.Ordinal))
            && Average != null)
        {
            rowItemArray[rowItemArrayIndex++] = false;
            rowItemArray[rowItemArrayIndex++] = new Models.TypeText(suppFunc.ToString(), GetText("StdDev"));
            rowItemArray[rowItemArrayIndex++] = new Models.QualityImage(0, "");
            rowItemArray[rowItemArrayIndex++] = new Models.IncludedBool(false, false, suppFunc, string.Empty, null);
            rowItemArray[rowItemArrayIndex++] = new Models.LinkIcon();

            // The band count is the total columns minus the leading columns and the trailing
            // summary and GroupMarker columns. For example, 28 columns with FirstValueColumn 5
            // give 28 - 7 = 21 band cells.
            int nrOfValueColumns = _columnsData.Count() - (FirstValueColumn + 2);

            for (int i = 0; i < nrOfValueColumns; i++)
            {
                // Each standard deviation is converted through TodB100Float before display.
                // Without deviation data, every band cell is NaN.
                double stdDev = Average.Spectrum?.StdDeviations == null
                    ? double.NaN
                    : GeneralHelper.TodB100Float(Average.Spectrum.StdDeviations[i]);
                Models.ValueDouble spectrumValued = new Models.ValueDouble(stdDev);

                (spectrumValued.NumberOfDecimals, spectrumValued.Group) = (suppFunc switch
                {
                    SuppFunc.AverageReverb or SuppFunc.AverageLossIndex => 2,
                    _ => ProgramSettings.CurrentDecimalPlaces
                }, suppFunc.ToString());

                spectrumValued.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                spectrumValued.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;

                rowItemArray[rowItemArrayIndex++] = spectrumValued;
            }

            rowItemArray[rowItemArrayIndex++] = new Models.TypeText(string.Empty, "");
            // Like position rows, this row is marked "False" in GroupMarker so that it is removed
            // with its group.
            rowItemArray[rowItemArrayIndex] = false.ToString();

            if (insertIndex == -1)
            {
                var currentRow = DataTable.Rows.Add(rowItemArray);
                RowObjects.Add(currentRow, Average);
            }
            else
            {
                var newRow = DataTable.NewRow();
                newRow.ItemArray = rowItemArray;
                DataTable.Rows.InsertAt(newRow, insertIndex);
                RowObjects.Add(newRow, Average);
            }
        }
    }

    /// <summary>
    /// Finds the first row that has any cell whose text equals rowToOpen, then expands or collapses
    /// the rows after it. If no cell matches, nothing happens.
    /// </summary>
    public void TestToggleSubRowsOnTable(bool isOpen, string rowToOpen)
    {
        DataRowCollection? rows = DataTable.Rows;
        DataRow? myRow = null;
        // The inner break only leaves the cell loop; the check after it stops the row loop, so the
        // first matching row in table order wins.
        foreach (DataRow dataRow in rows)
        {
            for (int i = 0; i < dataRow.ItemArray.Length; i++)
            {
                if (dataRow.ItemArray[i].ToString() == rowToOpen)
                {
                    myRow = dataRow;
                    break;
                }
            }

            if (myRow != null)
            {
                break;
            }
        }

        if (myRow == null)
            return;

        if (isOpen)
            AddRowsAfter(myRow);
        else
            RemoveRowsAfter(myRow);
    }

    /// <summary>
    /// Handles edits of the Toggle column; ProposedValue is the new checkbox state and must be a
    /// bool.
    /// </summary>
    protected void _dataTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
    {
        // Accepting the change before rows are added or removed makes the toggle value stick and
        // takes the header row out of edit mode.
        if (e.Column.ColumnName == "Toggle")
        {
            // To ensure correct storing of information and to avoid the BStable-row being in edit-mode
            e.Row.AcceptChanges();
            if ((bool)e.ProposedValue)
                AddRowsAfter(e.Row);
            else
                RemoveRowsAfter(e.Row);
        }
    }

    /// <summary>
    /// Inserts the standard-deviation and position rows of the group directly below the header row.
    /// </summary>
    protected virtual void AddRowsAfter(DataRow group)
    {
        // The handler is detached while rows are inserted so that adding rows with Toggle values
        // does not re-enter this method; it is reattached at the end.
        DataTable.ColumnChanged -= _dataTable_ColumnChanged;
        int index = DataTable.Rows.IndexOf(group);

        // A header whose RowObjects entry is not an average, such as the null entry from a missing
        // average, gets no sub rows.
        OverviewAverageModel? parent = RowObjects[DataTable.Rows[index]] as OverviewAverageModel;

        if (parent != null)
        {
            // The counter starts at 1 so that the first sub row lands at index + 1. Each insertion
            // then moves the next slot down by one, which keeps the sub rows in order under the
            // header.
            var counter = 1;

            if (ProgramSettings.ShowStandardDeviation && parent.Function is
                   (SuppFunc.AverageBackgroundLevel or SuppFunc.AverageSourceLevel or SuppFunc.AverageReceiverLevel)
                   or SuppFunc.AverageReverb)
                AddTableOverViewStdDevData(parent.Function, parent, index + counter++);

            // Each position row uses the position's own Function rather than the parent's, so its
            // TypeText group comes from the position.
            foreach (OverviewPositionModel position in parent.OverViewPositions)
            {
                AddTableOverViewData(position.Function, position, index + counter++);
            }
        }

        // Recording the group lets AddTableData re-expand it when the table is rebuilt.
        if (parent != null && !_expandedGroups.Contains(parent.Function.ToString()))
            _expandedGroups.Add(parent.Function.ToString());
        RaisePropertyChanged("MeasurementData");
        DataTable.ColumnChanged += _dataTable_ColumnChanged;
        // The cursor is restored to the previously selected cell, since the inserted rows shift
        // the row indices.
        SetTablecursor(SelectedIndex, SelectedRowIndex);
    }

    /// <summary>
    /// Removes the contiguous run of sub rows under a header and forgets that the group was
    /// expanded.
    /// </summary>
    protected virtual void RemoveRowsAfter(DataRow group)
    {
        int index = DataTable.Rows.IndexOf(group);

        DataTable.ColumnChanged -= _dataTable_ColumnChanged;
        // Column 1 holds the TypeText whose Group identifies the rows that belong to this header.
        Models.TypeText? groupTag = DataTable.Rows[index].ItemArray[1] as Models.TypeText;
        OverviewAverageModel? parent = RowObjects[DataTable.Rows[index]] as OverviewAverageModel;
        var j = index + 1;
        // j never advances, because each RemoveAt shifts the next row into slot j. The loop stops
        // at the table end, at any row whose Toggle is true (the next header), or at a row from
        // another group.
        if (groupTag != null)
            while (DataTable.Rows.Count > j && !(bool)DataTable.Rows[j].ItemArray[0] && DataTable.Rows[j].ItemArray[1] is Models.TypeText tag &&
                   tag.Group == groupTag.Group)
            {
                // The RowObjects entry is removed before the row leaves the table, while the same
                // DataRow is still its key.
                RowObjects.Remove(DataTable.Rows[j]);
                DataTable.Rows.RemoveAt(j);
            }

        if (parent != null)
        {
            // Removing the group name makes a later rebuild show this group collapsed.
            if (_expandedGroups.Contains(parent.Function.ToString()))
                _expandedGroups.Remove(parent.Function.ToString());
        }

        RaisePropertyChanged("MeasurementData");
        DataTable.ColumnChanged += _dataTable_ColumnChanged;
    }

    /// <summary>
    /// Method to set up columns for DataTable
    /// </summary>
    protected void AddColumns(Measurement? measurement, SuppTask suppTask = 0)
    {
        // Each call starts a fresh column list and a fresh DataTable, so rows from an earlier
        // layout are dropped.
        var colIndex = 0;
        _columnsData = new List<ParameterColumnData>();
        DataTable = new DataTable();
        DataTable.Columns.Clear();
        DataTable.Rows.Clear();

        // Toggle is always column 0; every row builder writes its expand flag into this column.
        AddColumn("Toggle", ref colIndex, false, typeof(bool));

        // Both layouts have five leading columns, so FirstValueColumn is 5 either way.
        // StatusColumn is set to the index of Quality before that column is added.
        if (suppTask != SuppTask.Classification)
        {
            AddColumn(GetText("Type"), ref colIndex, false, typeof(Models.TypeText));
            StatusColumn = colIndex;
            AddColumn(GetText("Quality"), ref colIndex, false, typeof(Models.QualityImage));
            AddColumn(GetText("Included"), ref colIndex, false, typeof(Models.IncludedBool));
            AddColumn(GetText("Link"), ref colIndex, false, typeof(Models.LinkIcon));
        }
        else
        {
            AddColumn(GetText("Position"), ref colIndex, false, typeof(Models.TypeText));
            AddColumn(GetText("Result"), ref colIndex, false, typeof(Models.ValueDouble));
            StatusColumn = colIndex;
            AddColumn(GetText("Quality"), ref colIndex, false, typeof(Models.QualityImage));
            AddColumn(GetText("Included"), ref colIndex, false, typeof(Models.IncludedBool));
        }

        // Without a measurement, no band columns are created. The summary column then becomes the
        // status, summary and first-value column at once, for example index 5 followed by
        // GroupMarker at 6.
        if (measurement == null)
        {
            StatusColumn = colIndex;

            AddColumn(suppTask != SuppTask.Classification ? GetText("Summary") : GetText("Classification"), ref colIndex, false,
                typeof(Models.TypeText));

            SummaryColumn = colIndex;
            FirstValueColumn = colIndex;

            AddColumn("GroupMarker", ref colIndex, false, typeof(string));
        }
        else
        {
            // With a measurement, the band columns start right after the leading columns. One
            // column is added per band of the current partition's display axis, named by its
            // frequency.
            FirstValueColumn = colIndex;

            AxisDescriptor? axisDescriptor = ProjectService.CurrentProject.GetDisplayAxisDescriptor(ProjectService.CurrentProject.CurrentPartition.FrequencyRange);

            for (int i = 0; i < axisDescriptor.NoOfBands; i++)
                AddColumn(FrequencyConverter.GetFrequency(i, axisDescriptor.FirstValue, axisDescriptor.Delta),
                    ref colIndex, false, typeof(Models.ValueDouble));

            // The summary and GroupMarker columns are the last two columns, which the row builders
            // address as Count - 2 and Count - 1.
            SummaryColumn = colIndex;
            AddColumn(suppTask != SuppTask.Classification ? GetText("Summary") : GetText("Classification"), ref colIndex, false,
                typeof(Models.TypeText));
            AddColumn("GroupMarker", ref colIndex, false, typeof(string));
        }
    }

    /// <summary>
    /// Registers a column both in _columnsData, with its local name and position, and in the
    /// DataTable. currIndex advances by one per call.
    /// </summary>
    private void AddColumn(string name, ref int currIndex, bool localizeName, Type type)
    {

        // A dot in a column name is replaced by a comma, so a name such as 31.5 becomes 31,5.
        name = name.Replace(".", ",");

        var localName = localizeName ? _textProvider.GetText("", "", name) : name;
        // The Toggle column gets an empty local name and caption, so it shows no header text.
        localName = localName == "Toggle" ? "" : localName;

        _columnsData.Add(new ParameterColumnData()
        {
            Name = name,
            LocalName = localName,
            Index = currIndex++
        });

        DataTable.Columns.Add(new System.Data.DataColumn()
        {
            DataType = type,
            Caption = name == "Toggle" ? "" : localName,
            ColumnName = name
        });
    }

    public virtual SuppFunc SelectedView
    {
        // If the stored view is not in ViewsCollection, the getter falls back to the first key, or
        // to the default SuppFunc when the collection is empty.
        get => ViewsCollection.ContainsKey(_selectedView) ? _selectedView : ViewsCollection.Keys.FirstOrDefault();
        set
        {
            // Setting the same value again returns early and does not update the Selected flags.
            if (_selectedView == value)
            { return; }

            _selectedView = value;

            // Selected is compared against the getter rather than the stored value, so setting a
            // view that is not in the collection marks the fallback view as selected.
            foreach (KeyValuePair<SuppFunc, LevelOverviewModel> view in this.ViewsCollection)
            {
                view.Value.Selected = view.Key == SelectedView;
            }
        }
    }
}
