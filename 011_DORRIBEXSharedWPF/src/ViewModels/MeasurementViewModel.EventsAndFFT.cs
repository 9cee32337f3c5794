/*
 * Handles events from the project, plot, settings and visible-parameter services and keeps the
 * measurement table, the spectrum views and the FFT audio selection in step with the current
 * calculation, cursor and marker. Plot events select table rows and then call UpdateFFT. UpdateFFT
 * uses GetFlacFiles to collect audio, uses the selected marker or GetStartOfStep to find a start
 * time, and compares that time with _previousStepStart to avoid needless rebuilds. A change of
 * selected calculation saves the spectrum and tone-table state in
 * _visualStateBeforeCalculationSelected and restores it when leaving a tonal calculation. Table
 * rows map to markers through _rowObjects, keyed by the DataRow behind each DataRowView.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Mvvm.Native;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;
public partial class MeasurementViewModel : MvxNotifyPropertyChanged
{
    #region Methods

    /// <summary>
    /// A or C weighting offers only that choice; any other weighting offers A, C and Z for sound,
    /// or only Z when the FFT service is in vibration mode. Every branch yields at least one entry,
    /// so the fallback to index 0 below always has an element.
    /// </summary>
    private void SetPostWeightings(FreqWeight freqWeight)
    {
        switch (freqWeight)
        {
            case FreqWeight.A:
                PostWeightings = new MvxObservableCollection<KeyValuePair<string, FFTPostWeights>>([
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": A ", FFTPostWeights.A)]);
                break;
            case FreqWeight.C:
                PostWeightings = new MvxObservableCollection<KeyValuePair<string, FFTPostWeights>>([
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": C ", FFTPostWeights.C)]);
                break;
            default:
                PostWeightings = !_fFTService.IsVibration ? new MvxObservableCollection<KeyValuePair<string, FFTPostWeights>>([
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": A ", FFTPostWeights.A),
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": C ", FFTPostWeights.C),
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": Z ", FFTPostWeights.Z)]) : new MvxObservableCollection<KeyValuePair<string, FFTPostWeights>>([
                    new KeyValuePair<string, FFTPostWeights>(GetText("WeightingShort") + ": Z ", FFTPostWeights.Z)]);
                break;
        }

        // The list is announced before PostWeighting is checked against it. KeyValuePair equality
        // compares both label and value, so a choice whose localized label text changed counts as
        // missing and falls back to the first entry.
        RaisePropertyChanged("PostWeightings");
        PostWeighting = PostWeightings.Contains(PostWeighting)
            ? PostWeighting : PostWeightings[0];
    }

    private void MainProfileViewModelMainProfileUpdated(object sender, EventArgs e)
    {
        UpdateFFT();
    }

    /// <summary>
    /// After caching the new decimal count, the method runs the full selected-measurements refresh,
    /// the same path used when the measurement selection changes, so values are rebuilt with the
    /// new precision.
    /// </summary>
    private void ProgramSettings_DecimalPlacesChanged(object sender, EventArgs e)
    {
        _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
        MainProfileViewModel.UpdateDecimalPlaces();
        ProjectServiceSelectedMeasurementsChanged(this, EventArgs.Empty);
    }

    private void WeatherUnitChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a WeatherUnit sender carries the unit to apply, so events from any other sender are
        // ignored.
        if (sender is not WeatherUnit weatherUnit) return;
        MainProfileViewModel.UpdateWeatherUnit(weatherUnit);
        ProjectServiceSelectedMeasurementsChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// False when there is no project or no selected calculation, so callers need no null checks of
    /// their own.
    /// </summary>
    private bool IsCalculationTone => _projectService?.CurrentProject?.SelectedCalculation != null
                                      && _projectService.CurrentProject.SelectedCalculation.IsTonal;

    private bool IsCalculationResidual => _projectService?.CurrentProject?.SelectedCalculation != null
                                          && _projectService.CurrentProject.SelectedCalculation.IsResidual;

    private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A new project clears the cached setups and the expanded table groups, so nothing from
        // the previous project is carried over.
        if (e.PropertyName == "CurrentProject")
        {
            _setupCache = new Hashtable();
            _expandedGroups = [];
        }

        if (e.PropertyName == "ShowFastData") ProjectServiceSelectedMeasurementsChanged(null, EventArgs.Empty);

        if (e.PropertyName == "SelectedCalculation")
        {
            _expandedGroups = [];
            // Computed before any toggles change. It is true when a snapshot exists and the new
            // selection is not tonal, including when the selection was cleared, so the saved view
            // is restored only when leaving tonal calculations.
            bool calcWasTone = _visualStateBeforeCalculationSelected != null && !IsCalculationTone;
            if (_projectService?.CurrentProject?.SelectedCalculation != null)
            {
                // A snapshot is taken only if none exists, so moving from one tonal calculation to
                // another keeps the view from before the first. Item3 counts the spectrum as on if
                // it was on or only forced off.
                if (_visualStateBeforeCalculationSelected == null && IsCalculationTone)
                    _visualStateBeforeCalculationSelected
                        = new Tuple<SpectrumTypes, bool, bool>(SpectrumType,
                            SpectrumType == SpectrumTypes.FFT ? FFTSpectrumViewModel.ToneTableToggled : SpectrumGroupViewModel.ToneTableToggled,
                            MainSpectrumToggleButton || _spectrumToggleButtonForcedOff);
                // False means the table was closed before this calculation opened it, so clearing
                // the calculation later closes it again (see below).
                if (!MainTableToggleButton) _mainTableWasSelected = false;
                // FFT tonal types show the FFT spectrum with its tone table, and CPB types show
                // the group spectrum with its tone table. None, and any type not listed, leave the
                // spectrum as it is.
                switch (_projectService.CurrentProject.SelectedCalculation.CalculationType)
                {
                    case global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityFFT:
                        MainSpectrumToggleButton = true;
                        SpectrumType = SpectrumTypes.FFT;
                        if (!FFTSpectrumViewModel.ToneTableToggled) FFTSpectrumViewModel.ToneTableToggled = true;
                        break;
                    case global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityCPB:
                        MainSpectrumToggleButton = true;
                        SpectrumType = SpectrumTypes.CPB;
                        if (!SpectrumGroupViewModel.ToneTableToggled) SpectrumGroupViewModel.ToneTableToggled = true;
                        break;
                    case global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityFFT:
                        MainSpectrumToggleButton = true;
                        SpectrumType = SpectrumTypes.FFT;
                        if (!FFTSpectrumViewModel.ToneTableToggled) FFTSpectrumViewModel.ToneTableToggled = true;
                        break;
                    case global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityCPB:
                        MainSpectrumToggleButton = true;
                        SpectrumType = SpectrumTypes.CPB;
                        if (!SpectrumGroupViewModel.ToneTableToggled) SpectrumGroupViewModel.ToneTableToggled = true;
                        break;
                    case global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.None:
                        break;
                }

                // Every selected calculation shows the result table, including the non-tonal
                // ones, which leave the spectrum untouched.
                MainTableToggleButton = true;
            }

            // Restores the spectrum toggle, the spectrum type and the tone-table state of
            // whichever view is now current, then drops the snapshot so the next tonal selection
            // takes a fresh one.
            if (calcWasTone)
            {
                MainSpectrumToggleButton = _visualStateBeforeCalculationSelected.Item3;
                if (SpectrumType != _visualStateBeforeCalculationSelected.Item1)
                    SpectrumType = _visualStateBeforeCalculationSelected.Item1;
                if (SpectrumType == SpectrumTypes.CPB)
                {
                    if (SpectrumGroupViewModel.ToneTableToggled != _visualStateBeforeCalculationSelected.Item2)
                        SpectrumGroupViewModel.ToneTableToggled = _visualStateBeforeCalculationSelected.Item2;
                }
                else
                {
                    if (FFTSpectrumViewModel.ToneTableToggled != _visualStateBeforeCalculationSelected.Item2)
                        FFTSpectrumViewModel.ToneTableToggled = _visualStateBeforeCalculationSelected.Item2;
                }

                _visualStateBeforeCalculationSelected = null;
            }

            // Closes the table only if a calculation had opened it. The flag is then reset to true
            // so a later calculation can record the state again.
            if (!_mainTableWasSelected && _projectService?.CurrentProject?.SelectedCalculation == null)
            {
                MainTableToggleButton = false;
                _mainTableWasSelected = true;
            }

            // Residual calculations turn on the ambient marker sum, and every other selection
            // turns it off.
            AmbientMarkerSumSelected = IsCalculationResidual;
        }
    }

    /// <summary>
    /// SelectionChanged selects the table row of the sum marker named by the calculation. For tonal
    /// types it applies the stored setup to the FFT service or the CPB selectors. It then prepares
    /// the main profile, and repeats the row search only if the plot service still has no selected
    /// marker. Nothing happens when no calculation is selected.
    /// </summary>
    public void SelectionChanged()
    {
        Calculation calculation = _projectService?.CurrentProject?.SelectedCalculation;
        if (calculation != null)
        {
            foreach (var rowO in _dataTable.DefaultView)
                if (rowO is DataRowView rowView && _rowObjects[rowView.Row] is Marker marker &&
                    marker.Name == calculation.MarkerName && MarkerCalculation.IsSumMarker(marker))
                {
                    SelectedRow = rowView;
                    break;
                }

            if (calculation.CalculationType == global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityFFT) UpdateFFT();
            if (IsCalculationTone)
            {
                // The setup is stored as JSON on the calculation and is merged with the current
                // program settings before its FFT span and line count are used.
                var calcSetup = JsonConvert.DeserializeObject<CalculationSetup>(calculation.CalculationSetup);
                calcSetup.UpdateSettings(_programSettings, calculation);
                if (calculation.CalculationType == global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityFFT ||
                    calculation.CalculationType == global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityFFT)
                {
                    _fFTService.Span = calcSetup.FFTSpan;
                    _fFTService.Lines = calcSetup.FFTLines;
                }

                if (calculation.CalculationType == global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.TonalityCPB ||
                    calculation.CalculationType == global::DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType.ProfileSearchTonalityCPB)
                {
                    // Points both CPB selectors at the parameter the calculation was run on, then
                    // rescales the Y axis to the newly selected data.
                    SpectrumGroupViewModel.SpectrumSelector1.SelectedIndex =
                        SpectrumGroupViewModel.SpectrumSelector1.ParameterSelection.IndexOf(p =>
                            p.Name == calculation.SpectrumParameterName);
                    SpectrumGroupViewModel.SpectrumSelector2.SelectedIndex =
                        SpectrumGroupViewModel.SpectrumSelector2.ParameterSelection.IndexOf(p =>
                            p.Name == calculation.SpectrumParameterName);
                    SpectrumGroupViewModel.SpectrumGraphViewModel.PlotModel.AutoScaleYAxis();
                }
            }

            MainProfileViewModel.InitializeProfileForCalculation();
            MainProfileViewModel.SetAnalysisTextAfterCalculation();
            // Profile initialisation may already have selected a marker. The row is picked again
            // only when it has not.
            if (_plotService.SelectedMarker == null)
            {
                foreach (var rowO in _dataTable.DefaultView)
                    if (rowO is DataRowView rowView && _rowObjects[rowView.Row] is Marker marker &&
                        marker.Name == calculation.MarkerName && MarkerCalculation.IsSumMarker(marker))
                    {
                        SelectedRow = rowView;
                        break;
                    }
            }
            // Residual results depend on the full selection refresh, so it is rerun here with null
            // event arguments.
            if (IsCalculationResidual) ProjectServiceSelectedMeasurementsChanged(this, null);
        }
    }

    private void MarkersReloaded(object sender)
    {
        ProjectServiceSelectedMeasurementsChanged(this, null);
    }

    private void PlotServiceCursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
    {
        // Cursor rows are added only while the main table is shown and the profile is not being
        // interacted with.
        if (!_mainTableToggleButton) return;
        if (_plotService.IsMainProfileInteractionActive) return;

        // The else belongs to the inner if. With cursor repeat on, nothing is added. Otherwise no
        // marker adds cursor rows with true and a cursor sum marker adds them with false. Other
        // marker types add nothing.
        if (!_plotService.CursorRepeatIsOn)
            if (_plotService.SelectedMarker == null)
                AddCursorRows(true);
            else if (_plotService.SelectedMarker.MarkerType == BKMarkerType.CursorSumMarker)
                AddCursorRows(false);
    }

    /// <summary>
    /// Does nothing while marker calculation is suspended. With the table shown, it selects the row
    /// of the new marker. If no row holds that exact marker, it finds a same-named row whose first
    /// column is true and second is false, sets the second column to true, and then tries the
    /// selection again and scrolls to it.
    /// </summary>
    private void PlotServiceSelectedMarkerChanged(object sender, EventArgs e)
    {
        if (_plotService.MarkerCalculationSuspended) return;
        if (MainTableToggleButton)
        {
            var selectedMarker = _plotService.SelectedMarker;
            if (selectedMarker != null)
            {
                var selected = SelectMarker(selectedMarker);
                if (!selected)
                {
                    foreach (var row in _dataTable.DefaultView)
                    {
                        if (row is DataRowView dataRowView && _rowObjects[dataRowView.Row] is Marker marker &&
                            marker.Name == selectedMarker.Name
                            && dataRowView[0].Equals(true) && dataRowView[1].Equals(false))
                        {
                            selected = true;
                            dataRowView[1] = true;
                            Thread.Sleep(1);
                            break;
                        }
                    }

                    if (selected)
                    {
                        SelectMarker(selectedMarker);
                        ScrollToSelectedRow();
                    }
                }
            }
            else if (!_selectingMarkerFromTable)
            {
                PlotServiceCursorTimeChanged(this, null);
            }
        }

        // Resetting _previousStepStart to MinValue makes UpdateFFT rebuild the audio list for any
        // real step start, even one equal to the previous start.
        if (!FFTSpectrumViewModel.IsVisible) return;
        _previousStepStart = DateTime.MinValue;
        _audioFiles = [];
        UpdateFFT();
    }

    private void ScrollToSelectedRow()
    {
        // Scrolling is skipped while storage caching is in progress, and when there is no grid or
        // no selected row.
        if (MainDataGrid != null && SelectedRow != null && !PELTAVELStorageService.StorageCachingInProgress)
        {
            MainDataGrid.ScrollIntoView(SelectedRow);
        }
    }

    /// <summary>
    /// Matches first by reference and then by name, start and end. Only a reference match returns
    /// true. A value match still sets SelectedRow but returns false, so the caller also tries its
    /// second-column row search.
    /// </summary>
    private bool SelectMarker(Marker marker)
    {
        bool selected = false;
        foreach (var row in _dataTable.DefaultView)
        {
            if (row is DataRowView dataRowView && _rowObjects[dataRowView.Row] == marker)
            {
                SelectedRow = dataRowView;
                selected = true;
                break;
            }
        }

        if (!selected)
            foreach (var row in _dataTable.DefaultView)
            {
                if (row is DataRowView dataRowView && _rowObjects[dataRowView.Row] is Marker { } tableMarker
                    && tableMarker.Name == marker.Name && tableMarker.StartTime == marker.StartTime &&
                    tableMarker.EndTime == marker.EndTime)
                {
                    SelectedRow = dataRowView;
                    break;
                }
            }

        return selected;
    }

    /// <summary>
    /// Update FFT spectrum with new audio, or new overlapping when FFT time is selected
    /// </summary>
    public void UpdateFFT()
    {
        // Runs only in enviro mode and only when marker calculation is not suspended.
        if (!IsEnviro || _plotService.MarkerCalculationSuspended) return;
        var flacFiles = GetFlacFiles();
        // Without audio, the selection is cleared and the FFT service gets an empty item for the
        // DateTime.MinValue time, so the spectrum empties.
        if (!flacFiles.Any())
        {
            _audioFiles = [];
            FFTMeasurementSelection.Clear();
            _fFTService.SetCursorTime(new FFTItem(_audioFiles, Guid.Empty, DateTime.MinValue, 1, _plotService.SelectedMarker));
            RaisePropertyChanged("ShowFFTMeasurements");
        }
        else
        {
            // A selected marker supplies its own start time, and otherwise the cursor step start
            // is used. forMarker is true only for a selected marker whose start time is
            // DateTime.MinValue. In that case every measurement is offered regardless of time.
            var startOfStep = _plotService.MarkerCalculationSuspended || _plotService.SelectedMarker == null
                ? GetStartOfStep()
                : _plotService.SelectedMarker.StartTime;
            bool forMarker = !_plotService.MarkerCalculationSuspended && _plotService.SelectedMarker != null && startOfStep == DateTime.MinValue;
            // No cursor step and no usable marker leaves nothing to analyse, so the list is
            // cleared.
            if (startOfStep == DateTime.MinValue && !forMarker)
            {
                _audioFiles = [];
                FFTMeasurementSelection.Clear();
                RaisePropertyChanged("ShowFFTMeasurements");
                _fFTService.SetCursorTime(new FFTItem(_audioFiles, Guid.Empty, DateTime.MinValue, 1, _plotService.SelectedMarker));
            }
            else if (startOfStep != _previousStepStart || (!_plotService.MarkerCalculationSuspended && _plotService.SelectedMarker != null))
            {
                _previousStepStart = startOfStep;
                var newList = new List<FFTAudioFile>();
                var measurements = new List<SpectrumSelectorMeasInfo>();
                foreach (var audioFile in flacFiles)
                {
                    // Audio is matched to a selected measurement by its folder. Files in other
                    // folders are skipped.
                    var measurement = _projectService.SelectedMeasurements.FirstOrDefault(x => x.MeasurementFilesPath == Path.GetDirectoryName(audioFile.FileName));
                    if (measurement == null) continue;
                    // The interval passed to the FFT is 1 for a single measurement with a marker,
                    // the elapsed time for a single measurement without one, and otherwise the
                    // logging interval read from the setup XML. It is cast to int.
                    long elapsedMs = measurement == null ? 1 : measurement.IsSingle
                        ? _plotService.SelectedMarker != null ? 1 : measurement.ElapsedTime
                        : measurement.GetLoggingIntervalFromSetupXml();
                    // Each measurement is offered once, and only if its span covers the step. For
                    // example, a measurement from 10:00 to 11:00 is offered for a step at 10:30
                    // and left out for one at 11:05. Its audio files are still added to the list
                    // below.
                    if (!measurements.Any(x => x.MeasGuid == measurement.Id)
                        && (forMarker || (measurement.StartDateTimeOffset.DateTime <= startOfStep && measurement.EndDateTimeOffset.DateTime >= startOfStep)))
                        measurements.Add(new SpectrumSelectorMeasInfo
                        {
                            Name = measurement.MeasurementName, MeasGuid = measurement.Id,
                            SoundFreqWeight = measurement.SoundFreqWeight, IsVibration = measurement.IsVibration
                        });
                    FFTAudioFile newAudioFile = new FFTAudioFile(audioFile.FileName, audioFile.StartTime, audioFile.Duration,
                        (int)elapsedMs, measurement.Id, FFTService.GetCorrectionFactor(audioFile.FileName), measurement.SoundFreqWeight,
                        measurement.IsVibration);
                    newList.Add(newAudioFile);
                }

                _audioFiles = newList;
                // Keeps the measurement chosen before, unless the selected marker belongs to a
                // measurement, which then takes priority.
                var currentSelected = FFTMeasurement?.MeasGuid ?? Guid.Empty;
                if (_plotService.SelectedMarker != null && _plotService.SelectedMarker.StartTime != DateTime.MinValue
                    && MarkerCalculation.GetMeasurement(_plotService.SelectedMarker) is { } measForMarker)
                    currentSelected = measForMarker.Id;

                // The bound collection is replaced only when SequenceEqual reports a difference.
                if (!measurements.SequenceEqual(FFTMeasurementSelection))
                    FFTMeasurementSelection = new MvxObservableCollection<SpectrumSelectorMeasInfo>(measurements);
                // Falls back to the first offered measurement. The result is null when none covers
                // the step.
                FFTMeasurement = FFTMeasurementSelection.FirstOrDefault(x => x.MeasGuid == currentSelected)
                                 ?? FFTMeasurementSelection.FirstOrDefault();
                // AnyFlac is true only when the chosen measurement's audio files contain a WAV
                // chunk, as the FFT service reports.
                AnyFlac = FFTMeasurement != null && _fFTService.ContainsWavChunk(newList
                    .Where(a => a.MeasGuid == FFTMeasurement?.MeasGuid).ToList());
                RaisePropertyChanged("AnyFlac");
                RaisePropertyChanged("ShowFFTMeasurements");
            }
        }
    }

    private DateTime GetStartOfStep()
    {
        var bkStepSeries = MainProfileViewModel.MainProfilePlotModel.CursorPoint;
        BKStepAreaSeries cursorSerie = bkStepSeries.Item1;
        int cursorIndex = bkStepSeries.Item2;
        // Returns DateTime.MinValue when the cursor is on no series, which UpdateFFT treats as
        // having no step.
        if (cursorSerie == null || cursorIndex < 0) return DateTime.MinValue;

        DateTime startOfStep = MainProfileViewModel.MainProfilePlotModel.StartOfStep(cursorSerie, cursorIndex).ToDateTime();
        // Outside fast data, a start time just below a whole second is rounded up. For example,
        // 10:00:04.950 has 50 ms added and becomes 10:00:05.000.
        if (startOfStep != DateTime.MinValue && startOfStep.Millisecond > 900 && !_mainProfileViewModel.ShowFastData)
            startOfStep = startOfStep.AddMilliseconds(1000 - startOfStep.Millisecond);
        return startOfStep;
    }

    /// <summary>
    /// Collects, across all selected measurements, the audio records whose file name contains
    /// ".flac" or ".wav" anywhere (a case-sensitive test), and orders them by start time.
    /// </summary>
    private IList<AudioFile> GetFlacFiles()
    {
        List<AudioFile> flacFiles = [];
        foreach (var measurement in _projectService.SelectedMeasurements)
        {
            var flacs = measurement.AudioRecordsFilePath.Where(x =>
                x.FileName.Contains(".flac") || x.FileName.Contains(".wav"));
            if (flacs.Any()) flacFiles.AddRange(flacs);
        }

        return flacFiles.OrderBy(x => x.StartTime).ToList();
    }
    #endregion  //Methods

    /// <summary>
    /// Copies the service's audio, spectra and FLAC flags into local properties when they change.
    /// Other property names are ignored.
    /// </summary>
    private void VisibleParametersService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "AnyAudio") AnyAudio = VisibleParametersService.AnyAudio;
        if (e.PropertyName == "EnableSpectra") AnySpectra = VisibleParametersService.EnableSpectra;
        if (e.PropertyName == "AnyFlac") AnyFlac = VisibleParametersService.AnyFlac;
    }
}
