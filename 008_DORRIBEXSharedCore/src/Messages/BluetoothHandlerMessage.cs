/*
 * Messenger message carrying one command from the nested CommandType enum plus two optional
 * strings, both empty by default.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class BluetoothHandlerMessage : MvxMessage
    {
        public enum CommandType
        {
            None,
            Cancel,
            SelectHotspot,
            SelectNetwork,
            ConnectToNetwork,
            Connect,
            SelectedSsid
        }

        /// <summary>
        /// The ssid argument is stored as Parameter and pw as Parameter2; both are read-only
        /// afterwards.
        /// </summary>
        public BluetoothHandlerMessage(object sender, CommandType command, string ssid = "", string pw = "")
            : base(sender)
        {
            Command = command;
            Parameter = ssid;
            Parameter2 = pw;
        }

        public CommandType Command { get; }
        public string Parameter { get; }
        public string Parameter2 { get; }
    }
}
