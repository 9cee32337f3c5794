/*
 * Keeps the main window's progress bar, task title and status image in step with its task list,
 * and deletes measurements after the user confirms. It also applies a selection change to the
 * project service and warns about measurements whose signature check failed, offering to delete or
 * deselect them. It checks for program updates and applies them through a chain of modal dialogs.
 * Child view models are created on first access through the IoC container, and most of them route
 * manual edits into ReportAffectingPropertyChanged, which refreshes the preview and passes
 * geometry or standard changes on to the other views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PRIROLOR.Platform.Presentation.WPFStyles;
using PRIROLOR.BuildingAcoustics.WPF.Helpers;
using PRIROLOR.BuildingAcoustics.WPF.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using Velopack;
using Image = System.Windows.Controls.Image;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    /// <summary>
    /// Handles property changes from task entries, and only the head entry Tasks[0] feeds the
    /// progress bar and title. When an entry reaches Success or Failure, it is unsubscribed and
    /// removed, and the next task, if it is running, takes over the bar.
    /// </summary>
    private async void TaskEntry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores senders that are not task entries.
        if (sender is not TaskListEntry taskEntry)
            return;
        switch (e.PropertyName)
        {
            case nameof(taskEntry.Name):
                if (taskEntry == Tasks[0])
                {
                    // The title shows only while the task is unfinished, so a name change at
                    // progress 100 clears it.
                    CurrentTaskTitle = taskEntry.Progress < 100 ? taskEntry.Name : string.Empty;
                    // Yields briefly and resumes on the captured context so the bound UI can pick
                    // up the new values before the handler goes on.
                    await Task.Delay(1).ConfigureAwait(true);
                }

                break;
            case nameof(taskEntry.Progress):
                if (taskEntry == Tasks[0])
                {
                    // Progress is reset to 0 once it reaches 100. For example, 40 is shown as 40,
                    // but 100 shows an empty bar and no title.
                    OverallProgress = taskEntry.Progress < 100 ? taskEntry.Progress : 0;
                    CurrentTaskTitle = taskEntry.Progress < 100 ? taskEntry.Name : string.Empty;
                    await Task.Delay(1).ConfigureAwait(true);
                }

                break;
            // Only the terminal states Success and Failure run this branch. Other status changes
            // fall through the switch and do nothing.
            case nameof(taskEntry.Status)
                when taskEntry.Status is OfficeTask.StatusTypes.Success or OfficeTask.StatusTypes.Failure:
            {
                if (taskEntry == Tasks[0])
                {
                    // The finished task is the current one, reset title/progress
                    OverallProgress = 0;
                    CurrentTaskTitle = string.Empty;
                    await Task.Delay(1).ConfigureAwait(true);
                    BarMode = taskEntry.Status == OfficeTask.StatusTypes.Cancelled;
                }

                // Detaches before removal so the finished entry can no longer drive the progress
                // bar through later notifications.
                taskEntry.PropertyChanged -= TaskEntry_PropertyChanged;
                // Raises a change notification named "TaskOK" or "TaskFailed", so listeners bound
                // to those names learn how the task ended.
                await RaisePropertyChanged(
                    taskEntry.Status == OfficeTask.StatusTypes.Success ? "TaskOK" : "TaskFailed").ConfigureAwait(true);
                Tasks.Remove(taskEntry);
                // Stops if the list is now empty or if the new head is not running. Otherwise the
                // new head's progress, name and image move into the bar.
                if (Tasks.Count <= 0 || Tasks[0].Status != OfficeTask.StatusTypes.Running)
                    break;

                OverallProgress = Tasks[0].Progress;
                CurrentTaskTitle = Tasks[0].Name;
                CurrentTaskStatusImage = Tasks[0].StatusImage;
                BarMode = Tasks[0].Status == OfficeTask.StatusTypes.Cancelled;
                break;
            }
            // A success clears the shared status image rather than showing the entry's image.
            case nameof(taskEntry.StatusImage) when taskEntry.Status == OfficeTask.StatusTypes.Success:
                CurrentTaskStatusImage = null;
                break;
            case nameof(taskEntry.StatusImage) when taskEntry.Status == OfficeTask.StatusTypes.Failure:
                // Only display failure image if process was actually started
                CurrentTaskStatusImage = taskEntry.OfficeTask.IsCanceled ? null : taskEntry.StatusImage;
                break;
        }
    }

    /// <summary>
    /// The command is created once and cached in its field. The dialog is queued on the main
    /// window's dispatcher, so executing the command returns at once, and "No" is the default
    /// button.
    /// </summary>
    public ICommand RemoveMeasurementCommand =>
        _removeMeasurementCommand ??= new CommandHandler(() =>
        {
            // Shows the yes/no dialog and, if yes is pressed, deletes the selected measurement
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(() =>
            {
                MessageBoxResult result = EnvMessageBox.Show(
                    MainWindow.TheMainWindow,
                    _textProvider.GetText("", "", "DeleteProjectMeasurements"),
                    _textProvider.GetText("", "", "Warning"),
                    MessageBoxButton.YesNo,
                    BKMessageBoxIcons.Warning,
                    MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                    return;

                // Takes a copy of the selection first, because deleting measurements changes the
                // project service's selection while the list is being walked.
                DeleteMeasurements(_projectService.SelectedMeasurements.ToList());
            });
        }, true);

    /// <summary>
    /// Removes each measurement from the visible list, then through the project service from the
    /// selection, the project, its metadata and calculation file, and deletes its folder. The
    /// project is marked dirty only for items that were actually removed.
    /// </summary>
    private void DeleteMeasurements(List<Measurement> measurementsToDelete)
    {
        // Records an analytics event with metadata for the whole batch before any measurement is
        // removed.
        AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Track, "DeleteMeasurements",
            new
            {
                MeasurementMetaData = AnalyticsHelper.MeasurementMetaData(measurementsToDelete)
            }));
        // Loading stays true for the whole batch and is reset in finally, even if a removal
        // throws.
        _projectService.CurrentProject.Loading = true;
        try
        {
            foreach (var selectedMeasurement in measurementsToDelete)
            {
                // Finds the list entry that wraps this measurement. Measurements that are not in
                // the visible list are skipped entirely, so their files are not touched.
                var item = Measurements.FirstOrDefault(s => s.Measurement == selectedMeasurement);
                if (item == null || !Measurements.Remove(item))
                    continue;
                // The service is given only the start time and serial number, built into a
                // metadata object, to identify what to remove and delete.
                _projectService.RemoveMeasurementFromProjectAndDeleteFiles(new DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata { CreationTime = selectedMeasurement.StartDateTimeOffset.DateTime, SerialNo = selectedMeasurement.SerialNumber }, _projectService.CurrentProject);
                _projectService.CurrentProject.IsDirty = true;
            }
        }
        finally
        {
            _projectService.CurrentProject.Loading = false;
        }
    }

    public ICommand SelectionChangedCommand => _selectionChangedCommand ??= new CommandHandler(SelectionChanged, true);

    /// <summary>
    /// Turns the list's selected entries into the project's selection, then checks the new
    /// selection for measurements whose signature is not Ok.
    /// </summary>
    private void SelectionChanged()
    {
        // Nothing is done while the bound selection is unset, or while DeleteMeasurements is
        // running from the bad-measurement branch below.
        if (SelectedMeasurements == null)
            return;

        bool ignoreSelectionChanged = _ignoreSelectionChanged;
        if (ignoreSelectionChanged)
            return;

        // The work is deferred to the dispatcher, so it runs after the list control has finished
        // updating its selection.
        MainWindow.TheMainWindow.Dispatcher.BeginInvoke(() =>
        {
            // Do nothing if the number of selected measurements equals the number in the ViewModel
            if (_projectService.SelectedMeasurements.Count != _measurements.Count ||
                SelectedMeasurements.Count != _measurements.Count)
            {
                // Reached when either selection count differs from the number of listed
                // measurements. For example, with 5 listed and 5 selected in both places, the
                // whole block is skipped.
                var newMeasurements = new MvxObservableCollection<Measurement>();
                foreach (var selectedMeasurementItem in SelectedMeasurements)
                {
                    // Only MeasurementListEntry items are carried over. Any other selected object
                    // is dropped from the new selection.
                    if (selectedMeasurementItem is MeasurementListEntry selectedMeasurementEntry)
                        newMeasurements.Add(selectedMeasurementEntry.Measurement);
                }

                // Update the Current Measurements immediately when changed to avoid plotting irregularities
                _plotService.SelectedMarker = null;
                _projectService.SelectedMeasurements = newMeasurements;
                // A measurement counts as bad for any signature result other than Ok.
                var badMeasurements = newMeasurements.Where(m =>
                    m.Signature != SignatureCheck.Ok).ToList();
                if (badMeasurements.Count > 0)
                {
                    // Measurements can be outdated or corrupt, if signature is NoLicense, WrongVersion or Error
                    var badMeasurementsNames = "";
                    // Builds a comma-separated name list. For example, names A and B give "A, B",
                    // with no separator before the first name.
                    foreach (var measurement in badMeasurements)
                    {
                        badMeasurementsNames += (string.IsNullOrEmpty(badMeasurementsNames) ? "" : ", ") +
                                                measurement.Name;
                    }

                    int noLicense = newMeasurements.Where(m =>
                        m.Signature == SignatureCheck.LicenseMissing).ToList().Count;
                    int wrongFileVersion = newMeasurements.Where(m =>
                        m.Signature == SignatureCheck.WrongVersion).ToList().Count;
                    int exceptions = newMeasurements.Where(m =>
                        m.Signature == SignatureCheck.UnexpectedException).ToList().Count;
                    // The remainder is every bad measurement that is not in one of the three named
                    // categories.
                    int otherErrors = badMeasurements.Count - noLicense - wrongFileVersion - exceptions;
                    string message;
                    // A specific message is used only when all bad measurements share one
                    // category. For example, 2 LicenseMissing plus 1 WrongVersion gives 3 bad and
                    // otherErrors 0, none of the counts equals 3, and the combined
                    // LicenseMissingOrSignatureCorrupt text is used.
                    if (otherErrors == badMeasurements.Count)
                        message = string.Format(_textProvider.GetText("", "", "SignatureError"), badMeasurementsNames);
                    else if (noLicense == badMeasurements.Count)
                        message = string.Format(_textProvider.GetText("", "", "LicenseMissing"), badMeasurementsNames);
                    else if (wrongFileVersion == badMeasurements.Count)
                        message = string.Format(_textProvider.GetText("", "", "WrongVersion"),
                            badMeasurementsNames, GetText(Mvx.IoCProvider!
                                .Resolve<IAppDetails>().AppNameTag));
                    else if (exceptions == badMeasurements.Count)
                    {
                        message = string.Format(_textProvider.GetText("", "", "UnexpectedException"),
                            badMeasurementsNames);
                        foreach (var measurement in newMeasurements.Where(m =>
                                     m.Signature == SignatureCheck.UnexpectedException))
                        {
                            // Appends each measurement's exception message on its own paragraph
                            // after the summary text.
                            message += "\n\n " + measurement.Name + ": " +
                                       measurement.UnexpectedException!.Message;
                        }
                    }
                    else
                        message = string.Format(_textProvider.GetText("", "", "LicenseMissingOrSignatureCorrupt"),
                            badMeasurementsNames);

                    // Ask with a CheckBox whether to remove all these measurements
                    EnvMessageBox.Show(MainWindow.TheMainWindow, message, _textProvider.GetText("", "", "Warning"),
                        MessageBoxButton.OK, BKMessageBoxIcons.Warning,
                        MessageBoxResult.No, true, _textProvider.GetText("", "", "DeleteBadMeasurements"));
                    // The check box state is read after the modal box closes. Checked deletes the
                    // bad measurements, and unchecked only deselects them.
                    if (EnvMessageBox.CheckBoxValue)
                    {
                        // The flag makes SelectionChanged return early while deletion changes the
                        // lists. The finally block clears it even if deletion throws.
                        _ignoreSelectionChanged = true;
                        try
                        {
                            DeleteMeasurements(badMeasurements);
                        }
                        finally
                        {
                            _ignoreSelectionChanged = false;
                        }
                    }
                    else
                    {
                        // Deselect bad measurements
                        foreach (var measurementListEntry in Measurements)
                        {
                            // Only entries that are both selected and bad are removed, so good
                            // measurements stay selected.
                            if (SelectedMeasurements.Contains(measurementListEntry) &&
                                badMeasurements.Contains(measurementListEntry.Measurement))
                                SelectedMeasurements.Remove(measurementListEntry);
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Runs the update check against the configured URL. Without a URL nothing happens, and every
    /// exception from the check is caught and ignored.
    /// </summary>
    private async Task CheckForUpdates()
    {
        var updateUrl = _programSettings.UpdateUrl;
        if (updateUrl == null)
            return;
        try
        {
            var updateInfo = await App.TheApp.CheckForUpdates(updateUrl);
            // The release-notes address is derived from the update URL and handed to the
            // release-notes view model before the result is known.
            var notesUrl = new Uri(updateUrl + "/releasenotes/releasenotes.html");
            ReleaseNoteViewModel.NotesUrl = notesUrl;
            // An update is treated as critical only when this marker file exists next to the
            // release notes.
            bool criticalUpdate = await UrlExistenceChecker.FileExistsAsync(updateUrl + "/releasenotes/criticalupdate.txt");
            if (updateInfo != null)
            {
                // A fresh UpdateViewModel replaces the lazily created one and receives
                // UpdateCallback as the user's answer handler.
                UpdateViewModel = new UpdateViewModel(_textProvider, updateInfo, updateUrl, UpdateCallback,
                    notesUrl.ToString(), criticalUpdate);
                _updateDialog = new UpdateDialog
                {
                    DataContext = UpdateViewModel,
                    Owner = MainWindow.TheMainWindow
                };
                // Shown modally, so this call blocks until the update dialog is closed.
                _updateDialog.ShowDialog();
            }
        }
        catch (Exception)
        {
            //swallow
        }
    }

    /// <summary>
    /// Receives the update dialog's answer. Yes switches the dialog to its in-progress state and
    /// applies the update, and No closes the dialog and clears the field.
    /// </summary>
    public async void UpdateCallback(bool ok)
    {
        if (ok)
        {
            var updateUrl = _programSettings.UpdateUrl;
            if (updateUrl == null)
                return;
            try
            {
                // The in-progress text names the target release's version, and the info panel is
                // hidden while the update is applied.
                UpdateViewModel.UpdateText = string.Format(UpdateViewModel.GetText("UpdateToVersion"),
                    UpdateViewModel.UpdateInfo.TargetFullRelease.Version);
                UpdateViewModel.UpdateInProgressVisibility = true;
                UpdateViewModel.UpdateInfoVisibility = false;
                UpdateViewModel.CriticalUpdate = false;
                var updateOk =
                    await App.TheApp.ApplyUpdates(updateUrl);
                // On success, a modal "update successful" view owned by the update dialog offers a
                // restart through UpdateSuccessfulCallback. A false result leaves the dialog in
                // its in-progress state.
                if (updateOk)
                {
                    UpdateSuccessfulViewModel viewModel = new UpdateSuccessfulViewModel(_textProvider,
                        UpdateSuccessfulCallback);
                    _updateSuccessfulView = new UpdateSuccessfulView
                    {
                        DataContext = viewModel,
                        Owner = _updateDialog
                    };
                    _updateSuccessfulView.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures while applying are logged through the IoC logger instead of being
                // thrown to the dialog.
                Mvx.IoCProvider!.Resolve<ILogger>().LogError("Updates" + $"Failed to apply updates: {ex}");
            }
        }
        else
        {
            _updateDialog?.Close();
            _updateDialog = null;
        }
    }

    /// <summary>
    /// Restart hands control to the app's restart routine. Otherwise both dialogs close, the inner
    /// success view first, and their fields are cleared so later checks start fresh.
    /// </summary>
    public void UpdateSuccessfulCallback(bool restart)
    {
        if (restart)
        {
            App.TheApp.RestartAfterUpdate();
        }
        else
        {
            _updateSuccessfulView?.Close();
            _updateSuccessfulView = null;
            _updateDialog?.Close();
            _updateDialog = null;
        }
    }

    public ReportViewModel ReportViewModel
    {
        // Each child view model is created on first access through the IoC container and
        // assigned through the setter, which attaches its ReportAffectingPropertyChanged handler.
        get => _reportViewModel ?? (ReportViewModel = Mvx.IoCProvider!.IoCConstruct<ReportViewModel>());
        set
        {
            SetProperty(ref _reportViewModel, value);
            // The handler is attached through the property getter, which now returns the value
            // just stored by SetProperty.
            ReportViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
        }
    }

    public SetupViewModel SetupViewModel
    {
        // Unlike the report-affecting view models, this one is stored straight into the field with
        // ??=, so first access raises no change notification and attaches no handler.
        get => _setupViewModel ??= Mvx.IoCProvider!.IoCConstruct<SetupViewModel>();
        set => SetProperty(ref _setupViewModel, value);
    }

    public LevelsViewModel LevelsViewModel
    {
        get => _levelsViewModel ?? (LevelsViewModel = Mvx.IoCProvider!.IoCConstruct<LevelsViewModel>());
        set
        {
            SetProperty(ref _levelsViewModel, value);
            LevelsViewModel.ManualChange += ReportAffectingPropertyChanged;
        }
    }

    public ReverberationViewModel ReverberationViewModel
    {
        get => _reverberationViewModel ?? (ReverberationViewModel = Mvx.IoCProvider!.IoCConstruct<ReverberationViewModel>());
        set
        {
            SetProperty(ref _reverberationViewModel, value);
            ReverberationViewModel.ManualChange += ReportAffectingPropertyChanged;
        }
    }

    public MeasurementListViewModel MeasurementListViewModel
    {
        get => _measurementListViewModel ??= Mvx.IoCProvider!.IoCConstruct<MeasurementListViewModel>();
        set => SetProperty(ref _measurementListViewModel, value);
    }

    public ResultViewModel ResultViewModel
    {
        get => _resultViewModel ?? (ResultViewModel = Mvx.IoCProvider!.IoCConstruct<ResultViewModel>());
        set
        {
            SetProperty(ref _resultViewModel, value);
            ResultViewModel.ManualChange += ReportAffectingPropertyChanged;
        }
    }

    public BckResultViewModel BckResultViewModel
    {
        get => _bckResultViewModel ?? (BckResultViewModel = Mvx.IoCProvider!.IoCConstruct<BckResultViewModel>());
        set
        {
            SetProperty(ref _bckResultViewModel, value);
            BckResultViewModel.ManualChange += ReportAffectingPropertyChanged;
        }
    }

    public PartitionResultViewModel PartitionResultViewModel
    {
        get => _partitionResultViewModel ??= Mvx.IoCProvider!.IoCConstruct<PartitionResultViewModel>();
        set => SetProperty(ref _partitionResultViewModel, value);
    }

    public SPCSpectrumViewModel SPCSpectrumViewModel
    {
        get => _spcSpectrumViewModel ??= Mvx.IoCProvider!.IoCConstruct<SPCSpectrumViewModel>();
        set => SetProperty(ref _spcSpectrumViewModel, value);
    }

    public SPCSpectrumResultViewModel SPCSpectrumResultViewModel
    {
        get => _spcSpectrumResultViewModel ??= Mvx.IoCProvider!.IoCConstruct<SPCSpectrumResultViewModel>();
        set => SetProperty(ref _spcSpectrumResultViewModel, value);
    }

    public GalleryViewModel GalleryViewModel
    {
        get => _galleryViewModel ??= Mvx.IoCProvider!.IoCConstruct<GalleryViewModel>();
        set => SetProperty(ref _galleryViewModel, value);
    }

    public CollectedAnnotationViewModel CollectedAnnotationViewModel
    {
        get => _collectedAnnotationViewModel ??= Mvx.IoCProvider!.IoCConstruct<CollectedAnnotationViewModel>();
        set => SetProperty(ref _collectedAnnotationViewModel, value);
    }

    public NotesViewModel NotesViewModel
    {
        get => _notesViewModel ??= Mvx.IoCProvider!.IoCConstruct<NotesViewModel>();
        set => SetProperty(ref _notesViewModel, value);
    }

    public VoiceMemosViewModel VoiceMemosViewModel
    {
        get => _voiceMemosViewModel ??= Mvx.IoCProvider!.IoCConstruct<VoiceMemosViewModel>();
        set => SetProperty(ref _voiceMemosViewModel, value);
    }

    public CalculationSettingsViewModel CalculationSettingsViewModel
    {
        get => _calculationSettingsViewModel ?? (CalculationSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<CalculationSettingsViewModel>());
        set
        {
            SetProperty(ref _calculationSettingsViewModel, value);
            CalculationSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
        }
    }

    public FrequencySettingsViewModel FrequencySettingsViewModel
    {
        get => _frequencySettingsViewModel ?? (FrequencySettingsViewModel = Mvx.IoCProvider!.IoCConstruct<FrequencySettingsViewModel>());
        set
        {
            SetProperty(ref _frequencySettingsViewModel, value);
            FrequencySettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
        }
    }

    public ReportSettingsViewModel ReportSettingsViewModel
    {
        get => _reportSettingsViewModel ?? (ReportSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<ReportSettingsViewModel>());
        set
        {
            SetProperty(ref _reportSettingsViewModel, value);
            ReportSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
        }
    }

    public GeometrySettingsViewModel GeometrySettingsViewModel
    {
        get => _geometrySettingsViewModel ?? (GeometrySettingsViewModel = Mvx.IoCProvider!.IoCConstruct<GeometrySettingsViewModel>());
        set
        {
            SetProperty(ref _geometrySettingsViewModel, value);
            GeometrySettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
        }
    }

    public RoomSettingsViewModel RoomSettingsViewModel
    {
        get => _roomSettingsViewModel ??= Mvx.IoCProvider!.IoCConstruct<RoomSettingsViewModel>();
        set
        {
            SetProperty(ref _roomSettingsViewModel, value);
        }
    }

    /// <summary>
    /// Shared handler for manual edits from the report, level, reverberation, result and settings
    /// view models. The work is marshalled onto the main thread so the preview and dependent views
    /// update there.
    /// </summary>
    private async void ReportAffectingPropertyChanged(object? sender, EventArgs e)
    {
        await InvokeOnMainThreadAsync(async () =>
        {
            // The preview is refreshed first, and then the partition result view is told about
            // every manual change, whatever its kind.
            await UpdatePreview();
            PartitionResultViewModel.CalculationPropertyManuallyModified(sender, e);
            if (e is PropertyChangedEventArgs eventArgs)
            {
                // Only changes to volumes, partition area, standard, low-frequency correction or
                // frequency settings are passed on to the result, level, reverberation and
                // measurement-list views.
                if (eventArgs.PropertyName is "ReceivingRoomVolume" or "SourceRoomVolume" or "PartitionArea"
                    or "SelectedStandard" or "CorrectLowFrequency" or "FrequencySettings")
                {
                    ResultViewModel?.GeometryOrStandardSettingsChanged(sender, eventArgs);
                    LevelsViewModel?.GeometryOrStandardSettingsChanged(sender, eventArgs);
                    ReverberationViewModel?.GeometryOrStandardSettingsChanged(sender, eventArgs);
                    MeasurementListViewModel?.GeometryOrStandardSettingsChanged(sender, eventArgs);
                }

                if (eventArgs.PropertyName == "SelectedStandard")
                    FrequencySettingsViewModel.SelectedNode = FrequencySettingsViewModel.SelectedNode;
            }
        });
    }

    private UpdateViewModel UpdateViewModel
    {
        // Created lazily so UpdateCallback has an instance even before CheckForUpdates assigns one
        // built around real update info.
        get => _updateViewModel ??= Mvx.IoCProvider!.IoCConstruct<UpdateViewModel>();
        set => SetProperty(ref _updateViewModel, value);
    }

    /// <summary>
    /// The visible list entries, each wrapping one Measurement. DeleteMeasurements removes from
    /// this list, and SelectionChanged compares its count with the selections.
    /// </summary>
    public ObservableCollection<MeasurementListEntry> Measurements
    {
        get => _measurements;
        set => SetProperty(ref _measurements, value);
    }

    /// <summary>
    /// Pending tasks, where the first entry is the one shown in the progress bar by
    /// TaskEntry_PropertyChanged.
    /// </summary>
    public ObservableCollection<TaskListEntry> Tasks
    {
        get => _tasks;
        set => SetProperty(ref _tasks, value);
    }

    /// <summary>
    /// Created once on first access and cached in its field.
    /// </summary>
    public ICommand NewRoomCommand => _newRoomCommand ??= new MvxCommand(NewRoom);
}
