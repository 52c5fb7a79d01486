// Crucible replacement: config scopes and binding, the authority of a session over a product and
// its values, blocked options and cheat use, the mischief policy, and world settings kept in the
// world's global keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, ServerAuthoritative, Cheat }
    public enum ConfigValueSource { Local, Remote, LockedRemote }
    public enum ConfigBlockReason { None, NoSession, AwaitingAuthority, ProductDisabled, ProductStoodAsideForCrucibleSuite }

    public readonly struct AuthorityDecision
    {
        public AuthorityDecision(ConfigValueSource source) => Source = source;
        public ConfigValueSource Source { get; }
    }

    /// <summary>Whether a product runs in this session, and where its values come from: the
    /// authority (single player, server) is its own; a client follows its server.</summary>
    public static class CyribexAuthority
    {
        static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

        public static bool ProductActive(string product, out ConfigBlockReason reason)
        {
            reason = ConfigBlockReason.None;
            if (Plugin.Services == null || !Plugin.Services.Products.ContainsKey(product)) reason = ConfigBlockReason.ProductDisabled;
            else if (IsClient)
            {
                ServerInfo info = CrucibleNetwork.ServerInfo;
                if (info == null) reason = ConfigBlockReason.AwaitingAuthority;
                else if (!info.HasCrucible) reason = ConfigBlockReason.ProductStoodAsideForCrucibleSuite;
                else if (!info.Products.Contains(product)) reason = ConfigBlockReason.ProductDisabled;
            }
            return reason == ConfigBlockReason.None;
        }

        /// <summary>On a client, server-authoritative values come from the server, and cheats stay
        /// locked until the server is known to run the product.</summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope)
        {
            if (!IsClient || scope == ConfigScope.Local) return new AuthorityDecision(ConfigValueSource.Local);
            return new AuthorityDecision(ProductActive(product, out _) ? ConfigValueSource.Remote : ConfigValueSource.LockedRemote);
        }
    }

    /// <summary>Shown beside a setting that only matters while another one is on.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> satisfied, Func<string> reason) { Satisfied = satisfied; Reason = reason; }
        public Func<bool> Satisfied { get; }
        public Func<string> Reason { get; }
    }

    public static class CyribexConfig
    {
        /// <summary>The scope each bound entry was bound with; the server sends the values of its
        /// server-authoritative entries to its clients.</summary>
        internal static readonly Dictionary<ConfigEntryBase, ConfigScope> Scopes = new Dictionary<ConfigEntryBase, ConfigScope>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, ConfigScope scope)
        {
            ConfigEntry<T> entry = file.Bind(section, key, defaultValue, description);
            Scopes[entry] = scope;
            return entry;
        }

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue, string description, ConfigScope owner, AcceptableValueBase acceptable = null) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description, acceptable, "Hidden"), owner);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T defaultValue, string description, MischiefCategory category, AcceptableValueBase acceptable = null) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description, acceptable, category), ConfigScope.Cheat);

        /// <summary>The value in force: the local one, or on a client the server's for a
        /// server-authoritative setting (the fallback until the server's values arrive).</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback)
        {
            if (CyribexAuthority.Decide(product, scope).Source == ConfigValueSource.Local) return entry.Value;
            ServerInfo info = CrucibleNetwork.ServerInfo;
            if (info == null || !info.Values.TryGetValue(ValueKey(entry.ConfigFile, entry.Definition), out string text)) return fallback;
            try { return (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
            catch (Exception) { return fallback; }
        }

        /// <summary>Whether this session may change settings of a scope: its own always, the
        /// host's only where it is the authority.</summary>
        public static bool CanEdit(ConfigScope scope) =>
            scope == ConfigScope.Local || ZNet.instance == null || ZNet.instance.IsServer();

        internal static string ValueKey(ConfigFile file, ConfigDefinition definition) =>
            Path.GetFileNameWithoutExtension(file.ConfigFilePath) + "|" + definition.Section + "|" + definition.Key;
    }

    /// <summary>Options a product tracks so they can be shown as blocked, and the uses of its
    /// cheats.</summary>
    public static class CyribexBlockedOptions
    {
        static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> Tracked = new Dictionary<ConfigEntryBase, (string, ConfigScope)>();
        public static int Uses { get; private set; }

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool plural = false) => Tracked[entry] = (product, scope);
        public static void Untrack(ConfigEntryBase entry) => Tracked.Remove(entry);

        /// <summary>One use of a cheat: refused while the authority locks it.</summary>
        public static bool TryUse(string product, string id, ConfigScope scope, string label = null, bool plural = false)
        {
            if (CyribexAuthority.Decide(product, scope).Source == ConfigValueSource.LockedRemote)
            {
                Plugin.Log.LogInfo("Cheat " + (label ?? id) + " is locked by the server.");
                return false;
            }
            Uses++;
            Plugin.Log.LogInfo("Cheat used: " + (label ?? id) + " (" + product + ").");
            return true;
        }
    }

    public enum MischiefCategory { ServerSettings, ClientSettings, WeatherControl }

    public readonly struct MischiefDecision
    {
        public MischiefDecision(bool allowed) => Allowed = allowed;
        public bool Allowed { get; }
    }

    /// <summary>The server's policy on what players may do to the world, one switch per category
    /// in Crucible's own settings file.</summary>
    public static class CyribexMischief
    {
        static readonly Dictionary<MischiefCategory, ConfigEntry<bool>> Policy = new Dictionary<MischiefCategory, ConfigEntry<bool>>();

        internal static void Bind(ConfigFile file)
        {
            foreach (MischiefCategory category in Enum.GetValues(typeof(MischiefCategory)))
                Policy[category] = file.Bind("Mischief", "Allow " + category, true, "Whether players may use " + category + " cheats on this server.");
        }

        public static MischiefDecision Decide(string product, MischiefCategory category) =>
            new MischiefDecision(!Policy.TryGetValue(category, out var allowed) || allowed.Value);

        public static MischiefDecision DecideForPeer(ZRpc peer, MischiefCategory category) => Decide(null, category);
    }

    // ---- world settings ----------------------------------------------------------------------

    public enum WorldSettingWriteStatus { Unchanged, Queued, Applied, NotAuthority, NoWorld }

    public readonly struct WorldSettingWriteResult
    {
        public WorldSettingWriteResult(WorldSettingWriteStatus status) => Status = status;
        public WorldSettingWriteStatus Status { get; }
    }

    /// <summary>A value kept under a key of the world: saved with it, seen by every client. Only
    /// the authority writes.</summary>
    public sealed class WorldSettingBinding : IDisposable
    {
        readonly Func<string, string> canonical;
        internal WorldSettingBinding(string product, string key, Func<string, string> canonical)
        {
            Product = product; Key = key; this.canonical = canonical;
        }
        public string Product { get; }
        public string Key { get; }
        public bool IsDisposed { get; private set; }

        public string WorldText => !IsDisposed && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key, out string value) ? value : null;

        public WorldSettingWriteResult Set(string text)
        {
            if (IsDisposed || ZoneSystem.instance == null) return new WorldSettingWriteResult(WorldSettingWriteStatus.NoWorld);
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return new WorldSettingWriteResult(WorldSettingWriteStatus.NotAuthority);
            string value = canonical != null ? canonical(text) ?? text : text;
            if (WorldText == value) return new WorldSettingWriteResult(WorldSettingWriteStatus.Unchanged);
            ZoneSystem.instance.SetGlobalKey(Key, value);
            return new WorldSettingWriteResult(WorldSettingWriteStatus.Applied);
        }

        public void Dispose() => IsDisposed = true;
    }

    public static class CyribexWorldSettings
    {
        public static WorldSettingBinding Register(string product, string key, ConfigEntry<string> fallback, Func<string, string> canonical) =>
            new WorldSettingBinding(product, key, canonical);
    }
}
