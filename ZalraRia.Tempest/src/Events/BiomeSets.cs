using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Tempest.Events
{
    /// <summary>
    /// Maps and bits go through one table, so a set neither drops nor scrambles a biome.
    /// </summary>
    public static class BiomeSets
    {
        /// <summary>
        /// The one order used to read and write names; a biome missing here is never parsed or
        /// formatted.
        /// </summary>
        private static readonly WeatherBiome[] Order =
        {
            WeatherBiome.Meadows, WeatherBiome.BlackForest, WeatherBiome.Swamp,
            WeatherBiome.Mountain,
            WeatherBiome.Plains, WeatherBiome.Ocean, WeatherBiome.Mistlands, WeatherBiome.AshLands, WeatherBiome.DeepNorth
        };
        /// <summary>
        /// Blizzard builds on this set; the default case repeats it by hand and adds Ocean.
        /// </summary>
        private const WeatherBiome Lowlands = WeatherBiome.Meadows | WeatherBiome.Swamp | WeatherBiome.BlackForest | WeatherBiome.Plains;

        /// <summary>
        /// The biomes a kind may run in.
        /// </summary>
        public static WeatherBiome Allowed(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.Blizzard:
                    return Lowlands | WeatherBiome.DeepNorth;

                case EventKind.AshStorm:
                    return WeatherBiome.AshLands;

                case EventKind.MeteorShower:
                    // Lightning's ground and the wastes, nowhere else.
                    return WeatherBiome.Plains | WeatherBiome.AshLands;

                default:
                    // Thunderstorm, LightningStorm and DenseFog land here, so a new kind gets this
                    // set until it has a case of its own.
                    return WeatherBiome.Meadows | WeatherBiome.Swamp | WeatherBiome.BlackForest | WeatherBiome.Plains | WeatherBiome.Ocean;
            }
        }

        /// <summary>
        /// Blizzards start in the meadows, the black forest and the deep north; the rest start open.
        /// </summary>
        public static WeatherBiome Default(EventKind kind)
        {
            // Blizzard's default leaves out Swamp and Plains though Allowed has both; every other
            // kind defaults to its whole allowed set.
            return kind == EventKind.Blizzard ? WeatherBiome.Meadows | WeatherBiome.BlackForest | WeatherBiome.DeepNorth : Allowed(kind);
        }

        /// <summary>
        /// Known names the kind allows, merged; junk, unknown and disallowed names are dropped.
        /// </summary>
        public static WeatherBiome Parse(EventKind kind, string text)
        {
            WeatherBiome result = WeatherBiome.None;
            // A null text is taken as empty and gives None.
            foreach (string raw in (text ?? "").Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                foreach (WeatherBiome b in Order)
                {
                    // Matching is by enum name, ignoring case, so "swamp" and "SWAMP" both give
                    // Swamp.
                    if (string.Equals(b.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        result |= b;
                    }
                }
            }
            // A name the kind does not allow is read and then cut here, so "Swamp, AshLands" for
            // AshStorm gives AshLands only.
            return result & Allowed(kind);
        }

        /// <summary>
        /// Real names in a fixed order, empty if empty.
        /// </summary>
        public static string Format(WeatherBiome biomes) => string.Join(", ", Order.Where(b => (biomes & b) != 0).Select(b => b.ToString()));

        /// <summary>
        /// The saved spelling of whatever was asked for.
        /// </summary>
        public static string Normalize(EventKind kind, string text) => Format(Parse(kind, text));

        /// <summary>
        /// The given names this kind does not allow (none if <c>text</c> is empty).
        /// </summary>
        public static IReadOnlyList<string> Dropped(EventKind kind, string text)
        {
            List<string> dropped = new List<string>();
            WeatherBiome allowed = Allowed(kind);
            foreach (string raw in (text ?? "").Split(','))
            {
                string name = raw.Trim();
                // Empty pieces are skipped; a name is kept as typed when it is unknown or known
                // but not allowed for this kind.
                if (name.Length != 0 && !Order.Any(b => (allowed & b) != 0 && string.Equals(b.ToString(), name, StringComparison.OrdinalIgnoreCase)))
                {
                    dropped.Add(name);
                }
            }
            return dropped;
        }

        /// <summary>
        /// True for exactly one flag: 4 &amp; 3 is 0, while 6 &amp; 5 is 4.
        /// </summary>
        public static bool IsSingle(WeatherBiome biome) => biome != WeatherBiome.None && (biome & (biome - 1)) == 0;

        public static IEnumerable<WeatherBiome> All => Order;
    }
}
