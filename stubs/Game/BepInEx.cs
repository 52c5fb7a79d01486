// Stand-in for BepInEx (plugin attributes, the chainloader that starts plugins, ConfigFile writing
// and reading real .cfg files under BepInEx/config, Paths, logging) and for Jotunn (console
// commands, network compatibility). Plain replacements written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>Where everything the stand-ins show goes: one line each, to standard output unless
/// a host or test sets Sink.</summary>
public static class GameOutput
{
    public static Action<string> Sink = System.Console.Out.WriteLine;
    public static void Line(string text) => Sink?.Invoke(text);
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // A version string that System.Version cannot parse throws here, unlike BepInEx, which
            // keeps such a plugin with a null Version.
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion); Flags = DependencyFlags.HardDependency;
        }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string GameRootPath => Path.GetDirectoryName(BepInExRootPath);
        /// <summary>Set by the host: the game folder, which holds BepInEx/.</summary>
        public static void SetGameRoot(string root) => BepInExRootPath = Path.Combine(root, "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) ? known : new PluginInfo { Metadata = meta };
            Info.Instance = this;
            Logger = new Logging.ManualLogSource(meta.Name);
            // The config file is made with saveOnInit true, so building any plugin writes its .cfg
            // at once if none exists; BepInEx passes false here and writes the file only when an
            // entry is bound or saved.
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plugin types it is given, dependencies first, each on one manager object,
    /// as the mod loader does at game start.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Plugin types are passed in by the caller, unlike the BepInEx chainloader, which finds
        /// plugins by scanning the assemblies in its plugins folder.
        /// </summary>
        public static void Start(IEnumerable<Type> pluginTypes)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            var pending = pluginTypes.ToList();
            var log = new Logging.ManualLogSource("BepInEx");
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => Dependencies(t).All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !pending.Any(p => Guid(p) == d.DependencyGUID)));
                if (next == null) { log.LogError("Circular plugin dependencies."); return; }
                pending.Remove(next);
                var meta = next.GetCustomAttribute<BepInPlugin>();
                var missing = Dependencies(next).Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || (d.MinimumVersion != null && dep.Metadata.Version < d.MinimumVersion))).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + meta.Name + " " + meta.Version + "]: missing " + string.Join(", ", missing.Select(d => d.DependencyGUID + " " + d.MinimumVersion)));
                    continue;
                }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = next.Assembly.Location };
                ManagerObject.AddComponent(next);
            }
            log.LogInfo("Chainloader startup complete");
        }

        static string Guid(Type t) => t.GetCustomAttribute<BepInPlugin>()?.GUID;
        static IEnumerable<BepInDependency> Dependencies(Type t) => t.GetCustomAttributes<BepInDependency>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Each line goes straight to GameOutput, unlike BepInEx, where a log source raises an
        /// event that the registered log listeners format and write.
        /// </summary>
        public void Log(LogLevel level, object data) => GameOutput.Line("[" + level + " : " + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given, unlike BepInEx, which throws ArgumentException on
        /// characters such as '=', brackets, quotes or newlines and on surrounding whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum lies below the maximum, unlike BepInEx, which throws
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A value that cannot be parsed is dropped silently and the entry keeps its value,
            // unlike BepInEx, which logs a warning naming the setting.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = (T)ClampValue(defaultValue);
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T next = (T)ClampValue(value);
                if (Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A .cfg file: sections, each entry with its description, type, default and value.
    /// Values found in the file are kept for entries bound later, and re-read by Reload.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        /// <summary>
        /// There is no check that TomlTypeConverter can handle T, unlike BepInEx, which throws
        /// ArgumentException when an unsupported type is bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text))
            {
                orphans.Remove(definition);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(value);
                    SaveOnConfigSet = save;
                }
                else orphans[definition] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (owner != null) text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = entries.Select(e => (e.Key, Value: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(orphans.Select(o => (o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (definition, value, entry) in group)
                {
                    if (entry != null)
                    {
                        foreach (string line in entry.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    }
                    text.Append(definition.Key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>How setting values are written to and read from the file.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written as they are, unlike BepInEx, which escapes backslashes, quotes, tabs
        /// and newlines, so a string holding a newline here splits across lines in the file. Types
        /// with no converter fall back to ToString, where BepInEx throws.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Types other than string, bool and enums go through Convert.ChangeType, unlike BepInEx,
        /// which reads only types that have a registered converter and throws for the rest.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}

namespace Jotunn
{
    [BepInEx.BepInPlugin(ModGuid, "Jotunn", "2.30.2")]
    public class Main : BepInEx.BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        readonly Dictionary<string, Entities.ConsoleCommand> commands = new Dictionary<string, Entities.ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<Entities.ConsoleCommand> CustomCommands => commands.Values;
        /// <summary>
        /// The command is kept only in this dictionary, and one of the same name is replaced
        /// without notice. Jotunn's manager also registers it with the game's console.
        /// </summary>
        public void AddConsoleCommand(Entities.ConsoleCommand command) => commands[command.Name] = command;
        public void RemoveConsoleCommand(string name) => commands.Remove(name);
        /// <summary>Runs a console line naming a custom command; false when none is named.</summary>
        public bool TryRun(string line)
        {
            string[] parts = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !commands.TryGetValue(parts[0], out Entities.ConsoleCommand command)) return false;
            command.Run(parts.Skip(1).ToArray());
            return true;
        }
    }
}
