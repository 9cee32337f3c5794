/*
 * Event data carrying one message string, set in the constructor and exposed read-only.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public class MessageEventArgs : EventArgs
    {
        private string _data;
        public string Data
        {
            get => _data;
        }

        public MessageEventArgs(string data)
        {
            _data = data;
        }
    }
}
