/*
 * Messenger message with no payload beyond its sender.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class CloseDownMessage : MvxMessage
    {
        public CloseDownMessage(object sender)
            : base(sender)
        {
        }
    }
}
