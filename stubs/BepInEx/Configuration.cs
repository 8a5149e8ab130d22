// Replacement for BepInEx.Configuration: a config file whose Bind returns live entries, saved as plain "key = value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// The section and key go unchecked here, whereas BepInEx throws when they contain
        /// characters such as '=', '[' or ']'.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them as Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Here the minimum may exceed the maximum, whereas BepInEx throws an ArgumentException
        /// unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) { T v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal string Serialized() { return BoxedValue?.ToString() ?? ""; }
        /// <summary>
        /// A value that fails to convert is skipped silently here. BepInEx also keeps the current
        /// value in that case, but it logs a warning.
        /// </summary>
        internal void Parse(string text)
        {
            try
            {
                if (SettingType == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Deserialize(text);
                else if (SettingType.IsEnum) BoxedValue = Enum.Parse(SettingType, text);
                else BoxedValue = Convert.ChangeType(text, SettingType, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return value; }
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.SaveIfAuto();
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        /// <summary>
        /// Here saveOnInit only sets SaveOnConfigSet, and nothing is written at construction. In
        /// BepInEx, saveOnInit writes a new file when none exists, and SaveOnConfigSet starts out
        /// true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = saveOnInit;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("=") && !line.StartsWith("#"))
                    {
                        int i = line.IndexOf('=');
                        stored[section + "." + line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                }
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) { return Bind(new ConfigDefinition(section, key), defaultValue, configDescription); }
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(definition.ToString(), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition.ToString()] = entry;
            if (stored.TryGetValue(definition.ToString(), out string text)) entry.Parse(text);
            SaveIfAuto();
            return entry;
        }

        internal void SaveIfAuto() { if (SaveOnConfigSet) Save(); }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group) lines.Add(e.Definition.Key + " = " + e.Serialized());
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public static KeyboardShortcut Empty { get { return new KeyboardShortcut(KeyCode.None); } }
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey); }
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey); }
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0])); }
        /// <summary>
        /// A name that isn't a KeyCode throws here, whereas BepInEx logs an error and returns
        /// Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+').Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim())).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
