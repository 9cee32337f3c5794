/*
 * Messenger payload that carries a pre-trigger integer from its sender to subscribers; the value
 * is fixed at construction.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    using MvvmCross.Plugin.Messenger;
    public class MarkerPreTriggerMessage : MvxMessage
    {
        public int PreTrigger { get; private set; }

        public MarkerPreTriggerMessage(object sender, int preTrigger) : base(sender)
        {
            PreTrigger = preTrigger;
        }
    }
}
