namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Whether the source is driven by hand or through the Ixvolio link.
    /// </summary>
    public enum SourceControlEnumeration
    {
        Manual,
        Ixvolio,
        HardwareConnection,
        LTP,
        // Names some callers use: None is no remote control, Automatic the Ixvolio link.
        None = Manual,
        Automatic = Ixvolio
    }
}
