using System;

namespace ZalraRia.Tempest.Weather;

/// <summary>
/// The hit classification of a strike.
/// </summary>
public enum StrikeTarget
{
    Player,
    Creature,
    Tree,
    Piece,
    Other,
}

/// <summary>
/// Values combine bitwise; None means no effect is enabled.
/// </summary>
[Flags]
public enum StrikeEffects
{
    None = 0,
    HurtsPlayers = 1 << 0,
    StartsFires = 1 << 1,
    HitsTrees = 1 << 2,
}

/// <summary>
/// Why a remote strike was accepted or refused.
/// </summary>
public enum StrikeVerdict
{
    /// <summary>
    /// Accepted is zero, so a default verdict reads as accepted.
    /// </summary>
    Accepted,
    OtherPlayer,
    NoEvent,
    OtherEvent,
    NotActive,
    Stale,
    Forced,
}
