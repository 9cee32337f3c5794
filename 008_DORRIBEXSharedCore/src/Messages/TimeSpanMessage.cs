/*
 * Messenger message carrying one TimeSpan value fixed at construction.
 */
using System;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages;

public class TimeSpanMessage(object sender, TimeSpan value) : MvxMessage(sender)
{
    public TimeSpan Value { get; private set; } = value;
}
