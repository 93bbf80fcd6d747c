// Stand-in for BepInEx: the plugin base class and attributes, the loaded plugins, the config file and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }
    public abstract class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
    public sealed class PluginInfo { public BaseUnityPlugin Instance; }
    public static class Paths { public static string ConfigPath; }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        private void Log(string level, object data) { UnityEngine.Debug.Log("[" + level.PadRight(7) + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigDefinition {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
    public sealed class ConfigDescription {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) { ConfigFile = file; Definition = definition; Description = description; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() { return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Sets the value from its text, as the config file and a configuration manager give it.
        /// Text that does not parse leaves the value as it is.
        /// </summary>
        public void SetSerializedValue(string text) {
            // Here only a FormatException is caught, and it is swallowed without a word; BepInEx
            // converts through its TOML type converter and logs a warning for any value it cannot
            // parse.
            try { BoxedValue = Convert.ChangeType(text.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture); } catch (FormatException) { }
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T value;
        public event EventHandler SettingChanged;
        public ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, description) { value = defaultValue; }
        /// <summary>
        /// A new value is held to the acceptable range; a change saves the file and raises
        /// SettingChanged.
        /// </summary>
        public T Value {
            get { return value; }
            set {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value; ConfigFile.Save(); SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }
    /// <summary>
    /// An ini-like file: "[Section]" lines, then "Key = value" lines; "#" starts a comment.
    /// </summary>
    public sealed class ConfigFile {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string path) {
            this.path = path; string section = "";
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1);
            }
        }
        /// <summary>
        /// In this stub, a section and key that were never bound give null; BepInEx's indexer
        /// throws KeyNotFoundException instead.
        /// </summary>
        public ConfigEntryBase this[string section, string key] { get { return entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key); } }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        /// <summary>
        /// In this stub, binding the same section and key a second time adds a second entry;
        /// BepInEx returns the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            string text;
            if (stored.TryGetValue(section + "." + key, out text)) entry.SetSerializedValue(text);
            entries.Add(entry); Save(); return entry;
        }
        internal void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path)) {
                foreach (var section in entries.GroupBy(e => e.Definition.Section)) {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (ConfigEntryBase entry in section) {
                        writer.WriteLine(); writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
