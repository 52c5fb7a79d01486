/*
 * Adds cloned and restyled game environments to EnvMan, and chooses the current storm event's
 * environment whenever the game asks for its environment override. Harmony postfixes build the
 * clones after EnvMan.Awake and again after ZoneSystem.SetupLocations, and the override postfix
 * rebuilds a missing one on demand. A separate personal hold writes a chosen environment into
 * EnvMan.m_debugEnv. Tick releases that hold when the setting is off, an event takes the sky back,
 * its timer runs out or other code replaces the value.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Weather;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Adds the plan's environments to the game's own weather system, applies the current event's
    /// environment, and respects another mod's hold on the weather.
    /// </summary>
    public static class TempestSky
    {
        /// <summary>
        /// Clone names already warned about; Shutdown does not clear it, so each missing source is
        /// reported at most once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static CyribexLog log;
        /// <summary>
        /// Throttle for on-demand clone building in OverridePatch: the name last retried, and the
        /// unscaled time before which that same name is not retried.
        /// </summary>
        private static float nextRetry;
        private static string lastWanted;
        /// <summary>
        /// The personal hold: the name written into m_debugEnv, whether the hold ignores its timer,
        /// and the Time.time at which it expires; personal is null when no hold is active.
        /// </summary>
        private static string personal;
        private static bool personalFrozen;
        private static float personalUntil;

        /// <summary>
        /// Set by OverridePatch to the environment it returned, and cleared to null at the start of
        /// each call.
        /// </summary>
        public static string Applying { get; private set; }

        public static void Initialize(CyribexLog logger)
        {
            log = logger;
        }

        public static void UpdateFlags()
        {
            EnvMan envMan = EnvMan.instance;
            TempestConfig settings = Plugin.Settings;
            if (envMan == null || settings == null) return;

            (bool freezing, bool chilled) = EnvironmentPlan.Flags(
                settings.Get(TempestSettings.Effects.BlizzardFreezing));
            // Flags turns the blizzard setting into freezing and cold values, used for day and
            // night alike; environments not yet registered are skipped, and CreateClones calls
            // this again after adding clones.
            foreach (string name in EnvironmentPlan.FreezingEnvironments)
            {
                EnvSetup setup = envMan.GetEnv(name);
                if (setup == null) continue;
                setup.m_isFreezing = freezing;
                setup.m_isFreezingAtNight = freezing;
                setup.m_isCold = chilled;
                setup.m_isColdAtNight = chilled;
            }
        }

        /// <summary>Point the game's own fog and wind at one of its environments, for a while.</summary>
        public static bool SetPersonal(string environment, bool freeze)
        {
            EnvMan envMan = EnvMan.instance;
            EnvSetup setup = envMan?.GetEnv(environment);
            if (envMan == null || setup == null) return false;

            personal = setup.m_name;
            personalFrozen = freeze;
            // A hold lasts the game's environment duration, but never less than 60 seconds: a
            // duration of 20 gives Time.time + 60, and a duration of 300 gives Time.time + 300.
            personalUntil = Time.time + Math.Max(60L, envMan.m_environmentDuration);
            envMan.m_debugEnv = personal;
            return true;
        }

        public static void ResetPersonal()
        {
            EnvMan envMan = EnvMan.instance;
            // m_debugEnv is cleared only while it still holds our name, so a value set by other
            // code is left alone.
            if (envMan != null && personal != null && envMan.m_debugEnv == personal) envMan.m_debugEnv = "";
            personal = null;
        }

        public static bool HasPersonal => personal != null;

        public static void Tick()
        {
            if (personal == null) return;

            TempestConfig settings = Plugin.Settings;
            EnvMan envMan = EnvMan.instance;
            // Someone else changed the forced environment, so the hold is no longer ours.
            if (envMan == null || settings == null || envMan.m_debugEnv != personal)
            {
                personal = null;
                return;
            }

            if (!TempestModules.Active(TempestModule.Override) || !settings.Get(TempestSettings.Cheats.PersonalOverride))
            {
                ResetPersonal();
                return;
            }

            // When ClearsPersonalOverride accepts the current event, the hold is released and the
            // player gets a centred message.
            if (TempestModules.Active(TempestModule.Events)
                && EnvironmentPlan.ClearsPersonalOverride(TempestWorld.Current, TempestWorld.Now, TempestWorld.LocalBiome))
            {
                ResetPersonal();
                if (log != null) TempestText.Centre(TempestText.Text("override_cleared"), log);
                return;
            }

            // A frozen hold has no timer of its own.
            if (!personalFrozen && Time.time >= personalUntil) ResetPersonal();
        }

        public static void Shutdown()
        {
            ResetPersonal();
            Applying = null;
            lastWanted = null;
            log = null;
        }

        private static void CreateClones(EnvMan envMan, bool warn = true)
        {
            // Each planned clone is built at most once, because a name already registered is
            // skipped; the repeated calls from both patches and from the retry add no duplicates.
            foreach ((string name, string source, bool _) in EnvironmentPlan.Clones)
            {
                if (envMan.GetEnv(name) != null) continue;

                // Candidate source names are tried in order, and the first one found wins; source
                // itself appears only in the warning.
                var names = EnvironmentPlan.SourceNames(name);
                EnvSetup original = null;
                foreach (string candidate in names)
                {
                    if ((original = Find(envMan, candidate)) != null) break;
                }
                if (original == null)
                {
                    // With warn false, as from the Awake patch, a missing source is skipped
                    // without marking its name, so a later pass that warns can still report it.
                    if (warn && Warned.Add(name))
                    {
                        log?.Warning(
                            "Game environment " + source + " not found; " + name +
                            " keeps the game's weather. Available environments: " + AllNames(envMan) + ".");
                    }
                    continue;
                }

                EnvSetup clone = original.Clone();
                clone.m_name = name;
                foreach (var style in EnvironmentPlan.Styles(name))
                {
                    if (style == EnvironmentPlan.CloneStyle.Dry) MakeDry(clone);
                    else if (style == EnvironmentPlan.CloneStyle.DenseFog) MakeDense(clone);
                    else if (style == EnvironmentPlan.CloneStyle.Whiteout) MakeWhiteout(clone);
                    else if (style == EnvironmentPlan.CloneStyle.VisualOnly) KeepVisuals(clone, name);
                }

                envMan.AppendEnvironment(clone);
            }

            UpdateFlags();
        }

        private static string AllNames(EnvMan envMan)
        {
            var names = new List<string>();
            foreach (EnvSetup candidate in envMan.m_environments ?? new List<EnvSetup>())
            {
                if (candidate != null && candidate.m_name != null) names.Add(candidate.m_name);
            }
            if (names.Count == 0) return "none";

            // Example: three environments A, B and C give "3: A, B, C"; longer text is cut to 4000
            // characters plus " ...".
            string message = names.Count + ": " + string.Join(", ", names);
            return message.Length > 4000 ? message.Substring(0, 4000) + " ..." : message;
        }

        /// <summary>
        /// Looks an environment up by its exact name first, then by its name ignoring case.
        /// </summary>
        private static EnvSetup Find(EnvMan envMan, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            EnvSetup setup = envMan.GetEnv(name);
            if (setup != null || envMan.m_environments == null) return setup;

            foreach (EnvSetup candidate in envMan.m_environments)
            {
                if (candidate != null && string.Equals(candidate.m_name, name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        private static void MakeDense(EnvSetup clone)
        {
            // Fog is only ever raised to the dense level, so a source that is already denser keeps
            // its own value.
            clone.m_fogDensityDay = Math.Max(clone.m_fogDensityDay, EnvironmentPlan.DenseFogDensity);
            clone.m_fogDensityNight = Math.Max(clone.m_fogDensityNight, EnvironmentPlan.DenseFogDensity);
        }

        private static void MakeWhiteout(EnvSetup clone)
        {
            clone.m_fogDensityDay = Math.Max(clone.m_fogDensityDay, EnvironmentPlan.WhiteoutFogDensity);
            clone.m_fogDensityNight = Math.Max(clone.m_fogDensityNight, EnvironmentPlan.WhiteoutFogDensity);
            clone.m_windMin = Math.Max(clone.m_windMin, EnvironmentPlan.WhiteoutWind);
            clone.m_windMax = Math.Max(clone.m_windMax, 1f);
        }

        private static void KeepVisuals(EnvSetup clone, string name)
        {
            GameObject[] original = clone.m_psystems;
            if (original == null) return;

            // Null entries are kept. Any entry with a network view, projectile or area effect
            // anywhere in its children, inactive ones included, is dropped, so the clone keeps the
            // look without the source's gameplay objects.
            GameObject[] kept = Array.FindAll(original, p => p == null
                || (p.GetComponentInChildren<ZNetView>(true) == null
                    && p.GetComponentInChildren<Projectile>(true) == null
                    && p.GetComponentInChildren<Aoe>(true) == null));
            if (kept.Length != original.Length)
                log?.Info(name + ": " + (original.Length - kept.Length) + " gameplay effect(s) of the source left out.");
            clone.m_psystems = kept;
        }

        private static void MakeDry(EnvSetup clone)
        {
            clone.m_isWet = false;

            GameObject[] original = clone.m_psystems;
            if (original == null) return;

            // Effects are matched by name through IsRainEffect; if none is removed, a warning is
            // logged and the clone keeps all of its effects.
            GameObject[] kept = Array.FindAll(original, p => p == null || !EnvironmentPlan.IsRainEffect(p.name));
            if (kept.Length == original.Length)
                log?.Warning("No rain effect found in ThunderStorm; the lightning storm may still show rain.");
            clone.m_psystems = kept;
        }

        [HarmonyPatch(typeof(EnvMan), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(EnvMan __instance)
            {
                try
                {
                    // This pass runs without warnings; a source missing here is tried again, with
                    // warnings, after the location setup and in OverridePatch.
                    CreateClones(__instance, false);
                }
                catch (Exception exception)
                {
                    log?.Warning("Tempest environments not created: " + exception.GetType().Name);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
        private static class LocationsPatch
        {
            private static void Postfix()
            {
                try
                {
                    if (EnvMan.instance != null) CreateClones(EnvMan.instance, true);
                }
                catch (Exception exception)
                {
                    log?.Warning("Tempest environments not created after the location lists: " + exception.GetType().Name);
                }
            }
        }

        [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
        private static class OverridePatch
        {
            /// <summary>
            /// Low priority makes this postfix run after those of normal priority, so it sees any
            /// override they set.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(EnvMan __instance, ref string __result)
            {
                __result = TempestFilter.FilterOverride(__instance, __result);
                Applying = null;
                // An override from elsewhere or a forced environment takes precedence, and nothing
                // is chosen without the events module or a local player.
                if (!string.IsNullOrEmpty(__result) || !string.IsNullOrEmpty(__instance.m_forceEnv)) return;
                if (!TempestModules.Active(TempestModule.Events) || Player.m_localPlayer == null) return;

                string wanted = EnvironmentPlan.For(TempestWorld.Current, TempestWorld.Now, TempestWorld.LocalBiome, false);
                // The season hook may swap the event's environment, and the predicate lets it pick
                // only environments that are registered.
                wanted = TempestSeasons.EventEnvironment(wanted,
                    name => EnvMan.instance != null && Find(EnvMan.instance, name) != null);
                EnvSetup setup = Find(__instance, wanted);
                // A missing event environment triggers another clone pass: at once when the wanted
                // name changes, otherwise at most once per 10 unscaled seconds.
                if (setup == null && EnvironmentPlan.IsEventEnvironment(wanted)
                    && (wanted != lastWanted || Time.unscaledTime >= nextRetry))
                {
                    lastWanted = wanted;
                    nextRetry = Time.unscaledTime + 10f;
                    CreateClones(__instance, true);
                    setup = Find(__instance, wanted);
                }
                if (setup == null) return;

                Applying = setup.m_name;
                // The registered name is returned, which can differ in letter case from wanted
                // when Find matched it case-insensitively.
                __result = setup.m_name;
            }
        }
    }
}
