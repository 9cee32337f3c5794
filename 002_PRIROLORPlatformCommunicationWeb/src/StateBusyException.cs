using System;
using PRIROLOR.Platform.Communication.WebXi;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Raised when device is currently in the process of changing state and no state evaluation should be made
    /// </summary>
    public class StateBusyException : Exception
    {
        /// <summary>
        /// Carries no message; the exception type alone signals that a state change is in progress.
        /// </summary>
        public StateBusyException()
        {
        }
    }
}
