using System.Collections.Generic;
using UnityEngine;

namespace JellyMod
{
    /// <summary>
    /// Keeps a list of items from breaking for a short while: their impact detectors are
    /// set to destroy-disable, and every frame they are made indestructible and their break
    /// effects are suppressed. When the grace time runs out the original flags are restored.
    /// </summary>
    internal class JellyPitGrace : MonoBehaviour
    {
        internal static float Seconds =>
            Plugin.PitItemGrace != null ? Mathf.Clamp(Plugin.PitItemGrace.Value, 0f, 30f) : 5f;

        internal static void Protect(List<PhysGrabObject> items)
        {
            // Seconds is clamped to 0–30, and zero turns the grace off.
            if (items == null || items.Count == 0 || Seconds <= 0f) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var earlier = FindObjectsByType<JellyPitGrace>(FindObjectsSortMode.None);
            var g = new GameObject("Jelly Pit Grace").AddComponent<JellyPitGrace>();
            g._left = Seconds;
            foreach (var item in items)
            {
                if (item == null || item.impactDetector == null) continue;
                // The original flag is saved before it is overwritten, so OnDestroy can put it
                // back; an item still in an earlier grace is taken over with that grace's saved flag.
                bool was = item.impactDetector.destroyDisable;
                foreach (var holder in earlier)
                {
                    Entry e = holder._entries.Find(x => x.item == item);
                    if (e != null) { was = e.wasDestroyDisable; holder._entries.Remove(e); }
                }
                g._entries.Add(new Entry { item = item, wasDestroyDisable = was });
                item.impactDetector.destroyDisable = true;
            }
        }

        private class Entry { public PhysGrabObject item; public bool wasDestroyDisable; }
        private readonly List<Entry> _entries = new List<Entry>();
        private float _left;

        private void Update()
        {
            _left -= Time.deltaTime;
            // Destroying the holder runs OnDestroy, which restores the flags.
            if (_left <= 0f) { Destroy(gameObject); return; }
            foreach (var e in _entries)
            {
                if (e.item == null) continue;
                // Each override lasts 0.15 s and is renewed every frame. Protection therefore ends
                // about 0.15 s after the grace runs out, as long as frames come less than 0.15 s
                // apart.
                e.item.OverrideIndestructible(0.15f);
                e.item.OverrideBreakEffects(0.15f);
            }
        }

        private void OnDestroy()
        {
            foreach (var e in _entries)
            {
                if (e.item != null && e.item.impactDetector != null)
                    e.item.impactDetector.destroyDisable = e.wasDestroyDisable;
            }
            _entries.Clear();
        }
    }
}
