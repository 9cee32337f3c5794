/*
 * Starts and stops discovery of instruments, reporting them through OnDiscoveredInstrument, and
 * checks a network by SSID.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IDiscoveryService
    {
        event EventHandler<DorribexInstrumentInformation> OnDiscoveredInstrument;
        Task<bool> IsOnThisNetwork(string ssid);
        Task StartDiscovery();
        void StopDiscovery();
    }
}
