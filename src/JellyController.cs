/*
 * Runs a host-side state machine for a slow cube enemy that roams toward loot, leaps at players,
 * holds players and items inside its body, and releases them when it dies. Each frame, Update on
 * the host runs the Mini-Jammy cart logic first, then the current state, then ticks for passenger
 * damage, item absorption, knock-backs and the position guards; FixedUpdate moves an oozing body
 * and pulls held players and items toward their spots. Clients only run local ticks (the trapped
 * player's Jump mashing, blocking grabs on held things, the cart warning countdown) and learn
 * state, absorptions and releases through RPCs checked by SemiFunc.MasterOnlyRPC. The static
 * Holding, HeldItemOwners and HeldBodies tables are shared by every instance, so one cube cannot
 * take a player or item another cube already holds. Players and items draw on a single point
 * budget, with an optional cap on how many things are held, and the loot patrol scores level
 * points by nearby valuables to choose where to roam.
 */
using BepInEx.Configuration;
using Photon.Pun;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace JellyMod;

/// <summary>
/// Jelly: a slow, persistent gelatinous cube that patrols toward loose loot, absorbs
/// items and up to two players (who can mash Jump or be pulled out by teammates) and
/// releases everything when it dies.
///
/// The same script runs on all three variants (Jelly, Jammy, Mini-Jammy); only the
/// config values differ. A Jammy splits into Mini-Jammies on death, and a Mini-Jammy
/// placed in a cart calms down for a while and then escapes from it.
/// </summary>
[RequireComponent(typeof(PhotonView))]
public class JellyController : MonoBehaviour
{
    /// <summary>
    /// Selects which config entries SpeedMultiplier and DamagePerTick read; Jammy also splits on
    /// death, and MiniJammy (IsMini) alone gets the cart behaviour, split protection and the fixed
    /// mass from MiniWeightTick.
    /// </summary>
    public enum Variant { Jelly, Jammy, MiniJammy }

    /// <summary>
    /// Only the host changes this through UpdateState, which sends the new value to clients. Roam,
    /// Investigate, Chase and Leave are the move states (IsMoveState) that let an ooze continue
    /// across a state change.
    /// </summary>
    public enum State { Spawn, Idle, Roam, Investigate, Stun, Leave, Chase, Pounce }

    /// <summary>
    /// Mini-Jammy only: None, then Calm while it sits in a cart, Warn while it shakes, Flee during
    /// the leap and run, then back to None. The host sends each change to clients so they can show
    /// the warning.
    /// </summary>
    internal enum CartPhase { None, Calm, Warn, Flee }

    /// <summary>
    /// None means the object can't be absorbed; Cost turns each other size into points, and Head
    /// marks a dead player's head that blocks their revive while held.
    /// </summary>
    private enum ItemSize { None, Tiny, Small, Medium, Big, Head }

    /// <summary>
    /// Host-only record of one absorbed player. Every machine keeps the matching view ID in
    /// _absorbedViewIds instead.
    /// </summary>
    private class Passenger
    {
        public PlayerAvatar player;
        public int viewId;
        /// <summary>
        /// Counts down to the next digest; it starts at damageInterval, so the first damage lands
        /// one interval after the absorb.
        /// </summary>
        public float damageTimer;
        /// <summary>
        /// Counts down to the next renewal of the player's tumble override, which
        /// PassengerDamageTick does every 0.25 s.
        /// </summary>
        public float overrideTimer;
        /// <summary>
        /// Escape meter: raised by the player's own mashes and by teammates grabbing the body,
        /// drained every frame by escapeDecayPerSecond; reaching escapeRequired frees the player.
        /// </summary>
        public float escape;
        /// <summary>
        /// Seconds of Spewer puke seen in the current stream, added in SpewerCheckInterval steps;
        /// when the puke stops, this length decides whether the stream kills the Jelly.
        /// </summary>
        public float pukeTime;
        /// <summary>
        /// Time the player has been farther than the snag distance from its hold target; after 0.2
        /// s PassengerHoldPhysics teleports them back.
        /// </summary>
        public float snagTimer;
    }

    /// <summary>
    /// One absorbed object. Unlike Passenger it exists on every machine: the host adds it in
    /// AbsorbItem and clients add it in ItemAbsorbRPC with the host's cost and slot.
    /// </summary>
    private class HeldItem
    {
        public PhysGrabObject item;
        public int cost;
        /// <summary>
        /// Index into SlotOffset (0 to 15), or -1 for a lit explosive or when every slot is taken,
        /// which puts the item at the body centre.
        /// </summary>
        public int slot;
        /// <summary>
        /// Half of the item's largest bounding-box side. FitInside and ClampAxis use it to keep the
        /// whole item, not just its centre, inside the body.
        /// </summary>
        public float radius;
        public float snagTimer;
        /// <summary>
        /// Random angle from 0 to 2π, so held items bob and spin out of step with each other.
        /// </summary>
        public float phase;
        /// <summary>
        /// Target from the previous physics step; the difference gives the velocity the item should
        /// match as the box moves.
        /// </summary>
        public Vector3 lastTarget;
        public bool hasLastTarget;
        /// <summary>
        /// Set when the object is a dead player's head; the head is dropped once IsLiveHead turns
        /// false for it (the player was revived).
        /// </summary>
        public PlayerDeathHead head;
    }

    [Header("Variant")]
    [Tooltip("Set by JellyVariants on the runtime Jammy / Mini-Jammy prefabs. The bundle's prefab is Jelly.")]
    public Variant variant = Variant.Jelly;

    [Tooltip("Tint of the hazy outer layer (JellyMeld).")]
    public Color hazeColor = new Color(0.43f, 0.7f, 0.4f);
    [Tooltip("Jammy: how many Mini-Jammys it splits into. Config [Jammy] SplitCount overrides.")]
    public int splitCount = 2;
    [Tooltip("Jammy: how far from the centre the Mini-Jammys appear (metres).")]
    public float splitSpread = 0.7f;
    [Tooltip("Mini-Jammy: after popping out of a split it ignores players (no chasing) and can't absorb anything for this long (seconds).")]
    public float spawnGrace = 3f;

    [Header("Movement (design: patrols slowly but persistently)")]
    [Tooltip("NavMesh speed while roaming.")]
    public float roamSpeed = 1.5f;
    public float roamAcceleration = 4f;
    [Tooltip("NavMesh speed while walking to a noise.")]
    public float investigateSpeed = 2.5f;
    public float investigateAcceleration = 6f;
    [Tooltip("NavMesh speed while leaving the area.")]
    public float leaveSpeed = 3f;
    public float leaveAcceleration = 8f;
    [Tooltip("NavMesh speed while chasing a player it can see.")]
    public float chaseSpeed = 2.6f;
    public float chaseAcceleration = 6f;
    [Tooltip("Speed multiplier when fully squeezed through a gap (design: squeezing slows it).")]
    public float squeezedSpeedFactor = 0.45f;

    [Header("Timing")]
    public float idleTimeMin = 2f;
    public float idleTimeMax = 5f;
    [Tooltip("Give up on a roam/investigate target after being stuck this long.")]
    public float stuckGiveUpTime = 5f;
    [Tooltip("After finishing an investigation, ignore noises for this long.")]
    public float visionCooldown = 4f;
    [Tooltip("Stop chasing after not seeing the target for this long, then go to where it was last seen.")]
    public float chaseLoseTime = 6f;

    [Header("Pounce")]
    [Tooltip("Pounce when the target is closer than this (metres, horizontal) and in clear view.")]
    public float pounceRange = 4f;
    [Tooltip("Don't pounce if the target is more than this far above or below.")]
    public float pounceMaxHeightDifference = 1.5f;
    [Tooltip("How long the leap takes to reach the target (seconds).")]
    public float pounceFlightTime = 0.55f;
    [Tooltip("Extra height added to the top of the arc (metres).")]
    public float pounceArcHeight = 0.6f;
    [Tooltip("Total time in the Pounce state before going back to chasing.")]
    public float pounceDuration = 1.4f;
    [Tooltip("Wait this long after a pounce before pouncing again.")]
    public float pounceCooldown = 2f;

    [Header("Absorb (design: 2 live players, 2 dmg/s, released on death)")]
    [Tooltip("A player this close to Jelly's centre during a pounce gets absorbed.")]
    public float absorbRadius = 1.8f;
    /// <summary>
    /// Checked by both CanTakePlayer and CanHunt, so at this count the Jelly also stops chasing.
    /// </summary>
    public int maxAbsorbedPlayers = 2;
    public int damagePerTick = 2;
    public float damageInterval = 1f;
    [Tooltip("How hard the absorbed player is pulled to the centre of the cube.")]
    public float holdForce = 12f;
    [Tooltip("Push given to released players when Jelly dies.")]
    public float releaseForce = 6f;
    [Tooltip("Where inside the cube players float, relative to the body's centre (metres up).")]
    public float holdHeightOffset;

    [Header("Escape (mash Jump, or teammates grab Jelly)")]
    [Tooltip("Escape meter needed to get out.")]
    public float escapeRequired = 100f;
    [Tooltip("Meter added per Jump press, times the trapped player's grab strength (1 + 0.2 per strength upgrade).")]
    public float escapePerMash = 2.6f;
    [Tooltip("Meter added per second for each teammate grabbing Jelly, times their grab strength.")]
    public float escapePerGrabberPerSecond = 15f;
    [Tooltip("Meter lost per second, so slow mashing doesn't work.")]
    public float escapeDecayPerSecond = 3f;
    [Tooltip("After escaping, Jelly can't re-absorb that player for this long.")]
    public float escapeImmunityTime = 8f;

    [Header("Stuck hop (stairs, ledges)")]
    [Tooltip("Hop when the body is stuck behind where the pathfinding wants it (stairs, steps, clutter).")]
    public bool stuckHopEnabled = true;
    [Tooltip("How long it has to be stuck before hopping (seconds).")]
    public float stuckHopDelay = 0.35f;
    [Tooltip("Upward speed of the hop (m/s); more when the path goes up.")]
    public float stuckHopUp = 4.5f;
    [Tooltip("Forward speed of the hop (m/s).")]
    public float stuckHopForward = 2.5f;
    public float stuckHopCooldown = 0.7f;

    [Header("Ooze through")]
    [Tooltip("When Jelly's body is snagged (a bench, a prop, a door frame, a step) while it wants to move, it oozes along its path through the obstacle instead of grinding against it. Replaces the stuck hop.")]
    public bool oozeEnabled = true;
    [Tooltip("How long it has to be snagged before oozing (seconds).")]
    public float oozeDelay = 0.4f;
    [Tooltip("Ooze speed as a fraction of the current state's speed.")]
    public float oozeSpeedFactor = 0.85f;
    [Tooltip("Ooze at least this long before checking whether the body is clear (seconds).")]
    public float oozeMinTime = 0.35f;
    [Tooltip("Normally stop oozing after this long (seconds); keeps going up to twice this while still inside something.")]
    public float oozeMaxTime = 3f;
    public float oozeCooldown = 0.5f;

    [Header("Protecting players inside")]
    [Tooltip("Players inside are invisible to other monsters and only take damage from this Jelly.")]
    public bool shieldPassengers = true;
    [Tooltip("Damage per second Jelly takes while a Spewer attached to a player inside is puking (acid from the inside).")]
    public float spewerAcidDamagePerSecond = 10f;
    [Tooltip("A full Spewer acid stream inside Jelly kills it when the stream ends.")]
    public bool spewerStreamKills = true;
    [Tooltip("A stream at least this long (seconds) counts as full.")]
    public float spewerKillMinStream = 1f;

    [Header("Gelatinous body")]
    [Tooltip("Only explosions inside it, the extraction point and pits can hurt Jelly. Untick to make it killable by anything (testing).")]
    public bool damageImmunity = true;
    [Tooltip("An explosion counts as inside if its centre is within the visible cube, shrunk by this much (metres) so a blast just touching the outside doesn't count.")]
    public float explosionInsideMargin = 0.15f;
    [Tooltip("An explosion inside the body (a swallowed grenade or mine) kills Jelly outright.")]
    public bool explosionInsideKills = true;

    /// <summary>
    /// ContentsFull counts players plus held items, lit explosives included. When this is 1,
    /// ItemHoldPhysics puts the single item at the centre instead of a slot.
    /// </summary>
    [Tooltip("Most things (players + items) it can hold at once, whatever their points. 0 = no limit (Jelly, Jammy). Mini-Jammy = 1: one tiny item, one small item or one player.")]
    public int maxContents;
    [Tooltip("Once it holds maxContents things it goes inert: patrols only, never chases, pounces, knocks or investigates. Mini-Jammy only. Lit explosives are still swallowed.")]
    public bool inertWhenFull;

    [Header("Items (point system)")]
    [Tooltip("Jelly absorbs loose items it moves over.")]
    public bool itemAbsorbEnabled = true;
    [Tooltip("Total points Jelly can hold. Items and players each cost points.")]
    public int capacityPoints = 16;
    public int tinyPoints = 1;
    public int smallPoints = 2;
    public int mediumPoints = 4;
    public int bigPoints = 8;
    [Tooltip("Points each absorbed player takes up.")]
    public int playerPoints = 4;
    [Tooltip("Points a dead player's head (Semibot head) takes up. Friends have to get it out to revive them.")]
    public int headPoints = 2;
    [Tooltip("A lit grenade or armed mine is always swallowed, even when full, and costs nothing.")]
    public bool alwaysAcceptLitExplosives = true;
    [Tooltip("How often the host checks for items inside the body (seconds).")]
    public float itemCheckInterval = 0.05f;
    [Tooltip("An item counts as inside if its centre is within the visible cube, shrunk by this much (metres).")]
    public float itemInsideMargin = 0.1f;
    [Tooltip("How hard held items are pulled to their spot inside the cube.")]
    public float itemHoldForce = 22f;
    [Tooltip("How far held items bob up and down while floating (metres).")]
    public float itemBob = 0.06f;
    [Tooltip("A held item stuck this far from its spot (snagged on a door frame during an ooze) is moved back inside (metres).")]
    public float itemSnagDistance = 0.8f;
    [Tooltip("Push given to items when they fall out of a dead Jelly (m/s).")]
    public float itemReleaseForce = 3f;
    [Tooltip("Items that fall out of a dead Jelly can't break for this long (seconds). Grabbing one ends it early.")]
    public float itemDropProtectMax = 6f;

    [Header("Full Jelly")]
    [Tooltip("When Jelly has no room for a player, touching one knocks them away instead (m/s). No damage.")]
    public float fullKnockForce = 7f;
    [Tooltip("Safety limit: the same player can't be knocked twice within this long (seconds). After a knock Jelly also ignores that player for escapeImmunityTime, the same as after an escape.")]
    public float fullKnockCooldown = 5f;

    [Header("Item seeking (design: prefers areas with more items)")]
    [Tooltip("Loot patrol: roam toward and around areas with lots of valuables (v0.4.8, see JellyPatrol).")]
    public bool roamTowardItems = true;
    [Tooltip("Unused since v0.4.8 (the loot patrol scores the whole level). Kept so the prefab still loads cleanly.")]
    public int roamCandidates = 8;
    [Tooltip("Valuables within this distance of a level point count toward its score (metres).")]
    public float roamItemRadius = 8f;
    [Tooltip("While idle or roaming, head straight for a loose item it fits that is this close (metres).")]
    public float itemSeekRange = 6f;
    public float itemSeekInterval = 0.5f;

    [Header("Loot patrol")]
    [Tooltip("How often the host rescores the whole level for loot (seconds).")]
    public float lootScanInterval = 3f;
    [Tooltip("Once at a loot zone, patrol around it this long before picking the next (seconds). Config [Patrol] ZoneStay overrides.")]
    public float lootZoneStay = 40f;
    [Tooltip("While at a zone, roam to level points within this distance of it (metres).")]
    public float lootZoneRadius = 12f;
    [Tooltip("Counts as arrived at the zone within this distance (metres).")]
    public float lootZoneArriveDistance = 6f;
    [Tooltip("A zone visited this recently is much less likely to be picked again (seconds).")]
    public float lootZoneMemory = 90f;
    [Tooltip("Give up on reaching a zone after this many roams that didn't get there.")]
    public int lootZoneMaxTries = 3;
    [Tooltip("Leave a zone early once its loot score falls below this.")]
    public float lootZoneMinScore = 0.5f;
    [Tooltip("Distance falloff when choosing a zone: score is divided by (1 + distance / this) (metres).")]
    public float lootZoneDistanceFalloff = 35f;
    [Tooltip("Items Jelly takes from an area before its loot cooldown. Config [Patrol] ItemsPerZone overrides.")]
    public int lootItemsPerZone = 1;
    [Tooltip("After taking its share, Jelly ignores loose loot and wanders away for this long (seconds). Config [Patrol] ItemCooldown overrides.")]
    public float lootCooldown = 45f;

    [Header("Sticky extraction pad")]
    [Tooltip("Speed multiplier while Jelly is on a switched-on extraction pad. Config [Extraction] StickySpeed overrides.")]
    public float stickyPadSpeed = 0.1f;

    /// <summary>
    /// Gates the verbose debug lines for state changes, oozes, pad contact and loot zones;
    /// NonSerialized keeps it off the prefab.
    /// </summary>
    [System.NonSerialized]
    public bool logStateChanges;
    /// <summary>
    /// Authoritative on the host; clients overwrite it from UpdateStateRPC.
    /// </summary>
    public State currentState;

    /// <summary>
    /// Random.Range with ints excludes its upper bound, so CartTick's CartCalmMax + 1 gives a whole
    /// number of calm seconds from 10 to 30.
    /// </summary>
    private const int CartCalmMin = 10;
    private const int CartCalmMax = 30;
    /// <summary>
    /// Length of the shaking phase before the Mini-Jammy leaps out; also the divisor for
    /// CartWarnProgress.
    /// </summary>
    private const float CartWarnSeconds = 3f;
    private const float CartFleeMax = 4f;
    /// <summary>
    /// Longest leap out of a cart, in metres; StartCartEscape tries shorter distances when there is
    /// no walkable spot that far.
    /// </summary>
    private const float CartLeapDistance = 9f;
    /// <summary>
    /// A Mini-Jammy with no player within this many metres for CartAbandonSeconds in a row escapes
    /// the cart early.
    /// </summary>
    private const float CartAbandonRadius = 10f;
    private const float CartAbandonSeconds = 8f;
    /// <summary>
    /// Spewer checks in PassengerDamageTick run at this interval, and each check that sees puking
    /// adds this much to the stream length.
    /// </summary>
    private const float SpewerCheckInterval = 0.1f;
    /// <summary>
    /// Seconds of SplitProtected after a Mini-Jammy is prepared or spawned from a split.
    /// </summary>
    private const float SplitProtectSeconds = 1.5f;
    /// <summary>
    /// Horizontal distance from the nearest walkable spot that counts as wedged; WedgeWatchdogTick
    /// moves the body back after WedgeSeconds of it.
    /// </summary>
    private const float WedgeOffFloor = 0.6f;
    private const float WedgeSeconds = 4f;
    private const float FloorCheckInterval = 0.2f;
    /// <summary>
    /// Sinking less than this into the floor is ignored by FloorSink, so normal contact doesn't
    /// cause lifts.
    /// </summary>
    private const float FloorSinkTolerance = 0.04f;
    /// <summary>
    /// Sixteen slots at four per layer give four layers of item spots inside the body.
    /// </summary>
    private const int SlotCount = 16;
    private const int SlotsPerLayer = 4;
    /// <summary>
    /// Items are kept inside 85% of each box half-length, minus their radius and a 0.05 m margin
    /// (see InsideLimit).
    /// </summary>
    private const float ItemBoxShrink = 0.85f;
    /// <summary>
    /// Invincibility given to the local player when the Jelly dies with them inside, so the fall
    /// out does no harm.
    /// </summary>
    private const float DeathGraceSeconds = 2f;

    /// <summary>
    /// Cache of every cart in the scene, shared by all instances and rebuilt at most every 2 s by
    /// FindCartContaining.
    /// </summary>
    private static readonly List<PhysGrabCart> Carts = new();
    /// <summary>Player view ID → the Jelly holding that player.</summary>
    internal static readonly Dictionary<int, JellyController> Holding = new();
    /// <summary>
    /// Layer mask for FloorSink, built on first use and shared by all instances.
    /// </summary>
    private static int _floorMask = -1;
    /// <summary>
    /// Item → the Jelly holding it, across all instances; AbsorbableSize refuses any item that
    /// already has an owner here.
    /// </summary>
    internal static readonly Dictionary<PhysGrabObject, JellyController> HeldItemOwners = new();
    /// <summary>
    /// Rigidbodies of every held item across all instances, kept in step with HeldItemOwners by
    /// AddHeldItem and ForgetHeldItem.
    /// </summary>
    internal static readonly HashSet<Rigidbody> HeldBodies = new();
    /// <summary>
    /// Classify results by object instance ID; the whole cache is dropped once it grows past 2048
    /// entries.
    /// </summary>
    private static readonly Dictionary<int, ItemSize> SizeCache = new();
    private static float _cartsRefreshAt;

    private bool _hasSplitSpawn;
    private Vector3 _splitSpawnPos;
    private Vector3 _splitPopDir;
    /// <summary>
    /// Set by SplitSpawnHere and used once by SplitPop on the first frame of the Spawn state.
    /// </summary>
    private bool _pendingPop;
    private float _graceUntil;
    /// <summary>
    /// Set on the first OnSpawn; MiniDisabled only schedules removal for a Mini-Jammy that has
    /// actually spawned.
    /// </summary>
    private bool _everSpawned;

    private CartPhase _cartPhase;
    private PhysGrabCart _cartIn;
    private PhysGrabCart _cartRemembered;
    /// <summary>
    /// Kept when the Mini-Jammy leaves a cart, so returning to the same cart resumes the countdown
    /// instead of rolling a new one.
    /// </summary>
    private float _cartTimerLeft;
    private float _cartWarnLeft;
    private float _cartFleeTime;
    /// <summary>
    /// Seconds in a row no player has had line of sight during a flee; 0.5 s of this ends the flee.
    /// </summary>
    private float _cartUnseenTime;
    private float _cartCheckTimer;
    private float _cartBumpTimer;
    /// <summary>
    /// Seconds in a row with no player within CartAbandonRadius while in a cart; SetCartPhase
    /// zeroes it when the phase becomes None or Flee.
    /// </summary>
    private float _cartAloneTime;

