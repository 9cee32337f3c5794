// Stand-in for the Cheesebaron.MvxPlugins.Settings package (not served on the registry): the settings
// contract the shared core reads and writes through. The store itself is the project's own
// (Cheesebaron/MvxPlugins/Settings/Settings.cs in the apps), written to this contract.
namespace Cheesebaron.MvxPlugins.Settings
{
    public interface ISettings
    {
        /// <summary>The value stored under key, or defaultValue when there is none.</summary>
        T GetValue<T>(string key, T defaultValue = default, bool roaming = false);
        /// <summary>Stores value under key; false when the stored value was already the same.</summary>
        bool AddOrUpdateValue<T>(string key, T value = default, bool roaming = false);
        /// <summary>Removes key; false when there was nothing under it.</summary>
        bool DeleteValue(string key, bool roaming = false);
        bool Contains(string key, bool roaming = false);
    }
}
