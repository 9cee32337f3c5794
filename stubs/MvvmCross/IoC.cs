// Stand-in for the MvvmCross package, written from this repository's callers:
// the static Mvx entry point and an IoC container with singletons, lazy singletons, types and
// constructor injection.
using System.Reflection;
using MvvmCross.Exceptions;
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        private static IMvxIoCProvider _ioCProvider;

        /// <summary>The process-wide container; created on first use if no setup made one.</summary>
        public static IMvxIoCProvider IoCProvider
        {
            // MvvmCross takes the provider from setup and has none before that; this getter makes
            // a fresh container instead.
            get => _ioCProvider ??= new MvxIoCProvider();
            set => _ioCProvider = value;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}

namespace MvvmCross.Exceptions
{
    public class MvxException : Exception
    {
        public MvxException() { }
        public MvxException(string message) : base(message) { }
        public MvxException(string messageFormat, params object[] messageFormatArguments)
            : base(string.Format(messageFormat, messageFormatArguments)) { }
        public MvxException(Exception innerException, string messageFormat, params object[] formatArguments)
            : base(string.Format(messageFormat, formatArguments), innerException) { }
    }

    public class MvxIoCResolveException : MvxException
    {
        public MvxIoCResolveException(string message) : base(message) { }
    }
}

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        bool CanResolve<T>() where T : class;
        bool CanResolve(Type type);
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        bool TryResolve<T>(out T resolved) where T : class;
        bool TryResolve(Type type, out object resolved);
        T IoCConstruct<T>() where T : class;
        object IoCConstruct(Type type);
        object IoCConstruct(Type type, params object[] arguments);
        void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
        void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class;
        void RegisterType(Type tFrom, Type tTo);
        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;
        void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class;
        void RegisterSingleton(Type tInterface, object theObject);
        void ConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
        void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
    }

    public class MvxIoCProvider : IMvxIoCProvider
    {
        // Each registration yields the object for its type; a singleton caches what it made once.
        private readonly Dictionary<Type, Func<object>> _resolvers = new();
        private readonly object _lock = new();

        private void Register(Type type, Func<object> resolver)
        {
            lock (_lock) _resolvers[type] = resolver;
        }

        private Func<object> Singleton(Func<object> factory)
        {
            var lazy = new Lazy<object>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
            return () => lazy.Value;
        }

        public bool CanResolve<T>() where T : class => CanResolve(typeof(T));

        public bool CanResolve(Type type)
        {
            lock (_lock) return _resolvers.ContainsKey(type);
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (!TryResolve(type, out var resolved))
                throw new MvxIoCResolveException($"Failed to resolve type {type.FullName}");
            return resolved;
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            var found = TryResolve(typeof(T), out var obj);
            resolved = obj as T;
            return found;
        }

        /// <summary>
        /// Lookup matches the exact registered type only, so a closed generic type is not resolved
        /// from an open generic registration as MvvmCross allows.
        /// </summary>
        public bool TryResolve(Type type, out object resolved)
        {
            Func<object> resolver;
            lock (_lock) _resolvers.TryGetValue(type, out resolver);
            resolved = resolver?.Invoke();
            return resolver != null;
        }

        public T IoCConstruct<T>() where T : class => (T)IoCConstruct(typeof(T));

        public object IoCConstruct(Type type) => IoCConstruct(type, null);

        /// <summary>
        /// Takes the public constructor with the most parameters that can all be filled: first from
        /// the given arguments (by type), then from the container, then from default values.
        /// </summary>
        public object IoCConstruct(Type type, params object[] arguments)
        {
            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length);
            string failed = null;
            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                var values = new object[parameters.Length];
                var ok = true;
                for (var i = 0; i < parameters.Length && ok; i++)
                {
                    var p = parameters[i];
                    var given = arguments?.FirstOrDefault(a => a != null && p.ParameterType.IsInstanceOfType(a));
                    if (given != null)
                        values[i] = given;
                    else if (TryResolve(p.ParameterType, out var resolved))
                        values[i] = resolved;
                    else if (p.HasDefaultValue)
                        values[i] = p.DefaultValue;
                    else
                    {
                        ok = false;
                        failed = p.ParameterType.FullName;
                    }
                }
                if (ok)
                    return constructor.Invoke(values);
            }
            throw new MvxIoCResolveException($"Failed to construct {type.FullName}: cannot resolve parameter of type {failed}");
        }

        public void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
            => RegisterType(typeof(TFrom), typeof(TTo));

        public void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class
            => Register(typeof(TInterface), constructor);

        public void RegisterType(Type tFrom, Type tTo) => Register(tFrom, () => IoCConstruct(tTo));

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
            => RegisterSingleton(typeof(TInterface), theObject);

        public void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class
            => Register(typeof(TInterface), Singleton(theConstructor));

        public void RegisterSingleton(Type tInterface, object theObject) => Register(tInterface, () => theObject);

        public void ConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => RegisterSingleton<TInterface>(IoCConstruct<TType>());

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => Register(typeof(TInterface), Singleton(() => IoCConstruct(typeof(TType))));
    }
}
