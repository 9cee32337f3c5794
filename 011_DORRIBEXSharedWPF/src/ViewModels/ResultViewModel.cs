/*
 * Drives the result page, which shows a table of result rows and an overview spectrum plot for the
 * current project's test type. The constructor registers one level overview per function in
 * ViewsCollection. Some of these overviews trigger an in-place refresh when they recalculate;
 * others trigger a full rebuild of the parameter and source selections. Every entry point
 * (selection change, settings change, view appearance) first copies the project's test type into
 * _currentSupptask. It then rebuilds the selections before RefreshData runs. RefreshData loads
 * stored averages, rewrites the selected position's spectrum rows and the parameter and
 * reference-curve rows, and hands the calculated parameters to the overview plot. UpdateDecayPlot
 * maps a position label to one measurement and attaches a reverberation decay function to its last
 * marker of the BACHANNELARITCHM4 type.
 */
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using static DORRIBEX.Shared.Core.Models.PostProcessing.ResultCalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Fixed row layout of DataTable used by RefreshData: row 0 is the parameter/result row, and
    /// rows 1 to 3 hold RefCurve, ShiftedRefCurve and Deviations.
    /// </summary>
    public class ResultViewModel : BaseResultTableViewModel
    {

        /// <summary>
        /// Test type cached from the project. SetupParameterSelection reads it to get the formula
        /// list, and RefreshData reads it to pick the result parameter name. It is set in
        /// ProjectServiceSelectedMeasurementsChanged, GeometryOrStandardSettingsChanged and
        /// ViewAppeared, always before SetupParameterSelection runs. In the constructor it still
        /// holds the enum's default value.
        /// </summary>
        private SuppTask _currentSupptask;

        /// <summary>
        /// Resolved through the AVGResult entry of ViewsCollection, so it has a value only after
        /// the constructor has added that entry.
        /// </summary>
        public ResultOverviewViewmodel ResultOverviewViewmodel { get { return ViewsCollection[SuppFunc.AVGResult].ResultOverviewViewmodel; } }

        private SingleParametersViewModel _singleParametersViewModel;
        public SingleParametersViewModel SingleParametersViewModel
        { get { return _singleParametersViewModel; } set { SetProperty(ref _singleParametersViewModel, value); } }

        /// <summary>
        /// Row selection for the base table logic comes from the overview view model, not from this
        /// class.
        /// </summary>
        protected override int SelectedIndex => ResultOverviewViewmodel.SelectedIndex;
        /// <summary>
        /// Localized formula names, cleared and refilled by SetupParameterSelection each time the
        /// test type, standard or selection changes.
        /// </summary>
        public MvxObservableCollection<string> Parameters { get; } = new();

        public ResultViewModel(IBaProjectService projectService, IMvxTextProvider textProvider,
            IProgramSettings programSettings, IPlotService plotService, ICopyPasteService copyPasteService, IMvxMessenger messenger) 
            : base(projectService, textProvider, programSettings, plotService, copyPasteService, messenger)
        {
            UseResultView = false;

            // These four views carry a SingleValueType and get no recalculation handler, so they
            // never trigger a refresh themselves.
            ViewsCollection.Add(SuppFunc.SingleRatings, new LevelOverviewModel(SuppFunc.SingleRatings, SingleValueType.Parameter));
            ViewsCollection.Add(SuppFunc.RefCurve, new LevelOverviewModel(SuppFunc.RefCurve, SingleValueType.RefCurve)); 
            ViewsCollection.Add(SuppFunc.ShiftedRefCurve, new LevelOverviewModel(SuppFunc.ShiftedRefCurve, SingleValueType.ShiftedRefCurve));
            ViewsCollection.Add(SuppFunc.Deviations, new LevelOverviewModel(SuppFunc.Deviations, SingleValueType.Deviations));

            // K, N, ISO717Spectrum and IIANormalized use the light handler, which reselects the
            // matching row and refreshes the table in place.
            ViewsCollection.Add(SuppFunc.K, new LevelOverviewModel(SuppFunc.K));
            ViewsCollection[SuppFunc.K].ReCalculateNeeded += ResultViewModel_ReCalculateNeeded;
            ViewsCollection.Add(SuppFunc.N, new LevelOverviewModel(SuppFunc.N));
            ViewsCollection[SuppFunc.N].ReCalculateNeeded += ResultViewModel_ReCalculateNeeded;
            ViewsCollection.Add(SuppFunc.ISO717Spectrum, new LevelOverviewModel(SuppFunc.ISO717Spectrum));
            ViewsCollection[SuppFunc.ISO717Spectrum].ReCalculateNeeded += ResultViewModel_ReCalculateNeeded;
            ViewsCollection.Add(SuppFunc.IIANormalized, new LevelOverviewModel(SuppFunc.IIANormalized));
            ViewsCollection[SuppFunc.IIANormalized].ReCalculateNeeded += ResultViewModel_ReCalculateNeeded;
            // From here on, LF_t2, AVGBench, SignalDuration, Airborne and LF use the heavy
            // handler, which also rebuilds the parameter and source selections.
            ViewsCollection.Add(SuppFunc.LF_t2, new LevelOverviewModel(SuppFunc.LF_t2));
            ViewsCollection[SuppFunc.LF_t2].ReCalculateNeeded += ResultViewModel_ReCalculateNeededLF;
            ViewsCollection.Add(SuppFunc.AVGBench, new LevelOverviewModel(SuppFunc.AVGBench)); //recalculate everything when avg changed
            ViewsCollection[SuppFunc.AVGBench].ReCalculateNeeded += ResultViewModel_ReCalculateNeededLF;
            ViewsCollection.Add(SuppFunc.SignalDuration, new LevelOverviewModel(SuppFunc.SignalDuration));
            ViewsCollection[SuppFunc.SignalDuration].ReCalculateNeeded += ResultViewModel_ReCalculateNeededLF;
            ViewsCollection.Add(SuppFunc.Airborne, new LevelOverviewModel(SuppFunc.Airborne));
            ViewsCollection[SuppFunc.Airborne].ReCalculateNeeded += ResultViewModel_ReCalculateNeededLF;
            ViewsCollection.Add(SuppFunc.LF, new LevelOverviewModel(SuppFunc.LF));
            ViewsCollection[SuppFunc.LF].ReCalculateNeeded += ResultViewModel_ReCalculateNeededLF;



            // Built through the IoC container so its dependencies are injected. Its plot is tagged
            // with AVGResult, and cursor events are forwarded to the base handler.
            var x = Mvx.IoCProvider.IoCConstruct<ResultOverviewViewmodel>();

            //wire OxyPlot Cursors event to dock control
            x.SpectrumPlotModel.SuppFunc = SuppFunc.AVGResult;
            x.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;

            // Added last. ResultOverviewViewmodel, SelectedIndex, ClearAll and the toggle setters
            // all read this entry.
            ViewsCollection.Add(SuppFunc.AVGResult, new LevelOverviewModel(SuppFunc.AVGResult, x, "Result"));

            SingleParametersViewModel = Mvx.IoCProvider.IoCConstruct<SingleParametersViewModel>();

            //init tables if no project was open at startup
            DataTable = new DataTable();
            // With no project open, this returns early and leaves Parameters empty.
            SetupParameterSelection();
            // Resets the dirty flag after the parameter selection has been set up during
            // construction.
            if (projectService.CurrentProject != null) projectService.CurrentProject.IsDirty = false;
            SetupSourcesSelection();

            // The averaged result view is the one shown initially.
            SelectedView = SuppFunc.AVGResult;

            programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
        }

        /// <summary>
        /// Only the localizable strings and the source selection are refreshed here. The parameter
        /// names are rebuilt by the other entry points.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("LocalizableString");
            SetupSourcesSelection();
        }

        /// <summary>
        /// Rebuilds Parameters from the formulas the calculation reports for the project's
        /// standard, the cached test type, the outdoor method and the traffic flag. The default
        /// entry is the localized name for null. It is selected if it appears in the list;
        /// otherwise the first name is selected, or null when the list is empty.
        /// </summary>
        private void SetupParameterSelection()
        {
            Parameters.Clear();
            var project = ProjectService.CurrentProject;
            if (project == null) return;

            var rating = new BACalculation();
            object[] formulars = null;
            short formularCount = 0;
            // The formula list is filled as out parameters from the standard, test type, outdoor method
            // and traffic flag.
            rating.GetReductionFormulars(project.AppSetup.Standard, _currentSupptask, project.AppSetup.OutDoorMethod, project.AppSetup.TrafficMeasured,
                               out formulars, out formularCount);

            formulars.ForEach(x => Parameters.Add(GetLocalResultName(x)));

            var defaultParameter = GetLocalResultName(null);
            SelectedParameter = Parameters.Contains(defaultParameter) ? defaultParameter : Parameters.FirstOrDefault();
        }

        /// <summary>
        /// The base handler runs first. A non-null sender additionally refreshes the test type and
        /// both selections. ResultViewModel_ReCalculateNeededLF passes this as sender to take that
        /// path.
        /// </summary>
        protected override void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {
            base.ProjectServiceSelectedMeasurementsChanged(sender, e);

            if (sender != null)
            {
                _currentSupptask = ProjectService.CurrentProject.CurrentTestType;

                SetupParameterSelection();
                SetupSourcesSelection();
            }
        }

        /// <summary>
        /// When an OverviewAverageModel raised the event, the first row whose column 1 TypeText
        /// matches both the position name and the function name (e.g. Group "K" for SuppFunc.K)
        /// becomes the selected row before refreshing. With no match, or any other sender, the
        /// refresh keeps the current selection.
        /// </summary>
        private void ResultViewModel_ReCalculateNeeded(object sender, ReCalculateNeededEventArgs e)
        {
            if (sender is OverviewAverageModel)
            {
                for (int i = 0; i < DataTable.Rows.Count; i++)
                {
                    var dataRow = DataTable.Rows[i];
                    if (dataRow.ItemArray[1] is TypeText typeText)
                    {
                        if (typeText.Text == e.PositionName && typeText.Group == e.Function.ToString())
                        {
                            SelectedRowIndex = i;
                            RefreshData();
                            return;
                        }
                    }
                }
            }
            RefreshData();
        }

        /// <summary>
        /// Routes through the selection-changed handler with null event args, so the base handler
        /// also receives null for them.
        /// </summary>
        private void ResultViewModel_ReCalculateNeededLF(object sender, ReCalculateNeededEventArgs e)
            => ProjectServiceSelectedMeasurementsChanged(this, null);

        /// <summary>
        /// Clears the overview and single-parameter view models before the base table data.
        /// </summary>
        protected override void ClearAll()
        {
            ResultOverviewViewmodel.ClearData();
            SingleParametersViewModel.ClearData();
            base.ClearAll();
        }


        /// <summary>
        /// Unless ForceUpdate is set, the table is reduced to a no-measurement row in three cases:
        /// the project has no measurements; nothing is selected and no linked measurements exist in
        /// the current partition; or the test type is Undefined. GeometryOrStandardSettingsChanged
        /// sets ForceUpdate to bypass this check.
        /// </summary>
        protected override void RefreshData()
        {
            var project = ProjectService.CurrentProject;
            if (!ForceUpdate && ((project.Measurements.Count == 0 || (ProjectService.SelectedMeasurements.Count == 0 && 
                !AnyLinkedMeasurementsInCurrentPartition(out _))) || ProjectService.CurrentProject.CurrentTestType == SuppTask.Undefined))
            {
                ClearAll();
                AddNoMeasurementToTable();
            }
            else
            {
                // Averages must be loaded before lookup. When no average is named after
                // CalculateUsing, FirstOrDefault yields a default pair whose Value is null, so
                // SetData receives null.
                PELTAVELStorageService.LoadCalculatedAverages(project);
                SingleParametersViewModel.SetData(project.Averages.FirstOrDefault(v => v.Value.ParameterName == project.AppSetup.CalculateUsing.ToString()).Value?.AxisDescriptor);

                // Only a populated table is patched. The overview plot update below runs either
                // way.
                if (RowObjects.Count > 0)
                {
                    var currentRow = DataTable.Rows[SelectedRowIndex];

                    // Only average rows that own at least one position are candidates. Each is
                    // matched by the function of its first position.
                    var currentAveragePositions = RowObjects.Where(x => x.Value is OverviewAverageModel v && v.OverViewPositions.Count > 0);

                    // RowObjects maps a table row to its model, and only a selected position row
                    // triggers the spectrum rewrite.
                    if (RowObjects[currentRow] is OverviewPositionModel overviewPositionModel)
                    {
                        //update position
                        var foundPos = currentAveragePositions.FirstOrDefault(x => ((OverviewAverageModel)x.Value).OverViewPositions.FirstOrDefault()?.Function == overviewPositionModel.Function);

                        // A default pair with a null Value means no average row exists for this
                        // function, and the rewrite is skipped.
                        if (foundPos.Value != null)
                        {
                            // The row is located by index so that the standard deviation row
                            // directly beneath it can be addressed as foundIndex + 1.
                            var foundIndex = MeasurementData.Table.Rows.IndexOf(foundPos.Key);
                            var foundPosTableRow = MeasurementData.Table.Rows[foundIndex];

                            // Airborne looks up the CalculateUsing parameter. Other functions use
                            // their enum name, where LF_t2 becomes "LF_t20".
                            var searchKey = (overviewPositionModel.Function == SuppFunc.Airborne ? project.AppSetup.CalculateUsing.ToString() : 
                                overviewPositionModel.Function.ToString().Replace("LF_t2","LF_t20"));

                            // The single-source override below applies only when the upper-cased
                            // key contains neither T nor B. For example, "K", "N" and
                            // "IIANORMALIZED" qualify, but "LF_T20" does not. It then takes the
                            // average whose name ends with the key and whose SourceNumber matches.
                            var newSpectrum = project.Averages.Values.FirstOrDefault(v => v.ParameterName == searchKey);

                            //if we are displaying a single position, we need to override the spectrum with the selected source measurement
                            if (ResultCalculation.SourceNumberToShow != 0 &&
                                !searchKey.ToUpperInvariant().Contains("T") && 
                                !searchKey.ToUpperInvariant().Contains("B"))
                                newSpectrum = project.Averages.FirstOrDefault(
                                    a=>a.Value.ParameterName.EndsWith(searchKey) && a.Value.SourceNumber == ResultCalculation.SourceNumberToShow).Value;
                            
                            // Enum.Parse below gets back the same function, because for K, N and
                            // IIANormalized the key is the enum name itself.
                            UpdateSpectrumInTable(foundPosTableRow, newSpectrum);

                            //update standard deviation
                            if (ProgramSettings.ShowStandardDeviation && (overviewPositionModel.Function == SuppFunc.IIANormalized ||
                                overviewPositionModel.Function == SuppFunc.K || overviewPositionModel.Function == SuppFunc.N))
                                UpdateStdDevInTable(foundIndex + 1, newSpectrum, (SuppFunc)Enum.Parse(typeof(SuppFunc), searchKey, true));

                            //also update N position
                            if (overviewPositionModel.Function == SuppFunc.IIANormalized)
                            {
                                // After IIANormalized, the N average row is rewritten the same
                                // way.
                                foundPos = currentAveragePositions.FirstOrDefault(x => ((OverviewAverageModel)x.Value).OverViewPositions.FirstOrDefault()?.Function == SuppFunc.N);
                                if (foundPos.Value != null)
                                {
                                    foundIndex = MeasurementData.Table.Rows.IndexOf(foundPos.Key);
                                    foundPosTableRow = MeasurementData.Table.Rows[foundIndex];

                                    // "N" contains neither T nor B, so the single-source override
                                    // applies whenever a source number is chosen.
                                    searchKey = SuppFunc.N.ToString();

                                    newSpectrum = project.Averages.Values.FirstOrDefault(v => v.ParameterName == searchKey);

                                    //if we are displaying a single position, we need to override the spectrum with the selected source measurement
                                    if (ResultCalculation.SourceNumberToShow != 0 &&
                                        !searchKey.ToUpperInvariant().Contains("T") &&
                                        !searchKey.ToUpperInvariant().Contains("B"))
                                        newSpectrum = project.Averages.FirstOrDefault(
                                            a => a.Value.ParameterName.EndsWith(searchKey) && a.Value.SourceNumber == ResultCalculation.SourceNumberToShow).Value;

                                    UpdateSpectrumInTable(foundPosTableRow, newSpectrum);

                                    // With the key fixed to N, this reduces to the
                                    // ShowStandardDeviation setting.
                                    if (ProgramSettings.ShowStandardDeviation && (searchKey == SuppFunc.IIANormalized.ToString() || searchKey == SuppFunc.K.ToString() || searchKey == SuppFunc.N.ToString()))
                                        UpdateStdDevInTable(foundIndex + 1, newSpectrum, (SuppFunc)Enum.Parse(typeof(SuppFunc), searchKey, true));
                                }
                            }
                        }
                    }

                    //update parameter and status
                    var parameterRow = DataTable.Rows[0];
                    // Column 1 of the parameter row shows the selected parameter's name.
                    if (parameterRow.ItemArray[1] is TypeText typeText) typeText.Text = SelectedParameter;

                    //update result
                    string parameterName = _currentSupptask == SuppTask.Impact ? CalculateParameterImpact.ToString() :
                        _currentSupptask == SuppTask.Facade ? CalculateParameterFacade.ToString() : CalculateParameterAirborne.ToString();

                    // Impact and Facade pick their own parameter; every other test type uses the
                    // airborne parameter.
                    UpdateSpectrumInTable(parameterRow, project.Results.Values.FirstOrDefault(v => v.ParameterName == parameterName));

                    //set failure message, else leave it blank
                    var calculationStatus = ResultCalculation.CalculationStatus;
                    // Any status other than Init marks the row red and appends the localized
                    // status text to the tooltip. A newline is inserted only when the tooltip
                    // already has text.
                    if (parameterRow.ItemArray[StatusColumn] is QualityImage imagex)
                        if (calculationStatus != CalculationStati.Init)
                        {
                            imagex.Status = Status.Red;
                            imagex.Tooltip += (string.IsNullOrEmpty(imagex.Tooltip) ? "" : Environment.NewLine) + GetText(ResultCalculation.CalculationStatus.ToString());

                            // Value cells from FirstValueColumn up to, but excluding, the last two
                            // columns are marked red. For example, with 20 columns and
                            // FirstValueColumn 3, columns 3 through 17 turn red.
                            if (parameterRow.ItemArray[FirstValueColumn] is Models.ValueDouble)
                            {
                                for (int i = FirstValueColumn; i < parameterRow.ItemArray.Count() - 2; i++)
                                {
                                    Models.ValueDouble dataObject = (Models.ValueDouble)parameterRow.ItemArray[i];
                                    dataObject.Status = Status.Red;
                                }
                            }
                        }

                    // The summary cell gets the status text appended directly, without a
                    // separator.
                    if (parameterRow.ItemArray[SummaryColumn] is TypeText typetext)
                        if (calculationStatus != CalculationStati.Init)
                        {
                            typetext.Text += GetText(ResultCalculation.CalculationStatus.ToString());
                        }


                    //update isolation
                    UpdateSpectrumInTable(DataTable.Rows[1], project.Results.Values.FirstOrDefault(p => p.ParameterName == nameof(SuppFunc.RefCurve)));
                    // Rows 1 to 3 take the results stored under the SuppFunc names of the
                    // reference curve, the shifted reference curve and the deviations.
                    UpdateSpectrumInTable(DataTable.Rows[2], project.Results.Values.FirstOrDefault(p => p.ParameterName == nameof(SuppFunc.ShiftedRefCurve)));
                    UpdateSpectrumInTable(DataTable.Rows[3], project.Results.Values.FirstOrDefault(p => p.ParameterName == nameof(SuppFunc.Deviations)));
                }

                //update result overview
                ResultOverviewViewmodel.SetData(CalculateParameterAirborne, CalculateParameterImpact, CalculateParameterFacade, ForceUpdate);

                // A manual zoom on the overview plot is kept; otherwise all result spectra are
                // rescaled.
                if (!ResultOverviewViewmodel.SpectrumPlotModel.LastScaleWasManual)
                    AutoscaleAllToSameRange();
            }

        }

        /// <summary>
        /// Rooms come from the given partition, or from the current project when none is given. An
        /// empty label does nothing. A label containing the localized LF text is stripped of that
        /// text and of the position prefix, then parsed as an LF position number. "T2" is skipped.
        /// Any other label is split into source and position to find an Airborne measurement.
        /// </summary>
        protected override void UpdateDecayPlot(string position, Partition partition, bool noData = false, bool autoScale = false)
        {
            var measurementsToUpdate = new List<Measurement>();

            Room sourceRoom = partition != null ? partition.SourceRoom : ProjectService.CurrentProject.CurrentSourceRoom;
            Room receiverRoom = partition != null ? partition.ReceiverRoom : ProjectService.CurrentProject.CurrentReceiverRoom;
            SuppTask testType = partition != null ? partition.TestType : ProjectService.CurrentProject.CurrentTestType;

            var currentPartition = ProjectService.CurrentProject.CurrentPartition;

            if (string.IsNullOrEmpty(position))
            {
                //nothing
            }
            else if (position.Contains(GetText("LF")))
            {
                //automatically add LF, so only it is shown in plot, not complete building
                if (int.TryParse(position.Replace(GetText("LF"), "").Replace(GetText("PositionPrefix"), ""), out int posNumber))
                {
                    var measurementLF = ProjectService.CurrentProject.Measurements.FirstOrDefault(
                        x => x.Function == SuppFunc.LF && x.Position == posNumber && x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom);

                    if (measurementLF != null)
                        measurementsToUpdate.Add(measurementLF);
                }
            }
            else if (position != "T2")
            {
                var (sourceNumber, posNumber, _) = GetSourceAndPosition(position);

                var measurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(
                    x => x.Function == SuppFunc.Airborne && x.SourceNumber == sourceNumber && x.Position == posNumber && x.SourceRoom == sourceRoom && x.ReceiverRoom == receiverRoom);

                if (measurement != null)
                    measurementsToUpdate.Add(measurement);
            }

            // The list holds at most one measurement.
            foreach (var measurement in measurementsToUpdate)
            {
                if (measurement != null)
                {
                    // Uninitialized measurements are loaded here without downsampling.
                    if (!measurement.Initialized)
                        measurement.Initialize(downSample: false);

                    // Becomes the current measurement without clearing other state, and is flagged
                    // as loaded from file.
                    ProjectService.CurrentProject.SetCurrentMeasurementNoClear(measurement);

                    ProjectService.CurrentProject.CurrentMeasurement.IsLoadedFromFile = true;

     
                    //update plot
                    var marker = measurement.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.BACHANNELARITCHM4);
                    // Without a marker of this type, the method ends and the plot is left
                    // unchanged.
                    if (marker == null) return;

                    // Only the first spectrum-buffer entry is used. Metadata is matched by
                    // creation time and serial number to supply the excitation and trigger level.
                    if (measurement.SpectrumBuffer.Count > 0)
                    {
                        //calculate RT and DL
                        MeasurementMetadata custInfo = ProjectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(
                                                x => x.CreationTime == measurement.StartDateTimeOffset.DateTime && x.SerialNo == measurement.SerialNumber);

                        var cpbSpectrum = measurement.SpectrumBuffer.First();
                        var cpbSpectrumZ = cpbSpectrum.Value.ToList();
                        // The decay is computed from the spectrum values, the generator sample
                        // counts and decay length, the sampling interval, the standard and the
                        // partition.
                        var reverberationDecay = Core.Models.PostProcessing.ReverberationCalculation.CalculateReverberation(cpbSpectrum.Key.AxisConfiguration.AxisDescriptor, cpbSpectrumZ,
                             custInfo.Excitation, custInfo.TriggerLevelCurrent,
                            ProjectService.CurrentProject.AppSetup.SamplingInterval,
                            (int)measurement.GeneratorOnSamples, (int)measurement.GeneratorOnSamplesStart,
                            (int)measurement.DecayLength, ProjectService.CurrentProject.AppSetup.Standard, measurement.Partition);

                        //load edited spectrums
                        var newSpectrums = Core.Helpers.MeasurementHelper.GetEditedSpectrum(measurement,
                            ProjectService.CurrentProject.CalculationsFile, cpbSpectrum.Key);

                        // The display offset applies only when the partition's frequency range
                        // allows display frequencies; otherwise it is 0.
                        var df = new DecayFunction(
                            cpbSpectrum.Key,
                            cpbSpectrum.Key.Name,
                            reverberationDecay,
                            marker.StartTime,
                            false,
                            measurement.Partition.FrequencyRange.AllowDisplayFrequencies ? measurement.Partition.FrequencyRange.OffsetDisplay : 0);

                        //update marker data for plot
                        if (newSpectrums.Item1 != null && newSpectrums.Item2 != null)
                            df.SetEditedData(newSpectrums.Item1.Values, newSpectrums.Item2);

                        // Replaces any earlier range functions on the marker with this single
                        // decay function.
                        marker.RangeFunctions = new List<RangeFunction> { df };
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the view is visible, or for FrequencySettings even when hidden. ForceUpdate is
        /// true only for FrequencySettings with a non-empty selection, so RefreshData skips its
        /// empty-state check. It is reset once UpdateAll returns.
        /// </summary>
        public override void GeometryOrStandardSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsVisible || e.PropertyName == "FrequencySettings")
            {
                _currentSupptask = ProjectService.CurrentProject.CurrentTestType;

                SetupParameterSelection();
                SetupSourcesSelection();

                ForceUpdate = e.PropertyName == "FrequencySettings" && ProjectService.SelectedMeasurements.Count > 0;

                UpdateAll(false);

                ForceUpdate = false;
            }
        }

        /// <summary>
        /// Clears the manual-scale flag so that later refreshes autoscale again.
        /// </summary>
        protected override void AutoscaleAllToSameRange()
        {
            ResultOverviewViewmodel.SpectrumPlotModel.LastScaleWasManual = false;
            ResultOverviewViewmodel.SpectrumPlotModel.DBAxis.AutoScaleResultSpectras();
        }

        /// <summary>
        /// Same order as the other entry points: the test type first, then the selections
        /// (including relations), then the full update.
        /// </summary>
        protected override void ViewAppeared()
        {
            _currentSupptask = ProjectService.CurrentProject.CurrentTestType;

            SetupParameterSelection();
            SetupSourcesSelection();
            SetupRelationSelection();

            UpdateAll(false);
        }

        /// <summary>
        /// The shifted reference curve starts visible; the reference curve and deviations start
        /// hidden.
        /// </summary>
        private bool _toggleShiftedRefCurve = true;
        /// <summary>
        /// Each toggle setter pushes the flag to the plot, redraws it and autoscales, which
        /// discards any manual zoom.
        /// </summary>
        public bool ToggleShiftedRefCurve
        {
            get => _toggleShiftedRefCurve;
            set
            {
                SetProperty(ref _toggleShiftedRefCurve, value);
                ResultOverviewViewmodel.SpectrumPlotModel.ToggleShiftedRefCurve = value;
                ResultOverviewViewmodel.SpectrumPlotModel.InvalidatePlot(true);
                AutoscaleAllToSameRange();
            }
        }

        /// <summary>
        /// Same pattern as ToggleShiftedRefCurve, for the reference curve.
        /// </summary>
        private bool _toggleRefCurve;
        public bool ToggleRefCurve
        {
            get => _toggleRefCurve;
            set
            {
                SetProperty(ref _toggleRefCurve, value);
                ResultOverviewViewmodel.SpectrumPlotModel.ToggleRefCurve = value;
                ResultOverviewViewmodel.SpectrumPlotModel.InvalidatePlot(true);
                AutoscaleAllToSameRange();
            }
        }

        /// <summary>
        /// Same pattern as ToggleShiftedRefCurve, for the deviations.
        /// </summary>
        private bool _toggleDeviations;
        public bool ToggleDeviations
        {
            get => _toggleDeviations;
            set
            {
                SetProperty(ref _toggleDeviations, value);
                ResultOverviewViewmodel.SpectrumPlotModel.ToggleDeviations = value;
                ResultOverviewViewmodel.SpectrumPlotModel.InvalidatePlot(true);
                AutoscaleAllToSameRange();
            }
        }
    }
}
