/*
 * Event data telling handlers which import type and which import source apply.
 */
namespace DORRIBEX.Shared.Core.Ba.Models
{
    using DORRIBEX.Shared.Core.Enums;

    using System;

    public class ImportEventArgs : EventArgs
    {
        public ImportEnum ImportType { get; set; }
        public ImportSource ImportSource { get; set; }
    }
}
