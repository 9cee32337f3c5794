/*
 * Holds the status bar texts: measurement count, start time, elapsed time, plus marker name and
 * tint. Status messages from the master unit fill the DORRIBEX-suffixed fields. Those fields copy
 * into the shown StartTime and ElapsedTime only while no live marker is selected. Plot service
 * events switch the shown values to the selected marker's times and color, and on deselection copy
 * the stored unit values back. It also creates the audio stream player view model that the status
 * bar exposes.
 */
using System;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services;
using System.Drawing;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Messages;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Status bar text. The unit's own time values (the DORRIBEX fields) are kept apart from the shown
    /// values, so a selected live marker can override the display and restore it on deselection.
    /// </summary>
    public class StatusBarViewModel: BaseViewModel
    {
        private IDisposable _statusChangedSubscription;
        private readonly IMultiWebXiService _webxiService;

        #region Binded Properties
        private string _startTimeDORRIBEX = string.Empty;
        public string StartTimeDORRIBEX
        {
            get => _startTimeDORRIBEX;
            set
            {
                SetProperty(ref _startTimeDORRIBEX, value);
                // Copies to the shown value only when no marker is selected, so an open marker
                // display is not overwritten by live updates.
                if (!IsMarkerSelected) StartTime = StartTimeDORRIBEX;
            }
        }

        private string _startTime = string.Empty;
        public string StartTime
        {
            get => _startTime;
            set { SetProperty(ref _startTime, value);
                // An empty start time also clears the shown elapsed time. During deselection
                // ElapsedTime is assigned first and StartTime second, so an empty stored start
                // time still blanks the elapsed time.
                if (string.IsNullOrEmpty(StartTime)) ElapsedTime = string.Empty;
            }
        }

        private string _elapsedTimeDORRIBEX = string.Empty;
        public string ElapsedTimeDORRIBEX
        {
            get => _elapsedTimeDORRIBEX;
            set { SetProperty(ref _elapsedTimeDORRIBEX, value);
                if (!IsMarkerSelected) ElapsedTime = ElapsedTimeDORRIBEX;
            }
        }

        private string _elapsedTime = string.Empty;
        public string ElapsedTime
        {
            get => _elapsedTime;
            set => SetProperty(ref _elapsedTime, value);
        }

        private string _measurement = string.Empty;
        public string Measurement
        {
            get => _measurement;
            set => SetProperty(ref _measurement, value);
        }

        /// <summary>
        /// Set only by the marker handlers; it decides whether unit updates reach the shown times.
        /// </summary>
        private bool IsMarkerSelected = false;
        private Color _tintColor;
        public Color TintColor
        {
            get => _tintColor;
            // Raises a change even when the color is unchanged, unlike the SetProperty-based
            // properties.
            set { _tintColor = value; RaisePropertyChanged("TintColor");
            }
        }

        private string _markerName;
        public string MarkerName
        {
            get => _markerName;
            set => SetProperty(ref _markerName, value);
        }


        public StreamPlayerViewModel PlayAudioStreamPlayerModel { get; }
        #endregion

        public StatusBarViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IPlotService plotService, IAudioStreamingService audioStreamingService, IMultiWebXiService webXiService)
            : base(textProvider)
        {
            // Strong reference keeps the subscription alive without a separate holder; Dispose
            // releases it. The null-conditional leaves the token null when no messenger is given.
            _statusChangedSubscription = messenger?.Subscribe<DorribexStatusMessage>(DORRIBEXStatusChanged, MvxReference.Strong);
            plotService.SelectedLiveMarkerChanged += PlotService_SelectedLiveMarkerChanged;
            plotService.SelectedLiveMarkerUpdated += PlotService_SelectedLiveMarkerUpdated; ;
            PlayAudioStreamPlayerModel = new StreamPlayerViewModel(audioStreamingService, webXiService);
            _webxiService = webXiService;
        }

        private void PlotService_SelectedLiveMarkerUpdated(object sender, EventArgs e)
        {
            // An update to the current marker is handled exactly like a new selection, so its
            // times and color are re-read.
            PlotService_SelectedLiveMarkerChanged(sender, e);
        }

        private void PlotService_SelectedLiveMarkerChanged(object sender, EventArgs e)
        {
            // The selected marker is read from the sender, so the event must be raised by the plot
            // service itself.
            var selectedMarker = (sender as IPlotService).SelectedLiveMarker;
            // A null marker means deselection, which restores the unit's values and clears tint
            // and name.
            IsMarkerSelected = selectedMarker != null;
            if (IsMarkerSelected)
            {
                ElapsedTime = selectedMarker.ElapsedTime.ToMaxMillisString();
                StartTime = selectedMarker.StartTime.ToLongTimeString();
                TintColor = selectedMarker.MarkerBrush;
                MarkerName = selectedMarker.Name;
            } else
            {
                ElapsedTime = ElapsedTimeDORRIBEX;
                StartTime = StartTimeDORRIBEX;
                TintColor = Color.Empty;
                MarkerName = null;
            }
        }

        private void DORRIBEXStatusChanged(DorribexStatusMessage message)
        {
            // Only update the time if it is from the master webxi
            if (message.Sender != _webxiService.Master && !(message.Sender is MainViewModel)) return;

            // Update the measurements and time
            var status = message.DORRIBEXStatus;
            if (status.MeasurementCount != null)
                Measurement = $"{status.MeasurementCount.Value}".PadLeft(2, '0');
            // A null ElapsedTime makes the lifted comparison false, so the elapsed text is left as
            // it is. A value above the BKTimeSpan maximum is skipped the same way.
            if (status.ElapsedTime?.Value <= BKTimeSpan.MaxValue.TotalSeconds)
                ElapsedTimeDORRIBEX = new BKTimeSpan() { TotalSeconds = status.ElapsedTime.Value }.TimeSpan.ToMaxMillisString();
            if (status.StartTime != null)
            {
                // StartTime is Unix seconds converted to UTC; for example, 0 becomes 1 January
                // 1970.
                var tempDate = DateTimeOffset.FromUnixTimeSeconds(status.StartTime.Value).UtcDateTime;
                // Start time only gets shown if its valid, otherwise show nothing
                StartTimeDORRIBEX = tempDate.Year > 1970 ? tempDate.ToLongTimeString() : string.Empty;
            }
        }

        /// <summary>
        /// Releases only the messenger subscription; the plot service handlers added in the
        /// constructor stay attached.
        /// </summary>
        public void Dispose()
        {
            _statusChangedSubscription?.Dispose();
        }
    }
}
