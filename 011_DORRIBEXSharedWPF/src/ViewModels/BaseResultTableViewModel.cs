/*
 * Keeps a result table, a DataTable exposed as a DataView, in step with the project's selected
 * measurements, and lets the user pick which source, relation and result parameter it shows. The
 * constructor subscribes to project-service, settings and messenger events.
 * ProjectServiceSelectedMeasurementsChanged rebuilds columns and rows, restores the selected row
 * and column, and re-attaches the column-change handler. The source and relation setters set
 * ResultCalculation.SourceNumberToShow or refresh through UpdateAll. The SelectedParameter setter
 * maps the localized parameter name back to a formula for the current test type and stores it in
 * ResultCalculation and the app setup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        protected readonly IBaProjectService ProjectService;
        protected readonly IMvxTextProvider _textProvider;
        protected readonly IProgramSettings ProgramSettings;
        protected readonly IPlotService PlotService;
        private readonly ICopyPasteService _copyPasteService;
        /// <summary>
        /// Exposes the concrete service; the cast only succeeds when the injected ICopyPasteService
        /// is a CopyPasteService.
        /// </summary>
        public CopyPasteService CPService => (CopyPasteService)_copyPasteService;

        /// <summary>
        /// Data Table
        /// </summary>
        protected DataTable DataTable;
        /// <summary>
        /// Offset between a DataTable column index and the view's SelectedIndex: when the default
        /// column is chosen, view index = column index − FirstValueColumn.
        /// </summary>
        protected int FirstValueColumn;
        protected int StatusColumn;
        protected int SummaryColumn;
        private ICommand _copyTableCommand;
        private ICommand _revertCellDataCommand;
        protected Partition _currentPartition;
        private bool _dropEventHandeled;

        public event EventHandler<GridFocusEventArgs> RefocusGrid;

        public System.Windows.Controls.DataGrid DataGrid
        {
            get;
            set;
        }

        /// <summary>
        /// Bindings re-read this after a rebuild because ProjectServiceSelectedMeasurementsChanged
        /// raises PropertyChanged for "MeasurementData" after LoadData.
        /// </summary>
        public DataView MeasurementData
        {
            get { return DataTable.DefaultView; }
        }
        protected virtual int SelectedIndex => 1;
        public string SelectedParameter
        {
            get => _selectedParameter;
            set
            {
                SetProperty(ref _selectedParameter, value);

                // For every test type except SPC, the localized name is turned back into a formula
                // enum. The value is written to ResultCalculation and the app setup only when it
                // differs from the stored one. Because the lookups fall back, an unknown name
                // still writes a value: an impact name matching none of the first ten formulas
                // becomes L_nT and overwrites any other stored ImpactFormula.
                if (SelectedParameter != null &&
                    ProjectService.CurrentProject.CurrentTestType != SuppTask.SPC)
                {
                    if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Impact && CalculateParameterImpact != ResultCalculation.ImpactFormula)
                    {
                        ResultCalculation.ImpactFormula = CalculateParameterImpact;
                        ProjectService.UpdateAppSetup("ImpactFormula", CalculateParameterImpact);
                    }
                    else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade && CalculateParameterFacade != ResultCalculation.FacadeFormula)
                    {
                        ResultCalculation.FacadeFormula = CalculateParameterFacade;
                        ProjectService.UpdateAppSetup("FacadeFormula", CalculateParameterFacade);
                    }
                    else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Airborne && CalculateParameterAirborne != ResultCalculation.Formula)
                    {
                        ResultCalculation.Formula = CalculateParameterAirborne;
                        ProjectService.UpdateAppSetup("Formula", CalculateParameterAirborne);
                    }
                    else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.RoomBckMeasurement && Enum.TryParse(SelectedParameter, out RoomBackgroundResultParameter parameter))
                    {
                        ProjectService.UpdateAppSetup("RoomsBckResultParameter", parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Splits a position label into (source, position, measurement), each defaulting to 1. Any
        /// part whose text doesn't parse as an int becomes 0. Assuming a one-character receiver
        /// prefix, "S2:R3#4" gives source "2" and "R3#4" gives position "3#4", which the '#' step
        /// splits into position 3 and measurement 4, so the result is (2, 3, 4).
        /// </summary>
        protected (int, int, int) GetSourceAndPosition(string parameter)
        {
            var source = "1";
            var position = "1";
            var measurement = "1";
            // Split text to R1:M1 if exists.
            var measurementStrings = parameter.Split(':');
            // Without a colon, only the position prefix is cut off and the source stays 1.
            if (measurementStrings.Length == 1)
            {
                position = parameter.Substring(GetText("PositionPrefix").Length);
            }
            else if (measurementStrings.Length > 1)
            {
                // The source drops exactly one leading character whatever its prefix is. With more
                // than two colon-separated parts, only the first and last are used.
                source = measurementStrings.First().Substring(1);
                position = measurementStrings.Last().Substring(GetText("ReceiverPrefix").Length);
            }
            // Split R1 to R1 and #1
            if (position.Contains("#"))
            {
                // A trailing '#' leaves an empty measurement text, which parses to 0.
                measurement = position.Substring(position.IndexOf('#') + 1);
                position = position.Substring(0, position.IndexOf('#'));
            }
            int.TryParse(source, out int sourceInt);
            int.TryParse(position, out int positionInt);
            int.TryParse(measurement, out int measurementInt);
            return (sourceInt, positionInt, measurementInt);
        }

        /// <summary>
        /// Compares the localized names of enum values 0 to 8 with the given name; an unknown name
        /// falls back to Dn.
        /// </summary>
        private Airb_Formula GetAirborneTypeFromName(string localName)
        {
            for (var i = 0; i < 9; i++)
                if (GetLocalResultName((Airb_Formula)i) == localName)
                    return (Airb_Formula)i;

            return Airb_Formula.Dn;
        }

        /// <summary>
        /// Searches the first 10 values; an unknown name falls back to L_nT.
        /// </summary>
        private Impact_Formula GetImpactTypeFromName(string localName)
        {
            for (var i = 0; i < 10; i++)
                if (GetLocalResultName((Impact_Formula)i) == localName)
                    return (Impact_Formula)i;

            return Impact_Formula.L_nT;
        }

        /// <summary>
        /// Searches the first 14 values; an unknown name falls back to Dls2mnT.
        /// </summary>
        private Facade_Formula GetFacadeTypeFromName(string localName)
        {
            for (var i = 0; i < 14; i++)
                if (GetLocalResultName((Facade_Formula)i) == localName)
                    return (Facade_Formula)i;

            return Facade_Formula.Dls2mnT;
        }

        /// <summary>
        /// Re-evaluated on every read by a linear search, so they always reflect the current
        /// SelectedParameter.
        /// </summary>
        protected Airb_Formula CalculateParameterAirborne => GetAirborneTypeFromName(SelectedParameter);
        protected Impact_Formula CalculateParameterImpact => GetImpactTypeFromName(SelectedParameter);
        protected Facade_Formula CalculateParameterFacade => GetFacadeTypeFromName(SelectedParameter);
        protected bool UseResultView = true;
        protected bool ShouldRefocus = false;

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Calls ViewAppeared or ViewDisappeared on every assignment, even if the value is
                // unchanged, and raises no PropertyChanged.
                // ProjectServiceSelectedMeasurementsChanged reads this flag to skip rebuilding
                // hidden views.
                _isVisible = value;
                if (IsVisible)
                    ViewAppeared();
                else
                    ViewDisappeared();
            }
        }

        /// <summary>
        /// Read on the sender of a selection change: when it is true, the receiving view keeps its
        /// current row and column instead of resetting them.
        /// </summary>
        public bool IsRecalculating { get; set; }

        protected bool getParentFunction = true;

        protected SuppTask SuppTask = SuppTask.Airborne;
        /// <summary>
        /// Indexed by SelectedView during a rebuild, so an entry for the selected view must exist
        /// or the indexer throws KeyNotFoundException.
        /// </summary>
        protected readonly Dictionary<SuppFunc, LevelOverviewModel> ViewsCollection = new Dictionary<SuppFunc, LevelOverviewModel>();
        protected readonly Dictionary<SPCSingleValue, LevelOverviewModel> SPCSingleValueViewsCollection = new Dictionary<SPCSingleValue, LevelOverviewModel>();
        /// <summary>
        /// Cleared before each reload; its Count is the bound used to clamp SelectedRowIndex.
        /// </summary>
        protected readonly Dictionary<DataRow, object> RowObjects = new Dictionary<DataRow, object>();
        private bool _isVisible;
        protected List<ParameterColumnData> _columnsData = new List<ParameterColumnData>();
        protected List<string> _expandedGroups = new List<string>();

        private SuppFunc _selectedView = SuppFunc.OneThird;
        private SPCSingleValue _selectedSPCView = SPCSingleValue.None;
        private string _selectedParameter = Airb_Formula.Dn.ToString();
        protected SuppFunc MaximizedFunc = SuppFunc.OneThird;
        public string _currentPosition = string.Empty;
        private string _currentFunction = string.Empty;

        public bool ShowStdDev
        {
            get => _showStdDev;
            set { SetProperty(ref _showStdDev, value); }
        }

        public MvxObservableCollection<string> Sources { get; } = new MvxObservableCollection<string>();
        private string _selectedSource;
        private bool _showSources = false;
        private bool _showEditContextMenus = true;
        private bool _showStdDev;
        public string SelectedSource
        {
            get => _selectedSource;
            set
            {
                SetProperty(ref _selectedSource, value);
                // A null value is stored but triggers nothing, so clearing Sources doesn't start a
                // recalculation.
                if (value == null)
                    return;
                ShowingSource = GetText("Total") != value;
                // Only ResultViewModel lists "Total" first, so its index is used directly, with
                // Total mapping to 0. Other views add 1 so that their first entry means source 1.
                // For ["Total","S1","S2"], "S2" maps to 2, and in ["S1","S2"] it also maps to 2.
                CalculateResultsForSource(ProjectService.CurrentProject, this is ResultViewModel ? Sources.IndexOf(value) : Sources.IndexOf(value) + 1);
                SourceOnly = string.Format(GetText("SourceOnly"), SelectedSource);
            }
        }

        public bool ShowSources
        {
            get => _showSources;
            set
            {
                SetProperty(ref _showSources, value);
                // Hiding the source selector also clears the "showing a single source" state.
                if (!value)
                    ShowingSource = false;
            }
        }


        public bool ShowEditContextMenus
        {
            get => _showEditContextMenus;
            set => SetProperty(ref _showEditContextMenus, value);
        }

        private bool _showingSource;

        public bool ShowingSource
        {
            get => _showingSource;
            set
            {
                SetProperty(ref _showingSource, value);
            }
        }

        private void CalculateResultsForSource(IProject project, int source)
        {
            // Recalculates only when the project has averages and the requested source differs
            // from the one already shown. The axis descriptor comes from the first averages key
            // and is null-propagated.
            if (project.Averages.Keys.Any() && ResultCalculation.SourceNumberToShow != source)
            {
                ResultCalculation.SourceNumberToShow = source;
                ResultCalculation.ResultCalculations(project, project.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
                UpdateAll(false);
            }
        }
        private string _sourceOnly;

        public string SourceOnly
        {
            get => _sourceOnly;
            set => SetProperty(ref _sourceOnly, value);
        }

        /// <summary>
        /// Rebuilds the source list and restores the previous choice when possible. Without a
        /// project or per-source results, it sets SourceNumberToShow to 0 and leaves the list empty
        /// and hidden.
        /// </summary>
        protected void SetupSourcesSelection()
        {
            var selectedSource = SelectedSource;
            Sources.Clear();
            ShowSources = false;
            if (ProjectService.CurrentProject == null || !ProjectService.CurrentProject.ResultsPerSource)
            {
                ResultCalculation.SourceNumberToShow = 0;
                return;
            }
            // Impact and Airborne use their own source counts; any other test type uses the facade
            // count. Without a planned L1/L2 measurement the count is 1. For example, Airborne
            // with three planned sources in a ResultViewModel yields Total plus three numbered
            // entries.
            var noOfSources = ProjectService.CurrentProject.CurrentTestType == SuppTask.Impact
                ? ProjectService.CurrentProject.AppSetup.L1L2PlannedMeasurement
                    ? ProjectService.CurrentProject.AppSetup.L2NoOfSourcesImpact
                    : 1
                : ProjectService.CurrentProject.CurrentTestType == SuppTask.Airborne
                    ? ProjectService.CurrentProject.AppSetup.L1L2PlannedMeasurement
                        ? ProjectService.CurrentProject.AppSetup.L1L2NoOfSourcesAirborne
                        : 1
                    : ProjectService.CurrentProject.AppSetup.L1L2PlannedMeasurement
                        ? ProjectService.CurrentProject.AppSetup.L1L2NoOfSourcesFacade
                        : 1;
            if (this is ResultViewModel)
                Sources.Add(GetText("Total"));
            for (var i = 1; i <= noOfSources; i++)
                Sources.Add($"{GetText("SourceNumberPrefix")}{i}");

            // Assigning through the property runs the SelectedSource setter, which recalculates
            // results for that source.
            SelectedSource = Sources.Contains(selectedSource) ? selectedSource : Sources[0];
            ShowSources = true;
        }
        public MvxObservableCollection<string> Relations { get; } = new MvxObservableCollection<string>();
        public string SelectedRelation
        {
            get => _selectedRelation;
            set
            {
                SetProperty(ref _selectedRelation, value);
                if (value == null)
                    return;
                // Any entry after "Total", which is at index 0, counts as a single relation.
                ShowingRelation = Relations.IndexOf(value) > 0;
                UpdateAll(false);
                RelationOnly = string.Format(GetText("RelationOnly"), SelectedRelation);

                if (this is ReverberationViewModel)
                {
                    // Reverberation views rebuild their table, passing themselves as sender, so
                    // LoadData receives true.
                    ProjectServiceSelectedMeasurementsChanged(this, null);
                }
            }
        }

        private string _selectedRelation;
        private bool _showRelations = false;
        public bool ShowRelations
        {
            get => _showRelations;
            set
            {
                SetProperty(ref _showRelations, value);
                if (!value)
                    ShowingRelation = false;
            }
        }
        private bool _showingRelation;

        public bool ShowingRelation
        {
            get => _showingRelation;
            set
            {
                SetProperty(ref _showingRelation, value);
            }
        }
        private string _relationOnly;

        public string RelationOnly
        {
            get => _relationOnly;
            set => SetProperty(ref _relationOnly, value);
        }

        protected void SetupRelationSelection()
        {
            // try to keep the selected relation when it is possible
            var selectedRelation = SelectedRelation;
            // clear the list so that selection wont preserve
            Relations.Clear();
            ShowRelations = false;
            // Relations are offered only with a project, more than one decay and non-impulsive
            // excitation; otherwise the list stays empty and hidden.
            if (ProjectService.CurrentProject == null || ProjectService.CurrentProject.AppSetup.NoOfDecays == 1 || ProjectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive)
                return;
            ShowRelations = true;
            Relations.Add(GetText("Total"));
            // Keeps averages whose Name ends with the CalculateUsing value and whose Name isn't
            // exactly three characters long, ordered by source number, then position number.
            var excAverages = ProjectService.CurrentProject.Averages.Where(a => a.Key.Name
                .EndsWith(ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString()) &&
                a.Key.Name.Length != 3).OrderBy(s => s.Value.SourceNumber).ThenBy(r => r.Value.PositionNumber);
            foreach (var avg in excAverages)
                Relations.Add(avg.Key.LocalName[..^4]);

            // re-assignment of the selected relation
            SelectedRelation = Relations.Contains(selectedRelation) ? selectedRelation : GetText("Total");
        }
        public (double, double) AutoOrManuelScaleMaxMin { get; set; } = (double.NaN, double.NaN);

        private ICommand _removePositionCommand;
        private ICommand _cutPositionCommand;
        protected IMvxCommand<object> _pastePositionCommand;
        private MvxCommand<DragEventArgs> _measDragOverCommand;
        private MvxCommand<DragEventArgs> _dropCommand;
        private string _localizableString;
        private bool _isExpanded;
        protected bool ForceUpdate;
        private int _selectedRowIndex;
        private bool disposedValue;

        /// <summary>
        /// The messenger is optional. With MvxReference.Strong, the messenger keeps a strong
        /// reference to FrequencyMessageHandler.
        /// </summary>
        public BaseResultTableViewModel(IBaProjectService projectService, IMvxTextProvider textProvider, IProgramSettings programSettings,
            IPlotService plotService, ICopyPasteService copyPasteService, IMvxMessenger messenger)
        {
            ProjectService = projectService;
            ProjectService.SelectedMeasurementsChanged += ProjectServiceSelectedMeasurementsChanged;
            _textProvider = textProvider;
            ProgramSettings = programSettings;
            programSettings.DecimalPlacesChanged += ProgramSettings_DecimalPlacesChanged;
            programSettings.ShowStandardDeviationChanged += ProgramSettings_ShowStandardDeviationChanged;
            PlotService = plotService;
            _copyPasteService = copyPasteService;
            messenger?.Subscribe<FrequencyMessage>(FrequencyMessageHandler, MvxReference.Strong);
        }

        /// <summary>
        /// A change in standard-deviation display triggers the same full refresh as a change in
        /// decimal places.
        /// </summary>
        private void ProgramSettings_ShowStandardDeviationChanged(object sender, EventArgs e)
        {
            UpdateAll(false);
        }
        private void ProgramSettings_DecimalPlacesChanged(object sender, EventArgs e)
        {
            UpdateAll(false);
        }

        protected string GetText(string text)
        {
            // Looks the text up with empty namespace and type keys, so only the text key selects
            // the entry.
            return _textProvider.GetText("", "", text);
        }

        public string LocalizableString
        {
            get
            {
                return _localizableString;
            }
            set
            {
                SetProperty(ref _localizableString, value);
            }
        }
        
        protected virtual void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {

            // Settling-time tests clear the table and stop, even when the view is hidden.
            if (ProjectService.CurrentProject.CurrentTestType == SuppTask.SettlingTimeCalc)
            {
                ClearAll();
                return;
            }
            if (!IsVisible)
                return;
            // Detached here and re-attached after the rebuild, so edits made while loading don't
            // reach _dataTable_ColumnChanged.
            if (DataTable != null)
                DataTable.ColumnChanged -= _dataTable_ColumnChanged;

            // Removing before adding keeps exactly one subscription on the current project and its
            // app setup, however often this runs.
            ProjectService.CurrentProject.PropertyChanged -= CurrentProjectPropertyChanged;
            ProjectService.CurrentProject.PropertyChanged += CurrentProjectPropertyChanged;
            ProjectService.CurrentProject.AppSetup.PropertyChanged -= AppSetupPropertyChanged;
            ProjectService.CurrentProject.AppSetup.PropertyChanged += AppSetupPropertyChanged;
            SuppTask = ProjectService.CurrentProject.CurrentTestType;
            // Writes the backing field to skip the setter, which would otherwise store the formula
            // in the app setup, and then raises the notification by hand.
            _selectedParameter = GetLocalResultName(null);
            RaisePropertyChanged("SelectedParameter");
            // Measurements that ended with an exception are left out, and the rest are sorted by
            // start time.
            var positionMeasurements = ProjectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
            var accessoryMeasurements = new List<Measurement>();
            // The right side runs only when there are no position measurements, so
            // accessoryMeasurements stays empty whenever position measurements exist.
            if (positionMeasurements.Count == 0 && !AnyLinkedMeasurementsInCurrentPartition(out accessoryMeasurements))
            {
                ClearAll();
                AddNoMeasurementToTable();
                return;
            }

            RowObjects.Clear();
            // Columns are built from the first position measurement, or from the first linked
            // measurement if there are none.
            AddColumns(positionMeasurements.FirstOrDefault() ?? accessoryMeasurements.FirstOrDefault(), SuppTask);
            LoadData(sender != null);
            RaisePropertyChanged("MeasurementData");
            var isChildView = (sender as BaseResultTableViewModel)?.IsRecalculating;
            if (isChildView == true)
            {
                // Re-assigns the current row and column to themselves, keeping the selection
                // rather than resetting it.
                SelectedRowIndex = SelectedRowIndex;
                ViewsCollection[SelectedView].SelectedIndex = ViewsCollection[SelectedView].SelectedIndex;
            }
            else
            {
                // An out-of-range row moves to row 1 when there is more than one row, otherwise to
                // row 0; with 5 rows and index 7 the result is 1.
                if (SelectedRowIndex < 0 || SelectedRowIndex >= RowObjects.Count)
                    SelectedRowIndex = RowObjects.Count > 1 ? 1 : 0;
                var defaultColumns = DataTable.Columns.Cast<DataColumn>().Where(x => x.ColumnName == "1000");
                if (ViewsCollection[SelectedView].SelectedIndex < 0 || ViewsCollection[SelectedView].SelectedIndex >= DataTable.Columns.Count)
                    ViewsCollection[SelectedView].SelectedIndex = DataTable.Columns.IndexOf(defaultColumns.FirstOrDefault()) - FirstValueColumn;
            }
            UpdateSelectedCell(ViewsCollection[SelectedView].SelectedIndex, SuppFunc.Total);
            DataTable.ColumnChanged += _dataTable_ColumnChanged;
            if (ShouldRefocus) InvokeRefocus();
        }
    }
}
