// Stand-in for the MvvmCross package, written from this repository's callers:
// plugin contract, attribute and manager, and the Json, WebBrowser and File plugin contracts.
using MvvmCross.IoC;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MvvmCross.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MvxPluginAttribute : Attribute
    {
    }

    public interface IMvxPlugin
    {
        void Load(IMvxIoCProvider provider);
    }

    public interface IMvxPluginConfiguration
    {
    }

    public interface IMvxConfigurablePlugin : IMvxPlugin
    {
        void Configure(IMvxPluginConfiguration configuration);
    }

    public interface IMvxPluginManager
    {
        void EnsurePluginLoaded<TPlugin>(bool forceLoad = false) where TPlugin : IMvxPlugin;
        void EnsurePluginLoaded(Type type, bool forceLoad = false);
        bool IsPluginLoaded<TPlugin>() where TPlugin : IMvxPlugin;
    }

    /// <summary>Loads each plugin type once: builds it, hands it its configuration, lets it register its services.</summary>
    public class MvxPluginManager : IMvxPluginManager
    {
        private readonly IMvxIoCProvider _provider;
        private readonly Func<Type, IMvxPluginConfiguration> _configurationSource;
        private readonly HashSet<Type> _loaded = new();

        public MvxPluginManager(IMvxIoCProvider provider, Func<Type, IMvxPluginConfiguration> configurationSource = null)
        {
            _provider = provider;
            _configurationSource = configurationSource;
        }

        public void EnsurePluginLoaded<TPlugin>(bool forceLoad = false) where TPlugin : IMvxPlugin
            => EnsurePluginLoaded(typeof(TPlugin), forceLoad);

        public void EnsurePluginLoaded(Type type, bool forceLoad = false)
        {
            lock (_loaded)
                if (!_loaded.Add(type) && !forceLoad)
                    return;
            var plugin = (IMvxPlugin)Activator.CreateInstance(type);
            if (plugin is IMvxConfigurablePlugin configurable)
                configurable.Configure(_configurationSource?.Invoke(type));
            plugin.Load(_provider);
        }

        public bool IsPluginLoaded<TPlugin>() where TPlugin : IMvxPlugin
        {
            lock (_loaded)
                return _loaded.Contains(typeof(TPlugin));
        }
    }
}

namespace MvvmCross.Base
{
    public interface IMvxJsonConverter
    {
        T DeserializeObject<T>(string inputText);
        string SerializeObject(object toSerialise);
    }

    public static class MvxObjectExtensions
    {
        /// <summary>Disposes the object when it is disposable.</summary>
        public static void DisposeIfDisposable(this object thing) => (thing as IDisposable)?.Dispose();
    }
}

namespace MvvmCross.Plugin.Json
{
    using MvvmCross.Base;

    /// <summary>Json.NET with enums written as names and ISO dates.</summary>
    public class MvxJsonConverter : IMvxJsonConverter
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            Converters = { new StringEnumConverter() },
            DateFormatHandling = DateFormatHandling.IsoDateFormat
        };

        public T DeserializeObject<T>(string inputText) => JsonConvert.DeserializeObject<T>(inputText, Settings);

        public string SerializeObject(object toSerialise) => JsonConvert.SerializeObject(toSerialise, Formatting.None, Settings);
    }

    [MvxPlugin]
    [Preserve(AllMembers = true)]
    public class Plugin : IMvxPlugin
    {
        public void Load(IMvxIoCProvider provider) => provider.RegisterSingleton<IMvxJsonConverter>(new MvxJsonConverter());
    }
}

namespace MvvmCross.Plugin.WebBrowser
{
    public interface IMvxWebBrowserTask
    {
        void ShowWebPage(string url);
    }
}

namespace MvvmCross.Plugin.File
{
    /// <summary>
    /// Declares no members in this stub, unlike the MvvmCross File plugin's IMvxFileStore, which
    /// declares methods for checking, reading, writing and deleting files.
    /// </summary>
    public interface IMvxFileStore
    {
    }

    public class TryResult<T>
    {
        public TryResult(bool success, T result)
        {
            Success = success;
            Result = result;
        }

        public bool Success { get; }
        public T Result { get; }
    }
}
