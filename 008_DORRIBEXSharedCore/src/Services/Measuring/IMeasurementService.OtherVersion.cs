/*
 * Declares control of a measurement: start, stop, pause and reset calls, events for values, state
 * and reset, a settable MeasurementState, the band number with the band total as a named tuple,
 * and a shared SemaphoreSlim for loading.
 */
using System;
using System.Threading;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public interface IMeasurementService
    {
        event EventHandler<MeasurementValueEventArgs> OnMeasurementValue;
        event EventHandler<MeasurementStateEventArgs> OnMeasurementState;
        event EventHandler<EventArgs> OnReset;

        void StartMeasurement();
        void StopMeasurement();
        void PauseMeasurement();
        void ResetMeasurement();

        MeasurementState MeasurementState { get; set; }
        (int BandNumber, int TotalNumberOfBands) BandProperties { get; }

        SemaphoreSlim MeasurementLoadingSemaphore { get; set; }
    }
}
