/*
 * Builds export data for the partitions selected in the main window and hands it to an export view
 * model, either through a dialog or directly to a given file path. For each selected partition it
 * points the current project at that partition's test type and rooms. It then fills the partition
 * model with averaged spectra, single-number values and result spectra. It also collects the
 * partition's matching measurements, kept once each by Id. While this runs, the result source
 * number is switched to 0, and it is restored once the export view model exists. The project's
 * current test type, rooms and function are left at the last partition's values.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using DORRIBEX.Shared.WPF.Enums;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// An empty or null outputPath opens the export dialog. Any other path exports at once, and
        /// its extension picks the format: exactly ".txt" gives Text, anything else gives Excel.
        /// </summary>
        internal void Export(string outputPath = null)
        {
            var currentProj = _projectService.CurrentProject;
            // With no project the method returns before the export command is disabled, so the
            // command state is untouched.
            if (currentProj == null)
                return;

            (ClickExportCommand as CommandHandler)?.SetCanExecute(false);
            // Kept so the source selection the user sees can be put back after the export data is
            // built.
            var previousSourceNumber = ResultCalculation.SourceNumberToShow;

            // Keyed by measurement Id, so a measurement shared by several partitions is exported
            // only once.
            var exportedMeasurements = new Dictionary<Guid, Measurement>();
            var modelList = SelectedGetPartitions();

            // An empty selection returns before any project state changes.
            if (modelList.Count == 0)
            {
                // The export command was disabled just above, so it is re-enabled here before
                // returning.
                EnvMessageBox.Show(
                    MainWindow.TheMainWindow,
                    GetText("NoPartitionsSelected"),
                    GetText("Warning"),
                    MessageBoxButton.OK,
                    BKMessageBoxIcons.Warning);
                (ClickExportCommand as CommandHandler)?.SetCanExecute(true);
                // Raising TaskFailed lets bound listeners know this export ended without running.
                RaisePropertyChanged("TaskFailed");
                return;
            }

            // The export data is calculated for source number 0. For example, if source 2 is
            // showing, results are recalculated for 0 here and for 2 again after the view model is
            // built. The axis descriptor comes from the first averages key, so this only happens
            // when averages exist.
            if (previousSourceNumber != 0 && currentProj.Averages.Keys.Any()) {
                ResultCalculation.SourceNumberToShow = 0;
                ResultCalculation.ResultCalculations(currentProj, currentProj.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
            }

            // Each pass overwrites the project's current test type and rooms, which the averages,
            // metadata and result calls below read.
            foreach (var model in modelList)
            {
                currentProj.CurrentTestType = model.Partition.TestType;
                currentProj.CurrentSourceRoom = model.Partition.SourceRoom;
                currentProj.CurrentReceiverRoom = model.Partition.ReceiverRoom;

                // The test type decides which functions get an averaged spectrum: SPC uses Ls,
                // Lr and Lb; room background uses RoomBackground; every other type uses L1, L2, B2 and
                // T2 (the reverberation time).
                var resultList = currentProj.CurrentTestType == SuppTask.SPC
                    ? new List<SuppFunc>
                    {
                        SuppFunc.Ls,
                        SuppFunc.Lr,
                        SuppFunc.Lb,
                    }
                    : currentProj.CurrentTestType == SuppTask.RoomBckMeasurement
                        ? new List<SuppFunc>
                        {
                            SuppFunc.RoomBackground
                        }
                        : new List<SuppFunc>
                        {
                            SuppFunc.L1,
                            SuppFunc.L2,
                            SuppFunc.B2,
                            SuppFunc.T2
                        };

                // Low-frequency functions are added on top of the base list: LF_l1 for the source
                // room, and LF_l2 plus LF_b2 for the receiver room.
                if (ResultCalculation.UseLFProjectSourceRoom(currentProj))
                    resultList.Add(SuppFunc.LF_l1);

                if (ResultCalculation.UseLFProjectReceiverRoom(currentProj))
                {
                    resultList.Add(SuppFunc.LF_l2);
                    resultList.Add(SuppFunc.LF_b2);
                }

                foreach (var result in resultList)
                {
                    // A function with no averages is skipped, so model.Data gets no entry for it.
                    var averageSpectra = PartitionOverviewViewModelHelper.GetAverages(currentProj, result);
                    if (averageSpectra != null)
                    {
                        // The first load reads the function's own measurement metadata. Its first
                        // boolean is true only for LF_l2.
                        var averageList = PELTAVELStorageService.LoadMeasurementsAverages(currentProj.CalculationsFile, currentProj.GetFunctionMeasurementsMetadata(false, result),
                            currentProj, result, result == SuppFunc.LF_l2, true, false);
                        // The second load reads the metadata of the linked functions instead, with
                        // the last boolean set to true.
                        var averageListResults = PELTAVELStorageService.LoadMeasurementsAverages(currentProj.CalculationsFile, currentProj.GetLinkedFunctionMeasurementsMetadata(result),
                            currentProj, result, false, true, true);

                        var overviewCollection = PartitionOverviewViewModelHelper.CreateOverviewCollection(averageSpectra, result, averageList, averageListResults,
                            _textProvider, currentProj);

                        // Only the first overview entry built for the function is stored, keyed by
                        // that function.
                        model.Data.Add(result, overviewCollection.First());
                    }
                }

                model.ProjectName = currentProj.Name;

                // SPC partitions take their values from the SPC averages and results. All other
                // types compute reverberation-based single numbers.
                if (currentProj.CurrentTestType == SuppTask.SPC)
                {
                    // Assure all averages are updated for SPC
                    SPCCalculations.CalculateAverages(_projectService);

                    // Read after CalculateAverages so the SPC averages and results reflect the
                    // current partition.
                    var averages = currentProj.SPCAverages;
                    var singleValues = currentProj.SPCResults;

                    model.SPCAverages.AddRange(averages);
                    model.SPCSingleValues.AddRange(singleValues);
                }
                else
                {
                    // The current function must be T2 (reverberation) before the averages and result
                    // calculation below, which read the project's current function state.
                    currentProj.CurrentFunction = SuppFunc.T2;
                    // Room background partitions also pass through this branch. Their averages and
                    // single values are replaced further down when a background average exists.
                    var averages = PartitionOverviewViewModelHelper.GetAverages(currentProj, SuppFunc.T2);
                    foreach (var average in averages)
                        model.Averages.Add(average);

                    // Every configured parameter starts as NaN. ResultCalculations fills in the
                    // values it can compute, and only non-NaN entries are copied. For example,
                    // with three configurations of which two get values, the model receives two
                    // single values.
                    var paramConfigurations = SingleParametersViewModel.GetParameterConfigurations(currentProj.AppSetup, model.Partition, _textProvider, currentProj);

                    var dict = new Dictionary<ParameterConfiguration, float>();
                    foreach (var parConfig in paramConfigurations.paramCol)
                        dict.Add(parConfig, float.NaN);

                    ResultCalculation.ResultCalculations(currentProj, currentProj.Averages?.Keys?.FirstOrDefault()?.AxisConfiguration?.AxisDescriptor, dict);

                    foreach (var pair in dict.Where(x => !float.IsNaN(x.Value)))
                        model.SingleValues.Add(pair.Key, pair.Value);

                    // The result spectrum is the first entry in the project results. The reference
                    // spectrum is the one whose ParameterName is "RefCurve", or null if there is
                    // none.
                    model.ResultSpectrum = currentProj.Results.Values.FirstOrDefault();

                    model.ReferenceSpectrum = currentProj.Results.Values.FirstOrDefault(x => x.ParameterName == "RefCurve");
                }

                // A metadata entry is kept when its function is T2, L1, L2, B2, RoomBackground,
                // Lr, Ls or Lb. When UseLFProject is true, LF_l1, LF_l2 and LF_b2 are kept as
                // well. Since && binds tighter than ||, the LF condition only widens the base set.
                var measurementsMetadata = currentProj.GetCurrentPartitionMeasurementsMetadata().Where(x =>
                    !(x.Function != SuppFunc.T2 && x.Function != SuppFunc.L1 &&
                    x.Function != SuppFunc.L2 && x.Function != SuppFunc.B2 &&
                    x.Function != SuppFunc.RoomBackground && x.Function != SuppFunc.Lr &&
                    x.Function != SuppFunc.Ls && x.Function != SuppFunc.Lb) || ResultCalculation.UseLFProject(currentProj) && (!(x.Function != SuppFunc.LF_l1 && x.Function != SuppFunc.LF_l2) || x.Function == SuppFunc.LF_b2));

                // The room background inputs are collected per measurement: a CPBLZeq spectrum,
                // and a background spectrum with its LAeq value.
                var laeqPart = new List<(CPBSpectrum, MeasurementMetadata)>();
                var bckLaeqPart = new Dictionary<MeasurementMetadata, (CPBSpectrum, float)>();

                foreach (var measMetadata in measurementsMetadata)
                {
                    // Metadata is matched to a loaded measurement by start time and serial number.
                    // Metadata with no match is skipped without being counted.
                    var measurement = currentProj.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == measMetadata.CreationTime &&
                                                                                         x.SerialNumber == measMetadata.SerialNo);

                    if (measurement == null)
                        continue;

                    // Reverberation measurements are initialized without downsampling when needed,
                    // then CalculateReverberation runs with their metadata.
                    if (measurement.Function == SuppFunc.T2)
                    {
                        if (!measurement.Initialized)
                            measurement.Initialize(downSample: false);

                        CalculateReverberation(measurement, measMetadata);
                    }

                    // These metadata values are written onto the project's measurement object
                    // itself, so the change outlives the export.
                    measurement.Excitation = measMetadata.Excitation;
                    measurement.TriggerLevel = measMetadata.TriggerLevelCurrent;
                    measurement.MeasurementMode = measMetadata.MeasurementMode;

                    // The shared dictionary holds each measurement once. The partition's own Guid
                    // list still gets an entry for every match.
                    if (!exportedMeasurements.ContainsKey(measurement.Id))
                        exportedMeasurements.Add(measurement.Id, measurement);

                    model.MeasurementGuids.Add(measurement.Id);

                    if (currentProj.CurrentTestType == SuppTask.RoomBckMeasurement)
                    {
                        // For room background, the first CPBLZeq spectrum and the room background LAeq are
                        // collected per measurement for the room-noise results below.
                        var lAeq = measurement.SpectrumBufferTotal.FirstOrDefault(x =>
                            x.Value.ParameterName.Contains("CPBLZeq"));
                        // FirstOrDefault on the spectrum buffer returns a default pair when no
                        // CPBLZeq spectrum exists. In that case Value is null and nothing is
                        // added.
                        if (lAeq.Value != null)
                            laeqPart.Add((lAeq.Value, measMetadata));

                        // The background result is kept only when it has a spectrum.
                        // Dictionary.Add needs each metadata object to appear once in the filtered
                        // list.
                        var roomBckLAeq = RoomBckCalculations.GetLAeq(measurement);
                        var roomBckRes = roomBckLAeq.Item1;
                        var roomBckValue = roomBckLAeq.Item2;

                        if (roomBckRes != null)
                            bckLaeqPart.Add(measMetadata, (roomBckRes, roomBckValue));
                    }
                }

                if (currentProj.CurrentTestType == SuppTask.RoomBckMeasurement)
                {
                    // Excluded measurements are left out of the background average, which uses the
                    // project's RoomsBckResult setting.
                    var roomBckAvgResult = RoomBckCalculations.Average(laeqPart.Where(x => !x.Item2.Excluded).Select(x => x.Item1)
                        .ToList(), ProjectService.CurrentProject.AppSetup.RoomsBckResult);

                    if (roomBckAvgResult != null)
                    {
                        // If an average exists, it becomes the partition's only average, and the
                        // single values from the reverberation branch are cleared.
                        var conf =
                            new ParameterConfiguration(string.Empty, roomBckAvgResult.ParameterName, AcousticalWeightingType.A,
                                FunctionType.T, AveragingMode.Linear) {AveragingMode = AveragingMode.Linear};

                        model.Averages.Clear();

                        model.Averages.Add(new KeyValuePair<ParameterConfiguration, CPBSpectrum>(conf, roomBckAvgResult));
                        model.SingleValues.Clear();
                    }

                    // The chosen background parameter decides whether the result is a plain LAeq
                    // average or a room noise rating computed from the averaged spectrum.
                    var avgType = ProjectService.CurrentProject.AppSetup.RoomsBckResultParameter;

                    if (avgType == RoomBackgroundResultParameter.LAeqAvg)
                    {
                        // The spectra and the LAeq values are averaged separately over the same
                        // non-excluded entries.
                        var calcBckRoomParameters = bckLaeqPart.Where(x => !x.Key.Excluded);
                        var laeqbckAvgResult = RoomBckCalculations.Average(
                            calcBckRoomParameters.Select(x => x.Value.Item1).ToList(),
                            ProjectService.CurrentProject.AppSetup.RoomsBckResult);
                        var laeqbckAvgValue = RoomBckCalculations.Average(
                            calcBckRoomParameters.Select(x => x.Value.Item2).ToList(),
                            ProjectService.CurrentProject.AppSetup.RoomsBckResult);

                        // With no background result left after exclusions the average is null.
                        if (laeqbckAvgResult != null)
                            laeqbckAvgResult.LocalName = "LAeq";

                        // This may be null when every background entry is excluded or none was
                        // found.
                        model.ResultSpectrum = laeqbckAvgResult;
                        model.SingleValues.Add(
                            new ParameterConfiguration(string.Empty, avgType.ToString(), AcousticalWeightingType.A, FunctionType.T, AveragingMode.Linear) {AveragingMode = AveragingMode.Linear},
                            laeqbckAvgValue);
                    }
                    else
                    {
                        // The room noise calculation works on the averaged CPBLZeq spectrum from
                        // above, which may be null. It returns a result spectrum, a single value
                        // and a decisive band.
                        var (result, value, decisiveBand, outsideLut) = RoomBckCalculations.CalculateRoomNoise(avgType, roomBckAvgResult);

                        model.ResultSpectrum = result;
                        model.SingleValues.Add(
                            new ParameterConfiguration(string.Empty, avgType.ToString(), AcousticalWeightingType.A, FunctionType.T, AveragingMode.Linear) {AveragingMode = AveragingMode.Linear},
                            value);
                        // The decisive band's runtime type differs by parameter: NC ratings give a
                        // float, stored as a number, and the adapted curves give a string, stored
                        // as text. A value of any other type is not stored.
                        if (avgType == RoomBackgroundResultParameter._15NC ||
                            avgType == RoomBackgroundResultParameter._25NC)
                        {
                            if (decisiveBand is float db)
                            {
                                model.SingleValues.Add(
                                    new ParameterConfiguration(string.Empty, GetText("DecisiveBand"), AcousticalWeightingType.A, FunctionType.T, AveragingMode.Linear) { AveragingMode = AveragingMode.Linear },
                                    db);
                            }
                        }
                        else if (avgType == RoomBackgroundResultParameter._CurveWithAdaption60 ||
                                 avgType == RoomBackgroundResultParameter._CurveWithAdaption70)
                        {
                            if (decisiveBand is string db)
                            {
                                model.SingleStringValues.Add(
                                    new ParameterConfiguration(string.Empty, GetText("DecisiveBand"), AcousticalWeightingType.A, FunctionType.T, AveragingMode.Linear) { AveragingMode = AveragingMode.Linear },
                                    db);
                            }
                        }
                    }
                }
            }

            // The exported measurements follow the first sort description of the measurement list
            // view. First() throws if the view has none.
            var orderSpec = MeasCollectionViewSource.View.SortDescriptions.First();
            var property = orderSpec.PropertyName.ToMeasurementProperty();
            var orderEnum = orderSpec.Direction == ListSortDirection.Ascending
                ? exportedMeasurements.Values.OrderBy(m => property.GetValue(m))
                : exportedMeasurements.Values.OrderByDescending(m => property.GetValue(m));

            // The view model receives the partition models built while the source number is 0,
            // before the source selection is restored.
            var viewModel = new ExportViewModel(_textProvider, _projectService, _programSettings, modelList, orderEnum.ToList(), _projectName, _helpService, _appDetails);

            // Restore previous source number
            if (previousSourceNumber != 0 && currentProj.Averages.Keys.Any())
            {
                // The source selection is restored only under the same condition that cleared it
                // above.
                ResultCalculation.SourceNumberToShow = previousSourceNumber;
                ResultCalculation.ResultCalculations(currentProj, currentProj.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
            }

            if (string.IsNullOrEmpty(outputPath))
            {
                // The dialog is owned by the main window and kept out of the taskbar.
                var exportView = new ExportView(viewModel)
                {
                    Owner = MainWindow.TheMainWindow,
                    ShowInTaskbar = false
                };

                var resultBox = exportView.ShowDialog();

                // ShowDialog returns a nullable bool. Only an explicit true queues the export and
                // saves the chosen options, so a cancelled dialog leaves the settings unchanged.
                if (resultBox.HasValue && resultBox.Value)
                {
                    AddTask(viewModel.OfficeTask, false, false);

                    _programSettings.ExportType = viewModel.ExportType;
                    _programSettings.ExcelFormat = viewModel.GetExcelFormat();
                    // The master file path is stored as one value combined from the chosen folder
                    // and file name.
                    _programSettings.ExcelMasterFile = Path.Combine(viewModel.MasterFolder, viewModel.MasterFileName);
                    _programSettings.ExportFolder = viewModel.ExportFolder;
                    // One PerformPostAction flag feeds one of two settings, depending on whether
                    // the export went to Excel or to another type.
                    if (viewModel.ExportType == ExportType.Excel)
                        _programSettings.OpenExcelAfterExport = viewModel.PerformPostAction;
                    else
                        _programSettings.OpenFileExplorerAfterExport = viewModel.PerformPostAction;
                    _programSettings.UseExcelMasterFile = viewModel.UseMasterFile;
                    _programSettings.UseInvariantExportLanguage = viewModel.UseInvariantExportLanguage;
                    _programSettings.ExportAnnotations = viewModel.ExportAnnotations;
                    _programSettings.ExportAsSeparate = viewModel.ExportAsSeparate;

                    _programSettings.ExportSetup = viewModel.ExportSetup;
                    _programSettings.ExportResult = viewModel.ExportResult;
                    _programSettings.ExportL1 = viewModel.ExportL1;
                    _programSettings.ExportL2 = viewModel.ExportL2;
                    _programSettings.ExportB2 = viewModel.ExportB2;
                    _programSettings.ExportBck = viewModel.ExportBck;
                    _programSettings.ExportT2Spectra = viewModel.ExportT2Spectra;
                    _programSettings.ExportT2Decay = viewModel.ExportT2Decay;
                    _programSettings.ExportSPC = viewModel.ExportSPC;
                    // Save persists the options just copied, so the next export dialog opens with
                    // them.
                    _programSettings.Save();
                }
            }
            else
            {
                // For standard export the viewmodel is just used as a parameter container
                viewModel.ExportFolder = Path.GetDirectoryName(outputPath);
                // The full path is set after the folder, and the format follows from its
                // extension.
                viewModel.ExportFileFullName = outputPath;
                viewModel.ExportType = Path.GetExtension(outputPath) == ".txt" ? ExportType.Text : ExportType.Excel;
                // The action command runs first, and post actions are then turned off before the
                // office task is queued.
                viewModel.ClickActionCommand.Execute(null);
                viewModel.PerformPostAction = false;
                AddTask(viewModel.OfficeTask, false, false);
            }

            (ClickExportCommand as CommandHandler)?.SetCanExecute(true);
        }
    }
}