    /// <summary>
    /// Seconds left before the pounce leap starts; taken from JellyHostSync.PounceWindup when the
    /// Pounce state begins.
    /// </summary>
    private float _pounceWindupLeft;
    private bool _pounceLaunched;
    private bool _pounceGrabLogged;

    private Enemy _enemy;
    private PhotonView _photonView;
    private JellyAnimationController _anim;
    /// <summary>
    /// True on the first frame after a state change, so each state runs its setup block exactly
    /// once; UpdateState sets it again.
    /// </summary>
    private bool _stateImpulse = true;
    private float _stateTimer;
    /// <summary>
    /// Where the NavMesh agent is being sent; the states, FleeTick and OnInvestigate all write it.
    /// </summary>
    private Vector3 _agentDestination;
    private float _visionCooldownTimer;
    private PlayerAvatar _target;
    private float _targetLastSeenTime;
    private Vector3 _targetLastSeenPosition;
    private float _destinationRefreshTimer;
    /// <summary>
    /// The line-of-sight result in _losClear is reused until this reaches zero, so
    /// TargetInClearView raycasts at most every 0.1 s.
    /// </summary>
    private float _losTimer;
    private bool _losClear;
    private float _pounceCooldownTimer;

    /// <summary>
    /// Last frame's inside state for the local player; the change from false to true is when the
    /// escape hint may be shown.
    /// </summary>
    private bool _localWasInside;
    private float _localMashCooldown;
    private bool _localShowHint;
    /// <summary>
    /// The body's colliders, fetched once and used by both SetPlayerCollision and SetItemCollision.
    /// </summary>
    private Collider[] _bodyColliders;

    /// <summary>
    /// Last grounded spot found close to the NavMesh, recorded by VoidSafetyTick; RecoverFromVoid
    /// and SplitCentre fall back to it.
    /// </summary>
    private Vector3 _lastGoodPos;
    private bool _hasGoodPos;
    private float _voidCheckTimer;
    private float _recoverCooldown;

    private bool _oozing;
    private float _oozeTimer;
    private float _oozeCooldownTimer;
    private float _oozeSpeed;
    /// <summary>
    /// Height above the ground that OozeTick keeps the rigidbody at, measured when the ooze starts.
    /// </summary>
    private float _oozeGroundOffset;
    private float _oozeCheckTimer;
    /// <summary>
    /// Whether the body used gravity before the ooze; EndOoze puts this value back.
    /// </summary>
    private bool _oozeHadGravity;

    /// <summary>
    /// Item destination found in Idle, handed to the Roam setup block so it walks there first.
    /// </summary>
    private Vector3 _pendingItemDestination;
    private bool _hasPendingItemDestination;
    private bool _seekingItem;
    private float _stuckTimer;
    private float _stuckHopCooldownTimer;
    private float _spewerCheckTimer;
    private float _grabLogTimer;
    /// <summary>
    /// Time of the last blocked-damage jiggle; OnDamageBlocked sends at most one every 0.25 s.
    /// </summary>
    private float _lastBlockedEffect;

    private bool _lastHitExtraction;
    private bool _lastHitPit;
    /// <summary>
    /// Starts far in the past so RecentHit is false until NoteAllowedHit runs.
    /// </summary>
    private float _lastAllowedHitTime = -100f;
    private float _splitProtectUntil;

    private float _wedgeTimer;
    private float _wedgeCheckTimer;
    private float _floorCheckTimer;
    /// <summary>
    /// Consecutive FloorSink hits; two in a row (0.2 s apart) are needed before a lift.
    /// </summary>
    private int _floorSunkChecks;

    private float _heldVisionTimer;
    private PlayerAvatar _heldVisionPlayer;
    /// <summary>
    /// Consecutive sightings of _heldVisionPlayer in HeldItemVisionTick.
    /// </summary>
    private int _heldVisionCount;

    private float _itemCheckTimer;
    private float _itemSeekTimer;
    private PhysGrabObject _seekTarget;
    /// <summary>
    /// Reset on every spawn so MiniWeightTick applies the Mini-Jammy mass once per life.
    /// </summary>
    private bool _miniWeightApplied;
    private float _pairCheckTimer;

    private float _lootScanTimer;
    private LevelPoint _lootZone;
    private bool _lootZoneArrived;
    private float _lootZoneLeaveTime;
    private int _lootZoneTries;
    private int _lootTakenHere;
    /// <summary>
    /// Loose loot is ignored until this time; OnLootTaken sets it after the Jelly takes its share.
    /// </summary>
    private float _lootCooldownUntil;
    private Vector3 _lootTakenAt;
    /// <summary>
    /// Closest the Jelly has got to the current zone; roams that don't beat it by 2 m count as
    /// failed tries.
    /// </summary>
    private float _lootZoneBestDistance = float.MaxValue;

    private bool _onStickyPad;
    private float _stickyCheckTimer;

    /// <summary>
    /// Player view ID → time until which the player can't be targeted or absorbed, set after an
    /// escape or a full-body knock.
    /// </summary>
    private readonly Dictionary<int, float> _absorbImmunityUntil = new();
    private readonly List<Passenger> _passengers = new();
    /// <summary>
    /// View IDs of absorbed players on this machine, kept in step by AbsorbRPC, ReleaseRPC and
    /// ReleaseAllRPC; the host's _passengers holds the matching records.
    /// </summary>
    private readonly List<int> _absorbedViewIds = new();
    // Steam IDs this Jelly added to the enemy director's no-vision list, so only our own
    // additions are removed again (the list holds other entries too)
    private readonly HashSet<string> _hiddenFromVision = new();

    private readonly List<Collider> _oozeColliders = new();
    /// <summary>
    /// Layers the body collides with; BuildOozeMask fills it once, and -1 means not built yet.
    /// </summary>
    private int _oozeMask = -1;
    /// <summary>
    /// Overlap buffer for BodyInsideLevel; OverlapBoxNonAlloc reports at most 16 colliders.
    /// </summary>
    private readonly Collider[] _oozeHits = new Collider[16];

    private readonly RaycastHit[] _floorHits = new RaycastHit[8];
    private readonly List<Collider> _floorColliders = new();

    private readonly List<HeldItem> _heldItems = new();
    /// <summary>
    /// Overlap buffer shared by ItemAbsorbTick and TryFindItemToSeek; at most 48 colliders per
    /// query.
    /// </summary>
    private readonly Collider[] _itemHits = new Collider[48];
    private readonly HashSet<PhysGrabObject> _itemSeen = new();
    private int _physGrabMask = -1;
    private readonly Dictionary<PhysGrabObject, float> _seekIgnoreUntil = new();
    private readonly Dictionary<PlayerAvatar, float> _knockReadyAt = new();
    /// <summary>
    /// Player/item collider pairs this Jelly has set to ignore each other, by PairKey; the
    /// colliders are kept alongside so each pair can be restored later.
    /// </summary>
    private readonly HashSet<long> _ignoredPairs = new();
    private readonly Dictionary<long, KeyValuePair<Collider, Collider>> _ignoredPairColliders = new();
    /// <summary>
    /// Pairs wanted by the latest UpdatePassengerItemCollisions pass; ignored pairs missing from it
    /// are restored.
    /// </summary>
    private readonly HashSet<long> _wantedPairs = new();

    /// <summary>
    /// Level point → loot score from the last RefreshLootScores pass; points scoring zero are left
    /// out.
    /// </summary>
    private readonly Dictionary<LevelPoint, float> _lootScores = new();
    /// <summary>
    /// Level point → time it was last visited or looted; PickLootZone weights recent ones down to a
    /// tenth.
    /// </summary>
    private readonly Dictionary<LevelPoint, float> _lootVisitedAt = new();
    private readonly List<LevelPoint> _lootPointBuffer = new();

    #region Public surface

    internal string Name
    {
        get
        {
            // Falls back to "Jelly" while the enemy parent or its name is missing, so log lines
            // always have a name.
            return _enemy != null && _enemy.EnemyParent != null && !string.IsNullOrEmpty(_enemy.EnemyParent.enemyName)
                ? _enemy.EnemyParent.enemyName
                : "Jelly";
        }
    }

    internal bool IsMini { get { return variant == Variant.MiniJammy; } }

    private bool InSpawnGrace => _graceUntil > Time.time;

    internal CartPhase CurrentCartPhase => _cartPhase;

    /// <summary>0..1 through the cart warning phase (0 outside it).</summary>
    internal float CartWarnProgress
    {
        get
        {
            // Example: 1.5 s left of the 3 s warning gives 1 - 1.5 / 3 = 0.5. Clients count
            // _cartWarnLeft down in CartClientTick, so they read progress too.
            if (_cartPhase != CartPhase.Warn) return 0f;
            return Mathf.Clamp01(1f - _cartWarnLeft / CartWarnSeconds);
        }
    }

    internal static float PounceWindup => JellyHostSync.PounceWindup;

    internal bool Oozing => _oozing;

    public int AbsorbedCount => _absorbedViewIds.Count;

    public int HeldItemCount => _heldItems.Count;

    internal int EnemyIndex => SemiFunc.EnemyGetIndex(_enemy);

    /// <summary>
    /// True for a Mini-Jammy during the SplitProtectSeconds after PrepareSplitSpawn or
    /// SplitSpawnHere.
    /// </summary>
    internal bool SplitProtected => IsMini && Time.time < _splitProtectUntil;

    #endregion

