using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Integration;

/// <summary>What the event badge shows this frame, already worked out from the clock.</summary>
public readonly struct BadgeState(bool visible, EventKind kind, EventPhase phase, double secondsLeft, double fraction, bool dry = false)
{
    /// <summary>
    /// default has Visible false, so Hidden needs no extra fields.
    /// </summary>
    public static BadgeState Hidden => default;
    public bool Visible { get; } = visible;
    public EventKind Kind { get; } = kind;
    /// <summary>A dry thunderstorm: the headline calls it a lightning storm.</summary>
    public bool Dry { get; } = dry;
    public EventPhase Phase { get; } = phase;
    public double SecondsLeft { get; } = secondsLeft;
    public double Fraction { get; } = fraction;
}

public static class CenterNotice
{
    /// <summary>Show unless another mod already shows an event notice.</summary>
    public static bool Show(bool warningMessageOn, bool otherHudShows)
    {
        return warningMessageOn && !otherHudShows;
    }
}

/// <summary>Plays the warning cue once per event, the moment warning starts.</summary>
public sealed class WarningCue
{
    /// <summary>
    /// Holds the serial of the last event it played for; it starts at 0, so an event whose serial
    /// is 0 never plays.
    /// </summary>
    private int playedSerial;

    /// <summary>True when the caller should play its sound and show its notice.</summary>
    public bool Observe(ZalraRia.Tempest.Events.TempestEvent e, double now, ZalraRia.Tempest.Events.WeatherBiome localBiome, bool gameForced)
    {
        if (e is null || e.Serial == playedSerial || gameForced || !e.Affects(localBiome))
        {
            return false;
        }
        // The cue fires only when it is observed during the warning phase; an event first seen
        // later never plays.
        if (ZalraRia.Tempest.Events.Timeline.At(e, now).Phase != ZalraRia.Tempest.Events.EventPhase.Warning)
        {
            return false;
        }
        // Recorded only on success, so a skipped frame, or a biome the event does not cover, can
        // still play later in the same warning.
        playedSerial = e.Serial;
        return true;
    }
}
