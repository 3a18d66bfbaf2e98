// Stand-in for BepInEx 5, the mod loader that hosts the plug-in: the BepInPlugin attribute,
// BaseUnityPlugin (Logger and Config), ConfigFile (a real .cfg text file: read at start, written on Bind
// and on every change), ConfigEntry<T> and ManualLogSource (prints to the terminal).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // The config file goes under Application.persistentDataPath in this stub, unlike
            // BepInEx, which keeps it in the BepInEx/config folder under the game's root.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The loader keeps its config folder beside the game's data.
            Config = new ConfigFile(Path.Combine(Application.persistentDataPath, "BepInEx", "config", info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string sourceName) { _name = sourceName; }
        /// <summary>
        /// Lines go only to standard output here, unlike BepInEx, which hands them to its log
        /// listeners such as the console window and LogOutput.log.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        { ConfigFile = file; Section = section; Key = key; Description = description; }

        internal string Text => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void SetText(string text)
        {
            try { BoxedValue = TypeDescriptor.GetConverter(DefaultValue.GetType()).ConvertFromInvariantString(text.Trim()); }
            catch (Exception) { Console.WriteLine("[Warning:BepInEx] bad value for " + Key + ": " + text); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public T Value
        {
            get => _value;
            set
            {
                // No acceptable-value clamping happens before this check, unlike BepInEx, which
                // clamps the new value first.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override object DefaultValue { get; }
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description) { DefaultValue = defaultValue; _value = defaultValue; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet, by section and key.</summary>
        readonly Dictionary<(string, string), string> _loaded = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            if (File.Exists(configPath)) Reload();
            // This rewrites an existing file as well, unlike BepInEx, which saves on init only
            // when no file exists.
            if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _loaded[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_loaded.TryGetValue((section, key), out var text)) { SaveOnConfigSet = false; entry.SetText(text); SaveOnConfigSet = true; }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_entries.Contains(entry)) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Only bound entries are written, so unclaimed values read from the file are lost, unlike
        /// BepInEx, which writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
