/*
 * Messenger payload carrying a BKMarkerType value from its sender to subscribers, fixed once the
 * constructor has run.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    using MvvmCross.Plugin.Messenger;
    using DORRIBEX.Shared.Core.Models;

    public class MarkerTypeMessage : MvxMessage
    {
        public BKMarkerType MarkerType { get; private set; }

        public MarkerTypeMessage(object sender, BKMarkerType markerType) : base(sender)
        {
            MarkerType = markerType;
        }
    }
}
