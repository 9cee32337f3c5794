using System.Windows.Input;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.WPF.Messages
{
    /// <summary>
    /// Asks the main window to run a command (a menu or toolbar command, or a named request when
    /// Command is null) with up to two parameters.
    /// </summary>
    public class CommandMessage : MvxMessage
    {
        public RoutedCommand Command { get; private set; }

        public object Parameter { get; private set; }

        public object Parameter2 { get; private set; }

        public CommandMessage(object sender, RoutedCommand command, object parameter, object parameter2 = null) : base(sender)
        {
            Command = command;
            Parameter = parameter;
            Parameter2 = parameter2;
        }
    }
}
