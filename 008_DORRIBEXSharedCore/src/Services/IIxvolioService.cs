/*
 * Declares the Ixvolio link: its address and id, connection quality, start and stop, reconnect
 * control and shutdown. IsConnectedAsync is a plain bool property despite its name, so reading it
 * awaits nothing.
 */
using System;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IIxvolioService
    {
        public Uri Address { get; set; }

        public string Id { get; set; }

        IxvolioConnectionStates ConnectionQuality { get; }

        bool IxvolioNotUsed { get; }

        bool IxvolioNotUsedAtAll { get; }

        Task StartAsync();
        Task StopAsync();
        void InitializeIxvolio();
        bool IsConnectedAsync { get; }
        void StartReconnect();
        void StopReconnect();
        void CloseDown();
        Task SetIxvolioConnectedStatusAsync();
    }
}
