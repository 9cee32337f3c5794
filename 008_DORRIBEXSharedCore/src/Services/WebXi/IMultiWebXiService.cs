/*
 * Declares a list of IWebxiServiceClient instances that also raises collection-change
 * notifications. Master is typed as the concrete WebXiServiceClient, and InstrumentIdentification
 * can be looked up by serial number or read for the master.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi;

public interface IMultiWebXiService : INotifyCollectionChanged, IList<IWebxiServiceClient>
{
    WebXiServiceClient Master { get; }

    InstrumentIdentification InstrumentIdentification(string serialNumber);

    InstrumentIdentification MasterInstrumentIdentification { get; }
}
