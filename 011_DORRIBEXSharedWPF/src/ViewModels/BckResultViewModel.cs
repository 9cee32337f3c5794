/*
 * Presents room background noise results as a table and a spectrum plot. LoadData filters the
 * selected measurements and returns early unless one is a room background measurement; otherwise
 * it lets the base class load and then calls RefreshData. RefreshData reads stored per-position
 * LZeq averages, averages the non-excluded ones and evaluates the chosen
 * RoomBackgroundResultParameter with RoomBckCalculations. It writes the results into the average
 * row, the result row and each position row, then plots the selected row's spectrum with its
 * calculated curve. GetAveragesAndResults repeats the averaging without touching the table, and
 * ExportBckPNGAndSVG renders the plot to temporary PNG and SVG files.
 */
using DevExpress.Mvvm;
using MvvmCross;
using MvvmCross.ViewModels;
using OxyPlot.Wpf;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BckBKSpectrumPlotModel = DORRIBEX.Shared.WPF.Models.BckBKSpectrumPlotModelOffice;
using SuppFunc = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppFunc;
using SuppTask = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppTask;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Result view model for room background measurements
    /// </summary>
    public class BckResultViewModel : BaseResultTableViewModel
    {
        /// <summary>
        /// The spectrum view model
        /// </summary>
        public BckSpectrumViewModel SpectrumViewModel { get => ViewsCollection[SuppFunc.RoomBackground].BckSpectrumViewModel; }

        /// <summary>
        /// The table's selected index is taken from the spectrum view model, so the table and the
        /// plot share one selection.
        /// </summary>
        protected override int SelectedIndex => SpectrumViewModel.SelectedIndex;

        /// <summary>
        /// Gets the parameters shown in the combobox.
        /// </summary>
        public MvxObservableCollection<string> Parameters { get; } = new();

        /// <summary>
        /// Order matters: the RoomBackground entry must be in ViewsCollection before anything reads
        /// SpectrumViewModel, because that property looks the view up by that key. ClearAll and
        /// RefreshData both read it.
        /// </summary>
        public BckResultViewModel(IBaProjectService projectService, MvvmCross.Localization.IMvxTextProvider textProvider, IProgramSettings programSettings, IPlotService plotService, ICopyPasteService copyPasteService, MvvmCross.Plugin.Messenger.IMvxMessenger messenger) : base(projectService, textProvider, programSettings, plotService, copyPasteService, messenger)
        {
            UseResultView = false;

            // The spectrum view model is built through the IoC container so its own constructor
            // dependencies are resolved from it.
            var spectrumVm = Mvx.IoCProvider.IoCConstruct<BckSpectrumViewModel>();
            spectrumVm.SpectrumPlotmodel.SuppFunc = SuppFunc.BackgroundNoise;
            spectrumVm.SpectrumPlotmodel.CursorAction += SpectrumPlotModelCursorAction;

            ViewsCollection.Add(SuppFunc.RoomBackgroundParameter, new LevelOverviewModel(SuppFunc.RoomBackgroundParameter, SingleValueType.Parameter));
            // Registers the spectrum view model under RoomBackground; the SpectrumViewModel
            // property reads it back from here.
            ViewsCollection.Add(SuppFunc.RoomBackground, new LevelOverviewModel(SuppFunc.RoomBackground, spectrumVm, string.Empty));

            // An empty table exists before the selections are set up, so later code that reads
            // DataTable.Columns or Rows does not find it null.
            DataTable = new DataTable();

            SetupParameterSelection();           
            // The dirty flag is reset after SetupParameterSelection has assigned
            // SelectedParameter, so any change marking from that assignment does not survive
            // construction.
            if (projectService.CurrentProject != null)
                projectService.CurrentProject.IsDirty = false;
            SetupSourcesSelection();
            SelectedView = SuppFunc.BackgroundNoise;

            // When the language changes, the handler re-raises LocalizableString and rebuilds the
            // sources list so that bound texts are read again in the new language.
            programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
        }


        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
            SetupSourcesSelection();
        }
        
        /// <summary>
        /// Rebuilds the combobox items each time it runs, so repeated calls from ViewAppeared or
        /// settings changes do not duplicate entries. With no project it leaves the list empty and
        /// SelectedParameter unchanged.
        /// </summary>
        private void SetupParameterSelection()
        {
            Parameters.Clear();

            var project = (ProjectService.CurrentProject);
            if (null == project) { return; }

            var files = RoomBackgroundNoiseSetupViewModel.ResultParameters;
            files.ForEach(x => Parameters.Add(x));

            // The stored enum is selected by its name. RefreshData parses this string back with
            // Enum.TryParse, so the list entries must use the enum member names.
            SelectedParameter = project.AppSetup.RoomsBckResultParameter.ToString();
        }

        private void ResultViewModel_ReCalculateNeeded(object sender, ReCalculateNeededEventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Measurements with an UnexpectedException are dropped and the rest are sorted by start
        /// time. If none of them is a room background measurement, the table is left exactly as it
        /// was and nothing is reloaded.
        /// </summary>
        protected override void LoadData(bool loadAverages)
        {
            var ms_bck = ProjectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
            if (!ms_bck.Any(x => x.TestType == SuppTask.RoomBckMeasurement)) { return; }

            base.LoadData(loadAverages);

            RefreshData();
        }

        /// <summary>
        /// Toggling a row's included state changes which positions count as excluded, so the
        /// averages and the average row are recomputed.
        /// </summary>
        public override void IncludedChanged(object sender, RoutedEventArgs e)
        {
            base.IncludedChanged(sender, e);

            RefreshData();
        }

        /// <summary>
        /// Plot series are removed before the base clears the table, so the plot shows no spectra
        /// from rows that no longer exist.
        /// </summary>
        protected override void ClearAll()
        {
            SpectrumViewModel.SpectrumPlotmodel.RemoveAllSeries(true, true);

            base.ClearAll();
        }

        public override void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            base.SelectedCellsChanged(sender, e);
        }

        /// <summary>
        /// Builds a single placeholder row whose cells must follow the column order set up by
        /// AddColumns. Index 0 is the included flag, 1 is the type text, 2 is the value, 3 is the
        /// status image, 4 is the position flag, 5 is the summary text and 6 is empty. If
        /// _columnsData has fewer than seven entries, the writes run past the array; any extra
        /// columns stay null.
        /// </summary>
        protected override void AddNoMeasurementToTable()
        {
            AddColumns(null, SuppTask.RoomBckMeasurement);

            var values = new object[_columnsData.Count];
            int c = 0;

            values[c++] = false;
            values[c++] = new TypeText(SuppFunc.RoomBackground.ToString(), GetText("NoMeasurementsFound"));
            // NaN makes the value cell show no number for the missing measurement.
            values[c++] = new Models.ValueDouble(double.NaN);
            values[c++] = new QualityImage(Status.Ok, string.Empty);
            values[c++] = new IncludedBool(false, false, SuppFunc.Position, string.Empty, null);
            values[c++] = new TypeText(string.Empty, string.Empty);
            values[c++] = null;

            DataTable.Rows.Add(values);

            // Raising MeasurementData makes bound views re-read the table after the row is added.
            RaisePropertyChanged(nameof(MeasurementData));
        }

        /// <summary>
        /// Recomputes every result cell and the plot from stored averages. It does not rebuild
        /// rows; it mutates the cell objects already in DataTable, which the base class created.
        /// </summary>
        protected override void RefreshData()
        {
            RoomBackgroundResultParameter parameter;
            // An unparseable selection, for example an empty string before the combobox is filled,
            // leaves the table and plot unchanged.
            if (!Enum.TryParse(SelectedParameter, out parameter)) { return; }

            // The summary column header depends on the parameter. It is blank for LAeqExt1820_NR
            // because that branch never writes summary text, "DecisiveBand" for NR and NC, and
            // "Classification" for all others. The header is renamed even when the table then
            // turns out to be empty.
            var c = DataTable.Columns[SummaryColumn];
            switch (parameter)
            {
                case RoomBackgroundResultParameter.LAeqExt1820_NR:
                    c.ColumnName = " ";
                    break;
                case RoomBackgroundResultParameter.NR:
                case RoomBackgroundResultParameter.NC:
                    c.ColumnName = GetText("DecisiveBand");
                    break;
                default:
                    c.ColumnName = GetText("Classification");
                    break;
            }
            if (DataTable.Rows.Count == 0) { return; }

            var project = ProjectService.CurrentProject;
            var roomMsrExist = project.Rooms.Any(x => x.RoomBckMeasuremet == true);

            // ForceUpdate skips both checks, so the code below then relies on CurrentPartition
            // being set when no position is usable.
            if (!ForceUpdate)
            {
                // Any of these conditions replaces the table with the single placeholder row: no
                // project measurements, nothing selected, no room flagged for background
                // measurement, or a different current test type.
                if (project.Measurements.Count == 0
                    || ProjectService.SelectedMeasurements.Count == 0
                    || roomMsrExist == false
                    || ProjectService.CurrentProject.CurrentTestType != SuppTask.RoomBckMeasurement)
                {
                    ClearAll();
                    AddNoMeasurementToTable();
                    return;
                }

                if (null == project.CurrentPartition)
                {
                    ClearAll();
                    AddNoMeasurementToTable();
                    return;
                }
            }

            // The position layout is only processed when a column with the localized "Position"
            // name exists. It assumes row 0 is the average row and row 1 is the result row.
            if (_columnsData.Any(x => x.LocalName.Equals(GetText("Position"), StringComparison.Ordinal)))
            {
                DataRow averageRow = DataTable.Rows[0];
                DataRow resultRow = DataTable.Rows[1];

                var positionModel = RowObjects.FirstOrDefault(x => x.Value is OverviewAverageModel);

                DataRow selectedRow = DataTable.Rows[SelectedRowIndex];

                CPBSpectrum spectrumToPlot = null;
                CPBSpectrum positionSpectrum = null;

                List<CPBSpectrum> specWithoutExcl = new List<CPBSpectrum>();

                // Keyed by measurement metadata. Dictionary.Add throws if the same metadata object
                // appears for two positions.
                Dictionary<MeasurementMetadata, (CPBSpectrum LAeqSpectrum, float LAeqLevel, bool ExclusionWarning)> laeqSpecitra = new();

                // Each loaded item pairs a stored spectrum (Item1) with its measurement metadata
                // (Item2). Positions are picked by the "LZeq@Pos" fragment in the parameter name.
                var measurements = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, SuppFunc.RoomBackground), project, SuppFunc.RoomBackground, false, true, false);

                var positions = measurements.Where(x => x.Item1.ParameterName.Contains("LZeq@Pos"));
                var positionsAeq = measurements.Where(x => x.Item1.ParameterName.Contains("LAeq@Pos"));

                foreach (var position in positions)
                {
                    // Excluded positions are left out of the average but still get their LAeq
                    // looked up, so their own rows can show a value.
                    if (position.Item2.Excluded == false)
                    {
                        specWithoutExcl.Add(position.Item1);
                    }

                    if (parameter == RoomBackgroundResultParameter.LAeqExt1820_NR)
                    {
                        // The live measurement is matched to the stored average by equal start
                        // time and metadata creation time.
                        Measurement measurement = ProjectService.SelectedMeasurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == position.Item2.CreationTime);
                        (CPBSpectrum LAeqSpectrum, float LAeqLevel) paramLAeq = RoomBckCalculations.GetLAeq(measurement);
                        var laeq = paramLAeq.LAeqSpectrum;
                        float b78Val = paramLAeq.LAeqLevel;
                        if (laeq != null)
                            laeqSpecitra.Add(position.Item2, (LAeqSpectrum: laeq, LAeqLevel: b78Val, ExclusionWarning: measurement.Markers.Any(x => x.MarkerType == BKMarkerType.FRcurveExceedsLimit)));
                    }
                }
                if (specWithoutExcl.Count > 0)
                {
                    // The result row gets the plain average spectrum, while the average row gets
                    // the spectrum returned by CalculateRoomNoise for the selected parameter.
                    CPBSpectrum avgSpec = RoomBckCalculations.Average(specWithoutExcl, ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                    base.UpdateSpectrumInTable(resultRow, avgSpec);
                    var paramCalc = RoomBckCalculations.CalculateRoomNoise(parameter, avgSpec);
                    positionSpectrum = paramCalc.spectra;
                    // Selecting row 0 or 1 plots the average. If a position row is selected
                    // instead, the loop below sets its own spectrum.
                    if (SelectedRowIndex == 0 || SelectedRowIndex == 1)
                    {
                        spectrumToPlot = avgSpec;
                    }

                    if (parameter == RoomBackgroundResultParameter.LAeqExt1820_NR)
                    {
                        var unexcludedLAeq = laeqSpecitra.Where(x => !x.Key.Excluded);
                        // For LAeqExt1820_NR the single value is the averaged broadband LAeq level
                        // of non-excluded positions, not a band value, using the project's
                        // RoomsBckResult averaging setting.
                        var avgBroadband = RoomBckCalculations.Average(unexcludedLAeq.Select(x => x.Value.LAeqLevel).ToList(), ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                        UpdateSpectrumInTable(averageRow, paramCalc.spectra);
                        // Column 2 holds the ValueDouble object. ItemArray returns a new array,
                        // but its elements are the cell objects themselves, so setting their
                        // properties changes what the row shows.
                        var decisiveBandValueToUpdate = averageRow.ItemArray[2] as Models.ValueDouble;
                        if (decisiveBandValueToUpdate != null)
                        {
                            decisiveBandValueToUpdate.NumberOfDecimals = 2;
                            decisiveBandValueToUpdate.Value = avgBroadband;
                        }
                        QualityImage data = averageRow.ItemArray[StatusColumn] as QualityImage;
                        if (data != null)
                        {
                            // The average row warns if any non-excluded position had its LAeq
                            // exclusion warning set.
                            var warned = unexcludedLAeq.Any(x => x.Value.ExclusionWarning);
                            data.Status = warned ? Status.Warning : Status.Ok;
                            data.Tooltip = warned ? GetText("LAeqExclusionsWarning") : string.Empty;
                        }
                    }
                    else
                    {
                        base.UpdateSpectrumInTable(averageRow, paramCalc.spectra);
                        var decisiveBandValueToUpdate = averageRow.ItemArray[2] as Models.ValueDouble;
                        if (decisiveBandValueToUpdate != null)
                        {
                            decisiveBandValueToUpdate.NumberOfDecimals = 2;
                            decisiveBandValueToUpdate.Value = paramCalc.decisiveBandValue;
                        }
                        var data = averageRow.ItemArray[StatusColumn] as QualityImage;
                        if (data != null)
                        {
                            // A value outside the lookup table of the parameter gives a warning
                            // icon with the "BckValOutsideRange" tooltip; None gives Ok with no
                            // tooltip.
                            data.Status = paramCalc.outsideLUTForParameterEnum == ValueOutsideLUTForParameter.None ? Status.Ok : Status.Warning;
                            data.Tooltip = paramCalc.outsideLUTForParameterEnum == ValueOutsideLUTForParameter.None ? string.Empty : GetText("BckValOutsideRange");
                        }
                        var classificationToUpdate = averageRow.ItemArray[SummaryColumn] as TypeText;
                        if (classificationToUpdate != null)
                        {
                            // decisiveBand is an object. A string is shown as is, a float
                            // frequency is formatted, and any other type leaves the existing text
                            // unchanged.
                            var decisiveText = paramCalc.decisiveBand as string;
                            if (decisiveText != null)
                                classificationToUpdate.Text = decisiveText;
                            else if (paramCalc.decisiveBand is float decisiveFrq)
                                classificationToUpdate.Text = Core.Helpers.GeneralHelper.FormatValue(decisiveFrq);
                        }
                    }
                }
                else
                {
                    // With no non-excluded position, a spectrum of NaN values is built over the
                    // current partition's frequency range, so both summary rows show empty bands
                    // of the right count.
                    AxisDescriptor axisDescriptor = new AxisDescriptor(AxisType.Frequency,
                                                               project.CurrentPartition.FrequencyRange.FirstValue,
                                                               project.CurrentPartition.FrequencyRange.BandwidthDelta,
                                                               project.CurrentPartition.FrequencyRange.Length,
                                                               false);

                    spectrumToPlot = new CPBSpectrum
                    {
                        AxisDescriptor = axisDescriptor,
                        LocalName = parameter.ToString(),
                        ParameterName = parameter.ToString(),
                        BBParameters = new List<BroadbandValue>(),
                        Values = new float[axisDescriptor.NoOfBands],
                        Status = new long[axisDescriptor.NoOfBands],

                    };
                    // The assignment inside the lambda only produces the value, so every element
                    // becomes NaN. For example, 31 bands give 31 NaN values in a new array.
                    spectrumToPlot.Values = spectrumToPlot.Values.Select(x => x = Single.NaN).ToArray();
                    base.UpdateSpectrumInTable(resultRow, spectrumToPlot);
                    base.UpdateSpectrumInTable(averageRow, spectrumToPlot);
                    positionSpectrum = spectrumToPlot;

                    var valueToUpdate = averageRow.ItemArray[2] as Models.ValueDouble;
                    if (valueToUpdate != null)
                    {
                        valueToUpdate.NumberOfDecimals = 2;
                        valueToUpdate.Value = Single.NaN;
                    }
                }

                // Iterates over a copy of RowObjects and touches only position rows. Each position
                // row shows its own spectrum; the selected one becomes the plotted spectrum.
                foreach (var kvp in RowObjects.ToList())
                {
                    var o = kvp.Value;
                    var med = o as OverviewPositionModel;
                    if (med == null)
                        continue;
                    base.UpdateSpectrumInTable(kvp.Key, med.Spectrum);
                    if (ReferenceEquals(selectedRow, kvp.Key))
                        spectrumToPlot = med.Spectrum;

                    if (parameter == RoomBackgroundResultParameter.LAeqExt1820_NR)
                    {
                        // If no LAeq entry matches this position, FirstOrDefault yields a default
                        // pair whose tuple has a null spectrum, a level of 0 and no warning. The
                        // row then shows 0.00, not NaN.
                        var paramLAeq = laeqSpecitra.FirstOrDefault(x => x.Key == med.Measurement).Value;
                        var brodbandLAeq = paramLAeq.LAeqSpectrum;
                        float brodbandlaeqTotal = paramLAeq.LAeqLevel;
                        bool exclusionWarning = paramLAeq.ExclusionWarning;
                        var decisiveBandValueToUpdate = kvp.Key.ItemArray[2] as Models.ValueDouble;
                        if (decisiveBandValueToUpdate != null)
                        {
                            decisiveBandValueToUpdate.NumberOfDecimals = 2;
                            decisiveBandValueToUpdate.Value = brodbandlaeqTotal;
                        }

                        QualityImage data = kvp.Key.ItemArray[StatusColumn] as QualityImage;
                        if (data != null)
                        {
                            data.Status = exclusionWarning ? Status.Warning : Status.Ok;
                            data.Tooltip = exclusionWarning ? GetText("LAeqExclusionsWarning") : string.Empty;

                        }
                    }
                    else
                    {
                        // Each position is evaluated on its own. If this is the selected row, its
                        // calculated spectrum replaces the average's as the plotted calculation
                        // curve.
                        var rowCalc = RoomBckCalculations.CalculateRoomNoise(parameter, med.Spectrum);

                        var valueToUpdate = kvp.Key.ItemArray[2] as Models.ValueDouble;
                        if (valueToUpdate != null)
                        {
                            valueToUpdate.NumberOfDecimals = 2;
                            valueToUpdate.Value = rowCalc.decisiveBandValue;
                        }

                        QualityImage data = kvp.Key.ItemArray[StatusColumn] as QualityImage;
                        if (data != null)
                        {
                            data.Status = rowCalc.outsideLUTForParameterEnum == ValueOutsideLUTForParameter.None ? Status.Ok : Status.Warning;
                            data.Tooltip = rowCalc.outsideLUTForParameterEnum == ValueOutsideLUTForParameter.None ? string.Empty : GetText("BckValOutsideRange");
                        }
                        var classificationToUpdate = kvp.Key.ItemArray[SummaryColumn] as TypeText;
                        if (classificationToUpdate != null)
                        {
                            var decisiveText = rowCalc.decisiveBand as string;
                            if (decisiveText != null)
                                classificationToUpdate.Text = decisiveText;
                            else if (rowCalc.decisiveBand is float decisiveFrq)
                                classificationToUpdate.Text = Core.Helpers.GeneralHelper.FormatValue(decisiveFrq);
                        }
                        CPBSpectrum rowCalcSpectrumToPlot = rowCalc.spectra;
                        if (ReferenceEquals(selectedRow, kvp.Key))
                            positionSpectrum = rowCalcSpectrumToPlot;
                    }

                }

                // The measured curve is added as the "spectrum" series and the calculated curve as
                // the "calculation" series. Status circles are removed after the calculation
                // series is added, and InvalidatePlot(true) makes the plot re-read its data.
                if (spectrumToPlot != null)
                    AddSpectrum(spectrumToPlot);
                if (positionSpectrum != null)
                {
                    PartitionOverviewViewModelHelper.AddSpectrum(SpectrumViewModel.SpectrumPlotmodel, positionSpectrum, "calculation", SpectrumType.Calculation, true);
                    SpectrumViewModel.SpectrumPlotmodel.RemoveAllStatusCircles();
                }
                SpectrumViewModel.PlotModel.InvalidatePlot(true);

            }
        }

        /// <summary>
        /// A null row is ignored, and a spectrum without values goes to the base handling.
        /// Otherwise values are written only when their count equals the number of band columns
        /// between FirstValueColumn and SummaryColumn. For example, with columns 5 and 36 only a
        /// 31-value spectrum is written; any other length leaves the row untouched.
        /// </summary>
        protected override void UpdateSpectrumInTable(DataRow dataRow, CPBSpectrum spectrum)
        {
            if (dataRow == null)
                return;
            if (spectrum?.Values == null)
            {
                base.UpdateSpectrumInTable(dataRow, spectrum);
                return;
            }
            if (spectrum.Values.Length != SummaryColumn - FirstValueColumn)
                return;
            for (int i = 0; i < spectrum.Values.Length; i++)
            {
                Models.ValueDouble valueDoubleToUpdate = dataRow.ItemArray[i + FirstValueColumn] as Models.ValueDouble;//values start from column FirstValueColumn
                if (valueDoubleToUpdate != null)
                {
                    // The existing ValueDouble is updated in place; a cell holding no ValueDouble
                    // is skipped.
                    valueDoubleToUpdate.Value = spectrum.Values[i];
                }
            }

        }

        /// <summary>
        /// Adds the spectrum series and sets one band label per value, using the frequency function
        /// derived from the spectrum's axis.
        /// </summary>
        private void AddSpectrum(CPBSpectrum spectrum)
        {
            PartitionOverviewViewModelHelper.AddSpectrum(SpectrumViewModel.SpectrumPlotmodel, spectrum, "spectrum", SpectrumType.Spectrum, true);

            var axDescr = spectrum.AxisDescriptor;
            SpectrumViewModel.SpectrumPlotmodel.SetBandLabels(PartitionOverviewViewModelHelper.GetVisibleFrequencyFunction(axDescr), spectrum.Values.Count());
        }

        /// <summary>
        /// When hidden, nothing is recomputed. ViewAppeared runs the same setup once the view is
        /// shown again.
        /// </summary>
        public override void GeometryOrStandardSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                SetupParameterSelection();
                SetupSourcesSelection();
                UpdateAll(false);
            }
        }

        /// <summary>
        /// Rescales the dB axis to the result spectra currently plotted.
        /// </summary>
        protected override void AutoscaleAllToSameRange()
        {
            SpectrumViewModel.SpectrumPlotmodel.DBAxis.AutoScaleResultSpectras();
        }

        /// <summary>
        /// Each time the view appears, the parameter, source and relation selections are rebuilt
        /// and all data is reloaded.
        /// </summary>
        protected override void ViewAppeared()
        {
            SetupParameterSelection();
            SetupSourcesSelection();
            SetupRelationSelection();
            UpdateAll(false);
        }

        /// <summary>
        /// Returns the averages and calculated results for a given parameter, independent of the
        /// combobox, and also replots both curves as a side effect. Unlike RefreshData it averages
        /// the LAeq spectra as well as the levels, and it carries no exclusion warnings.
        /// </summary>
        public BckSpectrumsWrapper GetAveragesAndResults(RoomBackgroundResultParameter resultParameter)
        {
            List<CPBSpectrum> specsToIntegrate = new List<CPBSpectrum>();

            Dictionary<MeasurementMetadata, (CPBSpectrum LAeqSpectrum, float LAeqLevel)> laeqSpecitra = new();

            var measurements = PELTAVELStorageService.LoadMeasurementsAverages(ProjectService.CurrentProject.CalculationsFile, ProjectService.CurrentProject.GetFunctionMeasurementsMetadata(false, SuppFunc.RoomBackground), ProjectService.CurrentProject, SuppFunc.RoomBackground, false, true, false);

            var averages = measurements.Where(x => x.Item1.ParameterName.Contains("LZeq@Pos"));
            var averagesAeq = measurements.Where(x => x.Item1.ParameterName.Contains("LAeq@Pos"));

            (CPBSpectrum roomNoiseSpec, float roomNoise, object decisiveBand, ValueOutsideLUTForParameter outsideLUTForParameterCalc) paramCalc = (null, Single.NaN, null, ValueOutsideLUTForParameter.None);
            CPBSpectrum avgSpec = new CPBSpectrum();
            // This stays an empty spectrum unless the parameter is LAeqExt1820_NR and positions
            // exist.
            CPBSpectrum avgSpecAllUnexcluded = new CPBSpectrum();
            float b78avg = Single.NaN;
            CPBSpectrum spectrum = new CPBSpectrum();

            foreach (var average in averages)
            {
                if (average.Item2.Excluded == false)
                {
                    specsToIntegrate.Add(average.Item1);
                }

                if (resultParameter == RoomBackgroundResultParameter.LAeqExt1820_NR)
                {
                    Measurement measurement = ProjectService.SelectedMeasurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == average.Item2.CreationTime);
                    (CPBSpectrum LAeqSpectrum, float LAeqLevel) paramLAeq = RoomBckCalculations.GetLAeq(measurement);
                    var laeq = paramLAeq.LAeqSpectrum;
                    float b78Val = paramLAeq.LAeqLevel;
                    if (laeq != null)
                        laeqSpecitra.Add(average.Item2, (LAeqSpectrum: laeq, LAeqLevel: b78Val));
                }
            }
            if (specsToIntegrate.Count > 0)
            {
                avgSpec = RoomBckCalculations.Average(specsToIntegrate, ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                paramCalc = RoomBckCalculations.CalculateRoomNoise(resultParameter, avgSpec);
                spectrum = paramCalc.roomNoiseSpec;

                if (resultParameter == RoomBackgroundResultParameter.LAeqExt1820_NR)
                {
                    var unexcludedLAeq = laeqSpecitra.Where(x => x.Key.Excluded == false);
                    avgSpecAllUnexcluded = RoomBckCalculations.Average(unexcludedLAeq.Select(x => x.Value.LAeqSpectrum).ToList(), ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                    // The broadband level is averaged from the same non-excluded entries as the
                    // spectra, so both parts of the returned pair describe the same positions.
                    b78avg = RoomBckCalculations.Average(unexcludedLAeq.Select(x => x.Value.LAeqLevel).ToList(), ProjectService.CurrentProject.AppSetup.RoomsBckResult);

                }
            }
            else
            {
                // Reads CurrentPartition without a null check, so this path requires a current
                // partition.
                AxisDescriptor axisDescriptor = new AxisDescriptor(AxisType.Frequency,
                                                           ProjectService.CurrentProject.CurrentPartition.FrequencyRange.FirstValue,
                                                           ProjectService.CurrentProject.CurrentPartition.FrequencyRange.BandwidthDelta,
                                                           ProjectService.CurrentProject.CurrentPartition.FrequencyRange.Length,
                                                           false);
                spectrum = new CPBSpectrum
                {
                    AxisDescriptor = axisDescriptor,
                    LocalName = resultParameter.ToString(),
                    ParameterName = resultParameter.ToString(),
                    BBParameters = new List<BroadbandValue>(),
                    Values = new float[axisDescriptor.NoOfBands],
                    Status = new long[axisDescriptor.NoOfBands],

                };
                spectrum.Values = spectrum.Values.Select(x => x = Single.NaN).ToArray();
                // Without usable positions, the average and the calculated spectrum are the same
                // NaN spectrum object.
                avgSpec = spectrum;
            }

            // The Values check skips an average spectrum that carries no values.
            if (avgSpec != null && avgSpec.Values != null)
                AddSpectrum(avgSpec);

            if (spectrum != null)
            {
                PartitionOverviewViewModelHelper.AddSpectrum(SpectrumViewModel.SpectrumPlotmodel, spectrum, "calculation", SpectrumType.Calculation, true);
                SpectrumViewModel.SpectrumPlotmodel.RemoveAllStatusCircles();
            }

            return new BckSpectrumsWrapper(paramCalc, avgSpec, (avgSpecAllUnexcluded, b78avg), resultParameter);
        }

        public (string, string) ExportBckPNGAndSVG(IProject project)
        {
            // Each export uses new GUID names in the temp folder. The delete only covers a name
            // that already exists.
            string tempPngFilePath = Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
            if (File.Exists(tempPngFilePath))
                File.Delete(tempPngFilePath);

            string tempSvgFilePath = Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".svg");
            if (File.Exists(tempSvgFilePath))
                File.Delete(tempSvgFilePath);

            // Exports render the live plot model, so its format is switched temporarily and then
            // switched back.
            BckBKSpectrumPlotModel seVm = SpectrumViewModel.SpectrumPlotmodel;

            if (seVm != null)
            {
                try
                {
                    //image format
                    seVm.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.Image, project);

                    // Both formats are rendered at 408 by 461.
                    BitmapSource pngExport = PngExporter.ExportToBitmap(seVm, 408, 461);
                    SaveImageToFile(pngExport, tempPngFilePath);
                    //svg format
                    var svgString = ExportSvg(seVm, 408, 461);
                    SaveImageToSvgFile(svgString, tempSvgFilePath);
                    //back to black&white format for print
                    seVm.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.BW, project);
                }
                finally
                {
                    // The theme is restored on the axes even if an export throws, so the on-screen
                    // plot keeps its normal look.
                    SpectrumViewModel.SetThemeOnAxis();
                }
            }

            // Both paths are returned even when no plot model exists; in that case the files were
            // never written.
            return (tempPngFilePath, tempSvgFilePath);
        }


        /// <summary>
        /// Decides which context menu commands are enabled for the selected row. Removing is
        /// allowed only on position rows.
        /// </summary>
        public override void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Pasting starts disabled and stays so when the table has no row objects.
            CanPasteMeas = false;
            if (RowObjects.Count == 0) return;
            var selectedPos = RowObjects[DataTable.Rows[SelectedRowIndex]];

            ((RemovePositionCommand as CommandHandler))?.SetCanExecute(selectedPos is OverviewPositionModel);
            
            // Copied metadata is checked first. If it cannot be read but raw clipboard data in the
            // copy format exists, the overload without metadata decides instead.
            MeasurementMetadata metadata = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCopyFormat);
            if (metadata != null)
                CanPasteMeas = CanPasteAnnotation(metadata, selectedPos);
            else
            {
                object data = Clipboard.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                if (data != null)
                {
                    CanPasteMeas = CanPasteAnnotation(selectedPos);
                }
            }
            // The cut format is checked after the copy format, so when cut data is present its
            // result overwrites the copy result.
            MeasurementMetadata cutMetadata = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCutFormat);
            if (cutMetadata != null)
                CanPasteMeas = CanPasteAnnotation(cutMetadata, selectedPos);
            else
            {
                object data = Clipboard.GetData(CopyPasteHelper.BaseAnnotationCutFormat);
                if (data != null)
                {
                    CanPasteMeas = CanPasteAnnotation(selectedPos);
                }
            }
            // Tells the paste command to re-query CanExecute after CanPasteMeas changed.
            _pastePositionCommand.RaiseCanExecuteChanged();
        }
    }
}
