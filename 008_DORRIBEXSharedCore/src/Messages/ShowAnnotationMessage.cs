/*
 * Messenger message reporting an annotation, given as a type and string pair, along with whether
 * it was double-clicked. A static helper builds and publishes it.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Messages;

public class ShowAnnotationMessage(object sender, bool doubleclicked, (AnnotationType, string) annotation) : MvxMessage(sender)
{
    /// <summary>
    /// Resolved once when the type is first used, so the messenger must be registered in IoC
    /// beforehand.
    /// </summary>
    private static readonly IMvxMessenger MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

    public bool Doubleclicked { get; } = doubleclicked;
    public (AnnotationType, string) Annotation { get; } = annotation;


    /// <summary>
    /// Wraps construction and publishing so callers need no messenger reference.
    /// </summary>
    public static void PublishShowAnnotationMessage(object sender, bool doubleclicked, (AnnotationType, string) annotation)
    {
        MvxMessenger.Publish(new ShowAnnotationMessage(sender, doubleclicked, annotation));
    }
}
