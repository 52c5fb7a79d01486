using static ZalraRia.Tempest.Commands.CommandVerb;

namespace ZalraRia.Tempest.Commands;

/// <summary>The decisions behind the <c>tempest</c> verbs. Pure: it returns facts; the code that prints refusals and queues requests
/// acts on them, which keeps this testable without a running game.</summary>
public static class CommandRules
{
    /// <summary>Whether the session may use a verb at all; help and status are always allowed.</summary>
    public static CommandRefusal Decide(CommandVerb verb, Config.SessionFacts facts, bool weatherCommands, bool personalOverride) =>
        verb switch
        {
            Blizzard or Storm or Stop or DenseFog or AshStorm or MeteorShower
                => weatherCommands ? CommandRefusal.None : CommandRefusal.CheatOff,
            CommandVerb.Override
                => facts.Kind == Config.SessionKind.DedicatedServer ? CommandRefusal.Headless
                   : personalOverride ? CommandRefusal.None : CommandRefusal.CheatOff,
            _
                => CommandRefusal.None
        };

    /// <summary>Where a request is applied: locally when this session is the authority, otherwise sent to it. Purely local verbs never travel.</summary>
    public static CommandRoute Route(CommandVerb verb, Config.SessionFacts facts) =>
        facts.IsAuthority || !RemoteCommand.Sendable(verb) ? CommandRoute.Local : CommandRoute.Remote;
}
