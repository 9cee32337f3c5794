using System;
using System.Net;
using System.Net.Http;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// A request to a WebXi (see <see cref="WebXiRequest"/>).
    /// </summary>
    public interface IWebXiRequest : IDisposable
    {
        string Path { get; }
        object Value { get; }
        HttpMethod Type { get; }
    }

    public interface IWebXiResponse : IWebXiRequest
    {
        HttpStatusCode Status { get; }
        string ErrorMessage { get; set; }
    }

    /// <summary>
    /// A status sent by a WebXi (see <see cref="WebXiStatus"/>).
    /// </summary>
    public interface IWebXiStatus
    {
        ulong Time { get; }
        WebXiStatusType StatusType { get; }
        ChannelType ChannelType { get; }
        short ChannelId { get; }
        int Value1 { get; }
        int Value2 { get; }
        string Message { get; }
    }
}
