/*
 * Enum of switch groups; World is zero and so the default.
 */
namespace ZalraRia.Tempest.Weather;

public enum SwitchGroup
{
    World,
    Boss,
    Dungeon,
    Raid,
}
