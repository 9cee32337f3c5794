using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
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
        Task IWebXiService.StartMeasurementAsync(bool showDialog) => StartMeasurementAsync();

        Task IWebXiService.StopMeasurementAsync(bool showDialog) => StopMeasurementAsync();

        Task IWebXiService.PauseMeasurementAsync(bool showDialog) => PauseMeasurementAsync();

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
    }
}
