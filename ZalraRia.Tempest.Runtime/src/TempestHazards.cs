/*
 * Hurts the local player from two storm sources: strikes that carry an event serial and an expiry,
 * and ash falling on a player under open sky. Mark writes the serial and expiry onto a spawned
 * strike's network object. On each call, Tick scans the objects near the player for a live strike
 * of the current event within the strike's area radius, then applies lightning and burning status
 * effects and damage. The serial of the event behind each status effect is kept in static fields,
 * so later ticks can remove those effects once hazards are switched off, the event ends or another
 * event takes over.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Weather;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Storm strikes and ash that hurt the local player.
    /// </summary>
    internal static class TempestHazards
    {
        /// <summary>
        /// Compared with each scanned object's prefab hash in Standing to pick out strike objects.
        /// </summary>
        private static readonly int StrikeHash = "lightningAOE".GetStableHashCode();
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        /// <summary>
        /// Serial of the event whose strike applied the lightning effect, or 0 when none is held;
        /// Tick removes the effect when that event is no longer the live current one.
        /// </summary>
        private static int shockedSerial;
        private static int burnedSerial;
        /// <summary>
        /// Serial recorded when ash itself started the burning effect, 0 otherwise; AshBurnEnded
        /// uses it to decide when to remove that burning.
        /// </summary>
        private static int ashBurnedSerial;
        /// <summary>
        /// Cached strike radius; -1 means not yet computed, and Radius fills it on first use once
        /// the strike prefab is registered.
        /// </summary>
        private static float radius = -1f;
        /// <summary>
        /// Times of the last strike hit and of the last ash check, on the clock of
        /// TempestWorld.Now; -1 means none yet.
        /// </summary>
        private static double last = -1d;
        private static double ashLast = -1d;

        private static CyribexLog log;

        internal static void Initialize(CyribexLog logger)
        {
            log = logger;
        }

        /// <summary>Mark a spawned strike with its event, so players inside its reach can be hit.</summary>
        internal static void Mark(GameObject strike, int serial)
        {
            var view = strike.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            var timed = strike.GetComponent<TimedDestruction>();
            var zdo = view.GetZDO();
            zdo.Set("Tempest_HazardSerial", serial);
            // The expiry is stored in milliseconds, and Standing divides by 1000 to compare it
            // with Now; a strike without TimedDestruction passes a timeout of 0.
            zdo.Set("Tempest_HazardUntil",
                StormHazards.UntilMilliseconds(TempestWorld.Now, timed != null ? timed.m_timeout : 0f));
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            TempestConfig settings = Plugin.Settings;
            if (player == null || settings == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                Reset();
                return;
            }

            double now = TempestWorld.Now;
            TempestEvent current = TempestWorld.Current;
            EffectSettings effects = TempestSettings.Effects;
            // Hazards stay off while the player is inside a vanilla event; a false flag still
            // flows into the checks below, so effects already applied get removed.
            bool enabled = settings.Get(effects.HazardsAffectPlayers) && TempestModules.Active(TempestModule.Events)
                && !TempestWorld.LocalInVanillaEvent;

            // Ash-started burning is removed first and its serial cleared, so Ash on this same
            // tick sees the effect gone when it decides whether to add it again.
            if (StormHazards.AshBurnEnded(ashBurnedSerial, current, now, enabled))
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                ashBurnedSerial = 0;
            }

            Ash(player, settings, current, now, enabled);

            // Passing double.MaxValue as the expiry tests only whether the current event itself is
            // live, not any one strike; when current is null, standing is false and the conditions
            // below never read current.Serial.
            bool standing = current != null && StormHazards.Live(current.Serial, double.MaxValue, current, now);
            HazardEffects effectsWanted = StormHazards.Effects(settings.Get(effects.StrikeStartsFires), EnvMan.IsWet());
            if (shockedSerial != 0 && (!enabled || !standing || current.Serial != shockedSerial))
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectLightning, true);
                shockedSerial = 0;
            }
            // Strike burning is also dropped once the wanted effects no longer include Burning;
            // ashBurnedSerial is cleared too, because the same status effect is gone.
            if (burnedSerial != 0 &&
                (!enabled || !standing || current.Serial != burnedSerial || (effectsWanted & HazardEffects.Burning) == 0))
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                burnedSerial = 0;
                ashBurnedSerial = 0;
            }

            if (!standing || !StormHazards.Affects(
                enabled, player.IsDead(), player.InGodMode(), player.InGhostMode())) return;
            // Timing is checked before the sector scan, so the costly strike search is skipped while
            // the last hit's interval runs.
            if (!StormHazards.Due(last, now)) return;

            if (!Standing(player.transform.position, current, now)) return;

            // last is set only after a strike is found, so a scan that finds nothing lets the next
            // tick search again.
            last = now;
            try
            {
                var sem = player.GetSEMan();
                sem.AddStatusEffect(SEMan.s_statusEffectLightning, true, 0, 0f, -1);
                shockedSerial = current.Serial;

                if ((effectsWanted & HazardEffects.Burning) != 0) burnedSerial = current.Serial;

                (float lightning, float fire) = StormHazards.Damage(
                    effectsWanted, settings.Get(effects.HazardDamage));
                if (lightning > 0f || fire > 0f)
                {
                    var hit = new HitData
                    {
                        m_point = player.GetCenterPoint(),
                        m_dir = Vector3.up
                    };
                    hit.m_damage.m_lightning = lightning;
                    hit.m_damage.m_fire = fire;
                    player.Damage(hit);
                }

                if (StormHazards.AddBurning(effectsWanted, sem.HaveStatusEffect(SEMan.s_statusEffectBurning), player.IsDead()))
                    sem.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
            }
            catch (Exception exception)
            {
                // Only the exception type is logged; last is already set, so the next attempt
                // waits for the full interval.
                log?.Warning("Storm hazard failed: " + exception.GetType().Name);
            }
        }

        /// <summary>Ash falls only under open sky. A roof stops it.</summary>
        private static void Ash(Player player, TempestConfig settings, TempestEvent current, double now, bool enabled)
        {
            bool forced = EnvMan.instance != null && !string.IsNullOrEmpty(EnvMan.instance.m_forceEnv);
            WeatherBiome biome = TempestWorld.LocalBiome;
            if (!StormHazards.AshBurns(current, now, biome, forced, enabled,
                player.IsDead(), player.InGodMode(), player.InGhostMode(),
                player.InInterior(), false)) return;
            if (!StormHazards.AshDue(ashLast, now)) return;
            // ashLast advances before the roof test, so a covered player still uses up the
            // interval and is only checked again after the next full interval.
            ashLast = now;

            if (Cover.IsUnderRoof(player.GetCenterPoint())) return;

            try
            {
                float damage = StormHazards.AshDamage(settings.Get(TempestSettings.Effects.HazardDamage));
                if (damage > 0f)
                {
                    var hit = new HitData
                    {
                        m_point = player.GetCenterPoint(),
                        m_dir = Vector3.up
                    };
                    hit.m_damage.m_fire = damage;
                    player.Damage(hit);
                }

                SEMan sem = player.GetSEMan();
                // Recorded only when the ash adds the burning, and before it is added, so a later
                // clean-up removes burning started on this tick but never another source's.
                if (StormHazards.AshAddBurning(sem.HaveStatusEffect(SEMan.s_statusEffectBurning), player.IsDead()))
                {
                    ashBurnedSerial = current.Serial;
                    sem.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                }
            }
            catch (Exception exception)
            {
                log?.Warning("Ash storm burn failed: " + exception.GetType().Name);
            }
        }

        internal static void Reset()
        {
            ashLast = -1d;
            last = -1d;
            shockedSerial = 0;
            burnedSerial = 0;
            ashBurnedSerial = 0;
            Nearby.Clear();
        }

        internal static void Shutdown()
        {
            Reset();
            radius = -1f;
            log = null;
        }

        /// <summary>True when a live strike of the current event has the player inside its radius.</summary>
        private static bool Standing(Vector3 at, TempestEvent current, double now)
        {
            float field = Radius();
            if (field <= 0f) return false;

            Nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, true), Nearby, null);

            bool found = false;
            foreach (ZDO zdo in Nearby)
            {
                if (zdo == null || zdo.GetPrefab() != StrikeHash) continue;
                // A strike counts only if its stored serial and its expiry, converted back to
                // seconds, pass Live for the current event.
                if (!StormHazards.Live(zdo.GetInt("Tempest_HazardSerial", 0),
                    zdo.GetLong("Tempest_HazardUntil", 0) / 1000d, current, now)) continue;
                Vector3 position = zdo.GetPosition();
                if (!StormHazards.Inside(at.x - position.x, at.y - position.y, at.z - position.z, field)) continue;

                found = true;
                break;
            }

            Nearby.Clear();
            return found;
        }

        /// <summary>
        /// The widest spread of the strike's own explosions that have no collider of their own.
        /// </summary>
        private static float Radius()
        {
            if (radius >= 0f) return radius;
            GameObject prefab = ZNetScene.instance.GetPrefab(StrikeHash);
            // Returned without caching, so the lookup is retried while the prefab is not
            // registered.
            if (prefab == null) return 0f;

            // Zero is cached when no collider-free Aoe exists, which keeps Standing false.
            // Inactive children count too. Example: collider-free radii 4 and 6 plus a radius of
            // 10 that has a collider give 6.
            radius = 0f;
            foreach (Aoe aoe in prefab.GetComponentsInChildren<Aoe>(true))
            {
                if (aoe.m_useCollider == null) radius = Mathf.Max(radius, aoe.m_radius);
            }
            return radius;
        }
    }
}
