/*
 * Defines the contract for driving a measurement: start, stop, pause and reset calls, events for
 * state changes, new values and resets, the band limits, and a loading semaphore. The abstract
 * base implements only the state property and its change event, leaving every other member to
 * subclasses. Assigning MeasurementState stores the new state and then raises OnMeasurementState
 * with both the old and the new state.
 */
using System;
using System.Threading;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public interface IMeasurementService
    {
        event EventHandler<MeasurementStateEventArgs> OnMeasurementState;
        event EventHandler<MeasurementValueEventArgs> OnMeasurementValue;
        event EventHandler<EventArgs> OnReset;

        void StartMeasurement();
        void StopMeasurement();
        void PauseMeasurement();
        void ResetMeasurement();

        /// <summary>
        /// Contains the necessary values for measurement bands
        /// Item1 - The maximum finite value available
        /// Item2 - The minimum finite value available
        /// </summary>
        (int Max, int Min) BandProperties { get; }

        MeasurementState MeasurementState { get; set; }
        SemaphoreSlim MeasurementLoadingSemaphore { get; set; }
    }

    public abstract class BaseMeasurementService : IMeasurementService
    {
        public abstract event EventHandler<MeasurementValueEventArgs> OnMeasurementValue;
        public abstract event EventHandler<EventArgs> OnReset;
        public abstract void StartMeasurement();
        public abstract void StopMeasurement();
        public abstract void PauseMeasurement();
        public abstract void ResetMeasurement();
        public event EventHandler<MeasurementStateEventArgs> OnMeasurementState;
        public abstract (int Max, int Min) BandProperties { get; }

        private MeasurementState _measurementState;
        public virtual MeasurementState MeasurementState
        {
            get => _measurementState;
            // The previous state is captured before it is overwritten so handlers see the
            // transition. The event fires on every assignment, including one that repeats the
            // current state.
            set
            {
                var oldMeasurementState = _measurementState;
                _measurementState = value;

                OnMeasurementState?.Invoke(this,
                    new MeasurementStateEventArgs()
                        { MeasurementState = _measurementState, OldMeasurementState = oldMeasurementState });
            }
        }
        /// <summary>
        /// Not created by this class; it stays null until a caller assigns it.
        /// </summary>
        public SemaphoreSlim MeasurementLoadingSemaphore { get; set; }
    }
}
