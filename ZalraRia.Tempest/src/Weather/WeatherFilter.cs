/*
 * Decides which weather environments the game may pick. WeatherSwitches holds the fixed table of
 * player switches, each tied to one environment name and looked up ignoring case. WeatherFilter
 * joins those switches with a comma-separated list of other disabled names and an optional
 * seasonal weight table. Allows is the core test, Available and ForcedOrNull build on it, and
 * Fallback picks a clear weather for a biome left with nothing. Names containing clear and the
 * mod's own event environments pass every check and are removed from the disabled list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather;

/// <summary>One thing the player can switch off. <see cref="Environment"/> is the weather pool name.</summary>
public sealed class WeatherSwitch
{
    internal WeatherSwitch(SwitchGroup group, string environment, string key, string description)
    {
        Group = group;
        Environment = environment;
        Key = key;
        Description = description;
    }

    public SwitchGroup Group { get; }
    public string Environment { get; }
    public string Key { get; }
    public string Description { get; }
    /// <summary>
    /// For a World switch these read Weather Filter - World and Weather Events - World; the group's
    /// enum name goes in as it is.
    /// </summary>
    public string Section => "Weather Filter - " + Group;
    public string SourceSection => "Weather Events - " + Group;
}

public static class WeatherSwitches
{
    public static WeatherSwitch Find(string environment)
    {
        // A null name, or one not in the table, gives null; case is ignored through
        // ByEnvironment's comparer.
        return environment is not null && ByEnvironment.TryGetValue(environment, out WeatherSwitch found) ? found : null;
    }

    /// <summary>
    /// Environment is the key that lookups use, and it must be unique ignoring case: ToDictionary
    /// throws on a duplicate, which would break the type's static initialization.
    /// </summary>
    public static IReadOnlyList<WeatherSwitch> All { get; } = Array.AsReadOnly(new[]
    {
        // World - biome weathers and the game's internal variants.
        new WeatherSwitch(SwitchGroup.World, "Misty", "Enable Misty Weather", "Enables dense fog weather in Meadows, Black Forest, Plains, and Ocean."),
        new WeatherSwitch(SwitchGroup.World, "DeepForest Mist", "Enable Deep Forest Mist Weather", "Enables mist and fog weather in Black Forest."),
        new WeatherSwitch(SwitchGroup.World, "Rain", "Enable Rain Weather", "Enables standard rain in Meadows, Black Forest, Plains, and Ocean."),
        new WeatherSwitch(SwitchGroup.World, "LightRain", "Enable Light Rain Weather", "Enables light rain and drizzle in Meadows, Plains, and Ocean."),
        new WeatherSwitch(SwitchGroup.World, "ThunderStorm", "Enable Thunderstorm Weather", "Enables heavy thunderstorms and sea storms in Meadows, Plains, and Ocean."),
        new WeatherSwitch(SwitchGroup.World, "SwampRain", "Enable Swamp Rain Weather", "Enables continuous rain and gloom in Swamp."),
        new WeatherSwitch(SwitchGroup.World, "Snow", "Enable Snow Weather", "Enables snowfall in Mountain and Deep North."),
        new WeatherSwitch(SwitchGroup.World, "SnowStorm", "Enable Snowstorm Weather", "Enables snowstorms and blizzards in Mountain and Deep North."),
        new WeatherSwitch(SwitchGroup.World, "Twilight_Snow", "Enable Twilight Snow Weather", "Enables twilight snowfall in the Deep North."),
        new WeatherSwitch(SwitchGroup.World, "Twilight_SnowStorm", "Enable Twilight Snowstorm Weather", "Enables twilight snowstorms in the Deep North."),
        new WeatherSwitch(SwitchGroup.World, "Mistlands_rain", "Enable Mistlands Rain Weather", "Enables rainfall in Mistlands."),
        new WeatherSwitch(SwitchGroup.World, "Mistlands_thunder", "Enable Mistlands Thunder Weather", "Enables thunderstorms in Mistlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_misty", "Enable Ashlands Mist Weather", "Enables foggy mist weather in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_ashrain", "Enable Ashlands Ash Rain Weather", "Enables ash rain in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_CinderRain", "Enable Ashlands Cinder Rain Weather", "Enables cinder rain in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_storm", "Enable Ashlands Storm Weather", "Enables heavy storms in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_meteorshower", "Enable Ashlands Meteor Shower Weather", "Enables meteor showers in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashlands_SeaStorm", "Enable Ashlands Sea Storm Weather", "Enables boiling sea storms in Ashlands."),
        new WeatherSwitch(SwitchGroup.World, "Ashrain", "Enable Legacy Ash Rain Weather", "Enables the older ash rain weather in Ashlands. Off: Ashlands never picks it."),
        new WeatherSwitch(SwitchGroup.World, "Darklands_dark", "Enable Darklands Dark Weather", "Enables darklands environmental darkness."),
        new WeatherSwitch(SwitchGroup.World, "nofogts", "Enable Internal NoFog Weather", "Enables the game's fog-free thunderstorm variant. Off: the game never picks it."),

        // Boss - areas around boss encounters.
        new WeatherSwitch(SwitchGroup.Boss, "Eikthyr", "Enable Eikthyr Weather", "Enables storm and lightning weather during Eikthyr boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "Eikthyr_no_lightning", "Enable Eikthyr No Lightning Weather", "Enables storm without lightning during Eikthyr boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "GDKing", "Enable The Elder Weather", "Enables overcast root weather during The Elder boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "Bonemass", "Enable Bonemass Weather", "Enables murky swamp weather during Bonemass boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "Moder", "Enable Moder Weather", "Enables freezing blizzard weather during Moder boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "GoblinKing", "Enable Yagluth Weather", "Enables fiery atmospheric weather during Yagluth boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "Queen", "Enable The Queen Weather", "Enables infested chamber weather during The Queen boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "Fader", "Enable Fader Weather", "Enables ash vortex weather during Fader boss fight."),
        new WeatherSwitch(SwitchGroup.Boss, "DN_Bossroom", "Enable Deep North Boss Room Weather", "Enables Deep North boss arena weather."),

        // Dungeon - building and mine interiors.
        new WeatherSwitch(SwitchGroup.Dungeon, "Crypt", "Enable Burial Chambers Weather", "Enables interior crypt gloom in Black Forest Burial Chambers."),
        new WeatherSwitch(SwitchGroup.Dungeon, "SunkenCrypt", "Enable Sunken Crypt Weather", "Enables interior wet gloom in Swamp Sunken Crypts."),
        new WeatherSwitch(SwitchGroup.Dungeon, "Caves", "Enable Mountain Caves Weather", "Enables interior mist and cold in Mountain Frost Caves."),
        new WeatherSwitch(SwitchGroup.Dungeon, "CavesHildir", "Enable Hildir Frost Caves Weather", "Enables interior mist in Hildir Mountain Caves."),
        new WeatherSwitch(SwitchGroup.Dungeon, "CryptHildir", "Enable Hildir Sunken Crypt Weather", "Enables interior mist in Hildir Sunken Crypts."),
        new WeatherSwitch(SwitchGroup.Dungeon, "InfectedMine", "Enable Infected Mine Weather", "Enables interior mist and spores in Mistlands Infected Mines."),

        // Raid - raid and world events.
        new WeatherSwitch(SwitchGroup.Raid, "Ghosts", "Enable Ghosts Raid Weather", "Enables ghostly mist during ghost raid encounters."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_meadows", "Enable Meadows Invasion Raid Weather", "Enables atmospheric distortion during Meadows Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_blackforest", "Enable Black Forest Invasion Raid Weather", "Enables atmospheric distortion during Black Forest Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_swamp", "Enable Swamp Invasion Raid Weather", "Enables atmospheric distortion during Swamp Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_mountain", "Enable Mountain Invasion Raid Weather", "Enables atmospheric distortion during Mountain Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_plains", "Enable Plains Invasion Raid Weather", "Enables atmospheric distortion during Plains Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "JotunInvasion_mistlands", "Enable Mistlands Invasion Raid Weather", "Enables atmospheric distortion during Mistlands Jotun invasions."),
        new WeatherSwitch(SwitchGroup.Raid, "Morkhalla", "Enable Morkhalla Raid Weather", "Enables Morkhalla event weather."),
        new WeatherSwitch(SwitchGroup.Raid, "TheHollow", "Enable The Hollow Raid Weather", "Enables The Hollow event weather."),
    });

    /// <summary>
    /// Declared after All because static initializers run in text order; placed above All, this
    /// would read All before it is set.
    /// </summary>
    private static readonly Dictionary<string, WeatherSwitch> ByEnvironment =
        All.ToDictionary(s => s.Environment, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Turns the player's switches, the list of other disabled weathers and the seasonal
/// weights into a decision on which weathers may be picked.
/// </summary>
public sealed class WeatherFilter
{
    /// <summary>
    /// isOn is only asked about names that have a switch. others holds the parsed disabled list,
    /// matched ignoring case. seasonal may be null.
    /// </summary>
    private readonly Func<WeatherSwitch, bool> isOn;
    private readonly HashSet<string> others;
    private readonly SeasonalWeights seasonal;

    /// <summary>
    /// Same as passing no seasonal table, so every weather weighs 1.
    /// </summary>
    public WeatherFilter(Func<WeatherSwitch, bool> isOn, string otherDisabled)
        : this(isOn, otherDisabled, null)
    {
    }

    /// <summary>No <paramref name="seasonal"/> table = every weather at full weight.</summary>
    public WeatherFilter(Func<WeatherSwitch, bool> isOn, string otherDisabled, SeasonalWeights seasonal)
    {
        // A missing isOn fails here at construction rather than on the first call to Allows.
        this.isOn = isOn ?? throw new ArgumentNullException(nameof(isOn));
        // SplitList drops clear and event names, so they can never be disabled through this list.
        others = new HashSet<string>(SplitList(otherDisabled), StringComparer.OrdinalIgnoreCase);
        this.seasonal = seasonal;
    }

    /// <summary>May <paramref name="environment"/> be picked? Empty names, clear weathers and the mod's own event weathers are always allowed.</summary>
    public bool Allows(string environment)
    {
        // These names pass before anything else is consulted, so no switch, list entry or zero
        // weight can block them.
        if (string.IsNullOrEmpty(environment) || IsClear(environment) || IsTempest(environment))
        {
            return true;
        }
        // The disabled list is checked against both the exact name and its base name from
        // SeasonalEnvironments.BaseName, so listing either one blocks it.
        string baseName = SeasonalEnvironments.BaseName(environment);
        if (others.Contains(environment) || others.Contains(baseName))
        {
            return false;
        }
        // The switch is looked up by base name, while the weight below uses the full name.
        WeatherSwitch sw = WeatherSwitches.Find(baseName);
        // A name without a switch only needs a weight above zero; a switched name also needs isOn
        // to return true. For example, Rain with its switch on but a seasonal multiplier of 0 is
        // refused.
        return (sw is null || isOn(sw)) && Weight(environment) > 0f;
    }

    /// <summary>
    /// How much <paramref name="environment"/> counts in a roll: the seasonal multiplier,
    /// or 1 without a seasonal table. 0 keeps it from being allowed.
    /// </summary>
    public float Weight(string environment)
    {
        // The table's multiplier passes through as returned, with no clamping here. Allows refuses
        // anything not above zero, NaN included.
        return seasonal?.Multiplier(environment) ?? 1f;
    }

    /// <summary>Allowed names of <paramref name="environments"/>; <paramref name="fallback"/> if that list comes up empty.</summary>
    public IReadOnlyList<string> Available(IEnumerable<string> environments, string fallback)
    {
        // A null list counts as empty. Kept names stay in input order, and duplicates are kept.
        List<string> kept = (environments ?? Enumerable.Empty<string>()).Where(Allows).ToList();
        // The fallback is added without passing through Allows, so the result is empty only when
        // no fallback is given.
        if (kept.Count == 0 && !string.IsNullOrEmpty(fallback))
        {
            kept.Add(fallback);
        }
        return kept;
    }

    /// <summary>
    /// The one name an instant change may use right now: what was asked for when the
    /// player allows it, nothing otherwise.
    /// </summary>
    public string ForcedOrNull(string environment)
    {
        // A null or empty name gives null here, whereas Allows would let it through.
        return !string.IsNullOrEmpty(environment) && Allows(environment) ? environment : null;
    }

    /// <summary>
    /// What holds the sky when the biome's own weathers are all off: the biome's first
    /// clear weather that exists, else the game's Clear, else <paramref name="defaultEnvironment"/>.
    /// </summary>
    public static string Fallback(IEnumerable<string> biomeEnvironments, Func<string, bool> exists, string defaultEnvironment)
    {
        // List order decides which name wins. Null or empty names are skipped before exists is
        // called, and exists is invoked for each remaining clear name.
        foreach (string name in biomeEnvironments ?? Enumerable.Empty<string>())
        {
            if (!string.IsNullOrEmpty(name) && IsClear(name) && exists(name))
            {
                return name;
            }
        }
        // exists is asked about Clear even when the biome list is empty. defaultEnvironment is
        // returned without asking exists.
        return exists("Clear") ? "Clear" : defaultEnvironment;
    }

    /// <summary>The list for config files and labels: trimmed, de-duplicated, clear and our own names removed.</summary>
    public static string NormalizeList(string text)
    {
        // For example, " Rain, rain,ClearSky, ,Snow" becomes "Rain, Snow": names are trimmed, the
        // repeat and the clear name are dropped, and the blank is skipped.
        return string.Join(", ", SplitList(text));
    }

    private static IEnumerable<string> SplitList(string text)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Runs lazily, with a fresh seen set on each enumeration. Null text splits into one empty
        // part and yields nothing. For a repeated name, the first spelling is the one kept.
        foreach (string part in (text ?? "").Split(','))
        {
            string name = part.Trim();
            if (name.Length > 0 && !IsClear(name) && !IsTempest(name) && seen.Add(name))
            {
                yield return name;
            }
        }
    }

    /// <summary>The mod's own event weathers. Not switchable.</summary>
    private static bool IsTempest(string name)
    {
        // EnvironmentPlan.IsEventEnvironment decides which names are event environments, so this
        // filter neither blocks nor lists them.
        return EnvironmentPlan.IsEventEnvironment(name);
    }

    /// <summary>Any name that contains "clear".</summary>
    private static bool IsClear(string name)
    {
        // Matches anywhere in the name, ignoring case, so Twilight_Clear counts just as Clear
        // does.
        return name.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
