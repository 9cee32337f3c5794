/*
 * Three window states; Minimized is zero and so the default value.
 */
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Messages
{
    public enum WindowStateChangedTypes
    {
        Minimized,
        Maximized,
        Restored
    }
}
