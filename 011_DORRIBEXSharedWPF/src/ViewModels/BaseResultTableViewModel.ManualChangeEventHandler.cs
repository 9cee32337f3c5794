/*
 * Adds to the result table view model a nested delegate type with the signature of a WPF routed
 * event handler.
 */
using System.Windows;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        public delegate void ManualChangeEventHandler(object sender, RoutedEventArgs e);
    }
}
