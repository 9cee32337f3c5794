/*
 * Messenger message holding an AppMessageTypes value and an optional string parameter, empty by
 * default; both are fixed at construction.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class AppMessages : MvxMessage
    {
        public AppMessages(object sender, AppMessageTypes message, string parameter = "")
            : base(sender)
        {
            AppMessageType = message;
            Parameter = parameter;
        }

        public AppMessageTypes AppMessageType { get; }
        public string Parameter { get; }
    }
}
