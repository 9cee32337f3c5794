/*
 * Opens project files on a background task and reports the outcome on the UI thread. It also
 * exposes the bindable flags that decide which sidebars and panels show, rebuilds the measurement
 * table from the current project, and assembles report sections for a saved Word document or a
 * live preview. A load runs in order: LoadProject extracts and loads the archive into
 * _projectService.CurrentProject, TryUpdatePlots applies the stored plot scaling, and
 * SetCurrentProject then fills Measurements and selects the newest measurement. Panel visibility
 * is recomputed from two shared values, the assessment flag and _taskbarSelectedIndex, so any
 * setter that changes either must refresh the dependent flags. ExportReport and UpdatePreview read
 * the same toggles on MeasurementViewModel and SpectrumGroupViewModel and produce the same
 * three-part section list in the same order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PRIROLOR.EnviroNoiseApp.WPF.Services;
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Platforms.Wpf.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Serilog;
using Serilog.Extensions.Logging;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Services;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using System.Windows.Controls;
using DORRIBEX.Shared.Core.Helpers;
using System.Windows.Controls.Primitives;
using Window = System.Windows.Window;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using Cursors = System.Windows.Input.Cursors;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using System.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using DORRIBEX.LanguageResources;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;
using Newtonsoft.Json;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.Core.Services;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    #region Event Handlers

    #region Data Sharing
    /// <summary>
    /// Refreshes the transfer tooltip binding and turns the transfer command on or off to match the
    /// current data sharing policy; if the command is not a CommandHandler the null-conditional
    /// cast makes the enable step do nothing.
    /// </summary>
    private void OnDataSharingChanged(object sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(TransferTooltipText));
        (ClickTransferCommand as CommandHandler)?.SetCanExecute(ItPolicies.IsDataSharingAllowed);
    }
    #endregion

    #endregion

    /// <summary>
    /// The explicit cast throws InvalidCastException if the injected copy/paste service is a
    /// different implementation, so callers of CPService rely on it being CopyPasteService.
    /// </summary>
    public CopyPasteService CPService { get => (CopyPasteService)_copyPasteService; }
    public IProjectService ProjectService { get { return _projectService; } }
    public IProgramSettings ProgramSettings { get { return _programSettings; } }

    /// <summary>
    /// Compares row count with selection count, so 3 rows with 3 selected gives true, and an empty
    /// table with an empty selection also gives true; a null selection compares against a null int
    /// and gives false.
    /// </summary>
    internal bool AllSelected => Measurements.Count == SelectedMeasurements?.Count;

    /// <summary>
    /// Reads false while busy even when the stored flag is true, because the getter also requires
    /// ButtonsEnabled.
    /// </summary>
    public bool SelectClickedEnabled
    {
        // The stored flag is set by PopulateMeasurementsToTable when rows exist, and the busy
        // state is combined here rather than stored.
        get => _selectClickedEnabled && ButtonsEnabled;
        set => SetProperty(ref _selectClickedEnabled, value);
    }

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // ButtonsEnabled and SelectClickedEnabled are computed from IsBusy and have no backing
            // field of their own, so their change notifications must be raised here by hand, or
            // bound buttons would keep their old enabled state.
            SetProperty(ref _isBusy, value);
            RaisePropertyChanged(nameof(ButtonsEnabled));
            RaisePropertyChanged(nameof(SelectClickedEnabled));
            InvokeOnMainThread(() => {
            });
        }
    }

    public bool ButtonsEnabled => !IsBusy;

    /// <summary>
    /// With ProjectName "Site A" and MultiProjectText "2", this yields "Site A (2)"; a null or
    /// empty MultiProjectText leaves just the project name.
    /// </summary>
    public string ExtendedProjectName =>
        string.IsNullOrEmpty(MultiProjectText)
            ? ProjectName
            : $"{ProjectName} ({MultiProjectText})";

    public string ProjectName
    {
        get => _projectName;
        set
        {
            SetProperty(ref _projectName, value);
            // Title is rebuilt as the project name, a dash and the localized application name;
            // this runs even when SetProperty saw no change, so the title always follows the
            // current name.
            Title = ProjectName + " - " + GetText("AppNameEnviroNoisePartner");
            // ExtendedProjectName is derived from ProjectName, so its binding needs this
            // notification.
            RaisePropertyChanged(nameof(ExtendedProjectName));
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public BKThemeMode ThemeMode
    {
        get => _themeMode;
        set => SetProperty(ref _themeMode, value);
    }

    public string AudioSource
    {
        get => _audioSource;
        set
        {
            SetProperty(ref _audioSource, value);
            Console.WriteLine("Audio Source new: " + AudioSource);
        }
    }

    public bool AnySpectra
    {
        get => _anySpectra;
        set
        {
            SetProperty(ref _anySpectra, value);
            // Uses the same rule as RefreshSidebarVisibility, so spectra show only on taskbar tab
            // 0 outside assessment mode; the fields are read directly because the flag is
            // evaluated while its own setter runs.
            ShowSpectra = !_showAssessmentSettings && _anySpectra && _taskbarSelectedIndex == 0;
        }
    }

    public bool ShowSpectra
    {
        get => _showSpectra;
        set => SetProperty(ref _showSpectra, value);
    }

    public bool ShowMaps
    {
        get => _showMaps;
        set => SetProperty(ref _showMaps, value);
    }

    public bool ShowGallery
    {
        get => _showGallery;
        set => SetProperty(ref _showGallery, value);
    }

    public bool AreTonesActive
    {
        get => _areTonesActive;
        set => SetProperty(ref _areTonesActive, value);
    }

    public bool ShowTones
    {
        get => _showTones;
        set => SetProperty(ref _showTones, value);
    }

    public bool AreFFTActive
    {
        get => _areFFTActive;
        set => SetProperty(ref _areFFTActive, value);
    }

    public bool ShowFFTSettings
    {
        get => _showFFTSettings;
        set => SetProperty(ref _showFFTSettings, value);
    }

    public bool ShowAssessmentSettings
    {
        get => _showAssessmentSettings;
        // Only a real change of the value recomputes every panel flag; assigning the same value
        // again leaves the panels as they are.
        set { if (SetProperty(ref _showAssessmentSettings, value)) RefreshSidebarVisibility(); }
    }

    public bool ShowSearchSidebar
    {
        get => _showSearchSidebar;
        set => SetProperty(ref _showSearchSidebar, value);
    }

    public bool ShowReportSettingsSidebar
    {
        get => _showReportSettingsSidebar;
        set => SetProperty(ref _showReportSettingsSidebar, value);
    }

    public bool ShowVoiceSidebar
    {
        get => _showVoiceSidebar;
        set => SetProperty(ref _showVoiceSidebar, value);
    }

    public bool ShowNotesSidebar
    {
        get => _showNotesSidebar;
        set => SetProperty(ref _showNotesSidebar, value);
    }

    public bool ShowResidualSettingsSidebar
    {
        get => _showResidualSettingsSidebar;
        set => SetProperty(ref _showResidualSettingsSidebar, value);
    }

    public bool ShowBackgroundSoundSettingsSidebar
    {
        get => _showBackgroundSoundSettingsSidebar;
        set => SetProperty(ref _showBackgroundSoundSettingsSidebar, value);
    }

    public bool ShowMarkersSidebar
    {
        get => _showMarkersSidebar;
        set => SetProperty(ref _showMarkersSidebar, value);
    }

    public bool ShowParametersSidebar
    {
        get => _showParametersSidebar;
        set => SetProperty(ref _showParametersSidebar, value);
    }

    public bool ShowAnnotationSidebar
    {
        get => _showAnnotationSidebar;
        set => SetProperty(ref _showAnnotationSidebar, value);
    }

    /// <summary>
    /// Derives every panel flag from the assessment flag and the taskbar tab, and assessment mode
    /// hides them all. Tab 0 shows search, residual, background sound, markers, parameters and
    /// annotation, plus spectra, tones and FFT settings when those are active. Tab 1 shows maps,
    /// tab 2 shows the gallery, and tab 3 shows maps, gallery and report settings. Voice and notes
    /// show on every tab except 0. For example, tab 3 outside assessment mode sets report settings,
    /// voice, notes, maps and gallery true and all others false. An index beyond 3 leaves only
    /// voice and notes visible.
    /// </summary>
    private void RefreshSidebarVisibility()
    {
        // Both inputs are copied once, so every flag below is computed from the same pair of
        // values even though each assignment raises its own change notification.
        bool assessment = _showAssessmentSettings;
        int tb = _taskbarSelectedIndex;

        ShowSearchSidebar                  = !assessment && tb == 0;
        ShowReportSettingsSidebar          = !assessment && tb == 3;
        ShowVoiceSidebar                   = !assessment && tb != 0;
        ShowNotesSidebar                   = !assessment && tb != 0;
        ShowResidualSettingsSidebar        = !assessment && tb == 0;
        ShowBackgroundSoundSettingsSidebar = !assessment && tb == 0;
        ShowMarkersSidebar                 = !assessment && tb == 0;
        ShowParametersSidebar              = !assessment && tb == 0;
        ShowAnnotationSidebar              = !assessment && tb == 0;

        ShowSpectra  = !assessment && _anySpectra   && tb == 0;
        ShowTones    = !assessment && _areTonesActive && tb == 0;
        // Reads the AreFFTActive property where the lines above use fields; the property returns
        // the same field, so the result is the same.
        ShowFFTSettings = !assessment && AreFFTActive && tb == 0;
        ShowMaps     = !assessment && (tb == 1 || tb == 3);
        ShowGallery  = !assessment && (tb == 2 || tb == 3);
    }

    public bool MapIsExtended
    {
        get => _mapIsExtended;
        set => SetProperty(ref _mapIsExtended, value);
    }

    public string BusyIndicationText
    {
        get => _busyIndicationText;
        set => SetProperty(ref _busyIndicationText, value);
    }

    /// <summary>
    /// Reacts only to the aggregate "AnyChanged" notification from the visible parameters service;
    /// every other property name returns early, so spectra visibility is not recomputed for
    /// single-parameter changes.
    /// </summary>
    private void _visibleParametersService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "AnyChanged")
            return;
        //  spectra parameters changed

        AnySpectra = _visibleParametersService.EnableSpectra;
    }

    /// <summary>
    /// Runs the save-or-discard prompt for the current project with the localized office file
    /// filter and the "*.enp" pattern, and passes its result through. IsPreventingActive is true
    /// only while the prompt runs. The cast requires the save/load service to be a SaveAndLoadSLM.
    /// </summary>
    private bool HandleUnsavedChanges()
    {
        IsPreventingActive = true;
        var success = ((SaveAndLoadSLM)_saveAndLoad).HandleUnsavedChanges(MainWindow.TheMainWindow, _projectService.CurrentProject, _textProvider.GetText("", "", "EnviroNoiseOfficeFilter"), "*.enp");
        IsPreventingActive = false;
        return success;
    }

    /// <summary>
    /// Shows the loading text, marks the project service busy, and loads on a thread pool task so
    /// the UI stays responsive; the result is handled back on the main thread. The outcome depends
    /// on what LoadProject leaves in error: a null project with a null error ends after raising
    /// OpenFailed; an empty error becomes the standard message; a recovery replaces any message
    /// with its own; a loaded project is shown and its newest measurement selected before
    /// OpenCompleted is raised.
    /// </summary>
    internal void OpenProject(string folder, bool recover = false, bool fromCommandLine = false, bool demoData = false)
    {
        BusyIndicationText = _textProvider.GetText("", "", "Loading");
        _projectService.IsBusy = true;
        // The empty string means "no specific message"; LoadProject writes a real message, or null
        // for a cancelled extraction, and the main-thread callback reads the captured value after
        // the load ends.
        var error = string.Empty;
        Task.Run(() =>
        {
            var noise = LoadProject(folder, recover, fromCommandLine, demoData, ref error);
            // Runs after every load attempt, failed ones included, and reads graph data for
            // whatever project is current at that moment.
            TryUpdatePlots();

            InvokeOnMainThreadAsync(() =>
            {
                // Busy is cleared before any branching, so the failure paths, including the quiet
                // return, also leave the service idle.
                _projectService.IsBusy = false;
                // A null result means the load failed. A fresh untitled project takes the failed
                // one's place, and the table is refreshed so it matches it.
                if (noise == null)
                {
                    // The pipe's OpenProject waits for the open to end, failed ones included.
                    RaisePropertyChanged("OpenFailed");
                    // An extraction that was cancelled or refused the password ends quietly.
                    if (error == null)
                        return;
                    ClearProject();
                    PopulateMeasurementsToTable();

                    // A missing file leaves error untouched, so it arrives here empty and becomes
                    // "NoProject", or "ProjectOrFolderNotFound" when the open came from the
                    // command line.
                    if (error.Length == 0)
                        error = _textProvider.GetText("", "", !fromCommandLine ? "NoProject" : "ProjectOrFolderNotFound");

                    // A failed recovery says so.
                    if (recover)
                    {
                        // Replaces whatever error LoadProject produced, so a failed recovery
                        // always shows the same message, even when the cause was an unknown
                        // project version.
                        error = _textProvider.GetText("", "", "RecoveryFailed");
                        Mvx.IoCProvider.Resolve<ILogger>().LogInformation(_textProvider.GetText("", "", "RecoveryFailed"));
                    }
                    EnvMessageBox.Show(MainWindow.TheMainWindow, error, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                else
                {
                    // Each successful load writes the localized "Noise" text to the log.
                    Mvx.IoCProvider.Resolve<ILogger>().LogInformation(_textProvider.GetText("", "", "Noise"));
                    if (recover)
                    {
                        Mvx.IoCProvider.Resolve<ILogger>().LogInformation(_textProvider.GetText("", "", "ProjectRecovered"));
                        // This success notice uses the plain WPF message box with a warning icon,
                        // unlike the failure branch, which uses EnvMessageBox with the main window
                        // as owner.
                        System.Windows.MessageBox.Show(_textProvider.GetText("", "", "ProjectRecovered"), _textProvider.GetText("", "", "Information"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // If the loaded project cannot be made current, measurement selection is
                    // skipped.
                    if (!SetCurrentProject(noise, out var measurementIndex))
                        return;

                    // SetCurrentProject leaves the index at -1 for a project without measurements,
                    // and then no row is selected.
                    if (measurementIndex > -1)
                    {
                        // The selection list is replaced with just the newest measurement's row,
                        // and SelectionChanged is called directly so the dependent views update
                        // for it.
                        SelectedMeasurements = new List<DataRowView> { FindRowView(Measurements[measurementIndex]) };
                        SelectionChanged();
                    }
                    RaisePropertyChanged("OpenCompleted");
                }

            });
        }).ContinueWith(task =>
        {
            // LoadProject catches its own exceptions, so a fault seen here comes from the other
            // steps in the task body, such as TryUpdatePlots; it is logged and otherwise not
            // reported to the user.
            if (task.IsFaulted)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError("MainWindowViewModel: OpenProject failed with message ex: {0}", task.Exception?.ToString());
            }
        });
    }

    /// <summary>
    /// Loads the project file (an archive, extracted first) or, when recovering, the project folder
    /// left by a crashed session, and makes it the current project. Null when it failed: error is
    /// then the message to show ("" for the standard one), or null after a cancelled extraction.
    /// </summary>
    private IProject LoadProject(string folder, bool recover, bool fromCommandLine, bool demoData, ref string error)
    {
        try
        {
            if (recover)
            {
                // Recovery builds the project straight on the existing folder: no extraction, no
                // recent-list entry, no process id, and the file-exists check is skipped.
                _projectService.CurrentProject = new Project(_saveAndLoad, folder);
            }
            else
            {
                // A missing file returns null without setting error, which OpenProject turns into
                // the standard message.
                if (!File.Exists(folder))
                    return null;
                // Remembers the directory of the opened file as the default project folder, except
                // for shared and demo projects.
                if (!(BrowserHelper.IsSharedProject(folder) || demoData))
                    _programSettings.ProjectFolder = Path.GetDirectoryName(folder);
                // The new project is created before extraction because its SettingsFile decides
                // the directory the archive is extracted into.
                _projectService.CurrentProject = new Project(_saveAndLoad);
                // The archive path is stored on a static property shared by every ProjectArchiver,
                // so it must be set before the archiver below is created and used.
                DORRIBEX.Shared.WPF.Models.ProjectArchiver.ProjectFolder = folder;
                var projectArchiver = new DORRIBEX.Shared.WPF.Models.ProjectArchiver();
                if (!projectArchiver.ExtractWithPassword(_textProvider, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), Path.GetFileName(folder)))
                {
                    // Null, not empty, tells OpenProject that extraction was cancelled or the
                    // password refused, so no message is shown.
                    error = null;
                    return null;
                }
                // Reads the project from the files the extraction just wrote; it must not run
                // before ExtractWithPassword succeeds.
                _projectService.CurrentProject.Load();
                if (!demoData)
                    _projectService.AddToRecentList(folder);
                // Called only on the archive path; a recovered project does not reach this line.
                SetProcessID();
            }
            var project = _projectService.CurrentProject;
            project.Active = true;
            // Both checks set error and fall through to the final return null. The project stays
            // current and active until OpenProject clears it. The unknown-version message is
            // formatted with the localized application name tag.
            if (project.ProjectVersionIsUnknown)
                error = string.Format(_textProvider.GetText("", "", "UnknownProject"), _textProvider.GetText("", "", Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
            else if (project.UnexpectedException != null)
                error = string.Format(_textProvider.GetText("", "", "UnexpectedExceptionDuringLoad"), project.UnexpectedException);
            else
            {
                // Recovered, shared and demo projects keep no archive path and start dirty, so the
                // user is asked to save them under a name of their own.
                if (recover || BrowserHelper.IsSharedProject(folder) || demoData)
                    DORRIBEX.Shared.WPF.Models.ProjectArchiver.ProjectFolder = string.Empty;
                else
                    project.Name = Path.GetFileNameWithoutExtension(folder);
                // Loads annotations from the project's settings directory; if no annotation
                // service is present this step is skipped.
                _unattachedAnnotationService?.Load(Path.GetDirectoryName(project.SettingsFile));
                // Any of the three cases marks the project changed, matching the cleared archive
                // path above.
                project.IsDirty = recover || BrowserHelper.IsSharedProject(folder) || demoData;
                return project;
            }
        }
        catch (Exception ex)
        {
            // Any exception during the load gives a "LoadFailed" message formatted with the file
            // path, while the full exception text goes to the log.
            error = string.Format(_textProvider.GetText("", "", "LoadFailed"), folder);
            Mvx.IoCProvider.Resolve<ILogger>().LogError("MainWindowViewModel: loading {0} failed: {1}", folder, ex.ToString());
        }
        return null;
    }

    /// <summary>
    /// Shows the loaded project: its name, its measurements in the table, its calculations and
    /// assessments. measurementIndex is the newest measurement in the table, -1 when there is none.
    /// </summary>
    private bool SetCurrentProject(IProject project, out int measurementIndex)
    {
        measurementIndex = -1;
        // If CurrentProject is no longer the object that was loaded, it returns false without
        // touching the table, and OpenProject skips the selection step.
        if (project != _projectService.CurrentProject)
            return false;
        ProjectName = project.Name;
        // The table is emptied first because PopulateMeasurementsToTable only appends entries
        // whose Measurement is not already listed, so rows from the previous project would
        // otherwise remain.
        ClearMeasurements();
        SelectedMeasurements = new List<DataRowView>();
        PopulateMeasurementsToTable();
        IsEmpty = Measurements.Count == 0;
        // Calculations, visible calculations and assessments are raised by name so their bindings
        // reread the new project.
        RaisePropertyChanged("Calculations");
        RaisePropertyChanged("VisibleCalculations");
        RaisePropertyChanged("Assessments");
        if (Measurements.Count > 0)
            measurementIndex = Measurements.IndexOf(Measurements.OrderBy(m => m.StartTime).Last());
        return true;
    }

    private void TryUpdatePlots()
    {
        // Without a plot service the stored scaling is not applied at all.
        if (_plotService == null) return;

        var settings = _saveAndLoad.LoadGraphData(_projectService.CurrentProject);
        // With no stored graph data, both plots use automatic scaling with defaults of 20 to 120
        // dB for the profile and -20 to 120 dB for the spectrum.
        if (settings == null)
        {
            _plotService.UpdateProfileScalingSettings(false, 20, 120);
            _plotService.UpdateSpectrumScalingSettings(false, -20, 120);
        }
        else
        {
            // Each setting is looked up by name. A missing entry gives a null value, and TryParse
            // of null fails, so the default is used; manual scaling is on only when the text
            // parses as true.
            var manualScale = bool.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileManualScale")?.Value, out var scale) && scale;
            // Limits are parsed with the invariant culture, so "95.5" is read the same under any
            // UI culture; if "ProfileDBMax" is "95.5" and "ProfileDBMin" is missing, the profile
            // range becomes 20 to 95.5.
            var max = double.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var max1) ? max1 : 120;
            var min = double.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var min1) ? min1 : 20;

            var manualScaleSpectrum = bool.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumManualScale")?.Value, out var scaleSpectrum) && scaleSpectrum;
            var maxSpectrum = double.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var maxSpectrum1) ? maxSpectrum1 : 120;
            // The spectrum lower default of -20 differs from the profile's 20, matching the values
            // used when no settings exist.
            var minSpectrum = double.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var minSpectrum1) ? minSpectrum1 : -20;

            _plotService.UpdateProfileScalingSettings(manualScale, min, max);
            _plotService.UpdateSpectrumScalingSettings(manualScaleSpectrum, minSpectrum, maxSpectrum);
        }
    }

    /// <summary>
    /// Appends table entries only for measurements of the current project that are not yet listed,
    /// so it does not remove entries whose measurement has left the project; callers that need an
    /// exact match clear the table first.
    /// </summary>
    private void PopulateMeasurementsToTable()
    {
        if (Measurements == null) return;
        var measurementsList = new List<MeasurementListEntry>();

        // OfType keeps only Measurement instances, so other kinds of entries in the project's list
        // never reach the table.
        foreach (var meas in _projectService.CurrentProject.Measurements.OfType<Measurement>())
        {
            if (Measurements.Any(x => x.Measurement == meas)) continue;

            // ElapsedTime is taken as seconds, so 90 becomes 00:01:30; StartTime keeps the clock
            // time of the offset value and drops the offset itself.
            measurementsList.Add(new MeasurementListEntry
            {
                ElapsedTime = TimeSpan.FromSeconds(meas.ElapsedTime),
                MeasurementNumber = meas.MeasurementNumber,
                StartTime = meas.StartDateTimeOffset.DateTime,
                SerialNumber = meas.SerialNumber,
                Measurement = meas
            });
        }
        // New entries are added in one batch and the table is refreshed once afterwards.
        Measurements.AddRange(measurementsList);
        UpdateTable();
        // The select button is enabled only when the table has at least one row.
        SelectClickedEnabled = Measurements.Count > 0;
    }

    /// <summary>
    /// Rebuilds the table while keeping the user's selection, falling back to the first row when
    /// nothing was selected.
    /// </summary>
    private void PopulateMeasurements()
    {
        var selectedMeasurementsCache = new List<MeasurementListEntry>();

        foreach (DataRowView selectedItem in SelectedMeasurements)
        {
            // Selected rows are resolved to their entries before the refresh, because the row
            // views are looked up again from those entries afterwards.
            selectedMeasurementsCache.Add(FindMeasurement(selectedItem));
        }

        PopulateMeasurementsToTable();

        // If nothing was selected and rows exist, the first entry is selected so the views always
        // show something.
        if (selectedMeasurementsCache.Count == 0 && Measurements.Count > 0)
            selectedMeasurementsCache.Add(Measurements.First());

        // when we delete measurements, the UI may surpress the event for selection changed
        // therefore the management of SelectedMeasurements may not be correctly handeled
        // here we make a clean start...
        _ignoreSelectionChanged = true;

        // remove DataRowViews of deleted items
        SelectedMeasurements.Clear();
        //   ... and in the UI
        DataGrid.SelectedItems.Clear(); ;

        // Each kept entry is added to both the grid and SelectedMeasurements while
        // _ignoreSelectionChanged is set, so grid events raised here do not alter the list being
        // rebuilt.
        foreach (var selectedItem in selectedMeasurementsCache)
        {
            DataGrid.SelectedItems.Add(FindRowView(selectedItem));
            SelectedMeasurements.Add(FindRowView(selectedItem));
        }
        _ignoreSelectionChanged = false;

        // One explicit call after the flag is cleared updates the dependent views once for the
        // whole rebuilt selection.
        SelectionChanged();
    }

    /// <summary>
    /// Created on first access and then reused; clicks while busy are ignored instead of starting a
    /// second export.
    /// </summary>
    public ICommand ClickReportCommand
    {
        get
        {
            return _clickReportCommand ??
                   (_clickReportCommand = new CommandHandler(() =>
                   {
                       if (IsBusy) return;
                       ExportReport();
                   }, true));
        }
    }

    /// <summary>
    /// Writes the Word report for the selected measurements. The report command is disabled for the
    /// whole run and re-enabled on every path. outputPath is used only during script execution; an
    /// interactive run takes the path from the save dialog instead.
    /// </summary>
    internal void ExportReport(string outputPath = null)
    {
    #pragma warning disable CA1416
        (ClickReportCommand as CommandHandler)?.SetCanExecute(false);

        // The empty-project and no-selection checks show a warning and end without touching any
        // file.
        if (_projectService.CurrentProject.Measurements.Count() == 0)
        {
            (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
            EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "OpenProject"), _textProvider.GetText("", "", "NoProject"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
        }
        else if (_projectService.SelectedMeasurements.Count() == 0)
        {
            (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
            EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "NoSelectedMeasurements"), _textProvider.GetText("", "", "Warning"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
        }
        else
        {
            // The last export folder is preferred; when it is unset, the project folder is used.
            var folder = string.IsNullOrEmpty(_programSettings.ExportReportFolder) ? _programSettings.ProjectFolder : _programSettings.ExportReportFolder;
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                                 {
                                     OverwritePrompt = true,
                                 };
            // A folder that no longer exists gives a null initial directory, so the dialog chooses
            // its own.
            saveFileDialog.InitialDirectory = Directory.Exists(folder) ? folder : null;
            saveFileDialog.DefaultExt = "*.docx";
            saveFileDialog.FileName = _projectService.CurrentProject.Name ?? "";
            saveFileDialog.Filter = _textProvider.GetText("", "", "WordDocumentFilter");
            // The result starts as OK so a script run, which skips the dialog, still exports to
            // the outputPath it was given.
            var result = DialogResult.OK;
            if (!ThreadHelpers.ExecutingScript)
            {
                // The main window is disabled while the modal WinForms dialog is open, and
                // re-enabled as soon as it returns.
                MainWindow.TheMainWindow.IsEnabled = false;
                result = saveFileDialog.ShowDialog(MainWindow.TheMainWindow.GetIWin32Window());
                MainWindow.TheMainWindow.IsEnabled = true;
                outputPath = saveFileDialog.FileName;
            }
            if (result == DialogResult.OK)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                if (!ThreadHelpers.ExecutingScript)
                    _programSettings.ExportReportFolder = Path.GetDirectoryName(outputPath);
                try
                {
                    // The report preview theme is applied for the plot exports and restored both
                    // after success and in the catch block.
                    MeasurementViewModel.ApplyReportPreviewTheme(true);
                    // Each section holds a heading, an image file path and table text, and an
                    // empty string means that part is absent.
                    var mainTableInformation = new ValueTuple<string, string, string>("", "", "");
                    ValueTuple<string, string, string> spectrumInformation = new ValueTuple<string, string, string>("", "", "");
                    var toneTableInformation = new ValueTuple<string, string, string>("", "", "");

                    if (MeasurementViewModel.MainTableToggleButton)
                    {
                        mainTableInformation.Item3 = MeasurementViewModel.GetTable();
                        mainTableInformation.Item1 = GetText("Measurements");
                    }

                    if (MeasurementViewModel.MainProfileToggleButton)
                    {
                        // Plots are always exported as SVG at 574 by 405 for the saved report,
                        // whatever the preview setting is.
                        var graphString = MeasurementViewModel.MainProfileViewModel.ExportSvgPlotModel(574, 405);
                        var imageLocation = SaveTemporarySvgImage(graphString);

                        mainTableInformation.Item1 = GetText("Measurements");
                        mainTableInformation.Item2 = imageLocation;
                    }

                    if (MeasurementViewModel.MainSpectrumToggleButton)
                    {
                        // If neither FFT nor CPB is selected, the spectrum section stays all empty
                        // even with its toggle on.
                        if (MeasurementViewModel.IsFFTSelected)
                        {

                            var graphString = MeasurementViewModel.FFTSpectrumViewModel.ExportSvgPlotModel(574, 405);
                            var imageLocation = SaveTemporarySvgImage(graphString);

                            var table = string.Empty;
                            if (MeasurementViewModel.FFTSpectrumViewModel.CursorTableToggled)
                                table = MeasurementViewModel.FFTSpectrumViewModel.CursorTableViewModel.GetTable();
                            if (MeasurementViewModel.FFTSpectrumViewModel.ToneTableToggled)
                                toneTableInformation.Item3 = MeasurementViewModel.FFTSpectrumViewModel.ToneTableViewModel.GetTable();

                            spectrumInformation = new ValueTuple<string, string, string>(GetText("FFTSpectrum"), imageLocation, table);
                        }
                        else if (MeasurementViewModel.IsCPBSelected)
                        {
                            var table = string.Empty;

                            if (SpectrumGroupViewModel.TableToggled)
                                table = SpectrumGroupViewModel.SpectrumTableViewModel.GetTable();

                            var graphString = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportSvgPlotModel(574, 405);
                            var imageLocation = SaveTemporarySvgImage(graphString);

                            if (SpectrumGroupViewModel.ToneTableToggled) toneTableInformation.Item3 = SpectrumGroupViewModel.ToneTableViewModel.GetTable();

                            spectrumInformation = new ValueTuple<string, string, string>(GetText("Spectrum"), imageLocation, table);
                        }

                        // The tone heading is set only when some tone table text was produced.
                        if (!string.IsNullOrWhiteSpace(toneTableInformation.Item3))
                            toneTableInformation.Item1 = GetText("ToneAssessmentResult");
                    }


                    // All three sections are always passed in the same order; empty ones stay in
                    // the list.
                    var reportSections = new List<ValueTuple<string, string, string>>()
                    {
                        mainTableInformation,
                        spectrumInformation,
                        toneTableInformation
                    };

                    // This path names the template document stored beside the application
                    // assembly; it is copied over the chosen file, replacing any existing one, and
                    // CreateReport then writes into that copy.
                    string templatesDirectory = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", "ReportTemplateSvg.docx");
                    System.IO.File.Copy(templatesDirectory, outputPath, true);

                    DORRIBEX.Shared.WPF.Models.WordExport.CreateReport(reportSections, outputPath, _projectService.CurrentProject, _textProvider);

                    // Interactive exports open Explorer with the new file selected.
                    if (!ThreadHelpers.ExecutingScript)
                        Process.Start("explorer.exe", $" /select,\"{outputPath}\"");

                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                    
                }
                catch (Exception ex)
                {
                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                    EnvMessageBox.Show(MainWindow.TheMainWindow, ex.Message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }

            (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
        }

    #pragma warning restore CA1416
    }

    /// <summary>
    /// Builds the same three sections as ExportReport for the report preview. Images are SVG when
    /// ReportViewModel.UseWordInterop is set and PNG otherwise. If anything fails before the
    /// sections are assigned, the list stays empty and that empty list is still handed to the
    /// generation task.
    /// </summary>
    private void UpdatePreview()
    {
        if (_projectService.CurrentProject.Measurements.Count() > 0 &&
            _projectService.SelectedMeasurements.Count() > 0)
        {
            // The wait cursor covers only the synchronous plot and table export; generation itself
            // runs as a task afterwards.
            Mouse.OverrideCursor = Cursors.Wait;
            var projectName = _projectService.CurrentProject.Name;
            var reportSections = new List<ValueTuple<string, string, string>>();
            try
            {
                MeasurementViewModel.ApplyReportPreviewTheme(true);
                var mainTableInformation = new ValueTuple<string, string, string>("", "", "");
                ValueTuple<string, string, string> spectrumInformation = new ValueTuple<string, string, string>("", "", "");
                var toneTableInformation = new ValueTuple<string, string, string>("", "", "");

                if (MeasurementViewModel.MainTableToggleButton)
                {
                    mainTableInformation.Item3 = MeasurementViewModel.GetTable();
                    mainTableInformation.Item1 = GetText("Measurements");
                }

                if (MeasurementViewModel.MainProfileToggleButton)
                {
                    string imageLocation = "";

                    // The interop setting chooses the image format; the PNG path goes through
                    // SaveTemporaryPngImage below.
                    if(ReportViewModel.UseWordInterop)
                    {
                        var graphString = MeasurementViewModel.MainProfileViewModel.ExportSvgPlotModel(574, 405);
                        imageLocation = SaveTemporarySvgImage(graphString);
                    }
                    else
                    {
                        var bitmapGraph = MeasurementViewModel.MainProfileViewModel.ExportPlotModel(574, 405);
                        imageLocation = SaveTemporaryPngImage(bitmapGraph);
                    }
                    

                    mainTableInformation.Item1 = GetText("Measurements");
                    mainTableInformation.Item2 = imageLocation;
                }

                if (MeasurementViewModel.MainSpectrumToggleButton)
                {
                    if (MeasurementViewModel.IsFFTSelected)
                    {
                        string imageLocation = "";

                        if(ReportViewModel.UseWordInterop)
                        {
                            var graphString = MeasurementViewModel.FFTSpectrumViewModel.ExportSvgPlotModel(574, 405);
                            imageLocation = SaveTemporarySvgImage(graphString);
                        }
                        else
                        {
                            var bitmapGraph = MeasurementViewModel.FFTSpectrumViewModel.ExportPlotModel(574, 405);
                            imageLocation = SaveTemporaryPngImage(bitmapGraph);
                        }

                        var table = string.Empty;
                        if (MeasurementViewModel.FFTSpectrumViewModel.CursorTableToggled)
                            table = MeasurementViewModel.FFTSpectrumViewModel.CursorTableViewModel.GetTable();
                        if (MeasurementViewModel.FFTSpectrumViewModel.ToneTableToggled)
                            toneTableInformation.Item3 = MeasurementViewModel.FFTSpectrumViewModel.ToneTableViewModel.GetTable();

                        spectrumInformation = new ValueTuple<string, string, string>(GetText("FFTSpectrum"), imageLocation, table);
                    }
                    else if (MeasurementViewModel.IsCPBSelected)
                    {
                        var table = string.Empty;

                        if (SpectrumGroupViewModel.TableToggled)
                            table = SpectrumGroupViewModel.SpectrumTableViewModel.GetTable();

                        string imageLocation = "";

                        if(ReportViewModel.UseWordInterop)
                        {
                            var graphString = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportSvgPlotModel(574, 405);
                            imageLocation = SaveTemporarySvgImage(graphString);
                        }
                        else
                        {
                            var bitmapGraph = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportPlotModel(574, 405);
                            imageLocation = SaveTemporaryPngImage(bitmapGraph);
                        }

                        if (SpectrumGroupViewModel.ToneTableToggled) toneTableInformation.Item3 = SpectrumGroupViewModel.ToneTableViewModel.GetTable();

                        spectrumInformation = new ValueTuple<string, string, string>(GetText("Spectrum"), imageLocation, table);
                    }

                    if (!string.IsNullOrWhiteSpace(toneTableInformation.Item3))
                        toneTableInformation.Item1 = GetText("ToneAssessmentResult");
                }
                reportSections = new List<ValueTuple<string, string, string>>()
                {
                    mainTableInformation,
                    spectrumInformation,
                    toneTableInformation
                };

                MeasurementViewModel.ApplyReportPreviewTheme(false);
            }
            catch (Exception ex)
            {
                MeasurementViewModel.ApplyReportPreviewTheme(false);
                EnvMessageBox.Show(MainWindow.TheMainWindow, ex.Message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Any preview generation still running is cancelled first, so only the newest request
            // fills the preview.
            _tasks.Where(x => x.OfficeTask is ReportGeneration && x.Status == OfficeTask.StatusTypes.Running).ToList().ForEach(y => y.OfficeTask.Cancel());
            var generateReport = new ReportGeneration(reportSections, _textProvider, ReportViewModel, _projectService.CurrentProject, projectName);
            AddTask(generateReport);
            // Started without awaiting and with a null argument; progress is tracked through the
            // task added just before.
            generateReport.ExecuteAsync(null);
        }
        else
        {
            // With no measurements or no selection, the preview is cleared instead of generated.
            ReportViewModel.ClearView();
        }
    }
    /// <summary>
    /// Writes the bitmap as a single-frame PNG under the temp folder and returns its path; the file
    /// is not deleted here.
    /// </summary>
    private string SaveTemporaryPngImage(BitmapSource bitmapSource)
    {
        // A fresh GUID name keeps repeated exports from overwriting each other's images.
        var location = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
        if (File.Exists(location))
        {
            File.Delete(location);
        }
        // FileMode.Create creates the file or truncates an existing one, and the using block
        // closes it before the path is returned.
        using (FileStream savestream = new FileStream(location, FileMode.Create))
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(savestream);
        }
        return location;
    }
}
