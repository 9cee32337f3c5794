/*
 * Opens a project folder on a background task and then refreshes the main window on the UI thread.
 * The background step clears the previous project's views and either extracts the archive into a
 * new project behind a progress dialog, or, when recovering, loads a project straight from the
 * folder. Any failure is turned into a message string, and that string decides whether the UI step
 * shows an error or rebuilds the measurement list and tree. The static
 * `ProjectArchiver.ProjectFolder` is set during the open and read again later to decide whether to
 * re-save a `.ba` archive.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Models;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Windows;
using System.IO;
using Task = System.Threading.Tasks.Task;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    /// <summary>
    /// `recover` loads the folder directly with no extraction, settings change or recent-list
    /// entry. `demoData` keeps the folder out of settings and the recent list, and deletes it after
    /// a successful open.
    /// </summary>
    internal void OpenProject(string folder, bool recover = false, bool demoData = false)
    {
        // Written only on the background task and read in the main-thread block; a non-empty value
        // selects the error branch.
        string error = string.Empty;

        (ClickOpenCommand as CommandHandler)?.SetCanExecute(false);

        // Exceptions inside the body are caught and reported through `error`; only faults escaping
        // it reach the `ContinueWith` logger.
        Task.Run(() =>
        {
            try
            {
                if (_projectService?.CurrentProject != null)
                {
                    _projectService.CurrentProject.Active = false;
                }

                // Clear visuals:
                ClearTree();
                _unattachedAnnotationService?.Clear();
                // For a folder like `C:\Projects\Hall.ba`, `parent` is `C:\Projects`, which is
                // stored as the remembered project folder.
                string parent = Path.GetDirectoryName(folder);
                DeleteTempProjectData();

                if (!recover)
                {
                    // Shared projects and demo data leave the remembered project folder unchanged.
                    if (!BrowserHelper.IsSharedProject(folder) && !demoData)
                    {
                        _programSettings.ProjectFolder = parent;
                    }
                    // New project framework, discard the old one
                    _projectService.CurrentProject = new Project(_saveAndLoad);
                    // Set before extraction starts; the `.ba` extension check after loading reads
                    // this same static value.
                    ProjectArchiver.ProjectFolder = folder;
                    var projectArchiver = new ProjectArchiver();
                    // Do not await
                    Task.Run(() =>
                    {
                        // Runs alongside the progress dialog. The extraction result is stored in
                        // `_projectService.IsBusy`, and the dialog is closed when extraction
                        // returns, whatever the result.
                        _projectService.IsBusy = projectArchiver.ExtractWithPassword(_textProvider, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), Path.GetFileName(folder));
                        _progressService.Close();
                    });

                    // The dialog title is empty for shared or demo projects; otherwise it is the
                    // file name, e.g. `Hall.ba`.
                    string name = BrowserHelper.IsSharedProject(folder) || demoData ? "" : Path.GetFileName(folder) ?? "";
                    _progressService.ShowProgressDialog(ProgressDialogType.ProgressWithCancel, name);

                    // A false `IsBusy` is handled as a user cancel. Returning here skips the
                    // main-thread block, so the open command must be re-enabled here.
                    if (!IsBusy)
                    {
                        // Cancelled by user, clean up:
                        InvokeOnMainThread(() => (ClickOpenCommand as CommandHandler)?.SetCanExecute(true));
                        return;
                    }
                    _projectService.CurrentProject.Active = true;
                    _projectService.CurrentProject.Load();

                    if (!demoData)
                    {
                        _projectService.AddToRecentList(folder);
                    }

                    SetProcessID();
                }
                else
                {
                    // Recovery builds the project from the folder directly, without the archiver
                    // or progress dialog.
                    _projectService.CurrentProject = new Project(_saveAndLoad, folder);
                    _projectService.CurrentProject.Active = true;
                    _projectService.CurrentProject.Load();
                }

                // Only the first matching condition sets `error`, so an unknown project version
                // hides any load exception.
                if (_projectService.CurrentProject.ProjectVersionIsUnknown)
                {
                    error = string.Format(GetText("UnknownProject"), GetText(Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
                }
                else if (_projectService.CurrentProject.UnexpectedException != null)
                {
                    OpenException = _projectService.CurrentProject.UnexpectedException;
                    error = string.Format(GetText("UnexpectedExceptionDuringLoad"), _projectService.CurrentProject.UnexpectedException.Message);
                }
                else
                {
                    // Clearing the folder makes the later `.ba` extension check fail, so
                    // recovered, shared and demo projects are not re-saved on a compression
                    // upgrade.
                    if ((recover || BrowserHelper.IsSharedProject(folder)) || demoData)
                    {
                        ProjectArchiver.ProjectFolder = string.Empty;
                    }
                    else
                    {
                        _projectService.CurrentProject.Name = Path.GetFileNameWithoutExtension(folder);
                    }

                    // Load reused calculations
                    foreach (var partition in _projectService.CurrentProject.Partitions)
                    {
                        // For partition ID 3, this takes the first file path containing
                        // `calculations3.peltavel`; a partition with no match is skipped.
                        var calc = _projectService.CurrentProject.PartitionCalculationsFiles.FirstOrDefault(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                        if (calc != null)
                        {
                            PELTAVELStorageService.UpdateReusedCache(partition.PartitionID, calc, _projectService.CurrentProject);
                        }
                    }

                    // Reflect project name in GUI
                    ProjectName = _projectService.CurrentProject.Name;

                    _unattachedAnnotationService?.Load(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
                    // Recovered, shared and demo projects start out marked as changed; normal
                    // opens start clean.
                    _projectService.CurrentProject.IsDirty = (recover || BrowserHelper.IsSharedProject(folder)) || demoData;
                    _projectService.DefaultProjectAppSetup = new ProjectAppSetup(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup, SuppTask.Airborne);
                }
            }
            catch (Exception ex)
            {
                // Every load exception becomes the generic `LoadFailed` message, while the
                // exception itself is kept in `OpenException`.
                OpenException = ex;
                error = string.Format(GetText("LoadFailed"), folder);
            }

            // Runs after both success and failure, except after a cancel, which has already
            // returned.
            InvokeOnMainThread(() =>
            {
                // Re-enable load button
                (ClickOpenCommand as CommandHandler)?.SetCanExecute(true);
                Measurement measurement = null;

                // On error, the half-loaded project is cleared before the message is shown, and
                // the busy flag is reset.
                if (!string.IsNullOrEmpty(error))
                {
                    ClearProject();
                    EnvMessageBox.Show(MainWindow.TheMainWindow, error, GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    _projectService.IsBusy = false;
                    RaisePropertyChanged("OpenError");
                }
                else
                {
                    // Plots are refreshed first, then the list and tree are rebuilt from scratch
                    // so no entries remain from the previous project.
                    TryUpdatePlots();

                    // Update measurement list
                    Measurements.Clear();

                    // Reset domain model list of current measurements
                    ClearTree();
                    SelectedMeasurements?.Clear();
                    foreach (var a in _projectService.CurrentProject.Measurements)
                    {
                        // Items that are not `Measurement` instances get no list entry.
                        if (a is not Measurement m)
                        {
                            continue;
                        }

                        measurement = m;
                        var measurementListEntry = new MeasurementListEntry
                        {
                            ElapsedTime = TimeSpan.FromSeconds(a.ElapsedTime),
                            MeasurementNumber = measurement.MeasurementNumber,
                            StartTime = a.StartDateTimeOffset.DateTime,
                            SerialNumber = a.SerialNumber,
                            Measurement = a,
                        };
                        Measurements.Add(measurementListEntry);
                        // Every listed measurement also starts out selected.
                        SelectedMeasurements?.Add(measurementListEntry);
                    }

                    _projectService.IsBusy = false;
                    // If any measurement's compression was updated on load and the archive path
                    // ends in `.ba`, the project is saved back to that archive.
                    if (Measurements.Any(m => m.Measurement.CompressionUpdated) &&
                        Path.GetExtension(ProjectArchiver.ProjectFolder) == ".ba")
                    {
                        // upgrading to new measurement compression
                        ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject,
                            GetText("BuildingAcousticsPartnerFilter"), "*.ba", true, _projectService, true, MainWindow.TheMainWindow);
                    }

                    ShowEmptyDataView = false;

                    // Open Measurements branch
                    SelectedSubtaskIndex = 1;
                    // Called after `SelectedSubtaskIndex` is set to 1, so the tree is rebuilt with
                    // the Measurements branch chosen.
                    PopulateTree(true);
                    RaisePropertyChanged("OpenCompleted");
                    if (demoData)
                    {
                        // The demo source is deleted only after a successful open.
                        MainMenuViewModel.TryDeleteFile(folder);
                    }
                }
            });
        }).ContinueWith(task =>
        {
            // Only exceptions escaping the try block, such as those from the main-thread block,
            // are logged here, and the busy flag is cleared.
            if (task.IsFaulted)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError("MainWindowViewModel: OpenProject failed with message ex: {0}",
                    task.Exception?.ToString());
                _projectService.IsBusy = false;
            }
        });
    }
}
