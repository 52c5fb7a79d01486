/*
 * Drives one shared weather event from a once-per-second tick: every machine reads the event
 * record and two side records from guarded world settings, and only the server runs the scheduler
 * and writes changes back. Tick clears all cached state when a prerequisite is missing or the
 * world UID changes, then reads, schedules on the authority, and finally updates local notices.
 * Summon and Stop run on the authority outside the tick with the same read-then-write pattern.
 * Initialize must register the three bindings before anything can be published, and Shutdown
 * disposes them. Notices compares the current serial and phase with the last seen pair, so each
 * change is announced once for the local player.
 */
using System;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Localization;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// The single owner of the weather event. Authority is evaluated from ZNet live every call,
    /// never cached at load.
    /// </summary>
    public static class TempestWorld
    {
        private const float TickSeconds = 1f;
        private const double DefaultDayLength = 1800.0;

        private static ScheduleState state = ScheduleState.Empty;
        /// <summary>
        /// Starts at TickSeconds so the first Tick call does its work at once instead of waiting a
        /// full second.
        /// </summary>
        private static float sinceTick = TickSeconds;
        /// <summary>
        /// The last record, dry mark and extended text applied to state; Read skips decoding while
        /// all three match, and Write sets them only after the main record is accepted.
        /// </summary>
        private static string lastText;
        private static string lastMark;
        private static string lastExtended;
        /// <summary>
        /// The serial and phase seen by the last Notices pass; a change in either one triggers
        /// notice handling.
        /// </summary>
        private static int seenSerial;
        private static EventPhase seenPhase = EventPhase.Idle;
        /// <summary>
        /// Stays true for the rest of an event once the local player was affected, so its end can
        /// still be reported after the player leaves.
        /// </summary>
        private static bool seenAffected;
        /// <summary>
        /// UID of the world the cached state belongs to; Clear sets it to 0, which the next Tick
        /// then replaces.
        /// </summary>
        private static long world;
        private static CyribexLog log;
        private static ConfigEntry<string> fallback;
        private static WorldSettingBinding binding;
        private static ConfigEntry<string> dryFallback;
        private static WorldSettingBinding dryBinding;
        private static ConfigEntry<string> extendedFallback;
        private static WorldSettingBinding extendedBinding;

        /// <summary>
        /// Starts as the first kind's text key so an end notice always has a kind to name, even
        /// before any event was seen; it is only shown after an event was seen.
        /// </summary>
        private static string LastKind { get; set; } = TempestTextKeys.Kind(default(EventKind));

        public static ScheduleState State { get { return state; } }
        public static TempestEvent Current { get { return state.Current; } }

        public static double Now
        {
            // Reads 0 while no network instance exists, which is also the time used by Summon and
            // Stop in that case.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        public static double DayLength
        {
            get
            {
                // Falls back to 1800 seconds when the environment manager is missing or reports a
                // length of zero or less.
                return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
                    ? EnvMan.instance.m_dayLengthSec
                    : DefaultDayLength;
            }
        }

        public static bool IsAuthority { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        public static WeatherBiome LocalBiome
        {
            // Without a local player this is an empty mask; otherwise only bits known to BiomeSets
            // survive.
            get { return Player.m_localPlayer != null ? Mask((int)Player.m_localPlayer.GetCurrentBiome()) : 0; }
        }

        public static VanillaEventArea? VanillaArea
        {
            get
            {
                var re = RandEventSystem.instance;
                var ev = re != null ? re.GetCurrentRandomEvent() : null;
                // Null when there is no random event system or no current event; the area uses the
                // event's x and z and its range.
                return ev != null ? new VanillaEventArea(ev.m_pos.x, ev.m_pos.z, ev.m_eventRange) : null;
            }
        }

        public static bool InVanillaEvent(Vector3 at)
        {
            return VanillaEvents.Inside(VanillaArea, at.x, at.y, at.z);
        }

        public static bool LocalInVanillaEvent
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null) return false;
                var re = RandEventSystem.instance;
                var position = player.transform.position;
                // Both whether an event is active and the current event's area go to Covers, so
                // the two are judged together.
                return VanillaEvents.Covers(re != null && re.GetActiveEvent() != null, VanillaArea, position.x, position.y, position.z);
            }
        }

        // ---- lifecycle ------------------------------------------------------------------

        public static void Initialize(CyribexLog logger, ConfigFile config)
        {
            log = logger;
            // The hidden config entry serves as the required fallback of the world key and is
            // owned by the server.
            fallback = CyribexConfig.BindHidden(config, "World", "Event Record", string.Empty,
                "Managed by Tempest: required fallback of the guarded world key mw.tempest.event; "
                + "the shared event lives in the world.",
                owner: ConfigScope.ServerAuthoritative);
            // Each binding gets the matching Canonical function, so texts are compared in one
            // normalized form on read and write.
            binding = CyribexWorldSettings.Register("com.cyribex.tempest", "mw.tempest.event", fallback,
                EventRecord.Canonical);
            dryFallback = CyribexConfig.BindHidden(config, "World", "Lightning Storm Mark", string.Empty,
                "Managed by Tempest: required fallback of the guarded world key mw.tempest.lightningstorm; "
                + "the lightning storm flag lives in the world.",
                owner: ConfigScope.ServerAuthoritative);
            dryBinding = CyribexWorldSettings.Register("com.cyribex.tempest", "mw.tempest.lightningstorm", dryFallback,
                DryMark.Canonical);
            extendedFallback = CyribexConfig.BindHidden(config, "World", "Extended Event Record", string.Empty,
                "Managed by Tempest: required fallback of the guarded world key mw.tempest.extended; "
                + "Dense Fog, Ash Storm and Meteor Shower live in the world.",
                owner: ConfigScope.ServerAuthoritative);
            extendedBinding = CyribexWorldSettings.Register("com.cyribex.tempest", "mw.tempest.extended", extendedFallback,
                ExtendedRecord.Canonical);
        }

        /// <summary>
        /// Runs once per second. The authority evaluates the scheduler and publishes any change;
        /// every machine reads the confirmed world value.
        /// </summary>
        public static void Tick(float deltaTime)
        {
            // The counter is reset to zero, not reduced, so leftover time is dropped: deltas of
            // 0.6 and 0.6 run one tick and discard 0.2.
            sinceTick += deltaTime;
            if (sinceTick < TickSeconds)
            {
                return;
            }
            sinceTick = 0f;

            var settings = Plugin.Settings;
            // Any missing prerequisite or a disabled Events module wipes the cache, so a later
            // start decodes and publishes from scratch.
            if (settings == null || ZNet.instance == null || ZNet.World == null || ZoneSystem.instance == null
                || !TempestModules.Active(TempestModule.Events))
            {
                Clear();
                return;
            }

            // A different world means the cached record belongs elsewhere, so it is cleared before
            // reading.
            if (ZNet.instance.GetWorldUID() != world)
            {
                Clear();
                world = ZNet.instance.GetWorldUID();
            }

            // Reading first gives the scheduler the confirmed world value rather than a stale
            // local copy.
            Read();

            if (IsAuthority)
            {
                var result = Scheduler.Tick(state, settings.Rules(), ZNet.instance.GetWorldUID(), Now, DayLength,
                    Occupied(), Raided());
                // Called every tick; Write itself returns early when the state is unchanged and
                // already published.
                Write(result.State);
                if (result.Outcome == SchedulerOutcome.Started)
                {
                    log?.Info("Weather event started: " + result.State.Current);
                }
                else if (result.Outcome == SchedulerOutcome.Finished || result.Outcome == SchedulerOutcome.Stopped)
                {
                    log?.Info("Weather event ended (" + result.Outcome + ").");
                }
            }

            // Runs on every machine, the authority included, after any state change this tick.
            Notices(settings);
        }

        /// <summary>Summon a named event.</summary>
        public static SchedulerOutcome Summon(EventKind kind, bool skipWarning, bool dry = false)
        {
            // Convenience overload that discards which kind actually began.
            EventKind started;
            return Summon(kind, skipWarning, dry, out started);
        }

        /// <param name="started">What actually began.</param>
        public static SchedulerOutcome Summon(EventKind kind, bool skipWarning, bool dry, out EventKind started)
        {
            // Preset so callers still get the requested kind when the call returns early.
            started = kind;
            var settings = Plugin.Settings;
            if (settings == null || !IsAuthority || ZoneSystem.instance == null)
            {
                return SchedulerOutcome.None;
            }
            Read();
            // Folds the 64-bit tick count into 32 bits by XOR of its low and high halves: ticks
            // 0x0000000100000002 give 2 ^ 1 = 3.
            int serial = unchecked((int)DateTime.UtcNow.Ticks ^ (int)(DateTime.UtcNow.Ticks >> 32));
            var result = Scheduler.Summon(state, settings.Rules(), kind, Now, skipWarning, serial, DayLength,
                dry ? true : null);
            // The kind reported back comes from the scheduler's result and may differ from the one
            // asked for.
            started = Scheduler.SummonedKind(result, kind);
            // Only a start is written; any other outcome leaves the world records untouched.
            if (result.Outcome == SchedulerOutcome.Started)
            {
                Write(result.State);
                log?.Info("Weather event summoned: " + result.State.Current);
            }
            return result.Outcome;
        }

        /// <summary>Stop the event being run by the shared schedule, reporting what it was for a farewell.</summary>
        public static SchedulerOutcome Stop(out EventKind kind, out bool dry)
        {
            kind = default;
            dry = false;
            if (Plugin.Settings == null || !IsAuthority || ZoneSystem.instance == null)
            {
                return SchedulerOutcome.None;
            }
            Read();
            // Captured from the freshly read state before stopping, so the caller can name the
            // event in a farewell.
            if (state.Current != null)
            {
                kind = state.Current.Kind;
                dry = state.Current.Dry;
            }
            var result = Scheduler.Stop(state, Now);
            if (result.Outcome == SchedulerOutcome.Stopped)
            {
                Write(result.State);
                log?.Info("Weather event stopped by command.");
            }
            return result.Outcome;
        }

        public static void Shutdown()
        {
            // Clearing first resets the cached state; the bindings and their fallbacks are then
            // released so Initialize can register them again.
            Clear();
            if (binding != null) binding.Dispose();
            binding = null;
            fallback = null;
            if (dryBinding != null) dryBinding.Dispose();
            dryBinding = null;
            dryFallback = null;
            if (extendedBinding != null) extendedBinding.Dispose();
            extendedBinding = null;
            extendedFallback = null;
            // Resets the one-time Cairn warning so a later session may warn again.
            CairnWeather.Shutdown();
            log = null;
        }

        /// <summary>
        /// Setting lastText to null makes the next Read decode again and the next Write publish
        /// even an unchanged state; bindings and LastKind are kept.
        /// </summary>
        private static void Clear()
        {
            state = ScheduleState.Empty;
            lastText = null;
            lastMark = null;
            lastExtended = null;
            seenSerial = 0;
            seenPhase = EventPhase.Idle;
            seenAffected = false;
            world = 0L;
        }

        // ---- world record ---------------------------------------------------------------

        private static void Read()
        {
            // The legacy key tempest.event is still read, and RecordMigration.Choose picks between
            // it and the guarded key's text.
            var value = ZoneSystem.instance.GetGlobalKey("tempest.event", out var legacy) ? legacy : null;
            var choice = RecordMigration.Choose(binding != null ? binding.WorldText : null, value);
            // With no record at all, clients empty their state; the authority keeps its in-memory
            // state for its next Write to publish.
            if (choice.Text == null)
            {
                if (!IsAuthority)
                {
                    state = ScheduleState.Empty;
                    lastText = null;
                    lastMark = null;
                    lastExtended = null;
                }
                return;
            }
            // Only the authority copies a migrated record into the new key, and it logs only when
            // the write changed something.
            if (choice.Migrate && IsAuthority && binding != null
                && binding.Set(choice.Text).Status != WorldSettingWriteStatus.Unchanged)
            {
                log?.Info("Weather event record moved from tempest.event to mw.tempest.event"
                    + " (the old key is left as it was).");
            }
            // Side records are normalized with the same Canonical functions registered for their
            // bindings.
            var mark = DryMark.Canonical(dryBinding != null ? dryBinding.WorldText : null);
            var extended = ExtendedRecord.Canonical(extendedBinding != null ? extendedBinding.WorldText : null);
            // Nothing changed in any of the three texts since the last decode.
            if (choice.Text == lastText && mark == lastMark && extended == lastExtended)
            {
                return;
            }
            // A missing extended text counts as "0", matching Write, which skips publishing "0"
            // when the world holds no value.
            if (IsAuthority && choice.Text == lastText && (mark != DryMark.Encode(state.Current)
                || (extended ?? "0") != ExtendedRecord.Encode(state.Current)))
            {
                // our own write still settling (dry mark or dense fog): keep the record we own
                return;
            }
            // The cache moves forward before decoding, so a text that fails to decode is not
            // retried until it changes.
            lastText = choice.Text;
            lastMark = mark;
            lastExtended = extended;

            ScheduleState parsed;
            // An undecodable record yields an empty state; otherwise the dry mark and then the
            // extended record are layered onto the parsed state.
            state = EventRecord.TryDecode(choice.Text, out parsed)
                ? ExtendedRecord.Apply(DryMark.Apply(parsed, mark), extended)
                : ScheduleState.Empty;
        }

        private static void Write(ScheduleState next)
        {
            // Equal state is skipped only once something was published; after Clear, lastText is
            // null and the write goes through.
            if (next.Equals(state) && lastText != null)
            {
                return;
            }
            // Without the main binding nothing is written and state stays as it was.
            if (binding == null)
            {
                return;
            }
            // dry mark first; a failed mark does not stop the record from being published.
            var mark = DryMark.Encode(next.Current);
            // Skipped when the world already holds this mark, or when the mark is "0" and the
            // world has no value, which counts as "0".
            if (dryBinding != null && DryMark.Canonical(dryBinding.WorldText) != mark
                && !(mark == "0" && dryBinding.WorldText == null))
            {
                // A failed side write is only logged; the main record is still published below.
                var dryResult = dryBinding.Set(mark);
                if (dryResult.Status != WorldSettingWriteStatus.Queued
                    && dryResult.Status != WorldSettingWriteStatus.Applied)
                {
                    log?.Warning("Lightning storm mark not written: " + dryResult.Status + ".");
                }
            }
            var extended = ExtendedRecord.Encode(next.Current);
            if (extendedBinding != null && ExtendedRecord.Canonical(extendedBinding.WorldText) != extended
                && !(extended == "0" && extendedBinding.WorldText == null))
            {
                var extResult = extendedBinding.Set(extended);
                if (extResult.Status != WorldSettingWriteStatus.Queued
                    && extResult.Status != WorldSettingWriteStatus.Applied)
                {
                    log?.Warning("Extended weather event not written: " + extResult.Status + ".");
                }
            }
            // The main record is encoded from the whole state, while the dry and extended parts go
            // to their own keys above.
            var text = EventRecord.Encode(next);
            var result = binding.Set(text);
            // State and cached texts move forward only when the main record is queued, applied or
            // already holds this text (an extended kind changes only its side record); a failed
            // write leaves the old state so the next tick retries.
            if (result.Status != WorldSettingWriteStatus.Queued && result.Status != WorldSettingWriteStatus.Applied
                && result.Status != WorldSettingWriteStatus.Unchanged)
            {
                log?.Warning("Weather event record not written: " + result.Status + ".");
                return;
            }
            state = next;
            lastText = text;
            lastMark = mark;
            lastExtended = extended;
        }

        // ---- occupied and raided sets ----------------------------------------------------

        /// <summary>Union over every connected player, the host's own included.</summary>
        private static WeatherBiome Occupied()
        {
            // Starts from the host's own biome, then adds each ready peer's biome at its reference
            // position.
            var biome = LocalBiome;
            var generator = WorldGenerator.instance;
            if (generator != null)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && peer.IsReady())
                    {
                        // Masks are combined with OR, so two players in different biomes set both
                        // flags.
                        biome |= Mask((int)generator.GetBiome(peer.m_refPos));
                    }
                }
            }
            return biome;
        }

        private static WeatherBiome Raided()
        {
            // The host's biome counts only if the host is inside the raid; peers are checked only
            // when a raid area exists.
            var biome = LocalInVanillaEvent ? LocalBiome : WeatherBiome.None;
            var generator = WorldGenerator.instance;
            var area = VanillaArea;
            if (generator != null && area.HasValue)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && peer.IsReady() && VanillaEvents.Inside(area, peer.m_refPos.x, peer.m_refPos.y,
                        peer.m_refPos.z))
                    {
                        biome |= Mask((int)generator.GetBiome(peer.m_refPos));
                    }
                }
            }
            return biome;
        }

        private static WeatherBiome Mask(int biome)
        {
            // The game's biome number is cast bit for bit, then any bit not in a BiomeSets entry
            // is cleared.
            var value = (WeatherBiome)biome;
            var all = WeatherBiome.None;
            // The union of all known sets is rebuilt on each call; a value with only unknown bits
            // yields None.
            foreach (var flag in BiomeSets.All)
            {
                all |= flag;
            }
            return value & all;
        }

        // ---- notices --------------------------------------------------------------------

        private static void Notices(TempestConfig settings)
        {
            // Without UI or a local player the seen values are not updated either, so changes are
            // handled once a player exists.
            if (!Plugin.AllowsUi || Player.m_localPlayer == null)
            {
                return;
            }

            var current = state.Current;
            var time = Now;
            // The phase comes from the event's timeline at the current time, and is Idle when
            // there is no event.
            var phase = current == null ? EventPhase.Idle : Timeline.At(current, time).Phase;
            var serial = current != null ? current.Serial : 0;
            var insideRaid = LocalInVanillaEvent;
            // Being inside a vanilla raid counts as not affected, even in an affected biome.
            var affected = current != null && phase != EventPhase.Idle && !insideRaid
                && current.Affects(LocalBiome);

            // The same serial and phase only accumulate the affected flag; no notice is shown.
            if (serial == seenSerial && phase == seenPhase)
            {
                seenAffected = seenAffected || affected;
                return;
            }

            var wasAffected = seenAffected;
            // An end is reported only for an event the player was affected by, and only when the
            // serial changes or the phase drops to Idle.
            var ended = seenSerial != 0 && seenPhase != EventPhase.Idle
                && (serial != seenSerial || phase == EventPhase.Idle) && wasAffected ? LastKind : null;

            // Seen values update before the early returns below, so a notice suppressed by a raid
            // or a setting is not shown late. Within one event, being affected still sticks.
            seenAffected = affected || (wasAffected && serial == seenSerial);
            seenSerial = serial;
            seenPhase = phase;
            if (current != null)
            {
                LastKind = TempestTextKeys.Kind(current);
            }

            // Inside a raid, or with warning messages turned off, the change is recorded but
            // nothing is shown.
            if (insideRaid || !settings.Get(TempestSettings.Notices.WarningMessage))
            {
                return;
            }
            // With no end to report, a notice needs an affected player and a phase other than
            // Clearing.
            if (ended == null && !(affected && current != null && phase != EventPhase.Clearing))
            {
                return;
            }
            // When CenterNotice.Show returns false, given whether Cairn displays the weather,
            // Tempest shows nothing here.
            if (!CenterNotice.Show(true, CairnWeather.DisplaysWeather(log)))
            {
                return;
            }

            // The end message needs an Idle phase: if a new serial arrives in Warning while the
            // old one was affected, ended is set but the new warning is shown instead.
            if (ended != null && phase == EventPhase.Idle)
            {
                TempestText.Centre(TempestText.Format("event_ended", TempestText.Text(ended)), log);
            }
            else if (affected && current != null)
            {
                var kind = TempestText.Text(TempestTextKeys.Kind(current));
                if (phase == EventPhase.Warning)
                {
                    // The warning names the kind and a countdown built from the seconds left until
                    // the event turns active.
                    TempestText.Centre(TempestText.Format("warning_started", kind,
                        TempestTextKeys.Countdown(Timeline.At(current, time).SecondsUntilActive)), log);
                }
                else if (phase == EventPhase.Active)
                {
                    TempestText.Centre(TempestText.Format("event_started", kind), log);
                }
            }
        }
    }
}
