// Stand-in for BepInEx 5, the plug-in loader: BaseUnityPlugin with its Logger and Config, a
// ConfigFile that reads and writes its .cfg file, the Chainloader that loads plug-ins and lists
// them in PluginInfos, and Paths. Called members only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        /// <summary>Where the BepInEx folder is; the host sets it.</summary>
        public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            // The log source stays unregistered here, whereas BepInEx makes it through
            // Logger.CreateLogSource, which adds it to Logger.Sources.
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>
        /// Loads a plug-in class as the chain loader does: registers its info, then adds it to the
        /// persistent manager object, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin Load(Type plugin)
        {
            if (manager == null) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            BepInPlugin meta = plugin.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(plugin);
            return info.Instance;
        }

        /// <summary>Lists another plug-in as loaded (one whose code this process doesn't hold).</summary>
        public static void Register(string guid, string name, string version) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        /// <summary>Every line any source logs, as BepInEx's console and LogOutput.log show it.</summary>
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            if (Written != null) Written(line); else Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are kept as given here; BepInEx's ConfigDefinition throws an
        /// ArgumentException for names holding characters such as '=', '[', ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }
        public Type SettingType { get; internal set; }

        internal string Text
        {
            get => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue?.ToString() ?? "";
            set
            {
                // A value that cannot be converted is dropped silently here and the setting keeps
                // its old value; BepInEx logs a warning that the value could not be parsed and
                // will be ignored.
                try { BoxedValue = SettingType == typeof(string) ? value : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile?.Changed();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase e)) e.Text = value; else orphans[def] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue(def, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Definition = def, Description = description, DefaultValue = defaultValue, SettingType = typeof(T) };
            entry.BoxedValue = defaultValue;
            if (orphans.TryGetValue(def, out string text)) { entry.Text = text; orphans.Remove(def); }
            entry.ConfigFile = this;
            entries[def] = entry;
            Changed();
            return entry;
        }

        public bool Remove(ConfigDefinition def) => entries.Remove(def) | orphans.Remove(def);

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Unlike BepInEx, no header naming the owning plug-in is written, as this ConfigFile
            // takes no plug-in metadata.
            var sb = new StringBuilder();
            var all = entries.Select(e => (e.Key, (string)null, e.Value)).Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (def, orphan, entry) in group.OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(entry != null ? entry.Text : orphan).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
