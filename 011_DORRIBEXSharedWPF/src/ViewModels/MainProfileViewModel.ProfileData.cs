using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Comparers;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        #region Methods

        /// <summary>The measurements the profile shows: the project's selected ones.</summary>
        public IList<Measurement> SelectedMeasurements => ProjectService.SelectedMeasurements;

        /// <summary>Makes the given measurements the project's selection, which the profile shows.</summary>
        public void ChangeSelectedMeasurements(List<Measurement> measurements) => ProjectService.SelectedMeasurements.ReplaceWith(measurements);

        /// <summary>Sets data to the profile over the whole time of the selected measurements.</summary>
        public void SetDataInProfile() => SetDataInProfile(DateTime.MinValue, DateTime.MaxValue);

        /// <summary>
        /// Sets data to the profile over the specified time interval.
        /// </summary>
        /// <param name="rangeStart">Interval start time.</param>
        /// <param name="rangeEnd">Interval end time.</param>
        /// <param name="forceLoad">Whether to force file loading ignoring the fact that the time interval is the same.</param>
        protected override void SetDataInProfile(DateTime rangeStart, DateTime rangeEnd, bool forceLoad = false)
        {
            // Shows a wait cursor for the whole reload; it is cleared in UpdateMainCursor, so
            // every path through this method must reach that call or the cursor stays busy.
            Mouse.OverrideCursor = Cursors.Wait;

            // Captured before FastDataPermitted is recomputed below, so the context menu is
            // rebuilt only when fast-data availability actually flips.
            var fastDataPermittedOld = FastDataPermitted;

            // A collection that already holds cells means a selection was made earlier, so the
            // default parameter is not picked again.
            if (BroadbandCollection.Count > 0 && _firstLoad)
                _firstLoad = false;

            if (ProjectService.SelectedMeasurements.Count > 0 && _firstLoad)
            {
                var parameter = GetFirstDefaultParameter(ProjectService.SelectedMeasurements);

                // With no parameters in any selected measurement, a "None" cell is added so the
                // dropdown still has an entry.
                if (parameter == null)
                    BroadbandCollection.Add(new BroadbandCellModel {ParameterName = "None"});
                else if (parameter.Name.ToLowerInvariant().Contains("cpb"))
                {
                    // A CPB default is usable only from a measurement whose spectrum buffer holds
                    // that exact parameter; if none does, nothing is added but the first load is
                    // still marked done.
                    var parameterMeasurement = ProjectService.SelectedMeasurements
                        .FirstOrDefault(m => m.SpectrumBufferTotal.Any() && m.SpectrumBufferTotal.Keys.Contains(parameter));

                    if (parameterMeasurement != null)
                    {
                        var cpb = parameterMeasurement.SpectrumBufferTotal[parameter];
                        if (BroadbandCollection.All(b => b.ParameterName != parameter.Name))
                            BroadbandCollection.Add(new BroadbandCellModel {ParameterName = parameter.Name});
                        // Preselects the 1 kHz band; the index is taken relative to the axis'
                        // first value so it counts from the first stored band.
                        CheckCPBItem(cpb.AxisDescriptor.Delta, "1kHz", parameter.Name, cpb.AxisDescriptor.IndexFromFrequency("1 kHz", false) - cpb.AxisDescriptor.FirstValue);
                    }
                }
                else
                {
                    // Broadband defaults add both the plain and the "Fast" variant, and only once,
                    // guarded by the name check.
                    if (BroadbandCollection.All(b => b.ParameterName != parameter.Name))
                    {
                        BroadbandCollection.Add(new BroadbandCellModel {ParameterName = parameter.Name});
                        BroadbandCollection.Add(new BroadbandCellModel {ParameterName = "Fast" + parameter.Name});
                    }
                }

                // Cleared even when no cell was added, so the default is chosen at most once per
                // view.
                _firstLoad = false;
            }

            // Notify base class that data has been updated and should be loaded.
            base.SetDataInProfile(rangeStart, rangeEnd, forceLoad);
            
            // Called after the base load so the audio player zoom follows the newly loaded range.
            AudioPlayerSetZoom();

            UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, Units);
            
            // The toggle is shown only when some loaded data came from an index file whose path
            // contains "x10".
            ShowCompressedAreaToggle = OldRequest?.Data != null && OldRequest.Data.Any(d => d.IndexMap?.FilePath != null && d.IndexMap.FilePath.Contains("x10"));

            FastDataPermitted = ProjectService.SelectedMeasurements.Any(m => m.AnyFastCPBData || m.AnyFastData);

            // Skipped while an FFT-based tone search or a fast-based impulse search is active.
            if ((PlotService.ProfileSearchType != SearchTypes.Tonality || !PlotService.IsToneSearchFFTBased) &&
                (PlotService.ProfileSearchType != SearchTypes.Impulsivity || !PlotService.IsImpulseSearchFastBased))
                UpdateProfileSearch();

            if (FastDataPermitted != fastDataPermittedOld)
                PopulateContextMenu();

            // Runs last so the impulse analysis sees the series, cursor and search state rebuilt
            // by the steps above.
            PerformImpulseAnalysis(0);
        }
        
        /// <summary>
        /// Updates main cursor. This method can only be called from ViewModels.
        /// We can not use this property setter from models, for example from PostProcessingPagesViewModel class.
        /// </summary>
        private void UpdateMainCursor(bool showMarkerReadouts, IEnumerable<WeatherUnit> units, double x = double.NaN, bool snap = false)
        {
            // While the overview range is being edited the cursor is left as is, but the wait
            // cursor is still cleared.
            if (!PlotService.EditingOverviewRange)
                MainProfilePlotModel.UpdateMainCursor(showMarkerReadouts, units, UseEngineeringUnit, x, snap);

            Mouse.OverrideCursor = null;
        }

        protected override void CreateSerie(DataRequestData dataSet, string frequency, double val, ParameterConfiguration config,
            ObservableCollection<float> values, int cpbIndex = -1)
        {
            // Only multi-device measurements tag the series with the instrument name, so series of
            // the same parameter can be told apart.
            if (IsMultiDeviceMeasurements && config != null)
                config.InstrumentName = dataSet?.Measurement?.InstrumentName;

            base.CreateSerie(dataSet, frequency, val, config, values, cpbIndex);
        }

        /// <summary>
        /// Gets the first parameter that is important for the user from a collection of measurements that 
        /// will be used to populate dropdowns.
        /// </summary>
        /// <remarks>
        /// This is a judgement call, random results here are likely to be very surprising.
        /// </remarks>
        /// <param name="measurements">List of measurements</param>
        /// <returns>First parameter important for user.</returns>
        private ParameterConfiguration GetFirstDefaultParameter(IEnumerable<Measurement> measurements)
        {
            // Broadband and spectrum parameters are merged into one list and ordered by
            // ParameterConfigurationSorter; the first after sorting is the default, so changing
            // the sorter changes what users see first.
            var combinedParameters = new List<ParameterConfiguration>(measurements.SelectMany(m => m.BroadbandBufferTotal.Keys));
            var spectrumParameters = measurements.SelectMany(m => m.SpectrumBufferTotal.Keys);
            combinedParameters.AddRange(spectrumParameters);
            combinedParameters.Sort(new ParameterConfigurationSorter());

            return combinedParameters.Count > 0 ? combinedParameters.First() : null;
        }

        #endregion Methods

        #region Event Handlers
        private void MainProfilePlotModel_PlotRendered(object sender, EventArgs e)
        {
            // The right margin is pushed to the audio player only when the plot width differs by
            // more than 5 from the stored width, which avoids a call on every render.
            if (Math.Abs(_oldPlotAreaWidth - MainProfilePlotModel.PlotArea.Width) > 5)
                ProfileAudioPlayer.SetPlotAreaRightMargin(MainProfilePlotModel.GetPlotAreaRightMargin());
        }
        #endregion Event Handlers

        /// <summary>
        /// Updates the currently selected unit according to user selection.
        /// </summary>
        /// <param name="unit">Selected unit.</param>
        public void UpdateWeatherUnit(WeatherUnit unit)
        {
            // Taken before the unit is changed, since the axis is keyed by this value.
            var oldUnit = unit.GetParameterUnit();

            // Properties are initialized on first access but are not accessed anywhere when viewing results.
            if (Units == null)
                Units = _programSettings.WeatherUnits;
            
            // Try to update in the property referenced in the plotmodel, update if property exists
            var newUnit = Units.FirstOrDefault(u => u.Name.Equals(unit.Name));

            // Units not in the list are ignored, but the profile is still reloaded.
            if (newUnit != null)
                newUnit.Unit = unit.Unit;
            
            // Notify chart about new unit
            SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd, true);
            
            PlotModel.UpdateAxisUnit(WeatherUnitConverter.ToAxisKey(oldUnit), WeatherUnitConverter.ToUnitString(oldUnit), WeatherUnitConverter.CanScale(oldUnit), UseEngineeringUnit);
            MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions, Units, UseEngineeringUnit);
            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Updates the displayed number of decimal places for the numbers in the profile view.
        /// </summary>
        public void UpdateDecimalPlaces()
        {
            PlotService.InvokeCursorTimeChanged();
            PlotModel.InvalidatePlot(true);
        }
    }
}
