// Stand-in for the BepInEx plugin loader: the plugin attribute, the plugin base class with its config
// file and logger, and the loading of plugin classes onto a game object. Written from what the mods, the
// host example and the tests call; not the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Where the plugins' .cfg files live: the working folder unless a host sets another.</summary>
        public static string ConfigPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// BepInEx adds every plugin to one shared manager object and orders the plugins by their
    /// declared dependencies; this stub gives each plugin its own object and keeps the order of the
    /// assemblies.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assemblies, in order, to a game object of its own.</summary>
        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies) => assemblies
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t))
            .Select(t => (BaseUnityPlugin)new GameObject(t.GetCustomAttribute<BepInPlugin>().Name).AddComponent(t))
            .ToList();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>Numbers culture-invariant, enums by name.</summary>
        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        internal void Read(string text) => BoxedValue = DefaultValue is Enum
            ? Enum.Parse(DefaultValue.GetType(), text, true)
            : Convert.ChangeType(text, DefaultValue.GetType(), System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, description, defaultValue) => Value = defaultValue;

        /// <summary>
        /// Setting Value here raises no SettingChanged event and does not save the file, unlike
        /// BepInEx.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines, each with its description and default in
    /// comments above it.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                stored = ReadFile();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry takes the value stored in the file under its section and key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                entry.Read(text);
            }
            // Binding a section and key a second time adds a second entry in this stub; BepInEx
            // returns the entry that is already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the same entries.</summary>
        public void Reload()
        {
            stored = ReadFile();
            foreach (ConfigEntryBase entry in entries)
            {
                if (stored.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.Read(text);
                }
            }
        }

        public void Save()
        {
            // Only bound entries are written, so values in the file whose keys were never bound
            // are dropped; BepInEx keeps such orphaned entries when it saves.
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line != "" && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            return values;
        }
    }
}
