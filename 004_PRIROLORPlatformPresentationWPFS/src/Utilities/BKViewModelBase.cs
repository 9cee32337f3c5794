/*
 * Base for view models: RaisePropertyChanged raises PropertyChanged with the given name and does
 * nothing when no handler is attached.
 */
using System.ComponentModel;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class BKViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
