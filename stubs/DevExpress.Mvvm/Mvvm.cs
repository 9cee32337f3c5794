// Stand-in for the DevExpress.Mvvm package (not served on the registry): the non-UI members the
// project calls - a view model base with SetProperty, a typed delegate command, and the collection
// extensions of DevExpress.Mvvm.Native. Written from this repository's callers.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Stores value and raises PropertyChanged; false when the field already held it.</summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        // The command can always run, so its state never changes.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter == null ? default : (T)parameter);
    }
}

namespace DevExpress.Mvvm.Native
{
    public static class LinqExtensions
    {
        /// <summary>Runs action on each item in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }

        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
            => new ObservableCollection<T>(source);

        public static ReadOnlyObservableCollection<T> ToReadOnlyObservableCollection<T>(this IEnumerable<T> source)
            => new ReadOnlyObservableCollection<T>(new ObservableCollection<T>(source));
    }
}
