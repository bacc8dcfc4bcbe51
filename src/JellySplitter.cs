/*
 * Spawns mini jelly enemies on the master client or in single player, and manages them through
 * coroutines that run on one hidden, persistent host object. SpawnMini spawns the enemies, primes
 * each JellyController, and starts WakeUp for each one. RemoveLater waits, then destroys an enemy
 * that still has not spawned.
 */
using System.Collections;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;

namespace JellyMod;

// Small helper MonoBehaviour that owns the split coroutines: it wakes up a freshly
// spawned mini jelly that is still despawned, and removes mini jellies that never came in.
internal class JellySplitter : MonoBehaviour
{
    private static JellySplitter _instance;

    /// <summary>
    /// Created lazily on first use; DontDestroyOnLoad keeps the host and its running coroutines
    /// alive across scene loads.
    /// </summary>
    private static JellySplitter Instance
    {
        get
        {
            if (_instance == null)
            {
                var go = new GameObject("JellyMod Splitter") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<JellySplitter>();
            }
            return _instance;
        }
    }

    internal static void SpawnMini(Vector3 position, Vector3 popDirection)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || JellyVariants.MiniSetup == null) return;

        // LookRotation needs a usable direction, so near-zero input falls back to forward: (0.05,
        // 0, 0) has sqrMagnitude 0.0025 and becomes Vector3.forward. The controller still receives
        // the raw popDirection.
        var dir = popDirection.sqrMagnitude > 0.01f ? popDirection : Vector3.forward;
        var rotation = Quaternion.LookRotation(dir);

        var parents = Enemies.SpawnEnemy(JellyVariants.MiniSetup, position, rotation, true);
        if (parents == null) return;

        foreach (var parent in parents)
        {
            if (parent == null) continue;

            var controller = parent.GetComponentInChildren<JellyController>(true);
            if (controller != null)
                controller.PrepareSplitSpawn(position, popDirection);

            Instance.StartCoroutine(WakeUp(parent));
        }
    }

    private static IEnumerator WakeUp(EnemyParent parent)
    {
        // Polls once per frame for at most 8 seconds, and stops early if the parent is destroyed.
        var giveUp = Time.time + 8f;
        while (parent != null && Time.time < giveUp)
        {
            // Still despawned but known to the director: clear the timer so it comes in right away.
            if (!parent.Spawned && EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned.Contains(parent))
            {
                parent.DespawnedTimer = 0f;
                yield break;
            }
            yield return null;
        }
    }

    internal static void RemoveLater(EnemyParent parent)
    {
        if (parent != null) Instance.StartCoroutine(Remove(parent));
    }

    private static IEnumerator Remove(EnemyParent parent)
    {
        yield return new WaitForSeconds(1f);

        // Re-checked after the wait: an enemy that spawned meanwhile, or a client that is no
        // longer master, is left alone.
        if (parent == null || parent.Spawned || !SemiFunc.IsMasterClientOrSingleplayer()) yield break;

        // Taken off the director's list before destruction.
        if (EnemyDirector.instance != null)
            EnemyDirector.instance.enemiesSpawned.Remove(parent);

        JellyMod.Plugin.Log?.LogDebug("Mini-Jammy gone for good.");

        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.Destroy(parent.gameObject);
        else
            Destroy(parent.gameObject);
    }
}
