/*
 * Messenger message telling subscribers which parameter changed, as a ParameterChanged value,
 * together with its new value as an untyped object.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.WPF.Models
{
    public class ParameterChangedMessage : MvxMessage
    {
        public ParameterChanged ParameterType { get; }

        public object Parameter { get; }

        public ParameterChangedMessage(object sender, ParameterChanged parameterName, object parameter) : base(sender)
        {
            ParameterType = parameterName;

            Parameter = parameter;
        }
    }
}
