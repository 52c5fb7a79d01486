/*
 * Pins the pure strike and hazard rules beneath the lightning feature: per-minute strike plans,
 * rate scaling, the windowed Due query built on those plans, the wire form of a strike order, the
 * verdict a receiver gives it, the duplicate ledger, target and spared-ground rules, and the storm
 * and ash hazard checks. Most tests build one fixed event with Storm and compare a table of calls
 * with a table of expected results, entry by entry in the same position. The Due and Plan tests
 * rebuild their expected strikes from ForMinute, so they rely on it being deterministic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Weather;
using B = ZalraRia.Tempest.Events.WeatherBiome;
using E = ZalraRia.Tempest.Weather.StrikeEffects;
using H = ZalraRia.Tempest.Weather.StormHazards;
using K = ZalraRia.Tempest.Events.EventKind;
using T = ZalraRia.Tempest.Weather.StrikeTarget;
using V = ZalraRia.Tempest.Weather.StrikeVerdict;
using static ZalraRia.Tempest.Weather.StrikeTargets;
using static Xunit.Assert;
using static ZalraRia.Tempest.Weather.StrikePlanner;

namespace ZalraRia.Tempest.Tests;

public class CoreStrikeTests
{
    // Active from 10 to 160, clearing until 220.
    private static TempestEvent Storm(K kind = K.Thunderstorm, bool dry = false) => new(4, kind, 0, 10, 150, 60, 77, BiomeSets.Allowed(kind), dry);

    [Fact]
    public void MinutePlanAndRate()
    {
        // The same arguments always give the same list, a different third argument gives another,
        // and the list comes back sorted by second.
        var plan = ForMinute(77, 3, 1001, 12);
        Equal(12, plan.Count);
        Equal(plan, ForMinute(77, 3, 1001, 12));
        NotEqual(plan, ForMinute(77, 3, 1002, 12));
        Equal(plan.OrderBy(s => s.Second), plan);
        All(plan, s =>
        {
            InRange(s.Second, 0, 59.999999);
            // Every strike lands on a ring 15 to 60 units from the centre, allowing a small float
            // tolerance.
            InRange(Math.Sqrt(s.X * s.X + s.Z * s.Z), 15 - 1e-3, 60 + 1e-3);
        });
        // A negative count yields no strikes instead of throwing, and a count of 100 is cut to 30
        // even at the largest minute.
        Empty(ForMinute(77, 3, 1001, -5));
        Equal(30, ForMinute(77, long.MaxValue, 1001, 100).Count);

        var (wet, dry) = (Storm(), Storm(dry: true));
        // Rate(event, base, multiplier) applies the multiplier only to a dry event and holds it to
        // 1..5, so 0.5 and NaN act as 1 and 9 acts as 5. The result is rounded and capped at 30,
        // and a base at or below 0 gives 0. Worked: dry 7 × 2.5 = 17.5 gives 18; dry 5 × 9 becomes
        // 5 × 5 = 25; dry 10 × 5 = 50 is capped to 30; wet 99 is capped to 30. A wet event or no
        // event keeps 7.
        Equal(new[] { 0, 0, 7, 7, 30, 18, 30, 7, 7, 25 }, new[] { Rate(dry, 0, 2f), Rate(dry, -3, 2f), Rate(wet, 7, 5f), Rate(null, 7, 5f),
            Rate(wet, 99, 1f), Rate(dry, 7, 2.5f), Rate(dry, 10, 5f), Rate(dry, 7, 0.5f), Rate(dry, 7, float.NaN), Rate(dry, 5, 9f) });
    }

    [Fact]
    public void DueStrikesStayInActiveWindowWithoutGaps()
    {
        var e = Storm();
        // Player 5 and rate 10 stay fixed so that every window below is cut from one strike
        // stream; ev replaces the default event.
        IReadOnlyList<PlannedStrike> Due(double from, double to, TempestEvent ev = null) => StrikePlanner.Due(ev ?? e, 5, 10, from, to);
        // Counts one minute's ForMinute strikes whose second is below the limit.
        int Count(long minute, int below = 60) => ForMinute(77, minute, 5, 10).Count(s => s.Second < below);
        var all = Due(0, 1000);
        // The active window runs 150 s from ActiveStart 10. It therefore holds minutes 0 and 1
        // whole and the first 30 s of minute 2; from 160 on is clearing and has no strikes.
        Equal(Count(0) + Count(1) + Count(2, 30), all.Count);
        All(all, s =>
        {
            InRange(s.Time, e.ActiveStart, e.ClearingStart - 1e-9);
            // Minutes count from ActiveStart, not from zero: second 12 of minute 1 lands at 10 +
            // 60 + 12 = 82.
            Equal(e.ActiveStart + Math.Floor((s.Time - e.ActiveStart) / 60) * 60 + s.Second, s.Time, 9);
        });
        // Splitting a range at any points returns the same strikes, so consecutive polls neither
        // skip nor repeat one.
        Equal(all, Due(0, 50).Concat(Due(50, 100)).Concat(Due(100, 1000)));
        var t = all[0].Time;
        // Windows are open at the start and closed at the end. A strike exactly at the upper bound
        // is included, and the next window, which starts there, leaves it out.
        Equal(t, Due(0, t).Last().Time);
        DoesNotContain(Due(t, 1000), s => s.Time == t);
        // Dense fog never strikes, an empty window (100, 100] returns nothing, and a window that
        // starts at the clearing start returns nothing; a meteor shower does strike.
        All(new[] { Due(0, 1000, Storm(K.DenseFog)), Due(100, 100), Due(160, 1000) }, Empty);
        NotEmpty(Due(0, 1000, Storm(K.MeteorShower)));
        Throws<ArgumentNullException>(() => StrikePlanner.Due(null, 5, 10, 0, 1));
    }

    [Fact]
    public void StrikeOrderEncoding()
    {
        // The encoding is "s1" followed by serial, player, time, x, z, damage and the numeric
        // effects flags (5 here), all joined with ';'. A float prints in its short invariant form,
        // as 1e-05 shows.
        var o = new StrikeOrder(3, -42, 123.25, 1e-5f, -7.5f, 40f, E.HurtsPlayers | E.HitsTrees);
        Equal("s1;3;-42;123.25;1e-05;-7.5;40;5", o.Encode());
        // The Id joins serial, player and time with ':' and leaves out position, damage and
        // effects.
        Equal("3:-42:123.25", o.Id);
        True(StrikeOrder.TryDecode(o.Encode(), out var back));
        Equal(o, back);
        // These are the upper limits that still decode: time 1e12, coordinates ±100000, damage 200
        // and effects 7.
        True(StrikeOrder.TryDecode("s1;1;1;1e12;100000;-100000;200;7", out _));
        // Each entry is refused for one reason, in order: null, empty, over-long text, a version
        // other than s1, only seven fields, serial 0, a fractional serial, player 0, a negative
        // time, a time above 1e12, NaN, a coordinate past 100000, fractional damage, negative
        // damage, and effects 8.
        foreach (var bad in new[]
        {
            null, "", "s1;" + new string('0', 250) + "1;1;1;1;1;1;1", "s2;1;1;1;1;1;1;1", "s1;1;1;1;1;1;1", "s1;0;1;1;1;1;1;1",
            "s1;1.5;1;1;1;1;1;1", "s1;1;0;1;1;1;1;1", "s1;1;1;-1;1;1;1;1", "s1;1;1;1.1e12;1;1;1;1", "s1;1;1;NaN;1;1;1;1",
            "s1;1;1;1;100001;1;1;1", "s1;1;1;1;1;1;200.5;1", "s1;1;1;1;1;1;-1;1", "s1;1;1;1;1;1;1;8",
        })
        {
            False(StrikeOrder.TryDecode(bad, out var order), bad);
            // A failed decode always leaves the out value at default, so nothing half-filled can
            // be acted on.
            Equal(default, order);
        }
    }

    [Fact]
    public void PlanTurnsDueStrikesIntoBoundedOrders()
    {
        var e = Storm();
        var due = StrikePlanner.Due(e, 5, 10, 0, 1000);
        // Plan takes exactly the Due strikes, offsets them by the centre (100, -50) and turns a
        // NaN damage into 0. It also drops any point that the final callback reports as spared.
        var orders = StrikeOrders.Plan(e, 5, 100, -50, 10, float.NaN, E.StartsFires, 0, 1000, (x, z) => false);
        Equal(due.Select(s => new StrikeOrder(4, 5, s.Time, 100 + s.X, -50 + s.Z, 0, E.StartsFires)), orders);
        // Damage above the limit is clamped, so 500 becomes 200.
        All(StrikeOrders.Plan(e, 5, 0, 0, 10, 500, 0, 0, 1000, (x, z) => false), o => Equal(200, o.Damage));
        Empty(StrikeOrders.Plan(e, 5, 0, 0, 10, 1, 0, 0, 1000, (x, z) => true));
        // With the centre at 99990, some offset strikes would pass MaximumCoordinate. Those are
        // dropped and the rest kept, so the count is above zero but below the full set.
        var edge = StrikeOrders.Plan(e, 5, 99_990, 0, 10, 1, 0, 0, 1000, (x, z) => false);
        InRange(edge.Count, 1, due.Count - 1);
        All(edge, o => True(o.X <= StrikeOrder.MaximumCoordinate));
        Throws<ArgumentNullException>(() => StrikeOrders.Plan(e, 5, 0, 0, 10, 1, 0, 0, 1, null));
    }

    [Fact]
    public void VerdictNamesTheFirstReasonToReject()
    {
        var e = Storm();
        // Sends a centred order with damage 1 and no effects, checked against player 5; only
        // serial, player, the two times, the event and forced vary.
        V Accept(double time, double now, TempestEvent current, int serial = 4, long player = 5, bool forced = false) =>
            StrikeOrders.Accept(new StrikeOrder(serial, player, time, 0, 0, 1, 0), current, 5, now, forced);
        // Read the two tables side by side. Another player is refused before the event is looked
        // at. No event, a different serial, and a kind without strikes come next. The strike time
        // must lie in the active window: 9.5, just before ActiveStart 10, still passes, while 8.9
        // and 160 do not. Now may differ from the strike time by at most 10 s, so 110 passes while
        // 110.01 and 89.99 are stale. Now must itself be inside the window, so 5 and 160 fail. A
        // forced order reports Forced.
        Equal(new[]
        {
            V.OtherPlayer, V.NoEvent, V.OtherEvent, V.NotActive, V.NotActive,
            V.Accepted, V.NotActive, V.Stale, V.Stale, V.Accepted,
            V.NotActive, V.NotActive, V.Forced, V.Accepted,
        }, new[]
        {
            Accept(100, 100, null, player: 6), Accept(100, 100, null), Accept(100, 100, e, serial: 3), Accept(100, 100, Storm(K.Blizzard)),
            Accept(8.9, 10, e), Accept(9.5, 10, e), Accept(160, 159, e), Accept(100, 110.01, e), Accept(100, 89.99, e), Accept(100, 110, e),
            Accept(12, 5, e), Accept(155, 160, e), Accept(100, 100, e, forced: true), Accept(100, 100, Storm(K.MeteorShower)),
        });
    }

    [Fact]
    public void LedgerAdmitsEachIdOnceWhileRemembered()
    {
        // A ledger must remember at least one id.
        Throws<ArgumentOutOfRangeException>(() => new StrikeLedger(0));
        var ledger = new StrikeLedger(2);
        // With room for two, "a" is admitted once and null never is. Admitting "c" after "a" and
        // "b" pushes out the oldest, "a", so Count stays 2.
        Equal(new[] { true, false, false, true, true }, new[] { ledger.Admit("a"), ledger.Admit("a"), ledger.Admit(null), ledger.Admit("b"), ledger.Admit("c") });
        Equal(2, ledger.Count);
        // "b" is still remembered. "a" is new again and pushes out "b", not "c", which shows a
        // refused Admit does not refresh an id's place.
        Equal(new[] { false, true, false }, new[] { ledger.Admit("b"), ledger.Admit("a"), ledger.Admit("c") });
        ledger.Clear();
        Equal(0, ledger.Count);
        True(ledger.Admit("c"));
    }

    [Fact]
    public void TargetsFiresAndSparedGroundFollowTheRules()
    {
        // With all three switches on, every effect flag is set.
        var all = Effects(true, true, true);
        Equal(E.HurtsPlayers | E.StartsFires | E.HitsTrees, all);
        // Players need HurtsPlayers and trees need HitsTrees. Pieces are never allowed, while
        // creatures and other targets are allowed even with no effects.
        Equal(new[] { true, false, true, false, false, true, true }, new[] { Allow(all, T.Player), Allow(E.HitsTrees, T.Player), Allow(all, T.Tree),
            Allow(E.HurtsPlayers, T.Tree), Allow(all, T.Piece), Allow(E.None, T.Creature), Allow(E.None, T.Other) });
        // Passing true removes StartsFires and keeps the rest; false leaves the flags unchanged.
        Equal((all & ~E.StartsFires, all), (InWeather(all, true), InWeather(all, false)));
        // With StartsFires set, 40 damage splits evenly into 20 and 20. Without it, all 40 goes to
        // the first part. Negative damage gives none.
        Equal(new[] { (20f, 20f), (40f, 0f), (0f, 0f) }, new[] { Damage(40, all), Damage(40, E.HurtsPlayers), Damage(-1, all) });
        bool Ignites(E effects, T target, bool ward = false, bool shield = false) => CanIgnite(effects, target, ward, shield);
        // Ignition needs StartsFires, and on a tree HitsTrees as well. The ward or shield flag
        // blocks it, and players, pieces and creatures never ignite.
        Equal(new[] { true, false, true, false, false, false, false, false, false }, new[] { Ignites(all, T.Tree), Ignites(E.StartsFires, T.Tree),
            Ignites(E.StartsFires, T.Other), Ignites(E.HitsTrees, T.Other), Ignites(all, T.Other, ward: true), Ignites(all, T.Other, shield: true),
            Ignites(all, T.Player), Ignites(all, T.Piece), Ignites(all, T.Creature) });

        // Base areas and piece clearance are flat circles whose edge counts as inside.
        var areas = new[] { new SparedArea(0, 0, 10) };
        var pieces = new[] { new PiecePoint(100, 0) };
        bool Spared(float x, float z, float clearance, bool none = false) => BaseExclusion.Spared(x, z, none ? null : areas, none ? null : pieces, clearance);
        // (6, 8) is exactly 10 from the area centre, so it is spared, while 8.1 is not. (104, 3)
        // is exactly 5 from the piece, so it is spared with clearance 5. A clearance of 0 spares
        // nothing, even on the piece itself, and null lists spare nothing.
        Equal(new[] { true, false, true, false, false, false },
            new[] { Spared(6, 8, 0), Spared(6, 8.1f, 0), Spared(104, 3, 5), Spared(104, 3.1f, 5), Spared(100, 0, 0), Spared(100, 0, 5, true) });
    }

    [Fact]
    public void HazardsLiveOnlyInTheirStormsActiveWindow()
    {
        var e = Storm();
        // The hazard must carry serial 4 and belong to a kind with hazards. Now must be at or
        // after ActiveStart, before the clearing start, and below the second argument, so 50 is no
        // longer live at 50. A dry storm still counts.
        Equal(new[] { true, false, false, false, false, false, false, true }, new[] { H.Live(4, 50, e, 10), H.Live(4, 50, e, 9.9), H.Live(4, 500, e, 160),
            H.Live(4, 50, e, 50), H.Live(3, 50, e, 20), H.Live(4, 50, null, 20), H.Live(4, 50, Storm(K.MeteorShower), 20), H.Live(4, 50, Storm(dry: true), 20) });
        // The first and third values (6, 8) make exactly 10, which counts as inside while the
        // second value stays within 10. A second value of 10.1 or a first of 6.1 falls outside.
        // NaN is never inside, and a zero size holds nothing.
        Equal(new[] { true, false, false, false, false }, new[]
            { H.Inside(6, -10, 8, 10), H.Inside(6, 10.1f, 8, 10), H.Inside(6.1f, 0, 8, 10), H.Inside(0, float.NaN, 0, 10), H.Inside(0, 0, 0, 0) });
        // Due fires once a second has passed since the last time, or when now is earlier than it.
        // AshDue waits 5 s, so 9.99 after 5 is too soon and 10 is due.
        Equal(new[] { true, true, false, true, false, true }, new[]
            { H.Due(-1, 0), H.Due(5, 4), H.Due(5, 5.99), H.Due(5, 6), H.AshDue(5, 9.99), H.AshDue(5, 10) });

        const HazardEffects shock = HazardEffects.Shock, both = HazardEffects.Shock | HazardEffects.Burning;
        // Burning joins Shock only when the first switch is on and the second off.
        Equal(new[] { both, shock, shock }, new[] { H.Effects(true, false), H.Effects(true, true), H.Effects(false, false) });
        Equal(new[] { (15f, 15f), (30f, 0f), (0f, 0f) }, new[] { H.Damage(both, 30), H.Damage(shock, 30), H.Damage(shock, float.NaN) });
        // Burning is added only when the effects hold it and the first switch is off;
        // AshAddBurning with its second switch on adds none.
        Equal(new[] { true, false, false, false }, new[]
            { H.AddBurning(both, false, false), H.AddBurning(shock, false, false), H.AddBurning(both, true, false), H.AshAddBurning(false, true) });
        Equal(new[] { 0f, 0f, 3f }, new[] { H.AshDamage(float.NaN), H.AshDamage(-2), H.AshDamage(3) });
        // A positive duration is added: (12.3 + 2.5) × 1000 = 14800. A negative or NaN duration
        // adds nothing and gives 12300.
        Equal(new[] { 14800L, 12300L, 12300L }, new[] { H.UntilMilliseconds(12.3, 2.5f), H.UntilMilliseconds(12.3, -4f), H.UntilMilliseconds(12.3, float.NaN) });
    }

    [Fact]
    public void AshBurnsTheExposedDuringItsActivePhaseOnly()
    {
        var ash = Storm(K.AshStorm);
        // Each default is the case that burns, so every call below flips one argument to show a
        // single reason for no burn; the eighth argument stays false throughout.
        bool Burns(double now = 50, B biome = B.AshLands, bool forced = false, bool on = true, bool dead = false, bool god = false,
            bool interior = false, bool roof = false, TempestEvent e = null) =>
            H.AshBurns(e ?? ash, now, biome, forced, on, dead, god, false, interior, roof);
        True(Burns());
        All(new[] { Burns(now: 5), Burns(now: 170), Burns(biome: B.Plains), Burns(forced: true), Burns(on: false), Burns(dead: true),
            Burns(god: true), Burns(interior: true), Burns(roof: true), Burns(biome: B.Plains, e: Storm(K.MeteorShower)) }, False);

        // Serial 0 means nothing is burning, so that burn never ends. Otherwise the burn ends when
        // the flag is false, the event is gone or carries another serial, or now leaves the active
        // window, as 160 and 9 do.
        Equal(new[] { false, false, true, true, true, true, true }, new[]
        {
            H.AshBurnEnded(0, null, 50, false), H.AshBurnEnded(4, ash, 50, true), H.AshBurnEnded(4, ash, 50, false), H.AshBurnEnded(4, null, 50, true),
            H.AshBurnEnded(3, ash, 50, true), H.AshBurnEnded(4, ash, 160, true), H.AshBurnEnded(4, ash, 9, true),
        });
    }
}
