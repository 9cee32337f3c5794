/*
 * Runs the main window of a desktop app that holds one project of measurements at a time. It
 * opens, creates, saves, imports, exports and shares projects, recovers projects left behind by
 * crashed instances, and checks for updates. Project measurements become MeasurementListEntry
 * items in Measurements, then rows of a DataTable shown in the grid, with _rowObjects mapping each
 * row back to its entry. Grid selections (DataRowView items) are turned back into Measurement
 * objects for the project service by SelectionChanged. UpdateTable recreates every row, so lookups
 * through FindRowView are valid only against the latest rebuild. _ignoreSelectionChanged,
 * _importing and IsBusy gate the reactions to these changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using ParameterColumnData = DORRIBEX.Shared.WPF.ViewModels.ParameterColumnData;
using DORRIBEX.Shared.WPF.Views;
using Velopack;
using static MvvmCross.Mvx;
using ReleaseNoteViewModel = DORRIBEX.Shared.WPF.ViewModels.ReleaseNoteViewModel;
using TextAlignment = System.Windows.TextAlignment;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace PRIROLOR.BaseApp.WPF.ViewModels
{
    /// <summary>
    /// Windows-only because it drives WPF windows, Win32 and WinForms dialogs and process lookups
    /// directly. MainWindow.TheMainWindow must already exist when this is constructed, because the
    /// constructor subscribes to its events and sets its bounds.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class MainWindowViewModel : MvxViewModel
    {
        private readonly IMvxMessenger _messenger;
        private readonly IUnattachedAnnotationService _unattachedAnnotationService;
        private readonly IProgressService _progressService;
        /// <summary>
        /// Set when the app starts with a command-line project path. ContentRendered then skips the
        /// crashed-project scan, so that scan cannot open a second project over the one being
        /// loaded.
        /// </summary>
        private bool _suppressCrashHandling = false;
        private readonly IGraphColorSettings _graphColorSettings;
        /// <summary>
        /// Holds DataRowView items from MeasurementData, not Measurement objects. SelectionChanged
        /// maps them back to measurements through _rowObjects. It stays null until
        /// InitSelectedMeasurementsFix, OpenProject or another assignment fills it.
        /// </summary>
        private IList _selectedMeasurements;

        /// <summary>
        /// Checks if every item in the DataGrid is selected.
        /// </summary>
        private bool AllSelected => Measurements.Count == SelectedMeasurements?.Count;

        /// <summary>
        /// Gets or sets the measurement data.
        /// </summary>
        public DataView MeasurementData => _dataTable.DefaultView;

        /// <summary>
        /// Gets or sets the measurements. 
        /// </summary>
        public ObservableCollection<MeasurementListEntry> Measurements
        {
            get => _measurements;
            set => SetProperty(ref _measurements, value);
        }

        /// <summary>
        /// Gets or sets the selected measurements. 
        /// </summary>
        public IList SelectedMeasurements
        {
            get => _selectedMeasurements;
            set => SetProperty(ref _selectedMeasurements, value);
        }

        /// <summary>
        /// True only while the unsaved-changes prompt from HandleUnsavedChanges is open. The
        /// Activated and LanguageChanged handlers skip the report-preview restyle and refresh while
        /// it is set.
        /// </summary>
        public bool IsPreventingActive
        {
            get => _isPreventingActive;
            set => SetProperty(ref _isPreventingActive, value);
        }

        /// <summary>
        /// True from StartedImporting until the import finishes, is canceled or its task is
        /// canceled. While it is set, SelectionChanged returns at once, so the repeated
        /// PopulateMeasurements calls made during import progress do not push partial selections to
        /// the project service.
        /// </summary>
        private bool _importing;

        /// <summary>
        /// Gets or sets the data grid.
        /// </summary>
        public BKDataGrid DataGrid { get; set; }

        private bool _isEmpty;
        /// <summary>
        /// Replaced by a new instance on every UpdateTable call. DataRow and DataRowView references
        /// taken before a rebuild therefore no longer belong to MeasurementData, and FindRowView
        /// returns null for them.
        /// </summary>
        private DataTable _dataTable = new DataTable();

        /// <summary>
        /// Maps each row of the current _dataTable to its list entry. It is cleared and refilled
        /// together with the table. Every lookup by value or by row is a linear scan over this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<DataRow, MeasurementListEntry> _rowObjects =
            new Dictionary<DataRow, MeasurementListEntry>();

        /// <summary>
        /// One entry per column added by AddColumn, in column order. Its count sets the length of
        /// each row's value array in UpdateTable.
        /// </summary>
        private readonly List<ParameterColumnData> _columnsData = new List<ParameterColumnData>();

        /// <summary>
        /// Context-menu items used to show or hide grid columns. UpdateTable rebuilds them through
        /// AddHeader, which skips column index 1, so that column cannot be hidden. A checked item
        /// means the column is visible.
        /// </summary>
        public ObservableCollection<RightClickItemViewModel> HiddenTableItems { get; } =
            new ObservableCollection<RightClickItemViewModel>();

        private ObservableCollection<MeasurementListEntry> _measurements = new ObservableCollection<MeasurementListEntry>();
        private bool _isPreventingActive = false;
        private bool _isTasksExpanded;
        private readonly IProgramSettings _programSettings;
        private readonly IMvxTextProvider _textProvider;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IProjectService _projectService;
        private readonly ICopyPasteService _copyPasteService;
        private readonly IVisibleParametersService _visibleParametersService;
        private readonly IPlotService _plotService;
        private readonly IHelpService _helpService;
        private readonly IAppDetails _appDetails;
        private ICommand _clickOpenCommand;
        private ICommand _clickSaveCommand;
        private ICommand _clickSaveAsCommand;
        private ICommand _clickCreateNewCommand;
        private ICommand _clickImportCommand;
        private ICommand _clickExportCommand;
        private ICommand _clickTransferCommand;
        private ICommand _selectionChangedCommand;
        private ICommand _removeMeasurementCommand;
        private ICommand _clickHelpCommand;
        private ICommand _clickReportCommand;
        private ICommand _clickSpaceCommand;
        private bool _selectClickedEnabled;
        private string _localizableString;
        private bool _isBusy;
        private string _projectName;
        private string _title;
        private BKThemeMode _themeMode;
        private string _audioSource;
        private bool _anySpectra;
        private bool _showSpectra;
        private string _busyIndicationText;
        private ICommand _importHelpCommand;
        private bool _barMode;
        private int _overallProgress;
        private string _currentTaskTitle;
        private ImageSource _currentTaskStatusImage;
        private Brush _taskProgressBackground = Brushes.Transparent;
        private ObservableCollection<TaskListEntry> _tasks = new ObservableCollection<TaskListEntry>();
        private ICommand _currentTaskIconClicked;
        /// <summary>
        /// Set around bulk changes to the grid selection or the row list so that SelectionChanged
        /// does not run once per change. It is also set in OnSorting and cleared in OnSorted, which
        /// suppresses selection handling while the grid re-sorts.
        /// </summary>
        private bool _ignoreSelectionChanged;
        private UpdateDialog _updateDialog;
        private UpdateSuccessfulView _updateSuccessfulView;
        private ICommand _selectClickedCommand;
        private ReportViewModel _reportViewModel;
        private MapsViewModel _mapsViewModel;
        private MeasurementViewModel _measurementViewModel;
        private GalleryViewModel _galleryViewModel;
        private NotesViewModel _notesViewModel;
        private VoiceMemosViewModel _voiceMemosViewModel;
        private SpectrumGroupViewModel _spectrumGroupViewModel;
        private CollectedAnnotationViewModel _collectedAnnotationViewModel;
        private ReportSettingsViewModel _reportSettingsViewModel;
        private UpdateViewModel _updateViewModel;

        /// <summary>
        /// Initializes the view model.
        /// </summary>
        /// <param name="messenger"></param>
        /// <param name="programSettings"></param>
        /// <param name="textProvider"></param>
        /// <param name="saveAndLoad"></param>
        /// <param name="projectService"></param>
        /// <param name="copyPasteService"></param>
        /// <param name="visibleparametersservice"></param>
        /// <param name="plotService"></param>
        /// <param name="helpService"></param>
        /// <param name="unattachedAnnotationService"></param>
        /// <param name="appDetails"></param>
        /// <param name="progressService"></param>
        /// <param name="graphColorSettings"></param>
        public MainWindowViewModel(IMvxMessenger messenger,
            IProgramSettings programSettings,
            IMvxTextProvider textProvider,
            ISaveAndLoad saveAndLoad,
            IProjectService projectService, ICopyPasteService copyPasteService,
            IVisibleParametersService visibleparametersservice, IPlotService plotService, IHelpService helpService,
            IUnattachedAnnotationService unattachedAnnotationService,
            IAppDetails appDetails,
            IProgressService progressService, IGraphColorSettings graphColorSettings)
        {
            _programSettings = programSettings;
            // Removing the named handler before adding it keeps it from being attached twice for
            // the same settings instance.
            _programSettings.LanguageChanged -= _programSettings_LanguageChanged;
            _programSettings.LanguageChanged += _programSettings_LanguageChanged;
            _programSettings.ReportFormatChanged += _programSettings_ReportFormatChanged;
            _programSettings.ThemeModeChanged += _programSettings_ThemeModeChanged;
            // Separate lambda so the transfer tooltip text is re-read in the new language. The
            // named language handler does not raise this property.
            _programSettings.LanguageChanged += (s, e) => RaisePropertyChanged(() => TransferTooltipText);
			// ItPolicies is a static source, so this subscription keeps the handler attached to
			// that static event.
			ItPolicies.DataSharingChanged += OnDataSharingChanged;

            ThemeMode = _programSettings.CurrentThemeMode;

            _textProvider = textProvider;
            _saveAndLoad = saveAndLoad;
            _copyPasteService = copyPasteService;
            _projectService = projectService;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
            _visibleParametersService = visibleparametersservice;
            _visibleParametersService.PropertyChanged += _visibleParametersService_PropertyChanged;
            _plotService = plotService;

            _helpService = helpService;
            _unattachedAnnotationService = unattachedAnnotationService;
            _appDetails = appDetails;
            _progressService = progressService;
            _messenger = messenger;

            // With a Strong reference, each subscription keeps this view model reachable for as
            // long as the messenger holds it.
            if (_messenger != null)
            {
                messenger.Subscribe<SelectedMeasurementMessage>(SelectedMeasurementRequested, MvxReference.Strong);
                messenger.Subscribe<ShowAnnotationMessage>(ShowAnnotationChanged, MvxReference.Strong);
                messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Strong);
            }

            // Writes this process's marker file into the current project's folder.
            // HandleCrashedProjects in any instance skips a project whose marker names a running
            // process.
            SetProcessID();

            // A command-line argument is treated as a project file path and opened at once.
            // Opening from the command line extracts the project synchronously inside OpenProject,
            // without the progress dialog.
            if (!string.IsNullOrEmpty(App.TheApp.Argument))
            {
                _suppressCrashHandling = true;
                OpenProject(App.TheApp.Argument, false, true);
            }

            // Reads whatever project is current at this point. For a command-line open this may
            // still be the earlier project, because OpenProject sets ProjectName again when its
            // background load completes.
            ProjectName = _projectService.CurrentProject.Name;

            // Passing false restores window bounds and side-panel widths from settings. Sidebar
            // expander states are restored separately at the end of the constructor.
            PersistLayout(false);

            // These window subscriptions connect the layout, crash-recovery, update-check and
            // report-preview behaviour of this class to the window lifetime.
            MainWindow.TheMainWindow.Closing += TheMainWindow_Closing;
            MainWindow.TheMainWindow.Closed += TheMainWindow_Closed;
            MainWindow.TheMainWindow.Loaded += TheMainWindowOnLoaded;
            MainWindow.TheMainWindow.ContentRendered += TheMainWindow_ContentRendered;
            MainWindow.TheMainWindow.SourceInitialized += TheMainWindowSourceInitialized;
            // A paste of measurements into the project triggers PopulateMeasurements, which adds
            // list entries for the new measurements.
            _copyPasteService.PastedMeasurementToProject += PastedMeasurementToProject;
            ((SaveAndLoadSLM)_saveAndLoad).PropertyChanged += SaveAndLoad_PropertyChanged;

            MainWindow.TheMainWindow.StateChanged += TheMainWindow_StateChanged;
            MainWindow.TheMainWindow.Deactivated += TheMainWindow_Deactivated;
            MainWindow.TheMainWindow.Activated += TheMainWindow_Activated;

            // ReportFormatChanged
            Task.Run(() => { _programSettings_ReportFormatChanged(this, EventArgs.Empty); });

            // Started on a thread-pool thread so the constructor does not wait for it.
            Task.Run(() => ExportViewModel.StartExcel());

            // Both unit events share one handler, which copies UseEngineeringUnit into the three
            // static flags set just below.
            _programSettings.EngineeringUnitChanged += ProgramSettingsEngineeringUnitChanged;
            _programSettings.VibrationUnitChanged += ProgramSettingsEngineeringUnitChanged;

            UnitHelper.VibrationUnit = _programSettings.VibrationUnit;

            // These static flags are set here at start and again in
            // ProgramSettingsEngineeringUnitChanged, so they follow the current setting.
            PELTAVELStorageService.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MeasurementViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MapsViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;

            _graphColorSettings = graphColorSettings;

            // Maps are shown and expanded while the window is built. ContentRendered turns both
            // off after the first render. Reading MapsViewModel here also creates
            // CollectedAnnotationViewModel, which RestoreSidebarExpanderStates needs because that
            // view model has no lazy creation of its own.
            ShowMaps = true;
            MapsViewModel.IsExpanded = true;
            // Saved expander states override the IsExpanded value just set for maps, whenever a
            // saved entry exists for it.
            RestoreSidebarExpanderStates();
        }

        private void ProgramSettingsEngineeringUnitChanged(object sender, EventArgs e)
        {
            PELTAVELStorageService.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MeasurementViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MapsViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            // Index 3 is the report-preview tab. The preview is rebuilt only when that tab is
            // showing and its web view exists, so unit changes are reflected in the report images.
            if (TaskbarSelectedIndex == 3 && _reportViewModel?.WebView != null)
            {
                UpdatePreview();
            }
        }
        /// <summary>
        /// Called once at startup on a thread-pool thread with this view model as sender, and again
        /// by the settings on each format change. For PDF, a process is started first and its id is
        /// stored under this app's process id before the preview is refreshed. For HTML, only the
        /// preview is refreshed.
        /// </summary>
        private void _programSettings_ReportFormatChanged(object sender, EventArgs e)
        {
            // The PDF format (made through Word) starts a Word process. Its id is stored under this app's process id
            // so that it can be matched to this instance later.
            if (_programSettings.ReportFormat == ReportViewModel.Format.PDF)
            {
                var winWordProcessID = PreviewDocumentHelper.StartWord();
                // An empty id means no process was started, so nothing is recorded and settings
                // are not saved.
                if (!string.IsNullOrEmpty(winWordProcessID))
                {
                    var currProc = Process.GetCurrentProcess();

                    // The dictionary is created on first use so later instances can add their own
                    // entries to it.
                    if (_programSettings.WinWordProcessRunning == null)
                        _programSettings.WinWordProcessRunning = new Dictionary<string, string>();

                    // An existing entry for this app's process id is replaced with the new Word
                    // process id.
                    _programSettings.WinWordProcessRunning[currProc.Id.ToString()] = winWordProcessID;
                    _programSettings.Save();
                }

                UpdatePreview();
            }
            else if (_programSettings.ReportFormat == ReportViewModel.Format.HTML)
            {
                UpdatePreview();
            }
            // The startup call passes this view model as sender, so this extra refresh runs only
            // for changes raised by the settings.
            if (!(sender is MainWindowViewModel))
                UpdatePreview();
        }

        /// <summary>
        /// Rebuilding the table creates new DataRows, so the old DataRowViews in
        /// SelectedMeasurements become invalid. The selected entries are captured first, the table
        /// is rebuilt with new header texts, and each entry is then mapped to its new row view. The
        /// entries are the same objects before and after the rebuild, which lets the reverse lookup
        /// find them.
        /// </summary>
        private void _programSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => LocalizableString);

            // If SelectedMeasurements holds anything other than DataRowView items, the lookup key
            // is null and a null entry is added. The null entry is then dropped when no row maps
            // to it.
            var measurements = new List<MeasurementListEntry>();
            if (SelectedMeasurements != null)
                foreach (var meas in SelectedMeasurements)
                    measurements.Add(_rowObjects.FirstOrDefault(x => x.Key == (meas as DataRowView)?.Row).Value);

            // Relabels headers and menu items in the new language and resets all row objects.
            UpdateTable();

            if (measurements.Count > 0)
            {
                var selectedRows = new List<DataRowView>();
                foreach (var meas in measurements)
                {
                    // Reverse lookup by entry reference. For example, if entries A and B were
                    // selected, their new rows are found here and their views replace the stale
                    // ones.
                    var key = _rowObjects.FirstOrDefault(x => x.Value == meas);
                    if (key.Key != null && FindRowView(key.Key) is { } view)
                        selectedRows?.Add(view);
                }

                // PopulateMeasurements reads this new selection, adds any missing entries and
                // pushes the selection to the grid with one SelectionChanged call.
                SelectedMeasurements = selectedRows;
                PopulateMeasurements();
            }

            // The preview holds localized text, so it is rebuilt on tab 3. This is skipped while
            // the unsaved-changes prompt is open.
            if (TaskbarSelectedIndex == 3 && _reportViewModel?.WebView != null && !IsPreventingActive)
            {
                UpdatePreview();
            }
        }

        private void _programSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            ThemeMode = _programSettings.CurrentThemeMode;
            RaisePropertyChanged(() => ThemeMode);
        }

        /// <summary>
        /// Undoes what the Deactivated handler does: re-enables the window, clears the greyed-out
        /// state and restores the preview page's opacity. The background colour depends on whether
        /// the report uses the interop renderer. This is also called directly after the open dialog
        /// closes, so the preview is restored even when focus does not return through activation.
        /// </summary>
        private void TheMainWindow_Activated(object sender, EventArgs e)
        {
            MainWindow.TheMainWindow.IsEnabled = true;
            if (_reportViewModel != null)
                _reportViewModel.IsGreyedOut = false;
            
            // The restyle is skipped while the unsaved-changes prompt is open. The prompt keeps
            // the window inactive and Deactivated may have dimmed the page.
            if (TaskbarSelectedIndex == 3 && _reportViewModel?.WebView != null && !IsPreventingActive)
            {
                InvokeOnMainThread(async () =>
                {
                    // The background colours here mirror the two rendering modes of
                    // ReportViewModel, so each mode returns to its own normal page colour.
                    if (_reportViewModel.UseWordInterop)
                    {
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#E6E6E6';");
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '1';");
                    }
                    else
                    {
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#FFFFFF';");
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '1';");
                    }
                }, true);
            }
        }
        /// <summary>
        /// Dims the report preview only when the window is disabled or owns another window, which
        /// is the situation while a modal dialog is open over it. Plain focus loss to another
        /// application leaves the preview as it is.
        /// </summary>
        private void TheMainWindow_Deactivated(object sender, EventArgs e)
        {
            if (TaskbarSelectedIndex == 3 && _reportViewModel?.WebView != null && (!MainWindow.TheMainWindow.IsEnabled || MainWindow.TheMainWindow.OwnedWindows.Count >= 1))
            {
                InvokeOnMainThread(async () =>
                {
                    _reportViewModel.IsGreyedOut = true;

                    await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '0.5';");
                    // With interop rendering the background goes black for a page with content and
                    // grey for a blank one. Otherwise only the opacity changes.
                    if (_reportViewModel.UseWordInterop)
                    {

                        if (!_reportViewModel.IsBlank)
                        {
                            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Black';");
                        }
                        else
                        {
                            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Grey';");
                        }
                    }
                }, true);
            }
        }
        /// <summary>
        /// Resource lookup with empty namespace and type keys, the same form used for every
        /// localized text in this class.
        /// </summary>
        private string GetText(string text) => _textProvider.GetText(string.Empty, string.Empty, text);

        private void TheMainWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimized and maximized are reported as such. Any other state is reported
            // as Restored.
            var windowState = WindowStateChangedTypes.Restored;
            if (MainWindow.TheMainWindow.WindowState == WindowState.Maximized)
                windowState = WindowStateChangedTypes.Maximized;
            else if (MainWindow.TheMainWindow.WindowState == WindowState.Minimized)
                windowState = WindowStateChangedTypes.Minimized;
            // Other view models react to window state through this message rather than through the
            // window events.
            _messenger?.Publish(new WindowStateChangedMessage(this, windowState));
        }


        /// <summary>
        /// Runs after the first render so the dialogs it may open have a visible owner. The order
        /// is EULA, then collapsing the maps forced open by the constructor, then crash recovery,
        /// then the update check. Recovery therefore finishes before any update dialog appears.
        /// </summary>
        private async void TheMainWindow_ContentRendered(object sender, EventArgs e)
        {
            // The dialog result is not checked here. Only EulaAccepted decides whether the dialog
            // is shown.
            if (!_programSettings.EulaAccepted)
            {
                var w = new EULA(IoCProvider.IoCConstruct<EULAViewModel>())
                {
                    Owner = MainWindow.TheMainWindow
                };
                w.ShowDialog();
            }

            MapsViewModel.IsExpanded = false;
            ShowMaps = false;

            // Skipped when a project came from the command line, so recovery cannot replace it.
            if (!_suppressCrashHandling)
                await HandleCrashedProjects();

            await CheckForUpdates();
        }

        /// <summary>
        /// Only a double-click on a text or voice annotation switches to tab 1, the map tab
        /// according to the help-topic switch. Single clicks and other annotation types leave the
        /// tab unchanged.
        /// </summary>
        private void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            var type = message.Annotation.Item1;
            if (type != AnnotationType.Text && type != AnnotationType.Voice)
                return;

            if (!message.Doubleclicked)
                return;

            TaskbarSelectedIndex = 1;
        }

        /// <summary>
        /// Messages from a SpectrumViewModel always toggle audio playback, whatever command they
        /// carry. Any other message closes the main menu first and is then dispatched by command
        /// name. Unknown or null names do nothing beyond closing the menu.
        /// </summary>
        private void CommandExecuter(CommandMessage commandMessage)
        {
            if (commandMessage.Sender is SpectrumViewModel)
            {
                ClickSpaceCommand.Execute(commandMessage.Sender);
                return;
            }
            MainWindow.TheMainWindow.IsMainMenuOpen = false;
            switch (commandMessage.Command?.Name)
            {
                case "Help":
                    // The parameter must be a bool. True opens general help and false opens the
                    // project-browser topic.
                    if ((bool)commandMessage.Parameter) _helpService.ShowHelp(); else _helpService.ShowHelp(HelpIdEnums.NP_project_browser);
                    break;
                case "New":
                    ClickCreateNewCommand.Execute(null);
                    break;
                case "Open":
                    // A string parameter is a project path opened directly, after the
                    // unsaved-changes prompt. A second parameter of "DemoData" marks it as demo
                    // data, so it is neither added to recent files nor remembered as the project
                    // folder. Without a string parameter, the open-file dialog is shown.
                    if (commandMessage.Parameter is string folder)
                    {
                        if(!HandleUnsavedChanges())
                            return;
                        OpenProject(folder, false, false, (commandMessage.Parameter2 as string) == "DemoData");
                    }
                    else
                        ClickOpenCommand.Execute(null);
                    break;
                case "Save":
                    ClickSaveCommand.Execute(null);
                    break;
                case "SaveAs":
                    ClickSaveAsCommand.Execute(null);
                    break;
                case "Close":
                    MainWindow.TheMainWindow.Close();
                    break;
            }
        }

        /// <summary>
        /// Makes the grid selection contain exactly the row of the requested measurement. That row
        /// is added if missing, and every other row is removed. Entries without a row in the
        /// current view are skipped. SelectedMeasurements must already be non-null.
        /// </summary>
        private void SelectedMeasurementRequested(SelectedMeasurementMessage selectedMeasurementMessage)
        {
            foreach (var m in Measurements)
            {
                var row = FindRowView(m);
                if (row == null)
                    continue;

                // The comparison is by Measurement reference. Because the list is changed in
                // place, no property change is raised for SelectedMeasurements itself.
                if (selectedMeasurementMessage.Measurement == m.Measurement && !SelectedMeasurements.Contains(row))
                    SelectedMeasurements.Add(row);
                else if (selectedMeasurementMessage.Measurement != m.Measurement && SelectedMeasurements.Contains(row))
                    SelectedMeasurements.Remove(row);
            }
        }

        /// <summary>
        /// Reacts only to three property names from the project service. IsEmpty follows the
        /// measurement count, a new current project gets a fresh process marker file, and
        /// compressing sets the busy text.
        /// </summary>
        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MeasurementsCollectionChanged")
            {
                IsEmpty = !_projectService.CurrentProject.Measurements.Any();
            }

            // Each time the current project changes, a marker for this process is written into the
            // new project's folder.
            if (e.PropertyName == "CurrentProject")
                SetProcessID();

            if (e.PropertyName == "Compressing")
            {
                BusyIndicationText = GetText("Compressing");
            }
        }

        /// <summary>
        /// Empty projects select no tab (-1). When measurements appear and no tab is selected, the
        /// measurement tab (0) is chosen. A tab chosen earlier is kept.
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                SetProperty(ref _isEmpty, value);
                if (IsEmpty)
                    TaskbarSelectedIndex = -1;
                else
                {
                    if (TaskbarSelectedIndex == -1)
                        TaskbarSelectedIndex = 0;
                }
            }
        }

        private int _taskbarSelectedIndex = -1;
        private bool _mapIsExtended = true;

        /// <summary>
        /// Tabs are 0 measurement, 1 map, 2 gallery and 3 report preview, with -1 meaning none. The
        /// side effects run on every assignment, even when the value does not change. For example,
        /// value 3 shows maps and gallery, hides spectra, rebuilds the preview and refreshes map
        /// data, while value 2 shows the gallery and selects the big map.
        /// </summary>
        public int TaskbarSelectedIndex
        {
            get => _taskbarSelectedIndex;
            set
            {
                SetProperty(ref _taskbarSelectedIndex, value);
                // Spectra appear only on the measurement tab and only when the visible-parameter
                // service enables them. AnySpectra's setter recomputes this the same way.
                ShowSpectra = _anySpectra && _taskbarSelectedIndex == 0;

                ShowMaps = _taskbarSelectedIndex == 1 || _taskbarSelectedIndex == 3;
                ShowGallery = _taskbarSelectedIndex == 2 || _taskbarSelectedIndex == 3;

                MapsViewModel.IsBigMapSelected = value == 2;
                if (value == 3)
                    UpdatePreview();

                // Because ShowMaps covers tabs 1 and 3, map data is refreshed for every tab from 0
                // to 3 and skipped only for -1 or other values.
                if (value == 2 || value == 0 || ShowMaps)
                    MapsViewModel.UpdateMapData();
            }
        }
        
        public bool IsTasksExpanded { get => _isTasksExpanded; set => SetProperty(ref _isTasksExpanded, value); }

        /// <summary>
        /// Gets or sets the width of the left side of the panel. 
        /// </summary>
        public double LeftSidePanelWidth { get; set; }

        /// <summary>
        /// Gets or sets the width of the right side of the panel. 
        /// </summary>
        public double RightSidePanelWidth { get; set; }

        /// <summary>
        /// The save path writes window bounds, both panel widths and all sidebar expander states,
        /// then persists settings once. The load path restores only bounds and widths. Expanders
        /// are restored by RestoreSidebarExpanderStates in the constructor.
        /// </summary>
        private void PersistLayout(bool save)
        {
            PersistwindowSize(save);
            if (save)
            {
                _programSettings.RightSidePanelWidth = RightSidePanelWidth;
                _programSettings.LeftSidePanelWidth = LeftSidePanelWidth;
                SaveSidebarExpanderStates();
                _programSettings.Save();
            }
            else
            {
                RightSidePanelWidth = _programSettings.RightSidePanelWidth;
                LeftSidePanelWidth = _programSettings.LeftSidePanelWidth;
            }
        }

        /// <summary>
        /// One table of key, getter and setter used by both save and restore, so both always use
        /// the same keys. Adding a sidebar panel needs only a new entry here. Reading a getter
        /// creates the lazy view models. The maps entry comes before the collected-annotation
        /// entry, and reading MapsViewModel is what creates the collected-annotation view model.
        /// </summary>
        private IEnumerable<(string Key, Func<bool> Get, Action<bool> Set)> GetSidebarExpanders()
        {
            yield return ("PropertiesPanel",              () => IsTasksExpanded,                      v => IsTasksExpanded = v);
            yield return ("ReportSettingsViewModel",      () => ReportSettingsViewModel.IsExpanded,   v => ReportSettingsViewModel.IsExpanded = v);
            yield return ("MapsViewModel",                () => MapsViewModel.IsExpanded,             v => MapsViewModel.IsExpanded = v);
            yield return ("GalleryViewModel",             () => GalleryViewModel.IsExpanded,          v => GalleryViewModel.IsExpanded = v);
            yield return ("VoiceMemosViewModel",          () => VoiceMemosViewModel.IsExpanded,       v => VoiceMemosViewModel.IsExpanded = v);
            yield return ("NotesViewModel",               () => NotesViewModel.IsExpanded,            v => NotesViewModel.IsExpanded = v);
            yield return ("CollectedAnnotationViewModel", () => CollectedAnnotationViewModel.IsExpanded, v => CollectedAnnotationViewModel.IsExpanded = v);
        }

        /// <summary>
        /// Keys already in the stored dictionary that are not listed in GetSidebarExpanders are
        /// kept. Listed keys are overwritten with current values.
        /// </summary>
        private void SaveSidebarExpanderStates()
        {
            var states = _programSettings.SidebarExpandedStates ?? new Dictionary<string, bool>();
            foreach (var (key, get, _) in GetSidebarExpanders())
                states[key] = get();
            _programSettings.SidebarExpandedStates = states;
        }

        /// <summary>
        /// With no saved states nothing changes. A panel missing from the saved dictionary keeps
        /// its current expanded state.
        /// </summary>
        private void RestoreSidebarExpanderStates()
        {
            var states = _programSettings.SidebarExpandedStates;
            if (states == null || states.Count == 0) return;
            foreach (var (key, _, set) in GetSidebarExpanders())
                if (states.TryGetValue(key, out var value))
                    set(value);
        }

        /// <summary>
        /// RestoreBounds is the normal-state rectangle even while the window is maximized.
        /// Restoring it and then maximizing in SourceInitialized brings back both the maximized
        /// state and the size to use after un-maximizing.
        /// </summary>
        private void PersistwindowSize(bool save)
        {
            if (save)
            {
                _programSettings.RestoreBounds = MainWindow.TheMainWindow.RestoreBounds;
                _programSettings.Maximized = MainWindow.TheMainWindow.WindowState == WindowState.Maximized;
            }
            else
            {
                MainWindow.TheMainWindow.Top = _programSettings.RestoreBounds.Top;
                MainWindow.TheMainWindow.Left = _programSettings.RestoreBounds.Left;
                MainWindow.TheMainWindow.Height = _programSettings.RestoreBounds.Height;
                MainWindow.TheMainWindow.Width = _programSettings.RestoreBounds.Width;
            }
        }

        /// <summary>
        /// Maximizing is applied after the native window exists, once the constructor has already
        /// set the restored bounds.
        /// </summary>
        private void TheMainWindowSourceInitialized(object sender, EventArgs e)
        {
            if (_programSettings.Maximized)
                MainWindow.TheMainWindow.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// The progress service gets the window as its owner, and the first selection is built. Any
        /// exception is logged rather than rethrown, so a failure here does not stop the window
        /// from loading.
        /// </summary>
        private void TheMainWindowOnLoaded(object o, RoutedEventArgs routedEventArgs)
        {
            try
            {
                _progressService.MainWindow = MainWindow.TheMainWindow;
                InitSelectedMeasurementsFix();
            }
            catch (Exception ex)
            {
                IoCProvider.Resolve<ILogger>().LogError($"Check for Updates: Failed to check for updates: {ex}");
            }
        }

        /// <summary>
        /// look for crashed project and propose to recover data
        /// </summary>
        /// <returns></returns>
        private async Task HandleCrashedProjects()
        {
            // Awaiting a short delay lets the ContentRendered handler yield first. The scan then
            // continues afterwards on the UI thread.
            await Task.Delay(1);
            // The process list is taken once. A process that starts or ends during the scan is
            // judged by this snapshot.
            var activeProcesses = Process.GetProcesses();
            // Every sibling of this instance's app-data folder is scanned, so projects left behind
            // by other instances are found too. A sibling without a "Projects" subfolder is
            // skipped.
            var appFolders = Directory.GetDirectories(Directory.GetParent(_saveAndLoad.AppDataBaseFolder).FullName);
            var crashedProjects = new List<string>();

            foreach (var appFolder in appFolders)
            {
                // Folders without a Projects subfolder are skipped. Other app instances' folders
                // that do have one are scanned too.
                if (!Directory.Exists(Path.Combine(appFolder, "Projects"))) continue;
                var projects = Directory.GetDirectories(Path.Combine(appFolder, "Projects"));
                foreach (var project in projects)
                {
                    var files = Directory.GetFiles(project);
                    // The marker file name carries a process id. A project whose marker names a
                    // running process belongs to a live instance and is skipped. A project with no
                    // marker at all counts as crashed if it has a project file.
                    var projectProcessID = files.FirstOrDefault(f => f.Contains("ProcessID"));
                    if (!string.IsNullOrEmpty(projectProcessID))
                    {
                        // For example, a marker named ProcessID4312.dat yields the text 4312,
                        // which is compared with each running process id written as text.
                        var id = Path.GetFileName(projectProcessID).Replace("ProcessID", "").Replace(".dat", "");
                        if (activeProcesses.Any(p => p.Id.ToString() == id))
                            continue;
                    }

                    // Only folders holding a file ending in project.dat are offered for recovery.
                    // The full file path is what gets collected.
                    var projectFile = files.FirstOrDefault(f => f.EndsWith("project.dat"));

                    if (!string.IsNullOrEmpty(projectFile))
                        crashedProjects.Add(projectFile);
                }
            }

            if (crashedProjects.Any())
            {
                // The dialog view model decides which collected paths really count. If it reports
                // none, no dialog is shown.
                var viewModel = new HandleCrashedProjectsViewModel(_textProvider, crashedProjects);
                if (viewModel.NumberOfCrashedProjects == 0)
                    return;
                var view = new HandleCrashedProjectsView(viewModel)
                {
                    Owner = MainWindow.TheMainWindow,
                    ShowInTaskbar = false
                };
                var result = view.ShowDialog();

                // Recovery happens only when the dialog returns true and a project was chosen.
                // Closing or declining leaves the crashed folders in place.
                if (result.HasValue && result.Value)
                    if (!string.IsNullOrEmpty(viewModel.ProjectToRecover))
                    {
                        // Three parent steps climb from the project file to its project folder,
                        // then to the Projects folder, then to the app folder. For example,
                        // Base/App1/Projects/P/project.dat gives Base/App1. The recovered project
                        // is then loaded from that instance's own app folder.
                        _saveAndLoad.AppDataBaseFolder = Directory.GetParent(Directory.GetParent(Directory.GetParent(viewModel.ProjectToRecover).FullName).FullName).FullName;
                        OpenProject(viewModel.ProjectToRecover, true);
                    }
            }
        }

        /// <summary>
        /// Runs only if nothing has set SelectedMeasurements before the window loads. It fills the
        /// selection with a view for every listed entry and then rebuilds the table.
        /// </summary>
        private void InitSelectedMeasurementsFix()
        {
            if (SelectedMeasurements != null)
                return;

            SelectedMeasurements = new List<DataRowView>();
            foreach (var measurement in Measurements)
            {
                var row = _rowObjects.FirstOrDefault(x => x.Value == measurement);
                if (row.Key != null && FindRowView(row.Key) is { } view)
                    SelectedMeasurements?.Add(view);
            }
            UpdateTable();
        }

        /// <summary>
        /// Closing goes ahead only when the unsaved-changes prompt allows it. Otherwise the close
        /// is canceled and nothing is persisted. On success, layout is saved before the shutdown
        /// message so listeners see the final settings.
        /// </summary>
        private void TheMainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (HandleUnsavedChanges())
            {
                PersistLayout(true);
                _messenger.Publish(new CloseDownMessage(sender));
                _copyPasteService.UnsubscribeAllWatchers();
                GalleryViewModel.ReleaseResources();
                VoiceMemosViewModel.ReleaseResources();
            }
            else
                e.Cancel = true;
        }

        /// <summary>
        /// Runs after the window is gone, when no further saves can use the app-data folder.
        /// </summary>
        private void TheMainWindow_Closed(object sender, EventArgs e)
        {
            (_saveAndLoad as SaveAndLoadSLM)?.RemoveAppDataBaseFolderAsync();
        }

        /// <summary>
        /// The base tooltip is always shown. When data sharing is not allowed, a second line
        /// explaining that the feature is disabled is added.
        /// </summary>
        public string TransferTooltipText => ItPolicies.IsDataSharingAllowed ? GetText("TooltipTextTransfer") : GetText("TooltipTextTransfer") + Environment.NewLine + GetText("FeatureDisabled");

        /// <summary>
        /// The policy change updates the tooltip and the command's availability. The transfer
        /// command also checks the policy again when it runs.
        /// </summary>
        private void OnDataSharingChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => TransferTooltipText);

            (ClickTransferCommand as CommandHandler)?.SetCanExecute(ItPolicies.IsDataSharingAllowed);
        }

        public CopyPasteService CPService => (CopyPasteService)_copyPasteService;

        /// <summary>
        /// The stored flag is combined with ButtonsEnabled, so the select-all button is also
        /// disabled while busy. The IsBusy setter raises this property for that reason.
        /// </summary>
        public bool SelectClickedEnabled
        {
            get => _selectClickedEnabled && ButtonsEnabled;
            set => SetProperty(ref _selectClickedEnabled, value);
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// IsBusy is also set from background tasks in OpenProject. The command availability
        /// updates are therefore marshalled to the UI thread, while the dependent properties are
        /// raised directly.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                SetProperty(ref _isBusy, value);
                RaisePropertyChanged(() => ButtonsEnabled);
                RaisePropertyChanged(() => SelectClickedEnabled);


                InvokeOnMainThread(() =>
                {
                    (RemoveMeasurementCommand as CommandHandler)?.SetCanExecute(!IsBusy);
                    (ClickExportCommand as CommandHandler)?.SetCanExecute(!IsBusy);
                }, true);
            }
        }

        public bool MapIsExtended { get => _mapIsExtended; set => SetProperty(ref _mapIsExtended, value); }

        private bool _showMaps = false;

        public bool ShowMaps { get => _showMaps; set => SetProperty(ref _showMaps, value); }

        private bool _showGallery = false;

        public bool ShowGallery { get => _showGallery; set => SetProperty(ref _showGallery, value); }

        public bool ButtonsEnabled => !IsBusy;

        /// <summary>
        /// Setting the name also rebuilds the window title as the name, a dash and the localized
        /// app name. For example, Site A gives Site A followed by the dash and that name.
        /// </summary>
        public string ProjectName
        {
            get => _projectName;
            set
            {
                SetProperty(ref _projectName, value);
                Title = ProjectName + " - " + _textProvider.GetText(string.Empty, string.Empty, "AppNameNoisePartner");
            }
        }
        /// <summary>
        /// Gets the title. 
        /// </summary>
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        /// <summary>
        /// Gets the theme mode. 
        /// </summary>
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
                Console.WriteLine($@"Audio Source new: {AudioSource}");
            }
        }

        /// <summary>
        /// Recomputes ShowSpectra the same way TaskbarSelectedIndex does, so either change keeps
        /// the spectra panel consistent.
        /// </summary>
        public bool AnySpectra
        {
            get => _anySpectra;
            set
            {
                SetProperty(ref _anySpectra, value);
                ShowSpectra = _anySpectra && _taskbarSelectedIndex == 0;
            }
        }
        public bool ShowSpectra
        {
            get => _showSpectra;
            set => SetProperty(ref _showSpectra, value);
        }
        public string BusyIndicationText
        {
            get => _busyIndicationText;
            set => SetProperty(ref _busyIndicationText, value);
        }
        /// <summary>
        /// Only the aggregate AnyChanged notification matters. Individual parameter changes are
        /// ignored.
        /// </summary>
        private void _visibleParametersService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "AnyChanged")
                return;

            AnySpectra = _visibleParametersService.EnableSpectra;
        }

        /// <summary>
        /// Returns whether the caller may go on, after the save-and-load service has dealt with any
        /// unsaved changes. IsPreventingActive is set around the prompt so activation and language
        /// handlers leave the report preview alone meanwhile.
        /// </summary>
        private bool HandleUnsavedChanges()
        {
            IsPreventingActive = true;
            var result = ((SaveAndLoadSLM)_saveAndLoad).HandleUnsavedChanges(MainWindow.TheMainWindow, _projectService.CurrentProject, _textProvider.GetText(string.Empty, string.Empty, "CoreOfficeFilter"), "*.np");
            IsPreventingActive = false;

            return result;
        }

        /// <summary>
        /// Open a project.
        /// </summary>
        private void OpenProject(string folder, bool recover = false, bool fromCommandLine = false, bool demoData = false)
        {
            // Busy state is set on the calling thread before the background work starts, which
            // disables commands at once.
            BusyIndicationText = _textProvider.GetText(string.Empty, string.Empty, "Loading");
            IsBusy = true;
            var error = string.Empty;
            // The load runs in a background task. Any exception inside is turned into an error
            // message, and UI work is marshalled back at the end. The continuation only logs a
            // task that still faults.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Annotations not attached to a measurement belong to the previous project and
                    // are dropped before loading.
                    _unattachedAnnotationService?.Clear();

                    var prDir = Path.GetDirectoryName(folder);
                    if (!recover)
                    {
                        // The folder of the opened file is remembered as the last project folder,
                        // except for shared projects and demo data.
                        if (!(BrowserHelper.IsSharedProject(folder) || demoData))
                            _programSettings.ProjectFolder = prDir;
                        // A fresh Project is created before extraction, because its settings-file
                        // directory is the extraction target.
                        _projectService.CurrentProject = new Project(_saveAndLoad);

                        ProjectArchiver.ProjectFolder = folder;
                        var projectArchiver = new ProjectArchiver();
                        // From the command line, extraction runs synchronously on this background
                        // thread. Otherwise extraction runs in another task while the progress
                        // dialog is shown, and that task closes the dialog when extraction
                        // returns. In both cases IsBusy receives the extraction result.
                        if (fromCommandLine)
                        {
                            IsBusy = projectArchiver.ExtractWithPassword(_textProvider, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), Path.GetFileName(folder));
                        }
                        else
                        {
                            Task.Factory.StartNew(() =>
                            {
                                IsBusy = projectArchiver.ExtractWithPassword(_textProvider, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), Path.GetFileName(folder));
                                _progressService.Close();
                            });
                            _progressService.ShowProgressDialog(ProgressDialogType.Load,
                                BrowserHelper.IsSharedProject(folder) || demoData ? "" : Path.GetFileName(folder) ?? "");
                        }

                        // A false extraction result leaves the lambda here. No error box is shown,
                        // the grid is not refreshed and IsBusy is already false.
                        if (!IsBusy)
                            return;


                        _projectService.CurrentProject.Active = true;
                        _projectService.CurrentProject.Load();
                        if(!demoData)
                            _projectService.AddToRecentList(folder);
                        // The new project folder gets this process's marker so other instances do
                        // not offer it for recovery.
                        SetProcessID();
                    }
                    else
                    {
                        // Recovery loads the crashed project in place from its project file path,
                        // with no extraction and no recent-list entry.
                        _projectService.CurrentProject = new Project(_saveAndLoad, folder);
                        _projectService.CurrentProject.Active = true;
                        _projectService.CurrentProject.Load();
                    }

                    // Error texts are chosen in order: unknown project version first, then an
                    // exception stored by Load. A non-empty error makes the UI step reset to an
                    // empty project.
                    if (_projectService.CurrentProject.ProjectVersionIsUnknown)
                    {
                        error = string.Format(_textProvider.GetText(string.Empty, string.Empty, "UnknownProject"), _textProvider.GetText(string.Empty, string.Empty, IoCProvider.Resolve<IAppDetails>().AppNameTag));
                    }
                    else if (_projectService.CurrentProject.UnexpectedException != null)
                    {
                        error = string.Format(_textProvider.GetText(string.Empty, string.Empty, "UnexpectedExceptionDuringLoad"), _projectService.CurrentProject.UnexpectedException);
                    }
                    else
                    {
                        // Recovered, shared and demo projects clear ProjectArchiver.ProjectFolder.
                        // Regular projects take their name from the file name without extension,
                        // so Site A.np becomes Site A.
                        if ((recover | BrowserHelper.IsSharedProject(folder)) || demoData)
                            ProjectArchiver.ProjectFolder = string.Empty; // this prevents files been rewritten when alter it make it not dirty again
                        else
                            _projectService.CurrentProject.Name = Path.GetFileNameWithoutExtension(folder);


                        ProjectName = _projectService.CurrentProject.Name;
                        _unattachedAnnotationService?.Load(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
                        // Recovered, shared and demo projects start dirty, so leaving them prompts
                        // to save. Regular loads start clean.
                        _projectService.CurrentProject.IsDirty = recover || BrowserHelper.IsSharedProject(folder) || demoData;
                    }
                }
                catch
                {
                    // Any exception from the steps above becomes a LoadFailed message naming the
                    // path.
                    error = string.Format(_textProvider.GetText(string.Empty, string.Empty, "LoadFailed"), folder);
                }

                // Everything below touches the grid and bound collections, so it runs on the UI
                // thread.
                InvokeOnMainThread(() =>
                {
                    (ClickOpenCommand as CommandHandler)?.SetCanExecute(true);

                    MainWindow.TheMainWindow.Activate();
                    if (!string.IsNullOrEmpty(error))
                    {
                        // On any error, the view model is reset to a new untitled project before
                        // the message is shown.
                        ClearProject();
                        EnvMessageBox.Show(MainWindow.TheMainWindow, error, _textProvider.GetText(string.Empty, string.Empty, "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        IsBusy = false;
                    }
                    else
                    {
                        // Plot scaling is restored from the project's saved graph data before the
                        // entries are rebuilt.
                        TryUpdatePlots();
                        
                        // The list and selection are rebuilt from scratch for the loaded project.
                        Measurements.Clear();
                        SelectedMeasurements = new List<DataRowView>();
                        foreach (var m in _projectService.CurrentProject.Measurements.OfType<Measurement>())
                        {
                            var l = new MeasurementListEntry
                            {
                                ElapsedTime = TimeSpan.FromSeconds(m.ElapsedTime),
                                MeasurementNumber = m.MeasurementNumber,
                                StartTime = m.StartDateTimeOffset.DateTime,
                                SerialNumber = m.SerialNumber,
                                Measurement = m
                            };
                            Measurements.Add(l);
                            
                            // The table is rebuilt after each added entry, so it always matches
                            // the list at this point.
                            UpdateTable();
                        }

                        // The newest measurement by start time is preselected. If several share
                        // that time, the first matching row in _rowObjects wins.
                        if (Measurements.Any())
                        {
                            var max = Measurements.Max(m => m.StartTime);
                            var key = _rowObjects.FirstOrDefault(x => x.Value.StartTime == max);
                            if (key.Key != null && FindRowView(key.Key) is { } view)
                                SelectedMeasurements = new List<DataRowView> { view };
                        }

                        // A second pass, after a short delay, moves keyboard focus and the current
                        // cell to the newest row once the grid has processed the new items.
                        InvokeOnMainThread(async () =>
                            {
                                if (Measurements.Any())
                                {
                                    await Task.Delay(1);
                                    var max = Measurements.Max(m => m.StartTime);
                                    var key = _rowObjects.FirstOrDefault(x => x.Value.StartTime == max);
                                    if (key.Key != null && FindRowView(key.Key) is { } view)
                                    {
                                        SelectedMeasurements = new List<DataRowView> { view };
                                        // Step1: Find rowIndex
                                        if (view != null)
                                        {
                                            // CurrentCell is set only when the row view is in the
                                            // grid's items and at least one column exists.
                                            int rowIndex = DataGrid.Items.IndexOf(view);

                                            if (rowIndex >= 0 && DataGrid.Columns.Count > 0)
                                            {
                                                DataGrid.CurrentCell = new DataGridCellInfo(view, DataGrid.Columns[0]);
                                            }
                                        }

                                        // Step 4: Focus and apply selection
                                        DataGrid.Focus();

                                        // ScrollIntoView followed by UpdateLayout realizes the
                                        // row, so ContainerFromItem can return its container. A
                                        // row that is still not realized is skipped.
                                        DataGrid.ScrollIntoView(view);
                                        DataGrid.UpdateLayout();

                                        // Select the row
                                        // Let WPF layout updated rows
                                        var row = (DataGridRow)DataGrid.ItemContainerGenerator.ContainerFromItem(view);
                                        if(row != null)
                                            (DataGrid as CoreOfficeDataGrid)?.SetSelectedCell(row);
                                    }
                                }
                            },
                            true);

                        // The select-all button is enabled only when the loaded project has
                        // measurements.
                        SelectClickedEnabled = Measurements.Count > 0;
                        IsBusy = false;

                        // force save if some saved measurement has been updated in some way
                        if(Measurements.Any(m => m.Measurement.CompressionUpdated) && Path.GetExtension(ProjectArchiver.ProjectFolder) == ".np")
                            ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject, _textProvider.GetText(string.Empty, string.Empty, "CoreOfficeFilter"), "*.np", true, _projectService, true, MainWindow.TheMainWindow);
						
                        // Graph colour settings are reinitialized and reloaded after each
                        // successful load, as they are after an import.
                        _graphColorSettings.InitilizeNewGraphSettings();
                        _graphColorSettings.LoadSettings();
                    }
                });
            }).ContinueWith(task =>
            {
                // Reached only when something escapes the inner try, for example from the UI step.
                // The failure is logged with the full exception text.
                if (task.IsFaulted)
                {
                    IoCProvider.Resolve<ILogger>().LogError("MainWindowViewModel: OpenProject failed with message ex: {0}", task.Exception?.ToString());
                }
            });
        }

        /// <summary>
        /// Without saved graph data, both plots use automatic scaling with defaults of 20 to 120 dB
        /// for the profile and -20 to 120 dB for the spectrum. With data, each value is read by
        /// name, and a missing or unparsable entry falls back to the same defaults.
        /// </summary>
        private void TryUpdatePlots()
        {
            if (_plotService == null)
                return;

            var loadedData = _saveAndLoad.LoadGraphData(_projectService.CurrentProject);

            // If there is no value to load, manual mode, we want the Profile scale to start at 20 dB, this is the standard scale setting for a new project
			if (loadedData == null)
            {
                // The flag is false here, meaning automatic scaling. The limits are what manual
                // mode would start from.
                _plotService.UpdateProfileScalingSettings(false, 20d, 120d);
                _plotService.UpdateSpectrumScalingSettings(false, -20d, 120d);
            }
            else
            {
                // Manual mode is on only when the stored text parses as a bool and is true, such
                // as True or true.
                var profileManual = bool.TryParse(loadedData.FirstOrDefault(p => p.Name == "ProfileManualScale")?.Value, out var manScale)
                                    && manScale;
                // Numbers are parsed with the invariant culture. For example, 95.5 gives 95.5, and
                // a missing entry gives 120.
                var profileManualMaximum = double.TryParse(loadedData.FirstOrDefault(p => p.Name == "ProfileDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var manParsedDBMax)
                    ? manParsedDBMax
                    : 120d;
                var profileManualMinimum = double.TryParse(loadedData.FirstOrDefault(p => p.Name == "ProfileDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var manParsedDBMin)
                    ? manParsedDBMin
                    : 20d;
                var spectrumManual = bool.TryParse(loadedData.FirstOrDefault(p => p.Name == "SpectrumManualScale")?.Value, out manScale)
                                     && manScale;
                var spectrumMaximum = double.TryParse(loadedData.FirstOrDefault(p => p.Name == "SpectrumDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out manParsedDBMax)
                    ? manParsedDBMax
                    : 120d;
                var spectrumMinimum = double.TryParse(loadedData.FirstOrDefault(p => p.Name == "SpectrumDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out manParsedDBMin)
                    ? manParsedDBMin
                    : -20d;

                _plotService.UpdateProfileScalingSettings(profileManual, profileManualMinimum, profileManualMaximum);
                _plotService.UpdateSpectrumScalingSettings(spectrumManual, spectrumMinimum, spectrumMaximum);
            }
        }

        /// <summary>
        /// Adds entries only for project measurements not yet listed, comparing by Measurement
        /// reference. Nothing is removed, and existing entries keep their identity, so selections
        /// captured as entries stay valid across the rebuild.
        /// </summary>
        private void PopulateMeasurementsToTable()
        {
            if (Measurements == null)
                return;

            var add = new List<MeasurementListEntry>();
            // New entries copy the display fields from the measurement, with elapsed seconds
            // converted to a TimeSpan.
            foreach (var meas in _projectService.CurrentProject.Measurements.OfType<Measurement>())
                if (!Measurements.Any(x => x.Measurement == meas))
                    add.Add(new MeasurementListEntry
                    {
                        ElapsedTime = TimeSpan.FromSeconds(meas.ElapsedTime),
                        MeasurementNumber = meas.MeasurementNumber,
                        StartTime = meas.StartDateTimeOffset.DateTime,
                        SerialNumber = meas.SerialNumber,
                        Measurement = meas
                    });
            Measurements.AddRange(add);
            UpdateTable();
            
            SelectClickedEnabled = Measurements.Count > 0;
        }

        /// <summary>
        /// The selection is captured as entries before the rebuild, because the rebuild invalidates
        /// row views. If nothing was selected, the first entry is chosen. Grid and view-model
        /// selection are then set with SelectionChanged suppressed, and SelectionChanged runs once
        /// at the end. SelectedMeasurements must be non-null and hold only DataRowView items.
        /// </summary>
        private void PopulateMeasurements()
        {
            var selected = new List<MeasurementListEntry>();

            foreach (DataRowView v in SelectedMeasurements)
                selected.Add(FindMeasurement(v));

            PopulateMeasurementsToTable();

            // A project with measurements always ends up with at least one row selected.
            if (selected.Count == 0)
                if (Measurements.Count > 0)
                    selected.Add(Measurements.First());

            // Re-entrant selection changes from the grid are ignored while both selection lists
            // are replaced.
            _ignoreSelectionChanged = true;
            SelectedMeasurements.Clear();
            DataGrid.SelectedItems.Clear();
            foreach (var f in selected)
            {
                DataGrid.SelectedItems.Add(FindRowView(f));
                SelectedMeasurements.Add(FindRowView(f));
            }

            _ignoreSelectionChanged = false;
            SelectionChanged();
        }

        /// <summary>
        /// Gets the click report command. 
        /// </summary>
        public ICommand ClickReportCommand
        {
            get
            {
                // The busy check stops a report from starting while a load, save or import is
                // running.
                return _clickReportCommand ?? (_clickReportCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;
                    ExportReport();
                }, true));
            }
        }

        /// <summary> Generates a report </summary>
        private void ExportReport()
        {
            // The command disables itself while the dialog and report generation run. It is
            // re-enabled on the empty-project path and at the end, including after a cancelled
            // dialog.
            if (ClickReportCommand is CommandHandler commandHandler) commandHandler.SetCanExecute(false);
            if (_projectService.CurrentProject.Measurements.Count() == 0)
            {
                if (ClickReportCommand is CommandHandler commandHandler1) commandHandler1.SetCanExecute(true);
                EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText(string.Empty, string.Empty, "OpenProject"), _textProvider.GetText(string.Empty, string.Empty, "NoProject"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                return;
            }

            // The last report folder is used when set, otherwise the project folder. A folder that
            // no longer exists falls back to the dialog's default.
            var initialDirFolder = string.IsNullOrEmpty(_programSettings.ExportReportFolder) ? _programSettings.ProjectFolder : _programSettings.ExportReportFolder;
            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                InitialDirectory = Directory.Exists(initialDirFolder) ? initialDirFolder : null,
                DefaultExt = "*.docx",
                FileName = (_projectService.CurrentProject.Name ?? ""),
                Filter = _textProvider.GetText(string.Empty, string.Empty, "WordDocumentFilter"),
                OverwritePrompt = true
            };
            // The main window is disabled around the modal WinForms dialog so the WPF window takes
            // no input meanwhile.
            MainWindow.TheMainWindow.IsEnabled = false;
            var dialogResult = dlg.ShowDialog(VisualHelpers.GetIWin32Window(MainWindow.TheMainWindow));
            MainWindow.TheMainWindow.IsEnabled = true;
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                _programSettings.ExportReportFolder = Path.GetDirectoryName(dlg.FileName);
                List<(string header, string img, string table)> dataSource = new List<(string header, string img, string table)> ();
                try
                {
                    // The report theme is applied only while images are exported and reset
                    // afterwards, also on failure, so the on-screen plots return to normal.
                    MeasurementViewModel.ApplyReportPreviewTheme(true);
                    // Each section is a header, image path and table tuple. The profile section
                    // stays empty, and the order passed on is measurement, spectrum, profile.
                    var measurement = ("", "", "");
                    var profile = ("", "", "");
                    var spectrum = ("", "", "");

                    // Table and profile graph are independent toggles. Either one sets the
                    // measurement header, the table fills the third element and the graph the
                    // second.
                    if (MeasurementViewModel.MainTableToggleButton)
                    {
                        measurement.Item3 = MeasurementViewModel.GetTable();
                        measurement.Item1 = GetText("MeasurementFull");
                    }
                        
                    if (MeasurementViewModel.MainProfileToggleButton)
                    {
                        // Vector images are exported at a fixed 574 by 405 size and written to
                        // temporary files for the report builder.
                        var svg = (MeasurementViewModel.MainProfileViewModel as LabeledProfileViewModel)?.ExportSvgPlotModel(574, 405);
                        var VectorPath = SaveTemporarySvgImage(svg);
                        measurement.Item1 = GetText("MeasurementFull");
                        measurement.Item2 = VectorPath;
                    }

                    if (MeasurementViewModel.MainSpectrumToggleButton)
                    {
                        string table = string.Empty; 
                        if (SpectrumGroupViewModel.TableToggled)
                            table = SpectrumGroupViewModel.SpectrumTableViewModel.GetTable();

                        var svg = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportSvgPlotModel(574, 405);
                        var VectorPath = SaveTemporarySvgImage(svg);
                        spectrum = (GetText("Spectrum"), VectorPath, table);
                    }

                    
                    dataSource = new List<(string header, string img, string table)>
                    {
                        measurement,
                        spectrum,
                        profile
                    };

                    // The template beside the executable is copied over the chosen file, replacing
                    // any existing file, and is then filled in place.
                    string sourceReportTemplateFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"ReportTemplates\ReportTemplateSvg.docx");
                    File.Copy(sourceReportTemplateFilePath, dlg.FileName, true);

                    DORRIBEX.Shared.WPF.Models.WordExport.CreateReport(dataSource, dlg.FileName, _projectService.CurrentProject, _textProvider);

                    Process.Start("explorer.exe", " /select," + "\"" + dlg.FileName + "\"");

                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user rather than rethrown. The finally block always
                    // restores the cursor.
                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                    EnvMessageBox.Show(MainWindow.TheMainWindow, ex.Message, _textProvider.GetText(string.Empty, string.Empty, "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
            if (ClickReportCommand is CommandHandler commandHandler2) commandHandler2.SetCanExecute(true);
        }

        private void UpdatePreview()
        {
            // Without measurements, the preview is just cleared. Otherwise images and tables are
            // built as in ExportReport, and a background report task renders them.
            if (_projectService.CurrentProject.Measurements.Count() > 0)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The project name is captured before the task starts and handed to it with the
                // project.
                var preTaskProjectName = _projectService.CurrentProject.Name;


                List<(string header, string img, string table)> dataSource = new List<(string header, string img, string table)>();
                try
                {
                    MeasurementViewModel.ApplyReportPreviewTheme(true);
                    var measurement = ("", "", "");
                    var profile = ("", "", "");
                    var spectrum = ("", "", "");

                    if (MeasurementViewModel.MainTableToggleButton)
                    {
                        measurement.Item3 = MeasurementViewModel.GetTable();
                        measurement.Item1 = GetText("MeasurementFull");
                    }
                        
                    if (MeasurementViewModel.MainProfileToggleButton)
                    {
                        string imagePath = "";
                        // Interop rendering takes SVG images and the other mode takes PNG images,
                        // for both profile and spectrum.
                        if (ReportViewModel.UseWordInterop)
                        {
                            var svg = (MeasurementViewModel.MainProfileViewModel as LabeledProfileViewModel)?.ExportSvgPlotModel(574, 405);
                            imagePath = SaveTemporarySvgImage(svg!);
                        }
                        else
                        {
                            var img = MeasurementViewModel.MainProfileViewModel.ExportPlotModel(574, 405);
                            imagePath = SaveTemporaryPngImage(img);
                        }
                        measurement.Item1 = GetText("MeasurementFull");
                        measurement.Item2 = imagePath;
                    }
                        
                    if (MeasurementViewModel.MainSpectrumToggleButton)
                    {
                        string table = string.Empty; 
                        if (SpectrumGroupViewModel.TableToggled)
                        {
                            table = SpectrumGroupViewModel.SpectrumTableViewModel.GetTable();
                        }

                        var imagePath = "";

                        if (ReportViewModel.UseWordInterop)
                        {
                            var svg = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportSvgPlotModel(574, 405);
                            imagePath = SaveTemporarySvgImage(svg);
                        }
                        else
                        {
                            var img = SpectrumGroupViewModel.SpectrumGraphViewModel.ExportPlotModel(574, 405);
                            imagePath = SaveTemporaryPngImage(img);
                        }
                        spectrum = (GetText("Spectrum"), imagePath, table); 
                    }
                       
                    dataSource = new List<(string header, string img, string table)>
                    {
                        measurement,
                        spectrum,
                        profile
                    };

                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                }
                catch (Exception ex)
                {
                    MeasurementViewModel.ApplyReportPreviewTheme(false);
                    EnvMessageBox.Show(MainWindow.TheMainWindow, ex.Message, _textProvider.GetText(string.Empty, string.Empty, "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }

                // Any running report-generation task is canceled first, so only the newest preview
                // keeps rendering. If building the data failed, the new task still starts with the
                // empty list.
                _tasks.Where(x => x.OfficeTask is ReportGeneration && x.Status == OfficeTask.StatusTypes.Running).ToList().ForEach(y => y.OfficeTask.Cancel());
                var task = new ReportGeneration(dataSource, _textProvider, ReportViewModel, _projectService.CurrentProject, preTaskProjectName);
                // The preview task is shown in the task bar with an indeterminate bar and no
                // status icon.
                AddTask(task, true, true);
                // Not awaited. Progress and completion reach the task bar through the entry added
                // above.
                task.ExecuteAsync(null);
            }
            else
            {
                // No measurements means nothing to preview.
                ReportViewModel.ClearView();
            }
        }

        private string SaveTemporaryPngImage(BitmapSource bitmapSource)
        {
            // Each image gets a new GUID name in the temp folder, so concurrent previews do not
            // overwrite each other's files. These files are not deleted here.
            string temppath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
            if (File.Exists(temppath))
            {
                File.Delete(temppath);
            }

            using var fileStream = new FileStream(temppath, FileMode.Create);
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(fileStream);

            return temppath;
        }

        private string SaveTemporarySvgImage(string svg)
        {
            string temppath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".svg");
            if (File.Exists(temppath))
            {
                File.Delete(temppath);
            }

            // A null SVG is written as an empty file. The text is written as UTF-8 bytes.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(svg ?? ""));
            using var fileStream = new FileStream(temppath, FileMode.Create);
            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(fileStream);

            return temppath;
        }

        private string TempFileFullPath(string fileName)
        {
            var projectDirectory = Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile);
            var cacheDirectory = Path.Combine(projectDirectory, "cache");
            Directory.CreateDirectory(cacheDirectory);

            fileName += ".docx";

            return Path.Combine(cacheDirectory, fileName);
        }

        /// <summary> Command to open a project </summary>
        public ICommand ClickOpenCommand
        {
            get
            {
                // Opening is refused while busy. If the user cancels the unsaved-changes prompt,
                // only the preview styling is restored.
                return _clickOpenCommand ?? (_clickOpenCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;
                    // The activation handler is called directly on both paths, because the prompt
                    // and the dialog may have dimmed the preview.
                    if (!HandleUnsavedChanges())
                    {
                        TheMainWindow_Activated(this, EventArgs.Empty);
                        return;
                    }
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        InitialDirectory = Directory.Exists(_programSettings.ProjectFolder)
                                            ? BrowserHelper.EnsureNameIsFolder(_programSettings.ProjectFolder)
                                            : "",
                        Filter = _textProvider.GetText(string.Empty, string.Empty, "CoreOfficeFilter"),
                        DefaultExt = "*.np"
                    };
                    MainWindow.TheMainWindow.IsEnabled = false;
                    var dialogResult = dlg.ShowDialog();
                    MainWindow.TheMainWindow.IsEnabled = true;
                    if (dialogResult == true)
                        OpenProject(dlg.FileName);
                    // Runs whether or not a file was chosen, after the window has been re-enabled.
                    TheMainWindow_Activated(this, EventArgs.Empty);
                }, true));
            }
        }

        private void SourceFileDialogHelpRequest(object sender, EventArgs e)
        {
            _helpService.ShowHelp();
        }
        /// <summary>
        /// Gets the command to save the current project. 
        /// </summary>
        public ICommand ClickSaveCommand
        {
            get
            {
                // The project saves its own state first. The save-and-load service then writes the
                // project file, refused while busy.
                return _clickSaveCommand ?? (_clickSaveCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;
                    _projectService.CurrentProject.Save();
                    ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject, _textProvider.GetText(string.Empty, string.Empty, "CoreOfficeFilter"), "*.np", false, _projectService, true, MainWindow.TheMainWindow);
                }, true));
            }
        }

        /// <summary>
        /// Clears the viewmodel
        /// </summary>
        private void ClearProject()
        {
            // Resets to a new untitled, active project that is saved at once but marked clean, so
            // leaving it does not prompt. Setting IsEmpty also clears the tab selection.
            _unattachedAnnotationService?.Clear();
            Measurements.Clear();
            UpdateTable();
            var name = _textProvider.GetText(string.Empty, string.Empty, "Untitled");
            _projectService.CurrentProject = new Project(_saveAndLoad)
            {
                Name = name,
                Active = true
            };
            ProjectName = _projectService.CurrentProject.Name;
            // Saving creates the new project's files, and clearing IsDirty afterwards keeps this
            // empty project from counting as changed.
            _projectService.CurrentProject.Save();
            _projectService.CurrentProject.IsDirty = false;
            ProjectArchiver.ProjectFolder = string.Empty;
            // IsEmpty set to true moves the taskbar to -1, so no tab content is shown for the
            // empty project.
            IsEmpty = true;
        }

        private void SetProcessID()
        {
            // Marks the current project folder as owned by this process. Other processes' markers
            // in that folder are deleted, with failures ignored, and this process's marker is
            // created if missing. For example, process 4312 keeps ProcessID4312.dat and removes a
            // ProcessID880.dat left behind.
            var projectDirectory = Path.GetDirectoryName(_projectService?.CurrentProject?.SettingsFile);
            var processIDFileName = Path.Combine(projectDirectory, $"ProcessID{Process.GetCurrentProcess().Id}.dat");
            if (!string.IsNullOrEmpty(projectDirectory) && Directory.Exists(projectDirectory))
            {
                // Only names matching ProcessID*.dat are touched. Other project files are left
                // alone.
                var allProcessFilesInDir = Directory.GetFiles(projectDirectory, "ProcessID*.dat");
                foreach (var processFile in allProcessFilesInDir)
                {
                    if (processFile == processIDFileName)
                        continue;

                    try
                    {
                        File.Delete(processFile);
                    }
                    catch
                    {
                    }
                }

                // An existing marker for this process is kept as is.
                if (!File.Exists(processIDFileName))
                    File.Create(processIDFileName);
            }
        }

        /// <summary>
        /// Gets the command to create a new project. 
        /// </summary>
        public ICommand ClickCreateNewCommand
        {
            get
            {
                // The command disables itself while the unsaved-changes prompt is open, so a
                // second click cannot start another prompt. It re-enables itself on both outcomes.
                return _clickCreateNewCommand ?? (_clickCreateNewCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;
                    if (ClickCreateNewCommand is CommandHandler clickNewCommandHandler) clickNewCommandHandler.SetCanExecute(false);
                    if (!HandleUnsavedChanges())
                    {
                        if (ClickCreateNewCommand is CommandHandler clickNewCommandHandler1) clickNewCommandHandler1.SetCanExecute(true);
                        return;
                    }

                    ClearProject();
                    if (ClickCreateNewCommand is CommandHandler clickNewCommandHandler2) clickNewCommandHandler2.SetCanExecute(true);
                }, true));
            }
        }

        /// <summary>
        /// Gets the command to save the current project. 
        /// </summary>
        public ICommand ClickSaveAsCommand
        {
            get
            {
                return _clickSaveAsCommand ?? (_clickSaveAsCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;
                    ((SaveAndLoadSLM)_saveAndLoad).SaveAs(_projectService.CurrentProject, _textProvider.GetText(string.Empty, string.Empty, "CoreOfficeFilter"), "*.np", _projectService, MainWindow.TheMainWindow);
                }, true));
            }
        }

        /// <summary>
        /// Gets the import command.
        /// </summary>
        public ICommand ClickImportCommand
        {
            get
            {
                // Opens the instrument-selection dialog and wires the import events before showing
                // it modally. The command is disabled only while this wiring runs. Import progress
                // flows through the import view model's events: started, progress, finished or
                // canceled, plus a task cancel from the task bar.
                return _clickImportCommand ?? (_clickImportCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;


                    if (ClickImportCommand is CommandHandler importCommandHandler) importCommandHandler.SetCanExecute(false);

                    var selectInstrumentWindow = new SelectInstrumentView
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = MainWindow.TheMainWindow,
                        ShowInTaskbar = false
                    };

                    // Interactions raised by the selection view model are forwarded to the import
                    // command and the import help command.
                    selectInstrumentWindow.ViewModel.ImportCommandsInteraction.WeakSubscribe(
                        (e, s) =>
                        {
                            selectInstrumentWindow.ImportViewmodel?.ImportCommand?.Execute(null);
                        });

                    selectInstrumentWindow.ViewModel.HelpCommandsInteraction.WeakSubscribe(
                        (e, s) =>
                        {
                            ImportHelpCommand?.Execute(null);
                        });

                    // The command is re-enabled before the dialog opens, so it is disabled only
                    // during setup.
                    if (ClickImportCommand is CommandHandler ImportCommandHandler) ImportCommandHandler.SetCanExecute(true);

                    // The task is created before the dialog opens, so the StartedImporting handler
                    // can add it to the task bar.
                    var task = new MeasurementImportTask(selectInstrumentWindow.ImportViewmodel);
                    // Cancelling from the task bar ends the import state and still adds whatever
                    // measurements arrived so far.
                    task.TaskCanceled += (sender, args) =>
                    {
                        _importing = false;
                        IsBusy = false;
                        PopulateMeasurements();
                    };

                    // Measurements already imported are added as they arrive. SelectionChanged
                    // stays suppressed by _importing.
                    selectInstrumentWindow.ImportViewmodel.ProgressImporting += (sender, args) =>
                    {
                        PopulateMeasurements();
                    };
                    // Starting an import closes the selection dialog and shows busy state with an
                    // empty busy text. From here on, progress is followed through the task bar.
                    selectInstrumentWindow.ImportViewmodel.StartedImporting += (sender, args) =>
                    {
                        _importing = true;
                        BusyIndicationText = string.Empty;
                        IsBusy = true;
                        AddTask(task);

                        selectInstrumentWindow.Close();
                    };
                    // After the import, flags are cleared before PopulateMeasurements, so its
                    // final SelectionChanged reaches the project service. Graph colours are then
                    // reloaded, as after opening a project.
                    selectInstrumentWindow.ImportViewmodel.FinishedImporting += (sender, args) =>
                    {
                        _importing = false;
                        IsBusy = false;
                        PopulateMeasurements();
                        selectInstrumentWindow.Close();
                        _graphColorSettings.InitilizeNewGraphSettings();
                        _graphColorSettings.LoadSettings();
                        // When exactly one row is selected, it gets the same current-cell, focus
                        // and scroll handling as after opening a project.
                        InvokeOnMainThread(async () =>
                            {
                                if (SelectedMeasurements != null && SelectedMeasurements.Count == 1)
                                {
                                    await Task.Delay(1);
                                    var rowView = SelectedMeasurements[0];
                                    if (rowView != null)
                                    {
                                        int rowIndex = DataGrid.Items.IndexOf(rowView);

                                        if (rowIndex >= 0 && DataGrid.Columns.Count > 0)
                                        {
                                            DataGrid.CurrentCell = new DataGridCellInfo(rowView, DataGrid.Columns[0]);
                                        }
                                    }

                                    // Step 4: Focus and apply selection
                                    DataGrid.Focus();

                                    DataGrid.ScrollIntoView(rowView);
                                    DataGrid.UpdateLayout();

                                    // Let WPF layout updated rows
                                    var row = (DataGridRow)DataGrid.ItemContainerGenerator.ContainerFromItem(rowView);
                                    if (row != null)
                                        (DataGrid as CoreOfficeDataGrid)?.SetSelectedCell(row);
                                }
                            },
                            true);
                    };
                    // A canceled import only clears the flags and closes the dialog. Unlike a task
                    // cancel, it does not repopulate.
                    selectInstrumentWindow.ImportViewmodel.CanceledImporting += (sender, args) =>
                    {
                        _importing = false;
                        IsBusy = false;
                        selectInstrumentWindow.Close();
                    };
                    // The selection view model is told while measurements are being deleted.
                    selectInstrumentWindow.ImportViewmodel.StartedDeleting += (sender, args) =>
                    {
                        selectInstrumentWindow.ViewModel.DeletingMeasurements = true;
                    };
                    selectInstrumentWindow.ImportViewmodel.FinishedDeleting += (s, e) =>
                    {
                        selectInstrumentWindow.ViewModel.DeletingMeasurements = false;
                    };
                    selectInstrumentWindow.ShowDialog();
                }, true));
            }
        }

        /// <summary>
        /// Gets the export command.
        /// </summary>
        public ICommand ClickExportCommand
        {
            get
            {
                // Exports the project's selected measurements in the grid's current sort order.
                // The sort string of the view, such as StartTime DESC, names the column and
                // direction. The command disables itself for the duration, and its initial
                // availability is ButtonsEnabled at the moment the getter first runs.
                return _clickExportCommand ?? (_clickExportCommand = new CommandHandler(() =>
                {
                    if (ClickExportCommand is CommandHandler exportCommandHandler) exportCommandHandler.SetCanExecute(false);

                    if (_projectService.SelectedMeasurements.Count() == 0)
                    {
                        if (ClickExportCommand is CommandHandler exportCommandHandler1) exportCommandHandler1.SetCanExecute(true);
                        EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText(string.Empty, string.Empty, "NoSelectedMeasurements"), _textProvider.GetText(string.Empty, string.Empty, "Warning"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        return;
                    }

                    // The sort text is split on spaces and brackets. For example, StartTime DESC
                    // gives two parts and means descending, while [Name] gives one part and means
                    // ascending.
                    var sortField = MeasurementData.Sort.Split(new[] {' ', '[', ']'}, StringSplitOptions.RemoveEmptyEntries);
                    var sort = new SortDescription(sortField[0],
                        sortField.Length < 2 || sortField[1] == "ASC"
                            ? ListSortDirection.Ascending
                            : ListSortDirection.Descending);
                    // The column name is mapped to a Measurement property, whose value orders the
                    // copied list.
                    var property = GeneralHelper.ToMeasurementProperty(sort.PropertyName);
                    var plotsCopy = sort.Direction == ListSortDirection.Ascending
                                        ? new List<Measurement>(_projectService.SelectedMeasurements.OrderBy(m => property.GetValue(m)))
                                        : new List<Measurement>(_projectService.SelectedMeasurements.OrderByDescending(m => property.GetValue(m)));

                    var exportViewModel = new ExportViewModel(_textProvider, plotsCopy, _projectName, _helpService, _appDetails, _programSettings);
                    exportViewModel.ShowStatisticalLoggingData = true;
                    var exportView = new ExportView(exportViewModel)
                    {
                        Owner = MainWindow.TheMainWindow,
                        ShowInTaskbar = false
                    };

                    // Settings are written only when the dialog returns true. The export itself
                    // runs as the dialog's office task, added to the task bar.
                    if (exportView.ShowDialog() == true)
                    {
                        AddTask(exportViewModel.OfficeTask);
                        _programSettings.ExportType = exportViewModel.ExportType;
                        _programSettings.ExcelFormat = exportViewModel.GetExcelFormat();
                        _programSettings.ExcelMasterFile = Path.Combine(exportViewModel.MasterFolder, exportViewModel.MasterFileName);
                        _programSettings.ExportFolder = exportViewModel.ExportFolder;
                        // One post-action flag is stored under either the spreadsheet setting or
                        // the file-explorer setting, depending on the chosen export type.
                        if (exportViewModel.ExportType == ExportType.Excel)
                            _programSettings.OpenExcelAfterExport = exportViewModel.PerformPostAction;
                        else
                            _programSettings.OpenFileExplorerAfterExport = exportViewModel.PerformPostAction;

                        _programSettings.UseExcelMasterFile = exportViewModel.UseMasterFile;
                        
                        _programSettings.UseInvariantExportLanguage = exportViewModel.UseInvariantExportLanguage;
                        _programSettings.ExportFastLoggingData = exportViewModel.ExportFastLoggingData;
                        _programSettings.ShowExportOfRawStatisticsOption = exportViewModel.ExportStatisticalLoggingData;
                        _programSettings.ExportAnnotationsAndSignalRecordings = exportViewModel.ExportAnnotationsAndSignalRecordings;
						_programSettings.ExportConvertToWav = exportViewModel.ExportConvertToWav;
						_programSettings.ExportMergeAudioFiles = exportViewModel.ExportMergeAudioFiles;

                        _programSettings.Save();
                    }

                    if (ClickExportCommand is CommandHandler exportCommandHandler2) exportCommandHandler2.SetCanExecute(true);
                }, ButtonsEnabled));
            }
        }

        /// <summary>
        /// Gets the transfer command
        /// </summary>
        public ICommand ClickTransferCommand
        {
            get
            {
                // Sharing is refused while busy or when policy forbids it. The command is disabled
                // while the transfer dialog is open and re-enabled as soon as it closes.
                return _clickTransferCommand ?? (_clickTransferCommand = new CommandHandler(() =>
                {
                    if (IsBusy || !ItPolicies.IsDataSharingAllowed)
                        return;

                    if (ClickTransferCommand is CommandHandler transferCommandHandler)
                        transferCommandHandler.SetCanExecute(false);

                    var view = new ProjectTransferView(MainWindow.TheMainWindow);

                    var res = view.ShowDialog();
                    if (ClickTransferCommand is CommandHandler transferCommandHandler1) transferCommandHandler1.SetCanExecute(true);
                    if (res != null && res == true)
                    {
                        var password = view.ViewModel.NewPassword;
                        // Passwords containing a double quote have each space replaced by !$! and
                        // each quote by !%!. For example, my "pw" becomes my!$!!%!pw!%!. Passwords
                        // without a quote pass unchanged, spaces included.
                        if(!string.IsNullOrEmpty(password) && password.Contains("\""))
                        {
                            password = password.Replace(" ", "!$!");
                            password = password.Replace("\"", "!%!");
                        }
                        // SendProject runs asynchronously and reports through its own task-bar
                        // entry.
                        SendProject(_projectService.CurrentProject.Name, password);
                    }
                }, ItPolicies.IsDataSharingAllowed));
            }
        }

        /// <summary>
        /// Gets the help command of the import popup
        /// </summary>

        public ICommand ImportHelpCommand
        {
            get => _importHelpCommand ?? (_importHelpCommand = new CommandHandler(() =>
                   {
                       _helpService.ShowHelp(HelpIdEnums.NP_import_dialog);
                   }, true));
        }

        /// <summary>
        /// Gets the help command.
        /// </summary>
        public ICommand ClickHelpCommand
        {
            get => _clickHelpCommand ?? (_clickHelpCommand = new CommandHandler(() =>
            {
                // With measurements, the help topic follows the selected tab, and -1 or any other
                // index gives the project browser. An empty project always gives the
                // project-browser topic.
                var id = _projectService.CurrentProject.Measurements.Any()
                              ? TaskbarSelectedIndex switch
                              {
                                  0 => HelpIdEnums.NP_measurement_tab,
                                  1 => HelpIdEnums.NP_map_tab,
                                  2 => HelpIdEnums.NP_gallery_tab,
                                  3 => HelpIdEnums.NP_report_preview,
                                  _ => HelpIdEnums.NP_project_browser,
                              }
                              : HelpIdEnums.NP_project_browser;
                _helpService.ShowHelp(id);
            }, true));
        }

        /// <summary>
        /// Gets the space command.
        /// </summary>
        public ICommand ClickSpaceCommand
        {
            // Plays or stops audio of the main profile, passing its plot view to the audio
            // player's command.
            get => _clickSpaceCommand ?? (_clickSpaceCommand = new CommandHandler(() =>
            {
                MeasurementViewModel.MainProfileViewModel.ProfileAudioPlayer.PlayStopSoundCommand.Execute(MeasurementViewModel.MainProfileViewModel.MainProfilePlotModel.PlotView);
            }, true));
        }

        public bool BarMode
        {
            get => _barMode;
            set => SetProperty(ref _barMode, value);
        }
        /// <summary>
        /// A non-zero progress gives the task area a white background, and zero makes it
        /// transparent again.
        /// </summary>
        public int OverallProgress
        {
            get => _overallProgress;
            set
            {
                SetProperty(ref _overallProgress, value);
                TaskProgressBackground = value != 0 ? Brushes.White: Brushes.Transparent;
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

        public ICommand CurrentTaskIconClicked
        {
            get
            {
                // Only the newest task, at index 0, can be canceled from the icon, and only while
                // it is running.
                return _currentTaskIconClicked ?? (_currentTaskIconClicked = new CommandHandler(() =>
                {
                    if (_tasks.Count > 0 && _tasks[0].Status == OfficeTask.StatusTypes.Running)
                        _tasks[0].OfficeTask.Cancel();
                }, true));
            }
        }

        /// <summary>
        /// Newest tasks go to the front, and the task bar shows whichever task is at index 0. An
        /// indeterminate task shows a moving bar. Hiding the icon clears the entry's status image
        /// before it is copied to the bar.
        /// </summary>
        private void AddTask(OfficeTask task, bool indeterminate = false, bool hideIcon = false)
        {
            var newTaskEntry = new TaskListEntry(task);
            newTaskEntry.BarMode = indeterminate;
            newTaskEntry.PropertyChanged += TaskEntry_PropertyChanged;
            if (hideIcon)
            {
                newTaskEntry.StatusImage = null;
            }
            // Inserting at index 0 makes the new task the one shown, even when an older task is
            // still running.
            _tasks.Insert(0, newTaskEntry);
            OverallProgress = newTaskEntry.Progress;
            CurrentTaskTitle = newTaskEntry.Name;
            BarMode = indeterminate;
            CurrentTaskStatusImage = newTaskEntry.StatusImage;
        }

        /// <summary>
        /// Only changes from the front task update the task bar. Finished tasks, whether success or
        /// failure, are unsubscribed and removed, and the next running task, if any, takes over the
        /// bar. The short delays let the UI render each change.
        /// </summary>
        private async void TaskEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is TaskListEntry taskEntry)) return;

            switch (e.PropertyName)
            {
                case "Name":
                    // Property was changed by task itself. Updates the progress bar information
                    if (taskEntry == _tasks[0])
                    {
                        // A task reaching 100 percent clears the title instead of showing its
                        // final name.
                        CurrentTaskTitle = taskEntry.Progress >= 100 ? string.Empty : taskEntry.Name;
                        // Let the UI update
                        await Task.Delay(1).ConfigureAwait(true);
                    }
                    break;
                case "Progress":
                    if (taskEntry == _tasks[0])
                    {
                        // At 100 percent the progress resets to 0, which also makes the background
                        // transparent again.
                        OverallProgress = taskEntry.Progress < 100 ? taskEntry.Progress : 0;
                        CurrentTaskTitle = taskEntry.Progress < 100 ? taskEntry.Name : string.Empty;
                        // Let the UI update
                        await Task.Delay(1).ConfigureAwait(true);
                    }
                    break;
                case "Status":
                    {
                        // Only success and failure end a task. Other status changes keep it in the
                        // list.
                        if (taskEntry.Status is OfficeTask.StatusTypes.Success or OfficeTask.StatusTypes.Failure)
                        {
                            if (taskEntry == _tasks[0])
                            {
                                OverallProgress = 0;
                                CurrentTaskTitle = string.Empty;
                                // Let the UI update
                                await Task.Delay(1).ConfigureAwait(true);
                                BarMode = taskEntry.Status == OfficeTask.StatusTypes.NoIcon;
                            }

                            // Unsubscribing before removal stops later changes from a finished
                            // task from reaching the bar.
                            taskEntry.PropertyChanged -= TaskEntry_PropertyChanged;
                            await RaisePropertyChanged(taskEntry.Status == OfficeTask.StatusTypes.Success ? "TaskOK" : "TaskFailed").ConfigureAwait(true);
                            _tasks.Remove(taskEntry);

                            // The bar moves on to the next task only if that task is still
                            // running. Otherwise it stays cleared.
                            if (_tasks.Count > 0 && _tasks[0].Status == OfficeTask.StatusTypes.Running)
                            {
                                OverallProgress = _tasks[0].Progress;
                                CurrentTaskTitle = _tasks[0].Name;
                                CurrentTaskStatusImage = _tasks[0].StatusImage;
                                BarMode = _tasks[0].Status == OfficeTask.StatusTypes.NoIcon;
                            }
                        }
                    }
                    break;
                case "StatusImage":
                    // On success the icon is cleared. On failure the failure image is shown,
                    // unless the task was canceled.
                    switch (taskEntry.Status)
                    {
                        case OfficeTask.StatusTypes.Success:
                            CurrentTaskStatusImage = null;
                            break;
                        case OfficeTask.StatusTypes.Failure:
                            CurrentTaskStatusImage = taskEntry.OfficeTask.IsCanceled ? null : taskEntry.StatusImage;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Gets the remove measurement command.
        /// </summary>
        public ICommand RemoveMeasurementCommand
        {
            get
            {
                return _removeMeasurementCommand ?? (_removeMeasurementCommand = new CommandHandler(() =>
                {
                    // The confirmation is posted to the dispatcher, so the command returns at
                    // once. The box defaults to No, and the command's initial availability is
                    // ButtonsEnabled when first read.
                    MainWindow.TheMainWindow.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            var result = EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText(string.Empty, string.Empty, "DeleteProjectMeasurements"), _textProvider.GetText(string.Empty, string.Empty, "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);
                            if (result == MessageBoxResult.No)
                                return;
                            // Works on a copy of the project's selection, because
                            // DeleteMeasurements changes that selection.
                            DeleteMeasurements(_projectService.SelectedMeasurements.ToList());
                        }));
                }, ButtonsEnabled));
            }
        }

        /// <summary>
        /// For each measurement with a list entry, the entry is removed, its folder deleted with
        /// all contents and the project marked dirty. Measurements without an entry are skipped for
        /// folder deletion but are still removed from both project lists. The table is rebuilt and
        /// SelectionChanged runs once.
        /// </summary>
        private void DeleteMeasurements(List<Measurement> measurementsToDelete)
        {
            _ignoreSelectionChanged = true;
            foreach (var selectedMeasurement in measurementsToDelete)
            {
                // Remove returns false when no entry matches, since FirstOrDefault yields null.
                if (!Measurements.Remove(Measurements.FirstOrDefault(s => s.Measurement == selectedMeasurement)))
                    continue;

                Directory.Delete(selectedMeasurement.MeasurementFolder, true);
                _projectService.CurrentProject.IsDirty = true;
            }

            // Both project lists drop every given measurement, including those skipped above.
            _projectService.SelectedMeasurements.RemoveItems(measurementsToDelete);
            _projectService.CurrentProject.Measurements.RemoveItems(measurementsToDelete);

            UpdateTable();
            _ignoreSelectionChanged = false;
            SelectionChanged();
        }

        /// <summary>
        /// Gets the selection changed command.
        /// </summary>
        public ICommand SelectionChangedCommand
        {
            get
            {
                return _selectionChangedCommand ?? (_selectionChangedCommand = new CommandHandler(SelectionChanged, true));
            }
        }

        /// <summary>
        /// Pushes the grid selection to the project service and warns about measurements whose
        /// signature check failed. It runs later on the dispatcher and does nothing while selection
        /// handling is suppressed or an import is running.
        /// </summary>
        private void SelectionChanged()
        {
            if (_ignoreSelectionChanged || _importing)
                return;

            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(
                () =>
                {
                    // Nothing is updated when every row is selected and the project service
                    // already holds that many measurements.
                    if (AllSelected && _projectService.SelectedMeasurements.Count == _measurements.Count)
                        return;
                    if (SelectedMeasurements == null)
                        return;

                    // Each selected row view is mapped to its Measurement through _rowObjects.
                    // Items that are not row views, or rows from an older table, are skipped.
                    var collection = new MvxObservableCollection<Measurement>();
                    foreach (var m in SelectedMeasurements)
                    {
                        if (m is DataRowView { } value && FindMeasurement(value)?.Measurement is {} measurement)
                        {
                            collection.Add(measurement);
                        }
                    }
                    _projectService.SelectedMeasurements = collection;

                    if (TaskbarSelectedIndex == 3)
                        UpdatePreview();

                    // Every signature state other than Ok counts as bad here.
                    var listWithBadSignature = _projectService.SelectedMeasurements.Where(m => m.Signature != SignatureCheck.Ok).ToList();
                    if (listWithBadSignature.Count > 0)
                    {
                        var badNames = "";
                        foreach (var meas in listWithBadSignature)
                        {
                            badNames = badNames + (string.IsNullOrEmpty(badNames) ? "" : ", ") +
                                       meas.Name;
                        }

                        // The counts decide the wording. If all bad ones share one category, that
                        // category's text is used. Otherwise a combined text is used. For example,
                        // one missing license and one wrong version gives counts 1, 1, 0 and other
                        // 0, none equal to 2, so the combined text applies.
                        var noLicenseCount = _projectService.SelectedMeasurements.Where(m => m.Signature == SignatureCheck.LicenseMissing).ToList().Count;
                        var wrongVersionCount = _projectService.SelectedMeasurements.Where(m => m.Signature == SignatureCheck.WrongVersion).ToList().Count;
                        var exceptionCount = _projectService.SelectedMeasurements.Where(m => m.Signature == SignatureCheck.UnexpectedException).ToList().Count;
                        var otherCount = listWithBadSignature.Count - noLicenseCount - wrongVersionCount - exceptionCount;
                        string missingError;
                        // The bad measurement names are joined with commas into the chosen text.
                        if (otherCount == listWithBadSignature.Count)
                            missingError = string.Format(_textProvider.GetText(string.Empty, string.Empty, "SignatureError"), badNames);
                        else if (noLicenseCount == listWithBadSignature.Count)
                            missingError = string.Format(_textProvider.GetText(string.Empty, string.Empty, "LicenseMissing"), badNames);
                        else if (wrongVersionCount == listWithBadSignature.Count)
                            missingError = string.Format(_textProvider.GetText(string.Empty, string.Empty, "WrongVersion"), badNames, _textProvider.GetText(string.Empty, string.Empty, IoCProvider.Resolve<IAppDetails>().AppNameTag));
                        else if (exceptionCount == listWithBadSignature.Count)
                        {
                            missingError = string.Format(_textProvider.GetText(string.Empty, string.Empty, "UnexpectedException"), badNames);
                            foreach (var bm in _projectService.SelectedMeasurements.Where(m => m.Signature == SignatureCheck.UnexpectedException))
                            {
                                missingError += "\n\n " + bm.Name + ": "+bm.UnexpectedException.Message;
                            }
                        }
                        else
                            missingError = string.Format(_textProvider.GetText(string.Empty, string.Empty, "LicenseMissingOrSignatureCorrupt"), badNames);

                        // The message box offers a checkbox to delete the bad measurements, and it
                        // is read back through EnvMessageBox.CheckBoxValue.
                        EnvMessageBox.Show(MainWindow.TheMainWindow, missingError,
                            _textProvider.GetText(string.Empty, string.Empty, "Warning"),
                            MessageBoxButton.OK, BKMessageBoxIcons.Warning,
                            MessageBoxResult.No, true,
                            _textProvider.GetText(string.Empty, string.Empty, "DeleteBadMeasurements"));
                        // Deleting goes through DeleteMeasurements with selection handling
                        // suppressed, and the try/finally always clears the flag.
                        if (EnvMessageBox.CheckBoxValue)
                        {
                            _ignoreSelectionChanged = true;
                            try
                            {
                                DeleteMeasurements(listWithBadSignature);
                            }
                            finally
                            {
                                _ignoreSelectionChanged = false;
                            }
                        }
                    }

                }, new object[] { });
        }
        /// <summary>
        /// Without an update URL nothing happens. Release notes and the critical-update flag are
        /// derived from fixed paths under that URL, and the update dialog opens only when an update
        /// is available. Every exception is swallowed, so the update check never stops startup.
        /// </summary>
        private async Task CheckForUpdates()
        {
            var updateUrl = _programSettings.UpdateUrl;

            if (updateUrl is null)
                return;

            try
            {
                var updateInfo = await App.TheApp.CheckForUpdates(updateUrl);
                // The release notes are expected at releasenotes/releasenotes.html under the
                // update URL.
                var notesUrl = new Uri($"{updateUrl}/releasenotes/releasenotes.html");
                ReleaseNoteViewModel.NotesUrl = notesUrl;
                // A criticalupdate.txt file existing under releasenotes marks the update as
                // critical for the dialog.
                var criticalUpdate = await UrlExistenceChecker.FileExistsAsync($"{updateUrl}/releasenotes/criticalupdate.txt");
                if (updateInfo is not null)
                {
                    UpdateViewModel = new UpdateViewModel(_textProvider, updateInfo, updateUrl,
                        UpdateCallback, notesUrl.ToString(), criticalUpdate);
                    _updateDialog = new UpdateDialog
                    {
                        DataContext = UpdateViewModel,
                        Owner = MainWindow.TheMainWindow
                    };
                    _updateDialog.ShowDialog();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Called by the update dialog. On confirmation, it switches the dialog to progress mode,
        /// applies the update and then shows the success view owned by the update dialog. Errors
        /// are logged. Declining closes the dialog.
        /// </summary>
        public async void UpdateCallback(bool ok)
        {
            if (ok)
            {
                var updateUrl = _programSettings.UpdateUrl;

                if (updateUrl is null)
                    return;

                try
                {
                    UpdateViewModel.UpdateText = string.Format(UpdateViewModel.GetText("UpdateToVersion"),
                        UpdateViewModel.UpdateInfo?.TargetFullRelease.Version);
                    UpdateViewModel.UpdateInProgressVisibility = true;
                    UpdateViewModel.UpdateInfoVisibility = false;
                    UpdateViewModel.CriticalUpdate = false;
                    var updateOk = await App.TheApp.ApplyUpdates(updateUrl);

                    if (updateOk)
                    {
                        var viewModel = new UpdateSuccessfulViewModel(_textProvider, UpdateSuccessfulCallback);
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
                    IoCProvider.Resolve<ILogger>().LogError($"Updates: Failed to apply updates: {ex}");
                }
            }
            else
            {
                _updateDialog?.Close();
                _updateDialog = null;
            }
        }

        /// <summary>
        /// Restarting hands over to the app. Otherwise both update windows are closed and
        /// forgotten.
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

        /// <summary>
        /// Gets or sets the select clicked and unselect all command
        /// </summary>
        public ICommand SelectClickedCommand
        {
            get => _selectClickedCommand ?? (_selectClickedCommand = new CommandHandler(SelectUnselectAll, true));
            set => SetProperty(ref _selectClickedCommand, value);
        }

        /// <summary>
        /// Toggles between all rows selected and none. When not everything is selected, every row
        /// view not already selected is added, creating the list if needed. The grid is then
        /// updated through UpdateSelectedItems.
        /// </summary>
        private void SelectUnselectAll()
        {
            if (!AllSelected)
            {
                var dataRowView = null as DataRowView;
                foreach (var dataRow in _dataTable.Rows)
                {
                    if (dataRow is DataRow rowToGrab)
                    {
                        dataRowView = FindRowView(rowToGrab);
                        // Row views come from the current table, so the selection refers to rows
                        // the grid is showing.
                        if (dataRowView is { } rowView && (SelectedMeasurements == null || !SelectedMeasurements.Contains(rowView)))
                        {
                            if (SelectedMeasurements == null)
                                SelectedMeasurements = new List<object>() { rowView };
                            else
                                SelectedMeasurements.Add(rowView);
                        }
                    }
                }
            }
            else
                SelectedMeasurements = new List<DataRowView>();

            UpdateSelectedItems();
        }

        /// <summary>
        /// Copies SelectedMeasurements into the grid's selection with SelectionChanged suppressed,
        /// then runs SelectionChanged once. Wait blocks the caller until the dispatcher has done
        /// this.
        /// </summary>
        private void UpdateSelectedItems()
        {
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    _ignoreSelectionChanged = true;
                    // The items are copied into a separate list before the grid selection is
                    // cleared and refilled.
                    IList selected = new List<DataRowView>();
                    foreach (var m in SelectedMeasurements)
                        selected.Add(m);

                    DataGrid.SelectedItems.Clear();
                    foreach (var m in selected)
                        DataGrid.SelectedItems.Add(m);

                    _ignoreSelectionChanged = false;
                    SelectionChanged();
                }), new object[] { }).Wait();
        }

        /// <summary>
        /// Child view models are created through IoC on first read and then cached.
        /// </summary>
        public ReportViewModel ReportViewModel
        {
            get => _reportViewModel ?? (_reportViewModel = IoCProvider.IoCConstruct<ReportViewModel>());
            set => SetProperty(ref _reportViewModel, value);
        }
        /// <summary>
        /// Creating the maps view model also creates the collected-annotation view model and links
        /// it to the maps. Assigning MapsViewModel through the setter does not create or relink it.
        /// </summary>
        public MapsViewModel MapsViewModel
        {
            get
            {
                if(_mapsViewModel == null)
                {
                    _mapsViewModel = IoCProvider.IoCConstruct<MapsViewModel>();
                    _collectedAnnotationViewModel = IoCProvider.IoCConstruct<CollectedAnnotationViewModel>();
                    _collectedAnnotationViewModel.MapsViewModel = _mapsViewModel;
                    return _mapsViewModel;
                }
                else return _mapsViewModel;
            }
            set => SetProperty(ref _mapsViewModel, value);
        }

        /// <summary>
        /// Gets or sets measurement view model. 
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            // Falls back to the static MeasurementView.MeasurementViewModel without caching it, so
            // each read returns whatever that static holds at the time.
            get => _measurementViewModel ?? MeasurementView.MeasurementViewModel;
            set => SetProperty(ref _measurementViewModel, value);
        }

        public GalleryViewModel GalleryViewModel
        {
            get => _galleryViewModel ?? (_galleryViewModel = IoCProvider.IoCConstruct<GalleryViewModel>());
            set => SetProperty(ref _galleryViewModel, value);
        }

        public NotesViewModel NotesViewModel
        {
            get => _notesViewModel ?? (_notesViewModel = IoCProvider.IoCConstruct<NotesViewModel>());
            set => SetProperty(ref _notesViewModel, value);
        }

        public VoiceMemosViewModel VoiceMemosViewModel
        {
            get => _voiceMemosViewModel ?? (_voiceMemosViewModel = IoCProvider.IoCConstruct<VoiceMemosViewModel>());
            set => SetProperty(ref _voiceMemosViewModel, value);
        }
        /// <summary>
        /// Gets the Spectrum group.
        /// </summary>
        public SpectrumGroupViewModel SpectrumGroupViewModel
        {
            // Taken from MeasurementViewModel on first read and cached afterwards.
            get => _spectrumGroupViewModel ?? (_spectrumGroupViewModel = MeasurementViewModel.SpectrumGroupViewModel);
            set => SetProperty(ref _spectrumGroupViewModel, value);
        }
        /// <summary>
        /// Null until MapsViewModel is first read, because only that getter creates it.
        /// </summary>
        public CollectedAnnotationViewModel CollectedAnnotationViewModel
        {
            get => _collectedAnnotationViewModel;
            set => SetProperty(ref _collectedAnnotationViewModel, value);
        }

        public ReportSettingsViewModel ReportSettingsViewModel
        {
            // Creation goes through the setter so the report-refresh handler is attached. Each
            // assignment attaches the handler to the new instance.
            get => _reportSettingsViewModel ?? (ReportSettingsViewModel = IoCProvider.IoCConstruct<ReportSettingsViewModel>());
            set
            {
                SetProperty(ref _reportSettingsViewModel, value);
                _reportSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
            }
        }

        private UpdateViewModel UpdateViewModel
        {
            get => _updateViewModel ?? (_updateViewModel = IoCProvider.IoCConstruct<UpdateViewModel>());
            set => SetProperty(ref _updateViewModel, value);
        }

        /// <summary>
        /// Fills the datatable.
        /// </summary>
        private void UpdateTable()
        {
            // The current sort is read from the old view before it is replaced, defaulting to
            // newest start time first, and is applied to the new view afterwards.
            string sort = string.IsNullOrEmpty(MeasurementData.Sort) ? "StartTime DESC" : MeasurementData.Sort;
            var currIndex = 0;

            _columnsData.Clear();

            // A new table replaces the old one, so MeasurementData now returns its default view.
            _dataTable = new DataTable();

            _dataTable.Columns.Clear();
            _dataTable.Rows.Clear();
            _rowObjects.Clear();

            MeasurementData.AllowEdit = true;
            // Column order here must match the grid's column order, because AddHeader addresses
            // grid columns by position. NameChanged also reads the name by a fixed column index.
            AddColumn("IsSelected", ref currIndex, typeof(bool));
            AddColumn("SetupMode", ref currIndex, typeof(SetupMode));
            AddColumn("ID", ref currIndex, typeof(string));
            AddColumn("Name", ref currIndex, typeof(string));
            AddColumn("Nickname", ref currIndex, typeof(string));
            AddColumn("StartTime", ref currIndex, typeof(DateTime));
            AddColumn("EndTime", ref currIndex, typeof(DateTime));
            AddColumn("Elapsed", ref currIndex, typeof(string));
            AddColumn("SerialNumber", ref currIndex, typeof(string));

            foreach (var measurement in Measurements)
            {
                var rowData = new object[_columnsData.Count];
                var rowIndex = 0;

                // IsSelected starts false for every row. SyncIsSelectedColumn sets it only when
                // the grid sorts by that column.
                rowData[rowIndex++] = false;
                rowData[rowIndex++] = measurement.Measurement.GetSetupModeFromSetupXml();
                // Two-digit format: 7 becomes 07, while 123 stays 123.
                rowData[rowIndex++] = measurement.MeasurementNumber.ToString("00");
                rowData[rowIndex++] = measurement.Measurement.MeasurementName ?? "";
                rowData[rowIndex++] = $"{measurement.Measurement.InstrumentName}";
                rowData[rowIndex++] = measurement.StartTime;
                rowData[rowIndex++] = measurement.Measurement.EndDateTimeOffset.DateTime;
                // Elapsed time is stored as TimeSpan text, so 90 seconds shows as 00:01:30.
                rowData[rowIndex++] = $"{measurement.ElapsedTime}";
                rowData[rowIndex] = measurement.Measurement.SerialNumber ?? "";

                var row = _dataTable.Rows.Add(rowData);
                _rowObjects.Add(row, measurement);
            }

            // The sort is applied to the new view, and the view's property change makes the grid
            // rebind.
            MeasurementData.Sort = sort;
            RaisePropertyChanged(() => MeasurementData);
            currIndex = 0;
            HiddenTableItems.Clear();
            // The select column gets an empty grid header but a localized menu label.
            AddHeader("IsSelected", GetText("Select"), ref currIndex, sort, "");
            AddHeader("SetupMode", "", ref currIndex, sort);
            AddHeader("ID", GetText("ID"), ref currIndex, sort);
            AddHeader("Name", GetText("Name"), ref currIndex, sort);
            AddHeader("Nickname", GetText("Nickname"), ref currIndex, sort);
            AddHeader("StartTime", GetText("StartTimeHeader"), ref currIndex, sort);
            AddHeader("EndTime", GetText("EndTimeHeader"), ref currIndex, sort);
            AddHeader("Elapsed", GetText("ElapsedHeader"), ref currIndex, sort);
            AddHeader("SerialNumber", GetText("SerialNumber"), ref currIndex, sort);
        }

        /// <summary>
        /// Sets one grid column's menu item, visibility, sort arrow and header, by position.
        /// currIndex advances by one for each call.
        /// </summary>
        private void AddHeader(string name, string localName, ref int currIndex, string sortField,
                               string columnHeader = null)
        {
            // Column 1, the setup-mode column, gets no menu item, and its visibility is never
            // changed here.
            if (currIndex != 1)
            {
                RightClickItemViewModel rightClickMenu = new RightClickItemViewModel
                {
                    Header = localName,
                    Id = name,
                    IsChecked = !_programSettings.HiddenMeasurementTableParameters.Contains(name),
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    IsSetup = false,
                    IsMetadata = false
                };
                rightClickMenu.MenuCheckedChanged += (s, e) => { TableContextMenuItemChanged(s); };
                HiddenTableItems.Add(rightClickMenu);
                DataGrid.Columns[currIndex].Visibility = rightClickMenu.IsChecked
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // A plain substring match. For example, StartTime DESC marks StartTime as descending,
            // and a sort text without DESC marks it ascending.
            if (sortField.Contains(name))
                DataGrid.Columns[currIndex].SortDirection = sortField.Contains("DESC")
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;

            // An explicit header wins over the localized name, even when it is an empty string.
            DataGrid.Columns[currIndex++].Header = columnHeader ?? localName;
        }

        /// <summary>
        /// Keeps the hidden-column list in settings in step with the menu item. A column whose sort
        /// path starts with the item id is shown or hidden. The project is marked dirty.
        /// </summary>
        private void TableContextMenuItemChanged(object sender)
        {
            if (sender is RightClickItemViewModel item)
            {
                if (!item.IsChecked && !_programSettings.HiddenMeasurementTableParameters.Contains(item.Id))
                    _programSettings.HiddenMeasurementTableParameters.Add(item.Id);
                else if (item.IsChecked)
                    _programSettings.HiddenMeasurementTableParameters.Remove(item.Id);

                // A prefix match on the sort member path. The first column whose path starts with
                // the id is changed.
                var column = DataGrid.Columns.FirstOrDefault(c => c.SortMemberPath.ToString().StartsWith(item.Id));
                if (column != null)
                    column.Visibility = _programSettings.HiddenMeasurementTableParameters.Contains(item.Id) ? Visibility.Collapsed : Visibility.Visible;
                _projectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Dots in a column name become commas. The localized name is looked up for the converted
        /// name, and each column gets the next index.
        /// </summary>
        private void AddColumn(string name, ref int currIndex, Type type, bool localizeName = true)
        {
            name = name.Replace(".", ",");
            var localName = localizeName ? _textProvider.GetText(string.Empty, string.Empty, name) : name;
            _columnsData.Add(new ParameterColumnData
            {
                Name = name,
                LocalName = localName,
                Index = currIndex++
            });
            _dataTable.Columns.Add(name, type);
        }

        /// <summary>
        /// Find the DataRow that contain the given measurement.
        /// </summary>
        /// <param name="measurement">The measurement that is contained by one of the DataRow to find.</param>
        /// <returns>Null or the DataRow that contain the given measurement.</returns>
        private DataRowView FindRowView(MeasurementListEntry measurement)
        {
            // Matches by start time and serial number, not by reference. Of two entries sharing
            // both, the first in _rowObjects is returned.
            var key = _rowObjects.FirstOrDefault(x => x.Value.StartTime == measurement.StartTime && x.Value.SerialNumber == measurement.SerialNumber);
            return FindRowView(key.Key);
        }
        /// <summary>
        /// Find the DataRowView that wraps the given DataRow.
        /// </summary>
        /// <param name="dataRow">The DataRow whose view is to be found.</param>
        /// <returns>Null or the DataRowView that wraps the given DataRow.</returns>
        private DataRowView FindRowView(DataRow dataRow)
        {
            if (dataRow is null)
                return null;

            DataRowView returnRow = null;
            // Linear scan of the view in sort order. A row missing from the current view, such as
            // one from an older table, gives null.
            for (int i = 0; i < MeasurementData.Count; i++)
            {
                if (MeasurementData[i].Row == dataRow)
                {
                    returnRow = MeasurementData[i];
                    break;
                }
            }

            return returnRow;
        }

        /// <summary>
        /// dataRowView must be non-null. A row not in _rowObjects gives null.
        /// </summary>
        private MeasurementListEntry FindMeasurement(DataRowView dataRowView)
        {
            return _rowObjects.FirstOrDefault(x => x.Key == dataRowView.Row).Value;
        }

        /// <summary>
        /// Called by the view after a name cell edit. It returns early when there are no rows, the
        /// item is not a row view, the old name is empty or the name is unchanged. The update
        /// itself is posted to the dispatcher.
        /// </summary>
        public void NameChanged(object dataRowView, string newName)
        {
            if (_rowObjects.Keys.Count == 0 ||
                dataRowView is not DataRowView rowView)
                return;

            // The index must match the position of the Name column as built in UpdateTable.
            var oldName = rowView.Row.ItemArray[(int) DataColumns.Name].ToString();

            if (string.IsNullOrEmpty(oldName) || oldName.Equals(newName))
                return;

            // A non-empty name is saved to the measurement and the project metadata, marks the
            // project dirty and reselects the row. An empty name rebuilds the table, which
            // discards the edit, and reselects the same entry.
            _ = MainWindow.TheMainWindow.Dispatcher.BeginInvoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var key = _rowObjects.FirstOrDefault(x => x.Key == rowView.Row);
                if (key.Value != null)
                {
                    if (!string.IsNullOrEmpty(newName))
                    {
                        key.Value.Measurement.MeasurementName = newName;
                        _projectService.CurrentProject.SaveMetaData();
                        _projectService.CurrentProject.IsDirty = true;
                        SelectedMeasurements = new List<DataRowView>();
                        SelectedMeasurements = new List<DataRowView> { FindRowView(key.Key) };
                        _projectService.SignalCurrentMeasurementUpdated();
                    }
                    else
                    {
                        // The rebuild brings back the stored name, so the entry is found again
                        // through FindRowView by start time and serial number.
                        UpdateTable();
                        SelectedMeasurements = new List<DataRowView>();
                        SelectedMeasurements = new List<DataRowView> { FindRowView(key.Value) };
                    }
                }

                Mouse.OverrideCursor = null;
            });
        }

        public ObservableCollection<TaskListEntry> Tasks
        {
            get => _tasks;
            set => SetProperty(ref _tasks, value);
        }

        private MvxCommand<DragEventArgs> _taskAreaDragOverCommand;

        public ICommand TaskAreaDragOverCommand => _taskAreaDragOverCommand ??=
            new MvxCommand<DragEventArgs>(OnDragOver);

        /// <summary>
        /// Decides the drop effect over the task area and always marks the event handled.
        /// Measurement data is copied only if at least one path is not already in the project.
        /// Annotation data needs exactly one selected measurement. File drops and drags from
        /// sidebar gallery or annotation views are checked by extension.
        /// </summary>
        private void OnDragOver(DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                var data = (string) e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);
                if (data != null)
                {
                    // CreateDataObject joins folder paths with a leading separator, so text such
                    // as *A*B splits to A and B once the empty parts are dropped.
                    var measPath = data.Split('*');
                    measPath = measPath.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    // If every path is already in the project, including the case where none are
                    // left after filtering, the drop is refused.
                    e.Effects = measPath.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths)) ? DragDropEffects.None : DragDropEffects.Copy;
                }
                else e.Effects = DragDropEffects.None;
            }
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat) && _projectService.SelectedMeasurements.Count == 1)
            {
                var data = (string) e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                if (data == null)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                e.Effects = DragDropEffects.Copy;
            }
            else if(e.Data.GetDataPresent(DataFormats.FileDrop) || e.Source is SidebarGalleryView || e.Source is SidebarAnnotationView)
                CheckForFileDrops(e);
            else
                e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Every dropped file's extension must map to an annotation type. The first file that does
        /// not sets None and returns true. All valid files set Copy and return false. No file data
        /// sets None and returns true. An empty array leaves the effect unchanged and returns
        /// false.
        /// </summary>
        private static bool CheckForFileDrops(DragEventArgs e)
        {
            var data = (string[]) e.Data.GetData(DataFormats.FileDrop);
            if (data == null)
            {
                e.Effects = DragDropEffects.None;
                return true;
            }

            // A single unsupported file refuses the whole drop.
            foreach (var s in data)
            {
                if (Path.GetExtension(s).GetAnnotationTypeFromExtensionCore() != AnnotationType.Undefined)
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return true;
                }
            }

            return false;
        }

        private MvxCommand<DragEventArgs> _measDragOverCommand;

        public ICommand MeasDragOverCommand => _measDragOverCommand ??=
            new MvxCommand<DragEventArgs>(MeasurementDragOver);

        /// <summary>
        /// Same checks as the task-area handler, except annotations are accepted without a
        /// selection-count check. The early returns for missing annotation data and refused files
        /// leave Handled unset.
        /// </summary>
        private void MeasurementDragOver(DragEventArgs e)
        {
            if (e == null) return;
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                var data = (string) e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);
                if (data != null)
                {
                    var measPath = data.Split('*');
                    measPath = measPath.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    e.Effects = measPath.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths)) ? DragDropEffects.None : DragDropEffects.Copy;
                }
                else e.Effects = DragDropEffects.None;
            }
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                // Null annotation data leaves the effect as the caller set it.
                if (data == null)
                    return;

                e.Effects = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // A refused or empty file drop returns before marking the event handled.
                if (CheckForFileDrops(e)) return;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Builds the drag payload from the selected row views: measurement folders joined with a
        /// separator and a leading one, such as *A*B. The drag-over handlers above split on that
        /// separator. Empty or null selections give an empty data object.
        /// </summary>
        public DataObject CreateDataObject(IList items)
        {
            DataObject dataObject = new DataObject();

            if (items == null || items.Count == 0)
                return dataObject;

            string copydataPaths = "";
            foreach (var selected in items)
            {
                if (selected is DataRowView view)
                {
                    var measurementEntry = FindMeasurement(view);
                    if (measurementEntry != null)
                    {
                        // Rows without an entry are skipped, which adds nothing to the path text.
                        copydataPaths = string.Join("*", copydataPaths, measurementEntry.Measurement.MeasurementFolder);
                    }
                }
            }

            dataObject.SetData(CopyPasteHelper.BaseMeasurementCopyFormat, copydataPaths);

            return dataObject;
        }

        private MvxCommand<DragEventArgs> _measListDragOverCommand;

        public ICommand MeasListDragOverCommand => _measListDragOverCommand ??=
            new MvxCommand<DragEventArgs>(MeasurementListDragOver);

        /// <summary>
        /// The measurement list accepts only measurement data whose paths are not all in the
        /// project already, and it always marks the event handled.
        /// </summary>
        private void MeasurementListDragOver(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);
                if (data != null)
                {
                    var measPath = data.Split('*');
                    measPath = measPath.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    e.Effects = measPath.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths)) ? DragDropEffects.None : DragDropEffects.Copy;
                }
                else e.Effects = DragDropEffects.None;
            }
            else
                e.Effects = DragDropEffects.None;

            e.Handled = true;
        }

        private void PastedMeasurementToProject(object sender, EventArgs e)
        {
            PopulateMeasurements();
        }

        private MvxCommand<(string[], DataRowView)> _pasteAnnotationToMeasurementCommand;

        public ICommand PasteAnnotationToMeasurementCommand => _pasteAnnotationToMeasurementCommand ??=
                                                                new MvxCommand<(string[], DataRowView)>(
                                                                    args => PasteAnnotationsToMeasurement(args.Item1, args.Item2));

        /// <summary>
        /// Pastes or cuts each annotation path onto the measurement behind the given row.
        /// Annotations the measurement already has are skipped unless Ctrl alone is held. Nothing
        /// happens without paths, without project measurements or when the row has no entry.
        /// </summary>
        private void PasteAnnotationsToMeasurement(string[] allAnnotationsPaths, DataRowView dataRowView)
        {
            if (allAnnotationsPaths == null || _projectService.CurrentProject?.Measurements.Any() != true)
                return;

            if (FindMeasurement(dataRowView)?.Measurement is not { } measurement)
                return;

            foreach (var allAnnotationsPath in allAnnotationsPaths)
            {
                // Modifiers must equal Control exactly, so Ctrl together with Shift does not force
                // duplicates.
                if (Keyboard.Modifiers != ModifierKeys.Control &&
                    CopyPasteService.ContainsAnnotation(measurement, allAnnotationsPath))
                    continue;
                CPService.PasteTryCutAnnotToMeasurement(allAnnotationsPath, measurement, CopyPasteDestinationType.Measurement);
            }
        }

        /// <summary>
        /// Save availability from the service enables or disables the two save commands. The saving
        /// state drives busy state, and when saving ends, the project name is re-read, for example
        /// after Save As gives the project a new name.
        /// </summary>
        private void SaveAndLoad_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CanSave")
            {
                var saveAndLoad = (SaveAndLoadSLM) sender;
                if (ClickSaveCommand is CommandHandler saveCommandHandler)
                    saveCommandHandler.SetCanExecute(saveAndLoad.CanSave);
            }
            else if (e.PropertyName == "CanSaveAs")
            {
                var saveAndLoad = (SaveAndLoadSLM) sender;
                if (ClickSaveAsCommand is CommandHandler saveAsCommandHandler)
                    saveAsCommandHandler.SetCanExecute(saveAndLoad.CanSaveAs);
            }
            else if (e.PropertyName == "Saving")
            {
                if (((SaveAndLoadSLM)_saveAndLoad).Saving)
                {
                    BusyIndicationText = _textProvider.GetText(string.Empty, string.Empty, "Saving");
                    IsBusy = true;
                }
                else
                {
                    IsBusy = false;
                    ProjectName = _projectService.CurrentProject.Name;
                }
            }
        }

        private ICommand _sortingCommand;

        public ICommand SortingCommand => _sortingCommand ??=
            new MvxCommand<DataGridSortingEventArgs>(OnSorting);

        /// <summary>
        /// Selection handling stays suppressed from here until OnSorted. Sorting by the select
        /// column first syncs its cell values.
        /// </summary>
        private void OnSorting(DataGridSortingEventArgs e)
        {
            _ignoreSelectionChanged = true;
            if (e?.Column?.SortMemberPath == "IsSelected")
                SyncIsSelectedColumn();
        }

        /// <summary>
        /// The sort event fires before WPF updates the DataGrid's selection from the
        /// DataView's new sort order. Update the DataView's cached IsSelected column
        /// directly from SelectedMeasurements so WPF sees the correct selection state.
        /// </summary>
        private void SyncIsSelectedColumn()
        {
            if (_dataTable == null || !_dataTable.Columns.Contains("IsSelected"))
                return;

            var selectedRows = new HashSet<DataRow>();
            if (SelectedMeasurements != null)
            {
                foreach (var item in SelectedMeasurements)
                {
                    if (item is DataRowView view && view.Row != null)
                        selectedRows.Add(view.Row);
                }
            }

            // A cell is written only when its value differs, so unchanged rows raise no change
            // events.
            foreach (DataRow row in _dataTable.Rows)
            {
                bool shouldBeSelected = selectedRows.Contains(row);
                if (!object.Equals(row["IsSelected"], shouldBeSelected))
                    row["IsSelected"] = shouldBeSelected;
            }
        }

        private ICommand _sortedCommand;
        public ICommand SortedCommand => _sortedCommand ??=
            new CommandHandler(OnSorted, true);

        /// <summary>
        /// Ends the suppression that started in OnSorting, once the grid has finished sorting.
        /// </summary>
        private void OnSorted()
        {
            _ignoreSelectionChanged = false;
        }

        /// <summary>
        /// Packs the project into a GUID-named .np file in the temp folder, shown as a task with no
        /// icon, and then hands it to the mail step. The temp file is deleted and the working
        /// directory captured at the start is restored at the end.
        /// </summary>
        private async void SendProject(string projectName, string password)
        {
            var savecurrentDirectory = Directory.GetCurrentDirectory();

            var projectFileName = Guid.NewGuid().ToString() + ".np";
            var fileName = Path.Combine(Path.GetTempPath(), projectFileName);

            var task = new OfficeTask {Progress = 0, Name = GetText("PreparingProjectForSharing")};
            AddTask(task);

            task.Status = OfficeTask.StatusTypes.NoIcon;
            // With ConfigureAwait(true), the code after this line returns to the UI thread.
            var pathToProject = await _saveAndLoad.PrepareProjectForTransferAsync(_projectService.CurrentProject, password, fileName, task).ConfigureAwait(true);
            
            task.Name = GetText("ProjectShareDone");
            // An empty path means preparation failed, and the task is marked failed. Setting
            // progress to 100 afterwards lets the task-bar handler clear the entry.
            task.Status = string.IsNullOrEmpty(pathToProject) ? OfficeTask.StatusTypes.Failure : OfficeTask.StatusTypes.Success;
            task.Progress = 100;

            if(string.IsNullOrEmpty(pathToProject))
                EnvMessageBox.Show(GetText("UnexpectedExceptionDuringPrepare"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
            else
                await SendFileTo.SendMailAsync(GetText("AppNameNoisePartner"), projectName, pathToProject).ConfigureAwait(false);

            // Deletes the temp .np file at the end, whether or not preparation succeeded.
            File.Delete(fileName);
            Directory.SetCurrentDirectory(savecurrentDirectory);
        }

        /// <summary>
        /// Manual report-setting changes rebuild the preview only while the report tab is showing.
        /// </summary>
        private void ReportAffectingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (TaskbarSelectedIndex == 3)
                UpdatePreview();
        }
    }
}
