// Stand-in for the loader's settings file: Bind reads the value already in the .cfg, Save writes every
// entry as [Section] / Key = Value, and every value change (BoxedValue too) raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Unlike BepInEx, whose ConfigDefinition throws for a section or key holding characters
        /// such as '=', '[' or a line break, this stub accepts any strings.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string Text => ConfigFile.ToText(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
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
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// This stub binds any type T and never saves. BepInEx throws for a type its TOML converter
        /// cannot handle and, while SaveOnConfigSet is on as it is by default, saves the file after
        /// binding.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out string text))
            {
                _orphans.Remove(def);
                // A value that does not parse keeps the default, as the loader does.
                try { entry.Value = (T)FromText(text, typeof(T)); } catch (Exception) { }
            }
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    foreach (string d in (e.Description ?? "").Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // Here a change only raises the event; BepInEx also saves the whole file on each
            // change while SaveOnConfigSet is on, which is its default.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal static string ToText(object value)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch (value)
            {
                case float f: return f.ToString("R", ci);
                case bool b: return b ? "true" : "false";
                case Vector3 v: return string.Join(", ", v.x.ToString("R", ci), v.y.ToString("R", ci), v.z.ToString("R", ci));
                case Color c: return string.Join(", ", c.r.ToString("R", ci), c.g.ToString("R", ci), c.b.ToString("R", ci), c.a.ToString("R", ci));
                case IFormattable f: return f.ToString(null, ci);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object FromText(string text, Type type)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3) || type == typeof(Color))
            {
                float[] f = text.Split(',').Select(s => float.Parse(s.Trim(), ci)).ToArray();
                if (type == typeof(Vector3)) return new Vector3(f[0], f[1], f[2]);
                return new Color(f[0], f[1], f[2], f[3]);
            }
            return Convert.ChangeType(text, type, ci);
        }
    }
}
