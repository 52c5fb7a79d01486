/*
 * Runs the Tempest console command. Run drains the lazy Execute iterator and prints each line it
 * yields. Execute parses the arguments and answers help and import first. It then checks that the
 * session and the needed module are active, asks CommandRules whether to refuse, and asks it
 * whether to forward the verb to the server or run it here. OutcomeText turns a scheduler outcome
 * into the console message, and the remote reply handler uses it too.
 */
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Commands;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Localization;
using Jotunn.Entities;

namespace ZalraRia.Tempest.Runtime;

/// <summary>
/// The command name comes from the constructor, so the same class can be registered under any name.
/// </summary>
public sealed class TempestCommand(string name) : ConsoleCommand
{
    public override string Name => name;
    public override string Help =>
        "Tempest weather events: status, blizzard [now], storm [now] [lightning], lightningstorm [now], " +
        "fog [now], ashstorm [now], meteorshower [now], stop, override <environment> [freeze], " +
        "override reset, import [apply].";

    /// <summary>
    /// Execute is an iterator, so none of its checks or side effects happen until this loop
    /// enumerates it.
    /// </summary>
    public override void Run(string[] args)
    {
        foreach (string line in Execute(args))
        {
            Print(line);
        }
    }

    static void Print(string line) => global::Console.instance?.Print(line);

    /// <summary>
    /// Each branch yields one line and ends the iterator, so a verb never produces a second
    /// message.
    /// </summary>
    static IEnumerable<string> Execute(string[] args)
    {
        ParsedCommand request = CommandParser.Parse(args);
        TempestConfig? settings = Plugin.Settings;
        if (request.Verb == CommandVerb.Help) { yield return TempestText.Text("cmd_help"); yield break; }
        // Import is answered before the session and module checks, so it works without a running
        // network session.
        if (request.Verb is CommandVerb.Import or CommandVerb.ImportApply)
        {
            TempestImport? import = Plugin.Import;
            yield return import == null ? TempestText.Text("cmd_inactive") : import.Run(request.Verb == CommandVerb.ImportApply);
            yield break;
        }
        if (settings == null || ZNet.instance == null || !TempestModules.ProductActive(out _))
        {
            yield return TempestText.Text("cmd_inactive");
            yield break;
        }
        // Override and override reset depend on the Override module. Every other verb depends on
        // the Events module.
        if (!TempestModules.Active(request.Verb is CommandVerb.Override or CommandVerb.OverrideReset ? Integration.TempestModule.Override : Integration.TempestModule.Events)) { yield return TempestText.Text("cmd_inactive"); yield break; }
        // Decide sees both cheat settings at once, but the switch below still calls TryUseCheat
        // for the setting each verb needs.
        CommandRefusal refusal = CommandRules.Decide(
            request.Verb,
            Facts(),
            settings.Get(TempestSettings.Cheats.WeatherCommands),
            settings.Get(TempestSettings.Cheats.PersonalOverride));

        if (refusal != CommandRefusal.None)
        {
            // Any refusal other than Headless is reported with the cheat-off message.
            yield return TempestText.Text(refusal == CommandRefusal.Headless ? "cmd_headless" : "cmd_cheat_off");
            yield break;
        }
        // Facts() is called again here and reads the session afresh.
        if (CommandRules.Route(request.Verb, Facts()) == CommandRoute.Remote)
        {
            // Only the "sent" notice prints now; TempestRemoteCommands.Tick prints the server's
            // reply once it completes.
            TempestRemoteCommands.Send(request.Verb, request.Now, request.Dry);
            yield return TempestText.Text("cmd_sent");
            yield break;
        }
        switch (request.Verb)
        {
            case CommandVerb.Status:
                TempestEvent? current = TempestWorld.Current;
                // An event whose timeline is in the Idle phase is reported the same way as no
                // event at all.
                PhaseState state = current == null ? PhaseState.Idle : Timeline.At(current, TempestWorld.Now);
                if (current == null || state.Phase == EventPhase.Idle) yield return TempestText.Text("cmd_status_idle");
                else yield return TempestText.Format("cmd_status_event", TempestText.Text(TempestTextKeys.Kind(current)), TempestText.Text(TempestTextKeys.Phase(state.Phase)), TempestTextKeys.Countdown(state.SecondsLeft));
                break;
            case CommandVerb.Blizzard:
            case CommandVerb.Storm:
            case CommandVerb.DenseFog:
            case CommandVerb.AshStorm:
            case CommandVerb.MeteorShower:
                // Kind is nullable, and the cast relies on the parser having set it for these
                // summon verbs.
                EventKind kind = (EventKind)request.Kind!;
                if (!settings.TryUseCheat(TempestSettings.Cheats.WeatherCommands))
                {
                    yield return TempestText.Text("cmd_cheat_off");
                    break;
                }
                // The event shown can differ from the kind requested, so the message uses the out
                // value.
                SchedulerOutcome outcome = TempestWorld.Summon(kind, request.Now, request.Dry, out EventKind shown);
                yield return OutcomeText(outcome, shown);
                break;
            case CommandVerb.Stop:
                if (!settings.TryUseCheat(TempestSettings.Cheats.WeatherCommands))
                {
                    yield return TempestText.Text("cmd_cheat_off");
                    break;
                }
                // The stopped event's dry flag is passed on so the message names the dry variant
                // when that is what ended.
                SchedulerOutcome stopped = TempestWorld.Stop(out EventKind stoppedKind, out bool stoppedDry);
                yield return OutcomeText(stopped, stoppedKind, stoppedDry);
                break;
            case CommandVerb.Override:
                if (!settings.TryUseCheat(TempestSettings.Cheats.PersonalOverride))
                {
                    yield return TempestText.Text("cmd_cheat_off");
                    break;
                }
                // SetPersonal returns false when the environment name is not recognised.
                yield return TempestSky.SetPersonal(request.Environment, request.Freeze)
                    ? TempestText.Format("override_set", request.Environment) : TempestText.Format("override_unknown", request.Environment);
                break;
            // Reset asks no cheat here, so a player can always clear their own sky once the
            // Override module is active.
            case CommandVerb.OverrideReset:
                TempestSky.ResetPersonal();
                yield return TempestText.Text("override_reset");
                break;
        }
    }

