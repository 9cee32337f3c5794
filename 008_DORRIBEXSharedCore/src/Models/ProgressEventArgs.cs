/*
 * Event data carrying an integer progress value and a second-phase flag.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class ProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public bool Phase2 { get; set; }
    }
}
