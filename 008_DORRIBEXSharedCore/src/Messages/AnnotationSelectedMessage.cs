/*
 * Two messenger messages carry an annotation path, one for selection and one for deselection; the
 * deselection subclass only reuses the inherited settable AnnotationPath.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class AnnotationSelectedMessage : MvxMessage
    {
        public string AnnotationPath { get; set; }

        public AnnotationSelectedMessage(object sender)
            : base(sender)
        {
        }
    }

    public class AnnotationDeselectedMessage : AnnotationSelectedMessage
    {
        public AnnotationDeselectedMessage(object sender)
            : base(sender)
        {
        }
    }
}