    /// <summary>
    /// The dry flag only changes the displayed name. For example, Started with a dry Storm formats
    /// cmd_started with the dry storm's text. Any outcome not listed falls to cmd_nothing.
    /// </summary>
    public static string OutcomeText(SchedulerOutcome outcome, EventKind kind, bool dry = false)
    {
        static string Name(EventKind k, bool dry) => TempestText.Text(TempestTextKeys.Kind(k, dry));
        return outcome switch
        {
            SchedulerOutcome.Started => TempestText.Format("cmd_started", Name(kind, dry)),
            SchedulerOutcome.Stopped => TempestText.Format("cmd_stopped", Name(kind, dry)),
            SchedulerOutcome.Busy => TempestText.Text("cmd_busy"),
            SchedulerOutcome.Refused => TempestText.Format("cmd_no_biome", Name(kind, dry)),
            _ => TempestText.Text("cmd_nothing"),
        };
    }

    /// <summary>
    /// This method assumes ZNet.instance is set, which Execute checks before calling it. A server
    /// counts as a host only when it has a local player and at least one peer, and otherwise as
    /// single player. A client's admin flag comes from the session.
    /// </summary>
    static SessionFacts Facts()
    {
        ZNet net = ZNet.instance;
        if (net.IsServer())
        {
            // A listen server with a local player and no peers counts as SinglePlayer. A dedicated
            // server is classified as dedicated whether or not a player exists.
            SessionKind kind = net.IsDedicated() ? SessionKind.DedicatedServer : Player.m_localPlayer != null && net.GetPeers().Count > 0 ? SessionKind.Host : SessionKind.SinglePlayer;
            // The server side always reports itself as admin.
            return new SessionFacts(kind, ServerKind.Tempest, true);
        }
        return new SessionFacts(SessionKind.RemoteClient, ServerKind.Tempest, ZalraRia.Cyribex.Crucible.Plugin.Session.IsAdmin);
    }
}
