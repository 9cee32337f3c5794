// Stand-in for the MvvmCross package, written from this repository's callers: the platform-neutral
// setup (IoC, logging, plugins, application, navigation) that a platform setup builds on, and
// the logging host.
using System.Reflection;
using Microsoft.Extensions.Logging;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin;
using MvvmCross.ViewModels;

namespace MvvmCross.Logging
{
    public static class MvxLogHost
    {
        private static ILogger _default;

        private static ILoggerFactory Factory
            => Mvx.IoCProvider.TryResolve<ILoggerFactory>(out var factory) ? factory : null;

        public static ILogger Default => _default ??= Factory?.CreateLogger("Default");

        public static ILogger GetLog<T>() => Factory?.CreateLogger<T>();

        public static ILogger GetLog(string categoryName) => Factory?.CreateLogger(categoryName);
    }
}

namespace MvvmCross.Core
{
    public interface IMvxSetup
    {
        void InitializePrimary();
        void InitializeSecondary();
    }

    /// <summary>
    /// Primary: container, logging, platform services, then the InitializePrimary hook. Secondary:
    /// plugins, application, navigation, then the InitializeLastChance hook. An existing container
    /// is kept, so registrations made before setup survive.
    /// </summary>
    public abstract class MvxSetup : IMvxSetup
    {
        private static Type _setupType;

        /// <summary>
        /// The assemblies argument is ignored in this stub, while the MvvmCross method keeps those
        /// assemblies for later setup steps.
        /// </summary>
        public static void RegisterSetupType<TMvxSetup>(params Assembly[] assemblies) where TMvxSetup : MvxSetup, new()
            => _setupType = typeof(TMvxSetup);

        public static IMvxSetup Instance()
            => (IMvxSetup)Activator.CreateInstance(_setupType ?? throw new MvxException("No setup type registered; call RegisterSetupType first"));

        protected IMvxIoCProvider IocProvider { get; private set; }

        void IMvxSetup.InitializePrimary()
        {
            IocProvider = Mvx.IoCProvider;
            IocProvider.RegisterSingleton<IMvxSetup>(this);
            IocProvider.RegisterSingleton(CreateLogFactory());
            IocProvider.RegisterSingleton(CreateLogProvider());
            InitializeFirstChance(IocProvider);
            InitializePrimary();
        }

        /// <summary>
        /// Does less than the MvvmCross setup, which in this phase also sets up the views
        /// container, the view dispatcher, view lookup and view-model type finding; none of these
        /// are registered here.
        /// </summary>
        void IMvxSetup.InitializeSecondary()
        {
            var pluginManager = new MvxPluginManager(IocProvider, GetPluginConfiguration);
            IocProvider.RegisterSingleton<IMvxPluginManager>(pluginManager);
            LoadPlugins(pluginManager);
            IocProvider.RegisterSingleton(CreateNavigationService(IocProvider));
            var app = CreateApp(IocProvider);
            IocProvider.RegisterSingleton(app);
            app.Initialize();
            InitializeLastChance();
        }

        protected virtual void InitializeFirstChance(IMvxIoCProvider iocProvider) { }

        protected virtual void InitializePrimary() { }

        protected virtual void InitializeLastChance() { }

        protected abstract ILoggerFactory CreateLogFactory();

        protected abstract ILoggerProvider CreateLogProvider();

        protected abstract IMvxApplication CreateApp(IMvxIoCProvider iocProvider);

        protected virtual IMvxNavigationService CreateNavigationService(IMvxIoCProvider iocProvider)
            => iocProvider.IoCConstruct<MvxNavigationService>();

        protected virtual IMvxPluginConfiguration GetPluginConfiguration(Type plugin) => null;

        /// <summary>The loaded assemblies, after loading those the app and this setup reference.</summary>
        protected virtual IEnumerable<Assembly> GetPluginAssemblies()
        {
            foreach (var name in new[] { Assembly.GetEntryAssembly(), GetType().Assembly }
                         .Where(a => a != null).SelectMany(a => a.GetReferencedAssemblies()))
            {
                try { Assembly.Load(name); }
                catch (Exception) { }
            }
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
        }

        /// <summary>Loads every class marked [MvxPlugin] in the plugin assemblies.</summary>
        public virtual void LoadPlugins(IMvxPluginManager pluginManager)
        {
            var pluginTypes = GetPluginAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetExportedTypes(); }
                    catch (Exception) { return Type.EmptyTypes; }
                })
                .Where(t => !t.IsAbstract && typeof(IMvxPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<MvxPluginAttribute>() != null);
            foreach (var type in pluginTypes)
                pluginManager.EnsurePluginLoaded(type);
        }
    }

    public abstract class MvxSetup<TApplication> : MvxSetup where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider) => iocProvider.IoCConstruct<TApplication>();
    }

    /// <summary>Holds the one setup of the process and runs it once.</summary>
    public abstract class MvxSetupSingleton
    {
        protected static readonly object LockObject = new();
        private static MvxSetupSingleton _instance;
        private bool _initialized;

        protected IMvxSetup Setup { get; private set; }

        protected static TSingleton EnsureSingletonAvailable<TSingleton>() where TSingleton : MvxSetupSingleton, new()
        {
            lock (LockObject)
                return (TSingleton)(_instance ??= new TSingleton { Setup = MvxSetup.Instance() });
        }

        public virtual void EnsureInitialized()
        {
            lock (LockObject)
            {
                if (_initialized)
                    return;
                _initialized = true;
                Setup.InitializePrimary();
                Setup.InitializeSecondary();
            }
        }
    }
}
