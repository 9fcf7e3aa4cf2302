// Stand-in for BepInEx 5, the host that loads the plug-in: the plug-in attribute and base class, Paths, the
// Chainloader, a ConfigFile that really reads and writes its .cfg, and log sources that print to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] class of the assembly to the manager object, as BepInEx does at start.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                new ManualLogSource("BepInEx").LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                plugins.Add((BaseUnityPlugin)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(ManagerObject, null));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The acceptableValues argument is dropped in this stub, so no value is ever clamped or
        /// range-checked, unlike BepInEx, which keeps it and clamps values set through an entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public object[] Tags { get; }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue()
        {
            return BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSerializedValue(string value)
        {
            // Only FormatException is caught in this stub, so a value that Convert.ChangeType
            // rejects in another way throws, unlike BepInEx, which logs any failed parse and keeps
            // the old value.
            try { BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition.Key + "\" could not be parsed and will be ignored: " + value); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description) { value = defaultValue; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigEntryBase> Values { get { return entries; } }
        public event EventHandler SettingChanged;

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, unlike BepInEx,
        /// which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            string stored;
            if (orphans.TryGetValue(section + "\n" + key, out stored)) { orphans.Remove(section + "\n" + key); entry.SetSerializedValue(stored); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 1) continue;
                string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                ConfigEntryBase entry = entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else orphans[section + "\n" + key] = value;
            }
        }

        /// <summary>
        /// Each entry is written with only its description line in this stub, unlike BepInEx, which
        /// also writes the setting's type and default value as comments.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            SortedDictionary<string, List<string>> sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in entries)
                Add(sections, entry.Definition.Section, "## " + entry.Description.Description + "\n" + entry.Definition.Key + " = " + entry.GetSerializedValue());
            foreach (KeyValuePair<string, string> orphan in orphans)
            {
                string[] parts = orphan.Key.Split('\n');
                Add(sections, parts[0], parts[1] + " = " + orphan.Value);
            }
            foreach (KeyValuePair<string, List<string>> section in sections)
                text.Append("[" + section.Key + "]\n\n" + string.Join("\n\n", section.Value) + "\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static void Add(SortedDictionary<string, List<string>> sections, string section, string text)
        {
            List<string> list;
            if (!sections.TryGetValue(section, out list)) sections.Add(section, list = new List<string>());
            list.Add(text);
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
            // Handlers get EventArgs.Empty in this stub, unlike BepInEx, which passes the changed
            // entry in SettingChangedEventArgs.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
