/*
 * Event arguments that carry only the previous value of a boolean flag.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class CICRunningEventArgs : EventArgs
    {
        public bool OldValue { get; set; }
    }
}
