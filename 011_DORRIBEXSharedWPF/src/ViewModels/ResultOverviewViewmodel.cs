/*
 * Displays one stored result spectrum with its reference and deviation curves on a spectrum plot,
 * and lets the user set the dB axis range by hand. The constructor creates the plot model,
 * subscribes to its mouse and context-menu events, and applies theme colors. SetData picks the
 * result that matches the project's current test type and draws it. Hovering the dB axis shows the
 * min/max labels, and clicking one fills DBMin/DBMax. ManualScaleConfirmedCommand then parses
 * those strings, applies and saves the range, and raises DbAxisChanged. _isAboveDBAxis is shared
 * state that decides whether the min/max display stays visible when focus or the pointer leaves.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using UIElement = System.Windows.UIElement;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// PlotModel comes from the base class; the SpectrumPlotModel property casts it to the concrete
    /// type used for every dB-axis and curve call here.
    /// </summary>
    public class ResultOverviewViewmodel : BaseSpectrumViewModel
    {
        #region Fields

        private string _localizableString;

        #endregion

        #region Commands

        private MvxCommand _copyPlotSVGCommand;

        /// <summary>
        /// The command is created on first access and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand CopyPlotSVGCommand => _copyPlotSVGCommand ?? (_copyPlotSVGCommand = new MvxCommand(CopyPlotSVG));

        protected virtual void CopyPlotSVG()
        {
            LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
        }
        #endregion
        #region Properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// The getter throws InvalidCastException if PlotModel has been replaced with a model of a
        /// different type.
        /// </summary>
        public BKResultSpectrumPlotModelOffice SpectrumPlotModel
        {
            get => (BKResultSpectrumPlotModelOffice)PlotModel;
            set
            {
                PlotModel = value;
            }
        }

        /// <summary>
        /// Set to true by DBAxisEntered and to false by DBAxisLeave; losing focus or confirming a
        /// scale only hides the min/max display when this is false.
        /// </summary>
        private bool _isAboveDBAxis;

        /// <summary>
        /// The constructor subscribes SpectrumGraphViewModelDbAxisChanged to this event, and
        /// ManualScaleConfirmed raises it last.
        /// </summary>
        public event EventHandler DbAxisChanged;

        /// <summary>
        /// The entry boxes hold text so raw user input can be parsed later; they start at "-20" and
        /// "120".
        /// </summary>
        private string _dbMin;
        private string _dbMax;
        private bool _isDBMaxFocused;
        private bool _isDBMinFocused;
        private readonly ISaveAndLoad _saveAndLoad;
        private int _topDbLabelYValue;
        private ContextMenu _contextMenu;

        public int TopDbLabelYValue
        {
            get => _topDbLabelYValue;
            set => SetProperty(ref _topDbLabelYValue, value);
        }

        public bool IsDBMaxLabelVisible
        {
            get => _isDBMaxLabelVisible;
            set => SetProperty(ref _isDBMaxLabelVisible, value);
        }

        public bool IsDBMinLabelVisible
        {
            get => _isDBMinLabelVisible;
            set => SetProperty(ref _isDBMinLabelVisible, value);
        }

        private bool _isDBMaxLabelVisible;
        private bool _isDBMinLabelVisible;

        public string DBMin
        {
            get => _dbMin;
            set => SetProperty(ref _dbMin, value);
        }

        public string DBMax
        {
            get => _dbMax;
            set => SetProperty(ref _dbMax, value);
        }

        /// <summary>
        /// The hide logic runs after SetProperty whenever false is assigned, even if the value was
        /// already false.
        /// </summary>
        public bool IsDBMaxFocused
        {
            get => _isDBMaxFocused;
            set
            {
                SetProperty(ref _isDBMaxFocused, value);
                if (!value)
                {
                    IsDBMaxLabelVisible = false;
                    if (!_isAboveDBAxis)
                        PlotModel.HideDBMinMax();
                }
            }
        }

        public bool IsDBMinFocused
        {
            get => _isDBMinFocused;
            set
            {
                SetProperty(ref _isDBMinFocused, value);
                if (!value)
                {
                    IsDBMinLabelVisible = false;
                    if (!_isAboveDBAxis)
                        PlotModel.HideDBMinMax();
                }
            }
        }

        public ICommand ManualScaleConfirmedCommand { get; }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultOverviewViewmodel" /> class.
        /// </summary>
        /// <param name="measurementService">The measuring service.</param>
        /// <param name="projectService">The project service.</param>
        /// <param name="plotService">The plot service.</param>
        /// <param name="textProvider">Text provider.</param>
        public ResultOverviewViewmodel(IMeasurementService measurementService,
            IProjectService projectService,
            IPlotService plotService,
            ISaveAndLoad saveAndLoad,
            IMvxTextProvider textProvider) : base(measurementService, projectService, plotService, textProvider)
        {
            // Writing the fields directly sets the defaults without raising change notifications
            // during construction.
            _dbMin = "-20";
            _dbMax = "120";
            _topDbLabelYValue = 20;
            // PlotModel must be assigned before the subscriptions below, because SpectrumPlotModel
            // casts it.
            PlotModel = new BKResultSpectrumPlotModelOffice { ProjectService = projectService,NativeInteraction = true};
            _saveAndLoad = saveAndLoad;
            DbAxisChanged += SpectrumGraphViewModelDbAxisChanged;
            SpectrumPlotModel.DBAxisEntered += DBAxisEntered;
            SpectrumPlotModel.DBAxisLeave += DBAxisLeave;
            SpectrumPlotModel.DBLabelPressed += DBLabelPressed;
            SpectrumPlotModel.MouseLeave += MouseLeave;
            SpectrumPlotModel.ContextMenuRequested += ShowContextMenu;
            SpectrumPlotModel.ContextMenuRemoveRequested += HideContextMenu;
            
            ProgramSettings.Instance.ThemeModeChanged += ProgramSettings_ThemeModeChanged;

            ManualScaleConfirmedCommand = new MvxCommand(ManualScaleConfirmed);

            // Colors are applied once here, and ProgramSettings_ThemeModeChanged reapplies them on
            // every theme switch.
            SetThemeOnAxis();
        }

        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            SetThemeOnAxis();
        }

        public void SetThemeOnAxis()
        {
            // One grid color is used for all axis, tick and grid lines of both axes, and the plot
            // border is made transparent.
            var gridAndlinesColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.PlotAreaBorderColor = OxyColors.Transparent;

            SpectrumPlotModel.DBAxis.AxislineColor = gridAndlinesColor;
            SpectrumPlotModel.DBAxis.MajorGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.DBAxis.MinorGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.DBAxis.MinorTicklineColor = gridAndlinesColor;
            SpectrumPlotModel.DBAxis.ExtraGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.DBAxis.TicklineColor = gridAndlinesColor;

            SpectrumPlotModel.ChangeFrequencyBorderColor(BKThemeBrushes.PanelBackground.ToDrawingColor());

            SpectrumPlotModel.BandsAxis.AxislineColor = gridAndlinesColor;
            SpectrumPlotModel.BandsAxis.MajorGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.BandsAxis.MinorGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.BandsAxis.MinorTicklineColor = gridAndlinesColor;
            SpectrumPlotModel.BandsAxis.ExtraGridlineColor = gridAndlinesColor;
            SpectrumPlotModel.BandsAxis.TicklineColor = gridAndlinesColor;

        }

        private void SpectrumGraphViewModelDbAxisChanged(object sender, EventArgs e)
        {
            // Reapplies the range the model already reports, so anything listening to the range is
            // refreshed.
            PlotModel.SetDBRange(PlotModel.GetDBMin(), PlotModel.GetDBMax());
        }

        #endregion

        #region Methods

        /// <summary>
        /// The override is empty, so live measurement values never reach this plot; only stored
        /// project results are shown.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }

        public void ClearData()
        {
            SpectrumPlotModel.ClearAllSpectrumValues();
        }

        /// <summary>
        /// Shows the partition result: the rating parameter of the current test type as a line, the
        /// shifted ("Selected") and plain reference curves and the deviations as dashed lines. A
        /// forced update (new frequency range) rescales the dB axis even after a manual scale.
        /// </summary>
        public void SetData(Core.Models.PostProcessing.BACalculation.Airb_Formula airborne, Core.Models.PostProcessing.BACalculation.Impact_Formula impact,
            Core.Models.PostProcessing.BACalculation.Facade_Formula facade, bool forceUpdate)
        {
            var project = ProjectService.CurrentProject;
            // A missing project or a null Results collection clears the plot instead of drawing
            // old curves.
            if (project?.Results == null)
            {
                ClearData();
                return;
            }
            var testType = project.CurrentTestType;
            // Impact uses impact, Facade uses facade, and any other test type falls back to
            // airborne; for example, the Facade type looks up facade.ToString().
            string parameter = testType == Core.Models.PostProcessing.BACalculation.SuppTask.Impact ? impact.ToString()
                : testType == Core.Models.PostProcessing.BACalculation.SuppTask.Facade ? facade.ToString() : airborne.ToString();
            // Takes the first result whose ParameterName matches, or null if there is none.
            var result = project.Results.Values.FirstOrDefault(v => v.ParameterName == parameter);
            // With forceUpdate false and LastScaleWasManual true, true is passed, which keeps the
            // user's range; forceUpdate true always passes false. SetSpectrum is called before the
            // null check.
            SpectrumPlotModel.SetSpectrum(result, GetAxisDescriptor(result, null), !forceUpdate && SpectrumPlotModel.LastScaleWasManual);
            if (result == null)
                return;
            // Each pair maps a plot identifier to the ParameterName it looks up; a curve that is
            // not found is passed as null.
            foreach (var (identifier, curve) in new[] { ("Selected", "ShiftedRefCurve"), ("RefCurve", "RefCurve"), ("Deviations", "Deviations") })
                SpectrumPlotModel.AddSpectrum(project.Results.Values.FirstOrDefault(v => v.ParameterName == curve), identifier, Core.Enums.SpectrumType.Dashed);
            // Passing true to OxyPlot's InvalidatePlot makes it update the series data as well as
            // redraw.
            SpectrumPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Tries the result spectrum's descriptor first, then the first average's spectrum, then a
        /// position spectrum inside the first average that has one. SetData passes null averages,
        /// so there it returns the result's descriptor or null.
        /// </summary>
        private static AxisDescriptor GetAxisDescriptor(CPBSpectrum resultSpectrum, IEnumerable<OverviewAverageModel> averages)
        {
            if (resultSpectrum != null)
                return resultSpectrum.AxisDescriptor;

            if (averages == null)
                return null;

            if (averages.Any(a => a?.Spectrum?.AxisDescriptor != null))
                return averages.First(a => a?.Spectrum?.AxisDescriptor != null).Spectrum.AxisDescriptor;

            var first = averages
                           .FirstOrDefault(a =>
                               a.OverViewPositions.Any(p => p?.Spectrum?.AxisDescriptor != null));
            if (first == null)
                return null;

            if (first.OverViewPositions.Any(a => a?.Spectrum?.AxisDescriptor != null))
                return first.OverViewPositions
                    .First(p => p?.Spectrum?.AxisDescriptor != null).Spectrum.AxisDescriptor;

            return null;
        }

        protected void MouseLeave(object sender, OxyMouseEventArgs e)
        {
            // While either dB entry has focus, leaving the plot keeps the min/max labels up so
            // editing is not interrupted.
            if (IsDBMaxFocused || IsDBMinFocused)
                return;

            PlotModel.HideDBMinMax();
        }

        /// <summary>
        /// Leaving the axis clears the hover flag and hides the labels unless an entry is still
        /// being edited.
        /// </summary>
        protected void DBAxisLeave(object sender, OxyMouseEventArgs e)
        {
            _isAboveDBAxis = false;
            if (!IsDBMaxFocused && !IsDBMinFocused)
                PlotModel.HideDBMinMax();
        }

        protected void DBAxisEntered(object sender, OxyMouseEventArgs e)
        {
            _isAboveDBAxis = true;
            PlotModel.ShowDBMinMax();
        }

        protected void DBLabelPressed(object sender, OxyMouseDownEventArgs e)
        {
            // The sender must be a DBTextAnnotation, or the cast throws. Its Tag string decides
            // which entry opens, and only one label is shown at a time.
            var dBTextAnnotation = (DORRIBEX.Shared.Core.Models.OxyPlot.DBTextAnnotation)sender;
            if ((string)dBTextAnnotation.Tag == "dBMax")
            {
                IsDBMaxLabelVisible = true;
                IsDBMaxFocused= true;

                IsDBMinLabelVisible = false;
            }
            else if ((string)dBTextAnnotation.Tag == "dBMin")
            {
                IsDBMinLabelVisible = true;
                IsDBMinFocused = true;

                IsDBMaxLabelVisible = false;
            }

            // Both strings are refreshed from the model in the current culture, for example
            // 120.456 becomes "120.46". ManualScaleConfirmed parses them with the same culture.
            DBMax = PlotModel.GetDBMax().ToString("0.##", CultureInfo.CurrentCulture);
            DBMin = PlotModel.GetDBMin().ToString("0.##", CultureInfo.CurrentCulture);
        }

        private void ShowContextMenu(object sender, ScreenPoint position)
        {
            // All WPF work runs on the UI thread, since the event can come from the plot's input
            // handling.
            InvokeOnMainThread(() =>
            {
                if (PlotModel.PlotView is not UIElement plotElement)
                    return;

                // The menu is the one attached to the plot view element; without one, nothing
                // happens.
                _contextMenu = (plotElement as FrameworkElement)?.ContextMenu;

                if (_contextMenu == null)
                    return;

                // An open menu is closed first, so it reopens at the new mouse position.
                if (_contextMenu.IsOpen)
                    _contextMenu.IsOpen = false;

                _contextMenu.PlacementTarget = plotElement;
                _contextMenu.Placement = PlacementMode.MousePoint;

                // Opening is queued on the dispatcher at Input priority rather than done at once,
                // so the close and reopen happen as separate dispatcher steps.
                Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() =>
                    {
                        _contextMenu.IsOpen = true;
                    }));
            });
        }

        private void HideContextMenu(object sender, EventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // Only the menu found by the last ShowContextMenu is closed; if none was found,
                // this does nothing.
                if (_contextMenu == null)
                    return;

                _contextMenu.IsOpen = false;
            });
        }

        private void ManualScaleConfirmed()
        {
            // Autoscale is turned off first so the range set below is not overridden.
            PlotModel.AutoscaleEnabled = false;
            // Clearing focus through the setters also hides both labels and, when the pointer is
            // away from the axis, the min/max display.
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;
            // Text that does not parse keeps the current bound; for example, DBMin "abc" with a
            // current min of -20 gives -20.
            var dbMin = double.TryParse(DBMin, out var min) ? min : PlotModel.GetDBMin();
            var dbMax = double.TryParse(DBMax, out var max) ? max : PlotModel.GetDBMax();

            PlotModel.SetDBRange(dbMin, dbMax);

            // If the pointer is still over the axis, the shown values are updated to the new range
            // instead of being hidden.
            if (!_isAboveDBAxis)
                PlotModel.HideDBMinMax();
            else
                PlotModel.UpdateDBMinMax();

               // The chosen range is saved with the current project when a save service was
               // injected.
               _saveAndLoad?.SetSpectrumToManualScale(ProjectService.CurrentProject, dbMin, dbMax);
            // Marks the current project as having unsaved changes.
            if (ProjectService != null)
                ProjectService.CurrentProject.IsDirty = true;
            // Listeners, including this class's own handler, reapply the range that was just set.
            DbAxisChanged?.Invoke(this, EventArgs.Empty);

            // SetData reads this flag, so later updates that are not forced keep this manual
            // range.
            SpectrumPlotModel.LastScaleWasManual = true;
        }


        #endregion
    }
}
