/*
 * Event data listing measurements that could not be imported, each as a tuple of two strings and a
 * time.
 */
namespace DORRIBEX.Shared.Core.Ba.Models
{
    using System;
    using System.Collections.Generic;

    public class CannotImportEventArgs : EventArgs
    {
        public List<Tuple<string, string, DateTime>> Measurements { get; set; }
    }
}
