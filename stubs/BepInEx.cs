/*
 * Stand-in for BepInEx: not BepInEx. Loading a plugin creates its component on a GameObject, with a Logger that
 * writes to the console and a Config kept in BepInEx/config/<plugin GUID>.cfg under the working folder.
 */
using System;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Dependencies are ignored here: plugins are created in type order with no check of
    /// BepInDependency, unlike BepInEx, which orders plugins by their dependencies and skips those
    /// whose hard dependency is missing.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Creates each plugin of the assembly on a GameObject of its own; its Awake runs then.</summary>
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly) => assembly.GetTypes()
            .Where(type => type.IsDefined(typeof(BepInPlugin)))
            .Select(type => (BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type))
            .ToArray();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is read-only here; in BepInEx it can be set, which raises SettingChanged and saves
        /// the file.
        /// </summary>
        public T Value { get; }
        internal ConfigEntry(T value) { Value = value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
        }

        /// <summary>Reads the entry a user may have edited; a missing entry is written with its default and description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [];
            string current = null;
            foreach (var line in lines.Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Split('=') is [var name, var value] && name.Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            File.AppendAllText(ConfigFilePath, (lines.Length == 0 ? $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n" : "")
                + $"[{section}]\n\n## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {text}\n{key} = {text}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
