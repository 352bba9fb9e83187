// Stand-in for BepInEx.Configuration: a config file of sections and keys that binds typed entries, reads the
// values saved earlier, writes every change back and fires SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToText(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = Convert.FromText(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => m_value = defaultValue;

        public T Value
        {
            get => m_value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_saved = new Dictionary<(string, string), string>();

        /// <summary>
        /// saveOnInit is ignored here, whereas in BepInEx true writes the file as soon as it is
        /// created.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int at = line.IndexOf('=');
                    m_saved[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that are already bound adds a second entry here, whereas
            // BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_saved.TryGetValue((section, key), out string text))
            {
                try { entry.SetSerializedValue(text); } catch (FormatException) { }
            }
            return entry;
        }

        /// <summary>The entry bound under this section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key]
            => m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public IEnumerable<ConfigEntryBase> Entries => m_entries;

        /// <summary>
        /// Only section headers and key = value lines are written here, whereas BepInEx also writes
        /// each entry's description, type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group) lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => (int)MainKey;

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    internal static class Convert
    {
        internal static string ToText(object value) => value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            null => "",
            _ => value.ToString(),
        };

        /// <summary>
        /// Only string, int, float, bool and KeyboardShortcut can be read here, whereas BepInEx's
        /// converter also reads enums and other number types.
        /// </summary>
        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new FormatException("No conversion for " + type.Name);
        }
    }
}
