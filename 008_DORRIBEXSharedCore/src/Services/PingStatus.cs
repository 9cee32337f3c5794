namespace DORRIBEX.Shared.Core.Services
{
    public enum PingStatus
    {
        /// <summary>
        /// Spelling is kept, since member names may be used as strings.
        /// </summary>
        Successfull,
        Unsuccessfull,
        /// <summary>
        /// No ping was sent because a transfer is running, and that transfer has stalled.
        /// </summary>
        Problem
    }
}
