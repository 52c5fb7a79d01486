/*
 * Enums naming command verbs, routes and refusal reasons.
 */
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Commands;

public enum CommandVerb
{
    /// <summary>
    /// Each verb's position is its byte in remote requests, so reordering breaks decoding.
    /// </summary>
    Help, Status, Blizzard, Storm, Stop, Override, OverrideReset, DenseFog, AshStorm, MeteorShower,
    Import, ImportApply,
}

public enum CommandRoute { Local, Remote }

public enum CommandRefusal { None, CheatOff, Headless }
