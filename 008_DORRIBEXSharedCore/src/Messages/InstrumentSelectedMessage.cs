/*
 * Messenger message naming the selected instrument as a string, which stays settable after
 * construction.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class InstrumentSelectedMessage : MvxMessage
    {
        public string Instrument { get; set; }

        public InstrumentSelectedMessage(object sender, string instrument)
            : base(sender)
        {
            Instrument = instrument;
        }
    }
}
