/*
 * Messenger payload carrying the Marker a sender selected; the reference is set once in the
 * constructor and read-only after.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    using MvvmCross.Plugin.Messenger;
    using DORRIBEX.Shared.Core.Models;

    public class MarkerSelectionMessage: MvxMessage
    {
        public Marker Marker { get; private set; }

        public MarkerSelectionMessage(object sender, Marker value) : base(sender)
        {
            Marker = value;
        }
    }
}
