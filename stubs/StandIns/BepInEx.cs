/*
 * Stand-in for the BepInEx plug-in loader (not the real one): the plug-in base class and
 * attribute, a config file that binds entries and keeps them in a plain "key = value" .cfg file
 * under Paths.ConfigPath, and a log source that writes to standard error.
 */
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>
        /// The loader's config folder; the host sets it, and it defaults to ./BepInEx/config.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A plug-in class without a BepInPlugin attribute falls back here to its type name for
            // the config file and log source, whereas BepInEx refuses to create such a plug-in and
            // throws.
            string guid = info?.GUID ?? GetType().Name;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Logger = new ManualLogSource(info?.Name ?? guid);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public T Value
        {
            get => _value;
            set { _value = value; File?.Save(); }
        }
        internal override string Text
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call adds a new entry, so binding the same section and key twice gives two
            // separate entries and writes the key twice; BepInEx instead returns the entry already
            // bound, or throws when the type differs.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (_stored.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Text = text; } catch (FormatException) { }
            }
            _entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group) { lines.Add("# " + entry.Description); lines.Add(entry.Key + " = " + entry.Text); }
                lines.Add("");
            }
            // Only bound entries are written, so values read from the file whose key was never
            // bound are dropped on the first save; BepInEx keeps such orphaned entries in the
            // file.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>
        /// Every line written, newest last, as "[Level] text".
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Lines.Add(line);
            System.Console.Error.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
