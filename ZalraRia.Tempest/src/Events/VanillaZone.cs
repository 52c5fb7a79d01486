using System;

namespace ZalraRia.Tempest.Events
{
    /// <summary>
    /// A vanilla event's place, as replicated (null always means none). Measured in the plane.
    /// </summary>
    public readonly struct VanillaEventArea
    {
        public VanillaEventArea(float x, float z, float range)
        {
            X = x;
            Z = z;
            Range = range;
        }

        public float X { get; }
        public float Z { get; }
        public float Range { get; }
    }

    /// <summary>
    /// Whether the player stands in it, below a height limit.
    /// </summary>
    public static class VanillaEvents
    {
        /// <summary>
        /// A player above this height is never inside, whatever the distance.
        /// </summary>
        public const float CeilingY = 3000f;

        public static bool Inside(VanillaEventArea? area, float x, float y, float z)
        {
            // A null area is never inside.
            if (area == null || y > CeilingY)
            {
                return false;
            }
            VanillaEventArea a = area.Value;
            // A planar distance strictly below the radius.
            float dx = x - a.X;
            float dz = z - a.Z;
            // Height is ignored below the ceiling; a point exactly at Range is outside.
            return Math.Sqrt(dx * dx + dz * dz) < a.Range;
        }

        /// <summary>
        /// For the suppression indicator: its active state covers its whole window, a place only parts of it.
        /// </summary>
        public static bool Covers(bool activeForPlayer, VanillaEventArea? area, float x, float y, float z)
            => activeForPlayer || Inside(area, x, y, z);
    }
}
