/*
 * Holds an info payload: an outer object whose one member carries serial number, version, API and
 * name.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public class InfoSubClass
    {

        public int sn { get; set; }
        public string version { get; set; }
        public string api { get; set; }
        public string name { get; set; }

        /// <summary>
        /// Parses on every read; a null or malformed version string makes the getter throw.
        /// </summary>
        public Version Version
        {
            get => new Version(version);
        }

    }

    public class InfoClass
    {

        public InfoSubClass info { get; set; }

    }
}
