// Stand-in for the MvvmCross package, written from this repository's callers:
// navigation that builds a view model through IoC, prepares and initializes it, hands it to the
// view presenter (implemented by the platform) and returns a result when the view model closes.
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Views
{
    /// <summary>Shows and closes views; the WPF platform implements it and registers it in IoC.</summary>
    public interface IMvxViewPresenter
    {
        Task<bool> Show(MvxViewModelRequest request);
        Task<bool> ChangePresentation(MvxPresentationHint hint);
        Task<bool> Close(IMvxViewModel viewModel);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel;

        Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>;

        Task<TResult> Navigate<TViewModel, TResult>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModelResult<TResult>;

        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<bool> Navigate(Type viewModelType, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<bool> ChangePresentation(MvxPresentationHint hint, CancellationToken cancellationToken = default);

        Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default);

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// This stub raises no navigation or close events, unlike MvvmCross's navigation service, which
    /// raises events such as WillNavigate and DidNavigate around each navigation.
    /// </summary>
    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewPresenter _presenter;

        public MvxNavigationService() { }

        public MvxNavigationService(IMvxViewPresenter presenter) => _presenter = presenter;

        /// <summary>The presenter given to the constructor, else the one registered in IoC.</summary>
        protected IMvxViewPresenter Presenter
            => _presenter ?? (Mvx.IoCProvider.TryResolve<IMvxViewPresenter>(out var p) ? p : null);

        protected virtual TViewModel CreateViewModel<TViewModel>() where TViewModel : IMvxViewModel
            => (TViewModel)Mvx.IoCProvider.IoCConstruct(typeof(TViewModel));

        /// <summary>Initialize runs without being awaited, as the view is shown at once.</summary>
        protected virtual async Task<bool> Show(IMvxViewModel viewModel, IMvxBundle presentationBundle, CancellationToken cancellationToken)
        {
            _ = viewModel.Initialize();
            cancellationToken.ThrowIfCancellationRequested();
            var presenter = Presenter;
            return presenter != null && await presenter.Show(new MvxViewModelInstanceRequest(viewModel, presentationBundle)).ConfigureAwait(false);
        }

        /// <summary>Waits until the view model is closed with a result; a cancelled or failed wait gives default.</summary>
        protected async Task<TResult> ShowAndWait<TResult>(IMvxViewModelResult<TResult> viewModel, IMvxBundle presentationBundle, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<object>();
            viewModel.CloseCompletionSource = tcs;
            // Cancelling only ends the wait with default here and leaves the view open, whereas
            // MvvmCross also closes the view model when the token is cancelled.
            using var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
            try
            {
                if (!await Show(viewModel, presentationBundle, cancellationToken).ConfigureAwait(false))
                    return default;
                return (TResult)await tcs.Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                return default;
            }
        }

        public virtual Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel
        {
            var viewModel = CreateViewModel<TViewModel>();
            viewModel.Prepare();
            return Show(viewModel, presentationBundle, cancellationToken);
        }

        public virtual Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>
        {
            var viewModel = CreateViewModel<TViewModel>();
            viewModel.Prepare();
            viewModel.Prepare(param);
            return Show(viewModel, presentationBundle, cancellationToken);
        }

        public virtual Task<TResult> Navigate<TViewModel, TResult>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModelResult<TResult>
        {
            var viewModel = CreateViewModel<TViewModel>();
            viewModel.Prepare();
            return ShowAndWait(viewModel, presentationBundle, cancellationToken);
        }

        public virtual Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = CreateViewModel<TViewModel>();
            viewModel.Prepare();
            viewModel.Prepare(param);
            return ShowAndWait(viewModel, presentationBundle, cancellationToken);
        }

        public virtual Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            viewModel.Prepare();
            return Show(viewModel, presentationBundle, cancellationToken);
        }

        public virtual Task<bool> Navigate(Type viewModelType, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            => Navigate((IMvxViewModel)Mvx.IoCProvider.IoCConstruct(viewModelType), presentationBundle, cancellationToken);

        public virtual async Task<bool> ChangePresentation(MvxPresentationHint hint, CancellationToken cancellationToken = default)
        {
            var presenter = Presenter;
            return presenter != null && await presenter.ChangePresentation(hint).ConfigureAwait(false);
        }

        public virtual async Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default)
        {
            var presenter = Presenter;
            return presenter != null && await presenter.Close(viewModel).ConfigureAwait(false);
        }

        /// <summary>Sets the result first, so a view model closed without a presenter still answers its caller.</summary>
        public virtual Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default)
        {
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return Close(viewModel, cancellationToken);
        }
    }
}
