/*
 * Maps an event and a world time to the current phase, the seconds left in it and the fraction
 * done, from the event's fields alone. The same event and time always give the same answer.
 */
using System;

namespace ZalraRia.Tempest.Events
{
    public readonly struct PhaseState
    {
        public PhaseState(EventPhase phase, double secondsLeft, double progress, double secondsUntilActive)
        {
            Phase = phase;
            SecondsLeft = secondsLeft;
            Progress = progress;
            SecondsUntilActive = secondsUntilActive;
        }

        public static PhaseState Idle => new PhaseState(EventPhase.Idle, 0, 0, 0);

        public EventPhase Phase { get; }
        public double SecondsLeft { get; }
        public double Progress { get; }
        public double SecondsUntilActive { get; }
    }

    /// <summary>
    /// A point in time to a phase, pure math; host and every client get the same.
    /// </summary>
    public static class Timeline
    {
        public static PhaseState At(TempestEvent e, double now)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            // The event covers the half-open window from Start up to End, so a NaN time, any
            // earlier time and End itself are all idle.
            if (double.IsNaN(now) || now < e.Start || now >= e.End)
            {
                return PhaseState.Idle;
            }
            if (now < e.ActiveStart)
            {
                // Only the warning phase carries a countdown to the active phase; the later phases
                // pass zero.
                return Make(EventPhase.Warning, now, e.Start, e.WarningSeconds, e.ActiveStart - now);
            }
            if (now < e.ClearingStart)
            {
                return Make(EventPhase.Active, now, e.ActiveStart, e.ActiveSeconds, 0);
            }
            return Make(EventPhase.Clearing, now, e.ClearingStart, e.ClearingSeconds, 0);
        }

        /// <summary>
        /// A null event is never finished, and unlike At this does not throw.
        /// </summary>
        public static bool Finished(TempestEvent e, double now) => e != null && now >= e.End;

        private static PhaseState Make(EventPhase phase, double now, double from, int length, double untilActive)
        {
            // For start 100 and phases 30/600/60 at time 400: active since 130, so elapsed is 270,
            // with 330 seconds left and progress 0.45.
            double elapsed = now - from;
            return new PhaseState(phase, length - elapsed, length <= 0 ? 0 : elapsed / length, untilActive);
        }
    }
}
