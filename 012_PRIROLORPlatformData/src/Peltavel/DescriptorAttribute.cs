/*
 * Marks a descriptor property and holds the default that Descriptor converts to its type.
 */
using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DescriptorAttribute : Attribute
    {
        public DescriptorAttribute() { }
        public object Default { get; set; }
    }
}
