/*
 * Builds the result table and its spectrum plots from the current project's stored averages.
 * LoadData walks ViewsCollection once and sorts each function into one of three cases:
 * single-parameter views get a blank row, views that show no average are cleared, and the rest
 * have averages loaded, filtered, plotted and added as a table row. Both the table and the plots
 * read the same shared state: ViewsCollection, DataTable, RowObjects and the column offsets
 * FirstValueColumn, StatusColumn and SummaryColumn. UpdateSpectrumInTable and UpdateStdDevInTable
 * later rewrite cells of rows that already exist. RevertResetCurrent resets the current
 * measurement's decay data and, in a ResultViewModel, triggers a reload.
 */
using DevExpress.Mvvm;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Logging;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using Status = DORRIBEX.Shared.Core.Models.PostProcessing.Status;
using DevExpress.Mvvm.Native;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The loadAverages flag goes to GetAverages. When it is true, RefreshData also runs at the
    /// end. Each view that reaches the averaging path adds one row through AddTableData, or none if
    /// a later check skips it.
    /// </summary>
    protected virtual void LoadData(bool loadAverages)
    {
        // This is true only for the first average view that reaches GetAverages, and it is cleared
        // right after that call.
        var loadAveragesOnce = true;
        foreach (var keyValuePair in ViewsCollection)
        {
            var function = keyValuePair.Key;
            var spectrumViewModel = keyValuePair.Value.SpectrumViewModel;
            IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages;
            // The DoorRT plot is rescaled on every pass over every view. It auto-zooms only when
            // both bounds are NaN; any other pair, including a single NaN bound, is passed to
            // SetDBRange.
            if (keyValuePair.Key == SuppFunc.DoorRT)
            {
                var doorMinMax = ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.AutoOrManuelScaleMaxMin;

                if (double.IsNaN(doorMinMax.Max) && double.IsNaN(doorMinMax.Min))
                {
                    PartitionOverviewViewModelHelper.Zoom((OverviewSpectrumPlotModel)ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.SpectrumPlotModel, null, SuppFunc.DoorRT);
                }
                else
                {
                    ((BKPlotModel)ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.SpectrumPlotModel).SetDBRange(doorMinMax.Min, doorMinMax.Max);
                }
            }

            // Single-parameter views are tested before IsAverageView. They get a NaN-filled row
            // and never load averages.
            if (IsSingleParameterView(keyValuePair.Key))
            {
                AddSingleSpectrumData(function);
                continue;
            }

            // Any other function that is not an average view just has its plot cleared and gets no
            // table row.
            if (!IsAverageView(keyValuePair.Key))
            {
                keyValuePair.Value.ClearPlot();
                continue;
            }

            if (function == SuppFunc.Signals)
            {
                // In the Source task, Signals shows nothing. Its "SignalsAverage" overlay is also
                // removed from the DoorRT plot so the chart keeps no old curve.
                if (SuppTask == SuppTask.Source)
                {
                    keyValuePair.Value.Title = "";
                    keyValuePair.Value.ClearPlot();
                    if (ViewsCollection.ContainsKey(SuppFunc.DoorRT)) ((BKSpectrumPlotModel)ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.SpectrumPlotModel).RemoveSeries($"{function}Average");
                    continue;
                }

                // The receiver task titles the plot "L1". Any other task puts the localized source
                // room text in front of it.
                keyValuePair.Value.Title = SuppTask == SuppTask.Receiver ? "L1" : GetText("SourceRoom") + @" L1";
            }

            var project = ProjectService.CurrentProject;

            // A null result, or a project with no current partition, sends the view to the else
            // branch, which adds a row with no average.
            averages = PartitionOverviewViewModelHelper.GetAverages(project, function, loadAverages, loadAveragesOnce);
            loadAveragesOnce = false;

            if (averages != null && project.CurrentPartition != null)
            {
                // The flag that follows the metadata is true only for MinLevels.
                var indE = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile,
                    project.GetFunctionMeasurementsMetadata(false, function), project, function,
                    function == SuppFunc.MinLevels, true);

                // A SourceNumberToShow of 0 means no filter. Otherwise an entry stays if it has
                // that source number or its upper-cased parameter name contains T or B. For
                // example, with source 2 shown, a source-1 "L2" entry is dropped but "T20" is
                // kept.
                if (ResultCalculation.SourceNumberToShow != 0) indE = indE.Where(a => a.Item1.SourceNumber == ResultCalculation.SourceNumberToShow || a.Item1.ParameterName.ToUpperInvariant().Contains(@"T") || a.Item1.ParameterName.ToUpperInvariant().Contains(@"B"));

                // Ambient keeps only individual entries whose parameter name contains "LZeq@Pos".
                // This check is case-sensitive.
                if (keyValuePair.Key == SuppFunc.Ambient)
                    indE = indE.Where(x => x.Item1.ParameterName.Contains(@"LZeq@Pos"));

                var linkedMeasurements = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile,
                    project.GetLinkedFunctionMeasurementsMetadata(function), project,
                    function, false, true, true);

                // The linked set is the only one checked for null before it is filtered. It uses
                // the same source and T/B rule as above.
                if (ResultCalculation.SourceNumberToShow != 0 && linkedMeasurements != null) linkedMeasurements = linkedMeasurements.Where(a => a.Item1.SourceNumber == ResultCalculation.SourceNumberToShow || a.Item1.ParameterName.ToUpperInvariant().Contains(@"T") || a.Item1.ParameterName.ToUpperInvariant().Contains(@"B"));

                // The averages are filtered on the spectrum's SourceNumber and the configuration's
                // Name instead of the parameter name.
                if (ResultCalculation.SourceNumberToShow != 0) averages = averages.Where(a => a.Value.SourceNumber == ResultCalculation.SourceNumberToShow || a.Key.Name.ToUpperInvariant().Contains(@"T") || a.Key.Name.ToUpperInvariant().Contains(@"B"));

                //not visualize query and use dtr for not the traffic measurements
                if (this is ResultViewModel && project.IsTraffic && project.IsTrafficFormula && project.Dtr != null &&
                    (function == SuppFunc.Query || function == SuppFunc.Signals))
                    continue;

                // TrafficSoundEnergy appears only under the exact condition that hides Query and
                // Signals. A view skipped here keeps its earlier plot and gets no table row.
                if (!(this is ResultViewModel && project.IsTraffic && project.IsTrafficFormula && project.Dtr != null) &&
                    function == SuppFunc.TrafficSoundEnergy)
                    continue;

                // This picks the partition matching the current source room, receiver room and
                // test type. It may be null and is used only for the TestSXbox check below.
                var partition = project.Partitions.FirstOrDefault(p =>
                    p.SourceRoom == project.CurrentSourceRoom &&
                    p.ReceiverRoom == project.CurrentReceiverRoom &&
                    p.TestType == project.CurrentTestType);

                // Any function whose enum name contains "LF" is dropped when the project does not
                // use low-frequency data.
                if (!ResultCalculation.UseLFProject(project) && function.ToString().Contains("LF")) continue;

                if (function == SuppFunc.NoisePattern && !ResultCalculation.UseLFProjectSourceRoom(project)) continue;

                if ((function is SuppFunc.MinLevels or SuppFunc.MeasuredDnt or SuppFunc.TestSXbox) &&
                    !ResultCalculation.UseLFProjectReceiverRoom(project))
                    continue;

                // TestSXbox also needs the matched partition to name a low-frequency project. A
                // null partition counts as having none.
                if (function == SuppFunc.TestSXbox && string.IsNullOrEmpty(partition?.LowFrequencyProject))
                {
                    continue;
                }

                // The relation options are passed as true only for ReverberationTime, and only
                // when the matching view flags are set.
                var list = PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, function, indE,
                    linkedMeasurements, _textProvider,
                    project, function == SuppFunc.ReverberationTime && ShowingRelation,
                    function == SuppFunc.ReverberationTime && ShowRelations, Relations, SelectedRelation);

                // Only the first entry of the collection is used as the view's average. First
                // throws if the collection is empty.
                var firstAverage = list.First();

                //dirty fix for loading of wrong averages
                if (firstAverage.Spectrum != null &&
                    firstAverage.Spectrum.AxisDescriptor.NoOfBands != (SummaryColumn - FirstValueColumn))
                    return;

                // These low-frequency functions feed their positions into the parent view. The
                // parent plot is then redrawn, keeping a manual scale only when both bounds are
                // set and auto-zooming otherwise.
                if (function == SuppFunc.TestSXbox || function == SuppFunc.NoisePattern ||
                    function == SuppFunc.MinLevels || function == SuppFunc.MeasuredDnt)
                {
                    SuppFunc parent = ParentFunction(function);
                    LevelOverviewModel levelOverviewModel = ViewsCollection[parent];

                    levelOverviewModel.Average.LFPositions = firstAverage.OverViewPositions;

                    if (levelOverviewModel.Average.Spectrum != null && levelOverviewModel.SpectrumViewModel != null)
                    {
                        var maxMin = levelOverviewModel.SpectrumViewModel.AutoOrManuelScaleMaxMin;
                        if (!double.IsNaN(maxMin.Max) && !double.IsNaN(maxMin.Min))
                            PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                                (OverviewSpectrumPlotModel)levelOverviewModel.SpectrumViewModel.SpectrumPlotModel,
                                levelOverviewModel.Average,
                                levelOverviewModel.Selected,
                                parent.ToString(),
                                false, maxMin.Max, maxMin.Min);

                        else
                        {
                            PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                                (OverviewSpectrumPlotModel)levelOverviewModel.SpectrumViewModel.SpectrumPlotModel,
                                levelOverviewModel.Average,
                                levelOverviewModel.Selected,
                                parent.ToString(),
                                false, double.NaN, double.NaN);
                            PartitionOverviewViewModelHelper.Zoom(
                                (OverviewSpectrumPlotModel)levelOverviewModel.SpectrumViewModel.SpectrumPlotModel,
                                levelOverviewModel.Average, parent);
                        }
                    }
                }

                if (firstAverage.Spectrum != null && spectrumViewModel != null)
                {
                    // The status is recomputed with the 6 dB rule before plotting, so the plot and
                    // the table row both show the checked status.
                    firstAverage.Spectrum.Status = Check6dBRule(firstAverage.Spectrum, function);

                    var maxMin = spectrumViewModel.AutoOrManuelScaleMaxMin;
                    if (!double.IsNaN(maxMin.Max) && !double.IsNaN(maxMin.Min))
                        PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                            (OverviewSpectrumPlotModel)spectrumViewModel.SpectrumPlotModel,
                            firstAverage,
                            keyValuePair.Value.Selected,
                            function.ToString(),
                            false, maxMin.Max, maxMin.Min);
                    else
                    {
                        PartitionOverviewViewModelHelper.SetSpectrumPlotTo(
                            (OverviewSpectrumPlotModel)spectrumViewModel.SpectrumPlotModel,
                            firstAverage,
                            keyValuePair.Value.Selected,
                            function.ToString(),
                            false, double.NaN, double.NaN);

                        PartitionOverviewViewModelHelper.Zoom(
                            (OverviewSpectrumPlotModel)spectrumViewModel.SpectrumPlotModel, firstAverage, function);
                    }
                }
                else if (spectrumViewModel != null)
                {
                    // With no spectrum, the view's old series are removed instead of being left on
                    // screen.
                    spectrumViewModel.SpectrumPlotModel.ClearSeries();
                }

                // The DoorRT plot collects one overlay series per function, named
                // "{function}Average". It is added as a calculated spectrum, or removed when the
                // average has no spectrum.
                if (ViewsCollection.ContainsKey(SuppFunc.DoorRT))
                {
                    if (firstAverage.Spectrum != null)
                    {
                        PartitionOverviewViewModelHelper.AddSpectrum(
                            (OverviewSpectrumPlotModel)ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel
                                .SpectrumPlotModel, firstAverage.Spectrum, $"{function}Average",
                            SpectrumType.Calculated);

                        var axisDescriptor = firstAverage.Spectrum.AxisDescriptor;
                        // The band labels are taken from the average's axis descriptor, and the
                        // label count comes from its number of values.
                        ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.SpectrumPlotModel.SetBandLabels(
                            PartitionOverviewViewModelHelper.GetVisibleFrequencyFunction(axisDescriptor),
                            firstAverage.Spectrum.Values.Count());
                    }
                    else
                    {
                        ((BKSpectrumPlotModel)ViewsCollection[SuppFunc.DoorRT].SpectrumViewModel.SpectrumPlotModel)
                            .RemoveSeries($"{function}Average");
                    }
                }

                // The average is stored on the view before its table row is built.
                keyValuePair.Value.Average = firstAverage;

                string isFrom = null;

                // Low-frequency and traffic functions are labelled with their local function name,
                // and Ambient with the current receiver room. All other functions pass null.
                switch (function)
                {
                    case SuppFunc.TrafficSoundEnergy or SuppFunc.NoisePattern or SuppFunc.MinLevels
                        or SuppFunc.MeasuredDnt or SuppFunc.TestSXbox:
                        isFrom = (GeneralHelper.GetLocalFunctionName(function));
                        break;
                    case SuppFunc.Ambient:
                        isFrom = project.CurrentReceiverRoom.ToString();
                        break;
                }

                AddTableData(function, firstAverage, isFrom);
            }
            else
            {
                AddTableData(function, null);
            }
        }

        // Keeps the selection inside the rebuilt rows. With no rows left, the index becomes -1.
        _selectedRowIndex = Math.Min(_selectedRowIndex, RowObjects.Count - 1);

        if (loadAverages)
            //gives text to the filter headers
            RefreshData();
    }
    
    /// <summary>
    /// Functions listed here take the averaging path in LoadData. Any other function that is not a
    /// single-parameter view only has its plot cleared.
    /// </summary>
    private static bool IsAverageView(SuppFunc function)
    {
        switch (function)
        {
            case SuppFunc.Signals:
            case SuppFunc.Query:
            case SuppFunc.StdDev:
            case SuppFunc.ReverberationTime:
            case SuppFunc.TrafficSoundEnergy:
            case SuppFunc.NoisePattern:
            case SuppFunc.MinLevels:
            case SuppFunc.MeasuredDnt:
            case SuppFunc.TestSXbox:
            case SuppFunc.Ambient:
            case SuppFunc.HISpectrum:
            case SuppFunc.UserBackgroundRating:
            case SuppFunc.FinalOctaveBandCriteria:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// These functions are shown as a single-value row from AddSingleSpectrumData rather than as a
    /// spectrum average.
    /// </summary>
    private static bool IsSingleParameterView(SuppFunc function)
    {
        switch (function)
        {
            case SuppFunc.Pdrmax:
            case SuppFunc.LimitsM:
            case SuppFunc.ApM:
            case SuppFunc.ApDm:
            case SuppFunc.Epsilon:
                return true;
            default:
                return false;
        }
    }

    protected virtual void RefreshData()
    {
    }

    /// <summary>
    /// This hook is empty here, and derived classes can override it.
    /// </summary>
    protected virtual void UpdateDecayPlot(string position, Partition partition, bool noData = false, bool autoScale = false)
    {
    }

    #region RowObjects Actions

    /// <summary>
    /// Works on the decay function of the last reverberation-decay marker whose start and end times
    /// differ. If there is no such marker or decay function, nothing changes.
    /// </summary>
    protected virtual void RevertResetCurrent()
    {
        var currentMeasurement = ((IProjectService)ProjectService)?.CurrentProject?.CurrentMeasurement;
        Marker lastDecayMarker = currentMeasurement?.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.ReverberationDecay && m.StartTime != m.EndTime);
        var decayFunction = lastDecayMarker?.RangeFunctions?.OfType<DecayFunction>()?.FirstOrDefault();
        if (decayFunction == null) return;

        // The reset applies to the band currently selected in the plot.
        decayFunction.Index = PlotService.SelectedBandIndex;
        // When the selected row's second column reads as an LF row, the whole spectrum is reset
        // before the band-level reset below.
        if (SelectedRowIndex >= 0 && DataTable.Rows.Count > SelectedRowIndex && DataTable.Rows[SelectedRowIndex][1].ToString().Contains(@"LF")) decayFunction.ResetSpectrum();
        // A non-null decay function means the current measurement was non-null, so the direct
        // access is reached only then. Bands below NoOfLFBands use the low-frequency reset when
        // the receiver room uses LF data and the measurement is not from a 2250. Every other case
        // resets only the current band.
        if (!ProjectService.CurrentProject.CurrentMeasurement.IsFrom2250 && ResultCalculation.UseLFProjectReceiverRoom(ProjectService.CurrentProject) && decayFunction.Index < currentMeasurement.Partition.FrequencyRange.NoOfLFBands)
        {
            decayFunction.ResetLFSpectrum(currentMeasurement.Partition);
        }
        else
        {
            decayFunction.ResetCurrentBand();
        }

        // Only a ResultViewModel recomputes the stored averages and then reruns the
        // selection-changed handler with null arguments to reload its views.
        if (this is ResultViewModel)
        {
            PELTAVELStorageService.UpdateCalculatedAverages(ProjectService.CurrentProject, ProjectService.CurrentProject.CurrentMeasurement);
            ShouldRefocus = true;
            ProjectServiceSelectedMeasurementsChanged(this, null);
        }
    }

    /// <summary>
    /// Cell objects are changed in place. ItemArray returns a new array, but it holds the same cell
    /// objects, so the changes show up in the row.
    /// </summary>
    protected virtual void UpdateSpectrumInTable(DataRow dataRow, CPBSpectrum spectrum)
    {
        if (dataRow == null) return;
        if (spectrum?.Values == null)
        {
            // With no spectrum, every ValueDouble from FirstValueColumn to the end of the row
            // becomes NaN. The status and summary cells are also cleared.
            for (int i = FirstValueColumn; i < dataRow.ItemArray.Length; i++)
            {
                if (dataRow.ItemArray[i] is Models.ValueDouble value)
                    value.Value = double.NaN;
            }

            if (dataRow.ItemArray[StatusColumn] is QualityImage qualityImage)
            {
                qualityImage.Status = default(Status);
                qualityImage.Tooltip = string.Empty;
            }

            if (dataRow.ItemArray[SummaryColumn] is TypeText typeText)
            {
                typeText.Group = string.Empty;
                typeText.Text = string.Empty;
            }
        }
        else
        {
            if (dataRow.ItemArray[StatusColumn] is QualityImage qualityImage)
            {
                Status status = default;
                var message = string.Empty;
                if (spectrum.Status != null)
                {
                    // All per-band flags are ORed into one mask, plus the broadband flags. For
                    // example, bands flagged 0x1 and 0x4 with broadband 0x2 give 0x7, which sets
                    // both the icon and the tooltip.
                    long statusFlags = spectrum.Status.Aggregate(0L, (current, s) => current | s);
                    statusFlags |= spectrum.BroadbandStatus;
                    status = CalculationSupport.EvaluateRTStatus(statusFlags);
                    message = StatusMessageHelper.GetStatusMessage(statusFlags);
                }

                qualityImage.Status = status;
                qualityImage.Tooltip = message;
            }

            // On a band-count mismatch, only the status icon has been updated; the values and the
            // summary text are left as they were.
            if (spectrum.Values.Length != (SummaryColumn - FirstValueColumn)) return;
            for (int i = 0; i < spectrum.Values.Length; i++)
            {
                if (dataRow.ItemArray[i + FirstValueColumn] is Models.ValueDouble value)
                {
                    value.Value = spectrum.Values[i];
                    // Parameter names starting with "T" always show two decimals. All others use
                    // the program setting.
                    value.NumberOfDecimals = spectrum.ParameterName.StartsWith(@"T") ? 2 : ProgramSettings.CurrentDecimalPlaces;

                    if (spectrum.OriginalValues != null)
                    {
                        // UnModifiedValue keeps the original only when the shown value differs
                        // from it. Otherwise NegativeInfinity marks the cell as unedited.
                        value.UnModifiedValue = value.Value != spectrum.OriginalValues[i]
                            ? spectrum.OriginalValues[i]
                            : double.NegativeInfinity;
                    }

                    if (spectrum.Status != null)
                    {
                        var status = spectrum.Status[i];
                        value.Status = CalculationSupport.EvaluateRTStatus(status);
                        value.Tooltip = StatusMessageHelper.GetStatusMessage(status);
                    }

                    // Removing the handler before adding it means a cell holds at most one
                    // subscription to this handler, however often the row is updated.
                    value.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                    value.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;
                }
            }

            if (dataRow.ItemArray[SummaryColumn] is TypeText typeText)
            {
                typeText.Group = string.Empty;
                typeText.Text = string.Empty;
                if (spectrum.Status != null)
                {
                    long statusFlags = spectrum.Status.Aggregate(0L, (current, s) => current | s);
                    statusFlags |= spectrum.BroadbandStatus;
                    // The combined message is joined onto one line so it fits the summary cell.
                    typeText.Text = StatusMessageHelper.GetStatusMessage(statusFlags).Replace("\r\n", " ");
                }
            }
        }
    }

    public void UpdateStdDevInTable(int index, CPBSpectrum spectrum, SuppFunc function)
    {
        Models.ValueDouble value;

        var row = DataTable.Rows[index];
        // Returns only if the type cell's group differs from the function and its text also
        // differs from the localized "StdDev". A row with no TypeText in column 1 is always
        // updated.
        if (row.ItemArray[1] is TypeText type && type.Group != function.ToString() && type.Text != GetText("StdDev")) return;

        if (spectrum != null)
        {
            for (var i = 0; i < spectrum.Values.Length; i++)
            {
                // A missing StdDeviations array writes 0 into every band. Otherwise each deviation
                // goes through TodB100Float.
                var db100 = spectrum.StdDeviations == null ? 0 : GeneralHelper.TodB100Float(spectrum.StdDeviations[i]);
                var valueDouble = new Models.ValueDouble(db100)
                {
                    NumberOfDecimals = function is SuppFunc.ReverberationTime or SuppFunc.TestSXbox
                        ? 2
                        : ProgramSettings.CurrentDecimalPlaces,
                    Group = function.ToString()
                };
                valueDouble.CellEditedSaveNeeded -=
                    ValueDouble_CellEditedSaveNeeded;
                valueDouble.CellEditedSaveNeeded +=
                    ValueDouble_CellEditedSaveNeeded;
                // Unlike UpdateSpectrumInTable, this puts new ValueDouble objects into the cells
                // and subscribes each one to the edit handler.
                row[i + FirstValueColumn] = valueDouble;
            }
        }
        else
        {
            // With no spectrum, the existing value cells are set to NaN rather than replaced.
            for (var i = 0; i < row.ItemArray.Length; i++)
            {
                if (i >= FirstValueColumn && (value = row[i] as Models.ValueDouble) != null)
                {
                    value.Value = double.NaN;
                }
            }
        }
    }

    /// <summary>
    /// Builds a placeholder row and registers it in RowObjects with no average.
    /// </summary>
    private void AddSingleSpectrumData(SuppFunc suppFunc)
    {
        var levelOverviewModel = ViewsCollection[suppFunc];

        var rowData = new object[_columnsData.Count];
        var index = 0;
        rowData[index++] = false;
        // Epsilon puts one value cell before its status and include cells. The other functions use
        // a localized parameter label and a link icon instead.
        switch (suppFunc)
        {
            case SuppFunc.Epsilon:
                rowData[index++] = new TypeText(suppFunc.ToString(), SelectedParameter);
                rowData[index++] = new Models.ValueDouble(double.NaN);
                rowData[index++] = new QualityImage(default(Status), string.Empty);
                rowData[index++] = new IncludedBool(false, false, suppFunc, string.Empty);
                break;
            default:
                rowData[index++] = new TypeText(suppFunc.ToString(), GetText(levelOverviewModel.SingleParameter.ToString()));
                rowData[index++] = new QualityImage(default(Status), string.Empty);
                rowData[index++] = new IncludedBool(false, false, suppFunc, string.Empty);
                rowData[index++] = new LinkIcon();
                break;
        }

        // This fills value cells up to the last two columns. For example, with 30 columns and
        // index 5 here, cells 5 to 27 become NaN, cell 28 gets an empty TypeText and cell 29 gets
        // false.
        for (var i = index; i < _columnsData.Count - 2; i++)
        {
            rowData[index++] = new Models.ValueDouble(double.NaN);
        }

        rowData[index++] = new TypeText(string.Empty, string.Empty);
        rowData[index] = false;
        var newRow = DataTable.Rows.Add(rowData);
        RowObjects.Add(newRow, null);
    }

    #endregion
}
