/*
 * Plans weather strikes on the authority and plays them out on each client. Every Tick registers
 * the strike RPC once per routed-RPC instance; on the authority it then plans orders for the local
 * player and for each ready peer, sending each encoded order only to that recipient. The recipient
 * checks the sender and the event, flashes a telegraph and queues the order, and Execute spawns
 * the game's lightning blast once its delay has passed. Static lists serve as reusable scratch
 * buffers, and a per-prefab cache holds protection radii. Harmony patches restyle networked copies
 * as meteor impacts and filter what each blast may hit.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Weather;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    public static class TempestStrikes
    {
        public const string Rpc = "Tempest_Strike";
        public const string StrikePrefab = "lightningAOE";
        public const string TelegraphPrefab = "fx_Lightning";
        public const string MeteorKey = "Tempest_Meteor";
        /// <summary>
        /// CreateObjectPatch compares spawned ZDOs against this hash to find strike objects.
        /// </summary>
        static readonly int StrikeHash = StringExtensionMethods.GetStableHashCode(StrikePrefab);
        /// <summary>
        /// The lookup result is kept even when it is null, and lookedForImpact stops repeated
        /// searches until Shutdown clears both.
        /// </summary>
        static GameObject meteorImpact;
        static bool lookedForImpact;
        /// <summary>
        /// Tried in order; the first prefab that exists is used.
        /// </summary>
        static readonly string[] MeteorImpacts = {
            "fx_goblinking_meteor_hit",
            "fx_fader_meteor_hit"
        };
        /// <summary>
        /// Every accepted order id must pass Admit before it is queued; Reset clears it.
        /// </summary>
        static readonly StrikeLedger Ledger = new StrikeLedger(256);
        /// <summary>
        /// Due times are local Time.time values, and positions already carry ground height.
        /// </summary>
        static readonly List<(float due, Vector3 at, StrikeOrder order)> Pending = new List<(float due, Vector3 at, StrikeOrder order)>();
        /// <summary>
        /// These three lists are scratch space for Spared and are cleared at the start of each
        /// call.
        /// </summary>
        static readonly List<ZDO> Nearby = new List<ZDO>();
        static readonly List<SparedArea> Areas = new List<SparedArea>();
        static readonly List<PiecePoint> Pieces = new List<PiecePoint>();
        /// <summary>
        /// Keyed by prefab hash: ward radius, largest player-base area radius, and whether the
        /// prefab is a Piece. Info fills it lazily, and only Shutdown clears it.
        /// </summary>
        static readonly Dictionary<int, (float guard, float safe, bool piece)> PrefabInfo = new Dictionary<int, (float guard, float safe, bool piece)>();
        const double PlanSeconds = 1.0;
        const double MaximumCatchUp = 5.0;
        /// <summary>
        /// A negative value means no window has been planned yet; the next Plan call sets it to now
        /// and plans nothing.
        /// </summary>
        static double planned = -1.0;
        /// <summary>
        /// A different routed-RPC instance means a new session, so the handler is registered again
        /// and the queued state is reset.
        /// </summary>
        static ZRoutedRpc registeredOn;
        static int plannedSerial;
        static bool warnedPrefab;
        static CyribexLog log;

        /// <summary>
        /// The same logger also goes to the hazard and fire helpers.
        /// </summary>
        public static void Initialize(CyribexLog logger)
        {
            log = logger;
            TempestHazards.Initialize(logger);
            TempestFires.Initialize(logger);
        }

        /// <summary>
        /// Planning runs only on the authority, but every machine runs Execute for the orders it
        /// has received.
        /// </summary>
        public static void Tick()
        {
            // With no network session there is nothing to plan or play, so all queued state is
            // dropped.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                Reset();
                return;
            }
            if (registeredOn != ZRoutedRpc.instance)
            {
                ZRoutedRpc.instance.Register<string>(Rpc, OnStrike);
                registeredOn = ZRoutedRpc.instance;
                Reset();
            }

            TempestEffects.Tick();
            if (TempestWorld.IsAuthority) Plan();
            Execute();
            TempestHazards.Tick();
        }

        /// <summary>
        /// Unlike Reset, this also forgets the prefab cache, the meteor lookup and the
        /// registration, so the next session starts fresh.
        /// </summary>
        public static void Shutdown()
        {
            Reset();
            TempestHazards.Shutdown();
            TempestFires.Shutdown();
            PrefabInfo.Clear();
            meteorImpact = null;
            lookedForImpact = false;
            registeredOn = null;
            log = null;
        }

        static void Reset()
        {
            TempestEffects.Clear();
            TempestHazards.Reset();
            Pending.Clear();
            Ledger.Clear();
            planned = -1.0;
            plannedSerial = 0;
        }

        /// <summary>
        /// Plans in windows of at least one second. With planned=100 and now=100.6 it returns; at
        /// now=101.2 it plans from 100 to 101.2. After a stall to now=112, from becomes max(100,
        /// 107)=107, so only the last five seconds are planned.
        /// </summary>
        static void Plan()
        {
            TempestConfig settings = Plugin.Settings;
            TempestEvent current = TempestWorld.Current;
            double now = TempestWorld.Now;
            if (settings == null || current == null || !EventKinds.Strikes(current.Kind) ||
                !TempestModules.Active(TempestModule.Events) || ZDOMan.instance == null)
            {
                // Keeping planned at now while no strike event runs means that no backlog builds
                // up.
                planned = now;
                return;
            }
            // A new event starts planning from now; missed time is only caught
            // up to a few seconds.
            if (plannedSerial != current.Serial || planned < 0.0)
            {
                plannedSerial = current.Serial;
                planned = now;
                return;
            }
            if (now - planned < PlanSeconds) return;
            double from = Math.Max(planned, now - MaximumCatchUp);
            planned = now;

            EffectSettings s = TempestSettings.Effects;
            int rate = StrikePlanner.Rate(current, settings.Get(s.StrikesPerMinute),
                settings.Get(s.LightningStrikeMultiplier));
            // A zero rate still uses up the window, which was already advanced above.
            if (rate <= 0) return;

            float damage = settings.Get(s.StrikeDamage);
            float clearance = settings.Get(s.BaseClearance);
            StrikeEffects effects = StrikeTargets.Effects(settings.Get(s.StrikeHurtsPlayers),
                settings.Get(s.StrikeStartsFires), settings.Get(s.StrikeHitsTrees));
            // The closure captures the clearance, so every recipient in this window is checked
            // against the same value.
            Func<float, float, bool> spared = (x, z) => Spared(x, z, clearance);

            // A listen host plans for its own player under its own RPC id; a dedicated server has
            // no local player.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                Send(current, ZRoutedRpc.instance.m_id, Player.m_localPlayer.transform.position, rate, damage,
                    effects, from, now, spared);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_uid == 0L) continue;
                Send(current, peer.m_uid, peer.m_refPos, rate, damage, effects, from, now, spared);
            }
        }

        /// <summary>
        /// Biome and vanilla-event checks use the recipient's position, and each order is sent only
        /// to that uid.
        /// </summary>
        static void Send(TempestEvent e, long uid, Vector3 at, int perMinute, float damage,
            StrikeEffects effects, double from, double to, Func<float, float, bool> spared)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null || !e.Affects((WeatherBiome)generator.GetBiome(at))) return;
            if (TempestWorld.InVanillaEvent(at)) return;
            foreach (StrikeOrder order in StrikeOrders.Plan(e, uid, at.x, at.z, perMinute, damage, effects,
                from, to, spared))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, Rpc, new object[] { order.Encode() });
            }
        }

        /// <summary>
        /// Collects wards, player-base areas and player-built pieces in the sectors around (x, z)
        /// and returns what BaseExclusion.Spared decides; with no scene it returns true without
        /// searching.
        /// </summary>
        static bool Spared(float x, float z, float clearance)
        {
            if (ZNetScene.instance == null) return true;
            Nearby.Clear();
            Areas.Clear();
            Pieces.Clear();
            // Sector radius grows with clearance: 0 gives 1+ceil(32/64)=2, 100 gives
            // 1+ceil(1.56)=3, and 200 gives 1+4=5, which is clamped to 3.
            int radius = Mathf.Clamp(1 + Mathf.CeilToInt(Mathf.Max(clearance, 32f) / 64f),
                1, 3);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(x, 0f, z)),
                new SimulationDistance(radius, 0, true), Nearby, null);
            foreach (ZDO zdo in Nearby)
            {
                if (zdo == null) continue;
                (float guard, float safe, bool piece) info = Info(zdo.GetPrefab());
                // Prefabs that add nothing to the check are skipped before their position is read.
                if (info.guard <= 0f && info.safe <= 0f && !info.piece) continue;
                Vector3 at = zdo.GetPosition();
                if (info.guard > 0f) Areas.Add(new SparedArea(at.x, at.z, info.guard));
                if (info.safe > 0f) Areas.Add(new SparedArea(at.x, at.z, info.safe));
                // Player-made only, and never the raw `crafter`: dungeon art is
                // full of pieces that carry one.
                if (info.piece && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    Pieces.Add(new PiecePoint(at.x, at.z));
                }
            }
            bool clear = BaseExclusion.Spared(x, z, Areas, Pieces, clearance);
            // Areas and Pieces keep their contents until the next call clears them.
            Nearby.Clear();
            return clear;
        }

        /// <summary>
        /// The guard radius comes from any PrivateArea, clamped to zero or more. The safe radius is
        /// the largest PlayerBase EffectArea sphere, scaled by the larger absolute horizontal lossy
        /// scale: radius 10 with scale (1.5, 1, -2) gives 20. A missing prefab is cached as all
        /// zeros.
        /// </summary>
        static (float guard, float safe, bool piece) Info(int hash)
        {
            if (PrefabInfo.TryGetValue(hash, out (float, float, bool) known)) return known;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            (float, float, bool) mine = (0f, 0f, false);
            if (prefab != null)
            {
                PrivateArea guard = prefab.GetComponentInChildren<PrivateArea>(true);
                if (guard != null) mine.Item1 = Mathf.Max(0f, guard.m_radius);
                foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
                {
                    if ((area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                    SphereCollider sphere = area.GetComponent<Collider>() as SphereCollider;
                    if (sphere == null) continue;
                    mine.Item2 = Mathf.Max(mine.Item2, sphere.radius *
                        Mathf.Max(Mathf.Abs(area.transform.lossyScale.x), Mathf.Abs(area.transform.lossyScale.z)));
                }
                mine.Item3 = prefab.GetComponent<Piece>() != null;
            }
            PrefabInfo[hash] = mine;
            return mine;
        }

        /// <summary>
        /// Receives an order, then runs the module, sender, decode and acceptance checks, passes
        /// the ledger, places the order on the ground, flashes the telegraph and queues it. Any
        /// exception is logged by type name only.
        /// </summary>
        static void OnStrike(long sender, string text)
        {
            // Assigned first so that order is definitely set before TryDecode writes it.
            StrikeOrder order = default;
            try
            {
                if (!TempestModules.Active(TempestModule.Events) || !FromAuthority(sender) ||
                    !StrikeOrder.TryDecode(text, out order))
                {
                    return;
                }
                Player local = Player.m_localPlayer;
                if (local == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;
                // Forced weather or an interior keeps the player out of the
                // world's weather.
                bool otherPlane = (EnvMan.instance != null && !string.IsNullOrEmpty(EnvMan.instance.m_forceEnv)) ||
                                  local.InInterior();
                if (StrikeOrders.Accept(order, TempestWorld.Current, ZRoutedRpc.instance.m_id, TempestWorld.Now, otherPlane) !=
                    StrikeVerdict.Accepted) return;
                // The ledger only sees orders that Accept has already approved.
                if (!Ledger.Admit(order.Id)) return;
                Vector3 at = new Vector3(order.X, 0f, order.Z);
                // Orders carry only X and Z, so the height comes from the terrain at the receiver.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // Only lightning gets a warning flash before it lands.
                if (TempestWorld.Current == null || EventKinds.Lightning(TempestWorld.Current.Kind))
                    Spawn(TelegraphPrefab, at);
                // The delay is measured in local Time.time, not in TempestWorld.Now.
                Pending.Add((Time.time + (float)StrikeOrders.TelegraphSeconds, at, order));
            }
            catch (Exception exception) { log?.Warning("Lightning strike refused: " + exception.GetType().Name); }
        }

        // A client accepts strikes from its server, or from the host over its
        // own connection. Anything else is not the authority.
        static bool FromAuthority(long sender)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            // A host receives its own orders through its own RPC id.
            if (ZNet.instance.IsServer()) return sender == ZRoutedRpc.instance.m_id;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt leaves unvisited indices unchanged. Each queued order
        /// is checked again every tick until it fires.
        /// </summary>
        static void Execute()
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var (due, at, order) = Pending[i];
                Player local = Player.m_localPlayer;
                // Unlike OnStrike, this also counts the player standing in a vanilla event.
                bool otherPlane = (EnvMan.instance != null && !string.IsNullOrEmpty(EnvMan.instance.m_forceEnv)) ||
                                  (local != null && local.InInterior()) || TempestWorld.LocalInVanillaEvent;
                // A missing local player drops the order instead of holding it.
                if (local == null || !TempestModules.Active(TempestModule.Events) ||
                    StrikeOrders.Accept(order, TempestWorld.Current, ZRoutedRpc.instance.m_id, TempestWorld.Now, otherPlane) !=
                    StrikeVerdict.Accepted)
                {
                    Pending.RemoveAt(i);   // the event ended under the telegraph
                    continue;
                }
                if (Time.time < due) continue;
                // The order is removed before the strike, so one that throws is not retried; the
                // catch keeps the remaining orders going.
                Pending.RemoveAt(i);
                try { Strike(at, order); }
                catch (Exception exception) { log?.Warning("Lightning strike failed: " + exception.GetType().Name); }
            }
        }

        /// <summary>
        /// Spawns the strike, tags it with its effects, optionally makes it look like a meteor,
        /// then sets damage on every Aoe and may start fires.
        /// </summary>
        static void Strike(Vector3 at, StrikeOrder order)
        {
            bool meteorShower = TempestWorld.Current is TempestEvent meteors && meteors.Kind == EventKind.MeteorShower;
            // Meteor styling needs both a meteor-shower event and a found impact prefab.
            bool showMeteor = meteorShower && MeteorImpact() != null;
            GameObject strike = Spawn(StrikePrefab, at);
            if (strike == null) return;
            // ShouldHitPatch reads this mark to filter targets.
            TempestStrikeMark mark = strike.AddComponent<TempestStrikeMark>();
            mark.Effects = order.Effects;
            if (showMeteor)
            {
                ZNetView strikeView = strike.GetComponent<ZNetView>();
                if (strikeView != null && strikeView.IsValid())
                {
                    // The ZDO flag lets other clients that create this networked object apply the
                    // same look through CreateObjectPatch.
                    strikeView.GetZDO().Set(MeteorKey, 1);
                }
                ShowMeteor(strike);
            }
            else
            {
                // Only strikes that are not meteors are passed to the hazard helper.
                TempestHazards.Mark(strike, order.Serial);
            }
            // The allowed effects are adjusted for wet weather before the damage split is taken.
            StrikeEffects effects = StrikeTargets.InWeather(order.Effects, EnvMan.IsWet());
            (float shock, float heat) damage = StrikeTargets.Damage(order.Damage, effects);

            float fireRadius = 0f;
            foreach (Aoe blast in strike.GetComponentsInChildren<Aoe>(true))
            {
                // Meteors deal blunt damage where lightning deals lightning damage; both keep the
                // fire part.
                blast.m_damage = showMeteor
                    ? new HitData.DamageTypes { m_blunt = damage.shock, m_fire = damage.heat }
                    : new HitData.DamageTypes { m_lightning = damage.shock, m_fire = damage.heat };
                // No hiss where nothing may burn; the explosion stays sky and thunder.
                if ((effects & StrikeEffects.StartsFires) == 0) blast.m_spawnOnHitTerrain = null;
                // Cleared so the configured damage does not grow with level.
                blast.m_damagePerLevel = default;
                // The fire radius is the largest radius among blasts without a collider, and stays
                // 0 if there are none.
                if (blast.m_useCollider == null) fireRadius = Mathf.Max(fireRadius, blast.m_radius);
            }
            if ((effects & StrikeEffects.StartsFires) != 0)
                TempestFires.Ignite(at, fireRadius, effects);
        }

        /// <summary>
        /// Instantiates a prefab by name and tracks it. The single warnedPrefab flag is shared by
        /// all names, so one missing prefab silences the warning for the others.
        /// </summary>
        static GameObject Spawn(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                if (!warnedPrefab)
                    log?.Warning("The game's lightning object " + name + " was not found; strikes are skipped.");
                warnedPrefab = true;
                return null;
            }
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            TempestEffects.Track(made, true);
            return made;
        }

        static GameObject MeteorImpact()
        {
            if (lookedForImpact || ZNetScene.instance == null) return meteorImpact;
            lookedForImpact = true;
            foreach (string name in MeteorImpacts)
            {
                meteorImpact = ZNetScene.instance.GetPrefab(name);
                if (meteorImpact != null) break;
            }
            if (meteorImpact == null)
                log?.Warning("The game's meteor hit effect was not found; Meteor Shower impacts show as lightning strikes.");
            return meteorImpact;
        }

        /// <summary>
        /// Hides the lightning's renderers, lights and sounds and spawns the impact effect at the
        /// same spot. The strike object stays, so its blasts still deal damage.
        /// </summary>
        static void ShowMeteor(GameObject strike)
        {
            GameObject impact = MeteorImpact();
            if (impact == null) return;
            foreach (Renderer renderer in strike.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (Light light in strike.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            foreach (ZSFX sound in strike.GetComponentsInChildren<ZSFX>(true))
                sound.enabled = false;
            foreach (AudioSource source in strike.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
            TempestEffects.Track(
                UnityEngine.Object.Instantiate(impact, strike.transform.position, Quaternion.identity),
                false);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        static class CreateObjectPatch
        {
            /// <summary>
            /// The first argument of CreateObject is the ZDO; only strike objects flagged as
            /// meteors are restyled.
            /// </summary>
            static void Postfix(object[] __args, GameObject __result)
            {
                try
                {
                    if (__result == null || __args == null || __args.Length == 0 || !(__args[0] is ZDO zdo) ||
                        zdo.GetPrefab() != StrikeHash || zdo.GetInt(MeteorKey, 0) != 1)
                    {
                        return;
                    }
                    ShowMeteor(__result);
                }
                catch (Exception exception)
                {
                    log?.Warning("Meteor impact look failed: " + exception.GetType().Name);
                }
            }
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.ShouldHit))]
        static class ShouldHitPatch
        {
            /// <summary>
            /// This can only turn a hit into a miss, and only for blasts carrying a
            /// TempestStrikeMark.
            /// </summary>
            static void Postfix(Aoe __instance, Collider collider, ref bool __result)
            {
                if (!__result || __instance == null) return;
                TempestStrikeMark mark = __instance.GetComponentInParent<TempestStrikeMark>();
                if (mark == null) return;
                GameObject hit = Projectile.FindHitObject(collider);
                if (hit == null) return;
                __result = StrikeTargets.Allow(mark.Effects, Classify(hit));
            }

            /// <summary>
            /// Checks run in order: characters split into players and creatures, then trees or
            /// logs, then pieces, and anything else is Other.
            /// </summary>
            static StrikeTarget Classify(GameObject hit)
            {
                Character creature = hit.GetComponent<Character>();
                if (creature != null) return creature.IsPlayer() ? StrikeTarget.Player : StrikeTarget.Creature;
                if (hit.GetComponent<TreeBase>() != null || hit.GetComponent<TreeLog>() != null) return StrikeTarget.Tree;
                if (hit.GetComponent<Piece>() != null) return StrikeTarget.Piece;
                return StrikeTarget.Other;
            }
        }

        /// <summary>
        /// Added at spawn time; its Effects value decides which targets a strike's blasts may hit.
        /// </summary>
        public sealed class TempestStrikeMark : MonoBehaviour
        {
            public StrikeEffects Effects;
        }
    }
}
