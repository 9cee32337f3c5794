// Stand-in for the MvvmCross package, written from this repository's callers: the binding-context
// owner contract, Count on a non-generic sequence, and weak subscriptions to interactions.
using System.Reflection;
using MvvmCross.Base;
using MvvmCross.ViewModels;

namespace MvvmCross.Binding.BindingContext
{
    public interface IMvxBindingContext
    {
        object DataContext { get; set; }
    }

    public interface IMvxBindingContextOwner
    {
        IMvxBindingContext BindingContext { get; set; }
    }
}

namespace MvvmCross.Binding.Extensions
{
    public static class MvxEnumerableExtensions
    {
        public static int Count(this System.Collections.IEnumerable enumerable)
        {
            if (enumerable is System.Collections.ICollection collection)
                return collection.Count;
            var count = 0;
            var enumerator = enumerable.GetEnumerator();
            while (enumerator.MoveNext())
                count++;
            return count;
        }
    }
}

namespace MvvmCross.WeakSubscription
{
    /// <summary>
    /// Holds the handler's target weakly, so the subscriber can be collected; the source's event then
    /// finds it gone and unsubscribes. Disposing unsubscribes at once.
    /// </summary>
    public sealed class MvxWeakEventSubscription<TEventArgs> : IDisposable where TEventArgs : EventArgs
    {
        private readonly WeakReference _target;
        private readonly Delegate _static;
        private readonly MethodInfo _method;
        /// <summary>
        /// The remove delegate captures the interaction strongly, so this subscription keeps its
        /// source alive; MvvmCross holds the event source only through a weak reference.
        /// </summary>
        private readonly Action<EventHandler<TEventArgs>> _remove;
        private readonly EventHandler<TEventArgs> _own;

        internal MvxWeakEventSubscription(Delegate handler, Action<EventHandler<TEventArgs>> add, Action<EventHandler<TEventArgs>> remove)
        {
            if (handler.Target == null)
                _static = handler;
            else
                _target = new WeakReference(handler.Target);
            _method = handler.Method;
            _remove = remove;
            _own = OnSourceEvent;
            add(_own);
        }

        private void OnSourceEvent(object sender, TEventArgs e)
        {
            var target = _target?.Target;
            if (_static == null && target == null)
            {
                Dispose();
                return;
            }
            try
            {
                _method.Invoke(target, [sender, e]);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            }
        }

        public void Dispose() => _remove(_own);
    }

    public static class MvxWeakSubscriptionExtensions
    {
        public static MvxWeakEventSubscription<EventArgs> WeakSubscribe(this IMvxInteraction interaction, EventHandler<EventArgs> action)
            => new(action, h => interaction.Requested += new EventHandler(h), h => interaction.Requested -= new EventHandler(h));

        public static MvxWeakEventSubscription<MvxValueEventArgs<T>> WeakSubscribe<T>(this IMvxInteraction<T> interaction, EventHandler<MvxValueEventArgs<T>> action)
            => new(action, h => interaction.Requested += h, h => interaction.Requested -= h);
    }
}
