// Stand-in for BepInEx's BepInEx.Configuration (ConfigFile, ConfigEntry<T> and its base, ConfigDefinition,
// ConfigDescription, the acceptable-value classes): the .cfg file is read and written for real. Layout, as the
// project's migrations read it: `## ` description and `# ` type/default/acceptable lines directly above each
// `Key = Value`, a blank line after each entry, `[Section]` headers followed by a blank line, sections in ordinal
// order. Binding writes the entry with its default (or the value the file already holds), Save writes every
// entry and every unbound key read from the file, Reload re-reads the file into the bound entries (firing
// SettingChanged where a value changes). Values: bool, int, float, string and any enum. A range clamps numbers;
// a list only describes its values (callers check them). Host API: the indexer config[section, key] and
// entry.SetSerializedValue(text) set a value as the file would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are stored unchecked in this stub, while BepInEx's ConfigDefinition
        /// throws ArgumentNullException on a null section or key and ArgumentException on leading
        /// or trailing whitespace or on characters such as '=', '[', ']' or a line break in them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty one in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no bounds check here, while BepInEx's AcceptableValueRange throws
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() =>
            "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        /// <summary>
        /// This stub returns every value unchanged, while BepInEx's AcceptableValueList replaces a
        /// value that is not in the list with the first listed value.
        /// </summary>
        internal override object Clamp(object value) => value;
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigEntryBase.Write(v)));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public string GetSerializedValue() => Write(BoxedValue);

        // A text the type can't read leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        /// <summary>
        /// Strings are written as they are, while BepInEx escapes backslashes, quotes and line
        /// breaks in string values and unescapes them when reading. A string holding a newline
        /// therefore puts a line break into the file here, and Reload reads the part after it as a
        /// separate line.
        /// </summary>
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void WriteTo(StringBuilder text)
        {
            foreach (string line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(Write(DefaultValue)).Append('\n');
            // A Flags enum gets only the names line here, while BepInEx also writes a line saying
            // that several values can be combined with commas.
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.Describe()).Append('\n');
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Changed(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override Type SettingType => typeof(T);
        internal override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("BepInEx");

        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        bool _reloading;

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// A key that is not bound gives null in this stub, unlike BepInEx, whose indexer throws
        /// KeyNotFoundException. Bind and Reload use that null to tell bound keys from new ones.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Equals(new ConfigDefinition(section, key)));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (this[section, key] is ConfigEntryBase bound) return (ConfigEntry<T>)bound;
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.Remove(definition, out string text))
            {
                _reloading = true;
                try { entry.SetSerializedValue(text); }
                finally { _reloading = false; }
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = this[section, key] as ConfigEntry<T>;
            return entry != null;
        }

        // Keys the file holds for unbound entries are kept and written back on Save.
        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
            _reloading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split <= 0) continue;
                    string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
                    if (this[section, key] is ConfigEntryBase entry) entry.SetSerializedValue(value);
                    else _orphans[new ConfigDefinition(section, key)] = value;
                }
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    entry.WriteTo(text);
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (!_reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
