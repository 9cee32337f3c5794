/*
 * Messenger message that carries a marker type to subscribers; the type is fixed at construction
 * through a private setter.
 */
namespace DORRIBEX.Shared.Core.Ba.Messages;

using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;

public class MarkerTypeMessage : MvxMessage
{
    public BKMarkerType MarkerType { get; private set; }

    public MarkerTypeMessage(object sender, BKMarkerType markerType)
        : base(sender)
    {
        MarkerType = markerType;
    }
}
