/*
 * Carries one status report, with a timestamp, a status kind, the channel it concerns, two integer
 * values and a message, and writes it as a JSON object. Time, status type and channel are fixed by
 * the constructor, while Value1, Value2 and Message can be set afterwards.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiStatus : IWebXiStatus, IDisposable
    {
        public UInt64 Time { get; }

        public WebXiStatusType StatusType { get; }

        public ChannelType ChannelType { get; }

        public Int16 ChannelId { get; }

        public Int32 Value1 { get; set; }

        public Int32 Value2 { get; set; }

        public String Message { get; set; }

        /// <summary>
        /// channelType defaults to 0, the zero value of the enum.
        /// </summary>
        public WebXiStatus(UInt64 time, WebXiStatusType statusType, Int16 channelId = 0, ChannelType channelType = 0)
        {
            Time = time;
            StatusType = statusType;
            ChannelId = channelId;
            ChannelType = channelType;
        }

        /// <summary>
        /// Builds the JSON by concatenation, with each value formatted by Converter.ToJsonString,
        /// in a fixed key order from Time to Message, and Message is written last without a
        /// trailing comma.
        /// </summary>
        public String ToJson()
        {
            String json = "{";
            json += "\"Time\":" + Converter.ToJsonString(Time) + ",";
            json += "\"StatusType\":" + Converter.ToJsonString(StatusType) + ",";
            json += "\"ChannelType\":" + Converter.ToJsonString(ChannelType) + ",";
            json += "\"ChannelId\":" + Converter.ToJsonString(ChannelId) + ",";
            json += "\"Value1\":" + Converter.ToJsonString(Value1) + ",";
            json += "\"Value2\":" + Converter.ToJsonString(Value2) + ",";
            json += "\"Message\":" + Converter.ToJsonString(Message);
            json += "}";
            return json;
        }

        public void Dispose()
        {
            // Frees no resources; it only suppresses finalization.
            GC.SuppressFinalize(this);
        }
    }
}
