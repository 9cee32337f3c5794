/*
 * Messenger message reporting which audio button was pressed, as a string, together with the
 * cursor time that goes with it; both are read-only.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace DORRIBEX.Shared.Core.Messages
{
    public class AudioButtonClickedMessage : MvxMessage
    {
        public AudioButtonClickedMessage(object sender, string buttonPressed, DateTime cursorTime)
            : base(sender)
        {
            ButtonPressed = buttonPressed;
            CursorTime = cursorTime;
        }

        public string ButtonPressed { get; }
        public DateTime CursorTime { get; }

    }
}
