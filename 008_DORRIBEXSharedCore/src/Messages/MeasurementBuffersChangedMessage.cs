/*
 * Measurement is the sender cast with as, so null for non-Measurement senders.
 */
using DORRIBEX.Shared.Core.Models;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages;

public class MeasurementBuffersChangedMessage(object sender) : MvxMessage(sender)
{
    public Measurement Measurement { get; } = sender as Measurement;
}
