namespace ZalraRia.Tempest.Events;

/// <summary>
/// A request's disposition, mirrored in the RPC reply.
/// </summary>
public enum SchedulerOutcome
{
    /// <summary>
    /// Sent as a byte in replies, so member order is part of the wire format.
    /// </summary>
    None,
    Started,
    Finished,
    Stopped,
    Busy,
    Refused,
}
