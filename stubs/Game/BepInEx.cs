// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging):
// plug-in attributes and base class, the plug-in list, the config folder, config files with
// their entries, and the log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only three levels, counted from zero; BepInEx's LogLevel is a flags enum that
    /// also has Fatal, Message, Debug and others, and ManualLogSource offers a method for each.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    /// <summary>Every message of every source, in order, as "[Level  :Source] message".</summary>
    public static class Logger
    {
        public static readonly List<string> Messages = new List<string>();
        public static event Action<string> MessageLogged;
        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level,-7}:{source}] {data}";
            Messages.Add(line);
            MessageLogged?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Logger.Write(LogLevel.Info, SourceName, data);
        public void LogWarning(object data) => Logger.Write(LogLevel.Warning, SourceName, data);
        public void LogError(object data) => Logger.Write(LogLevel.Error, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them on the description's Tags
        /// property for other mods to read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal string Serialized => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigFile File;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var accepted = Accept(value);
                if (Equals(this.value, accepted)) return;
                this.value = accepted;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(T loaded) => value = Accept(loaded);
        private T Accept(T candidate) => Description?.AcceptableValues is { } range ? (T)range.Clamp(candidate) : candidate;
    }

    /// <summary>
    /// An ini-like file of "[Section]" and "Key = Value" lines: Bind reads a written value or
    /// takes the default, and every bind or change writes the file again.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            var section = "";
            foreach (var line in System.IO.File.ReadAllLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split && split > 0)
                    written[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Definition.Section == section && entry.Definition.Key == key) is { } bound)
                return bound;
            var created = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = configDescription, File = this };
            var value = defaultValue;
            if (written.TryGetValue((section, key), out var text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            created.Load(value);
            entries.Add(created);
            Save();
            return created;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(entry => entry.Definition.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    // Each entry gets only its description line here; BepInEx's writer also adds
                    // lines for the setting's type, its default value and any acceptable values.
                    lines.Add("## " + entry.Description?.Description);
                    lines.Add(entry.Definition.Key + " = " + entry.Serialized);
                }
                lines.Add("");
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The flags are ignored in this stub, whereas BepInEx keeps them and lets the loader
        /// refuse a plug-in whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) => this.DependencyGUID = DependencyGUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Anyone can set this in the stub, so the host can choose the folder before any plug-in is
        /// built; in BepInEx only the loader sets it.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    /// <summary>Each plug-in gets a log source of its name and the config file ConfigPath/GUID.cfg.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
