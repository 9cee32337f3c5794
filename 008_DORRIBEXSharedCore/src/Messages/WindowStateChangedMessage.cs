/*
 * Messenger message carrying the kind of window state change, fixed at construction.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages;

public class WindowStateChangedMessage(object sender, WindowStateChangedTypes message) : MvxMessage(sender)
{
    public WindowStateChangedTypes WindowStateChangedType { get; } = message;
}
