/*
 * Holds shared state for the instantaneous bar display: a bindable Min value starting at 15 that
 * raises change notifications, a navigation flag, and an event that passes a parameter and
 * instrument pair to subscribers.
 */
using System;
using MvvmCross.Base;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services;

public class InstantaneousBarService : MvxNotifyPropertyChanged, IInstantaneousBarService
{
    private double _min = 15;
    public double Min
    {
        get => _min;
        set
        {
            SetProperty(ref _min, value);
        }
    }

    public bool ParameterNavigation { get; set; }
    public event EventHandler<(string, string)> ParameterChanged;
    public void SignalParameterChanged(string newParameter, string instrument)
    {
        ParameterChanged?.Invoke(this, (newParameter, instrument));
    }
}
