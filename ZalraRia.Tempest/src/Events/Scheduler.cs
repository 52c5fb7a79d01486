namespace ZalraRia.Tempest.Events;

using System;

/// <summary>
/// The whole persisted schedule: the event in progress (at most one) and enough bookkeeping to
/// make decisions reproducible — when this calendar day was last rolled (so a day is not
/// re-rolled), when the last storm began (for the cooldown) and the next event's serial.
/// </summary>
public sealed class ScheduleState : IEquatable<ScheduleState>
{
    /// <summary>The day-of-start stamp before any storm has started.</summary>
    public const long NoStart = long.MinValue / 4;

    /// <summary>The largest serial that may ever be stored.</summary>
    public const int MaximumSerial = 1_000_000_000;

    public ScheduleState(TempestEvent current, long lastRolledDay, long lastStartDay, int nextSerial)
    {
        // -1 means no day has been rolled yet; anything lower is refused.
        if (lastRolledDay < -1) throw new ArgumentException("Expected -1 or a day.", nameof(lastRolledDay));
        if (nextSerial < 1 || nextSerial > MaximumSerial) throw new ArgumentException("Serial out of range.", nameof(nextSerial));
        // The next serial must be above the current event's serial, so serials only ever increase.
        if (current != null && current.Serial >= nextSerial) throw new ArgumentException("The next serial must follow the current event.", nameof(nextSerial));
        Current = current;
        LastRolledDay = lastRolledDay;
        LastStartDay = lastStartDay;
        NextSerial = nextSerial;
    }

    public static ScheduleState Empty => new(null, -1, NoStart, 1);

    public TempestEvent Current { get; }
    public long LastRolledDay { get; }
    public long LastStartDay { get; }
    public int NextSerial { get; }

    public ScheduleState With(TempestEvent current) => new(current, LastRolledDay, LastStartDay, NextSerial);

    public bool Equals(ScheduleState other) => other is not null && Equals(Current, other.Current) &&
                                               LastRolledDay == other.LastRolledDay && LastStartDay == other.LastStartDay &&
                                               NextSerial == other.NextSerial;

    public override bool Equals(object obj) => obj is ScheduleState other && Equals(other);

    /// <summary>
    /// Current is left out of the hash; states that differ only in their event share a hash but
    /// still compare unequal.
    /// </summary>
    public override int GetHashCode() => unchecked((((LastRolledDay.GetHashCode() * 397) ^ LastStartDay.GetHashCode()) * 397) ^ NextSerial);
}

public readonly struct SchedulerResult
{
    public SchedulerResult(ScheduleState state, SchedulerOutcome outcome)
    {
        State = state;
        Outcome = outcome;
    }

    public ScheduleState State { get; }
    public SchedulerOutcome Outcome { get; }
}

/// <summary>
/// The scheduler: decides, from the persisted state, the clock, and deterministic randomness,
/// whether a storm begins today and how it plays out — the same draw for every client.
/// </summary>
public static class Scheduler
{
    private const ulong RollSalt = 0x7465_6d70_6573_7401UL;
    private const ulong LengthSalt = 0x7465_6d70_6573_7404UL;
    private const ulong SeedSalt = 0x7465_6d70_6573_7405UL;
    private const ulong DrySalt = 0x7465_6d70_6573_7406UL;
    private const ulong PickSalt = 0x7465_6d70_6573_7407UL;

    /// <summary>The calendar day of a time, for a positive day length; zero otherwise or before time zero.</summary>
    public static long DayOf(double now, double dayLength) =>
        !(dayLength > 0.0) || !(now >= 0.0) ? 0 : (long)Math.Floor(now / dayLength);

    /// <summary>When a world's day is rolled: early enough that it can always play out, late enough to be felt.</summary>
    public static double RollTime(long worldSeed, long day, double dayLength) =>
        (day * dayLength) + (0.05 + (0.90 * SeededRandom.Unit((ulong)worldSeed, (ulong)day, RollSalt))) * dayLength;

