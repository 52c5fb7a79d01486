/*
 * Plans lightning strikes from numbers drawn by SeededRandom, keyed on the event seed, the minute
 * and the player. ForMinute lays out one minute's strikes, each a second within the minute plus an
 * offset from the player. Rate decides how many strikes come per minute. Due maps the minute plans
 * onto absolute times inside a requested window of the active phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather;

/// <summary>Lightning strikes: deterministic per-player strike times and positions.</summary>
public static class StrikePlanner
{
    public const float MinimumDistance = 15f;
    public const float MaximumDistance = 60f;
    public const int MaximumPerMinute = 30;

    public static IReadOnlyList<PlannedStrike> ForMinute(int eventSeed, long minute, long playerId, int perMinute)
    {
        // Clamped to 0..30, so a negative rate plans nothing.
        int count = Math.Max(0, Math.Min(MaximumPerMinute, perMinute));
        List<PlannedStrike> strikes = new(count);
        ulong seed = unchecked((uint)eventSeed);
        // Minute and player id are mixed so that each pair gets its own stream; unchecked lets the
        // product wrap.
        ulong stream = unchecked((ulong)(minute * 1099511628211L ^ playerId));
        for (int i = 0; i < count; i++)
        {
            // Strike i reads draw indices 3i+1, 3i+2 and 3i+3 for its second, angle and distance,
            // so no two strikes share a draw.
            double second = SeededRandom.Unit(seed, stream, (ulong)(i * 3 + 1)) * 60.0;
            double angle = SeededRandom.Unit(seed, stream, (ulong)(i * 3 + 2)) * Math.PI * 2.0;
            double u = SeededRandom.Unit(seed, stream, (ulong)(i * 3 + 3));
            // Uniform over the annulus: radius distribution weighted by area, so
            // strikes do not pile up next to the player.
            double radius = Math.Sqrt(MinimumDistance * MinimumDistance + u * (MaximumDistance * MaximumDistance - MinimumDistance * MinimumDistance));
            // Distance runs from 15 at u = 0 to 60 at u = 1, and u = 0.5 gives about 43.7. The
            // absolute time stays 0 until Due sets it.
            strikes.Add(new PlannedStrike(second, (float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius), 0.0));
        }
        return strikes.OrderBy(s => s.Second).ToList();
    }

    /// <summary>
    /// Strikes per minute a player gets this event. Only dry (lightning) storms apply
    /// the multiplier, clamped to 1..5.
    /// </summary>
    public static int Rate(TempestEvent e, int perMinute, float lightningMultiplier)
    {
        if (perMinute <= 0)
        {
            return 0;
        }
        if (e is null || !e.Dry || float.IsNaN(lightningMultiplier))
        {
            return Math.Min(MaximumPerMinute, perMinute);
        }
        float multiplier = Math.Max(1f, Math.Min(5f, lightningMultiplier));
        // perMinute 7 with a multiplier of 2.5 gives 17.5, which rounds away from zero to 18. A
        // multiplier of 10 is clamped to 5, and the resulting 35 is capped at 30.
        return (int)Math.Min(MaximumPerMinute, Math.Round(perMinute * multiplier, MidpointRounding.AwayFromZero));
    }

    /// <summary>Strikes for <paramref name="e"/> in (<paramref name="from"/>, <paramref name="to"/>], as absolute times.</summary>
    public static IReadOnlyList<PlannedStrike> Due(TempestEvent e, long playerId, int perMinute, double from, double to)
    {
        if (e is null)
        {
            throw new ArgumentNullException(nameof(e));
        }
        List<PlannedStrike> result = new();
        if (!EventKinds.Strikes(e.Kind) || to <= from)
        {
            return result;
        }
        double lo = Math.Max(from, e.ActiveStart - 1.0);
        double hi = Math.Min(to, e.ClearingStart);
        if (hi <= lo)
        {
            return result;
        }
        // With ActiveStart 1000 and the window (1070, 1130], minutes 1 and 2 are planned. Minute
        // numbers below zero are skipped by the Max(0) at the start of the loop.
        long firstMinute = (long)Math.Floor((lo - e.ActiveStart) / 60.0);
        long lastMinute = (long)Math.Floor((hi - e.ActiveStart) / 60.0);
        for (long m = Math.Max(0, firstMinute); m <= lastMinute; m++)
        {
            foreach (PlannedStrike s in ForMinute(e.Seed, m, playerId, perMinute))
            {
                double at = e.ActiveStart + m * 60.0 + s.Second;
                // The window is open at from and closed at to, so back-to-back calls neither
                // repeat nor miss a strike. Strikes at or after ClearingStart are dropped.
                if (at > from && at <= to && at < e.ClearingStart)
                {
                    result.Add(new PlannedStrike(s.Second, s.X, s.Z, at));
                }
            }
        }
        return result;
    }
}
