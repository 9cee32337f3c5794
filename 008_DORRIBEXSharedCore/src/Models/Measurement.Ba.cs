using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Building-acoustics part of a measurement: what it was taken for (as in its
    /// MeasurementMetadata) and, for two-instrument measurements, the second instrument's serial
    /// number and start time.
    /// </summary>
    public partial class Measurement
    {
        private BACalculation.SuppFunc _function;
        public BACalculation.SuppFunc Function
        {
            get => _function;
            set
            {
                SetProperty(ref _function, value);
                FunctionWasDefined = true;
            }
        }

        private BACalculation.SuppTask _testType;
        public BACalculation.SuppTask TestType { get => _testType; set => SetProperty(ref _testType, value); }
        private Room _sourceRoom;
        public Room SourceRoom { get => _sourceRoom; set => SetProperty(ref _sourceRoom, value); }
        private Room _receiverRoom;
        public Room ReceiverRoom { get => _receiverRoom; set => SetProperty(ref _receiverRoom, value); }
        public Partition Partition { get; set; }
        public int SourceNumber { get; set; } = 1;
        public int Position { get; set; } = 1;
        public int DecayNumber { get; set; } = 1;
        public int SerialBand { get; set; }
        public bool Excluded { get; set; }
        public string OriginalProject { get; set; }
        public List<int> ReUsedInPartitionIDs { get; set; } = new();
        public string PowerAmpID { get; set; }
        public string SerialNumberCh2 { get; set; }
        public DateTimeOffset StartDateTimeOffsetCh2 { get; set; }

        /// <summary>
        /// Recorded in reverberation-time mode (decays) rather than as a level.
        /// </summary>
        public bool ReverberationTimeMode { get; set; }

        /// <summary>
        /// Set when function, rooms and test type came with the measurement's metadata.
        /// </summary>
        public bool AreMetadataWellDefined { get; set; }

        /// <summary>
        /// Set once a function was assigned, so the metadata editor does not guess it again.
        /// </summary>
        public bool FunctionWasDefined { get; set; }

        /// <summary>
        /// Reverberation measurement: the sample at which the generator switched off (the total
        /// file's "GeneratorOnSamplesEnd"), where the decay starts; -1 when not known, so the decay
        /// is found from the trigger level.
        /// </summary>
        public long GeneratorOnSamples { get; set; } = -1;

        /// <summary>
        /// Reverberation measurement: the sample at which the generator switched on.
        /// </summary>
        public long GeneratorOnSamplesStart { get; set; }

        /// <summary>
        /// Reverberation measurement: the decay length in samples given by the instrument; 0 when
        /// not known, so the decay length is detected.
        /// </summary>
        public long DecayLength { get; set; }

        /// <summary>
        /// Excitation, trigger level (of that excitation) and measurement mode, copied from the
        /// measurement's metadata for export.
        /// </summary>
        public PostProcessing.Enumerations.Excitation Excitation { get; set; }
        public float TriggerLevel { get; set; }
        public Enums.MeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// The measurement fits its partition: its loaded spectra have the partition's bandwidth
        /// (octave or third-octave). Without a partition or loaded spectra there is nothing against it.
        /// </summary>
        public bool IsSetupValid => Partition?.FrequencyRange is not { } range ||
            SpectrumBufferTotal.Keys.Concat(SpectrumBuffer.Keys).Where(k => k.AxisConfiguration != null).ToList() is not { Count: > 0 } keys ||
            keys.Any(k => k.AxisConfiguration.NoOfFractions == (range.BandwidthDelta == 1 ? 1 : 3));

        /// <summary>
        /// Adds the measurement to the project (its list and, when missing, its metadata with what
        /// the measurement was taken for), in the current partition when it has none.
        /// </summary>
        public void AddToProject(IProject project)
        {
            if (project == null)
                return;
            if (!project.Measurements.Contains(this))
                project.Measurements.Add(this);
            Partition ??= project.CurrentPartition;
            if (!project.MeasurementsMetadata.Any(m => m.CreationTime == StartDateTimeOffset.DateTime && m.SerialNo == SerialNumber))
                project.UpdateMeasurementsMetadata(MeasurementNumber, StartDateTimeOffset.DateTime, Function, SourceRoom?.RoomID ?? -1, ReceiverRoom?.RoomID ?? -1,
                    TestType, Excluded, SourceNumber, Position, ReUsedInPartitionIDs, OriginalProject, Excitation, TriggerLevel, TriggerLevel, MeasurementMode,
                    DecayNumber, SerialBand, PowerAmpID, SerialNumber);
        }
    }
}
