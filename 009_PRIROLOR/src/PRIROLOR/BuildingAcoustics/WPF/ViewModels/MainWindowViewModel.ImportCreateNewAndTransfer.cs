/*
 * Runs the main window's import, new-project, transfer and upload commands, each of which returns
 * early while IsBusy is set and disables its own command while it sets up or shows a modal dialog.
 * Import opens an instrument-selection window and attaches handlers to its import view model for
 * start, progress, finish and cancel. For a multi-instrument project it keeps the same window and
 * the same MeasurementImportTask open across several instruments. Create-new clears the project,
 * seeds default setup values, runs the setup wizard, then saves the project and checks its
 * measurement order. Transfer passes the dialog's password to SendProject, and upload runs in a
 * background task tracked in the task list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using PRIROLOR.BuildingAcoustics.WPF.Helpers;
using PRIROLOR.BuildingAcoustics.WPF.Services;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Ba.Models;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Ba.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.ViewModels.Wizard;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.WPF.Views.Wizard;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    #region Event Commands

    /// <summary>
    /// The handlers below share task, alreadyConnectedList and nextInstrunemt through their
    /// closures, so these values carry over between rounds of a multi-instrument import until
    /// ShowDialog returns.
    /// </summary>
    private void ClickImport()
    {
        if (IsBusy)
            return;

        IsPreventingActive = true;

        (ClickImportCommand as CommandHandler)?.SetCanExecute(false);

        //Open modal window
        _selectInstrumentWindow = new BaSelectInstrumentView(Mvx.IoCProvider.IoCConstruct<BaImportViewModel>())
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Owner = MainWindow.TheMainWindow,
            ShowInTaskbar = false
        };
        
        // Holds the serial numbers of instruments already imported in this dialog session.
        // FinishedImporting adds to it and passes it back to CheckMultiInstrumentProject.
        List<string> alreadyConnectedList = new List<string>();
        // A non-empty result presets the window to connect to that one instrument before it opens.
        var nextInstrunemt = CheckMultiInstrumentProject(true, null);
        if (!string.IsNullOrEmpty(nextInstrunemt))
        {
            IsPreventingActive = true;
            _selectInstrumentWindow.ImportViewmodel.InstrumentToConnectTo = nextInstrunemt;
            _selectInstrumentWindow.ViewModel.InstrumentsToConnectTo = [nextInstrunemt];
        }

        // A connection view's import request is forwarded to the import view model's
        // ImportCommand, which couples the two views.
        _selectInstrumentWindow.ViewModel.ImportCommandsInteraction.WeakSubscribe((e, s) =>
        {
            // This couples the instrument connection view to the import view
            _selectInstrumentWindow.ImportViewmodel?.ImportCommand?.Execute(null);
        });

        // Multi-select progress goes to MultiProjectReact through a plain Subscribe rather than a
        // weak subscription.
        _selectInstrumentWindow.ImportViewmodel.MultiSelectInProgressInteraction.InteractionObservable().Subscribe(MultiProjectReact);

        _selectInstrumentWindow.ViewModel.HelpCommandsInteraction.WeakSubscribe((e, s) =>
        {
            ImportHelpCommand?.Execute(null);
        });

        (ClickImportCommand as CommandHandler)?.SetCanExecute(true);

        // One task object wraps the import view model for the whole dialog. StartedImporting adds
        // it to the task list, and it is re-initialized before each further instrument.
        var task = new MeasurementImportTask(_selectInstrumentWindow.ImportViewmodel);

        // Cancelling the task clears the busy flag and refreshes the measurements and the project
        // name.
        task.TaskCanceled += (sender, args) =>
        {
            _projectService.IsBusy = false;
            PopulateMeasurements();
            ProjectName = ProjectService.CurrentProject.Name;
        };

        // firstUpdate is read before repopulating. For example, if the list was empty and now
        // holds 3 measurements with nothing selected, the first one is selected. Later updates
        // find the list non-empty and leave the selection alone.
        _selectInstrumentWindow.ImportViewmodel.ProgressImporting += (sender, args) =>
        {
            bool firstUpdate = (Measurements == null || !Measurements.Any());
            PopulateMeasurements(false);

            if (firstUpdate && Measurements != null && Measurements.Any() && SelectedMeasurements != null && SelectedMeasurements.Count == 0)
                SelectedMeasurements.Add(Measurements[0]);
        };

        _selectInstrumentWindow.ImportViewmodel.StartedImporting += (sender, args) =>
        {
            PopulateTree(false);

            BusyIndicationText = string.Empty;

            _projectService.IsBusy = true;

            AddTask(task, false, false);

            // Importing into the current project empties the existing measurement list and
            // rebuilds the tree.
            if (args is ImportEventArgs eventArgs && eventArgs.ImportType == ImportEnum.CurrentProject)
            {
                Measurements.Clear();
                PopulateTree(false);
                _projectService.IsBusy = true;
            }

            // In a multi-instrument project the window stays open so it can host the next
            // instrument.
            if (!IsMultiProject)
                _selectInstrumentWindow.Close();
        };

        _selectInstrumentWindow.ImportViewmodel.FinishedImporting += (sender, args) =>
        {
            _projectService.IsBusy = false;
            PopulateMeasurements();

            if (args is ImportEventArgs eventArgs && eventArgs.ImportType == ImportEnum.CurrentProject)
                ProjectName = ProjectService.CurrentProject.Name;

            // Records the connected master device's serial number, if one is known, so it is
            // excluded in the next check.
            if (!string.IsNullOrEmpty(_selectInstrumentWindow?.ImportViewmodel?.WebXiService?.Master?.DORRIBEXDeviceInformation?.SerialNumber))
                alreadyConnectedList.Add(_selectInstrumentWindow.ImportViewmodel.WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber);

            nextInstrunemt = CheckMultiInstrumentProject(_selectInstrumentWindow.IsVisible, alreadyConnectedList);

            // Disconnects from the finished instrument before moving on. The call is not awaited.
            if (IsMultiProject && _selectInstrumentWindow?.ImportViewmodel?.WebXiService is WebXiServiceClient ws)
                ws.DisconnectAsync();

            // Moves on only when another instrument remains and the import view model is not
            // dismissing; otherwise IsMultiProject is re-raised and the window closes.
            if (!string.IsNullOrEmpty(nextInstrunemt) && (_selectInstrumentWindow?.ImportViewmodel == null || !_selectInstrumentWindow.ImportViewmodel.IsDismissing))
            {
                // Resets the shared task so the next instrument's import can reuse it.
                task.Initialize();

                _selectInstrumentWindow.ImportViewmodel.InstrumentToConnectTo = nextInstrunemt;
                _selectInstrumentWindow.ViewModel.InstrumentsToConnectTo = [nextInstrunemt];
            }
            else
            {
                RaisePropertyChanged(nameof(IsMultiProject));
                _selectInstrumentWindow.Close();
            }
        };
        // Closes the window on cancel. If the project's version is unknown, it warns with the
        // application's name and clears the project.
        _selectInstrumentWindow.ImportViewmodel.CanceledImporting += (sender, args) =>
        {
            _projectService.IsBusy = false;
            _selectInstrumentWindow.Close();
            if (_projectService.CurrentProject.ProjectVersionIsUnknown)
            {
                var message = string.Format(_textProvider.GetText("", "", "UnknownProject"), _textProvider.GetText("", "", Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
                EnvMessageBox.Show(MainWindow.TheMainWindow, message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                ClearProject();
            }
        };
        // ShowDialog blocks until the window closes; the handlers above run while it is open.
        ShowEmptyDataView = false;
        _selectInstrumentWindow.ShowDialog();
    }

    /// <summary>
    /// Event-handler form of the connection view's import forwarding.
    /// </summary>
    private void ClickImportSelectedInstrument(object e, EventArgs s)
    {
        _selectInstrumentWindow.ImportViewmodel?.ImportCommand?.Execute(null);
    }

    /// <summary>
    /// Event-handler form of the help forwarding.
    /// </summary>
    private void ClickImportHelp(object e, EventArgs s)
    {
        ImportHelpCommand?.Execute(null);
    }

    /// <summary>
    /// Event-handler form of the finish handling: clears busy, refreshes measurements and the
    /// project name.
    /// </summary>
    private void ImportMeasurements_OnFinishedImporting(object sender, EventArgs args)
    {
        _projectService.IsBusy = false;
        PopulateMeasurements();
        ProjectName = ProjectService.CurrentProject.Name;
    }

    /// <summary>
    /// Event-handler form of the progress handling, with the same first-update selection rule.
    /// </summary>
    private void ImportMeasurements_OnProgressImporting(object sender, ProgressImportEventArgs args)
    {
        bool firstUpdate = (Measurements == null || !Measurements.Any());
        PopulateMeasurements(false);

        if (firstUpdate && Measurements != null && Measurements.Any() && SelectedMeasurements != null && SelectedMeasurements.Count == 0)
            SelectedMeasurements.Add(Measurements[0]);
    }

    /// <summary>
    /// Event-handler form of the cancel handling, including the unknown-version warning and project
    /// reset.
    /// </summary>
    private void ImportMeasurements_OnCanceledImporting(object sender, EventArgs args)
    {
        _projectService.IsBusy = false;
        _selectInstrumentWindow.Close();
        if (_projectService.CurrentProject.ProjectVersionIsUnknown)
        {
            var message = string.Format(_textProvider.GetText("", "", "UnknownProject"), _textProvider.GetText("", "", Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
            EnvMessageBox.Show(MainWindow.TheMainWindow, message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            ClearProject();
        }
    }

    private async void ClickCreateNew()
    {
        if (IsBusy)
            return;

        (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(false);

        // If unsaved changes are not resolved, the command is re-enabled and nothing is created.
        if (!HandleUnsavedChanges())
        {
            (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(true);
            return;
        }

        // ClearProject leaves a fresh CurrentProject, which is read right after and seeded with
        // defaults.
        ClearProject();
        ReportViewModel.ClearView();

        var newProject = _projectService.CurrentProject;
        if (newProject != null)
        {
            //Default Non-user adjustable settings that should be new projects default
            newProject.AppSetup = new ProjectAppSetup(newProject, _projectService.DefaultProjectAppSetup, SuppTask.SmoothingFilter);
            // The sampling interval is forced to Default2255SamplingInterval, and
            // PlannedMeasurements is written back through SetSetup.
            newProject.AppSetup.SetSetup(nameof(ProjectAppSetup.SamplingInterval), ProjectAppSetup.Default2255SamplingInterval);
            newProject.AppSetup.SetSetup(nameof(ProjectAppSetup.PlannedMeasurements), newProject.AppSetup.PlannedMeasurements);
            // Only the first partition gets a default frequency range, and only when it has none
            // or its bandwidth delta is 0. The fresh project of ClearProject has no partition yet.
            if (newProject.Partitions.FirstOrDefault() is { } firstPartition && (firstPartition.FrequencyRange == null || firstPartition.FrequencyRange.BandwidthDelta == 0))
                firstPartition.FrequencyRange = new FrequencyRangeSetting(
                    newProject.AppSetup.BottomFrequency,
                    newProject.AppSetup.BandwidthDelta,
                    newProject.AppSetup.TopFrequency,
                    newProject.AppSetup.ExtendFrequencyRange,
                    newProject.AppSetup.BottomFrequencyDisplay,
                    newProject.AppSetup.TopFrequencyDisplay,
                    newProject.AppSetup.UseDisplayFrequencies,
                    newProject.AppSetup.AllowDisplayFrequencies);
            
            // The wizard shares this view model's text, messenger, project, settings and help
            // services and edits the current project.
            var newViewModel = new ProjectSetupWizardViewModel(_textProvider, _messenger, _projectService, _programSettings, _helpService);

            var inst = new ProjectSetupWizardView(newViewModel)
            {
                Owner = MainWindow.TheMainWindow,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool, and only true counts as OK. Unattached
            // annotations are cleared whatever the result.
            var clickOk = inst.ShowDialog();
            _unattachedAnnotationService.Clear();
            if (clickOk != null && clickOk.Value)
            {
                // Creates the settings file's folder when it is missing; SetProcessID runs only in
                // that case.
                if (!Directory.Exists(Path.GetDirectoryName(newProject.SettingsFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(newProject.SettingsFile));
                    SetProcessID();
                }
                
                // An empty wizard name becomes the localized "Untitled", assigned to both the
                // project and ProjectName.
                ProjectName = newProject.Name = string.IsNullOrEmpty(newViewModel.ProjectName)
                    ? GetText("Untitled")
                    : newViewModel.ProjectName;

                // Any exception while handling the image is swallowed, so the project is still
                // saved without image names.
                try
                {
                    if (!string.IsNullOrEmpty(newViewModel.ProjectImage) && File.Exists(newViewModel.ProjectImage))
                    {
                        // If preparing the images fails, a warning is shown. Otherwise each image
                        // name is recorded only if its file exists under the settings folder's slm
                        // path for the creation time.
                        if (!ImageHelper.PrepareProjectImages(newViewModel.ProjectImage, newProject))
                            EnvMessageBox.Show(MainWindow.TheMainWindow, GetText("CouldNotSaveImages"),
                                GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        else
                        {
                            var projectImgageFile = Path.Combine(Path.GetDirectoryName(newProject.SettingsFile),
                                Project.GetSlmPath(newProject.CreationTime),
                                ProjectSetupViewModel.ProjectImageFileName);
                        
                            if (File.Exists(projectImgageFile))
                                newProject.OriginalProjectImage = Path.GetFileName(ProjectSetupViewModel.ProjectImageFileName);
                        
                            var thumbProjectImgageFile = Path.Combine(Path.GetDirectoryName(newProject.SettingsFile),
                                Project.GetSlmPath(newProject.CreationTime),
                                ProjectSetupViewModel.ProjectThumbImageFileName);
                        
                            if (File.Exists(thumbProjectImgageFile))
                                newProject.ThumbnailProjectImage = Path.GetFileName(ProjectSetupViewModel.ProjectThumbImageFileName);
                        }
                    }
                }
                catch (Exception)
                {
                    // Not a valid image
                }

                // After saving, the archive folder is cleared and the project is marked dirty.
                _projectService.CurrentProject.Save();
                ProjectArchiver.ProjectFolder = string.Empty;
                _projectService.CurrentProject.IsDirty = true;

                IsEmpty = false;
                PopulateTree();
                ShowEmptyDataView = false;
            }
            // Runs for both OK and Cancel, but not for null. The LF or standard measurement order
            // is checked, and an invalid one is replaced with the valid order that
            // ValidMeasurementOrder returns.
            if (clickOk.HasValue)
            {
                var useLFProject = ResultCalculation.UseLFProject(newProject, null, null);
                var measureMethodName = useLFProject ? newProject.AppSetup.MeasurementOrderLF : newProject.AppSetup.MeasurementOrder;
                var validMethodName = _projectService.ValidMeasurementOrder(measureMethodName, useLFProject);
                if (measureMethodName != validMethodName) // Set default methods if NOT valid
                    _projectService.UpdateAppSetup(useLFProject ? nameof(ProjectAppSetup.MeasurementOrderLF) : nameof(ProjectAppSetup.MeasurementOrder), validMethodName);
            }

            (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(true);
        }
    }

    private void ClickTransferProject()
    {
        // Does nothing while busy or when the IT policy forbids data sharing.
        if (IsBusy || !ItPolicies.IsDataSharingAllowed)
            return;

        (ClickTransferCommand as CommandHandler)?.SetCanExecute(false);

        var view = new ProjectTransferView(MainWindow.TheMainWindow);

        // The command is re-enabled as soon as the dialog closes, before sending.
        var result = view.ShowDialog();

        (ClickTransferCommand as CommandHandler)?.SetCanExecute(true);

        if (result != null && result.Value)
        {
            var password = view.ViewModel.NewPassword;

            // Only a password containing a quote is rewritten: first each space becomes "!$!",
            // then each quote becomes "!%!". For example, a "b becomes a!$!"b and then a!$!!%!b.
            if (!string.IsNullOrEmpty(password) && password.Contains("\""))
            {
                // Technically quotes should be allowed, but there is something that escapes them wrong
                // Remove or replace character. Space is used, as it does not affect passwords
                password = password.Replace(" ", "!$!");
                password = password.Replace("\"", "!%!");
            }

            // The project is sent under its current name with the possibly rewritten password.
            SendProject(_projectService.CurrentProject.Name, password);
        }
    }

    private void ClickUploadProject()
    {
        if (IsBusy)
            return;

        (ClickUploadProjectCommand as CommandHandler)?.SetCanExecute(false);

        // The dialog's view model is kept so its NewProjectName can be read later and
        // DisconnectWebXiAsync can be called on success, failure and cancel.
        var uploadProjectViewModel = new UploadProjectViewModel(_textProvider, _messenger);

        var uploadProject = new UploadProjectView(uploadProjectViewModel)
        {
            Owner = MainWindow.TheMainWindow,
            ShowInTaskbar = false
        };
        var result = uploadProject.ShowDialog();
        // GetValueOrDefault treats a null result as cancel.
        if (result.GetValueOrDefault())
        {
            // The task is added to the list and marked Running at progress 0 before the background
            // work starts.
            var task = new OfficeTask()
            {
                Progress = 0,
                Name = GetText("UploadProjectToDorribex"),
            };
            AddTask(task, false, false);
            task.Status = OfficeTask.StatusTypes.Running;
            // The background work is not awaited, so the command is re-enabled while the upload
            // continues. It fetches projects first and then uploads the current project under the
            // new name, reusing measurements automatically.
            Task.Run(async () =>
            {
                try
                {
                    var importService = Mvx.IoCProvider.Resolve<IBaImportService>();
                    await importService.GetProjectsAsync(false).ConfigureAwait(false);
                    var uploadService = Mvx.IoCProvider.Resolve<IBaUploadService>();
                    await uploadService.UploadProject(_projectService.CurrentProject, uploadProjectViewModel.NewProjectName, MeasurementsReuse.Auto);

                    // Cleanup After upload
                    uploadProjectViewModel.DisconnectWebXiAsync();

                    // On success the task is renamed to the done text and set to Success at 100.
                    task.Name = GetText("ProjectUploadDone");
                    task.Status = OfficeTask.StatusTypes.Success;
                    task.Progress = 100;
                }
                catch (Exception ex)
                {
                    // A failed fetch or upload ends the task as failed and tells the user why.
                    uploadProjectViewModel.DisconnectWebXiAsync();
                    // On failure the task is also set to 100 with Failure status, and the
                    // exception message is shown.
                    task.Status = OfficeTask.StatusTypes.Failure;
                    task.Progress = 100;
                    EnvMessageBox.Show(ex.Message, GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
                }
            });
        }
        else
        {
            // Cleanup After cancel
            uploadProjectViewModel.DisconnectWebXiAsync();
        }

        (ClickUploadProjectCommand as CommandHandler)?.SetCanExecute(true);
    }
    #endregion
}
