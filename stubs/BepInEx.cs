// Stand-in for BepInEx, the plugin loader: plugins, their config files and their logs.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx parses it and keeps it as
        /// the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// The dependency's GUID and flags are ignored in this stub, so they change neither load
        /// order nor whether the plugin loads. BepInEx's loader sorts plugins by these attributes
        /// and skips a plugin whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plugins' config files; the host sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console in this stub, while BepInEx raises a log event that its
        /// listeners then write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Lists the values in the config file; the plugin itself matches what is written there.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal ConfigFile File;
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal T DefaultValue;

        public T Value
        {
            get => value;
            set
            {
                // This stub checks the value against no acceptable values and never compares it
                // with the old one, so every set saves the file and raises SettingChanged. BepInEx
                // first replaces a value outside an AcceptableValueList with the first listed
                // value, and does nothing more when the value is unchanged.
                this.value = value;
                File.Save();
                File.OnSettingChanged();
            }
        }

        internal void Load(string text) => value = text is null ? DefaultValue : ConfigFile.Parse<T>(text, DefaultValue);

        internal override string Text => ConfigFile.Write(value);
        internal override string DefaultText => ConfigFile.Write(DefaultValue);
    }

    /// <summary>
    /// One .cfg file: [Section] headers and Key = Value lines, with each setting's description and
    /// default written above it.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The value comes from the file when it is set there; binding a key again gives the same
        /// entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing is not null)
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, File = this, DefaultValue = defaultValue };
            stored.TryGetValue((section, key), out var text);
            entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Only bound settings are written here, so a key that was read from the file but never
        /// bound is lost on the next save. BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"# Default value: {entry.DefaultText}");
                    if (entry.Description.AcceptableValues is not null)
                    {
                        writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    writer.WriteLine($"{entry.Key} = {entry.Text}");
                    writer.WriteLine();
                }
            }
        }

        internal static T Parse<T>(string text, T fallback)
        {
            object value;
            if (typeof(T) == typeof(string))
            {
                value = text;
            }
            else if (typeof(T) == typeof(bool))
            {
                if (!bool.TryParse(text, out var flag))
                {
                    return fallback;
                }
                value = flag;
            }
            else if (typeof(T) == typeof(KeyboardShortcut))
            {
                value = KeyboardShortcut.Deserialize(text);
            }
            else
            {
                // Text that does not convert throws here, while BepInEx logs a warning and keeps
                // the default value.
                value = Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            return (T)value;
        }

        internal static string Write<T>(T value) => value is bool flag ? (flag ? "true" : "false") : value?.ToString() ?? "";
    }

    /// <summary>
    /// A main key and modifier keys, written in the config file as "F" or "F + LeftControl".
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        /// <summary>
        /// True while the main key and every modifier are held.
        /// </summary>
        public bool IsPressed() => MainKey != KeyCode.None && Host.HeldKeys.Contains(MainKey) && Modifiers.All(Host.HeldKeys.Contains);

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (!Enum.TryParse(part, true, out KeyCode key))
                {
                    return default;
                }
                keys.Add(key);
            }
            return keys.Count == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
