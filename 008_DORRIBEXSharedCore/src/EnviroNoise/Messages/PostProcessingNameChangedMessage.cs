/*
 * Messenger payload for a post-processing rename. Its old, new and new-local name strings have
 * public setters that the sender fills after construction.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
	using MvvmCross.Plugin.Messenger;

	public class PostProcessingNameChangedMessage : MvxMessage
    {
        public string OldName { get; set; }
        public string NewName { get; set; }
        public string NewLocalName { get; set; }

        public PostProcessingNameChangedMessage(object sender) : base(sender) { }
    }
}
