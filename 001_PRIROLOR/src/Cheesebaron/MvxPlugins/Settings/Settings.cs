/*
 * Provides a key/value settings store for an MvvmCross app and a plugin that registers it in the
 * IoC container. Configure may hand the plugin a file name, and Load builds one Settings object
 * and registers it as the ISettings singleton. Every value is turned into a JSON string by the
 * resolved IMvxJsonConverter and kept in a dictionary. When a file name was given, the dictionary
 * is loaded from an XML list of Entry objects at construction and the whole file is rewritten
 * after each change. Without a file name, values live in memory only.
 */
using MvvmCross;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Plugin;
using MvvmCross.Base;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Serialization;

namespace Cheesebaron.MvxPlugins.Settings
{
	[MvxPlugin]
	[Preserve(AllMembers = true)]
	public class Plugin : IMvxConfigurablePlugin
	{
		/// <summary>
		/// Guards both Load overloads so a second call doesn't construct and register another
		/// Settings instance.
		/// </summary>
		private bool _loaded;
		/// <summary>
		/// Stays null unless Configure runs first, and then Load builds an in-memory-only store.
		/// </summary>
		private WpfCheeseSettingsConfiguration _config;

		public void Load()
		{
			if (_loaded) return;

			// Configure has to be called before Load for the file name to take effect; a later
			// Configure doesn't change the already registered instance.
			var settingsFileName = _config?.SettingsFileName;
			var settings = new Settings(settingsFileName);
			Mvx.IoCProvider.RegisterSingleton<ISettings>(settings);
			_loaded = true;
		}

		public void Load(IMvxIoCProvider iocProvider)
        {
			if (_loaded) return;

			var settingsFileName = _config?.SettingsFileName;
			var settings = new Settings(settingsFileName);
			iocProvider.RegisterSingleton<ISettings>(settings);
			_loaded = true;
		}

		public void Configure(IMvxPluginConfiguration configuration)
		{
			// A null configuration is ignored, but a configuration of any other type fails with an
			// MvxException.
			if (configuration == null) return;

			var settingsConfiguration = configuration as WpfCheeseSettingsConfiguration;
			if (settingsConfiguration == null) throw new MvxException("Plugin configuration only supports instances of WpfCheeseSettingsConfiguration, you provided {0}", configuration.GetType().Name);
			_config = settingsConfiguration;
		}
	}

	public class WpfCheeseSettingsConfiguration : IMvxPluginConfiguration
	{
		public string SettingsFileName { get; set; } = null;
	}

    /// <summary>
    /// Stores each value as a JSON string under its key, whether it was set at runtime or loaded
    /// from the XML file.
    /// </summary>
    public class Settings : ISettings
	{
		private readonly IMvxJsonConverter _jsonConverter;
		private readonly Dictionary<string, object> _settingsSet;
		private readonly string _xmlSettingsFileName;

