/*
 * Messenger message carrying a selection flag that stays settable.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages;

public class ToneSelectionMessage(object sender, bool selected) : MvxMessage(sender)
{
    public bool Selected { get; set; } = selected;
}
