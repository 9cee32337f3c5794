/*
 * Wraps an Action as a WPF ICommand whose enabled state is a stored flag; SetCanExecute changes
 * the flag and raises CanExecuteChanged so bound controls query CanExecute again.
 */
using System;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Models
{
    public class CommandHandler : ICommand
    {
        private readonly Action _action;
        private bool _canExecute;

        public CommandHandler(Action action, bool canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The parameter is ignored, and Execute does not consult the flag.
        /// </summary>
        public void Execute(object parameter)
        {
            _action();
        }

        public void RaiseCanExecute()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public void SetCanExecute(bool canExecute)
        {
            _canExecute = canExecute;
            RaiseCanExecute();
        }
    }
}
