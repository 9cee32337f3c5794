/*
 * Holds one settable InputState with MvvmCross property-change notification.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IInputStatusService : IMvxNotifyPropertyChanged
    {
        InputState InputState { get; set; }
    }
}
