/*
 * Builds the Jammy and Mini Jammy enemies at runtime from the Jelly prefab, once REPOLib reports
 * that all bundles are loaded. Create clones the prefab under an inactive holder and retunes each
 * copy's controller, animation, health and physics values. Both copies get one purple material,
 * made by copying the Jelly's material and giving it an embedded texture. The Jammy gets a cloned
 * EnemySetup wrapped in an EnemyContent for REPOLib's enemy registration, while the Mini is
 * registered only as a network prefab with a fresh EnemySetup exposed through MiniSetup.
 * JellyVoiceMuffle, also here, is a persistent singleton that caps the voices of players inside a
 * cube.
 */
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JellyMod
{
    /// <summary>
    /// Jammy and Mini Jammy.
    ///
    /// Both are copies of the Jelly prefab, made once all bundles are loaded. The Jammy is
    /// a purple, harder-hitting level 3 enemy registered with REPOLib; the Mini is a smaller
    /// copy registered only as a network prefab with its own EnemySetup, so it appears only
    /// when a Jammy splits.
    /// </summary>
    internal static class JellyVariants
    {
        /// <summary>
        /// Key of the Jelly prefab in REPOLib's NetworkPrefabs table.
        /// </summary>
        private const string JellyPrefabId = "Enemies/Enemy - Jelly";
        private static GameObject _holder; // inactive parent, so the copies never run on their own
        internal static GameObject JammyPrefab { get; private set; }
        internal const string JammyPrefabName = "Enemy - Jammy";
        internal static string JammySetupName => JammyPrefabName;
        private const int JammyDamagePerSecond = 4;

        internal static void Init()
        {
            // Our bundles are already loaded by the time listeners could be attached, so the
            // variants are built once all bundles have loaded.
            REPOLib.BundleLoader.OnAllBundlesLoaded += Create;
        }

        private static void Create()
        {
            // Makes Create run its work once: after a Jammy prefab exists, later bundle-loaded
            // events do nothing.
            if (JammyPrefab != null) return;
            if (!NetworkPrefabs.Prefabs.TryGetValue(JellyPrefabId, out var jellyPrefab) || jellyPrefab == null)
            {
                Plugin.Log?.LogError("Jammy: couldn't find the Jelly prefab, so no Jammy this session.");
                return;
            }
            EnemySetup jellySetup = null;
            // If several registered setups have this name, the last one found wins.
            foreach (var setup in REPOLib.Modules.Enemies.RegisteredEnemies)
                if (setup != null && setup.name == "Enemy - Jelly") jellySetup = setup;
            if (jellySetup == null)
            {
                Plugin.Log?.LogError("Jammy: couldn't find Jelly's EnemySetup, so no Jammy this session.");
                return;
            }
            // Instantiating under this inactive parent leaves the copies inactive, and
            // DontDestroyOnLoad keeps them alive across scene loads.
            _holder = new GameObject("JellyMod Variants (inactive)") { hideFlags = HideFlags.HideAndDontSave };
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            // This changes the Jelly prefab's own grab-force asset before it is copied. The Jammy
            // copy keeps that same reference, while the Mini later gets its own GrabForce
            // instance.
            var jellyRb = jellyPrefab.GetComponentInChildren<EnemyRigidbody>(true);
            if (jellyRb != null && jellyRb.grabForceNeeded != null)
                jellyRb.grabForceNeeded.amount = BigCubeGrabForce;
            // A copy of the Jelly's material, so recolouring it doesn't touch the Jelly.
            var material = MakeJammyMaterial(jellyPrefab);
            // The Jammy and the Mini are built in separate try blocks, so a failure in one still
            // lets the other be set up.
            try
            {
                // JammyPrefab is set before MakeJammy runs. A later exception therefore leaves a
                // partly built prefab, and the early return at the top of Create stops any
                // rebuild.
                JammyPrefab = Copy(jellyPrefab, JammyPrefabName);
                MakeJammy(JammyPrefab, material);
                // The Jelly's setup is cloned, so renaming it and wrapping it here doesn't change
                // the Jelly's own setup.
                var setup = UnityEngine.Object.Instantiate(jellySetup);
                setup.name = JammyPrefabName;
                var content = ScriptableObject.CreateInstance<EnemyContent>();
                content.name = "EnemyContent - Jammy";
                // EnemyContent's setup and spawn list are private fields, so they are filled by
                // reflection before the content is handed to RegisterEnemy.
                AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, setup);
                AccessTools.Field(typeof(EnemyContent), "_spawnObjects")
                    .SetValue(content, new List<GameObject> { JammyPrefab });
                REPOLib.Modules.Enemies.RegisterEnemy(content);
                Plugin.Log?.LogInfo(Plugin.JammyEnabled == null || Plugin.JammyEnabled.Value
                    ? "Jammy registered (level 3)."
                    : "Jammy registered, but it won't spawn in levels you host ([Jammy] Enabled = false).");
            }
            catch (Exception ex) { Plugin.Log?.LogError($"Jammy setup failed: {ex}"); }
            try
            {
                MiniPrefab = Copy(jellyPrefab, MiniPrefabName);
                MakeMini(MiniPrefab, material);
                // Deliberately no Enemies registration: the Mini never takes a spawn slot.
                // A plain network prefab, spawned beside a Jammy when it splits.
                var networkRef = NetworkPrefabs.RegisterNetworkPrefab("Enemies/Enemy - Mini Jammy", MiniPrefab);
                // MiniSetup, and with it MiniReady, is only set when the network registration
                // returns a reference. Otherwise splitting has no Mini to spawn.
                if (networkRef != null)
                {
                    REPOLib.Modules.Utilities.FixAudioMixerGroups(MiniPrefab);
                    MiniSetup = ScriptableObject.CreateInstance<EnemySetup>();
                    MiniSetup.name = MiniPrefabName;
                    // The spawn list points at the network prefab reference, not the raw object,
                    // so the setup spawns the networked copy.
                    MiniSetup.spawnObjects = new List<PrefabRef> { networkRef };
                    MiniSetup.rarityPreset = jellySetup.rarityPreset;
                    Plugin.Log?.LogInfo("Mini-Jammy ready (only appears when a Jammy splits).");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogError($"Mini-Jammy setup failed: {ex}"); }
        }

        private static GameObject Copy(GameObject prefab, string name)
        {
            // The copy is placed under _holder, so it starts inactive.
            var copy = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            copy.name = name;
            return copy;
        }

        internal const float BigCubeGrabForce = 21f;

        internal static GameObject MiniPrefab { get; private set; }
        internal static EnemySetup MiniSetup { get; private set; }
        internal static bool MiniReady => MiniSetup != null;
        private const int MiniHealth = 100;
        private static float MiniGrabForce
        {
            get
            {
                int upgrades = Plugin.MiniGrabUpgrades != null ? Mathf.Clamp(Plugin.MiniGrabUpgrades.Value, 0, 50) : 2;
                // For 0..50 upgrades, this gives 6 * (1 + 0.2u) - 0.6. The default of 2 gives 7.8,
                // 0 gives 5.4, and 50 gives 65.4.
                return 6f * (1f + 0.2f * upgrades) - 0.6f;
            }
        }
        private const float MiniEscapeRequired = 13f;

        /// <summary>
        /// Smaller copy with full mechanics: the body scaled down, its own health, grab force
        /// and capacity limits, the Jammy's purple look, and no further splitting.
        /// </summary>
        private static void MakeMini(GameObject root, Material material)
        {
            // Defaults to 0.4 when the setting isn't bound, and is otherwise clamped to 0.3..1.
            float scale = Plugin.MiniSize != null ? Mathf.Clamp(Plugin.MiniSize.Value, 0.3f, 1f) : 0.4f;
            var parent = root.GetComponent<EnemyParent>();
            parent.enemyName = "Mini-Jammy";
            parent.difficulty = EnemyParent.Difficulty.Difficulty1;
            parent.SpawnedTimeMin = 150f;
            parent.SpawnedTimeMax = 210f;
            var health = root.GetComponentInChildren<EnemyHealth>(true);
            if (health != null)
            {
                health.health = MiniHealth;
                health.spawnValuable = false;
            }
            var rb = root.GetComponentInChildren<EnemyRigidbody>(true);
            if (rb != null)
            {
                var phys = rb.transform;
                // Only the physics body and its height offset are scaled. X and Z of its local
                // position are kept.
                phys.localScale *= scale;
                phys.localPosition = new Vector3(phys.localPosition.x, phys.localPosition.y * scale, phys.localPosition.z);
                // A new GrabForce asset is used here, because setting amount on the inherited one
                // would also change the Jelly's and the Jammy's grab force.
                var littleGrab = ScriptableObject.CreateInstance<GrabForce>();
                littleGrab.name = "Grab Force - Mini Jammy";
                littleGrab.amount = MiniGrabForce;
                rb.grabForceNeeded = littleGrab;
                var littleBody = rb.GetComponent<Rigidbody>();
                if (littleBody != null) littleBody.mass *= 0.5f;
            }
            var follow = rb != null ? rb.followTarget : null;
            if (follow != null)
                follow.localPosition = new Vector3(follow.localPosition.x, follow.localPosition.y * scale, follow.localPosition.z);
            var jelly = root.GetComponentInChildren<JellyController>(true);
            jelly.variant = JellyController.Variant.MiniJammy;
            jelly.damagePerTick = 2;
            jelly.damageInterval = 1f;
            jelly.hazeColor = JammyHaze;
            jelly.maxContents = 1;
            jelly.inertWhenFull = true;
            jelly.maxAbsorbedPlayers = 1;
            jelly.capacityPoints = 4;
            jelly.mediumPoints = 99;
            jelly.bigPoints = 99;
            jelly.escapeRequired = MiniEscapeRequired;
            jelly.absorbRadius *= scale;
            // The pounce range shrinks by a quarter but stays at least 2.5, so 4 becomes 3 and 3
            // becomes 2.5.
            jelly.pounceRange = Mathf.Max(2.5f, jelly.pounceRange * 0.75f);
            jelly.pounceArcHeight *= scale;
            jelly.explosionInsideMargin *= scale;
            jelly.itemInsideMargin *= scale;
            // A small body knocks weaker.
            jelly.fullKnockForce *= 0.6f;
            jelly.splitCount = 0; // minis don't split further
            var anim = root.GetComponentInChildren<JellyAnimationController>(true);
            if (anim != null)
            {
                // The hop arc and the animation's distance limits shrink with the body.
                anim.hopHeight *= Mathf.Lerp(scale, 1f, 0.3f);
                // The hop height shrinks less than the body. At scale 0.4, the factor Lerp(0.4, 1,
                // 0.3) is 0.58. The width and lag limits below shrink fully with scale.
                anim.coreWidth *= scale;
                anim.cornerMaxLag *= scale;
                anim.cornerLagPerAccel *= scale;
                anim.squeezeMinWallHeight *= scale;
                anim.squeezeLookAhead *= scale;
            }
            // The Mini shares the Jammy's material instance, so both show the same purple texture.
            SetMaterial(root, material);
        }

        /// <summary>Purple haze, shared by the Jammy and the Mini.</summary>
        private static readonly Color JammyHaze = new Color(0.41f, 0.2f, 0.51f);

        private static void MakeJammy(GameObject root, Material material)
        {
            // Unlike the Mini, the Jammy keeps the Jelly's body size, spawn times and other
            // controller values. Only its name, difficulty, damage, haze and material change.
            var parent = root.GetComponent<EnemyParent>();
            parent.enemyName = "Jammy";
            parent.difficulty = EnemyParent.Difficulty.Difficulty3;
            var jelly = root.GetComponentInChildren<JellyController>(true);
            jelly.variant = JellyController.Variant.Jammy;
            jelly.damagePerTick = JammyDamagePerSecond;
            jelly.damageInterval = 1f;
            jelly.hazeColor = JammyHaze;
            SetMaterial(root, material);
        }

        internal const string MiniPrefabName = "Enemy - Mini Jammy";

        private static void SetMaterial(GameObject root, Material material)
        {
            if (material == null) return;
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // sharedMaterials returns a copy, so the changed array has to be assigned back to
                // take effect. Only slot 0 is replaced and any other slots keep their materials.
                var mats = renderer.sharedMaterials;
                if (mats.Length == 0) continue;
                mats[0] = material;
                renderer.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// A null return makes SetMaterial do nothing, so the copies keep the Jelly's material.
        /// </summary>
        private static Material MakeJammyMaterial(GameObject jelly)
        {
            // Duplicate the Jelly's own material so it keeps all its other settings.
            var jellyRenderer = jelly.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (jellyRenderer == null || jellyRenderer.sharedMaterial == null)
            {
                Plugin.Log?.LogWarning("Jammy: Jelly has no skinned mesh material; Jammy will look green.");
                return null;
            }
            var jellyMaterial = jellyRenderer.sharedMaterial;
            var material = new Material(jellyMaterial) { name = "Jammy_Mat (runtime)" };
            material.enableInstancing = true;
            Texture2D jammyTexture = LoadEmbeddedTexture("JellyMod.Jammy_BaseColorAlpha.png");
            if (jammyTexture != null)
            {
                if (jellyMaterial.mainTexture != null)
                {
                    // The new texture takes on the Jelly texture's wrap, filter and anisotropy, so
                    // it is sampled the same way.
                    jammyTexture.wrapMode = jellyMaterial.mainTexture.wrapMode;
                    jammyTexture.filterMode = jellyMaterial.mainTexture.filterMode;
                    jammyTexture.anisoLevel = jellyMaterial.mainTexture.anisoLevel;
                }
                material.mainTexture = jammyTexture;
            }
            else material.color = new Color(0.75f, 0.45f, 1f, 1f);
            return material;
        }

        /// <summary>The embedded purple base texture, decoded through ImageConversion.</summary>
        private static Texture2D LoadEmbeddedTexture(string resource)
        {
            using (var stream = typeof(JellyVariants).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Plugin.Log?.LogWarning($"Jammy: texture {resource} not found in the DLL.");
                    return null;
                }
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image and builds mipmaps for it.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Jammy_BaseColorAlpha" };
                // Passing true marks the texture non-readable after upload, so its pixel data can
                // no longer be read from script.
                if (!ImageConversion.LoadImage(texture, bytes, true))
                {
                    Plugin.Log?.LogWarning("Jammy: couldn't decode the purple texture.");
                    return null;
                }
                return texture;
            }
        }
    }

    /// <summary>Muffles the voice of a player who is inside a cube: the voice's low-pass
    /// cutoff is capped and its volume is limited to a fraction of its normal level.</summary>
    internal class JellyVoiceMuffle : MonoBehaviour
    {
        /// <summary>
        /// Single live instance. Ensure creates it once, and OnDestroy clears the reference so
        /// Ensure can make a new one.
        /// </summary>
        private static JellyVoiceMuffle _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("JellyMod Voice Muffle");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _instance = go.AddComponent<JellyVoiceMuffle>();
        }

        private void LateUpdate()
        {
            // Runs after the voice's own low-pass update, so our limits win this frame.
            if (JellyAnimationController.Active.Count == 0 || GameDirector.instance == null) return;
            float cutoff = Plugin.InsideVoiceCutoff != null ? Plugin.InsideVoiceCutoff.Value : 725f;
            float volume = Plugin.InsideVoiceVolume != null ? Plugin.InsideVoiceVolume.Value : 0.8f;
            // A cutoff of 0 or below turns muffling off completely.
            if (cutoff <= 0f) return;
            var players = GameDirector.instance.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || player.voiceChat == null || !IsInsideCube(player)) continue;
                Muffle(player.voiceChat.lowPassLogic, cutoff, volume);
                Muffle(player.voiceChat.lowPassLogicTTS, cutoff, volume);
            }
            // Cached components go away with their players; forget them now and then.
            if (_filters.Count > 64) { _filters.Clear(); _sources.Clear(); }
        }

        private static bool IsInsideCube(PlayerAvatar player)
        {
            // A live player counts as inside if the Holding map, keyed by photon view ID, has a
            // non-null cube for them.
            if (player.photonView != null && JellyController.Holding.TryGetValue(player.photonView.ViewID, out var cube)
                && cube != null && !player.isDisabled)
                return true;
            // A dead player counts as inside only while their death head is held by a cube.
            return player.isDisabled && JellyController.IsHeadHeld(player.playerDeathHead);
        }

        private void Muffle(AudioLowPassLogic logic, float cutoff, float volume)
        {
            if (logic == null) return;
            // The filter and source are looked up once per logic and cached. A destroyed filter
            // compares as null in Unity, so it is looked up again, and _sources is always filled
            // in the same step.
            if (!_filters.TryGetValue(logic, out var filter) || filter == null)
            {
                filter = logic.GetComponent<AudioLowPassFilter>();
                _filters[logic] = filter;
                _sources[logic] = logic.GetComponent<AudioSource>();
            }
            // Both limits only lower values and never raise them, so a voice that is already
            // quieter or more muffled stays as it is.
            if (filter != null && filter.cutoffFrequency > cutoff)
                filter.cutoffFrequency = cutoff;
            var source = _sources[logic];
            if (source != null)
            {
                // The cap is relative to the logic's own volume. With a logic volume of 1 and a
                // setting of 0.8, the source is held at 0.8 or below.
                float cap = logic.Volume * Mathf.Clamp01(volume);
                if (source.volume > cap) source.volume = cap;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Keyed by the voice's AudioLowPassLogic. LateUpdate clears both caches together once the
        /// filter cache grows past 64 entries.
        /// </summary>
        private readonly Dictionary<AudioLowPassLogic, AudioLowPassFilter> _filters = new Dictionary<AudioLowPassLogic, AudioLowPassFilter>();
        private readonly Dictionary<AudioLowPassLogic, AudioSource> _sources = new Dictionary<AudioLowPassLogic, AudioSource>();
    }
}
