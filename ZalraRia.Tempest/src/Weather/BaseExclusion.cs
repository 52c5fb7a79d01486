/*
 * Decides whether a ground point is shielded: it is if it lies inside any protection area's own
 * radius, or within a shared clearance of any building piece. Areas are checked first, and the
 * first hit returns. All distances are flat, on x and z only.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Tempest.Weather;

public readonly struct SparedArea(float x, float z, float radius)
{
    public float X { get; } = x;
    public float Z { get; } = z;
    public float Radius { get; } = radius;
}

public readonly struct PiecePoint(float x, float z)
{
    public float X { get; } = x;
    public float Z { get; } = z;
}

public static class BaseExclusion
{
    /// <summary>This ground is shielded: it belongs to a protection area, or it stands too close to a piece.</summary>
    public static bool Spared(float x, float z, IEnumerable<SparedArea> areas, IEnumerable<PiecePoint> pieces, float clearance)
    {
        foreach (SparedArea area in areas ?? Enumerable.Empty<SparedArea>())
        {
            if (Within(x, z, area.X, area.Z, area.Radius))
            {
                return true;
            }
        }
        // A clearance of zero or less turns the piece test off, so the pieces are not walked at
        // all.
        if (clearance <= 0f)
        {
            return false;
        }
        foreach (PiecePoint piece in pieces ?? Enumerable.Empty<PiecePoint>())
        {
            if (Within(x, z, piece.X, piece.Z, clearance))
            {
                return true;
            }
        }
        return false;
    }

    // Flat distance: height is ignored.
    private static bool Within(float x, float z, float cx, float cz, float r)
    {
        float dx = x - cx;
        float dz = z - cz;
        // Comparing squared distances skips the square root; a point exactly on the edge counts as
        // inside.
        return dx * dx + dz * dz <= r * r;
    }
}
