/*
 * View model for a level-results screen that keeps seven spectrum views in ViewsCollection: the
 * overview (PA11), the level views L1, L2 and B2, and an LF view for each of those three. When a
 * level view asks for recalculation, its average spectrum is fetched, drawn in its own plot,
 * copied into the overview plot and written into the matching row of the measurement table. A
 * dB-axis change on any plot is copied to every plot, so they all share one scale. Four maximize
 * commands switch a set of row and column flags between a four-pane layout and a single enlarged
 * pane. Theme and language events restyle the plots and retitle the views.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Screen model behind the levels result table and its four spectrum plots, with layout state
    /// for maximizing one plot.
    /// </summary>
    public class LevelsViewModel : BaseResultTableViewModel
    {
        private string _minimizetooltip = "";

        private string _maximizetooltip = "";

        private bool _firstRowExpanded = false;

        private bool _firstColumnExpanded = false;

        private bool _secondRowExpanded = false;

        private bool _secondColumnExpanded = false;

        private bool _isMaximized = false;

        public SpectrumViewModel MaximumViewModel;

        private int _minimumHeight;

        private int _minimumWidth;

        private bool _firstColumnVisible;

        private bool _secondColumnVisible;

        private string _maximizeToolTip;

        /// <summary>
        /// Each of these four shortcuts depends on the constructor having added its key to
        /// ViewsCollection; a missing key would throw KeyNotFoundException.
        /// </summary>
        public SpectrumViewModel OverviewViewModel => ViewsCollection[SuppFunc.PA11].SpectrumViewModel;
        public SpectrumViewModel L1ViewModel => ViewsCollection[SuppFunc.L1].SpectrumViewModel;
        public SpectrumViewModel B2ViewModel => ViewsCollection[SuppFunc.B2].SpectrumViewModel;
        public SpectrumViewModel L2ViewModel => ViewsCollection[SuppFunc.L2].SpectrumViewModel;

        public ICommand OverviewMaximizeCommand { get; }
        public ICommand L1MaximizeCommand { get; }
        public ICommand B2MaximizeCommand { get; }
        public ICommand L2MaximizeCommand { get; }
        /// <summary>
        /// Passes the base class's ShouldRefocus through for binding.
        /// </summary>
        public bool ShouldFocus => ShouldRefocus;

        /// <summary>
        /// Minimum pane size: 150 by 200 in the normal layout, dropped to 1 by 1 while a pane is
        /// maximized so the other panes can shrink.
        /// </summary>
        public int MinimumHeight
        {
            get { return _minimumHeight; }
            set { SetProperty(ref _minimumHeight, value); }
        }

        public int MinimumWidth
        {
            get { return _minimumWidth; }
            set { SetProperty(ref _minimumWidth, value); }
        }

        /// <summary>
        /// The four Expanded flags and the two Visible flags are set together by MaximizeDisplay
        /// and are not meant to be set one at a time.
        /// </summary>
        public bool FirstRowExpanded
        {
            get { return _firstRowExpanded; }
            set { SetProperty(ref _firstRowExpanded, value); }
        }

        public bool FirstColumnExpanded
        {
            get { return _firstColumnExpanded; }
            set { SetProperty(ref _firstColumnExpanded, value); }
        }

        public bool SecondRowExpanded
        {
            get { return _secondRowExpanded; }
            set { SetProperty(ref _secondRowExpanded, value); }
        }

        public bool SecondColumnExpanded
        {
            get { return _secondColumnExpanded; }
            set { SetProperty(ref _secondColumnExpanded, value); }
        }

        public bool FirstColumnVisible
        {
            get { return _firstColumnVisible; }
            set { SetProperty(ref _firstColumnVisible, value); }
        }

        public bool SecondColumnVisible
        {
            get { return _secondColumnVisible; }
            set { SetProperty(ref _secondColumnVisible, value); }
        }

        public string MaximizeToolTip
        {
            get { return _maximizeToolTip; }
            set { SetProperty(ref _maximizeToolTip, value); }
        }

        /// <summary>
        /// Setting this also sets MaximizeToolTip, so the tooltip only picks up the current text
        /// when IsMaximized is assigned.
        /// </summary>
        public bool IsMaximized
        {
            get { return _isMaximized; }
            set
            {
                SetProperty(ref _isMaximized, value);
                // While maximized the button offers to minimize, otherwise it offers to maximize.
                MaximizeToolTip = value ? _minimizetooltip : _maximizetooltip;
            }
        }

        /// <summary>
        /// Filters every selection request so it cannot move away from a maximized pane or land on
        /// a child function.
        /// </summary>
        public override SuppFunc SelectedView
        {
            get => base.SelectedView;
            set
            {
                var func = value;
                // While a pane is maximized, the requested value is replaced by MaximizedFunc; for
                // example, with MaximizedFunc B2, selecting L1 becomes B2 before the parent
                // lookup.
                if (IsMaximized && MaximizedFunc != SuppFunc.None)
                    func = MaximizedFunc;

                // A function whose parent differs from itself is mapped to that parent, so the
                // base class only ever receives parent functions.
                if (ParentFunction(func) != func)
                    func = ParentFunction((func));

                base.SelectedView = func;
            }
        }

        /// <summary>
        /// Row selection for the table is taken from the overview plot, not from the currently
        /// selected view.
        /// </summary>
        protected override int SelectedIndex => OverviewViewModel.SelectedIndex;

        /// <summary>
        /// Construction order matters: every ViewsCollection entry must exist before SelectedView,
        /// ClearAll, SetupSourcesSelection and SetThemeOnAxis run, since each of these reads the
        /// collection.
        /// </summary>
        public LevelsViewModel(IBaProjectService projectService, IMvxTextProvider textProvider, IProgramSettings programSettings, IPlotService plotService, ICopyPasteService copyPasteService, IMvxMessenger messenger)
            : base(projectService, textProvider, programSettings, plotService, copyPasteService, messenger)
        {
            // The overview and the three level plots subscribe to selection, cursor and dB-axis
            // events; the LF views further down subscribe to none of them.
            var specO = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            specO.SpectrumPlotModel.SuppFunc = SuppFunc.PA11;
            specO.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            specO.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            specO.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            // The overview gets no ReCalculateNeeded handler; its series are filled only as a side
            // effect of the level views' recalculation.
            ViewsCollection.Add(SuppFunc.PA11, new LevelOverviewModel(SuppFunc.PA11, specO, GetText("LevelOverview")));

            var specL1 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            specL1.SpectrumPlotModel.SuppFunc = SuppFunc.L1;
            specL1.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            specL1.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            specL1.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            ViewsCollection.Add(SuppFunc.L1, new LevelOverviewModel(SuppFunc.L1, specL1, GetText("SourceRoom") + " L1"));
            // A recalculation request from L1, L2 or B2 is handled by ReCalculateNeeded, keyed by
            // the function carried in the event arguments.
            ViewsCollection[SuppFunc.L1].ReCalculateNeeded += ReCalculateNeeded;

            var specL2 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            specL2.SpectrumPlotModel.SuppFunc = SuppFunc.L2;
            specL2.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            specL2.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            specL2.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            ViewsCollection.Add(SuppFunc.L2, new LevelOverviewModel(SuppFunc.L2, specL2, GetText("ReceivingRoom") + " L2"));
            ViewsCollection[SuppFunc.L2].ReCalculateNeeded += ReCalculateNeeded;

            var specB2 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            specB2.SpectrumPlotModel.SuppFunc = SuppFunc.B2;
            specB2.SpectrumPlotModel.SelectedViewEvent += SpectrumPlotModelSelectedEvent;
            specB2.SpectrumPlotModel.CursorAction += SpectrumPlotModelCursorAction;
            specB2.SpectrumPlotModel.DbAxisChanged += SpectrumPlotModelDbAxisChanged;
            ViewsCollection.Add(SuppFunc.B2, new LevelOverviewModel(SuppFunc.B2, specB2, GetText("ReceivingRoom") + " B2"));
            ViewsCollection[SuppFunc.B2].ReCalculateNeeded += ReCalculateNeeded;

            // Each LF view holds a reference to the plot model of its main view, for example L1LF
            // to L1's plot, and uses the same title as that view.
            var lfspecL1 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lfspecL1.SpectrumPlotModel.SuppFunc = SuppFunc.L1LF;
            lfspecL1.SpectrumPlotModelLF = specL1.SpectrumPlotModel;
            ViewsCollection.Add(SuppFunc.L1LF, new LevelOverviewModel(SuppFunc.L1LF, lfspecL1, GetText("SourceRoom") + " L1"));
            // LF recalculations are not handled one by one; ReCalculateNeededLF reloads the whole
            // selection instead.
            ViewsCollection[SuppFunc.L1LF].ReCalculateNeeded += ReCalculateNeededLF;

            var lfspecL2 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lfspecL2.SpectrumPlotModel.SuppFunc = SuppFunc.L2LF;
            lfspecL2.SpectrumPlotModelLF = specL2.SpectrumPlotModel;
            ViewsCollection.Add(SuppFunc.L2LF, new LevelOverviewModel(SuppFunc.L2LF, lfspecL2, GetText("ReceivingRoom") + " L2"));
            ViewsCollection[SuppFunc.L2LF].ReCalculateNeeded += ReCalculateNeededLF;

            var lfspecB2 = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            lfspecB2.SpectrumPlotModel.SuppFunc = SuppFunc.B2LF;
            lfspecB2.SpectrumPlotModelLF = specB2.SpectrumPlotModel;
            ViewsCollection.Add(SuppFunc.B2LF, new LevelOverviewModel(SuppFunc.B2LF, lfspecB2, GetText("ReceivingRoom") + " B2"));
            ViewsCollection[SuppFunc.B2LF].ReCalculateNeeded += ReCalculateNeededLF;

            // PA11 is selected before ClearAll runs, so the view starts on the overview.
            SelectedView = SuppFunc.PA11;
            ClearAll();

            // The table and the minimum sizes start in the normal four-pane state, matching the
            // default branch of MaximizeDisplay.
            DataTable = new DataTable();
            MinimumHeight = 150;
            MinimumWidth = 200;

            // Both tooltip texts are read here and again on language change; MaximizeToolTip keeps
            // its default until IsMaximized is first assigned.
            _maximizetooltip = _textProvider.GetText("", "", "MaximizeView");
            _minimizetooltip = _textProvider.GetText("", "", "MinimizeView");

            // The strings passed here must match the case labels in MaximizeDisplay; any other
            // string falls through to the restore branch.
            OverviewMaximizeCommand = new MvxCommand(() => MaximizeDisplay("OverView"));
            L1MaximizeCommand = new MvxCommand(() => MaximizeDisplay("L1"));
            B2MaximizeCommand = new MvxCommand(() => MaximizeDisplay("B2"));
            L2MaximizeCommand = new MvxCommand(() => MaximizeDisplay("L2"));

            SetupSourcesSelection();

            programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;

            // Removing the handler before adding it keeps this instance subscribed at most once to
            // the shared plot service.
            plotService.KeyPressed -= PlotService_KeyPressed;
            plotService.KeyPressed += PlotService_KeyPressed;

            SetThemeOnAxis();
        }

        /// <summary>
        /// A theme switch recolors all four visible plots again.
        /// </summary>
        private void ProgramSettings_ThemeModeChanged(object sender, System.EventArgs e)
        {
            SetThemeOnAxis();
        }

        /// <summary>
        /// Applies theme colors to the overview and the three level plots, then redraws each one;
        /// the LF plots are not restyled here.
        /// </summary>
        private void SetThemeOnAxis()
        {
            // The overview is reached through SpectrumPlotModel and the level views through
            // PlotModel; both are cast to the BK plot types to reach their axes.
            SetOxyPlotThemeColor(OverviewViewModel.SpectrumPlotModel);
            SetGridLinesColor(((BKPlotModel)OverviewViewModel.SpectrumPlotModel).DBAxis);
            SetGridLinesColor(((BKSpectrumPlotModel)OverviewViewModel.SpectrumPlotModel).BandsAxis);

            SetOxyPlotThemeColor(L1ViewModel.PlotModel);
            SetGridLinesColor(((BKPlotModel)L1ViewModel.PlotModel).DBAxis);
            SetGridLinesColor(L1ViewModel.PlotModel.BandsAxis);

            SetOxyPlotThemeColor(B2ViewModel.PlotModel);
            SetGridLinesColor(((BKPlotModel)B2ViewModel.PlotModel).DBAxis);
            SetGridLinesColor(B2ViewModel.PlotModel.BandsAxis);

            SetOxyPlotThemeColor(L2ViewModel.PlotModel);
            SetGridLinesColor(((BKPlotModel)L2ViewModel.PlotModel).DBAxis);
            SetGridLinesColor(L2ViewModel.PlotModel.BandsAxis);

            ((BKPlotModel)OverviewViewModel.SpectrumPlotModel).InvalidatePlot(true);
            ((BKPlotModel)L1ViewModel.PlotModel).InvalidatePlot(true);
            ((BKPlotModel)B2ViewModel.PlotModel).InvalidatePlot(true);
            ((BKPlotModel)L2ViewModel.PlotModel).InvalidatePlot(true);
        }

        /// <summary>
        /// Uses dynamic, so the members are resolved at run time; a model without
        /// ChangeFrequencyBorderColor or one of these properties throws a RuntimeBinderException.
        /// </summary>
        private void SetOxyPlotThemeColor(dynamic model)
        {
            model.TitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.LegendTitleColor = BKThemeBrushes.Text.ToOxyColor();
            model.PlotAreaBorderColor = OxyColors.Transparent;
            model.ChangeFrequencyBorderColor(BKThemeBrushes.PanelBackground.ToDrawingColor());
        }

        /// <summary>
        /// Applies the grid-line theme color to every line and tick element of an axis.
        /// </summary>
        private void SetGridLinesColor(dynamic axis)
        {
            // Only DBAxis and BkCategoryAxis are colored; any other type, or null, returns without
            // change, which keeps the dynamic assignments below from failing.
            if (!(axis is DBAxis) && !(axis is BkCategoryAxis))
                return;

            var axisColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            axis.AxislineColor = axisColor;
            axis.MajorGridlineColor = axisColor;
            axis.MinorGridlineColor = axisColor;
            axis.MinorTicklineColor = axisColor;
            axis.ExtraGridlineColor = axisColor;
            axis.TicklineColor = axisColor;
        }

        /// <summary>
        /// Keeps all plots on one dB scale: when any plot's dB axis changes, its actual range is
        /// pushed to every view.
        /// </summary>
        private void SpectrumPlotModelDbAxisChanged(object sender, System.EventArgs e)
        {
            // Events from senders that are not a DBAxis are ignored.
            var axis = sender as DBAxis;
            if (axis != null)
            {
                // The tuple stores maximum first; an axis showing -10 to 90 dB is stored as (90,
                // -10), while SetDBRange below takes minimum first, as (-10, 90).
                AutoOrManuelScaleMaxMin = (axis.ActualMaximum, axis.ActualMinimum);
                // Views without a SpectrumViewModel are skipped; each remaining view gets both the
                // new range and the stored tuple, so later redraws keep it.
                foreach (var pair in ViewsCollection.Where((KeyValuePair<SuppFunc, LevelOverviewModel> x) => x.Value.SpectrumViewModel != null))
                {
                    ((BKPlotModel)pair.Value.SpectrumViewModel.PlotModel).SetDBRange(axis.ActualMinimum, axis.ActualMaximum);
                    pair.Value.SpectrumViewModel.AutoOrManuelScaleMaxMin = AutoOrManuelScaleMaxMin;
                }
            }
        }

        /// <summary>
        /// Rebuilds all seven view titles from the text provider using the same keys and suffixes
        /// as the constructor.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object sender, System.EventArgs e)
        {
            ViewsCollection[SuppFunc.PA11].Title = GetText("LevelOverview");
            ViewsCollection[SuppFunc.L1].Title = GetText("SourceRoom") + " L1";
            ViewsCollection[SuppFunc.L2].Title = GetText("ReceivingRoom") + " L2";
            ViewsCollection[SuppFunc.B2].Title = GetText("ReceivingRoom") + " B2";

            ViewsCollection[SuppFunc.L1LF].Title = GetText("SourceRoom") + " L1";
            ViewsCollection[SuppFunc.L2LF].Title = GetText("ReceivingRoom") + " L2";
            ViewsCollection[SuppFunc.B2LF].Title = GetText("ReceivingRoom") + " B2";

            // The refreshed tooltip texts only reach MaximizeToolTip the next time IsMaximized is
            // assigned.
            _maximizetooltip = _textProvider.GetText("", "", "MaximizeView");
            _minimizetooltip = _textProvider.GetText("", "", "MinimizeView");
            RaisePropertyChanged("LocalizableString");
        }

        /// <summary>
        /// Recomputes one level function: it refreshes that view's average spectrum, its plot, the
        /// matching overview series and the function's row in the result table.
        /// </summary>
        private void ReCalculateNeeded(object sender, ReCalculateNeededEventArgs e)
        {
            // Records the function in the current project before the averages are fetched.
            var project = ((IProjectService)ProjectService).CurrentProject;
            project.CurrentFunction = e.Function;
            var lmvm = ViewsCollection[e.Function];

            // Update Average & Average inkl SN
            lmvm.Average.Spectrum = PartitionOverviewViewModelHelper.GetAverages(project, e.Function, true, true).FirstOrDefault(x => x.Key.Name == e.Function.ToString()).Value;
            // Function names containing neither T nor B, such as L1 or L2 but not B2, are narrowed
            // to the average for the source number being shown when that number is nonzero; if no
            // entry matches, the spectrum becomes null.
            if (ResultCalculation.SourceNumberToShow != 0 && !e.Function.ToString().ToUpperInvariant().Contains("T") && !e.Function.ToString().ToUpperInvariant().Contains("B"))
                lmvm.Average.Spectrum = PartitionOverviewViewModelHelper.GetAverages(project, e.Function, true, true).FirstOrDefault(a => a.Key.Name.Contains(e.Function.ToString()) && a.Value.SourceNumber == ResultCalculation.SourceNumberToShow).Value;

            (double, double) AutoOrManuelScaleMaxMin = this.AutoOrManuelScaleMaxMin;
            var (Item1, Item2) = AutoOrManuelScaleMaxMin;

            if (Item1 != double.NaN || Item2 != double.NaN)
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo((OverviewSpectrumPlotModel)lmvm.SpectrumViewModel.SpectrumPlotModel, lmvm.Average, lmvm.SpectrumViewModel.SpectrumPlotModel.Selected, e.Function.ToString(), IsMaximized, AutoOrManuelScaleMaxMin.Item1, AutoOrManuelScaleMaxMin.Item2);
            else
                PartitionOverviewViewModelHelper.SetSpectrumPlotTo((OverviewSpectrumPlotModel)lmvm.SpectrumViewModel.SpectrumPlotModel, lmvm.Average, lmvm.SpectrumViewModel.SpectrumPlotModel.Selected, e.Function.ToString(), IsMaximized, double.NaN, double.NaN);

            ((BKPlotModel)lmvm.SpectrumViewModel.SpectrumPlotModel).InvalidatePlot(true);

            // Überblick
            if (lmvm.Average.Spectrum != null)
                PartitionOverviewViewModelHelper.AddSpectrum((OverviewSpectrumPlotModel)ViewsCollection[SuppFunc.PA11].SpectrumViewModel.SpectrumPlotModel, lmvm.Average.Spectrum, e.Function + "Average", SpectrumType.OverviewAverage);
            else
                ((BKSpectrumPlotModel)ViewsCollection[SuppFunc.PA11].SpectrumViewModel.SpectrumPlotModel).RemoveSeries(e.Function + "Average", true);

            ((BKPlotModel)ViewsCollection[SuppFunc.PA11].SpectrumViewModel.PlotModel).InvalidatePlot(true);

            // Result
            var valObjects = RowObjects.Where((x) => x.Value is OverviewAverageModel onm && onm.OverViewPositions.Count > 0);

            // Finds the table row whose first overview position belongs to this function; if none
            // matches, the default pair has a null Value and the table update below is skipped.
            var overViewPos = valObjects.FirstOrDefault(x => ((OverviewAverageModel)x.Value).OverViewPositions.FirstOrDefault()?.Function == e.Function);
            if (overViewPos.Value != null)
            {
                // The row index is looked up again in MeasurementData's table so the
                // standard-deviation row can be addressed as index + 1.
                var index = MeasurementData.Table.Rows.IndexOf(overViewPos.Key);

                var data = MeasurementData.Table.Rows[index];

                // With no average, every ValueDouble cell from FirstValueColumn onward is set to
                // NaN, and the status and summary are reset to OK with empty text.
                if (lmvm.Average.Spectrum == null)
                {
                    for (int i = FirstValueColumn; i < data.ItemArray.Length; i++)
                    {
                        var vald = data.ItemArray[i] as Models.ValueDouble;
                        if (vald != null)
                            vald.Value = double.NaN;
                    }
                    data[StatusColumn] = new QualityImage(Status.OK, string.Empty);
                    data[SummaryColumn] = new TypeText("", string.Empty);
                }
                else
                {
                    // Each band value i goes into column FirstValueColumn + i as a new ValueDouble
                    // with the current decimal setting and the function name as its group.
                    for (int i = 0; i < lmvm.Average.Spectrum.Values.Length; i++)
                    {
                        var vald = new Models.ValueDouble(lmvm.Average.Spectrum.Values[i]);
                        vald.NumberOfDecimals = ProgramSettings.CurrentDecimalPlaces;
                        vald.Group = e.Function.ToString();
                        // UnModifiedValue holds the original value only when the shown value
                        // differs from it; when they are equal it is set to NegativeInfinity.
                        if (lmvm.Average.Spectrum.OriginalValues != null)
                            vald.UnModifiedValue = vald.Value != lmvm.Average.Spectrum.OriginalValues[i] ? lmvm.Average.Spectrum.OriginalValues[i] : double.NegativeInfinity;
                        // Removing the handler before adding it keeps the cell subscribed at most
                        // once.
                        vald.CellEditedSaveNeeded -= ValueDouble_CellEditedSaveNeeded;
                        vald.CellEditedSaveNeeded += ValueDouble_CellEditedSaveNeeded;
                        // Per-band status codes, when present, set each cell's status and its
                        // tooltip text.
                        if (lmvm.Average.Spectrum.Status != null)
                        {
                            var status = lmvm.Average.Spectrum.Status[i];
                            vald.Status = CalculationSupport.EvaluateRTStatus(status);
                            vald.Tooltip = StatusMessageHelper.GetStatusMessage(status);
                        }
                        data[i + FirstValueColumn] = vald;
                    }
                    Status rowStatus = Status.OK;
                    string statusMessage = string.Empty;
                    if (lmvm.Average.Spectrum.Status != null)
                    {
                        // The row status combines all band status flags with bitwise OR; for
                        // example, band statuses 1, 4 and 0 give 5, which is then evaluated and
                        // described.
                        long currentStatus = lmvm.Average.Spectrum.Status.Aggregate((long)0, (long current, long s) => current | s);
                        rowStatus = CalculationSupport.EvaluateRTStatus(currentStatus);
                        statusMessage = StatusMessageHelper.GetStatusMessage(currentStatus);
                    }
                    data[StatusColumn] = new QualityImage(rowStatus, statusMessage);
                    // Line breaks in the status message are replaced by spaces so the summary fits
                    // on one line.
                    data[SummaryColumn] = new TypeText("", statusMessage.Replace("\r\n", " "));
                }

                // The condition holds for B2, L1 and L2; the standard deviation goes into the row
                // directly below the average row.
                if (ProgramSettings.ShowStandardDeviation && (!(e.Function != SuppFunc.B2 && e.Function != SuppFunc.L1) || e.Function == SuppFunc.L2))
                    UpdateStdDevInTable(index + 1, lmvm.Average.Spectrum, lmvm.Average.Function);

                // A B2 update triggers a full L2 recalculation with the same position name, after
                // B2's own row has been written.
                if (e.Function == SuppFunc.B2)
                    ReCalculateNeeded(sender, new ReCalculateNeededEventArgs(SuppFunc.L2, e.PositionName));

                // For B2 this is raised twice: once by the nested L2 call and once here.
                RaisePropertyChanged("MeasurementData");
            }
        }

        /// <summary>
        /// Any LF recalculation reloads the whole selection; passing this as sender makes the
        /// override below also rebuild the sources selection.
        /// </summary>
        private void ReCalculateNeededLF(object sender, ReCalculateNeededEventArgs e)
        {
            ProjectServiceSelectedMeasurementsChanged(this, null);
        }

        /// <summary>
        /// Toggles the layout: a call while maximized always restores the four-pane view, whatever
        /// the parameter.
        /// </summary>
        public void MaximizeDisplay(string parameter)
        {
            // Clearing the parameter sends the switch to the default branch.
            if (IsMaximized)
            {
                parameter = "";
                IsMaximized = false;
            }
            else
            {
                // While maximizing, the minimum sizes drop to 1 so the other panes can collapse;
                // an unknown parameter resets them to 150 by 200 again in the default branch.
                MinimumHeight = 1;
                MinimumWidth = 1;
            }

            // Each maximize case sets exactly one Row-Expanded flag and one Column-Expanded flag,
            // marks the opposite column as visible and then sets IsMaximized.
            switch (parameter)
            {
                // L1 sets FirstRowExpanded and SecondColumnExpanded and makes the first column
                // visible, then asks the base class for the extra spectrum of L1.
                case "L1":
                    FirstColumnExpanded = false;
                    SecondRowExpanded = false;
                    FirstColumnVisible = true;

                    SecondColumnExpanded = true;
                    FirstRowExpanded = true;
                    IsMaximized = true;

                    SetAdditionalSpectrumOnMaximize(SuppFunc.L1);

                    break;

                case "B2":

                    FirstColumnExpanded = true;
                    SecondColumnExpanded = false;
                    SecondColumnVisible = true;

                    FirstRowExpanded = false;
                    SecondRowExpanded = true;
                    IsMaximized = true;

                    SetAdditionalSpectrumOnMaximize(SuppFunc.B2);

                    break;

                case "L2":
                    FirstColumnExpanded = false;
                    SecondColumnExpanded = true;
                    FirstColumnVisible = true;

                    FirstRowExpanded = false;
                    SecondRowExpanded = true;
                    IsMaximized = true;

                    SetAdditionalSpectrumOnMaximize(SuppFunc.L2);

                    break;

                case "OverView":
                    FirstColumnExpanded = true;
                    SecondColumnExpanded = false;
                    SecondColumnVisible = true;

                    FirstRowExpanded = true;
                    SecondRowExpanded = false;
                    IsMaximized = true;

                    SetAdditionalSpectrumOnMaximize(SuppFunc.PA11);

                    break;

                // Restores the four-pane layout: it clears all six flags, brings back the minimum
                // sizes and removes any extra spectrum added while maximized.
                default:
                    FirstColumnExpanded = false;
                    SecondColumnExpanded = false;
                    FirstRowExpanded = false;
                    SecondRowExpanded = false;
                    FirstColumnVisible = false;
                    SecondColumnVisible = false;

                    MinimumHeight = 150;
                    MinimumWidth = 200;
                    IsMaximized = false;

                    ClearAdditionalSpectrum();

                    break;
            }
        }

        /// <summary>
        /// A data refresh also leaves any maximized state and redraws the overview plot.
        /// </summary>
        protected override void RefreshData()
        {
            MaximizeDisplay("");
            ((BKPlotModel)OverviewViewModel.PlotModel).InvalidatePlot(true);
        }

        /// <summary>
        /// Order on appearing: reload the selection first, then restore the layout, then rebuild
        /// the sources, then run the base logic.
        /// </summary>
        protected override void ViewAppeared()
        {
            // A null sender keeps the override below from rebuilding the sources, since that is
            // done explicitly a few lines later.
            ProjectServiceSelectedMeasurementsChanged(null, new System.EventArgs());
            // With IsMaximized set to true, the following call takes the restore path and the
            // tooltip is refreshed as well.
            IsMaximized = true;
            MaximizeDisplay("");
            SetupSourcesSelection();
            base.ViewAppeared();
        }

        /// <summary>
        /// Only a non-null sender, as from the project service or ReCalculateNeededLF, also
        /// rebuilds the sources selection.
        /// </summary>
        protected override void ProjectServiceSelectedMeasurementsChanged(object sender, System.EventArgs e)
        {
            base.ProjectServiceSelectedMeasurementsChanged(sender, e);
            if (sender != null)
                SetupSourcesSelection();
        }

        /// <summary>
        /// Settings changes are applied only while the view is visible; a hidden view does not
        /// update its sources or results here.
        /// </summary>
        public override void GeometryOrStandardSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                SetupSourcesSelection();
                UpdateAll();
            }
        }

        /// <summary>
        /// Passes the maximized function to the base class's SetAdditionalSpectrum; the default
        /// branch of MaximizeDisplay removes it again through ClearAdditionalSpectrum.
        /// </summary>
        private void SetAdditionalSpectrumOnMaximize(SuppFunc func)
        {
            SetAdditionalSpectrum(func);
        }
    }
}
