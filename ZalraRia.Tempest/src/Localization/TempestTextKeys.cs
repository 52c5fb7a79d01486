/*
 * Supplies the localization keys the mod looks up, the helpers that pick a key, and the countdown
 * text. The Kind, Phase and BadgeEta helpers return keys for a caller's lookup; Phase and BadgeEta
 * throw for Idle. TextKey pairs a key with how many arguments its text takes, and All lists the
 * keys with those counts. WholeSeconds and Countdown turn a time left in seconds into text such as
 * 1:05.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Localization;

public readonly struct TextKey(string key, int arguments)
{
    public string Key { get; } = key;
    public int Arguments { get; } = arguments;
}

public static class TempestTextKeys
{
    /// <summary>
    /// These are the keys referenced by name elsewhere. Keys built at run time, like the kind_ and
    /// step_aside_ ones, appear only as literals in All. The one exception is KindLightningStorm,
    /// which Kind(kind, dry) needs.
    /// </summary>
    public const string OffNoCrucible = "off_no_crucible";
    public const string OffNoTempest = "off_no_tempest";
    public const string ImportDone = "import_done";
    public const string ImportPreview = "import_preview";
    public const string ImportUnavailable = "import_unavailable";
    public const string ImportHostOnly = "import_host_only";
    public const string WarningStarted = "warning_started";
    public const string EventStarted = "event_started";
    public const string EventEnded = "event_ended";
    public const string PhaseWarning = "phase_warning";
    public const string PhaseActive = "phase_active";
    public const string PhaseClearing = "phase_clearing";
    public const string BadgeEtaWarning = "badge_eta_warning";
    public const string BadgeEtaActive = "badge_eta_active";
    public const string BadgeEtaClearing = "badge_eta_clearing";
    public const string CommandStatusIdle = "cmd_status_idle";
    public const string CommandStatusEvent = "cmd_status_event";
    public const string CommandStarted = "cmd_started";
    public const string CommandStopped = "cmd_stopped";
    public const string CommandBusy = "cmd_busy";
    public const string CommandNothing = "cmd_nothing";
    public const string CommandNoBiome = "cmd_no_biome";
    public const string CommandCheatOff = "cmd_cheat_off";
    public const string CommandNotAdmin = "cmd_not_admin";
    public const string CommandMischiefDenied = "cmd_mischief_denied";
    public const string CommandRemoteFailed = "cmd_remote_failed";
    public const string CommandSent = "cmd_sent";
    public const string CommandHeadless = "cmd_headless";
    public const string CommandInactive = "cmd_inactive";
    public const string CommandHelp = "cmd_help";
    public const string CommandDryUnsupported = "cmd_dry_unsupported";
    public const string OverrideSet = "override_set";
    public const string OverrideReset = "override_reset";
    public const string OverrideUnknown = "override_unknown";
    public const string OverrideCleared = "override_cleared";
    public const string KindLightningStorm = "kind_lightning_storm";
    public static string Kind(EventKind kind)
    {
        // The key is kind_ followed by the kind's EventKinds.Token.
        return "kind_" + EventKinds.Token(kind);
    }

    /// <summary>The headline an event gets. A dry thunderstorm is headlined as a lightning storm.</summary>
    public static string Kind(EventKind kind, bool dry)
    {
        // The dry flag only changes a thunderstorm; any other kind keeps its own key whether dry
        // or not.
        return dry && kind == EventKind.Thunderstorm ? KindLightningStorm : Kind(kind);
    }

    /// <summary>The headline an event gets, dry thunderstorms included.</summary>
    public static string Kind(TempestEvent e)
    {
        // Reads e directly, so e must not be null.
        return Kind(e.Kind, e.Dry);
    }

    public static string Phase(EventPhase phase)
    {
        return phase switch
        {
            EventPhase.Warning => PhaseWarning,
            EventPhase.Active => PhaseActive,
            EventPhase.Clearing => PhaseClearing,
            _ => throw new ArgumentException("Idle has no phase text.", nameof(phase))
        };
    }

    /// <summary>
    /// Picks the key for the badge's countdown line, whose text takes one argument, the string from
    /// Countdown.
    /// </summary>
    public static string BadgeEta(EventPhase phase)
    {
        return phase switch
        {
            EventPhase.Warning => BadgeEtaWarning,
            EventPhase.Active => BadgeEtaActive,
            EventPhase.Clearing => BadgeEtaClearing,
            _ => throw new ArgumentException("Idle has no badge countdown.", nameof(phase))
        };
    }

    /// <summary>Seconds rounded up, so a countdown never shows 0 while anything remains.</summary>
    public static long WholeSeconds(double seconds)
    {
        // NaN, infinities and negatives all count as zero, so the result is never negative and
        // infinity never reaches the cast.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        // Taking off 1e-9 first keeps float noise from adding a second: 5.0000000001 gives 5, 5.2
        // gives 6 and 0 gives 0.
        return (long)Math.Ceiling(seconds - 1e-9);
    }

    public static string Countdown(double seconds)
    {
        long whole = WholeSeconds(seconds);
        // 3725 seconds splits into 1 hour, 2 minutes and 5 seconds and reads 1:02:05. 65 seconds
        // has no hour and reads 1:05, with the minutes unpadded.
        long hours = whole / 3600;
        long minutes = whole / 60 % 60;
        long secs = whole % 60;
        return hours > 0
            ? hours.ToString() + ":" + minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + secs.ToString("00", CultureInfo.InvariantCulture)
            : minutes.ToString() + ":" + secs.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each entry gives a key and its argument count; for example, ImportPreview takes 4. The
    /// step_aside and kind keys are written here as literals. They match what StepAsideNotice.KeyOf
    /// and Kind build only while module names and kind tokens keep those spellings.
    /// </summary>
    public static IReadOnlyList<TextKey> All { get; } = System.Array.AsReadOnly(new[]
    {
        new TextKey("step_aside_events", 1),
        new TextKey("step_aside_filter", 1),
        new TextKey("step_aside_override", 1),
        new TextKey(OffNoCrucible, 0), new TextKey(OffNoTempest, 0),
        new TextKey(ImportDone, 2), new TextKey(ImportPreview, 4), new TextKey(ImportUnavailable, 0), new TextKey(ImportHostOnly, 0),
        new TextKey("cheat_weather_commands", 0), new TextKey("cheat_personal_override", 0),
        new TextKey("kind_blizzard", 0), new TextKey("kind_thunderstorm", 0), new TextKey(KindLightningStorm, 0),
        new TextKey("kind_dense_fog", 0), new TextKey("kind_ash_storm", 0), new TextKey("kind_meteor_shower", 0),
        new TextKey(WarningStarted, 2), new TextKey(EventStarted, 1), new TextKey(EventEnded, 1),
        new TextKey(PhaseWarning, 0), new TextKey(PhaseActive, 0), new TextKey(PhaseClearing, 0),
        new TextKey(BadgeEtaWarning, 1), new TextKey(BadgeEtaActive, 1), new TextKey(BadgeEtaClearing, 1),
        new TextKey(CommandStatusIdle, 0), new TextKey(CommandStatusEvent, 3), new TextKey(CommandStarted, 1), new TextKey(CommandStopped, 1),
        new TextKey(CommandBusy, 0), new TextKey(CommandNothing, 0), new TextKey(CommandNoBiome, 1), new TextKey(CommandCheatOff, 0),
        new TextKey(CommandNotAdmin, 0), new TextKey(CommandMischiefDenied, 0), new TextKey(CommandRemoteFailed, 1), new TextKey(CommandSent, 0),
        new TextKey(CommandHeadless, 0), new TextKey(CommandInactive, 0), new TextKey(CommandHelp, 0), new TextKey(CommandDryUnsupported, 0),
        new TextKey(OverrideSet, 1), new TextKey(OverrideReset, 0), new TextKey(OverrideUnknown, 1), new TextKey(OverrideCleared, 0),
    });
}
