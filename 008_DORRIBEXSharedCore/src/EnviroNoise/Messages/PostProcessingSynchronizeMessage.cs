/*
 * Messenger payload carrying a single synchronize flag from its sender; the flag cannot change
 * after construction.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    public class PostProcessingSynchronizeMessage : MvxMessage
    {
        public bool Synchronize { get; private set; }

        public PostProcessingSynchronizeMessage(object sender, bool synchronize) : base(sender) 
        {
            Synchronize = synchronize;
        }
    }
}
