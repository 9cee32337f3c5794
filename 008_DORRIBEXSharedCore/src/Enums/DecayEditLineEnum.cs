namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Which decay edit line is selected; None means neither.
    /// </summary>
    public enum DecayEditLineEnum
    {
        None,
        First,
        Second,
        // Names the WPF settings and views use.
        NewRegression
    }
}
