// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in base class with its logger and its settings file, the attributes a plug-in carries, and
// a plain text settings file that keeps each bound value.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are dropped here and nothing checks that the dependency is loaded. The
        /// real attribute keeps the GUID and flags, and its flags also offer SoftDependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>Where the settings files go; the host's part may point it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console, where the real log source hands each message to its log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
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
        /// <summary>
        /// Nothing here checks that minValue is below maxValue; the real constructor throws in that
        /// case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile m_file;
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { m_value = defaultValue; }

        public T Value
        {
            get => m_value;
            set
            {
                // Saves on every set, even when the value is unchanged, and raises no
                // SettingChanged event. The real entry ignores an unchanged value, notifies its
                // listeners and saves only when SaveOnConfigSet is on.
                object clamped = Description?.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
                m_value = (T)clamped;
                m_file?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>One settings file: "[Section]" headers, "## description" lines and "Key = value".</summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly bool m_saveOnInit;
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            m_saveOnInit = saveOnInit;
            string section = "";
            if (!File.Exists(configPath)) return;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    m_read[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Values => m_entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            // Binding the same section and key twice makes a second entry here, where the real
            // file hands back the entry it already holds.
            if (m_read.TryGetValue(section + "\n" + key, out string text)) entry.Value = (T)Parse(text, typeof(T), defaultValue);
            entry.m_file = this;
            m_entries.Add(entry);
            if (m_saveOnInit) Save();
            return entry;
        }

        /// <summary>
        /// Reads back only string, bool, float and KeyboardShortcut; every other type keeps its
        /// default. Only FormatException is caught, so an unknown key name in a shortcut throws out
        /// of Bind. The real KeyboardShortcut.Deserialize logs that case and returns an empty
        /// shortcut.
        /// </summary>
        static object Parse(string text, Type type, object fallback)
        {
            try
            {
                if (type == typeof(string)) return text;
                if (type == typeof(bool)) return bool.Parse(text);
                if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            }
            catch (FormatException) { }
            return fallback;
        }

        static string Write(object value) => value is float f ? f.ToString(CultureInfo.InvariantCulture)
            : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "";

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string>();
            foreach (var section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description?.Description);
                    lines.Add("# Default value: " + Write(entry.DefaultValue));
                    lines.Add(entry.Key + " = " + Write(entry.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
