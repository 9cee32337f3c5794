// Stand-in for the MvvmCross package, written from this repository's callers:
// property-change base, view models and their life cycle, observable collection, interactions,
// application and app start, presentation hints and bundles, main-thread dispatch.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using MvvmCross.Base;
using MvvmCross.Navigation;

namespace MvvmCross.Base
{
    public interface IMvxMainThreadAsyncDispatcher
    {
        Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true);
        Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true);
    }

    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(Action action, bool maskExceptions = true);
        bool IsOnMainThread { get; }
    }

    /// <summary>
    /// Base for a platform's UI-thread dispatcher: the platform says whether the caller is on the UI
    /// thread and how to queue an action there; the returned task ends when the action has run.
    /// </summary>
    public abstract class MvxMainThreadAsyncDispatcher : IMvxMainThreadAsyncDispatcher, IMvxMainThreadDispatcher
    {
        public abstract bool IsOnMainThread { get; }

        public abstract bool RequestMainThreadAction(Action action, bool maskExceptions = true);

        public Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true)
            => ExecuteOnMainThreadAsync(() => { action(); return Task.CompletedTask; }, maskExceptions);

        public async Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true)
        {
            try
            {
                if (IsOnMainThread)
                {
                    await action();
                    return;
                }
                var done = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
                RequestMainThreadAction(() =>
                {
                    try { done.SetResult(action()); }
                    catch (Exception e) { done.SetException(e); }
                }, false);
                await await done.Task;
            }
            catch (Exception) when (maskExceptions)
            {
            }
        }
    }

    /// <summary>
    /// Runs actions through the registered main-thread dispatcher; with none registered (no UI) they
    /// run at once on the calling thread. maskExceptions swallows what the action throws.
    /// </summary>
    public abstract class MvxMainThreadDispatchingObject
    {
        protected static IMvxMainThreadAsyncDispatcher AsyncDispatcher
            => Mvx.IoCProvider.TryResolve<IMvxMainThreadAsyncDispatcher>(out var dispatcher) ? dispatcher : null;

        protected void InvokeOnMainThread(Action action, bool maskExceptions = true) => _ = InvokeOnMainThreadAsync(action, maskExceptions);

        protected Task InvokeOnMainThreadAsync(Action action, bool maskExceptions = true)
            => InvokeOnMainThreadAsync(() => { action(); return Task.CompletedTask; }, maskExceptions);

        protected async Task InvokeOnMainThreadAsync(Func<Task> action, bool maskExceptions = true)
        {
            var dispatcher = AsyncDispatcher;
            if (dispatcher != null)
            {
                await dispatcher.ExecuteOnMainThreadAsync(action, maskExceptions);
                return;
            }
            try
            {
                await action();
            }
            catch (Exception) when (maskExceptions)
            {
            }
        }
    }

    public class MvxValueEventArgs<T> : EventArgs
    {
        public MvxValueEventArgs(T value) => Value = value;
        public T Value { get; }
    }
}

