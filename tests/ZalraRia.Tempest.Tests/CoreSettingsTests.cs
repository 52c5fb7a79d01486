/*
 * Covers the setting definitions in TempestSettings: how each setting's rule normalizes raw
 * values, lookup by id, one-off upgrades of old defaults, who may change a setting in each kind of
 * session, cheat settings, and the BiomeSets table that every biome-list setting parses, formats
 * and filters through. Biome lists come back in the table's fixed order with unknown or disallowed
 * names removed, and several tests rely on that order.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Weather;
using B = ZalraRia.Tempest.Events.WeatherBiome;
using K = ZalraRia.Tempest.Events.EventKind;
using static Xunit.Assert;

namespace ZalraRia.Tempest.Tests;

public class CoreSettingsTests
{
    private static ScheduleSettings Schedule => TempestSettings.Schedule;

    [Fact]
    public void NormalizeKeepsEachValueInsideItsRule()
    {
        var days = Schedule.MinimumDays;
        // MinimumDays clamps to 0..100.
        Equal((100, 0, 7), (days.Normalize(150), days.Normalize(-1), days.Normalize(7)));
        // A boxed value of the wrong type, or null, falls back to the default 5; the string "7" is
        // not parsed.
        Equal(new object[] { 0, 100, 100, 5, 5 }, new[] { days.Minimum, days.Maximum, days.NormalizeBoxed(150), days.NormalizeBoxed("7"), days.NormalizeBoxed(null) });
        var chance = Schedule.BlizzardChance;
        // Chances clamp to 0..1, while NaN and negative infinity fall back to the 0.03 default.
        Equal(new[] { 1f, 0f, 0.25f, 0.03f, 0.03f }, new[] { chance.Normalize(2f), chance.Normalize(-1f), chance.Normalize(0.25f),
            chance.Normalize(float.NaN), chance.Normalize(float.NegativeInfinity) });
        var freezing = TempestSettings.Effects.BlizzardFreezing;
        // An undefined enum value falls back to Freezing.
        Equal((FreezeLevel.Freezing, FreezeLevel.Cold), (freezing.Normalize((FreezeLevel)7), freezing.Normalize(FreezeLevel.Cold)));

        // Names match case-insensitively, biomes outside the blizzard set and unknown names are
        // dropped, and output follows table order.
        Equal("Meadows, Swamp, DeepNorth", Schedule.BlizzardBiomes.Normalize("deepnorth, swamp, ocean, junk,  Meadows"));
        Equal("", Schedule.AshStormBiomes.Normalize("Meadows"));
        // Entries differing only in case collapse to one; Clear, Tempest_Storm and blanks are
        // dropped.
        Equal("Rain, Snow", TempestSettings.Filter.OtherDisabled.Normalize("Rain, rain ,Clear, Tempest_Storm, , Snow"));
        // Only the Rain weight survives, trimmed; the Snow entry is dropped.
        Equal("Rain=0.5", TempestSettings.SeasonalWeather.Weights[3].Normalize(" Rain = 0.5 , Snow=9"));

        // Biome strings go through the same filtering, so Ocean is dropped for blizzards and
        // Mountain for storms.
        var rules = TempestSettings.Rules(true, 0.1f, 0.2f, 3, 120, 60, 90, "swamp, Ocean", "Ocean, Mountain");
        Equal((B.Swamp, B.Ocean, B.None, 60), (rules.BlizzardBiomes, rules.StormBiomes, rules.FogBiomes, rules.ClearingSeconds));
    }

    [Fact]
    public void FindLooksUpEveryListedSettingByExactId()
    {
        // Every listed setting is found by its own Id, and a weather switch by its full id; other
        // spellings and null give null.
        All(TempestSettings.All, s => Same(s, TempestSettings.Find(s.Id)));
        Same(TempestSettings.Filter.Switches[WeatherSwitches.Find("Rain")], TempestSettings.Find("Weather Filter - World.Enable Rain Weather"));
        Null(TempestSettings.Find("schedule.enabled"));
        Null(TempestSettings.Find(null));
    }

    [Fact]
    public void DefaultUpgradeAndDeepNorthNote()
    {
        var biomes = Schedule.BlizzardBiomes;
        const string before = DefaultUpgrades.BlizzardBiomesBeforeDeepNorth;
        // A stored value exactly equal to the old default is upgraded, adding DeepNorth.
        Equal("Meadows, BlackForest, DeepNorth", DefaultUpgrades.Upgrade(biomes, before));
        // Case or spacing differences, null, and other settings give null, meaning no upgrade.
        All(new[] { DefaultUpgrades.Upgrade(biomes, "meadows, blackforest"), DefaultUpgrades.Upgrade(biomes, "Meadows,BlackForest"),
            DefaultUpgrades.Upgrade(biomes, null), DefaultUpgrades.Upgrade(Schedule.StormBiomes, before), DefaultUpgrades.Upgrade(Schedule.MinimumDays, before) },
            Null);

        // Flags a valid blizzard list that lacks DeepNorth; lists that include it, are empty, hold
        // no valid biome or are null are not flagged, nor are other settings.
        True(DefaultUpgrades.MissesDeepNorth(biomes, "swamp , Meadows"));
        All(new[] { "Meadows, deepnorth", "", "Ocean, junk", null }, v => False(DefaultUpgrades.MissesDeepNorth(biomes, v)));
        False(DefaultUpgrades.MissesDeepNorth(Schedule.FogBiomes, "Meadows"));
    }

    [Fact]
    public void AccessDependsOnAuthorityServerKindAndAdmin()
    {
        static BlockReason Decide(SettingScope scope, SessionKind kind, ServerKind server = ServerKind.Tempest, bool admin = false) =>
            SettingAccess.Decide(scope, new SessionFacts(kind, server, admin));
        const SessionKind remote = SessionKind.RemoteClient;
        const SettingScope cheat = SettingScope.Cheat, shared = SettingScope.ServerAuthoritative;
        // Single player and a host face no block, even for cheats or on an unknown server.
        Equal((BlockReason.None, BlockReason.None), (SettingAccess.Decide(cheat, SessionFacts.SinglePlayer), Decide(shared, SessionKind.Host, ServerKind.Unknown)));
        // Remote client cases in order: local scope is free even on a vanilla server, cheats wait
        // while the server is unknown, shared settings are blocked on a vanilla server, cheats on
        // a server without Tempest, and non-admins are blocked for cheats or told the server sets
        // shared values.
        Equal(new[] { BlockReason.None, BlockReason.AuthorityPending, BlockReason.VanillaServer, BlockReason.ProductDisabled,
            BlockReason.None, BlockReason.NotAdmin, BlockReason.SetByServer }, new[]
        {
            Decide(SettingScope.Local, remote, ServerKind.Vanilla), Decide(cheat, remote, ServerKind.Unknown, true), Decide(shared, remote, ServerKind.Vanilla, true),
            Decide(cheat, remote, ServerKind.CrucibleWithoutTempest, true), Decide(cheat, remote, admin: true), Decide(cheat, remote), Decide(shared, remote),
        });
        // All four are admins; the lock applies to remote clients on an unknown server or one
        // without Tempest, not to a dedicated server.
        Equal(new[] { false, false, true, true }, new[] { ServerKind.Unknown, ServerKind.Tempest, ServerKind.Unknown, ServerKind.CrucibleWithoutTempest }
            .Select((server, i) => SettingAccess.CheatLocked(new SessionFacts(i == 0 ? SessionKind.DedicatedServer : remote, server, true))));
    }

    [Fact]
    public void CheatResolutionAndCategories()
    {
        var commands = TempestSettings.Cheats.WeatherCommands;
        // The result depends on both flags; a non-cheat setting raises ArgumentException and null
        // raises ArgumentNullException.
        False(TempestCheats.Effective(commands, true, true));
        True(TempestCheats.Effective(commands, false, true));
        Throws<ArgumentException>(() => TempestCheats.Effective(Schedule.Enabled, false, true));
        Throws<ArgumentNullException>(() => TempestCheats.Effective<bool>(null, false, true));
        // CategoryOf raises ArgumentException both for non-cheat settings and for null.
        Equal(CheatCategory.World, TempestSettings.CategoryOf(commands));
        Equal(CheatCategory.Personal, TempestSettings.CategoryOf(TempestSettings.Cheats.PersonalOverride));
        Throws<ArgumentException>(() => TempestSettings.CategoryOf(Schedule.Enabled));
        Throws<ArgumentException>(() => TempestSettings.CategoryOf(null));
    }

    [Fact]
    public void BiomeSetsParseFormatAndDropThroughOneTable()
    {
        const B low = B.Meadows | B.BlackForest | B.Swamp | B.Plains;
        // Lightning and fog share the storm set, which includes Ocean, and meteors add Plains to
        // AshLands.
        Equal(new[] { low | B.DeepNorth, low | B.Ocean, low | B.Ocean, B.AshLands, B.Plains | B.AshLands },
            new[] { K.Blizzard, K.LightningStorm, K.DenseFog, K.AshStorm, K.MeteorShower }.Select(BiomeSets.Allowed));
        // The blizzard default is narrower than its allowed set, while the thunderstorm default is
        // the whole set.
        Equal(B.Meadows | B.BlackForest | B.DeepNorth, BiomeSets.Default(K.Blizzard));
        Equal(BiomeSets.Allowed(K.Thunderstorm), BiomeSets.Default(K.Thunderstorm));

        // Parsing trims, ignores case and empty entries, and drops disallowed or unknown names.
        Equal(B.Meadows | B.Swamp, BiomeSets.Parse(K.Thunderstorm, " SWAMP ,,meadows,Mountain,xyz"));
        Equal(B.AshLands, BiomeSets.Parse(K.AshStorm, "Swamp, ashlands"));
        var every = Enum.GetValues(typeof(B)).Cast<B>().Where(b => b != B.None).ToArray();
        Equal(every.OrderBy(b => b), BiomeSets.All.OrderBy(b => b));
        // Format writes the fixed table order whatever order the flags are combined in.
        Equal("Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth",
            BiomeSets.Format(every.Aggregate(B.None, (a, b) => a | b)));
        // Duplicates collapse into one entry.
        Equal("Meadows, Ocean", BiomeSets.Normalize(K.Thunderstorm, "ocean, meadows, ocean"));
        // Dropped returns the rejected entries as written, skipping blanks; null gives none.
        Equal(new[] { "mountain", "Foo", "DeepNorth" }, BiomeSets.Dropped(K.Thunderstorm, "Ocean, mountain, Foo, , DeepNorth"));
        Empty(BiomeSets.Dropped(K.Blizzard, null));
        // IsSingle is true only for exactly one flag; None is not single.
        Equal(new[] { true, false, false }, new[] { BiomeSets.IsSingle(B.Ocean), BiomeSets.IsSingle(B.Meadows | B.Swamp), BiomeSets.IsSingle(B.None) });
    }
}
