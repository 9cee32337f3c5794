/*
 * Holds the bindable settings for one acoustic test partition, which links a source room and a
 * receiver room, together with its report fields. Every setter goes through SetProperty, so bound
 * views are told about changes. The TestType setter changes other state as a side effect. Two
 * subclasses preset the rooms, test type and frequency range for background and SPC measurements.
 * The other classes carry partition data as plain values for settings, dragging and result lists.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Models;

/// <summary>
/// Represents a partition in an acoustic test, consisting of a source and a receiver room.
/// </summary>
public class Partition : MvxNotifyPropertyChanged
{
    /// <summary>
    /// Starts at -1 until the owner assigns an ID; it is a plain auto-property, so changing it
    /// sends no change notification.
    /// </summary>
    public int PartitionID { get; set; } = -1;
    private Room _sourceRoom;
    private Room _receiverRoom;
    private SuppTask _testType;

    /// <summary>
    /// NaN is the "not entered" default for area and target; ValidateArea rejects NaN because every
    /// comparison with NaN is false.
    /// </summary>
    private float _area = float.NaN;
    private string _reportSettingsCommonSurfaceAreaInformation;
    private string _targetParameter;
    private float _target = float.NaN;
    private string _note;
    private string _client;
    private string _manufacturer;
    private string _product;
    private string _testRoom;
    private string _testElement;
    private FrequencyRangeSetting _frequencyRange;
    /// <summary>
    /// The serial band strings start empty rather than null, so code that reads them gets a string
    /// before any assignment.
    /// </summary>
    private string _serialBands = "";
    private string _t2SerialBands = "";
    private string _reportSettingsDateOfTest;
    private string _reportSettingsDescription;
    private string _reportSettingsTestInstitute;
    private string _reportSettingsMass;
    private string _reportSettingsCuring;
    private string _reportSettingsTemperature;
    private string _reportSettingsTemperature2;
    private string _reportSettingsHumidity;
    private string _reportSettingsHumidity2;
    private string _reportSettingsPressure;
    private string _reportSettingsNoOfReport;
    private string _reportSettingsDateOfSignature;
    private string _reportSettingsSignature;
    private string _reportSettingsEvaluateFlanking;
    private string _reportSettingsFollowingException;

    /// <summary>
    /// Rooms are left out of JSON, so after deserialization both room references are null until
    /// they are assigned again.
    /// </summary>
    [JsonIgnore]
    public Room SourceRoom
    {
        get { return _sourceRoom; }
        set { SetProperty(ref _sourceRoom, value); }
    }

    [JsonIgnore]
    public Room ReceiverRoom
    {
        get { return _receiverRoom; }
        set { SetProperty(ref _receiverRoom, value); }
    }

    public SuppTask TestType
    {
        get => _testType;
        set
        {
            // The field is stored first, so the checks below read the new value; they run even
            // when the value did not change.
            SetProperty(ref _testType, value);

            // A facade test uses only a receiver room, so any source room is dropped. For example,
            // switching a Normal partition to Facade loses SourceRoom, and switching back does not
            // restore it.
            if (TestType == SuppTask.Facade)
                SourceRoom = null;

            if (TestType != SuppTask.Impact)
                if (FrequencyRange is { ExtendFrequencyRange: true })
                    FrequencyRange.ExtendFrequencyRange = false;
        }
    }

    public float Area
    {
        get { return _area; }
        set { SetProperty(ref _area, value); }
    }

    public string ReportSettingsCommonSurfaceAreaInformation
    {
        get => _reportSettingsCommonSurfaceAreaInformation;
        set { SetProperty(ref _reportSettingsCommonSurfaceAreaInformation, value); }
    }

    public string TargetParameter
    {
        get => _targetParameter;
        set { SetProperty(ref _targetParameter, value); }
    }

    public float Target
    {
        get => _target;
        set { SetProperty(ref _target, value); }
    }

    public string Note
    {
        get => _note;
        set { SetProperty(ref _note, value); }
    }

    public string Client
    {
        get => _client;
        set { SetProperty(ref _client, value); }
    }

    public string Manufacturer
    {
        get => _manufacturer;
        set { SetProperty(ref _manufacturer, value); }
    }

    public string Product
    {
        get => _product;
        set { SetProperty(ref _product, value); }
    }

    public string TestRoom
    {
        get => _testRoom;
        set { SetProperty(ref _testRoom, value); }
    }

    public string TestElement
    {
        get => _testElement;
        set { SetProperty(ref _testElement, value); }
    }

    public FrequencyRangeSetting FrequencyRange
    {
        get => _frequencyRange;
        set { SetProperty(ref _frequencyRange, value); }
    }

    public string SerialBands
    {
        get => _serialBands;
        set { SetProperty(ref _serialBands, value); }
    }

    public string T2SerialBands
    {
        get => _t2SerialBands;
        set { SetProperty(ref _t2SerialBands, value); }
    }

    /// <summary>
    /// Unlike the fields around it, this auto-property raises no property-changed notification.
    /// </summary>
    public string LowFrequencyProject { get; set; }
    public string ReportSettingsDateOfTest
    {
        get => _reportSettingsDateOfTest;
        set { SetProperty(ref _reportSettingsDateOfTest, value); }
    }

    public string ReportSettingsDescription
    {
        get => _reportSettingsDescription;
        set { SetProperty(ref _reportSettingsDescription, value); }
    }

    public string ReportSettingsTestInstitute
    {
        get => _reportSettingsTestInstitute;
        set { SetProperty(ref _reportSettingsTestInstitute, value); }
    }

    public string ReportSettingsMass
    {
        get => _reportSettingsMass;
        set { SetProperty(ref _reportSettingsMass, value); }
    }

    public string ReportSettingsCuring
    {
        get => _reportSettingsCuring;
        set { SetProperty(ref _reportSettingsCuring, value); }
    }

    public string ReportSettingsTemperature
    {
        get => _reportSettingsTemperature;
        set { SetProperty(ref _reportSettingsTemperature, value); }
    }

    public string ReportSettingsTemperature2
    {
        get => _reportSettingsTemperature2;
        set { SetProperty(ref _reportSettingsTemperature2, value); }
    }

    public string ReportSettingsHumidity
    {
        get => _reportSettingsHumidity;
        set { SetProperty(ref _reportSettingsHumidity, value); }
    }

    public string ReportSettingsHumidity2
    {
        get => _reportSettingsHumidity2;
        set { SetProperty(ref _reportSettingsHumidity2, value); }
    }

    public string ReportSettingsPressure
    {
        get => _reportSettingsPressure;
        set { SetProperty(ref _reportSettingsPressure, value); }
    }

    public string ReportSettingsNoOfReport
    {
        get => _reportSettingsNoOfReport;
        set { SetProperty(ref _reportSettingsNoOfReport, value); }
    }

    public string ReportSettingsDateOfSignature
    {
        get => _reportSettingsDateOfSignature;
        set { SetProperty(ref _reportSettingsDateOfSignature, value); }
    }

    public string ReportSettingsSignature
    {
        get => _reportSettingsSignature;
        set { SetProperty(ref _reportSettingsSignature, value); }
    }

    public string ReportSettingsEvaluateFlanking
    {
        get => _reportSettingsEvaluateFlanking;
        set { SetProperty(ref _reportSettingsEvaluateFlanking, value); }
    }

    public string ReportSettingsFollowingException
    {
        get => _reportSettingsFollowingException;
        set { SetProperty(ref _reportSettingsFollowingException, value); }
    }

    /// <summary> String format "Source | Receiver" </summary>
    public override string ToString()
    {
        // Facade and background measurements show only the receiver, SPC shows only the source,
        // and every other type shows both. A missing room's name concatenates as empty, so a null
        // source gives " | Hall".
        string rep;
        if (TestType != SuppTask.Facade && TestType != SuppTask.RoomBckMeasurement)
            if (TestType != SuppTask.SPC)
                rep = SourceRoom?.Name + " | " + ReceiverRoom?.Name;
            else
                rep = SourceRoom?.Name ?? "";
        else
            rep = ReceiverRoom?.Name ?? "";
        return rep;
    }

    public Partition Clone()
    {
        // MemberwiseClone is shallow, so the copy shares SourceRoom and ReceiverRoom with the
        // original. FrequencyRange is replaced with a new instance built from the original, so
        // editing the copy's range object does not touch the source partition.
        Partition copy = (Partition)this.MemberwiseClone();
        if (FrequencyRange != null)
            copy.FrequencyRange = new(FrequencyRange);
        return copy;
    }

    /// <summary>
    /// The localized text comes from the IoC container, which must be set up before the call. The
    /// format receives the minimum and the maximum: 3 and 1075000 for imperial, 0.1 and 100000 for
    /// metric.
    /// </summary>
    public static string ErrorMessage(bool ImperialUnit = false) => string.Format(Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "NotAValidNumberPartition"),
        ImperialUnit ? 3 : 0.1, ImperialUnit ? 1075000 : 100000
    );
    /// <summary>
    /// The lower bound is exclusive and the upper one inclusive. With metric units, 0.05 fails, 50
    /// passes and 100000 passes. With imperial units, 2 fails and 1075000 passes. NaN takes the
    /// imperial branch but still fails, since both comparisons are false.
    /// </summary>
    public static bool ValidateArea(float area, bool imperialUnit = false) => (float.IsNaN(area) || imperialUnit) ? (area > 3 && area <= 1.075e6) : (area > 0.1 && area <= 100000);
}

/// <summary>
/// A partition for a room background measurement, with a receiver room and no source room.
/// </summary>
public class BckPartition : Partition
{
    public BckPartition(Room room)
    {
        SourceRoom = null;
        ReceiverRoom = room;
        // FrequencyRange is still null when TestType is set, so the setter's reset of the extended
        // range has nothing to act on. The range assigned on the next line therefore keeps the
        // values passed to it.
        TestType = SuppTask.RoomBckMeasurement;
        FrequencyRange = new FrequencyRangeSetting(0, 1, 28, false, 0, 28, true, false);
    }
    /// <summary>
    /// This hides Partition.Clone rather than overriding it. A call through a Partition reference
    /// runs the base method, which still returns a BckPartition object because MemberwiseClone
    /// keeps the runtime type, but the result is typed as Partition.
    /// </summary>
    public new BckPartition Clone()
    {
        BckPartition copy = (BckPartition)this.MemberwiseClone();
        if (FrequencyRange != null)
            copy.FrequencyRange = new(FrequencyRange);
        return copy;
    }
}
/// <summary>
/// A partition with only a source room; ToString shows the source name for this test type.
/// </summary>
public class SPCPartition : Partition
{
    public SPCPartition(Room room)
    {
        SourceRoom = room;
        ReceiverRoom = null;
        TestType = SuppTask.SPC;
        FrequencyRange = new FrequencyRangeSetting(0, 3, 32, false, 11, 26, true, true);
    }
    /// <summary>
    /// This hides the base Clone in the same way as BckPartition.Clone, and it gives the clone its
    /// own FrequencyRange instance.
    /// </summary>
    public new SPCPartition Clone()
    {
        SPCPartition copy = (SPCPartition)this.MemberwiseClone();
        if (FrequencyRange != null)
            copy.FrequencyRange = new(FrequencyRange);
        return copy;
    }
}
/// <summary>
/// Pairs a partition with source and receiver room IDs and a low-frequency project string, because
/// the room objects themselves are not serialized.
/// </summary>
public class PartitionSettingsObject
{
    public Partition Partition { get; set; }
    public int SourceRoomID { get; set; }
    public int ReceiverRoomId { get; set; }
    public string LowFrequencyProject { get; set; }

    public PartitionSettingsObject(Partition partition, int sourceRoomId, int receiverRoomId, string lowFrequencyProject)
    {
        Partition = partition;
        SourceRoomID = sourceRoomId;
        ReceiverRoomId = receiverRoomId;
        LowFrequencyProject = lowFrequencyProject;
    }
}

/// <summary>
/// Carries a test type, an ID and a name as given, with no link to a Partition instance.
/// </summary>
public class PartitionDragObject
{
    public SuppTask TestType { get; set; }
    public int ID { get; set; }
    public string Name { get; set; }

    public PartitionDragObject(SuppTask testType, int id, string name)
    {
        TestType = testType;
        ID = id;
        Name = name;
    }
}

/// <summary>
/// A row of result values, all passed in as ready-formatted strings except TestType. Only
/// PassFailPath can be set after construction, and assigning it raises no change notification, so a
/// bound view will not show the new value unless it reads the property again.
/// </summary>
public class PartitionResultItemWrapper : MvxNotifyPropertyChanged
{
    public string ID { get; }
    public string SourceRoom { get; }
    public string ReceivingRoom { get; }
    public string PartitionArea { get; }
    public SuppTask TestType { get; }
    public string TargetParameter { get; }
    public string TargetLevel { get; }
    public string MeasuredLevel { get; }
    public string Notes { get; }
    public string Uncertainty { get; }
    public string PassFailPath { get; set; }
    public string Difference { get; }

    public PartitionResultItemWrapper(string iD, string sourceRoom, string receivingRoom, string partitionArea, SuppTask testType, string targetParameter, string targetLevel, string measuredLevel, string notes, string uncertainty, string passFailPath, string difference)
    {
        ID = iD;
        SourceRoom = sourceRoom;
        ReceivingRoom = receivingRoom;
        PartitionArea = partitionArea;
        TestType = testType;
        TargetParameter = targetParameter;
        TargetLevel = targetLevel;
        MeasuredLevel = measuredLevel;
        Notes = notes;
        Uncertainty = uncertainty;
        PassFailPath = passFailPath;
        Difference = difference;
    }
}
