// Stand-in for BepInEx's config files: reads "<section> / key = value" files, Bind takes the
// file's value when present, and Save writes every bound entry with its description and keeps the
// file's entries this instance did not bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            // Every set saves when SaveOnConfigSet is on, even when the value is unchanged, and
            // there is no SettingChanged event; BepInEx returns early on an equal value and raises
            // SettingChanged otherwise.
            set { _value = value; if (File.SaveOnConfigSet) File.Save(); }
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }

        internal override void SetSerialized(string text)
        {
            try { _value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read(_fileValues);
            if (saveOnInit) Save();
        }

        private void Read(Dictionary<(string, string), string> into)
        {
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) into[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.BoxedValue = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text)) entry.SetSerialized(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var kept = new Dictionary<(string, string), string>();
            Read(kept);
            foreach (var e in _entries) kept.Remove((e.Section, e.Key));
            var sections = _entries.Select(e => e.Section).Concat(kept.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    foreach (string line in (e.Description ?? "").Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.BoxedValue?.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultValue).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
                }
                foreach (var k in kept.Where(k => k.Key.Item1 == section).OrderBy(k => k.Key.Item2, StringComparer.Ordinal))
                    sb.Append(k.Key.Item2).Append(" = ").Append(k.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
