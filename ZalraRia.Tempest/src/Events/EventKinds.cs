using System;
using System.Collections.Generic;

namespace ZalraRia.Tempest.Events
{
    /// <summary>
    /// The kinds, the ones a daily roll draws, and what each kind does.
    /// </summary>
    public static class EventKinds
    {
        /// <summary>
        /// Every declared kind in enum order, read once; a new enum member appears here with no
        /// edit.
        /// </summary>
        public static IReadOnlyList<EventKind> All { get; } = Array.AsReadOnly((EventKind[])Enum.GetValues(typeof(EventKind)));

        /// <summary>
        /// The kinds a roll may pick; LightningStorm is left out, since it is rolled as a dry
        /// Thunderstorm.
        /// </summary>
        public static IReadOnlyList<EventKind> Rolled { get; } = Array.AsReadOnly(new[]
        {
            EventKind.Blizzard, EventKind.Thunderstorm, EventKind.DenseFog, EventKind.AshStorm, EventKind.MeteorShower
        });

        public static string Token(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.Blizzard: return "blizzard";
                case EventKind.Thunderstorm: return "thunderstorm";
                case EventKind.LightningStorm: return "lightning_storm";
                case EventKind.DenseFog: return "dense_fog";
                case EventKind.AshStorm: return "ash_storm";
                case EventKind.MeteorShower: return "meteor_shower";
            }
            // Reached only by a value outside the enum, since every named kind returns above.
            throw new ArgumentException("Unknown kind.", nameof(kind));
        }

        public static bool Strikes(EventKind kind) => kind == EventKind.Thunderstorm || kind == EventKind.LightningStorm || kind == EventKind.MeteorShower;

        public static bool Lightning(EventKind kind) => kind == EventKind.Thunderstorm || kind == EventKind.LightningStorm;

        public static bool NightOnly(EventKind kind) => kind == EventKind.MeteorShower;

        /// <summary>
        /// DenseFog, AshStorm and MeteorShower; every other kind answers false.
        /// </summary>
        public static bool Extended(EventKind kind) => kind == EventKind.DenseFog || kind == EventKind.AshStorm || kind == EventKind.MeteorShower;
    }
}
