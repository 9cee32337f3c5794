/*
 * Holds a bar minimum and a navigation flag. SignalParameterChanged takes the same parameter and
 * instrument strings as the tuple that ParameterChanged carries.
 */
using System;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IInstantaneousBarService : IMvxNotifyPropertyChanged
    {
        double Min { get; set; }
        event EventHandler<(string parameter, string instrument)> ParameterChanged;
        void SignalParameterChanged(string newParameter, string instrument);

        bool ParameterNavigation { get; set; }
    }
}
