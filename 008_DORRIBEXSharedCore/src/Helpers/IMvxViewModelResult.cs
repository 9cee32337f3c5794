/*
 * MvvmCross view model that exposes a settable TaskCompletionSource of object for callers to
 * await.
 */
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Helpers
{
    public interface IMvxViewModelResult<TResult> : IMvxViewModel
    {
        TaskCompletionSource<object> CloseCompletionSource { get; set; }
    }
}
