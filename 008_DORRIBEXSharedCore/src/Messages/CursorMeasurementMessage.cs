/*
 * Messenger message carrying a cursor Measurement, set at construction and still settable
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Messages
{
    public class CursorMeasurementMessage : MvxMessage
    {
        public CursorMeasurementMessage(object sender, Measurement measurement)
            : base(sender)
        {
            Measurement = measurement;
        }
        public Measurement Measurement { get; set; }
    }
}
