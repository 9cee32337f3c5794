/*
 * Marks any code element with one integer version, at most once per target.
 */
using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class VersionAttribute : Attribute
    {
        public VersionAttribute(int version)
        {
            Version = version;
        }

        public int Version { get; }
    }
}
