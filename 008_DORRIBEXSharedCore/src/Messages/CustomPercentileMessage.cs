/*
 * Messenger message carrying a percentile value and a type string; the constructor always
 * overwrites the "Number" default with its argument.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class CustomPercentileMessage : MvxMessage
    {
        public double Value { get; private set; }
        public string Type { get; set; } = "Number";

        public CustomPercentileMessage(object sender, double value, string type)
            : base(sender)
        {
            Value = value;
            Type = type;
        }
    }
}
