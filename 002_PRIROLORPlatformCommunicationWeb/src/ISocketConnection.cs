/*
 * Blocking byte transport that WebXiHeader reads from; WebSocketConnection implements it and
 * returns null from Read once closed.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Socket connection.
    /// </summary>
    internal interface ISocketConnection : IDisposable
    {
        bool Connected { get; }
        void Connect();
        byte[] Read(int length);
        void Shutdown();
        void Disconnect();
    }
}
