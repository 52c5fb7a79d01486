/*
 * Freeze levels; Freezing is zero, so the default value is Freezing, not None.
 */
namespace ZalraRia.Tempest.Weather;

public enum FreezeLevel
{
    Freezing,
    Cold,
    None,
}
