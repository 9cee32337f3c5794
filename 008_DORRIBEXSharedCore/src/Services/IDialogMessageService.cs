/*
 * Shows and hides a message dialog whose title and message can be replaced through
 * SetTitleAndMessage.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IDialogMessageService
    {
        /// <summary>
        /// Every argument is optional: the texts default to empty and the callback to null. The
        /// callback receives a bool.
        /// </summary>
        void ShowDialog(
            string title = "",
            string message = "",
            string okText = "",
            string cancelText = "",
            Action<bool> action = null);
        void HideDialog();
        void SetTitleAndMessage(string newTitle, string newMessage);
        string Message { get; }
        string Title { get; }
        IDisposable TriggerDisposable { get; set; }
    }
}
