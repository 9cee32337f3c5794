using System;
using PRIROLOR.Platform.Communication.WebXi;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Raised if device state changes get aborted
    /// </summary>
    public class StateChangeAbortedException : Exception
    {
        /// <summary>
        /// This is the only constructor, so every instance carries a caller-supplied message.
        /// </summary>
        public StateChangeAbortedException(string message) : base(message)
        {
        }

    }

}
