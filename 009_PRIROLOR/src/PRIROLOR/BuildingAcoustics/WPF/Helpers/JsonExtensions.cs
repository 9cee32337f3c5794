using Newtonsoft.Json;

namespace PRIROLOR.BuildingAcoustics.WPF.Helpers;

/// <summary>
/// JSON text of a model for the clipboard payload of copied partitions (partition, rooms, measurement metadata).
/// </summary>
internal static class JsonExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}
