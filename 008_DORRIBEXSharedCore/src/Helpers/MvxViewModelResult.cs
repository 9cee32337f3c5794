/*
 * Base view models that return a result when they close. A TaskCompletionSource awaited by the
 * navigating caller is cancelled if the view is finally destroyed before a result has been set.
 */
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Helpers
{
    public abstract class MvxViewModelResult<TResult> : MvxViewModel, IMvxViewModelResult<TResult>
    {
        public TaskCompletionSource<object> CloseCompletionSource { get; set; }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            // Only a finishing destroy with a still-pending task cancels it. The caller then sees
            // a cancelled task rather than waiting forever.
            if (viewFinishing && CloseCompletionSource != null && !CloseCompletionSource.Task.IsCompleted && !CloseCompletionSource.Task.IsFaulted)
            {
                CloseCompletionSource.TrySetCanceled();
            }

            base.ViewDestroy(viewFinishing);
        }
    }

    public abstract class MvxViewModel<TParameter, TResult> : MvxViewModelResult<TResult>, IMvxViewModel<TParameter, TResult>
    {
        public abstract void Prepare(TParameter parameter);
    }
}
