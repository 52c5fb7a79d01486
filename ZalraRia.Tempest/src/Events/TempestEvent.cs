/*
 * Describes one scheduled world event as a fixed record: a kind, a biome set, a seed and three
 * back-to-back phase lengths counted from a start time, with the phase boundaries derived from
 * them. The constructor rejects any combination that could never run. Equality covers every stored
 * field, so two separately built copies of the same event compare equal.
 */
using System;
using System.Globalization;

namespace ZalraRia.Tempest.Events
{
    /// <summary>
    /// One picture of a world event's phases; identical in every client, no coordinates inside.
    /// </summary>
    public sealed class TempestEvent : IEquatable<TempestEvent>
    {
        /// <summary>
        /// Upper bound for each of the three phase lengths; zero is also accepted, so a phase can
        /// have no length at all.
        /// </summary>
        public const int MaximumPhaseSeconds = 3600;

        public TempestEvent(int serial, EventKind kind, double start, int warningSeconds, int activeSeconds, int clearingSeconds, int seed, WeatherBiome biomes, bool dry = false)
        {
            if (serial < 1)
            {
                throw new ArgumentException("Serial starts at 1.", nameof(serial));
            }
            if (!Enum.IsDefined(typeof(EventKind), kind))
            {
                throw new ArgumentException("Unknown kind.", nameof(kind));
            }
            if (double.IsNaN(start) || double.IsInfinity(start) || start < 0)
            {
                throw new ArgumentException("Expected a finite world time.", nameof(start));
            }

            // Each phase must fall in 0 to MaximumPhaseSeconds, so End is at most three times that
            // past Start.
            Check(warningSeconds, nameof(warningSeconds));
            Check(activeSeconds, nameof(activeSeconds));
            Check(clearingSeconds, nameof(clearingSeconds));

            // Flags only; an empty set or one outside the kind's own list is rejected, else it would never run.
            if (biomes == WeatherBiome.None || (biomes & ~BiomeSets.Allowed(kind)) != 0)
            {
                throw new ArgumentException("Biomes must be a non-empty set this kind allows.", nameof(biomes));
            }
            if (dry && kind != EventKind.Thunderstorm && kind != EventKind.LightningStorm)
            {
                throw new ArgumentException("Only a thunderstorm can be dry.", nameof(dry));
            }

            Serial = serial;
            // A dry storm is one kind, so code matching on the kind cannot miss it.
            Kind = dry ? EventKind.LightningStorm : kind;
            Start = start;
            WarningSeconds = warningSeconds;
            ActiveSeconds = activeSeconds;
            ClearingSeconds = clearingSeconds;
            Seed = seed;
            Biomes = biomes;
        }

        public int Serial { get; }
        public EventKind Kind { get; }
        public double Start { get; }
        public int WarningSeconds { get; }
        public int ActiveSeconds { get; }
        public int ClearingSeconds { get; }
        public int Seed { get; }
        public WeatherBiome Biomes { get; }

        /// <summary>
        /// Read back from Kind, so an event built directly as LightningStorm reports dry even when
        /// dry was left false.
        /// </summary>
        public bool Dry => Kind == EventKind.LightningStorm;

        /// <summary>
        /// The boundaries add up in order; for start 100 and phases 30/600/60, active begins at
        /// 130, clearing at 730 and the event ends at 790.
        /// </summary>
        public double ActiveStart => Start + WarningSeconds;
        public double ClearingStart => ActiveStart + ActiveSeconds;
        public double End => ClearingStart + ClearingSeconds;

        /// <summary>
        /// Every bit of the given biome must be in the set, so a combined value is true only when
        /// all of its biomes are covered, and None is never affected.
        /// </summary>
        public bool Affects(WeatherBiome biome) => biome != WeatherBiome.None && (Biomes & biome) == biome;

        public bool Equals(TempestEvent other) => other != null && Serial == other.Serial && Kind == other.Kind
            && Start.Equals(other.Start) && WarningSeconds == other.WarningSeconds && ActiveSeconds == other.ActiveSeconds
            && ClearingSeconds == other.ClearingSeconds && Seed == other.Seed && Biomes == other.Biomes;

        public override bool Equals(object obj) => Equals(obj as TempestEvent);

        /// <summary>
        /// Hashes only a subset of the fields Equals compares, which still gives equal events equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() => ((((Serial * 397 ^ (int)Kind) * 397) ^ Start.GetHashCode()) * 397) ^ Seed;

        /// <summary>
        /// Invariant formatting keeps the start time's text the same whatever the machine's locale.
        /// </summary>
        public override string ToString()
            => $"{Kind} #{Serial} at {Start.ToString("0.#", CultureInfo.InvariantCulture)} ({WarningSeconds}/{ActiveSeconds}/{ClearingSeconds} s, {BiomeSets.Format(Biomes)})";

        private static void Check(int seconds, string name)
        {
            if (seconds < 0 || seconds > MaximumPhaseSeconds)
            {
                throw new ArgumentException("Phase length out of range.", name);
            }
        }
    }
}
