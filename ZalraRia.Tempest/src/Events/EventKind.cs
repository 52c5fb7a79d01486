namespace ZalraRia.Tempest.Events;

/// <summary>
/// The weather kinds; the numeric values travel in command replies.
/// </summary>
public enum EventKind
{
    /// <summary>
    /// Values are sent as one byte in replies; reordering or inserting members changes what peers
    /// read.
    /// </summary>
    Blizzard,
    Thunderstorm,
    LightningStorm,
    DenseFog,
    AshStorm,
    MeteorShower,
}
