/*
 * Turns an event and the current time into what the event badge shows, then into text. For checks
 * the settings and the event's reach, asks Timeline.At for the phase and builds a BadgeState.
 * Title, Detail and Text read that state and pass keys from TempestTextKeys to lookups the caller
 * supplies. A hidden state gives an empty string before the delegate is even checked.
 */
using System;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Localization;

namespace ZalraRia.Tempest.Integration;

public static class Badge
{
    /// <summary>The badge for <paramref name="e"/> at <paramref name="now"/>, hidden when it does not apply here.</summary>
    public static BadgeState For(TempestEvent e, double now, WeatherBiome localBiome, bool gameForced, bool badgeOn, bool otherHudShows)
    {
        if (e is null || !badgeOn || otherHudShows || gameForced || !e.Affects(localBiome))
        {
            return BadgeState.Hidden;
        }
        PhaseState state = Timeline.At(e, now);
        // Idle has to be hidden here, because the phase key helpers throw for Idle.
        if (state.Phase == EventPhase.Idle)
        {
            return BadgeState.Hidden;
        }
        int total = state.Phase == EventPhase.Warning ? e.WarningSeconds
            : state.Phase == EventPhase.Active ? e.ActiveSeconds
            : e.ClearingSeconds;
        double left = Math.Max(0.0, state.SecondsLeft);
        // Fraction is the share of the current phase still to run: 30 seconds left of a 120-second
        // warning gives 0.25. A zero-length phase gives 0 instead of dividing by zero.
        double fraction = total > 0 ? Math.Max(0.0, Math.Min(1.0, left / total)) : 0.0;
        return new BadgeState(true, e.Kind, state.Phase, left, fraction, e.Dry);
    }

    public static string Title(BadgeState state, Func<string, string> text)
    {
        if (!state.Visible)
        {
            return "";
        }
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        return text(TempestTextKeys.Kind(state.Kind, state.Dry));
    }

    public static string Detail(BadgeState state, Func<string, string, string> format)
    {
        if (!state.Visible)
        {
            return "";
        }
        if (format is null)
        {
            throw new ArgumentNullException(nameof(format));
        }
        return format(TempestTextKeys.BadgeEta(state.Phase), TempestTextKeys.Countdown(state.SecondsLeft));
    }

    public static string Text(BadgeState state, Func<string, string> text)
    {
        if (!state.Visible)
        {
            return "";
        }
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        return text(TempestTextKeys.Kind(state.Kind, state.Dry)) + " " + text(TempestTextKeys.Phase(state.Phase)) + " " + TempestTextKeys.Countdown(state.SecondsLeft);
    }
}