    /// <summary>One step: stops or finishes the current event, rolls the day once its roll time has come, and may start a storm.</summary>
    public static SchedulerResult Tick(ScheduleState state, ScheduleRules rules, long worldSeed, double now,
        double dayLength, WeatherBiome occupied, WeatherBiome raided = WeatherBiome.None)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        // Disabling stops an event in progress at once, ahead of the finish check.
        if (state.Current != null && !rules.Enabled)
        {
            return new SchedulerResult(state.With(null), SchedulerOutcome.Stopped);
        }
        if (state.Current != null && Timeline.Finished(state.Current, now))
        {
            return new SchedulerResult(state.With(null), SchedulerOutcome.Finished);
        }
        var day = DayOf(now, dayLength);
        // Each day is rolled at most once, and never before its seeded roll time.
        if (day <= state.LastRolledDay || now < RollTime(worldSeed, day, dayLength))
        {
            // Nothing to do: this day was rolled already or its roll time has not come.
            return new SchedulerResult(state, SchedulerOutcome.None);
        }
        var advanced = new ScheduleState(state.Current, day, state.LastStartDay, state.NextSerial);
        // Each of these conditions still stamps the day as rolled, so it is not re-examined.
        if (!rules.Enabled || state.Current != null || day - state.LastStartDay < rules.MinimumDaysBetween ||
            state.NextSerial >= ScheduleState.MaximumSerial)
        {
            // A day already past the roll time stays skipped, whatever its effective chance: disabling and enabling cannot
            // re-roll it, and a day in cooldown stays skipped rather than re-rolled indefinitely.
            return new SchedulerResult(advanced, SchedulerOutcome.None);
        }
        // The pick is keyed by world seed and day alone, so every machine draws the same kind.
        var pick = Pick(rules, SeededRandom.Unit((ulong)worldSeed, (ulong)day, PickSalt));
        // An event whose biomes no player occupies burns the day.
        if (pick == null || (rules.Biomes(pick.Value) & occupied) == 0)
        {
            return new SchedulerResult(advanced, SchedulerOutcome.None);
        }
        // A raided biome only postpones the event: the unchanged state lets a later tick try the
        // same day again.
        if ((rules.Biomes(pick.Value) & raided) != 0)
        {
            // The day is not marked rolled, so it stays eligible.
            return new SchedulerResult(state, SchedulerOutcome.None);
        }
        // The length is uniform over min..max inclusive; for example, min 60 and max 120 give 61
        // possible values.
        var length = rules.ActiveMinSeconds + (int)Math.Floor(
            SeededRandom.Unit((ulong)worldSeed, (ulong)day, LengthSalt) * (rules.ActiveMaxSeconds - rules.ActiveMinSeconds + 1));
        var eventSeed = (int)SeededRandom.Next((ulong)worldSeed, (ulong)day, SeedSalt);
        // The drawn length, capped at the maximum.
        var result = Start(advanced, rules, pick.Value, now, rules.WarningSeconds, Math.Min(length, rules.ActiveMaxSeconds),
            eventSeed, dayLength, null, true);
        if (result.Outcome != SchedulerOutcome.Started)
        {
            // A night-only event that could not fit still burns the day.
            return new SchedulerResult(advanced, SchedulerOutcome.None);
        }
        return result;
    }

    /// <summary>The one draw: enabled kinds in fixed order, each in proportion to its chance, normalized when the chances total more than one. Null when nothing is drawn.</summary>
    public static EventKind? Pick(ScheduleRules rules, double roll)
    {
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        var total = 0.0;
        foreach (var kind in EventKinds.Rolled) if (Enabled(rules, kind)) total += rules.Chance(kind);
        if (total <= 0.0) return null;
        // Totals above one are scaled down to one; otherwise the remainder of the range draws
        // nothing.
        var scale = total > 1.0 ? 1.0 / total : 1.0;
        var running = 0.0;
        foreach (var kind in EventKinds.Rolled)
        {
            if (!Enabled(rules, kind)) continue;
            running += rules.Chance(kind) * scale;
            // Kinds are tried in the fixed order of EventKinds.Rolled, so reordering that list
            // changes every past and future draw.
            if (roll < running) return kind;
        }
        return null;
    }

    private static bool Enabled(ScheduleRules rules, EventKind kind) =>
        rules.Chance(kind) > 0f && rules.Biomes(kind) != WeatherBiome.None;

    /// <summary>A manual start, for the admin command: refuses while a storm is still in progress, shortens the warning to zero for skipWarning, picks a fresh length.</summary>
    public static SchedulerResult Summon(ScheduleState state, ScheduleRules rules, EventKind kind, double now,
        bool skipWarning, int seed, double dayLength, bool? dry = null)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        // A finished event that was never cleared does not block a summon.
        if (state.Current != null && !Timeline.Finished(state.Current, now))
        {
            return new SchedulerResult(state, SchedulerOutcome.Busy);
        }
        if (rules.Biomes(kind) == WeatherBiome.None || state.NextSerial >= ScheduleState.MaximumSerial)
        {
            return new SchedulerResult(state, SchedulerOutcome.Refused);
        }
        var length = rules.ActiveMinSeconds + (int)Math.Floor(
            SeededRandom.Unit((ulong)seed, (ulong)now, LengthSalt) * (rules.ActiveMaxSeconds - rules.ActiveMinSeconds + 1));
        // LightningStorm is stored as the Thunderstorm record with a pinned dry.
        var thunder = kind == EventKind.Thunderstorm || kind == EventKind.LightningStorm;
        // A lightning storm is always dry; an explicit dry counts only for thunder, and null lets
        // Start roll it.
        bool? pinnedDry = kind == EventKind.LightningStorm ? true : (dry.HasValue ? dry.Value && thunder : null);
        return Start(state, rules, thunder ? EventKind.Thunderstorm : kind, now,
            skipWarning ? 0 : rules.WarningSeconds, Math.Min(length, rules.ActiveMaxSeconds), seed, dayLength, pinnedDry, !skipWarning);
    }

    /// <summary>
    /// Which storm a summon actually produced: a lightning storm is recorded as a thunderstorm, so a caller
    /// that kept its local request could announce one kind while the record means another.
    /// </summary>
    public static EventKind SummonedKind(SchedulerResult result, EventKind requested)
    {
        return result.Outcome == SchedulerOutcome.Started && result.State.Current != null
            ? result.State.Current.Kind : requested;
    }

    /// <summary>Stops an event at once: ends what's in progress now by rewriting Current's times (Finished on a later tick); clears a finished event otherwise (Finished).</summary>
    public static SchedulerResult Stop(ScheduleState state, double now)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var current = state.Current;
        if (current == null || Timeline.Finished(current, now))
        {
            return new SchedulerResult(state.With(null), current == null ? SchedulerOutcome.None : SchedulerOutcome.Finished);
        }
        var stopTime = Math.Max(0.0, now);
        // Zero warning and zero active seconds put the event straight into clearing, which keeps
        // its length; Dry stays with the kind.
        var stopped = new TempestEvent(current.Serial, current.Kind, stopTime, 0, 0, current.ClearingSeconds, current.Seed, current.Biomes);
        return new SchedulerResult(state.With(stopped), SchedulerOutcome.Stopped);
    }

    /// <summary>Whether a thunderstorm is dry, derived from its seed and serial rather than drawn.</summary>
    public static bool RollDry(EventKind kind, int seed, int serial, float chance) =>
        kind == EventKind.Thunderstorm && chance > 0f && SeededRandom.Unit((ulong)seed, (ulong)serial, DrySalt) < chance;

    // dry is carried over as supplied; when the caller hasn't decided, thunderstorms draw it, nothing else gets it.
    private static SchedulerResult Start(ScheduleState state, ScheduleRules rules, EventKind kind, double now,
        int warning, int active, int seed, double dayLength, bool? dry, bool nightRule)
    {
        if (nightRule && EventKinds.NightOnly(kind) && !NightWindow.Fit(Math.Max(0.0, now), dayLength,
            warning, active, rules.ActiveMinSeconds, out warning, out active))
        {
            return new SchedulerResult(state, SchedulerOutcome.Refused); // No night window fits: the storm does not start.
        }
        var serial = state.NextSerial;
        bool eventDry = dry ?? RollDry(kind, seed, serial, rules.DryStormChance);
        var next = new TempestEvent(serial, kind, Math.Max(0.0, now), warning, active, rules.ClearingSeconds, seed, rules.Biomes(kind), eventDry);
        // The day a storm starts feeds the cooldown, and the serial advances past the new event.
        var nextState = new ScheduleState(next, state.LastRolledDay, DayOf(now, dayLength), next.Serial + 1);
        return new SchedulerResult(nextState, SchedulerOutcome.Started);
    }
}

