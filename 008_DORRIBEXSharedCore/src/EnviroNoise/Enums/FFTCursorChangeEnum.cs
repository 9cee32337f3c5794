namespace DORRIBEX.Shared.Core.EnviroNoise.Enums;

/// <summary>
/// Says whether a cursor change replaced the cursor type or only its values.
/// </summary>
public enum FFTCursorChangeEnum { CursorType, Values, /* names the WPF views use */ CursorCollectionChanged, FrequencyValueChange }
