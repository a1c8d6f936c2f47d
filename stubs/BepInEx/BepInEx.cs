// Stand-in for BepInEx 5 (the plugin loader): the plugin attribute, BaseUnityPlugin with its Config and
// Logger, a config file kept at BepInEx/config/<guid>.cfg under the working folder, and a console log.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the string given; BepInEx 5 parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null) throw new InvalidOperationException("Plugin type " + GetType().Name + " has no BepInPlugin attribute.");
            Info = info;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), info);
        }
        /// <summary>
        /// Info is the attribute itself here; in BepInEx 5 it is a PluginInfo.
        /// </summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Plain sequential values here; BepInEx 5's LogLevel is a flags enum with power-of-two levels
    /// plus None and All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console; BepInEx 5 passes log events to its registered listeners
        /// instead.
        /// </summary>
        public void Log(LogLevel level, object data) { Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        /// <summary>A value outside the list becomes the list's first value.</summary>
        public override object Clamp(object value)
        {
            return value is T t && Array.Exists(AcceptableValues, x => x.Equals(t)) ? value : AcceptableValues[0];
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key; internal ConfigDescription Description; internal object Default;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file; T value;
        internal ConfigEntry(ConfigFile file) { this.file = file; }
        public T Value
        {
            get { return value; }
            // Saves on every set and raises no SettingChanged event; BepInEx 5 raises
            // SettingChanged and saves only while SaveOnConfigSet is on.
            set { Boxed = value; file.Save(); }
        }
        internal override object Boxed
        {
            get { return value; }
            set { object v = Description?.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value); this.value = (T)v; }
        }
    }

    /// <summary>[Section] headers, "Key = Value" lines and "##" description comments. Values read from the file
    /// are used by the next Bind; every Bind writes the file back, keeping the values not bound yet.</summary>
    public class ConfigFile
    {
        readonly string path; readonly BepInPlugin owner;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            path = configPath; owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get { return path; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        { return Bind(section, key, defaultValue, new ConfigDescription(description ?? "")); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, Default = defaultValue };
            entry.Boxed = defaultValue;
            string text;
            if (stored.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.Boxed = Parse(text, typeof(T)); } catch (FormatException) { } catch (ArgumentException) { } catch (OverflowException) { }
            }
            // A second Bind of the same section and key replaces the entry here, whereas BepInEx 5
            // returns the entry already bound.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            Save();
            return entry;
        }

        static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null) sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID);
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string key in stored.Keys) if (!sections.Contains(key.Split('\n')[0])) sections.Add(key.Split('\n')[0]);
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine().AppendLine("[" + section + "]");
                foreach (KeyValuePair<string, string> orphan in stored)
                {
                    string[] key = orphan.Key.Split('\n');
                    if (key[0] == section && !entries.Exists(e => e.Section == section && e.Key == key[1])) sb.AppendLine().AppendLine(key[1] + " = " + orphan.Value);
                }
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != section) continue;
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Default value: " + Format(e.Default));
                    sb.AppendLine(e.Key + " = " + Format(e.Boxed));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        static string Format(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}
