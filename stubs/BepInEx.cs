// Stand-in for the BepInEx plugin loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging): plugins, their config files and logs, and the chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = minimumVersion; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        void Log(string level, object data) => System.Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin assembly in the folder and adds each plugin to one manager object.</summary>
        public static void Start(string pluginsPath)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            // Plugins are added in file-path order and their BepInDependency attributes are never
            // read in this stub, unlike BepInEx, which orders plugins by their dependencies and
            // skips any whose dependency is missing or too old.
            foreach (var file in Directory.GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
                foreach (var type in Assembly.LoadFrom(file).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin)))
                        ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check here that the minimum lies below the maximum, unlike BepInEx, which throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            ((T)value).CompareTo(MinValue) < 0 ? MinValue : ((T)value).CompareTo(MaxValue) > 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;
        public T Value
        {
            get => value;
            set
            {
                var range = Description.AcceptableValues;
                this.value = range == null ? value : (T)range.Clamp(value);
                File.Save();
            }
        }
        public override object BoxedValue => value;
    }

    /// <summary>A plugin's settings file: values are read from it when it holds their key, and it is written with sections, descriptions, defaults and ranges.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            string section = "";
            if (System.IO.File.Exists(path))
                foreach (var raw in System.IO.File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                        stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, so Save writes it
            // twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, DefaultValue = defaultValue, Description = description };
            entries.Add(entry);
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
            {
                stored.Remove((section, key));
                try { value = (T)Read(text, typeof(T)); } catch (FormatException) { }
            }
            entry.Value = value;
            return entry;
        }

        internal static string Write(object value) => value is KeyboardShortcut shortcut ? shortcut.Serialize() : Convert.ToString(value, CultureInfo.InvariantCulture);
        static object Read(string text, Type type) => type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            var sections = entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                writer.WriteLine($"[{section}]");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine("# Setting type: " + entry.DefaultValue.GetType().Name);
                    writer.WriteLine("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine($"{entry.Key} = {Write(entry.BoxedValue)}");
                }
                foreach (var orphan in stored.Where(s => s.Key.Item1 == section)) writer.WriteLine($"\n{orphan.Key.Item2} = {orphan.Value}");
                writer.WriteLine();
            }
        }
    }

    /// <summary>A main key and the modifiers held with it, written as "Key + Modifier".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);
        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws FormatException, which Bind catches so the default stays;
            // BepInEx instead logs an error and returns an empty shortcut.
            var parsed = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k =>
                Enum.TryParse(k, out KeyCode key) ? key : throw new FormatException("Unknown key: " + k)).ToArray();
            return parsed.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }
}
