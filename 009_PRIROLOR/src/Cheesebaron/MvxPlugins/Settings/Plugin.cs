/*
 * Registers one Settings instance as the ISettings singleton in the MvvmCross IoC container. The
 * file name comes from an optional WpfCheeseSettingsConfiguration. Configure has to run before
 * Load for that file name to take effect; with no configuration the name is null and Settings
 * keeps everything in memory only.
 */
using MvvmCross;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Plugin;

namespace Cheesebaron.MvxPlugins.Settings
{
    [MvxPlugin]
    [Preserve(AllMembers = true)]
    public class Plugin : IMvxConfigurablePlugin
    {
        /// <summary>
        /// Set after the first registration, so a later call of either Load overload returns early
        /// instead of registering a second instance.
        /// </summary>
        private bool _loaded = false;
        private WpfCheeseSettingsConfiguration _config;

        public void Load()
        {
            if (_loaded) return;
            var file = _config?.SettingsFileName;
                
            var settings = new Settings(file);
            Mvx.IoCProvider.RegisterSingleton<ISettings>(settings);
            _loaded = true;
        }

        public void Load(IMvxIoCProvider ioCProvider)
        {
            if (_loaded) return;
            var file = _config?.SettingsFileName;

            var settings = new Settings(file);

            ioCProvider.RegisterSingleton<ISettings>(settings);
            _loaded = true;
        }

        public void Configure(IMvxPluginConfiguration configuration)
        {
            if (configuration == null)
                return;
            var wpfCheeseConfiguration = configuration as WpfCheeseSettingsConfiguration;
            if (wpfCheeseConfiguration == null)
            {
                var actual = configuration.GetType().Name;
                throw new MvxException($"Plugin configuration only supports instances of WpfCheeseSettingsConfiguration, you provided {actual}");
            }

            _config = wpfCheeseConfiguration;
        }
    }
}
