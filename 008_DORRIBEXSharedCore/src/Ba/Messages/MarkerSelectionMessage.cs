/*
 * MvvmCross messenger message that carries a selected marker to subscribers; the marker is set
 * once, in the constructor.
 */
namespace DORRIBEX.Shared.Core.Ba.Messages
{
    using MvvmCross.Plugin.Messenger;

    using DORRIBEX.Shared.Core.Models;

    public class MarkerSelectionMessage : MvxMessage
    {
        public Marker Marker { get; private set; }
        public MarkerSelectionMessage(object sender, Marker value)
            : base(sender)
        {
            Marker = value;
        }
    }
}
