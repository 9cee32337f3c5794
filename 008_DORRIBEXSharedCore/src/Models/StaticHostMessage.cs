using System;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Models;

/// <summary>
/// Used when static host are enabled/changed
/// </summary>
public class StaticHostMessage : MvxMessage
{
    /// <summary>
    /// The host address carried by the message; the constructor does not set it.
    /// </summary>
    public Uri IpHostName { get; set; }

    /// <summary>
    /// Kind of instrument at the host; Dorribex (the default) unless the sender says otherwise.
    /// </summary>
    public Enums.InstrumentDeviceType InstrumentDeviceType { get; set; }

    public StaticHostMessage(object sender)
        : base(sender)
    {
    }
}
