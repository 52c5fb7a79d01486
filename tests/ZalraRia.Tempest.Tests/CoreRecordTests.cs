/*
 * Pins down the text formats that persist scheduler state: the t1 record for a ScheduleState, a
 * DryMark that restores the dry flag t1 does not write, an x1 ExtendedRecord for kinds t1 cannot
 * carry, and the fallback from a legacy record. Each format is checked for exact round trips,
 * canonical spelling and strict rejection. Each Apply helper must return the very same state
 * instance whenever its extra text does not name the current event.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Events;
using B = ZalraRia.Tempest.Events.WeatherBiome;
using K = ZalraRia.Tempest.Events.EventKind;
using static Xunit.Assert;

namespace ZalraRia.Tempest.Tests;

public class CoreRecordTests
{
    private const B Two = B.Meadows | B.Swamp;
    /// <summary>
    /// Fields are next serial, last rolled day, last start day, then the current event's serial,
    /// kind letter, start, warning, active, clearing, signed field and biome mask; Meadows | Swamp
    /// is written as 3.
    /// </summary>
    private const string Storm = "t1;4;4;2;3,t,12.5,300,400,60,-7,3";

    private static TempestEvent Ev(int serial, K kind, double start = 1, B biomes = Two, bool dry = false) =>
        new(serial, kind, start, 60, 120, 60, 9, biomes, dry);

    /// <summary>
    /// Keeps NextSerial one past the event's serial, since a decoded record must have it above the
    /// event serial.
    /// </summary>
    private static ScheduleState With(TempestEvent e) => new(e, 4, 2, e.Serial + 1);

    [Fact]
    public void T1RoundTripsExactly()
    {
        Equal(Storm, EventRecord.Encode(With(new TempestEvent(3, K.Thunderstorm, 12.5, 300, 400, 60, -7, Two))));
        // An empty schedule writes a dash in place of the event fields.
        Equal("t1;1;-1;-2305843009213693952;-", EventRecord.Encode(ScheduleState.Empty));
        Throws<ArgumentNullException>(() => EventRecord.Encode(null));
        // The values 0.1 + 0.2, int.MinValue and 1e20 check that doubles and the signed field
        // survive text exactly.
        foreach (var state in new[]
        {
            ScheduleState.Empty, With(new TempestEvent(9, K.Blizzard, 0.1 + 0.2, 0, 3600, 0, int.MinValue, B.DeepNorth)),
            With(Ev(2, K.Thunderstorm, 1e20, B.Ocean)),
        })
        {
            var text = EventRecord.Encode(state);
            True(EventRecord.TryDecode(text, out var back), text);
            Equal(state, back);
            Equal(text, EventRecord.Canonical(text));
        }
        // Canonical drops a plus sign and leading zeros.
        Equal("t1;2;-1;0;-", EventRecord.Canonical("t1;+02;-1;0;-"));
    }

    [Fact]
    public void T1RejectsAnythingMalformed()
    {
        True(EventRecord.TryDecode(Storm, out _));
        // 240 leading zeros still parse; the 250 in the list below exceed the length limit.
        True(EventRecord.TryDecode("t1;" + new string('0', 240) + "1;-1;0;-", out _));
        // Covers tag case and version, missing, fractional or out-of-range counters, a truncated
        // tail, an unknown kind letter, an infinite or negative start, a warning over 3600, a
        // changed biome mask, a next serial not above the event's and an event serial of 0.
        foreach (var bad in new[]
        {
            null, "", "t1;" + new string('0', 250) + "1;-1;0;-", "T1;1;-1;0;-", "t2;1;-1;0;-", "t1;1;-1;0",
            "t1;1.5;-1;0;-", "t1;0;-1;0;-", "t1;1;-2;0;-", Storm.Substring(0, Storm.Length - 2), Storm.Replace(",t,", ",e,"),
            Storm.Replace("12.5", "1e999"), Storm.Replace("12.5", "-1"), Storm.Replace("300", "3601"), Storm.Replace("-7,3", "-7,4"),
            Storm.Replace("t1;4", "t1;3"), Storm.Replace(";3,", ";0,"),
        })
        {
            // Failure resets the out value to Empty and makes Canonical return null.
            False(EventRecord.TryDecode(bad, out var state), bad);
            Equal(ScheduleState.Empty, state);
            Null(EventRecord.Canonical(bad));
        }
    }

    [Fact]
    public void DryMarkRestoresOnlyTheThunderstormItNames()
    {
        var dry = Ev(3, K.Thunderstorm, dry: true);
        var text = EventRecord.Encode(With(dry));
        // The dry thunderstorm is still written with letter t, so its dry flag has to travel in
        // DryMark.
        Contains(",t,", text);
        Equal(("3", "0", "0"), (DryMark.Encode(dry), DryMark.Encode(null), DryMark.Encode(Ev(3, K.Thunderstorm))));
        True(EventRecord.TryDecode(text, out var restored));
        Equal(K.Thunderstorm, restored.Current.Kind);
        var applied = DryMark.Apply(restored, "3");
        Equal(With(dry), applied);
        True(applied.Current.Dry);
        // Only the exact canonical serial of the current event restores the flag; anything else
        // returns the same instance.
        foreach (var stale in new[] { "03", "4", "+3", null })
        {
            Same(restored, DryMark.Apply(restored, stale));
        }
        var blizzard = With(Ev(3, K.Blizzard, biomes: B.Meadows));
        // A matching serial on a non-thunderstorm is ignored as well.
        Same(blizzard, DryMark.Apply(blizzard, "3"));
        var empty = ScheduleState.Empty;
        Same(empty, DryMark.Apply(empty, "1"));

        Equal(("0", "2147483647"), (DryMark.Canonical("0"), DryMark.Canonical("2147483647")));
        // Canonical accepts 0 through int.MaxValue with no sign, leading zero or trailing text.
        All(new[] { "", null, "-3", "03", "2147483648", "12345678901", "3a" }, bad => Null(DryMark.Canonical(bad)));
    }

    [Fact]
    public void ExtendedRecordCarriesFogAshAndMeteorBesideT1()
    {
        var fog = Ev(5, K.DenseFog, 1e20);
        const string text = "x1;5,f,1e+20,60,120,60,9,3";
        Equal(text, ExtendedRecord.Encode(fog));
        // t1 holds no fog event, so this schedule encodes with an empty event part.
        EndsWith(";-", EventRecord.Encode(With(fog)));
        Equal(("0", "0"), (ExtendedRecord.Encode(null), ExtendedRecord.Encode(Ev(5, K.Thunderstorm))));
        foreach (var e in new[] { fog, Ev(6, K.AshStorm, biomes: B.AshLands), Ev(7, K.MeteorShower, biomes: B.Plains) })
        {
            True(ExtendedRecord.TryDecode(ExtendedRecord.Encode(e), out var back));
            Equal(e, back);
        }
        // Canonical lowers the exponent letter, and passes through "0", the encoding for no
        // extended event.
        Equal(text, ExtendedRecord.Canonical("x1;5,f,1E+20,60,120,60,9,3"));
        Equal("0", ExtendedRecord.Canonical("0"));
        // Rejects the t1 tag, an uppercase kind letter, the thunderstorm letter t, trailing digits
        // and overlong text.
        foreach (var bad in new[] { text.Replace("x1", "t1"), text.Replace(",f,", ",F,"), text.Replace(",f,", ",t,"),
            text + "2", "x1;" + new string('1', 260) })
        {
            False(ExtendedRecord.TryDecode(bad, out _), bad);
            Null(ExtendedRecord.Canonical(bad));
        }

        // Honored only on an empty schedule whose last issued serial it names.
        var empty = new ScheduleState(null, 4, 2, 6);
        // Next serial 6 is one past fog's serial 5, so the event is installed as current.
        Equal(fog, ExtendedRecord.Apply(empty, text).Current);
        Same(empty, ExtendedRecord.Apply(empty, "junk"));
        var later = new ScheduleState(null, 4, 2, 7);
        Same(later, ExtendedRecord.Apply(later, text));
        var busy = With(Ev(6, K.Blizzard, biomes: B.Meadows));
        // A schedule that already has a current event keeps it.
        Same(busy, ExtendedRecord.Apply(busy, ExtendedRecord.Encode(Ev(6, K.DenseFog))));
    }

    [Fact]
    public void LegacyRecordMigratesOnlyAsFallback()
    {
        // A valid primary record wins, unchanged, and the legacy one is ignored.
        var kept = RecordMigration.Choose("t1;3;2;2;-", "t1;+09;8;8;-");
        Equal(("t1;3;2;2;-", false), (kept.Text, kept.Migrate));
        // An invalid primary falls back to the legacy record, returned in canonical form and
        // flagged for migration.
        var migrated = RecordMigration.Choose("T1;3;2;2;-", "t1;+09;8;8;-");
        Equal(("t1;9;8;8;-", true), (migrated.Text, migrated.Migrate));
        var none = RecordMigration.Choose(null, "junk");
        Null(none.Text);
        False(none.Migrate);
    }

    [Fact]
    public void EventBiomesAndDryRules()
    {
        // Biomes outside the kind's allowed set, or none at all, make the constructor throw.
        Throws<ArgumentException>(() => Ev(1, K.Blizzard, biomes: B.Ocean));
        Throws<ArgumentException>(() => Ev(1, K.Blizzard, biomes: B.None));
        Throws<ArgumentException>(() => Ev(1, K.DenseFog, dry: true));
        Throws<ArgumentException>(() => Ev(1, (K)99));
        // LightningStorm is dry even without the flag.
        True(Ev(1, K.LightningStorm).Dry);
        var e = Ev(1, K.Thunderstorm);
        // Affects is true only when the given biomes are non-empty and lie inside the event's;
        // Swamp | Ocean fails on Ocean.
        Equal(new[] { true, true, false, false }, new[] { B.Swamp, Two, B.Swamp | B.Ocean, B.None }.Select(e.Affects));
        // Biomes take part in equality.
        NotEqual(e, Ev(1, K.Thunderstorm, biomes: B.Meadows));
    }
}
