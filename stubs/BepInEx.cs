// Stand-in for the mod loader (BepInEx): the plugin attribute and base class, the plugin list,
// a console logger and the config file, read and written with ini-parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", Info.Metadata.GUID + ".cfg"));
            Chainloader.PluginInfos[Info.Metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info :{sourceName}] {data}");
        public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string path)
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private IniData data = Read(path);

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            entry.Load(data);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Reload()
        {
            data = Read(path);
            foreach (var entry in entries)
                entry.Load(data);
        }

        public void Save()
        {
            var output = new IniData();
            output.Configuration.CommentString = "#";
            foreach (var entry in entries)
                entry.Save(output);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, output.ToString());
        }

        private static IniData Read(string path)
        {
            var parser = new FileIniDataParser();
            parser.Parser.Configuration.CommentString = "#";
            return File.Exists(path) ? parser.ReadFile(path) : new IniData();
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract void Load(IniData data);
        internal abstract void Save(IniData data);
    }

    public class ConfigEntry<T>(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase
    {
        private T typedValue = defaultValue;

        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)(description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(typedValue, value))
                    return;
                typedValue = value;
                if (configFile.SaveOnConfigSet)
                    configFile.Save();
            }
        }

        internal override void Load(IniData data)
        {
            string text = data[section]?[key];
            if (text != null)
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        internal override void Save(IniData data)
        {
            data.Sections.AddSection(section);
            data[section][key] = Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
            // Only the description is written as a comment, with a single #, where BepInEx also
            // writes the setting type and default value.
            data[section].GetKeyData(key).Comments.Add(" " + description.Description);
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Nothing here checks that minValue is below maxValue; BepInEx's constructor throws an
    /// ArgumentException then.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
