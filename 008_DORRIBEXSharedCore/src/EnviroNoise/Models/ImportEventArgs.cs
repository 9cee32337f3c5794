/*
 * Event data naming the kind of import and the source the import came from.
 */
using System;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
    public class ImportEventArgs : EventArgs
    {
        public ImportEnum ImportType { get; set; }
        public ImportSource ImportSource { get; set; }
    }
}
