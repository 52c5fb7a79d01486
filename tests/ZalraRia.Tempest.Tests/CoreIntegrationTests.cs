/*
 * Exercises the client-facing layer that turns a scheduled TempestEvent into what players see and
 * hear: the countdown badge, the one-shot warning cue and its sound names, the compact and
 * detailed view structs with a revision counter, notice routing, and the check that switches
 * Tempest modules off when overlapping plugins are installed. Every event comes from Ev, so each
 * expected number follows from its fixed timeline. The same event, clock and local biome are fed
 * to several readers to show they agree on when an event counts as visible.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Localization;
using B = ZalraRia.Tempest.Events.WeatherBiome;
using K = ZalraRia.Tempest.Events.EventKind;
using static Xunit.Assert;
using static ZalraRia.Tempest.Integration.WeatherEventsView;

namespace ZalraRia.Tempest.Tests;

public class CoreIntegrationTests
{
    // Warning 100-220, active to 420, clearing to 480.
    private static TempestEvent Ev(K kind = K.Blizzard, int serial = 2, B biomes = B.Meadows, bool dry = false) =>
        new(serial, kind, 100, 120, 200, 60, 0, biomes, dry);

    [Fact]
    public void BadgeShowsTheLocalPhaseCountdownOrNothing()
    {
        // Defaults put the clock 30 seconds into the warning, in the event's own biome, with on
        // true and forced and other false; each hidden case below changes exactly one of these.
        static BadgeState For(TempestEvent e, double now = 130, B local = B.Meadows, bool forced = false, bool on = true, bool other = false) =>
            Badge.For(e, now, local, forced, on, other);
        var s = For(Ev());
        // At 130 the warning has 220 - 130 = 90 seconds left, and Fraction is that remainder over
        // the 120-second phase, 90 / 120 = 0.75.
        Equal((true, K.Blizzard, EventPhase.Warning, 90.0, 0.75, false), (s.Visible, s.Kind, s.Phase, s.SecondsLeft, s.Fraction, s.Dry));
        Equal("kind_blizzard phase_warning 1:30", Badge.Text(s, k => k));
        Equal("badge_eta_warning|1:30", Badge.Detail(s, (k, c) => k + "|" + c));
        // At 320 the active phase, 220 to 420, has 100 of its 200 seconds left, so Fraction is
        // 0.5.
        Equal(0.5, For(Ev(), 320).Fraction);
        // A hidden state renders as empty strings without calling the localizer, so null is
        // accepted here, while the visible state below throws on null.
        All(new[] { For(null), For(Ev(), on: false), For(Ev(), other: true), For(Ev(), forced: true), For(Ev(), local: B.Swamp), For(Ev(), 480) },
            hidden => Equal(("", "", ""), (Badge.Title(hidden, null), Badge.Text(hidden, null), Badge.Detail(hidden, null))));
        Throws<ArgumentNullException>(() => Badge.Title(s, null));
        Throws<ArgumentNullException>(() => Badge.Text(s, null));
        Throws<ArgumentNullException>(() => Badge.Detail(s, null));
        // A dry thunderstorm is titled with the lightning-storm key rather than its own kind's
        // key.
        var dry = For(Ev(K.Thunderstorm, dry: true), 300);
        True(dry.Dry);
        Equal(TempestTextKeys.KindLightningStorm, Badge.Title(dry, k => k));
    }

    [Fact]
    public void WarningCuePlaysOncePerEvent()
    {
        var cue = new WarningCue();
        // A null event, another biome and a true fourth argument all stay silent; the cue then
        // fires on the first eligible observation and stays quiet for the rest of serial 2.
        Equal(new[] { false, false, false, true, false }, new[]
        {
            cue.Observe(null, 130, B.Meadows, false), cue.Observe(Ev(), 130, B.Swamp, false), cue.Observe(Ev(), 130, B.Meadows, true),
            cue.Observe(Ev(), 131, B.Meadows, false), cue.Observe(Ev(), 132, B.Meadows, false),
        });
        // A new serial re-arms the cue, but at 300 the event is already active, so only the later
        // warning-phase observation at 150 plays.
        False(cue.Observe(Ev(serial: 3), 300, B.Meadows, false));
        True(cue.Observe(Ev(serial: 3), 150, B.Meadows, false));
        Equal(("sfx_Frost_Start", "sfx_thunder", "sfx_thunder"), (WarningSound.For(K.Blizzard), WarningSound.For(K.AshStorm), WarningSound.For(K.MeteorShower)));
        // Sound names compare case-sensitively, and two nulls do not count as a match.
        Equal((true, false, false), (WarningSound.Matches("sfx_thunder", "sfx_thunder"), WarningSound.Matches("SFX_thunder", "sfx_thunder"), WarningSound.Matches(null, null)));
    }

    [Fact]
    public void EventsViewFoldsKindsAndRevisionCounts()
    {
        // Kind and phase come back as their numbers 1 and 1, and seconds left matches the badge's
        // 90.
        Equal(new WeatherEventsView(1, 1, 90f, 1, true, 0), Read(Ev(), 130, B.Meadows, false));
        var dry = Ev(K.Thunderstorm, biomes: B.Plains | B.Ocean, dry: true);
        Equal(new WeatherEventsView(2, 2, 100f, 272, false, 0), Read(dry, 320, B.Plains, true));
        False(Read(dry, 320, B.Swamp, false).LocalAffected);
        // The compact view is default for no event, a finished event and dense fog; fog is
        // reported only through ReadDetail with its token.
        All(new[] { Read(null, 130, B.Meadows, false), Read(Ev(), 480, B.Meadows, false),
            Read(Ev(K.DenseFog), 130, B.Meadows, false) }, v => Equal(default, v));

        var (fog, token) = ReadDetail(Ev(K.DenseFog), 130, B.Meadows, false);
        Equal((WeatherEventsDetail.Number(K.DenseFog), 1, "dense_fog"), (fog.Kind, fog.Phase, token));
        Equal("lightning_storm", ReadDetail(dry, 320, B.Plains, false).Token);
        Equal((default(WeatherEventsView), ""), ReadDetail(Ev(), 99, B.Meadows, false));
        Equal((1, 2), (WeatherEventsDetail.Number(K.Blizzard), WeatherEventsDetail.Number(K.Thunderstorm)));
        // Every kind maps to its own number, so detail readers can tell all kinds apart.
        Equal(EventKinds.All.Count, EventKinds.All.Select(WeatherEventsDetail.Number).Distinct().Count());

        var counter = new RevisionCounter();
        // The revision rises only when kind, phase or the fourth field changes; the second view
        // alters seconds, the local flag and the last field yet keeps revision 1, and default
        // counts as a change.
        Equal(new[] { 1, 1, 2, 3, 4, 5 }, new[]
        {
            counter.Observe(new WeatherEventsView(1, 1, 90, 1, true, 0)), counter.Observe(new WeatherEventsView(1, 1, 80, 1, false, 9)),
            counter.Observe(new WeatherEventsView(1, 2, 80, 1, false, 0)), counter.Observe(new WeatherEventsView(1, 2, 80, 3, false, 0)),
            counter.Observe(new WeatherEventsView(2, 2, 80, 3, false, 0)), counter.Observe(default),
        });
    }

    [Fact]
    public void NoticeRoutingAndModuleStepAside()
    {
        // Each combination of the three flags picks one route; these four combinations reach all
        // four routes.
        Equal(new[] { NoticeRoute.Log, NoticeRoute.Journal, NoticeRoute.Native, NoticeRoute.Kit }, new[]
            { NoticeRoutes.For(false, true, true), NoticeRoutes.For(true, false, true), NoticeRoutes.For(true, false, false), NoticeRoutes.For(true, true, false) });
        Equal(new[] { true, false, false }, new[] { CenterNotice.Show(true, false), CenterNotice.Show(true, true), CenterNotice.Show(false, false) });

        Throws<ArgumentNullException>(() => ModuleStepAside.Decide(null));
        // Neither an id written in upper case nor a null id with a display name triggers a
        // step-aside here.
        var none = ModuleStepAside.Decide(new[] { new InstalledPlugin("COM.EXAMPLE.WILDWEATHER", "x"), new InstalledPlugin(null, "NoFogBruh") });
        False(none.Any);
        Empty(none.Notices);
        var all = ModuleStepAside.Decide(new[] { new InstalledPlugin("com.example.valheimadmintool", null), new InstalledPlugin("x", "wild weather"),
            new InstalledPlugin("example.mods.nofogbruh", "") });
        Equal(ModuleStepAside.Sources, all.Present);
        True(all.Any);
        // Notices come out in the fixed Events, Filter, Override order, each keyed by a known text
        // key.
        Equal(new[] { "step_aside_events", "step_aside_filter", "step_aside_override" }, all.Notices.Select(n => n.Key));
        All(all.Notices, n => Contains(TempestTextKeys.All, k => k.Key == n.Key));
        // A display name alone can be enough for this source, and it switches off only the Events
        // module.
        var one = ModuleStepAside.Decide(new[] { new InstalledPlugin("", "WildWeather") });
        Equal((true, false, false), (one.SteppedAside(TempestModule.Events), one.SteppedAside(TempestModule.Filter), one.SteppedAside(TempestModule.Override)));
    }
}
