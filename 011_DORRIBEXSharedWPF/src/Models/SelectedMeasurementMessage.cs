/*
 * Messenger messages carrying the Measurement a sender selected. The range variant adds no data,
 * only its own type, so subscribers can tell the two kinds of selection apart.
 */
using DORRIBEX.Shared.Core.Models;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.WPF.Models;
public class SelectedMeasurementMessage : MvxMessage
{
    public Measurement Measurement { get; private set; }
    public SelectedMeasurementMessage(object sender, Measurement measurement) : base(sender)
    {
        Measurement = measurement;
    }
}

public class SelectedMeasurementRangeMessage : SelectedMeasurementMessage
{
    public SelectedMeasurementRangeMessage(object sender, Measurement measurement) : base(sender, measurement)
    {
    }
}
