/*
 * Shows one CPB spectrum as a column series on the shared plot model. Live spectra come from
 * logging measurement values until a marker is chosen. After that, ShowMarkerSpectrum stores the
 * marker and calls ChangeSeries, which takes the spectrum from the marker's range functions or
 * from a stored spectrum buffer and adds broadband values and band labels. GetBuffer chooses that
 * buffer and returns band-adjusted copies of its spectra. Locking on the instance keeps the
 * measurement event handlers and the public calls from touching PlotModel at the same time, and an
 * engineering-unit message rescales the plot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using static DORRIBEX.Shared.Core.Models.CPBSpectrum;

namespace DORRIBEX.Shared.Core.ViewModels;

public class CenterSpectrumViewModel : BaseSpectrumViewModel
{
    /// <summary>
    /// Becomes true once a column series has been added. From then on, live logging spectra whose
    /// series id has no matching series are dropped.
    /// </summary>
    private bool _seriesAdded;
    /// <summary>
    /// Position in the chosen buffer collection: -1 takes the last spectrum. An index past the end
    /// gives null through ElementAtOrDefault, which leads to an empty series.
    /// </summary>
    public int TimeIndex;
    private readonly IMvxMessenger _messenger;
    /// <summary>
    /// Once set, live logging values are ignored. Only ShowMarkerSpectrum assigns it, and nothing
    /// in this class sets it back to null.
    /// </summary>
    private Marker _marker;
    private bool _doShow;
    /// <summary>
    /// The token is kept in a field because the MvvmCross messenger holds subscriptions weakly by
    /// default, so the subscription lasts only as long as its token.
    /// </summary>
    private readonly MvxSubscriptionToken _engineeringUnitToken;

    public CenterSpectrumViewModel(IMeasurementService measurementService,
                                   IProjectService projectService,
                                   IPlotService plotService,
                                   IMvxTextProvider textProvider, IMvxMessenger messenger) :
        base(measurementService, projectService, plotService, textProvider)
    {
        _seriesAdded = false;
        _messenger = messenger;

        _engineeringUnitToken = _messenger.Subscribe<EngineeringUnitMessage>(e =>
        {
            UpdateEngineeringUnit();
        });

        // The handler is attached only when a service is given.
        if (measurementService != null)
            measurementService.OnMeasurementState += MeasurementServiceOnOnMeasurementState;
    }

    public override bool PageActive
    {
        get => base.PageActive;
        set
        {
            base.PageActive = value;
            // The Y axis is rescaled each time the page becomes active, so it fits values that
            // arrived while the page was hidden.
            if (PageActive)
            {
                PlotModel.AutoScaleYAxis();
            }
        }
    }


    protected virtual void MeasurementServiceOnOnMeasurementState(object? o, MeasurementStateEventArgs e)
    {
        lock (this)
        {
            switch (e.MeasurementState)
            {
                // A measured result leaves the plot as it is.
                case MeasurementState.ResultMeasured:
                    break;
                // A reset clears every series' values and returns the dB axis to its default
                // range.
                case MeasurementState.Reset:
                    PlotModel.ClearAllSpectrumValues();
                    PlotModel.SetDBAxisToDefault();
                    break;
                case MeasurementState.Running:

                    // Entering Running from Reset, ResultLoaded or ResultMeasured resets the dB
                    // axis; any other previous state keeps the current scaling.
                    if (e.OldMeasurementState is MeasurementState.Reset or MeasurementState.ResultLoaded || e.OldMeasurementState is MeasurementState.ResultMeasured)
                        PlotModel.SetDBAxisToDefault();

                    break;
            }
        }
    }

    protected override void MeasService_OnReset()
    {
        lock (this)
        {
            PlotModel.ClearAllSpectrumValues();
        }
    }

    protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
    {
        lock (this)
        {
            // Only logging values that carry a CPB spectrum are drawn, and only while no marker is
            // shown.
            if (e.ParentNode == "Logging" && e.MeasurementValue.CPBSpectrum != null && _marker == null)
            {
                var spectrum = CPBSpectrumHelpers.AdjustSpectrumBands(e.MeasurementValue.CPBSpectrum, e.MeasurementValue.CPBSpectrum.Instrument);

                // The series id is the parameter name, an underscore and the instrument; e.g.
                // parameter "X" on instrument "2" gives "X_2". ChangeSeries builds ids the same
                // way.
                var serie = spectrum.ParameterName + "_" + spectrum.Instrument;

                // After the first series exists, a spectrum for any other id returns here, so the
                // first live series stays on the plot.
                if (_seriesAdded && PlotModel.SeriesExists(serie, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column)) == false)
                    return;

                if (!PlotModel.SeriesExists(serie, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column)))
                    PlotModel.AddSeries(serie, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column), 3, spectrum.IsVibration && UseEngineeringUnit);

                _seriesAdded = true;

                var axis = new[] { spectrum.AxisDescriptor };

                // Band labels are rebuilt only when the band count changes.
                if (PlotModel.LabelsCount != spectrum.AxisDescriptor.NoOfBands)
                    FillLabels(axis, 0);

                // Vibration values are converted only when UseEngineeringUnit is set. For other
                // spectra the conversion test is false, so their broadband values pass unchanged,
                // paired with the weighting name.
                var vals = spectrum.Values.Select(x => (double)(spectrum.IsVibration && UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(x) : x)).ToArray();
                var bbvals = spectrum.IsVibration ? new List<(double, string)>().ToArray() : spectrum.BBParameters.Select(bb => ((double)(spectrum.IsVibration && UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(bb.Value) : bb.Value), bb.Weighting.ToString())).ToArray();

                PlotModel.AddSpectrumValues(serie, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column), vals, bbvals, updatePlot: true, _marker?.MarkerBrush ?? Color.Empty, 3, UseEngineeringUnit && spectrum.IsVibration);
            }
        }
    }

    /// <summary>
    /// Building-acoustics form (background and SPC plots, one instrument): replaces the series
    /// oldSerie by an empty series newSerie, whose values the caller adds; "None" names no series.
    /// The kind follows the name, as the spectrum views draw them: "CPBInst" is the instantaneous
    /// overlay (peak markers), "Noise" the rating curve (line), any other series columns. slot is
    /// the caller's cell (-1 for the overlay) and does not change the series.
    /// </summary>
    public void ChangeSeries(string newSerie, string oldSerie = "None", int slot = 1)
    {
        lock (this)
        {
            var type = (newSerie == "CPBInst" ? SpectrumType.Peak : newSerie == "Noise" ? SpectrumType.Linear : SpectrumType.Column).ToOxyplotType();
            // When old and new names are equal, nothing is removed, and the existing series is
            // kept instead of being recreated.
            if (!string.IsNullOrEmpty(oldSerie) && oldSerie != "None" && oldSerie != newSerie)
                PlotModel.RemoveSeries(oldSerie, false);
            if (!string.IsNullOrEmpty(newSerie) && newSerie != "None" && !PlotModel.SeriesExists(newSerie, type))
                PlotModel.AddSeries(newSerie, type);
            PlotModel.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// Makes the plot show only the column series newSerie_newInstrument. An empty newSerie removes
    /// all series. With a marker, the spectrum comes from the marker's range functions. Without
    /// one, it comes from the buffer at TimeIndex.
    /// </summary>
    public void ChangeSeries(string newInstrument, string newSerie, string oldInstrument, string oldSerie, string masterInstrument)
    {
        lock (this)
        {
            CPBSpectrum? spectrum;
            var newSeriesId = newSerie + "_" + newInstrument;
            if (String.IsNullOrEmpty(newSerie))
            {
                PlotModel.RemoveAllSeries(true);
                return;
            }


            // Every other series is removed, so exactly one column series remains.
            PlotModel.RemoveAllSeriesExcept(newSeriesId);

            if (PlotModel.SeriesExists(newSeriesId, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column)) == false)
            {
                PlotModel.AddSeries(newSeriesId, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column), 3, newSeriesId.Contains("Vibration") && UseEngineeringUnit);
                _seriesAdded = true;
                PlotModel.InvalidatePlot(false);
            }

            if (_marker != null)
            {
                // Takes the range function whose name equals newSerie; with no match, spectrum is
                // null.
                spectrum = _marker.RangeFunctions?.FirstOrDefault(f => f.Name == newSerie)?.ResultCPBSpectrum();
                spectrum = CPBSpectrumHelpers.AdjustSpectrumBands(spectrum, newInstrument);


                // For an LN series, the character at index 5 gives the LN level; e.g. "CPBLN3"
                // selects index 2. Int32.Parse throws if that character is not a digit.
                if (newSerie.StartsWith("CPBLN") && !newSerie.Contains("$Percentile$"))
                {
                    var sp = _marker.RangeFunctions?.OfType<StatisticsCPBFunction>().FirstOrDefault();
                    if (sp != null)
                    {
                        var LNIndex = Int32.Parse(newSerie[5..6]) - 1;
                        spectrum = sp.ResultLNSpectrum(LNIndex);
                        spectrum = CPBSpectrumHelpers.AdjustSpectrumBands(spectrum, newInstrument);
                        var newBb = _marker.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault(r => r is not StatisticsCPBFunction);
                        if (newBb != null)
                        {
                            var val = newBb?.ResultLNVector();
                            // The broadband LN value is divided by 100 before it is stored.
                            spectrum.BBParameters.Add(new BroadbandValue() { ParameterName = newBb.Name, Weighting = newBb.Description.Weighting, Value = val[LNIndex] / 100f });
                        }
                    }
                }

                // Spectra for instruments other than the master are dropped. The new series then
                // receives empty values.
                if (newInstrument != masterInstrument)
                    spectrum = null;

                // When the spectrum has no broadband values, it takes them from non-CPB range
                // functions whose name matches the search pattern for newSerie and has the same
                // length as that pattern.
                if (spectrum?.BBParameters.Count == 0)
                {
                    var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(newSerie);

                    var broadBands = _marker.RangeFunctions.Where(s => s.Name.Contains("CPB") == false && Regex.IsMatch(s.Name, sequenceType) && s.Name.Length == sequenceType.Length).ToList();

                    foreach (var bb in broadBands)
                    {
                        spectrum.BBParameters.Add(new BroadbandValue() { ParameterName = bb.Name, Weighting = bb.Description.Weighting, Value = bb.Result() });
                    }
                }

                // A null spectrum also enters here, so labels can still come from the buffer. An
                // empty or missing buffer returns early, leaving the new series without values.
                if (this.PlotModel.LabelsCount != spectrum?.AxisDescriptor?.NoOfBands)
                {
                    var spectrumBuffer = this.GetBuffer(ProjectService?.CurrentProject?.CurrentMeasurement, newSerie);
                    var bf = spectrumBuffer?.FirstOrDefault(s => s.Key.Name == newSerie && s.Key.Instrument == newInstrument).Value;

                    if (bf == null || bf.Count == 0)
                        return;

                    // TimeIndex -1 takes the newest spectrum in the buffer.
                    var bufferSpectrum = TimeIndex == -1 ? bf.Last() : bf.ElementAtOrDefault(TimeIndex);

                    if (this.PlotModel.LabelsCount != bufferSpectrum?.AxisDescriptor?.NoOfBands)
                        this.FillLabels(bf.Select(s => s.AxisDescriptor).ToArray(), 0);
                }
            }
            else
            {
                var spectrumBuffer = this.GetBuffer(ProjectService?.CurrentProject?.CurrentMeasurement, newSerie);
                var bf = spectrumBuffer?.FirstOrDefault(s => s.Key.Name == newSerie && s.Key.Instrument == newInstrument).Value;

                if (bf == null || bf.Count == 0)
                    return;

                spectrum = TimeIndex == -1 ? bf.Last() : bf.ElementAtOrDefault(TimeIndex);

                if (this.PlotModel.LabelsCount != spectrum?.AxisDescriptor?.NoOfBands)
                    this.FillLabels(bf.Select(s => s.AxisDescriptor).ToArray(), 0);
            }

            double[] vals = spectrum?.Values?.Select(x => (double)(spectrum.IsVibration && UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(x) : x))?.ToArray();
            var bbvals = (spectrum?.IsVibration ?? false) ? new List<(double, string)>().ToArray() : spectrum?.BBParameters?.Select(bb => ((double)(spectrum.IsVibration && UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(bb.Value) : bb.Value), bb.Weighting.ToString())).ToArray();

            // Empty arrays still pass the marker brush and redraw the series, so the plot shows an
            // empty series instead of old values.
            if (vals == null)
                PlotModel.AddSpectrumValues(newSeriesId, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column), new double[0], new (double, string)[0], updatePlot: true, _marker?.MarkerBrush ?? Color.Empty, 3, UseEngineeringUnit && spectrum?.IsVibration == true);
            else
                PlotModel.AddSpectrumValues(newSeriesId, OxyPlotExtensions.ToOxyplotType(SpectrumType.Column), vals, bbvals, updatePlot: true, _marker?.MarkerBrush ?? Color.Empty, 3, UseEngineeringUnit && spectrum?.IsVibration == true);

            // The Y axis is rescaled only when a value falls outside the visible left axis. With
            // no visible left axis, both comparisons are false and no rescale happens.
            if ((spectrum?.Values?.Any() == true && spectrum?.Values.Max() > this.PlotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left && a.IsAxisVisible)?.ActualMaximum)
                 || spectrum?.Values.Any() == true && spectrum?.Values?.Min() < this.PlotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left && a.IsAxisVisible)?.ActualMinimum)
            {
                PlotModel.AutoScaleYAxis();
            }
        }
    }

    /// <summary>
    /// The marker is stored before ChangeSeries so that the marker path is taken. The nested lock
    /// in ChangeSeries is re-entrant, so it does not block.
    /// </summary>
    public void ShowMarkerSpectrum(Marker marker, string instrument, string parameterName, string masterinstrument)
    {
        lock (this)
        {
            _marker = marker;
            ChangeSeries(instrument, parameterName, instrument, parameterName, masterinstrument);
        }
    }

    private DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>? GetBuffer(Measurement measurement, string newSerie)
    {
        // Take spectrum data from last data request (if exists), first take the regular result data,
        // if not exists fill data from this request (logging data)

        var buf = PlotService?.LastDataRequest?.Data.FirstOrDefault(d => d.Measurement == measurement && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer;

        // With no matching data request, the measurement's own buffer is used.
        if (buf == null)
        {
            buf = measurement?.SpectrumBuffer;
        }

        // Check if last char is time, then make sure it really exists with same time base for parameter
        var ts = TimeSpan.Zero;
        // When the series name is longer than 10 characters and the 8 characters just before its
        // final character parse as a TimeSpan (e.g. "00:05:00"), the buffer of the report data
        // with that base period is used. First throws if no report data has that base period, and
        // nothing here catches it.
        if ((newSerie.Length > 10) && TimeSpan.TryParse(newSerie.Substring(newSerie.Length - 9, 8), out ts) &&
            (ProjectService?.CurrentProject?.CurrentMeasurement?.ReportData?.Data != null))
            buf = ProjectService.CurrentProject.CurrentMeasurement.ReportData.Data.First(d => d.IndexMap.BasePeriodTime.TimeSpan == ts).SpectrumBuffer;

        DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> computed = null;
        if (buf != null)
        {
            try
            {
                // Builds a new dictionary of band-adjusted copies. The original key objects are
                // reused, and each key's Instrument is set from its spectra, so the last
                // spectrum's instrument wins.
                computed = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();
                var keys = buf.Keys.ToList();
                var values = buf.Values.ToList();
                for (int i = 0; i < values.Count; i++)
                {
                    var Spectrums = values[i];
                    var computedSpectrums = new List<CPBSpectrum>();
                    foreach (var s in Spectrums)
                    {
                        computedSpectrums.Add(CPBSpectrumHelpers.AdjustSpectrumBands(s, s.Instrument));
                        keys[i].Instrument = s.Instrument;
                    }

                    computed.Add(keys[i], new ObservableCollection<CPBSpectrum>(computedSpectrums));
                }
            }
            catch
            {
                // Any failure while adjusting falls back to the unadjusted buffer.
                return buf ?? measurement?.SpectrumBuffer;
            }
        }

        // Returns null when neither a data request nor the measurement provides a buffer.
        return computed ?? measurement?.SpectrumBuffer;
    }

    /// <summary>
    /// Write-only. Setting it raises property change through SetProperty.
    /// </summary>
    public bool DoShow
    {
        set => SetProperty(ref _doShow, value);
    }

    protected override void UpdateEngineeringUnit()
    {
        base.UpdateEngineeringUnit();

        // The plot model gets the updated vibration and unit flags before the rescale, so the axis
        // is fitted in the new unit. The redraw then refreshes the plot data.
        PlotModel.IsVibration = IsVibration;
        PlotModel.UseEngineeringUnit = UseEngineeringUnit;
        PlotModel.AutoScaleYAxis();
        PlotModel.InvalidatePlot(true);
    }
}
