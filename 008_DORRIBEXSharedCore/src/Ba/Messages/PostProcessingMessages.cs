/*
 * Two messenger messages about post-processing: one reports a name change, with old, new and local
 * names filled in after construction through public setters; the other carries a post-processing
 * type fixed at construction.
 */
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Ba.Messages;

using MvvmCross.Plugin.Messenger;

public class PostProcessingNameChangedMessage : MvxMessage
{
    public string OldName { get; set; }
    public string NewName { get; set; }
    public string NewLocalName { get; set; }

    public PostProcessingNameChangedMessage(object sender)
        : base(sender)
    {
    }
}

public class PostProcessingTypeMessage : MvxMessage
{
    public PostProcessingTypes PostProcessingType { get; private set; }

    public PostProcessingTypeMessage(object sender, PostProcessingTypes postProcessingType) : base(sender)
    {
        PostProcessingType = postProcessingType;
    }
}
