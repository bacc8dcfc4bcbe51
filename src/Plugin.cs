/*
 * Adds jelly cube enemies to the game as a BepInEx plugin. Awake binds every setting, then calls
 * JellyVariants.Init and applies all Harmony patches in the assembly. The patch classes sit
 * between the game and the cubes. They block or let through damage to cubes and to players they
 * hold, hold back revives and item destruction, and open a cube's grab reach during the local ray
 * check. They also remove the Jammy from the enemy pick. Helper classes protect dropped items for
 * a moment, track the escape hint per campaign and tint the screen of a rider. JellyHostSync
 * shares two host settings through Photon room properties.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace JellyMod
{
    /// <summary>
    /// Entry point that BepInEx loads. The GUID in the attribute also names the Harmony instance,
    /// so the plugin id and the patch owner are the same string.
    /// </summary>
    [BepInPlugin(GUID, "JellyMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id in Awake.
        /// </summary>
        internal const string GUID = "JellyMod";

        /// <summary>
        /// Read only by JellyEscapeHint.ShouldShowAndMark. Never suppresses the hint and Always
        /// shows it every time without recording anything. OncePerCampaign shows it once per save
        /// file and records it on disk.
        /// </summary>
        internal enum HintMode { OncePerCampaign, Always, Never }

        /// <summary>
        /// Set first thing in Awake. Every other class calls it as Plugin.Log?., so any logging
        /// attempted before Awake is silently skipped.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The config entries are static and stay null until Awake binds them. Readers such as
        /// JellyHostSync and JellyInsideTint therefore check for null and fall back to the same
        /// defaults used here. The ranges in the descriptions are not enforced by Bind; where
        /// clamping happens, it is done by the reader.
        /// </summary>
        internal static ConfigEntry<float> SpeedJelly;
        internal static ConfigEntry<int> DamageJelly;
        internal static ConfigEntry<bool> JammyEnabled;
        internal static ConfigEntry<int> JammySplitCount;
        internal static ConfigEntry<float> SpeedJammy;
        internal static ConfigEntry<int> DamageJammy;
        internal static ConfigEntry<float> MiniSize;
        internal static ConfigEntry<float> MiniMass;
        internal static ConfigEntry<int> MiniGrabUpgrades;
        internal static ConfigEntry<float> MiniCartEscapeSpeed;
        internal static ConfigEntry<float> SpeedMiniJammy;
        internal static ConfigEntry<int> DamageMiniJammy;
        internal static ConfigEntry<float> PounceWindupSeconds;
        internal static ConfigEntry<float> PatrolZoneStay;
        internal static ConfigEntry<float> PatrolLootPull;
        internal static ConfigEntry<int> PatrolItemsPerZone;
        internal static ConfigEntry<float> PatrolItemCooldown;
        internal static ConfigEntry<float> ExtractionStickySpeed;
        internal static ConfigEntry<float> ExtractionStickyArea;
        internal static ConfigEntry<bool> AbsorbHeads;
        internal static ConfigEntry<float> PitItemGrace;
        internal static ConfigEntry<bool> RescueGrabHelps;
        internal static ConfigEntry<HintMode> EscapeHintMode;
        internal static ConfigEntry<float> InsideTintJelly;
        internal static ConfigEntry<float> InsideTintJammy;
        internal static ConfigEntry<float> InsideVoiceCutoff;
        internal static ConfigEntry<float> InsideVoiceVolume;
        internal static ConfigEntry<float> AudioHopVolume;
        internal static ConfigEntry<float> AnimSquashStretch;
        internal static ConfigEntry<float> AnimHopHeight;
        internal static ConfigEntry<float> AnimWiggle;
        internal static ConfigEntry<bool> MeldEnabled;
        internal static ConfigEntry<float> MeldMaxDistance;
        internal static ConfigEntry<float> MeldFullDistance;
        internal static ConfigEntry<int> MeldFullCubes;
        internal static ConfigEntry<int> CrowdCubes;
        internal static ConfigEntry<float> MeldWobble;
        internal static ConfigEntry<float> LookHaze;
        internal static ConfigEntry<bool> PerfLog;
        internal static ConfigEntry<bool> GrabLog;

        /// <summary>
        /// Log is assigned before anything else so later steps can log. All entries are bound
        /// before JellyVariants.Init and PatchAll, so any patch or init code that reads them finds
        /// them set.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // If the config file already holds a value for a section and key, Bind returns that
            // value rather than the default given here.
            SpeedJelly = Config.Bind("Jelly", "Speed", 1f, "Movement speed multiplier for the Jelly (0.1 to 3).");
            DamageJelly = Config.Bind("Jelly", "Damage", 2, "Damage the Jelly deals to a swallowed player every damage interval (0 to 100; 0 turns digestion off).");

            JammyEnabled = Config.Bind("Jammy", "Enabled", true, "Lets the Jammy spawn in levels you host. Off, it is kept out of the enemy pick.");
            JammySplitCount = Config.Bind("Jammy", "SplitCount", 2, "How many Mini-Jammys a Jammy splits into when it dies (0 to 6; 0 = no split).");
            SpeedJammy = Config.Bind("Jammy", "Speed", 1f, "Movement speed multiplier for the Jammy (0.1 to 3).");
            DamageJammy = Config.Bind("Jammy", "Damage", 4, "Damage the Jammy deals to a swallowed player every damage interval (0 to 100; 0 turns digestion off).");

            MiniSize = Config.Bind("MiniJammy", "Size", 0.4f, "Size of the Mini-Jammy relative to the Jelly (0.3 to 1), read when the prefab is built.");
            MiniMass = Config.Bind("MiniJammy", "Mass", 1.5f, "Mass of the Mini-Jammy's body (0.2 to 10). In a room the host's value is used.");
            MiniGrabUpgrades = Config.Bind("MiniJammy", "GrabUpgrades", 2, "Strength upgrades a player needs to hold a Mini-Jammy (0 to 50).");
            MiniCartEscapeSpeed = Config.Bind("MiniJammy", "CartEscapeSpeed", 1.8f, "Speed multiplier of a Mini-Jammy fleeing from a cart (0.5 to 4).");
            SpeedMiniJammy = Config.Bind("MiniJammy", "Speed", 1f, "Movement speed multiplier for the Mini-Jammy (0.1 to 3).");
            DamageMiniJammy = Config.Bind("MiniJammy", "Damage", 2, "Damage the Mini-Jammy deals to a swallowed player every damage interval (0 to 100; 0 turns digestion off).");

            PounceWindupSeconds = Config.Bind("Pounce", "WindupSeconds", 0.4f, "Wind-up before a pounce, in seconds (0 to 1). In a room the host's value is used.");

            PatrolZoneStay = Config.Bind("Patrol", "ZoneStay", 40f, "Once at a loot zone, patrol around it this long before picking the next (seconds).");
            PatrolLootPull = Config.Bind("Patrol", "LootPull", 1f, "How strongly loot draws the loot patrol (0 = not at all).");
            PatrolItemsPerZone = Config.Bind("Patrol", "ItemsPerZone", 1, "Items a cube takes from an area before its loot cooldown (at least 1).");
            PatrolItemCooldown = Config.Bind("Patrol", "ItemCooldown", 45f, "After taking its share, a cube ignores loose loot and wanders away for this long (seconds).");

            ExtractionStickySpeed = Config.Bind("Extraction", "StickySpeed", 0.1f, "Speed multiplier while a cube is on a switched-on extraction pad (0 to 1).");
            ExtractionStickyArea = Config.Bind("Extraction", "StickyArea", 0.6f, "Part of the extraction pad, around its middle, that is sticky (0.1 to 1).");

            AbsorbHeads = Config.Bind("Items", "AbsorbHeads", true, "Cubes absorb a dead player's head; friends have to get it out to revive them.");
            PitItemGrace = Config.Bind("Items", "PitItemGrace", 5f, "Seconds items dropped by a cube killed in a pit can't break (0 to 30; 0 = off).");

            RescueGrabHelps = Config.Bind("Players", "RescueGrabHelps", true, "Teammates grabbing a cube fill the escape meter of the players inside.");
            EscapeHintMode = Config.Bind("Players", "EscapeHint", HintMode.OncePerCampaign, "When to show the escape hint: OncePerCampaign, Always or Never.");

            InsideTintJelly = Config.Bind("Inside", "TintJelly", 0.2f, "Alpha of the screen tint while inside a Jelly (0 = off).");
            InsideTintJammy = Config.Bind("Inside", "TintJammy", 0.07f, "Alpha of the screen tint while inside a Jammy or Mini-Jammy (0 = off).");
            InsideVoiceCutoff = Config.Bind("Inside", "VoiceCutoff", 725f, "Low-pass cutoff (Hz) of the voice of a player inside a cube (0 = no muffling).");
            InsideVoiceVolume = Config.Bind("Inside", "VoiceVolume", 0.8f, "Volume cap of the voice of a player inside a cube, as a fraction of its own volume.");

            AudioHopVolume = Config.Bind("Audio", "HopVolume", 3f, "Volume of the hop and pop sounds (0 to 4; 0 = silent).");

            AnimSquashStretch = Config.Bind("Animation", "SquashStretch", 0.8f, "Amount of squash and stretch (0 = none).");
            AnimHopHeight = Config.Bind("Animation", "HopHeight", 0.8f, "Height of the hop (0 = none).");
            AnimWiggle = Config.Bind("Animation", "Wiggle", 0.8f, "Amount of wiggle and corner lag (0 = none).");

            MeldEnabled = Config.Bind("Meld", "Enabled", true, "Dents the cube's mesh against its surroundings.");
            MeldMaxDistance = Config.Bind("Meld", "MaxDistance", 30f, "Beyond this distance from the camera the plain mesh is drawn (metres, at least 1).");
            MeldFullDistance = Config.Bind("Meld", "FullDistance", 12f, "Within this distance from the camera a cube gets the full meld (metres).");
            MeldFullCubes = Config.Bind("Meld", "FullCubes", 3, "How many of the nearest cubes get the full meld.");
            CrowdCubes = Config.Bind("Meld", "CrowdCubes", 4, "More live cubes than this: fewer get the full rate and reduced ones update less often (at least 1).");
            MeldWobble = Config.Bind("Meld", "Wobble", 1f, "Wobble of the meld mesh (0 = none).");
            LookHaze = Config.Bind("Meld", "Haze", 0.2f, "Alpha of the hazy outer layer (0 to 1).");

            PerfLog = Config.Bind("Performance", "Log Perf", false, "Every five seconds, log how many cubes are in each meld mode and what the mod's work costs per frame.");

            GrabLog = Config.Bind("Debug", "GrabLog", false, "Log what a grab aimed at a cube hit, and the grab state.");

            // This runs before the patches are applied.
            JellyVariants.Init();
            // PatchAll applies every class marked [HarmonyPatch] in this assembly, including all
            // the patch classes below.
            new Harmony(GUID).PatchAll();
        }
    }

    /// <summary>
    /// A Harmony prefix on PlayerDeathHead.Revive. Returning false skips the game's revive for that
    /// call.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDeathHead), "Revive")]
    internal static class JellyCorpseGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerDeathHead __instance)
        {
            // Only a head that is triggered and inside an extraction point is examined. Any other
            // revive goes ahead unchanged.
            if (__instance == null || !__instance.triggered || !__instance.inExtractionPoint)
            {
                return true;
            }
            // The revive is held back only when JellyController reports that a cube holds this
            // head.
            if (!JellyController.IsHeadHeld(__instance))
            {
                return true;
            }

            // Falls back to a generic name so the log line still reads correctly when the head has
            // no avatar.
            string who = __instance.playerAvatar != null ? __instance.playerAvatar.playerName : "a player";
            Plugin.Log?.LogDebug($"Not reviving {who}: their head is still inside a jelly cube.");
            return false;
        }
    }

    /// <summary>
    /// Decides which damage reaches a cube or its passengers. A cube with damageImmunity takes
    /// damage only inside an "allowed" scope: a pit, an extraction point or an explosion inside its
    /// body. A shielded passenger takes damage only through ApplyDigest. The scopes are counters,
    /// not flags, so nested scopes unwind correctly.
    /// </summary>
    [HarmonyPatch]
    internal static class JellyDamage
    {
        /// <summary>
        /// Above zero means the EnemyHealth.Hurt currently running was opened by Allow or by
        /// EnemyHurtPrefix. Example: Allow called inside an allowed EnemyHurt raises it to 2, then
        /// drops it back to 1.
        /// </summary>
        private static int _allowDepth;
        /// <summary>
        /// Shared by all cubes, so the "immune" log line appears at most once a second in total.
        /// </summary>
        private static float _nextBlockedLog;

        /// <summary>
        /// Runs the given hurt call with damage allowed. The finally block lowers the counter even
        /// if hurt throws, so later damage is not let through by mistake.
        /// </summary>
        internal static void Allow(Action hurt)
        {
            _allowDepth++;
            try
            {
                hurt();
            }
            finally
            {
                _allowDepth--;
            }
        }

        /// <summary>
        /// Prefix on EnemyHealth.Hurt. It can change the damage through the ref argument, or return
        /// false to cancel the hit.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        [HarmonyPrefix]
        private static bool HurtPrefix(EnemyHealth __instance, ref int _damage)
        {
            // Allowed path. Non-cube enemies also land here while a scope is open, and they pass
            // straight through.
            if (_allowDepth > 0)
            {
                JellyController allowedJelly = __instance.GetComponent<JellyController>();
                // A freshly split Mini-Jammy ignores even allowed damage. The exception is 99999
                // or more, the value this class treats as a fall out of the level.
                if (allowedJelly != null && allowedJelly.SplitProtected && _damage < 99999)
                {
                    Plugin.Log?.LogDebug($"{allowedJelly.name}: fresh Mini-Jammy shrugged off {_damage} damage (split protection).");
                    return false;
                }

                // For an explosion inside the body, when the cube's explosionInsideKills is set,
                // damage is lifted above the remaining health. Example: healthCurrent 300 and
                // damage 50 give Max(50, 1300) = 1300.
                if (_insideExplosionDepth > 0)
                {
                    if (allowedJelly != null && allowedJelly.explosionInsideKills)
                    {
                        _damage = Mathf.Max(_damage, __instance.healthCurrent + 1000);
                    }
                }
                return true;
            }

            // Outside an allowed scope, only cubes with damageImmunity are protected. Every other
            // enemy takes the hit normally.
            JellyController jelly = __instance.GetComponent<JellyController>();
            if (jelly == null || !jelly.damageImmunity)
            {
                return true;
            }
            // Damage of 99999 or more is handled as falling out of the level. If RecoverFromVoid
            // puts the cube back, the hit is cancelled. If it fails, the hit goes through and
            // kills it.
            if (_damage >= 99999)
            {
                if (jelly.RecoverFromVoid("out of the level"))
                {
                    return false;
                }

                Plugin.Log?.LogDebug("Jelly fell out of the level and couldn't be put back: killed.");
                return true;
            }

            if (Time.time >= _nextBlockedLog)
            {
                _nextBlockedLog = Time.time + 1f;
                Plugin.Log?.LogDebug($"Jelly shrugged off {_damage} damage (immune).");
            }
            // Called for every blocked hit, unlike the log line above, which is throttled.
            jelly.OnDamageBlocked();
            return false;
        }

        /// <summary>
        /// Opens an allowed scope around HurtCollider.EnemyHurt when the collider is an allowed
        /// source. __state carries the outcome to the finalizer: 0 means nothing opened, 1 means an
        /// allow scope, and 2 means an allow scope plus the inside-explosion scope.
        /// </summary>
        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        [HarmonyPrefix]
        private static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy, out int __state)
        {
            // An out parameter must be assigned on every path. Zero tells the finalizer there is
            // nothing to undo.
            __state = 0;
            if (_enemy == null)
            {
                return;
            }

            JellyController jelly = _enemy.GetComponent<JellyController>();
            if (jelly == null)
            {
                return;
            }

            string source = AllowedSource(__instance, jelly);
            if (source != null)
            {
                Plugin.Log?.LogDebug($"Jelly hit by {source} ({__instance.name}): damage allowed.");
                // These flags compare against the exact strings AllowedSource returns, so changing
                // a label there also changes what is reported here.
                jelly.NoteAllowedHit(source == "the extraction point", source == "a pit");
                // The scope stays open until the finalizer runs. Any EnemyHealth.Hurt reached from
                // inside EnemyHurt therefore takes the allowed path.
                _allowDepth++;
                __state = 1;

                if (source == ExplosionInside)
                {
                    _insideExplosionDepth++;
                    __state = 2;
                }
            }
        }

        /// <summary>
        /// Harmony finalizers run even when the original throws, so the counters raised in the
        /// prefix are always lowered again.
        /// </summary>
        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        [HarmonyFinalizer]
        private static void EnemyHurtFinalizer(int __state)
        {
            if (__state > 0)
            {
                _allowDepth--;
            }
            if (__state == 2)
            {
                _insideExplosionDepth--;
            }
        }

        /// <summary>
        /// Non-zero only between EnemyHurtPrefix and its finalizer, and HurtPrefix reads it only on
        /// the allowed path.
        /// </summary>
        private static int _insideExplosionDepth;
        /// <summary>
        /// Shared by AllowedSource and EnemyHurtPrefix so the returned label and the check for it
        /// cannot drift apart.
        /// </summary>
        private const string ExplosionInside = "an explosion inside it";

        /// <summary>
        /// Throttles the shield log to once a second across all cubes.
        /// </summary>
        private static float _nextShieldLog;

        /// <summary>
        /// Prefix on PlayerHealth.Hurt. The player's photon ViewID is looked up in
        /// JellyController.Holding to find the cube that holds them.
        /// </summary>
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        [HarmonyPrefix]
        private static bool PlayerHurtPrefix(PlayerHealth __instance, int damage, int enemyIndex)
        {
            PlayerAvatar avatar = __instance.playerAvatar;
            // Damage goes through normally if the player has no view, is not held, is held by a
            // destroyed cube, or by a cube that does not shield passengers.
            if (avatar == null || avatar.photonView == null ||
                !JellyController.Holding.TryGetValue(avatar.photonView.ViewID, out JellyController swallower) ||
                swallower == null || !swallower.shieldPassengers)
            {
                return true;
            }

            // Damage dealt through ApplyDigest is let through.
            if (_digestDepth > 0)
            {
                return true;
            }
            // A swallower that is disabled or inactive gives no shield.
            if (!swallower.isActiveAndEnabled)
            {
                return true;
            }

            if (Time.time >= _nextShieldLog)
            {
                _nextShieldLog = Time.time + 1f;
                Plugin.Log?.LogDebug($"Jelly shielded {avatar.playerName} from {damage} damage (enemy index {enemyIndex}).");
            }
            // Cancels the hit, so the held player takes no damage from other sources.
            return false;
        }

        /// <summary>
        /// Raised only while ApplyDigest is calling Hurt.
        /// </summary>
        private static int _digestDepth;

        /// <summary>
        /// The only route by which a cube damages its own shielded passenger. The counter makes
        /// PlayerHurtPrefix let the call through, and finally lowers it again even if Hurt throws.
        /// A null health does nothing.
        /// </summary>
        internal static void ApplyDigest(PlayerHealth health, int damage, int enemyIndex)
        {
            if (health == null)
            {
                return;
            }

            _digestDepth++;
            try
            {
                health.Hurt(damage, false, enemyIndex, false);
            }
            finally
            {
                _digestDepth--;
            }
        }

        /// <summary>
        /// Sources are tested in order and the first match wins. For example, a pit collider under
        /// an extraction point is reported as "a pit". Null means the hit is not allowed and the
        /// cube's immunity applies.
        /// </summary>
        private static string AllowedSource(HurtCollider collider, JellyController jelly)
        {
            if (collider.deathPit)
            {
                return "a pit";
            }

            // Extraction points are checked before explosions.
            if (collider.GetComponentInParent<ExtractionPoint>() != null)
            {
                return "the extraction point";
            }

            // An explosion only counts when it goes off inside the cube's body.
            if (collider.GetComponentInParent<ParticlePrefabExplosion>() != null &&
                jelly.IsPointInsideBody(collider.transform.position))
            {
                return ExplosionInside;
            }

            return null;
        }
    }

    /// <summary>
    /// Keeps dropped items from being destroyed by an impact or an explosion for a moment -- a jelly's hop out
    /// drops a lamp or a barrel, and that's no way to treat one. The grace ends early as soon as somebody
    /// takes the item back.
    /// </summary>
    internal class JellyDropGuard : MonoBehaviour
    {
        /// <summary>
        /// Grace period floor. A grab also cannot end protection before this much time has passed.
        /// </summary>
        private const float MinTime = 0.75f;
        /// <summary>
        /// An item counts as slow while its rigidbody speed is under this value, in metres per
        /// second.
        /// </summary>
        private const float SettledSpeed = 0.4f;
        private const float SettledTime = 0.4f;

        /// <summary>
        /// One watched item, with the seconds since it was protected and the running seconds it has
        /// stayed slow.
        /// </summary>
        private class Entry
        {
            public PhysGrabObject item;
            public float time;
            public float slowTime;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Per-guard limit, at least MinTime, set once in Protect.
        /// </summary>
        private float _maxTime;

        /// <summary>
        /// Only the host or a single player creates a guard. Each call creates its own GameObject
        /// with its own list. Example: maxTime 0 becomes 0.75, while 5 stays 5. Null items are
        /// skipped. If every item is null, the guard is destroyed on its first Update.
        /// </summary>
        internal static void Protect(List<PhysGrabObject> items, float maxTime)
        {
            if (items == null || items.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            GameObject go = new GameObject("Jelly Drop Guard");
            JellyDropGuard guard = go.AddComponent<JellyDropGuard>();
            guard._maxTime = Mathf.Max(MinTime, maxTime);
            foreach (PhysGrabObject item in items)
            {
                if (item == null)
                {
                    continue;
                }
                guard._entries.Add(new Entry { item = item });
                Protected.Add(item);
            }
        }

        /// <summary>
        /// Reads the static set, so it answers for items watched by any guard.
        /// </summary>
        internal static bool IsProtected(PhysGrabObject item)
        {
            return item != null && Protected.Contains(item);
        }

        /// <summary>
        /// Shared across all guards. If two guards watch the same item, whichever drops it first
        /// removes it from the set.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> Protected = new HashSet<PhysGrabObject>();

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                // A destroyed item, or one without a rigidbody, is dropped from both the list and
                // the set.
                if (entry.item == null || entry.item.rb == null)
                {
                    Protected.Remove(entry.item);
                    _entries.RemoveAt(i);
                    continue;
                }
                entry.time += dt;

                bool held = entry.item.playerGrabbing.Count > 0;
                // A kinematic body counts as still. The slow timer resets to zero on any faster
                // frame.
                float speed = entry.item.rb.isKinematic ? 0f : entry.item.rb.linearVelocity.magnitude;
                entry.slowTime = speed < SettledSpeed ? entry.slowTime + dt : 0f;

                // Ends on timeout, or on a grab once MinTime has passed. Example with _maxTime 5:
                // an item grabbed at 0.5 s stays protected until just after 0.75 s.
                if (entry.time > _maxTime || (entry.time > MinTime && held))
                {
                    Protected.Remove(entry.item);
                    _entries.RemoveAt(i);
                    continue;
                }

                // Keep renewing the short grace for as long as the item is watched.
                entry.item.OverrideIndestructible(0.15f);
                entry.item.OverrideBreakEffects(0.15f);
            }

            // The guard removes itself once nothing is left to watch.
            if (_entries.Count == 0)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Covers destruction before every entry has ended, such as a scene change. It also prunes
        /// entries whose items were destroyed, which compare equal to null in Unity.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Entry entry in _entries)
            {
                Protected.Remove(entry.item);
            }
            Protected.RemoveWhere(x => x == null);
        }
    }

    /// <summary>
    /// Decides whether to show the escape hint and shows it. Campaign keys that have already seen
    /// the hint are stored one per line in Jelly.hints.txt under the BepInEx config folder.
    /// </summary>
    internal static class JellyEscapeHint
    {
        private const string Text = "Mash [jump] to escape!";

        /// <summary>
        /// Holds the keys loaded from the file, plus "session" once the hint has shown without a
        /// save file.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static bool _loaded;
        /// <summary>
        /// The formatted hint text, built on the first Show and then reused.
        /// </summary>
        private static string _text;

        private static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "Jelly.hints.txt"); }
        }

        /// <summary>
        /// Returns the current save file name. It returns "session" when there is no StatsManager
        /// or the name is empty.
        /// </summary>
        private static string CampaignKey()
        {
            // The current save file names the campaign; without one the hint is tracked per session.
            string save = StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : null;
            if (!string.IsNullOrEmpty(save))
            {
                return save;
            }
            return "session";
        }

        /// <summary>
        /// Loads the file first. With a null config entry, the mode behaves like OncePerCampaign.
        /// Always returns true without marking anything. In the once mode, HashSet.Add returns
        /// false for a key already seen, so each key shows the hint once.
        /// </summary>
        internal static bool ShouldShowAndMark()
        {
            Load();
            string campaign = CampaignKey();

            if (Plugin.EscapeHintMode != null && Plugin.EscapeHintMode.Value == Plugin.HintMode.Never)
            {
                return false;
            }
            if (Plugin.EscapeHintMode != null && Plugin.EscapeHintMode.Value == Plugin.HintMode.Always)
            {
                return true;
            }

            if (!Seen.Add(campaign))
            {
                return false;
            }
            // The session key is kept only in memory, so without a save file the hint comes back
            // after a restart.
            if (campaign != "session")
            {
                Save();
            }
            return true;
        }

        internal static void Show()
        {
            if (ItemInfoUI.instance == null)
            {
                return;
            }
            if (_text == null)
            {
                // Tags in the text are replaced through the game's input display function, with
                // the given markup wrapped around the replacement.
                _text = SemiFunc.InputDisplayReplaceTags(Text, "<color=#fff><u><b>", "</b></u></color>");
            }
            ItemInfoUI.instance.ItemInfoText(null, _text, false);
        }

        /// <summary>
        /// _loaded is set before reading, so a failed read is not retried. Any keys read before the
        /// failure stay in Seen.
        /// </summary>
        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    // Blank lines are ignored and each key is trimmed, so stray spaces in the file
                    // still match.
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            Seen.Add(line.Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Couldn't read the escape hint list: " + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file from Seen, leaving out "session". An I/O error is logged, and
        /// the hint stays marked for this run only.
        /// </summary>
        private static void Save()
        {
            try
            {
                List<string> keep = new List<string>(Seen);
                keep.Remove("session");
                File.WriteAllLines(FilePath, keep);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Couldn't save the escape hint list: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Grabbing against a jelly: while the local player's ray check runs, every active jelly is asked to open
    /// its grab reach from the camera, and it is closed again once the check is done.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class JellyGrabReach
    {
        /// <summary>
        /// Passed to BeginGrabReach. The debug log uses 80% of it, which is 9.6 m.
        /// </summary>
        private const float Range = 12f;
        private static float _logCooldown;

        /// <summary>
        /// Runs only for the local grabber with a camera, and only when at least one cube animation
        /// is active. __state tells the finalizer whether any reach was opened.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PhysGrabber __instance, out bool __state)
        {
            __state = false;
            if (JellyAnimationController.Active.Count == 0 || __instance == null || !__instance.isLocal ||
                __instance.playerAvatar == null || __instance.playerAvatar.localCamera == null)
            {
                return;
            }

            Vector3 camera = __instance.playerAvatar.localCamera.transform.position;
            // Every active cube is asked. __state becomes true if any of them reports that it
            // opened its reach.
            foreach (JellyAnimationController anim in JellyAnimationController.Active)
            {
                if (anim != null && anim.BeginGrabReach(camera, Range))
                {
                    __state = true;
                }
            }

            // Make the moved colliders visible to the ray check.
            if (__state)
            {
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Logging only, for a grab press with GrabLog on. It does not change the grab result.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PhysGrabber __instance, bool _grab)
        {
            if (!_grab || Plugin.GrabLog == null || !Plugin.GrabLog.Value ||
                __instance == null || !__instance.isLocal)
            {
                return;
            }

            // Logs, for a grab press aimed at a jelly's body, what the camera ray hit and the grab state.
            if (Time.unscaledTime < _logCooldown ||
                __instance.playerAvatar == null || __instance.playerAvatar.localCamera == null)
            {
                return;
            }
            // The ray starts from the camera's override transform, which is not necessarily the
            // transform used in the prefix.
            Transform cam = __instance.playerAvatar.localCamera.GetOverrideTransform();
            Ray ray = new Ray(cam.position, cam.forward);

            foreach (JellyAnimationController anim in JellyAnimationController.Active)
            {
                if (anim == null || anim.controller == null)
                {
                    continue;
                }
                // Only a cube whose visual bounds the ray meets within 9.6 m is logged.
                if (!anim.TryVisualBounds(out Bounds bounds) || !bounds.IntersectRay(ray, out float dist) ||
                    dist > Range * 0.8f)
                {
                    continue;
                }

                _logCooldown = Time.unscaledTime + 0.5f;
                string hit = "nothing";
                // Uses the grabber's own layer mask and ignores triggers, so the log shows what
                // the grab ray itself would hit.
                if (Physics.Raycast(ray, out RaycastHit rayHit, Range * 0.8f, __instance.mask, QueryTriggerInteraction.Ignore))
                {
                    hit = anim.OwnsCollider(rayHit.collider)
                        ? $"the cube at {rayHit.distance:0.0} m"
                        : $"{rayHit.collider.name} on {rayHit.transform.name} (layer {LayerMask.LayerToName(rayHit.collider.gameObject.layer)}) at {rayHit.distance:0.0} m";
                }
                Plugin.Log?.LogDebug($"{anim.controller.Name} grab press: aimed at its body {dist:0.0} m away, ray hit {hit}; grab range {__instance.grabRange:0.0} m, grabbed {__instance.grabbed}; {anim.GrabReachDebug}.");
                // At most one cube is logged per press. The first match also starts the 0.5 s
                // cooldown.
                break;
            }
        }

        /// <summary>
        /// Runs even if RayCheck throws. When the prefix opened any reach, EndGrabReach is called
        /// on every active cube, including those that returned false.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(bool __state)
        {
            if (!__state)
            {
                return;
            }
            foreach (JellyAnimationController anim in JellyAnimationController.Active)
            {
                if (anim != null)
                {
                    anim.EndGrabReach();
                }
            }
        }
    }

    /// <summary>
    /// Makes the host's windup and Mini-Jammy mass apply to everyone in a room. The master client
    /// publishes them as Photon room custom properties, and clients read those values instead of
    /// their own settings.
    /// </summary>
    internal static class JellyHostSync
    {
        private const string WindupKey = "Jelly.PounceWindup";
        private const string MiniMassKey = "Jelly.MiniMass";

        /// <summary>
        /// These match the Bind defaults in Plugin and are used whenever an entry is null or no
        /// value has been published.
        /// </summary>
        private const float DefaultWindup = 0.4f;
        private const float DefaultMiniMass = 1.5f;

        private static float _nextPublish;

        /// <summary>
        /// The config value is clamped to 0 to 1 second. Example: 1.5 becomes 1.
        /// </summary>
        private static float LocalWindup
        {
            get { return Plugin.PounceWindupSeconds == null ? DefaultWindup : Mathf.Clamp(Plugin.PounceWindupSeconds.Value, 0f, 1f); }
        }

        private static float LocalMiniMass
        {
            get { return Plugin.MiniMass == null ? DefaultMiniMass : Mathf.Clamp(Plugin.MiniMass.Value, 0.2f, 10f); }
        }

        /// <summary>
        /// Hosts and single players get their own clamped value. Clients get the published value.
        /// </summary>
        internal static float PounceWindup
        {
            get { return Read(WindupKey, LocalWindup, DefaultWindup); }
        }

        internal static float MiniMass
        {
            get { return Read(MiniMassKey, LocalMiniMass, DefaultMiniMass); }
        }

        private static bool IsClient
        {
            get { return SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient; }
        }

        /// <summary>
        /// On a client the local value is never used. Until a float is published under the key, the
        /// client gets the fallback. Example: before the first publish, a client set to 0.8 still
        /// uses 0.4.
        /// </summary>
        private static float Read(string key, float local, float fallback)
        {
            if (!IsClient)
            {
                return local;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (room != null && room.CustomProperties != null && room.CustomProperties.TryGetValue(key, out object value) && value is float published)
            {
                return published;
            }
            return fallback;
        }

        /// <summary>
        /// Does nothing unless it is called regularly. It publishes at most every 2 unscaled
        /// seconds, and only on the master client in multiplayer.
        /// </summary>
        internal static void HostTick()
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient || Time.unscaledTime < _nextPublish)
            {
                return;
            }
            _nextPublish = Time.unscaledTime + 2f;

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }

            // Photon's Hashtable of only the keys whose values differ, so no update is sent when
            // nothing has changed.
            Hashtable changed = new Hashtable();
            Add(room, changed, WindupKey, LocalWindup);
            Add(room, changed, MiniMassKey, LocalMiniMass);
            if (changed.Count > 0)
            {
                room.SetCustomProperties(changed);
            }
        }

        /// <summary>
        /// Skips a key whose published float already approximately equals the value. A missing
        /// value or a non-float value is always rewritten.
        /// </summary>
        private static void Add(Room room, Hashtable changed, string key, float value)
        {
            if (room.CustomProperties != null && room.CustomProperties.TryGetValue(key, out object existing) &&
                existing is float current && Mathf.Approximately(current, value))
            {
                return;
            }
            changed[key] = value;
        }
    }

    /// <summary>
    /// While Jammy is disabled, takes its setup out of the list the enemy pick draws from, as long as
    /// something else is left in that list.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
    internal static class JellyJammySpawnGate
    {
        /// <summary>
        /// Prefix on EnemyDirector.PickEnemies that edits the list passed in before the pick reads
        /// it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(List<EnemySetup> _enemiesList)
        {
            // Does nothing while Jammy is enabled or the entry has not been bound yet.
            if (Plugin.JammyEnabled == null || Plugin.JammyEnabled.Value || _enemiesList == null)
            {
                return;
            }

            string name = JellyVariants.JammySetupName;
            // The match is by setup name. A list holding only one Jammy entry is left as it is.
            // Otherwise RemoveAll takes out every entry with that name.
            if (_enemiesList.Exists(s => s != null && s.name == name) && _enemiesList.Count > 1)
            {
                _enemiesList.RemoveAll(s => s != null && s.name == name);
            }
        }
    }

    /// <summary>
    /// Screen tint while you're riding inside a jelly cube: a translucent wash over the game view in the
    /// cube's own colour, so you know which jelly you're in. It fades in while you're swallowed and out
    /// when you're out.
    /// </summary>
    internal class JellyInsideTint : MonoBehaviour
    {
        /// <summary>
        /// Fade durations in seconds from zero to the target alpha and back.
        /// </summary>
        private const float FadeInTime = 0.25f;
        private const float FadeOutTime = 0.2f;

        /// <summary>
        /// One tint is shared by every cube. The last request in a frame sets the colour.
        /// </summary>
        private static JellyInsideTint _instance;

        private Image _image;
        private Color _color;
        private float _targetAlpha;
        private float _alpha;
        private bool _attached;

        /// <summary>
        /// Called every frame a rider is inside. The tint fades out on its own the frame after the
        /// requests stop.
        /// </summary>
        internal static void Request(JellyController.Variant variant, Color cubeColour)
        {
            // Picks the alpha configured for the variant, falling back to the Bind default. A
            // value of zero or less means no tint and creates nothing.
            float alpha = variant == JellyController.Variant.Jelly
                ? (Plugin.InsideTintJelly != null ? Plugin.InsideTintJelly.Value : 0.2f)
                : (Plugin.InsideTintJammy != null ? Plugin.InsideTintJammy.Value : 0.07f);
            if (alpha <= 0f)
            {
                return;
            }

            // The tint object is created only once the game view exists. Otherwise the request is
            // dropped for this frame.
            if (_instance == null)
            {
                if (RenderTextureMain.instance == null)
                {
                    return;
                }
                GameObject go = new GameObject("JellyMod Inside Tint", typeof(RectTransform));
                _instance = go.AddComponent<JellyInsideTint>();
            }
            _instance.Set(cubeColour, Mathf.Clamp01(alpha));
        }

        private void Set(Color colour, float alpha)
        {
            _color = colour;
            _targetAlpha = alpha;
            _requestFrame = Time.frameCount;
        }

        /// <summary>
        /// Starts far in the past so a new tint does not count as requested until Set runs.
        /// </summary>
        private int _requestFrame = -10;

        /// <summary>
        /// Destroys itself when the game view goes away. It attaches on its first Update.
        /// </summary>
        private void Update()
        {
            if (RenderTextureMain.instance == null)
            {
                Destroy(gameObject);
                return;
            }

            if (!_attached)
            {
                Attach();
            }

            // A request this frame or the previous one counts, so the order of Update and Request
            // within a frame does not matter. Example: a request at frame 100 still counts at
            // frame 101, but the tint fades from frame 102.
            bool asked = Time.frameCount - _requestFrame <= 1;
            float target = asked ? _targetAlpha : 0f;
            // The rate covers the full target alpha in the fade time. Example: target 0.2 gives
            // 0.8 per second in, reaching it in 0.25 s, and 1 per second out. The 0.01 floor keeps
            // the rate above zero.
            float speed = Mathf.Max(0.01f, _targetAlpha) / (asked ? FadeInTime : FadeOutTime);
            _alpha = Mathf.MoveTowards(_alpha, target, speed * Time.deltaTime);

            // The image is turned off once it is effectively transparent, so it is not drawn at
            // alpha near zero.
            _image.enabled = _alpha > 0.001f;
            _image.color = new Color(_color.r, _color.g, _color.b, _alpha);
        }

        private void Attach()
        {
            Transform game = RenderTextureMain.instance.transform;
            RectTransform rect = (RectTransform)transform;

            // When the game view is a UI element under a canvas, the tint goes into it as its last child;
            // otherwise it brings its own overlay canvas.
            bool inGame = game is RectTransform && game.GetComponentInParent<UnityEngine.Canvas>() != null;
            if (inGame)
            {
                transform.SetParent(game, false);
                transform.SetAsLastSibling(); // above the level image
                gameObject.layer = game.gameObject.layer;
            }
            else if (GetComponent<UnityEngine.Canvas>() == null)
            {
                Canvas canvas = gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Given a low sorting order. DontDestroyOnLoad is applied only to this standalone
                // canvas, not in the branch where the tint is parented to the game view.
                canvas.sortingOrder = -100;
                DontDestroyOnLoad(gameObject);
            }

            // Stretches the tint over its whole parent or canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            transform.localScale = Vector3.one;

            if (_image == null)
            {
                _image = gameObject.AddComponent<Image>();
            }
            // The tint does not take UI raycasts, so clicks pass through it.
            _image.raycastTarget = false;
            _image.enabled = false;
            _attached = true;
            Plugin.Log?.LogDebug(inGame
                ? "Inside tint: on the game view (under the HUD)."
                : "Inside tint: own screen overlay (game view isn't a UI image).");
        }

        /// <summary>
        /// Clears the shared reference so the next Request builds a new tint.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }

    /// <summary>
    /// Items a jelly holds aren't destroyed through DestroyObject unless the call is forced; grenades and
    /// mines are still let through.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    internal static class JellyItemGuard
    {
        /// <summary>
        /// Forced destruction always goes through. Only items listed in
        /// JellyController.HeldItemOwners with a live owner are held back.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PhysGrabObjectImpactDetector __instance, bool forced)
        {
            if (forced || __instance == null)
            {
                return true;
            }
            PhysGrabObject obj = __instance.physGrabObject;
            if (obj == null || !JellyController.HeldItemOwners.TryGetValue(obj, out JellyController owner) || owner == null)
            {
                return true;
            }
            // Grenades and mines still go off.
            if (obj.GetComponent<ItemGrenade>() != null || obj.GetComponent<ItemMine>() != null)
            {
                return true;
            }
            return false;
        }
    }
}
