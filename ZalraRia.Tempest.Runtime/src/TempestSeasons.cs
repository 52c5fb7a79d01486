using System;
using System.Globalization;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Weather;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Reads the seasons capability's facts and lets the current season weight the weather filter
    /// and pick seasonal environment variants.
    /// </summary>
    public static class TempestSeasons
    {
        private static readonly Version ContractVersion = new Version(1, 0);
        private static readonly SeasonFactsReader Reader = new SeasonFactsReader(() =>
        {
            Func<string> resolve;
            ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.seasons.facts", ContractVersion, out resolve);
            return resolve;
        });

        /// <summary>Polls the season facts and rebuilds the filter when the effective season changes.</summary>
        public static void Tick()
        {
            // The season is read before polling, to compare it with the result. -1 means the
            // seasons are absent or have no effect, so switching effects off also counts as a
            // change.
            int before = EffectiveSeason(Reader.Reading);
            if (!Reader.Poll(UnityEngine.Time.unscaledTimeAsDouble)) return;
            if (before == EffectiveSeason(Reader.Reading)) return;
            // The cached filter is invalidated before Reapply, so the new season's weights are
            // used.
            TempestFilter.Invalidate();
            TempestFilter.Reapply();
        }

        private static int EffectiveSeason(SeasonReading reading)
        {
            if (!reading.Available || !reading.Effects) return -1;
            return reading.Season;
        }

        public static SeasonalWeights Weights(TempestConfig settings)
        {
            SeasonReading reading = Reader.Reading;
            // As in FilterStamp, a season outside the weights list gives no weights.
            if (!reading.Available || !reading.Effects || reading.Season < 0
                || reading.Season >= TempestSettings.SeasonalWeather.Weights.Count) return null;
            return new SeasonalWeights(settings.Get(TempestSettings.SeasonalWeather.Weights[reading.Season]));
        }

        /// <summary>The season and its weights text, as part of the filter's stamp; "off" when the
        /// seasons are absent, switched off or out of range.</summary>
        internal static string FilterStamp(TempestConfig settings)
        {
            SeasonReading reading = Reader.Reading;
            var weights = TempestSettings.SeasonalWeather.Weights;
            if (!reading.Available || !reading.Effects || reading.Season < 0 || reading.Season >= weights.Count) return "off";
            // Example: season 2 with weights text w gives "2:w". Any change to the season or the
            // weights changes the stamp.
            return reading.Season.ToString(CultureInfo.InvariantCulture) + ":" + settings.Get(weights[reading.Season]);
        }

        /// <summary>The environment variant for the current season, when the seasons are in effect.</summary>
        public static string EventEnvironment(string name, Func<string, bool> exists)
        {
            SeasonReading reading = Reader.Reading;
            if (!reading.Available || !reading.Effects) return name;
            return SeasonalEnvironments.ForSeason(name, reading.Season, exists);
        }

        public static void Shutdown()
        {
            Reader.Reset();
        }
    }
}
