/*
 * Drives a table of broadband cells, where every cell matching a changed parameter and instrument
 * gets the newest buffered sample, converted to the cell's unit. Selecting or moving a live
 * marker, swapping a parameter and changing the engineering-unit or axis settings all end in
 * UpdateParameterValues, which refreshes every cell. The view rebuilds the readout when its
 * multi-instrument state no longer fits the connections. `_measurementLoaded` is cleared on reset
 * and, while set, stops the table from taking live samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Mvvm.Native;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using Cheesebaron.MvxPlugins.Settings;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ProfileTableViewModel : LiveProfileViewModel
    {
        #region Fields

        /// <summary>
        /// While true, BroadBandValuesChanged still runs the base handler but leaves the cells
        /// untouched. MeasService_OnReset sets it back to false.
        /// </summary>
        bool _measurementLoaded;

        #endregion Fields

        #region Properties

        protected override int ParametersShown { get; set; } = 3;

        #endregion Properties

        #region Constructor
        public ProfileTableViewModel(IMeasurementService measurementService,
            IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService,
            IMultiWebXiService webXi, IParameterSelectionService parametersService, IMarkerService markerService, IAppDetails appDetails, IMvxNavigationService navigationService, IAudioPlayerService audioPlayerService, ISettings settings) : base(measurementService, plotService, textProvider, messenger, projectService, webXi, parametersService, markerService, appDetails, navigationService, audioPlayerService, settings)
        {
            // Reads the stored setting, falling back to false when nothing is stored.
            UseEngineeringUnit = Settings.GetValue<bool>(
                    nameof(UseEngineeringUnit), false);
        }
        #endregion

        #region Methods

        protected override void MeasService_OnReset()
        {
            base.MeasService_OnReset();
            _measurementLoaded = false;
        }

        protected override void BroadBandValuesChanged(object sender, SharedEventArgs.DictionaryCollectionChangedEventArgs<ParameterConfiguration> e)
        {
            // One parameter can sit in several cells, so every cell with the same parameter name
            // and instrument is collected, not just the first.
            List<BroadbandCellModel> broadbands = BroadbandCollection.Where(bb => bb.ParameterName == e.AdditionalParameters?.Name
                                                                            && bb.Instrument == e.AdditionalParameters.Instrument).ToList();
            // The first match's ParameterIndex is copied onto the event's configuration before the
            // base handler runs, so the base sees the index of the cell shown in the table.
            if (broadbands.Any())
                e.AdditionalParameters.ParameterIndex = broadbands.First().ParameterIndex;

            base.BroadBandValuesChanged(sender, e);

            // With no matching cell there is nothing to update.
            if (_measurementLoaded || broadbands.Count == 0)
                return;

            // depending on know point of time that is added instead of all values to only
            // get the latest measured value and only interm results
            // which are not calculated with autoscale
            Measurement meas = (Measurement)sender;
            // Locking the measurement orders this read with any other code that locks the same
            // Measurement, so the buffer does not change between the count check and Last().
            lock (meas)
            {
                // Only the last sample in the buffer is shown. An empty buffer leaves the cells at
                // their previous values.
                if (meas.BroadbandBuffer[e.AdditionalParameters].Count > 0)
                {
                    foreach (BroadbandCellModel broadband in broadbands)
                    {
                        broadband.LiveValue = WeatherUnitConverter.GetWeatherValue(
                            meas.BroadbandBuffer[e.AdditionalParameters].Last(),
                            broadband.ParameterName,
                            e.AdditionalParameters.Unit,
                            broadband.Unit);
                        // While a live marker is selected, Value keeps the marker reading and only
                        // LiveValue follows the measurement.
                        if (SelectedLiveMarker == null)
                            broadband.Value = broadband.LiveValue;
                    }
                }
            }
        }

        public override void ViewAppeared()
        {
            IsBusy = false;
            // Example: IsEnviro true, two WebXi connections and no loaded result give true. Any
            // one condition failing gives false.
            bool isEnviroEnv = IsEnviro && WebXi.Count > 1 &&
                        MeasurementService.MeasurementState != MeasurementState.ResultLoaded;

            // When the current multi-connected state no longer matches, the cells are cleared and
            // rebuilt for the current measurement state.
            if (IsMultiConnected != isEnviroEnv)
            {
                BroadbandCollection.Clear();
                SetBroadbandReadout(MeasurementService.MeasurementState);
            }

            // The setting is read again on every appearance, so a change made on another page
            // applies before base.ViewAppeared runs.
            UseEngineeringUnit = Settings.GetValue<bool>(
                    nameof(UseEngineeringUnit), false);
            base.ViewAppeared();
        }

        protected override void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
        {
            base.PlotService_SelectedLiveMarkerChanged(sender, e);
            UpdateParameterValues();
        }

        protected override void PlotService_SelectedLiveMarkerUpdated(object sender, EventArgs e)
        {
            base.PlotService_SelectedLiveMarkerUpdated(sender, e);
            UpdateParameterValues();
        }

        public override void UpdatePlotAfterParameterChanged(string instrument, string oldParameter, string newParameter)
        {
            // The flag is true only when exactly one of the two names contains "Crestfactor". For
            // example, "LAeq" to "Crestfactor1" gives true, while two crest-factor names give
            // false. It is set before the base call.
            if (oldParameter.Contains("Crestfactor") && !newParameter.Contains("Crestfactor"))
                SwitchedToFromCrestfactor = true;
            else if (!oldParameter.Contains("Crestfactor") && newParameter.Contains("Crestfactor"))
                SwitchedToFromCrestfactor = true;
            else
                SwitchedToFromCrestfactor = false;

            base.UpdatePlotAfterParameterChanged(instrument, oldParameter, newParameter);
            UpdateParameterValues();
        }

        /// <summary>
        /// Refreshes each cell through the inherited single-cell overload. An empty table is
        /// skipped.
        /// </summary>
        private void UpdateParameterValues()
        {
            if (BroadbandCollection.Count == 0)
                return;

            foreach (BroadbandCellModel broadbandCell in BroadbandCollection)
                UpdateParameterValue(broadbandCell);
        }

        protected override void UpdateEngineeringUnit()
        {
            bool vibChanged = CurrenVibrationUnit != UnitHelper.VibrationUnit;
            // The scaling enum is compared as an int with 1 when the logarithmic setting is on and
            // 0 when it is off. For example, setting on and scaling 0 counts as changed and is set
            // to 1.
            bool scaleChanged = (int)PlotModel.YAxisScaling != (Settings.GetValue<bool>("UseLogarithmicYaxis") ? 1 : 0);
            if (scaleChanged)
                PlotModel.YAxisScaling = (Enums.AxisScalings)(Settings.GetValue<bool>("UseLogarithmicYaxis") ? 1 : 0);
            // Any one of these changes triggers a full refresh. Otherwise only the measurement
            // flag below is cleared.
            if ((EngineeringUnitAxisChanged || vibChanged || SelectedMeasurementChanged) || SwitchedToFromCrestfactor || scaleChanged)
            {
                base.UpdateEngineeringUnit();
                // Storing the applied unit means the next call sees no vibration change unless the
                // unit changes again.
                CurrenVibrationUnit = UnitHelper.VibrationUnit;

                DoScaleAfterNextPageActive = true;

                // A cell uses engineering units only when the setting is on and the cell is marked
                // as vibration and not as weather.
                BroadbandCollection.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration && !x.IsWeather);
                UpdateParameterValues();

                if (!Loaded)
                    UpdatePlot(true);
            }
            // Cleared on every call, so a measurement change causes at most one refresh.
            SelectedMeasurementChanged = false;
        }

        #endregion Methods
    }
}
