/*
 * Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration,
 * BepInEx.Logging), not BepInEx's own code: plugin attributes and base class, a chainloader the
 * host calls to load plugin classes onto a GameObject, config files under
 * BepInEx/config/<GUID>.cfg of the working folder ([Section] and "Key = value" lines, colours as
 * hex), and log sources that write to the console.
 */
using System;
using System.Collections.Generic;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only, for the host: adds each [BepInPlugin] class of the assemblies, in order,
        /// to the manager object and records it by GUID.
        /// </summary>
        public static void LoadPlugins(GameObject manager, params Assembly[] assemblies)
        {
            // Plugins are added in the order their types come from the assemblies, and
            // BepInDependency is ignored here, whereas BepInEx's chainloader sorts plugins so that
            // each loads after its dependencies.
            foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
                if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin metadata)
                    PluginInfos[metadata.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(type) };
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// The entry takes the value saved in the file, else the default; the file is then written.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            saved.TryGetValue(section + "/" + key, out var text);
            // Binding the same section and key a second time adds another entry in this stub,
            // whereas BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, text == null ? defaultValue : (T)ConfigEntryBase.Parse(text, typeof(T)), description);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                    text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {ConfigEntryBase.Format(entry.BoxedValue)}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected void OnSettingChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        internal static string Format(object value) => value is Color color
            ? string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(channel => ((int)Math.Round(channel * 255)).ToString("X2")))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type)
        {
            if (type != typeof(Color))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var hex = text.TrimStart('#');
            float Channel(int index) => index * 2 < hex.Length ? int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, string description) : base(configFile, section, key, description)
        {
            this.value = value;
        }

        /// <summary>
        /// Setting another value saves the file and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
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

        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Lines go straight to the console in this stub, whereas BepInEx passes each entry to its
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
