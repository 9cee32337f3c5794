/*
 * Drives a profile view with a single readout: only the first broadband cell receives the newest
 * buffered sample for its instrument and parameter, converted to its unit. When a series is added
 * or shown, its y-axis is chosen and every other axis is hidden, so one axis is visible at a time.
 * Marker, parameter and unit changes refresh only that first cell. The unit handler also rescales
 * the y-axis immediately when the page is active.
 */
using System;
using System.Linq;
using DevExpress.Mvvm.Native;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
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
    public class ProfileViewModel : LiveProfileViewModel
    {
        #region Properties

        /// <summary>
        /// Write-only setter for the first cell. An empty collection ignores the value. Value is
        /// only overwritten while no live marker is selected, so a marker reading is kept.
        /// </summary>
        private float BroadbandValue
        {
            set
            {
                if (BroadbandCollection.Count == 0)
                    return;

                BroadbandCellModel broadband = BroadbandCollection.First();
                broadband.LiveValue = value;

                if (SelectedLiveMarker == null)
                    broadband.Value = value;
            }
        }

        /// <summary>
        /// Gives (null, null) for an empty collection. Events with no parameters are skipped before
        /// it is compared.
        /// </summary>
        private (string Instrument, string ParameterName) BroadbandParameter
        {
            get
            {
                if (BroadbandCollection.Count == 0)
                    return (null, null);

                BroadbandCellModel broadband = BroadbandCollection.First();
                return (broadband.Instrument, broadband.ParameterName);
            }
        }

        #endregion Properties

        #region Constructor
        public ProfileViewModel(IMeasurementService measurementService,
            IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService,
            IMultiWebXiService webXi, IParameterSelectionService parametersService, IMarkerService markerService, IAppDetails appDetails, IMvxNavigationService navigationService, IAudioPlayerService audioPlayerService, ISettings settings) : base(measurementService, plotService, textProvider, messenger, projectService, webXi, parametersService, markerService, appDetails, navigationService, audioPlayerService, settings)
        {
            // Reads the stored setting, falling back to false when nothing is stored.
            UseEngineeringUnit = Settings.GetValue<bool>(
                    nameof(UseEngineeringUnit), false);
        }
        #endregion
        #region Method

        protected override void BroadBandValuesChanged(object sender, SharedEventArgs.DictionaryCollectionChangedEventArgs<ParameterConfiguration> e)
        {
            // Unlike the table view, the base handler runs first, and nothing is copied onto the
            // event's configuration.
            base.BroadBandValuesChanged(sender, e);

            // Only events for the first cell's instrument and parameter go on to update the
            // readout.
            if (e.AdditionalParameters == null ||
                e.AdditionalParameters.Instrument != BroadbandParameter.Instrument ||
                e.AdditionalParameters?.Name != BroadbandParameter.ParameterName)
                return;

            // depending on know point of time that is added instead of all values to only
            // get the latest measured value and only interm results
            // which are not calculated with autoscale
            Measurement meas = (Measurement)sender;
            // Locking the measurement orders this read with any other code that locks the same
            // Measurement between the count check and Last().
            lock (meas)
            {
                // The last sample is converted from the event's unit to the first cell's unit. An
                // empty buffer leaves the readout as it was.
                if (meas.BroadbandBuffer[e.AdditionalParameters].Count > 0)
                    BroadbandValue = WeatherUnitConverter.GetWeatherValue(
                        meas.BroadbandBuffer[e.AdditionalParameters].Last(),
                        e.AdditionalParameters.Name,
                        e.AdditionalParameters.Unit,
                        BroadbandCollection.First().Unit);
            }
        }

        public override void ViewAppeared()
        {
            IsBusy = false;
            // Example: IsEnviro true, two WebXi connections and no loaded result give true.
            bool isEnviroEnv = IsEnviro && WebXi.Count > 1 &&
                        MeasurementService.MeasurementState != MeasurementState.ResultLoaded;
            // When the multi-connected state no longer matches, the readout is cleared and rebuilt
            // for the current measurement state.
            if (IsMultiConnected != isEnviroEnv)
            {
                BroadbandCollection.Clear();
                SetBroadbandReadout(MeasurementService.MeasurementState);
            }

            // The setting is read again on every appearance, so a change made elsewhere applies
            // before base.ViewAppeared runs.
            UseEngineeringUnit = Settings.GetValue<bool>(
                    nameof(UseEngineeringUnit), false);
            base.ViewAppeared();
        }

        protected override void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
        {
            base.PlotService_SelectedLiveMarkerChanged(sender, e);
            UpdateParameterValue();
        }

        protected override void PlotService_SelectedLiveMarkerUpdated(object sender, EventArgs e)
        {
            base.PlotService_SelectedLiveMarkerUpdated(sender, e);
            UpdateParameterValue();
        }

        public override void UpdatePlotAfterParameterChanged(string instrument, string oldParameter, string newParameter)
        {
            // The flag is true only when exactly one of the two names contains "Crestfactor". It
            // is false when both or neither do.
            if (oldParameter.Contains("Crestfactor") && !newParameter.Contains("Crestfactor"))
                SwitchedToFromCrestfactor = true;
            else if (!oldParameter.Contains("Crestfactor") && newParameter.Contains("Crestfactor"))
                SwitchedToFromCrestfactor = true;
            else
                SwitchedToFromCrestfactor = false;

            base.UpdatePlotAfterParameterChanged(instrument, oldParameter, newParameter);
            UpdateParameterValue();
        }

        /// <summary>
        /// Only the first cell is refreshed, through the inherited single-cell overload. An empty
        /// collection is skipped.
        /// </summary>
        private void UpdateParameterValue()
        {
            if (BroadbandCollection.Count == 0)
                return;

            BroadbandCellModel broadbandCell = BroadbandCollection.First();
            UpdateParameterValue(broadbandCell);
        }

        protected override void AddSeriesToPlot(BKProfilePlotModel plotModel, string seriesID, BKTimeSpan timeSpan, ParameterConfiguration config, int cpbIndex = -1, bool hidden = false, string slmSerial = "", string name = "")
        {
            // A null model returns without calling the base, so no series is added.
            if (plotModel == null)
                return;

            // The name argument is not passed on: the base always receives an empty name.
            base.AddSeriesToPlot(plotModel, seriesID, timeSpan, config, cpbIndex, hidden, slmSerial, "");
            // Hidden series and IDs containing "dummy" leave the axes alone. A null seriesID gives
            // null, which is not equal to false, so it is skipped too.
            if (!hidden && seriesID?.Contains("dummy") == false)
            {
                // Weather parameters take the axis key for their unit, or null if they have none.
                // Otherwise, with engineering units on, the visible vibration axis is used, else
                // the visible logarithmic axis, else the dB axis. Without engineering units the dB
                // axis is always used. Visibility is read from PlotModel, while the axis changes
                // go to plotModel.
                string currentAxis = (config != null) && GeneralHelper.IsWeatherParameter(config) ? (config.Unit == null ? null : GeneralHelper.GetYAxisKey(config.Unit.Unit)) :
                    UseEngineeringUnit ? (PlotModel.VibrationAxis.IsAxisVisible ? PlotModel.VibrationAxis.Key : (PlotModel.LogarithmicYAxis.IsAxisVisible ? PlotModel.LogarithmicYAxis.Key : PlotModel.DBAxis.Key)) :
                    PlotModel.DBAxis.Key;
                // The chosen axis gets its full range and all others are hidden, leaving one
                // y-axis on screen.
                plotModel.SetToFullAxis(currentAxis);
                plotModel.HideAllOtherAxis(currentAxis);
            }
        }

        protected override void ShowSeries(string newParameter)
        {
            base.ShowSeries(newParameter);

            // In multi-connected mode "name_instrument" is split and both parts must match
            // exactly. For example, "LAeq_2" needs Name "LAeq" and Instrument "2". Otherwise the
            // first configuration whose name occurs anywhere in the string wins, so "LAF" would
            // match "LAFmax".
            string[] splitParameter = newParameter.Split('_');
            ParameterConfiguration config = IsMultiConnected && splitParameter.Length > 1 ?
            GetParameterConfigurationParameters(true).FirstOrDefault(c =>
                        c.Name.Equals(splitParameter[0]) && c.Instrument.Equals(splitParameter[1])) :
             GetParameterConfigurationParameters(true).FirstOrDefault(c =>
                        newParameter.Contains(c.Name));

            // A configuration with no unit leaves the axes as they are.
            if (config?.Unit?.Unit != null)
            {
                // Uses the same axis choice as AddSeriesToPlot, here always on PlotModel.
                string currentAxis = (config != null) && GeneralHelper.IsWeatherParameter(config) ? (config.Unit == null ? null : GeneralHelper.GetYAxisKey(config.Unit.Unit)) :
                UseEngineeringUnit ? (PlotModel.VibrationAxis.IsAxisVisible ? PlotModel.VibrationAxis.Key : (PlotModel.LogarithmicYAxis.IsAxisVisible ? PlotModel.LogarithmicYAxis.Key : PlotModel.DBAxis.Key)) :
                PlotModel.DBAxis.Key;
                PlotModel.SetToFullAxis(currentAxis);
                PlotModel.HideAllOtherAxis(currentAxis);
            }
        }

        protected override void UpdateEngineeringUnit()
        {
            bool vibChanged = CurrenVibrationUnit != UnitHelper.VibrationUnit;
            bool scaleChanged = (int)PlotModel.YAxisScaling != (Settings.GetValue<bool>("UseLogarithmicYaxis") ? 1 : 0);
            if (scaleChanged)
                PlotModel.YAxisScaling = (Enums.AxisScalings)(Settings.GetValue<bool>("UseLogarithmicYaxis") ? 1 : 0);
            // Any one of these changes triggers a refresh. Otherwise only the measurement flag is
            // cleared.
            if ((EngineeringUnitAxisChanged || vibChanged || SelectedMeasurementChanged) || SwitchedToFromCrestfactor || scaleChanged)
            {
                base.UpdateEngineeringUnit();
                // Storing the applied unit means the next call sees no vibration change unless the
                // unit changes again.
                CurrenVibrationUnit = UnitHelper.VibrationUnit;

                DoScaleAfterNextPageActive = true;

                // A cell shows engineering units only when the setting is on and the cell is
                // vibration and not weather.
                BroadbandCollection.ForEach(x => x.UseEngineeringUnit = UseEngineeringUnit && x.IsVibration && !x.IsWeather);

                if (!Loaded)
                    UpdatePlot(true);

                // DoScaleAfterNextPageActive covers a later activation. When the page is already
                // active, the y-axis is rescaled immediately.
                if (PageActive)
                    PlotModel.AutoScaleYAxis();
            }
            // Cleared on every call, so a measurement change causes at most one refresh.
            SelectedMeasurementChanged = false;
        }

        #endregion
    }
}
