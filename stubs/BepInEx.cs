// Stand-in for BepInEx, the game's plugin loader: plugin attributes, the chainloader's plugin table
// and loading, the config file (read when an entry is bound, written on Save), and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumVersion = "0.0.0")
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumVersion = new System.Version(MinimumVersion);
        }

        public string DependencyGUID { get; }
        public System.Version MinimumVersion { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Points under the system temp folder and can be set, unlike BepInEx, where it is the
        /// config folder under the BepInEx root beside the game and has a private setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails on the next line with a
            // NullReferenceException, unlike BepInEx, which throws InvalidOperationException
            // naming the type.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            // Passes saveOnInit as true, so a missing file is written at once; BepInEx passes
            // false here.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads one plugin type as the chainloader does: its entry first, then the component on its own object.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            // Only the dependency's GUID is checked and a missing one throws, while the BepInEx
            // chainloader also rejects a dependency older than MinimumVersion and logs and skips
            // the plugin.
            var missing = pluginType.GetCustomAttributes<BepInDependency>().Where(d => !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException(metadata.Name + " is missing " + string.Join(", ", missing.Select(d => d.DependencyGUID)));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            var host = new GameObject(metadata.Name);
            return (BaseUnityPlugin)host.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        /// <summary>Every line any source writes, as the console shows it.</summary>
        public static event Action<string> Written;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Written?.Invoke("[" + level + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Accepts any section and key, unlike BepInEx, which throws on characters such as '=' or a
        /// line break in them.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Has no check that minValue is below maxValue, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// Throws on text that does not parse, unlike BepInEx, which logs a warning and keeps the
        /// value; here only ConfigFile.Load catches it, silently.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // A change only triggers a save: there is no SettingChanged event on the entry or
                // the file, which BepInEx raises here.
                ConfigFile.OnSet();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T candidate) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(candidate) : candidate;
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[id] = entry;
            if (read.TryGetValue(id, out string text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again and sets every bound entry to the value it holds.</summary>
        public void Reload()
        {
            ReadFile();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var pair in entries)
                    if (read.TryGetValue(pair.Key, out string text)) Load(pair.Value, text);
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save() => SaveAs(ConfigFilePath, null);

        /// <summary>Writes every bound entry to a file, with the given values, by "Section.Key", in place of the entries' own.</summary>
        public void SaveAs(string path, IReadOnlyDictionary<string, object> values)
        {
            var text = new StringBuilder();
            if (owner != null) text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            // Values read from the file under keys never bound are not written back, so a save
            // drops them, unlike BepInEx, which keeps such orphaned entries.
            foreach (var section in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var entry in section)
                {
                    if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    string value = values != null && values.TryGetValue(entry.Definition.ToString(), out object given)
                        ? TomlTypeConverter.ConvertToString(given, entry.SettingType) : entry.GetSerializedValue();
                    text.Append(entry.Definition.Key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        internal void OnSet()
        {
            if (SaveOnConfigSet) Save();
        }

        void ReadFile()
        {
            read.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split > 0) read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        static void Load(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception) { }
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return System.Text.RegularExpressions.Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var other => other });
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = default;
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw, unlike BepInEx, which logs an error and
            // returns Empty.
            var parts = text.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return parts.Length == 0 || parts[0] == KeyCode.None ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();
    }
}
