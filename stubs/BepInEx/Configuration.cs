// Stand-in for BepInEx.Configuration: a plug-in's settings file (<GUID>.cfg) with [Section], ## description and Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Text => Format(BoxedValue);

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // This stub saves on every set and raises no SettingChanged event, while BepInEx
                // raises that event and saves only while SaveOnConfigSet is true.
                _file.Save();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The entry's value comes from the file when it holds the key, else the default; the file is written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = Parse<T>(text);
                }
                catch (FormatException)
                {
                    value = defaultValue;
                }
                catch (OverflowException)
                {
                    value = defaultValue;
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value)
            {
                Section = section, Key = key, Description = description, DefaultValue = defaultValue,
            };
            // A key bound twice gets a second entry in this stub, while BepInEx returns the entry
            // already bound for that section and key.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            if (typeof(T) == typeof(bool)) return (T)(object)bool.Parse(text);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            List<ConfigEntryBase> sorted = new List<ConfigEntryBase>(_entries);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            foreach (ConfigEntryBase entry in sorted)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                text.Append("## ").Append(entry.Description).Append('\n');
                text.Append("# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue)).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Keys that were read from the file but never bound are dropped when this stub saves,
            // while BepInEx writes them back as orphaned entries.
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
