/*
 * Phases of a weather event; Idle is zero and so the default.
 */
namespace ZalraRia.Tempest.Events;

public enum EventPhase
{
    Idle,
    Warning,
    Active,
    Clearing,
}
