/*
 * Presents SPC results as a table of averages and receiving-point spectra, one overview plot per
 * level view, and a single-value parameter panel. The constructor builds one LevelOverviewModel
 * per SPCSingleValue member and subscribes to each plot's selection, cursor and dB-axis events.
 * Project or selection changes lead into ProjectServiceSelectedMeasurementsChanged, which rebuilds
 * the columns (AddSPCColumns), fills the rows (LoadData) and restores the selected cell. The
 * DataTable, the RowObjects map from row to model, _expandedGroups and the selected row and band
 * index are shared by all handlers. Table-side and plot-side handlers keep the selected band index
 * equal in every view and move the grid to match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using CalculationSupport = DORRIBEX.Shared.Core.Models.PostProcessing.CalculationSupport;
using Status = DORRIBEX.Shared.Core.Models.PostProcessing.Status;

#nullable disable

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Keeps every non-SPC view on the same frequency band. Most lookups go through
    /// SPCViewsCollection, so SelectedSPCView must be one of the four non-SPC keys (Ls, Lr, LD, Lb)
    /// whenever a table or plot method runs.
    /// </summary>
    public class SPCSpectrumResultViewModel : BaseResultTableViewModel
    {
        /// <summary>
        /// Holds the parameter name shown in the single-value panel. It starts as "SPC", which
        /// SetupParameterSelection keeps when it first runs.
        /// </summary>
        private string _selectedSPCParameter = SPCSingleValue.SPC.ToString();
        private SPCSingleParametersViewModel _singleParametersViewModel;

        /// <summary>
        /// Builds the views before anything reads them. SelectedSPCView and the Lx view model
        /// properties index SPCSingleValueViewsCollection, so InitializeVIewCollections must run
        /// before the view is set to Ls.
        /// </summary>
        public SPCSpectrumResultViewModel(IBaProjectService projectService,
            IMvxTextProvider textProvider, IProgramSettings programSettings, IPlotService plotService,
            ICopyPasteService copyPasteService, IMvxMessenger messenger) : base(projectService, textProvider,
            programSettings, plotService, copyPasteService, messenger)
        {
            // Turns off the base class's result view. This view model shows its own spectrum
            // overview.
            UseResultView = false;

            InitializeVIewCollections();

            SPCSingleParametersViewModel = Mvx.IoCProvider!.IoCConstruct<SPCSingleParametersViewModel>();

            DataTable = new DataTable();

            // Fills the Parameters list. Because "SPC" is already selected, the setter sees no
            // change and does not call UpdateSingleValues here.
            SetupParameterSelection();

            if (ProjectService.CurrentProject != null)
            {
                // Clears the dirty flag once setup is done, but only when a project is loaded.
                ProjectService.CurrentProject.IsDirty = false;
            }

            // Raises a change for SPCResultOverviewViewmodel through the overridden setter. It
            // works only because all five view entries now exist.
            SelectedSPCView = SPCSingleValue.Ls;

            // Both handlers stay attached for as long as programSettings raises events. No code
            // here removes them.
            programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
        }

        /// <summary>
        /// Resolves through the filtered dictionary, so this throws if SelectedSPCView is SPC.
        /// </summary>
        public SPCResultOverviewViewModel SPCResultOverviewViewmodel
            => SPCViewsCollection[SelectedSPCView].SPCResultOverviewViewModel;

        /// <summary>
        /// Reads the view collection directly and does not depend on the current selection. The
        /// theme handler uses these four properties to reach every plot.
        /// </summary>
        public SPCResultOverviewViewModel LsViewModel => SPCSingleValueViewsCollection[SPCSingleValue.Ls]
            .SPCResultOverviewViewModel;


        public SPCResultOverviewViewModel LrViewModel => SPCSingleValueViewsCollection[SPCSingleValue.Lr]
                .SPCResultOverviewViewModel;

        public SPCResultOverviewViewModel LbViewModel => SPCSingleValueViewsCollection[SPCSingleValue.Lb]
            .SPCResultOverviewViewModel;
        public SPCResultOverviewViewModel LDViewModel => SPCSingleValueViewsCollection[SPCSingleValue.LD]
            .SPCResultOverviewViewModel;

        /// <summary>
        /// Builds a new dictionary on every access, leaving out the SPC entry. The
        /// LevelOverviewModel values are the same objects as in SPCSingleValueViewsCollection, so
        /// changes made through this copy reach the shared views.
        /// </summary>
        private Dictionary<SPCSingleValue, LevelOverviewModel> SPCViewsCollection =>
            SPCSingleValueViewsCollection
                .Where(c => c.Key != SPCSingleValue.SPC)
                .ToDictionary(c => c.Key, c => c.Value);
        public SPCSingleParametersViewModel SPCSingleParametersViewModel
        {
            get => _singleParametersViewModel;
            set => SetProperty(ref _singleParametersViewModel, value);
        }

        /// <summary>
        /// Raises a change for SPCResultOverviewViewmodel after the base value is set, because that
        /// property is derived from the view selection.
        /// </summary>
        public override SPCSingleValue SelectedSPCView
        {
            get => base.SelectedSPCView;
            set
            {
                base.SelectedSPCView = value;
                RaisePropertyChanged(nameof(SPCResultOverviewViewmodel));
            }
        }


        /// <summary>
        /// Runs UpdateSingleValues only when the value really changes. Assigning the current value
        /// again leaves the single-value panel as it is.
        /// </summary>
        public string SelectedSPCParameter
        {
            get => _selectedSPCParameter;
            set
            {
                var oldValue = _selectedSPCParameter;
                SetProperty(ref _selectedSPCParameter, value);
                if (oldValue != value) UpdateSingleValues();
            }
        }

        public MvxObservableCollection<string> Parameters { get; } = new();

        /// <summary>
        /// Reports the band column offset (0 = first band) of the currently selected view. Column
        /// math adds FirstValueColumn to it to reach a grid column.
        /// </summary>
        protected override int SelectedIndex
        {
            get => SPCResultOverviewViewmodel.SelectedIndex;
        }

        /// <summary>
        /// Adds one LevelOverviewModel for each key: SPC, Ls, Lr, LD and Lb. Each one's plot is
        /// tagged with the same key and marked IsSPC. All five share the same selection, cursor,
        /// dB-axis and recalculation handlers, so an event from any plot reaches one code path.
        /// Insertion order decides the order in which SPCViewsCollection and LoadData walk the
        /// views.
        /// </summary>
        private void InitializeVIewCollections()
        {
            var lsViewModel = Mvx.IoCProvider!.IoCConstruct<SPCResultOverviewViewModel>();
            lsViewModel.SpectrumPlotModel.SPCSingleValue = SPCSingleValue.SPC;
            lsViewModel.SpectrumPlotModel.SelectedSPCViewEvent += SpectrumPlotModelSelectedSPCEvent;
            lsViewModel.SpectrumPlotModel.SPCCursorAction += SpectrumPlotModelSPCCursorAction;
            lsViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lsViewModel.SpectrumPlotModel.IsSPC = true;

            // The SPC entry is kept here for the collection only. SPCViewsCollection leaves it
            // out, so it never gets table rows or cursor syncing.
            SPCSingleValueViewsCollection.Add(SPCSingleValue.SPC,
                new LevelOverviewModel(SPCSingleValue.SPC, lsViewModel, GetText(nameof(SPCSingleValue.SPC))));
            SPCSingleValueViewsCollection[SPCSingleValue.SPC].SPCReCalculateNeeded +=
                SPCResultViewModel_ReCalculateNeeded;

            var lrViewModel = Mvx.IoCProvider!.IoCConstruct<SPCResultOverviewViewModel>();
            lrViewModel.SpectrumPlotModel.SPCSingleValue = SPCSingleValue.Ls;
            lrViewModel.SpectrumPlotModel.SelectedSPCViewEvent += SpectrumPlotModelSelectedSPCEvent;
            lrViewModel.SpectrumPlotModel.SPCCursorAction += SpectrumPlotModelSPCCursorAction;
            lrViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lrViewModel.SpectrumPlotModel.IsSPC = true;

            SPCSingleValueViewsCollection.Add(SPCSingleValue.Ls,
                new LevelOverviewModel(SPCSingleValue.Ls, lrViewModel, GetText("Ls")));
            SPCSingleValueViewsCollection[SPCSingleValue.Ls].SPCReCalculateNeeded +=
                SPCResultViewModel_ReCalculateNeeded;

            var lbViewModel = Mvx.IoCProvider!.IoCConstruct<SPCResultOverviewViewModel>();
            lbViewModel.SpectrumPlotModel.SPCSingleValue = SPCSingleValue.Lr;
            lbViewModel.SpectrumPlotModel.SelectedSPCViewEvent += SpectrumPlotModelSelectedSPCEvent;
            lbViewModel.SpectrumPlotModel.SPCCursorAction += SpectrumPlotModelSPCCursorAction;
            lbViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lbViewModel.SpectrumPlotModel.IsSPC = true;

            SPCSingleValueViewsCollection.Add(SPCSingleValue.Lr,
                new LevelOverviewModel(SPCSingleValue.Lr, lbViewModel, GetText("Lr")));
            SPCSingleValueViewsCollection[SPCSingleValue.Lr].SPCReCalculateNeeded +=
                SPCResultViewModel_ReCalculateNeeded;

            var ldViewModel = Mvx.IoCProvider!.IoCConstruct<SPCResultOverviewViewModel>();
            ldViewModel.SpectrumPlotModel.SPCSingleValue = SPCSingleValue.LD;
            ldViewModel.SpectrumPlotModel.SelectedSPCViewEvent += SpectrumPlotModelSelectedSPCEvent;
            ldViewModel.SpectrumPlotModel.SPCCursorAction += SpectrumPlotModelSPCCursorAction;
            ldViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            ldViewModel.SpectrumPlotModel.IsSPC = true;


            SPCSingleValueViewsCollection.Add(SPCSingleValue.LD,
                new LevelOverviewModel(SPCSingleValue.LD, ldViewModel, GetText(nameof(SPCSingleValue.LD))));
            SPCSingleValueViewsCollection[SPCSingleValue.LD].SPCReCalculateNeeded +=
                SPCResultViewModel_ReCalculateNeeded;

            var lslViewModel = Mvx.IoCProvider!.IoCConstruct<SPCResultOverviewViewModel>();
            lslViewModel.SpectrumPlotModel.SPCSingleValue = SPCSingleValue.Lb;
            lslViewModel.SpectrumPlotModel.SelectedSPCViewEvent += SpectrumPlotModelSelectedSPCEvent;
            lslViewModel.SpectrumPlotModel.SPCCursorAction += SpectrumPlotModelSPCCursorAction;
            lslViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lslViewModel.SpectrumPlotModel.IsSPC = true;

            SPCSingleValueViewsCollection.Add(SPCSingleValue.Lb,
                new LevelOverviewModel(SPCSingleValue.Lb, lslViewModel, GetText("Lb")));
            SPCSingleValueViewsCollection[SPCSingleValue.Lb].SPCReCalculateNeeded +=
                SPCResultViewModel_ReCalculateNeeded;
        }

        /// <summary>
        /// Recolors the title, legend, plot border and both axes of the four level plots from the
        /// current theme brushes. It invalidates each plot with updateData true, so the new colors
        /// are drawn.
        /// </summary>
        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            SetOxyPlotThemeColor(LsViewModel.PlotModel);
            SetGridLinesColor(LsViewModel.PlotModel.DBAxis);
            SetGridLinesColor(LsViewModel.PlotModel.BandsAxis);

            SetOxyPlotThemeColor(LrViewModel.PlotModel);
            SetGridLinesColor(LrViewModel.PlotModel.DBAxis);
            SetGridLinesColor(LrViewModel.PlotModel.BandsAxis);

            SetOxyPlotThemeColor(LbViewModel.PlotModel);
            SetGridLinesColor(LbViewModel.PlotModel.DBAxis);
            SetGridLinesColor(LbViewModel.PlotModel.BandsAxis);

            SetOxyPlotThemeColor(LDViewModel.PlotModel);
            SetGridLinesColor(LDViewModel.PlotModel.DBAxis);
            SetGridLinesColor(LDViewModel.PlotModel.BandsAxis);

            LsViewModel.PlotModel.InvalidatePlot(true);

            LrViewModel.PlotModel.InvalidatePlot(true);

            LbViewModel.PlotModel.InvalidatePlot(true);

            LDViewModel.PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Handles a cursor move on any plot. It first gives every view the band index from the
        /// event. Views that already hold that index are skipped, so their setters are not run
        /// again.
        /// </summary>
        private void SpectrumPlotModelSPCCursorAction(object sender, SPCCursorActionEventArgs e)
        {
            foreach (var view in SPCViewsCollection)
            {
                if (view.Value.SelectedIndex == e.Index)
                {
                    continue;
                }

                view.Value.SelectedIndex = e.Index;
            }

            // Stops here while the table or grid is empty, because the row lookups below index
            // DataTable.Rows.
            if (DataTable.Rows.Count == 0 || DataGrid.Columns.Count == 0)
                return;
            // When the stored row index is out of range, the row index moves to the first row of
            // the event's group. When the current row belongs to another group and the move came
            // from a plot cursor, it also jumps to that group's first row. Both searches are
            // skipped while a key press is being handled. For example, with the Lr row selected
            // and a cursor move on the LD plot, the first LD row becomes selected.
            if (DataTable.Rows.Count <= SelectedRowIndex)
                for (var i = 0; i < DataTable.Rows.Count; i++)
                {
                    if (DataTable.Rows[i].ItemArray[1] is TypeText spcTypeText &&
                        spcTypeText.Group == e.SingleValue.ToString() && !PlotService.IsExecutingKeyPressedEvent)
                    {
                        SelectedRowIndex = i;
                        break;
                    }
                }
            else if (DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText oldTypeText &&
                     oldTypeText.Group != e.SingleValue.ToString() && e.PlotCursorAction)
                for (var i = 0; i < DataTable.Rows.Count; i++)
                {
                    if (DataTable.Rows[i].ItemArray[1] is TypeText spcTypeText &&
                        spcTypeText.Group == e.SingleValue.ToString() && !PlotService.IsExecutingKeyPressedEvent)
                    {
                        SelectedRowIndex = i;
                        break;
                    }
                }

            // Scrolls only if the band column exists. For example, with FirstValueColumn 4 and
            // band 10, the grid needs more than 14 columns.
            if (DataGrid.Columns.Count > SelectedIndex + FirstValueColumn && DataGrid.Columns.Count != 0)
            {
                // Runs the scroll later, at Input priority. The guard is repeated inside because
                // the grid can be rebuilt before the queued action runs.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (DataGrid.Columns.Count == 0 || SelectedRowIndex >= MeasurementData.Count ||
                        DataGrid.Columns.Count <= SelectedIndex + FirstValueColumn) return;
                    DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex],
                        DataGrid.Columns[SelectedIndex + FirstValueColumn]);
                    SetGridCurrentCell();
                    SetTablecursor(e.Index, SelectedRowIndex);
                }));
            }
        }

        /// <summary>
        /// Handles a plot asking to show another level view. It switches the view and selects the
        /// matching receiving-point row, but not while a key press is being handled.
        /// </summary>
        private void SpectrumPlotModelSelectedSPCEvent(object sender, SelectedSPCViewEventArgs e)
        {
            if (PlotService.IsExecutingKeyPressedEvent)
                return;

            SelectedSPCView = e.SingleValue;

            // Only searches rows backed by SPCOverviewPositionModel, so the Ls average row is
            // never chosen here. When a partition and a position are set, the match also needs the
            // same source and receiver room IDs (-1 stands for a missing room). With a position
            // only, it matches type and position name. Otherwise it takes the first row of that
            // type.
            var rowItem = RowObjects.Where(x => x.Value is SPCOverviewPositionModel).FirstOrDefault(x =>
                _currentPartition != null && !string.IsNullOrEmpty(_currentPosition)
                    ? ((SPCOverviewPositionModel)x.Value).Type == e.SingleValue &&
                      ((SPCOverviewPositionModel)x.Value).PositionName == _currentPosition &&
                      ((SPCOverviewPositionModel)x.Value).Measurement.SourceRoomID == (_currentPartition.SourceRoom
                          ?.RoomID ?? -1) &&
                      ((SPCOverviewPositionModel)x.Value).Measurement.ReceiverRoomID == (_currentPartition.ReceiverRoom
                          ?.RoomID ?? -1)
                    : !string.IsNullOrEmpty(_currentPosition)
                        ? ((SPCOverviewPositionModel)x.Value).Type == e.SingleValue &&
                          ((SPCOverviewPositionModel)x.Value).PositionName == _currentPosition
                        : ((SPCOverviewPositionModel)x.Value).Type == e.SingleValue);

            // FirstOrDefault on the dictionary gives a default pair when nothing matches, and its
            // null Value ends the handler here.
            if (rowItem.Value == null) return;

            var rowIndex = DataTable.Rows.IndexOf(rowItem.Key);

            SelectedRowIndex = rowIndex;

            DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex]);
        }

        /// <summary>
        /// Copies the dB range of the axis that changed to every view's spectrum plot, so all plots
        /// share one scale. The tuple is stored as (max, min), and LoadData reads it back in that
        /// order.
        /// </summary>
        private void SpectrumPlotModelDbAxisChanged(object sender, EventArgs e)
        {
            if (sender is DBAxis axis)
            {
                AutoOrManuelScaleMaxMin = (axis.ActualMaximum, axis.ActualMinimum);
                foreach (var view in SPCViewsCollection.Where(x => x.Value.SpectrumViewModel != null))
                {
                    view.Value.SpectrumViewModel.PlotModel.SetDBRange(axis.ActualMinimum, axis.ActualMaximum);
                    view.Value.SpectrumViewModel.AutoOrManuelScaleMaxMin = AutoOrManuelScaleMaxMin;
                }
            }
        }

        /// <summary>
        /// Raises the localized-text property at once. The parameter list, the table and the single
        /// values are only rebuilt while the view is visible. The null sender makes LoadData run
        /// with loadAverages false.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));

            if (IsVisible)
            {
                SetupParameterSelection();
                ProjectServiceSelectedMeasurementsChanged(null, new());
                UpdateSingleValues();
            }
        }

        /// <summary>
        /// Refreshes only for the "SPCCalculationCompleted" property, and only while the view is
        /// visible.
        /// </summary>
        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SPCCalculationCompleted" && IsVisible)
                RefreshData();
        }

        /// <summary>
        /// Refills Parameters from a fixed list of five names. Without a project it returns after
        /// clearing the list, and the selected parameter keeps its old value.
        /// </summary>
        private void SetupParameterSelection()
        {
            var oldSelectedParameter = SelectedSPCParameter;

            Parameters.Clear();

            var project = ProjectService.CurrentProject;
            if (project == null)
                return;

            foreach (var value in new[]
                     {
                         SPCSingleValue.SPC, SPCSingleValue.LD, SPCSingleValue.Ls, SPCSingleValue.Lr, SPCSingleValue.Lb
                     })
            {
                Parameters.Add(value.ToString());
            }

            // Keeps the previous choice if it is still listed, otherwise picks SPC. SPC is always
            // in the fixed list, so the FirstOrDefault fallback is only reached if that list
            // changes.
            SelectedSPCParameter = Parameters.Contains(oldSelectedParameter)
                ? oldSelectedParameter
                : Parameters.Contains(SPCSingleValue.SPC.ToString())
                    ? SPCSingleValue.SPC.ToString()
                    : Parameters.FirstOrDefault();
        }


        private void OnSPCCalculationCompleted(object sender, EventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Any view that reports it needs recalculation triggers a full RefreshData, not only that
        /// view.
        /// </summary>
        private void SPCResultViewModel_ReCalculateNeeded(object sender, SPCReCalculateNeededEventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Rebuilds the whole table from the selected measurements, but only while visible.
        /// ColumnChanged is detached during the rebuild so the cells being filled do not run the
        /// edit handler. It is attached again at the end.
        /// </summary>
        protected override void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {
            if (!IsVisible)
                return;
            if (DataTable != null)
                DataTable.ColumnChanged -= _dataTable_ColumnChanged;
            // Removes the handler before adding it, so CurrentProject never ends up with more than
            // one subscription however often this runs.
            ProjectService.CurrentProject.PropertyChanged -= CurrentProjectPropertyChanged;
            ProjectService.CurrentProject.PropertyChanged += CurrentProjectPropertyChanged;

            // Leaves out measurements that failed with an exception and sorts the rest by start
            // time. The same filter is used in LoadData.
            var measurements = ProjectService.SelectedMeasurements.Where(m => m.UnexpectedException == null)
                .OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
            if (measurements.Count == 0)
            {
                ClearAll();
                AddNoMeasurementToTable();
            }
            else
            {
                // The map from row to model has to be cleared before the columns are rebuilt,
                // because AddSPCColumns replaces the DataTable and the old rows are no longer
                // valid keys.
                RowObjects.Clear();
                // AddSPCColumns only checks whether this measurement is null; the band columns
                // come from the current partition.
                AddSPCColumns(measurements.FirstOrDefault());
                LoadData(sender != null);

                RaisePropertyChanged(nameof(MeasurementData));

                // During a recalculation the current row and band are assigned to themselves. This
                // runs their setters again with the same values, so the selection stays where it
                // was.
                if (sender is BaseResultTableViewModel { IsRecalculating: true })
                {
                    SelectedRowIndex = SelectedRowIndex;
                    SPCViewsCollection[SelectedSPCView].SelectedIndex = SPCViewsCollection[SelectedSPCView].SelectedIndex;
                }
                else
                {
                    // Resets an out-of-range row index to the second row when there are several
                    // rows, else to the first. For example, with 5 rows and an index of 7 it
                    // becomes 1.
                    if (SelectedRowIndex < 0 || !(SelectedRowIndex < RowObjects.Count)) SelectedRowIndex = RowObjects.Count > 1 ? 1 : 0;

                    // Defaults the band to the column named "1000". For example, if that column
                    // sits at table index 14 with FirstValueColumn 4, the band index becomes 10.
                    // This only happens when the stored index is negative or not below the table's
                    // column count.
                    var dataColumns = DataTable.Columns.Cast<DataColumn>()
                        .Where(x => x.ColumnName == "1000");
                    if(SPCViewsCollection[SelectedSPCView].SelectedIndex < 0 || !(SPCViewsCollection[SelectedSPCView].SelectedIndex < DataTable.Columns.Count))
                        SPCViewsCollection[SelectedSPCView].SelectedIndex = DataTable.Columns.IndexOf(dataColumns.FirstOrDefault()) - FirstValueColumn;
                }

                // Selects the same cell in the grid and in every plot.
                UpdateSelectedSPCCell(
                    SPCViewsCollection[SelectedSPCView].SelectedIndex,
                    SelectedSPCView);
                DataTable.ColumnChanged += _dataTable_ColumnChanged;

                if (ShouldRefocus) InvokeRefocus();

            }
        }

        /// <summary>
        /// Replaces the DataTable and the column descriptors together, so each descriptor's Index
        /// equals its position in DataTable.Columns. With bands, the layout is Toggle 0, Type 1,
        /// Quality 2, Link 3, then the bands from FirstValueColumn 4, then Summary, then
        /// GroupMarker. For example, 21 bands give SummaryColumn 25, GroupMarker 26 and 27 columns.
        /// </summary>
        protected void AddSPCColumns(Measurement measurement)
        {
            var currIndex = 0;

            _columnsData = [];

            DataTable = new();
            DataTable.Columns.Clear();
            DataTable.Rows.Clear();

            AddColumn("Toggle", ref currIndex, false, typeof(bool));
            AddColumn(GetText("Type"), ref currIndex, false, typeof(TypeText));
            // StatusColumn points at the Quality column here. The branch below moves it to the
            // Summary column when there are no bands.
            StatusColumn = currIndex;
            AddColumn(GetText("Quality"), ref currIndex, false, typeof(QualityImage));
            AddColumn(GetText("Link"), ref currIndex, false, typeof(LinkIcon));

            // Without a measurement or a current partition there are no band columns.
            // FirstValueColumn then points at GroupMarker.
            if (measurement == null || ProjectService.CurrentProject.CurrentPartition == null)
            {
                StatusColumn = currIndex;
                AddColumn(GetText("Summary"), ref currIndex, false, typeof(TypeText));
                SummaryColumn = currIndex;
                FirstValueColumn = currIndex;
                AddColumn("GroupMarker", ref currIndex, false, typeof(string));
                return;
            }

            FirstValueColumn = currIndex;
            // Gets the band count and the frequency labels from the project's display axis for the
            // partition's frequency range. Each band column is named after its frequency.
            var freqResolution = ProjectService.CurrentProject.GetDisplayAxisDescriptor(ProjectService.CurrentProject
                .CurrentPartition.FrequencyRange);
            for (var i = 0; i < freqResolution.NoOfBands; i++)
                AddColumn(FrequencyConverter.GetFrequency(i, freqResolution.FirstValue, freqResolution.Delta),
                    ref currIndex, false, typeof(Models.ValueDouble));
            // Summary and GroupMarker always come last. The row builders depend on this when they
            // write to _columnsData.Count - 2 and - 1.
            SummaryColumn = currIndex;
            AddColumn(GetText("Summary"), ref currIndex, false, typeof(TypeText));
            AddColumn("GroupMarker", ref currIndex, false, typeof(string));
        }

        /// <summary>
        /// Appends a descriptor and a DataColumn, then moves currIndex past them. Dots in names
        /// become commas, so "31.5" is stored as "31,5", and the "1000" lookup depends on these
        /// exact names.
        /// </summary>
        private void AddColumn(string name, ref int currIndex, bool localizeName, Type type)
        {
            name = name.Replace(".", ",");
            var localName = localizeName ? _textProvider.GetText("", "", name) : name;
            // The toggle column gets an empty caption and local name, while its column name stays
            // "Toggle".
            localName = localName == "Toggle" ? "" : localName;
            _columnsData.Add(new()
            {
                Name = name,
                LocalName = localName,
                Index = currIndex++
            });

            DataTable.Columns.Add(new DataColumn()
            {
                DataType = type, Caption = name == "Toggle" ? "" : localName, ColumnName = name
            });
        }

        /// <summary>
        /// Clears the averages held by the four level views and forgets which groups were expanded,
        /// so the next rebuild starts from that cleared state.
        /// </summary>
        protected override void ClearAll()
        {
            base.ClearAll();

            SPCResultOverviewViewmodel.ClearData();

            SPCSingleParametersViewModel.ClearData();

            foreach (var view in SPCViewsCollection)
            {
                view.Value.Average = null;
                view.Value.SPCAverage = null;
            }

            _expandedGroups.Clear();
        }

        /// <summary>
        /// Builds the band-less layout of six columns. The single placeholder row puts the "no
        /// measurements" text in the Type cell, fills the Summary cell at index 4 and leaves
        /// GroupMarker at index 5 empty.
        /// </summary>
        protected override void AddNoMeasurementToTable()
        {
            AddSPCColumns(null);

            var rowItems = new object[_columnsData.Count];
            var j = 0;
            rowItems[j++] = false;
            rowItems[j++] = new TypeText(SPCSingleValue.Ls.ToString(), GetText("NoMeasurementsFound"));
            rowItems[j++] = new QualityImage(Status.NoComparison, string.Empty);
            rowItems[j++] = new LinkIcon();
            rowItems[j++] = new TypeText(string.Empty, string.Empty);
            rowItems[j] = null;

            DataTable.Rows.Add(rowItems);

            RaisePropertyChanged(nameof(MeasurementData));
        }

        /// <summary>
        /// Unless ForceUpdate is set, an empty project, an empty selection or a Transmission test
        /// clears everything instead. Averages must be calculated before UpdateSpectrum reads
        /// project.SPCAverages.
        /// </summary>
        protected override void RefreshData()
        {
            var currentProject = ProjectService.CurrentProject;
            if (!ForceUpdate && (currentProject.Measurements.Count == 0 ||
                                 ProjectService.SelectedMeasurements.Count == 0 ||
                                 ProjectService.CurrentProject.CurrentTestType == SuppTask.Transmission))
            {
                ClearAll();
                return;
            }

            SPCCalculations.CalculateAverages(ProjectService);

            UpdateSpectrum(currentProject);

            UpdateSingleValues();

            UpdateTable(currentProject);

            // Passes the selected view's average with position index -1, so no receiving point is
            // highlighted.
            var average = SPCViewsCollection[SelectedSPCView].SPCAverage;
            SPCResultOverviewViewmodel.SetData(SelectedSPCView,average, -1);

            AutoscaleAllToSameRange();
        }

        /// <summary>
        /// Redraws only the selected view's plot. The first spectrum of each non-empty averages
        /// entry is added as a background curve named after its key.
        /// </summary>
        private void UpdateSpectrum(IProject project)
        {
            SPCResultOverviewViewmodel.ClearData();
            if (project.SPCAverages == null || project.SPCAverages.Count() == 0) return;

            foreach (var pair in project.SPCAverages)
            {
                var valueArray = pair.Value;

                if (valueArray == null || valueArray.Count == 0)
                    continue;
                var singleSpectrum = valueArray.FirstOrDefault();
                if (singleSpectrum != null && singleSpectrum.Values != null) PartitionOverviewViewModelHelper.AddSpectrum(SPCResultOverviewViewmodel.SpectrumPlotModel, singleSpectrum, pair.Key.Name, SpectrumType.BackgroundFan);
            }

            SPCResultOverviewViewmodel.SpectrumPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Enum.TryParse leaves the enum's default value when the text is not a member name, and
        /// SetData then gets that default.
        /// </summary>
        private void UpdateSingleValues()
        {
            SPCSingleParametersViewModel.ClearData();

            Enum.TryParse(SelectedSPCParameter, out SPCSingleValue spcSingleValue);

            SPCSingleParametersViewModel.SetData(spcSingleValue);
        }

        /// <summary>
        /// The &amp;&amp; binds tighter than ||. The table is cleared when there are no
        /// measurements, or when nothing is selected and no linked measurements exist, or when the
        /// test is Transmission. ForceUpdate overrides all three.
        /// </summary>
        private void UpdateTable(IProject project)
        {
            if (!ForceUpdate && (project.Measurements.Count == 0 ||
                                 ProjectService.SelectedMeasurements.Count == 0 &&
                                 !AnyLinkedMeasurementsInCurrentPartition(out _) ||
                                 ProjectService.CurrentProject.CurrentTestType == SuppTask.Transmission))
            {
                ClearAll();
                AddNoMeasurementToTable();
                return;
            }

            // When the selected row is a receiving point, the spectrum in its group row is
            // refreshed. The group is found by the type of its first position, and the spectrum
            // comes from project.Averages by parameter name.
            if (RowObjects.Count > 0)
            {
                var currentRow = DataTable.Rows[SelectedRowIndex];
                var overviewAverages = RowObjects.Where(x =>
                    x.Value is SPCOverviewAverageModel average &&
                    average.OverViewPositions.Count > 0);
                if (RowObjects[currentRow] is SPCOverviewPositionModel OverviewPositionModel)
                {
                    var overviewParent = overviewAverages.FirstOrDefault(x =>
                        ((SPCOverviewAverageModel)x.Value).OverViewPositions.FirstOrDefault()?.Type ==
                        OverviewPositionModel.Type);

                    if (overviewParent.Value != null)
                    {
                        var index = MeasurementData.Table.Rows.IndexOf(overviewParent.Key);
                        var currentGroupRow = MeasurementData.Table.Rows[index];

                        var spectrumArray =
                            project.Averages.Values.FirstOrDefault(v => v.ParameterName == OverviewPositionModel.Type.ToString());
                        UpdateSpectrumInTable(currentGroupRow, spectrumArray);
                    }
                }

                var SPCGroupRow = DataTable.Rows[0];
                // Row 0 is the LS row and gets the LS average, or is cleared when there is none.
                UpdateSpectrumInTable(SPCGroupRow, project.SPCAverages.Values.FirstOrDefault(v => v?.FirstOrDefault()?.ParameterName == SPCSingleValue.Ls.ToString())?.FirstOrDefault());

            }

            // All plots are rescaled after the table changes.
            AutoscaleAllToSameRange();
        }

        /// <summary>
        /// Applies a user cell selection to the plots. It ignores the first column, read-only grids
        /// and empty events.
        /// </summary>
        public override void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // The toggle column at display index 0 is left to the expand and collapse logic and
            // never moves the cursor.
            if (!IsVisible ||
                e == null || e.AddedCells.Count == 0 ||
                DataGrid.CurrentCell.Item is not DataRowView row ||
                sender is BKDataGrid { IsReadOnly: true } ||
                DataGrid.CurrentColumn.DisplayIndex == 0)
                return;
            
            // Update ValueDouble objects EditMode
            if (SelectedIndex != -1 && SelectedRowIndex != -1 && RowObjects.Keys.Count() != 0 && RowObjects.Keys.Count() > SelectedRowIndex)
            {
                // Takes the old cell out of edit mode before the selection moves, and only when
                // that cell holds a ValueDouble.
                var dataRow = DataTable.Rows[SelectedRowIndex];
                if (dataRow != null && SelectedIndex + FirstValueColumn < dataRow.ItemArray.Count())
                {
                    var oldValue = dataRow.ItemArray[SelectedIndex + FirstValueColumn];
                    if(oldValue is Models.ValueDouble oldVal) oldVal.InEditMode = false;
                }
            }
            
            var dr = row.Row;
            var typeText = (TypeText)dr.ItemArray[1];

            // Every row builder stores the SPCSingleValue name as the TypeText group, so
            // Enum.Parse gets a member name.
            var newSPCView = (SPCSingleValue)Enum.Parse(typeof(SPCSingleValue), typeText.Group);
            _currentPosition = typeText.Text;
            var linkObj = dr.ItemArray[3];
            // Looks up the partition through the row's link icon, matching its source and receiver
            // rooms, so a later plot-driven row search can use it.
            if (linkObj is LinkIcon link && link.Partition != null)
                _currentPartition = ProjectService.CurrentProject.Partitions.FirstOrDefault(x =>
                    x.SourceRoom == link.Partition.SourceRoom && x.ReceiverRoom == link.Partition.ReceiverRoom);
            // Maps the grid column to a band index. Lead columns and the Summary column keep the
            // first view's band. For example, with FirstValueColumn 4, display index 9 gives band
            // 5, and with SummaryColumn 25, display index 25 gives 21, which equals SummaryColumn
            // - FirstValueColumn and is replaced.
            var SelectedIndexColumn = DataGrid.CurrentColumn.DisplayIndex < FirstValueColumn
                ? SPCViewsCollection.First().Value.SelectedIndex
                : DataGrid.CurrentColumn.DisplayIndex - FirstValueColumn;
            if (SelectedIndexColumn == SummaryColumn - FirstValueColumn)
                SelectedIndexColumn = SPCViewsCollection.First().Value.SelectedIndex;
            PlotService.SelectedBandIndex = SelectedIndexColumn;

            SelectedRowIndex = DataTable.Rows.IndexOf(dr);

            UpdateSelectedSPCCell(SelectedIndexColumn, newSPCView);

           

            // Finds where the row's position sits in the view average's positions, so the overview
            // can highlight it. Group rows and the Ls row keep -1.
            var average = SPCViewsCollection[SelectedSPCView].SPCAverage;
            var index = -1;
            if (RowObjects.ContainsKey(dr))
            {
                if (RowObjects[dr] is SPCOverviewPositionModel OverviewPositionModel && average?.OverViewPositions != null)
                    index = average.OverViewPositions.IndexOf(OverviewPositionModel);
            }
            SPCResultOverviewViewmodel.SetData(SelectedSPCView, average, index);

            // These fields are only meant for the selection above. Once they are cleared, later
            // plot-driven searches match on type alone.
            _currentPosition = string.Empty;
            _currentPartition = null;

            // Clears the project's current measurement without clearing the table.
            ProjectService.CurrentProject.SetCurrentMeasurementNoClear(null);
            ShowEditContextMenus = false;
        }

        /// <summary>
        /// Rebuilds the rows before setting up parameters, then refreshes the spectra and the
        /// single values.
        /// </summary>
        protected override void ViewAppeared()
        {
            ProjectServiceSelectedMeasurementsChanged(null, new());
            SetupParameterSelection();
            RefreshData();
        }

        /// <summary>
        /// Does nothing unless at least one selected measurement is an SPC test. For each of the
        /// four views it finds the averages entry whose key LocalName equals the view's name,
        /// builds its model, draws its plot and appends its table rows. When no entry matches, the
        /// default pair has a null Key and Value.
        /// </summary>
        protected override void LoadData(bool loadAverages)
        {
            var measurements = ProjectService.SelectedMeasurements.Where(m => m.UnexpectedException == null)
                .OrderBy(m => m.StartDateTimeOffset.DateTime)
                .ToList();

            if (!measurements.Any(x => x.TestType == SuppTask.SPC))
                return;

            var project = ProjectService.CurrentProject;

            SPCCalculations.CalculateAverages(ProjectService);

            foreach (var view in SPCViewsCollection)
            {
                var allViews = new MvxObservableCollection<SPCOverviewAverageModel>();
                var function = view.Key;
                var viewmodel = view.Value.SPCResultOverviewViewModel;

                var values =
                    project.SPCAverages.FirstOrDefault(a => a.Key.LocalName == function.ToString());
                // Ls becomes one average with its own adjusted spectrum. The other views become a
                // group with one position per receiving point.
                if (function == SPCSingleValue.Ls)
                {
                    var average = new SPCOverviewAverageModel
                    {
                        LocalizedAverage = function.ToString(),
                        Unit = string.Empty,
                        NumberOfDecimals = 1,
                        Type = function,
                        OverViewPositions = new MvxObservableCollection<SPCOverviewPositionModel>()
                    };

                    average.Spectrum = SPCPartitionHelper.AdjustSpectrum(
                        values.Value?.FirstOrDefault(),
                        project.AppSetup);
                    var spcSpectrum = average;
                    allViews.Add(spcSpectrum);
                }
                else
                {
                    var allSPCResultModels = new SPCOverviewAverageModel
                    {
                        LocalizedAverage = function.ToString(),
                        Unit = string.Empty,
                        NumberOfDecimals = 1,
                        Type = function,
                        OverViewPositions = new MvxObservableCollection<SPCOverviewPositionModel>()
                    };
                    // Numbers receiving points from 1. For example, three spectra give the
                    // position names prefix1, prefix2 and prefix3 with Position 1 to 3. A null
                    // entry still adds a position, but with a null spectrum.
                    if (values.Value != null)
                        for (var i = 1; i <= values.Value.Count; i++)
                        {
                            CPBSpectrum cpbSpectrum = null;
                            if (values.Value[i - 1] != null)
                                cpbSpectrum = SPCPartitionHelper.AdjustSpectrum(values.Value[i - 1], project.AppSetup);

                            allSPCResultModels.OverViewPositions.Add(new SPCOverviewPositionModel
                            {
                                PositionName = $"{GetText("ReceivingPointPrefix")}{i}",
                                Position = i,
                                Unit = "dB",
                                NumberOfDecimals = 1,
                                Type = function,
                                Spectrum = cpbSpectrum
                            });
                        }

                    allViews.Add(allSPCResultModels);
                }

                // Without a current partition, each view gets a placeholder row built from a null
                // average instead of a plot.
                if (project.CurrentPartition != null)
                {
                    var selectedSpectrum =
                        allViews.FirstOrDefault(c => c.Type == view.Key);
                    if (viewmodel != null && values.Key != null)
                    {
                        var autoOrManuelScaleMaxMin = viewmodel.AutoOrManuelScaleMaxMin;
                        // Uses the stored range (Item1 = max, Item2 = min) only when both ends are
                        // numbers. Otherwise the default dB axis is used.
                        if ((!double.IsNaN(autoOrManuelScaleMaxMin.Item2) && !double.IsNaN(autoOrManuelScaleMaxMin.Item1)))
                        {
                            SPCPartitionHelper.SetSpectrumPlotTo(viewmodel.SpectrumPlotModel,
                              selectedSpectrum, view.Value.Selected, function.ToString(), false, autoOrManuelScaleMaxMin.Item1, autoOrManuelScaleMaxMin.Item2);
                        }
                        else
                        {
                            SPCPartitionHelper.SetSpectrumPlotTo(viewmodel.SpectrumPlotModel,
                            selectedSpectrum, view.Value.Selected, function.ToString(), false);
                            viewmodel.SpectrumPlotModel.SetDBAxisToDefault();
                        }

                        viewmodel.SpectrumPlotModel.InvalidatePlot(true);
                    }

                    // The average is stored on the view so that RefreshData and
                    // SelectedCellsChanged can pass it to the overview later.
                    view.Value.SPCAverage = selectedSpectrum;
                    AddSPCResultTableData(function, selectedSpectrum);
                    
                }
                else
                {
                    AddSPCResultTableData(function, null);
                }
            }
        }

        /// <summary>
        /// Appends one row for a view. Nothing is added unless a column's local name matches the
        /// text provider's "Type" or "Position" text. Every written row is entered into RowObjects
        /// with its model, or with null for placeholders.
        /// </summary>
        private void AddSPCResultTableData(SPCSingleValue spcSingleValue, SPCOverviewAverageModel average)
        {
            var rowItems = new object[_columnsData.Count];
            var i = 0;
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"),
                    StringComparison.Ordinal)) || _columnsData.Any(x =>
                    x.LocalName.Equals(_textProvider.GetText("", "", "Position"), StringComparison.Ordinal)))
            {
                if (average != null)
                {
                    if (spcSingleValue == SPCSingleValue.Ls)
                    {
                        rowItems[i++] = false;
                        rowItems[i++] = new TypeText(spcSingleValue.ToString(), spcSingleValue.ToString());
                        rowItems[i++] = new QualityImage(Status.NoComparison, string.Empty);
                        rowItems[i++] = new LinkIcon();
                        // Falls back to the first position's spectrum when the average has none.
                        // Band values are written from FirstValueColumn onward.
                        var spectrum = average.Spectrum ?? average.OverViewPositions?.FirstOrDefault()?.Spectrum;
                        if (spectrum?.Values != null)
                        {
                            for (var j = 0; j < spectrum.Values.Count(); j++)
                            {
                                var val = spectrum.Values[j];
                                var valueDouble = new Models.ValueDouble(val);
                                valueDouble.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                                valueDouble.Group = spcSingleValue.ToString();
                                rowItems[FirstValueColumn + j] = valueDouble;
                            }
                        }
                        else
                        {
                            // Without a spectrum, every band column from FirstValueColumn up to
                            // just before Summary gets NaN.
                            for (var j = FirstValueColumn; j < _columnsData.Count - 2; j++)
                            {
                                var val = double.NaN;
                                var valueDouble = new Models.ValueDouble(val);
                                valueDouble.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                                valueDouble.Group = spcSingleValue.ToString();
                                rowItems[j] = valueDouble;
                            }
                        }

                        rowItems[_columnsData.Count - 2] = new TypeText(string.Empty, string.Empty);
                        // GroupMarker holds "False" for a leaf row and "True" for a group row, as
                        // a string.
                        rowItems[_columnsData.Count - 1] = false.ToString(); // Group Parent

                        var newRow = DataTable.Rows.Add(rowItems);
                        RowObjects.Add(newRow, average);
                    }
                    else
                    {
                        // The toggle cell shows whether the group is expanded. That comes from
                        // _expandedGroups, which survives table rebuilds until ClearAll.
                        if (_expandedGroups.Contains(spcSingleValue.ToString()))
                            rowItems[i++] = true;
                        else
                            rowItems[i++] = false;
                        rowItems[i++] = new TypeText(spcSingleValue.ToString(), spcSingleValue.ToString());
                        rowItems[i++] = new QualityImage(Status.NoComparison, string.Empty);
                        rowItems[i++] = new LinkIcon();
                        rowItems[i++] = new Models.ValueDouble(double.NaN);

                        for (var j = FirstValueColumn; j < _columnsData.Count - 2; j++)
                        {
                            var val = double.NaN;
                            var valueDouble = new Models.ValueDouble(val);
                            valueDouble.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                            valueDouble.Group = spcSingleValue.ToString();
                            rowItems[j] = valueDouble;
                        }

                        rowItems[_columnsData.Count - 2] = new TypeText(string.Empty, string.Empty);
                        rowItems[_columnsData.Count - 1] = true.ToString(); // Group Parent

                        // The group row is added before its children, so the positions follow it
                        // in the table.
                        var newRow = DataTable.Rows.Add(rowItems);
                        RowObjects.Add(newRow, average);
                        if (_expandedGroups.Contains(spcSingleValue.ToString()))
                        {
                            foreach (var overviewPosition in average.OverViewPositions)
                                AddSPCTableOverViewData(spcSingleValue, overviewPosition);
                        }
                    }

                    return;
                }

                // The Ls placeholder has only the four lead cells, Summary and GroupMarker filled.
                // Its band cells stay null.
                if (spcSingleValue == SPCSingleValue.Ls)
                {
                    rowItems[i++] = false;
                    rowItems[i++] = new TypeText(spcSingleValue.ToString(), spcSingleValue.ToString());
                    rowItems[i++] = new QualityImage(Status.NoComparison, string.Empty);
                    rowItems[i++] = new LinkIcon();
                    rowItems[_columnsData.Count - 2] = new TypeText(string.Empty, string.Empty);
                    rowItems[_columnsData.Count - 1] = false.ToString(); // Group Parent
                    var newRow = DataTable.Rows.Add(rowItems);
                    RowObjects.Add(newRow, null);
                    return;
                }

                // A group placeholder is marked expanded and recorded in _expandedGroups, but it
                // gets no child rows.
                rowItems[i++] = true;
                rowItems[i++] = new TypeText(spcSingleValue.ToString(), spcSingleValue.ToString());
                rowItems[i++] = new QualityImage(Status.NoComparison, string.Empty);
                rowItems[i++] = new LinkIcon();
                rowItems[_columnsData.Count - 2] = new TypeText(string.Empty, string.Empty);
                rowItems[_columnsData.Count - 1] = true.ToString(); // Group Parent
                if (!_expandedGroups.Contains(spcSingleValue.ToString()))
                    _expandedGroups.Add(spcSingleValue.ToString());
                var groupRow = DataTable.Rows.Add(rowItems);

                RowObjects.Add(groupRow, null);
            }
        }

        /// <summary>
        /// Builds one receiving-point row. It appends it, or inserts it at insertIndex when that is
        /// not -1. Nothing is written when overviewPosition is null or no Type or Position column
        /// exists.
        /// </summary>
        protected void AddSPCTableOverViewData(SPCSingleValue spcSingleValue, SPCOverviewPositionModel overviewPosition,
            int insertIndex = -1)
        {
            var rowItems = new object[_columnsData.Count];
            var i = 0;
            if ((_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"),
                     StringComparison.Ordinal)) ||
                 _columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Position"),
                     StringComparison.Ordinal))) &&
                overviewPosition != null)
            {
                rowItems[i++] = false;
                rowItems[i++] = new TypeText(spcSingleValue.ToString(), overviewPosition.PositionName ?? "");

                // A receiving point without a spectrum gets NaN cells in every band column.
                var values = overviewPosition.Spectrum?.Status;

                var status = Status.NoComparison;
                var msg = string.Empty;
                if (values != null)
                {
                    // ORs the per-band status flags into one value. This gives the row's quality
                    // image and message, while each band cell gets its own status below.
                    var statusi = values.Aggregate(0L, (current, s) => current | s);
                    status = CalculationSupport.EvaluateRTStatus(statusi);
                    msg = StatusMessageHelper.GetStatusMessage(statusi);
                }

                rowItems[i++] = new QualityImage(status, msg);
                rowItems[i++] = new LinkIcon();

                // Without a spectrum the loop runs over every band column. For example,
                // SummaryColumn 25 and FirstValueColumn 4 give 21 NaN cells.
                for (var j = 0; j < (overviewPosition.Spectrum?.Values.Count() ?? SummaryColumn - FirstValueColumn); j++)
                {
                    var val = overviewPosition.Spectrum?.Values[j] ?? float.NaN;
                    // Values below -20 are shown as NaN.
                    var valueDouble = val < -20 ? new Models.ValueDouble(double.NaN) : new Models.ValueDouble(val);
                    valueDouble.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                    valueDouble.Group = spcSingleValue.ToString();
                    // Removing the handler before adding it keeps a single subscription on each
                    // cell.
                    valueDouble.CellEditedSaveNeeded -=
                        ValueDouble_CellEditedSaveNeeded;
                    valueDouble.CellEditedSaveNeeded +=
                        ValueDouble_CellEditedSaveNeeded;
                    // Keeps the original value only when it differs from the shown value.
                    // Otherwise NegativeInfinity marks the cell as unmodified.
                    if (overviewPosition.Spectrum?.OriginalValues != null)
                    {
                        valueDouble.UnModifiedValue =
                            val != overviewPosition.Spectrum.OriginalValues[j]
                                ? overviewPosition.Spectrum.OriginalValues[j]
                                : double.NegativeInfinity;
                    }

                    if (values != null)
                    {
                        valueDouble.Status = CalculationSupport.EvaluateRTStatus(values[j]);
                        valueDouble.Tooltip = StatusMessageHelper.GetStatusMessage(values[j]);
                    }

                    rowItems[i++] = valueDouble;
                }

                // The Summary cell shows the combined status message on one line, with line breaks
                // replaced by spaces.
                rowItems[i++] = new TypeText(string.Empty, msg.Replace("\r\n", " "));

                rowItems[i] = false.ToString(); // Group Parent

                if (insertIndex == -1)
                {
                    var newRow = DataTable.Rows.Add(rowItems);
                    RowObjects.Add(newRow, overviewPosition);
                }
                else
                {
                    // Inserting goes through NewRow so that the row takes the table's schema
                    // before InsertAt places it.
                    var newRow = DataTable.NewRow();
                    newRow.ItemArray = rowItems;
                    DataTable.Rows.InsertAt(newRow, insertIndex);
                    RowObjects.Add(newRow, overviewPosition);
                }
            }
        }

        /// <summary>
        /// Autoscales only the dB axis of the selected view's plot.
        /// </summary>
        protected override void AutoscaleAllToSameRange()
        {
            SPCResultOverviewViewmodel.SpectrumPlotModel.DBAxis.AutoScaleResultSpectras();
        }

        /// <summary>
        ///     Called when geometry and or standard settings change
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">The event args.</param>
        public override void GeometryOrStandardSettingsChanged(object sender,
            PropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                SetupParameterSelection();

                // ForceUpdate is raised only around this refresh, so the empty-project and
                // Transmission early exits are skipped and the table is rebuilt anyway.
                ForceUpdate = true;
                RefreshData();
                ForceUpdate = false;
            }
        }

        /// <summary>
        /// Expands a group by inserting its receiving-point rows directly below it, in their stored
        /// order. Ls rows are never expanded. ColumnChanged is detached while rows are inserted.
        /// </summary>
        protected override void AddRowsAfter(DataRow group)
        {
            DataTable.ColumnChanged -= _dataTable_ColumnChanged;

            var index = DataTable.Rows.IndexOf(group);
            var averageModel = RowObjects[DataTable.Rows[index]] as SPCOverviewAverageModel;
            if (averageModel is not null and not { Type: SPCSingleValue.Ls })
            {
                // Starts at 1 so the first child goes right after the group row. For example, a
                // group at index 3 with two positions inserts them at 4 and 5.
                var insert = 1;
                foreach (var overviewPosition in averageModel.OverViewPositions)
                {
                    AddSPCTableOverViewData(overviewPosition.Type, overviewPosition, index + insert++);
                }
            }

            // Records the group as expanded, so later rebuilds show its children again.
            if (averageModel != null && !_expandedGroups.Contains(averageModel.Type.ToString()))
                _expandedGroups.Add(averageModel.Type.ToString());
            RaisePropertyChanged(nameof(MeasurementData));

            DataTable.ColumnChanged += _dataTable_ColumnChanged;
            // Redraws the table cursor, because the inserted rows may have shifted the selected
            // row's contents.
            SetTablecursor(SelectedIndex, SelectedRowIndex);
        }

        /// <summary>
        /// Collapses a group by removing the rows that follow it, as long as their toggle is false
        /// and their Type group matches. The removal stops at the next group row or at the Ls row,
        /// whose group differs.
        /// </summary>
        protected override void RemoveRowsAfter(DataRow group)
        {
            var rowIndex = DataTable.Rows.IndexOf(group);

            DataTable.ColumnChanged -= _dataTable_ColumnChanged;

            var groupText = DataTable.Rows[rowIndex].ItemArray[1] as TypeText;
            var averageModel =
                RowObjects[DataTable.Rows[rowIndex]] as SPCOverviewAverageModel;

            // Each removal shifts the next row into place, so the index stays the same. RowObjects
            // is cleaned before the row leaves the table.
            var next = rowIndex + 1;
            if (groupText != null)
                while (DataTable.Rows.Count > next &&
                       !(bool)DataTable.Rows[next].ItemArray[0] &&
                       (DataTable.Rows[next].ItemArray[1] is TypeText typeText &&
                        typeText.Group == groupText.Group))
                {
                    RowObjects.Remove(DataTable.Rows[next]);
                    DataTable.Rows.RemoveAt(next);
                }

            if (averageModel != null)
            {
                if (_expandedGroups.Contains(averageModel.Type.ToString()))
                    _expandedGroups.Remove(averageModel.Type.ToString());
            }

            RaisePropertyChanged(nameof(MeasurementData));

            DataTable.ColumnChanged += _dataTable_ColumnChanged;
        }

        /// <summary>
        /// Selects a band and a view together. A negative index, such as a lead-column header
        /// click, only redraws the table cursor at the view's current band.
        /// </summary>
        protected void UpdateSelectedSPCCell(int FrequencyIndex, SPCSingleValue sPCSingleValue)
        {
            // The base-class flag getParentFunction is held false only while the view switches.
            getParentFunction = false;
            SelectedSPCView = sPCSingleValue;
            getParentFunction = true;

            if (FrequencyIndex >= 0)
            {
                foreach (var view in SPCViewsCollection)
                    view.Value.SelectedIndex = FrequencyIndex;

                // Reselects the grid cell at the selected row and current column, but only when
                // that cell is not already selected. This avoids selection-changed events from
                // reselecting the same cell.
                if (DataGrid.Items.Count > 0 && DataGrid.Columns.Count > 0 && DataGrid.CurrentColumn != null &&
                    DataGrid.CurrentColumn.DisplayIndex != -1)
                {
                    var row = DataGrid.Items[SelectedRowIndex];
                    var column = DataGrid.Columns[DataGrid.CurrentColumn.DisplayIndex];
                    var cellInfo = new DataGridCellInfo(row, column);
                    if (!DataGrid.SelectedCells.Contains(cellInfo))
                    {
                        DataGrid.SelectedCells.Clear();
                        DataGrid.SelectedCells.Add(new DataGridCellInfo(row, column));
                    }
                }

                // Passes PlotCursorAction false, so the row moves to another group only when the
                // stored row index is out of range.
                SPCSpectrumPlotModelCursorAction(null,
                    new SPCCursorActionEventArgs(SelectedSPCView, FrequencyIndex, false));
            }
            else
            {
                SetTablecursor(SPCViewsCollection[SelectedSPCView].SelectedIndex, SelectedRowIndex);
            }
        }

        /// <summary>
        /// Performs the same syncing as the private plot-cursor handler. UpdateSelectedSPCCell
        /// calls it directly with a null sender.
        /// </summary>
        protected void SPCSpectrumPlotModelCursorAction(object sender, SPCCursorActionEventArgs e)
        {
            foreach (var view in SPCViewsCollection)
            {
                if (view.Value.SelectedIndex == e.Index)
                {
                    continue;
                }

                view.Value.SelectedIndex = e.Index;
            }

            if (DataTable.Rows.Count == 0 || DataGrid.Columns.Count == 0)
                return;
            if (DataTable.Rows.Count <= SelectedRowIndex)
                for (var i = 0; i < DataTable.Rows.Count; i++)
                {
                    if (DataTable.Rows[i].ItemArray[1] is TypeText spcTypeText &&
                        spcTypeText.Group == e.SingleValue.ToString() && !PlotService.IsExecutingKeyPressedEvent)
                    {
                        SelectedRowIndex = i;
                        break;
                    }
                }
            else if (DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText oldTypeText &&
                     oldTypeText.Group != e.SingleValue.ToString() && e.PlotCursorAction)
                for (var i = 0; i < DataTable.Rows.Count; i++)
                {
                    if (DataTable.Rows[i].ItemArray[1] is TypeText spcTypeText &&
                        spcTypeText.Group == e.SingleValue.ToString() && !PlotService.IsExecutingKeyPressedEvent)
                    {
                        SelectedRowIndex = i;
                        break;
                    }
                }

            if (DataGrid.Columns.Count > SelectedIndex + FirstValueColumn && DataGrid.Columns.Count != 0)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (DataGrid.Columns.Count == 0 || SelectedRowIndex >= MeasurementData.Count ||
                        DataGrid.Columns.Count <= SelectedIndex + FirstValueColumn) return;
                    DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex],
                        DataGrid.Columns[SelectedIndex + FirstValueColumn]);
                    SetGridCurrentCell();
                    SetTablecursor(e.Index, SelectedRowIndex);
                }));
            }
        }

        /// <summary>
        /// Binds at run time, so any plot model passed in needs every member used here. A missing
        /// member throws a runtime binder exception.
        /// </summary>
        private void SetOxyPlotThemeColor(dynamic model)
        {
            model.TitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.LegendTitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.PlotAreaBorderColor = OxyColors.Transparent;
            model.ChangeFrequencyBorderColor(BKThemeBrushes.PanelBackground.ToDrawingColor());
        }

        /// <summary>
        /// Applies the theme's grid-line color to DBAxis and BkCategoryAxis. Any other axis type is
        /// left unchanged.
        /// </summary>
        private void SetGridLinesColor(object axis)
        {
            switch (axis)
            {
                case DBAxis dbAxis:
                    {
                        var color = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
                        dbAxis.AxislineColor = color;
                        dbAxis.MajorGridlineColor = color;
                        dbAxis.MinorGridlineColor = color;
                        dbAxis.MinorTicklineColor = color;
                        dbAxis.ExtraGridlineColor = color;
                        dbAxis.TicklineColor = color;
                        break;
                    }
                case BkCategoryAxis bkCategoryAxis:
                    {
                        var color = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
                        bkCategoryAxis.AxislineColor = color;
                        bkCategoryAxis.MajorGridlineColor = color;
                        bkCategoryAxis.MinorGridlineColor = color;
                        bkCategoryAxis.MinorTicklineColor = color;
                        bkCategoryAxis.ExtraGridlineColor = color;
                        bkCategoryAxis.TicklineColor = color;
                        break;
                    }
            }
        }

        /// <summary>
        /// Selects the clicked header's band for the current view. It keeps the current grid row,
        /// or uses row 0 when no row is current.
        /// </summary>
        public override void DataGridColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (e?.Source is DataGridColumnHeader columnHeader)
            {
                var currentRow = DataGrid.CurrentCell.Item as DataRowView;
                SelectedRowIndex = currentRow != null ? DataTable.Rows.IndexOf(currentRow.Row) : 0;
                
                // For example, with FirstValueColumn 4, clicking the header at display index 6
                // selects band 2. Clicking a lead-column header gives a negative index and only
                // redraws the cursor.
                UpdateSelectedSPCCell(columnHeader.DisplayIndex - FirstValueColumn, SelectedSPCView);
            }
        }
    }
}
