/*
 * These tests pin down the console command path. CommandParser turns words into a verb with now,
 * dry, freeze, kind and environment. CommandRules decides the refusal and whether a verb runs
 * locally or goes to the server. RemoteCommand covers the byte format of requests and replies, the
 * kind a reply shows, whether it waits for a record, and which refusal and text key apply. Each
 * test compares tuples or arrays of results, so one wrong element fails the whole group.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Commands;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using K = ZalraRia.Tempest.Events.EventKind;
using R = ZalraRia.Tempest.Commands.RemoteCommand;
using V = ZalraRia.Tempest.Commands.CommandVerb;
using static Xunit.Assert;

namespace ZalraRia.Tempest.Tests;

public class CoreCommandTests
{
    /// <summary>
    /// Splitting on single spaces leaves empty tokens for runs of spaces and keeps tabs inside a
    /// token. The cases below therefore require the parser to skip blanks and trim tabs.
    /// </summary>
    private static ParsedCommand P(string line) => CommandParser.Parse(line.Split(' '));

    [Fact]
    public void ParseReadsPlainVerbsAndFallsBackToHelp()
    {
        // A null word array and blank words both fall back to Status, and verbs and their flags
        // match in any case, as "\tSTOP\t" and "import APPLY" show.
        Equal(V.Status, CommandParser.Parse(null).Verb);
        Equal(new[] { V.Status, V.Status, V.Stop, V.Import, V.ImportApply },
            new[] { "  ", "status", "\tSTOP\t", "import", "import APPLY" }.Select(l => P(l).Verb));
        // All of these give Help with no kind: an extra word, an unknown verb, a repeated now, dry
        // after lightning or on blizzard, or override with zero or three words or with a second
        // word other than freeze.
        foreach (var line in new[] { "status x", "stop now", "import foo", "import apply x", "xyz", "meteor later", "fog now now",
            "storm now now", "storm dry lightning", "blizzard dry", "override", "override Rain warm", "override a b c" })
        {
            var help = P(line);
            Equal(V.Help, help.Verb);
            Null(help.Kind);
        }
    }

    [Fact]
    public void ParseReadsSummonsWithNowAndDry()
    {
        var lightning = P("lightning");
        // "lightning" alone means a dry Storm of kind LightningStorm. A plain storm instead
        // carries Thunderstorm, as the " storm " case below shows.
        Equal((V.Storm, false, true, K.LightningStorm), (lightning.Verb, lightning.Now, lightning.Dry, lightning.Kind.Value));
        var fog = P("fog NOW");
        Equal((V.DenseFog, true, K.DenseFog), (fog.Verb, fog.Now, fog.Kind.Value));
        Equal(new[] { V.DenseFog, V.AshStorm, V.AshStorm, V.MeteorShower, V.MeteorShower, V.MeteorShower },
            new[] { "densefog", "ash", "ashstorm", "meteor", "meteors", "meteorshower" }.Select(l => P(l).Verb));
        var dryNow = P("storm dry now");
        Equal((V.Storm, true, true), (dryNow.Verb, dryNow.Now, dryNow.Dry));
        var wet = P(" storm ");
        Equal((false, false, K.Thunderstorm), (wet.Now, wet.Dry, wet.Kind.Value));
        var blizzard = P("Blizzard now");
        Equal((V.Blizzard, true, false), (blizzard.Verb, blizzard.Now, blizzard.Dry));

        Equal(V.OverrideReset, P("override RESET").Verb);
        // Because the environment is passed as one argument, its inner space survives. "FREEZE" is
        // matched in any case, and override carries no event kind.
        var over = CommandParser.Parse(new[] { "override", "Rain Winter", "FREEZE" });
        Equal((V.Override, "Rain Winter", true), (over.Verb, over.Environment, over.Freeze));
        False(P("override snow").Freeze);
        Null(over.Kind);
        // Summons is true only for verbs that start an event. Of these three, only MeteorShower
        // does.
        Equal(new[] { false, false, true }, new[] { V.Stop, V.Override, V.MeteorShower }.Select(CommandParser.Summons));
    }

    [Fact]
    public void RulesGateVerbsByCheatAndRouteRemoteRequests()
    {
        var host = new SessionFacts(SessionKind.Host, ServerKind.Tempest, true);
        var dedicated = new SessionFacts(SessionKind.DedicatedServer, ServerKind.Tempest, true);
        var remote = new SessionFacts(SessionKind.RemoteClient, ServerKind.Tempest, true);
        foreach (var verb in new[] { V.Blizzard, V.Storm, V.Stop, V.DenseFog, V.AshStorm, V.MeteorShower })
        {
            // For a summoning verb or Stop, a false third argument refuses a host with CheatOff. A
            // dedicated server is allowed when the third is true even if the fourth is false.
            Equal(CommandRefusal.CheatOff, CommandRules.Decide(verb, host, false, true));
            Equal(CommandRefusal.None, CommandRules.Decide(verb, dedicated, true, false));
            Equal((CommandRoute.Remote, CommandRoute.Local), (CommandRules.Route(verb, remote), CommandRules.Route(verb, host)));
        }
        // Override is refused as Headless on a dedicated server even with both flags true. For a
        // remote client, it depends on the fourth argument rather than the third.
        Equal(CommandRefusal.Headless, CommandRules.Decide(V.Override, dedicated, true, true));
        Equal(CommandRefusal.CheatOff, CommandRules.Decide(V.Override, remote, true, false));
        Equal(CommandRefusal.None, CommandRules.Decide(V.Override, remote, false, true));
        All(new[] { V.Help, V.Status, V.OverrideReset, V.Import, V.ImportApply },
            v => Equal(CommandRefusal.None, CommandRules.Decide(v, dedicated, false, false)));
        // Override, Status and ImportApply run locally even on a remote client, while summons and
        // Stop go to the server.
        All(new[] { V.Override, V.Status, V.ImportApply }, v => Equal(CommandRoute.Local, CommandRules.Route(v, remote)));
    }

    [Fact]
    public void RequestWireFormat()
    {
        // A request is three bytes: a leading 1, the verb's byte, then flags. Decoding {1, 3, 2}
        // below gives Now false and Dry true, so 2 is dry and 1 is now. A Blizzard asked for dry
        // encodes 0, because dry is kept only for Storm.
        Equal(new byte[] { 1, 3, 3 }, R.EncodeRequest(new R.Request(V.Storm, true, true)));
        Equal(new byte[] { 1, 2, 0 }, R.EncodeRequest(new R.Request(V.Blizzard, false, true)));
        Throws<ArgumentException>(() => R.EncodeRequest(new R.Request(V.Override, false)));
        foreach (V verb in Enum.GetValues(typeof(V)))
        {
            Equal(verb == V.Stop || CommandParser.Summons(verb), R.Sendable(verb));
            if (!R.Sendable(verb)) continue;
            var back = R.DecodeRequest(R.EncodeRequest(new R.Request(verb, true, true)));
            // A round trip keeps Now for every sendable verb but Dry only for Storm.
            Equal((verb, true, verb == V.Storm), (back.Verb, back.Now, back.Dry));
        }
        var dry = R.DecodeRequest(new byte[] { 1, 3, 2 });
        Equal((false, true), (dry.Now, dry.Dry));
        // Each of these must fail with FormatException: null, a wrong length, a leading byte other
        // than 1, a flag byte above 3, an unknown verb, a verb that cannot be sent, or dry on a
        // verb other than Storm.
        foreach (var bad in new[]
        {
            null, new byte[] { 1, 3 }, new byte[] { 1, 3, 0, 0 }, new byte[] { 2, 3, 0 }, new byte[] { 1, 3, 4 }, new byte[] { 1, 200, 0 },
            new byte[] { 1, (byte)V.Override, 0 }, new byte[] { 1, (byte)V.Status, 0 }, new byte[] { 1, (byte)V.Blizzard, 2 },
        })
        {
            Throws<FormatException>(() => R.DecodeRequest(bad));
        }
        var dryStorm = new R.Request(V.Storm, false, true);
        // Only a dry request with the second argument true counts as dry-unsupported. A plain
        // storm never does.
        Equal(new[] { true, false, false }, new[]
        {
            R.DryUnsupported(dryStorm, true, R.HandlerFailed), R.DryUnsupported(dryStorm, false, R.HandlerFailed),
R.DryUnsupported(new R.Request(V.Storm, false), true, R.HandlerFailed),
        });
    }

    [Fact]
    public void ReplyDisplayAndRefusalOrder()
    {
        // A reply mirrors a request: a leading 1, the outcome's byte, then the kind's byte.
        // Decoding rejects a wrong length, a leading byte other than 1, or an outcome or kind byte
        // of 6.
        var folded = R.EncodeReply(new R.Reply(SchedulerOutcome.Started, K.LightningStorm));
        Equal(new byte[] { 1, 1, 1 }, folded);
        var reply = R.DecodeReply(new byte[] { 1, (byte)SchedulerOutcome.Refused, (byte)K.MeteorShower });
        Equal((SchedulerOutcome.Refused, K.MeteorShower), (reply.Outcome, reply.Kind));
        foreach (var bad in new[] { null, new byte[] { 1, 1 }, new byte[] { 0, 1, 1 }, new byte[] { 1, 6, 1 }, new byte[] { 1, 1, 6 } })
        {
            Throws<FormatException>(() => R.DecodeReply(bad));
        }

        var started = R.DecodeReply(folded);
        var busy = new R.Reply(SchedulerOutcome.Busy, K.Thunderstorm);
        var storm = new R.Request(V.Storm, false);
        var dry = new R.Request(V.Storm, false, true);
        var stop = new R.Request(V.Stop, false);
        // Each entry pairs a request, a reply and a third argument with the kind shown. A dry
        // storm meeting a busy Blizzard shows Blizzard. A stop that started with no third argument
        // shows Thunderstorm.
        Equal(new[] { K.Blizzard, K.LightningStorm, K.Thunderstorm, K.LightningStorm, K.LightningStorm, K.Thunderstorm, K.Thunderstorm }, new[]
        {
            R.Shown(dry, new R.Reply(SchedulerOutcome.Busy, K.Blizzard), K.LightningStorm), R.Shown(stop, started, K.LightningStorm),
            R.Shown(stop, started, null), R.Shown(dry, busy, null), R.Shown(storm, started, K.LightningStorm),
            R.Shown(storm, started, K.Thunderstorm), R.Shown(storm, busy, K.LightningStorm),
        });
        // Only a plain storm that started waits for a record. A dry storm, a busy reply and a stop
        // do not.
        Equal(new[] { true, false, false, false }, new[]
            { R.AwaitsRecord(storm, started), R.AwaitsRecord(dry, started), R.AwaitsRecord(storm, busy), R.AwaitsRecord(stop, started) });
        // Refusal checks its four flags in order and returns the key for the first false one. All
        // four true means no refusal, which gives null.
        Equal(new[] { R.Inactive, R.CheatOff, R.NotAdmin, R.MischiefDenied, null }, new[]
        {
            R.Refusal(false, false, false, false), R.Refusal(true, false, false, false), R.Refusal(true, true, false, false),
            R.Refusal(true, true, true, false), R.Refusal(true, true, true, true),
        });
        // HandlerFailed and null both map to cmd_remote_failed. Each other refusal maps to its own
        // cmd_ key.
        Equal(new[] { "cmd_inactive", "cmd_cheat_off", "cmd_not_admin", "cmd_mischief_denied", "cmd_remote_failed", "cmd_remote_failed" },
            new[] { R.Inactive, R.CheatOff, R.NotAdmin, R.MischiefDenied, R.HandlerFailed, null }.Select(R.TextKey));
    }
}
