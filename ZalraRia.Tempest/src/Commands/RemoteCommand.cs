using System;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Commands;

/// <summary>
/// Wire format of a weather command sent from a client to the server.
/// Version 1 sends summon verbs and Stop.
/// </summary>
public static class RemoteCommand
{
    /// <summary>
    /// Peers match commands by this name, so both sides must use the same string.
    /// </summary>
    public const string OperationId = "cyribex.tempest.weather_command";
    public static readonly Version OperationVersion = new(1, 0);
    /// <summary>
    /// First byte of every request and reply; a decoder rejects any other value, so changing it
    /// breaks older peers.
    /// </summary>
    const byte Format = 1;

    /// <summary>Codes returned to the sender.</summary>
    public const string Inactive = "TempestInactive";
    /// <summary>
    /// These code strings are matched by TextKey; any unlisted code falls back to the generic
    /// failure text.
    /// </summary>
    public const string CheatOff = "WeatherCommandsOff";
    public const string NotAdmin = "NotAdmin";
    public const string MischiefDenied = "MischiefDenied";
    public const string HandlerFailed = "HandlerFailed";

    public readonly struct Request
    {
        /// <summary>
        /// Dry is dropped for any verb but Storm, so a built request never carries a Dry flag the
        /// decoder would reject.
        /// </summary>
        public Request(CommandVerb verb, bool now, bool dry = false)
        {
            Verb = verb; Now = now; Dry = dry && verb == CommandVerb.Storm;
        }

        public CommandVerb Verb { get; }
        public bool Now { get; }
        public bool Dry { get; }
    }

    public readonly struct Reply
    {
        public Reply(SchedulerOutcome outcome, EventKind kind)
        { Outcome = outcome; Kind = kind; }

        public SchedulerOutcome Outcome { get; }
        public EventKind Kind { get; }
    }

    public static bool Sendable(CommandVerb verb) =>
        verb == CommandVerb.Stop || CommandParser.Summons(verb);

    /// <summary>Three bytes: format, verb, flags (bit zero now, bit one
    /// dry). Dry is kept only for Storm. Unsendable verbs throw.</summary>
    public static byte[] EncodeRequest(Request request)
    {
        // Checked before encoding so the client fails locally instead of sending bytes the
        // server's decoder would refuse.
        if (!Sendable(request.Verb))
            throw new ArgumentException(
                "Only summon verbs and stop are sent to the server.",
                nameof(request));
        return new[]
            { Format, (byte)request.Verb,
              (byte)((request.Now ? 1 : 0) | (request.Dry ? 2 : 0)) };
    }

    public static Request DecodeRequest(byte[] bytes)
    {
        // Flags above 3 mean unknown bits, so a request from a newer format is refused rather than
        // partly read.
        if (bytes == null
            || bytes.Length != 3
            || bytes[0] != Format
            || bytes[2] > 3)
            throw new FormatException("Tempest weather command");
        var verb = (CommandVerb)bytes[1];
        // The cast alone accepts any byte; IsDefined keeps out values such as 200 that name no
        // verb.
        if (!Enum.IsDefined(typeof(CommandVerb), verb) || !Sendable(verb))
            throw new FormatException("Tempest weather command verb");
        // A Dry bit on a non-Storm verb is refused rather than silently cleared as the constructor
        // would.
        if ((bytes[2] & 2) != 0 && verb != CommandVerb.Storm)
            throw new FormatException("Tempest weather command options");
        return new Request(verb, (bytes[2] & 1) != 0, (bytes[2] & 2) != 0);
    }

    /// <summary>True when a dry request was rejected with HandlerFailed.</summary>
    public static bool DryUnsupported(Request request, bool rejected, string code)
        => request.Dry && rejected && code == HandlerFailed;

    /// <summary>Format, outcome, kind. A LightningStorm kind is sent as
    /// Thunderstorm.</summary>
    public static byte[] EncodeReply(Reply reply) => new[]
        {
            Format, (byte)reply.Outcome,
            (byte)(reply.Kind == EventKind.LightningStorm
                ? EventKind.Thunderstorm : reply.Kind)
        };

    /// <summary>The kind to show for a reply; a Thunderstorm reply may be
    /// shown as LightningStorm depending on the locally current kind.</summary>
    public static EventKind Shown(Request request, Reply reply, EventKind? currentKind)
    {
        // Only Thunderstorm is ambiguous, since EncodeReply folds LightningStorm into it.
        if (reply.Kind != EventKind.Thunderstorm) return reply.Kind;
        // For Stop the reply cannot tell the two apart, so the locally running kind decides.
        if (request.Verb == CommandVerb.Stop)
            return currentKind == EventKind.LightningStorm
                ? EventKind.LightningStorm : EventKind.Thunderstorm;
        // A non-dry request is shown as LightningStorm only when it started and the local kind
        // already is one; a dry request always is.
        if (!request.Dry && (reply.Outcome != SchedulerOutcome.Started
            || currentKind != EventKind.LightningStorm))
            return EventKind.Thunderstorm;
        return EventKind.LightningStorm;
    }

    /// <summary>True for a started, non-dry Storm request answered with a
    /// Thunderstorm.</summary>
    public static bool AwaitsRecord(Request request, Reply reply)
        => request.Verb == CommandVerb.Storm
            && !request.Dry
            && reply.Outcome == SchedulerOutcome.Started
            && reply.Kind == EventKind.Thunderstorm;

    public static Reply DecodeReply(byte[] bytes)
    {
        // Unlike requests, a reply has no flags byte, so only length and format are checked before
        // the values.
        if (bytes == null || bytes.Length != 3
            || bytes[0] != Format)
            throw new FormatException("Tempest weather reply");
        var outcome = (SchedulerOutcome)bytes[1];
        var kind = (EventKind)bytes[2];
        if (!Enum.IsDefined(typeof(SchedulerOutcome), outcome)
            || !Enum.IsDefined(typeof(EventKind), kind))
            throw new FormatException("Tempest weather reply values");
        return new Reply(outcome, kind);
    }

    /// <summary>Maps an authorization refusal to its code; null when the
    /// request may proceed. Checked in order: active, cheat, admin,
    /// Mischief.</summary>
    public static string Refusal(bool eventsActive, bool cheatOn, bool isAdmin,
        bool mischiefAllowed)
    {
        // The order fixes which code a sender sees when several checks fail, e.g. inactive events
        // hide a missing admin right.
        if (!eventsActive) return Inactive;
        if (!cheatOn) return CheatOff;
        if (!isAdmin) return NotAdmin;
        if (!mischiefAllowed) return MischiefDenied;
        return null;
    }

    /// <summary>
    /// Unknown codes, including HandlerFailed, map to the generic failure text.
    /// </summary>
    public static string TextKey(string code) => code switch
    {
        Inactive => "cmd_inactive",
        CheatOff => "cmd_cheat_off",
        NotAdmin => "cmd_not_admin",
        MischiefDenied => "cmd_mischief_denied",
        _ => "cmd_remote_failed",
    };
}
