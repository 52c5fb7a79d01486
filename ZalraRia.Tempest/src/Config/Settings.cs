/*
 * Defines every Tempest setting as TempestSetting objects grouped into section classes, each built
 * once through a static property of TempestSettings. Each section constructor creates its settings
 * with a section name, a key, a default, bounds for numbers, a scope, a description and, for text,
 * a normalizer. Each Entries() returns that section's settings in a fixed order, and
 * TempestSettings concatenates these into All and then indexes All by Id for Find. Rules turns
 * plain values into ScheduleRules, parsing each biome list for its own event kind and adding the
 * fixed clearing length. TempestCheats.Effective resolves the value in force for a cheat-scope
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Weather;

namespace ZalraRia.Tempest.Config;

/// <summary>The Schedule section.</summary>
public sealed class ScheduleSettings
{
    /// <summary>
    /// Built by the TempestSettings.Schedule initializer, so these sixteen setting objects are
    /// created once and shared through that static property.
    /// </summary>
    internal ScheduleSettings()
    {
        // The section name is held in one variable, so every setting below lands in the same
        // section, and changing it moves all sixteen together.
        var s = "Schedule";
        // Appended to all five biome descriptions below, so each states the same coverage limit in
        // the same words.
        const string NoHighBiomes = " Tempest events never occur in the Mountain or Mistlands, and only a blizzard reaches the Deep North; names a kind does not cover are dropped.";
        // Scope ServerAuthoritative marks the host's value as the one that applies, as for every
        // Schedule setting.
        Enabled = TempestSetting.Toggle(s, "Enabled", true, SettingScope.ServerAuthoritative,
            "Off: no new weather events start and a running one ends at once. The weather filter still applies.");
        // The two numbers after the default are the lower and upper bounds, so a daily chance
        // stays between 0 and 1, and the default here is 0.03.
        BlizzardChance = TempestSetting.Number(s, "Blizzard Chance Per Day", 0.03F, 0F, 1F,
            SettingScope.ServerAuthoritative,
            "Chance that a blizzard starts on a given in-game day (rolled once a day at a random time).");
        StormChance = TempestSetting.Number(s, "Thunderstorm Chance Per Day", 0.05F, 0F, 1F,
            SettingScope.ServerAuthoritative,
            "Chance that a Severe Thunderstorm starts on a given in-game day.");
        // Unlike the daily chances, this one is rolled per thunderstorm. Rules passes it to
        // ScheduleRules separately from StormChance, so the two never combine into one figure.
        DryStormChance = TempestSetting.Number(s, "Lightning Storm Chance", 0.05F, 0F, 1F, SettingScope.ServerAuthoritative,
            "Chance that a new thunderstorm is a Lightning Storm: the same wind, thunder and darkness with more lightning " +
            "(Lightning Storm Strike Multiplier) and no rain, so with Strike Starts Fires on its strikes can set things " +
            "alight. Rolled once when each storm starts; changes apply to the next storm. Host setting (server value " +
            "applies to everyone). Default 0.05 (5%).");
        // An integer from 0 to 100. With 0, the gap check adds no extra days between events.
        MinimumDays = TempestSetting.Integer(s, "Minimum Days Between Events", 5, 0, 100, SettingScope.ServerAuthoritative,
            "In-game days that must pass after an event started before the next one may start.");
        // Bounded 60 to 900, so the warning phase always lasts at least one minute and at most
        // fifteen.
        WarningSeconds = TempestSetting.Integer(s, "Warning Seconds", 300, 60, 900, SettingScope.ServerAuthoritative,
            "Length of the warning phase: pale haze first, then light snow or rain in the last minute.");
        ActiveMinSeconds = TempestSetting.Integer(s, "Active Min Seconds", 300, 60, 1800, SettingScope.ServerAuthoritative,
            "Shortest length of the event itself.");
        // The upper bound is TempestEvent.MaximumPhaseSeconds, which ties this setting to the
        // longest phase the event code declares. No comparison with ActiveMinSeconds is made here.
        ActiveMaxSeconds = TempestSetting.Integer(s, "Active Max Seconds", 600, 60, TempestEvent.MaximumPhaseSeconds, SettingScope.ServerAuthoritative,
            "Longest length of the event itself; a value below Active Min Seconds counts as Active Min Seconds.");
        // Each biome setting gets a normalizer bound to its own EventKind, so the same text can be
        // normalized differently for different kinds.
        BlizzardBiomes = TempestSetting.Text(s, "Blizzard Biomes", "Meadows, BlackForest, DeepNorth", SettingScope.ServerAuthoritative,
            "Biomes a blizzard covers, separated by commas: Meadows, BlackForest, Swamp, Plains, DeepNorth. In the Deep North a " +
            "blizzard is a whiteout: the twilight snowstorm with thicker fog and full wind. Default: Meadows, BlackForest, DeepNorth." + NoHighBiomes,
            value => BiomeSets.Normalize(EventKind.Blizzard, value));
        StormBiomes = TempestSetting.Text(s, "Thunderstorm Biomes", "Meadows, BlackForest, Swamp, Plains, Ocean", SettingScope.ServerAuthoritative,
            "Biomes a Severe Thunderstorm covers, separated by commas: Meadows, BlackForest, Swamp, Plains, Ocean." + NoHighBiomes,
            value => BiomeSets.Normalize(EventKind.Thunderstorm, value));
        FogChance = TempestSetting.Number(s, "Dense Fog Chance", 0.04F, 0F, 1F, SettingScope.ServerAuthoritative,
            "Chance that Dense Fog starts on a given in-game day: thick fog that cuts sight to about 15 to 20 meters. No damage. Each " +
            "kind owns its own share of the daily roll, so this does not change the other kinds' chances (while all chances add up to at " +
            "most 1). Host setting (server value applies to everyone); applies from the next daily roll. Default 0.04 (4%).");
        // Normalized with EventKind.DenseFog, matching the kind Rules uses when it parses
        // fogBiomes.
        FogBiomes = TempestSetting.Text(s, "Dense Fog Biomes", "Meadows, BlackForest, Swamp, Plains, Ocean", SettingScope.ServerAuthoritative,
            "Biomes Dense Fog covers, separated by commas: Meadows, BlackForest, Swamp, Plains, Ocean. Empty: Dense Fog never starts. " +
            "Host setting (server value applies to everyone). Default: all five." + NoHighBiomes,
            value => BiomeSets.Normalize(EventKind.DenseFog, value));
        AshStormChance = TempestSetting.Number(s, "Ash Storm Chance", 0.05F, 0F, 1F, SettingScope.ServerAuthoritative,
            "Chance that an Ash Storm starts on a given in-game day in the Ashlands: a heavy ash storm that burns players out in the " +
            "open every 5 seconds (Storm Hazards Affect Players and Storm Hazard Damage). A roof or an interior protects. Host setting " +
            "(server value applies to everyone); applies from the next daily roll. Default 0.05 (5%).");
        // The default holds one biome only, and the normalizer is bound to EventKind.AshStorm.
        AshStormBiomes = TempestSetting.Text(s, "Ash Storm Biomes", "AshLands", SettingScope.ServerAuthoritative,
            "Biomes an Ash Storm covers: AshLands, or empty so it never starts. Host setting (server value applies to everyone). " +
            "Default: AshLands." + NoHighBiomes, value => BiomeSets.Normalize(EventKind.AshStorm, value));
        // Same 0 to 1 range as the other daily chances.
        MeteorShowerChance = TempestSetting.Number(s, "Meteor Shower Chance", 0.03F, 0F, 1F, SettingScope.ServerAuthoritative,
            "Chance that a Meteor Shower is rolled on a given in-game day. It always falls at night: rolled by day, its warning lasts " +
            "until nightfall, and it ends at dawn. Meteors land like strikes (Strikes Per Minute, Strike Damage, Strike Hurts Players, " +
            "Strike Hits Trees, Base Clearance), and with Strike Starts Fires on and no rain they set things alight. Host setting " +
            "(server value applies to everyone); applies from the next daily roll. Default 0.03 (3%).");
        MeteorShowerBiomes = TempestSetting.Text(s, "Meteor Shower Biomes", "Plains, AshLands", SettingScope.ServerAuthoritative,
            "Biomes a Meteor Shower covers, separated by commas: Plains, AshLands. Empty: it never starts. Host setting (server value " +
            "applies to everyone). Default: Plains, AshLands." + NoHighBiomes, value => BiomeSets.Normalize(EventKind.MeteorShower, value));
    }

    /// <summary>
    /// Get-only properties set once in the constructor, so a section always exposes the same
    /// setting objects.
    /// </summary>
    public TempestSetting<bool> Enabled { get; }
    public TempestSetting<float> BlizzardChance { get; }
    public TempestSetting<float> StormChance { get; }
    public TempestSetting<float> DryStormChance { get; }
    public TempestSetting<int> MinimumDays { get; }
    public TempestSetting<int> WarningSeconds { get; }
    public TempestSetting<int> ActiveMinSeconds { get; }
    public TempestSetting<int> ActiveMaxSeconds { get; }
    public TempestSetting<string> BlizzardBiomes { get; }
    public TempestSetting<string> StormBiomes { get; }
    public TempestSetting<float> FogChance { get; }
    public TempestSetting<string> FogBiomes { get; }
    public TempestSetting<float> AshStormChance { get; }
    public TempestSetting<string> AshStormBiomes { get; }
    public TempestSetting<float> MeteorShowerChance { get; }
    public TempestSetting<string> MeteorShowerBiomes { get; }
    /// <summary>
    /// The order here becomes the order of TempestSettings.All. A property left out of this array
    /// would be missing from All and from Find's lookup.
    /// </summary>
    public IEnumerable<TempestSetting> Entries() =>
        new TempestSetting[]
        {
            Enabled, BlizzardChance, StormChance, DryStormChance, MinimumDays, WarningSeconds,
            ActiveMinSeconds, ActiveMaxSeconds, BlizzardBiomes, StormBiomes, FogChance, FogBiomes,
            AshStormChance, AshStormBiomes, MeteorShowerChance, MeteorShowerBiomes,
        };
}

/// <summary>The Effects section.</summary>
public sealed class EffectSettings
{
    /// <summary>
    /// Built once by the TempestSettings.Effects initializer; every effect setting here is
    /// ServerAuthoritative.
    /// </summary>
    internal EffectSettings()
    {
        var s = "Effects";
        // An enum choice. Its default, FreezeLevel.Freezing, is the strongest of the three levels
        // named in the description.
        BlizzardFreezing = TempestSetting.Choice<FreezeLevel>(s, "Blizzard Freezing", FreezeLevel.Freezing, SettingScope.ServerAuthoritative,
            "Freezing: as in the Mountains (shelter and fire protect). Cold: cold only. None: no cold effect from the blizzard.");
        // The upper bound comes from StrikePlanner.MaximumPerMinute, so this setting cannot exceed
        // the limit the strike planner declares.
        StrikesPerMinute = TempestSetting.Integer(s, "Strikes Per Minute", 4, 0, StrikePlanner.MaximumPerMinute, SettingScope.ServerAuthoritative,
            "Ground lightning strikes per minute around each player in a Severe Thunderstorm, and meteor impacts per minute in a Meteor Shower. 0: no strikes.");
        // The lower bound of 1 means the multiplier never reduces strikes. For example, 4 strikes
        // per minute × 2 gives 8 during a Lightning Storm.
        LightningStrikeMultiplier = TempestSetting.Number(s, "Lightning Storm Strike Multiplier", 2F, 1F, 5F, SettingScope.ServerAuthoritative,
            "Strikes Per Minute is multiplied by this during a Lightning Storm (rounded, at most 30 a minute). Applies at once. " +
            "Host setting (server value applies to everyone). Default 2.");
        // The upper bound comes from StrikeOrder.MaximumDamage, keeping configured damage within
        // the limit the strike code declares.
        StrikeDamage = TempestSetting.Number(s, "Strike Damage", 40F, 0F, StrikeOrder.MaximumDamage, SettingScope.ServerAuthoritative,
            "Damage of one strike: lightning for a lightning strike, blunt for a meteor impact (half of it fire while Strike Starts Fires applies).");
        StrikeHurtsPlayers = TempestSetting.Toggle(s, "Strike Hurts Players", true, SettingScope.ServerAuthoritative,
            "Off: strikes hit only terrain, trees and creatures.");
        StrikeStartsFires = TempestSetting.Toggle(s, "Strike Starts Fires", false, SettingScope.ServerAuthoritative,
            "On: when it is not raining, each strike deals half of Strike Damage as fire and sets one burnable thing at the impact " +
            "alight with the game's own fire: a tree (when Strike Hits Trees is on) or dry grass. While Storm Hazards Affect Players " +
            "is on, a player standing in a strike's ground lightning also gets the game's Burning effect and Storm Hazard Damage is " +
            "split evenly between lightning and fire. Rain cancels all of this: strikes then deal only lightning damage and the " +
            "ground lightning only shocks. Thunderstorms are usually rainy, so fires are rare. Fire spreads only where the game " +
            "allows it (Ashlands or the Fire world modifier). No fire starts inside a ward, a shield or Base Clearance, and " +
            "player-built pieces are never set alight. Meteor Shower impacts follow the same rules. Host setting: applies to every " +
            "player in the world and takes effect at once. Default: off.");
        StrikeHitsTrees = TempestSetting.Toggle(s, "Strike Hits Trees", true, SettingScope.ServerAuthoritative,
            "Off: strikes leave trees alone.");
        // Measured in meters, from 0 to 100. At 0, only the base and ward areas named in the
        // description keep strikes away.
        BaseClearance = TempestSetting.Number(s, "Base Clearance", 20F, 0F, 100F, SettingScope.ServerAuthoritative,
            "Meters around player-built pieces where no strike lands, in addition to base and ward areas.");
        HazardsAffectPlayers = TempestSetting.Toggle(s, "Storm Hazards Affect Players", true, SettingScope.ServerAuthoritative,
            "On: a player standing in the ground lightning a strike leaves behind (about 2.4 m around it, for up to 10 s) is " +
            "shocked once a second with the game's Lightning effect and takes Storm Hazard Damage. It stops when the strike fades " +
            "or the storm ends. During an Ash Storm a player out in the open (not under a roof or indoors) burns every 5 seconds " +
            "instead. Players in god mode or ghost mode are not affected. Host setting: applies to every " +
            "player in the world and takes effect at once.");
        // Bounded 0 to 50. With the fire split the description gives, the default 5 becomes 2.5
        // lightning and 2.5 fire.
        HazardDamage = TempestSetting.Number(s, "Storm Hazard Damage", 5F, 0F, 50F, SettingScope.ServerAuthoritative,
            "Damage per second to a player standing in a strike's ground lightning; armor and resistances apply. " +
            "All lightning, except while Strike Starts Fires is on and it is not raining: then half lightning and half fire " +
            "(5 becomes 2.5 + 2.5). An Ash Storm burn deals this as fire damage every 5 seconds. 0: status effects only. Host setting: applies to every player in the " +
            "world and takes effect at once.");
    }

    public TempestSetting<FreezeLevel> BlizzardFreezing { get; }
    public TempestSetting<int> StrikesPerMinute { get; }
    public TempestSetting<float> LightningStrikeMultiplier { get; }
    public TempestSetting<float> StrikeDamage { get; }
    public TempestSetting<bool> StrikeHurtsPlayers { get; }
    public TempestSetting<bool> StrikeStartsFires { get; }
    public TempestSetting<bool> StrikeHitsTrees { get; }
    public TempestSetting<float> BaseClearance { get; }
    public TempestSetting<bool> HazardsAffectPlayers { get; }
    public TempestSetting<float> HazardDamage { get; }

    /// <summary>
    /// Fixes the order of the Effects settings within All, directly after the Schedule settings.
    /// </summary>
    public IEnumerable<TempestSetting> Entries() =>
        new TempestSetting[]
        {
            BlizzardFreezing, StrikesPerMinute, LightningStrikeMultiplier, StrikeDamage, StrikeHurtsPlayers, StrikeStartsFires, StrikeHitsTrees, BaseClearance,
            HazardsAffectPlayers, HazardDamage,
        };
}

/// <summary>The Notices section.</summary>
public sealed class NoticeSettings
{
    /// <summary>
    /// Built once by TempestSettings.Notices. Notice settings use SettingScope.Local rather than
    /// the host's value.
    /// </summary>
    internal NoticeSettings()
    {
        var s = "Notices";
        // Local scope: each player keeps their own choice, since these only change what that
        // player sees or hears.
        WarningMessage = TempestSetting.Toggle(s, "Warning Message", true, SettingScope.Local,
            "A center message when a warning starts where you are. While a player window is open (inventory, map, menus, MeadWorks windows) the message goes to the message log only. When Cairn's weather display is on, Cairn shows it instead.");
        HudBadge = TempestSetting.Toggle(s, "HUD Badge", true, SettingScope.Local,
            "A small badge with the coming event and its countdown. Hidden while Cairn shows the warning on its weather HUD and " +
            "while a player window is open; movable in the HUD layout editor.");
        WarningSound = TempestSetting.Toggle(s, "Warning Sound", true, SettingScope.Local,
            "A game sound when a warning starts where you are.");
    }

    public TempestSetting<bool> WarningMessage { get; }
    public TempestSetting<bool> HudBadge { get; }
    public TempestSetting<bool> WarningSound { get; }
    public IEnumerable<TempestSetting> Entries() => new TempestSetting[] { WarningMessage, HudBadge, WarningSound };
}

/// <summary>The Cheats section: optional cheats only.</summary>
public sealed class CheatSettings
{
    /// <summary>
    /// Built once by TempestSettings.Cheats. Both toggles use SettingScope.Cheat, which
    /// TempestCheats.Effective requires.
    /// </summary>
    internal CheatSettings()
    {
        var s = "Cheats";
        // Off by default. safe: false is passed for both cheat toggles, and no other setting in
        // this section passes it.
        WeatherCommands = TempestSetting.Toggle(s, "Weather Commands", false, SettingScope.Cheat,
            "Allows the tempest console verbs that summon or stop a weather event for everyone (status is always available).", safe: false);
        // Separate from WeatherCommands, so a personal override can be allowed without allowing
        // world-wide verbs, and the reverse.
        PersonalOverride = TempestSetting.Toggle(s, "Personal Weather Override", false, SettingScope.Cheat,
            "Allows 'tempest override <environment> [freeze]': your own sky only, never the shared event; cleared when an event starts where you are.", safe: false);
    }

    /// <summary>
    /// CategoryOf identifies these two properties by reference, so replacing either object would
    /// break that mapping.
    /// </summary>
    public TempestSetting<bool> WeatherCommands { get; }
    public TempestSetting<bool> PersonalOverride { get; }
    public IEnumerable<TempestSetting> Entries() => new TempestSetting[] { WeatherCommands, PersonalOverride };
}

/// <summary>The weather filter.</summary>
public sealed class FilterSettings
{
    /// <summary>
    /// Built once by TempestSettings.Filter, creating one toggle per switch listed in
    /// WeatherSwitches.All.
    /// </summary>
    internal FilterSettings()
    {
        // Keyed by switch, with each toggle taking its section and key from the switch itself. The
        // default is true, so weather stays allowed until a toggle is turned off. ToDictionary
        // throws if WeatherSwitches.All lists a switch twice.
        Switches = WeatherSwitches.All.ToDictionary(s => s, s =>
            TempestSetting.Toggle(s.Section, s.Key, true, SettingScope.ServerAuthoritative,
                s.Description + " Off: the game never chooses this weather."));
        // Its own section string, an empty default, and WeatherFilter.NormalizeList to normalize
        // the comma-separated names.
        OtherDisabled = TempestSetting.Text("Weather Filter - Other", "Disabled Environments", "",
            SettingScope.ServerAuthoritative, "Other environment names (for example from other mods) the game should never "
                + "choose, separated by commas. Names containing 'clear' are ignored.",
            WeatherFilter.NormalizeList);
    }

    public IReadOnlyDictionary<WeatherSwitch, TempestSetting<bool>> Switches { get; }
    public TempestSetting<string> OtherDisabled { get; }
    /// <summary>
    /// Iterates WeatherSwitches.All rather than the dictionary, so the order follows that list,
    /// with OtherDisabled always last.
    /// </summary>
    public IEnumerable<TempestSetting> Entries() => WeatherSwitches.All.Select(s => (TempestSetting)Switches[s]).Append(OtherDisabled);
}

/// <summary>Host-owned weights for the selected Solstice season.</summary>
public sealed class SeasonalWeatherSettings
{
    /// <summary>
    /// One help text shared by all four season settings.
    /// </summary>
    private const string Help = "Tempest host setting: weather weights for this Solstice season. Comma-separated environment " +
        "names and weights from 0 to 4, for example Rain=0.5,ThunderStorm=0. Empty: unchanged. A base name also covers its " +
        "seasonal variants; an exact variant overrides it. Zero removes ordinary weather; clear skies and Tempest events are " +
        "always kept. Applies live to all players while Solstice effects are active. Solstice owns the season; Tempest owns " +
        "weather selection.";

    /// <summary>
    /// Seasons are in the fixed order Spring, Summer, Fall, Winter, with keys such as "Winter
    /// Weights". Array.AsReadOnly keeps callers from replacing slots in the list.
    /// </summary>
    public IReadOnlyList<TempestSetting<string>> Weights { get; } = Array.AsReadOnly(new[] { "Spring", "Summer", "Fall", "Winter" }.Select(season =>
        TempestSetting.Text("Seasonal Weather", season + " Weights", "", SettingScope.ServerAuthoritative, Help, SeasonalWeights.Normalize)).ToArray());
}

/// <summary>Every managed setting.</summary>
public static class TempestSettings
{
    /// <summary>The clearing phase that always follows an event, in seconds.</summary>
    public const int ClearingSeconds = 60;

    /// <summary>Looks a setting up by id.</summary>
    public static TempestSetting Find(string id) => id != null && ById.TryGetValue(id, out var setting) ? setting : null;

    /// <summary>The cheat category a Tempest cheat belongs to.</summary>
    public static CheatCategory CategoryOf(TempestSetting cheat)
    {
        // ReferenceEquals compares identity, so only the exact objects held by Cheats match, never
        // another setting with an equal Id or value.
        if (ReferenceEquals(cheat, Cheats.WeatherCommands)) return CheatCategory.World;
        if (ReferenceEquals(cheat, Cheats.PersonalOverride)) return CheatCategory.Personal;
        // Any other setting, null included, throws. cheat?.Id keeps the message from throwing when
        // cheat is null.
        throw new ArgumentException($"{cheat?.Id} is not a Tempest cheat.", nameof(cheat));
    }

    /// <summary>The event rules derived from settings values.</summary>
    public static ScheduleRules Rules(bool enabled, float blizzardChance, float stormChance, int minimumDays,
        int warning, int activeMin, int activeMax, string blizzardBiomes, string stormBiomes, float dryStormChance = 0F,
        float fogChance = 0F, string fogBiomes = null, float ashStormChance = 0F, string ashStormBiomes = null,
        float meteorShowerChance = 0F, string meteorShowerBiomes = null) =>
        new(enabled, blizzardChance, stormChance, minimumDays, warning, activeMin, activeMax, ClearingSeconds,
            BiomeSets.Parse(EventKind.Blizzard, blizzardBiomes), BiomeSets.Parse(EventKind.Thunderstorm, stormBiomes),
            dryStormChance, fogChance, BiomeSets.Parse(EventKind.DenseFog, fogBiomes), ashStormChance,
            BiomeSets.Parse(EventKind.AshStorm, ashStormBiomes), meteorShowerChance,
            BiomeSets.Parse(EventKind.MeteorShower, meteorShowerBiomes));
    /// <summary>The Schedule section.</summary>
    public static ScheduleSettings Schedule { get; } = new();
    /// <summary>The Effects section.</summary>
    public static EffectSettings Effects { get; } = new();
    /// <summary>The Notices section.</summary>
    public static NoticeSettings Notices { get; } = new();
    /// <summary>The cheat group.</summary>
    public static CheatSettings Cheats { get; } = new();
    /// <summary>The weather filter settings.</summary>
    public static FilterSettings Filter { get; } = new();

    /// <summary>Seasonal weather weights.</summary>
    public static SeasonalWeatherSettings SeasonalWeather { get; } = new();
    /// <summary>Every setting, in section order.</summary>
    public static IReadOnlyList<TempestSetting> All { get; } =
        Schedule.Entries().Concat(Effects.Entries()).Concat(Notices.Entries()).Concat(Cheats.Entries()).Concat(Filter.Entries())
            .Concat(SeasonalWeather.Weights).ToList().AsReadOnly();

    /// <summary>
    /// Declared after All because static field and property initializers run in text order, and
    /// placed earlier it would read All as null. ToDictionary throws on a repeated Id, so every Id
    /// must be unique. Ordinal comparison makes "a" and "A" distinct keys.
    /// </summary>
    private static readonly Dictionary<string, TempestSetting> ById =
        All.ToDictionary(s => s.Id, StringComparer.Ordinal);
}

/// <summary>Cheat resolution.</summary>
public static class TempestCheats
{
    /// <summary>The value in force for a cheat-scope setting.</summary>
    public static T Effective<T>(TempestSetting<T> setting, bool locked, T value)
    {
        // A null setting fails at once here, before Scope is read.
        if (setting == null) throw new ArgumentNullException(nameof(setting));
        // Only Cheat-scope settings may be resolved here, so a ServerAuthoritative or Local
        // setting passed by mistake throws rather than giving a value.
        if (setting.Scope != SettingScope.Cheat) throw new ArgumentException($"{setting.Id} is not a cheat.", nameof(setting));
        // When locked is true, value is ignored and setting.Safe is returned. Otherwise value
        // passes through the setting's own Normalize.
        return locked ? setting.Safe : setting.Normalize(value);
    }
}
