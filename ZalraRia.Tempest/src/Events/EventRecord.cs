namespace ZalraRia.Tempest.Events;

using System;
using System.Globalization;

/// <summary>
/// `t1`: semicolons between fields, commas inside the event, columns fixed. Numbers are invariant
/// decimal; the start time is written round-trip. One storm at a time. Encoding is lowercase invariant.
/// </summary>
public static class EventRecord
{
    public const string Version = "t1";
    public const int MaximumLength = 256;

    public static string Encode(ScheduleState state)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var e = state.Current;
        // Extended kinds write "-" here, and their record goes to ExtendedRecord instead; the
        // letter b or t names the kind.
        var tail = e == null || EventKinds.Extended(e.Kind) ? "-" : Fields(e, e.Kind == EventKind.Blizzard ? "b" : "t");
        // Lowercasing also turns the "E" of a round-trip exponent into "e", which the decoder's
        // alphabet allows.
        return string.Join(";", Version, I(state.NextSerial), state.LastRolledDay.ToString(CultureInfo.InvariantCulture),
            state.LastStartDay.ToString(CultureInfo.InvariantCulture), tail).ToLowerInvariant();
    }

    /// <summary>Rejects anything malformed.</summary>
    public static bool TryDecode(string text, out ScheduleState state)
    {
        state = ScheduleState.Empty;
        // The length cap is checked before any split or parse.
        if (string.IsNullOrEmpty(text) || text.Length > MaximumLength) return false;
        // The alphabet is closed here, before any parsing.
        foreach (var c in text)
        {
            // Only digits, sign, dot, separators and the letters b, t and e pass, so uppercase
            // text is rejected.
            if (c is (>= '0' and <= '9') or '.' or '+' or '-' or ';' or ',' or 'b' or 't' or 'e') continue;
            return false;
        }
        var fields = text.Split(';');
        // Exactly five fields; a version other than "t1" is refused, not guessed at.
        if (fields.Length != 5 || fields[0] != Version) return false;
        if (!int.TryParse(fields[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var nextSerial)) return false;
        if (!long.TryParse(fields[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var rolled)) return false;
        if (!long.TryParse(fields[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var started)) return false;
        TempestEvent current = null;
        // "-" means no event; any other tail must decode in full or the whole record fails.
        if (fields[4] != "-" && !TryEvent(fields[4], out current)) return false;
        try
        {
            state = new ScheduleState(current, rolled, started, nextSerial);
            return true;
        }
        // A state that contradicts itself is not a state to restore.
        catch (ArgumentException)
        {
            state = ScheduleState.Empty;
            return false;
        }
    }

    /// <summary>The canonical text of a stored value, lowercase so the culture-invariant change detection reads it the same.</summary>
    public static string Canonical(string text) => TryDecode(text, out var state) ? Encode(state) : null;

    private static bool TryEvent(string text, out TempestEvent e)
    {
        return TryFields(text, letter => letter switch
        {
            "b" => EventKind.Blizzard,
            "t" => EventKind.Thunderstorm,
            _ => null
        }, out e);
    }

    internal static string Fields(TempestEvent e, string letter)
    {
        // The start time is written with "R" so the double decodes to the same value.
        return string.Join(",", e.Serial.ToString(CultureInfo.InvariantCulture), letter,
            e.Start.ToString("R", CultureInfo.InvariantCulture), I(e.WarningSeconds), I(e.ActiveSeconds),
            I(e.ClearingSeconds), I(e.Seed), I((int)e.Biomes));
    }

    /// <summary>Eight fields; which letter names which kind is the caller's.</summary>
    internal static bool TryFields(string text, System.Func<string, EventKind?> kindOf, out TempestEvent e)
    {
        e = null;
        var parts = text.Split(',');
        // Exactly eight comma-separated fields, in the fixed column order that Fields writes.
        if (parts.Length != 8) return false;
        var kind = kindOf(parts[1]);
        if (kind == null) return false;
        if (!Int(parts[0], out var serial) || !Int(parts[3], out var warning) || !Int(parts[4], out var active) ||
            !Int(parts[5], out var cleared) || !Int(parts[6], out var seed) || !Int(parts[7], out var biomes)) return false;
        // NaN and infinite start times are refused, because the timeline could not place them.
        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var start) ||
            double.IsNaN(start) || double.IsInfinity(start)) return false;
        try
        {
            // The constructor's own range checks reject impossible values, and these become a
            // false return.
            e = new TempestEvent(serial, kind.Value, start, warning, active, cleared, seed, (WeatherBiome)biomes);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool Int(string s, out int value) =>
        int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The dry mark, stored beside the schedule and not inside `t1` because its value belongs to
/// the event it names, not to the state. An unreadable mark decides nothing: the event keeps the
/// roll it rolled.
/// </summary>
public static class DryMark
{
    public const string None = "0";

    public static string Encode(TempestEvent e) => e == null || !e.Dry ? None : e.Serial.ToString(CultureInfo.InvariantCulture);

    /// <summary>The canonical text of a stored mark: a serial without leading zeros, or null.</summary>
    public static string Canonical(string text)
    {
        // Ten characters is the most an int needs; longer text can only overflow.
        if (string.IsNullOrEmpty(text) || text.Length > 10) return null;
        foreach (var c in text) if (c is < '0' or > '9') return null;
        // A leading zero is refused, so each serial has exactly one spelling that matches.
        if (text.Length > 1 && text[0] == '0') return null;
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? text : null;
    }

    /// <summary>Restores the dry roll when the mark names the restored thunderstorm; an edited or stale mark does nothing.</summary>
    public static ScheduleState Apply(ScheduleState state, string mark)
    {
        var current = state.Current;
        if (current == null || current.Kind != EventKind.Thunderstorm || Canonical(mark) != current.Serial.ToString(CultureInfo.InvariantCulture)) return state;
        // An event that is already dry is returned unchanged.
        if (current.Dry) return state;
        return state.With(new TempestEvent(current.Serial, current.Kind, current.Start, current.WarningSeconds,
            current.ActiveSeconds, current.ClearingSeconds, current.Seed, current.Biomes, true));
    }
}

/// <summary>
/// The companion record for extended kinds, one optional line, absence is `0`.
/// </summary>
public static class ExtendedRecord
{
    public const string None = "0";
    public const string Version = "x1";

    public static string Encode(TempestEvent e)
    {
        if (e is null || !EventKinds.Extended(e.Kind)) return None;
        // Here the version prefix is "x1", not "t1"; the letters a, f and m name the kinds.
        return Version + ";" + EventRecord.Fields(e, Letter(e.Kind)).ToLowerInvariant();
    }

    /// <summary>The canonical text of a stored value, lowercase so restore change detection reads it the same.</summary>
    public static string Canonical(string text)
    {
        if (text == None) return None;
        return TryDecode(text, out var e) ? Encode(e) : null;
    }

    /// <summary>Decodes one extended event.</summary>
    public static bool TryDecode(string text, out TempestEvent e)
    {
        e = null;
        // Other fields could fit within 256 characters, but the limit matches EventRecord's.
        if (string.IsNullOrEmpty(text) || text.Length > EventRecord.MaximumLength || !text.StartsWith(Version + ";", StringComparison.Ordinal)) return false;
        return EventRecord.TryFields(text.Substring(Version.Length + 1), Kind, out e);
    }

    /// <summary>Honored only when the schedule holds no event and the record's serial is the last one issued; anything else is ignored.</summary>
    public static ScheduleState Apply(ScheduleState state, string text)
    {
        // Honored only when the serial is the last one issued, NextSerial - 1, so a record left
        // over from an earlier event cannot come back.
        return state.Current != null || !TryDecode(text, out var e) || e.Serial != state.NextSerial - 1
            ? state : state.With(e);
    }

    private static string Letter(EventKind kind) => kind switch
    {
        EventKind.AshStorm => "a",
        EventKind.DenseFog => "f",
        _ => "m"
    };

    private static EventKind? Kind(string letter) => letter switch
    {
        "f" => EventKind.DenseFog,
        "a" => EventKind.AshStorm,
        "m" => EventKind.MeteorShower,
        _ => null
    };
}

/// <summary>
/// The compatibility rule: a canonical record beats the legacy one, and a readable legacy record
/// is migrated under the canonical key.
/// </summary>
public static class RecordMigration
{
    public readonly struct Choice
    {
        public Choice(string text, bool migrate)
        {
            Text = text;
            Migrate = migrate;
        }

        /// <summary>The value to use, or null when neither record is readable.</summary>
        public string Text { get; }

        /// <summary>Write the chosen record under its canonical key. False when a canonical record won or nothing was found.</summary>
        public bool Migrate { get; }
    }

    public static Choice Choose(string current, string legacy)
    {
        // A readable current record always wins, even when the legacy one is newer.
        var canonical = EventRecord.Canonical(current);
        if (canonical != null) return new Choice(canonical, false);
        var legacyCanonical = EventRecord.Canonical(legacy);
        // Migrate is true only when the legacy record was readable and is returned in its
        // canonical text.
        return legacyCanonical == null ? new Choice(null, false) : new Choice(legacyCanonical, true);
    }
}
