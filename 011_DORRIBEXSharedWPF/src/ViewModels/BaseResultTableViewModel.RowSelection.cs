/*
 * Keeps the result table's selected row, the selected cell and the linked spectrum and decay plots
 * in step. UpdateSelectedCell moves every view to a frequency index, re-selects the grid cell and
 * drives the spectrum cursor. Setting SelectedRowIndex clamps the row, clears earlier position
 * selections, draws the dashed spectrum and picks which T2 ensemble average the decay plot shows,
 * keyed by calculation setting, relation and band. SetDashedSpectrum highlights either a single
 * position or the average curve for the row's function group.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// A negative FrequencyIndex means there is no new frequency: the table cursor is placed from
    /// the selected view's current SelectedIndex and SelectedRowIndex instead.
    /// </summary>
    protected void UpdateSelectedCell(int FrequencyIndex, SuppFunc function)
    {
        // getParentFunction is false only while SelectedView is assigned here and is set back to
        // true straight afterwards.
        getParentFunction = false;
        if (UseResultView) SelectedView = function;
        getParentFunction = true;
        if (FrequencyIndex >= 0)
        {
            // Every view gets the same index, so all plots point at the same frequency.
            foreach (var itemView in ViewsCollection)
                itemView.Value.SelectedIndex = FrequencyIndex;

            // Each guard prevents an out-of-range index or a null CurrentColumn when the grid is
            // empty or no cell has focus yet.
            if (SelectedRowIndex >= 0 && DataGrid.Items.Count > 0 && DataGrid.Columns.Count > 0 && DataGrid.CurrentColumn != null && DataGrid.CurrentColumn.DisplayIndex != -1)
            {
                var row = DataGrid.Items[SelectedRowIndex];
                var col = DataGrid.Columns[DataGrid.CurrentColumn.DisplayIndex];
                var cellInfo = new DataGridCellInfo(row, col);

                // If the target cell is already selected, the selection is left as it is;
                // otherwise it is replaced by that single cell.
                if (!DataGrid.SelectedCells.Contains(cellInfo))
                {
                    DataGrid.SelectedCells.Clear();
                    DataGrid.SelectedCells.Add(new DataGridCellInfo(row, col));
                }
            }

            // The cursor handler is called directly, with a null sender, so the spectrum cursor
            // follows the table.
            SpectrumPlotModelCursorAction(null, new CursorActionEventArgs(SelectedView, FrequencyIndex));
        }
        else
            SetTablecursor(ViewsCollection[SelectedView].SelectedIndex, SelectedRowIndex);
    }

    /// <summary>
    /// Every assignment clears the earlier position selections first, then updates the spectrum and
    /// decay plots for the new row.
    /// </summary>
    public int SelectedRowIndex
    {
        get => _selectedRowIndex;
        set
        {
            SetProperty(ref _selectedRowIndex, value);
            ClearSelectedPositions();
            // Negative indices and empty tables stop after the clear, so they leave no row
            // highlighted.
            if (_selectedRowIndex < 0 || RowObjects.Count == 0)
                return;
            // An index past the end is clamped to the last row, e.g. 15 with 10 rows becomes 9.
            _selectedRowIndex = Math.Min(_selectedRowIndex, RowObjects.Count - 1);
            // RESPONSE
            if (SPCSingleValueViewsCollection.ContainsKey(SPCSingleValue.Response))
            {
                // When a Response single-value view exists, nothing beyond the clear is done: no
                // dashed spectrum and no decay plot update.
                return;
            }
            // DASHED

            if (SelectedView is not (SuppFunc.T5 or SuppFunc.StdT5))
                SetDashedSpectrum();
            // UPDATE DECAYPLOTS
            if ((ViewsCollection.ContainsKey(SuppFunc.T2) || ViewsCollection.ContainsKey(SuppFunc.RT))
                && ProjectService.CurrentProject.Active)
            {
                // Column 3 must hold an IncludedBool and column 1 a TypeText whose Group contains
                // "T2" (ignoring case). Otherwise the decay plot is not touched.
                var row = DataTable.Rows[SelectedRowIndex];
                var included = row[3] as IncludedBool;
                if (included != null)
                {
                    var type = row.ItemArray[1] as TypeText;
                    if (type != null && type.Group.ToUpper().Contains("T2") && IsVisible)
                    {
                        var showNoAverage = false;
                        var fr = ProjectService.CurrentProject.CurrentPartition.FrequencyRange;
                        // Example: with BandwidthDelta 1, SelectedBandIndex 5 and IndexOf1000Hz 3,
                        // bandIndex is 5+6-3 = 8; with any other delta it is 5+30-3 = 32.
                        var bandIndex = fr.BandwidthDelta == 1 ? PlotService.SelectedBandIndex + 6 - fr.IndexOf1000Hz : PlotService.SelectedBandIndex + 30 - fr.IndexOf1000Hz;
                        // Each branch tries the band-specific key (with " {bandIndex}" appended)
                        // first, then the key without the band. If neither is found, the average
                        // is set to null and showNoAverage is raised.
                        if (ProjectService.CurrentProject.AppSetup.EnsembleAveraging && row[1].ToString() == "T2" && !ShowingRelation)
                        {
                            // Plain ensemble averaging keys on CalculateUsing alone, optionally
                            // followed by the band.
                            if (ProjectService.CurrentProject.T2EnsembleAverages
                                    .ContainsKey($"{ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[$"{ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"];
                            else if (ProjectService.CurrentProject.T2EnsembleAverages.ContainsKey(ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString()))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString()];
                            else
                            {
                                ProjectService.CurrentProject.T2EnsembleAverage = null;
                                showNoAverage = true;
                            }
                        }
                        else if (ShowingRelation && row[1].ToString() == "T2")
                        {
                            // When a relation is being shown, the key is prefixed with
                            // SelectedRelation.
                            if (ProjectService.CurrentProject.T2EnsembleAverages
                                    .ContainsKey($"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[$"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"];
                            else if (ProjectService.CurrentProject.T2EnsembleAverages
                                         .ContainsKey($"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[$"{SelectedRelation} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"];
                            else
                            {
                                ProjectService.CurrentProject.T2EnsembleAverage = null;
                                showNoAverage = true;
                            }
                        }
                        else if (ShowRelations && !ShowingRelation)
                        {
                            // In relations mode without an active relation, the row's own type
                            // text is the key prefix.
                            if (ProjectService.CurrentProject.T2EnsembleAverages
                                    .ContainsKey($"{row[1]} {ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[$"{row[1]} {ProjectService.CurrentProject.AppSetup.CalculateUsing} {$"{bandIndex}"}"];
                            else if (ProjectService.CurrentProject.T2EnsembleAverages
                                         .ContainsKey($"{row[1]} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"))
                                ProjectService.CurrentProject.T2EnsembleAverage =
                                    ProjectService.CurrentProject.T2EnsembleAverages[$"{row[1]} {ProjectService.CurrentProject.AppSetup.CalculateUsing}"];
                            else
                            {
                                ProjectService.CurrentProject.T2EnsembleAverage = null;
                                showNoAverage = true;
                            }
                        }
                        else if (GetText("StdDev") == row[1].ToString())
                        {
                            ProjectService.CurrentProject.T2EnsembleAverage = null;
                            showNoAverage = true;
                        }
                        else
                        {
                            ProjectService.CurrentProject.T2EnsembleAverage = null;
                        }

                        // With an extended frequency range, bands below index 4 always show "no
                        // average", whichever key was found.
                        if (fr.ExtendFrequencyRange && PlotService.SelectedBandIndex < 4)
                            showNoAverage = true;
                        // The row's type text and the partition of its IncludedBool select the
                        // decay curve to draw.
                        UpdateDecayPlot(row[1].ToString(), included.Partition, showNoAverage);
                    }
                }
            }
            else if (ViewsCollection.ContainsKey(SuppFunc.SPC))
                RefreshData();
        }
    }

    /// <summary>
    /// The row's TypeText Group must exactly name a SuppFunc value, or Enum.Parse throws.
    /// </summary>
    protected virtual void SetDashedSpectrum()
    {
        var row = DataTable.Rows[SelectedRowIndex];
        var suppfunc = (SuppFunc)Enum.Parse(typeof(SuppFunc), ((TypeText)row.ItemArray[1]).Group);
        var curViewModel = ViewsCollection[suppfunc];

        // The average's 6 dB status is recomputed before the early return, so it is refreshed even
        // when no spectrum view exists.
        if (curViewModel.Average?.Spectrum != null)
            curViewModel.Average.Spectrum.Status = Check6dBRule(curViewModel.Average.Spectrum, suppfunc);

        if (curViewModel.SpectrumViewModel == null)
            return;

        // RowObjects maps each DataRow to the position or average model it was built from.
        var obj = RowObjects[row];
        if (obj is OverviewPositionModel position)
        {
            // For a position row, the view is switched to its function and the position is flagged
            // as selected. The "{suppfunc}Selected" status circles are removed before the dashed
            // curve is drawn.
            SelectedView = suppfunc;
            position.Selected = true;
            ((BKSpectrumPlotModel)curViewModel.SpectrumViewModel.SpectrumPlotModel).RemoveStatusCirclesFromSeries($"{suppfunc}Selected");
            curViewModel.SetDashedSpectrum(position);
        }
        else if (obj is OverviewAverageModel average)
        {
            // A manual scale is passed on only when both bounds are numbers. Example: (0, NaN)
            // falls back to NaN, NaN for both.
            var manuelScalMaxMin = curViewModel.SpectrumViewModel.AutoOrManuelScaleMaxMin;
            if (!double.IsNaN(manuelScalMaxMin.Item2) && !double.IsNaN(manuelScalMaxMin.Item1))
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                    (OverviewSpectrumPlotModel)curViewModel.SpectrumViewModel.SpectrumPlotModel,
                    curViewModel.Average,
                    curViewModel.Selected,
                    suppfunc.ToString(), false, manuelScalMaxMin.Item1, manuelScalMaxMin.Item2);
            else
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                    (OverviewSpectrumPlotModel)curViewModel.SpectrumViewModel.SpectrumPlotModel,
                    curViewModel.Average,
                    curViewModel.Selected,
                    suppfunc.ToString(), false, double.NaN, double.NaN);
        }
    }
}
