/*
 * Messenger payload carrying a PostProcessingTypes value chosen by the sender. Subscribers can
 * only read it, because it is set only in the constructor.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    using MvvmCross.Plugin.Messenger;
    using DORRIBEX.Shared.Core.Models;

    public class PostProcessingTypeMessage : MvxMessage
    {
        public PostProcessingTypes PostProcessingType { get; private set; }

        public PostProcessingTypeMessage(object sender, PostProcessingTypes postProcessingType) : base(sender)
        {
            PostProcessingType = postProcessingType;
        }
    }
}
