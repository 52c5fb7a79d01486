namespace ZalraRia.Tempest.Integration;

using System;
using ZalraRia.Tempest.Events;

/// <summary>
/// `meadworks.weather.events`: what the frame can know about an active `t1` event. Kind 0 / phase 0
/// is the one uniform neutral; `none` is deliberately not a kind. Dry is never exposed. LocalAffected
/// answers false while the game forces the weather, so forced conditions do not read as chosen ones.
/// </summary>
public readonly struct WeatherEventsView : IEquatable<WeatherEventsView>
{
    public const string Id = "meadworks.weather.events";
    public const float MaximumSecondsLeft = 3600f;
    public static readonly Version ContractVersion = new(1, 0);

    public WeatherEventsView(int kind, int phase, float secondsLeft, int biomes, bool localAffected, int revision)
    {
        Kind = kind;
        Phase = phase;
        SecondsLeft = secondsLeft;
        Biomes = biomes;
        LocalAffected = localAffected;
        Revision = revision;
    }

    public int Kind { get; }
    public int Phase { get; }
    public float SecondsLeft { get; }
    public int Biomes { get; }
    public bool LocalAffected { get; }
    public int Revision { get; }

    public WeatherEventsView WithRevision(int revision)
    {
        return new WeatherEventsView(Kind, Phase, SecondsLeft, Biomes, LocalAffected, revision);
    }

    /// <summary>Revision belongs to the registry-owned wrapper, not the model.</summary>
    public static WeatherEventsView Read(TempestEvent e, double now, WeatherBiome localBiome, bool gameForced)
    {
        if (e == null) return default;
        PhaseState state = Timeline.At(e, now);
        if (state.Phase == EventPhase.Idle) return default;
        // Clamped to 0..3600 before the narrowing cast, so a negative or huge remainder never
        // reaches a reader.
        float seconds = (float)Math.Max(0, Math.Min(MaximumSecondsLeft, state.SecondsLeft));
        // Extended kinds read as the one uniform neutral.
        if (EventKinds.Extended(e.Kind)) return default;
        // Only blizzard, thunderstorm and lightning storm reach this line; anything that is not a
        // blizzard reads as 2.
        int kind = e.Kind == EventKind.Blizzard ? 1 : 2;
        return new WeatherEventsView(kind, (int)state.Phase, seconds, (int)e.Biomes,
            !gameForced && e.Affects(localBiome), 0);
    }

    /// <summary>
    /// The detail endpoint: the precise number and the folded token, which the main view
    /// collapses into "thunderstorm" because its enum is closed.
    /// </summary>
    public static (WeatherEventsView View, string Token) ReadDetail(
        TempestEvent e, double now, WeatherBiome localBiome, bool gameForced)
    {
        if (e == null) return (default, string.Empty);
        PhaseState state = Timeline.At(e, now);
        if (state.Phase == EventPhase.Idle) return (default, string.Empty);
        float seconds = (float)Math.Max(0, Math.Min(MaximumSecondsLeft, state.SecondsLeft));
        // Unlike Read, extended kinds keep their own number here instead of folding to neutral.
        var view = new WeatherEventsView(WeatherEventsDetail.Number(e.Kind), (int)state.Phase,
            seconds, (int)e.Biomes, !gameForced && e.Affects(localBiome), 0);
        return (view, EventKinds.Token(e.Kind));
    }

    public bool Equals(WeatherEventsView other)
    {
        return Kind == other.Kind && Phase == other.Phase && SecondsLeft.Equals(other.SecondsLeft) &&
               Biomes == other.Biomes && LocalAffected == other.LocalAffected && Revision == other.Revision;
    }

    public override bool Equals(object obj) => obj is WeatherEventsView other && Equals(other);

    public override int GetHashCode()
    {
        // SecondsLeft is left out of the hash; equal views still hash alike because Equals
        // compares it too.
        return ((((Kind * 397) ^ Phase) * 397 ^ Biomes) * 397) ^ Revision ^ (LocalAffected ? 7919 : 0);
    }
}

/// <summary>
/// The detail endpoint: the exact kind.
/// </summary>
public static class WeatherEventsDetail
{
    public const string Id = "meadworks.weather.events.detail";
    public static readonly Version ContractVersion = new(1, 0);

    /// <summary>1..6: 1 blizzard, 2 thunderstorm, 3 lightning storm, 4 dense fog, 5 ash storm, 6 meteor shower.</summary>
    public static int Number(EventKind kind) => (int)kind + 1;
}

/// <summary>
/// Keeps the wrapper's monotonic revision: it advances whenever the kind, phase or biomes of a
/// read payload change.
/// </summary>
public sealed class RevisionCounter
{
    private int revision;
    private int kind = -1;
    private int phase = -1;
    private int biomes = -1;

    /// <summary>
    /// A change in SecondsLeft or LocalAffected alone does not advance the revision. The first
    /// observation always advances it, because the fields start at -1.
    /// </summary>
    public int Observe(WeatherEventsView view)
    {
        if (view.Kind != kind || view.Phase != phase || view.Biomes != biomes)
        {
            kind = view.Kind;
            phase = view.Phase;
            biomes = view.Biomes;
            revision++;
        }
        return revision;
    }
}
