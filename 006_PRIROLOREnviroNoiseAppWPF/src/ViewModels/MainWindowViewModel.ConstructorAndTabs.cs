/*
 * Wires the main window view model to its services and window, builds the tab strip, and places
 * the shared measurement view. The constructor keeps the injected services and subscribes to
 * settings, project, plot, messenger, copy-paste and window events. It builds the initial tabs,
 * opens a project named on the command line, and pushes the engineering-unit setting into static
 * flags. InitializeTabTask rebuilds TabTasks for the measurement, calculation or assessment mode
 * and keeps the selected tab. In calculation mode it fills up to four subtask headers from the
 * selected calculation and its first three parts. SelectedSubtaskIndex then maps a header to a
 * calculation part, sets SelectedCalculation and moves the single measurement view through
 * SetCurrentlyActiveGrid into the matching grid.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using ParameterColumnData = DORRIBEX.Shared.WPF.ViewModels.ParameterColumnData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ColorTranslator = System.Drawing.ColorTranslator;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Table whose rows _rowObjects maps back to the MeasurementListEntry each row stands for;
        /// _columnsData holds the per-column parameter data.
        /// </summary>
        private DataTable _dataTable = new DataTable();
        private readonly Dictionary<DataRow, MeasurementListEntry> _rowObjects = new();
        private readonly List<ParameterColumnData> _columnsData = new();

        public ObservableCollection<RightClickItemViewModel> HiddenTableItems { get; } = new();


        /// <summary>
        /// Created once and cached in _deleteAssessmentCommand. It does nothing unless an
        /// assessment is selected, and it asks for confirmation before removing that assessment
        /// from the current project.
        /// </summary>
        public ICommand DeleteAssessmentCommand
        {
            get
            {
                return _deleteAssessmentCommand ??= new MvxCommand<object>(e =>
                {
                    if (SelectedAssessment is {} assessment)
                    {
                        // The last argument is MessageBoxResult.No. Only a No result cancels the
                        // delete; any other result goes on to remove the assessment.
                        var result = EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "DeleteAssessment"),
                                                    _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);

                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }

                        // Assessments is raised by hand after the removal so bindings to it read
                        // the project list again; the selection is then cleared because it points
                        // at a removed item.
                        _projectService.CurrentProject.Assessments.Remove(assessment);
                        RaisePropertyChanged(nameof(Assessments));

                        SelectedAssessment = null;
                    }
                });
            }
        }

        private ObservableCollection<MeasurementListEntry> _measurements = new();
        private ObservableCollection<string> _tabTasks = new MvxObservableCollection<string>();

        public string SubTaskName { get => _subTaskName; set => SetProperty(ref _subTaskName, value); }
        public Brush SubTaskColor { get => _subTaskColor; set => SetProperty(ref _subTaskColor, value); }
        public FontWeight SubTaskFontWeight { get => _subTaskFontWeight; set => SetProperty(ref _subTaskFontWeight, value); }

        public string SubTaskName2 { get => _subTaskName2; set => SetProperty(ref _subTaskName2, value); }
        public Visibility SubTask2Visibility { get => _subTask2Visibility; set => SetProperty(ref _subTask2Visibility, value); }
        public Brush SubTaskColor2 { get => _subTaskColor2; set => SetProperty(ref _subTaskColor2, value); }
        public FontWeight SubTaskFontWeight2 { get => _subTaskFontWeight2; set => SetProperty(ref _subTaskFontWeight2, value); }


        public string SubTaskName3 { get => _subTaskName3; set => SetProperty(ref _subTaskName3, value); }
        public Visibility SubTask3Visibility { get => _subTask3Visibility; set => SetProperty(ref _subTask3Visibility, value); }
        public Brush SubTaskColor3 { get => _subTaskColor3; set => SetProperty(ref _subTaskColor3, value); }
        public FontWeight SubTaskFontWeight3 { get => _subTaskFontWeight3; set => SetProperty(ref _subTaskFontWeight3, value); }

        public string SubTaskName4 { get => _subTaskName4; set => SetProperty(ref _subTaskName4, value); }
        public Visibility SubTask4Visibility { get => _subTask4Visibility; set => SetProperty(ref _subTask4Visibility, value); }
        public Brush SubTaskColor4 { get => _subTaskColor4; set => SetProperty(ref _subTaskColor4, value); }
        public FontWeight SubTaskFontWeight4 { get => _subTaskFontWeight4; set => SetProperty(ref _subTaskFontWeight4, value); }

        public string NameHeader { get => _nameHeader; set => SetProperty(ref _nameHeader, value); }
        public string ColorHeader { get => _colorHeader; set => SetProperty(ref _colorHeader, value); }
        public string IDHeader { get => _idHeader; set => SetProperty(ref _idHeader, value); }

        /// <summary>
        /// A non-empty new selection clears SelectedVisibleCalculation first, so selected
        /// measurements and a visible calculation do not coexist. A null or empty selection leaves
        /// the calculation alone, as does any change made while _settingSelectedCalculation is
        /// true.
        /// </summary>
        public IList SelectedMeasurements
        {
            get => _selectedMeasurements;
            set
            {
                if (value != null && value.Count > 0 && !_settingSelectedCalculation)
                {
                    SelectedVisibleCalculation = null;
                }

                SetProperty(ref _selectedMeasurements, value);
            }
        }

        public bool IsPreventingActive { get => _isPreventingActive; set => SetProperty(ref _isPreventingActive, value); }


        /// <summary>
        /// Read-only and computed on each get; false when there is no current project.
        /// </summary>
        public bool IsMultiProject
        {
            get => _projectService.CurrentProject?.IsMultiInstrumentProject ?? false;
        }
        /// <summary>
        /// While true, the SelectedMeasurements setter does not clear SelectedVisibleCalculation.
        /// </summary>
        private bool _settingSelectedCalculation = false;

        private List<MenuItem> _insertIntoCalculationList = new();

        /// <summary>
        /// The setter raises the change for ExtendedProjectName, not for MultiProjectText itself,
        /// so bindings that depend on the extended name refresh.
        /// </summary>
        public string MultiProjectText { get => _multiProjectText; set { _multiProjectText = value; RaisePropertyChanged(nameof(ExtendedProjectName)); } }
        public string MultiProjectTooltip { get => _multiProjectTooltip; set => SetProperty(ref _multiProjectTooltip, value); }


        private bool _isPreventingActive = false;

        /// <summary>
        /// Must always be the grid that currently holds _measurementView, because
        /// SetCurrentlyActiveGrid removes the view from it before adding it elsewhere. The
        /// initializer reads MainWindow.TheMainWindow, so the window must exist before this view
        /// model is built.
        /// </summary>
        private Grid _currentlyActive = MainWindow.TheMainWindow.MeasurementGrid;
        private string? _selectedTabTask = null;


        private bool _isEmpty = true;

        private bool _hasUpdatedPreview = false;
        /// <summary>
        /// -1 means no task tab is selected; the constructor sets it back to -1 after building the
        /// initial tabs.
        /// </summary>
        private int _taskbarSelectedIndex = -1;

        private bool _showMaps = false;
        private bool _showGallery = false;
        private bool _areTonesActive = false;
        private bool _areFFTActive = false;

        private bool _mapIsExtended = true;
        private Brush _taskProgressBackground = Brushes.Transparent;

        private ObservableCollection<TaskListEntry> _tasks = new ObservableCollection<TaskListEntry>();

        /// <summary>
        /// The steps run in a fixed order: services are stored first, then event and message
        /// subscriptions, then the initial tabs and an optional command-line project, then window
        /// events, background work and unit flags.
        /// </summary>
        public MainWindowViewModel(IMvxMessenger messenger, IProgramSettings programSettings, IMvxTextProvider textProvider, ISaveAndLoad saveAndLoad,
            IProjectService projectService, ICopyPasteService copyPasteService, IVisibleParametersService visibleparametersservice, IPlotService plotService,
            IHelpService helpService,IUnattachedAnnotationService unattachedAnnotationService, IAppDetails appDetails, IProgressService progressService, IEnvMultiProjectService multiProjectService,
            IMarkerService markerService, IGraphColorSettings graphColorSettings)
        {

            _programSettings = programSettings;
            // Removing before adding keeps this named handler attached only once on the settings
            // object for this instance.
            _programSettings.LanguageChanged -= _programSettings_LanguageChanged;
            _programSettings.LanguageChanged += _programSettings_LanguageChanged;
            _programSettings.ReportFormatChanged += _programSettings_ReportFormatChanged;

            _programSettings.EngineeringUnitChanged += ProgramSettingsEngineeringUnitChanged;
            // A vibration-unit change goes through the same handler as an engineering-unit change,
            // because both only refresh the shared unit flags.
            _programSettings.VibrationUnitChanged += ProgramSettingsEngineeringUnitChanged;
            _programSettings.ThemeModeChanged += _programSettings_ThemeModeChanged;
            // A second LanguageChanged handler so the transfer tooltip text is re-read after a
            // language switch.
            _programSettings.LanguageChanged += (s, e) => RaisePropertyChanged(nameof(TransferTooltipText));

            ItPolicies.DataSharingChanged += OnDataSharingChanged;

            // Takes the current theme now; later changes arrive through
            // _programSettings_ThemeModeChanged.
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
            _multiProjectService = multiProjectService;
            _markerService = markerService;
            _graphColorSettings = graphColorSettings;

            _plotService.ProfileSearchChanged += PlotService_ProfileSearchChanged;

            _messenger = messenger;

            // Message subscriptions are made only when a messenger was supplied.
            if (_messenger != null)
            {
                messenger.Subscribe<SelectedMeasurementMessage>(SelectedMeasurementRequested);
                messenger.Subscribe<ShowAnnotationMessage>(ShowAnnotationChanged);
                messenger.Subscribe<CommandMessage>(CommandExecuter);
            }


            SetProcessID();

            // SelectedTabTask is still null here, so pos is -1 and force is false. The four
            // measurement tabs are added but none is selected, and the taskbar index is reset to
            // -1 to match.
            InitializeTabTask(MainViewModes.Measurements, false);
            TaskbarSelectedIndex = -1;

            // A non-empty application argument is opened as a project at startup, with crash
            // handling suppressed before the open.
            if (!string.IsNullOrEmpty(App.TheApp.Argument))
            {
                _suppressCrashHandling = true;

                OpenProject(App.TheApp.Argument, false, true, false);
            }

            // Read after the optional open so the name reflects the loaded project; CurrentProject
            // is expected to be non-null here.
            ProjectName = _projectService.CurrentProject.Name;

            PersistLayout(false);

            // Closing and Closed handlers let the view model react to shutdown of the main window.
            MainWindow.TheMainWindow.Closing += TheMainWindow_Closing;
            MainWindow.TheMainWindow.Closed += TheMainWindow_Closed;


            // Loaded, ContentRendered and SourceInitialized hook the later phases of window
            // start-up, which run after this constructor.
            MainWindow.TheMainWindow.Loaded += TheMainWindowOnLoaded;
            MainWindow.TheMainWindow.ContentRendered += TheMainWindow_ContentRendered;
            MainWindow.TheMainWindow.SourceInitialized += TheMainWindowSourceInitialized;
            _copyPasteService.PastedMeasurementToProject += PastedMeasurementToProject;

            ((SaveAndLoadSLM)_saveAndLoad).PropertyChanged += SaveAndLoad_PropertyChanged;

            // State, deactivation and activation changes of the main window are handled by this
            // view model.
            MainWindow.TheMainWindow.StateChanged += TheMainWindow_StateChanged;
            MainWindow.TheMainWindow.Deactivated += TheMainWindow_Deactivated;
            MainWindow.TheMainWindow.Activated += TheMainWindow_Activated;

            // The report-format handler runs once at start-up on a thread-pool thread, so it does
            // not block construction.
            Task.Run(() => {
                _programSettings_ReportFormatChanged(this, EventArgs.Empty);
            });

            // Excel export start-up also runs in the background.
            Task.Run(() => ExportViewModel.StartExcel());

            // With engineering units off, vibration values follow the device settings instead of
            // the configured unit.
            UnitHelper.VibrationUnit =
                _programSettings.UseEngineeringUnit
                    ? _programSettings.VibrationUnit
                    : VibrationUnitType.DeviceSettings;

            // These four static flags are set again by ProgramSettingsEngineeringUnitChanged; both
            // places must stay in step.
            PELTAVELStorageService.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MeasurementViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MapsViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            SidebarSearchViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;

            NameHeader = _textProvider.GetText("", "", "Name");
            ColorHeader = _textProvider.GetText("", "", "Marker");
            IDHeader = _textProvider.GetText("", "", "ID");

            // Maps are shown and expanded by default, after which the saved sidebar expander
            // states are applied.
            ShowMaps = true;
            MapsViewModel.IsExpanded = true;

            RestoreSidebarExpanderStates();
        }


        /// <summary>
        /// Moves the one _measurementView into the grid for the given mode. It is removed from its
        /// current grid before being added, because a WPF element can have only one logical parent.
        /// A subtask index of 1, 2 or 3 picks CalculationsGrid2 to CalculationsGrid4; any other
        /// index picks CalculationsGrid. For other modes, such as Assessments, nothing moves.
        /// </summary>
        private void SetCurrentlyActiveGrid(MainViewModes mode)
        {
            if (mode == MainViewModes.Measurements)
            {
                if (_currentlyActive != MainWindow.TheMainWindow.MeasurementGrid)
                {
                    _currentlyActive.Children.Remove(MainWindow.TheMainWindow._measurementView);
                    _currentlyActive = MainWindow.TheMainWindow.MeasurementGrid;
                    _currentlyActive.Children.Add(MainWindow.TheMainWindow._measurementView);
                }
            }
            else if (mode == MainViewModes.Calculations)
            {
                Grid tempGrid = MainWindow.TheMainWindow.CalculationsGrid;
                if (SelectedSubtaskIndex == 1)
                {
                    tempGrid = MainWindow.TheMainWindow.CalculationsGrid2;
                }
                else if (SelectedSubtaskIndex == 2)
                {
                    tempGrid = MainWindow.TheMainWindow.CalculationsGrid3;
                }
                else if (SelectedSubtaskIndex == 3)
                {
                    tempGrid = MainWindow.TheMainWindow.CalculationsGrid4;
                }
                if (_currentlyActive != tempGrid)
                {
                    _currentlyActive.Children.Remove(MainWindow.TheMainWindow._measurementView);
                    _currentlyActive = tempGrid;
                    _currentlyActive.Children.Add(MainWindow.TheMainWindow._measurementView);
                }
            }
        }

        /// <summary>
        /// Rebuilds TabTasks for the mode and chooses the selected tab. pos is taken before Clear
        /// so a language switch can keep the same position. For example, with tab 2 selected and
        /// switchLanguage true, tab 2 is selected again in its new text. Without a language switch,
        /// the previous text is kept if it is still present.
        /// </summary>
        private void InitializeTabTask(MainViewModes mode, bool switchLanguage, bool force = false)
        {
            Calculation? calculation = default;
            string? selectedPrevTask = SelectedTabTask;

            int pos = TabTasks.IndexOf(SelectedTabTask!);
            TabTasks.Clear();

            switch (mode)
            {
                case MainViewModes.Measurements:
                    SetCurrentlyActiveGrid(mode);

                    TabTasks.Add(GetText("Measurements").ToUpperInvariant());
                    TabTasks.Add(GetText("Gallery").ToUpperInvariant());
                    TabTasks.Add(GetText("Map").ToUpperInvariant());
                    TabTasks.Add(GetText("ReportPreview").ToUpperInvariant());

                    // In measurement mode a tab is selected only if the old selection was in the
                    // list or force is set. Index 0 falls to the text check, and when that text is
                    // missing, Measurements (index 0) is chosen anyway.
                    if (pos != -1 || force)
                    {
                        SelectedTabTask = switchLanguage && pos > 0 && pos < TabTasks.Count ? TabTasks[pos] : (SelectedTabTask = selectedPrevTask != null && TabTasks.Contains(selectedPrevTask) &&
                          selectedPrevTask != GetText("Calculations").ToUpperInvariant() ? selectedPrevTask: GetText("Measurements").ToUpperInvariant());
                    }
                    
                    break;
                case MainViewModes.Calculations:
                    SetCurrentlyActiveGrid(mode);

                    TabTasks.Add(GetText("Calculations").ToUpperInvariant());

                    // With a single tab, pos > 0 && pos < 1 is never true. The result is therefore
                    // the previous text when it equals the current Calculations text, otherwise
                    // the Calculations text.
                    SelectedTabTask = switchLanguage && pos > 0 && pos < TabTasks.Count ? TabTasks[pos] : (SelectedTabTask = TabTasks.Contains(selectedPrevTask!) ? selectedPrevTask : GetText("Calculations").ToUpperInvariant());

                    break;
                case MainViewModes.Assessments:
                    TabTasks.Add(GetText("Assessments").ToUpperInvariant());
                    SelectedTabTask = GetText("Assessments").ToUpperInvariant();
                    break;
                default:
                    TabTasks.Clear();
                    break;
            }

            // The assignment inside the condition stores SelectedVisibleCalculation for the header
            // updates below; headers change only in calculation mode with a visible calculation.
            if (mode == MainViewModes.Calculations && (calculation = SelectedVisibleCalculation) != null)
            {
                // The first header maps the four tonality types to Tonality, the three impulsivity
                // types to Impulsivity, ResidualCorrection to Residual and any other type to
                // Background. The part headers below instead map BackgroundSound to Background and
                // any unlisted type to Tonality.
                if (calculation.CalculationType == CalculationType.TonalityFFT
                    || calculation.CalculationType == CalculationType.TonalityCPB
                    || calculation.CalculationType == CalculationType.ProfileSearchTonalityFFT
                    || calculation.CalculationType == CalculationType.ProfileSearchTonalityCPB)
                {
                    SubTaskName = _textProvider.GetText("", "", "Tonality").ToUpper();
                }
                else if (calculation.CalculationType == CalculationType.Impulsivity
                         || calculation.CalculationType == CalculationType.ProfileSearchImpulsivitySimple
                         || calculation.CalculationType == CalculationType.ProfileSearchImpulsivityFast)
                {
                    SubTaskName = _textProvider.GetText("", "", "Impulsivity").ToUpper();
                }
                else if (calculation.CalculationType == CalculationType.ResidualCorrection)
                {
                    SubTaskName = _textProvider.GetText("", "", "Residual").ToUpper();
                }
                else
                {
                    SubTaskName = _textProvider.GetText("", "", "Background").ToUpper();
                }

                // The stored color string is converted to a WPF brush with its alpha kept.
                System.Drawing.Color colorC = ToColor(calculation.Color);
                SubTaskColor = new SolidColorBrush(Color.FromArgb(colorC.A, colorC.R, colorC.G, colorC.B));


                // Header n+1 is visible only when the calculation has at least n parts. With two
                // parts, headers 2 and 3 show and header 4 collapses; parts beyond the third get
                // no header. If a part ID has no matching calculation in the project, that header
                // keeps its earlier name and color.
                SubTask2Visibility = calculation.CalculationParts.Count() < 1 ? Visibility.Collapsed : Visibility.Visible;
                if (calculation.CalculationParts.Count() >= 1)
                {
                    Calculation? calculation2 =
                        _projectService?.CurrentProject?.Calculations?.FirstOrDefault(c =>
                            c.ID == calculation.CalculationParts[0]);
                    if (calculation2 != null)
                    {
                        if (calculation2.CalculationType == CalculationType.ResidualCorrection)
                        {
                            SubTaskName2 = _textProvider.GetText("", "", "Residual").ToUpper();
                        }
                        else if (calculation2.CalculationType == CalculationType.Impulsivity
                                 || calculation2.CalculationType == CalculationType.ProfileSearchImpulsivitySimple
                                 || calculation2.CalculationType == CalculationType.ProfileSearchImpulsivityFast)
                        {
                            SubTaskName2 = _textProvider.GetText("", "", "Impulsivity").ToUpper();
                        }
                        else if (calculation2.CalculationType == CalculationType.BackgroundSound)
                        {
                            SubTaskName2 = _textProvider.GetText("", "", "Background").ToUpper();
                        }
                        else
                        {
                            SubTaskName2 = _textProvider.GetText("", "", "Tonality").ToUpper();
                        }

                        System.Drawing.Color colorC2 = ToColor(calculation2.Color);
                        SubTaskColor2 = new SolidColorBrush(Color.FromArgb(colorC2.A, colorC2.R, colorC2.G, colorC2.B));
                    }
                }

                SubTask3Visibility = calculation.CalculationParts.Count() < 2 ? Visibility.Collapsed : Visibility.Visible;
                if (calculation.CalculationParts.Count() >= 2)
                {
                    Calculation? calculation3 =
                        _projectService?.CurrentProject?.Calculations?.FirstOrDefault(c =>
                            c.ID == calculation.CalculationParts[1]);
                    if (calculation3 != null)
                    {
                        if (calculation3.CalculationType == CalculationType.ResidualCorrection)
                        {
                            SubTaskName3 = _textProvider.GetText("", "", "Residual").ToUpper();
                        }
                        else if (calculation3.CalculationType == CalculationType.Impulsivity
                                 || calculation3.CalculationType == CalculationType.ProfileSearchImpulsivitySimple
                                 || calculation3.CalculationType == CalculationType.ProfileSearchImpulsivityFast)
                        {
                            SubTaskName3 = _textProvider.GetText("", "", "Impulsivity").ToUpper();
                        }
                        else if (calculation3.CalculationType == CalculationType.BackgroundSound)
                        {
                            SubTaskName3 = _textProvider.GetText("", "", "Background").ToUpper();
                        }
                        else
                        {
                            SubTaskName3 = _textProvider.GetText("", "", "Tonality").ToUpper();
                        }

                        System.Drawing.Color colorC3 = ToColor(calculation3.Color);
                        SubTaskColor3 = new SolidColorBrush(Color.FromArgb(colorC3.A, colorC3.R, colorC3.G, colorC3.B));
                    }
                }

                SubTask4Visibility = calculation.CalculationParts.Count() < 3 ? Visibility.Collapsed : Visibility.Visible;
                if (calculation.CalculationParts.Count() >= 3)
                {
                    Calculation? calculation4 =
                        _projectService?.CurrentProject?.Calculations?.FirstOrDefault(c =>
                            c.ID == calculation.CalculationParts[2]);
                    if (calculation4 != null)
                    {
                        if (calculation4.CalculationType == CalculationType.ResidualCorrection)
                        {
                            SubTaskName4 = _textProvider.GetText("", "", "Residual").ToUpper();
                        }
                        else if (calculation4.CalculationType == CalculationType.Impulsivity
                                 || calculation4.CalculationType == CalculationType.ProfileSearchImpulsivitySimple
                                 || calculation4.CalculationType == CalculationType.ProfileSearchImpulsivityFast)
                        {
                            SubTaskName4 = _textProvider.GetText("", "", "Impulsivity").ToUpper();
                        }
                        else if (calculation4.CalculationType == CalculationType.BackgroundSound)
                        {
                            SubTaskName4 = _textProvider.GetText("", "", "Background").ToUpper();
                        }
                        else
                        {
                            SubTaskName4 = _textProvider.GetText("", "", "Tonality").ToUpper();
                        }

                        System.Drawing.Color colorC4 = ToColor(calculation4.Color);
                        SubTaskColor4 = new SolidColorBrush(Color.FromArgb(colorC4.A, colorC4.R, colorC4.G, colorC4.B));
                    }
                }
                // Marks only the tab at SelectedSubtaskIndex as selected; the index must be within
                // SubTaskTabs.Items.
                foreach (BKSubTaskTabItem tabItem in MainWindow.TheMainWindow.SubTaskTabs.Items.OfType<BKSubTaskTabItem>())
                {
                    tabItem.IsSelected = tabItem == MainWindow.TheMainWindow.SubTaskTabs.Items[SelectedSubtaskIndex];
                }
            }
        }

        /// <summary>
        /// Parses an HTML color string with ColorTranslator and copies its ARGB channels. For
        /// example, "#FF0000" gives A 255, R 255, G 0, B 0.
        /// </summary>
        private System.Drawing.Color ToColor(string color)
        {
            return System.Drawing.Color.FromArgb(ColorTranslator.FromHtml(color).A,
                                                    ColorTranslator.FromHtml(color).R,
                                                    ColorTranslator.FromHtml(color).G,
                                                    ColorTranslator.FromHtml(color).B);
        }

        /// <summary>
        /// While IsBusy the new value is dropped. A change notification is raised later on the main
        /// thread so bound controls read the unchanged value back. Otherwise TaskbarSelectedIndex
        /// follows the position of the new text in TabTasks; a null value leaves that index as it
        /// was.
        /// </summary>
        public string? SelectedTabTask
        {
            get => _selectedTabTask;
            set
            {
                if (IsBusy)
                {
                    Task.Run(() => InvokeOnMainThreadAsync(() => RaisePropertyChanged(nameof(SelectedTabTask))));
                    return;
                }
                else
                {
                    SetProperty(ref _selectedTabTask, value);
                    if (value != null)
                    {
                        TaskbarSelectedIndex = TabTasks.IndexOf(SelectedTabTask!);
                    }
                }
            }
        }

        /// <summary>
        /// Index 0 selects the visible calculation itself, and index n selects
        /// CalculationParts[n-1]; for example, index 2 selects the second part. That part ID is
        /// stored on the calculation and resolved to SelectedCalculation, which is null if no
        /// project calculation has that ID. The grid mode is chosen from SelectedCalculation before
        /// that reassignment. Change notification is raised on every set, even when the value is
        /// unchanged.
        /// </summary>
        public int SelectedSubtaskIndex
        {
            get => _selectedSubtaskIndex;
            set
            {
                _selectedSubtaskIndex = value;

                if (SelectedVisibleCalculation != null)
                {
                    SetCurrentlyActiveGrid(SelectedCalculation == null ? MainViewModes.Calculations : MainViewModes.Measurements);

                    SelectedVisibleCalculation.SelectedCalculationPart = _selectedSubtaskIndex == 0
                        ? SelectedVisibleCalculation.ID
                        : SelectedVisibleCalculation.CalculationParts[_selectedSubtaskIndex - 1];

                    SelectedCalculation = _projectService.CurrentProject!.Calculations.FirstOrDefault(c => c.ID == SelectedVisibleCalculation.SelectedCalculationPart);
                }

                // Exactly one header is bold for indices 0 to 3; any other index leaves all four
                // normal.
                SubTaskFontWeight = _selectedSubtaskIndex == 0 ? FontWeights.Bold : FontWeights.Normal;
                SubTaskFontWeight2 = _selectedSubtaskIndex == 1 ? FontWeights.Bold : FontWeights.Normal;
                SubTaskFontWeight3 = _selectedSubtaskIndex == 2 ? FontWeights.Bold : FontWeights.Normal;
                SubTaskFontWeight4 = _selectedSubtaskIndex == 3 ? FontWeights.Bold : FontWeights.Normal;
                RaisePropertyChanged("SelectedSubtaskIndex");
            }
        }



        /// <summary>
        /// Copies the setting into the same static flags the constructor sets. The report preview
        /// is rebuilt only when taskbar index 3 is selected, which is ReportPreview in the
        /// measurement tabs.
        /// </summary>
        private void ProgramSettingsEngineeringUnitChanged(object? sender, EventArgs e)
        {
            PELTAVELStorageService.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MeasurementViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            MapsViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;
            SidebarSearchViewModel.UseEngineeringUnit = _programSettings.UseEngineeringUnit;

            if (TaskbarSelectedIndex == 3)
                UpdatePreview();
        }

        /// <summary>
        /// Takes the new theme from the settings and raises ThemeMode explicitly so bindings pick
        /// it up.
        /// </summary>
        private void _programSettings_ThemeModeChanged(object? sender, EventArgs e)
        {
            ThemeMode = _programSettings.CurrentThemeMode;
            RaisePropertyChanged("ThemeMode");

        }
    }
}
