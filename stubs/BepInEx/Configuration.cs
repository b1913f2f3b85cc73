// Stand-in for the plug-in loader's config files (BepInEx.Configuration): one ini-like .cfg per plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file: [Section] headers, then "Key = value" lines, each under its description as
    /// "## " comment lines. Read when made; written on every Bind and every change of a value.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        // Values read from the file, by section and key, kept so that keys not bound this run
        // are written back.
        readonly Dictionary<string, Dictionary<string, string>> _read = new Dictionary<string, Dictionary<string, string>>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var old in _entries)
                if (old.Section == section && old.Key == key) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var text))
            {
                // A stored value that fails to parse is dropped silently and the default kept;
                // BepInEx also keeps the default but logs a warning naming the setting.
                try { e.SetSerialized(text); } catch (Exception) { }
                keys.Remove(key);
            }
            _entries.Add(e);
            Save();
            return e;
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                if (!_read.TryGetValue(section, out var keys)) _read[section] = keys = new Dictionary<string, string>();
                keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in _read.Keys) if (_read[s].Count > 0 && !sections.Contains(s)) sections.Add(s);
            sections.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder();
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n");
                foreach (var e in _entries)
                {
                    if (e.Section != s) continue;
                    sb.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (var d in e.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                    // Only the description lines come before the key here; BepInEx also writes "#
                    // Setting type:" and "# Default value:" comment lines above each setting.
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerialized()).Append('\n');
                }
                if (_read.TryGetValue(s, out var keys))
                    foreach (var kv in keys) sb.Append('\n').Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>One bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract string GetSerialized();
        internal abstract void SetSerialized(string text);
    }

    /// <summary>One bound setting; setting Value writes the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public T DefaultValue { get; }

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        internal override string GetSerialized()
        {
            object v = _value;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        internal override void SetSerialized(string text)
        {
            if (typeof(T).IsEnum) _value = (T)Enum.Parse(typeof(T), text, true);
            else _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
