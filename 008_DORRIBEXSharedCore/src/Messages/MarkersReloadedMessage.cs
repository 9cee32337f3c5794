/*
 * Messenger message with no payload, announcing that markers were reloaded.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class MarkersReloadedMessage : MvxMessage
    {
        public MarkersReloadedMessage(object sender)
            : base(sender)
        {
        }
    }
}
