/*
 * Event data carrying a title, a message and a success flag, all set once in the constructor and
 * read-only afterwards.
 */
using System;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class StatusBoxEventArgs : EventArgs
    {
        public bool Success { get; }

        public string Title { get; }

        public string Message { get; }

        public StatusBoxEventArgs(string title, string message, bool success)
        {
            Title = title;
            Message = message;
            Success = success;
        }
    }
}
