/*
 * Carries the optional settings file name that Plugin passes to Settings.
 */
using MvvmCross.Plugin;

namespace Cheesebaron.MvxPlugins.Settings
{
    public class WpfCheeseSettingsConfiguration : IMvxPluginConfiguration
    {
        public string SettingsFileName { get; set; } = null;
    }
}
