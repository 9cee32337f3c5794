/*
 * Drives the SPC result screen, which shows Ls, Lr and Lb spectrum plots held in the base
 * ViewsCollection, plus a results table with one average row per function. The constructor builds
 * the three plot view models, wires their selection, cursor, dB-axis and recalculation events back
 * to this class, and then applies the theme colours. LoadData computes the SPC averages, draws
 * each function's average spectrum and adds its table row through AddTableData. ReCalculateNeeded
 * later redraws one function's plot and rewrites its existing row in place. MaximizeDisplay
 * toggles a single plot into focus by setting column flags for the view, and records
 * MaximizedFunc, which the SelectedView setter then enforces.
 */
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Result table view model for SPC tests; the base class owns the table, the row-to-model map
    /// and the per-function view collection used throughout.
    /// </summary>
    public class SPCSpectrumViewModel : BaseResultTableViewModel
    {
        #region Properties

        public SpectrumViewModel MaximumViewModel;

        /// <summary>
        /// These shortcuts index ViewsCollection directly, so they are only usable after the
        /// constructor has added the Ls, Lr and Lb entries; before that the lookup fails.
        /// </summary>
        public SpectrumViewModel LsViewModel => ViewsCollection[SuppFunc.Ls].SpectrumViewModel;

        public SpectrumViewModel LrViewModel => ViewsCollection[SuppFunc.Lr].SpectrumViewModel;

        public SpectrumViewModel LbViewModel => ViewsCollection[SuppFunc.Lb].SpectrumViewModel;

        /// <summary>
        /// Each command calls MaximizeDisplay with its own function name; a second press on any of
        /// them restores the normal layout.
        /// </summary>
        public ICommand LsMaximizeCommand { get; }

        public ICommand LrMaximizeCommand { get; }

        public ICommand LbMaximizeCommand { get; }

        public bool ShouldFocus => ShouldRefocus;

        private int _minimumWidth;
        /// <summary>
        /// Set to 200 in the normal layout and to 1 while one plot is maximized.
        /// </summary>
        public int MinimumWidth
        {
            get { return _minimumWidth; }
            set { SetProperty(ref _minimumWidth, value); }
        }

        private bool _firstColumnExpanded = false;
        /// <summary>
        /// Expanded and Visible flags per plot column are set together by MaximizeDisplay; in the
        /// maximized state, the chosen column gets Expanded true and Visible false, and the others
        /// the reverse.
        /// </summary>
        public bool FirstColumnExpanded
        {
            get { return _firstColumnExpanded; }
            set { SetProperty(ref _firstColumnExpanded, value); }
        }

        private bool _secondColumnExpanded = false;
        public bool SecondColumnExpanded
        {
            get { return _secondColumnExpanded; }
            set { SetProperty(ref _secondColumnExpanded, value); }
        }

        private bool _thirdColumnExpanded = false;
        public bool ThirdColumnExpanded
        {
            get { return _thirdColumnExpanded; }
            set { SetProperty(ref _thirdColumnExpanded, value); }
        }

        private bool _firstColumnVisible;
        public bool FirstColumnVisible
        {
            get { return _firstColumnVisible; }
            set { SetProperty(ref _firstColumnVisible, value); }
        }

        private bool _secondColumnVisible;
        public bool SecondColumnVisible
        {
            get { return _secondColumnVisible; }
            set { SetProperty(ref _secondColumnVisible, value); }
        }

        private bool _thirdColumnVisible;
        public bool ThirdColumnVisible
        {
            get { return _thirdColumnVisible; }
            set { SetProperty(ref _thirdColumnVisible, value); }
        }

        /// <summary>
        /// Localized tooltip texts cached at construction and on language change; IsMaximized picks
        /// one of them into MaximizeToolTip.
        /// </summary>
        private string _maximizetooltip = "";
        private string _minimizetooltip = "";
        /// <summary>
        /// Holds the text actually bound to the view; it changes only when IsMaximized is assigned.
        /// </summary>
        private string _maximizeToolTip;

        public string MaximizeToolTip
        {
            get { return _maximizeToolTip; }
            set { SetProperty(ref _maximizeToolTip, value); }
        }

        private bool _isMaximized = false;
        public bool IsMaximized
        {
            get { return _isMaximized; }
            set
            {
                // The tooltip flips with the state, so a maximized view offers the minimize text
                // and a normal view the maximize text.
                SetProperty(ref _isMaximized, value);
                MaximizeToolTip = value ? _minimizetooltip : _maximizetooltip;
            }
        }

        /// <summary>
        /// Selection is redirected twice: while a plot is maximized (and MaximizedFunc is not Lw)
        /// any request becomes the maximized function, and the result is then mapped to its parent
        /// function. For example, with Lr maximized, selecting Ls sets Lr.
        /// </summary>
        public override SuppFunc SelectedView
        {
            get
            {
                return base.SelectedView;
            }
            set
            {
                SuppFunc newFunc = value;
                if (IsMaximized && MaximizedFunc != SuppFunc.Lw)
                {
                    newFunc = MaximizedFunc;
                }

                // ParentFunction returns its input for top-level functions, so this only changes
                // sub-functions.
                if (ParentFunction(newFunc) != newFunc)
                {
                    newFunc = ParentFunction(newFunc);
                }

                base.SelectedView = newFunc;
            }
        }

        /// <summary>
        /// The selected row index comes from the spectrum view model of the currently selected
        /// view, not from this class.
        /// </summary>
        protected override int SelectedIndex
        {
            get
            {
                return ViewsCollection[SelectedView].SpectrumViewModel.SelectedIndex;
            }
        }
        #endregion

        /// <summary>
        /// Construction order matters: the three views must exist in ViewsCollection before
        /// SelectedView, the theme and the property shortcuts are used.
        /// </summary>
        public SPCSpectrumViewModel(IBaProjectService projectService, IMvxTextProvider textProvider, IProgramSettings programSettings, IPlotService plotService, ICopyPasteService copyPasteService, IMvxMessenger messenger)
            : base(projectService, textProvider, programSettings, plotService, copyPasteService, messenger)
        {
            // The plots are shown instead of the separate result view.
            UseResultView = false;

            // Each plot view model is resolved through the MvvmCross container, tagged with its
            // function, and wired to the shared handlers, which tell the plots apart by sender or
            // event data.
            SpectrumViewModel lsVm = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lsVm.SpectrumPlotModel.SuppFunc = SuppFunc.Ls;
            lsVm.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            lsVm.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            lsVm.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            // Marks the plot as an SPC plot.
            lsVm.SpectrumPlotModel.IsSPC = true;
            ViewsCollection.Add(SuppFunc.Ls, new LevelOverviewModel(SuppFunc.Ls, lsVm, GetText("Ls")));
            // Plot-side edits raise ReCalculateNeeded, which redraws that function and updates its
            // table row.
            ViewsCollection[SuppFunc.Ls].ReCalculateNeeded += ReCalculateNeeded;

            SpectrumViewModel lrViewModel = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lrViewModel.SpectrumPlotModel.SuppFunc = SuppFunc.Lr;
            lrViewModel.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            lrViewModel.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            lrViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lrViewModel.SpectrumPlotModel.IsSPC = true;
            ViewsCollection.Add(SuppFunc.Lr, new LevelOverviewModel(SuppFunc.Lr, lrViewModel, GetText("Lr")));
            ViewsCollection[SuppFunc.Lr].ReCalculateNeeded += ReCalculateNeeded;

            SpectrumViewModel lbVm = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lbVm.SpectrumPlotModel.SuppFunc = SuppFunc.Lb;
            lbVm.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            lbVm.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            lbVm.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            lbVm.SpectrumPlotModel.IsSPC = true;
            ViewsCollection.Add(SuppFunc.Lb, new LevelOverviewModel(SuppFunc.Lb, lbVm, GetText("Lb")));
            ViewsCollection[SuppFunc.Lb].ReCalculateNeeded += ReCalculateNeeded;
            // Goes through the overridden setter, so parent-function mapping applies even here.
            SelectedView = SuppFunc.Ls;

            // Resets the base state before a fresh DataTable is created.
            ClearAll();

            DataTable = new DataTable();

            MinimumWidth = 200;

            // Tooltip texts are fetched by resource key only.
            _maximizetooltip = _textProvider.GetText("", "", "MaximizeView");
            _minimizetooltip = _textProvider.GetText("", "", "MinimizeView");

            // Each lambda passes a fixed name that matches a case in MaximizeDisplay's switch.
            LsMaximizeCommand = new MvxCommand(() => MaximizeDisplay("Ls"));
            LrMaximizeCommand = new MvxCommand(() => MaximizeDisplay("Lr"));
            LbMaximizeCommand = new MvxCommand(() => MaximizeDisplay("Lb"));

            // Builds the source selection options; it is repeated when the view appears and when
            // geometry or standard settings change.
            SetupSourcesSelection();
            programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;

            // Removing before adding keeps a single subscription even if the plot service is
            // shared and this handler was attached already.
            plotService.KeyPressed -= PlotService_KeyPressed;
            plotService.KeyPressed += PlotService_KeyPressed;

            // Colours the freshly created plots once; later theme switches repeat it through
            // ProgramSettings_ThemeModeChanged.
            SetThemeOnAxis();
        }

        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            SetThemeOnAxis();
        }

        /// <summary>
        /// Applies the current theme brushes to each plot and to both of its axes, then forces a
        /// full redraw, because colour changes alone are not repainted.
        /// </summary>
        private void SetThemeOnAxis()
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

            // InvalidatePlot(true) also refreshes the series data, not only the rendering.
            LsViewModel.PlotModel.InvalidatePlot(true);
            LrViewModel.PlotModel.InvalidatePlot(true);
            LbViewModel.PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Typed as dynamic, so the members are resolved at run time; a model lacking any of them
        /// throws a RuntimeBinderException.
        /// </summary>
        private void SetOxyPlotThemeColor(dynamic model)
        {
            model.TitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.LegendTitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.PlotAreaBorderColor = OxyColors.Transparent;
            model.ChangeFrequencyBorderColor(BKThemeBrushes.PanelBackground.ToDrawingColor());
        }

        /// <summary>
        /// Only DBAxis and BkCategoryAxis are recoloured; any other axis type passes through
        /// unchanged.
        /// </summary>
        private void SetGridLinesColor(dynamic axis)
        {
            if (axis is DBAxis dbAxis)
            {
                SetAxis(dbAxis);
            }
            else if (axis is BkCategoryAxis bkAxis)
            {
                SetAxis(bkAxis);
            }

            // The static local function sets every line colour of the axis to the single grid-line
            // theme colour.
            static void SetAxis(dynamic axisToColor)
            {
                OxyColor gridLinesColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
                axisToColor.AxislineColor = gridLinesColor;
                axisToColor.MajorGridlineColor = gridLinesColor;
                axisToColor.MinorGridlineColor = gridLinesColor;
                axisToColor.MinorTicklineColor = gridLinesColor;
                axisToColor.ExtraGridlineColor = gridLinesColor;
                axisToColor.TicklineColor = gridLinesColor;
            }
        }

        /// <summary>
        /// Replaces all axis representations because of DB changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SpectrumPlotModelDbAxisChanged(object sender, EventArgs e)
        {
            // Only a DBAxis sender is handled; other senders are ignored.
            if (sender is DBAxis axis)
            {
                // The tuple stores maximum first and minimum second, while SetDBRange below takes
                // minimum first.
                AutoOrManuelScaleMaxMin = (axis.ActualMaximum, axis.ActualMinimum);
                // Copies the new range to every plot that has a spectrum view model, so all plots
                // share one dB scale after any single axis is zoomed or panned.
                foreach (var item in ViewsCollection.Where(x => x.Value.SpectrumViewModel != null))
                {
                    item.Value.SpectrumViewModel.PlotModel.SetDBRange(axis.ActualMinimum, axis.ActualMaximum);
                    item.Value.SpectrumViewModel.AutoOrManuelScaleMaxMin = AutoOrManuelScaleMaxMin;
                }
            }
        }

        /// <summary>
        /// Refreshes the view titles and cached tooltip texts; MaximizeToolTip itself takes the new
        /// wording the next time IsMaximized is assigned.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            ViewsCollection[SuppFunc.Ls].Title = GetText("Ls");
            ViewsCollection[SuppFunc.Lr].Title = GetText("Lr");
            ViewsCollection[SuppFunc.Lb].Title = GetText("Lb");
            _maximizetooltip = _textProvider.GetText("", "", "MaximizeView");
            _minimizetooltip = _textProvider.GetText("", "", "MinimizeView");
            // Raises a change for LocalizableString so that bindings to localized texts are
            // re-read.
            RaisePropertyChanged("LocalizableString");
        }

        /// <summary>
        /// Recomputes one function's average, redraws its plot and rewrites that function's average
        /// row in the table. An Lb change also cascades into an Lr recalculation.
        /// </summary>
        private void ReCalculateNeeded(object sender, ReCalculateNeededEventArgs e)
        {
            var currentProject = ProjectService.CurrentProject;
            // The current function is set on the project first, because the average helpers read
            // the project state.
            currentProject.CurrentFunction = e.Function;
            var viewModel = ViewsCollection[e.Function];
            // Picks the average whose configuration name matches the function name; when there is
            // none, FirstOrDefault yields a null spectrum, which clears the row below.
            viewModel.Average.Spectrum = PartitionOverviewViewModelHelper.GetAverages(currentProject, e.Function, true).FirstOrDefault(x => x.Key.Name == e.Function.ToString()).Value;

            // For Ls the generic average is replaced by the SPC average, recalculated for the
            // whole project and adjusted to the project's setup.
            if (e.Function == SuppFunc.Ls)
            {
                SPCCalculations.CalculateAverages(ProjectService);
                var averagePair = currentProject.SPCAverages.FirstOrDefault(c => c.Key.Name == e.Function.ToString());
                if (averagePair.Key != null && averagePair.Value != null)
                {
                    viewModel.Average.Spectrum = SPCPartitionHelper.AdjustSpectrum(averagePair.Value.FirstOrDefault(), currentProject.AppSetup);
                }
            }

            if (AutoOrManuelScaleMaxMin.Item1 != double.NaN || AutoOrManuelScaleMaxMin.Item2 != double.NaN)
            {
                // Passes the current maximize state and the stored scale so the redraw keeps the
                // user's dB range.
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo(viewModel.SpectrumViewModel.SpectrumPlotModel, viewModel.Average, viewModel.SpectrumViewModel.SpectrumPlotModel.Selected, e.Function.ToString(), IsMaximized, AutoOrManuelScaleMaxMin.Item1, AutoOrManuelScaleMaxMin.Item2, e.Function == SuppFunc.Ls);
            }
            else
            {
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo(viewModel.SpectrumViewModel.SpectrumPlotModel, viewModel.Average, viewModel.SpectrumViewModel.SpectrumPlotModel.Selected, e.Function.ToString(), IsMaximized, double.NaN, double.NaN, e.Function == SuppFunc.Ls);
            }
            
            // Without an average spectrum, the stale average series is removed from the plot by
            // its name, for example "LrAverage".
            if (viewModel.Average.Spectrum == null) 
                viewModel.SpectrumViewModel.SpectrumPlotModel.RemoveSeries($"{e.Function}Average");

            // Redraws only the plot of the function that changed.
            viewModel.SpectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);

            // Only average rows that have at least one position qualify; the row belongs to this
            // function when its first position carries the same function.
            var pairs = RowObjects.Where(x => x.Value is OverviewAverageModel { OverViewPositions.Count: > 0 });
            var pair = pairs.FirstOrDefault(x => ((OverviewAverageModel)x.Value).OverViewPositions.FirstOrDefault()?.Function == e.Function);
            if (pair.Value != null)
            {
                // The row is looked up again through its index in MeasurementData, the table that
                // is actually edited here.
                int index = MeasurementData.Table.Rows.IndexOf(pair.Key);
                DataRow row = MeasurementData.Table.Rows[index];
                if (viewModel.Average.Spectrum == null)
                {
                    // Without a spectrum, every value cell from FirstValueColumn onward is set to
                    // NaN, and the status and summary are reset to Unknown and empty.
                    for (int nr = FirstValueColumn; nr < row.ItemArray.Length; nr++)
                    {
                        if (row.ItemArray[nr] is Models.ValueDouble value) value.Value = double.NaN;
                    }

                    row[StatusColumn] = new QualityImage(Core.Models.PostProcessing.Status.Unknown, string.Empty);
                    row[SummaryColumn] = new TypeText("", string.Empty);
                }
                else
                {
                    // First pass: populate data cells with flags
                    for (int nr = 0; nr < viewModel.Average.Spectrum.Values.Length; nr++)
                    {
                        // Each spectrum value becomes an editable cell, grouped by function name
                        // and shown with the current decimal setting.
                        var item = new Models.ValueDouble(viewModel.Average.Spectrum.Values[nr]);
                        item.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                        item.Group = e.Function.ToString();
                        if (viewModel.Average.Spectrum.OriginalValues is not null)
                            item.UnModifiedValue = item.Value != viewModel.Average.Spectrum.OriginalValues[nr] ? viewModel.Average.Spectrum.OriginalValues[nr] : double.NegativeInfinity;
                        // Removing before adding keeps exactly one edit handler per cell.
                        item.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                        item.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;
                        
                        // Apply quality flags to the ValueDouble
                        if (viewModel.Average.Spectrum.Status != null)
                        {
                            // Each value's status word is turned into a cell status and a tooltip
                            // message.
                            long qa = viewModel.Average.Spectrum.Status[nr];
                            item.Status = CalculationSupport.EvaluateRTStatus(qa);
                            item.Tooltip = StatusMessageHelper.GetStatusMessage(qa);
                        }
                        
                        // Spectrum index nr lands in column nr plus FirstValueColumn, so the
                        // values are written after the fixed leading columns.
                        row[nr + FirstValueColumn] = item;
                    }

                    // Second pass: aggregate status for summary (row-level)
                    var status = Core.Models.PostProcessing.Status.Unknown;
                    string text = string.Empty;
                    if (viewModel.Average.Spectrum.Status != null)
                    {
                        // The row status is the bitwise OR of all value statuses, so any flag on
                        // any value shows on the row; for example, 0b01 and 0b10 give 0b11.
                        long aggregatedStatus = viewModel.Average.Spectrum.Status.Aggregate(0L, (current, s) => current | s);
                        status = CalculationSupport.EvaluateRTStatus(aggregatedStatus);
                        text = StatusMessageHelper.GetStatusMessage(aggregatedStatus);
                    }

                    row[StatusColumn] = new QualityImage(status, text);
                    // The summary column shows the same message on one line, with CRLF replaced by
                    // a space.
                    row[SummaryColumn] = new TypeText("", text.Replace("\r\n", " "));
                }

                // After Lb is recalculated, Lr is recalculated as well; the Lr call does not
                // recurse further.
                if (e.Function == SuppFunc.Lb)
                    ReCalculateNeeded(sender, new ReCalculateNeededEventArgs(SuppFunc.Lr, e.PositionName));

                // Notifies the view that the table content changed.
                RaisePropertyChanged("MeasurementData");
            }
        }

        /// <summary>
        /// Toggle: when a plot is already maximized, any parameter restores the normal layout;
        /// otherwise the parameter names the plot to maximize, and an unknown name also restores.
        /// </summary>
        public void MaximizeDisplay(string parameter)
        {
            if (IsMaximized)
            {
                parameter = "";
                IsMaximized = false;
            }
            else
            {
                // The minimum width drops to 1 so that collapsed columns can shrink fully.
                MinimumWidth = 1;
            }

            switch (parameter)
            {
                // The Ls, Lr and Lb cases differ only in which column gets the maximized flags;
                // each then records the function through SetAdditionalSpectrumOnMaximize.
                case "Ls":
                    FirstColumnExpanded = true;
                    FirstColumnVisible = false;
                    SecondColumnExpanded = false;
                    SecondColumnVisible = true;
                    ThirdColumnExpanded = false;
                    ThirdColumnVisible = true;
                    IsMaximized = true;
                    SetAdditionalSpectrumOnMaximize(SuppFunc.Ls);
                    break;
                case "Lr":
                    FirstColumnExpanded = false;
                    FirstColumnVisible = true;
                    SecondColumnExpanded = true;
                    SecondColumnVisible = false;
                    ThirdColumnExpanded = false;
                    ThirdColumnVisible = true;
                    IsMaximized = true;
                    SetAdditionalSpectrumOnMaximize(SuppFunc.Lr);
                    break;
                case "Lb":
                    FirstColumnExpanded = false;
                    FirstColumnVisible = true;
                    SecondColumnExpanded = false;
                    SecondColumnVisible = true;
                    ThirdColumnExpanded = true;
                    ThirdColumnVisible = false;
                    IsMaximized = true;
                    SetAdditionalSpectrumOnMaximize(SuppFunc.Lb);
                    break;
                // Normal layout: all flags cleared, the width restored to 200, and the extra
                // spectra added while maximized are removed.
                default:
                    FirstColumnExpanded = false;
                    SecondColumnExpanded = false;
                    ThirdColumnExpanded = false;
                    FirstColumnVisible = false;
                    SecondColumnVisible = false;
                    ThirdColumnVisible = false;
                    MinimumWidth = 200;
                    IsMaximized = false;
                    ClearAdditionalSpectrum();
                    break;
            }
        }

        /// <summary>
        /// A data refresh always returns the display to the normal, unmaximized layout.
        /// </summary>
        protected override void RefreshData()
        {
            MaximizeDisplay("");
        }

        /// <summary>
        /// Loads the averages for every function in ViewsCollection and adds one table row per
        /// function, in the collection's order.
        /// </summary>
        protected override void LoadData(bool loadAverages)
        {
            // Measurements that failed with an exception are left out, and the rest are ordered by
            // start time.
            var processedSortedMeasurements = ProjectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();

            // Nothing is loaded unless at least one SPC measurement is selected.
            if (!processedSortedMeasurements.Any(x => x.TestType == SuppTask.SPC))
                return;

            // The SPC averages are calculated once up front, because the Ls branch reads
            // project.SPCAverages.
            SPCCalculations.CalculateAverages(ProjectService);
            var isFirstLoop = true;
            foreach (var viewModel in ViewsCollection)
            {
                var function = viewModel.Key;
                var spectrumViewModel = viewModel.Value.SpectrumViewModel;

                var project = ProjectService.CurrentProject;
                IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages = null;
                // The non-Ls functions use the generic averages; isFirstLoop is true only for the
                // first function visited.
                if (function != SuppFunc.Ls)
                    averages = PartitionOverviewViewModelHelper.GetAverages(project, function, loadAverages, isFirstLoop);
                else
                {
                    var pair = project.SPCAverages.FirstOrDefault(c => c.Key.Name == function.ToString());
                    if (pair.Key != null)
                    {
                        var overallavg = SPCPartitionHelper.AdjustSpectrum(pair.Value.FirstOrDefault(), project.AppSetup);
                        averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>> { new(pair.Key, overallavg) };
                    }
                    else
                        averages = new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();
                }

                // Cleared after the first function, so only that one gets the first-loop
                // treatment.
                isFirstLoop = false;
                // Without averages or a current partition, the function still gets a placeholder
                // row through AddTableData with null.
                if (averages != null && project.CurrentPartition != null)
                {
                    // Both calls read only averaged data, first for the function's own
                    // measurements and then for linked measurements.
                    var measurementInfos = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetFunctionMeasurementsMetadata(false, function), project, function, false); //Hier muss nur der Durchschnitt gelesen werden
                    var measurementLinkedInfos = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetLinkedFunctionMeasurementsMetadata(function), project, function, false, apc2: true); //Hier muss nur der Durchschnitt gelesen werden

                    var partition = project.Partitions.FirstOrDefault(p => p.SourceRoom == project.CurrentSourceRoom && p.ReceiverRoom == project.CurrentReceiverRoom && p.TestType == project.CurrentTestType);
                    // Combines the averages with the measurement infos into overview models; only
                    // the first is used as the function's average.
                    var averagesCollection = (PartitionOverviewViewModelHelper.CreateOverviewCollection(averages, function, measurementInfos, measurementLinkedInfos, _textProvider, project)).ToList();
                    var average = averagesCollection.First();
                    if (spectrumViewModel != null)
                    {
                        var autoOrManuelScaleMaxMin = spectrumViewModel.AutoOrManuelScaleMaxMin;
                        // A stored manual range is reused; otherwise the plot auto-scales and is
                        // then zoomed to the data.
                        if (!double.IsNaN(autoOrManuelScaleMaxMin.Min) && !double.IsNaN(autoOrManuelScaleMaxMin.Max))
                        {
                            PartitionOverviewViewModelHelper.SetSpectrumPlotTo(spectrumViewModel.SpectrumPlotModel, average, viewModel.Value.Selected, function.ToString(), false, autoOrManuelScaleMaxMin.Max, autoOrManuelScaleMaxMin.Min, function == SuppFunc.Ls);
                        }
                        else
                        {
                            PartitionOverviewViewModelHelper.SetSpectrumPlotTo(spectrumViewModel.SpectrumPlotModel, average, viewModel.Value.Selected, function.ToString(), false, double.NaN, double.NaN, function == SuppFunc.Ls);
                            PartitionOverviewViewModelHelper.Zoom(spectrumViewModel.SpectrumPlotModel, average, function);
                        }

                        spectrumViewModel.SpectrumPlotModel.InvalidatePlot(true);
                    }

                    // The average is stored on the view so later selection and redraw code can
                    // reuse it.
                    viewModel.Value.Average = average;
                    AddTableData(function, average);
                }
                else
                {
                    AddTableData(function, null);
                }
            }
        }

        /// <summary>
        /// On appearance the selection is reloaded, then IsMaximized is set true so that
        /// MaximizeDisplay takes its restore path and resets the layout and tooltip.
        /// </summary>
        protected override void ViewAppeared()
        {
            ProjectServiceSelectedMeasurementsChanged(null, new EventArgs());
            IsMaximized = true;
            MaximizeDisplay("");
            SetupSourcesSelection();
            base.ViewAppeared();
        }

        /// <summary>
        /// Overridden without extra behaviour; the base class does the reload.
        /// </summary>
        protected override void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {
            base.ProjectServiceSelectedMeasurementsChanged(sender, e);
        }

        /// <summary>
        /// Reacts to a table row selection: a position row selects its function and dashes its
        /// spectrum, while an average row redraws the average plot.
        /// </summary>
        protected override void SetDashedSpectrum()
        {
            DataRow row = DataTable.Rows[SelectedRowIndex];

            // The function is parsed from the Group of the TypeText in column 1; Enum.Parse throws
            // if that text is not a SuppFunc name.
            SuppFunc function = (SuppFunc)Enum.Parse(typeof(SuppFunc), ((TypeText)row.ItemArray[1]).Group);

            LevelOverviewModel levelOverview = ViewsCollection[function];
            // Functions without a plot view model have nothing to draw.
            if (levelOverview.SpectrumViewModel == null) return;

            var rowObject = RowObjects[row];
            if (rowObject is OverviewPositionModel positionModel)
            {
                SelectedView = function;
                positionModel.Selected = true;
                // Status circles are cleared from the selected series, which is named after the
                // function plus "Selected", before the new dashed spectrum is set.
                levelOverview.SpectrumViewModel.SpectrumPlotModel.RemoveStatusCirclesFromSeries(function.ToString() + "Selected");
                levelOverview.SetDashedSpectrum(positionModel);
            }
            else if (rowObject is OverviewAverageModel averageOverviewModel)
            {
                // Same scale rule as LoadData: a stored manual range is reused, otherwise the plot
                // auto-scales.
                var autoOrManuelScaleMaxMin = levelOverview.SpectrumViewModel.AutoOrManuelScaleMaxMin;
                if (!double.IsNaN(autoOrManuelScaleMaxMin.Min) && !double.IsNaN(autoOrManuelScaleMaxMin.Max))
                    PartitionOverviewViewModelHelper.SetSpectrumPlotTo(levelOverview.SpectrumViewModel.SpectrumPlotModel, levelOverview.Average, levelOverview.Selected, function.ToString(), false, autoOrManuelScaleMaxMin.Max, autoOrManuelScaleMaxMin.Min, true);
                else
                    PartitionOverviewViewModelHelper.SetSpectrumPlotTo(levelOverview.SpectrumViewModel.SpectrumPlotModel, levelOverview.Average, levelOverview.Selected, function.ToString(), false, double.NaN, double.NaN, true);
            }
        }

        /// <summary>
        /// Builds one table row for a function. The first five cells are the expander flag, type
        /// text, status, inclusion and link; then come the value cells, a summary text and a
        /// trailing true.
        /// </summary>
        protected override void AddTableData(SuppFunc suppFunc, OverviewAverageModel average, string name = null, int insertIndex = -1)
        {
            // The row array is sized to the configured columns; cells that are never set stay
            // null.
            object[] item = new object[_columnsData.Count];
            int startIndex = 0;
            // A row is added only when the columns include the localized Type or Position column;
            // otherwise nothing is added.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal))
                || _columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Position"), StringComparison.Ordinal)))
            {
                if (average != null)
                {
                    // The expander cell reflects whether the function's group is currently
                    // expanded.
                    if (_expandedGroups.Contains(suppFunc.ToString()))
                        item[startIndex++] = true;
                    else
                        item[startIndex++] = false;

                    item[startIndex++] = new TypeText(suppFunc.ToString(), name ?? suppFunc.ToString());
                    item[startIndex++] = new QualityImage(Core.Models.PostProcessing.Status.Unknown, string.Empty);
                    item[startIndex++] = new IncludedBool(false, false, suppFunc, string.Empty);
                    item[startIndex++] = new LinkIcon();

                    // Ls rows are filled from the average spectrum. Other rows with positions get
                    // NaN placeholders, which ReCalculateNeeded later overwrites.
                    if (suppFunc == SuppFunc.Ls && average.Spectrum != null && average.Spectrum?.Values?.Count() != 0)
                    {
                        // The value columns run from FirstValueColumn up to, but not including,
                        // the two last columns; for example, with 12 columns and FirstValueColumn
                        // 5, spectrum values 0 to 4 go to columns 5 to 9.
                        for (int nr = FirstValueColumn; nr < _columnsData.Count - 2; nr++)
                        {
                            float newValue = average.Spectrum.Values[nr - FirstValueColumn];
                            var valueCell = new Models.ValueDouble(newValue);
                            valueCell.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                            valueCell.Group = suppFunc.ToString();
                            valueCell.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                            valueCell.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;
                            item[nr] = valueCell;
                        }
                    }
                    else if (average.OverViewPositions?.Count() != 0)
                    {
                        // Placeholder cells carry the same group, decimals and edit handler as
                        // real values, so later edits behave the same.
                        for (int nr = FirstValueColumn; nr < _columnsData.Count - 2; nr++)
                        {
                            double newValue = double.NaN;
                            var valueCell = new Models.ValueDouble(newValue);
                            valueCell.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                            valueCell.Group = suppFunc.ToString();
                            valueCell.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                            valueCell.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;
                            item[nr] = valueCell;
                        }
                    }

                    // The last two columns always hold an empty summary text and true.
                    item[_columnsData.Count - 2] = new TypeText(string.Empty, string.Empty);
                    item[_columnsData.Count - 1] = true;

                    // The data row is mapped to its average model so that selection and
                    // recalculation can find it again.
                    var datarow = DataTable.Rows.Add(item);

                    RowObjects.Add(datarow, average);

                    // Expanded groups also get one child row per position, added right after the
                    // average row.
                    if (_expandedGroups.Contains(suppFunc.ToString()))
                    {
                        foreach (var positionkeyValue in average.OverViewPositions)
                            AddTableOverViewData(suppFunc, positionkeyValue);
                    }
                }
                else
                {
                    // A function without an average gets only the five leading cells and maps to
                    // null in RowObjects.
                    item[startIndex++] = false;
                    item[startIndex++] = new TypeText(suppFunc.ToString(), suppFunc.ToString());
                    item[startIndex++] = new QualityImage(Core.Models.PostProcessing.Status.Unknown, string.Empty);
                    item[startIndex++] = new IncludedBool(false, false, suppFunc, string.Empty);
                    item[startIndex++] = new LinkIcon();

                    var datarow = DataTable.Rows.Add(item);
                    RowObjects.Add(datarow, null);
                }
            }
        }

        /// <summary>
        /// Settings changes are applied only while this view is visible.
        /// </summary>
        public override void GeometryOrStandardSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                SetupSourcesSelection();
                UpdateAll();
            }
        }

        /// <summary>
        /// Adds the other spectra to the maximized plot and records the function as MaximizedFunc,
        /// which the SelectedView setter then enforces.
        /// </summary>
        private void SetAdditionalSpectrumOnMaximize(SuppFunc func)
        {
            var viewModel = ViewsCollection[func];
            // Views without a plot or without a title are neither extended nor recorded as
            // maximized.
            if (viewModel.SpectrumViewModel == null || string.IsNullOrWhiteSpace(viewModel.Title))
                return;

            if (viewModel != null)
            {
                viewModel.IncludeAdditionalSpectrumsFromFunc();
                MaximizedFunc = func;
            }
        }
    }
}
