using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JellyMod
{
    /// <summary>
    /// Gives mod jelly a cube-ish hopping body.
    ///
    /// This drives the parent that holds the mesh (<c>hopRoot</c>): it turns it
    /// upright, scales it and lifts it for each hop, and springs the rig's spine and
    /// corner bones for the jelly wobble.
    ///
    /// It uses <b>local scale</b>, never lossyScale, so a scale that is written one
    /// frame can never be read back and compounded the next.
    ///
    /// All motion is relative to the original authored transform, which is only
    /// captured once and restored on despawn.
    /// </summary>
    public class JellyAnimationController : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Every enabled controller, added in OnEnable without duplicates and removed in OnDisable.
        /// </summary>
        internal static readonly System.Collections.Generic.List<JellyAnimationController> Active =
            new System.Collections.Generic.List<JellyAnimationController>();

        // ------------------------------------------------------------ References
        [Header("References")] public Enemy enemy;
        public JellyController controller;
        [Tooltip("What gets moved, turned and scaled. Empty = this object's parent (\"Mesh\").")]
        public Transform hopRoot;

        // ------------------------------------------------------------ Tuning
        [Header("Upright and turning")]
        [Tooltip("Keep the cube standing straight up whatever the physics body does.")]
        public bool keepUpright = true;
        [Tooltip("How quickly the cube turns to face the body's direction.")]
        public float turnSharpness = 5f;

        [Header("Hop")]
        public bool useProceduralHop = true;
        [Tooltip("Body speed (m/s) at which the hop is at full size.")]
        public float fullHopSpeed = 1.5f;
        [Tooltip("Hops per second while roaming.")]
        public float hopRate = 1.6f;
        [Tooltip("Hops per second at chase speed.")]
        public float hopRateChase = 2.2f;
        [Tooltip("Body speed counted as chase speed for the hop rate.")]
        public float chaseHopSpeed = 2.6f;
        [Tooltip("Height of each hop (metres).")]
        public float hopHeight = 0.35f;
        [Tooltip("How much taller the cube gets at the top of a hop (0.06 = 6%).")]
        public float hopStretch = 0.25f;
        [Tooltip("How much shorter the cube gets right at contact.")]
        public float hopSquash = 0.3f;
        [Tooltip("Gentle breathing while standing still.")]
        public float idleWobble = 0.035f;
        public float idleWobbleRate = 0.6f;
        [Tooltip("Stretch per m/s of vertical speed during a pounce.")]
        public float pounceStretchPerSpeed = 0.04f;
        [Tooltip("How far the body squashes down in the wind-up before a pounce (0.3 = 30% lower).")]
        public float pounceWindupSquash = 0.3f;
        [Tooltip("Squash on landing from a pounce or fall.")]
        public float landSquash = 0.45f;
        [Tooltip("Springiness of the landing squash.")]
        public float landSpring = 90f;
        public float landDamping = 8f;

        [Header("Squash and stretch (springy)")]
        [Tooltip("Stiffness of the body's height spring. Lower = floppier, more overshoot.")]
        public float shapeSpring = 140f;
        [Tooltip("Damping of the height spring. Lower = more jiggle after each hop.")]
        public float shapeDamping = 6f;

        [Header("Corner jiggle")]
        [Tooltip("How far a corner lags behind per m/s² of acceleration (metres).")]
        public float cornerLagPerAccel = 0.014f;
        [Tooltip("Furthest a corner can lag (metres).")]
        public float cornerMaxLag = 0.14f;
        [Tooltip("Corner wobble speed (Hz). Each corner is a little different so they don't move in lockstep.")]
        public float cornerFrequency = 2.4f;
        [Tooltip("Corner damping ratio (lower = jigglier).")]
        public float cornerDamping = 0.14f;
        [Tooltip("Downward kick to the corners when Jelly lands a hop (m/s).")]
        public float cornerLandKick = 1.1f;

        [Header("Wiggle bones")]
        public bool useWiggle = true;
        [Tooltip("How much the jelly leans per m/s² of acceleration (degrees, at the top).")]
        public float wiggleLeanPerAccel = 3.5f;
        [Tooltip("Most the top may bend away from upright (degrees).")]
        public float wiggleMaxAngle = 26f;
        [Tooltip("Wobble frequency (Hz). Lower = slower, heavier jelly.")]
        public float wiggleFrequency = 1.6f;
        [Tooltip("0 = wobbles forever, 1 = no wobble. 0.15 to 0.3 feels like jelly.")]
        public float wiggleDampingRatio = 0.12f;
        [Tooltip("How much the top trails behind while moving (degrees per m/s), like jelly dragging.")]
        public float wiggleLeanPerSpeed = 5f;
        [Tooltip("Slosh forward on every hop landing (degrees per second kick at the top).")]
        public float hopSloshKick = 90f;
        [Tooltip("How much the middle bulges out when the cube squashes (landing).")]
        public float wiggleBulge = 2f;
        [Tooltip("Gentle random sway while standing still (degrees).")]
        public float wiggleIdleSway = 2.5f;
        [Tooltip("Wiggle is reduced by this much when squeezed through a gap (so it doesn't poke through).")]
        public float wiggleSqueezeDamp = 0.7f;

        [Header("Doorway squeeze")]
        public bool useSqueeze = true;
        [Tooltip("Also shrink the physical body (colliders) with the squeeze, so it physically fits through doors.")]
        public bool squeezeColliders = true;
        [Tooltip("Colliders stay this much narrower than the squeezed visual (metres).")]
        public float colliderMargin = 0.12f;
        [Tooltip("Smallest collider size, as a fraction of normal.")]
        public float colliderMinScale = 0.5f;
        [Tooltip("Width of Jelly's physical core (metres). The visible cube stays full size; only this core bumps into things, so props and benches don't snag the big body.")]
        public float coreWidth = 0.75f;
        [Tooltip("How often the walls are re-measured (seconds).")]
        public float squeezeCheckInterval = 0.1f;
        [Tooltip("Only walls at this height and above count (metres off the floor), so tables and crates don't squeeze it.")]
        public float squeezeMinWallHeight = 1.1f;
        [Tooltip("Gap kept between the cube's side and a wall (metres).")]
        public float squeezeWallMargin = 0.05f;
        [Tooltip("Thinnest the cube may get, as a fraction of its normal width.")]
        public float squeezeMinWidth = 0.35f;
        [Tooltip("Flattest the cube may get under a low ceiling, as a fraction of its normal height.")]
        public float squeezeMinHeight = 0.5f;
        [Tooltip("How far ahead it starts shrinking before a gap (metres).")]
        public float squeezeLookAhead = 1.5f;
        [Tooltip("Ignore changes smaller than this (fraction of width), so it doesn't twitch.")]
        public float squeezeDeadZone = 0.06f;
        [Tooltip("Smoothing of the measurements (seconds). Higher = calmer, slower to react.")]
        public float squeezeSmoothing = 0.12f;
        [Tooltip("How long the room must stay clear before it springs back (seconds).")]
        public float squeezeReleaseDelay = 0.35f;
        [Tooltip("How much of the lost width goes into height (ceiling permitting).")]
        public float squeezeStretchUp = 0.45f;
        [Tooltip("How much of the lost width goes into length along the direction of travel.")]
        public float squeezeStretchAlong = 0.25f;
        [Tooltip("Spring stiffness of the shape.")]
        public float squeezeSpring = 120f;
        [Tooltip("Damping while shrinking (high = no overshoot, so no clipping).")]
        public float squeezeDampingIn = 22f;
        [Tooltip("Damping while springing back (lower = more wobble).")]
        public float squeezeDampingOut = 9f;
        [Tooltip("Layers counted as walls. Empty = Default.")]
        public LayerMask squeezeWallMask;

        private Animator _animator;
        private bool _ready;

        // the authored transform of hopRoot and the size of the visual
        Vector3 _baseLocalPosition;
        Vector3 _baseLocalScale;
        Quaternion _baseLocalRotation;
        Vector3 _localBoundsMin;
        Vector3 _localBoundsMax;
        Vector3 _baseSizeWorld;
        float _pivotAboveBottom;

        Vector3 _facing = Vector3.forward;
        Vector3 _travelDir = Vector3.forward;

        // hop state
        float _hopPhase;
        float _lastHopPhase;
        float _hopIntensity;
        float _shape = 1f;
        float _shapeVel;
        float _land;
        float _landVel;
        float _previousVerticalSpeed;
        bool _wasPouncing;
        float _pounceStartTime = -100f;
        internal float lastHopSoundTime = -10f;

        // wiggle chain state
        Transform[] _chain;
        Quaternion[] _chainRest;
        Vector3[] _chainRestScale;
        Vector2[] _wiggle;
        Vector2[] _wiggleVel;
        Vector3 _prevVelocity;
        Vector3 _accel;
        float _noiseSeed;

        // squeeze state
        float _rawWidth = 1f;
        float _rawHeight = 1.6f;
        float _smoothWidth = 1f;
        float _smoothHeight = 1.6f;
        float _targetWidth = 1f;
        float _targetHeight = 1.6f;
        float _width = 1f;
        float _heightCap = 1.6f;
        float _widthVel;
        float _heightCapVel;
        float _squeezeTimer;
        float _clearTimer;
        int _wallMask;

        public float SqueezeAmount { get; private set; }

        void Awake()
        {
            _animator = GetComponent<Animator>();
            if (_animator != null)
            {
                // With the controller removed and the animator off, nothing overwrites the bones
                // this script sets in LateUpdate.
                _animator.runtimeAnimatorController = null;
                _animator.enabled = false;   // the bones are driven by this script instead
            }

            if (enemy == null) enemy = GetComponentInParent<EnemyParent>()?.GetComponentInChildren<Enemy>(true);
            if (controller == null && enemy != null) controller = enemy.GetComponent<JellyController>();

            // "What scales" - capture the authored transform before ever touching it.
            if (hopRoot == null) hopRoot = transform.parent;
            // Without a hopRoot, _ready stays false, so LateUpdate and the queries do nothing.
            if (hopRoot == null) return;

            _baseLocalPosition = hopRoot.localPosition;
            _baseLocalScale    = hopRoot.localScale;
            _baseLocalRotation = hopRoot.localRotation;

            // Measures against hopRoot while it still has its authored transform; every later
            // shape is relative to these numbers.
            MeasureVisual();
            FindWiggleChain();
            // Must capture the authored local positions, radii and sizes before SetColliderScale
            // changes them. Otherwise the shrunk values would become the new baseline.
            FindBodyColliders();           // must run before SetColliderScale moves them
            _colliderScale = CoreMaxScale;
            SetColliderScale(_colliderScale);
            Plugin.Log?.LogDebug($"Jelly core: {_colliderBaseWidth:0.00} m body -> {_colliderBaseWidth * _colliderScale:0.00} m physical core.");

            _noiseSeed = UnityEngine.Random.value * 100f;
            _ready = true;
            SetUpMeld();   // the dented mesh, see JellyMeld
        }

        void SetUpMeld()
        {
            var mesh = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (mesh == null || enemy == null || enemy.Rigidbody == null) return;

            // Reuses an existing JellyMeld. If Init refuses, the component is left disabled rather
            // than half set up.
            var meld = GetComponent<JellyMeld>() ?? gameObject.AddComponent<JellyMeld>();
            // The rigidbody's parent is passed when it has one, otherwise the rigidbody's own
            // transform.
            var part = enemy.Rigidbody.transform.parent != null
                ? enemy.Rigidbody.transform.parent : enemy.Rigidbody.transform;
            if (!meld.Init(mesh, enemy.Rigidbody.GetComponent<Rigidbody>(),
                           part, controller)) meld.enabled = false;
        }

        // ------------------------------------------------------------ Physical core
        // Shrinks EVERY body collider so the cube slides through doors/props that the
        // big visual can't. Coupled to the squeeze, but the visual is never scaled by this.
        Collider[] _bodyColliders;     // the body's solid capsule, sphere and box colliders
        float[] _colliderRadius;
        Vector3[] _colliderLocalPos;
        Vector3[] _boxSize;            // full size; only for box colliders
        Vector3[] _colliderCenter;     // the collider's own offset, so it stays aligned when shrunk
        float[] _capsuleHeight;        // full height; only for capsule colliders
        float _colliderBaseWidth;
        float _colliderScale = 1f;     // fraction of the full body width

        void FindBodyColliders()
        {
            if (enemy == null || enemy.Rigidbody == null) return;
            var list = new System.Collections.Generic.List<Collider>();
            foreach (var c in enemy.Rigidbody.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;
                if (c is CapsuleCollider || c is SphereCollider || c is BoxCollider) list.Add(c);
            }
            _bodyColliders = list.ToArray();

            _colliderRadius = new float[_bodyColliders.Length];
            _colliderLocalPos = new Vector3[_bodyColliders.Length];
            _boxSize = new Vector3[_bodyColliders.Length];
            _colliderCenter = new Vector3[_bodyColliders.Length];
            _capsuleHeight = new float[_bodyColliders.Length];

            // the body's full width, measured flat around the rigidbody's position
            var body = enemy.Rigidbody.transform;
            float baseWidth = 0f;
            for (int i = 0; i < _bodyColliders.Length; i++)
            {
                var c = _bodyColliders[i];
                _colliderLocalPos[i] = c.transform.localPosition;
                if (c is CapsuleCollider cap)      { _colliderRadius[i] = cap.radius; _colliderCenter[i] = cap.center; _capsuleHeight[i] = cap.height; }
                else if (c is SphereCollider sph)  { _colliderRadius[i] = sph.radius; _colliderCenter[i] = sph.center; }
                else if (c is BoxCollider box)     { _boxSize[i] = box.size;           _colliderCenter[i] = box.center; }

                Vector3 offXZ = c.transform.position - body.position;
                offXZ.y = 0f;
                Vector3 lossy = c.transform.lossyScale;
                float extent;
                if (c is BoxCollider bx) extent = 0.5f * Mathf.Max(bx.size.x * lossy.x, bx.size.z * lossy.z);
                else extent = _colliderRadius[i] * Mathf.Max(lossy.x, lossy.z);
                // Reach of a collider is its flat distance from the rigidbody plus its own
                // horizontal half-size in world units.
                baseWidth = Mathf.Max(baseWidth, offXZ.magnitude + extent);
            }
            // Full width is twice the farthest reach from the rigidbody. It is floored at 0.3 m so
            // the divisions by it stay bounded.
            _colliderBaseWidth = Mathf.Max(0.3f, baseWidth * 2f);
        }

        void UpdateBodyColliders()
        {
            if (!squeezeColliders || _bodyColliders == null || _bodyColliders.Length == 0) return;
            // The squeezed visual width in metres, less the margin, as a fraction of the full
            // collider width. Example: 1.2 m visual at width 0.6 gives 0.72 − 0.12 = 0.6 m, which
            // on a 1.5 m body is 0.4 and is raised to colliderMinScale 0.5. The upper clamp means
            // colliders are never larger than the core.
            float target = Mathf.Clamp(
                (_width * Mathf.Min(_baseSizeWorld.x, _baseSizeWorld.z) - colliderMargin) / _colliderBaseWidth,
                colliderMinScale, CoreMaxScale);
            // Changes under 1% are ignored so colliders aren't rewritten every frame.
            if (Mathf.Abs(target - _colliderScale) < 0.01f) return;   // don't thrash layout
            _colliderScale = target;
            // During a grab reach the new core waits for EndGrabReach.
            if (!_grabReachOn) SetColliderScale(_colliderScale);
        }

        /// <summary>The largest core scale: coreWidth as a fraction of the full body width.</summary>
        float CoreMaxScale => _colliderBaseWidth > 0f
            ? Mathf.Clamp(coreWidth / _colliderBaseWidth, colliderMinScale, 1f) : 1f;

        void SetColliderScale(float f)
        {
            if (_bodyColliders == null) return;
            for (int i = 0; i < _bodyColliders.Length; i++)
            {
                var c = _bodyColliders[i];
                if (c == null) continue;

                Vector3 lp = _colliderLocalPos[i];
                // Pulls the colliders in toward the rigidbody's vertical line by the same factor;
                // their heights stay authored.
                c.transform.localPosition = new Vector3(lp.x * f, lp.y, lp.z * f);

                // keep the BOTTOM fixed so the floor never moves: a shrunk radius
                // moves the centre down by what was lost.
                float r = _colliderRadius[i];
                float nr = r * f;
                // World down expressed in the collider's local axes. Adding (r − nr) along it
                // lowers the centre by the radius lost, so the bottom stays where it was.
                Vector3 down = c.transform.InverseTransformDirection(Vector3.down).normalized;
                if (c is CapsuleCollider cap)
                {
                    cap.radius = nr;
                    if (cap.direction == 1)
                    {   // upright capsule: height and centre stay as authored
                        // An upright (Y-axis) capsule keeps its authored height, never less than
                        // its original diameter, so the body's height is unchanged by the core
                        // shrink.
                        cap.height = Mathf.Max(_capsuleHeight[i], 2f * r);   // vertical never shrinks
                        cap.center = _colliderCenter[i];
                    }
                    else
                    {   // lying capsule: shrink its length and keep it on the floor
                        // A lying capsule's length shrinks with f but stays at least its new
                        // diameter, which a capsule needs.
                        cap.height = Mathf.Max(_capsuleHeight[i] * f, 2f * nr);
                        cap.center = _colliderCenter[i] + down * (r - nr);
                    }
                }
                else if (c is SphereCollider sph)
                {
                    sph.radius = nr;
                    sph.center = _colliderCenter[i] + down * (r - nr);
                }
                else if (c is BoxCollider box)
                {
                    // the box keeps its authored height
                    box.size = new Vector3(_boxSize[i].x * f, _boxSize[i].y, _boxSize[i].z * f);
                }
            }
        }

        // ------------------------------------------------------------ Cube-corner jiggle
        // Each corner bone lags behind and springs, so the edges quiver and the
        // cube reads as jelly. Local position only, so the squeeze and the
        // wiggle chain never fight over them.
        Transform[] _corners;
        Vector3[] _cornerRest;
        Vector3[] _cornerOffset;   // the lag being simulated, in world space
        Vector3[] _cornerVel;
        Vector3 _cornerPrevVelocity;

        void FindWiggleChain()
        {
            var meshRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!meshRenderer || !meshRenderer.rootBone) return;

            // spine: from the root bone, follow the first child that is neither a corner nor an end bone
            var spine = new System.Collections.Generic.List<Transform>();
            // Walks down the spine by taking the first child that is neither a Corner bone nor an
            // _end bone; the walk stops at a bone with no such child.
            for (Transform t = meshRenderer.rootBone; t != null;)
            {
                Transform next = null;
                for (int i = 0; i < t.childCount; i++)
                {
                    var ch = t.GetChild(i);
                    if (ch.name.StartsWith("Corner") || ch.name.EndsWith("_end")) continue;
                    next = ch;
                    break;
                }
                if (next == null) break;
                spine.Add(next);
                t = next;
            }
            // corners: every Corner bone under the root, without the end bones
            var corners = new System.Collections.Generic.List<Transform>();
            foreach (var tx in meshRenderer.rootBone.GetComponentsInChildren<Transform>(true))
            {
                if (!tx.name.StartsWith("Corner")) continue;
                if (tx.name.EndsWith("_end")) continue;
                corners.Add(tx);
            }

            _corners = corners.ToArray();
            _cornerRest = new Vector3[_corners.Length];
            _cornerOffset = new Vector3[_corners.Length];
            _cornerVel = new Vector3[_corners.Length];
            for (int i = 0; i < _corners.Length; i++) _cornerRest[i] = _corners[i].localPosition;

            Plugin.Log?.LogDebug($"Jelly rig: {spine.Count} spine bones, {_corners.Length} corner bones.");

            // Corners are set up even when there are no spine bones; only the wiggle chain is
            // skipped.
            if (spine.Count == 0) return;
            _chain = spine.ToArray();
            _chainRest = new Quaternion[_chain.Length];
            _chainRestScale = new Vector3[_chain.Length];
            _wiggle = new Vector2[_chain.Length];
            _wiggleVel = new Vector2[_chain.Length];
            for (int i = 0; i < _chain.Length; i++)
            {
                _chainRest[i] = _chain[i].localRotation;
                _chainRestScale[i] = _chain[i].localScale;
            }
        }

        void MeasureVisual()
        {
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            float minWorldY = float.PositiveInfinity;
            bool any = false;

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                var b = r.bounds;
                minWorldY = Mathf.Min(minWorldY, b.min.y);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    var local = hopRoot.InverseTransformPoint(corner);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                    any = true;
                }
            }

            // No mesh renderers: a fallback 2×2×2 local box with the pivot 1.1 m above its bottom.
            if (!any)
            {
                min = -Vector3.one;
                max = Vector3.one;
                minWorldY = hopRoot.position.y - 1.1f;
            }

            _localBoundsMin = min;
            _localBoundsMax = max;
            // World-metre size through lossyScale, read once here. The shape scale written later
            // never feeds back into it.
            _baseSizeWorld  = Vector3.Scale(max - min, hopRoot.lossyScale);
            _pivotAboveBottom = Mathf.Max(0f, hopRoot.position.y - minWorldY);
        }

        void OnEnable()  { if (!Active.Contains(this)) Active.Add(this); }

        /// <summary>
        /// Disabling restores the authored transform, bones and core size, so nothing stays
        /// squashed or shrunk.
        /// </summary>
        void OnDisable() { Active.Remove(this); ResetShape(); }

        // ------------------------------------------------------------ Grab reach
        // While a player reaches for Jelly the physical core grows toward the visual
        // body's width, so the grab finds her; EndGrabReach puts the squeeze core back.
        bool _grabReachOn;
        bool[] _grabTriggerWas;
        float _lastReachScale;      // last reach scale, for the debug text
        SkinnedMeshRenderer _smr;

        internal bool BeginGrabReach(Vector3 eye, float range)
        {
            // Refuses a second reach while one is active, before setup, without colliders, or when
            // the eye is farther than range.
            if (_grabReachOn || !_ready || _bodyColliders == null || _bodyColliders.Length == 0 || enemy == null) return false;
            var at = hopRoot != null ? hopRoot.position : transform.position;
            if ((at - eye).sqrMagnitude > range * range) return false;
            // the visual body's width as a fraction of the full collider width
            float reachScale = Mathf.Clamp(Mathf.Min(_baseSizeWorld.x, _baseSizeWorld.z)
                           / Mathf.Max(0.1f, _colliderBaseWidth), _colliderScale, 1f);
            _lastReachScale = reachScale;
            // No growth worth doing: the visual is barely wider than the current core.
            if (reachScale <= _colliderScale + 0.01f) return false;
            _grabReachOn = true;
            SetColliderScale(reachScale);
            // trigger colliders become solid for the reach; EndGrabReach restores them
            if (_grabTriggerWas == null || _grabTriggerWas.Length != _bodyColliders.Length)
                _grabTriggerWas = new bool[_bodyColliders.Length];
            for (int i = 0; i < _bodyColliders.Length; i++)
            {
                var col = _bodyColliders[i];
                // Remembers each collider's isTrigger flag so EndGrabReach can put back exactly
                // those that were triggers.
                _grabTriggerWas[i] = col != null && col.isTrigger;
                if (_grabTriggerWas[i]) col.isTrigger = false;
            }
            return true;
        }

        internal string GrabReachDebug => $"core {_colliderBaseWidth * _colliderScale:0.00} m, reach {_colliderBaseWidth * _lastReachScale:0.00} m, squeeze width {_width:0.00}";

        /// <summary>The skinned mesh's world bounds; false when there is no enabled mesh.</summary>
        internal bool TryVisualBounds(out Bounds bounds)
        {
            bounds = default;
            if (_smr == null) _smr = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (_smr == null || !_smr.enabled) return false;
            bounds = _smr.bounds;
            return true;
        }

        /// <summary>True when the collider belongs to this Jelly's physics body.</summary>
        internal bool OwnsCollider(Collider c)
        {
            return c != null && enemy != null && enemy.Rigidbody != null
                && c.transform.IsChildOf(enemy.Rigidbody.transform);
        }

        /// <summary>Restore the squeeze core's collider layout and the isTrigger flags
        /// recorded by BeginGrabReach.</summary>
        internal void EndGrabReach()
        {
            if (!_grabReachOn) return;
            _grabReachOn = false;
            // Goes back to the squeeze core's scale, not to the authored size.
            SetColliderScale(_colliderScale);
            if (_grabTriggerWas != null)
                for (int i = 0; i < _bodyColliders.Length && i < _grabTriggerWas.Length; i++)
                    if (_grabTriggerWas[i] && _bodyColliders[i] != null) _bodyColliders[i].isTrigger = true;
        }

        void LateUpdate()
        {
            // Timing wrapper only; the work is in LateUpdateCore, which runs after physics and
            // animation have moved the body.
            long t0 = JellyPerf.Start(); LateUpdateCore(); JellyPerf.Add(JellyPerf.Slot.Anim, t0);
        }

        void LateUpdateCore()
        {
            if (!_ready || enemy == null) return;
            // nothing to animate while the body is frozen
            if (enemy.Rigidbody != null && enemy.Rigidbody.frozen) return;

            float dt = Time.deltaTime;
            var velocity = enemy.Rigidbody != null ? enemy.Rigidbody.velocity : Vector3.zero;
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            float speed = horizontal.magnitude;

            bool stunned = enemy.IsStunned();
            // Travel direction only updates above 0.3 m/s, so drifting at near-zero speed can't
            // swing it. The division by speed is safe above that threshold.
            if (speed > 0.3f)
                _travelDir = Vector3.Slerp(_travelDir, horizontal / speed, 1f - Mathf.Exp(-6f * dt)).normalized;

            UpdateFacing(dt);

            if (useSqueeze) { UpdateSqueeze(dt); UpdateBodyColliders(); }

            // the user's settings for the squash/stretch and the hop height
            float anim = Plugin.AnimSquashStretch != null ? Mathf.Max(0f, Plugin.AnimSquashStretch.Value) : 0.8f;
            float amp = Plugin.AnimHopHeight != null ? Mathf.Max(0f, Plugin.AnimHopHeight.Value) : 0.8f;

            float hopY = 1f;
            float hopDrop = 0f;

            bool pouncing = controller != null && controller.currentState == JellyController.State.Pounce;
            if (pouncing && !_wasPouncing) _pounceStartTime = Time.time;
            _wasPouncing = pouncing;
            // the crouch before the leap lasts the first PounceWindup seconds
            bool windingUp = pouncing && (Time.time - _pounceStartTime) < JellyController.PounceWindup;

            var phase = controller != null ? controller.CurrentCartPhase : JellyController.CartPhase.None;
            // while a cart is on its way she sits still instead of hopping
            bool cartOver = phase == JellyController.CartPhase.Calm || phase == JellyController.CartPhase.Warn;
            if (useProceduralHop)
            {
                // settle gently to a standstill instead of snapping
                float want = stunned || pouncing || cartOver ? 0f : Mathf.Clamp01(speed / Mathf.Max(0.01f, fullHopSpeed));
                _hopIntensity = Mathf.Lerp(_hopIntensity, want, 1f - Mathf.Exp(-5f * dt));

                // hop rate rises with speed, like a faster jog
                float rate = Mathf.Lerp(hopRate, hopRateChase,
                    Mathf.InverseLerp(fullHopSpeed, chaseHopSpeed, speed));
                if (_hopIntensity > 0.05f || _hopPhase > 0f)
                {
                    float p = _hopPhase + rate * dt;
                    // Once the hop has faded (intensity ≤ 0.05) the phase is parked at exactly 0
                    // when it next reaches 1, instead of wrapping. The check above then stops
                    // advancing it, so a fading hop always finishes its arc on the ground.
                    _hopPhase = (_hopIntensity <= 0.05f && p >= 1f) ? 0f : p % 1f;
                }

                // a hop lands each time the phase wraps around
                if (_hopPhase < _lastHopPhase && _hopIntensity > 0.3f)
                {
                    OnHopLanded();
                    JellySounds.PlayHop(this, _hopIntensity, false);
                }
                _lastHopPhase = _hopPhase;
                float arc = Mathf.Sin(Mathf.PI * _hopPhase);

                // arc is 0 on the ground and 1 at the top of the hop
                float squash = Mathf.Pow(1f - arc, 2f);
                hopDrop = arc * hopHeight * amp * _hopIntensity;

                // With defaults at full intensity and anim 0.8: 1 + 0.25 × 0.8 = 1.2 at the top,
                // and 1 − 0.3 × 0.8 = 0.76 at contact.
                float target = 1f + (arc * hopStretch - squash * hopSquash) * anim * _hopIntensity;
                target += Mathf.Sin(Time.time * Mathf.PI * 2f * idleWobbleRate) * idleWobble
                          * anim * (1f - _hopIntensity);

                // warn: trembling that grows faster and stronger as the warning runs;
                // calm: slow breathing, slightly flattened.
                if (phase == JellyController.CartPhase.Warn)
                {
                    float cp = controller.CartWarnProgress;
                    target += Mathf.Sin(Time.time * Mathf.Lerp(18f, 45f, cp))
                              * Mathf.Lerp(0.04f, 0.14f, cp) * Mathf.Max(0.5f, anim);
                }
                else if (phase == JellyController.CartPhase.Calm)
                {
                    // Calm replaces the hop target entirely with slow breathing around 0.94.
                    target = 0.94f + Mathf.Sin(Time.time * Mathf.PI * 2f * idleWobbleRate * 0.6f)
                             * idleWobble * 0.6f;
                }

                // wind-up before a pounce: squash down and shudder
                if (windingUp)
                    target = 1f - pounceWindupSquash * Mathf.Max(0.5f, anim)
                           + Mathf.Sin(Time.time * 60f) * 0.015f;

                Spring(ref _shape, ref _shapeVel, target, shapeSpring, shapeDamping, dt);

                hopY = _shape;

                // stretch with vertical speed during the leap itself
                if (pouncing && !windingUp)
                    hopY += Mathf.Clamp(Mathf.Abs(velocity.y) * pounceStretchPerSpeed, 0f, 0.25f);

                // squash ON landing from a pounce or fall
                if (_previousVerticalSpeed < -2.5f && velocity.y > -0.5f)
                {
                    _landVel -= landSquash * anim * 10f;
                    OnHopLanded();
                    JellySounds.PlayHop(this, 1f, true);
                }
                _previousVerticalSpeed = velocity.y;
                Spring(ref _land, ref _landVel, 0f, landSpring, landDamping, dt);
                // The landing spring rests at 0, so it only adds a transient dip after a kick.
                hopY = Mathf.Clamp(hopY + _land, 0.5f, 1.6f);
            }

            // Volume-preserving partner of hopY: each flat axis gets 1/sqrt(hopY), so hopY 0.81
            // gives 1/0.9 ≈ 1.11 and 0.81 × 1.11 × 1.11 ≈ 1. The clamp to 0.5–1.6 keeps this
            // between about 0.79 and 1.41.
            float hopXZ = 1f / Mathf.Sqrt(hopY);   // equal-volume partner
            float across = 1f, along = 1f, up = 1f;

            if (useSqueeze)
            {
                float width = Mathf.Clamp(_width, squeezeMinWidth, 1f);
                // Width lost, as a ratio: 0 at full width, 1 at half width, about 1.86 at 0.35. At
                // half width with the defaults the body gets 1.25× longer along travel and 1.45×
                // taller before the ceiling check.
                float lost = 1f / width - 1f;          // 0 normal, ~1 at half width
                across = width;
                along *= 1f + lost * squeezeStretchAlong;
                up    *= 1f + lost * squeezeStretchUp;

                // never let the bounce drive it through a wall
                hopDrop *= Mathf.Clamp01(1f - SqueezeAmount * 1.5f);

                // the ceiling wins: if lifting would put it through the roof, flatten it
                float spaceUp = Mathf.Clamp(_heightCap, squeezeMinHeight, 1.6f) - hopDrop / Mathf.Max(0.01f, _baseSizeWorld.y);
                // Only the squeeze factor is reduced, never hopY, so the squash/stretch timing
                // stays intact. The result never drops below squeezeMinHeight.
                if (up * hopY > spaceUp) up = Mathf.Max(squeezeMinHeight, spaceUp) / hopY;
            }

            ApplyShape(hopXZ, hopY, across, along, up, hopDrop);

            if (useWiggle) UpdateWiggle(velocity, hopY, dt);
        }

        void OnHopLanded()
        {
            // corners kick down on every landing, scaled by the hop's size
            if (_cornerVel != null)
                for (int i = 0; i < _cornerVel.Length; i++)
                    _cornerVel[i] += Vector3.down * cornerLandKick * _hopIntensity
                                     * (0.8f + 0.15f * (i % 3));

            // slosh along the travel direction, strongest at the top of the chain.
            // Scaled by hop intensity so it stays small on a slow shuffle.
            if (_wiggleVel == null) return;
            var dir = _travelDir;
            var kick = new Vector2(dir.z, -dir.x) * hopSloshKick * _hopIntensity;
            for (int i = 0; i < _wiggleVel.Length; i++)
                _wiggleVel[i] += kick * ((i + 1f) / _wiggleVel.Length);
        }

        void Update()
        {
            long t0 = JellyPerf.Start(); UpdateCore(); JellyPerf.Add(JellyPerf.Slot.Anim, t0);
        }

        void UpdateCore()
        {
        }

        // ------------------------------------------------------------ Cube-corner settling

        void UpdateCorners(Vector3 velocity, float dt, float amount)
        {
            if (_corners == null || _corners.Length == 0 || dt <= 0f) return;

            // Work in acceleration, so a constant-velocity glide leaves them alone:
            // they react to the CHANGE, which is what a cube jiggling does.
            Vector3 accel = Vector3.ClampMagnitude((velocity - _cornerPrevVelocity) / dt, 30f);
            _cornerPrevVelocity = velocity;

            for (int i = 0; i < _corners.Length; i++)
            {
                var corner = _corners[i];
                if (corner == null) continue;

                // stagger the spring per corner so they don't move as one block
                float freq = cornerFrequency * (0.85f + 0.1f * i);
                float w2 = Mathf.Pow(2f * Mathf.PI * freq, 2f);
                // 2ζω turns the damping ratio into a damping coefficient for the spring below.
                float damp = 2f * cornerDamping * Mathf.Sqrt(w2);

                // corners lag against the acceleration
                Vector3 worldOffset = Vector3.ClampMagnitude(
                    -accel * cornerLagPerAccel, cornerMaxLag);

                // sub-step the spring so long frames stay stable
                int subSteps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
                float sdt = dt / subSteps;
                for (int s = 0; s < subSteps; s++)
                {
                    _cornerVel[i] += (w2 * (worldOffset - _cornerOffset[i]) - damp * _cornerVel[i]) * sdt;
                    _cornerOffset[i] += _cornerVel[i] * sdt;
                }
                _cornerOffset[i] = Vector3.ClampMagnitude(_cornerOffset[i], cornerMaxLag * 1.4f);

                // The offset is simulated in world space and converted into the parent's space,
                // because localPosition is in parent space.
                Vector3 lag = corner.parent != null
                    ? corner.parent.InverseTransformVector(_cornerOffset[i] * amount)
                    : _cornerOffset[i] * amount;

                corner.localPosition = _cornerRest[i] + lag;
            }
        }

        // ------------------------------------------------------------ Jelly wiggle

        void UpdateWiggle(Vector3 velocity, float hopY, float dt)
        {
            if (_chain == null || dt <= 0f) return;

            // Acceleration, measured by THIS script as the body's world velocity changes.
            Vector3 accel = (velocity - _prevVelocity) / dt;
            _prevVelocity = velocity;
            // Vertical acceleration from hops and gravity is dropped so only horizontal slosh
            // bends the spine.
            accel.y = 0f;   // ignore gravity/hops - only horizontal slosh
            accel = Vector3.ClampMagnitude(accel, 25f);
            // Low-pass on the acceleration so single-frame spikes don't jerk the lean.
            _accel = Vector3.Lerp(_accel, accel, 1f - Mathf.Exp(-12f * dt));

            float wiggleAmount = Plugin.AnimWiggle != null ? Mathf.Max(0f, Plugin.AnimWiggle.Value) : 0.8f;

            // less wiggle while squeezing through a gap, so the visual doesn't poke
            // through the walls.
            float damp = (1f - SqueezeAmount * wiggleSqueezeDamp) * wiggleAmount;
            var worldTrail = new Vector3(velocity.x, 0f, velocity.z);

            float t = Time.time + _noiseSeed;
            var idle = new Vector2(
                Mathf.PerlinNoise(t * 0.5f, 0f) - 0.5f,
                Mathf.PerlinNoise(0f, t * 0.5f) - 0.5f) * 2f * wiggleIdleSway;

            int segCount = _chain.Length;

            // bulge sideways when the body compresses
            float bulge = Mathf.Clamp((1f - hopY) * wiggleBulge, -0.3f, 0.5f) * Mathf.Min(1f, damp);

            // start from REST every frame, so last frame's nudge never compounds.
            for (int i = 0; i < segCount; i++)
            {
                _chain[i].localRotation = _chainRest[i];
                _chain[i].localScale = _chainRestScale[i];
            }

            for (int i = 0; i < segCount; i++)
            {
                float seg = (i + 1f) / segCount;   // small at the bottom, 1 at the top: the top leans most

                // lower segments wobble a little faster than the top
                float freq = wiggleFrequency * Mathf.Lerp(1.15f, 0.85f, seg);
                float w2 = Mathf.Pow(2f * Mathf.PI * freq, 2f);
                float damping = 2f * wiggleDampingRatio * Mathf.Sqrt(w2);

                // lean away from the acceleration and trail behind the movement
                var target = (new Vector2(-_accel.z, _accel.x) * wiggleLeanPerAccel
                              + new Vector2(-worldTrail.z, worldTrail.x) * wiggleLeanPerSpeed) * seg
                             + idle * seg;
                target = Vector2.ClampMagnitude(target, wiggleMaxAngle * seg);

                // sub-step the spring so long frames stay stable
                int subSteps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
                float sdt = dt / subSteps;
                for (int s = 0; s < subSteps; s++)
                {
                    _wiggleVel[i] += (w2 * (target - _wiggle[i]) - damping * _wiggleVel[i]) * sdt;
                    _wiggle[i] += _wiggleVel[i] * sdt;
                }
                _wiggle[i] = Vector2.ClampMagnitude(_wiggle[i], wiggleMaxAngle * 1.3f);
            }

            // apply only the DELTA between each segment, onto its own rest
            for (int i = 0; i < segCount; i++)
            {
                // Each bone inherits its parent's tilt, so only the difference from the bone below
                // is applied. The top then ends up tilted by roughly its own simulated angle.
                var delta = (_wiggle[i] - (i > 0 ? _wiggle[i - 1] : Vector2.zero)) * damp;
                var rot = Quaternion.AngleAxis(delta.x, Vector3.right)
                        * Quaternion.AngleAxis(delta.y, Vector3.forward);
                // Pre-multiplying the world rotation tilts about world axes, whatever the bone's
                // own orientation.
                _chain[i].rotation = rot * _chain[i].rotation;
            }

            UpdateCorners(velocity, dt, damp);

            // bulge: widen the middle while the body is compressed
            if (segCount >= 2 && Mathf.Abs(bulge) > 0.001f)
            {
                // The middle bone is widened and the next bone divides by the same factor. That
                // cancels the inherited scale, so only the middle section bulges.
                int m = (segCount - 1) / 2;
                var s = _chainRestScale[m];
                _chain[m].localScale = new Vector3(s.x * (1f + bulge), s.y, s.z * (1f + bulge));
                if (m + 1 < segCount)
                {
                    var s2 = _chainRestScale[m + 1];
                    _chain[m + 1].localScale = new Vector3(s2.x / (1f + bulge), s2.y, s2.z / (1f + bulge));
                }
            }
        }

        // ------------------------------------------------------------ Facing

        void UpdateFacing(float dt)
        {
            var meshParent = hopRoot.parent;

            // forward follows the BODY, not the cube's own transform, so hopping
            // up and down can't feed back into facing.
            var fwd = meshParent != null ? meshParent.forward : hopRoot.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude <= 0.01f) return;

            // The smoothing factor 1 − exp(−k·dt) gives the same turn speed at any frame rate.
            _facing = Vector3.Slerp(_facing, fwd.normalized,
                1f - Mathf.Exp(-turnSharpness * dt)).normalized;
        }

        // ------------------------------------------------------------ Shape

        void ApplyShape(float hopXZ, float hopY, float across, float along, float up, float height)
        {
            var meshParent = hopRoot.parent;

            // UPRIGHT: the physics lean never shows on the mesh. It always stands
            // straight, facing along the body's direction.
            var rot = Quaternion.LookRotation(_facing, Vector3.up);
            if (keepUpright && meshParent != null)
                hopRoot.rotation = rot * _baseLocalRotation;

            // find which local axis points most upward - that one gets the hop
            var axRight = hopRoot.right;
            var axUp    = hopRoot.up;
            var axFront = hopRoot.forward;
            // Picks whichever local axis currently has the largest world-up component. This works
            // whatever axis the mesh was authored with as up.
            int hopAxis = Mathf.Abs(axRight.y) > Mathf.Abs(axUp.y)
                ? (Mathf.Abs(axRight.y) > Mathf.Abs(axFront.y) ? 0 : 2)
                : (Mathf.Abs(axUp.y)    > Mathf.Abs(axFront.y) ? 1 : 2);

            // the flat direction across the travel direction
            var side = Vector3.Cross(Vector3.up, _travelDir).normalized;

            var scale = Vector3.one;
            for (int i = 0; i < 3; i++)
            {
                if (i == hopAxis) { scale[i] = hopY * up; continue; }

                Vector3 flat = i == 0 ? axRight : (i == 1 ? axUp : axFront);
                flat.y = 0f;
                float rolled = flat.sqrMagnitude > 0.0001f ? Vector3.Dot(flat.normalized, side) : 0f;
                // Squared dot with the cross-travel direction, 0..1. An axis lying across travel
                // gets the `across` squeeze, one along travel gets `along`, and diagonal axes get
                // a blend.
                rolled *= rolled;   // how much of this axis lies across the travel direction

                scale[i] = hopXZ * (rolled * across + (1f - rolled) * along);
            }
            hopRoot.localScale = Vector3.Scale(_baseLocalScale, scale);

            // pivot is the mesh's own pivot, NOT its bottom, so anchor by the bottom.
            Vector3 anchor;
            if (keepUpright && meshParent != null)
                anchor = meshParent.position + rot * Vector3.Scale(_baseLocalPosition, meshParent.lossyScale);
            else
                anchor = meshParent != null ? meshParent.TransformPoint(_baseLocalPosition)
                                  : hopRoot.position;

            // lower the mesh as it squashes so the cube bottom stays flat on the floor
            float heightScale = hopY * up;
            // The pivot sits _pivotAboveBottom above the mesh bottom, so scaling height by s moves
            // the bottom by that distance × (1 − s). For example, pivot 0.5 m up and s = 0.8 gives
            // −0.1 m, which keeps the bottom on the floor before the hop lift is added.
            hopRoot.position = anchor + Vector3.up * (_pivotAboveBottom * (heightScale - 1f) + height);
        }

        // ------------------------------------------------------------ Squeeze

        void UpdateSqueeze(float dt)
        {
            _squeezeTimer -= dt;
            if (_squeezeTimer <= 0f)
            {
                _squeezeTimer = squeezeCheckInterval;
                MeasureGap();
            }

            // smooth the readings; shrinking reacts three times faster than growing
            float alpha = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, squeezeSmoothing));
            _smoothWidth = Mathf.Lerp(_smoothWidth, _rawWidth,
                (_rawWidth < _smoothWidth) ? Mathf.Min(1f, alpha * 3f) : alpha);
            _smoothHeight = Mathf.Lerp(_smoothHeight, _rawHeight,
                (_rawHeight < _smoothHeight) ? Mathf.Min(1f, alpha * 3f) : alpha);

            // the hard wall
            if (_smoothWidth < _targetWidth) {
                _targetWidth = _smoothWidth;
                _clearTimer = 0f;
            }
            // the held-open width: only open up after the room stays clear a moment
            else if (_smoothWidth > _targetWidth + squeezeDeadZone)
            {
                _clearTimer += dt;
                if (_clearTimer >= squeezeReleaseDelay)
                    _targetWidth = _smoothWidth;
            }
            else
            {
                _clearTimer = 0f;
            }

            // the height cap follows a lower ceiling at once, a higher one past a small dead zone
            if (_smoothHeight < _targetHeight || _smoothHeight > _targetHeight + 0.1f) _targetHeight = _smoothHeight;

            // springy, and critically damped while shrinking so it can't clip through
            Spring(ref _width, ref _widthVel, _targetWidth, squeezeSpring,
                _targetWidth < _width ? squeezeDampingIn : squeezeDampingOut, dt);
            Spring(ref _heightCap, ref _heightCapVel, _targetHeight, squeezeSpring,
                _targetHeight < _heightCap ? squeezeDampingIn : squeezeDampingOut, dt);

            // hard rule, after the spring: never lag far behind a shrinking target
            if (_width > _targetWidth + 0.05f)
                _width = Mathf.MoveTowards(_width, _targetWidth + 0.05f, 2.5f * dt);
            if (_heightCap > _targetHeight + 0.05f)
                _heightCap = Mathf.MoveTowards(_heightCap, _targetHeight + 0.05f, 2.5f * dt);

            // 0 at full width, 1 at squeezeMinWidth. Example: min 0.35 and width 0.675 give 0.5.
            SqueezeAmount = Mathf.Clamp01((1f - _width) / Mathf.Max(0.01f, 1f - squeezeMinWidth));
        }

        /// <summary>Semi-implicit Euler spring, sub-stepped so a stiff spring NEVER
        /// explodes even when a stutter makes LateUpdate's dt large.</summary>
        static void Spring(ref float value, ref float velocity, float target,
            float stiffness, float damping, float dt)
        {
            int subSteps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
            float sdt = dt / subSteps;
            for (int s = 0; s < subSteps; s++)
            {
                // The velocity is updated before the position, which keeps stiff springs stable at
                // these step sizes.
                velocity += (stiffness * (target - value) - damping * velocity) * sdt;
                value += velocity * sdt;
            }
        }

        readonly RaycastHit[] _squeezeHits = new RaycastHit[8];

        void MeasureGap()
        {
            // The mask is resolved once and cached; 0 means not yet resolved.
            if (_wallMask == 0)
                _wallMask = squeezeWallMask.value != 0 ? squeezeWallMask.value
                                                       : LayerMask.GetMask("Default");

            var dir = _travelDir;
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            // Half the body's authored extent along the sideways direction of travel.
            float baseHalfWidth = 0.5f * BaseWidthAlong(side);
            float baseHeight = Mathf.Max(0.1f, _baseSizeWorld.y);

            Vector3 bodyCentre = enemy.Rigidbody != null
                ? enemy.Rigidbody.physGrabObject.centerPoint : hopRoot.position;

            // the floor straight below the body
            float floorY = bodyCentre.y - baseHeight * 0.5f;
            RaycastHit floorHit;
            if (Physics.Raycast(bodyCentre, Vector3.down, out floorHit,
                baseHeight + 1f, _wallMask, QueryTriggerInteraction.Ignore))
                floorY = floorHit.point.y;

            // two measuring heights: the lowest wall that counts, and near the top
            float low = floorY + Mathf.Clamp(squeezeMinWallHeight, 0.3f, baseHeight * 0.9f);
            float high = floorY + Mathf.Min(baseHeight * 0.85f, 2f);

            // how far ahead the next wall is
            float wallAhead = squeezeLookAhead;
            RaycastHit ahead;
            if (Physics.Raycast(new Vector3(bodyCentre.x, low, bodyCentre.z), dir, out ahead,
                squeezeLookAhead, _wallMask, QueryTriggerInteraction.Ignore))
                wallAhead = ahead.distance;

            float width = 1f;
            float height = 1.6f;
            float reach = baseHalfWidth + 0.3f;

            // sample behind the centre, at the centre, and ahead up to the wall
            for (int k = 0; k < 3; k++)
            {
                // Three sample points: 30% of the body length behind, the centre, and just short
                // of the next wall ahead.
                float at = k == 0 ? -0.3f * _baseSizeWorld.z
                         : k == 1 ? 0f
                         : Mathf.Min(squeezeLookAhead, wallAhead - 0.1f);
                // The ahead sample is skipped when the wall is within about 0.3 m; the centre
                // sample already covers that.
                if (k == 2 && at <= 0.2f) continue;

                // samples further ahead count less
                float weight = at <= 0f ? 1f : Mathf.Lerp(1f, 0.6f, at / Mathf.Max(0.01f, squeezeLookAhead));
                Vector3 foot = new Vector3(bodyCentre.x, floorY, bodyCentre.z) + dir * at;

                for (int h = 0; h < 2; h++)
                {
                    var origin = new Vector3(foot.x, h == 0 ? low : high, foot.z);
                    float left = CastDistance(origin, -side, reach);
                    float right = CastDistance(origin, side, reach);
                    // Average side clearance minus the margin, over the half-width. Example: 0.4 m
                    // each side, margin 0.05, half-width 0.6 gives 0.58, clamped to at least
                    // squeezeMinWidth.
                    float fit = Mathf.Clamp(((left + right) * 0.5f - squeezeWallMargin) / Mathf.Max(0.01f, baseHalfWidth),
                        squeezeMinWidth, 1f);
                    width = Mathf.Min(width, Mathf.Lerp(1f, fit, weight));
                }

                var roofProbe = new Vector3(foot.x, floorY + 0.5f, foot.z);
                // The roof probe starts 0.5 m up, so 0.5 is added back before dividing by the body
                // height. 1.6 means no ceiling worth reacting to.
                float roof = Mathf.Clamp((0.5f + CastDistance(roofProbe, Vector3.up, baseHeight * 1.7f) - squeezeWallMargin) / baseHeight,
                    squeezeMinHeight, 1.6f);
                height = Mathf.Min(height, Mathf.Lerp(1.6f, roof, weight));
            }

            _rawWidth = width;
            _rawHeight = height;
        }

        float CastDistance(Vector3 origin, Vector3 dir, float max)
        {
            int hits = Physics.RaycastNonAlloc(origin, dir, _squeezeHits, max, _wallMask,
                QueryTriggerInteraction.Ignore);
            // With no qualifying hit the full max is returned, which reads as open space.
            float nearest = max;
            // Not our own body: skip anything under this enemy instance.
            var own = enemy != null && enemy.EnemyParent != null
                ? enemy.EnemyParent.transform : transform.root;
            for (int j = 0; j < hits; j++)
            {
                var hit = _squeezeHits[j];
                if (hit.collider == null || hit.transform.IsChildOf(own)) continue;
                // loose props that can be pushed aside are not walls
                var body = hit.collider.attachedRigidbody;
                // Non-kinematic bodies are loose props that can be pushed aside, so they never
                // squeeze the cube.
                if (body != null && !body.isKinematic) continue;
                if (hit.distance < nearest) nearest = hit.distance;
            }
            return nearest;
        }

        /// <summary>The body's authored width along a world direction.</summary>
        float BaseWidthAlong(Vector3 dir)
        {
            // Width of the oriented box projected onto a world direction: the sum of each axis'
            // size times its alignment.
            return Mathf.Abs(Vector3.Dot(hopRoot.right, dir)) * _baseSizeWorld.x
                 + Mathf.Abs(Vector3.Dot(hopRoot.up, dir)) * _baseSizeWorld.y
                 + Mathf.Abs(Vector3.Dot(hopRoot.forward, dir)) * _baseSizeWorld.z;
        }

        // ------------------------------------------------------------ Queries

        /// <summary>True when the world point lies inside the visual body, at least
        /// margin metres in from every face.</summary>
        public bool ContainsPoint(Vector3 worldPoint, float margin)
        {
            // Empty or unmeasured bounds contain nothing.
            if (!_ready || _localBoundsMax.x <= _localBoundsMin.x) return false;
            var local = hopRoot.InverseTransformPoint(worldPoint);
            var lossy = hopRoot.lossyScale;
            for (int i = 0; i < 3; i++)
            {
                // Converts the metre margin into local units per axis, since hopRoot may be scaled
                // unevenly.
                float m = margin / Mathf.Max(0.0001f, Mathf.Abs(lossy[i]));
                if (local[i] < _localBoundsMin[i] + m || local[i] > _localBoundsMax[i] - m) return false;
            }
            return true;
        }

        /// <summary>The visual body as a world-space box: centre and half-extent axes,
        /// with <paramref name="up"/> the axis closest to world up.</summary>
        public bool TryGetBodyBox(out Vector3 centre, out Vector3 right, out Vector3 up, out Vector3 forward)
        {
            centre = right = up = forward = Vector3.zero;
            if (!_ready || hopRoot == null || _localBoundsMax.x <= _localBoundsMin.x) return false;

            var half = (_localBoundsMax - _localBoundsMin) * 0.5f;
            centre = hopRoot.TransformPoint((_localBoundsMax + _localBoundsMin) * 0.5f);
            var axisX = hopRoot.TransformVector(new Vector3(half.x, 0f, 0f));
            var axisY = hopRoot.TransformVector(new Vector3(0f, half.y, 0f));
            var axisZ = hopRoot.TransformVector(new Vector3(0f, 0f, half.z));
            float upX = Mathf.Abs(Vector3.Dot(axisX.normalized, Vector3.up));
            float upY = Mathf.Abs(Vector3.Dot(axisY.normalized, Vector3.up));
            float upZ = Mathf.Abs(Vector3.Dot(axisZ.normalized, Vector3.up));
            // Whichever box axis is nearest world up becomes `up`; the other two keep their order
            // as right and forward.
            if (upX >= upY && upX >= upZ)      { up = axisX; right = axisY; forward = axisZ; }
            else if (upY >= upX && upY >= upZ) { up = axisY; right = axisX; forward = axisZ; }
            else                               { up = axisZ; right = axisX; forward = axisY; }
            // Flipped so `up` always points upward, even for a mesh authored upside down.
            if (Vector3.Dot(up, Vector3.up) < 0f) up = -up;
            return true;
        }

        /// <summary>A one-off wobble: squash the body and kick the wiggle chain in a random direction.</summary>
        public void Jiggle()
        {
            _landVel -= 1.2f;
            _shapeVel -= 1.5f;
            if (_wiggleVel != null)
            {
                var kick = UnityEngine.Random.insideUnitCircle.normalized * 60f;
                for (int i = 0; i < _wiggleVel.Length; i++)
                    _wiggleVel[i] += kick * ((i + 1f) / _wiggleVel.Length);
            }
        }

        // ------------------------------------------------------------ Lifecycle

        void ResetShape()
        {
            // Only restored once the authored transform was captured, so default zeros are never
            // written onto hopRoot.
            if (_ready && hopRoot != null)
            {
                hopRoot.localPosition = _baseLocalPosition;
                hopRoot.localScale = _baseLocalScale;
                hopRoot.localRotation = _baseLocalRotation;
            }
            _hopPhase = 0f;
            _lastHopPhase = 0f;
            _hopIntensity = 0f;
            // Colliders go back to the core size, not the authored size.
            _colliderScale = CoreMaxScale;
            SetColliderScale(_colliderScale);
            _land = _landVel = 0f;
            _shape = 1f;
            _shapeVel = 0f;
            _prevVelocity = _accel = Vector3.zero;
            if (_chain != null)
            {
                for (int i = 0; i < _chain.Length; i++)
                {
                    _wiggle[i] = _wiggleVel[i] = Vector2.zero;
                    if (_chain[i] != null)
                    {
                        _chain[i].localRotation = _chainRest[i];
                        _chain[i].localScale = _chainRestScale[i];
                    }
                }
            }
            // 1 and 1.6 are the open-space values MeasureGap produces when nothing is near.
            _rawWidth = _smoothWidth = _targetWidth = _width = 1f;
            _rawHeight = _smoothHeight = _targetHeight = _heightCap = 1.6f;
            _widthVel = _heightCapVel = 0f;
            _clearTimer = 0f;
            SqueezeAmount = 0f;
        }

        public void OnSpawn()
        {
            ResetShape();
            if (hopRoot != null && hopRoot.parent != null)
            {
                var fwd = hopRoot.parent.forward;
                fwd.y = 0f;
                // Seeds facing and travel from the spawn heading so the cube doesn't swing round
                // on its first frames.
                if (fwd.sqrMagnitude > 0.01f) _facing = _travelDir = fwd.normalized;
            }
        }

        public void OnDeath()
        {
        }
    }
}
