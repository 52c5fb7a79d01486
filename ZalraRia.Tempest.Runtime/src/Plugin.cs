/*
 * Runs the plugin's lifecycle in two phases. Awake checks that Crucible is ready, registers the
 * product, binds settings and loads translations, and sets Ready only if all of that succeeds.
 * Start runs after plugin discovery. It decides which modules are active, builds the import and
 * the world, sky, strike and badge modules, publishes the capabilities and the console command,
 * applies the assembly's Harmony patches, and sets started last. Update ticks translations once
 * Ready is set, and ticks the other modules only once started is set. A failure in either phase,
 * and OnDestroy, all end in Shutdown, which clears both flags, unpatches and tears modules down in
 * a fixed order.
 */
using System;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Tempest.Config;
using BepInEx.Configuration;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.30")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id and the chainloader key that Source looks up, so
        /// patching and lookups both depend on it.
        /// </summary>
        public const string Guid = "com.cyribex.tempest";
        public const string Name = "Tempest";
        public const string Version = "0.1.15";
        public const string Family = "Runestone";

        private ProductRegistration registration;
        private CyribexLog log;
        /// <summary>
        /// Static so that Import works without an instance; it is built in Start and disposed
        /// during Shutdown's teardown.
        /// </summary>
        private static TempestImport import;
        internal static ProductRegistration Source
        {
            get
            {
                // Goes through the chainloader's loaded instance so static callers can reach the
                // registration; it yields null when the plugin is absent or after Shutdown has
                // nulled the registration.
                return Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info)
                    ? (info.Instance as Plugin)?.registration
                    : null;
            }
        }
        internal static TempestImport Import => import;
        private Harmony harmony;
        private bool started;
        /// <summary>
        /// True only after Awake's try block completes; a failure there, or any later Shutdown,
        /// leaves it false, and Start and Update check it first.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }
        public static TempestConfig Settings { get; private set; }
        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            try
            {
                // Throwing here sends control to the catch, which shuts down rather than leaving a
                // half-registered product.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.SharedCapabilities, Family));
                AllowsUi = CyribexHeadless.AllowsUi;
                Settings = TempestConfig.Bind(Config, log);
                // Subscribed before Ready is set; the handler rebuilds the filter and pushes the
                // result into the running sky.
                Settings.Changed += OnSettingsChanged;
                TempestText.Initialize(Info.Metadata, Logger);
                Ready = true;
                log.Info(AllowsUi ? "Tempest registered; modules start after plugin discovery." : "Tempest registered on a headless process; no UI is created.");
            }
            catch (Exception exception)
            {
                log.Error("Tempest initialization rejected: " + exception.GetType().Name + ": " + exception.Message);
                Shutdown();
            }
        }
        private void Start()
        {
            // After a failed Awake, Start does nothing, because Ready stays false and registration
            // may be null.
            if (!Ready || registration == null || log == null) return;
            try
            {
                // Module decisions come first, because the filter, effects and capabilities
                // consult TempestModules.Active.
                TempestModules.Decide(log);
                import = new TempestImport(Config, Settings, log);
                // Events before the filter and hooks: the schedule must be
                // resolved before anything asks a provider about today.
                TempestWorld.Initialize(log, Config);
                TempestSky.Initialize(log);
                TempestStrikes.Initialize(log);
                TempestBadge.Initialize(log);
                WeatherCapability.Register(registration);
                TempestRemoteCommands.Initialize(registration, log);
                CommandManager.Instance.AddConsoleCommand(new TempestCommand("tempest"));
                // Patching comes last, so no patched EnvMan method reaches the filter before the
                // modules are decided and initialized.
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                started = true;
            }
            catch (Exception exception)
            {
                log.Error("Tempest modules rejected: " + exception.GetType().Name + ": " + exception.Message);
                Shutdown();
            }
        }
        private void Update()
        {
            if (!Ready) return;
            TempestText.Tick();
            // Translations need only a successful Awake; module ticks wait until Start has
            // completed.
            if (!started || log == null) return;
            TempestModules.Tick(log);
            TempestSeasons.Tick();
            TempestWorld.Tick(Time.deltaTime);
            TempestSky.Tick();
            TempestStrikes.Tick();
            TempestBadge.Tick();
            TempestRemoteCommands.Tick();

        }
        /// <summary>
        /// The cache is dropped before the sky flags change, so Reapply builds a fresh filter from
        /// the new settings.
        /// </summary>
        private static void OnSettingsChanged()
        {
            TempestFilter.Invalidate();
            TempestSky.UpdateFlags();
            TempestFilter.Reapply();
        }
        private void OnDestroy() => Shutdown();
        /// <summary>
        /// Runs after failures as well as on destroy, so every step tolerates parts that were never
        /// built, through null-conditional calls and per-step try blocks.
        /// </summary>
        private void Shutdown()
        {
            // Flags are cleared first so that Update stops ticking modules that are about to be
            // torn down.
            Ready = false;
            started = false;
            // Unpatching precedes module teardown, so patched EnvMan methods stop calling into
            // modules that are shutting down.
            try { harmony?.UnpatchAll(harmony.Id); }
            catch (Exception exception) { log?.Warning("Tempest unpatch: " + exception.GetType().Name); }
            harmony = null;
            Action[] teardown =
            {
                TempestRemoteCommands.Shutdown,
                TempestStrikes.Shutdown,
                TempestBadge.Shutdown,
                TempestSky.Shutdown,
                TempestSeasons.Shutdown,
                TempestFilter.Shutdown,
                // Before the files are released, and before modules decay.
                TempestWorld.Shutdown,
                () => { import?.Dispose(); },
                TempestModules.Reset,
                TempestText.Shutdown
            };
            // Each step runs in its own try block, so one failing shutdown does not skip the rest;
            // a failure is logged only by its exception type.
            foreach (Action step in teardown)
            {
                try { step(); }
                catch (Exception exception) { log?.Warning("Tempest teardown: " + exception.GetType().Name); }
            }
            import = null;
            Settings?.Shutdown();
            Settings = null;
            // The registration is released last; after this, Source returns null.
            registration?.Dispose();
            registration = null;
        }
    }
}
