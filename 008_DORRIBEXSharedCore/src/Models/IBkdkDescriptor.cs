/*
 * Read-write descriptor contract: a list of the nested BkdkDescriptor.BkdkChannelData type, plus
 * version text, creation time, recording equipment and comment.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Services.WebXi;
using System.Text.Json.Serialization;

namespace DORRIBEX.Shared.Core.Models
{
    public interface IBkdkDescriptor
    {
        List<BkdkDescriptor.BkdkChannelData> ChannelData { get; set; }
        string BkVersion { get; set; }
        DateTime CreateTime { get; set; }
        string RecordEquipment { get; set; }
        string Comment { get; set; }
    }
}