        public Settings(string settingsFileName = null)
		{
            /* 
			 * Only when the settings filename is set, we try to read from the 
			 * filename that is given. Otherwise we don't save the settings.
			 * 
			 * Getting IoC instance in constructor, according to:
			 * https://github.com/MvvmCross/MvvmCross/issues/88
			 */
            _jsonConverter = Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
            // The JSON converter above is resolved from Mvx.IoCProvider, so it must already be
            // registered when the plugin loads.
            _settingsSet = new Dictionary<string, object>();
            // A null or empty name leaves _xmlSettingsFileName null, which makes SaveSettings a
            // no-op.
            if (string.IsNullOrEmpty(settingsFileName)) return;

			var userName = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			var rootStorageFolder = Path.Combine(userName, "Noise Partner");

			if (!Directory.Exists(rootStorageFolder))
			{
				Directory.CreateDirectory(rootStorageFolder);
			}

			// For example, a name of "prefs" gives a file called prefs.xml in a folder under the
			// user's Documents directory, and that folder is created if needed.
			_xmlSettingsFileName = Path.Combine(rootStorageFolder, string.Concat(settingsFileName, ".xml"));

			if (File.Exists(_xmlSettingsFileName))
			{
				// Any read or parse error is swallowed. A duplicate key in the file makes Add
				// throw partway through, so only the entries read before it are kept.
				try
				{
					if (Path.GetExtension(_xmlSettingsFileName) != "")
					{
						using (var fileStream = File.Open(_xmlSettingsFileName, FileMode.OpenOrCreate, FileAccess.Read))
						{
							if (fileStream.Length > 0)
							{
								var serializer = new XmlSerializer(typeof(List<Entry>));
								var settings = (List<Entry>)serializer.Deserialize(fileStream);
								foreach (var entry in settings)
									_settingsSet.Add(entry.Key, entry.Value);
							}
						}
					}
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Returns defaultValue when the key is absent; otherwise it parses the stored JSON string
		/// back into T.
		/// </summary>
		public T GetValue<T>(string key, T defaultValue = default(T), bool roaming = false)
		{
			if (_settingsSet.ContainsKey(key))
			{
				// A StringCollection is stored as a JSON array string and is parsed as such.
				if (typeof(T) == typeof(StringCollection))
				{
					var str = (string)_settingsSet[key];
					var sc = new StringCollection();
					// For example, a stored ["a","b"] gives a collection with two strings, and a
					// JSON null gives an empty collection.
					sc.AddRange(_jsonConverter.DeserializeObject<string[]>(str) ?? new string[0]);
					return (T)(object)sc;
				}
				return _jsonConverter.DeserializeObject<T>((_settingsSet[key]).ToString());
			}
			return defaultValue;
		}

		/// <summary>
		/// Returns false and skips the file write when the new JSON string equals the stored one;
		/// any new key or changed value triggers a full save.
		/// </summary>
		public bool AddOrUpdateValue<T>(string key, T value = default(T), bool roaming = false)
		{
			var jsonString = _jsonConverter.SerializeObject(value);
			if (_settingsSet.ContainsKey(key))
			{
				if (_settingsSet[key].Equals(jsonString)) return false;
				_settingsSet[key] = jsonString;
				SaveSettings();
				return true;
			}
			_settingsSet.Add(key, jsonString);
			SaveSettings();
			return true;
		}

		public bool DeleteValue(string key, bool roaming = false)
		{
			if (!_settingsSet.ContainsKey(key)) return false;

			_settingsSet.Remove(key);
			SaveSettings();
			return true;
		}

		public bool Contains(string key, bool roaming = false)
		{
			return _settingsSet.ContainsKey(key);
		}

		/// <summary>
		/// Always returns true, even when the store was already empty, and writes an empty list to
		/// the file.
		/// </summary>
		public bool ClearAllValues(bool roaming = false)
		{
			_settingsSet.Clear();
			SaveSettings();
			return true;
		}

		private void SaveSettings()
		{
			if (string.IsNullOrEmpty(_xmlSettingsFileName)) return;

			// FileMode.Create truncates the file, so the full dictionary is rewritten on every
			// change.
			using (var fileStream = File.Open(_xmlSettingsFileName, FileMode.Create, FileAccess.Write))
			using (var sw = new StreamWriter(fileStream, System.Text.Encoding.UTF8))
			{
				var serializer = new XmlSerializer(typeof(List<Entry>));
				var entries = new List<Entry>();
				foreach (var kvp in _settingsSet)
					entries.Add(new Entry(kvp.Key, kvp.Value));

				serializer.Serialize(sw, entries);
			}
		}
	}

	/// <summary>
	/// Uses public fields and a parameterless constructor so XmlSerializer can read and write it as
	/// a List&lt;Entry&gt;.
	/// </summary>
	public class Entry
	{
		public Entry() { }
		public Entry(string key, object value)
		{
			Key = key;
			Value = value;
		}

		public string Key;
		public object Value;
	}

}
