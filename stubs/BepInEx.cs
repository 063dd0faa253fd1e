// Stand-in for the BepInEx mod loader (BepInEx.dll), which this machine lacks: the plug-in
// attribute, the plug-in base class, a console log source and a config file reader, with only the
// members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Filled from the plug-in's own BepInPlugin attribute, before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads `Key = value` lines under `[Section]` headings from the file, when it exists.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;

            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is int split and > 0)
                    values[section + "\n" + line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        /// <summary>
        /// This stub only reads the file and ignores the description. BepInEx's ConfigFile also
        /// writes each bound setting back to the file with its default and description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = values.TryGetValue(section + "\n" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Here Value is a plain property. In BepInEx, setting Value also raises SettingChanged
        /// and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }
}
