/*
 * Pins the pure weather rules. These cover which environments the filter lets through, how
 * seasonal weights and variants map names, how the season banner text is read and polled, and how
 * an imported config becomes a plan of settings and notes. Each test calls the rule classes
 * directly with strings, without the game running.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Conversion;
using ZalraRia.Tempest.Weather;
using static Xunit.Assert;

namespace ZalraRia.Tempest.Tests;

public class CoreWeatherTests
{
    /// <summary>
    /// A banner that passes every check: doy 59 = season 2 × length 28 + day 3, and year 112 = 4 ×
    /// length 28. Each bad variant below breaks one of these ties or one field.
    /// </summary>
    private const string Facts = "season=2;effects=1;day=3;length=28;doy=59;year=112";

    [Fact]
    public void FilterBlocksOffListedAndZeroWeightWeathers()
    {
        // The first argument decides per switch (Rain and Eikthyr are off here), the second lists
        // other names to block, and the third supplies weights.
        var f = new WeatherFilter(s => s.Environment != "Rain" && s.Environment != "Eikthyr", "Modded_Fog, snow, Clear, Tempest_Fog",
            new SeasonalWeights("Misty=0, LightRain=0.5, Eikthyr=0"));
        var names = new[] { "", "Heath clear", "tempest_fog", "Rain", "Rain Winter", "modded_fog", "Snow Winter", "Misty", "LightRain", "Unlisted", "Eikthyr" };
        // Names match without case, and a seasonal variant follows its base name, so "Rain Winter"
        // and "Snow Winter" are blocked. Tempest_Fog stays allowed though listed, a zero weight
        // blocks Misty, and empty or unlisted names pass.
        Equal(new[] { true, true, true, false, false, false, false, false, true, true, false }, names.Select(f.Allows));
        Equal((0.5f, 1f), (f.Weight("LightRain"), new WeatherFilter(_ => true, null).Weight("Misty")));
        // Available keeps the allowed names, falls back to the given default when none remain, and
        // is empty for null input.
        Equal(new[] { "LightRain" }, f.Available(new[] { "Rain", "LightRain", "Misty" }, "Clear"));
        Equal(new[] { "Clear" }, f.Available(new[] { "Rain" }, "Clear"));
        Empty(f.Available(null, null));
        // An allowed name passes through; a blocked or empty one gives null.
        Equal(new[] { null, "LightRain", null }, new[] { "Rain", "LightRain", "" }.Select(f.ForcedOrNull));
        Throws<ArgumentNullException>(() => new WeatherFilter(null, ""));

        // Fallback takes the first listed name the check allows, then Clear if allowed, and
        // otherwise the default.
        Equal("Clear Summer", WeatherFilter.Fallback(new[] { "Rain", "Heath clear", "Clear Summer" }, n => n != "Heath clear", "D"));
        Equal("Clear", WeatherFilter.Fallback(new[] { "Rain" }, n => n == "Clear", "D"));
        Equal("D", WeatherFilter.Fallback(null, _ => false, "D"));
        // Find ignores case and returns the shared instance from All.
        Same(WeatherSwitches.All.First(s => s.Environment == "Rain"), WeatherSwitches.Find("rain"));
        Null(WeatherSwitches.Find(null));
    }

    [Fact]
    public void SeasonBannerNeedsAllSixConsistentFields()
    {
        // Unknown keys and malformed parts are ignored once all six fields are valid.
        True(SeasonReading.TryRead(Facts + ";junk;=5;other=x", out var r));
        Equal((2, true, true), (r.Season, r.Effects, r.Available));
        // Rejected inputs: missing text, a repeated key, a non-number, a missing field, season
        // above 3, effects other than 0 or 1, zero length, day past length, a year that is not 4 ×
        // length, a doy out of step, and text over the size limit.
        foreach (var bad in new[]
        {
            null, "", Facts + ";season=1", Facts.Replace("day=3", "day=x"), Facts.Replace(";year=112", ""), Facts.Replace("season=2", "season=4"),
            Facts.Replace("effects=1", "effects=2"), Facts.Replace("length=28", "length=0"), Facts.Replace("day=3", "day=29"),
            Facts.Replace("year=112", "year=27").Replace("doy=59", "doy=5"), Facts.Replace("doy=59", "doy=113"), Facts.Replace("doy=59", "doy=-1"), Facts + ";" + new string('x', 16 * 1024),
        })
        {
            False(SeasonReading.TryRead(bad, out r));
            // A failed read never leaves Available set.
            False(r.Available);
        }
    }

    [Fact]
    public void FactsReaderPollsOnceASecond()
    {
        Func<string> source = () => Facts;
        // The reader receives a factory that returns the current source, so reassigning source
        // changes what the next read sees.
        var reader = new SeasonFactsReader(() => source);
        True(reader.Poll(0));
        Equal((2, true), (reader.Reading.Season, reader.Reading.Available));
        source = () => Facts.Replace("season=2", "season=3");
        // Reads are held to one per second. At 0.5 the old season remains and 1 picks up the new
        // one; 2 returns false because the banner is unchanged.
        False(reader.Poll(0.5));
        Equal(2, reader.Reading.Season);
        True(reader.Poll(1));
        Equal(3, reader.Reading.Season);
        False(reader.Poll(2));
        False(reader.Poll(double.NaN));
        source = () => throw new InvalidOperationException();
        // A throwing source is reported as a change to an unavailable reading; no exception
        // escapes.
        True(reader.Poll(3));
        False(reader.Reading.Available);
        source = () => Facts;
        // Reset lifts the one-second hold, so 3.1 reads at once.
        reader.Reset();
        True(reader.Poll(3.1));
        True(reader.Reading.Available);
    }

    [Fact]
    public void SeasonalWeightsAndVariants()
    {
        // Kept: Rain, Rain Winter, and the later lightrain=3, which replaces LightRain=1
        // regardless of case. Dropped: 5, negatives, NaN, an empty key, a name containing ';', and
        // zero for Eikthyr, Clear and Tempest_Fog.
        var w = new SeasonalWeights("Rain=0.5, Rain Winter=2, Snow=5, =1, Misty=-1, SwampRain=NaN, LightRain=1, lightrain=3, a;b=1, Eikthyr=0, Clear=0, Tempest_Fog=0");
        var names = new[] { "Rain", "Rain Winter", "LightRain Winter", "Snow", "Misty", "SwampRain", "Eikthyr", "Clear", "Tempest_Fog", "Unknown", "" };
        // A variant without its own weight uses its base's, so LightRain Winter reads 3; anything
        // dropped or unknown reads 1.
        Equal(new[] { 0.5f, 2f, 3f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f }, names.Select(w.Multiplier));
        // Keeps a repeated name's first spelling and place with its last value, trims spaces,
        // drops rejected entries and writes 1e-1 as 0.1.
        Equal("Rain=0.25, Misty=0.1", SeasonalWeights.Normalize("Rain=0.5, Snow=5, rain=0.25,  Misty = 1e-1"));

        static string For(string name, int season, bool exists = true) => SeasonalEnvironments.ForSeason(name, season, _ => exists);
        Equal(new[] { "Rain", "Rain", "Rain", null }, new[] { "Rain Winter", "rain winter", "Rain", null }.Select(SeasonalEnvironments.BaseName));
        // Season 1 gives Summer, 2 Fall and 3 Winter, and a name already carrying a season is
        // re-mapped. Rain stays Rain in season 1. A missing variant gives the base, while a season
        // outside 0..3 leaves the name as given. Tempest_ names and null pass through unchanged.
        Equal(new[] { "Rain Winter", "Rain", "Clear Summer", "ThunderStorm Fall", "Rain", "Rain Winter", "Rain", "Tempest_Storm", null }, new[]
        {
            For("Rain", 3), For("Rain", 1), For("Clear Winter", 1), For("ThunderStorm", 2), For("Rain", 3, false), For("Rain Winter", -1), For("Rain", 4),
            For("Tempest_Storm", 3), For(null, 3),
        });
    }

    [Fact]
    public void ImportPlanMapsSwitchesAndOtherNames()
    {
        // Parse skips '#' comments, lines without '=' and lines with an empty key. It trims the
        // section name and splits only at the first '='.
        var one = Single(SourceConfig.Parse("#c\r\n[ S ]\r\nk = a=b\n=x\nnone\n"));
        Equal(("S", "k", "a=b"), (one.Section, one.Key, one.Value));
        const string cfg = "[General]\nEnable Rain Weather = false\n[Weather Events - World]\r\nEnable Rain Weather = False\nEnable Snow Weather = true\n" +
            "Enable Modded_Fog Weather = false\nEnable modded_fog Weather = false\nEnable Nice Sky Weather = false\nEnable Other Weather = true\n" +
            "Enable Snowstorm Weather = maybe\n[Weather Events - Boss]\nEnable Eikthyr Weather = TRUE\n";
        // Only Weather Events sections are read, and a boolean matches without case. Each known
        // switch maps to the same key under the matching Weather Filter section.
        var plan = SourceImport.Plan(cfg);
        Equal(new (string, object, string)[]
        {
            ("Weather Filter - World.Enable Rain Weather", false, "[Weather Events - World] Enable Rain Weather"),
            ("Weather Filter - World.Enable Snow Weather", true, "[Weather Events - World] Enable Snow Weather"),
            ("Weather Filter - Boss.Enable Eikthyr Weather", true, "[Weather Events - Boss] Enable Eikthyr Weather"),
        }, plan.Values.Select(v => (v.SettingId, v.Value, v.Source)));
        // An unknown environment that is switched off is listed once, whatever its case.
        Equal(new[] { "Modded_Fog" }, plan.OtherDisabled);
        Equal(new[]
        {
            "[Weather Events - World] Enable Nice Sky Weather: unknown key, skipped",
            "[Weather Events - World] Enable Other Weather: other environment Other stays allowed (nothing to import)",
            "[Weather Events - World] Enable Snowstorm Weather = maybe: not true or false, skipped",
        }, plan.Notes);
        // A header comes first, then the settings, then the merged other list, then one line per
        // note.
        var report = plan.Report().Split('\n');
        Equal("Set Weather Filter - World.Enable Rain Weather = false (from [Weather Events - World] Enable Rain Weather)", report[1]);
        Equal("Set Weather Filter - Other.Disabled Environments = Modded_Fog (merged with the current list)", report[4]);
        Equal("Note: " + plan.Notes[0], report[5]);
        Equal("Source: NoFogBruh", SourceImport.Plan(null).Report());
        // Existing entries are kept and new names added without case duplicates; Clear is never
        // added.
        Equal("A, b, C", SourceImport.MergeOther("A, b", new[] { "B", "C", "Clear" }));
    }
}
