/*
 * Forwards weather commands to the authoritative side and handles them there through a registered
 * Crucible operation. Send starts an async invoke and stores it in a static pending list. Tick
 * polls that list, and it must be called repeatedly for replies to reach the console. It may hold
 * a successful summon reply for a few seconds until the replicated event record appears. Apply
 * runs on the receiving side, checks authority, cheats, admin and mischief policy, then summons or
 * stops. Initialize must precede incoming requests, and Shutdown disposes the registration and
 * drops unfinished requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Commands;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime;

public static class TempestRemoteCommands
{
    /// <summary>
    /// This is the registration handle, and disposing it in Shutdown unregisters Apply.
    /// </summary>
    static IDisposable? operation;
    // Replication may lag an awaited reply, so a local console print waits briefly for the
    // record it names. No record by then means the reply names the kind.
    const float RecordWait = 3f;
    static CyribexLog? log;

    /// <summary>
    /// One in-flight request. SentSerial snapshots the current event's serial at send time.
    /// WaitUntil stays at -1 until a record wait starts.
    /// </summary>
    sealed class Pending
    {
        public Task<OperationResult<RemoteCommand.Reply>>? Task;
        public RemoteCommand.Request Request;
        public int? SentSerial;
        public float WaitUntil = -1f;
    }
    static readonly List<Pending> pending = [];

    /// <summary>
    /// The operation id registered here must match the id Send passes to InvokeAsync.
    /// </summary>
    public static void Initialize(ProductRegistration registration, CyribexLog logger)
    {
        log = logger;
        operation = ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register(
            registration, new OperationDescriptor("cyribex.tempest.weather_command", RemoteCommand.OperationVersion),
            new Codec(), Apply);
    }

    public static void Send(CommandVerb verb, bool now, bool dry = false) => Send(new RemoteCommand.Request(verb, now, dry));

    /// <summary>
    /// The task is not awaited; Tick polls it each time it runs.
    /// </summary>
    static void Send(RemoteCommand.Request request)
    {
        pending.Add(new Pending
        {
            Task = ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<RemoteCommand.Request, RemoteCommand.Reply>("cyribex.tempest.weather_command", request, CancellationToken.None),
            Request = request,
            SentSerial = TempestWorld.Current?.Serial,
        });
    }

    public static void Tick()
    {
        // The loop walks over a copy because entries are removed, re-added, and new ones can be
        // appended by Send.
        foreach (Pending entry in pending.ToArray())
        {
            Task<OperationResult<RemoteCommand.Reply>>? task = entry.Task;
            if (task == null || !task.IsCompleted) continue;
            // The entry is removed first; an entry still waiting for its record is appended again
            // and rechecked on a later Tick.
            pending.Remove(entry);
            string line;
            // Any task that did not run to completion, whether faulted or canceled, prints the
            // same failure line.
            if (task.Status != TaskStatus.RanToCompletion)
            {
                line = TempestText.Format("cmd_remote_failed", "Faulted");
            }
            else
            {
                OperationResult<RemoteCommand.Reply> result = task.Result;
                // The server does not support a dry summon: resend it without and say so.
                if (RemoteCommand.DryUnsupported(entry.Request, result.State == OperationState.Rejected, result.Code))
                {
                    global::Console.instance?.Print(TempestText.Text("cmd_dry_unsupported"));
                    // The retry goes through Send, so it gets a fresh Pending entry with its own
                    // serial snapshot.
                    Send(new RemoteCommand.Request(entry.Request.Verb, entry.Request.Now));
                    continue;
                }
                EventKind? shown = TempestWorld.Current?.Kind;
                if (result.State == OperationState.Succeeded && RemoteCommand.AwaitsRecord(entry.Request, result.Reply))
                {
                    // Sight of the very record this summon raised resolves the wait early; the
                    // record the summon replaced, or none at all, means the word is its own.
                    bool named = TempestWorld.Current is { } current && current.Serial != entry.SentSerial;
                    if (!named)
                    {
                        // The window opens on the first unnamed check and uses unscaled time, so a
                        // changed time scale does not stretch it.
                        if (entry.WaitUntil < 0f) entry.WaitUntil = Time.unscaledTime + RecordWait;
                        if (Time.unscaledTime < entry.WaitUntil) { pending.Add(entry); continue; }
                    }
                    // After the wait times out, shown is null and RemoteCommand.Shown decides
                    // which kind the message names.
                    shown = named ? TempestWorld.Current!.Kind : null;
                }
                // A success uses the shared OutcomeText. A failure code maps to a text key, and
                // only the generic failure key gets the code inserted.
                line = result.State == OperationState.Succeeded
                    ? TempestCommand.OutcomeText(result.Reply.Outcome, RemoteCommand.Shown(entry.Request, result.Reply, shown))
                    : RemoteCommand.TextKey(result.Code) == "cmd_remote_failed"
                        ? TempestText.Format("cmd_remote_failed", result.Code)
                        : TempestText.Text(RemoteCommand.TextKey(result.Code));
            }
            global::Console.instance?.Print(line);
        }
    }

    public static void Shutdown()
    {
        operation?.Dispose();
        operation = null;
        pending.Clear();
        log = null;
    }

    /// <summary>
    /// Runs on the receiving side. A request is refused unless the Events module is active there
    /// with authority, the cheat setting is on, and the sender's admin state and mischief policy
    /// allow it. Refusals are logged with the sender id.
    /// </summary>
    static OperationExecution<RemoteCommand.Reply> Apply(AuthorityContext context, RemoteCommand.Request request)
    {
        TempestConfig? settings = Plugin.Settings;
        bool active = settings != null && TempestWorld.IsAuthority && TempestModules.Active(Integration.TempestModule.Events);
        // The cheat entry's value is read directly through a cast to ConfigEntry<bool>, without
        // calling TryUseCheat.
        bool cheatsOn = settings != null && ((ConfigEntry<bool>)settings.Entry(TempestSettings.Cheats.WeatherCommands)).Value;
        // A local sender is decided by the session's policy, a remote one by its peer's.
        bool allowed = context.IsLocal
            ? CyribexMischief.Decide("com.cyribex.tempest", MischiefCategory.WeatherControl).Allowed
            : CyribexMischief.DecideForPeer(PeerRpc(context.SenderId), MischiefCategory.WeatherControl).Allowed;
        string? refusal = RemoteCommand.Refusal(active, cheatsOn, context.IsAdmin, allowed);
        if (refusal != null)
        {
            log?.Info($"Weather command from {context.SenderId} refused: {refusal}.");
            return OperationExecution<RemoteCommand.Reply>.Rejected(refusal);
        }
        // MarkDecisionMade is reached only after every refusal check has passed.
        context.MarkDecisionMade();
        if (request.Verb == CommandVerb.Stop)
        {
            // The dry flag from Stop is discarded, and the reply carries only the outcome and
            // kind.
            SchedulerOutcome stopped = TempestWorld.Stop(out EventKind stoppedKind, out _);
            return OperationExecution<RemoteCommand.Reply>.Success(
                new RemoteCommand.Reply(stopped, stoppedKind));
        }
        // The cast relies on KindOf returning a kind for every non-Stop verb that reaches here.
        EventKind kind = (EventKind)CommandParser.KindOf(request.Verb, request.Dry)!;
        log?.Info($"Weather command from {context.SenderId}: {request.Verb}{(request.Now ? " now" : "")}{(request.Dry ? " lightning" : "")}.");
        SchedulerOutcome outcome = TempestWorld.Summon(kind, request.Now, request.Dry, out EventKind shown);
        return OperationExecution<RemoteCommand.Reply>.Success(
            new RemoteCommand.Reply(outcome, shown));
    }

    /// <summary>
    /// The sender id is parsed as a signed invariant-culture long. The method returns null when
    /// there is no network instance, the parse fails, or no peer has that uid.
    /// </summary>
    static ZRpc? PeerRpc(string senderId)
    {
        if (ZNet.instance == null || !long.TryParse(senderId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long uid))
        {
            return null;
        }
        return ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.m_uid == uid)?.m_rpc;
    }

    /// <summary>
    /// The codec delegates to RemoteCommand's encoders, so sender and receiver share one byte
    /// format.
    /// </summary>
    sealed class Codec : IOperationCodec<RemoteCommand.Request, RemoteCommand.Reply>
    {
        public byte[] EncodeRequest(RemoteCommand.Request request) => RemoteCommand.EncodeRequest(request);
        public RemoteCommand.Request DecodeRequest(byte[] bytes) => RemoteCommand.DecodeRequest(bytes);
        public byte[] EncodeReply(RemoteCommand.Reply reply) => RemoteCommand.EncodeReply(reply);
        public RemoteCommand.Reply DecodeReply(byte[] bytes) => RemoteCommand.DecodeReply(bytes);
    }
}
