/*
 * Presents reverberation results as a T20 spectrum overview, a low-frequency spectrum view that
 * shares the overview's plot model, and a decay plot, all held in ViewsCollection and keyed by
 * function. UpdateDecayPlot chooses which measurements to show: the first one matching the
 * ensemble average, every matching measurement, or one measurement for a position and band. It
 * computes each measurement's reverberation and attaches the result to the measurement's last
 * exclude marker as a DecayFunction. The reset commands and UpdateCanResetSpectrum read that same
 * DecayFunction's edited spectrum, and every recalculation request ends in
 * ProjectServiceSelectedMeasurementsChanged. If some measurements are not yet initialized, the
 * requested position and partition are saved and replayed once the project reports
 * EverythingLoaded.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ColorHelper = DORRIBEX.Shared.WPF.Helpers.ColorHelper;
using BkDateTimeAxis = DORRIBEX.Shared.Core.Models.OxyPlot.BkDateTimeAxis;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class ReverberationViewModel : BaseResultTableViewModel
{
    /// <summary>
    /// Looked up in ViewsCollection on every access, so it is valid only after the constructor has
    /// added the REVERBERATIONTIME entry. The null-forgiving operator assumes that entry holds a
    /// spectrum view model.
    /// </summary>
    public SpectrumViewModel OverviewViewModel => ViewsCollection[SuppFunc.REVERBERATIONTIME].SpectrumViewModel!;
    /// <summary>
    /// Looked up on every access like OverviewViewModel. It relies on the constructor's
    /// REVERBERATIONDECAY entry holding a decay view model.
    /// </summary>
    public DecayViewModel DecayViewModel => ViewsCollection[SuppFunc.REVERBERATIONDECAY].DecayViewModel!;

    /// <summary>
    /// Falls back to Spectrum when no project is loaded. Only UpdateDecayPlot reads it, to decide
    /// whether DecayFunction is built in average-decay mode.
    /// </summary>
    private CalculateUsing reverberationParameter => ProjectService.CurrentProject?.AppSetup.CalculateUsing ?? CalculateUsing.Spectrum;
    private IMvxCommand? _resetCurrentCommand;
    private IMvxCommand? _resetAllCommand;
    private bool _canResetSpectrum;
    private bool _canResetSpectrumBand;

    /// <summary>
    /// The selected band comes from the overview spectrum plot, not from the data grid.
    /// </summary>
    protected override int SelectedIndex => OverviewViewModel.SelectedIndex;
    /// <summary>
    /// Set only by UpdateDecayPlot, and only when the project has a T2 ensemble average. While it
    /// is non-null, GetTotalMinusExclude returns the decay view's evolution marker instead of a
    /// marker from the current measurement.
    /// </summary>
    private RoomAverageRT? _roomAverageRT = null;

    /// <summary>
    /// Makes the first measurement plotted after the view appears autoscale the decay plot.
    /// ViewAppeared sets it again.
    /// </summary>
    private bool _firstLoad = true;
    public ReverberationViewModel(IBaProjectService projectService, IMvxTextProvider textProvider, IProgramSettings programSettings, IPlotService plotService, ICopyPasteService copyPasteService, IMvxMessenger messenger) : base(projectService, textProvider, programSettings, plotService, copyPasteService, messenger)
    {
        UseResultView = false;

        var spectrum = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
        spectrum.SpectrumPlotModel.SuppFunc = SuppFunc.REVERBERATIONTIME;
        spectrum.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
        spectrum.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
        spectrum.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
        // The overview shows reverberation times, so its level axis is labelled in seconds rather
        // than dB.
        spectrum.SpectrumPlotModel.DBAxis!.Unit = "s";
        
        spectrum.SpectrumPlotModel.MinAxisToZero = true;
        ViewsCollection.Add(SuppFunc.REVERBERATIONTIME, new LevelOverviewModel(SuppFunc.REVERBERATIONTIME, spectrum, string.Format(GetText("T20SpectrumHeader"), SuppFunc.REVERBERATIONTIME)));
        ViewsCollection[SuppFunc.REVERBERATIONTIME].ReCalculateNeeded += ReCalculateNeeded;

        var spectrumLF = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
        spectrumLF.SpectrumPlotModel.SuppFunc = SuppFunc.REVERBERATIONLFTIME;
        // The LF view reuses the main spectrum's plot model, so both views draw into one plot. Its
        // header is formatted with REVERBERATIONTIME, the same as the main view's header.
        spectrumLF.SpectrumPlotModelLF = spectrum.SpectrumPlotModel;
        ViewsCollection.Add(SuppFunc.REVERBERATIONLFTIME, new LevelOverviewModel(SuppFunc.REVERBERATIONLFTIME, spectrumLF, string.Format(GetText("T20SpectrumHeader"), SuppFunc.REVERBERATIONTIME)));
        ViewsCollection[SuppFunc.REVERBERATIONLFTIME].ReCalculateNeeded += ReCalculateNeeded;

        var decay = Mvx.IoCProvider.IoCConstruct<DecayViewModel>();
        decay.SuppFunc = SuppFunc.REVERBERATIONDECAY!;

        ViewsCollection.Add(SuppFunc.REVERBERATIONDECAY, new LevelOverviewModel(SuppFunc.REVERBERATIONDECAY, decay, GetText("Decay")));

        // The DecayViewModel property works here only because the decay entry was added on the
        // line above.
        DecayViewModel.UpdateEvent += DecayViewModel_UpdateEvent;
        DecayViewModel.RawModeChanged += DecayViewModel_RawModeChanged;

        SelectedView = SuppFunc.REVERBERATIONTIME;

        ClearAll();

        DataTable = new DataTable();
        programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
        programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;

        SetupRelationSelection();
        // Removing the handler before adding it keeps this instance from subscribing twice to the
        // key events.
        plotService.KeyPressed -= PlotService_KeyPressed;
        plotService.KeyPressed += PlotService_KeyPressed;
        // Runs last because it touches both the overview and the decay plot and then calls
        // UpdateAll.
        SetThemeOnAxis();
    }

    private void ProgramSettings_ThemeModeChanged(object? sender, EventArgs e)
    {
        SetThemeOnAxis();
    }

    public IMvxCommand ResetCurrentCommand => _resetCurrentCommand ??= new MvxCommand(ResetCurrent, () => CanResetSpectrumBand);
    public IMvxCommand ResetAllCommand => _resetAllCommand ??= new MvxCommand(ResetAll, () => CanResetSpectrum);

    public bool CanResetSpectrum
    {
        set => SetProperty(ref _canResetSpectrum, value);
        get => _canResetSpectrum;
    }
    public bool CanResetSpectrumBand
    {
        set => SetProperty(ref _canResetSpectrumBand, value);
        get => _canResetSpectrumBand;
    }

    /// <summary>
    /// Lazy state: the arguments of an UpdateDecayPlot call that met uninitialized measurements.
    /// CurrentProjectPropertyChanged replays the call when LazyLoad is set.
    /// </summary>
    private Partition? LazyPartition;
    private string? LazyPosition;
    private bool LazyLoad;
    /// <summary>
    /// For a selected row whose second column contains "LF", the whole edited spectrum is reset
    /// first. The method then continues with the band reset on the same decay function.
    /// </summary>
    private void ResetCurrent()
    {
        if (SelectedRowIndex != -1 && DataTable.Rows.Count > SelectedRowIndex && DataTable.Rows[SelectedRowIndex][1].ToString()!.Contains("LF"))
            ResetAll();
        var totalMinusExclude = GetTotalMinusExclude();
        var set = GetDecayFunction(totalMinusExclude);
        if (set == null)
            return;
        // The low-frequency reset needs four conditions: no measurement in the project is from
        // 2250, the project uses the LF receiver room, low-frequency correction is enabled, and
        // the function's Index is below NoOfLFBands. When all hold, the whole LF part is reset for
        // the current partition. Otherwise only the current band is reset.
        if (ProjectService.CurrentProject!.Measurements.All(m => !m.IsFrom2250) && ResultCalculation.UseLFProjectReceiverRoom(ProjectService.CurrentProject) && ProjectService.CurrentProject.AppSetup.CorrectLowFrequency && set.Index < ProjectService.CurrentProject.CurrentPartition.FrequencyRange.NoOfLFBands)
            set.ResetLFSpectrum(ProjectService.CurrentProject.CurrentPartition);
        else
            set.ResetCurrentBand();
        DecayViewModel.ShowRegressionLine(totalMinusExclude, DecayEditLineEnum.NewRegression);
        DecayViewModel.PlotModel.InvalidatePlot(true);
        CanResetSpectrumBand = false;
        // Reset-all stays enabled while any edited value is not NaN; a NaN entry counts as not
        // edited.
        CanResetSpectrum = set.EditedSpectrum!.Values!.Any(v => !float.IsNaN(v));
        DecayViewModel.UpdateDecayEditedData(set, false);
        // Sends a REVERBERATIONTIME recalculation request, which refreshes the results through
        // ProjectServiceSelectedMeasurementsChanged.
        ReCalculateNeeded(null, new ReCalculateNeededEventArgs(SuppFunc.REVERBERATIONTIME, ""));
        // Raw mode shows the unprocessed decay, so after a reset its axes are rescaled to fit the
        // data again.
        if (DecayViewModel.IsRawmode)
        {
            DecayViewModel.PlotModel.AutoScaleTimeAxis();
            DecayViewModel.PlotModel.ResetZoom();
            DecayViewModel.PlotModel.AutoScaleDBAxis();
        }
    }
    /// <summary>
    /// Clears every edited band at once, so both reset commands are disabled afterwards.
    /// UpdateDecayEditedData is told this was a full reset.
    /// </summary>
    private void ResetAll()
    {
        var totalMinusExclude = GetTotalMinusExclude();
        var set = GetDecayFunction(totalMinusExclude);
        if (set == null)
            return;
        set.ResetSpectrum();
        DecayViewModel.ShowRegressionLine(totalMinusExclude, DecayEditLineEnum.NewRegression);
        DecayViewModel.PlotModel.InvalidatePlot(true);
        CanResetSpectrumBand = false;
        CanResetSpectrum = false;
        DecayViewModel.UpdateDecayEditedData(set, true);
        ReCalculateNeeded(null, new ReCalculateNeededEventArgs(SuppFunc.REVERBERATIONTIME, ""));
    }
    /// <summary>
    /// Picks the marker whose decay function resets act on. With an ensemble average this is the
    /// decay view's evolution marker. With no average and row 0 selected it is null, which disables
    /// both resets. Otherwise it is the current measurement's last exclude marker with a start time
    /// different from its end time.
    /// </summary>
    private Marker? GetTotalMinusExclude()
    {
        if (_roomAverageRT != null)
            return DecayViewModel.EvolutionMarker;
        else if (SelectedRowIndex == 0)
            return null;
        return ProjectService?.CurrentProject?.CurrentMeasurement?.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.Exclude && m.StartTime != m.EndTime);
    }
    /// <summary>
    /// Returns null when there is no marker or the marker has no DecayFunction attached.
    /// </summary>
    private DecayFunction? GetDecayFunction(Marker? totalMinusExclude)
    {
        return totalMinusExclude?.RangeFunctions?.OfType<DecayFunction>()?.FirstOrDefault();
    }
    /// <summary>
    /// Edits made in the decay plot trigger a recalculation and then redraw the dashed spectrum.
    /// </summary>
    private void DecayViewModel_UpdateEvent(object? sender, EventArgs args)
    {
        ReCalculateNeeded(null, new ReCalculateNeededEventArgs(SuppFunc.REVERBERATIONTIME, ""));
        SetDashedSpectrum();
    }

    /// <summary>
    /// Empties the decay plot and restores its plain title. It also selects row 0 before the base
    /// class clears its own state.
    /// </summary>
    protected override void ClearAll()
    {
        DecayViewModel.PlotModel.RemoveAllSeries(true);
        DecayViewModel.PlotModel.Annotations.Clear();
        DecayViewModel.PlotModel.InvalidatePlot(true);
        DecayViewModel.PlotModel.Title = GetText("Decay");
        SelectedRowIndex = 0;
        base.ClearAll();
    }

    /// <summary>
    /// The sender and arguments are ignored, so every recalculation request ends in the same full
    /// refresh.
    /// </summary>
    private void ReCalculateNeeded(object? sender, ReCalculateNeededEventArgs e)
    {
        ProjectServiceSelectedMeasurementsChanged(this, null);
    }

    /// <summary>
    /// The selection decides which decay function and band are current, so the reset flags and the
    /// decay title are recomputed after it changes.
    /// </summary>
    public override void SelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
    {
        base.SelectedCellsChanged(sender, e);
        UpdateCanResetSpectrum();
        SetTitle();
    }
    /// <summary>
    /// Copies the changed dB range to every spectrum view so that all of them share one scale. The
    /// stored tuple is ordered (maximum, minimum).
    /// </summary>
    private void SpectrumPlotModelDbAxisChanged(object? sender, EventArgs e)
    {
        if (sender is DBAxis axis)
        {

            AutoOrManuelScaleMaxMin = (axis.ActualMaximum, axis.ActualMinimum);
            foreach (var viewModel in ViewsCollection.Where(x => x.Value.SpectrumViewModel != null))
            {
                viewModel.Value.SpectrumViewModel!.PlotModel.SetDBRange(axis.ActualMinimum, axis.ActualMaximum);
                viewModel.Value.SpectrumViewModel.AutoOrManuelScaleMaxMin = AutoOrManuelScaleMaxMin;
            }
        }
    }

    /// <summary>
    /// Only cursor actions that come with a sender, and only while the average is shown, redraw the
    /// decay plot as the "T2" ensemble for the new band.
    /// </summary>
    protected override void SpectrumPlotModelCursorAction(object? sender, CursorActionEventArgs e)
    {
        base.SpectrumPlotModelCursorAction(sender, e);
        UpdateCanResetSpectrum();
        if (sender != null && DecayViewModel.ShowAverage)
            UpdateDecayPlot("T2", null);
    }

    /// <summary>
    /// Takes the row of the grid's current cell, or else the RowObjects key at SelectedRowIndex.
    /// The band header comes from the column at SelectedBandIndex + FirstValueColumn; for example,
    /// band 3 with FirstValueColumn 2 reads the header of column 5. Average rows show the text in
    /// column 1, and position rows show PositionName.
    /// </summary>
    private void SetTitle()
    {
        if (DataTable.Rows.Count == 0)
            return;
        var row = (DataGrid.CurrentCell.Item as DataRowView)?.Row;
        if (row == null)
        {
            if (RowObjects.Keys.Count > SelectedRowIndex)
                row = RowObjects.Keys.ToArray()[SelectedRowIndex];
            if (row == null)
                return;
        }
        if (DataGrid.Columns.Count > PlotService.SelectedBandIndex + FirstValueColumn)
        {
            var band = DataGrid.Columns[PlotService.SelectedBandIndex + FirstValueColumn].Header.ToString()!;
            if (RowObjects.ContainsKey(row) && RowObjects[row] is OverviewAverageModel)
                DecayViewModel.PlotModel.Title = $"{GetText("Decay")} - {row.ItemArray[1]} - {band} Hz";
            if (RowObjects.ContainsKey(row) && RowObjects[row] is OverviewPositionModel ovm)
                DecayViewModel.PlotModel.Title = $"{GetText("Decay")} - {ovm.PositionName} - {band} Hz";
        }
    }

    /// <summary>
    /// Reset-all is enabled when any edited value is not NaN. The band flag depends on which of
    /// three branches applies.
    /// </summary>
    private void UpdateCanResetSpectrum()
    {
        var totalMinusExclude = GetTotalMinusExclude();
        var set = GetDecayFunction(totalMinusExclude);
        if (set?.EditedSpectrum?.Values == null)
        {
            CanResetSpectrum = false;
            CanResetSpectrumBand = false;
        }
        else
        {
            CanResetSpectrum = set.EditedSpectrum.Values.Any(value => !float.IsNaN(value));
            // Low-frequency case: the band reset is enabled unless entries 0 and 1 are both NaN
            // and entry 2 is NaN as well. For example, [NaN, 0.8, NaN, …] enables it and [NaN,
            // NaN, NaN, …] does not. This branch expects at least three values.
            if (ProjectService?.CurrentProject?.CurrentMeasurement != null && !ProjectService.CurrentProject.CurrentMeasurement.IsFrom2250 && ResultCalculation.UseLFProjectReceiverRoom(ProjectService.CurrentProject) && ProjectService.CurrentProject.AppSetup.CorrectLowFrequency && OverviewViewModel.SelectedIndex < ProjectService.CurrentProject.CurrentPartition.FrequencyRange.NoOfLFBands)
                CanResetSpectrumBand = !(float.IsNaN(set.EditedSpectrum.Values.ElementAt(0)) && float.IsNaN(set.EditedSpectrum.Values.ElementAt(1))) || !float.IsNaN(set.EditedSpectrum.Values.ElementAt(2));
            else if (SelectedRowIndex != -1 && DataTable.Rows.Count > SelectedRowIndex && DataTable.Rows[SelectedRowIndex][1].ToString()!.Contains("LF"))
                CanResetSpectrumBand = CanResetSpectrum;
            else
                CanResetSpectrumBand = OverviewViewModel.SelectedIndex < set.EditedSpectrum.Values.Length && !float.IsNaN(set.EditedSpectrum.Values.ElementAt(OverviewViewModel.SelectedIndex));
        }
    }

    protected override void AutoscaleAllToSameRange()
    {
        OverviewViewModel.SpectrumPlotModel.AutoScaleDBAxis();
    }

    /// <summary>
    /// Reverting routes through the same path as the reset-current command.
    /// </summary>
    protected override void RevertResetCurrent() => ResetCurrent();

    /// <summary>
    /// The raw-mode toggle replots the ensemble with autoscaling. It then clears the current
    /// measurement that UpdateDecayPlot left set.
    /// </summary>
    private void DecayViewModel_RawModeChanged(object? sender, EventArgs e)
    {
        UpdateDecayPlot("T2", null, autoScale: true);
        ProjectService.CurrentProject.SetCurrentMeasurementNoClear(null);
    }
    /// <summary>
    /// Reapplies the theme's text, border and grid colors to both plots, then rebuilds the title
    /// and the results. Both plots are invalidated last so they redraw with the new colors.
    /// </summary>
    private void SetThemeOnAxis()
    {

        OverviewViewModel.SpectrumPlotModel.LegendTitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);
        OverviewViewModel.SpectrumPlotModel.TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);
        OverviewViewModel.SpectrumPlotModel.PlotAreaBorderColor = OxyColors.Transparent;
        OverviewViewModel.SpectrumPlotModel.ChangeFrequencyBorderColor(ColorHelper.ToDrawingColor(BKThemeBrushes.PanelBackground));
        SetGridLinesColor(OverviewViewModel.SpectrumPlotModel.DBAxis);
        SetGridLinesColor(OverviewViewModel.SpectrumPlotModel.BandsAxis);

        DecayViewModel.PlotModel.LegendTitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);
        DecayViewModel.PlotModel.TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);
        SetGridLinesColor(DecayViewModel.PlotModel.DBAxis);
        SetGridLinesColor(DecayViewModel.PlotModel.TimeAxis);
        DecayViewModel.PlotModel.SetCursorFillThemeColor(ColorHelper.ToDrawingColor(BKThemeBrushes.PanelBackground));
        SetTitle();
        UpdateAll(false);
        OverviewViewModel.SpectrumPlotModel.InvalidatePlot(true);
        DecayViewModel.PlotModel.InvalidatePlot(true);
    }
    /// <summary>
    /// Only the three axis types below are recolored; any other type, and null, falls through
    /// unchanged.
    /// </summary>
    private void SetGridLinesColor(object axis)
    {
        switch (axis)
        {
            case DBAxis dbAxis:
                dbAxis.AxislineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dbAxis.MajorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dbAxis.MinorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dbAxis.MinorTicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dbAxis.ExtraGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dbAxis.TicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                break;
            case BkCategoryAxis categoryAxis:
                categoryAxis.AxislineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                categoryAxis.MajorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                categoryAxis.MinorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                categoryAxis.MinorTicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                categoryAxis.ExtraGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                categoryAxis.TicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                break;
            case BkDateTimeAxis dateTimeAxis:
                dateTimeAxis.AxislineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dateTimeAxis.MajorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dateTimeAxis.MinorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dateTimeAxis.MinorTicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dateTimeAxis.ExtraGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                dateTimeAxis.TicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
                break;
        }
    }

    /// <summary>
    /// Re-translates the three view titles; the LF title is formatted with REVERBERATIONTIME, as in
    /// the constructor. Relation data is rebuilt only while relations are shown.
    /// </summary>
    private void ProgramSettings_LanguageChanged(object? sender, EventArgs e)
    {
        ViewsCollection[SuppFunc.REVERBERATIONTIME].Title = string.Format(GetText("T20SpectrumHeader"), SuppFunc.REVERBERATIONTIME);
        ViewsCollection[SuppFunc.REVERBERATIONLFTIME].Title = string.Format(GetText("T20SpectrumHeader"), SuppFunc.REVERBERATIONTIME);
        ViewsCollection[SuppFunc.REVERBERATIONDECAY].Title = GetText("Decay");
        RaisePropertyChanged(() => LocalizableString);

        SetTitle();
        if (ShowRelations)
        {
            UpdateAll(true);
            SetupRelationSelection();
        }
    }

    protected override void UpdateDecayPlot(string position, Partition? partition, bool noData = false, bool autoScale = false)
    {
        // Each call clears the lazy flag and the ensemble average. Only the ensemble branch below
        // sets the average again.
        LazyLoad = false;
        _roomAverageRT = null;
        bool averageDecay = reverberationParameter == CalculateUsing.DecayAverageData;
        var measurements = new List<Measurement?>();
        // The average is shown only when the project has a T2 ensemble average and data was
        // requested.
        DecayViewModel.ShowAverage = ProjectService!.CurrentProject!.T2EnsembleAverage != null && !noData;
        DecayViewModel.ShowRegression = !noData;
        // A given partition overrides the project's current source room, receiver room, test type
        // and partition.
        var sourceRoom = partition != null ? partition.SourceRoom : ProjectService!.CurrentProject!.CurrentSourceRoom;
        var receiverRoom = partition != null ? partition.ReceiverRoom : ProjectService!.CurrentProject!.CurrentReceiverRoom;
        var testType = partition != null ? partition.TestType : ProjectService!.CurrentProject!.CurrentTestType;
        var currentPartition = partition != null ? partition : ProjectService!.CurrentProject.CurrentPartition;
        var compatiblePartitions = ProjectService.CurrentProject.GetCompatiblePartitions(partition);
        DecayViewModel.ClearDecayParameters();
        // Three cases. With no data, or no partition and no average, a single null entry is
        // plotted. With an average, or for position "T2", the ensemble measurements are plotted.
        // Otherwise one measurement is chosen for the position and band.
        if (noData || (partition == null && !DecayViewModel.ShowAverage))
        {
            measurements.Add(null);
        }
        else if (DecayViewModel.ShowAverage || position == "T2")
        {
            if (ProjectService.CurrentProject.T2EnsembleAverage != null)
            {
                _roomAverageRT = ProjectService.CurrentProject.T2EnsembleAverage;
                // Match rules: the function is REVERBERATIONTIME, and the receiver room is the
                // current one or the room it reuses. Metadata must match on creation time and
                // serial number and must not be excluded. If the metadata rooms differ from the
                // current rooms, the measurement also has to come from the reused receiver room
                // and must not already be listed as reused in the current partition.
                var addMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(x =>
                    x.Function == SuppFunc.REVERBERATIONTIME &&
                    (x.ReceiverRoom == receiverRoom || x.ReceiverRoom?.RoomID == receiverRoom?.ReuseFrom) &&
                    ProjectService!.CurrentProject!.MeasurementsMetadata.Any(m =>
                        m.CreationTime == x.StartDateTimeOffset.DateTime && m.SerialNo == x.SerialNumber && !m.Excluded &&
                        ((m.ReceiverRoomID != (receiverRoom?.RoomID ?? -1) || (m?.SourceRoomID ?? -1) != (sourceRoom?.RoomID ?? -1)) ? (!m.ReUsedInPartitionIDs.Contains(currentPartition.PartitionID) &&
                         receiverRoom?.ReuseFrom == m.ReceiverRoomID) : true)
                     ));
                if (addMeasurement != null)
                    measurements.Add(addMeasurement);
            }
            else
            {
                // Without an ensemble average, every matching measurement is drawn and no
                // regression line is shown.
                DecayViewModel.ShowRegression = false;
                measurements =
                    ProjectService.CurrentProject.Measurements.Where(x =>
                        x.Function == SuppFunc.REVERBERATIONTIME &&
                        (x.ReceiverRoom == receiverRoom || x.ReceiverRoom?.RoomID == receiverRoom?.ReuseFrom) &&
                        ProjectService!.CurrentProject!.MeasurementsMetadata.Any(m =>
                        m.CreationTime == x.StartDateTimeOffset.DateTime && m.SerialNo == x.SerialNumber && !m.Excluded &&
                       ((m.ReceiverRoomID != (receiverRoom?.RoomID ?? -1) || (m?.SourceRoomID ?? -1) != (sourceRoom?.RoomID ?? -1)) ? (!m.ReUsedInPartitionIDs.Contains(currentPartition.PartitionID) &&
                        receiverRoom?.ReuseFrom == m.ReceiverRoomID) : true))).ToList();

                // When any match is still uninitialized, the call is remembered for replay after
                // EverythingLoaded. Meanwhile only the initialized matches are plotted.
                if (measurements.Any(m => m != null! && !m.Initialized))
                {
                    LazyPartition = partition;
                    LazyPosition = position;
                    LazyLoad = true;
                }

                measurements = measurements.Where(m => m != null! && m.Initialized).ToList();
            }
        }
        else
        {
            // Converts the selected band to a measurement serial band. For example, with
            // BandwidthDelta 1, SelectedBandIndex 4, IndexOf1000Hz 4 and OffsetDisplay 0, the
            // result is 4 + 6 − 4 + 0 = 6. Any other BandwidthDelta uses 30 in place of 6.
            int serialBandIndex = currentPartition.FrequencyRange.BandwidthDelta == 1 ? PlotService.SelectedBandIndex + 6 - currentPartition.FrequencyRange.IndexOf1000Hz
                            : PlotService.SelectedBandIndex + 30 - currentPartition.FrequencyRange.IndexOf1000Hz;
            serialBandIndex += currentPartition.FrequencyRange.OffsetDisplay;
            Measurement? addMeasurement = null;
            if (position.Contains(GetText("LF")))
            {
                // The localized LF text and position prefix are stripped before parsing. If
                // parsing fails, the null measurement is plotted as no data.
                if (int.TryParse(position.Replace(GetText("LF"), "").Replace(GetText("PositionPrefix"), ""), out int posNumber))
                {
                    addMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(x =>
                                       x.Function == SuppFunc.REVERBERATIONLFTIME && x.Position == posNumber &&
                                       x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom &&
                                       x.TestType == testType && x.SerialBand == serialBandIndex)!;
                    // When no measurement exists for the computed serial band, it falls back to
                    // the one stored with SerialBand 0.
                    if (addMeasurement == null)
                        addMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(x =>
                                       x.Function == SuppFunc.REVERBERATIONLFTIME && x.Position == posNumber &&
                                       x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom &&
                                       x.TestType == testType && x.SerialBand == 0)!;
                }
            }
            else
            {
                var (sourceNumber, posNumber, decayNumber) = GetSourceAndPosition(position);
                addMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(x =>
                                     x.Function == SuppFunc.REVERBERATIONTIME && x.SourceNumber == sourceNumber && x.Position == posNumber && x.DecayNumber == decayNumber &&
                                     x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom &&
                                     x.TestType == testType && x.SerialBand == serialBandIndex)!;
                if (addMeasurement == null)
                    addMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(x =>
                                   x.Function == SuppFunc.REVERBERATIONTIME && x.SourceNumber == sourceNumber && x.Position == posNumber && x.DecayNumber == decayNumber &&
                                   x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom &&
                                   x.TestType == testType && x.SerialBand == 0)!;
            }
            measurements.Add(addMeasurement);
        }
        // Series are cleared once before the loop, so several measurements are overlaid on one
        // plot.
        DecayViewModel.PlotModel.RemoveAllSeries(true);
        foreach (var measurement in measurements)
        {
            // The current measurement is set for every entry, including null.
            ProjectService.CurrentProject.SetCurrentMeasurementNoClear(measurement);
            if (measurement != null)
            {
                if (!measurement.Initialized)
                    measurement.Initialize();
                measurement.IsLoadedFromFile = true;
                DecayViewModel.SetupBroadbandCollection();
                var totalMinusExclude = measurement.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.Exclude);
                // Returns from the whole method, so later measurements and the final axis handling
                // are skipped.
                if (totalMinusExclude == null)
                    return;
                // A new DecayFunction is built only when the measurement has buffered spectra.
                // Otherwise the marker keeps the range functions it already had.
                if (measurement.SpectrumBuffer.Count > 0)
                {
                    // Needs metadata that matches on creation time and serial number, because its
                    // excitation and trigger level are read below.
                    var metadata = ProjectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(x => x.CreationTime == measurement.StartDateTimeOffset.DateTime && x.SerialNo == measurement.SerialNumber);

                    // Only the first buffered spectrum is used.
                    var spectrum = measurement.SpectrumBuffer.FirstOrDefault();
                    var parametersReverberation = spectrum.Value.ToList();
                    var result = ReverberationCalculation.CalculateReverberation(
                    spectrum.Key.AxisConfiguration!.AxisDescriptor, parametersReverberation,
                    metadata.Excitation, metadata.TriggerLevelCurrent,
                    ProjectService.CurrentProject.AppSetup.SamplingInterval, (int)measurement.GeneratorOnSamples,
                    (int)measurement.GeneratorOnSamplesStart, (int)measurement.DecayLength, ProjectService.CurrentProject.AppSetup.Standard, ProjectService.CurrentProject.CurrentPartition);

                    var set = measurement.GetEditedSpectrum(ProjectService.CurrentProject.CalculationsFile, spectrum.Key);

                    // With an ensemble average, the result is first adjusted to the average, and
                    // plotting stops if that fails. Edited data then comes from the decay-average
                    // storage for the current partition.
                    if (_roomAverageRT != null)
                    {
                        if (!result.SetAfterEnsembleAverage(ProjectService.CurrentProject, _roomAverageRT, parametersReverberation.Count > 0 && parametersReverberation[0].LFBands, ProjectService.CurrentProject.CurrentPartition))
                            return;
                        if (ProjectService?.CurrentProject?.CurrentPartition != null)
                            set = PELTAVELStorageService.LoadEditedSpectrumDecayAverage(ProjectService.CurrentProject, ProjectService.CurrentProject.CurrentPartition.PartitionID);
                    }

                    // The display offset is applied only when the frequency range allows display
                    // frequencies.
                    var totalMinusExcludeRange = new DecayFunction(spectrum.Key, spectrum.Key.Name!, result, totalMinusExclude.StartTime, averageDecay, ProjectService.CurrentProject.CurrentPartition.FrequencyRange.AllowDisplayFrequencies ? ProjectService.CurrentProject.CurrentPartition.FrequencyRange.OffsetDisplay : 0);
                    // Edited data is applied only when both parts of the stored pair exist.
                    if (set.Item1 != null && set.Item2 != null)
                        totalMinusExcludeRange.SetEditedData(set.Item1.Values, set.Item2);

                    // Replacing the list leaves exactly one DecayFunction on the marker, which
                    // GetDecayFunction later finds.
                    totalMinusExclude.RangeFunctions = new List<RangeFunction>();
                    totalMinusExclude.RangeFunctions.Add(totalMinusExcludeRange);
                }

                DecayViewModel.SetMarker(totalMinusExclude);
                DecayViewModel.UpdatePlot();
                // Autoscales when asked to, or for the first measurement plotted since the view
                // appeared.
                if (autoScale || _firstLoad)
                    DecayViewModel.AutoScaleDecayPlot(totalMinusExclude);
                _firstLoad = false;
            }
        }
        // When nothing was plotted, the regression line is removed. Without a regression line the
        // axes are rescaled to the data. In raw mode with a regression line they are rescaled as
        // well.
        if (measurements.All(m => m == null))
        {
            DecayViewModel.ShowRegression = false;
            DecayViewModel.PlotModel.ShowRegressionLine(null, DecayEditLineEnum.NewRegression);
        }
        else
        if (!DecayViewModel.ShowRegression)
        {
            DecayViewModel.PlotModel.AutoScaleTimeAxis();
            DecayViewModel.PlotModel.ResetZoom();
            DecayViewModel.PlotModel.AutoScaleDBAxis();
            DecayViewModel.PlotModel.ShowRegressionLine(null, DecayEditLineEnum.NewRegression);
        }
        else if (DecayViewModel.IsRawmode && DecayViewModel.ShowRegression)
        {
            DecayViewModel.PlotModel.AutoScaleTimeAxis();
            DecayViewModel.PlotModel.ResetZoom();
            DecayViewModel.PlotModel.AutoScaleDBAxis();
        }
    }



    protected override void CurrentProjectPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        base.CurrentProjectPropertyChanged(sender, e);
        // Replays a deferred decay update on the UI thread once the project reports everything
        // loaded. UpdateDecayPlot clears LazyLoad at its start, so the replay runs once.
        if (e.PropertyName == "EverythingLoaded" && LazyLoad)
        {
            InvokeOnMainThread(() =>
            {
                UpdateDecayPlot(LazyPosition!, LazyPartition!);
            });
        }
    }

    public override void GeometryOrStandardSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Geometry and standard changes rebuild the results only while the view is visible.
        if (IsVisible)
            UpdateAll(false);
    }

    /// <summary>
    /// Clears the decay plot and arms first-load autoscaling before rebuilding the results. The
    /// spectra are autoscaled only when no range has been stored, meaning both stored values are
    /// NaN.
    /// </summary>
    protected override void ViewAppeared()
    {
        DecayViewModel.PlotModel.Series.Clear();
        SetupRelationSelection();
        _firstLoad = true;
        UpdateAll(false);
        UpdateCanResetSpectrum();
        if (double.IsNaN(AutoOrManuelScaleMaxMin.Item1) && double.IsNaN(AutoOrManuelScaleMaxMin.Item2))
            AutoscaleAllToSameRange();
        ProjectService.CurrentProject.SetCurrentMeasurementNoClear(null);
    }

    protected override void ViewDisappeared()
    {
        // Cancels any pending lazy replay and, when relations are shown, returns the selection to
        // the localized "Total" entry before the base class handles the hide.
        LazyLoad = false;
        if (ShowRelations)
            SelectedRelation = GetText("Total");
        base.ViewDisappeared();
    }
}
