/*
 * Pings an instrument address within a timeout, optionally with a serial number, and reads its ID
 * with an optional nullable token.
 */
using DORRIBEX.Shared.Core.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IPingService
    {
        Task<PingStatus> SendPingAsync(Uri address, int timeout, string serialNumber = null);
        Task<string> GetInstrumentIDAsync(Uri address, CancellationToken? token = default(CancellationToken?));
    }
}
