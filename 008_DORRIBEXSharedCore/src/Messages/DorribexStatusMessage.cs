/*
 * Messenger message that carries a DorribexStatus snapshot to subscribers. The static helper
 * builds the snapshot from whichever counters the caller supplies, wraps each as a named integer
 * parameter, and publishes it through the messenger shared by all instances. Subscribers therefore
 * see null or default fields for anything not reported.
 */
using MvvmCross;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Messages;

public class DorribexStatusMessage(object sender, DorribexStatus sxustatus) : MvxMessage(sender)
{
    /// <summary>
    /// Resolved once, when the type is first used, so the IoC container must already have an
    /// IMvxMessenger registered by then.
    /// </summary>
    private static readonly IMvxMessenger MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
    public DorribexStatus DORRIBEXStatus { get;} = sxustatus;


    /// <summary>
    /// The default of -1 means "not reported": only non-negative arguments set a parameter, so a
    /// value of 0 is still published. Any parameter left unset keeps whatever default DorribexStatus
    /// gives it.
    /// </summary>
    public static void PublishDORRIBEXStatus(object sender, long measurementCounter = -1, long dataValidity = -1, long elapsedTime = -1, long startTime = -1, long latchedOverload = -1)
    {
        var status = new DorribexStatus();
        if (measurementCounter >= 0)
        {
            // Each parameter is a new object whose Name matches the status property it fills.
            status.MeasurementCount = new DORRIBEXIntParameter(){Name = "MeasurementCount", Value = measurementCounter};
        }

        if (dataValidity >= 0)
        {
            status.DataValidity = new DORRIBEXIntParameter() { Name = "DataValidity", Value = dataValidity };
        }
        
        if (elapsedTime >= 0)
        {
            status.ElapsedTime = new DORRIBEXIntParameter() { Name = "ElapsedTime", Value = elapsedTime };
        }
        
        if (startTime >= 0)
        {
            status.StartTime = new DORRIBEXIntParameter() { Name = "StartTime", Value = startTime };
        }
        if (latchedOverload >= 0)
        {
            status.LatchedOverload = new DORRIBEXIntParameter() { Name = "LatchedOverload", Value = latchedOverload };
        }

        // Publishing happens on every call, even if all arguments were left at -1.
        MvxMessenger.Publish(new DorribexStatusMessage(sender, status));
    }
}
