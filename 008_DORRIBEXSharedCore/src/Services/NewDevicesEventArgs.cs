/*
 * Event data carrying a list of newly found instruments; the constructor keeps the list it is
 * given rather than making a copy.
 */
using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public class NewDevicesEventArgs : EventArgs
    {
        public IList<DorribexInstrumentInformation> NewDevices { get; }

        public NewDevicesEventArgs(IList<DorribexInstrumentInformation> newDevices)
        {
            NewDevices = newDevices;
        }
    }
}
