namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Whether the source is driven by hand or through the Ixvolio link.
    /// </summary>
    public enum SourceControlEnumeration
    {
        Manual,
        Ixvolio
    }
}
