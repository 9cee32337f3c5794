/*
 * Two plain holders with settable properties and no logic of their own; nothing here checks or
 * fills in any value.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.SharedEventArgs;
using MvvmCross.Logging;
using Plugin.BLE.Abstractions.Contracts;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.ViewModels.Bluetooth
{
    /// <summary>
    /// Pairs a title with a message text.
    /// </summary>
    public class WarnUserModel
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }


    /// <summary>
    /// Bundles the instrument id, the network to join, a new hotspot password and the
    /// slave-connection flag into one object.
    /// </summary>
    public class BluetoothHandlerViewModelPrepareData
    {
        public string InstrumentId { get; set; }
        public string NetworkToConnectTo { get; set; }

        public string NewHotspotPassword { get; set; }
        public bool SlaveConnection { get; set; }
    }
}
