namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Empty is last with value 2, not the zero default; Video is zero.
    /// </summary>
    public enum MediaType
    {
        Video,
        Photo,
        Empty,
        // Names the WPF settings and views use.
        Image
    }
}
