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
using DORRIBEX.Shared.Core.Models.PostProcessing;
using Microsoft.Extensions.Logging;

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

        /// <summary>
        /// Offset from UTC now to the instrument's local clock: its phone offset removed and its time zone
        /// added, as the plots' "now" is built (UtcNow - PhoneOffset + PhoneTimeZoneOffset).
        /// </summary>
        public TimeSpan DORRIBEXTime => DORRIBEXDeviceInformation == null ? TimeSpan.Zero
            : DORRIBEXDeviceInformation.PhoneTimeZoneOffset - DORRIBEXDeviceInformation.PhoneOffset;

        /// <summary>
        /// The building-acoustics function this instrument was last set up for by ApplyBASetupAsync.
        /// </summary>
        public BACalculation.SuppFunc Function { get; private set; }

        /// <summary>
        /// Applies the current project's building-acoustics setup for its current function to the
        /// instrument's Setup nodes. ReverberationTimeMode and the Control* nodes are the instrument's
        /// own setup names (setup.xml); the BA values without such a node are written to the Setup node
        /// of the ProjectAppSetup property's name. Nodes the instrument lacks are skipped. Unchanged
        /// values are not sent again unless force is set; doAsRequest false (or force) writes straight to
        /// the node instead of through the request queue. A first apply, a warm-up, a switched
        /// function or force also send the T2 generator's build-up (warm-up) and escape times.
        /// </summary>
        public async Task<bool> ApplyBASetupAsync(CancellationToken token = default, bool doAsRequest = true, bool force = false,
            bool functionSwitched = false, bool firstApply = false, bool applyWarmup = false)
        {
            var project = _projectService?.CurrentProject;
            var setup = project?.AppSetup;
            if (setup == null || !Connected)
                return false;
            var function = project.CurrentFunction;
            bool t2 = function is BACalculation.SuppFunc.T2 or BACalculation.SuppFunc.LF_t2;
            bool b2 = function is BACalculation.SuppFunc.B2 or BACalculation.SuppFunc.LF_b2;
            var nodes = new List<(string Name, object Value)>
            {
                ("ReverberationTimeMode", t2 ? 1 : 0),
                ("BandwidthDelta", setup.BandwidthDelta),
                ("BottomFrequency", setup.BottomFrequency),
                ("TopFrequency", setup.TopFrequency),
            };
            if (t2)
            {
                nodes.Add(("NoOfDecays", setup.NoOfDecays));
                nodes.Add(("ControlImpulseTriggerRepeat", setup.TriggerRepeat ? 1 : 0));
                nodes.Add(("SourceControlT2NoiseType", (int)setup.SourceControlT2NoiseType));
                nodes.Add(("SourceControlT2OutputGain", setup.SourceControlT2OutputGain));
                nodes.Add(("GeneratorOnSamples", setup.GeneratorOnSamples));
                if (firstApply || applyWarmup || functionSwitched || force)
                {
                    nodes.Add(("BuildUpTimeT2", setup.BuildUpTimeT2));
                    nodes.Add(("EscapeTimeT2", setup.EscapeTimeT2));
                }
            }
            else
            {
                var time = b2 ? setup.B2MeasurementTime : setup.L1L2MeasurementTime;
                var preset = b2 ? setup.B2PresetTime : setup.L1L2PresetTime;
                nodes.Add(("ControlMeasurementTimeControl", (int)time));
                nodes.Add(("ControlPresetTime", (long)preset.TotalSeconds));
                if (!b2)
                    nodes.Add(("ControlImpulseTriggerLevel", setup.TriggerLevelCurrent));
            }

            bool direct = force || !doAsRequest;
            try
            {
                foreach (var (name, value) in nodes)
                {
                    token.ThrowIfCancellationRequested();
                    string path = SetupNodePath + name;
                    if (!direct)
                    {
                        await CheckIfNodeExistAndSetNodeValue(path, value, token).ConfigureAwait(false);
                        continue;
                    }
                    var node = _webXiClient.TopNode.FindNode(path);
                    if (node == null || node.IsReadOnly)
                        continue;
                    object newValue = value is int i ? Convert.ToInt64(i) : value;
                    if (node.Metadata?.DataType == typeof(bool) && newValue is long l)
                        newValue = l != 0;
                    await node.SetValueAsync(newValue, true, token).ConfigureAwait(false);
                }
                Function = function;
                RaisePropertyChanged(nameof(Function));
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: ApplyBASetupAsync Failed with message: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Switches the instrument's signal generator output on or off (Outputs/Generator node).
        /// </summary>
        public async Task SignalGeneratorStateAsync(bool on)
        {
            if (!Connected)
                return;
            if (!await CheckIfNodeExistAndSetNodeValue(OutputsNodePath + "/Generator", on ? 1 : 0).ConfigureAwait(false))
                _log.LogError("webXiService: SignalGeneratorStateAsync: no generator output on {0}", DORRIBEXDeviceInformation?.Id);
        }

        /// <summary>
        /// Shows a dialog on the instrument: the UI nodes take "title\nmessage" and the buttons in the
        /// "ButtonN=value" form the dialog mirror reads back. Empty title and message with None buttons
        /// close it. The mirror skips the change notification of this dialog once, as the app shows it itself.
        /// </summary>
        public async Task WebXiPopUpMessage(string? title, string message, SLMButtonTypes buttonOne, SLMButtonTypes buttonTwo)
        {
            if (!Connected)
                return;
            try
            {
                _formerDialogInfoTitle = string.IsNullOrEmpty(title) ? null : title;
                await CheckIfNodeExistAndSetNodeValue(UINodePath + "DialogInformation", $"{title}\n{message}").ConfigureAwait(false);
                await CheckIfNodeExistAndSetNodeValue(UINodePath + "DialogButtons", $"Button1={(int)buttonOne},Button2={(int)buttonTwo}").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError("webXiService: WebXiPopUpMessage Failed with message: {0}", ex.Message);
            }
        }
    }
}
