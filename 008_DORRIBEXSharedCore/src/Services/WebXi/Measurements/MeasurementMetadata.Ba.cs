using System.Collections.Generic;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements;

/// <summary>
/// Building-acoustics part of the metadata: what the measurement was taken for (function, test
/// type, rooms, source, position, decay and serial band) and by which instrument. Room ids are -1
/// when no room is set. A measurement is identified by number, creation time and SerialNo.
/// </summary>
public partial class MeasurementMetadata
{
    public string SerialNo { get; set; }
    public BACalculation.SuppFunc Function { get; set; }
    public BACalculation.SuppTask TestType { get; set; }
    public int SourceRoomID { get; set; } = -1;
    public int ReceiverRoomID { get; set; } = -1;
    public int SourceNumber { get; set; }
    public int Position { get; set; }
    public int DecayNumber { get; set; } = 1;
    public int SerialBand { get; set; }
    public string PowerAmpID { get; set; }
    public Excitation Excitation { get; set; }
    public float TriggerLevel { get; set; }
    public float TriggerLevelInterrupted { get; set; }
    /// <summary>
    /// The trigger level of the measurement's excitation, as ProjectAppSetup.TriggerLevelCurrent:
    /// impulsive uses TriggerLevel, every other excitation TriggerLevelInterrupted.
    /// </summary>
    public float TriggerLevelCurrent => (Excitation == Excitation.Impulsive) ? TriggerLevel : TriggerLevelInterrupted;
    public MeasurementMode MeasurementMode { get; set; }
    /// <summary>
    /// Excluded measurements are kept but left out of the averages.
    /// </summary>
    public bool Excluded { get; set; }
    /// <summary>
    /// Name of the project the measurement was taken in, when it is reused in another one.
    /// </summary>
    public string OriginalProject { get; set; }
    /// <summary>
    /// Partitions (by PartitionID) that reuse this measurement besides its own.
    /// </summary>
    public List<int> ReUsedInPartitionIDs { get; set; } = new();
    /// <summary>
    /// Marks an entry that stands for a planned step not measured yet.
    /// </summary>
    public bool Placeholder { get; set; }
    public float LAeq { get; set; }

    /// <summary>
    /// The measurement was taken in the partition: same test type and rooms (a facade has no
    /// source room), as the project selects its current partition's measurements. Reuse in other
    /// partitions (ReUsedInPartitionIDs) does not count.
    /// </summary>
    public bool IsUsed(Partition partition) =>
        partition != null && TestType == partition.TestType && ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1) &&
        (partition.TestType == BACalculation.SuppTask.Facade || SourceRoomID == (partition.SourceRoom?.RoomID ?? -1));
}
