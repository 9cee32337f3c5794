/*
 * Messenger message that carries a list of annotations, each identified by type and name, for
 * deletion. A static helper builds the message and publishes it through a messenger resolved once
 * per type.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Messages
{
    public class DeleteAnnotationMessage : MvxMessage
    {
        private static readonly IMvxMessenger MvxMessenger;
        /// <summary>
        /// Runs on the first use of the type. IMvxMessenger must already be registered in the IoC
        /// container by then, or resolution fails and the type becomes unusable.
        /// </summary>
        static DeleteAnnotationMessage()
        {
            MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            
        }

        public DeleteAnnotationMessage(object sender, List<(AnnotationType type, string name)> annotations) : base(sender)
        {
            Annotations = annotations;
        }

        public List<(AnnotationType type, string name)> Annotations { get; }

        /// <summary>
        /// Lets callers publish without resolving a messenger themselves.
        /// </summary>
        public static void PublishDeleteAnnotationMessage(object sender, List<(AnnotationType type, string name)> annotations)
        {
            MvxMessenger.Publish(new DeleteAnnotationMessage(sender, annotations));
        }
    }
}
