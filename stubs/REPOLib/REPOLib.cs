// Stand-in for REPOLib (the game's modding library): bundle loading, network prefabs, enemy registration and spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace REPOLib
{
    public static class BundleLoader
    {
        public static event Action OnAllBundlesLoaded;

        /// <summary>Stand-in entry: loads the mods' bundles (the placeholder Jelly bundle, once) and raises OnAllBundlesLoaded.</summary>
        public static void LoadAllBundles()
        {
            JellyBundle.Load();
            OnAllBundlesLoaded?.Invoke();
        }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();

        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        /// <summary>Registers the prefab under its id; null when the id is taken.</summary>
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (prefab == null || Prefabs.ContainsKey(prefabId)) return null;
            Prefabs[prefabId] = prefab;
            return new PrefabRef { PrefabName = prefab.name, ResourcePath = prefabId, Prefab = prefab };
        }
    }

    public static class Enemies
    {
        private static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> RegisteredEnemies => Registered;

        /// <summary>Registers the content's spawn objects as network prefabs and points its setup's spawnObjects at them.</summary>
        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            EnemySetup setup = enemyContent.Setup;
            if (setup == null || Registered.Contains(setup)) return;
            setup.spawnObjects = new List<PrefabRef>();
            foreach (GameObject prefab in enemyContent.SpawnObjects)
            {
                PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + prefab.name, prefab);
                if (reference != null) setup.spawnObjects.Add(reference);
            }
            Registered.Add(setup);
        }

        /// <summary>Makes each of the setup's spawn objects at the spot; it comes in now, or starts despawned.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            List<EnemyParent> parents = new List<EnemyParent>();
            if (enemySetup == null) return parents;
            foreach (PrefabRef reference in enemySetup.spawnObjects.Where(r => r != null && r.Prefab != null))
            {
                GameObject instance = Object.Instantiate(reference.Prefab, position, rotation);
                instance.name = reference.Prefab.name;
                instance.SetActive(true);
                EnemyParent parent = instance.GetComponent<EnemyParent>();
                if (parent == null) continue;
                parents.Add(parent);
                if (spawnDespawned) parent.Despawn();
                else parent.Spawn();
            }
            return parents;
        }
    }

    public static class Utilities
    {
        private static AudioMixerGroup _sfx;

        /// <summary>Points the prefab's audio sources without a mixer group at the game's sound effects group.</summary>
        public static void FixAudioMixerGroups(GameObject prefab)
        {
            if (_sfx == null) _sfx = new AudioMixerGroup { name = "SFX" };
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.outputAudioMixerGroup == null) source.outputAudioMixerGroup = _sfx;
            }
        }
    }
}
