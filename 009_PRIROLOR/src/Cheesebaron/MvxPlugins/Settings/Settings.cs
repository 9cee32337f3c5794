/*
 * Keeps settings as a dictionary from each key to the JSON text of its value. When a file name is
 * given, the dictionary is mirrored into an XML file in a fixed folder under My Documents, which
 * is created if missing. The constructor reads that file once. AddOrUpdateValue, DeleteValue and
 * ClearAllValues change memory first and then rewrite the whole file through SaveSettings, while
 * GetValue and Contains only read memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Cheesebaron.MvxPlugins.Settings
{
    public class Settings : ISettings
    {
        private readonly Dictionary<string, object> _settingsSet;
        /// <summary>
        /// Full path of the XML file; it stays null when no file name is given, and then
        /// SaveSettings writes nothing.
        /// </summary>
        private readonly string _xmlSettingsFileName;

        public Settings( string settingsFileName = null)
        {
            // With no file name the settings are kept in memory only and not saved.
            _settingsSet = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(settingsFileName))
                return;

            var docPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            string dataFolder = Path.Combine(docPath, "Building Acoustics Partner");
            if (!Directory.Exists(dataFolder))
                Directory.CreateDirectory(dataFolder);
            

            _xmlSettingsFileName = Path.Combine(dataFolder, settingsFileName + ".xml");

            if (File.Exists(_xmlSettingsFileName))
            {
                try
                {
                    using (var fileStream = File.Open(_xmlSettingsFileName, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        // An existing but empty file counts as no settings. A file with a repeated
                        // key makes Add throw, and the catch below keeps the entries read before
                        // that key.
                        if (fileStream.Length > 0)
                        {
                            var xmlFormat = new XmlSerializer(typeof(List<Entry>));
                            List<Entry> list = (List<Entry>)xmlFormat.Deserialize(fileStream);
                            foreach (var entry in list)
                                _settingsSet.Add(entry.Key, entry.Value);
                        }
                    }
                }
                catch
                {
                    // silently ignore corrupt settings file
                }
            }
        }

        public T GetValue<T>(string key, T defaultValue = default(T), bool roaming = false)
        {
            if (!_settingsSet.ContainsKey(key)) return defaultValue;

            // Special-case: StringCollection is read back from its JSON string array
            if (typeof(T) == typeof(StringCollection))
            {
                // The stored value is the JSON of a string array, such as ["a","b"], and is parsed
                // as such.
                var rawStr = (string)_settingsSet[key];
                // A stored JSON null deserializes to a null array, which is replaced by an empty
                // one so AddRange never gets null.
                var parts = JsonConvert.DeserializeObject<string[]>(rawStr) ?? new string[0];

                var collection = new StringCollection();
                collection.AddRange(parts);
                return (T)(object)collection;
            }

            // Default: deserialize from stored JSON
            string serialized = _settingsSet[key].ToString();
            // For example, AddOrUpdateValue("n", 5) stores the text 5, which
            // DeserializeObject<int> turns back into 5.
            return JsonConvert.DeserializeObject<T>(serialized);
        }
        public bool AddOrUpdateValue<T>(string key, T value = default(T), bool roaming = false)
        {
            string serialized = JsonConvert.SerializeObject(value);

            // Nothing is written and false is returned when the new JSON text equals the stored
            // text. Writing 5 twice saves once and then returns false. A new key or a changed
            // value is stored, the file is rewritten, and true is returned.
            if (!_settingsSet.ContainsKey(key))
            {
                _settingsSet.Add(key, serialized);
            }
            else if (_settingsSet[key].Equals(serialized)) return false;
            _settingsSet[key] = serialized;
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

        public bool ClearAllValues(bool roaming = false)
        {
            // Always rewrites the file and returns true, even when nothing was stored.
            _settingsSet.Clear();
            SaveSettings();
            return true;
        }

        private void SaveSettings()
        {
            if (string.IsNullOrEmpty(_xmlSettingsFileName)) return;

            // FileMode.Create truncates the file, so each save writes the full set. Errors from
            // opening or writing are not caught here; they reach the caller after the dictionary
            // has already changed.
            using (var fileStream = File.Open(_xmlSettingsFileName, FileMode.Create, FileAccess.Write))
            {
                using (var sw = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    var xmlFormater = new XmlSerializer(typeof(List<Entry>));
                    var settingsList = new List<Entry>();
                    foreach (var kv in _settingsSet)
                        settingsList.Add(new Entry(kv.Key, kv.Value));
                    xmlFormater.Serialize(sw, settingsList);
                }
            }
        }
    }

    /// <summary>
    /// One key and value pair in the XML file; XmlSerializer needs the public fields and the
    /// parameterless constructor to read entries back.
    /// </summary>
    public class Entry
    {
        public string Key;
        public object Value;

        public Entry()
        {
        }

        public Entry(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }
}
