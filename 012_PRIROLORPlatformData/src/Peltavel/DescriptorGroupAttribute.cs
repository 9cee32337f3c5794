/*
 * Attribute for properties only, carrying one settable IsGeneric flag that defaults to false.
 */
using System;


namespace PRIROLOR.Platform.Data.Peltavel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DescriptorGroupAttribute:Attribute
    {
        public DescriptorGroupAttribute()
        {
        }

        public bool IsGeneric { get; set; }
    }
}
