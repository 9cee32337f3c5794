/*
 * Declares a disposable web socket wrapper with open, close and message events, optional reconnect
 * with a timeout, and connect, close and send calls. Connect takes no address, while DoConnect
 * takes one and returns a bool. CloseAsync returns void, so callers cannot await it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace DORRIBEX.Shared.Core.Services
{
    public interface ILandeDexSocket : IDisposable
    {
        public event EventHandler<EventArgs> OnOpen;
        public event EventHandler<EventArgs> OnClose;
        public event EventHandler<MessageEventArgs> OnMessage;
        public TimeSpan ReconnectTimeout { get; set; }
        public bool ReconnectEnabled { get; set; }
        public WebSocketState ReadyState { get; }
        public bool IsAlive { get; }
        bool DoConnect(Uri address);
        void Connect();
        void CloseAsync();
        Task<bool> SendAsync(string data);
    }
}
