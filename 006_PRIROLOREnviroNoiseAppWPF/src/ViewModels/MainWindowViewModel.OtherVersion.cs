/*
 * Loads a project into the main window's view model, wires event handlers onto measurement import
 * tasks, and deletes calculations. OpenProject resets the view state and then runs its local steps
 * in order: it builds measurement list entries, reads and upgrades the calculations and
 * assessments stored as JSON, rebuilds the table, and on the UI thread selects the newest
 * measurement row. AddMeasurementImportTask attaches start, end and dismiss handlers that switch
 * `_importing` and `_projectService.IsBusy`. When the import ends, the handler either sets up the
 * select-instrument window for the next instrument or closes it and resubscribes events.
 * DeleteCalculation removes a calculation from the project and from every measurement, either
 * directly or by moving its measurements and assessments onto the EventScore calculation, and then
 * recalculates.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using Microsoft.Win32;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;
using DORRIBEX.Shared.Core.Models.Settings;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Open a project folder or archive.
        /// </summary>
        /// <param name="folder">
        /// The folder to open.
        /// </param>
        /// <param name="demoData">
        /// If true, the demo data folder will be created based on the assembly
        /// </param>
        public void OpenProject(string folder, bool demoData)
        {
            // The load stops at the check further down if this text is non-empty. It then clears
            // the project and shows the text in a warning box.
            string error = null;

            ((CommandHandler)ClickOpenCommand)?.SetCanExecute(true);

            // Adds the project's JSON-stored calculations to Calculations and upgrades those whose
            // Version is below 1. A null string or an empty list adds nothing.
            void ProcessNewCalculations()
            {
                if (_projectService.CurrentProject.CalculationsString != null)
                {
                    var calculations = JsonConvert.DeserializeObject<List<Calculation>>(_projectService.CurrentProject.CalculationsString);
                    // Wrapping the null-conditional Any in GetValueOrDefault treats a null
                    // deserialized list the same as an empty one.
                    if ((calculations?.Any()).GetValueOrDefault())
                    {
                        // Old calculations get a marker setup rebuilt from the marker service's
                        // current markers, with definitions that convert to null dropped. Their
                        // Marker is matched by the stored MarkerName and stays null when no
                        // definition has that name.
                        foreach (var calculation in calculations.Where(c => c.Version < 1))
                        {
                            calculation.MarkerSetup = _markerService.Markers.Select(MarkerDefinition.FromMarker).Where(d => d != null).ToList();
                            calculation.Marker = calculation.MarkerSetup.FirstOrDefault(m => m.Name == calculation.MarkerName);
                        }
                        // Old CPB spectrum results are not reused. They are marked red with the
                        // localized old-version text, and SpecificLevel is set to 0.
                        foreach (var calculation in calculations.Where(c => c.CalculationType == CalculationType.CpbSpectrum))
                        {
                            if (calculation.Version < 1)
                            {
                                calculation.StatusText = calculation.AnalysisResult = _textProvider.GetText("", "", "OldCalculationVersion");
                                calculation.StatusColor = StatusColor.Red;
                                calculation.SpecificLevel = 0;
                            }
                        }
                        // Old spectrum processing and tonal variation calculations get a fixed
                        // Penalty of 6.
                        foreach (var calculation in calculations.Where(c => c.CalculationType == CalculationType.SpectrumProcessing || c.CalculationType == CalculationType.TonalVariation))
                        {
                            if (calculation.Version < 1)
                            {
                                calculation.Penalty = 6;
                            }
                        }

                        foreach (var calculation in calculations)
                        {
                            // The raw JSON is searched as a whole. If any calculation carries the
                            // key, none of them is defaulted. If the key is absent everywhere,
                            // only 1/3-octave CPB calculations get FastLogging set to true.
                            if (!_projectService.CurrentProject.CalculationsString.Contains("\"FastLogging\":"))
                            {
                                calculation.FastLogging = calculation.CalculationType == CalculationType.Cpb1ThirdOctaveSpectrum;
                            }
                            Calculations.Add(calculation);
                        }
                    }
                }
            }
            // Adds the project's JSON-stored assessments as they are, with no version upgrade. A
            // null or empty list adds nothing.
            void ProcessNewAssessments()
            {
                if (_projectService.CurrentProject.AssessmentsString != null)
                {
                    var assessments = JsonConvert.DeserializeObject<List<Assessment>>(_projectService.CurrentProject.AssessmentsString);
                    if ((assessments?.Any()).GetValueOrDefault())
                    {
                        foreach (var assessment in assessments)
                        {
                            Assessments.Add(assessment);
                        }
                    }
                }
            }
            // Wraps each Measurement of the project in a list entry, and OfType skips any other
            // item type. ElapsedTime is in seconds, so 90 becomes 00:01:30. StartTime keeps the
            // clock time of the offset value and drops its offset.
            void PopulateMeasurementEntries()
            {
                foreach (var measurement in _projectService.CurrentProject.Measurements.OfType<Measurement>())
                {
                    var entry = new MeasurementListEntry
                    {
                        ElapsedTime = TimeSpan.FromSeconds(measurement.ElapsedTime),
                        MeasurementNumber = measurement.MeasurementNumber,
                        StartTime = measurement.StartDateTimeOffset.DateTime,
                        SerialNumber = measurement.SerialNumber,
                        Measurement = measurement
                    };

                    Measurements.Add(entry);
                }
            }
            // The steps run in order: plots are refreshed and old rows and selection cleared
            // before the collections are refilled, so that UpdateTable builds the table from the
            // new data.
            void AfterLoadingProject()
            {
                TryUpdatePlots();
                ClearMeasurements();
                SelectedMeasurements = new List<DataRowView>();

                PopulateMeasurementEntries();
                ProcessNewCalculations();
                ProcessNewAssessments();

                UpdateTable();

                InvokeOnMainThread(async () =>
                {
                    if (Measurements.Any())
                    {
                        //Ensure the binding for the DataTable tab is entirely applied
                        await Task.Delay(1);
                        // Picks the measurement with the latest start time. `_rowObjects` is
                        // searched for an entry with that same start time, and a default pair with
                        // a null Key means none matched.
                        var max = Measurements.Max(m => m.StartTime);
                        var firstOrDefault = _rowObjects.FirstOrDefault(x => x.Value.StartTime == max);
                        if (firstOrDefault.Key != null)
                        {
                            var selected = FindRowView(firstOrDefault.Key);
                            if (selected != null)
                            {
                                SelectedMeasurements = new List<DataRowView> { selected };
                                // The current cell is set to the first column only when the row is
                                // in the grid's items and the grid has columns.
                                int rowIndex = DataGrid.Items.IndexOf(selected);

                                if (rowIndex >= 0 && DataGrid.Columns.Count > 0)
                                {
                                    DataGrid.CurrentCell = new DataGridCellInfo(selected, DataGrid.Columns[0]);
                                }

                                DataGrid.Focus();
                                DataGrid.ScrollIntoView(selected);
                                DataGrid.UpdateLayout();

                                // The row container may not exist yet. The custom cell selection
                                // is then skipped, but the row stays selected.
                                var row = DataGrid.ItemContainerGenerator.ContainerFromItem(selected) as DataGridRow;
                                if (row != null)
                                    (DataGrid as CoreOfficeDataGrid)?.SetSelectedCell(row);
                            }
                        }
                    }

                    // Raised whether or not a row was selected, including when there are no
                    // measurements.
                    RaisePropertyChanged("OpenCompleted");
                }, true);


                SelectClickedEnabled = Measurements.Count > 0;
                _projectService.IsBusy = false;

                // A project opened from an .enp archive is saved again when any measurement
                // reports updated compression.
                if (Measurements.Any(m => m.Measurement.CompressionUpdated) && Path.GetExtension(ProjectArchiver.ProjectFolder) == ".enp")
                {
                    _saveAndLoad.Save(_projectService.CurrentProject, _textProvider.GetText("", "", "EnviroNoiseOfficeFilter"), "*.enp", true, _projectService, true, MainWindow.TheMainWindow);
                }

                InitializeTabTask(MainViewModes.Measurements, false, !IsEmpty);
                CheckMultiInstrumentProject(false, null);
                RaisePropertyChanged("IsMultiProject");
                // Demo data is opened from a temporary folder, which is deleted once loading is
                // done.
                if (demoData)
                {
                    MainMenuViewModel.TryDeleteFile(folder);
                }

            }

            // A null folder leaves everything as it was, apart from re-enabling the open command.
            if (folder != null)
            {
                _importing = false; // Reset the importing flag before beginning or else the EventHandler _measurementService_ImportCompleted will not trigger.
                UnsubscribeEvents();
                ClearMeasurements();
                ProjectSelectionLoad = true;

                if (!string.IsNullOrEmpty(error))
                {
                    ClearProject(); // Clear any successfully loaded resources within the project
                    EnvMessageBox.Show(MainWindow.TheMainWindow, error, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    _projectService.IsBusy = false;
                    return;
                }
                AfterLoadingProject();
            }
        }

        /// <summary>
        /// Add the measurement import task.
        /// </summary>
        /// <param name="task">
        /// The measurement import task.
        /// </param>
        /// <param name="append">
        /// The append.
        /// </param>
        /// <param name="fromImportMeasurements">
        /// The from import measurements.
        /// </param>
        private async void AddMeasurementImportTask(MeasurementImportTask task, bool append, bool fromImportMeasurements = false)
        {
            // The flag is set before the handlers are attached. ImportStart sets it again, and
            // ImportEnd clears it.
            _importing = true;

            // Both locals are captured by the ImportEnd handler. The serial-number list grows each
            // time that handler runs for this task.
            List<string> alreadyConnectedList = new List<string>();
            Collection<string> checkMultiInstrumentProject = null;

            task.ImportStart += (sender, args) =>
            {
                _importing = true;
                BusyIndicationText = string.Empty;

                //Make sure everybody know we are busy
                _projectService.IsBusy = true;
                AddTask(task, false, false);

                // Replacing with a file clears only the Measurements collection in a
                // multi-instrument project, and calls ClearMeasurements otherwise. Calculation and
                // assessment bindings are then refreshed.
                if (args is ImportEventArgs importEventArgs && importEventArgs.ImportType == ImportEnum.ReplaceWithFile)
                {
                    if (IsMultiProject) Measurements.Clear();
                    else ClearMeasurements();
                    RaisePropertyChanged("Calculations");
                    RaisePropertyChanged("VisibleCalculations");
                    RaisePropertyChanged("Assessments");
                }

                // The instrument window is kept open only for a multi-instrument project that is
                // not opening a new instrument.
                if (!IsMultiProject || (args is ImportEventArgs eventArgs && eventArgs.ImportType == ImportEnum.OpenNewInstrument))
                {
                    _selectInstrumentWindow.Close(); // Close the window as imported
                }
            };

            task.ImportEnd += (sender, args) =>
            {

                _importing = false;
                _projectService.IsBusy = false;
                PopulateMeasurements();

                if (args is ImportEventArgs argss && argss.ImportType == ImportEnum.ReplaceWithFile)
                {
                    ProjectName = ProjectService.CurrentProject.Name;
                }

                // The connected instrument's serial number is recorded only when the whole chain
                // exists and the number is non-empty.
                if (!string.IsNullOrEmpty(_selectInstrumentWindow?.ImportViewmodel?.WebXiService?.Master?.DORRIBEXDeviceInformation?.SerialNumber))
                    alreadyConnectedList.Add(_selectInstrumentWindow.ImportViewmodel.WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber);
                // The returned collection lists instruments still to import. Its count decides
                // which branch runs below.
                checkMultiInstrumentProject = CheckMultiInstrumentProject(_selectInstrumentWindow.IsVisible, alreadyConnectedList);

                if (IsMultiProject && _selectInstrumentWindow?.ImportViewmodel?.WebXiService?.Master is { } webXiServiceClient)
                {
                    // The disconnect task is not awaited, so the handler carries on at once.
                    webXiServiceClient.DisconnectAsync();
                }

                // If instruments remain and the user is not dismissing, the task is initialized
                // again and the window is given the project name and the remaining instruments,
                // ready for the next import.
                if (checkMultiInstrumentProject.Count > 0 && !(_selectInstrumentWindow?.ImportViewmodel?.IsDismissing ?? false))
                {
                    task.Initialize(); // Initializing the tasks
                    _selectInstrumentWindow.ImportViewmodel.ProjectToLoad = ProjectName;
                    _selectInstrumentWindow.ImportViewmodel.InstrumentsToConnectTo = checkMultiInstrumentProject;
                    _selectInstrumentWindow.ViewModel.InstrumentsToConnectTo = checkMultiInstrumentProject;
                }
                else
                {
                    RaisePropertyChanged("IsMultiProject");
                    _selectInstrumentWindow.Close(); //If the check is positive it means that we dont need a multi instrument import anymore! 

                    if (_projectService.CurrentProject.IsMultiInstrumentProject)
                        MergeMarkers();

                    // New graph settings are initialized before the stored settings are loaded
                    // over them.
                    _graphColorSettings.InitilizeNewGraphSettings();
                    _graphColorSettings.LoadSettings();

                    InvokeOnMainThread(() =>
                    {
                        // Unsubscribing first keeps handlers from being attached twice when the
                        // three subscriptions run again.
                        UnsubscribeEvents();
                        SubscribeMeasurementsEvents();
                        SubscribeMarkersEvents();
                        SubscribeProjectEvents();

                        AfterMeasurementAppendOrReplace(false);
                    }, true);
                }
            };
            // Dismissing clears the busy flag only when the instrument window is no longer
            // visible.
            task.OnImportDismissing += (sender, args) =>
            {
                if (!_selectInstrumentWindow.IsVisible)
                    _projectService.IsBusy = false;
            };

            // With this flag set, only the handlers are attached. Initializing and running the
            // import is then up to the caller.
            if (fromImportMeasurements)
            {
                return;
            }

            // Initialize must run before Import. Because the method is async void, callers cannot
            // await the import or catch its exceptions.
            task.Initialize(); // Initializing the tasks
            await task.Import();

        }

        /// <summary>
        /// Delete a calculation.
        /// </summary>
        /// <param name="calc">
        /// The calculation to delete.
        /// </param>
        private void DeleteCalculation(Calculation calc)
        {
            _projectService.IsBusy = true;
            _projectService.BusyIndicatorText = _textProvider.GetText("General", "CalculationResultsView", "Deleting") + calc.Name;

            // The busy text built above is passed along with the lookup by ID.
            Calculation calculation = GetCalculation(c => c.ID == calc.ID, _projectService.BusyIndicatorText);
            // OverallScore is not removed here, though the overall score is still recalculated at
            // the end.
            if (calculation.Name != CalculationsNames.OverallScore)
            {
                Calculation sourceCalculation = calculation;
                // The first EventScore calculation decides the path: without one, the calculation
                // is simply removed; with one, its data is moved onto it.
                Calculation targetCalculation = Calculations.FirstOrDefault(c => c.CalculationType == CalculationType.EventScore);

                if (targetCalculation == null)
                {
                    // Removes the calculation from each measurement's results, from the project
                    // list, and from every assessment that names its ID.
                    _projectService.CurrentProject.Measurements = _projectService.CurrentProject.Measurements.TransformAll<Measurement>(m => m.Results.Remove(calculation)).Values;
                    _projectService.CurrentProject.Calculations.Remove(calculation);
                    _projectService.CurrentProject.Assessments.RemoveAll(a => a.CalculationParts.Contains(calculation.ID));
                    RaisePropertyChanged("Calculations");

                    // This is the class-level overload that returns measurements, not the local
                    // function inside OpenProject. A null result skips the recalculation.
                    List<Measurement> list = ProcessNewCalculations();
                    if (list != null)
                    {
                        _measurementService.Measurements = list;
                        _measurementService.Calculate(MeasurementCalculationUpdateTypes.AddOrRemove, false, false, MainViewModes.Measurements); // To clear DataTable before recalculation
                    }

                    UpdateTable();
                    _projectService.CurrentProject.CalculateResultsTable(_projectService.CurrentProject.Measurements);
                }
                else
                {
                    // A dependant is orphaned when no other calculation references it. Only the
                    // first orphan is deleted, through a nested call that runs this whole method
                    // and also clears IsBusy when it ends.
                    List<string> orphanedPartIds = sourceCalculation.Dependants
                        .Where(partId => !IsReferencedByAnyOtherCalculation(partId, sourceCalculation))
                        .ToList();

                    if (orphanedPartIds.Count > 0)
                    {
                        Calculation depCalc = _projectService.CurrentProject.Calculations.First(c => c.ID == orphanedPartIds.First());
                        DeleteCalculation(depCalc);
                    }

                    // The target first loses the source's GUIDs, so the source then keeps all of
                    // its own. For example, target {a,b} and source {b,c} become target {a} and
                    // source {b,c}. The source's exception text also gets the target's name
                    // appended after a semicolon.
                    targetCalculation.MeasurementGuids = new MeasurementGuidCollection(targetCalculation.MeasurementGuids.Except(sourceCalculation.MeasurementGuids));
                    targetCalculation.CalculationException = calc.CalculationException;
                    sourceCalculation.MeasurementGuids = new MeasurementGuidCollection(sourceCalculation.MeasurementGuids.Except(targetCalculation.MeasurementGuids));
                    sourceCalculation.CalculationException = calc.CalculationException + ";" + targetCalculation.Name;

                    List<Measurement> measurements = _projectService.CurrentProject.Measurements;
                    // Finds the assessments that use the target. Each is cloned without the target
                    // ID, and an empty part list falls back to the source's dependants.
                    List<Assessment> assessments = _projectService.CurrentProject.Assessments.Where(a => a.CalculationParts.Contains(targetCalculation.ID)).ToList();
                    List<Assessment> replacedAssessments = assessments.Select(a =>
                    {
                        Assessment clone = (Assessment)a.Clone();
                        clone.CalculationParts.Remove(targetCalculation.ID);

                        if (clone.CalculationParts.Count == 0)
                        {
                            clone.CalculationParts = new List<string>(sourceCalculation.Dependants);
                        }

                        foreach (var part in clone.CalculationParts)
                        {
                            // After the first pass no target ID is left in the expression, so only
                            // the first part is substituted. For example, "T+X" with parts [P1,P2]
                            // becomes "P1+X".
                            clone.AssessmentExpression = clone.AssessmentExpression.Replace(targetCalculation.ID, part);
                        }

                        return clone;
                    }).ToList();

                    // Chooses the source's measurements, matched by folder name, that do not allow
                    // assessments. Each is changed in place: AllowAssessments becomes true only if
                    // every affected assessment ID is among its exceptions, which also holds when
                    // there are none.
                    List<Measurement> newMeasurements = measurements.Where(m => sourceCalculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments).Select(m =>
                    {
                        m.AllowAssessments = assessments.All(a => m.CalculationExceptions.Contains(a.ID));
                        return m;
                    }).ToList();

                    // Markers are resolved by name from the current marker service and stay null
                    // when no definition has that name.
                    targetCalculation.Marker = _markerService.Markers.Select(MarkerDefinition.FromMarker).Where(d => d != null).FirstOrDefault(m => m.Name == sourceCalculation.MarkerName); // assuming the measurements are all from the same instrument
                    targetCalculation.ResidualMarker = _markerService.Markers.Select(MarkerDefinition.FromMarker).Where(d => d != null).FirstOrDefault(m => m.Name == sourceCalculation.ResidualMarkerName);
                    sourceCalculation.Marker = null; // not needed anymore
                    sourceCalculation.ResidualMarker = null;
                    _projectService.CurrentProject.Measurements = _projectService.CurrentProject.Measurements.TransformAll<Measurement>(m => m.Results.Remove(calculation)).Values;

                    _projectService.CurrentProject.Calculations.Remove(calculation);

                    // The target is recalculated over the chosen measurements with the running
                    // application's version.
                    _measurementService.Measurements = targetCalculation.Calculate(newMeasurements, new SystemInfo().Version);

                    ReplaceAssessments(assessments, replacedAssessments);

                    List<Measurement> list = ProcessNewCalculations();
                    if (list != null)
                    {
                        _measurementService.Measurements = list;
                    }

                    // Records the deletion by calculation ID. A recalculation runs only if that
                    // produces a non-empty list.
                    List<Measurement> measurements2 = CalculateMeasurementChanges(
                        newChanges: new Tuple<ChangeType, Dictionary<string, object>>(ChangeType.CalculationDeleted, new Dictionary<string, object>
                        {
                            { "Id", calculation.ID }
                        }));

                    if (measurements2?.Count > 0)
                    {
                        _measurementService.Measurements = measurements2;
                        _measurementService.Calculate(MeasurementCalculationUpdateTypes.AddOrRemove, false, false, MainViewModes.Measurements);
                    }

                    RaisePropertyChanged(nameof(VisibleCalculations));
                    UpdateTable();
                    // This path builds the results table from the measurement service's
                    // measurements, not from the project list.
                    _projectService.CurrentProject.CalculateResultsTable(_measurementService.GetMeasurements().ToList());
                }
            }

            // The overall score is recalculated on every path, including when OverallScore was the
            // calculation requested.
            _measurementService.CalculateOverallScore(false);

            DataGrid.Focus();
            _projectService.IsBusy = false;
        }
    }
}
