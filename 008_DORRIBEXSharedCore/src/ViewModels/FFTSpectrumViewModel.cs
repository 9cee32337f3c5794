/*
 * Drives an FFT spectrum plot. Touch commands and the plot's touch-delta event all end in the same
 * checks. A hit on the Y axis is ignored, and a drag in the bottom strip pans the band axis. Any
 * other point snaps to the nearest frequency bin and moves the cursor. A double tap on an axis
 * autoscales it instead. UpdateSpectrum pushes new data and keeps the current frequency range
 * after the first real spectrum. _lastScreenPoint is shared by all handlers to measure pan deltas,
 * and _isUpdating blocks panning while an update runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels;

public class CursorChangedEventArgs : EventArgs
{
    public CursorChangedEventArgs(int cursorIdx)
    {
        CursorIdx = cursorIdx;
    }

    public int CursorIdx { get; }
}

public class FFTSpectrumViewModel : BaseViewModel
{
    /// <summary>
    /// Raised only from OnCursorChanged, after a touch moved the cursor; setting SelectedFrequency
    /// directly does not raise it.
    /// </summary>
    public event EventHandler<CursorChangedEventArgs> CursorChanged;

    private readonly IPlotService _plotService;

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

    public int SelectedFrequency
    {
        get => _selectedFrequency;
        set
        {
            // Zero and negative values are dropped, so the stored frequency stays positive; an
            // accepted value also redraws the main cursor.
            if (value <= 0) return;
            SetProperty(ref _selectedFrequency, value);
            UpdateMainCursor();
        }
    }


    public FFTSpectrumPlotModel PlotModel
    {
        get => _plotModel;
        set => SetProperty(ref _plotModel, value);
    }

    /// <summary>
    /// Write-only flag: while true, the next UpdateSpectrum passes the full double range instead of
    /// the band axis's current range.
    /// </summary>
    public bool FirstFFT
    {
        set => _firstFFT = value;
    }

    private FFTSpectrumPlotModel _plotModel;
    private OxyPlot.PlotController _plotController;

    public FFTSpectrumViewModel(IMvxTextProvider textProvider, IPlotService plotService, IAppDetails appDetails) : base(textProvider)
    {
        _plotController = new PlotController();
        PlotModel = new FFTSpectrumPlotModel
        {
            NativeInteraction = true,
            IsInPhoneMode = appDetails.BkEnvironment == DORRIBEX.Shared.Core.Services.BkEnvironment.App
        };
        // Touch deltas reported by the plot model itself take the same route as
        // SingleTouchChangedCommand.
        PlotModel.HandleTouchDeltaEvent += PlotModelHandleTouchDelta;
        _plotService = plotService;
    }

    ScreenPoint _lastScreenPoint;
    MvxCommand<object> _doubleTapCommand;

    public ICommand DoubleTapCommand =>
        _doubleTapCommand ??= new MvxCommand<object>(DoubleTap);

    /// <summary>
    /// The Y axis branch re-enables autoscale and resets both the dB and logarithmic axes. The
    /// bottom strip branch autoscales X only. In the last branch CheckForXAxis finds no axis hit,
    /// records the point and returns false, so the tap moves the cursor.
    /// </summary>
    private void DoubleTap(object eventArgs)
    {
        if (eventArgs is OxyTouchEventArgs e)
        {
            if (PlotModel.IsYAxisHit(e.Position))
            {
                PlotModel.AutoscaleEnabled = true;
                PlotModel.AutoScaleYAxis(false);
                PlotModel.DBAxis.ResetMinMax();
                PlotModel.LogarithmicYAxis.ResetMinMax();
            }
            else if (IsFrequencyAxisHit(e.Position))
            {
                PlotModel.AutoscaleEnabled = true;
                PlotModel.AutoScaleXAxis();
            }
            else
            {
                if (CheckForXAxis(e))
                    return;
                HandleScreenPosition(e.Position);
            }
        }
    }

    MvxCommand<object> _singleTouchStartedCommand;

    public ICommand SingleTouchStartedCommand =>
        _singleTouchStartedCommand ??= new MvxCommand<object>(SingleTouchStarted);

    private void SingleTouchStarted(object touchEventArgs)
    {
        if (touchEventArgs is OxyTouchEventArgs e)
        {
            // The start point is recorded before any check, so the first drag step's pan delta is
            // measured from where the touch began.
            _lastScreenPoint = e.Position;
            if (PlotModel.IsYAxisHit(e.Position)) return;
            if (CheckForXAxis(e))
                return;
            HandleScreenPosition(e.Position);
        }
    }


    MvxCommand<object> _singleTouchChangedCommand;

    public ICommand SingleTouchChangedCommand =>
        _singleTouchChangedCommand ??= new MvxCommand<object>(TouchPlotHandler);

    private void TouchPlotHandler(object touchEventArgs)
    {
        if (touchEventArgs is OxyTouchEventArgs e)
        {
            if (PlotModel.IsYAxisHit(e.Position)) return;
            if (CheckForXAxis(e))
                return;
            HandleScreenPosition(e.Position);
        }
    }

    void PlotModelHandleTouchDelta(object sender, OxyTouchEventArgs e)
    {
        if (PlotModel.IsYAxisHit(e.Position)) return;
        if (CheckForXAxis(e))
            return;
        HandleScreenPosition(e.Position);
    }

    /// <summary>
    /// Converts the screen point to data space. It takes a ceiling from GeneralHelper.RoundUp and a
    /// floor one Bandwidth below it, then returns the nearer one, with ties going to the floor. For
    /// example, with Bandwidth 4 and a ceiling of 12, the floor is 8 and the midpoint 10, so X 10.5
    /// gives 12 and X 10 gives 8.
    /// </summary>
    private double FindNearestFrequency(ScreenPoint screenPoint)
    {
        var dataPoint = PlotModel.InverseTransform(screenPoint);
        var ceiling = GeneralHelper.RoundUp(dataPoint.X, FFTService.Bandwidth);
        var floor = ceiling - FFTService.Bandwidth;
        return dataPoint.X > floor + (ceiling - floor) / 2 ? ceiling : floor;
    }

    /// <summary>
    /// Returns true when the gesture belongs to the frequency axis strip, telling callers not to
    /// move the cursor. Outside the strip it only records the point.
    /// </summary>
    private bool CheckForXAxis(OxyTouchEventArgs e)
    {
        if (!IsFrequencyAxisHit(e.Position))
        {
            _lastScreenPoint = e.Position;
            return false;
        }

        // An axis-strip gesture with no horizontal movement, or one during a spectrum update, is
        // consumed without panning and without updating _lastScreenPoint.
        if (!(e.Position.X - _lastScreenPoint.X != 0) || _isUpdating)
            return true;
        // Panning is switched on only around this one Pan call, so other plot interactions cannot
        // pan the band axis.
        PlotModel.BandsAxis.IsPanEnabled = true;
        PlotModel.BandsAxis.Pan(e.Position.X - _lastScreenPoint.X);
        PlotModel.BandsAxis.IsPanEnabled = false;
        PlotModel.InvalidatePlot(true);
        _lastScreenPoint = e.Position;
        return true;
    }

    protected void HandleScreenPosition(ScreenPoint position)
    {
        // Points with both coordinates below Double.Epsilon, such as (0,0), are ignored.
        if (position.X < Double.Epsilon && position.Y < Double.Epsilon) return;
        var freq = FindNearestFrequency(position);

        // Frequencies outside 0 to FFTService.LastFrequency leave the cursor where it is, but the
        // point is still recorded.
        if (freq >= 0 && freq <= FFTService.LastFrequency)
            OnCursorChanged(freq);
        _lastScreenPoint = position;
    }

    bool IsFrequencyAxisHit(ScreenPoint point)
    {
        // The hit band runs from half the bottom margin above the plot area's bottom to half the
        // margin below the full area's bottom. For example, with PlotArea.Bottom 300 and
        // PlotAndAxisArea.Bottom 340, the margin is 40 and hits fall strictly between Y 280 and
        // 360.
        var marginBottom = PlotModel.PlotAndAxisArea.Bottom - PlotModel.PlotArea.Bottom;
        return point.Y > PlotModel.PlotArea.Bottom - (marginBottom / 2) &&
               point.Y < PlotModel.PlotAndAxisArea.Bottom + (marginBottom / 2);
    }

    private void UpdateMainCursor()
    {
        PlotModel.UpdateMainCursor(SelectedFrequency);
    }

    private readonly Color _spectrumColor = Color.FromArgb(77, 95, 94);
    private string _dbMin = "0";
    private string _dbMax = "10";
    private int _selectedFrequency = 1000;
    /// <summary>
    /// Resolved once when the type is first used, so IDeviceInfo must already be registered with
    /// the IoC container by then.
    /// </summary>
    protected static readonly bool IsWindows =
        Mvx.IoCProvider.Resolve<IDeviceInfo>().DeviceType ==
        Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop;

    bool _firstFFT = true;

    public OxyPlot.PlotController PlotController
    {
        get => _plotController;
        set => SetProperty(ref _plotController, value);
    }

    bool _isUpdating;

    /// <summary>
    /// Returns at once if an update is already running. The selected live marker's colour is used
    /// only when marker calculation is active, a marker is selected and allowMarkers is true.
    /// </summary>
    public void UpdateSpectrum(FFTSpectrum spectrum, bool allowMarkers = true)
    {
        if (_isUpdating) return;
        _isUpdating = true;

        Color spectrumColor;
        if (!_plotService.MarkerCalculationSuspended && _plotService.SelectedLiveMarker != null && allowMarkers)
            spectrumColor = _plotService.SelectedLiveMarker.MarkerBrush;
        else
            spectrumColor = _spectrumColor;
        if (spectrum != null)
        {
            spectrum.Unit = FFTSpectrumCalc.GetUnit(spectrum.IsVibration, UseEngineeringUnit, FFTYScalings.RMS);
            // Clearing IsVibration when engineering units are off means the conversion below runs
            // only for vibration spectra shown in engineering units.
            spectrum.IsVibration &= UseEngineeringUnit;
            if (spectrum.IsVibration && UseEngineeringUnit)
                spectrum.Magnitude = spectrum.Magnitude.Select(v => v.ToEngineeringUnit()).ToArray();
        }

        if (_firstFFT)
            PlotModel.UpdateSpectrum(spectrum, spectrumColor, double.MinValue, double.MaxValue, true);
        else
            PlotModel.UpdateSpectrum(spectrum, spectrumColor, PlotModel.BandsAxis.ActualMinimum,
                PlotModel.BandsAxis.ActualMaximum);
        // First-FFT mode stays on until a spectrum with magnitudes arrives. A null spectrum
        // therefore does not lock in a range.
        _firstFFT = spectrum?.Magnitude == null;
        PlotModel.UpdateMainCursor(SelectedFrequency);
        _isUpdating = false;
    }

    public void ClearSpectrum()
    {
        PlotModel.RemoveAllSeries();
        PlotModel.InvalidatePlot(false);
        UpdateMainCursor();
    }

    public override void ViewAppeared()
    {
        PlotModel.AutoScaleYAxis(false);
        PlotModel.UpdateMainCursor(Double.NaN);
        base.ViewAppeared();
    }

    private void OnCursorChanged(double frequency)
    {
        // The snapped frequency is truncated to int; for example, 12.5 becomes 12.
        SelectedFrequency = (int)frequency;
        PlotModel.UpdateMainCursor(SelectedFrequency);
        CursorChanged?.Invoke(this, new CursorChangedEventArgs(SelectedFrequency));
    }

    private bool _doShow = false;

    public bool DoShow
    {
        get => _doShow;
        set
        {
            SetProperty(ref _doShow, value);
            if (DoShow) PlotModel.UpdateMainCursor(double.NaN);
        }
    }

    protected override void UpdateEngineeringUnit()
    {
        PlotModel.UseEngineeringUnit = UseEngineeringUnit;
        base.UpdateEngineeringUnit();

        // The left margin is fixed at 50 while the other three margins are kept.
        PlotModel.PlotMargins = new OxyThickness(50.0, PlotModel.PlotMargins.Top, PlotModel.PlotMargins.Right,
            PlotModel.PlotMargins.Bottom);
        PlotModel.AutoScaleYAxis(UseEngineeringUnit);
        PlotModel.InvalidatePlot(true);
    }
}
