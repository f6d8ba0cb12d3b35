// Stands in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in base, .cfg settings, log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, and nothing checks or orders dependencies, whereas the
        /// BepInEx chainloader loads a hard dependency first or refuses the plug-in.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        // By (section, key): the value's text, its description, its bound entry.
        readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>(), notes = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Takes the file's value when it parses, then writes the whole file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out object bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            try { if (values.TryGetValue(id, out string text)) entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
            entries[id] = entry;
            notes[id] = configDescription?.Description;
            values[id] = entry.Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each setting gets only a "## description" line here; BepInEx also writes the
            // setting's type, default value and acceptable range as comment lines.
            File.WriteAllText(path, string.Concat(values.Keys.GroupBy(k => k.Item1).Select(g => "[" + g.Key + "]\n\n" +
                string.Concat(g.Select(k => (notes.TryGetValue(k, out string note) && note != null ? "## " + note + "\n" : "") + k.Item2 + " = " + values[k] + "\n\n")))));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        T current;
        readonly AcceptableValueBase range;
        internal ConfigEntry(ConfigDescription description, T defaultValue) { range = description?.AcceptableValues; Value = defaultValue; }
        /// <summary>
        /// Setting Value here only clamps it, whereas BepInEx also raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get => current; set => current = range == null ? value : (T)range.Clamp(value); }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes to the console only, whereas BepInEx passes log events to its listeners, such as
        /// the log file.
        /// </summary>
        void Log(string level, object data) => Console.Out.WriteLine("[" + level + ": " + source + "] " + data);
    }
}
