using System;
using System.Collections.Generic;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Config
{
    /// <summary>
    /// Shipped values only this one supersedes, one transition step at a time.
    /// </summary>
    public static class DefaultUpgrades
    {
        /// <summary>Blizzard meadows and black forest, what an older default wrote before the deep north.</summary>
        public const string BlizzardBiomesBeforeDeepNorth = "Meadows, BlackForest";

        /// <summary>
        /// Maps a setting to the exact text an older default wrote; only an exact ordinal match is
        /// upgraded.
        /// </summary>
        private static readonly Dictionary<TempestSetting<string>, string> earlier = new Dictionary<TempestSetting<string>, string>
        {
            [TempestSettings.Schedule.BlizzardBiomes] = BlizzardBiomesBeforeDeepNorth
        };

        /// <summary>
        /// What the store should write when the reader found this saved value: the current default on one
        /// of these one-step predecessors, null otherwise (and on anything already deliberate).
        /// </summary>
        public static string Upgrade(TempestSetting setting, string saved)
        {
            // A differently spaced or cased value counts as a deliberate choice and is left alone.
            if (!(setting is TempestSetting<string> text) || saved == null || !earlier.TryGetValue(text, out string before) || !string.Equals(saved, before, StringComparison.Ordinal))
            {
                return null;
            }
            return text.Default;
        }

        /// <summary>
        /// A non-empty blizzard set saved on the blizzard setting without the deep north.
        /// </summary>
        public static bool MissesDeepNorth(TempestSetting setting, string saved)
        {
            // Compared by reference, so only this one setting object answers.
            if (!ReferenceEquals(setting, TempestSettings.Schedule.BlizzardBiomes) || saved == null)
            {
                return false;
            }
            // Parsed, so spelling and order do not matter; an empty or all-junk value gives None
            // and is not flagged.
            WeatherBiome biomes = BiomeSets.Parse(EventKind.Blizzard, saved);
            return biomes != WeatherBiome.None && (biomes & WeatherBiome.DeepNorth) == 0;
        }
    }
}
