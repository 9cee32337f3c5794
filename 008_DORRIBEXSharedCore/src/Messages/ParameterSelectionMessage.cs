/*
 * Messenger message carrying a selected value, plus an optional marker and instrument. Value is
 * fixed at construction, while Marker and Instrument stay settable afterwards.
 */
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Messages;

public class ParameterSelectionMessage : MvxMessage
{
    public ParameterSelectionMessage(object sender, string value, Marker marker = null, string instrument = null) :
        base(sender)
    {
        Value = value;
        Marker = marker;
        Instrument = instrument;
    }

    public Marker Marker { get; set; }
    public string Instrument { get; set; }

    public string Value { get; private set; }
}
