using HarmonyLib;
using UnityEngine;

namespace JellyMod
{
    [HarmonyPatch(typeof(ItemGrenadeShockwave), "Explosion")]
    internal static class JellyShockwave
    {
        /// <summary>
        /// A shockwave grenade that goes off inside a cube's body kills the cube, if that
        /// cube allows it. Only the master client (or singleplayer) applies the kill.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ItemGrenadeShockwave __instance)
        {
            if (__instance == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            Vector3 center = __instance.transform.position;
            // Every cube in the scene is checked on each explosion.
            var cubes = Object.FindObjectsByType<JellyController>(FindObjectsSortMode.None);
            foreach (var jelly in cubes)
            {
                if (jelly == null || !jelly.isActiveAndEnabled || !jelly.explosionInsideKills) continue;
                var health = jelly.GetComponent<EnemyHealth>();
                // Dead cubes are skipped, so a blast hurts a cube only while it still has health.
                if (health == null || health.healthCurrent <= 0 || !jelly.IsPointInsideBody(center)) continue;
                Plugin.Log?.LogDebug($"{jelly.name}: shockwave grenade went off inside it: killed.");
                // Mark the hit as allowed, then deal more damage than the cube has left.
                jelly.NoteAllowedHit(false, false);
                // Current health plus 1000 is always more than what is left. For example, a cube
                // with 40 health takes 1040 damage.
                JellyDamage.Allow(() => health.Hurt(health.healthCurrent + OverkillDamage, Vector3.up));
            }
        }

        private const int OverkillDamage = 1000;
    }
}
