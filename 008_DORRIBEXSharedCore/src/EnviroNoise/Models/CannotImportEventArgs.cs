/*
 * Event data listing measurements that could not be imported, each as a string and DateTime pair.
 */
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
    public class CannotImportEventArgs : EventArgs
    {
        public List<Tuple<string, DateTime>> Measurements { get; set; }
    }
}
