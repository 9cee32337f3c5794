/*
 * MvvmCross messenger message reporting, on behalf of its sender, whether a drag is in progress.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.WPF.Messages
{
    public class DragAndDropMessage : MvxMessage
    {
        public bool IsDragging { get; private set; }

        public DragAndDropMessage(object sender, bool isDragging) : base(sender)
        {
            IsDragging = isDragging;
        }
    }
}