/// <summary>
/// The night window that a night-only event must fit into, or the scheduler refuses it.
/// </summary>
public static class NightWindow
{
    public const double Dusk = 0.85;
    public const double Dawn = 0.15;

    /// <summary>The length of one night, from dusk through midnight to dawn.</summary>
    public static double Length(double dayLength) => (1.0 - Dusk + Dawn) * dayLength;

    /// <summary>Whether a moment falls between dusk and dawn.</summary>
    public static bool IsNight(double now, double dayLength)
    {
        if (!(dayLength > 0.0) || now < 0.0) return false;
        // The clock is the fraction of the current day, in [0, 1).
        var clock = now / dayLength - Math.Floor(now / dayLength);
        return clock >= Dusk || clock < Dawn;
    }

    /// <summary>The boundaries around a moment: its own when it is already between them, otherwise the upcoming pair.</summary>
    public static (double Start, double End) Next(double time, double dayLength)
    {
        var day = Math.Floor(time / dayLength);
        var clock = time / dayLength - day;
        // Before dawn, the night in progress ends at this day's dawn (a clock rounded just under
        // dawn is dawn itself); after dusk, it ends at the next day's dawn.
        if (clock < Dawn && (day + Dawn) * dayLength > time) return (time, (day + Dawn) * dayLength);
        if (clock >= Dusk) return (time, (day + 1.0 + Dawn) * dayLength);
        return ((day + Dusk) * dayLength, (day + 1.0 + Dawn) * dayLength);
    }

