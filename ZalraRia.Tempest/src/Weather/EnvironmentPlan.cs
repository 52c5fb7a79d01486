/*
 * Maps each Tempest event kind and its phase to the name of a weather environment, and records
 * which game weather each of the mod's seven cloned environments copies and how the clone departs
 * from it. For() is the entry point: it asks Timeline for the event's phase at the given time,
 * then picks the warning, lighter or event environment from the kind. A Blizzard in the DeepNorth
 * biome is swapped for the whiteout clone and its Twilight_Snow. The lookups compare against the
 * string constants, while Clones repeats the clone names as literals, so the two must be changed
 * together.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather
{
    // The environments the weather clock asks the game to have set, and
    // the game weathers each of the mod's own environments is cloned from.
    public static class EnvironmentPlan
    {
        /// <summary>
        /// Clones repeats these seven Tempest_ names as literals, and SourceNames and Source match
        /// them with ordinal equality, so a rename here must be made there too.
        /// </summary>
        public const string BlizzardEnvironment = "Tempest_Blizzard";
        public const string StormEnvironment = "Tempest_Storm";
        public const string DryStormEnvironment = "Tempest_LightningStorm";
        public const string FogEnvironment = "Tempest_Fog";
        public const string AshStormEnvironment = "Tempest_AshStorm";
        public const string MeteorShowerEnvironment = "Tempest_MeteorShower";
        public const string WhiteoutEnvironment = "Tempest_Whiteout";
        public const string Haze = "Misty";
        public const string LightSnow = "Snow";
        public const string LightRain = "LightRain";
        public const string AshHaze = "Ashlands_misty";
        public const string AshRain = "Ashlands_ashrain";
        public const string NorthSnow = "Twilight_Snow";

        public const float WhiteoutWind = 0.9f;

        /// <summary>
        /// Only the blizzard and whiteout clones count as freezing; none of the lighter or warning
        /// weathers appear here.
        /// </summary>
        public static IReadOnlyList<string> FreezingEnvironments { get; } =
            Array.AsReadOnly(new[] { BlizzardEnvironment, WhiteoutEnvironment });

        // Every environment name the mod may ask for.
        public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(new[]
        {
            BlizzardEnvironment,
            StormEnvironment,
            DryStormEnvironment,
            FogEnvironment,
            AshStormEnvironment,
            MeteorShowerEnvironment,
            WhiteoutEnvironment,
            Haze, LightSnow, LightRain, AshHaze, AshRain, NorthSnow,
        });

        /// <summary>
        /// Only the seven cloned environments, without the six lighter weathers that Names adds;
        /// IsEventEnvironment matches against this list.
        /// </summary>
        public static IReadOnlyList<string> EventEnvironments { get; } = Array.AsReadOnly(new[]
        {
            BlizzardEnvironment,
            StormEnvironment,
            DryStormEnvironment,
            FogEnvironment,
            AshStormEnvironment,
            MeteorShowerEnvironment,
            WhiteoutEnvironment,
        });

        // What each one copies.
        public static IReadOnlyList<(string Clone, string Source, bool Dry)> Clones { get; } =
            Array.AsReadOnly(new[]
            {
                ("Tempest_Blizzard", "SnowStorm", false),
                ("Tempest_Storm", "ThunderStorm", false),
                ("Tempest_LightningStorm", "ThunderStorm", true),
                ("Tempest_Fog", "Misty", false),
                ("Tempest_AshStorm", "Ashlands_storm", false),
                ("Tempest_MeteorShower", "Ashlands_meteorshower", false),
                ("Tempest_Whiteout", "Twilight_SnowStorm", false),
            });

        // How a clone departs from its source.
        public enum CloneStyle { Copy, Dry, DenseFog, VisualOnly, Whiteout }

        public const float DenseFogDensity = 0.16f;

        public const float WhiteoutFogDensity = 0.1f;

        /// <summary>
        /// The switch is exact and case-sensitive. LightningStorm is the only Dry clone, matching
        /// the one Dry flag set in Clones. Fog, AshStorm, MeteorShower and Whiteout are VisualOnly,
        /// with Fog also DenseFog and Whiteout also Whiteout. Any other name, including one that is
        /// not a clone at all, falls to Copy.
        /// </summary>
        public static IReadOnlyList<CloneStyle> Styles(string name)
        {
            switch (name)
            {
                case DryStormEnvironment:
                    return new[] { CloneStyle.Dry };
                case FogEnvironment:
                    return new[] { CloneStyle.DenseFog, CloneStyle.VisualOnly };
                case AshStormEnvironment:
                case MeteorShowerEnvironment:
                    return new[] { CloneStyle.VisualOnly };
                case WhiteoutEnvironment:
                    return new[] { CloneStyle.Whiteout, CloneStyle.VisualOnly };
                default:
                    return new[] { CloneStyle.Copy };
            }
        }

        /// <summary>
        /// This is a linear ordinal search of Clones. It returns a one-element array holding the
        /// source, or an empty array when the name is not a clone name in exactly this case.
        /// </summary>
        public static IReadOnlyList<string> SourceNames(string clone)
        {
            foreach (var c in Clones)
                if (c.Clone == clone) return new[] { c.Source };
            return Array.Empty<string>();
        }

        public static bool IsEventEnvironment(string name)
        {
            // Unlike SourceNames, the test ignores case, so "tempest_fog" counts as an event
            // environment.
            if (name == null) return false;
            foreach (var n in EventEnvironments)
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool IsRainEffect(string name)
        {
            // A plain substring test, so "LightRain", "SwampRain" and "Ashlands_ashrain" all count
            // as rain.
            return name != null && name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Raises on any kind whose weather is not one the mod clones.
        public static string Source(EventKind kind)
        {
            // There is no biome here, so Blizzard always resolves through the Tempest_Blizzard
            // clone to SnowStorm.
            var env = EventEnvironment(kind);
            foreach (var c in Clones)
                if (c.Clone == env) return c.Source;
            throw new ArgumentException("Unknown kind.", nameof(kind));
        }

        public static string EventEnvironment(EventKind kind, WeatherBiome biome)
        {
            // Example: Blizzard in DeepNorth gives Tempest_Whiteout; Blizzard anywhere else gives
            // Tempest_Blizzard.
            return Whiteout(kind, biome) ? WhiteoutEnvironment : EventEnvironment(kind);
        }

        public static bool Whiteout(EventKind kind, WeatherBiome biome)
        {
            return kind == EventKind.Blizzard && biome == WeatherBiome.DeepNorth;
        }

        public static string EventEnvironment(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.Blizzard: return BlizzardEnvironment;
                case EventKind.LightningStorm: return DryStormEnvironment;
                case EventKind.DenseFog: return FogEnvironment;
                case EventKind.AshStorm: return AshStormEnvironment;
                case EventKind.MeteorShower: return MeteorShowerEnvironment;
                // Every kind not listed, Thunderstorm included, uses the Tempest_Storm clone;
                // LightningStorm instead uses the dry clone.
                default: return StormEnvironment;
            }
        }
        public static string EventEnvironment(TempestEvent e) { return EventEnvironment(e.Kind); }

        // The lighter weather on either side of an event, or null for none.
        public static string Light(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.Blizzard: return LightSnow;
                case EventKind.Thunderstorm: return LightRain;
                case EventKind.AshStorm: return AshRain;
                // Meteor showers have no lighter weather, so For returns null for them during
                // build-up and clearing.
                case EventKind.MeteorShower: return null;
                // Any other kind, LightningStorm and DenseFog included, steps down to Misty.
                default: return Haze;
            }
        }

        public static string Light(EventKind kind, WeatherBiome biome)
        {
            // A DeepNorth blizzard steps down to Twilight_Snow instead of Snow, matching its
            // whiteout.
            return Whiteout(kind, biome) ? NorthSnow : Light(kind);
        }

        public static string Warning(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.AshStorm: return AshHaze;
                // Meteor showers have no warning weather either.
                case EventKind.MeteorShower: return null;
                default: return Haze;
            }
        }

        // The one environment Tempest may demand here now, or null.
        public static string For(TempestEvent e, double now, WeatherBiome biome, bool gameForced)
        {
            // No event, weather the game itself forces, or a biome outside the event's reach all
            // mean nothing is demanded.
            if (e == null || gameForced || !e.Affects(biome)) return null;
            // Timeline decides the phase from the event's times; any phase not handled below, such
            // as Idle, yields null.
            var state = Timeline.At(e, now);
            switch (state.Phase)
            {
                case EventPhase.Warning:
                    // The last stretch of the warning already shows the
                    // lighter weather.
                    return state.SecondsLeft > BuildUpSeconds
                        ? Warning(e.Kind)
                        : Light(e.Kind, biome);
                case EventPhase.Active:
                    return EventEnvironment(e.Kind, biome);
                case EventPhase.Clearing:
                    return Light(e.Kind, biome);
            }
            return null;
        }

        /// <summary>
        /// Freezing sets both flags, Cold sets only the second, and any other level sets neither.
        /// </summary>
        public static (bool, bool) Flags(FreezeLevel level)
        {
            switch (level)
            {
                case FreezeLevel.Freezing: return (true, true);
                case FreezeLevel.Cold: return (false, true);
                default: return (false, false);
            }
        }

        /// <summary>
        /// The personal override is cleared in every phase except Idle, including the warning
        /// and clearing phases.
        /// </summary>
        public static bool ClearsPersonalOverride(TempestEvent e, double now, WeatherBiome biome)
        {
            // Unlike For, this ignores whether the game forces weather, so the override is cleared
            // even when For returns null for that reason.
            return e != null && e.Affects(biome)
                && Timeline.At(e, now).Phase != EventPhase.Idle;
        }

        /// <summary>
        /// Threshold used by For: the final 60 seconds of the warning phase show the lighter
        /// weather.
        /// </summary>
        public const int BuildUpSeconds = 60;
    }
}
