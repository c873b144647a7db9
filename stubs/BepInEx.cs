// Stand-in for BepInEx, the mod loader: plug-in attributes, a chain loader, config files, logging
// and keyboard input, with only what NewtSortingChests uses. It is not BepInEx.
using System;
using System.Collections.Generic;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder, in the working directory unless the host points it elsewhere.</summary>
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>The keyboard: the keys the host holds, and the one it pressed this frame.</summary>
    public class UnityInput
    {
        private readonly HashSet<KeyCode> m_held = new HashSet<KeyCode>();
        private KeyCode m_down;

        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key) => m_held.Contains(key);

        public bool GetKeyDown(KeyCode key) => key != KeyCode.None && m_down == key;

        /// <summary>The host presses the shortcut's main key with its modifiers held.</summary>
        public void Press(KeyboardShortcut keys)
        {
            m_held.UnionWith(keys.Modifiers);
            m_held.Add(keys.MainKey);
            m_down = keys.MainKey;
        }

        public void Release()
        {
            m_held.Clear();
            m_down = KeyCode.None;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the plug-in types in the order given, each on the manager object so its Awake
        /// runs; one whose hard dependency is not loaded is refused.
        /// </summary>
        public static void Load(params Type[] plugins)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            // BepInEx finds plug-ins in assemblies and orders them by their dependencies. This
            // stub keeps the order given, so a dependency listed after its dependant gets that
            // dependant refused.
            foreach (var type in plugins)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    s_log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it is missing: " + string.Join(", ", missing));
                    continue;
                }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                s_log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each message to standard output with its level and source.</summary>
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source)
        {
            m_source = source;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + m_source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        /// <summary>Reads the form that ToString prints, e.g. "LeftControl + F10"; empty is no key.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw here, whereas BepInEx logs the error and
            // returns an empty shortcut.
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToList();
            return keys.Count == 0 ? new KeyboardShortcut(KeyCode.None)
                : new KeyboardShortcut(keys.Last(), keys.Take(keys.Count - 1).ToArray());
        }

        public override string ToString() => string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // There is no check that the minimum is below the maximum; BepInEx's constructor
            // throws ArgumentException in that case.
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + m_min + " to " + m_max;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, while BepInEx keeps them in a Tags property.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile m_file;
        internal string m_section, m_key;
        internal ConfigDescription m_description;
        internal object m_default;

        internal abstract object BoxedValue { get; set; }

        /// <summary>What a configuration manager calls when the user edits the setting.</summary>
        public void SetSerializedValue(string text) => BoxedValue = ConfigFile.Parse(text, m_default.GetType());

        internal string Serialized(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                // This stub always saves and raises SettingChanged, even when the value is
                // unchanged; BepInEx returns early when the new value equals the old.
                m_value = m_description.AcceptableValues != null ? (T)m_description.AcceptableValues.Clamp(value) : value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object BoxedValue { get => m_value; set => Value = (T)value; }
    }

    /// <summary>
    /// A plug-in's settings file: [Section] headers and "Key = Value" lines. Bind reads a value
    /// from the file, and every bound entry is written back with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) { return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); }
                else if (!line.StartsWith("#") && eq > 0) { m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }

        public ConfigEntryBase this[string section, string key] => m_entries.First(e => e.m_section == section && e.m_key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { m_file = this, m_section = section, m_key = key, m_description = description, m_default = defaultValue };
            m_entries.Add(entry);
            string text;
            entry.Value = m_read.TryGetValue(section + "." + key, out text) ? (T)Parse(text, typeof(T)) : defaultValue;
            return entry;
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) { return text.Trim(); }
            if (type == typeof(KeyboardShortcut)) { return KeyboardShortcut.Deserialize(text); }
            if (type.IsEnum) { return Enum.Parse(type, text.Trim(), true); }
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string>();
            foreach (var section in m_entries.GroupBy(e => e.m_section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var e in section)
                {
                    lines.Add("");
                    lines.Add("## " + e.m_description.Description);
                    lines.Add("# Default value: " + e.Serialized(e.m_default));
                    if (e.m_description.AcceptableValues != null) { lines.Add(e.m_description.AcceptableValues.ToDescriptionString()); }
                    lines.Add(e.m_key + " = " + e.Serialized(e.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }
}
