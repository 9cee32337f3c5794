// Stand-in for the MvvmCross Messenger plugin, written from this repository's callers:
// publish/subscribe by message type, with weak or strong references to the handlers.
using MvvmCross.Base;
using MvvmCross.IoC;

namespace MvvmCross.Plugin.Messenger
{
    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
            ArgumentNullException.ThrowIfNull(sender);
            Sender = sender;
        }

        public object Sender { get; private set; }
    }

    public enum MvxReference
    {
        Weak,
        Strong
    }

    /// <summary>Keeps a subscription alive; disposing it unsubscribes.</summary>
    public sealed class MvxSubscriptionToken : IDisposable
    {
        private readonly Action _disposeMe;
        private readonly object[] _dependentObjects;

        public MvxSubscriptionToken(Guid id, Action disposeMe, params object[] dependentObjects)
        {
            Id = id;
            _disposeMe = disposeMe;
            _dependentObjects = dependentObjects;
        }

        public Guid Id { get; }

        public void Dispose() => _disposeMe();
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage;
        void Unsubscribe<TMessage>(MvxSubscriptionToken subscriptionToken) where TMessage : MvxMessage;
        bool HasSubscriptionsFor<TMessage>() where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
        void Publish(MvxMessage message);
        void Publish(MvxMessage message, Type messageType);
    }

    /// <summary>
    /// Delivers each published message to the subscribers of its type. A weak subscription holds the
    /// handler's target weakly (so the token must be kept) and is dropped once the target is gone.
    /// </summary>
    public class MvxMessengerHub : IMvxMessenger
    {
        private sealed class Subscription(Guid id, Delegate action, MvxReference reference, Action<Action> dispatch)
        {
            private readonly Delegate _strong = reference == MvxReference.Strong || action.Target == null ? action : null;
            private readonly WeakReference _target = action.Target == null ? null : new WeakReference(action.Target);
            private readonly System.Reflection.MethodInfo _method = action.Method;
            private readonly Type _delegateType = action.GetType();

            public Guid Id { get; } = id;

            public bool IsAlive => _strong != null || _target.IsAlive;

            public bool Deliver(object message)
            {
                object target = null;
                if (_strong == null && (target = _target.Target) == null)
                    return false;
                var handler = _strong ?? Delegate.CreateDelegate(_delegateType, target, _method);
                dispatch(() => handler.DynamicInvokeUnwrapped(message));
                return true;
            }
        }

        private readonly Dictionary<Type, List<Subscription>> _subscriptions = new();
        private readonly object _lock = new();

        private MvxSubscriptionToken Add<TMessage>(Action<TMessage> deliveryAction, MvxReference reference, Action<Action> dispatch)
        {
            ArgumentNullException.ThrowIfNull(deliveryAction);
            var subscription = new Subscription(Guid.NewGuid(), deliveryAction, reference, dispatch);
            // MvvmCross publishes a subscriber-change message when a subscription is added or
            // removed; this stub sends none.
            lock (_lock)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out var list))
                    _subscriptions[typeof(TMessage)] = list = new List<Subscription>();
                list.Add(subscription);
            }
            return new MvxSubscriptionToken(subscription.Id, () => Remove(typeof(TMessage), subscription.Id), deliveryAction);
        }

        private void Remove(Type messageType, Guid id)
        {
            lock (_lock)
                if (_subscriptions.TryGetValue(messageType, out var list))
                    list.RemoveAll(s => s.Id == id);
        }

        /// <summary>
        /// The tag is ignored in this stub, while MvvmCross stores it with the subscription for tag
        /// queries.
        /// </summary>
        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage
            => Add(deliveryAction, reference, a => a());

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage
            => Add(deliveryAction, reference, a =>
            {
                if (Mvx.IoCProvider.TryResolve<IMvxMainThreadAsyncDispatcher>(out var dispatcher))
                    dispatcher.ExecuteOnMainThreadAsync(a);
                else
                    a();
            });

        public MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage
            => Add(deliveryAction, reference, a => ThreadPool.QueueUserWorkItem(_ => a()));

        public void Unsubscribe<TMessage>(MvxSubscriptionToken subscriptionToken) where TMessage : MvxMessage
        {
            if (subscriptionToken != null)
                Remove(typeof(TMessage), subscriptionToken.Id);
        }

        public bool HasSubscriptionsFor<TMessage>() where TMessage : MvxMessage
        {
            lock (_lock)
                return _subscriptions.TryGetValue(typeof(TMessage), out var list) && list.Any(s => s.IsAlive);
        }

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage => Publish(message, typeof(TMessage));

        public void Publish(MvxMessage message) => Publish(message, message.GetType());

        public void Publish(MvxMessage message, Type messageType)
        {
            ArgumentNullException.ThrowIfNull(message);
            List<Subscription> targets;
            lock (_lock)
                targets = _subscriptions.TryGetValue(messageType, out var list) ? list.ToList() : null;
            if (targets == null)
                return;
            foreach (var subscription in targets)
                if (!subscription.Deliver(message))
                    Remove(messageType, subscription.Id);
        }
    }

    internal static class DelegateExtensions
    {
        public static void DynamicInvokeUnwrapped(this Delegate handler, object argument)
        {
            try
            {
                handler.DynamicInvoke(argument);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
            }
        }
    }

    [MvxPlugin]
    [Preserve(AllMembers = true)]
    public class Plugin : IMvxPlugin
    {
        public void Load(IMvxIoCProvider provider) => provider.ConstructAndRegisterSingleton<IMvxMessenger, MvxMessengerHub>();
    }
}
