/*
 * Exposes the measure toolbar's record, stop, reset, pause and long-press commands along with the
 * current measurement state.
 */
using System.ComponentModel;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IMeasureToolbarService : INotifyPropertyChanged
    {
        ICommand RecordMeasurementCommand { get; }
        ICommand StopMeasurementCommand { get; }
        ICommand LongpressCommand { get; }
        MeasurementState MeasureState { get; }
        ICommand ResetMeasurementCommand { get; }
        ICommand PauseMeasurementCommand { get; }

        void CreateNewMeasurement();
        /// <summary>
        /// Dispose is a plain method here; the interface does not derive from IDisposable, so a
        /// using block cannot call it.
        /// </summary>
        void Dispose();
        void InitializeIxvolioIfUsed();
    }
}
