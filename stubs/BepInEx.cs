// Stand-in for the mod loader (BepInEx 6, IL2CPP build): the plug-in attribute, the config
// folder, the plug-in base class, the config file and the log. Only what the plug-in calls.
// For real use the plug-in is built against the loader's own assemblies instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// ConfigPath can be set here, so a host can choose the folder; in BepInEx it has no public
    /// setter and the loader fills it in.
    /// </summary>
    public static class Paths
    {
        /// <summary>The loader's config folder. The host (the example, a test) says where it is.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This writes straight to the console, whereas BepInEx hands each message to its
        /// registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings kept as "Key = value" lines under "[Section]" headers. Values in the file are read
    /// when it is opened; the file is written again, whole, whenever a setting is bound or set.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly string title;
        readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, string title)
        {
            this.path = path;
            this.title = title;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    fromFile[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fromFile.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Read(text); }
                catch (Exception) { Console.WriteLine("[Warning: Config] " + key + " = '" + text + "' is not a " + typeof(T).Name + "; using " + entry.DefaultText); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys in the file that nothing has bound are lost at
        /// the next save; BepInEx keeps them as orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string> { "## Settings of " + title };
            foreach (var section in new SortedSet<string>(entries.ConvertAll(e => e.Section)))
            {
                lines.Add("");
                lines.Add("[" + section + "]");
                foreach (var e in entries.FindAll(e => e.Section == section))
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + e.DefaultText);
                    lines.Add(e.Key + " = " + e.ValueText);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }

        internal static string Text(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = value = defaultValue;
        }

        public T Value
        {
            get => value;
            // This saves on every set and raises no SettingChanged event, unlike BepInEx.
            set { this.value = value; file.Save(); }
        }

        internal void Read(string text)
        {
            value = typeof(T).IsEnum
                ? (T)Enum.Parse(typeof(T), text, true)
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        internal override string ValueText => Text(value);
        internal override string DefaultText => Text(defaultValue);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info.Name + " " + info.Version + " (" + info.GUID + ")");
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// Makes the component through its (IntPtr) constructor; from then on the engine runs its
        /// Update and OnGUI every frame.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        }
    }
}
