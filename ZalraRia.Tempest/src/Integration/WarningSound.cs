/*
 * Names the game sound for an event's warning, which is thunder for every kind except blizzards.
 * Matches compares a prefab name with it exactly and treats null as no match.
 */
using System;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Integration;

/// <summary>The game sound played when an event's warning starts.</summary>
public static class WarningSound
{
    public const string Storm = "sfx_thunder";
    public const string Blizzard = "sfx_Frost_Start";

    public static string For(EventKind kind)
    {
        return kind == EventKind.Blizzard ? Blizzard : Storm;
    }

    public static bool Matches(string prefabName, string wanted)
    {
        return prefabName is not null && string.Equals(prefabName, wanted, StringComparison.Ordinal);
    }
}
