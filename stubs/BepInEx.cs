// Stand-in for BepInEx, the mod loader: the plugin attributes, the plugin base class, its config
// file and its logger; only the members EvilTim, its example and its tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Names a plugin class; the loader reads it to find the plugin, and the base class reads it
    /// to name the plugin's logger and config file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    /// Declares another plugin that must load first. The stand-in host loads this plugin alone,
    /// so there is no load order to keep.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
        }
    }

    /// <summary>
    /// The base every plugin derives from. The logger and config file are made in the
    /// constructor, so they are ready before the plugin's Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // BepInEx keeps every plugin's settings in BepInEx/config under the game's folder,
            // which is the working directory here.
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    /// <summary>
    /// Prints each message to the console with its level and source, as the loader's console
    /// does, and raises Logged so tests can see what was logged.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event Action<LogLevel, object> Logged;

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        private void Log(LogLevel level, object data)
        {
            // Levels are padded to the longest name so the messages line up.
            Console.Out.WriteLine($"[{level,-7}: {SourceName}] {data}");
            Logged?.Invoke(level, data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One settings file. Values found in the file when it is opened are kept as text until a
    /// plugin binds their key, because only the bind knows the setting's type.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _savedText = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The file is saved after every new bind, so it always lists every bound setting with
        /// its current value for the player to edit.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.Find(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            var value = defaultValue;
            string text;
            if (_savedText.TryGetValue(SavedKey(section, key), out text))
            {
                // A value the player mistyped cannot be read as the setting's type; the setting
                // then starts from its default, as a missing one does.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
            _entries.Add(entry);
            entry.SetWithoutSaving(value);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes each section with each entry's description, type, default and acceptable
        /// values as comments above its value, so a player knows what may be written there.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    foreach (var line in entry.Description.Description.Split('\n'))
                        text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ToText(entry.DefaultBoxed));
                    if (entry.Description.AcceptableValues != null)
                        text.Append("# ").AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(ToText(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                _savedText[SavedKey(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        private static string SavedKey(string section, string key) => section + "\n" + key;

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The untyped view of an entry, which the file needs to save entries of every type.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>
        /// Setting clamps like reading from the file does, and saves at once so the file never
        /// disagrees with what the plugin uses.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                SetWithoutSaving(value);
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;
        public override object DefaultBoxed => DefaultValue;

        internal void SetWithoutSaving(T value)
        {
            _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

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

    /// <summary>
    /// Limits a setting; out-of-range values are pulled into range rather than refused, so a
    /// player's typo still gives a working setting.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// A float NaN compares below every number, so it is pulled up to the minimum.
        /// </summary>
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
        }
    }
}
