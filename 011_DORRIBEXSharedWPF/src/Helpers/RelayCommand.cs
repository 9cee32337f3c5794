/*
 * Wraps an execute delegate and an optional can-execute predicate as a WPF ICommand;
 * CommandManager's requery events, not the command itself, prompt bound controls to ask CanExecute
 * again.
 */
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Command over two delegates, the can-execute test first; re-queried with WPF's CommandManager.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate the command can always run.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
