/*
 * Drives the pure Scheduler functions with a fixed seed and a 100000-second day: daily rolls at a
 * seeded time, the weighted pick of a kind, conditions that block or spend a day's roll, manual
 * summon and stop, the dry thunderstorm variant, input clamping in ScheduleRules, night placement
 * and the phase timeline. Every call returns an outcome and a state. The tests tell apart getting
 * the input state instance back, which leaves the roll open for a later tick, from getting a new
 * state that records the day as spent.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Events;
using B = ZalraRia.Tempest.Events.WeatherBiome;
using K = ZalraRia.Tempest.Events.EventKind;
using O = ZalraRia.Tempest.Events.SchedulerOutcome;
using static Xunit.Assert;
using static ZalraRia.Tempest.Events.Scheduler;

namespace ZalraRia.Tempest.Tests;

public class CoreSchedulerTests
{
    private const long Seed = 42;
    private const double Day = 100_000;
    private const B Low = B.Meadows | B.BlackForest | B.Swamp | B.Plains;

    /// <summary>
    /// Warning 300, active 300 to 600 and clearing 60 are fixed; positionally the rules take on,
    /// blizzard, storm, minimum days, the four durations, blizzard biomes, storm biomes, dry, fog
    /// and its biomes, ash chance and biomes, meteor and its biomes.
    /// </summary>
    private static ScheduleRules Rules(float blizzard = 0f, float storm = 0f, int minDays = 0, float dry = 0f,
        float fog = 0f, float meteor = 0f, bool on = true, B stormBiomes = Low) =>
        new(on, blizzard, storm, minDays, 300, 300, 600, 60, Low, stormBiomes, dry, fog, Low, 0f, B.None, meteor, B.Plains);

    /// <summary>
    /// A state with no current event whose last rolled day is day.
    /// </summary>
    private static ScheduleState Rolled(long day, long startDay = ScheduleState.NoStart, int next = 1) => new(null, day, startDay, next);

    /// <summary>
    /// Ticks at the seeded roll time of day plus after, with only Meadows occupied and nothing
    /// raided by default.
    /// </summary>
    private static SchedulerResult Tick(ScheduleState s, ScheduleRules r, long day, double after = 0, B occupied = B.Meadows, B raided = B.None) =>
        Scheduler.Tick(s, r, Seed, RollTime(Seed, day, Day) + after, Day, occupied, raided);

    /// <summary>
    /// skip defaults to true, which the tests below show starts the event with no warning.
    /// </summary>
    private static SchedulerResult Summon(ScheduleRules r, K kind, double now = 10, bool skip = true, ScheduleState s = null,
        bool? dry = null, double day = Day) => Scheduler.Summon(s ?? ScheduleState.Empty, r, kind, now, skip, 7, day, dry);

    [Fact]
    public void DayIsRolledOnceAtItsRollTime()
    {
        var rules = Rules(blizzard: 1f);
        var t0 = RollTime(Seed, 3, Day);
        // The roll time falls between 5% and 95% into the day.
        InRange(t0, 3.05 * Day, 3.95 * Day);
        // Negative times and a zero day length both map to day 0.
        Equal((0L, 0L), (DayOf(-5, Day), DayOf(5, 0)));
        var state = Rolled(2);
        // A hundredth of a second before roll time nothing happens and the input state comes back
        // as is.
        var early = Tick(state, rules, 3, -0.01);
        Equal(O.None, early.Outcome);
        Same(state, early.State);

        var started = Tick(state, rules, 3);
        var e = started.State.Current;
        // The event starts at the roll time itself as serial 1, with the rule durations and
        // blizzard biomes.
        Equal((O.Started, 1, K.Blizzard, t0, 300, 60, Low), (started.Outcome, e.Serial, e.Kind, e.Start, e.WarningSeconds, e.ClearingSeconds, e.Biomes));
        InRange(e.ActiveSeconds, 300, 600);
        // Starting marks day 3 both rolled and started and moves the next serial to 2.
        Equal((3L, 3L, 2), (started.State.LastRolledDay, started.State.LastStartDay, started.State.NextSerial));
        // The same seed, day and state give an identical result.
        Equal(started.State, Tick(state, rules, 3).State);

        // At End, which is warning plus active plus clearing after Start, the event finishes and
        // the day stays rolled.
        var finished = Scheduler.Tick(started.State, rules, Seed, e.End, Day, B.Meadows);
        Equal((O.Finished, 3L), (finished.Outcome, finished.State.LastRolledDay));
        Null(finished.State.Current);

        // A day passed while disabled is stamped and stays skipped once enabled again.
        var off = Tick(state, Rules(blizzard: 1f, on: false), 3);
        Equal((O.None, 3L), (off.Outcome, off.State.LastRolledDay));
        // Day 3 is already stamped, so re-enabling does not roll it again.
        Equal(O.None, Tick(off.State, rules, 3, 1).Outcome);
    }

    [Fact]
    public void PickFollowsChancesInFixedOrderAndNeedsBiomes()
    {
        var under = Rules(blizzard: 0.1f, storm: 0.2f);
        var over = Rules(blizzard: 1f, storm: 1f, fog: 1f); // normalized into thirds
        // With a total of 0.3 the ranges are [0, 0.1) blizzard and [0.1, 0.3) thunderstorm, and
        // rolls above 0.3 pick nothing.
        Equal(new K?[] { K.Blizzard, K.Thunderstorm, K.Thunderstorm, null }, new[] { 0.099, 0.1001, 0.2999, 0.3001 }.Select(r => Pick(under, r)));
        // With three chances of 1 each kind gets a third: 0.33 blizzard, 0.34 thunderstorm, 0.999
        // fog.
        Equal(new K?[] { K.Blizzard, K.Thunderstorm, K.DenseFog }, new[] { 0.33, 0.34, 0.999 }.Select(r => Pick(over, r)));
        // A kind without biomes neither draws nor takes a share of the range.
        Null(Pick(Rules(blizzard: 0.5f, storm: 0.5f, stormBiomes: B.None), 0.6));
        // With every chance at zero, nothing is picked even for a roll of 0.0.
        Null(Pick(Rules(), 0.0));
        Equal(K.MeteorShower, Pick(Rules(meteor: 1f), 0.5));
        Throws<ArgumentNullException>(() => Pick(null, 0.1));
    }

    [Fact]
    public void OccupancyRaidsAndCooldown()
    {
        var state = Rolled(2);
        var ocean = Rules(storm: 1f, stormBiomes: B.Ocean);
        // Storms limited to Ocean while only Meadows is occupied start nothing, yet the day counts
        // as rolled.
        var burnt = Tick(state, ocean, 3);
        Equal((O.None, 3L), (burnt.Outcome, burnt.State.LastRolledDay));
        Null(burnt.State.Current);
        // An occupied Ocean lets the same roll start.
        Equal(O.Started, Tick(state, ocean, 3, occupied: B.Ocean | B.Mountain).Outcome);
        // Zero chances also spend the day.
        Equal(3, Tick(state, Rules(), 3).State.LastRolledDay);

        var rules = Rules(blizzard: 1f);
        // A raid in an eligible biome defers the roll: the same state comes back, so a later tick
        // can retry.
        var raided = Tick(state, rules, 3, raided: B.Swamp);
        Equal(O.None, raided.Outcome);
        Same(state, raided.State);
        // A raid outside the blizzard biomes does not block, and a tick 500 seconds past roll time
        // still starts.
        Equal(O.Started, Tick(state, rules, 3, raided: B.Ocean).Outcome);
        Equal(O.Started, Tick(state, rules, 3, 500).Outcome);

        var cooldown = Rules(blizzard: 1f, minDays: 2);
        // With a two-day minimum, day 4 after a start on day 3 is spent without an event, and day
        // 5 starts one.
        var cooling = Tick(Rolled(3, 3), cooldown, 4);
        Equal((O.None, 4L), (cooling.Outcome, cooling.State.LastRolledDay));
        Equal((O.Started, 5L), (Tick(cooling.State, cooldown, 5).Outcome, Tick(cooling.State, cooldown, 5).State.LastStartDay));
        // Once the next serial has reached MaximumSerial no event starts.
        Equal(O.None, Tick(Rolled(4, 0, ScheduleState.MaximumSerial), rules, 5).Outcome);
    }

    [Fact]
    public void SummonBusyRefusedAndStopIntoClearing()
    {
        var rules = Rules(storm: 1f);
        // Without skipping, the warning lasts the full 300 seconds from the summon time.
        var first = Summon(rules, K.Blizzard, 500, false);
        var e = first.State.Current;
        Equal((O.Started, 500.0, 300, 1, 2), (first.Outcome, e.Start, e.WarningSeconds, e.Serial, first.State.NextSerial));
        // Summoning over a running event is Busy and leaves the state untouched; SummonedKind then
        // falls back to the requested kind.
        var busy = Summon(rules, K.Thunderstorm, 600, s: first.State);
        Equal(O.Busy, busy.Outcome);
        Same(first.State, busy.State);
        Equal(K.DenseFog, SummonedKind(busy, K.DenseFog));
        // At End the old event is over, so a new one starts as serial 2 and, skipping, with no
        // warning.
        var after = Summon(rules, K.Thunderstorm, e.End, s: first.State);
        Equal((O.Started, 2, 0), (after.Outcome, after.State.Current.Serial, after.State.Current.WarningSeconds));
        // Ash storms have no biomes in these rules, and a serial at the maximum cannot be issued,
        // so both summons are refused.
        Equal(O.Refused, Summon(rules, K.AshStorm).Outcome);
        Equal(O.Refused, Summon(rules, K.Blizzard, s: Rolled(-1, 0, ScheduleState.MaximumSerial)).Outcome);

        // Stop rewrites the event to start at the stop time with only its clearing phase, keeping
        // its serial.
        var stopped = Stop(first.State, 700);
        var s = stopped.State.Current;
        Equal((O.Stopped, 1, 700.0, 0, 0, 60), (stopped.Outcome, s.Serial, s.Start, s.WarningSeconds, s.ActiveSeconds, s.ClearingSeconds));
        Equal(EventPhase.Clearing, Timeline.At(s, 700).Phase);
        // Stopping at End just finishes the event.
        var cleared = Stop(first.State, e.End);
        Equal(O.Finished, cleared.Outcome);
        Null(cleared.State.Current);

        // Disabling stops a running (or finished, uncleared) event ahead of the finish check.
        var disabled = Scheduler.Tick(first.State, Rules(on: false), Seed, e.End + 1, Day, B.Meadows);
        Equal(O.Stopped, disabled.Outcome);
        Null(disabled.State.Current);
    }

    [Fact]
    public void LightningStormIsADryThunderstorm()
    {
        // The lightning chance is the storm chance times the dry share, 0.5 × 0.2 = 0.1, over the
        // storm biomes.
        var rules = Rules(storm: 0.5f, dry: 0.2f);
        Equal(0.1, rules.Chance(K.LightningStorm), 5);
        Equal(Low, rules.Biomes(K.LightningStorm));
        var lightning = Summon(rules, K.LightningStorm);
        True(lightning.State.Current.Dry);
        // SummonedKind reports the kind that actually started.
        Equal(K.LightningStorm, SummonedKind(lightning, K.Thunderstorm));
        True(Stop(lightning.State, 20).State.Current.Dry);

        var alwaysDry = Rules(storm: 1f, dry: 1f);
        // An explicit dry argument overrides the dry chance, null rolls it, a blizzard stays a
        // blizzard, and scheduled storms roll dry too.
        Equal(new[] { K.Thunderstorm, K.LightningStorm, K.LightningStorm, K.Blizzard, K.LightningStorm }, new[]
        {
            Summon(alwaysDry, K.Thunderstorm, dry: false), Summon(alwaysDry, K.Thunderstorm), Summon(Rules(storm: 1f), K.Thunderstorm, dry: true),
            Summon(alwaysDry, K.Blizzard, dry: true), Tick(Rolled(2), alwaysDry, 3, occupied: B.Plains),
        }.Select(r => r.State.Current.Kind));
        // RollDry is false at chance 0, true at 1 for a thunderstorm, and false for a blizzard
        // even at 1.
        Equal(new[] { false, true, false }, new[]
            { RollDry(K.Thunderstorm, 3, 1, 0f), RollDry(K.Thunderstorm, 3, 1, 1f), RollDry(K.Blizzard, 3, 1, 1f) });
    }

    [Fact]
    public void RulesClampTheirInputs()
    {
        // NaN and negative chances go to 0, chances above 1 to 1, warning caps at 3600, the active
        // minimum rises to 1, negative clearing goes to 0, and biome sets keep only allowed
        // biomes.
        var r = new ScheduleRules(true, float.NaN, 2f, -3, 9999, 0, 10, -5, B.Ocean | B.Meadows, B.Mountain, -1f, 0.5f, B.AshLands);
        Equal((0f, 1f, 0f, 0.5f), (r.BlizzardChance, r.StormChance, r.DryStormChance, r.FogChance));
        Equal((0, 3600, 1, 10, 0), (r.MinimumDaysBetween, r.WarningSeconds, r.ActiveMinSeconds, r.ActiveMaxSeconds, r.ClearingSeconds));
        Equal((B.Meadows, B.None, B.None), (r.BlizzardBiomes, r.StormBiomes, r.FogBiomes));
        // An active maximum below the minimum is raised to the minimum.
        Equal(600, new ScheduleRules(true, 0, 0, 0, 60, 600, 300, 60, 0, 0).ActiveMaxSeconds);
    }

    [Fact]
    public void NightWindowPlacesNightOnlyEvents()
    {
        const double d = 1000;
        // With d = 1000, night spans the last and first 15% of each day, from 850 to 150 of the
        // next day.
        Equal(new[] { true, true, false, false }, new[] { 850, 149, 150, 849 }.Select(t => NightWindow.IsNight(t, d)));
        False(NightWindow.IsNight(900, 0));
        // Next returns the coming night window, or the rest of the current one when already inside
        // it.
        Equal(new[] { (850.0, 1150.0), (100.0, 150.0) }, new[] { NightWindow.Next(500, d), NightWindow.Next(100, d) });

        (bool, int, int) Fit(double now, double day, int warning, int active, int min) =>
            (NightWindow.Fit(now, day, warning, active, min, out var w, out var a), w, a);
        // At 900 the night runs to 1150, room for all 100 active seconds with no warning.
        Equal((true, 0, 100), Fit(900, d, 0, 100, 60));
        // From 500 the warning stretches 350 seconds to reach 850, and activity is cut to the 300
        // seconds of night.
        Equal((true, 350, 300), Fit(500, d, 100, 400, 60));
        // At 100 only 50 night seconds remain, below the 100 minimum, so it waits 750 seconds for
        // the next night; 2100 is the same time of day.
        Equal((true, 750, 300), Fit(100, d, 0, 500, 100));
        Equal((true, 750, 300), Fit(2100, d, 0, 500, 100));
        // Fitting fails for the long-day case shown, for a zero-length day and for zero active
        // time.
        Equal(new[] { false, false, false }, new[] { Fit(1000, 10_000, 0, 1000, 600).Item1, Fit(900, 0, 0, 100, 60).Item1, Fit(900, d, 0, 0, 60).Item1 });

        var rules = Rules(meteor: 1f);
        var empty = ScheduleState.Empty;
        var byDay = Summon(rules, K.MeteorShower, 1000, false, empty, day: 10_000);
        // Without skipping, this meteor shower is refused and the state is returned as is.
        Equal(O.Refused, byDay.Outcome);
        Same(empty, byDay.State);
        // Skipping the warning starts it at 1000, inside the current night, with no warning time.
        Equal(0, Summon(rules, K.MeteorShower, 1000, day: 10_000).State.Current.WarningSeconds);
        // From 8000 the active phase is placed at the night start of 8500.
        Equal(8500, Summon(rules, K.MeteorShower, 8000, false, day: 10_000).State.Current.ActiveStart);
    }

    [Fact]
    public void TimelinePhases()
    {
        // Warning 100 to 220, active to 420, clearing to 480.
        var e = new TempestEvent(1, K.Blizzard, 100, 120, 200, 60, 0, B.Meadows);
        var (warn, active) = (Timeline.At(e, 130), Timeline.At(e, 220));
        // Progress is elapsed time over the phase length, 30 / 120 = 0.25, and it resets to 0 at
        // the active boundary.
        Equal((EventPhase.Warning, 90.0, 0.25, 90.0), (warn.Phase, warn.SecondsLeft, warn.Progress, warn.SecondsUntilActive));
        Equal((EventPhase.Active, 200.0, 0.0, 0.0), (active.Phase, active.SecondsLeft, active.Progress, active.SecondsUntilActive));
        // Before Start, at End and for NaN the phase is Idle; 420 begins Clearing.
        Equal(new[] { EventPhase.Idle, EventPhase.Clearing, EventPhase.Idle, EventPhase.Idle }, new[] { 99.9, 420, 480, double.NaN }.Select(t => Timeline.At(e, t).Phase));
        // Finished holds from End onward and is false for a null event.
        Equal(new[] { false, true, false }, new[] { Timeline.Finished(e, 479.9), Timeline.Finished(e, 480), Timeline.Finished(null, 1e9) });
        Throws<ArgumentNullException>(() => Timeline.At(null, 0));
    }
}
