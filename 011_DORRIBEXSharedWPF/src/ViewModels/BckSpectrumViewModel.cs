/*
 * Drives a spectrum plot view. The constructor replaces the base plot model with a
 * BckBKSpectrumPlotModelOffice, hides its cursor and turns on native mouse handling. It then
 * subscribes to the model's axis, label, touch and context-menu events, and to the settings' theme
 * event. Theme changes repaint the axis and border colors from the current brushes. Context-menu
 * requests find the WPF control behind the OxyPlot model and open its menu at the mouse point. A
 * double touch on the dB axis switches to autoscaling and records that in the current project.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using UIElement = System.Windows.UIElement;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class BckSpectrumViewModel : SpectrumViewModel
    {
        private readonly ISaveAndLoad _saveAndLoad;
        private ContextMenu _contextMenu;

        public BckSpectrumViewModel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider, ISaveAndLoad saveAndLoad, IProgramSettings programSettigns, IMvxMessenger messenger)
            : base(measurementService, projectService, plotService, textProvider, saveAndLoad, programSettigns, messenger)
        {

            // This must run before any later line touches SpectrumPlotmodel or PlotModel, because
            // the SpectrumPlotmodel getter casts PlotModel to this type and the event
            // subscriptions below attach to this instance.
            this.SpectrumPlotmodel = new BckBKSpectrumPlotModelOffice(PlotService, projectService);
            _saveAndLoad = saveAndLoad;
            SpectrumPlotmodel.SetCursorVisibility(false);
            SpectrumPlotmodel.UseNativeMousehandling = true;
            PlotModel.DBAxisEntered += DBAxisEntered;
            PlotModel.DBAxisLeave += DBAxisLeave;
            PlotModel.AutoScaledDBAxis += AutoScaledDBAxis;
            SpectrumPlotModel.DBLabelPressed += DBLabelPressed;
            SpectrumPlotModel.ContextMenuRequested += ShowContextMenu;
            SpectrumPlotModel.ContextMenuRemoveRequested += HideContextMenu;
            SpectrumPlotModel.NotifyTouchStarted += TouchStarted;
            SpectrumPlotModel.DoubleTouchOnDBAxis += DoubleTouchOnDBAxis;
            PlotModel.MouseLeave += PlotModel_MouseLeave;
            programSettigns.ThemeModeChanged += ProgramSettigns_ThemeModeChanged;
            // Applies colors once at construction, so the axes match the active theme before any
            // ThemeModeChanged event arrives.
            SetThemeOnAxis();
        }

        private void ProgramSettigns_ThemeModeChanged(object sender, EventArgs e)
        {
            SetThemeOnAxis();
        }

        /// <summary>
        /// Reads the brushes again on every call, so calling it after a theme switch recolors the
        /// frequency border, the plot area border, and every line, tick and grid color of both the
        /// dB and bands axes with one grid-line color.
        /// </summary>
        public void SetThemeOnAxis()
        {
            SpectrumPlotModel.ChangeFrequencyBorderColor(BKThemeBrushes.PanelBackground.ToDrawingColor());
            SpectrumPlotmodel.PlotAreaBorderColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.AxislineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.TicklineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.MajorGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.MinorGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.MinorTicklineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.DBAxis.ExtraGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();

            SpectrumPlotModel.BandsAxis.AxislineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.BandsAxis.TicklineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.BandsAxis.MajorGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.BandsAxis.MinorGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.BandsAxis.MinorTicklineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumPlotModel.BandsAxis.ExtraGridlineColor = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();

        }

        private void ShowContextMenu(object sender, ScreenPoint position)
        {
            InvokeOnMainThread(() =>
            {
                // Returns without showing anything if the plot model is not attached to a WPF
                // element.
                if (((OxyPlot.PlotModel)PlotModel).PlotView is not UIElement wpfPlotView) return;
                // The menu is kept in a field so HideContextMenu can later close this same
                // instance.
                _contextMenu = (wpfPlotView as FrameworkElement)?.ContextMenu;
                if (_contextMenu == null) return;

                // An open menu is closed first, so the deferred IsOpen = true below is a fresh
                // open placed at the current mouse point.
                if (_contextMenu.IsOpen)
                    _contextMenu.IsOpen = false;

                _contextMenu.PlacementTarget = wpfPlotView;
                _contextMenu.Placement = PlacementMode.MousePoint;

                // Deferred opening — wait for click to process first
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    _contextMenu.IsOpen = true;
                }));
            });
        }

        private void HideContextMenu(object sender, EventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // Does nothing if no context menu has been found yet.
                if (_contextMenu == null) return;
                _contextMenu.IsOpen = false;

            });
        }

        /// <summary>
        /// Any touch on the plot clears focus from both dB limit fields.
        /// </summary>
        private void TouchStarted(object sender, EventArgs e)
        {
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
        }

        private void DoubleTouchOnDBAxis(object sender, EventArgs e)
        {
            // Autoscale is enabled and applied on the plot before the project is updated and
            // marked dirty. The dB axis change is announced last, so listeners see the rescaled
            // axis and the saved state.
            PlotModel.AutoscaleEnabled = true;
            PlotModel.AutoScaleDBAxis();
            _saveAndLoad.SetSpectrumToAustoScale(ProjectService.CurrentProject);
            ProjectService.CurrentProject.IsDirty = true;
            SpectrumPlotModel.InvokeDbAxisChanged();
        }

        public BckBKSpectrumPlotModelOffice SpectrumPlotmodel
        {
            // Throws InvalidCastException if PlotModel has been set to a model of another type.
            get { return (BckBKSpectrumPlotModelOffice)PlotModel; }
            set { PlotModel = value; }
        }
    }
}
