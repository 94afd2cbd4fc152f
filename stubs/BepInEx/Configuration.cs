// Plain stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, descriptions), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            Definition = definition; Description = description; DefaultValue = defaultValue;
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description, defaultValue)
        {
            _value = defaultValue;
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                // Only this entry's own event fires, and nothing is saved; in BepInEx the
                // ConfigFile also raises its SettingChanged event and saves the file when
                // SaveOnConfigSet is on.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>
        /// The path and saveOnInit are only stored, and no file is ever read or written; BepInEx
        /// loads the .cfg file when it is created and writes bound entries to it.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit) { ConfigFilePath = path; }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(definition, defaultValue, description);
            _entries[definition] = entry;
            return entry;
        }
    }
}
