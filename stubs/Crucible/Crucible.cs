// Working replacement of the maker's framework Crucible (ZalraRia.Cyribex.Crucible), written from
// what Tempest calls: the product registry and capabilities, step-aside declarations and reports,
// the session and its authority, config binding with effective values, blocked options and cheat
// use, the mischief policy, world settings kept in the world's keys, operations, translations
// from JSON catalogs, conversions with a config backup, and the log. It is itself a plugin the
// loader starts before the products that depend on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraRia.Cyribex
{
    /// <summary>A mod a product steps aside for.</summary>
    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
        public string Guid { get; }
        public string Name { get; }
    }
}

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.30")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; private set; }
        public static RequestClient RequestClient { get; } = new RequestClient();
        internal static ManualLogSource Log;
        internal static ConfigFile Settings;
        static ZNet seenNet;
        static long generation;

        /// <summary>The current session: its generation changes with each world joined.</summary>
        public static SessionSnapshot Session
        {
            get
            {
                if (ZNet.instance != seenNet) { seenNet = ZNet.instance; generation++; }
                bool server = ZNet.instance != null && ZNet.instance.IsServer();
                return new SessionSnapshot(generation,
                    ZNet.instance != null && (server || CrucibleNetwork.ServerInfo != null),
                    ZNet.instance != null && (server || CrucibleNetwork.ServerInfo?.Admin == true));
            }
        }

        private void Awake()
        {
            Log = Logger;
            Settings = Config;
            Services = new CrucibleServices();
            CyribexMischief.Bind(Config);
            CrucibleNetwork.Start();
            IsReady = true;
            Logger.LogInfo("Crucible ready.");
        }

        private void Update()
        {
            CrucibleNetwork.Tick();
            RequestClient.Tick();
        }

        private void OnDestroy()
        {
            CrucibleNetwork.Stop();
            IsReady = false;
            Services = null;
        }
    }

    public readonly struct SessionSnapshot
    {
        public SessionSnapshot(long generation, bool authorityReady, bool isAdmin) { Generation = generation; AuthorityReady = authorityReady; IsAdmin = isAdmin; }
        public long Generation { get; }
        public bool AuthorityReady { get; }
        public bool IsAdmin { get; }
    }

    public sealed class CrucibleServices
    {
        internal readonly Dictionary<string, ProductRegistration> Products = new Dictionary<string, ProductRegistration>();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public OperationRegistry Operations { get; } = new OperationRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (Products.ContainsKey(metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered.");
            var registration = new ProductRegistration(metadata);
            Products[metadata.Guid] = registration;
            Plugin.Log.LogInfo("Product registered: " + metadata.Name + " " + metadata.Version + " (" + metadata.Guid + ").");
            return registration;
        }
    }

    public enum MultiplayerPolicy { LocalOnly, SharedCapabilities }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version minimumCrucible, Version contractVersion, MultiplayerPolicy policy, string family)
        {
            Guid = guid; Name = name; Version = version; MinimumCrucible = minimumCrucible; ContractVersion = contractVersion; Policy = policy; Family = family;
        }
        public string Guid { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version MinimumCrucible { get; }
        public Version ContractVersion { get; }
        public MultiplayerPolicy Policy { get; }
        public string Family { get; }
    }

    public sealed class ProductRegistration : IDisposable
    {
        internal ProductRegistration(ProductMetadata metadata) => Metadata = metadata;
        public ProductMetadata Metadata { get; }
        public bool IsDisposed { get; private set; }
        public bool IsActive => !IsDisposed && CyribexAuthority.ProductActive(Metadata.Guid, out _);

        public void AddCapability<T>(string id, Version version, T value) where T : class =>
            Plugin.Services.Capabilities.Add(id, version, value, this);

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (Plugin.Services == null) return;
            Plugin.Services.Capabilities.RemoveOwner(this);
            Plugin.Services.Operations.RemoveOwner(this);
            Plugin.Services.Products.Remove(Metadata.Guid);
        }
    }

    /// <summary>Values other mods publish by id and version; a reader asks for a version and gets
    /// one of the same major version at least as new.</summary>
    public sealed class CapabilityRegistry
    {
        readonly Dictionary<string, (Version Version, object Value, object Owner)> entries = new Dictionary<string, (Version, object, object)>();

        public void Add(string id, Version version, object value, object owner)
        {
            if (entries.ContainsKey(id)) throw new InvalidOperationException("Capability " + id + " is already offered.");
            entries[id] = (version, value, owner);
        }

        public bool TryResolve<T>(string id, Version version, out T value)
        {
            value = default;
            if (!entries.TryGetValue(id, out var entry) || entry.Version.Major != version.Major || entry.Version < version || !(entry.Value is T typed)) return false;
            value = typed;
            return true;
        }

        public void Remove(string id) => entries.Remove(id);
        internal void RemoveOwner(object owner)
        {
            foreach (string id in entries.Where(e => ReferenceEquals(e.Value.Owner, owner)).Select(e => e.Key).ToList()) entries.Remove(id);
        }
    }

    // ---- step-aside --------------------------------------------------------------------------

    public sealed class ModuleStepAside
    {
        public ModuleStepAside(string product, string module, SourceMod source, string key) { Product = product; Module = module; Source = source; Key = key; }
        public string Product { get; }
        public string Module { get; }
        public SourceMod Source { get; }
        public string Key { get; }
    }

    /// <summary>Which mods each product steps aside for, and the modules that did.</summary>
    public sealed class StepAsideRegistry
    {
        readonly Dictionary<string, List<SourceMod>> declared = new Dictionary<string, List<SourceMod>>();
        readonly List<ModuleStepAside> reports = new List<ModuleStepAside>();
        public IReadOnlyList<ModuleStepAside> Reports => reports;

        public IEnumerable<SourceMod> Declared(string product) => declared.TryGetValue(product, out var list) ? list : Enumerable.Empty<SourceMod>();

        internal void Declare(string product, IEnumerable<SourceMod> sources) => declared[product] = sources.ToList();

        public void ReportModule(ModuleStepAside report)
        {
            reports.RemoveAll(r => r.Product == report.Product && r.Module == report.Module);
            reports.Add(report);
            Plugin.Log.LogInfo("Step-aside: " + report.Product + " module " + report.Module + " stands down for " + report.Source.Name + " (" + report.Source.Guid + ").");
        }

        public void WithdrawModule(string product, string module) => reports.RemoveAll(r => r.Product == product && r.Module == module);
    }

    public static class CyribexStepAside
    {
        public static void Declare(string product, string name, IEnumerable<SourceMod> sources)
        {
            var list = sources.ToList();
            Plugin.Services.StepAside.Declare(product, list);
            Plugin.Log.LogInfo(name + " steps aside for: " + string.Join(", ", list.Select(s => s.Name)) + ".");
        }
    }

    // ---- log and headless ----------------------------------------------------------------------

    public sealed class CyribexLog
    {
        readonly ManualLogSource source;
        CyribexLog(ManualLogSource source) => this.source = source;
        public string Name { get; private set; }
        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source) { Name = name };
        public void Info(string message) => source.LogInfo(message);
        public void Warning(string message) => source.LogWarning(message);
        public void Error(string message) => source.LogError(message);
        public void Verbose(string message) => source.LogDebug(message);
    }

    public static class CyribexHeadless
    {
        /// <summary>False on a process with no screen, such as a dedicated server.</summary>
        public static bool AllowsUi => !Application.isBatchMode;
    }
}
