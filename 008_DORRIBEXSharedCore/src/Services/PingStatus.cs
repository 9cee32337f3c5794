namespace DORRIBEX.Shared.Core.Services
{
    public enum PingStatus
    {
        /// <summary>
        /// Spelling is kept, since member names may be used as strings.
        /// </summary>
        Successfull,
        Unsuccessfull
    }
}
