/*
 * Message with no payload, meaning only that a frequency-related event occurred.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class FrequencyMessage : MvxMessage
    {
        public FrequencyMessage(object sender) : base(sender)
        {
        }
    }
}
