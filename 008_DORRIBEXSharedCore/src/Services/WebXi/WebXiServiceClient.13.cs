using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Helpers;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    /// <summary>
    /// IWebXiService is the form in which the apps resolve the master client of IMultiWebXiService.
    /// These members give it the calls this client holds in another form.
    /// </summary>
    public partial class WebXiServiceClient
    {
        Task IWebXiService.ResumeConnectionAsync() => ResumeConnectionAsync();

        string IWebXiService.StoredConnectedInstrumentID => StoredConnectedInstrumentID();

        Task IWebXiService.CheckServiceSetupLock(bool IsFromConnect)
        {
            CheckServiceSetupLock();
            return Task.CompletedTask;
        }

        async Task<bool> IWebXiService.ApplySetupAsync(string setup, CancellationToken token, bool isSetup, bool doAsRequest)
            => (await ApplySetupAsync(setup, token).ConfigureAwait(false)).Success;

        Task<List<Annotation>> IWebXiService.GetAnnotationList(string measurementPath, bool download)
            => GetAnnotationList(measurementPath, null, download);

        Task<List<Annotation>> IWebXiService.GetAnnotationList(string measurementPath, CancellationToken token, bool download)
            => GetAnnotationList(measurementPath, null, token, download);

        Task<Annotation> IWebXiService.GetAnnotationFromDevice(bool download, string annotSlmPath, string annotationsPath, CancellationToken cancellationToken)
            => GetAnnotationFromDevice(download, annotSlmPath, annotationsPath, null, cancellationToken);

        Task<Annotation> IWebXiService.GetAnnotationFromDevice(bool download, IWebXiNode annotsNode, string annotationsPath, CancellationToken cancellationToken)
            => GetAnnotationFromDevice(download, annotsNode, annotationsPath, null, cancellationToken);

        Task<WebXiState> IWebXiService.GetCurrentWebXiState() => Task.FromResult(CurrentWebXiState);

        /// <summary>
        /// Set by the measure toolbar while the instrument waits for its trigger.
        /// </summary>
        public bool Armed { get; set; }

        public bool PartialMeasurement { get; set; }

        public bool RecordMeasurementAlreadyStarted { get; set; }

        public bool ShouldSetSuspendTime { get; set; }

        public DateTime LastSuspendTime { get; set; }

        /// <summary>
        /// Raised when a key is pressed on the instrument (Start, Continue, User2 status events).
        /// </summary>
        public event EventHandler<StatusEventArgs> OnDORRIBEXDialogKeyEvent;

        /// <summary>
        /// Gate for callers that must wait until a measured result has been handled: wait, then release.
        /// </summary>
        public SemaphoreSlim ResultMeasuredSemaphore { get; } = new SemaphoreSlim(1, 1);

        public bool AwaitTrigger => CurrentWebXiState == WebXiState.WaitingForTrigger;

        /// <summary>
        /// Returns once the instrument no longer runs or pauses a measurement (or the link is gone).
        /// </summary>
        public async Task WaitForMeasurementStopAsync()
        {
            while (Connected && (State == MeasurementState.Running || State == MeasurementState.Paused))
                await Task.Delay(500).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns once the instrument has left its transitional states (starting, stopping, busy ...).
        /// </summary>
        public async Task WaitForInstrumentReadyAsync(bool showDialog = true)
        {
            IProgressDialog progress = null;
            try
            {
                while (Connected && CurrentWebXiState is WebXiState.Activating or WebXiState.Starting or WebXiState.Stopping
                           or WebXiState.RampingDown or WebXiState.Busy)
                {
                    if (showDialog && progress == null)
                        progress = ShowProgress(false);
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
            finally
            {
                progress?.Hide();
            }
        }

        /// <summary>
        /// The network password was changed on the instrument: the client's credentials and the stored
        /// copy take the new value, so the following requests stay authenticated.
        /// </summary>
        private async Task UpdatePSK()
        {
            var password = _webXiClient?.TopNode.FindNode(SetupNodePath + "/NetworkPassword")?.Value?.ToString();
            if (string.IsNullOrEmpty(password))
                return;
            await _webXiClient.SetPasswordAsync(password).ConfigureAwait(false);
            await StoreInstrumentPasswordAsync(DORRIBEXDeviceInformation.Address, password).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads the project image next to the local settings file. Returns the local path, or null
        /// when offline, when there is no stream, or on error.
        /// </summary>
        public async Task<string> LoadImageAsync(string File, string settingsfile, DateTime creationTime)
        {
            if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || ConnectionQuality == ConnectionQuality.Unconnected) return null;
            try
            {
                var localPath = Path.Combine(Path.GetDirectoryName(settingsfile), File);
                var slmPath = Path.Combine(GetAppDataPath(), Project.GetSlmPath(creationTime), File).Replace('\\', '/');
                using var stream = await GetFileStreamAsync(slmPath).ConfigureAwait(false);
                if (stream == null)
                    return null;
                using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                    await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                return localPath;
            }
            catch (Exception e)
            {
                AnalyticsHelper.AnalyticsService?.TrackException(new Exception("FailedToLoadProjectImage", e));
                return null;
            }
        }
    }
}
