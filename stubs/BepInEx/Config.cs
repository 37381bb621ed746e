// Stand-in for the mod loader's configuration: a ConfigFile binds typed entries to a real .cfg
// file (sections, "Key = Value" lines, comments), saves it and reloads it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps typed settings keyed by section and key, and reads and writes them as a .cfg text
    /// file. Reload parses "Key = Value" lines under [Section] headers. Values go to entries
    /// already bound, and lines with no bound entry are kept as orphans until a later Bind claims
    /// them. Setting an entry's value clamps it with its acceptable values and raises change
    /// events, and the file is saved then unless a reload or an orphan is being applied. Save
    /// writes each section in ordinal order, with descriptions for bound entries and the raw text
    /// for orphans. TomlTypeConverter turns values to and from that text, and KeyboardShortcut
    /// stores key combinations as values.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // This stub does not check that the acceptable values fit the setting type, whereas
            // BepInEx's ConfigEntryBase throws ArgumentException when the setting type is not
            // assignable from the acceptable values' ValueType.
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Debug.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StringBuilder writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.AppendLine("# Setting type: " + SettingType.Name);
            writer.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (m_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_entries[configDefinition] = entry;
            if (m_orphans.TryGetValue(configDefinition, out string serialized))
            {
                m_reloading = true;
                entry.SetSerializedValue(serialized);
                m_reloading = false;
                m_orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(definition, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public void Reload()
        {
            m_reloading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (m_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else m_orphans[definition] = value;
                }
            }
            finally { m_reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                sb.AppendLine();
            }
            var all = m_entries.Keys.Concat(m_orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in all)
            {
                sb.AppendLine($"[{group.Key}]");
                sb.AppendLine();
                foreach (ConfigDefinition definition in group)
                {
                    if (m_entries.TryGetValue(definition, out var entry))
                    {
                        entry.WriteDescription(sb);
                        sb.AppendLine($"{definition.Key} = {entry.GetSerializedValue()}");
                    }
                    else sb.AppendLine($"{definition.Key} = {m_orphans[definition]}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !m_reloading) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => m_entries[key]; set => throw new InvalidOperationException("Use Bind"); }
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => m_entries.Keys;
        public ICollection<ConfigEntryBase> Values => m_entries.Values;
        public int Count => m_entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => m_entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => m_entries.Remove(key);
        public void Clear() => m_entries.Clear();
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => throw new InvalidOperationException("Use Bind");
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_entries.Contains(item);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int index) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_entries).CopyTo(array, index);
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_entries.Remove(item.Key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Converts setting values to and from their text in the .cfg file.</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case KeyboardShortcut k: return k.Serialize();
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A main key with held modifier keys, as a setting value.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => k)).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey => m_keys == null || m_keys.Length == 0 ? KeyCode.None : m_keys[0];
        public IEnumerable<KeyCode> Modifiers => (m_keys ?? Array.Empty<KeyCode>()).Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersOnly();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersOnly();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersOnly();

        private bool ModifiersOnly()
        {
            var mods = Modifiers.ToList();
            KeyCode main = MainKey;
            return mods.All(Input.GetKey) && ModifierKeys.Where(k => !mods.Contains(k) && k != main).All(k => !Input.GetKey(k));
        }

        private static readonly KeyCode[] ModifierKeys =
            { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", m_keys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", m_keys.Select(k => k.ToString()));
        public bool Equals(KeyboardShortcut other) => (m_keys ?? Array.Empty<KeyCode>()).SequenceEqual(other.m_keys ?? Array.Empty<KeyCode>());
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
