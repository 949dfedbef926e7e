// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class and its
// config file, BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine("BepInEx", "config",
            GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads the file once; each Bind takes the file's value or the default, and rewrites it.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> read = [];
        private readonly List<ConfigEntryBase> entries = [];

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadLines(configPath).Select(line => line.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value])
                    read[(section, key.Trim())] = value.Trim();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
            // Each call adds a new entry, so binding the same section and key twice writes that
            // key twice on Save; BepInEx instead returns the entry already bound.
            entries.Add(entry);
            entry.Value = read.TryGetValue((section, key), out string? text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new();
            // Only bound entries are written, so values that were read from the file but never
            // bound are dropped; BepInEx keeps such orphaned values and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append($"## {entry.Description.Description}\n# Default value: {Format(entry.DefaultValue)}\n");
                    if (entry.Description.AcceptableValues is not null)
                        text.Append($"# {entry.Description.AcceptableValues.ToDescriptionString()}\n");
                    text.Append($"{entry.Key} = {Format(entry.BoxedValue)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string? Format(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue,
        ConfigDescription? description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public abstract object BoxedValue { get; }
    }

    /// <summary>Setting the value clamps it to the acceptable range and saves the file.</summary>
    public sealed class ConfigEntry<T>(ConfigFile configFile, string section, string key, T defaultValue,
        ConfigDescription? description) : ConfigEntryBase(configFile, section, key, defaultValue!, description)
    {
        private T current = defaultValue;

        public T Value
        {
            get => current;
            set
            {
                current = Description.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value!);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => current!;
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// There is no check that the minimum is below the maximum, where BepInEx throws an
    /// ArgumentException.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }
}
