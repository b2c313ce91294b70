// Stand-in for the mod loader's library (BepInEx 5 API): the plugin attribute, the plugin base
// class, the settings file BepInEx/config/<GUID>.cfg under the current folder, and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console. BepInEx instead raises a log event that its registered
        /// listeners, such as the console and the log file, receive.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        // The value brought into the acceptable values; fallback where it has no place there.
        internal abstract object Clamp(object value, object fallback);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value, object fallback)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        /// <summary>
        /// An unlisted value falls back to the entry's default here, while BepInEx's list gives its
        /// first acceptable value.
        /// </summary>
        internal override object Clamp(object value, object fallback) => AcceptableValues.Any(v => v.Equals((T)value)) ? value : fallback;
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file) { _file = file; }
        internal override object Boxed => _value;

        /// <summary>Kept within the acceptable values; setting a new value saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                // Saves at once and raises no SettingChanged event. BepInEx raises that event and
                // saves only while SaveOnConfigSet is on, which it is by default.
                _file.Save();
            }
        }
        internal void Load(T v) { _value = Clamp(v); }
        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v, Default) : v;
    }

    public class ConfigFile
    {
        private readonly string _path;
        // Values read from the file.
        private readonly Dictionary<(string section, string key), string> _read = new Dictionary<(string section, string key), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value already in the file wins over the default; the file is then saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription ?? new ConfigDescription(""), Default = defaultValue };
            T value = defaultValue;
            string raw;
            // An unreadable value keeps the default.
            if (_read.TryGetValue((section, key), out raw))
            {
                try { value = Read<T>(raw); }
                catch (Exception) { }
            }
            entry.Load(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static T Read<T>(string raw)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), raw, true);
            return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
        }

        internal static string Write(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            // No header naming the plugin is written. BepInEx starts the file with the plugin's
            // name, version and GUID when it knows the owning plugin.
            var sb = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Default.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.Default)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append('\n');
                }
                // Values in the file that no entry has bound yet are kept.
                foreach (var kv in _read.Where(kv => kv.Key.section == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.key)))
                    sb.Append('\n').Append(kv.Key.key).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
