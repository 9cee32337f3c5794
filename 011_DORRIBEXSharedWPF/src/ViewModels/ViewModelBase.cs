/*
 * Adds nothing to the MvvmCross property-change notifier, so subclasses use its SetProperty as it
 * is.
 */
using System.Runtime.CompilerServices;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ViewModelBase : MvxNotifyPropertyChanged
    {
        public ViewModelBase()
        {

        }
    }
}
