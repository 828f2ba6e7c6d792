// Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin, config files, logging, paths and the chainloader.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        internal static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // When the class lacks [BepInPlugin], meta is null and this line throws
            // NullReferenceException; BepInEx checks for the attribute first and throws
            // InvalidOperationException naming the class.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; internal set; }
        protected ManualLogSource Logger { get; }
    }

    // Finds [BepInPlugin] classes in the DLLs under BepInEx/plugins and starts each on its own object, dependencies first.
    internal static class Chainloader
    {
        internal static void Start(string gameRoot)
        {
            Paths.PluginPath = Path.Combine(gameRoot, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManualLogSource log = new ManualLogSource("BepInEx");
            List<(Type type, BepInPlugin meta, string location)> pending = new List<(Type, BepInPlugin, string)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogWarning("Skipping " + dll + ": " + e.Message); continue; }
                foreach (Type t in types)
                    if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        pending.Add((t, meta, dll));
            }
            // This GUID counts as loaded before any DLL is read, so a hard dependency on it is
            // always met even when no such plug-in exists.
            HashSet<string> loaded = new HashSet<string> { "lazar.wkmaploader" };
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (var p in pending.ToArray())
                {
                    // Soft dependencies never affect the order here; BepInEx sorts by soft
                    // dependencies too, so a present soft dependency loads first.
                    if (p.type.GetCustomAttributes<BepInDependency>().Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !loaded.Contains(d.DependencyGUID))) continue;
                    pending.Remove(p);
                    loaded.Add(p.meta.GUID);
                    progress = true;
                    log.LogInfo($"Loading [{p.meta.Name} {p.meta.Version}]");
                    // BepInEx 5 adds every plug-in as a component of one shared manager object
                    // instead.
                    GameObject go = new GameObject(p.meta.GUID) { activeSelf = false };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    BaseUnityPlugin plugin = (BaseUnityPlugin)go.AddComponent(p.type);
                    plugin.Info = new PluginInfo { Location = p.location };
                    go.SetActive(true);
                }
            }
            foreach (var p in pending)
                log.LogError($"Could not load [{p.meta.Name}] because it has missing dependencies: " +
                             string.Join(", ", p.type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !loaded.Contains(g))));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        /// <summary>
        /// Messages are printed directly, with no log listeners or level filtering as in BepInEx.
        /// </summary>
        public void LogInfo(object data) => Host.Print($"[Info:{source}] {data}");
        public void LogWarning(object data) => Host.Print($"[Warning:{source}] {data}");
        public void LogError(object data) => Host.Print($"[Error:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Backed by BepInEx/config/<GUID>.cfg: read when the plug-in starts, written whenever a setting is bound or set.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key twice makes a second entry, so Save writes the key
            // twice; BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue(section + "\n" + key, out string text) && ConfigEntryBase.TryRead(text, typeof(T), out object value))
                entry.SetSilently((T)value);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so file values for keys no plug-in binds are lost on the
        /// first save; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            sb.AppendLine($"## Plugin GUID: {owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    sb.AppendLine().AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine("# " + e.Description.AcceptableValues.Describe());
                    sb.AppendLine($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}");
                }
            }
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile Owner;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
        internal abstract Type SettingType { get; }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        internal static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                value = type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            Owner = file; Section = section; Key = key; Description = description; DefaultValue = defaultValue;
            SetSilently(defaultValue);
        }

        internal override object BoxedValue => value;
        internal override Type SettingType => typeof(T);

        internal void SetSilently(T v) => value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => value;
            // Every set saves, even for an unchanged value, and raises no event; BepInEx skips
            // equal values and raises SettingChanged.
            set { SetSilently(value); Owner.Save(); }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// A minimum above the maximum is accepted here; BepInEx throws ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Describe() => $"Acceptable value range: From {ConfigEntryBase.Write(min)} to {ConfigEntryBase.Write(max)}";
    }
}
