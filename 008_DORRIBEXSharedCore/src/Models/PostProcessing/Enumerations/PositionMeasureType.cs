namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// Whether positions are measured with one instrument or two.
    /// </summary>
    public enum PositionMeasureType
    {
        OneInstrument,
        TwoInstruments,
        // Names the WPF settings and views use.
        PostMortem,
        RealTime
    }
}
