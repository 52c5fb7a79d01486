/*
 * Ignite first looks within the radius for a tree or log and tries each one until a fire starts.
 * Failing that, it raycasts down and tries the surface it hits. Try applies two checks in turn:
 * StrikeTargets decides from the target class and the ward and shield state, and then the game's
 * Cinder rules decide. It spawns the grass or house fire prefab of a Cinder template found once
 * among the scene's prefabs. Any exception is caught and logged, so a failed fire never escapes
 * into the strike.
 */
using System;
using ZalraRia.Tempest.Weather;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Lets a strike start a fire with the game's own ember object.
    /// </summary>
    internal static class TempestFires
    {
        private static Cinder source;
        /// <summary>
        /// Set once the scene's prefabs have been searched, so a missing template is not searched
        /// for again until Shutdown resets it.
        /// </summary>
        private static bool looked;
        private static CyribexLog log;

        internal static void Initialize(CyribexLog logger) => log = logger;
        internal static void Shutdown()
        {
            source = null;
            looked = false;
            log = null;
        }

        /// <summary>
        /// A tree or log within the strike's radius is tried first, then the
        /// surface straight below the strike's point.
        /// </summary>
        internal static void Ignite(Vector3 at, float radius, StrikeEffects effects)
        {
            try
            {
                Cinder cinder = Source();
                if (cinder == null) return;
                // The mask is built on first use and kept; -1 means it has not been built yet.
                if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
                if (radius > 0f)
                {
                    // The NonAlloc query reuses the 32-slot Hits buffer, so at most 32 colliders
                    // are examined.
                    int found = Physics.OverlapSphereNonAlloc(at, radius, Hits, mask);
                    for (int i = 0; i < found; i++)
                    {
                        Collider collider = Hits[i];
                        if (collider == null) continue;
                        if (Classify(collider) != StrikeTarget.Tree) continue;
                        Vector3 point = collider.ClosestPointOnBounds(at);
                        // The normal points from the surface back toward the strike; when the two
                        // coincide (squared distance under 0.0001), it falls back to straight up.
                        Vector3 normal = (at - point).sqrMagnitude > 0.0001f ? (at - point).normalized : Vector3.up;
                        if (!Try(cinder, collider, point, normal, effects)) continue;
                        // The buffer is cleared so it keeps no collider references after the call.
                        System.Array.Clear(Hits, 0, found);
                        return;
                    }
                    System.Array.Clear(Hits, 0, found);
                }
                // Casting from 5 units above over a length of 10 finds surfaces up to 5 units
                // above or below the strike point.
                if (Physics.Raycast(at + Vector3.up * 5f, Vector3.down, out RaycastHit down, 10f, mask))
                    Try(cinder, down.collider, down.point, down.normal, effects);
            }
            catch (Exception exception) { log?.Warning("Strike fire failed: " + exception.GetType().Name); }
        }
        private static bool Try(Cinder cinder, Collider collider, Vector3 point, Vector3 normal,
            StrikeEffects effects)
        {
            if (!StrikeTargets.CanIgnite(effects, Classify(collider), InsideWard(point), ShieldGenerator.IsInsideShield(point))) return false;
            // CanBurn also reports whether the hit counts as grass, and that choice selects the
            // prefab.
            if (!Cinder.CanBurn(collider, point, out bool grass, cinder.m_chanceToIgniteGrass)) return false;
            GameObject prefab = grass ? cinder.m_firePrefab : cinder.m_houseFirePrefab;
            if (prefab == null) return false;
            // The fire spawns 0.1 units out along the normal so it sits just off the surface.
            CinderSpawner spawner = UnityEngine.Object.Instantiate(prefab, point + normal * 0.1f,
                Quaternion.identity).GetComponent<CinderSpawner>();
            if (spawner != null) spawner.Setup(cinder.m_spread, collider.gameObject);
            return true;
        }
        private static StrikeTarget Classify(Collider collider)
        {
            // Pieces are checked before characters and trees, so a collider under both a Piece and
            // a tree counts as a Piece.
            if (collider.GetComponentInParent<Piece>() != null) return StrikeTarget.Piece;
            Character character = collider.GetComponentInParent<Character>();
            if (character != null) return character.IsPlayer() ? StrikeTarget.Player : StrikeTarget.Creature;
            if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null) return StrikeTarget.Tree;
            return StrikeTarget.Other;
        }

        /// <summary>
        /// Whether the point lies inside an enabled ward.
        /// </summary>
        private static bool InsideWard(Vector3 point)
        {
            foreach (PrivateArea area in PrivateArea.m_allAreas)
                if (area != null && area.IsEnabled() && area.IsInside(point, 0f)) return true;
            return false;
        }

        /// <summary>
        /// The game's own ember object, looked up once among the scene's
        /// prefabs as soon as the scene exists.
        /// </summary>
        private static Cinder Source()
        {
            if (looked) return source;
            // Returns null without setting looked while the scene does not exist yet, so a later
            // call searches again.
            if (ZNetScene.instance == null) return null;
            looked = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Cinder candidate = prefab == null ? null : prefab.GetComponent<Cinder>();
                // Only a Cinder with both prefabs is accepted, because Try may pick either one.
                if (candidate != null && candidate.m_firePrefab != null && candidate.m_houseFirePrefab != null)
                {
                    source = candidate;
                    break;
                }
            }
            if (source == null) log?.Warning("The game's ember object was not found; Strike Starts Fires only adds fire damage.");
            return source;
        }
        private static readonly Collider[] Hits = new Collider[32];
        private static int mask = -1;
    }
}
