/*
 * Reads the season that a season mod publishes as a semicolon-separated key=value banner, and
 * parses comma-separated per-weather multipliers. SeasonFactsReader.Poll, at most once a second,
 * fetches the current text through a resolver delegate, hands it to SeasonReading.TryRead and
 * keeps the result. Null text, any parse failure or any exception becomes an unavailable reading.
 * SeasonalWeights parses its text once at construction; Multiplier then maps an environment name
 * to its base with SeasonalEnvironments.BaseName and consults WeatherSwitches before looking the
 * weight up.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Tempest.Weather
{
    public readonly struct SeasonReading
    {
        private SeasonReading(int season, bool effects)
        {
            Season = season;
            Effects = effects;
            // Available is set only here, so a default reading, which every failed read produces,
            // has Available false along with season 0 and no effects.
            Available = true;
        }

        public int Season { get; }
        public bool Effects { get; }
        public bool Available { get; }

        public static bool TryRead(string facts, out SeasonReading reading)
        {
            reading = default;
            // Empty text, or text over 16384 characters, is rejected before splitting.
            if (string.IsNullOrEmpty(facts) || facts.Length > 16 * 1024) return false;
            var ints = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pair in facts.Split(';'))
            {
                var separator = pair.IndexOf('=');
                // Pieces without '=' or with an empty key are skipped rather than failing the
                // read.
                if (separator <= 0) continue;
                var key = pair.Substring(0, separator);
                // Keys other than these six are ignored.
                if (key != "season" && key != "effects" && key != "day" && key != "length" && key != "doy" && key != "year") continue;
                // A repeated known key, or a known key whose value is not an invariant integer,
                // fails the whole read.
                if (ints.ContainsKey(key) || !int.TryParse(pair.Substring(separator + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var n)) return false;
                ints.Add(key, n);
            }
            // All six keys must be present and consistent. Example:
            // "season=2;effects=1;length=10;day=4;year=40;doy=13" passes. With day=11 it fails
            // because day may not exceed length, and with year=8 it fails because year may not be
            // shorter than length.
            if (!ints.TryGetValue("season", out var season) || season < 0 || season > 3
                || !ints.TryGetValue("effects", out var effects) || effects < 0 || effects > 1
                || !ints.TryGetValue("length", out var length) || length <= 0
                || !ints.TryGetValue("day", out var day) || day < 0 || day > length
                || !ints.TryGetValue("year", out var year) || year < length
                || !ints.TryGetValue("doy", out var dayOfYear) || dayOfYear < 0 || dayOfYear > year)
                return false;
            // Only season and the effects flag are kept; the other four keys serve only as checks.
            reading = new SeasonReading(season, effects == 1);
            return true;
        }
    }

    // Polls a season mod's facts banner; an absent or malformed banner
    // reads as no answer.
    public sealed class SeasonFactsReader
    {
        /// <summary>
        /// The resolver is called anew on every due poll; the text source it returns may be null,
        /// which reads as no banner.
        /// </summary>
        private readonly Func<Func<string>> resolve;
        /// <summary>
        /// Negative infinity makes the first poll always due.
        /// </summary>
        private double nextRead = double.NegativeInfinity;

        // Defers resolution until a read is actually due (at most once a
        // second).
        public SeasonFactsReader(Func<Func<string>> resolver)
        {
            resolve = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        public SeasonReading Reading { get; private set; }

        // Reports whether the reading changed. A fault reads as an absent
        // banner.
        public bool Poll(double now)
        {
            // A non-finite clock is ignored without moving the schedule.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < nextRead) return false;
            // Example: a poll at 5.0 schedules the next for 6.0, so a poll at 5.5 returns false
            // and keeps the old reading.
            nextRead = now + 1;
            var fresh = default(SeasonReading);
            // A null text source or null text leaves fresh at default; exceptions from the
            // resolver or the text source end the same way.
            try { SeasonReading.TryRead(resolve()?.Invoke(), out fresh); }
            catch (Exception) { fresh = default; }
            // Only the three stored fields are compared, so a banner whose day changes but whose
            // season does not reports no change.
            var changed = Reading.Available != fresh.Available
                || Reading.Season != fresh.Season
                || Reading.Effects != fresh.Effects;
            Reading = fresh;
            return changed;
        }

        /// <summary>
        /// Drops the reading and makes the next Poll due at once.
        /// </summary>
        public void Reset()
        {
            Reading = default;
            nextRead = double.NegativeInfinity;
        }
    }

    // Per-weather multipliers read from "name=value" pairs; a weather
    // without one answers 1.
    public sealed class SeasonalWeights
    {
        private readonly System.Collections.Generic.Dictionary<string, float> values;

        public SeasonalWeights(string text)
        {
            values = Parse(text);
        }

        private static System.Collections.Generic.Dictionary<string, float> Parse(string text)
        {
            var parsed = new System.Collections.Generic.Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Null text is treated as empty, and pairs are split on commas only.
            foreach (var pair in (text ?? "").Split(','))
            {
                var separator = pair.IndexOf('=');
                if (separator < 1) continue;
                var key = pair.Substring(0, separator).Trim();
                // Keys are trimmed. Values must parse as finite floats from 0 to 4; otherwise the
                // pair is silently skipped.
                if (key.Length == 0 || key.IndexOf(';') >= 0 || key.IndexOf('\n') >= 0
                    || key.IndexOf('\r') >= 0
                    || !float.TryParse(pair.Substring(separator + 1),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    || float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 4f)
                    continue;
                // Keys ignore case, and a later pair with the same key overwrites an earlier one.
                parsed[key] = value;
            }
            return parsed;
        }

        // The one acceptance rule for an encoded multipliers answer: what is
        // published is exactly what the reader reads.
        public static string Normalize(string text)
        {
            // Everything goes through Parse, so dropped pairs vanish, duplicates collapse and each
            // value prints in "R" form. Example: "rain = 1.50, bad=9" becomes "rain=1.5".
            return string.Join(", ", Parse(text).Select(pair =>
                pair.Key + "=" + pair.Value.ToString("R", CultureInfo.InvariantCulture)));
        }

        public float Multiplier(string name)
        {
            // Names containing "clear" and the mod's own event environments are never scaled.
            if (string.IsNullOrEmpty(name) || name.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0
                || EnvironmentPlan.IsEventEnvironment(name)) return 1f;
            var baseName = SeasonalEnvironments.BaseName(name);
            var switched = WeatherSwitches.Find(baseName);
            // A weather whose switch exists in any group but World always answers 1.
            if (switched != null && switched.Group != SwitchGroup.World) return 1f;
            // An exact entry wins over one for the base name. Example: with only "Rain=2", "Rain
            // Winter" answers 2 through its base Rain, unless a check above returned first.
            return values.TryGetValue(name, out var exact)
                ? exact
                : values.TryGetValue(baseName, out var alike) ? alike : 1f;
        }
    }
}
