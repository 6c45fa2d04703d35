/*
 * Stand-in for the plugin loader: the BepInPlugin attribute, BasePlugin (which takes its log and
 * its config file, <config folder>/<GUID>.cfg, from that attribute), ManualLogSource (each line to
 * the console with its level and source) and ConfigFile, which keeps its entries in a real .cfg
 * file: a missing entry is written with its default and description, a stored one is read back, and
 * one that cannot be read falls back to its default with a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is kept here as the string given, whereas BepInEx parses it into a version
        /// object.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Where plugins' config files live: BepInEx/config under the folder the game runs in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas a BepInEx log source raises a log event for its
        /// registered listeners, such as the console and the disk log.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Setting Value here only stores it, whereas in BepInEx the setter also raises
        /// SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        static readonly ManualLogSource Log = new("BepInEx");

        sealed class Entry
        {
            public string Section, Key, Text, Description, Default, Type;
        }

        readonly List<Entry> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Every call here builds a new entry and checks no names, whereas BepInEx returns the
        /// entry already bound to that section and key and throws for a section or key holding
        /// characters such as = or [.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = _entries.Find(e => e.Section == section && e.Key == key);
            string defaultText = ToText(defaultValue);
            if (entry == null)
            {
                _entries.Add(new Entry { Section = section, Key = key, Text = defaultText, Description = description, Default = defaultText, Type = typeof(T).Name });
                Save();
                return new ConfigEntry<T>(defaultValue);
            }
            (entry.Description, entry.Default, entry.Type) = (description, defaultText, typeof(T).Name);
            try
            {
                return new ConfigEntry<T>((T)Convert.ChangeType(entry.Text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                Log.LogWarning($"Config value {section}.{key} = '{entry.Text}' in {ConfigFilePath} cannot be read as {typeof(T).Name}, using the default {defaultText}");
                return new ConfigEntry<T>(defaultValue);
            }
        }

        static string ToText<T>(T value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    _entries.Add(new Entry { Section = section, Key = line[..eq].Trim(), Text = line[(eq + 1)..].Trim() });
            }
        }

        void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in _entries.FindAll(e => e.Section == section))
                {
                    if (e.Description != null) text.AppendLine($"## {e.Description}");
                    if (e.Type != null) text.AppendLine($"# Setting type: {e.Type}").AppendLine($"# Default value: {e.Default}");
                    text.AppendLine($"{e.Key} = {e.Text}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}
