/// <summary>
/// Power-of-two flags for the occupant evaluation result.
/// </summary>
public enum occupantEvaluationSelector
{
    isAcceptable = 1,
    isMarginal = 2,
    isObjectional = 4,
}
