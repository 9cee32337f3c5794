/*
 * Handles export, context help, playback toggling, measurement deletion and the status-bar task
 * display for the main window. Export orders the selected measurements by the grid's current sort,
 * sets up an ExportViewModel, and then either shows the export dialog and saves its choices to
 * program settings, or runs the export directly to a given path. Each resulting OfficeTask goes
 * through AddTask, which puts its entry at the front of _tasks and copies it into the status-bar
 * properties. TaskEntry_PropertyChanged keeps those properties in step with the front entry and
 * drops entries once they finish. Deleting measurements also removes dependent calculations and
 * assessments after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using CommandHandler = DORRIBEX.Shared.WPF.Models.CommandHandler;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Built on first access and cached in the backing field, so every later read returns the
        /// same handler.
        /// </summary>
        public ICommand ClickTransferCommand => _clickTransferCommand ??= new CommandHandler(ClickTransfer, ItPolicies.IsDataSharingAllowed);
        /// <summary>
        /// An empty outputPath opens the interactive dialog, and a non-empty one exports straight
        /// to that file; a decimationFactor of -1 leaves the impulse decimation preset unapplied.
        /// </summary>
        internal void Export(string outputPath = null, int decimationFactor = -1)
        {
            (ClickExportCommand as CommandHandler)?.SetCanExecute(false);

            // With nothing selected, the command is re-enabled before the warning is shown, since
            // the method returns right after it.
            if (_projectService.SelectedMeasurements.Count() == 0)
            {
                (ClickExportCommand as CommandHandler)?.SetCanExecute(true);
                EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "NoSelectedMeasurements"), _textProvider.GetText("", "", "Warning"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                return;
            }
            // Splits the grid sort text on spaces and brackets, so "[Duration] DESC" becomes
            // ["Duration", "DESC"] and "Duration" alone becomes ["Duration"].
            var sortInfo = MeasurementData.Sort.Split([' ', '[', ']'], StringSplitOptions.RemoveEmptyEntries);
            // Ascending applies only when there is no second token or it is exactly "ASC"; any
            // other second token gives Descending.
            var sortDescription = new SortDescription(sortInfo[0], sortInfo.Length >= 2 && sortInfo[1] != "ASC" ? ListSortDirection.Descending : ListSortDirection.Ascending);
            // Maps the sorted column name to a measurement property whose GetValue supplies the
            // sort key below.
            var result = sortDescription.PropertyName.ToMeasurementProperty();


            // Copies the selection into a new list in grid order, so the export follows the order
            // the user sees.
            var selectedMeasurements = sortDescription.Direction == ListSortDirection.Ascending ? new List<Measurement>(_projectService.SelectedMeasurements.OrderBy(m => result.GetValue(m))) : new List<Measurement>(_projectService.SelectedMeasurements.OrderByDescending(m => result.GetValue(m)));
            var newExport = new ExportViewModel(_textProvider, selectedMeasurements, _projectName, _helpService, _appDetails, _programSettings)
            {
                ShowStatisticalLoggingData = true
            };
            // Any factor other than -1 applies a fixed preset: peak decimation with that factor,
            // fast logging and impulse analysis on, annotations and recordings off, and the
            // OpenXML writer format.
            if (decimationFactor != -1)
            {
                newExport.ImpulseDecimation = true;
                newExport.DecimationMethod = DecimationMethod.Peak;
                newExport.DecimationFactor = decimationFactor;
                newExport.ExportFastLoggingData = true;
                newExport.ExportImpulseAnalysis = true;
                newExport.ExportAnnotationsAndSignalRecordings = false;
                newExport.SelectedExcelFormat = _textProvider.GetText("", "", "ExcelFormatOpenXMLWriter");
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                var exportView = new ExportView(newExport) { Owner = MainWindow.TheMainWindow, ShowInTaskbar = false };
                // The task is queued and settings are stored only when the dialog returns true;
                // cancelling leaves program settings unchanged.
                if (exportView.ShowDialog() == true)
                {
                    AddTask(newExport.OfficeTask);
                    _programSettings.ExportType = newExport.ExportType;
                    _programSettings.ExcelFormat = newExport.GetExcelFormat();
                    _programSettings.ExcelMasterFile = Path.Combine(newExport.MasterFolder, newExport.MasterFileName);
                    _programSettings.ExportFolder = newExport.ExportFolder;
                    // The single PerformPostAction flag goes into a different setting depending on
                    // the chosen type: open Excel for Excel exports, open the file explorer
                    // otherwise.
                    if (newExport.ExportType == ExportType.Excel)
                        _programSettings.OpenExcelAfterExport = newExport.PerformPostAction;
                    else
                        _programSettings.OpenFileExplorerAfterExport = newExport.PerformPostAction;
                    _programSettings.UseExcelMasterFile = newExport.UseMasterFile;
                    _programSettings.UseInvariantExportLanguage = newExport.UseInvariantExportLanguage;
                    _programSettings.ExportFastLoggingData = newExport.ExportFastLoggingData;
                    _programSettings.ExportImpulseAnalysis = newExport.ExportImpulseAnalysis;
                    _programSettings.ShowExportOfRawStatisticsOption = newExport.ExportStatisticalLoggingData;
                    _programSettings.ExportAnnotationsAndSignalRecordings = newExport.ExportAnnotationsAndSignalRecordings;
                    _programSettings.ExportConvertToWav = newExport.ExportConvertToWav;
                    _programSettings.ExportMergeAudioFiles = newExport.ExportMergeAudioFiles;
                    // Saves once, after every export choice has been copied into the settings.
                    _programSettings.Save();
                }
            }
            else
            {
                // Without a dialog, folder and file name come from outputPath, and the type from
                // its extension.
                newExport.ExportFolder = Path.GetDirectoryName(outputPath);
                newExport.ExportFileFullName = outputPath;
                // Only an extension of exactly ".txt" gives a text export; ".xlsx", ".TXT" or no
                // extension all give Excel.
                newExport.ExportType = Path.GetExtension(outputPath) == ".txt" ? ExportType.Text : ExportType.Excel;
                // Runs the view model's action command directly in place of the dialog's button,
                // then queues the OfficeTask it produced.
                newExport.ClickActionCommand.Execute(null!);
                newExport.PerformPostAction = false;
                AddTask(newExport.OfficeTask);
            }
            (ClickExportCommand as CommandHandler)?.SetCanExecute(true);
        }
        public ICommand ImportHelpCommand => _importHelpCommand ??= new CommandHandler(() => { _helpService.ShowHelp(HelpIdEnums.ENP_import_dialog); }, true);

        // ReSharper disable once UnusedMember.Global
        public ICommand ClickHelpCommand => _clickHelpCommand ??= new CommandHandler(() =>
        {

            // Used when the project has no measurements, and for tab indices the switch does not
            // list.
            var helpId = HelpIdEnums.ENP_measurement_tab;
            if (_projectService.CurrentProject.Measurements.Any())
            {
                // Each taskbar tab index selects its own help topic.
                switch (TaskbarSelectedIndex)
                {
                    case 0:
                        // On the first tab a selected calculation wins over a selected assessment;
                        // with neither selected, the measurement topic stays.
                        helpId = (SelectedCalculation is not null) ? HelpIdEnums.ENP_calculations_tab :
                                                    (SelectedAssessment is not null) ? HelpIdEnums.ENP_assessments_tab : HelpIdEnums.ENP_measurement_tab;
                        break;
                    case 1:
                        helpId = HelpIdEnums.ENP_report_preview;
                        break;
                    case 2:
                        helpId = HelpIdEnums.ENP_postprocessingpara_window;
                        break;
                    case 3:
                        helpId = HelpIdEnums.ENP_project_browser;
                        break;
                }
            }
            _helpService.ShowHelp(helpId);
        }, true);
        public ICommand ClickSpaceCommand => _clickSpaceCommand ??= new CommandHandler(() =>
        {
            // While an assessment is selected the key does nothing; otherwise it toggles playback
            // on the main profile plot.
            if (ProjectService.CurrentProject.SelectedAssessment != null) return;
            MeasurementViewModel.MainProfileViewModel.ProfileAudioPlayer.PlayStopSoundCommand.Execute(MeasurementViewModel.MainProfileViewModel!.MainProfilePlotModel.PlotView!);
        }, true);

        public bool BarMode
        {
            get => _barMode;
            set => SetProperty(ref _barMode, value);
        }
        public int OverallProgress
        {
            get => _overallProgress;
            set
            {
                SetProperty(ref _overallProgress, value);
                // A progress of zero makes the background transparent; any other value uses the
                // theme's row background.
                TaskProgressBackground = value == 0 ? System.Windows.Media.Brushes.Transparent : BKThemeBrushes.RowBackground;
            }
        }
        public string CurrentTaskTitle
        {
            get => _currentTaskTitle;
            set => SetProperty(ref _currentTaskTitle, value);
        }
        public ImageSource CurrentTaskStatusImage
        {
            get => _currentTaskStatusImage;
            set => SetProperty(ref _currentTaskStatusImage, value);
        }

        public Brush TaskProgressBackground
        {
            get => _taskProgressBackground;
            set => SetProperty(ref _taskProgressBackground, value);
        }

        public ICommand CurrentTaskIconClicked => _currentTaskIconClicked ??= new CommandHandler(() =>
        {
            // Only the front entry can be cancelled, and only while it is still running.
            if (_tasks.Count > 0 && _tasks[0].Status == OfficeTask.StatusTypes.Running)
                _tasks[0].OfficeTask.Cancel(); 
        }, true);

        /// <summary>
        /// New entries go to index 0, so the most recently added task is the one the status bar
        /// shows. The entry is subscribed to TaskEntry_PropertyChanged, which unsubscribes it again
        /// once the task finishes.
        /// </summary>
        private void AddTask(OfficeTask task, bool indeterminate = false, bool hideIcon = false)
        {
            var newListItem = new TaskListEntry(task) { BarMode = indeterminate };
            newListItem.PropertyChanged += TaskEntry_PropertyChanged;
            if (hideIcon) 
            {
                // With hideIcon the entry gets no status image, so the status bar shows none for
                // it either.
                newListItem.StatusImage = null; 
            }
            _tasks.Insert(0, newListItem); 
            OverallProgress = newListItem.Progress;
            CurrentTaskTitle = newListItem.Name;
            BarMode = indeterminate;
            CurrentTaskStatusImage = newListItem.StatusImage;
        }

        /// <summary>
        /// Entry changes reach the status-bar properties only for the entry at index 0; the Status
        /// case also removes finished entries of any position.
        /// </summary>
        private async void TaskEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not TaskListEntry taskEntry) return;
            switch (e.PropertyName)
            {
                case "Name":
                    if (taskEntry == _tasks[0])
                    {
                        // The title is shown only while the task runs and is blanked in any other
                        // state.
                        CurrentTaskTitle = (taskEntry.Status == OfficeTask.StatusTypes.Running) ? taskEntry.Name : string.Empty;
                        // The short delay yields so the UI can draw the change;
                        // ConfigureAwait(true) resumes on the captured UI context.
                        await Task.Delay(1).ConfigureAwait(true);
                    }
                    break;
                case "Progress":
                    if (taskEntry == _tasks[0])
                    {
                        // Progress of 100 or more is shown as 0, so at 100 the setter also turns
                        // the background transparent.
                        OverallProgress = (taskEntry.Progress < 100) ? taskEntry.Progress : 0;
                        CurrentTaskTitle = (taskEntry.Status == OfficeTask.StatusTypes.Running) ? taskEntry.Name : string.Empty;
                        await Task.Delay(1).ConfigureAwait(true);
                    }
                    break;
                case "Status":
                    {
                        var status = taskEntry.Status;
                        // Running and other non-final states fall through without any change.
                        switch (status)
                        {
                            // Only final states are handled here. A finished entry is
                            // unsubscribed and removed from the list, and then the next running
                            // task, if there is one, takes over the status bar.
                            case OfficeTask.StatusTypes.Cancelled:
                            case OfficeTask.StatusTypes.Failure:
                            case OfficeTask.StatusTypes.Success:
                                // Only the front entry clears the shared status-bar values; a
                                // finished entry further down the list is just removed.
                                if (taskEntry == _tasks[0])
                                {
                                    OverallProgress = 0;
                                    CurrentTaskTitle = string.Empty;
                                    await Task.Delay(1).ConfigureAwait(true);
                                    // A finished task, a failed one too, leaves no running bar.
                                    BarMode = false;
                                }
                                // Unsubscribes before removal so the finished entry raises no
                                // further updates here.
                                taskEntry.PropertyChanged -= TaskEntry_PropertyChanged;

                                // Success raises "TaskOK"; both Cancelled and Failure raise
                                // "TaskFailed".
                                await RaisePropertyChanged(taskEntry.Status == OfficeTask.StatusTypes.Success ? "TaskOK" : "TaskFailed").ConfigureAwait(true);
                                _tasks.Remove(taskEntry);
                                // The next entry takes over the status bar only when it is still
                                // running; otherwise the cleared values stay.
                                if (_tasks.Count > 0)
                                {
                                    if (_tasks[0].Status == OfficeTask.StatusTypes.Running)
                                    {
                                        OverallProgress = _tasks[0].Progress;
                                        CurrentTaskTitle = _tasks[0].Name;
                                        CurrentTaskStatusImage = _tasks[0].StatusImage;
                                        BarMode = _tasks[0].Status == OfficeTask.StatusTypes.Failure;
                                    }
                                }
                            break;
                        }
                        break;
                    }
                case "StatusImage":
                    // Only Success, Cancelled and Failure are handled; image changes while a task
                    // runs are ignored.
                    switch (taskEntry.Status)
                    {
                        case OfficeTask.StatusTypes.Success:
                            CurrentTaskStatusImage = null;
                            break;
                        case OfficeTask.StatusTypes.Cancelled:
                        case OfficeTask.StatusTypes.Failure:
                            // A cancellation made by the user clears the icon. Any other cancelled or failed
                            // finish keeps the entry's own icon visible.
                            CurrentTaskStatusImage = taskEntry.OfficeTask.IsCanceled ? null : taskEntry.StatusImage;
                            break;
                    }
                    break;
                default:
                    break;
            }
        }
        // ReSharper disable once UnusedMember.Global
        // Standard MVVM button click pattern

        public ICommand RemoveMeasurementCommand => _removeMeasurementCommand ??= new CommandHandler(() =>
        {
            // Queues the confirmation and deletion on the window's dispatcher, so they run later
            // on the UI thread instead of inside the command call.
            MainWindow.TheMainWindow!.Dispatcher.BeginInvoke(() =>
            {
                var message = _textProvider.GetText("", "", "DeleteProjectMeasurements");
                // A calculation counts as affected when its MeasurementGuids contain the last path
                // segment of any selected measurement's folder.
                var calculationsAffected = Calculations.Where(c => _projectService.SelectedMeasurements.Any(m => c.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)))).ToList();
                // Assessments cascade from those calculations: any assessment whose
                // CalculationParts names an affected calculation ID is included.
                var assessmentsAffected = Assessments.Where(a => a.CalculationParts.Any(c => calculationsAffected.Any(ca => ca.ID == c))).ToList();
                if (calculationsAffected.Count() > 0)
                {
                    var textblock = "";
                    foreach (var ca in calculationsAffected)
                    {
                        // Builds a quoted, comma-separated list, so IDs A and B give "'A', 'B'".
                        textblock += (string.IsNullOrEmpty(textblock) ? "" : ", ") + "'" + ca.ID + "'";
                    }
                    message += " \n" + string.Format(_textProvider.GetText("", "", "DeleteAffectedCalculations"), textblock);
                }
                if (assessmentsAffected.Count() > 0)
                {
                    var textblock = "";
                    foreach (var a in assessmentsAffected)
                    {
                        textblock += (string.IsNullOrEmpty(textblock) ? "" : ", ") + "'" + a.ID + "'";
                    }
                    message += " \n" + string.Format(_textProvider.GetText("", "", "DeleteAffectedAssessments"), textblock);
                }
                // No is the default button, so accepting the dialog without a choice deletes
                // nothing.
                var answer = EnvMessageBox.Show(MainWindow.TheMainWindow, message, _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);
                if (answer == MessageBoxResult.No) return;
                // Measurements go first, then affected calculations with their stored folders,
                // then affected assessments.
                DeleteMeasurements(_projectService.SelectedMeasurements.ToList());
                _projectService.CurrentProject.Calculations.RemoveItems(calculationsAffected);
                foreach (var calculationsaffected in calculationsAffected)
                {
                    CalculationMarkerStore.DeleteCalculationFolder(_projectService.CurrentProject, calculationsaffected);
                }
                _projectService.CurrentProject.Assessments.RemoveItems(assessmentsAffected);
                RaisePropertyChanged("Assessments");
            });
        }, ButtonsEnabled);
        /// <summary>
        /// Removes each measurement from the grid list and deletes its folder on disk, then drops
        /// the whole set from the selection and the project, with project change notifications held
        /// back until the end.
        /// </summary>
        private void DeleteMeasurements(List<Measurement> measurementsToDelete)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeleteMeasurements", AnalyticsHelper.MeasurementMetaData(measurementsToDelete)));
            // Loading stays true during the edits and is reset in the finally block even when
            // deletion throws.
            _projectService.CurrentProject.Loading = true;
            try
            {
                // Stops selection-change handling during the removal; the finally block turns it
                // back on and calls SelectionChanged once.
                _ignoreSelectionChanged = true;
                foreach (var selectedMeasurement in measurementsToDelete)
                {
                    // A measurement without a matching grid row is skipped, so its folder is
                    // neither deleted nor counted as a change.
                    if (!Measurements.Remove(Measurements.FirstOrDefault(s => ReferenceEquals(s.Measurement, selectedMeasurement)))) continue;
                    // Deletes the measurement folder recursively, including all files under it.
                    Directory.Delete(selectedMeasurement.MeasurementFolder, true);
                    _projectService.CurrentProject.IsDirty = true;
                }

                _projectService.SelectedMeasurements.RemoveItems(measurementsToDelete);
                _projectService.CurrentProject.Measurements.RemoveItems(measurementsToDelete);

                UpdateTable();

            }
            finally
            {
                // ChangedMeasurements is set only around the switch of Loading back to false, so
                // handlers reacting to that switch can read which measurements went; it is cleared
                // right after.
                _projectService.CurrentProject.ChangedMeasurements = measurementsToDelete;
                _projectService.CurrentProject.Loading = false;
                _projectService.CurrentProject.ChangedMeasurements = null;
                CheckMultiInstrumentProject(false, null);
                _ignoreSelectionChanged = false;
                SelectionChanged();
            }
        }

        // ReSharper disable once UnusedMember.Global
        public ICommand SelectionChangedCommand => _selectionChangedCommand ??= new CommandHandler(SelectionChanged, true);
    }
}
