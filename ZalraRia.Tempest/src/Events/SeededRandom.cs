namespace ZalraRia.Tempest.Events;

/// <summary>
/// SplitMix64-derived draws: every client makes the same decision from what's on the wire.
/// Keyed (seed, counter, salt) — independent derivations can't collide on a raw xor.
/// </summary>
public static class SeededRandom
{
    /// <summary>A 64-bit value keyed by (a,b,c).</summary>
    public static ulong Next(ulong a, ulong b, ulong c)
    {
        // Each key is folded in by its own Mix round, so swapping a and b gives different values.
        return Mix(Mix(Mix(a ^ 0x9E37_79B9_7F4A_7C15UL) ^ b) ^ c);
    }

    /// <summary>A deterministic roll in [0, 1).</summary>
    public static double Unit(ulong a, ulong b, ulong c)
    {
        // The top 53 bits fill a double's mantissa exactly, so the result is uniform and never
        // reaches 1.
        return (Next(a, b, c) >> 11) * (1.0 / (1UL << 53));
    }

    private static ulong Mix(ulong z)
    {
        z += 0x9E37_79B9_7F4A_7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EBUL;
        return z ^ (z >> 31);
    }
}