    #region Setup

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        if (_enemy == null)
        {
            // Without an Enemy nothing else in this class can work, so the component turns itself
            // off before hooking events.
            Plugin.Log?.LogError("JellyController must sit on the same GameObject as the Enemy component.");
            enabled = false;
            return;
        }
        // Searches the enemy parent's children, inactive ones included. It may find nothing, and
        // many methods then fall back to HoldPoint and absorbRadius instead of the animated box.
        _anim = GetComponentInParent<EnemyParent>()?.GetComponentInChildren<JellyAnimationController>(true);
        HookGameEvents();
    }

    /// <summary>
    /// Subscribes to the game's spawn, vision, investigate, hurt and death events. The return after
    /// hooking health means the warning only logs when no EnemyHealth exists.
    /// </summary>
    private void HookGameEvents()
    {
        EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
        if (spawn != null)
            spawn.OnSpawn.AddListener(OnSpawn);
        EnemyVision vision = GetComponent<EnemyVision>();
        if (vision != null)
            vision.onVisionTriggered.AddListener(OnVision);
        EnemyStateInvestigate investigate = GetComponent<EnemyStateInvestigate>();
        if (investigate != null)
            investigate.onInvestigateTriggered.AddListener(OnInvestigate);
        EnemyHealth health = GetComponent<EnemyHealth>();
        if (health != null)
        {
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
            return;
        }
        Plugin.Log?.LogWarning("JellyController: no EnemyHealth found, Jelly can't be killed.");
    }

    /// <summary>
    /// Example: a config value of 5 is clamped to 3 and a value of 0 to 0.1; with no config entry
    /// the multiplier is 1.
    /// </summary>
    private float SpeedMultiplier
    {
        get
        {
            ConfigEntry<float> entry = variant == Variant.MiniJammy ? Plugin.SpeedMiniJammy
                : variant == Variant.Jammy ? Plugin.SpeedJammy : Plugin.SpeedJelly;
            if (entry == null) return 1f;
            return Mathf.Clamp(entry.Value, 0.1f, 3f);
        }
    }

    /// <summary>
    /// Falls back to the damagePerTick field when there is no config entry; config values are
    /// clamped to 0..100, and 0 turns digestion off.
    /// </summary>
    private int DamagePerTick
    {
        get
        {
            ConfigEntry<int> entry = variant == Variant.MiniJammy ? Plugin.DamageMiniJammy
                : variant == Variant.Jammy ? Plugin.DamageJammy : Plugin.DamageJelly;
            if (entry == null) return damagePerTick;
            return Mathf.Clamp(entry.Value, 0, 100);
        }
    }

    /// <summary>
    /// Multiplies three slowdowns. Example: fully squeezed (SqueezeAmount 1) gives 0.45; on a
    /// sticky pad at 0.1 that becomes 0.045, then times the variant's SpeedMultiplier.
    /// </summary>
    private float SqueezeSpeedFactor()
    {
        return (_anim != null ? Mathf.Lerp(1f, squeezedSpeedFactor, _anim.SqueezeAmount) : 1f) * PadStickFactor * SpeedMultiplier;
    }

    /// <summary>
    /// The ooze ends first, so the body's colliders are not left as triggers. The host then
    /// releases players and items with their RPCs, and the local clears that follow run on every
    /// machine, including clients that never held passenger records.
    /// </summary>
    private void OnDisable()
    {
        EndOoze("disabled");
        MiniDisabled();
        if (_absorbedViewIds.Count > 0 && SemiFunc.IsMasterClientOrSingleplayer())
            ReleaseAll("Jelly disabled");
        if (_heldItems.Count > 0 && SemiFunc.IsMasterClientOrSingleplayer())
            ReleaseAllItems("Jelly disabled");
        ClearHeldItemsLocal();
        ClearPassengersLocal();
        RestorePassengerItemCollisions();
    }

    #endregion

    #region Split / Mini-Jammy behaviour

    /// <summary>Jammy death: spawn the configured number of Mini-Jammies in a ring around it.</summary>
    private void SplitOnDeath()
    {
        // Jammy only, and only once JellyVariants reports the Mini-Jammy prefab ready.
        if (variant != Variant.Jammy || !JellyVariants.MiniReady) return;
        int count = Plugin.JammySplitCount != null ? Plugin.JammySplitCount.Value : splitCount;
        count = Mathf.Clamp(count, 0, 6);
        if (count == 0) return;
        Vector3 centre = SplitCentre();
        Vector3 right = Vector3.ProjectOnPlane(_enemy.Rigidbody.transform.right, Vector3.up);
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right.Normalize();
        Plugin.Log?.LogDebug($"Jammy splits into {count} Mini-Jammys at {centre}.");
        for (int i = 0; i < count; i++)
        {
            // Spreads the pieces evenly around the Jelly's flattened right vector. Example: count
            // 2 gives 0° and 180°, one on each side at splitSpread (0.7 m) from the centre.
            Vector3 direction = Quaternion.Euler(0f, 360f * i / count, 0f) * right;
            Vector3 position = centre + direction * splitSpread;
            // A spot counts only if the NavMesh sample is within 1.5 m and within 1 m of the
            // centre's height; otherwise the piece spawns at the centre itself.
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, 1.5f, -1) && Mathf.Abs(hit.position.y - centre.y) < 1f)
                position = hit.position;
            else
                position = centre;
            JellySplitter.SpawnMini(position, direction);
        }
    }

    /// <summary>
    /// Uses the NavMesh point within 2 m unless it lies more than 0.5 m above the body, then the
    /// last good position, then the raw body position.
    /// </summary>
    private Vector3 SplitCentre()
    {
        Vector3 position = _enemy.Rigidbody.transform.position;
        if (NavMesh.SamplePosition(position, out NavMeshHit hit, 2f, -1) && position.y - hit.position.y > -0.5f)
            return hit.position;
        if (!_hasGoodPos) return position;
        return _lastGoodPos;
    }

    /// <summary>Set by JellySplitter on Mini-Jammies: where they appear after
    /// the split, and the direction they pop to.</summary>
    internal void PrepareSplitSpawn(Vector3 position, Vector3 popDirection)
    {
        // Called before OnSpawn; SplitSpawnHere consumes the stored position and direction.
        _hasSplitSpawn = true;
        _splitSpawnPos = position;
        _splitPopDir = popDirection;
        StartSplitProtection();
    }

    /// <summary>
    /// Returns true when a split position was waiting, so OnSpawn skips SemiFunc.EnemySpawn. Grace
    /// (no chasing or absorbing) and split protection start here.
    /// </summary>
    private bool SplitSpawnHere()
    {
        _everSpawned = true;
        if (!_hasSplitSpawn) return false;
        _hasSplitSpawn = false;
        _enemy.EnemyTeleported(_splitSpawnPos);
        _enemy.EnemyParent.firstSpawnPointUsed = true;
        _graceUntil = Time.time + spawnGrace;
        StartSplitProtection();
        _pendingPop = true;
        return true;
    }

    /// <summary>Launch a freshly split Mini-Jammy away from the split centre, once.</summary>
    private void SplitPop()
    {
        // Runs once, from the first frame of the Spawn state. The agent and position follow are
        // off for 0.6 s, so the outward pop of 2 m/s plus 3.5 m/s up isn't pulled straight back.
        if (!_pendingPop || _enemy.Rigidbody == null || _enemy.Rigidbody.rb == null) return;
        _pendingPop = false;
        _enemy.NavMeshAgent.Disable(0.6f);
        _enemy.Rigidbody.DisableFollowPosition(0.6f, 10f);
        if (_enemy.HasJump)
            _enemy.Jump.JumpingSet(true, EnemyJump.Type.Stuck);
        _enemy.Rigidbody.rb.linearVelocity = _splitPopDir * 2f + Vector3.up * 3.5f;
        if (_anim != null) _anim.Jiggle();
    }

    /// <summary>
    /// Host only. A Mini-Jammy that was spawned and is now disabled is handed to
    /// JellySplitter.RemoveLater; clearing _everSpawned stops this from happening twice.
    /// </summary>
    private void MiniDisabled()
    {
        if (!IsMini || !_everSpawned || !SemiFunc.IsMasterClientOrSingleplayer() || _enemy == null || _enemy.EnemyParent == null)
            return;
        _everSpawned = false;
        JellySplitter.RemoveLater(_enemy.EnemyParent);
    }

    private void StartSplitProtection()
    {
        _splitProtectUntil = Time.time + SplitProtectSeconds;
    }

    #endregion

    #region Mini-Jammy in a cart

    /// <summary>Host-only cart behaviour of a Mini-Jammy. Returns true while the cart
    /// logic owns the body this frame.</summary>
    private bool CartTick()
    {
        // Leaves the cart phase and lets the normal AI run when the Jelly is not a Mini, is dead,
        // is still spawning or has no body.
        if (!IsMini || _enemy.Rigidbody == null || _enemy.Rigidbody.rb == null || _enemy.Health == null
            || _enemy.Health.healthCurrent <= 0 || currentState == State.Spawn)
        {
            if (_cartPhase != CartPhase.None) SetCartPhase(CartPhase.None);
            return false;
        }
        float dt = Time.deltaTime;
        // A flee is handled before any cart check, since the Mini-Jammy has already left the cart.
        if (_cartPhase == CartPhase.Flee) return FleeTick(dt);
        _cartCheckTimer -= dt;
        // The cart test runs every 0.25 s and uses the body's world centre of mass, so a
        // Mini-Jammy resting on the rim doesn't count.
        if (_cartCheckTimer <= 0f)
        {
            _cartCheckTimer = 0.25f;
            _cartIn = FindCartContaining(_enemy.Rigidbody.rb.worldCenterOfMass);
        }
        if (_cartIn == null)
        {
            if (_cartPhase != CartPhase.None)
            {
                Plugin.Log?.LogDebug($"{Name} is out of the cart ({_cartTimerLeft:0} s left on its calm timer).");
                SetCartPhase(CartPhase.None);
            }
            return false;
        }
        // First frame in a cart: a different cart rolls a fresh 10 to 30 s calm timer, while the
        // remembered cart resumes whatever time was left.
        if (_cartPhase == CartPhase.None)
        {
            if (_cartIn != _cartRemembered)
            {
                _cartRemembered = _cartIn;
                _cartTimerLeft = Random.Range(CartCalmMin, CartCalmMax + 1);
                Plugin.Log?.LogDebug($"{Name} settled in a cart: calm for {_cartTimerLeft:0} s.");
            }
            else
            {
                Plugin.Log?.LogDebug($"{Name} is back in the same cart: {_cartTimerLeft:0} s of calm left.");
            }
            SetCartPhase(CartPhase.Calm);
            // Idle with no target, so once the cart phase ends the normal AI starts again without
            // a stale chase.
            UpdateState(State.Idle);
            _target = null;
        }
        // Renewed every frame with 0.2 s overrides, so the body stops following the agent while it
        // sits in the cart.
        HoldStillInCart();
        NearestPlayer(_enemy.Rigidbody.rb.position, out float nearest);
        // Any player within 10 m resets the count. Example: eight seconds in a row with everyone
        // farther away starts the escape at once.
        _cartAloneTime = nearest > CartAbandonRadius ? _cartAloneTime + dt : 0f;
        if (_cartAloneTime >= CartAbandonSeconds)
        {
            Plugin.Log?.LogDebug($"{Name} was left alone in the cart for {CartAbandonSeconds:0} s: escaping now.");
            // Forgetting the cart means the next time it lands in any cart, a new calm timer is
            // rolled.
            _cartRemembered = null;
            StartCartEscape();
            return true;
        }
        if (_cartPhase == CartPhase.Calm)
        {
            if (_cartTimerLeft > 0f) _cartTimerLeft -= dt;
            if (_cartTimerLeft <= 0f)
            {
                _cartRemembered = null;
                _cartWarnLeft = CartWarnSeconds;
                _cartBumpTimer = 0f;
                SetCartPhase(CartPhase.Warn);
                Plugin.Log?.LogDebug(Name + " is getting restless in the cart...");
            }
            return true;
        }
        // During the warning a player's grab stops the escape, and the Mini-Jammy goes back to the
        // normal AI while still in the cart.
        if (BeingGrabbed)
        {
            Plugin.Log?.LogDebug(Name + "'s escape was stopped by a grab.");
            SetCartPhase(CartPhase.None);
            return false;
        }
        _cartWarnLeft -= dt;
        _cartBumpTimer -= dt;
        if (_cartBumpTimer <= 0f)
        {
            // Bumps come faster and harder as the warning runs out. Example: halfway (progress
            // 0.5) they come every 0.3 s at strength 1.1; at the start every 0.45 s at 0.6.
            _cartBumpTimer = Mathf.Lerp(0.45f, 0.15f, CartWarnProgress);
            Vector2 bump = Random.insideUnitCircle.normalized;
            float strength = Mathf.Lerp(0.6f, 1.6f, CartWarnProgress);
            // A random flat direction with a small upward part, applied as an instant velocity
            // change, so the cart visibly rattles.
            _enemy.Rigidbody.rb.AddForce(new Vector3(bump.x, 0.35f, bump.y) * strength, ForceMode.VelocityChange);
        }
        if (_cartWarnLeft <= 0f)
            StartCartEscape();
        return true;
    }

    private void HoldStillInCart()
    {
        _enemy.NavMeshAgent.Disable(0.2f);
        _enemy.Rigidbody.DisableFollowPosition(0.2f, 10f);
        _enemy.Rigidbody.DisableFollowRotation(0.2f, 10f);
    }

    /// <summary>
    /// The Mini-Jammy may take one item from the cart, then leaps away from the nearest player, or
    /// in a random flat direction when no player is found.
    /// </summary>
    private void StartCartEscape()
    {
        PhysGrabCart cart = _cartIn;
        StealOneFromCart(cart);
        Vector3 from = _enemy.Rigidbody.rb.position;
        Vector3 away = Random.insideUnitSphere;
        PlayerAvatar nearest = NearestPlayer(from, out _);
        if (nearest != null)
            away = from - nearest.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
        away.Normalize();
        Vector3 landing = from + away * CartLeapDistance;
        // Tries 9, 7.5, 6, 4.5 and 3 m along the escape direction and keeps the first one that has
        // a NavMesh spot within 2 m. If none does, it leaps toward the 9 m point anyway.
        for (float distance = CartLeapDistance; distance >= 2f; distance -= 1.5f)
        {
            if (NavMesh.SamplePosition(from + away * distance, out NavMeshHit hit, 2f, -1))
            {
                landing = hit.position;
                break;
            }
        }
        Plugin.Log?.LogDebug(Name + " leaps out of the cart and flees!" + (_onStickyPad ? " (ignoring the sticky pad)" : ""));
        SetCartPhase(CartPhase.Flee);
        // Clearing the pad flag keeps a sticky pad from slowing the leap; StickyPadTick also
        // ignores pads while CartEscaping is true.
        _onStickyPad = false;
        _cartFleeTime = 0f;
        _cartUnseenTime = 0f;
        _cartIn = null;
        // A longer, higher leap than a pounce: 0.8 s in the air with a 1.6 m arc.
        LaunchAt(landing + Vector3.up * 0.3f, 0.8f, 1.6f);
    }

    private void StealOneFromCart(PhysGrabCart cart)
    {
        if (cart == null || cart.inCart == null || ContentsFull) return;
        // Uses the cart's inCart transform as a box, half its local scale on each side, on the
        // PhysGrabObject layer.
        Collider[] hits = Physics.OverlapBox(cart.inCart.position, cart.inCart.localScale / 2f, cart.inCart.rotation,
            LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore);
        List<KeyValuePair<PhysGrabObject, ItemSize>> candidates = new();
        HashSet<PhysGrabObject> seen = new();
        foreach (Collider hit in hits)
        {
            PhysGrabObject grab = hit != null ? hit.GetComponentInParent<PhysGrabObject>() : null;
            // Skips duplicates from items with several colliders, the Jelly's own body, enemies
            // and tumbling players.
            if (grab == null || !seen.Add(grab) || grab == _enemy.Rigidbody.physGrabObject
                || grab.GetComponentInParent<EnemyRigidbody>() != null || grab.GetComponentInParent<PlayerTumble>() != null)
                continue;
            ItemSize size = AbsorbableSize(grab);
            if (size != ItemSize.None && HasRoomFor(size))
                candidates.Add(new KeyValuePair<PhysGrabObject, ItemSize>(grab, size));
        }
        if (candidates.Count == 0) return;
        // One random item among those that fit the remaining points and contents limit.
        KeyValuePair<PhysGrabObject, ItemSize> pick = candidates[Random.Range(0, candidates.Count)];
        Plugin.Log?.LogDebug(Name + " grabs something from the cart on its way out.");
        AbsorbItem(pick.Key, pick.Value, false);
    }

    /// <summary>
    /// Returns true while the flee owns the body. A grab after the first 0.3 s ends the flee;
    /// earlier grabs are ignored so the launch itself isn't cancelled.
    /// </summary>
    private bool FleeTick(float dt)
    {
        _cartFleeTime += dt;
        if (BeingGrabbed && _cartFleeTime > 0.3f)
        {
            Plugin.Log?.LogDebug(Name + "'s escape was stopped by a grab.");
            EndFlee();
            return false;
        }
        // The first 1.05 s are the leap: the agent stays off so the launch velocity carries the
        // body.
        float leapTime = 1.05f;
        if (_cartFleeTime < leapTime)
        {
            _enemy.NavMeshAgent.Disable(0.1f);
            _enemy.Rigidbody.DisableFollowPosition(0.1f, 10f);
            return true;
        }
        // True only on the first frame past the leap (the previous frame's time was still under
        // 1.05 s): the agent is moved to where the body landed and a run target 15 to 40 m from
        // players is picked.
        if (Mathf.Approximately(_cartFleeTime - dt, 0f) || _cartFleeTime - dt < leapTime)
        {
            _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position, false);
            LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 15f, 40f, false)
                ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            _agentDestination = point != null ? point.transform.position : transform.position;
        }
        _enemy.NavMeshAgent.SetDestination(_agentDestination);
        // Example: chaseSpeed 2.6 times the default escape factor 1.8 gives 4.68 m/s before
        // squeeze, pad and variant multipliers, with double chase acceleration.
        _enemy.NavMeshAgent.OverrideAgent(chaseSpeed * CartEscapeSpeed * SqueezeSpeedFactor(), chaseAcceleration * 2f, 0.25f);
        bool seen = AnyPlayerSees();
        _cartUnseenTime = seen ? 0f : _cartUnseenTime + dt;
        // Stops after 4 s of running past the leap, or once no player has had line of sight for
        // 0.5 s in a row.
        if (_cartFleeTime >= CartFleeMax + leapTime || _cartUnseenTime >= 0.5f)
        {
            EndFlee();
            return false;
        }
        return true;
    }

    private static float CartEscapeSpeed
    {
        get
        {
            // Default 1.8 when no config entry exists; config values are clamped to 0.5..4.
            if (Plugin.MiniCartEscapeSpeed == null) return 1.8f;
            return Mathf.Clamp(Plugin.MiniCartEscapeSpeed.Value, 0.5f, 4f);
        }
    }

    private bool CartEscaping => _cartPhase == CartPhase.Warn || _cartPhase == CartPhase.Flee;

    /// <summary>
    /// The vision cooldown of at least 1 s blocks noise investigations right after the flee ends.
    /// </summary>
    private void EndFlee()
    {
        SetCartPhase(CartPhase.None);
        _visionCooldownTimer = Mathf.Max(_visionCooldownTimer, 1f);
        UpdateState(State.Idle);
    }

    /// <summary>
    /// Line of sight from the Jelly's eye to each active player's eye within 20 m, blocked only by
    /// the Default layer. Which way the player faces does not matter.
    /// </summary>
    private bool AnyPlayerSees()
    {
        Vector3 eye = _enemy.Vision != null && _enemy.Vision.VisionTransform != null
            ? _enemy.Vision.VisionTransform.position : _enemy.Rigidbody.rb.position;
        int mask = LayerMask.GetMask("Default");
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled || player.PlayerVisionTarget == null || player.PlayerVisionTarget.VisionTransform == null)
                continue;
            Vector3 toPlayer = player.PlayerVisionTarget.VisionTransform.position - eye;
            if (toPlayer.magnitude > 20f) continue;
            if (!Physics.Raycast(eye, toPlayer, toPlayer.magnitude, mask, QueryTriggerInteraction.Ignore))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Straight-line distance to each active player; returns null with float.MaxValue when none are
    /// active.
    /// </summary>
    private static PlayerAvatar NearestPlayer(Vector3 from, out float distance)
    {
        PlayerAvatar nearest = null;
        distance = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled) continue;
            float d = Vector3.Distance(from, player.transform.position);
            if (d < distance)
            {
                distance = d;
                nearest = player;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Tests the point against each active cart's inCart box in that box's local space. The box's
    /// local scale is the size, widened by 0.05 m sideways and 0.25 m up and down.
    /// </summary>
    private static PhysGrabCart FindCartContaining(Vector3 point)
    {
        if (Time.time >= _cartsRefreshAt)
        {
            _cartsRefreshAt = Time.time + 2f;
            Carts.Clear();
            Carts.AddRange(Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None));
        }
        foreach (PhysGrabCart cart in Carts)
        {
            if (cart == null || cart.inCart == null || !cart.isActiveAndEnabled) continue;
            Transform area = cart.inCart;
            // Rotating the offset by the inverse of the box's rotation gives the point's
            // coordinates on the box's own axes, so tilted carts are tested correctly.
            Vector3 local = Quaternion.Inverse(area.rotation) * (point - area.position);
            Vector3 half = area.localScale * 0.5f + new Vector3(0.05f, 0.25f, 0.05f);
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                return cart;
        }
        return null;
    }

    /// <summary>
    /// Ignores repeats, so the RPC goes out only on real changes. Entering None or Flee resets the
    /// alone timer.
    /// </summary>
    private void SetCartPhase(CartPhase phase)
    {
        if (_cartPhase == phase) return;
        _cartPhase = phase;
        if (phase == CartPhase.None || phase == CartPhase.Flee)
            _cartAloneTime = 0f;
        if (GameManager.Multiplayer())
            _photonView.RPC(nameof(CartPhaseRPC), RpcTarget.Others, (int)phase);
    }

    [PunRPC]
    private void CartPhaseRPC(int phase, PhotonMessageInfo info = default)
    {
        // Clients don't get the host's countdown, so entering Warn restarts a local one for
        // CartWarnProgress.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        _cartPhase = (CartPhase)phase;
        if (_cartPhase == CartPhase.Warn)
            _cartWarnLeft = CartWarnSeconds;
    }

    private void CartClientTick()
    {
        if (_cartPhase == CartPhase.Warn && _cartWarnLeft > 0f)
            _cartWarnLeft -= Time.deltaTime;
    }

    #endregion

    #region Update loop and states

    private void Update()
    {
        // Times the whole AI update into the JellyPerf AI slot.
        long start = JellyPerf.Start();
        UpdateCore();
        JellyPerf.Add(JellyPerf.Slot.Ai, start);
    }

    private void UpdateCore()
    {
        // These ticks run on every machine: the local trapped player's input, held-item and
        // passenger grab blocking, Mini mass, and voice muffling.
        LocalPassengerUpdate();
        HeldItemLocalTick();
        MiniWeightTick();
        PassengerGuardTick();
        JellyVoiceMuffle.Ensure();
        // Clients only count down the cart warning; all decisions and physics stay on the host.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            CartClientTick();
            return;
        }
        JellyHostSync.HostTick();
        if (_visionCooldownTimer > 0f) _visionCooldownTimer -= Time.deltaTime;
        if (_pounceCooldownTimer > 0f) _pounceCooldownTimer -= Time.deltaTime;
        // The cart logic runs before the stun check, so a Mini-Jammy held still in a cart never
        // switches to Stun and its state is not run.
        bool inCart = CartTick();
        if (!inCart && _enemy.IsStunned())
            UpdateState(State.Stun);
        if (!inCart)
        {
            switch (currentState)
            {
                case State.Spawn: StateSpawn(); break;
                case State.Idle: StateIdle(); break;
                case State.Roam: StateRoam(); break;
                case State.Investigate: StateInvestigate(); break;
                case State.Stun: StateStun(); break;
                case State.Leave: StateLeave(); break;
                case State.Chase: StateChase(); break;
                case State.Pounce: StatePounce(); break;
            }
        }
        // The ticks that move or absorb things skip while the cart logic owns the body; the pad,
        // passenger damage, void check, grab log and held-item vision run every frame.
        StickyPadTick();
        PassengerDamageTick();
        if (!inCart) ItemAbsorbTick();
        if (!inCart) FullKnockTick();
        VoidSafetyTick();
        if (!inCart) WedgeWatchdogTick();
        if (!inCart) FloorGuardTick();
        GrabLogTick();
        HeldItemVisionTick();
    }

    /// <summary>
    /// Host only: ooze movement and the pull on held players and items are all applied to
    /// rigidbodies at the physics rate.
    /// </summary>
    private void FixedUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (_oozing) OozeTick(Time.fixedDeltaTime);
        if (_passengers.Count > 0) PassengerHoldPhysics();
        if (_heldItems.Count > 0) ItemHoldPhysics();
    }

    /// <summary>
    /// A one-second pause after spawning; a split Mini-Jammy pops away on its first frame.
    /// </summary>
    private void StateSpawn()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = 1f;
            SplitPop();
        }
        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0f)
            UpdateState(State.Idle);
    }

    /// <summary>
    /// Waits a random idleTimeMin..idleTimeMax seconds, but a loose item in reach sends it straight
    /// to Roam with that item as the first destination.
    /// </summary>
    private void StateIdle()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            StopMoving();
            _stateTimer = Random.Range(idleTimeMin, idleTimeMax);
        }
        if (SemiFunc.EnemySpawnIdlePause()) return;
        if (TryFindItemToSeek(out Vector3 itemDestination))
        {
            _pendingItemDestination = itemDestination;
            _hasPendingItemDestination = true;
            UpdateState(State.Roam);
            return;
        }
        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0f)
            UpdateState(State.Roam);
        CheckForceLeave();
    }

    /// <summary>
    /// The first frame picks a destination: a pending item first, then the loot patrol, then a
    /// random level point; with none it falls back to Idle.
    /// </summary>
    private void StateRoam()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            StopMoving();
            _stateTimer = stuckGiveUpTime;
            if (_hasPendingItemDestination)
            {
                _agentDestination = _pendingItemDestination;
                _hasPendingItemDestination = false;
                _seekingItem = true;
            }
            else if (TryPickLootPatrolDestination(out _agentDestination))
            {
                _seekingItem = false;
            }
            else if (TryPickRoamDestination(out _agentDestination))
            {
                _seekingItem = false;
            }
            else
            {
                UpdateState(State.Idle);
                return;
            }
        }
        // TryFindItemToSeek limits itself to once per itemSeekInterval. A new item replaces the
        // destination only if it is more than 0.5 m from the current one, and then the give-up
        // timer restarts.
        if (TryFindItemToSeek(out Vector3 itemDestination))
        {
            if (!_seekingItem || Vector3.Distance(itemDestination, _agentDestination) > 0.5f)
            {
                _agentDestination = itemDestination;
                _seekingItem = true;
                _stateTimer = stuckGiveUpTime;
            }
        }
        _enemy.NavMeshAgent.SetDestination(_agentDestination);
        _enemy.NavMeshAgent.OverrideAgent(roamSpeed * SqueezeSpeedFactor(), roamAcceleration, 0.25f);
        StuckCheck();
        // The give-up timer only counts down while the body has been still for over 2 s, so a
        // Jelly that keeps moving never gives up on its target.
        if (_enemy.Rigidbody.notMovingTimer > 2f)
            _stateTimer -= Time.deltaTime;
        // Arriving within 1 m, or giving up, ends the roam; EndItemSeek may block an item that
        // wasn't absorbed for a while.
        if (_stateTimer <= 0f || Vector3.Distance(transform.position, _agentDestination) < 1f)
        {
            EndItemSeek();
            UpdateState(State.Idle);
        }
        CheckForceLeave();
    }

    private void StateInvestigate()
    {
        // The setup frame only resets timers; movement starts next frame.
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = stuckGiveUpTime;
            _enemy.Rigidbody.notMovingTimer = 0f;
            return;
        }
        _enemy.NavMeshAgent.SetDestination(_agentDestination);
        _enemy.NavMeshAgent.OverrideAgent(investigateSpeed * SqueezeSpeedFactor(), investigateAcceleration, 0.25f);
        StuckCheck();
        if (_enemy.Rigidbody.notMovingTimer > 2f)
            _stateTimer -= Time.deltaTime;
        // Arriving within 2 m ends the investigation, and the vision cooldown keeps new noises
        // from pulling it straight back.
        if (_stateTimer <= 0f || Vector3.Distance(transform.position, _agentDestination) < 2f)
        {
            _visionCooldownTimer = visionCooldown;
            UpdateState(State.Idle);
        }
        CheckForceLeave();
    }

    private void StateChase()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _destinationRefreshTimer = 0f;
            _enemy.Rigidbody.notMovingTimer = 0f;
        }
        // Drops the chase when the target is no longer valid, or when the Jelly can't hunt (full
        // of players, inert or in a cart phase).
        if (!TargetValid(_target) || !CanHunt)
        {
            _target = null;
            UpdateState(State.Idle);
            return;
        }
        Vector3 targetCenter = PlayerCenter(_target);
        bool inView = TargetInClearView();
        if (inView)
        {
            _targetLastSeenTime = Time.time;
            _targetLastSeenPosition = _target.transform.position;
        }
        // After chaseLoseTime without a clear view the Jelly goes to investigate the last seen
        // position.
        if (Time.time - _targetLastSeenTime > chaseLoseTime)
        {
            _agentDestination = _targetLastSeenPosition;
            _target = null;
            UpdateState(State.Investigate);
            return;
        }
        _destinationRefreshTimer -= Time.deltaTime;
        // The agent destination is refreshed every 0.2 s, toward the target while in view,
        // otherwise toward where it was last seen.
        if (_destinationRefreshTimer <= 0f)
        {
            _destinationRefreshTimer = 0.2f;
            _agentDestination = inView ? _target.transform.position : _targetLastSeenPosition;
        }
        _enemy.NavMeshAgent.SetDestination(_agentDestination);
        _enemy.NavMeshAgent.OverrideAgent(chaseSpeed * SqueezeSpeedFactor(), chaseAcceleration, 0.25f);
        StuckCheck();
        // Measured from the body's centre to the player's centre, then split into a height
        // difference and a flat distance for the two pounce limits.
        Vector3 offset = targetCenter - _enemy.Rigidbody.physGrabObject.centerPoint;
        float heightDifference = offset.y;
        offset.y = 0f;
        // A pounce needs a clear view, room for a player, no spawn grace, no sticky pad, no
        // cooldown, and the target within pounceRange flat and pounceMaxHeightDifference up or
        // down.
        if (inView && CanTakePlayer && !InSpawnGrace && !_onStickyPad && _pounceCooldownTimer <= 0f
            && offset.magnitude < pounceRange && Mathf.Abs(heightDifference) < pounceMaxHeightDifference)
        {
            // A pounce starts only from the ground, or when the enemy has no grounded check at
            // all.
            if (!_enemy.HasGrounded || _enemy.Grounded.grounded)
                UpdateState(State.Pounce);
        }
    }

    /// <summary>
    /// A windup during which the agent stands still, then a ballistic leap at the target; players
    /// within reach during the leap are absorbed.
    /// </summary>
    private void StatePounce()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = pounceDuration;
            _pounceLaunched = false;
            _pounceWindupLeft = PounceWindup;
            _pounceGrabLogged = false;
        }
        PounceGrabTick();
        if (!_pounceLaunched)
        {
            // During the windup the pounce is cancelled by a stun or by losing the target, going
            // back to Chase if the target is still valid.
            if (!TargetValid(_target) || _enemy.IsStunned())
            {
                UpdateState(TargetValid(_target) ? State.Chase : State.Idle);
                return;
            }
            _pounceWindupLeft -= Time.deltaTime;
            if (_pounceWindupLeft > 0f)
            {
                _enemy.NavMeshAgent.Stop(0.1f);
                return;
            }
            _pounceLaunched = true;
            // The timer restarts at launch, so pounceDuration counts from the leap, not from the
            // start of the windup.
            _stateTimer = pounceDuration;
            LaunchAt(PlayerCenter(_target));
        }
        _stateTimer -= Time.deltaTime;
        // With the defaults, 1.4 - 0.55 - 0.25 = 0.6, so the agent stays off for the first 0.8 s
        // after launch: the flight time plus 0.25 s to land.
        if (_stateTimer - (pounceDuration - pounceFlightTime - 0.25f) > 0f)
        {
            _enemy.NavMeshAgent.Disable(0.1f);
            _enemy.Rigidbody.DisableFollowPosition(0.1f, 10f);
        }
        // Reached only after launch, since the windup returns early; any valid player in reach can
        // be taken, not just the target.
        if (CanTakePlayer && !InSpawnGrace)
        {
            PlayerAvatar inside = FindPlayerInside();
            if (inside != null)
                Absorb(inside);
        }
        if (_stateTimer <= 0f)
        {
            _pounceCooldownTimer = pounceCooldown;
            // The agent is moved to where the body landed so navigation restarts from there.
            _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position, false);
            if (TargetValid(_target) && CanHunt)
            {
                _targetLastSeenTime = Time.time;
                UpdateState(State.Chase);
                return;
            }
            _target = null;
            _visionCooldownTimer = 1f;
            UpdateState(State.Idle);
        }
    }

    private void StateStun()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            StopMoving();
        }
        // Leaving the stun resumes the chase when the target is still valid and the Jelly can
        // hunt.
        if (!_enemy.IsStunned())
            UpdateState(TargetValid(_target) && CanHunt ? State.Chase : State.Idle);
    }

    private void StateLeave()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = 10f;
            // Prefers a level point 25 to 50 m from players, then the one furthest from them; with
            // neither it sets the parent's spawned timer to zero.
            LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 25f, 50f, false);
            if (point == null)
                point = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            if (point != null)
                _agentDestination = point.transform.position;
            else
                _enemy.EnemyParent.SpawnedTimerSet(0f);
            SemiFunc.EnemyLeaveStart(_enemy);
            return;
        }
        _enemy.NavMeshAgent.SetDestination(_agentDestination);
        // Leave speed is capped at chaseSpeed, so a tuned-down chase also slows leaving.
        _enemy.NavMeshAgent.OverrideAgent(Mathf.Min(leaveSpeed, chaseSpeed) * SqueezeSpeedFactor(), leaveAcceleration, 0.25f);
        StuckCheck();
        if (_enemy.Rigidbody.notMovingTimer > 2f)
            _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0f || Vector3.Distance(transform.position, _agentDestination) < 1f)
            UpdateState(State.Idle);
    }

    private void CheckForceLeave()
    {
        // Never while a player is held, so a forced leave can't carry someone away.
        if (AbsorbedCount == 0 && SemiFunc.EnemyForceLeave(_enemy))
            UpdateState(State.Leave);
    }

    private void UpdateState(State nextState)
    {
        // A request for the current state is ignored, so a state's setup block does not run again.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || nextState == currentState) return;
        if (logStateChanges)
            Plugin.Log?.LogDebug($"{Name}: {currentState} -> {nextState}");
        // An ooze survives only moves into another move state; anything else ends it before the
        // state changes.
        if (_oozing && !IsMoveState(nextState))
            EndOoze($"state {nextState}");
        _stateTimer = 0f;
        _stateImpulse = true;
        currentState = nextState;
        if (GameManager.Multiplayer())
            _photonView.RPC(nameof(UpdateStateRPC), RpcTarget.Others, (int)nextState);
    }

    [PunRPC]
    private void UpdateStateRPC(int nextState, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info))
            currentState = (State)nextState;
    }

    private static bool IsMoveState(State state)
    {
        return state == State.Roam || state == State.Investigate || state == State.Chase || state == State.Leave;
    }

    /// <summary>
    /// Clears the path and moves the agent to the body, so the agent doesn't keep walking ahead of
    /// a stationary body.
    /// </summary>
    private void StopMoving()
    {
        _enemy.NavMeshAgent.ResetPath();
        _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position, false);
    }

    private bool TryPickRoamDestination(out Vector3 destination)
    {
        destination = transform.position;
        // Tries a level point 5 to 15 m away, then any point at all.
        LevelPoint point = SemiFunc.LevelPointGet(transform.position, 5f, 15f);
        if (point == null)
            point = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
        if (point == null) return false;
        // Picks a spot up to 3 m from the level point, snaps it to the NavMesh within 5 m, and
        // accepts it only if Default-layer ground lies within 5 m below.
        if (NavMesh.SamplePosition(point.transform.position + Random.insideUnitSphere * 3f, out NavMeshHit hit, 5f, -1)
            && Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
        {
            destination = hit.position;
            return true;
        }
        return false;
    }

    #endregion

    #region Game events

    /// <summary>
    /// Runs on every machine; only the host moves the body and sets the state.
    /// </summary>
    public void OnSpawn()
    {
        _miniWeightApplied = false;
        if (SemiFunc.IsMasterClientOrSingleplayer()
            && (SplitSpawnHere() || SemiFunc.EnemySpawn(_enemy)))
        {
            _target = null;
            // Set directly first, so UpdateState(Spawn) sees a change and runs the Spawn setup
            // even if the state was already Spawn.
            currentState = State.Idle;
            UpdateState(State.Spawn);
        }
        var anim = GetComponentInParent<EnemyParent>()?.GetComponentInChildren<JellyAnimationController>(true);
        if (anim != null)
            anim.OnSpawn();
    }

    public void OnVision()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        HandleSeen(_enemy.Vision.onVisionTriggeredPlayer);
    }

    /// <summary>
    /// Shared by the game's vision event and HeldItemVisionTick. Spawn grace and inability to hunt
    /// block every new chase.
    /// </summary>
    private void HandleSeen(PlayerAvatar seen)
    {
        if (!TargetValid(seen) || !CanHunt || InSpawnGrace) return;
        if (currentState == State.Chase)
        {
            // A new player only takes over when notably closer
            if (seen == _target)
            {
                _targetLastSeenTime = Time.time;
                _targetLastSeenPosition = seen.transform.position;
            }
            else if (_target == null || Vector3.Distance(transform.position, seen.transform.position)
                < Vector3.Distance(transform.position, _target.transform.position) - 1f)
            {
                // Example: with the target 6 m away, a player at 4.5 m takes over but one at 5.5 m
                // does not. StartChase keeps the Chase state without rerunning its setup.
                StartChase(seen);
            }
            return;
        }
        if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate)
        {
            StartChase(seen);
            UpdateState(State.Chase);
        }
    }

    public void OnInvestigate()
    {
        // Ignored during the vision cooldown, while inert, and during any cart phase.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _visionCooldownTimer > 0f || Inert || _cartPhase != CartPhase.None)
            return;
        if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate)
        {
            _agentDestination = _enemy.StateInvestigate.onInvestigateTriggeredPosition;
            // UpdateState skips a repeat of Investigate, so setting the flag here restarts the
            // give-up timer for a noise heard mid-investigation.
            _stateImpulse = true;
            UpdateState(State.Investigate);
        }
    }

    public void OnHurt()
    {
        Plugin.Log?.LogDebug($"{Name} hurt, health now {_enemy.Health.healthCurrent}");
        // Getting hurt cancels a Leave, so the Jelly goes back to the patrol.
        if (SemiFunc.IsMasterClientOrSingleplayer() && currentState == State.Leave)
            UpdateState(State.Idle);
    }

    public void OnDeath()
    {
        Plugin.Log?.LogDebug(Name + " died.");
        DeathReleaseGrace();
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Heads are collected before ReleaseAllItems clears the held list, and revived after
            // they've been dropped, so only an extraction kill revives them.
            bool extraction = KilledByExtraction;
            List<PlayerAvatar> heads = extraction ? HeldHeadPlayers() : null;
            ReleaseAll(Name + " died");
            ReleaseAllItems(Name + " died");
            if (extraction)
                ReviveHeads(heads);
            // An extraction kill removes a Jammy without splitting; any other death of a Jammy
            // splits.
            if (extraction && variant == Variant.Jammy)
                Plugin.Log?.LogDebug("Jammy was crushed by the extraction: no Mini-Jammys.");
            else
                SplitOnDeath();
        }
        var anim = GetComponentInParent<EnemyParent>()?.GetComponentInChildren<JellyAnimationController>(true);
        if (anim != null)
            anim.OnDeath();
        // Only the host despawns, after the release, split and animation steps above.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            _enemy.EnemyParent.Despawn();
    }

    /// <summary>Records the kind of the last hit that was let through the damage immunity.</summary>
    internal void NoteAllowedHit(bool extraction, bool pit)
    {
        // Records the time and kind of a hit that was let through; RecentHit keeps that kind valid
        // for 1 s for the death handling.
        _lastAllowedHitTime = Time.time;
        _lastHitExtraction = extraction;
        _lastHitPit = pit;
    }

    private bool RecentHit => Time.time - _lastAllowedHitTime < 1f;

    private bool KilledByExtraction => RecentHit && _lastHitExtraction;

    private bool KilledByPit => RecentHit && _lastHitPit;

    /// <summary>
    /// Only heads still live (triggered and their player still disabled) are listed.
    /// </summary>
    private List<PlayerAvatar> HeldHeadPlayers()
    {
        List<PlayerAvatar> players = new();
        foreach (HeldItem held in _heldItems)
        {
            if (held.head != null && IsLiveHead(held.head))
                players.Add(held.head.playerAvatar);
        }
        return players;
    }

    private void ReviveHeads(List<PlayerAvatar> players)
    {
        if (players == null) return;
        foreach (PlayerAvatar player in players)
        {
            // Each head is checked again, since the player may have been revived or left in the
            // meantime.
            if (player == null || player.playerDeathHead == null || !IsLiveHead(player.playerDeathHead)) continue;
            Plugin.Log?.LogDebug(Name + " was crushed by the extraction: reviving " + player.playerName + ".");
            player.Revive(false);
        }
    }

    /// <summary>
    /// Runs on every machine for its own local player, since invincibility is set on that player's
    /// health.
    /// </summary>
    private void DeathReleaseGrace()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.playerHealth == null || !IsAbsorbed(local) || local.deadSet) return;
        local.playerHealth.InvincibleSet(DeathGraceSeconds);
        Plugin.Log?.LogDebug($"{Name} died with you inside: {DeathGraceSeconds:0} s of safety while you fall out.");
    }

    #endregion

    #region Body target (colliders + exposed interior)

    /// <summary>Whether a point counts as inside the visible cube (used for explosions).</summary>
    public bool IsPointInsideBody(Vector3 point)
    {
        // With the animated box the point must lie inside it shrunk by explosionInsideMargin.
        if (_anim != null && _anim.ContainsPoint(point, explosionInsideMargin))
            return true;
        // With no animated box, a point counts within absorbRadius of the hold point.
        return _anim == null && Vector3.Distance(point, HoldPoint()) < absorbRadius;
    }

    /// <summary>Something tried to hurt Jelly from outside its body and was
    /// ignored: jiggle on every client, at most every 0.25 s.</summary>
    public void OnDamageBlocked()
    {
        // Limits effects to one every 0.25 s; in single player the RPC method is called directly.
        if (Time.time - _lastBlockedEffect < 0.25f) return;
        _lastBlockedEffect = Time.time;
        if (GameManager.Multiplayer())
            _photonView.RPC(nameof(JiggleRPC), RpcTarget.All);
        else
            JiggleRPC();
    }

    [PunRPC]
    private void JiggleRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info) && _anim != null)
            _anim.Jiggle();
    }

    /// <summary>
    /// Sets the target and the last seen data without changing state; callers outside Chase also
    /// call UpdateState.
    /// </summary>
    private void StartChase(PlayerAvatar player)
    {
        _target = player;
        _targetLastSeenTime = Time.time;
        _targetLastSeenPosition = player.transform.position;
        _losTimer = 0f;
    }

    #endregion

    #region Falling out of the level, wedges and floor

    /// <summary>
    /// Every 0.25 s. A NavMesh point more than 0.5 m above the body and within 0.6 m sideways means
    /// the body has dropped under the floor. Pounces and oozes are exempt, since both move the body
    /// off the NavMesh.
    /// </summary>
    private void VoidSafetyTick()
    {
        if (_recoverCooldown > 0f) _recoverCooldown -= Time.deltaTime;
        _voidCheckTimer -= Time.deltaTime;
        if (_voidCheckTimer > 0f || _enemy.Rigidbody == null) return;
        _voidCheckTimer = 0.25f;
        Vector3 position = _enemy.Rigidbody.transform.position;
        bool grounded = !_enemy.HasGrounded || _enemy.Grounded.grounded;
        if (!NavMesh.SamplePosition(position, out NavMeshHit hit, 1.5f, -1)) return;
        Vector3 offset = hit.position - position;
        float height = offset.y;
        offset.y = 0f;
        if (height > 0.5f && offset.magnitude < 0.6f && !_oozing && currentState != State.Pounce)
        {
            RecoverFromVoid("under the floor");
            return;
        }
        // Only a grounded, non-oozing body within 0.6 m of the NavMesh height and 0.4 m sideways
        // is recorded as a good position.
        if (grounded && !_oozing && Mathf.Abs(height) < 0.6f && offset.magnitude < 0.4f)
        {
            _lastGoodPos = hit.position;
            _hasGoodPos = true;
        }
    }

    /// <summary>Puts the body back on the last good walkable spot. Host only.</summary>
    internal bool RecoverFromVoid(string why)
    {
        // A recovery within the last second returns true without acting, so repeated calls don't
        // teleport again.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _enemy == null) return false;
        if (_recoverCooldown > 0f) return true;
        Vector3 target;
        // Uses the last good position, else a NavMesh point within 3 m; returns false when neither
        // exists.
        if (_hasGoodPos)
        {
            target = _lastGoodPos;
        }
        else if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 3f, -1))
        {
            target = hit.position;
        }
        else
        {
            return false;
        }
        EndOoze("recovering");
        _recoverCooldown = 1f;
        _enemy.EnemyTeleported(target);
        if (_enemy.Rigidbody != null && _enemy.Rigidbody.rb != null)
            _enemy.Rigidbody.rb.linearVelocity = Vector3.zero;
        Plugin.Log?.LogDebug($"Jelly fell through the level ({why}); put back at {target}.");
        return true;
    }

    private void WedgeWatchdogTick()
    {
        _wedgeCheckTimer -= Time.deltaTime;
        if (_wedgeCheckTimer > 0f) return;
        _wedgeCheckTimer = 0.25f;
        // Skips and resets while oozing, pouncing, spawning, dead or held by a player, since all
        // of these can leave the body off the NavMesh on purpose.
        if (_enemy.Rigidbody == null || _oozing || currentState == State.Pounce || currentState == State.Spawn
            || _enemy.Health == null || _enemy.Health.healthCurrent <= 0
            || (_enemy.Rigidbody.physGrabObject != null && _enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0))
        {
            _wedgeTimer = 0f;
            return;
        }
        Vector3 position = _enemy.Rigidbody.transform.position;
        if (!NavMesh.SamplePosition(position, out NavMeshHit hit, 2.5f, -1))
        {
            _wedgeTimer = 0f;
            return;
        }
        Vector3 offset = hit.position - position;
        float height = Mathf.Abs(offset.y);
        offset.y = 0f;
        // Wedged means more than 0.6 m sideways from the nearest NavMesh point but less than 2 m
        // above or below it.
        bool wedged = offset.magnitude > WedgeOffFloor && height < 2f;
        // Counts in 0.25 s steps; sixteen wedged checks in a row (4 s) teleport the body and stop
        // all motion.
        _wedgeTimer = wedged ? _wedgeTimer + 0.25f : 0f;
        if (_wedgeTimer < WedgeSeconds) return;
        _wedgeTimer = 0f;
        Plugin.Log?.LogDebug($"{Name} was wedged off the walkable floor ({offset.magnitude:0.0} m away) for {WedgeSeconds:0} s: moved back onto it.");
        _enemy.EnemyTeleported(hit.position);
        if (_enemy.Rigidbody.rb != null)
        {
            _enemy.Rigidbody.rb.linearVelocity = Vector3.zero;
            _enemy.Rigidbody.rb.angularVelocity = Vector3.zero;
        }
    }

    private void FloorGuardTick()
    {
        _floorCheckTimer -= Time.deltaTime;
        if (_floorCheckTimer > 0f) return;
        _floorCheckTimer = FloorCheckInterval;
        // Skips while oozing, pouncing, spawning, grabbed or dead, and also while falling or
        // jumping faster than 1.5 m/s.
        if (_oozing || currentState == State.Pounce || currentState == State.Spawn || BeingGrabbed
            || _enemy.Rigidbody == null || _enemy.Rigidbody.rb == null || _enemy.Health == null || _enemy.Health.healthCurrent <= 0)
        {
            _floorSunkChecks = 0;
            return;
        }
        if (Mathf.Abs(_enemy.Rigidbody.rb.linearVelocity.y) > 1.5f)
        {
            _floorSunkChecks = 0;
            return;
        }
        if (!FloorSink(out float sink))
        {
            _floorSunkChecks = 0;
            return;
        }
        _floorSunkChecks++;
        // Two sunk checks in a row, 0.2 s apart, are needed before lifting.
        if (_floorSunkChecks < 2) return;
        _floorSunkChecks = 0;
        LiftOutOfFloor(sink, "resting");
    }

    /// <summary>
    /// Run once when an ooze ends clear, since the body may have settled partly into the floor
    /// while its colliders were triggers.
    /// </summary>
    private void FloorGuardAfterOoze()
    {
        if (FloorSink(out float sink))
            LiftOutOfFloor(sink, "after an ooze");
        _floorSunkChecks = 0;
        _floorCheckTimer = FloorCheckInterval;
    }

    /// <summary>
    /// Casts down from just under the top of the body's bounds and finds the highest static,
    /// walkable floor inside them; the sink is that floor's height above the bounds' bottom.
    /// </summary>
    private bool FloorSink(out float sink)
    {
        sink = 0f;
        if (_floorColliders.Count == 0)
        {
            foreach (Collider collider in _enemy.Rigidbody.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && !collider.isTrigger)
                    _floorColliders.Add(collider);
            }
        }
        Bounds bounds = default;
        bool empty = true;
        foreach (Collider collider in _floorColliders)
        {
            if (collider == null || !collider.enabled) continue;
            if (empty)
            {
                bounds = collider.bounds;
                empty = false;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        if (empty || bounds.size.y < 0.05f) return false;
        if (_floorMask == -1)
        {
            _floorMask = LayerMask.GetMask("Default");
            // With no Default layer, -5 sets every bit but bit 2.
            if (_floorMask == 0) _floorMask = -5;
        }
        float top = bounds.max.y - 0.05f;
        Vector3 origin = new Vector3(bounds.center.x, top, bounds.center.z);
        float length = top - bounds.min.y + 0.05f;
        int count = Physics.RaycastNonAlloc(origin, Vector3.down, _floorHits, length, _floorMask, QueryTriggerInteraction.Ignore);
        float floorY = float.NegativeInfinity;
        Rigidbody own = _enemy.Rigidbody.rb;
        for (int i = 0; i < count; i++)
        {
            Collider collider = _floorHits[i].collider;
            if (collider == null || collider.isTrigger) continue;
            Rigidbody attached = collider.attachedRigidbody;
            if (attached == own) continue;
            // Moving rigidbodies, surfaces whose normal has a y below 0.6 (steeper than about
            // 53°), players and enemies don't count as floor.
            if (attached != null && !attached.isKinematic) continue;
            if (_floorHits[i].normal.y < 0.6f || collider.GetComponentInParent<PlayerAvatar>() != null
                || collider.GetComponentInParent<EnemyParent>() != null)
                continue;
            floorY = Mathf.Max(floorY, _floorHits[i].point.y);
        }
        if (float.IsNegativeInfinity(floorY)) return false;
        sink = floorY - bounds.min.y;
        // Example: bounds from y = 0.9 to 2.0 with a floor hit at 1.0 give a sink of 0.1, above
        // the 0.04 tolerance and under 90% of the 1.1 m height, so it counts.
        return sink > FloorSinkTolerance && sink < bounds.size.y * 0.9f;
    }

    private void LiftOutOfFloor(float sink, string when)
    {
        Rigidbody rb = _enemy.Rigidbody.rb;
        // Lifts 1 cm past the measured sink and cancels any downward speed, so the body doesn't
        // sink straight back.
        rb.position += Vector3.up * (sink + 0.01f);
        Vector3 velocity = rb.linearVelocity;
        if (velocity.y < 0f)
            rb.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
        Plugin.Log?.LogDebug($"{Name} was {sink:0.00} m into the floor ({when}): lifted back onto it.");
    }

    #endregion

    #region Chase, pounce and absorb

    private bool TargetValid(PlayerAvatar player)
    {
        return player != null && !player.isDisabled && !player.deadSet && !IsAbsorbed(player) && !InsideOtherCube(player)
            && (player.photonView == null || !_absorbImmunityUntil.TryGetValue(player.photonView.ViewID, out float until) || !(Time.time < until));
    }

    private bool TargetInClearView()
    {
        // Cached for 0.1 s. The target must be within VisionDistance with no Default-layer hit on
        // the line from eye to eye.
        _losTimer -= Time.deltaTime;
        if (_losTimer > 0f) return _losClear;
        _losTimer = 0.1f;
        Vector3 eye = _enemy.Vision.VisionTransform.position;
        Vector3 toTarget = (_target.PlayerVisionTarget != null && _target.PlayerVisionTarget.VisionTransform != null
            ? _target.PlayerVisionTarget.VisionTransform.position : PlayerCenter(_target)) - eye;
        _losClear = toTarget.magnitude < _enemy.Vision.VisionDistance
            && !Physics.Raycast(eye, toTarget, toTarget.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        return _losClear;
    }

    /// <summary>Ballistic leap to a point. Negative flight time or arc height use the pounce settings.</summary>
    private void LaunchAt(Vector3 targetPoint, float flightTime = -1f, float arcHeight = -1f)
    {
        Rigidbody rb = _enemy.Rigidbody.rb;
        Vector3 start = _enemy.Rigidbody.physGrabObject.centerPoint;
        float time = Mathf.Max(0.2f, flightTime > 0f ? flightTime : pounceFlightTime);
        float arc = arcHeight >= 0f ? arcHeight : pounceArcHeight;
        float gravity = -Physics.gravity.y + _enemy.Rigidbody.customGravity / Mathf.Max(0.01f, rb.mass);
        Vector3 offset = targetPoint - start;
        Vector3 horizontal = new Vector3(offset.x, 0f, offset.z) / time;
        float vertical = (offset.y + arc + 0.5f * gravity * time * time) / time;
        // Agent, position follow and warping stay off a little past the flight time so the
        // ballistic velocity isn't overridden before landing.
        _enemy.NavMeshAgent.Disable(time + 0.25f);
        _enemy.Rigidbody.DisableFollowPosition(time + 0.25f, 10f);
        _enemy.Rigidbody.WarpDisable(time + 0.5f);
        if (_enemy.HasGrounded)
            _enemy.Grounded.GroundedDisable(0.25f);
        if (_enemy.HasJump)
            _enemy.Jump.JumpingSet(true, EnemyJump.Type.Stuck);
        rb.linearVelocity = horizontal + Vector3.up * vertical;
    }

    /// <summary>
    /// Adds up each grabber's forceMax times grabStrength. If the total is below what the body
    /// needs, the grab force is zeroed for this frame, so too weak a grab can't stop a pounce.
    /// </summary>
    private void PounceGrabTick()
    {
        if (!BeingGrabbed || _enemy.Rigidbody.grabForceNeeded == null) return;
        PhysGrabObject grab = _enemy.Rigidbody.physGrabObject;
        float needed = _enemy.Rigidbody.grabForceNeeded.amount;
        float best = 0f;
        foreach (PhysGrabber grabber in grab.playerGrabbing)
        {
            if (grabber != null)
                best += grabber.forceMax * grabber.grabStrength;
        }
        if (best >= needed) return;
        grab.OverrideGrabForceZero();
        if (!_pounceGrabLogged && Plugin.GrabLog != null && Plugin.GrabLog.Value)
        {
            _pounceGrabLogged = true;
            Plugin.Log?.LogDebug($"{Name} pounce: grab too weak to stop it (best pull {best:0.0} of {needed:0.0} needed).");
        }
    }

    /// <summary>
    /// Picks the closest valid player within absorbRadius of the hold point; the current target
    /// gets a 0.2 m head start when it is close to another player.
    /// </summary>
    private PlayerAvatar FindPlayerInside()
    {
        Vector3 hold = HoldPoint();
        PlayerAvatar closest = null;
        float closestDistance = absorbRadius;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (!TargetValid(player)) continue;
            float distance = Vector3.Distance(hold, PlayerCenter(player));
            if (player == _target)
                distance -= 0.2f;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = player;
            }
        }
        return closest;
    }

    /// <summary>
    /// A tumbling player uses the tumble object's centre, otherwise the capsule's centre, otherwise
    /// 0.8 m above the avatar's feet.
    /// </summary>
    private static Vector3 PlayerCenter(PlayerAvatar player)
    {
        if (player.tumble != null && player.tumble.isTumbling && player.tumble.physGrabObject != null)
            return player.tumble.physGrabObject.centerPoint;
        CapsuleCollider capsule = player.playerAvatarCollision != null ? player.playerAvatarCollision.Collider : null;
        if (capsule != null)
            return capsule.transform.TransformPoint(capsule.center);
        return player.transform.position + Vector3.up * 0.8f;
    }

    /// <summary>Where this Jelly currently holds players.</summary>
    private Vector3 HoldPoint()
    {
        return _enemy.Rigidbody.physGrabObject.centerPoint + Vector3.up * holdHeightOffset;
    }

    /// <summary>True while a player is being absorbed by this Jelly.</summary>
    internal bool IsAbsorbed(PlayerAvatar player)
    {
        return player != null && player.photonView != null && _absorbedViewIds.Contains(player.photonView.ViewID);
    }

    /// <summary>
    /// Only an active and enabled other holder counts, so a disabled Jelly's stale entry doesn't
    /// block absorbing that player.
    /// </summary>
    private bool InsideOtherCube(PlayerAvatar player)
    {
        return player != null && player.photonView != null
            && Holding.TryGetValue(player.photonView.ViewID, out JellyController holder)
            && holder != null && holder != this && holder.isActiveAndEnabled;
    }

    /// <summary>
    /// Host only. The passenger record and tumble are set here; the RPC to all then adds the view
    /// ID, the Holding entry and the collision ignore on every machine.
    /// </summary>
    private void Absorb(PlayerAvatar player)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || player.tumble == null || IsAbsorbed(player) || InsideOtherCube(player))
            return;
        _passengers.Add(new Passenger { player = player, viewId = player.photonView.ViewID, damageTimer = damageInterval });
        player.tumble.TumbleSet(true, false, false);
        player.tumble.TumbleOverrideTime(1f);
        // The points figure adds playerPoints, since this player's ID only joins _absorbedViewIds
        // when AbsorbRPC runs.
        Plugin.Log?.LogDebug($"{Name} absorbed {player.playerName} ({_passengers.Count}/{maxAbsorbedPlayers} players, {PointsUsed + playerPoints}/{capacityPoints} points used).");
        if (player == _target)
            _target = null;
        int viewId = player.photonView.ViewID;
        if (GameManager.Multiplayer())
        {
            _photonView.RPC(nameof(AbsorbRPC), RpcTarget.All, viewId);
            return;
        }
        AbsorbRPC(viewId);
    }

    [PunRPC]
    private void AbsorbRPC(int playerViewId, PhotonMessageInfo info = default)
    {
        // A duplicate ID is ignored, so a repeated RPC can't add the player twice or hide them
        // twice.
        if (!SemiFunc.MasterOnlyRPC(info) || _absorbedViewIds.Contains(playerViewId)) return;
        _absorbedViewIds.Add(playerViewId);
        Holding[playerViewId] = this;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
        SetPlayerCollision(player, true);
        SetHiddenFromMonsters(player, true);
    }

    /// <summary>
    /// Host only. The push is optional: releases for death or leaving don't push.
    /// </summary>
    private void Release(Passenger passenger, string reason, bool push)
    {
        _passengers.Remove(passenger);
        PlayerAvatar player = passenger.player;
        // A player whose avatar is gone (they left) is still released by the ID they were absorbed with.
        if (player != null)
            Plugin.Log?.LogDebug(Name + " released " + player.playerName + ": " + reason + ".");
        if (player != null && player.tumble != null && !player.deadSet)
        {
            player.tumble.TumbleOverrideTime(0.5f);
            if (push)
            {
                Vector3 away = PlayerCenter(player) - HoldPoint();
                away.y = 0f;
                // A player exactly at the centre gets a random flat direction so the push still
                // moves them away.
                if (away.sqrMagnitude < 0.01f)
                    away = Random.insideUnitSphere;
                away.y = 0f;
                player.tumble.TumbleForce((away.normalized + Vector3.up * 0.5f) * releaseForce);
            }
        }
        int viewId = passenger.viewId;
        if (GameManager.Multiplayer())
        {
            _photonView.RPC(nameof(ReleaseRPC), RpcTarget.All, viewId);
            return;
        }
        ReleaseRPC(viewId);
    }

    private void ReleaseAll(string reason)
    {
        // Runs backwards because Release removes each passenger from the list.
        for (int i = _passengers.Count - 1; i >= 0; i--)
            Release(_passengers[i], reason, true);
        // IDs still listed after the loop are cleared by one broadcast.
        if (_absorbedViewIds.Count > 0)
        {
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(ReleaseAllRPC), RpcTarget.All);
                return;
            }
            ReleaseAllRPC();
        }
    }

    [PunRPC]
    private void ReleaseRPC(int playerViewId, PhotonMessageInfo info = default)
    {
        // Ignored when the ID isn't listed, so a second release of the same player does nothing.
        if (!SemiFunc.MasterOnlyRPC(info) || !_absorbedViewIds.Remove(playerViewId)) return;
        ForgetHolding(playerViewId);
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
        SetPlayerCollision(player, false);
        SetHiddenFromMonsters(player, false);
    }

    [PunRPC]
    private void ReleaseAllRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        foreach (int viewId in _absorbedViewIds)
        {
            ForgetHolding(viewId);
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            SetPlayerCollision(player, false);
            SetHiddenFromMonsters(player, false);
        }
        _absorbedViewIds.Clear();
    }

    /// <summary>
    /// Local cleanup of IDs and collisions without touching the monster vision list, which
    /// SetHiddenFromMonsters handles only on the host.
    /// </summary>
    private void ClearPassengersLocal()
    {
        if (_absorbedViewIds.Count == 0) return;
        foreach (int viewId in _absorbedViewIds)
        {
            ForgetHolding(viewId);
            SetPlayerCollision(SemiFunc.PlayerAvatarGetFromPhotonID(viewId), false);
        }
        _absorbedViewIds.Clear();
    }

    private void ForgetHolding(int playerViewId)
    {
        // Removes the entry only when this Jelly is the holder, so releasing never undoes another
        // cube's hold.
        if (Holding.TryGetValue(playerViewId, out JellyController holder) && holder == this)
            Holding.Remove(playerViewId);
    }

    private void SetHiddenFromMonsters(PlayerAvatar player, bool hidden)
    {
        // Host only. Adds the player's Steam ID to the enemy director's no-vision list only when
        // it isn't already there, and records it so only that addition is removed later.
        if (!shieldPassengers || player == null || string.IsNullOrEmpty(player.steamID)
            || !SemiFunc.IsMasterClientOrSingleplayer() || EnemyDirector.instance == null)
            return;
        List<string> noVision = EnemyDirector.instance.debugNoVision;
        if (hidden)
        {
            if (!noVision.Contains(player.steamID))
            {
                noVision.Add(player.steamID);
                _hiddenFromVision.Add(player.steamID);
            }
        }
        else if (_hiddenFromVision.Remove(player.steamID))
        {
            noVision.Remove(player.steamID);
        }
    }

    /// <summary>
    /// Covers the tumble, the avatar and, for the local player, the controller's colliders, and
    /// sets or clears collision with every solid body collider.
    /// </summary>
    private void SetPlayerCollision(PlayerAvatar player, bool ignore)
    {
        if (player == null) return;
        if (_bodyColliders == null)
            _bodyColliders = _enemy.Rigidbody.GetComponentsInChildren<Collider>(true);
        List<Collider> playerColliders = new();
        if (player.tumble != null)
            playerColliders.AddRange(player.tumble.GetComponentsInChildren<Collider>(true));
        playerColliders.AddRange(player.GetComponentsInChildren<Collider>(true));
        if (player.isLocal && PlayerController.instance != null)
            playerColliders.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
        foreach (Collider body in _bodyColliders)
        {
            if (body == null || body.isTrigger) continue;
            foreach (Collider other in playerColliders)
            {
                if (other == null || other.isTrigger) continue;
                Physics.IgnoreCollision(body, other, ignore);
            }
        }
    }

    /// <summary>
    /// Host only, once a frame per passenger, walking backwards because Release and Escape remove
    /// entries.
    /// </summary>
    private void PassengerDamageTick()
    {
        _spewerCheckTimer -= Time.deltaTime;
        bool spewerCheck = _spewerCheckTimer <= 0f;
        for (int i = _passengers.Count - 1; i >= 0; i--)
        {
            Passenger passenger = _passengers[i];
            PlayerAvatar player = passenger.player;
            if (player == null || player.isDisabled || player.deadSet || player.tumble == null)
            {
                Release(passenger, "player died or left", false);
                continue;
            }
            passenger.overrideTimer -= Time.deltaTime;
            // The tumble override is renewed every 0.25 s for one second, so the player stays
            // tumbling while held and the override lapses soon after release.
            if (passenger.overrideTimer <= 0f)
            {
                passenger.overrideTimer = 0.25f;
                player.tumble.TumbleOverrideTime(1f);
                if (!player.tumble.isTumbling)
                    player.tumble.TumbleSet(true, false, false);
            }
            // Each teammate grabbing the body (and not inside it) adds escapePerGrabberPerSecond
            // times their grab strength per second. Example: one grabber at strength 1 against the
            // decay of 3 fills 100 in about 8.3 s.
            if (Plugin.RescueGrabHelps != null && Plugin.RescueGrabHelps.Value)
            {
                foreach (PhysGrabber grabber in _enemy.Rigidbody.physGrabObject.playerGrabbing)
                {
                    if (grabber != null && grabber.playerAvatar != null && !IsAbsorbed(grabber.playerAvatar))
                        passenger.escape += escapePerGrabberPerSecond * Mathf.Max(0.1f, grabber.grabStrength) * Time.deltaTime;
                }
            }
            // Decay runs after all additions and the meter never goes below zero. Example:
            // best-case mashing at 12.5 presses/s adds 32.5/s, minus 3 is 29.5/s, so about 3.4 s
            // to escape.
            passenger.escape = Mathf.Max(0f, passenger.escape - escapeDecayPerSecond * Time.deltaTime);
            if (passenger.escape >= escapeRequired)
            {
                Escape(passenger);
                continue;
            }
            passenger.damageTimer -= Time.deltaTime;
            // Spewer checks run every 0.1 s, not every frame; the timer is refilled at the end of
            // the method.
            if (spewerCheck && player.playerAvatarVisuals != null && _enemy.Health != null)
            {
                EnemySlowMouthAttached spewer = player.playerAvatarVisuals.GetComponentInChildren<EnemySlowMouthAttached>();
                if (spewer != null && spewer.state == EnemySlowMouthAttached.State.Puke)
                {
                    passenger.pukeTime += SpewerCheckInterval;
                    if (spewerAcidDamagePerSecond > 0f)
                    {
                        // With the defaults this is 10 × 0.1 = 1 damage per check, at least 1,
                        // done through JellyDamage.Allow so the immunity lets it through.
                        int acid = Mathf.Max(1, Mathf.RoundToInt(spewerAcidDamagePerSecond * SpewerCheckInterval));
                        JellyDamage.Allow(() => _enemy.Health.Hurt(acid, Vector3.up));
                        // Stops here once the Jelly is dead, since death handling has already
                        // released the passengers.
                        if (_enemy.Health.healthCurrent <= 0) return;
                    }
                }
                else if (passenger.pukeTime > 0f)
                {
                    // The puke has just stopped: a stream of at least spewerKillMinStream seconds
                    // kills the Jelly, a shorter one is only logged.
                    float stream = passenger.pukeTime;
                    passenger.pukeTime = 0f;
                    if (spewerStreamKills && stream >= spewerKillMinStream)
                    {
                        Plugin.Log?.LogDebug($"Jelly dissolved by a full Spewer acid stream inside it ({stream:0.0} s).");
                        JellyDamage.Allow(() => _enemy.Health.Hurt(_enemy.Health.healthCurrent + 1, Vector3.up));
                        return;
                    }
                    Plugin.Log?.LogDebug($"Spewer acid stream inside Jelly stopped early ({stream:0.0} s), Jelly survives.");
                }
            }
            if (passenger.damageTimer <= 0f)
            {
                // Adding the interval instead of resetting keeps the damage rhythm steady when
                // frames overshoot.
                passenger.damageTimer += damageInterval;
                int damage = DamagePerTick;
                if (damage > 0)
                    Digest(player, damage);
            }
        }
        // Refilled by the interval instead of reset, so checks stay on a 0.1 s rhythm.
        if (spewerCheck)
            _spewerCheckTimer += SpewerCheckInterval;
    }

    /// <summary>
    /// In multiplayer the damage is sent only to the player's owner, who applies it to their own
    /// health.
    /// </summary>
    private void Digest(PlayerAvatar player, int damage)
    {
        if (player == null || player.photonView == null || player.playerHealth == null) return;
        if (!GameManager.Multiplayer())
        {
            JellyDamage.ApplyDigest(player.playerHealth, damage, EnemyIndex);
            return;
        }
        _photonView.RPC(nameof(DigestRPC), player.photonView.Owner, player.photonView.ViewID, damage);
    }

    [PunRPC]
    private void DigestRPC(int playerViewId, int damage, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
        // Only the machine that owns the avatar applies the damage.
        if (player == null || !player.isLocal) return;
        JellyDamage.ApplyDigest(player.playerHealth, damage, EnemyIndex);
    }

    /// <summary>
    /// Grants absorb immunity, pushes the pounce cooldown to at least half the immunity time (4 s
    /// by default), and plays the pop at the hold point read before the release.
    /// </summary>
    private void Escape(Passenger passenger)
    {
        if (passenger.player != null && passenger.player.photonView != null)
            _absorbImmunityUntil[passenger.player.photonView.ViewID] = Time.time + escapeImmunityTime;
        _pounceCooldownTimer = Mathf.Max(_pounceCooldownTimer, escapeImmunityTime * 0.5f);
        Vector3 position = HoldPoint();
        Release(passenger, "escaped", true);
        if (GameManager.Multiplayer())
        {
            _photonView.RPC(nameof(EscapeSoundRPC), RpcTarget.All, position);
            return;
        }
        EscapeSoundRPC(position);
    }

    [PunRPC]
    private void EscapeSoundRPC(Vector3 position, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        JellySounds.PlayEscapePop(position, variant);
    }

    /// <summary>
    /// Uses the player's live grab strength when a grabber exists, else 1 plus 0.2 per strength
    /// upgrade; example: 3 upgrades give 1.6.
    /// </summary>
    private static float GrabStrength(PlayerAvatar player)
    {
        if (player.physGrabber != null)
            return Mathf.Max(0.1f, player.physGrabber.grabStrength);
        int upgrades = 0;
        if (StatsManager.instance != null)
            StatsManager.instance.playerUpgradeStrength.TryGetValue(player.steamID, out upgrades);
        return 1f + upgrades * 0.2f;
    }

    [PunRPC]
    private void EscapeMashRPC(int playerViewId, PhotonMessageInfo info = default)
    {
        // Runs on the host, which holds the passenger records.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Passenger passenger = _passengers.Find(x => x.player != null && x.player.photonView != null && x.player.photonView.ViewID == playerViewId);
        if (passenger == null) return;
        // Only the trapped player may mash for themselves
        if (GameManager.Multiplayer() && info.Sender != null && info.Sender.ActorNumber != passenger.player.photonView.OwnerActorNr)
            return;
        passenger.escape += escapePerMash * GrabStrength(passenger.player);
        if (GameManager.Multiplayer())
        {
            _photonView.RPC(nameof(MashEffectRPC), RpcTarget.All, playerViewId);
            return;
        }
        MashEffectRPC(playerViewId);
    }

    [PunRPC]
    private void MashEffectRPC(int playerViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
        if (player != null)
            player.TumbleBreakFree();
    }

    /// <summary>
    /// Runs on every machine for its own local player; the hint decision is made once per absorb,
    /// on the frame they become inside.
    /// </summary>
    private void LocalPassengerUpdate()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        bool inside = local != null && IsAbsorbed(local) && !local.deadSet;
        if (inside && !_localWasInside)
            _localShowHint = JellyEscapeHint.ShouldShowAndMark();
        _localWasInside = inside;
        if (!inside) return;
        if (_localShowHint)
            JellyEscapeHint.Show();
        JellyInsideTint.Request(variant, hazeColor);
        if (_localMashCooldown > 0f)
            _localMashCooldown -= Time.deltaTime;
        if (_localMashCooldown <= 0f && SemiFunc.InputDown(InputKey.Jump))
        {
            // The 0.08 s cooldown caps mashing at 12.5 presses a second, whatever the input rate.
            _localMashCooldown = 0.08f;
            int viewId = local.photonView.ViewID;
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(EscapeMashRPC), RpcTarget.MasterClient, viewId);
                return;
            }
            EscapeMashRPC(viewId);
        }
    }

    /// <summary>
    /// Pulls each held player toward the hold point, side by side when there are two. Positions
    /// come from the animated box when it exists.
    /// </summary>
    private void PassengerHoldPhysics()
    {
        Vector3 hold = HoldPoint();
        Vector3 side = _enemy.Rigidbody.transform.right * 0.3f;
        Vector3 centre = default;
        Vector3 ex = default;
        Vector3 ey = default;
        bool hasBox = _anim != null && _anim.TryGetBodyBox(out centre, out ex, out ey, out _);
        if (hasBox)
        {
            hold = centre + Vector3.up * holdHeightOffset;
            side = ex * 0.3f;
        }
        Vector3 bodyVelocity = _enemy.Rigidbody.rb.linearVelocity;
        float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
        for (int i = 0; i < _passengers.Count; i++)
        {
            PlayerAvatar player = _passengers[i].player;
            if (player == null || player.tumble == null || !player.tumble.isTumbling) continue;
            PhysGrabObject grab = player.tumble.physGrabObject;
            Rigidbody rb = player.tumble.rb;
            if (grab == null || rb == null || rb.isKinematic) continue;
            // Every override lasts only 0.1 s and is renewed each physics step, so all of them
            // lapse soon after the player leaves.
            player.FallDamageResetSet(0.1f);
            player.tumble.OverrideEnemyHurt(0.1f);
            grab.OverrideMass(1f, 0.1f);
            grab.OverrideDrag(1f, 0.1f);
            grab.OverrideAngularDrag(2f, 0.1f);
            grab.OverrideZeroGravity(0.1f);
            Vector3 target = hold;
            if (_passengers.Count > 1)
                target += side * (i == 0 ? -1f : 1f);
            // Subtracts the centre-of-mass offset so the player's centre of mass, not their pivot,
            // lands on the target.
            if (hasBox)
                target -= rb.worldCenterOfMass - rb.position;
            // A player more than this far from the target for over 0.2 s is teleported back and
            // given the body's velocity, which stops them being dragged out through walls.
            float snagDistance = hasBox ? Mathf.Max(0.45f, ey.magnitude * 1.1f) : 1f;
            if (Vector3.Distance(rb.position, target) > snagDistance)
            {
                _passengers[i].snagTimer += dt;
                if (_passengers[i].snagTimer > 0.2f)
                {
                    _passengers[i].snagTimer = 0f;
                    grab.Teleport(target, rb.rotation);
                    rb.linearVelocity = bodyVelocity;
                    rb.angularVelocity = Vector3.zero;
                    continue;
                }
            }
            else
            {
                _passengers[i].snagTimer = 0f;
            }
            // Spring toward the target plus the body's own velocity, clamped and smoothed. Example
            // at a 0.02 s step: at most 2 m/s of change, times 1 - e^(-0.32) ≈ 0.27.
            Vector3 change = Vector3.ClampMagnitude(bodyVelocity + (target - rb.position) * holdForce - rb.linearVelocity, 100f * dt)
                * (1f - Mathf.Exp(-16f * dt));
            rb.AddForce(change, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Runs on every machine. Held players can't be grabbed, and the local player lets go of one
    /// they were holding. The player-item collision pairs are updated every 0.25 s.
    /// </summary>
    private void PassengerGuardTick()
    {
        if (_absorbedViewIds.Count == 0)
        {
            if (_ignoredPairs.Count > 0)
                RestorePassengerItemCollisions();
            return;
        }
        PhysGrabber localGrabber = PlayerAvatar.instance != null ? PlayerAvatar.instance.physGrabber : null;
        foreach (int viewId in _absorbedViewIds)
        {
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            if (player == null || player.tumble == null || player.tumble.physGrabObject == null) continue;
            PhysGrabObject grab = player.tumble.physGrabObject;
            grab.OverrideGrabDisable(0.25f);
            if (localGrabber != null && localGrabber.grabbed && localGrabber.grabbedPhysGrabObject == grab)
                localGrabber.ReleaseObject(grab.photonView != null ? grab.photonView.ViewID : -1, 0.5f);
        }
        _pairCheckTimer -= Time.deltaTime;
        if (_pairCheckTimer > 0f) return;
        _pairCheckTimer = 0.25f;
        UpdatePassengerItemCollisions();
    }

    /// <summary>Players inside don't collide with the items held in the same cube.</summary>
    private void UpdatePassengerItemCollisions()
    {
        _wantedPairs.Clear();
        if (_heldItems.Count > 0)
        {
            foreach (int viewId in _absorbedViewIds)
            {
                PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
                if (player == null || player.tumble == null) continue;
                Collider[] playerColliders = player.tumble.GetComponentsInChildren<Collider>(true);
                foreach (HeldItem held in _heldItems)
                {
                    if (held.item == null) continue;
                    foreach (Collider itemCollider in held.item.GetComponentsInChildren<Collider>(true))
                    {
                        if (itemCollider == null || itemCollider.isTrigger) continue;
                        foreach (Collider playerCollider in playerColliders)
                        {
                            if (playerCollider == null || playerCollider.isTrigger) continue;
                            long key = PairKey(playerCollider, itemCollider);
                            _wantedPairs.Add(key);
                            if (_ignoredPairs.Add(key))
                            {
                                _ignoredPairColliders[key] = new KeyValuePair<Collider, Collider>(playerCollider, itemCollider);
                                Physics.IgnoreCollision(playerCollider, itemCollider, true);
                            }
                        }
                    }
                }
            }
        }
        // Every wanted pair is also in the ignored set after the loop, so equal counts mean
        // nothing is stale.
        if (_ignoredPairs.Count == _wantedPairs.Count) return;
        List<long> stale = new();
        foreach (long key in _ignoredPairs)
        {
            if (!_wantedPairs.Contains(key))
                stale.Add(key);
        }
        foreach (long key in stale)
            RestorePair(key);
    }

    private void RestorePassengerItemCollisions()
    {
        if (_ignoredPairs.Count == 0) return;
        foreach (long key in new List<long>(_ignoredPairs))
            RestorePair(key);
    }

    private void RestorePair(long key)
    {
        _ignoredPairs.Remove(key);
        if (_ignoredPairColliders.TryGetValue(key, out KeyValuePair<Collider, Collider> pair))
        {
            _ignoredPairColliders.Remove(key);
            if (pair.Key != null && pair.Value != null)
                Physics.IgnoreCollision(pair.Key, pair.Value, false);
        }
    }

    /// <summary>
    /// The first collider's ID fills the upper 32 bits and the second's the lower, so the key
    /// depends on the order; callers always pass the player collider first.
    /// </summary>
    private static long PairKey(Collider a, Collider b)
    {
        return ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
    }

    /// <summary>
    /// Once a second while grabbed and GrabLog is on, logs the current pull against the best
    /// possible and the force needed.
    /// </summary>
    private void GrabLogTick()
    {
        if (Plugin.GrabLog == null || !Plugin.GrabLog.Value || !BeingGrabbed)
        {
            _grabLogTimer = 0f;
            return;
        }
        _grabLogTimer -= Time.deltaTime;
        if (_grabLogTimer > 0f) return;
        _grabLogTimer = 1f;
        PhysGrabObject grab = _enemy.Rigidbody.physGrabObject;
        float needed = _enemy.Rigidbody.grabForceNeeded != null ? _enemy.Rigidbody.grabForceNeeded.amount : 0f;
        float best = 0f;
        StringBuilder grabbers = new StringBuilder();
        foreach (PhysGrabber grabber in grab.playerGrabbing)
        {
            if (grabber == null) continue;
            best += grabber.forceMax * grabber.grabStrength;
            grabbers.Append($" {(grabber.playerAvatar != null ? grabber.playerAvatar.playerName : "?")} (strength {grabber.grabStrength:0.0}, forceMax {grabber.forceMax:0.0})");
        }
        Plugin.Log?.LogDebug($"{Name} grab: pull now {grab.grabDisplacementCurrent.magnitude:0.0}, best possible {best:0.0}, needed {needed:0.0}, "
            + $"counts as grabbed: {_enemy.IsStunned()}. Mass {_enemy.Rigidbody.rb.mass:0.0}. Grabbers:{grabbers}");
    }

    private bool BeingGrabbed
    {
        get
        {
            return _enemy != null && _enemy.Rigidbody != null && _enemy.Rigidbody.physGrabObject != null
                && _enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0;
        }
    }

    /// <summary>While Jelly holds items its normal vision trigger doesn't fire, so the
    /// host checks sight itself and needs four sightings in a row before reacting.</summary>
    private void HeldItemVisionTick()
    {
        if (_heldItems.Count == 0 || _enemy.Vision == null || _enemy.Vision.VisionTransform == null) return;
        if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate && currentState != State.Chase)
            return;
        _heldVisionTimer -= Time.deltaTime;
        if (_heldVisionTimer > 0f) return;
        _heldVisionTimer = 0.25f;
        EnemyVision vision = _enemy.Vision;
        Vector3 eye = vision.VisionTransform.position;
        Vector3 forward = vision.VisionTransform.forward;
        int mask = LayerMask.GetMask("Default");
        PlayerAvatar seen = null;
        float seenDistance = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled || player.PlayerVisionTarget == null
                || player.PlayerVisionTarget.VisionTransform == null || !TargetValid(player))
                continue;
            Vector3 toPlayer = player.PlayerVisionTarget.VisionTransform.position - eye;
            float distance = toPlayer.magnitude;
            if (distance > vision.VisionDistance || distance < 0.01f) continue;
            bool low = player.isCrouching || player.isTumbling;
            bool crawling = player.isCrawling && !player.isTumbling;
            float close = low || crawling ? vision.VisionDistanceCloseCrouch : vision.VisionDistanceClose;
            if (distance > close)
            {
                float dot = crawling ? vision.VisionDotCrawl : low ? vision.VisionDotCrouch : vision.VisionDotStanding;
                if (Vector3.Dot(forward, toPlayer / distance) < dot) continue;
            }
            if (!Physics.Raycast(eye, toPlayer, distance, mask, QueryTriggerInteraction.Ignore) && distance < seenDistance)
            {
                seenDistance = distance;
                seen = player;
            }
        }
        if (seen == null || seen != _heldVisionPlayer)
        {
            _heldVisionPlayer = seen;
            _heldVisionCount = seen != null ? 1 : 0;
            return;
        }
        _heldVisionCount++;
        // The first sighting of a player returns earlier, so a Jelly already chasing reacts on the
        // second in a row, and any other state on the fourth.
        if (_heldVisionCount < 4 && currentState != State.Chase) return;
        HandleSeen(seen);
    }

    #endregion

    #region Ooze and stuck hop

    /// <summary>
    /// Counts time stuck and starts an ooze after oozeDelay. With oozing turned off, the stuck hop
    /// is used instead.
    /// </summary>
    private void StuckCheck()
    {
        if (!oozeEnabled)
        {
            StuckHopCheck();
            return;
        }
        float dt = Time.deltaTime;
        if (_oozing) return;
        if (BeingGrabbed)
        {
            _stuckTimer = 0f;
            return;
        }
        if (_oozeCooldownTimer > 0f)
        {
            _oozeCooldownTimer -= dt;
            _stuckTimer = 0f;
            return;
        }
        if (!_enemy.NavMeshAgent.HasPath() || _enemy.IsStunned() || _onStickyPad)
        {
            _stuckTimer = 0f;
            return;
        }
        Rigidbody rb = _enemy.Rigidbody.rb;
        Vector3 bodyPosition = _enemy.Rigidbody.transform.position;
        Vector3 lag = transform.position - bodyPosition;
        float lagDistance = new Vector3(lag.x, 0f, lag.z).magnitude;
        Vector3 velocity = rb.linearVelocity;
        float speed = new Vector3(velocity.x, 0f, velocity.z).magnitude;
        bool farFromGoal = Vector3.Distance(bodyPosition, _enemy.NavMeshAgent.GetDestination()) > 1.5f;
        float rise = 0f;
        if (_enemy.NavMeshAgent.Agent != null)
            rise = _enemy.NavMeshAgent.Agent.steeringTarget.y - _enemy.NavMeshAgent.Agent.nextPosition.y;
        // Snagged means under 0.4 m/s while the body lags the agent by over 0.4 m or has not moved
        // for 0.6 s. Climbing means the path rises more than 0.12 m while the body is slow and
        // behind.
        bool snagged = speed < 0.4f && (lagDistance > 0.4f || _enemy.Rigidbody.notMovingTimer > 0.6f);
        bool climbing = rise > 0.12f && speed < 0.9f && lagDistance > 0.5f;
        bool stuck = farFromGoal && (snagged || climbing);
        // The timer drains twice as fast as it fills. Example: with oozeDelay 0.4, 0.3 s stuck
        // followed by 0.1 s free leaves 0.1 s.
        _stuckTimer = stuck ? _stuckTimer + dt : Mathf.Max(0f, _stuckTimer - dt * 2f);
        if (_stuckTimer >= oozeDelay)
        {
            _stuckTimer = 0f;
            StartOoze(climbing && !snagged ? "a climb" : DescribeObstacle());
        }
    }

    private float CurrentMoveSpeed()
    {
        switch (currentState)
        {
            case State.Chase: return chaseSpeed;
            case State.Investigate: return investigateSpeed;
            case State.Leave: return Mathf.Min(leaveSpeed, chaseSpeed);
            default: return roamSpeed;
        }
    }

    private void CollectOozeColliders()
    {
        foreach (Collider collider in _enemy.Rigidbody.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null && !collider.isTrigger)
                _oozeColliders.Add(collider);
        }
    }

    /// <summary>
    /// Builds the mask from the layers the body's first solid collider collides with.
    /// </summary>
    private void BuildOozeMask()
    {
        int layer = _oozeColliders[0].gameObject.layer;
        _oozeMask = 0;
        for (int i = 0; i < 32; i++)
        {
            if (!Physics.GetIgnoreLayerCollision(layer, i))
                _oozeMask |= 1 << i;
        }
    }

    /// <summary>Turns the body's colliders into triggers and slides it along its path.</summary>
    private void StartOoze(string reason)
    {
        if (_oozing || _enemy.Rigidbody == null) return;
        Rigidbody rb = _enemy.Rigidbody.rb;
        _oozeColliders.Clear();
        CollectOozeColliders();
        if (_oozeColliders.Count == 0) return;
        if (_oozeMask == -1)
            BuildOozeMask();
        // The ground is the NavMesh height within 2 m, else 0.5 m below the body.
        float groundY = rb.position.y - 0.5f;
        if (NavMesh.SamplePosition(rb.position, out NavMeshHit hit, 2f, -1))
            groundY = hit.position.y;
        float bottomOffset = 0.2f;
        foreach (Collider collider in _oozeColliders)
        {
            if (collider != null)
                bottomOffset = Mathf.Max(bottomOffset, rb.position.y - collider.bounds.min.y);
        }
        // The hover height is at least the body's real bottom offset, clamped to 0.2..1.5 m, and
        // is kept for the whole ooze.
        _oozeGroundOffset = Mathf.Clamp(Mathf.Max(rb.position.y - groundY, bottomOffset), 0.2f, 1.5f);
        // Example: roaming at 1.5 × multiplier 1 × 0.85 gives 1.275 m/s; never below 0.8 m/s. The
        // sticky pad factor is applied later in OozeTick.
        _oozeSpeed = Mathf.Max(0.8f, CurrentMoveSpeed() * SpeedMultiplier * oozeSpeedFactor);
        _oozeHadGravity = rb.useGravity;
        _oozeTimer = 0f;
        _oozeCheckTimer = 0f;
        _oozing = true;
        // With its colliders as triggers and gravity off, the body passes through obstacles;
        // EndOoze undoes both.
        foreach (Collider collider in _oozeColliders)
            collider.isTrigger = true;
        rb.useGravity = false;
        OozeHoldOverrides();
        if (logStateChanges)
            Plugin.Log?.LogDebug(Name + " oozing through " + reason + ".");
    }

    /// <summary>
    /// Renewed every physics step with short timeouts, so the body's own follow and gravity come
    /// back soon after the ooze ends.
    /// </summary>
    private void OozeHoldOverrides()
    {
        _enemy.Rigidbody.DisableFollowPosition(0.2f, 10f);
        _enemy.Rigidbody.DeactivateCustomGravity(0.2f);
        _enemy.Rigidbody.WarpDisable(0.3f);
        _enemy.Rigidbody.notMovingTimer = 0f;
    }

    /// <summary>
    /// Host physics step: a grab or losing the path ends the ooze; otherwise the body slides flat
    /// toward the agent and hovers at the stored height.
    /// </summary>
    private void OozeTick(float dt)
    {
        Rigidbody rb = _enemy.Rigidbody.rb;
        if (BeingGrabbed)
        {
            EndOoze("grabbed");
            return;
        }
        _oozeTimer += dt;
        OozeHoldOverrides();
        NavMeshAgent agent = _enemy.NavMeshAgent.Agent;
        if (agent == null || !_enemy.NavMeshAgent.HasPath())
        {
            EndOoze("no path");
            return;
        }
        Vector3 position = rb.position;
        Vector3 target = transform.position;
        Vector3 toTarget = new Vector3(target.x - position.x, 0f, target.z - position.z);
        // Within 0.3 m of the agent's position, the agent's next steering point is used instead,
        // so the body keeps moving.
        if (toTarget.magnitude < 0.3f)
        {
            target = agent.steeringTarget;
            toTarget = new Vector3(target.x - position.x, 0f, target.z - position.z);
        }
        // Speed is capped so one step never passes the target.
        Vector3 move = toTarget.sqrMagnitude > 0.0001f
            ? toTarget.normalized * Mathf.Min(_oozeSpeed * PadStickFactor, toTarget.magnitude / Mathf.Max(dt, 0.001f))
            : Vector3.zero;
        float groundY = position.y - _oozeGroundOffset;
        if (NavMesh.SamplePosition(position + move * dt, out NavMeshHit hit, 1.5f, -1))
            groundY = hit.position.y;
        // Vertical speed is ten times the height error, clamped to ±4 m/s; example: 0.1 m too low
        // gives 1 m/s up.
        float lift = Mathf.Clamp((groundY + _oozeGroundOffset - position.y) * 10f, -4f, 4f);
        rb.linearVelocity = move + Vector3.up * lift;
        _oozeCheckTimer -= dt;
        // After oozeMinTime, every 0.1 s: a clear body ends the ooze; over twice oozeMaxTime ends
        // it anyway.
        if (_oozeTimer < oozeMinTime || _oozeCheckTimer > 0f) return;
        _oozeCheckTimer = 0.1f;
        if (!BodyInsideLevel(out _))
        {
            EndOoze("clear");
            return;
        }
        if (_oozeTimer >= oozeMaxTime * 2f)
        {
            EndOoze("gave up, still inside something");
            return;
        }
        // At oozeMaxTime the ooze ends only once the body has reached its target; until then it
        // may run up to twice that time.
        if (_oozeTimer >= oozeMaxTime && toTarget.magnitude < 0.05f)
            EndOoze("time");
    }

    /// <summary>
    /// Tests the body's axis-aligned bounds, trimmed 2 cm and raised 20 cm at the bottom so resting
    /// on the floor doesn't count. Only static or kinematic level geometry counts as a blocker.
    /// </summary>
    private bool BodyInsideLevel(out Collider blocker)
    {
        blocker = null;
        if (_oozeColliders.Count == 0) return false;
        Bounds bounds = default;
        bool empty = true;
        foreach (Collider collider in _oozeColliders)
        {
            if (collider == null) continue;
            if (empty)
            {
                bounds = collider.bounds;
                empty = false;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        if (empty) return false;
        Vector3 min = bounds.min + new Vector3(0.02f, 0.2f, 0.02f);
        Vector3 max = bounds.max - new Vector3(0.02f, 0.02f, 0.02f);
        if (max.y <= min.y) return false;
        Rigidbody own = _enemy.Rigidbody.rb;
        int count = Physics.OverlapBoxNonAlloc((min + max) * 0.5f, (max - min) * 0.5f, _oozeHits, Quaternion.identity, _oozeMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = _oozeHits[i];
            if (hit == null || hit.isTrigger) continue;
            Rigidbody attached = hit.attachedRigidbody;
            if (attached == own) continue;
            if (attached != null && !attached.isKinematic) continue;
            if (hit.GetComponentInParent<PlayerAvatar>() != null || hit.GetComponentInParent<PlayerController>() != null
                || hit.GetComponentInParent<EnemyParent>() != null)
                continue;
            blocker = hit;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Used before an ooze starts, so it may have to collect the colliders and build the mask
    /// itself.
    /// </summary>
    private string DescribeObstacle()
    {
        if (_oozeColliders.Count == 0)
            CollectOozeColliders();
        if (_oozeMask == -1 && _oozeColliders.Count > 0)
            BuildOozeMask();
        if (!BodyInsideLevel(out Collider blocker) || blocker == null)
            return "something";
        return "'" + blocker.name + "'";
    }

    private void EndOoze(string why)
    {
        if (!_oozing) return;
        // The inside test runs before the colliders become solid again; a body still inside
        // something is teleported to the NavMesh near the agent.
        bool stillInside = why != "clear" && why != "disabled" && BodyInsideLevel(out _);
        _oozing = false;
        _oozeCooldownTimer = oozeCooldown;
        foreach (Collider collider in _oozeColliders)
        {
            if (collider != null)
                collider.isTrigger = false;
        }
        if (stillInside && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, -1))
        {
            _enemy.EnemyTeleported(hit.position);
            Plugin.Log?.LogDebug(Name + " ooze ended inside something (" + why + "); moved onto its path.");
        }
        if (_enemy != null && _enemy.Rigidbody != null && _enemy.Rigidbody.rb != null)
        {
            _enemy.Rigidbody.rb.useGravity = _oozeHadGravity;
            _enemy.Rigidbody.notMovingTimer = 0f;
            _enemy.Rigidbody.StuckReset();
        }
        // The floor lift runs only when no teleport was needed.
        if (!stillInside)
            FloorGuardAfterOoze();
        if (logStateChanges)
            Plugin.Log?.LogDebug($"{Name} ooze ended ({why}, {_oozeTimer:0.0} s).");
    }

    /// <summary>
    /// Needs a path and the ground. Being slow and behind on a rise, or stalled for 0.6 s, counts,
    /// except while the body is squeezing through a gap.
    /// </summary>
    private void StuckHopCheck()
    {
        if (!stuckHopEnabled) return;
        float dt = Time.deltaTime;
        if (_stuckHopCooldownTimer > 0f)
        {
            _stuckHopCooldownTimer -= dt;
            return;
        }
        if (!_enemy.NavMeshAgent.HasPath() || (_enemy.HasGrounded && !_enemy.Grounded.grounded))
        {
            _stuckTimer = 0f;
            return;
        }
        Rigidbody rb = _enemy.Rigidbody.rb;
        Vector3 bodyPosition = _enemy.Rigidbody.transform.position;
        Vector3 lag = transform.position - bodyPosition;
        Vector3 flatLag = new Vector3(lag.x, 0f, lag.z);
        Vector3 velocity = rb.linearVelocity;
        float speed = new Vector3(velocity.x, 0f, velocity.z).magnitude;
        bool farFromGoal = Vector3.Distance(bodyPosition, _enemy.NavMeshAgent.GetDestination()) > 1.5f;
        float rise = 0f;
        if (_enemy.NavMeshAgent.Agent != null)
            rise = _enemy.NavMeshAgent.Agent.steeringTarget.y - _enemy.NavMeshAgent.Agent.nextPosition.y;
        bool squeezing = _anim != null && _anim.SqueezeAmount > 0.3f;
        bool climbing = rise > 0.12f && speed < 0.9f && flatLag.magnitude > 0.5f;
        bool stalled = speed < 0.35f && _enemy.Rigidbody.notMovingTimer > 0.6f;
        bool stuck = farFromGoal && !squeezing && (climbing || stalled);
        _stuckTimer = stuck ? _stuckTimer + dt : Mathf.Max(0f, _stuckTimer - dt * 2f);
        if (_stuckTimer < stuckHopDelay) return;
        _stuckTimer = 0f;
        _stuckHopCooldownTimer = stuckHopCooldown;
        Vector3 direction = _enemy.NavMeshAgent.Agent != null ? _enemy.NavMeshAgent.Agent.steeringTarget - bodyPosition : flatLag;
        float climb = Mathf.Clamp(rise, 0f, 1.5f);
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) direction = flatLag;
        if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
        _enemy.Rigidbody.DisableFollowPosition(0.35f, 10f);
        if (_enemy.HasGrounded)
            _enemy.Grounded.GroundedDisable(0.15f);
        if (_enemy.HasJump)
            _enemy.Jump.JumpingSet(true, EnemyJump.Type.Stuck);
        // Example: a path rising 0.3 m gives 4.5 + 0.45 = 4.95 m/s up and 2.5 m/s toward the
        // steering point.
        rb.linearVelocity = direction.normalized * stuckHopForward + Vector3.up * (stuckHopUp + climb * 1.5f);
        if (logStateChanges)
            Plugin.Log?.LogDebug($"Jelly stuck-hop (path rises {climb:0.00} m).");
    }

    #endregion

    #region Items (point system)

    /// <summary>
    /// Unknown sizes cost int.MaxValue, so they never fit the point budget.
    /// </summary>
    private int Cost(ItemSize size)
    {
        switch (size)
        {
            case ItemSize.Tiny: return tinyPoints;
            case ItemSize.Small: return smallPoints;
            case ItemSize.Medium: return mediumPoints;
            case ItemSize.Big: return bigPoints;
            case ItemSize.Head: return headPoints;
            default: return int.MaxValue;
        }
    }

    private int PointsUsed
    {
        get
        {
            // Lit explosives cost 0, so they take up a contents count but no points.
            int used = AbsorbedCount * playerPoints;
            foreach (HeldItem held in _heldItems)
                used += held.cost;
            return used;
        }
    }

    private int PointsFree => capacityPoints - PointsUsed;

    /// <summary>
    /// Zero maxContents means no count limit; players and held items count together.
    /// </summary>
    private bool ContentsFull => maxContents > 0 && AbsorbedCount + _heldItems.Count >= maxContents;

    private bool HasRoomFor(ItemSize size)
    {
        return size != ItemSize.None && Cost(size) <= PointsFree && !ContentsFull;
    }

    /// <summary>
    /// Full once the free points are below the cheaper of the tiny and small costs. Example: with 1
    /// point left and tiny at 1 there is still room.
    /// </summary>
    private bool ItemSlotsFull => PointsFree < Mathf.Min(tinyPoints, smallPoints) || ContentsFull;

    private bool CanTakePlayer => AbsorbedCount < maxAbsorbedPlayers && PointsFree >= playerPoints && !ContentsFull;

    /// <summary>
    /// Doesn't check points, so a Jelly out of points still chases and FullKnockTick knocks players
    /// away instead.
    /// </summary>
    private bool CanHunt => AbsorbedCount < maxAbsorbedPlayers && !Inert && _cartPhase == CartPhase.None;

    private bool Inert => inertWhenFull && ContentsFull;

    /// <summary>
    /// A grenade counts while it is active; a mine while arming, armed or triggering.
    /// </summary>
    private static bool IsLitExplosive(PhysGrabObject grab)
    {
        ItemGrenade grenade = grab.GetComponent<ItemGrenade>();
        if (grenade != null && grenade.isActive) return true;
        ItemMine mine = grab.GetComponent<ItemMine>();
        return mine != null && (mine.state == ItemMine.States.Arming || mine.state == ItemMine.States.Armed
            || mine.state == ItemMine.States.Triggering);
    }

    /// <summary>
    /// Death heads come first; players, enemies and carts are never absorbable. Valuables are sized
    /// by volume, shop items by item volume with cart types left out, and any other volume stays
    /// None.
    /// </summary>
    private static ItemSize Classify(PhysGrabObject grab)
    {
        if (grab == null) return ItemSize.None;
        int id = grab.GetInstanceID();
        if (SizeCache.TryGetValue(id, out ItemSize cached)) return cached;
        ItemSize size = ItemSize.None;
        if (grab.GetComponent<PlayerDeathHead>() != null)
        {
            size = ItemSize.Head;
        }
        else if (!grab.isPlayer && !grab.isEnemy && grab.GetComponent<PhysGrabCart>() == null)
        {
            ValuableObject valuable = grab.GetComponent<ValuableObject>();
            ItemAttributes attributes = grab.GetComponent<ItemAttributes>();
            if (valuable != null)
            {
                switch (valuable.volumeType)
                {
                    case ValuableVolume.Type.Tiny: size = ItemSize.Tiny; break;
                    case ValuableVolume.Type.Small: size = ItemSize.Small; break;
                    case ValuableVolume.Type.Medium: size = ItemSize.Medium; break;
                    case ValuableVolume.Type.Big: size = ItemSize.Big; break;
                }
            }
            else if (attributes != null && attributes.item != null)
            {
                Item item = attributes.item;
                if (item.itemType != SemiFunc.itemType.cart && item.itemType != SemiFunc.itemType.pocket_cart
                    && item.itemType != SemiFunc.itemType.cart_cannon)
                {
                    switch (item.itemVolume)
                    {
                        case SemiFunc.itemVolume.small:
                        case SemiFunc.itemVolume.power_crystal:
                        case SemiFunc.itemVolume.upgrade:
                        case SemiFunc.itemVolume.healthPack:
                            size = ItemSize.Small;
                            break;
                        case SemiFunc.itemVolume.medium:
                            size = ItemSize.Medium;
                            break;
                        case SemiFunc.itemVolume.large:
                            size = ItemSize.Big;
                            break;
                    }
                }
            }
        }
        // Dropping the whole cache past 2048 entries keeps it from growing with destroyed objects.
        if (SizeCache.Count > 2048)
            SizeCache.Clear();
        SizeCache[id] = size;
        return size;
    }

    private ItemSize AbsorbableSize(PhysGrabObject grab)
    {
        // Dead, missing, kinematic, grabbed or already held objects are None; heads also need head
        // absorbing switched on and the head live.
        if (grab == null || grab.dead || grab.rb == null || grab.rb.isKinematic) return ItemSize.None;
        if (grab.playerGrabbing.Count > 0 || grab.grabbed) return ItemSize.None;
        if (HeldItemOwners.TryGetValue(grab, out JellyController owner) && owner != null) return ItemSize.None;
        ItemSize size = Classify(grab);
        if (size == ItemSize.Head && (!HeadsEnabled || !IsLiveHead(grab.GetComponent<PlayerDeathHead>())))
            return ItemSize.None;
        return size;
    }

    private static bool HeadsEnabled => Plugin.AbsorbHeads == null || Plugin.AbsorbHeads.Value;

    /// <summary>
    /// A live head is one that has triggered and whose player is still disabled.
    /// </summary>
    private static bool IsLiveHead(PlayerDeathHead head)
    {
        return head != null && head.triggered && head.playerAvatar != null && head.playerAvatar.isDisabled;
    }

    internal static bool IsHeadHeld(PlayerDeathHead head)
    {
        return head != null && head.physGrabObject != null
            && HeldItemOwners.TryGetValue(head.physGrabObject, out JellyController owner) && owner != null;
    }

    /// <summary>
    /// Host only. Dropped item references are cleaned every frame; the absorb check itself runs
    /// every itemCheckInterval.
    /// </summary>
    private void ItemAbsorbTick()
    {
        CleanHeldItems();
        if (!itemAbsorbEnabled || _enemy.Health == null || _enemy.Health.healthCurrent <= 0 || currentState == State.Spawn || InSpawnGrace)
            return;
        _itemCheckTimer -= Time.deltaTime;
        if (_itemCheckTimer > 0f) return;
        _itemCheckTimer = itemCheckInterval;
        if (_physGrabMask == -1)
            _physGrabMask = LayerMask.GetMask("PhysGrabObject");
        // The sphere around the box's half-diagonal is a cheap first cut; IsPointInsideItemZone
        // then tests against the real box.
        int count = Physics.OverlapSphereNonAlloc(BodyCentre(out float radius), radius, _itemHits, _physGrabMask, QueryTriggerInteraction.Ignore);
        _itemSeen.Clear();
        for (int i = 0; i < count; i++)
        {
            PhysGrabObject grab = _itemHits[i].GetComponentInParent<PhysGrabObject>();
            if (grab == null || !_itemSeen.Add(grab)) continue;
            if (grab.isValuable || grab.isNonValuable)
            {
                // Valuables touching the body can't break for slightly longer than one check,
                // whether or not they get absorbed.
                grab.OverrideIndestructible(itemCheckInterval + 0.4f);
                grab.OverrideBreakEffects(itemCheckInterval + 0.4f);
            }
            ItemSize size = AbsorbableSize(grab);
            if (size == ItemSize.None) continue;
            bool lit = alwaysAcceptLitExplosives && IsLitExplosive(grab);
            if (!lit && !HasRoomFor(size)) continue;
            if (!IsPointInsideItemZone(grab.centerPoint)) continue;
            // A just-thrown item has a running grab timer and a last grabber; it is taken even
            // during the loot cooldown, inside extraction or under drop protection.
            bool justThrown = grab.grabbedTimer > 0f && grab.lastPlayerGrabbing != null;
            bool head = size == ItemSize.Head;
            if (!lit && !justThrown && ((LootOnCooldown && !head) || InExtraction(grab))) continue;
            if (!lit && !justThrown && JellyDropGuard.IsProtected(grab)) continue;
            AbsorbItem(grab, size, lit);
            // Lit explosives, thrown items and heads don't count toward the loot share.
            if (!lit && !justThrown && !head)
                OnLootTaken(grab.centerPoint);
        }
    }

    /// <summary>
    /// Without the animated box the zone is a sphere of 0.8 × absorbRadius, 1.44 m with the
    /// defaults.
    /// </summary>
    private bool IsPointInsideItemZone(Vector3 point)
    {
        if (_anim != null && _anim.ContainsPoint(point, itemInsideMargin)) return true;
        return _anim == null && Vector3.Distance(point, HoldPoint()) < absorbRadius * 0.8f;
    }

    private Vector3 BodyCentre(out float radius)
    {
        if (_anim != null && _anim.TryGetBodyBox(out Vector3 centre, out Vector3 ex, out Vector3 ey, out Vector3 ez))
        {
            // The box axes are half-extents, so this is the half-diagonal: the smallest sphere
            // around the centre that holds all eight corners.
            radius = Mathf.Sqrt(ex.sqrMagnitude + ey.sqrMagnitude + ez.sqrMagnitude);
            return centre;
        }
        radius = absorbRadius;
        return HoldPoint();
    }

    /// <summary>
    /// Host only. Lit explosives cost nothing and take no slot; clients get the same cost and slot
    /// through the RPC.
    /// </summary>
    private void AbsorbItem(PhysGrabObject grab, ItemSize size, bool lit)
    {
        int cost = lit ? 0 : Cost(size);
        int slot = lit ? -1 : FreeSlot(size);
        if (size == ItemSize.Head)
        {
            PlayerDeathHead head = grab.GetComponent<PlayerDeathHead>();
            string owner = head != null && head.playerAvatar != null ? head.playerAvatar.playerName : "someone";
            Plugin.Log?.LogDebug($"{Name} absorbed {owner}'s head ({cost} pts; {PointsUsed + cost}/{capacityPoints} points used). They can't be revived until it's out.");
        }
        else
        {
            Plugin.Log?.LogDebug(lit
                ? $"{Name} swallowed a lit explosive: {grab.name} (free, {PointsUsed}/{capacityPoints} points used)."
                : $"{Name} absorbed {grab.name} ({size}, {cost} pts; {PointsUsed + cost}/{capacityPoints} points used).");
        }
        AddHeldItem(grab, cost, slot);
        if (GameManager.Multiplayer() && grab.photonView != null)
            _photonView.RPC(nameof(ItemAbsorbRPC), RpcTarget.Others, grab.photonView.ViewID, cost, slot);
    }

    /// <summary>Picks a free slot near the height that suits the item's size, preferring
    /// emptier layers.</summary>
    private int FreeSlot(ItemSize size)
    {
        float preferredHeight;
        switch (size)
        {
            case ItemSize.Tiny: preferredHeight = 0.55f; break;
            case ItemSize.Small: preferredHeight = 0.25f; break;
            case ItemSize.Head: preferredHeight = 0f; break;
            case ItemSize.Medium: preferredHeight = -0.2f; break;
            default: preferredHeight = -0.55f; break;
        }
        int best = -1;
        float bestScore = float.MaxValue;
        for (int slot = 0; slot < SlotCount; slot++)
        {
            bool taken = false;
            foreach (HeldItem held in _heldItems)
            {
                if (held.slot == slot)
                {
                    taken = true;
                    break;
                }
            }
            if (taken) continue;
            int layer = slot / SlotsPerLayer;
            int layerCount = 0;
            foreach (HeldItem held in _heldItems)
            {
                if (held.slot >= 0 && held.slot / SlotsPerLayer == layer)
                    layerCount++;
            }
            float score = Mathf.Abs(SlotOffset(slot).y - preferredHeight) + 0.3f * layerCount + Random.value * 0.15f;
            if (score < bestScore)
            {
                bestScore = score;
                best = slot;
            }
        }
        // Returns -1 when all 16 slots are taken, which holds the item at the centre.
        return best;
    }

    [PunRPC]
    private void ItemAbsorbRPC(int viewId, int cost, int slot, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        PhotonView view = PhotonView.Find(viewId);
        PhysGrabObject grab = view != null ? view.GetComponent<PhysGrabObject>() : null;
        if (grab == null)
        {
            Plugin.Log?.LogWarning($"Jelly: absorbed item {viewId} not found on this machine.");
            return;
        }
        AddHeldItem(grab, cost, slot);
    }

    /// <summary>
    /// Ignored when any Jelly already owns the item. The item's collision with the body is turned
    /// off so it can float inside.
    /// </summary>
    private void AddHeldItem(PhysGrabObject grab, int cost, int slot)
    {
        if (HeldItemOwners.TryGetValue(grab, out JellyController owner) && owner != null) return;
        _heldItems.Add(new HeldItem
        {
            item = grab,
            cost = cost,
            slot = slot,
            radius = Mathf.Max(grab.boundingBox.x, Mathf.Max(grab.boundingBox.y, grab.boundingBox.z)) * 0.5f,
            phase = Random.value * Mathf.PI * 2f,
            head = grab.GetComponent<PlayerDeathHead>()
        });
        HeldItemOwners[grab] = this;
        if (grab.rb != null)
            HeldBodies.Add(grab.rb);
        SetItemCollision(grab, true);
        grab.OverrideGrabDisable(0.25f);
        if (_anim != null) _anim.Jiggle();
    }

    /// <summary>
    /// Runs on every machine. Heads whose player came back to life are dropped; the rest are kept
    /// ungrabbable and silent, and the local player is made to let go of any they hold.
    /// </summary>
    private void HeldItemLocalTick()
    {
        for (int i = _heldItems.Count - 1; i >= 0; i--)
        {
            HeldItem held = _heldItems[i];
            if (held.head != null && !IsLiveHead(held.head))
            {
                Plugin.Log?.LogDebug(Name + " let go of a head: its player is alive again.");
                ForgetHeldItem(held);
                SetItemCollision(held.item, false);
                _heldItems.RemoveAt(i);
            }
        }
        for (int i = 0; i < _heldItems.Count; i++)
        {
            PhysGrabObject grab = _heldItems[i].item;
            if (grab == null) continue;
            grab.OverrideGrabDisable(0.25f);
            if (grab.impactDetector != null)
            {
                grab.impactDetector.OverrideImpactAudioDisable(0.25f);
                grab.impactDetector.OverrideEnemyInvestigateDisable(0.25f);
            }
            if (PhysGrabber.instance != null && PhysGrabber.instance.grabbed && PhysGrabber.instance.grabbedPhysGrabObject == grab)
                PhysGrabber.instance.ReleaseObject(grab.photonView != null ? grab.photonView.ViewID : -1, 0.5f);
        }
    }

    /// <summary>
    /// Sets or clears collision between every body collider and every item collider, triggers
    /// included.
    /// </summary>
    private void SetItemCollision(PhysGrabObject grab, bool ignore)
    {
        if (grab == null) return;
        if (_bodyColliders == null)
            _bodyColliders = _enemy.Rigidbody.GetComponentsInChildren<Collider>(true);
        Collider[] itemColliders = grab.GetComponentsInChildren<Collider>(true);
        foreach (Collider body in _bodyColliders)
        {
            if (body == null) continue;
            foreach (Collider itemCollider in itemColliders)
            {
                if (itemCollider != null)
                    Physics.IgnoreCollision(body, itemCollider, ignore);
            }
        }
    }

    private void CleanHeldItems()
    {
        for (int i = _heldItems.Count - 1; i >= 0; i--)
        {
            if (_heldItems[i].item == null)
            {
                ForgetHeldItem(_heldItems[i]);
                _heldItems.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// A destroyed item can no longer be matched by reference, so its removal sweeps every
    /// destroyed key from the shared owner table. Destroyed rigidbodies are purged from HeldBodies
    /// too.
    /// </summary>
    private void ForgetHeldItem(HeldItem held)
    {
        if (held.item != null && HeldItemOwners.TryGetValue(held.item, out JellyController owner) && owner == this)
            HeldItemOwners.Remove(held.item);
        if (held.item == null)
        {
            List<PhysGrabObject> destroyed = new();
            foreach (KeyValuePair<PhysGrabObject, JellyController> entry in HeldItemOwners)
            {
                if (entry.Key == null)
                    destroyed.Add(entry.Key);
            }
            foreach (PhysGrabObject key in destroyed)
                HeldItemOwners.Remove(key);
        }
        if (held.item != null && held.item.rb != null)
            HeldBodies.Remove(held.item.rb);
        HeldBodies.RemoveWhere(rb => rb == null);
    }

    private void ItemHoldPhysics()
    {
        // Without the animated box, a box 1.8 m wide and deep and 2 m tall, facing the body's flat
        // forward, is used.
        if (_anim == null || !_anim.TryGetBodyBox(out Vector3 centre, out Vector3 ex, out Vector3 ey, out Vector3 ez))
        {
            centre = HoldPoint();
            Vector3 forward = Vector3.ProjectOnPlane(_enemy.Rigidbody.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            ex = Vector3.Cross(Vector3.up, forward) * 0.9f;
            ey = Vector3.up * 1f;
            ez = forward * 0.9f;
        }
        Vector3 bodyVelocity = _enemy.Rigidbody.rb.linearVelocity;
        float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
        float time = Time.time;
        for (int i = 0; i < _heldItems.Count; i++)
        {
            HeldItem held = _heldItems[i];
            PhysGrabObject grab = held.item;
            if (grab == null || grab.rb == null) continue;
            if (held.head != null && !IsLiveHead(held.head)) continue;
            Rigidbody rb = grab.rb;
            grab.OverrideZeroGravity(0.2f);
            grab.OverrideIndestructible(0.5f);
            grab.OverrideBreakEffects(0.5f);
            grab.OverrideMass(0.5f, 0.2f);
            grab.OverrideDrag(1f, 0.2f);
            grab.OverrideAngularDrag(4f, 0.2f);
            grab.OverrideGrabDisable(0.25f);
            // Slot offsets and bob are fractions of the box half-axes; the bob is divided by the
            // box's half-height so it comes out as itemBob metres.
            Vector3 offset = maxContents == 1 ? Vector3.zero : SlotOffset(held.slot);
            offset.y += Mathf.Sin(time * 1.7f + held.phase) * itemBob / Mathf.Max(0.1f, ey.magnitude);
            offset.x = FitInside(offset.x, ex.magnitude, held.radius);
            offset.y = FitInside(offset.y, ey.magnitude, held.radius);
            offset.z = FitInside(offset.z, ez.magnitude, held.radius);
            Vector3 target = centre + ex * offset.x + ey * offset.y + ez * offset.z;
            // The target's own speed, clamped to 15 m/s, lets items keep up with a moving box; the
            // first step uses the body's velocity.
            Vector3 targetVelocity = held.hasLastTarget ? Vector3.ClampMagnitude((target - held.lastTarget) / dt, 15f) : bodyVelocity;
            held.lastTarget = target;
            held.hasLastTarget = true;
            // The target is still recorded for kinematic items so their velocity is correct when
            // they become dynamic again.
            if (rb.isKinematic) continue;
            ConfineToBox(held, rb, centre, ex, ey, ez, bodyVelocity);
            Vector3 itemCentre = rb.worldCenterOfMass;
            // An item more than itemSnagDistance from its spot for over 0.25 s is teleported back
            // with the body's velocity.
            if (Vector3.Distance(itemCentre, target) > itemSnagDistance)
            {
                held.snagTimer += dt;
                if (held.snagTimer > 0.25f)
                {
                    held.snagTimer = 0f;
                    grab.Teleport(target - (itemCentre - rb.position), rb.rotation);
                    rb.linearVelocity = bodyVelocity;
                    continue;
                }
            }
            else
            {
                held.snagTimer = 0f;
            }
            // Example at a 0.02 s step: at most 5 m/s of change, times 1 - e^(-0.6) ≈ 0.45, a
            // stiffer pull than the one on players.
            Vector3 change = Vector3.ClampMagnitude(targetVelocity + (target - itemCentre) * itemHoldForce - rb.linearVelocity, 250f * dt)
                * (1f - Mathf.Exp(-30f * dt));
            rb.AddForce(change, ForceMode.VelocityChange);
            // Small, nearly still items get a slight constant spin based on their phase.
            if (held.radius < 0.25f && rb.angularVelocity.sqrMagnitude < 0.5f)
            {
                Vector3 spin = new Vector3(Mathf.Sin(held.phase), Mathf.Cos(held.phase * 1.3f), Mathf.Sin(held.phase * 0.7f)) * 0.4f;
                rb.AddTorque(spin * dt, ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>Body-local slot position: four slots per layer, stacked in four layers,
    /// with a fixed per-slot jitter.</summary>
    private static Vector3 SlotOffset(int slot)
    {
        if (slot < 0) return Vector3.zero;
        int layer = slot / SlotsPerLayer;
        int index = slot % SlotsPerLayer;
        float height = -0.5f + layer * (1f / 3f);
        float angle = (index * 90f + 45f + layer * 22.5f) * Mathf.Deg2Rad;
        float reach = layer % 2 == 0 ? 0.55f : 0.42f;
        // Each jitter is the fractional part of a scaled sine of the slot number, a fixed value in
        // [0, 1). It moves the angle up to ±0.25 rad, the reach up to ±0.06 and the height up to
        // ±0.06.
        float jitterA = Mathf.Sin(slot * 12.9898f) * 43758.547f;
        jitterA -= Mathf.Floor(jitterA);
        float jitterB = Mathf.Sin(slot * 78.233f) * 12345.679f;
        jitterB -= Mathf.Floor(jitterB);
        angle += (jitterA - 0.5f) * 0.5f;
        reach += (jitterB - 0.5f) * 0.12f;
        height += (jitterA - jitterB) * 0.06f;
        return new Vector3(Mathf.Cos(angle) * reach, height, Mathf.Sin(angle) * reach);
    }

    private static float FitInside(float fraction, float halfLength, float itemRadius)
    {
        float limit = InsideLimit(halfLength, itemRadius);
        return Mathf.Clamp(fraction, -limit, limit);
    }

    /// <summary>
    /// Example: half-length 0.9 m and an item radius 0.2 m give (0.765 - 0.2 - 0.05) / 0.9 ≈ 0.57.
    /// An item too big for the axis gets 0, the centre.
    /// </summary>
    private static float InsideLimit(float halfLength, float itemRadius)
    {
        if (halfLength < 0.01f) return 0f;
        return Mathf.Max(0f, (halfLength * ItemBoxShrink - itemRadius - 0.05f) / halfLength);
    }

    /// <summary>
    /// Puts the item's centre of mass back inside the shrunk box on each axis, and removes any
    /// outward speed relative to the body so it doesn't push out again.
    /// </summary>
    private static void ConfineToBox(HeldItem held, Rigidbody rb, Vector3 centre, Vector3 ex, Vector3 ey, Vector3 ez, Vector3 bodyVelocity)
    {
        Vector3 offset = rb.worldCenterOfMass - centre;
        Vector3 fix = Vector3.zero;
        Vector3 relativeVelocity = rb.linearVelocity - bodyVelocity;
        Vector3 velocityFix = Vector3.zero;
        ClampAxis(offset, ex, held.radius, ref fix, relativeVelocity, ref velocityFix);
        ClampAxis(offset, ey, held.radius, ref fix, relativeVelocity, ref velocityFix);
        ClampAxis(offset, ez, held.radius, ref fix, relativeVelocity, ref velocityFix);
        if (fix == Vector3.zero) return;
        rb.position += fix;
        rb.linearVelocity += velocityFix;
    }

    private static void ClampAxis(Vector3 offset, Vector3 axis, float radius, ref Vector3 fix, Vector3 relVel, ref Vector3 velFix)
    {
        float halfLength = axis.magnitude;
        if (halfLength < 0.01f) return;
        Vector3 direction = axis / halfLength;
        float along = Vector3.Dot(offset, direction);
        float limit = InsideLimit(halfLength, radius) * halfLength;
        if (Mathf.Abs(along) <= limit) return;
        float sign = Mathf.Sign(along);
        // Moves the item back to the limit along this axis only; the other axes are handled by
        // their own calls.
        fix += direction * (sign * limit - along);
        float outward = Vector3.Dot(relVel, direction) * sign;
        if (outward > 0f)
            velFix -= direction * sign * outward;
    }

    /// <summary>
    /// Host only. After a pit kill, ordinary items are handed to JellyPitGrace; then every item
    /// gets brief break protection, a push outward, drop protection, and is cleared here and on
    /// clients.
    /// </summary>
    private void ReleaseAllItems(string reason)
    {
        if (_heldItems.Count == 0) return;
        Vector3 centre = BodyCentre(out _);
        Plugin.Log?.LogDebug($"Jelly dropped {_heldItems.Count} item(s): {reason}.");
        if (KilledByPit)
        {
            List<PhysGrabObject> pitItems = new();
            foreach (HeldItem held in _heldItems)
            {
                if (held.item == null || held.head != null || held.item.GetComponent<ItemGrenade>() != null
                    || held.item.GetComponent<ItemMine>() != null)
                    continue;
                pitItems.Add(held.item);
            }
            Plugin.Log?.LogDebug($"{Name} fell in a pit: {pitItems.Count} item(s) bounce in the pit for {JellyPitGrace.Seconds:0.#} s before it can destroy them.");
            JellyPitGrace.Protect(pitItems);
        }
        foreach (HeldItem held in _heldItems)
        {
            PhysGrabObject grab = held.item;
            if (grab == null || grab.rb == null) continue;
            grab.OverrideIndestructible(0.6f);
            grab.OverrideBreakEffects(0.6f);
            // Kinematic items keep the break protection but get no push.
            if (grab.rb.isKinematic) continue;
            Vector3 away = grab.rb.worldCenterOfMass - centre;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
                away = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
            // Pushed away from the centre with a 0.6 upward part at itemReleaseForce; items right
            // at the centre get a random flat direction.
            grab.rb.AddForce((away.normalized + Vector3.up * 0.6f) * itemReleaseForce, ForceMode.VelocityChange);
        }
        List<PhysGrabObject> dropped = new();
        foreach (HeldItem held in _heldItems)
        {
            if (held.item != null)
                dropped.Add(held.item);
        }
        JellyDropGuard.Protect(dropped, itemDropProtectMax);
        ClearHeldItemsLocal();
        if (GameManager.Multiplayer())
            _photonView.RPC(nameof(ItemReleaseAllRPC), RpcTarget.Others);
    }

    [PunRPC]
    private void ItemReleaseAllRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ClearHeldItemsLocal();
    }

    private void ClearHeldItemsLocal()
    {
        foreach (HeldItem held in _heldItems)
        {
            ForgetHeldItem(held);
            SetItemCollision(held.item, false);
        }
        _heldItems.Clear();
    }

    private bool KnockGrace(PlayerAvatar player)
    {
        return player != null && !CanTakePlayer && _knockReadyAt.TryGetValue(player, out float readyAt) && Time.time < readyAt;
    }

    /// <summary>A full Jelly that touches a player during a chase knocks them away instead.</summary>
    private void FullKnockTick()
    {
        if (CanTakePlayer || InSpawnGrace || (currentState != State.Chase && currentState != State.Pounce)
            || _enemy.Health == null || _enemy.Health.healthCurrent <= 0)
            return;
        PlayerAvatar player = FindPlayerInside();
        if (player == null || player.tumble == null) return;
        if (_knockReadyAt.TryGetValue(player, out float readyAt) && Time.time < readyAt) return;
        _knockReadyAt[player] = Time.time + fullKnockCooldown;
        if (player.photonView != null)
            _absorbImmunityUntil[player.photonView.ViewID] = Time.time + escapeImmunityTime;
        _pounceCooldownTimer = Mathf.Max(_pounceCooldownTimer, escapeImmunityTime * 0.5f);
        if (player == _target)
            _target = null;
        Vector3 away = PlayerCenter(player) - HoldPoint();
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
            away = _enemy.Rigidbody.transform.forward;
        // Example: a flat direction plus 0.5 up, normalized, times 7 m/s, plus half the body's own
        // horizontal speed.
        Vector3 force = (away.normalized + Vector3.up * 0.5f).normalized * fullKnockForce;
        force += Vector3.ProjectOnPlane(_enemy.Rigidbody.rb.linearVelocity, Vector3.up) * 0.5f;
        Plugin.Log?.LogDebug($"Jelly is full ({PointsUsed}/{capacityPoints}): knocked {player.playerName} away.");
        player.tumble.TumbleSet(true, false, false);
        player.tumble.TumbleOverrideTime(1f);
        player.tumble.TumbleForce(force);
        player.tumble.TumbleTorque(Vector3.Cross(Vector3.up, away.normalized) * 4f);
        if (_anim != null) _anim.Jiggle();
    }

    /// <summary>
    /// Every itemSeekInterval: the nearest absorbable item that fits, within 2.5 m of height and
    /// with a clear line from 1 m above the body. An item with no NavMesh within 1.5 m is skipped
    /// for 20 s.
    /// </summary>
    private bool TryFindItemToSeek(out Vector3 destination)
    {
        destination = default;
        if (!itemAbsorbEnabled || itemSeekRange <= 0f || ItemSlotsFull || LootOnCooldown || ValuableDirector.instance == null)
            return false;
        _itemSeekTimer -= Time.deltaTime;
        if (_itemSeekTimer > 0f) return false;
        _itemSeekTimer = itemSeekInterval;
        Vector3 from = _enemy.Rigidbody.transform.position;
        if (_physGrabMask == -1)
            _physGrabMask = LayerMask.GetMask("PhysGrabObject");
        int count = Physics.OverlapSphereNonAlloc(from, itemSeekRange, _itemHits, _physGrabMask, QueryTriggerInteraction.Ignore);
        PhysGrabObject best = null;
        float bestDistance = float.MaxValue;
        _itemSeen.Clear();
        for (int i = 0; i < count; i++)
        {
            PhysGrabObject grab = _itemHits[i].GetComponentInParent<PhysGrabObject>();
            if (grab == null || !_itemSeen.Add(grab)) continue;
            if (_seekIgnoreUntil.TryGetValue(grab, out float ignoreUntil) && Time.time < ignoreUntil) continue;
            ItemSize size = AbsorbableSize(grab);
            if (size == ItemSize.None || !HasRoomFor(size)) continue;
            Vector3 point = grab.centerPoint;
            if (Mathf.Abs(point.y - from.y) > 2.5f) continue;
            float distance = Vector3.Distance(from, point);
            if (distance >= bestDistance) continue;
            if (Physics.Linecast(from + Vector3.up * 1f, point, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
            best = grab;
            bestDistance = distance;
        }
        if (best == null) return false;
        if (!NavMesh.SamplePosition(best.centerPoint, out NavMeshHit hit, 1.5f, -1))
        {
            _seekIgnoreUntil[best] = Time.time + 20f;
            return false;
        }
        _seekTarget = best;
        destination = hit.position;
        return true;
    }

    /// <summary>
    /// An item walked to but not absorbed is skipped for 20 s; past 64 entries the skip list is
    /// emptied.
    /// </summary>
    private void EndItemSeek()
    {
        if (_seekingItem && _seekTarget != null && !HeldItemOwners.ContainsKey(_seekTarget))
            _seekIgnoreUntil[_seekTarget] = Time.time + 20f;
        _seekingItem = false;
        _seekTarget = null;
        if (_seekIgnoreUntil.Count > 64)
            _seekIgnoreUntil.Clear();
    }

    /// <summary>
    /// Runs on every machine, once per spawn: sets the Mini-Jammy's original mass, resets to it,
    /// and removes the extra mass while stunned or held.
    /// </summary>
    private void MiniWeightTick()
    {
        if (_miniWeightApplied || !IsMini || _enemy == null || _enemy.Rigidbody == null) return;
        PhysGrabObject grab = _enemy.Rigidbody.physGrabObject;
        Rigidbody rb = _enemy.Rigidbody.rb;
        if (grab == null || rb == null) return;
        float mass = JellyHostSync.MiniMass;
        float previous = rb.mass;
        grab.massOriginal = mass;
        grab.ResetMass();
        _enemy.Rigidbody.stunMassOverrideMultiplier = 1f;
        _miniWeightApplied = true;
        Plugin.Log?.LogDebug($"{Name} weight set to {mass:0.0} (was {previous:0.0}); no extra weight while held.");
    }

    #endregion

    #region Loot patrol

    private int LootItemsPerZone
    {
        get
        {
            if (Plugin.PatrolItemsPerZone == null) return Mathf.Max(1, lootItemsPerZone);
            return Mathf.Max(1, Plugin.PatrolItemsPerZone.Value);
        }
    }

    private float LootCooldown
    {
        get
        {
            if (Plugin.PatrolItemCooldown == null) return lootCooldown;
            return Mathf.Max(0f, Plugin.PatrolItemCooldown.Value);
        }
    }

    private bool LootOnCooldown => Time.time < _lootCooldownUntil;

    /// <summary>
    /// After LootItemsPerZone items, starts the cooldown and marks the zone and every level point
    /// within lootZoneRadius of where the item was taken as just visited.
    /// </summary>
    private void OnLootTaken(Vector3 where)
    {
        _lootTakenHere++;
        if (_lootTakenHere < LootItemsPerZone) return;
        _lootTakenHere = 0;
        _lootTakenAt = where;
        _lootCooldownUntil = Time.time + LootCooldown;
        if (LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathPoints != null)
        {
            float radiusSquared = lootZoneRadius * lootZoneRadius;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point != null && (point.transform.position - where).sqrMagnitude < radiusSquared)
                    _lootVisitedAt[point] = Time.time;
            }
        }
        if (_lootZone != null)
            _lootVisitedAt[_lootZone] = Time.time;
        _lootZone = null;
        _lootZoneArrived = false;
        if (logStateChanges)
            Plugin.Log?.LogDebug($"Jelly took its share here, leaving loose loot alone for {LootCooldown:0} s.");
    }

    /// <summary>
    /// Samples six level points 8 to 30 m away and keeps the one farthest from where loot was last
    /// taken; it must be farther than the Jelly is now.
    /// </summary>
    private bool TryPickAwayFromLootDestination(out Vector3 destination)
    {
        destination = transform.position;
        Vector3 from = _enemy.Rigidbody.transform.position;
        float currentDistance = (from - _lootTakenAt).sqrMagnitude;
        LevelPoint best = null;
        float bestDistance = -1f;
        for (int i = 0; i < 6; i++)
        {
            LevelPoint point = SemiFunc.LevelPointGet(from, 8f, 30f);
            if (point == null) continue;
            float distance = (point.transform.position - _lootTakenAt).sqrMagnitude;
            if (distance > bestDistance)
            {
                bestDistance = distance;
                best = point;
            }
        }
        if (best == null || bestDistance < currentDistance) return false;
        return SampleNear(best.transform.position, 2f, out destination);
    }

    private float LootPull
    {
        get
        {
            if (Plugin.PatrolLootPull == null) return 1f;
            return Mathf.Max(0f, Plugin.PatrolLootPull.Value);
        }
    }

    private float LootZoneStay
    {
        get
        {
            if (Plugin.PatrolZoneStay == null) return lootZoneStay;
            return Mathf.Max(0f, Plugin.PatrolZoneStay.Value);
        }
    }

    /// <summary>
    /// During the loot cooldown it walks away from the last take. Otherwise it keeps or replaces
    /// the current zone, walks toward it until it arrives, then roams to points inside it.
    /// </summary>
    private bool TryPickLootPatrolDestination(out Vector3 destination)
    {
        destination = transform.position;
        if (LootOnCooldown)
            return TryPickAwayFromLootDestination(out destination);
        if (!roamTowardItems || LootPull <= 0f || ItemSlotsFull)
        {
            _lootZone = null;
            return false;
        }
        RefreshLootScores(false);
        if (_lootScores.Count == 0)
        {
            _lootZone = null;
            return false;
        }
        Vector3 here = _enemy.Rigidbody.transform.position;
        if (_lootZone != null)
        {
            float score = ZoneScore(_lootZone);
            // The first time within lootZoneArriveDistance of the zone starts the stay timer.
            if ((_lootZone.transform.position - here).sqrMagnitude < lootZoneArriveDistance * lootZoneArriveDistance && !_lootZoneArrived)
            {
                _lootZoneArrived = true;
                _lootZoneLeaveTime = Time.time + LootZoneStay;
                if (logStateChanges)
                    Plugin.Log?.LogDebug($"Jelly reached loot zone {_lootZone.name} (score {score:0.#}), patrolling it for {LootZoneStay:0} s.");
            }
            // The zone is left when its loot runs low, when the stay is over, or after
            // lootZoneMaxTries roams that didn't get closer.
            string leaveReason = null;
            if (score < lootZoneMinScore)
                leaveReason = "looted";
            else if (_lootZoneArrived && Time.time > _lootZoneLeaveTime)
                leaveReason = "done patrolling";
            else if (!_lootZoneArrived && _lootZoneTries >= Mathf.Max(1, lootZoneMaxTries))
                leaveReason = "couldn't reach it";
            if (leaveReason != null)
            {
                if (logStateChanges)
                    Plugin.Log?.LogDebug("Jelly leaving loot zone " + _lootZone.name + " (" + leaveReason + ").");
                _lootVisitedAt[_lootZone] = Time.time;
                _lootZone = null;
            }
        }
        if (_lootZone == null && !PickLootZone(here)) return false;
        if (!_lootZoneArrived)
        {
            // A roam counts as a failed try unless it gets at least 2 m closer than the best so
            // far.
            float distance = Vector3.Distance(here, _lootZone.transform.position);
            if (distance < _lootZoneBestDistance - 2f)
                _lootZoneBestDistance = distance;
            else
                _lootZoneTries++;
            return SampleNear(_lootZone.transform.position, 1.5f, out destination);
        }
        LevelPoint inZone = PickPointInZone(here);
        return SampleNear(inZone != null ? inZone.transform.position : _lootZone.transform.position, 2f, out destination);
    }

    /// <summary>Scores every level point by the loose valuables around it (outside the
    /// truck and extraction points).</summary>
    private void RefreshLootScores(bool force)
    {
        _lootScanTimer -= Time.deltaTime;
        // Rescans every lootScanInterval, or at once when forced or when no scores are cached.
        if (!force && _lootScanTimer > 0f && _lootScores.Count > 0) return;
        _lootScanTimer = lootScanInterval;
        _lootScores.Clear();
        if (LevelGenerator.Instance == null || LevelGenerator.Instance.LevelPathPoints == null
            || ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null)
            return;
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        List<ValuableObject> valuables = ValuableDirector.instance.valuableList;
        float radiusSquared = roamItemRadius * roamItemRadius;
        for (int i = 0; i < points.Count; i++)
        {
            LevelPoint point = points[i];
            if (point == null || point.Truck) continue;
            if (point.Room != null && (point.Room.Truck || point.Room.Extraction)) continue;
            Vector3 position = point.transform.position;
            float score = 0f;
            for (int j = 0; j < valuables.Count; j++)
            {
                ValuableObject valuable = valuables[j];
                if (valuable == null) continue;
                PhysGrabObject grab = valuable.physGrabObject;
                if (grab == null || grab.grabbed || HeldItemOwners.ContainsKey(grab)) continue;
                RoomVolumeCheck room = valuable.roomVolumeCheck;
                if (room != null && (room.inTruck || room.inExtractionPoint)) continue;
                Vector3 valuablePosition = valuable.transform.position;
                if (Mathf.Abs(valuablePosition.y - position.y) > 3f) continue;
                if ((valuablePosition - position).sqrMagnitude > radiusSquared) continue;
                ItemSize size = AbsorbableSize(grab);
                score += size == ItemSize.None ? 0.25f : HasRoomFor(size) ? 1f : 0.5f;
            }
            if (score > 0f)
                _lootScores[point] = score;
        }
    }

    private float ZoneScore(LevelPoint zone)
    {
        if (zone == null || !_lootScores.TryGetValue(zone, out float score)) return 0f;
        return score;
    }

    /// <summary>Weighted random pick: richer and closer zones win more often,
    /// recently visited ones rarely.</summary>
    private bool PickLootZone(Vector3 here)
    {
        float pull = LootPull;
        float total = 0f;
        LevelPoint picked = null;
        foreach (KeyValuePair<LevelPoint, float> entry in _lootScores)
        {
            if (entry.Value < lootZoneMinScore) continue;
            float distance = Vector3.Distance(here, entry.Key.transform.position);
            // Example: score 3 with pull 1 gives 4² = 16; at 35 m with falloff 35 that is halved
            // to 8. A zone visited recently keeps a tenth of it.
            float weight = Mathf.Pow(1f + entry.Value, 2f * pull) / (1f + distance / Mathf.Max(1f, lootZoneDistanceFalloff));
            if (_lootVisitedAt.TryGetValue(entry.Key, out float visited) && Time.time - visited < Mathf.Max(lootZoneMemory, LootCooldown * 2f))
                weight *= 0.1f;
            total += weight;
            if (Random.value * total <= weight)
                picked = entry.Key;
        }
        if (picked == null) return false;
        _lootZone = picked;
        _lootZoneArrived = false;
        _lootZoneTries = 0;
        _lootZoneBestDistance = float.MaxValue;
        _lootTakenHere = 0;
        if (_lootVisitedAt.Count > 256)
            _lootVisitedAt.Clear();
        if (logStateChanges)
            Plugin.Log?.LogDebug($"Jelly picked loot zone {picked.name} (score {ZoneScore(picked):0.#}, {Vector3.Distance(here, picked.transform.position):0} m away).");
        return true;
    }

    /// <summary>
    /// Same weighted pick over level points within lootZoneRadius and 3 m of height of the zone
    /// centre, skipping points within 3 m of the Jelly; the weight is 1 plus the point's score.
    /// </summary>
    private LevelPoint PickPointInZone(Vector3 here)
    {
        _lootPointBuffer.Clear();
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null) return null;
        Vector3 zoneCentre = _lootZone.transform.position;
        float radiusSquared = lootZoneRadius * lootZoneRadius;
        float total = 0f;
        LevelPoint picked = null;
        for (int i = 0; i < points.Count; i++)
        {
            LevelPoint point = points[i];
            if (point == null || point.Truck) continue;
            Vector3 position = point.transform.position;
            if ((position - zoneCentre).sqrMagnitude > radiusSquared || Mathf.Abs(position.y - zoneCentre.y) > 3f) continue;
            if ((position - here).sqrMagnitude < 9f) continue;
            float weight = 1f + ZoneScore(point);
            total += weight;
            if (Random.value * total <= weight)
                picked = point;
        }
        return picked;
    }

    /// <summary>
    /// Snaps a point up to jitter metres away to the NavMesh within 5 m, and accepts it only if
    /// Default-layer ground lies within 5 m below.
    /// </summary>
    private static bool SampleNear(Vector3 target, float jitter, out Vector3 destination)
    {
        destination = target;
        if (NavMesh.SamplePosition(target + Random.insideUnitSphere * jitter, out NavMeshHit hit, 5f, -1)
            && Physics.Raycast(hit.position + Vector3.up * 0.1f, Vector3.down, 5f, LayerMask.GetMask("Default")))
        {
            destination = hit.position;
            return true;
        }
        return false;
    }

    #endregion

    #region Sticky extraction pad

    private static float PadInnerFraction
    {
        get
        {
            // Fraction of the pad's half-size that counts as sticky; defaults to 0.6, clamped to
            // 0.1..1.
            if (Plugin.ExtractionStickyArea == null) return 0.6f;
            return Mathf.Clamp(Plugin.ExtractionStickyArea.Value, 0.1f, 1f);
        }
    }

    private float StickySpeed
    {
        get
        {
            if (Plugin.ExtractionStickySpeed == null) return 0.1f;
            return Mathf.Clamp01(Plugin.ExtractionStickySpeed.Value);
        }
    }

    private float PadStickFactor => _onStickyPad ? StickySpeed : 1f;

    private static bool PadSwitchedOn(ExtractionPoint point)
    {
        if (point == null) return false;
        ExtractionPoint.State state = point.currentState;
        return state == ExtractionPoint.State.Active || state == ExtractionPoint.State.Success
            || state == ExtractionPoint.State.Warning || state == ExtractionPoint.State.Extracting;
    }

    /// <summary>
    /// Every 0.25 s. A sticky speed of 1 turns pads off, and pads are ignored during the cart
    /// warning and flee.
    /// </summary>
    private void StickyPadTick()
    {
        _stickyCheckTimer -= Time.deltaTime;
        if (_stickyCheckTimer > 0f) return;
        _stickyCheckTimer = 0.25f;
        bool onPad = StickySpeed < 1f && !CartEscaping && OnSwitchedOnPad(_enemy.Rigidbody.transform.position);
        if (onPad != _onStickyPad && logStateChanges)
            Plugin.Log?.LogDebug(onPad ? "Jelly is stuck to the extraction pad." : "Jelly is off the sticky pad.");
        _onStickyPad = onPad;
    }

    private static bool OnSwitchedOnPad(Vector3 position)
    {
        if (RoundDirector.instance == null || RoundDirector.instance.extractionPointList == null) return false;
        foreach (GameObject pointObject in RoundDirector.instance.extractionPointList)
        {
            if (pointObject == null) continue;
            ExtractionPoint point = pointObject.GetComponent<ExtractionPoint>();
            if (PadSwitchedOn(point) && InsidePad(point, position))
                return true;
        }
        return false;
    }

    private static bool InsidePad(ExtractionPoint point, Vector3 position)
    {
        return InsidePadArea(point, position, PadInnerFraction);
    }

    /// <summary>
    /// Half-size is the smaller horizontal extent of the pad mesh, 2 m without one. The test is a
    /// circle of radius half-size × fraction, from 1 m below to 3 m above the pad. Example: a 4 m
    /// pad at 0.6 gives a 1.2 m radius.
    /// </summary>
    private static bool InsidePadArea(ExtractionPoint point, Vector3 position, float fraction)
    {
        Vector3 centre = point.transform.position;
        float halfSize = 2f;
        if (point.extractionArea != null)
        {
            Transform area = point.extractionArea.transform;
            MeshFilter filter = point.extractionArea.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds bounds = filter.sharedMesh.bounds;
                Vector3 worldCentre = area.TransformPoint(bounds.center);
                centre = new Vector3(worldCentre.x, centre.y, worldCentre.z);
                Vector3 scale = area.lossyScale;
                halfSize = Mathf.Min(Mathf.Abs(bounds.extents.x * scale.x), Mathf.Abs(bounds.extents.z * scale.z));
            }
        }
        float height = position.y - centre.y;
        if (height < -1f || height > 3f) return false;
        Vector3 offset = position - centre;
        offset.y = 0f;
        return offset.magnitude < halfSize * fraction;
    }

    private static bool InExtraction(PhysGrabObject grab)
    {
        ValuableObject valuable = grab.GetComponent<ValuableObject>();
        // Uses a valuable's room check, or the object's own RoomVolumeCheck for other items.
        RoomVolumeCheck room = valuable != null ? valuable.roomVolumeCheck : grab.GetComponent<RoomVolumeCheck>();
        return room != null && room.inExtractionPoint;
    }

    #endregion
}
