namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Element type of a sequence of global (geographic) positions; the data file format names it "GlobalPosition".
    /// </summary>
    public struct GlobalPosition
    {
    }
}
