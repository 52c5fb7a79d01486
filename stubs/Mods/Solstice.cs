// Plain stand-in for Solstice, the maker's seasons mod: an installed plugin that keeps a calendar
// of four seasons over the world's days and offers "cyribex.seasons.facts" 1.0 through Crucible,
// a Func<string> giving "season=S;effects=E;day=D;length=L;doy=N;year=Y" (season 0 spring to 3
// winter, day of the season and of the year from 1). As a seasons mod does, it adds seasonal
// variants of some of the game's weathers ("Rain Winter" is Rain in winter) and lets the biomes
// pick the variant while its season lasts. Its weather effects are a setting of its own, on by
// default; its seasons and variants are plain values chosen for the stand-in.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace Mods
{
    /// <summary>Stand-in for Solstice, which gives the world seasons.</summary>
    [BepInPlugin("com.cyribex.solstice", "Solstice", "1.0.0")]
    [BepInDependency("com.cyribex.crucible")]
    public sealed class Solstice : BaseUnityPlugin
    {
        const string Facts = "cyribex.seasons.facts";
        public const int DaysPerSeason = 10;
        static readonly string[] Seasons = { "Spring", "Summer", "Fall", "Winter" };
        /// <summary>The weathers that have a variant in each season.</summary>
        static readonly string[][] Varied =
        {
            new string[0],
            new[] { "Clear", "Misty", "Heath clear" },
            new[] { "ThunderStorm", "SwampRain" },
            new[] { "Clear", "Rain", "LightRain", "ThunderStorm", "Misty", "SwampRain", "Snow" },
        };
        static Solstice instance;
        ConfigEntry<bool> weatherEffects;
        long shift;
        EnvMan seen;
        int shown = -1;

        private void Awake()
        {
            instance = this;
            weatherEffects = Config.Bind("Seasons", "Weather Effects", true, "Seasons change the weather.");
            Func<string> facts = Read;
            ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.Add(Facts, new Version(1, 0), facts, this);
            Logger.LogInfo("Solstice seasons of " + DaysPerSeason + " days.");
        }

        private void OnDestroy()
        {
            ZalraRia.Cyribex.Crucible.Plugin.Services?.Capabilities.Remove(Facts);
            if (instance == this) instance = null;
        }

        /// <summary>The world's day on the calendar, from 0.</summary>
        long Day => (long)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) + shift;
        int Season => (int)(Day / DaysPerSeason % 4);

        string Read()
        {
            if (ZNet.instance == null || EnvMan.instance == null) return null;
            long year = 4 * DaysPerSeason;
            return "season=" + Season + ";effects=" + (weatherEffects.Value ? 1 : 0) + ";day=" + (Day % DaysPerSeason + 1)
                + ";length=" + DaysPerSeason + ";doy=" + (Day % year + 1) + ";year=" + year;
        }

        /// <summary>Solstice's own command: moves the calendar to the first day of a season. False
        /// without the mod or a world.</summary>
        public static bool SetSeason(int season)
        {
            if (instance == null || ZNet.instance == null || EnvMan.instance == null || season < 0 || season > 3) return false;
            instance.shift += (season - instance.Season + 4) % 4 * DaysPerSeason - instance.Day % DaysPerSeason;
            return true;
        }

        private void Update()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null) return;
            if (env != seen)
            {
                seen = env;
                shown = -1;
                foreach (int season in Enumerable.Range(1, 3))
                    foreach (string name in Varied[season])
                    {
                        EnvSetup plain = env.GetEnv(name);
                        if (plain == null || env.GetEnv(Variant(name, season)) != null) continue;
                        EnvSetup variant = plain.Clone();
                        variant.m_name = Variant(name, season);
                        env.AppendEnvironment(variant);
                    }
            }
            int now = weatherEffects.Value ? Season : 0;
            if (now == shown) return;
            shown = now;
            foreach (EnvEntry entry in env.m_biomes.SelectMany(b => b.m_environments))
            {
                string plain = Plain(entry.m_environment);
                string name = Varied[now].Contains(plain) ? Variant(plain, now) : plain;
                entry.m_environment = name;
                entry.m_env = env.GetEnv(name);
            }
            GameOutput.Line("[seasons] " + Seasons[Season] + ", day " + (Day % DaysPerSeason + 1) + " of " + DaysPerSeason);
        }

        static string Variant(string name, int season) => name + " " + Seasons[season];

        static string Plain(string name)
        {
            foreach (string season in Seasons.Skip(1))
                if (name.EndsWith(" " + season, StringComparison.Ordinal)) return name.Substring(0, name.Length - season.Length - 1);
            return name;
        }
    }
}