    /// <summary>Start at once when the night outlasts the draw, else wait for the next night; false when no window fits within an hour.</summary>
    public static bool Fit(double now, double dayLength, int warning, int active, int activeMin,
        out int fitWarning, out int fitActive)
    {
        fitWarning = warning;
        fitActive = active;
        if (!(dayLength > 0.0) || double.IsInfinity(dayLength) || active < 1) return false;
        var length = Length(dayLength);
        // The shortest stay that counts as fitting: the minimum active length, at most the whole night.
        var floor = Math.Max(1, Math.Min(activeMin, (int)Math.Floor(length)));
        var begins = now + warning;
        var (start, end) = Next(begins, dayLength);
        // When the warning ends in daytime, or too close to dawn, the warning grows to reach the
        // following night.
        if (start > begins || end - begins < floor)
        {
            (start, end) = Next(start > begins ? start : end, dayLength);
            // Rounded up so the event never starts before the boundary.
            fitWarning = (int)Math.Ceiling(start - now);
            begins = now + fitWarning;
        }
        // A wait longer than an hour does not fit.
        if (fitWarning > TempestEvent.MaximumPhaseSeconds) return false;
        // The active time is cut to what is left of the night, but never below one second.
        fitActive = (int)Math.Max(1.0, Math.Min(active, Math.Floor(end - begins)));
        return true;
    }
}
