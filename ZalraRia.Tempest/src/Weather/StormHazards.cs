/*
 * Pure checks and arithmetic for the harm a storm does to a player: lightning hazards tied to a
 * strike serial and an expiry, and the ash storm's burning. Both kinds of check compare the
 * current TempestEvent's serial, and its window from ActiveStart to ClearingStart, against the
 * given time. Due and AshDue throttle repeat hits to once per second and once per five seconds.
 */
using System;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather
{
    public static class StormHazards
    {
        public const double RefreshSeconds = 1;
        public const string SerialKey = "Tempest_HazardSerial";
        public const string UntilKey = "Tempest_HazardUntil";
        public const double AshSeconds = 5;

        public static bool Live(int strikeSerial, double until, TempestEvent current, double now)
        {
            // True only for a lightning kind's own event, and only while now lies inside both its
            // active window and the given expiry.
            return current != null && EventKinds.Lightning(current.Kind) && strikeSerial == current.Serial
                && now >= current.ActiveStart && now < current.ClearingStart && now < until;
        }

        public static bool Inside(float dx, float dy, float dz, float radius)
        {
            // The test shape is a vertical cylinder: horizontal distance within radius, and height
            // difference within radius either way. Any NaN offset makes the sum NaN and fails the
            // test. Example: dx 3, dz 4, radius 5 lies exactly on the edge and counts as inside.
            return radius > 0 && !float.IsNaN(dx + dy + dz) && dx * dx + dz * dz <= radius * radius
                && Math.Abs(dy) <= radius;
        }

        public static bool Due(double last, double now)
        {
            // A negative last means never applied, and a clock earlier than last is also treated
            // as due.
            return last < 0 || now < last || now - last >= RefreshSeconds;
        }

        public static bool Affects(bool enabled, bool dead, bool godMode, bool ghostMode)
        {
            return enabled && !dead && !godMode && !ghostMode;
        }

        public static HazardEffects Effects(bool startsFires, bool raining)
        {
            return HazardEffects.Shock
                | (startsFires && !raining ? HazardEffects.Burning : 0);
        }

        public static (float Damage, float Fire) Damage(HazardEffects effects, float damage)
        {
            if (float.IsNaN(damage) || damage <= 0) return (0, 0);
            if ((effects & HazardEffects.Burning) == 0) return (damage, 0);
            // Burning splits damage evenly: 30 becomes 15 shock and 15 fire.
            return (damage / 2, damage / 2);
        }

        public static bool AddBurning(HazardEffects effects, bool hasBurning, bool dead)
        {
            return (effects & HazardEffects.Burning) != 0 && !hasBurning && !dead;
        }

        public static bool AshBurnEnded(int burnedSerial, TempestEvent current, double now, bool enabled)
        {
            // Serial 0 means no ash burn is running. Any other serial ends once the mod is
            // disabled, the event is gone or replaced, or now leaves its active window.
            return burnedSerial != 0 && (!enabled || current == null || current.Serial != burnedSerial
                || now < current.ActiveStart || now >= current.ClearingStart);
        }

        public static bool AshAddBurning(bool hasBurning, bool dead)
        {
            return AddBurning(HazardEffects.Burning, hasBurning, dead);
        }

        // Whether the current spot burns anyone right now: an
        // eligible player, standing exposed under the running ash
        // storm, neither indoors nor under a roof.
        public static bool AshBurns(TempestEvent current, double now, WeatherBiome biome, bool forced,
            bool enabled, bool dead, bool godMode, bool ghostMode, bool interior, bool underRoof)
        {
            return current != null && current.Kind == EventKind.AshStorm && !forced && current.Affects(biome)
                && Timeline.At(current, now).Phase == EventPhase.Active
                && Affects(enabled, dead, godMode, ghostMode) && !interior && !underRoof;
        }

        public static bool AshDue(double last, double now)
        {
            return last < 0 || now < last || now - last >= AshSeconds;
        }

        public static float AshDamage(float damage)
        {
            return float.IsNaN(damage) || damage <= 0 ? 0 : damage;
        }

        public static long UntilMilliseconds(double now, float lingerSeconds)
        {
            // A negative or NaN linger counts as 0, and Math.Round rounds halves to even. Example:
            // now 12.3456 with linger 2 gives 14346.
            return (long)Math.Round((now + Math.Max(0, float.IsNaN(lingerSeconds) ? 0 : lingerSeconds)) * 1000);
        }
    }
}
