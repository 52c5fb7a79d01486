/*
 * Holds one validated set of draw settings for the scheduler. The constructor clamps every chance
 * to [0, 1], bounds phase lengths by TempestEvent.MaximumPhaseSeconds and masks each biome set to
 * what its kind allows, so later reads need no checks. Chance and Biomes map a kind to its weight
 * and biome mask, and Scheduler.Pick uses both to decide which kinds can be drawn. Kinds with no
 * case get zero chance and no biomes.
 */
namespace ZalraRia.Tempest.Events;

using System;

/// <summary>
/// The rules for one day's draw. Each EventKind weighted; when the configured chances total more than one
/// the draw normalizes them, so chance really is a weight. A kind without chance or biomes cannot be drawn.
/// </summary>
public sealed class ScheduleRules
{
    public ScheduleRules(bool enabled, float blizzardChance, float stormChance, int minimumDaysBetween,
        int warningSeconds, int activeMinSeconds, int activeMaxSeconds, int clearingSeconds,
        WeatherBiome blizzardBiomes, WeatherBiome stormBiomes, float dryStormChance = 0f,
        float fogChance = 0f, WeatherBiome fogBiomes = WeatherBiome.None,
        float ashStormChance = 0f, WeatherBiome ashStormBiomes = WeatherBiome.None,
        float meteorShowerChance = 0f, WeatherBiome meteorShowerBiomes = WeatherBiome.None)
    {
        Enabled = enabled;
        BlizzardChance = Clamp01(blizzardChance);
        StormChance = Clamp01(stormChance);
        MinimumDaysBetween = Math.Max(0, minimumDaysBetween);
        WarningSeconds = Math.Max(0, Math.Min(TempestEvent.MaximumPhaseSeconds, warningSeconds));
        // An active phase always lasts at least one second, so a configured 0 becomes 1.
        ActiveMinSeconds = Math.Max(1, Math.Min(TempestEvent.MaximumPhaseSeconds, activeMinSeconds));
        // Order is kept by raising the maximum: min 300 and max 120 give 300 for both, so the
        // drawn length range never inverts.
        ActiveMaxSeconds = Math.Max(ActiveMinSeconds, Math.Min(TempestEvent.MaximumPhaseSeconds, activeMaxSeconds));
        ClearingSeconds = Math.Max(0, Math.Min(TempestEvent.MaximumPhaseSeconds, clearingSeconds));
        // Bits a kind may not use are dropped here, so a mask naming only disallowed biomes
        // becomes None and that kind cannot be drawn.
        BlizzardBiomes = blizzardBiomes & BiomeSets.Allowed(EventKind.Blizzard);
        StormBiomes = stormBiomes & BiomeSets.Allowed(EventKind.Thunderstorm);
        DryStormChance = Clamp01(dryStormChance);
        FogChance = Clamp01(fogChance);
        FogBiomes = fogBiomes & BiomeSets.Allowed(EventKind.DenseFog);
        AshStormChance = Clamp01(ashStormChance);
        AshStormBiomes = ashStormBiomes & BiomeSets.Allowed(EventKind.AshStorm);
        MeteorShowerChance = Clamp01(meteorShowerChance);
        MeteorShowerBiomes = meteorShowerBiomes & BiomeSets.Allowed(EventKind.MeteorShower);
    }

    public bool Enabled { get; }
    public float BlizzardChance { get; }
    public float StormChance { get; }
    public int MinimumDaysBetween { get; }
    public int WarningSeconds { get; }
    public int ActiveMinSeconds { get; }
    public int ActiveMaxSeconds { get; }
    public int ClearingSeconds { get; }
    public WeatherBiome BlizzardBiomes { get; }
    public WeatherBiome StormBiomes { get; }
    public float DryStormChance { get; }
    public float FogChance { get; }
    public WeatherBiome FogBiomes { get; }
    public float AshStormChance { get; }
    public WeatherBiome AshStormBiomes { get; }
    public float MeteorShowerChance { get; }
    public WeatherBiome MeteorShowerBiomes { get; }

    public float Chance(EventKind kind)
    {
        switch (kind)
        {
            case EventKind.Blizzard: return BlizzardChance;
            case EventKind.Thunderstorm: return StormChance;
            // A lightning storm takes a share of the thunderstorm chance: 0.4 storm and 0.5 dry
            // give 0.2.
            case EventKind.LightningStorm: return StormChance * DryStormChance;
            case EventKind.DenseFog: return FogChance;
            case EventKind.AshStorm: return AshStormChance;
            case EventKind.MeteorShower: return MeteorShowerChance;
            default: return 0f;
        }
    }

    public WeatherBiome Biomes(EventKind kind)
    {
        switch (kind)
        {
            case EventKind.Blizzard: return BlizzardBiomes;
            case EventKind.Thunderstorm:
            // Lightning storms use the thunderstorm biomes; there is no separate setting.
            case EventKind.LightningStorm: return StormBiomes;
            case EventKind.DenseFog: return FogBiomes;
            case EventKind.AshStorm: return AshStormBiomes;
            case EventKind.MeteorShower: return MeteorShowerBiomes;
            default: return WeatherBiome.None;
        }
    }

    /// <summary>
    /// NaN maps to 0 because Math.Min and Math.Max would pass NaN through.
    /// </summary>
    private static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));
}
