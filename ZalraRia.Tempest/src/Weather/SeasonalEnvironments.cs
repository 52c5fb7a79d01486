/*
 * Maps the game's per-season environment names to their plain weather and back. Bases maps each
 * seasonal name, such as "Rain Winter", to its base. Variants is built from Bases and holds, for
 * each base, a four-slot array indexed by season: slot 0 stays empty and slots 1 to 3 hold Summer,
 * Fall and Winter. ForSeason uses both to pick a season's variant, but only when the caller's
 * exists check accepts that name.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather
{
    // Where weather differs by season, the game carries one weather per
    // season as its own environment ("Rain Winter" is Rain while winter
    // is the season).
    public static class SeasonalEnvironments
    {
        // base | " Summer" | " Fall" | " Winter" - one line per weather.
        private static readonly Dictionary<string, string> Bases = Build();
        /// <summary>
        /// The index is the season number; index 0 has no suffix, and no variant is ever stored for
        /// it.
        /// </summary>
        private static readonly string[] Suffixes = { "", " Summer", " Fall", " Winter" };
        /// <summary>
        /// Static initializers run in declaration order, so Variants must stay below Bases and
        /// Suffixes; if it moved above them, BuildVariants would read null.
        /// </summary>
        private static readonly Dictionary<string, string[]> Variants = BuildVariants();

        private static Dictionary<string, string[]> BuildVariants()
        {
            var all = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, baseName) in Bases)
            {
                // Example: "SwampRain Summer", "SwampRain Fall" and "SwampRain Winter" fill slots
                // 1 to 3 of one array under "SwampRain", while "Rain" fills only slot 3.
                if (!all.TryGetValue(baseName, out var names)) all.Add(baseName, names = new string[4]);
                for (var season = 1; season <= 3; season++)
                    if (name.EndsWith(Suffixes[season], StringComparison.Ordinal)) names[season] = name;
            }
            return all;
        }

        private static Dictionary<string, string> Build()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void each(string suffix, string[] names)
            {
                // Add throws on a repeated name, which would fail the type's static
                // initialization.
                foreach (var n in names) result.Add(n + suffix, n);
            }
            each(" Summer", new[] { "Clear", "Misty", "DeepForest Mist", "Mistlands_clear", "Heath clear", "SwampRain", "Swamp" });
            each(" Fall", new[] { "ThunderStorm", "SwampRain" });
            each(" Winter", new[] { "Rain", "LightRain", "ThunderStorm", "Clear", "Misty", "DeepForest Mist", "SwampRain", "Mistlands_clear", "Mistlands_rain", "Mistlands_thunder", "Heath clear", "Snow", "SnowStorm", "Darklands_dark" });
            return result;
        }

        // The plain name behind a seasonal one; any other name as it is.
        public static string BaseName(string name)
        {
            return name != null && Bases.TryGetValue(name, out var b) ? b : name;
        }

        public static string ForSeason(string name, int season, Func<string, bool> exists)
        {
            // Season 0 or anything outside 1 to 3, an empty name and event environments all come
            // back unchanged.
            if (string.IsNullOrEmpty(name) || season < 1 || season > 3
                || EnvironmentPlan.IsEventEnvironment(name))
                return name;
            string v;
            // A missing slot, or a variant that exists rejects, also returns the name as given.
            if (Variants.TryGetValue(BaseName(name), out var names) && (v = names[season]) != null
                && exists(v))
                return v;
            return name;
        }

    }
}
