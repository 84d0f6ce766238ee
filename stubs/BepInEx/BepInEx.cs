// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the config file,
// the log, and the chainloader step that creates the plug-ins. Only what the mod and the start use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    namespace Bootstrap
    {
        /// <summary>
        /// Plug-ins here come only from the one assembly passed in, with no scan of the plugins
        /// folder, no dependency ordering and no plug-in info kept, unlike the BepInEx chainloader.
        /// </summary>
        public static class Chainloader
        {
            // Adds each [BepInPlugin] type of the assembly to one manager object kept across scene
            // loads; the engine runs each plug-in's Awake as it is added.
            public static GameObject LoadPlugins(Assembly assembly)
            {
                GameObject manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                foreach (Type type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                        manager.AddComponent(type);
                return manager;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub accepts any pair; BepInEx throws an ArgumentException when the minimum is not
        /// below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // Each set clamps and saves the file here even when the value is unchanged, and no
            // SettingChanged event is raised; BepInEx returns early on an equal value and raises
            // that event, saving only when SaveOnConfigSet is on.
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        internal void Load(string text)
        {
            try { _value = Clamp((T)TomlText.Parse(text, typeof(T))); }
            catch (Exception) { _value = Clamp(DefaultValue); }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public override string GetSerializedValue() => TomlText.Format(_value);
    }

    internal static class TomlText
    {
        public static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    // BepInEx/config/<GUID>.cfg: "[Section]", "## description", "Key = value". Read when the file is
    // opened, written whenever an entry is bound or set; values of unbound keys are kept.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly bool _saveOnInit;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saveOnInit = saveOnInit;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase existing in _entries)
                if (existing.Section == section && existing.Key == key)
                    return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue(section + "\n" + key, out string text))
                entry.Load(text);
            _entries.Add(entry);
            if (_saveOnInit) Save();
            return entry;
        }

        /// <summary>
        /// Only the "## description" line is written above each key; BepInEx also writes a header
        /// naming the plug-in and comment lines with each setting's type, default value and
        /// acceptable range.
        /// </summary>
        public void Save()
        {
            foreach (ConfigEntryBase e in _entries)
                _stored[e.Section + "\n" + e.Key] = e.GetSerializedValue();
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in _stored)
            {
                string[] parts = kv.Key.Split('\n');
                if (!sections.TryGetValue(parts[0], out List<string> lines)) sections[parts[0]] = lines = new List<string>();
                ConfigEntryBase e = _entries.Find(x => x.Section == parts[0] && x.Key == parts[1]);
                if (e != null && e.Description.Description.Length > 0) lines.Add("## " + e.Description.Description);
                lines.Add(parts[1] + " = " + kv.Value);
                lines.Add("");
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> s in sections)
            {
                sb.Append('[').Append(s.Key).Append("]\n\n");
                foreach (string line in s.Value) sb.Append(line).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    // Each line to standard output and to BepInEx/LogOutput.log, as "[Info   : Source] text".
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();
        private static bool s_started;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            string line = string.Format("[{0,-7}: {1}] {2}", level, SourceName, data);
            lock (s_lock)
            {
                System.Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                // A new log each run, as the loader starts one.
                if (!s_started) File.WriteAllText(path, "");
                s_started = true;
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}
