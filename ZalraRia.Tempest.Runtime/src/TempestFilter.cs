/*
 * Applies the configured weather filter to the game's environment manager. Current builds the
 * filter from Plugin.Settings and caches it under a key made from the disabled-environment setting
 * and a seasonal stamp. It returns null when the Filter module is inactive, and Allows then lets
 * everything through. Harmony patches drop blocked entries from the available environment list and
 * scale the weights of the rest. They also redirect queued, forced and set environments to a
 * fallback. Reapply pushes a settings change into a running EnvMan, and Invalidate clears the
 * cache so the next read rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Weather;
using HarmonyLib;

namespace ZalraRia.Tempest.Runtime
{
    public static class TempestFilter
    {
        private static WeatherFilter cached;
        private static TempestConfig cachedSettings;
        private static string cachedKey;
        /// <summary>
        /// The current policy, rebuilt only when its source (or the tracking
        /// that produces the seasonal half of it) has moved. Nothing cares
        /// about it being kept, only about it not being remade a hundred
        /// times a second inside a patch.
        /// </summary>
        public static WeatherFilter Current
        {
            get
            {
                var settings = Plugin.Settings;
                if (settings == null || !TempestModules.Active(TempestModule.Filter)) return null;
                // The cache is rebuilt when the settings object is replaced or when the key
                // changes, for example because a seasonal stamp moved.
                string key = CacheKey(settings);
                if (cached == null || !ReferenceEquals(cachedSettings, settings) || cachedKey != key)
                {
                    cached = settings.Filter();
                    cachedSettings = settings;
                    cachedKey = key;
                }
                return cached;
            }
        }

        private static string CacheKey(TempestConfig settings)
        {
            string disabled = settings.Get<string>(Config.TempestSettings.Filter.OtherDisabled) ?? "";
            // The length prefix keeps keys unambiguous when the disabled text contains '|':
            // disabled "a|b" with stamp "c" gives "3|a|b|c".
            return disabled.Length.ToString(CultureInfo.InvariantCulture) + "|" + disabled + "|" + TempestSeasons.FilterStamp(settings);
        }
        public static void Invalidate() { cached = null; cachedSettings = null; cachedKey = null; }
        public static void Shutdown() { Invalidate(); }
        public static bool Allows(string environment)
        {
            WeatherFilter filter = Current;
            if (filter == null || string.IsNullOrEmpty(environment)) return true;
            // The environment that the sky module is applying always passes, so its own switch is
            // never redirected.
            if (environment == TempestSky.Applying) return true;
            return filter.Allows(environment);
        }
        public static string FilterOverride(EnvMan envMan, string result)
        {
            // A blocked result becomes null, and a blocked debug environment is cleared so that it
            // is not requested again.
            if (string.IsNullOrEmpty(result) || Allows(result)) return result;
            if (!string.IsNullOrEmpty(envMan.m_debugEnv) && !Allows(envMan.m_debugEnv)) envMan.m_debugEnv = "";
            return null;
        }
        public static EnvSetup Fallback(EnvMan envMan, BiomeSector biome)
        {
            if (envMan == null) return null;
            // Candidate names come from the biome's non-null environment entries; when no biome is
            // given, no candidate names are passed.
            var names = biome == null ? null : envMan.GetBiomeEnvSetup(biome.Biome)?.m_environments?.Where(envEntry => envEntry != null).Select(entry => entry.m_environment);
            string fallback = WeatherFilter.Fallback(
                names,
                name => envMan.GetEnv(name) != null,
                envMan.GetDefaultEnv()?.m_name);
            // The seasonal module may then substitute an event environment, which is checked with
            // the same predicate.
            fallback = TempestSeasons.EventEnvironment(fallback, name => envMan.GetEnv(name) != null);
            return fallback == null ? null : envMan.GetEnv(fallback);
        }
        public static void Reapply()
        {
            EnvMan envMan = EnvMan.instance;
            // When the filter is off there is nothing to correct, because Current being null means
            // everything is allowed.
            if (envMan == null || Current == null) return;
            if (!string.IsNullOrEmpty(envMan.m_debugEnv) && !Allows(envMan.m_debugEnv)) envMan.m_debugEnv = "";
            if (!string.IsNullOrEmpty(envMan.m_forceEnv) && !Allows(envMan.m_forceEnv)) envMan.m_forceEnv = "";
            envMan.m_environmentPeriod = -1L;
            // No biome is passed, so the replacement comes from the default-environment path.
            EnvSetup replacement = Fallback(envMan, null);
            if (replacement == null) return;
            if (envMan.m_nextEnv != null && !Allows(envMan.m_nextEnv.m_name)) envMan.m_nextEnv = replacement;
            EnvSetup current = envMan.GetCurrentEnvironment();
            // A blocked current environment is swapped right away by setting the instant-switch
            // timer and the current field, and by queueing the replacement.
            if (current != null && !Allows(current.m_name))
            {
                envMan.m_forceInstantEnvSwitchTimer = 2f;
                envMan.m_currentEnv = replacement;
                envMan.QueueEnvironment(replacement);
            }
        }
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetAvailableEnvironments))]
        private static class GetAvailableEnvironmentsPatch
        {
            /// <summary>
            /// Ordered after the two named patchers, so it filters their final list.
            /// </summary>
            [HarmonyAfter("com.cyribex.solstice", "com.zalraria.solstice")]
            private static void Postfix(EnvMan __instance, BiomeSector biome, ref List<EnvEntry> __result)
            {
                WeatherFilter filter = Current;
                if (__result == null || __result.Count == 0 || filter == null) return;
                // When every entry is null, or allowed at weight 1, the original list is returned
                // untouched and nothing is allocated.
                if (__result.All(entry => entry == null || (Allows(entry.m_environment) && filter.Weight(entry.m_environment) == 1f))) return;
                var adjusted = new List<EnvEntry>(__result.Count);
                foreach (EnvEntry entry in __result)
                {
                    if (entry == null || !Allows(entry.m_environment)) continue;
                    float multiplier = filter.Weight(entry.m_environment);
                    // Entries are copied rather than edited, so the original entry keeps its
                    // weight; weight 2 with multiplier 0.5 gives a new entry of weight 1.
                    adjusted.Add(multiplier == 1f ? entry : new EnvEntry
                    {
                        m_environment = entry.m_environment,
                        m_env = entry.m_env,
                        m_weight = entry.m_weight * multiplier,
                        m_ashlandsOverride = entry.m_ashlandsOverride,
                        m_deepnorthOverride = entry.m_deepnorthOverride
                    });
                }
                // If filtering removed everything, a single fallback entry of weight 1 keeps the
                // biome supplied with weather; with no fallback, the original list stands.
                if (adjusted.Count == 0)
                {
                    EnvSetup replacement = Fallback(__instance, biome);
                    if (replacement == null) return;
                    adjusted.Add(new EnvEntry { m_environment = replacement.m_name, m_weight = 1f, m_env = replacement });
                }
                __result = adjusted;
            }
        }
        /// <summary>
        /// All four prefixes follow one rule: an empty or allowed value passes unchanged, a blocked
        /// one is replaced by the biome-less fallback, and it stays as it is when there is no
        /// fallback.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.QueueEnvironment), typeof(string))]
        private static class QueueEnvironmentNamePatch
        {
            private static void Prefix(EnvMan __instance, ref string name)
            {
                if (string.IsNullOrEmpty(name) || Allows(name)) return;
                EnvSetup replacement = Fallback(__instance, null);
                if (replacement != null) name = replacement.m_name;
            }
        }
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.QueueEnvironment), typeof(EnvSetup))]
        private static class QueueEnvironmentSetupPatch
        {
            private static void Prefix(EnvMan __instance, ref EnvSetup env)
            {
                if (env == null || Allows(env.m_name)) return;
                EnvSetup replacement = Fallback(__instance, null);
                if (replacement != null) env = replacement;
            }
        }
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetForceEnvironment))]
        private static class SetForceEnvironmentPatch
        {
            private static void Prefix(EnvMan __instance, ref string env)
            {
                if (string.IsNullOrEmpty(env) || Allows(env)) return;
                EnvSetup replacement = Fallback(__instance, null);
                if (replacement != null) env = replacement.m_name;
            }
        }
        /// <summary>
        /// The parameter types select the six-argument SetEnv overload.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv), typeof(EnvSetup), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float))]
        private static class SetEnvPatch
        {
            private static void Prefix(EnvMan __instance, ref EnvSetup env)
            {
                if (env == null || Allows(env.m_name)) return;
                EnvSetup replacement = Fallback(__instance, null);
                if (replacement != null) env = replacement;
            }
        }
    }
}
