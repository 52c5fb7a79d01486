/*
 * Each tracked root is stamped with the serial of the event that was current when Track was
 * called, plus a flag that picks its cutoff. Tick runs from the end of the list so removals keep
 * indices valid. It forgets destroyed roots and releases the rest once the Events module is off,
 * another event is current, or the cutoff has passed. Clear releases every live root
 * unconditionally.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using UnityEngine;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Effects placed for an event play on until something stops them, so
    /// each is tracked against the event that placed it and released once
    /// that event has moved on, cleared or ended.
    /// </summary>
    internal static class TempestEffects
    {
        /// <summary>
        /// ActiveOnly picks the cutoff: ClearingStart when true, End when false.
        /// </summary>
        private static readonly List<(GameObject Root, int Serial, bool ActiveOnly)> Owned = new List<(GameObject Root, int Serial, bool ActiveOnly)>();

        internal static void Track(GameObject root, bool activeOnly)
        {
            TempestEvent current = TempestWorld.Current;
            // With no current event, nothing is recorded and the root stays untracked.
            if (root != null && current != null) Owned.Add((root, current.Serial, activeOnly));
        }

        internal static void Tick()
        {
            TempestEvent current = TempestWorld.Current;
            double now = TempestWorld.Now;
            bool active = TempestModules.Active(TempestModule.Events);
            for (int i = Owned.Count - 1; i >= 0; i--)
            {
                var entry = Owned[i];
                // Unity's null check also catches roots destroyed elsewhere; those entries are
                // simply dropped.
                if (entry.Root == null) { Owned.RemoveAt(i); continue; }
                // For an event with ClearingStart 300 and End 360, an ActiveOnly root is released
                // at Now 300 and a plain root at 360.
                if (active && current != null && current.Serial == entry.Serial
                    && now < (entry.ActiveOnly ? current.ClearingStart : current.End))
                    continue;
                Release(entry.Root);
                Owned.RemoveAt(i);
            }
        }

        internal static void Clear()
        {
            foreach (var entry in Owned) if (entry.Root != null) Release(entry.Root);
            Owned.Clear();
        }

        private static void Release(GameObject root)
        {
            // Sounds are stopped and the root is deactivated before destruction, so it goes silent
            // and invisible at once even when it is not destroyed here.
            foreach (ZSFX sound in root.GetComponentsInChildren<ZSFX>(true)) sound.Stop();
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true)) source.Stop();
            root.SetActive(false);
            ZNetView view = root.GetComponent<ZNetView>();
            // A networked root with a valid view is destroyed through ZNetScene only by its owner;
            // on other peers it just stays deactivated.
            if (view != null && view.IsValid())
            {
                if (view.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(root);
            }
            else UnityEngine.Object.Destroy(root);
        }
    }
}
