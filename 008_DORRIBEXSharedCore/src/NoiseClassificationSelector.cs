/// <summary>
/// Power-of-two flags, so several noise classification results combine into one value.
/// </summary>
public enum NoiseClassificationSelector
{
    ClassificationisRumbly = 1,
    ClassificationisHissy = 2,
    ClassificationisRV = 4,
    ClassificationisNeutral = 8,
    ClassificationisRoar = 16,
    ClassificationisLFVA = 32,
    ClassificationisLFVB = 64,
}