namespace MvvmCross.ViewModels
{
    public interface IMvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        bool ShouldAlwaysRaiseInpcOnUserInterfaceThread();
        void ShouldAlwaysRaiseInpcOnUserInterfaceThread(bool value);
        Task RaisePropertyChanged<T>(Expression<Func<T>> property);
        Task RaisePropertyChanged([CallerMemberName] string whichProperty = "");
        Task RaisePropertyChanged(PropertyChangedEventArgs changedArgs);
        Task RaiseAllPropertiesChanged();
        bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null);
    }

    public abstract class MvxNotifyPropertyChanged : MvxMainThreadDispatchingObject, IMvxNotifyPropertyChanged
    {
        private bool _shouldAlwaysRaiseInpcOnUserInterfaceThread = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShouldAlwaysRaiseInpcOnUserInterfaceThread() => _shouldAlwaysRaiseInpcOnUserInterfaceThread;

        public void ShouldAlwaysRaiseInpcOnUserInterfaceThread(bool value) => _shouldAlwaysRaiseInpcOnUserInterfaceThread = value;

        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            return RaisePropertyChanged(((MemberExpression)body).Member.Name);
        }

        public virtual Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
            => RaisePropertyChanged(new PropertyChangedEventArgs(whichProperty));

        public virtual Task RaiseAllPropertiesChanged() => RaisePropertyChanged(new PropertyChangedEventArgs(string.Empty));

        /// <summary>
        /// Raised on the UI thread when a main-thread dispatcher is registered and the object asks
        /// for it; otherwise raised at once on the calling thread.
        /// </summary>
        public virtual Task RaisePropertyChanged(PropertyChangedEventArgs changedArgs)
        {
            void Raise() => PropertyChanged?.Invoke(this, changedArgs);
            var dispatcher = AsyncDispatcher;
            if (_shouldAlwaysRaiseInpcOnUserInterfaceThread && dispatcher != null)
                return dispatcher.ExecuteOnMainThreadAsync(Raise);
            Raise();
            return Task.CompletedTask;
        }

        public virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public interface IMvxViewModel
    {
        void ViewCreated();
        void ViewAppearing();
        void ViewAppeared();
        void ViewDisappearing();
        void ViewDisappeared();
        void ViewDestroy(bool viewFinishing = true);
        void Prepare();
        Task Initialize();
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    /// <summary>Navigation completes CloseCompletionSource with the result when the view model closes.</summary>
    public interface IMvxViewModelResult<TResult> : IMvxViewModel
    {
        TaskCompletionSource<object> CloseCompletionSource { get; set; }
    }

    public interface IMvxViewModel<TParameter, TResult> : IMvxViewModel<TParameter>, IMvxViewModelResult<TResult>
    {
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        public virtual void ViewCreated() { }
        public virtual void ViewAppearing() { }
        public virtual void ViewAppeared() { }
        public virtual void ViewDisappearing() { }
        public virtual void ViewDisappeared() { }
        public virtual void ViewDestroy(bool viewFinishing = true) { }
        public virtual void Prepare() { }
        public virtual Task Initialize() => Task.CompletedTask;
    }

    public abstract class MvxViewModel<TParameter> : MvxViewModel, IMvxViewModel<TParameter>
    {
        public abstract void Prepare(TParameter parameter);
    }

    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
        private int _suppressed;

        public MvxObservableCollection() { }
        public MvxObservableCollection(IEnumerable<T> items) : base(items) { }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suppressed == 0)
                base.OnCollectionChanged(e);
        }

        /// <summary>Changes made inside the returned scope raise no events until it is disposed.</summary>
        public IDisposable SuppressEvents()
        {
            _suppressed++;
            return new Scope(() => _suppressed--);
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Raises one CollectionChanged event per item in this stub, while the MvvmCross collection
        /// suppresses those and raises a single Add event for the whole range.
        /// </summary>
        public virtual void AddRange(IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            foreach (var item in items.ToList())
                Add(item);
        }

        public virtual void RemoveItems(IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            using (SuppressEvents())
                foreach (var item in items.ToList())
                    Remove(item);
            RaiseReset();
        }

        public virtual void ReplaceWith(IEnumerable<T> items)
        {
            var list = items.ToList();
            using (SuppressEvents())
            {
                Clear();
                foreach (var item in list)
                    Add(item);
            }
            RaiseReset();
        }

        private sealed class Scope(Action onDispose) : IDisposable
        {
            public void Dispose() => onDispose();
        }
    }

    public interface IMvxInteraction
    {
        event EventHandler Requested;
    }

    public class MvxInteraction : IMvxInteraction
    {
        public event EventHandler Requested;

        public void Raise() => Requested?.Invoke(this, EventArgs.Empty);
    }

    public interface IMvxInteraction<T>
    {
        event EventHandler<MvxValueEventArgs<T>> Requested;
    }

    public class MvxInteraction<T> : IMvxInteraction<T>
    {
        public event EventHandler<MvxValueEventArgs<T>> Requested;

        public void Raise(T request) => Requested?.Invoke(this, new MvxValueEventArgs<T>(request));
    }

    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxBundle : IMvxBundle
    {
        public MvxBundle() : this(null) { }
        public MvxBundle(IDictionary<string, string> data) => Data = data ?? new Dictionary<string, string>();
        public IDictionary<string, string> Data { get; }
    }

    public abstract class MvxPresentationHint
    {
        protected MvxPresentationHint() : this((MvxBundle)null) { }
        protected MvxPresentationHint(MvxBundle body) => Body = body ?? new MvxBundle();
        protected MvxPresentationHint(IDictionary<string, string> hints) : this(new MvxBundle(hints)) { }
        public MvxBundle Body { get; }
    }

    /// <summary>What navigation hands to the view presenter: the view model made and prepared for the view.</summary>
    public class MvxViewModelRequest
    {
        /// <summary>
        /// Takes only a presentation bundle in this stub; the MvvmCross request also takes a
        /// parameter bundle and exposes its values as ParameterValues.
        /// </summary>
        public MvxViewModelRequest(Type viewModelType, IMvxBundle presentationBundle = null)
        {
            ViewModelType = viewModelType;
            PresentationValues = presentationBundle?.Data;
        }

        public Type ViewModelType { get; set; }
        public IDictionary<string, string> PresentationValues { get; set; }
    }

    public class MvxViewModelInstanceRequest : MvxViewModelRequest
    {
        public MvxViewModelInstanceRequest(IMvxViewModel viewModel, IMvxBundle presentationBundle = null)
            : base(viewModel.GetType(), presentationBundle) => ViewModelInstance = viewModel;

        public IMvxViewModel ViewModelInstance { get; set; }
    }

    public interface IMvxApplication
    {
        void Initialize();
        IMvxAppStart Startup { get; }
    }

    public interface IMvxAppStart
    {
        Task StartAsync(object hint = null);
        bool IsStarted { get; }
    }

    /// <summary>Starts the app by navigating to its first view model.</summary>
    public class MvxAppStart<TViewModel> : IMvxAppStart where TViewModel : IMvxViewModel
    {
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Navigates again on every call in this stub, while the MvvmCross app start returns at
        /// once when a start has already begun.
        /// </summary>
        public async Task StartAsync(object hint = null)
        {
            IsStarted = true;
            await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<TViewModel>();
        }
    }

    public class MvxApplication : IMvxApplication
    {
        public IMvxAppStart Startup { get; private set; }

        public virtual void Initialize() { }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
            => RegisterCustomAppStart(new MvxAppStart<TViewModel>());

        protected void RegisterCustomAppStart(IMvxAppStart appStart)
        {
            Startup = appStart;
            Mvx.IoCProvider.RegisterSingleton(appStart);
        }
    }
}
