/*
 * Contract for importing from an instrument. It reads status, measurement metadata and
 * annotations, sends measurements under a project name and password, and cancels loads.
 * IsCancelled and MeasLoadCancelled expose cancellation state, and a TaskQueue is exposed
 * alongside.
 */
using System;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IImportService
    {
        bool IsCancelled { get; set; }
        event EventHandler MeasLoadCancelled;
        Task<DorribexStatus> ReadStatusAsync();
        Task TokenWasCancelledAsync();
        Task<MeasurementMetadata> ReadMeasurementDataAsync(string measurementNodePath, bool broadbandOnly);
        Task<MeasurementMetadata> ReadMeasurementDataFromWebXiAsync();
        /// <summary>
        /// Takes existing metadata instead of a node path, the third way to read measurement data.
        /// </summary>
        Task<MeasurementMetadata> ReadMeasurementDataAsync(MeasurementMetadata measurementMetadata);
        Task ReadUnattachedAnnotationsAsync(Annotation annot, System.Threading.CancellationTokenSource cancellationTokenSource, bool markProjectDirty);
        Task<bool> ReadAnnotationsAsync(string measurementNodePath);
        TaskQueue TaskQueue { get; }
        /// <summary>
        /// Measurement files are grouped in a dictionary keyed by string, each key holding a list
        /// of ImportMetadata. The method takes a CancellationTokenSource rather than a token.
        /// </summary>
        Task<bool> SendMeasurementsAsync(string projectName, string password, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ImportMetadata>> measurementfiles, System.Threading.CancellationTokenSource cancellationTokenSource);
        bool HasInternetConnection { get; }
        Task CancelMeasurementLoadOnDorribexAsync();
    }
}
