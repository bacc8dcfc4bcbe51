using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace JellyMod
{
    // Bakes the jelly's skinned mesh every frame and deforms it against what is
    // around it: the hull is dented where it presses on something, bulges out
    // of its free sides and top, drapes up over steps and sags over ledges.
    [DefaultExecutionOrder(1000)]
    public class JellyMeld : MonoBehaviour
    {
        [Tooltip("Directions probed around the body.")]
        public int sectors = 16;

        [Tooltip("Heights probed (bottom to top).")]
        public int levels = 3;

        [Tooltip("Gap kept between the jelly and a surface (metres).")]
        public float skin = 0.03f;

        [Tooltip("How soft the flattening is: vertices pushed past a surface end up at most this far over it (metres).")]
        public float softness = 0.03f;

        [Tooltip("Contact spring stiffness. Higher = snaps to surfaces faster.")]
        public float contactSpring = 160f;

        [Tooltip("Contact spring damping. Lower = more jiggle when it touches something.")]
        public float contactDamping = 9f;

        [Tooltip("How much of the squashed-in volume bulges out of the free sides.")]
        public float sideBulge = 0.35f;

        [Tooltip("How much of the squashed-in volume bulges out of the top.")]
        public float topBulge = 0.45f;

        [Tooltip("Furthest the visible body slides away from something it's pressing on (metres).")]
        public float maxShift = 0.30f;

        [Tooltip("How strongly contact pushes the visible body away.")]
        public float shiftGain = 3.0f;

        [Tooltip("How deep each vertex is pressed in by what it touches (1 = flush with the surface).")]
        public float dentStrength = 1f;

        [Tooltip("Deepest a dent can go, as a fraction of the distance from the middle to the surface.")]
        public float maxDentFraction = 0.35f;

        [Tooltip("Highest the bottom drapes up over steps and clutter (metres).")]
        public float maxDrape = 0.55f;

        [Tooltip("Deepest the bottom sags over a ledge (metres).")]
        public float maxSag = 0.25f;

        private SkinnedMeshRenderer _smr;
        private Rigidbody _ownBody;
        private Transform _meldObject;
        private MeshRenderer _meldRenderer;
        private Mesh _mesh;
        private readonly List<Vector3> _verts = new List<Vector3>();
        private Vector3[] _world;
        private float[] _allowed;
        private float[] _allowedVel;
        private float[] _sectorRadius;
        private const int Grid = 3;
        private readonly float[] _lift = new float[Grid * Grid];
        private readonly float[] _liftVel = new float[Grid * Grid];
        private float _top = float.PositiveInfinity;
        private float _topVel;
        private int _mask;
        private bool _ok;
        // Reduced jellies update every third frame, every sixth while crowded.
        private const int ReducedEvery = 3;
        private const int CrowdedEvery = 6;
        private static int _liveCount;
        private static readonly List<JellyMeld> All = new List<JellyMeld>();
        private const int HiddenGraceFrames = 10;
        private MeldMode _mode;
        private float _camDist;
        private int _rank;
        private int _hiddenFrames;
        private bool _wasDrawing;

        private readonly RaycastHit[] _hits = new RaycastHit[12];

        // Per-vertex dents: an outward and an inward ray per vertex, up to
        // four hits each, cast as batches (see LateUpdateCore).
        private const int VertexHits = 4;
        private NativeArray<RaycastCommand> _cmdOut, _cmdIn;
        private NativeArray<RaycastHit> _hitOut, _hitIn;
        private Vector3[] _vOffset;
        private float[] _vDent;
        private float[] _vDentVel;
        private float[] _vSmooth, _vTmp;
        private float[] _vTarget;
        private JellyController _controller;
        private Material _hazeMat;

        private float _wobbleMult = 1f;
        private float _lastStepTime = -1f;
        private float _lastHaze = -1f;
        private float _dentFade = 1f;
        private bool _useScale = true;
        private bool _logOnce = true;

        private int[][] _neighbours;
        private int _badFrames;
        private bool _triedOtherMode;

        // Contact dents: each direction carries how far it can swell before the
        // surface (or some clutter) gets there, sprung so the skin glides over
        // sharp edges instead of snapping. A vertex is then only pushed inside
        // the volume that was actually displaced, so nothing can poke through.
        private float[] _dirAllowed;
        private float[] _dirVel;
        private float[] _dirExt;

        // The whole visible body shifts away from what it's being pressed by,
        // sprung like the contact dents, so the squash reads as resting on /
        // leaning on the surface rather than sitting in mid-air.
        private float _shiftX, _shiftZ, _shiftVelX, _shiftVelZ;

        private readonly float[] _groundScratch = new float[Grid * Grid];

        // More live jellies than the crowd limit: fewer get the full rate and
        // reduced ones update less often.
        private static bool Crowded
            => _liveCount > (Plugin.CrowdCubes != null ? Mathf.Max(1, Plugin.CrowdCubes.Value) : 4);

        // Only used to rank jellies by distance, so close is all that matters.
        Vector3 BodyPosition
            => _ownBody != null ? _ownBody.position : _smr.transform.position;

        static int _rankFrame = -1;

        // Per collider: whether it belongs to the level rather than a player or an enemy.
        private static readonly Dictionary<int, bool> SolidCache = new Dictionary<int, bool>();

        // Counts the live jellies and ranks each by distance to the camera
        // among the ones that are drawn.
        static void RankAll()
        {
            _rankFrame = Time.frameCount;
            _liveCount = 0;
            foreach (var j in All)
                if (j != null && j._ok)
                    _liveCount++;
            var cam = Camera.main;
            // Falls back to the local player, then the world origin.
            Vector3 origin = cam != null ? cam.transform.position
                : (PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero);
            // Ranked by distance to the camera (or the local player); ties are
            // broken by instance id so the ranks stay stable.
            foreach (var j in All)
                if (j != null && j._smr != null)
                    j._camDist = Vector3.Distance(origin, j.BodyPosition);
            foreach (var j in All)
            {
                if (j == null) continue;
                int rank = 0;
                foreach (var o in All)
                {
                    // o._mode is the mode picked last frame for jellies not yet updated this
                    // frame. Plain jellies and those whose meld is off don't take up a full-rate slot.
                    if (o == null || o == j || !o._ok || o._mode == MeldMode.Plain) continue;
                    if (o._camDist < j._camDist || (o._camDist == j._camDist && o.GetInstanceID() < j.GetInstanceID()))
                        rank++;
                }
                j._rank = rank;
            }
        }

        internal static void CountModes(out int full, out int reduced, out int plain)
        {
            full = reduced = plain = 0;
            foreach (var j in All)
            {
                if (j == null || !j._ok) continue;
                if (j._mode == MeldMode.Full) full++;
                else if (j._mode == MeldMode.Reduced) reduced++;
                else plain++;
            }
        }

        internal enum MeldMode { Full, Reduced, Plain }

        MeldMode PickMode()
        {
            float maxDist = Plugin.MeldMaxDistance != null ? Mathf.Max(1f, Plugin.MeldMaxDistance.Value) : 30f;
            float fullDist = Plugin.MeldFullDistance != null ? Mathf.Max(0f, Plugin.MeldFullDistance.Value) : 12f;
            int maxRank = Plugin.MeldFullCubes != null ? Mathf.Max(0, Plugin.MeldFullCubes.Value) : 3;
            // Crowded allows at most one full jelly.
            if (Crowded) maxRank = Mathf.Min(maxRank, 1);
            // An absorbed local player always sees the full meld, whatever the distance or
            // visibility. The hidden counter is not advanced on this path.
            if (_controller != null && PlayerAvatar.instance != null && _controller.IsAbsorbed(PlayerAvatar.instance))
                return MeldMode.Full;
            // The draw style is chosen from last frame's renderer state (the
            // meld mesh when it was drawing, the skinned mesh otherwise), so
            // neither mesh can feed back into the other's decision.
            bool drawing = _wasDrawing ? _meldRenderer.isVisible : _smr.isVisible;
            _hiddenFrames = drawing ? 0 : _hiddenFrames + 1;
            if (_camDist > maxDist) return MeldMode.Plain;
            // Out of sight for more than 10 frames before dropping to plain, so a brief occlusion
            // doesn't flip the mesh back and forth.
            if (_wasDrawing && _hiddenFrames > HiddenGraceFrames) return MeldMode.Plain;
            if (!_wasDrawing && !drawing) return MeldMode.Plain;
            // Ranks start at 0, so maxRank 3 makes ranks 0, 1 and 2 full.
            return _camDist <= fullDist && _rank < maxRank ? MeldMode.Full : MeldMode.Reduced;
        }

        void OnEnable()
        {
            if (_meldRenderer != null && _ok) _meldRenderer.enabled = true;
            if (!All.Contains(this)) All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
            // Hand drawing back to the skinned mesh.
            if (_meldRenderer != null) _meldRenderer.enabled = false;
            if (_smr != null) _smr.forceRenderingOff = false;
        }

        void OnDestroy()
        {
            if (_meldObject != null) Destroy(_meldObject.gameObject);
            if (_mesh != null) Destroy(_mesh);
            if (_hazeMat != null) Destroy(_hazeMat);
            // Persistent native arrays are never freed automatically.
            FreeVertexBuffers();
        }

        internal bool Init(SkinnedMeshRenderer smr, Rigidbody ownBody, Transform parentForHelper, JellyController controller = null)
        {
            _controller = controller;
            _smr = smr;
            _ownBody = ownBody;
            if (_smr == null || _smr.sharedMesh == null) return false;
            // Baking and the neighbour build read vertices on the CPU, which needs a readable
            // mesh.
            if (!_smr.sharedMesh.isReadable)
            {
                Plugin.Log?.LogWarning("Jelly meld is off: the Jelly mesh isn't readable " +
                    "(tick Read/Write on Jelly_Animated.fbx and re-export the bundle).");
                return false;
            }

            _mask = 0;
            foreach (var name in new[] { "Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "StaticGrabObject" })
            {
                int l = LayerMask.NameToLayer(name);
                if (l >= 0) _mask |= 1 << l;
            }
            // Layer names missing from the project are skipped. With none found, the default
            // layers are used.
            if (_mask == 0) _mask = Physics.DefaultRaycastLayers;

            // Separate render object holding the baked mesh.
            var obj = new GameObject("Jelly Meld");
            obj.layer = _smr.gameObject.layer;
            _meldObject = obj.transform;
            // It follows the skinned transform; the scale is set again each frame.
            _meldObject.SetParent(_smr.transform, false);
            _meldObject.localPosition = Vector3.zero;
            _meldObject.localRotation = Quaternion.identity;
            _meldObject.localScale = Vector3.one;
            obj.AddComponent<MeshFilter>();
            _meldRenderer = obj.AddComponent<MeshRenderer>();
            // The haze material has no submesh of its own, so the last submesh is drawn again with
            // it. The skinned mesh gets the same list so the plain fallback looks alike.
            _meldRenderer.sharedMaterials = WithHaze(_smr.sharedMaterials);
            _smr.sharedMaterials = _meldRenderer.sharedMaterials;
            _meldRenderer.shadowCastingMode = _smr.shadowCastingMode;
            _meldRenderer.receiveShadows = _smr.receiveShadows;
            _meldRenderer.lightProbeUsage = _smr.lightProbeUsage;
            _meldRenderer.reflectionProbeUsage = _smr.reflectionProbeUsage;

            _mesh = new Mesh { name = "Jelly Meld Mesh" };
            _mesh.MarkDynamic();
            _meldObject.GetComponent<MeshFilter>().sharedMesh = _mesh;

            // At least 4 sectors and 1 level. _sectorRadius's length is the sector count used
            // everywhere below.
            int count = Mathf.Max(4, sectors) * Mathf.Max(1, levels);
            _allowed = new float[count];
            _allowedVel = new float[count];
            _sectorRadius = new float[Mathf.Max(4, sectors)];
            for (int i = 0; i < count; i++) _allowed[i] = 10f;
            BuildNeighbours(_smr.sharedMesh);

            _ok = true;
            _smr.forceRenderingOff = true;
            Plugin.Log?.LogDebug($"Jelly meld on ({_smr.sharedMesh.vertexCount} vertices).");
            return true;
        }

        Material[] WithHaze(Material[] mats)
        {
            if (mats == null || mats.Length == 0 || mats[0] == null) return mats;
            _hazeMat = new Material(mats[0]) { name = "Jelly Haze (runtime)" };
            _hazeMat.mainTexture = null;
            // One queue later than the body so it draws over it, e.g. 2000 then 2001.
            _hazeMat.renderQueue = mats[0].renderQueue + 1;
            UpdateHaze();
            var list = new List<Material>(mats) { _hazeMat };
            return list.ToArray();
        }

        void UpdateHaze()
        {
            if (_hazeMat == null) return;
            float h = Plugin.LookHaze != null ? Mathf.Clamp01(Plugin.LookHaze.Value) : 0.2f;
            // _lastHaze starts at −1, so the first call always writes the colour.
            if (Mathf.Approximately(h, _lastHaze)) return;
            _lastHaze = h;
            var c = _controller != null ? _controller.hazeColor : new Color(0.43f, 0.70f, 0.40f);
            _hazeMat.color = new Color(c.r, c.g, c.b, h);
        }

        // Raycast inputs and results for the per-vertex pass, plus the
        // per-vertex dent state; rebuilt when the vertex count changes.
        void EnsureVertexBuffers(int count)
        {
            if (_vOffset != null && _vOffset.Length == count && _cmdOut.IsCreated) return;
            FreeVertexBuffers();
            _vOffset = new Vector3[count];
            _vDent = new float[count]; _vDentVel = new float[count]; _vSmooth = new float[count]; _vTmp = new float[count]; _vTarget = new float[count];
            _cmdOut = new NativeArray<RaycastCommand>(count, Allocator.Persistent);
            _cmdIn = new NativeArray<RaycastCommand>(count, Allocator.Persistent);
            _hitOut = new NativeArray<RaycastHit>(count * VertexHits, Allocator.Persistent);
            _hitIn = new NativeArray<RaycastHit>(count * VertexHits, Allocator.Persistent);
        }

        void FreeVertexBuffers()
        {
            if (_cmdOut.IsCreated) _cmdOut.Dispose();
            if (_cmdIn.IsCreated) _cmdIn.Dispose();
            if (_hitOut.IsCreated) _hitOut.Dispose();
            if (_hitIn.IsCreated) _hitIn.Dispose();
        }

        // The nearest solid hit among one ray's results.
        bool FirstSolid(NativeArray<RaycastHit> hits, int i, bool ignoreUpFacing, out float distance)
        {
            distance = float.MaxValue;
            bool got = false;
            for (int h = 0; h < VertexHits; h++)
            {
                var hit = hits[i * VertexHits + h];
                var col = hit.collider;
                // Results for one command are packed from the start, so the first empty slot ends
                // the list.
                if (col == null) break;
                // Hits at zero distance are skipped, so a surface at the ray's own start never
                // counts. Hits farther than the best so far can't win.
                if (hit.distance >= distance || hit.distance <= 0f) continue;
                // Normals steeper than y 0.6 (within about 53° of straight up) are floors, and
                // they must not dent the hull.
                if (ignoreUpFacing && hit.normal.y > 0.6f) continue;
                var rb = col.attachedRigidbody;
                // The jelly's own body, dynamic bodies and held bodies never dent it; only static
                // or kinematic colliders do.
                if (rb != null && (rb == _ownBody || !rb.isKinematic || JellyController.HeldBodies.Contains(rb))) continue;
                if (!IsSolidWorld(col)) continue;
                distance = hit.distance;
                got = true;
            }
            return got;
        }

        // Each vertex's immediate neighbours along the mesh (vertices at the
        // same position are welded first), as indices into the vertex arrays.
        // Used to smooth the dents so neighbouring dents join into one surface.
        void BuildNeighbours(Mesh mesh)
        {
            var verts = mesh.vertices;
            var tris = mesh.triangles;
            // Weld cell of 0.1% of the bounds' diagonal, so a 2 m mesh welds within about 2 mm.
            // The first vertex in a cell stands for it.
            float cell = Mathf.Max(1e-6f, mesh.bounds.size.magnitude * 0.001f);
            var cellOf = new Dictionary<Vector3Int, int>();
            var canon = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var c = new Vector3Int(
                    Mathf.RoundToInt(verts[i].x / cell),
                    Mathf.RoundToInt(verts[i].y / cell),
                    Mathf.RoundToInt(verts[i].z / cell));
                if (!cellOf.TryGetValue(c, out int rep)) { rep = i; cellOf[c] = i; }
                canon[i] = rep;
            }

            var adj = new Dictionary<int, HashSet<int>>();
            // A trailing partial triangle is ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = canon[tris[t + e]], b = canon[tris[t + (e + 1) % 3]];
                    // Edges collapsed by welding are skipped.
                    if (a == b) continue;
                    if (!adj.TryGetValue(a, out var set)) adj[a] = set = new HashSet<int>();
                    if (!adj.TryGetValue(b, out var set2)) adj[b] = set2 = new HashSet<int>();
                    set.Add(b); set2.Add(a);
                }
            }

            _neighbours = new int[verts.Length][];
            for (int i = 0; i < verts.Length; i++)
                _neighbours[i] = adj.TryGetValue(canon[i], out var set) ? new List<int>(set).ToArray() : new int[0];
        }

        // The baked mesh has to land on the skinned mesh's bounds. If it
        // doesn't, the plain mesh is shown; after a few bad frames the other
        // bake mode is tried once, and if that fails too the meld turns off.
        bool SanityCheck(Vector3 min, Vector3 max)
        {
            var b = _smr.bounds;
            Vector3 meldCenter = (min + max) * 0.5f;
            float size = Mathf.Max(0.5f, b.size.magnitude);
            // Off when the centre is over half the size away, or the extent is over 3× or under
            // 0.1× the size. For example, a diagonal of 1.2 needs the centre within 0.6 and an
            // extent between 0.12 and 3.6.
            bool offBody = (meldCenter - b.center).magnitude > size * 0.5f
                || (max - min).magnitude > size * 3f
                || (max - min).magnitude < size * 0.1f;
            if (!offBody)
            {
                if (_badFrames > 0 || _logOnce)
                {
                    _logOnce = false;
                    Plugin.Log?.LogDebug($"Jelly meld: mesh lined up (useScale {_useScale}).");
                }
                _badFrames = 0;
                return true;
            }
            _badFrames++;
            // The plain mesh is shown while the bake is off.
            _meldRenderer.enabled = false;
            _smr.forceRenderingOff = false;
            // Two bad frames are shown plain before acting on the third.
            if (_badFrames < 3) return false; // give it a moment

            if (!_triedOtherMode)
            {
                _triedOtherMode = true;
                _useScale = !_useScale;
                // The other mode gets its own three frames.
                _badFrames = 0;
                Plugin.Log?.LogWarning($"Jelly meld: baked mesh at {meldCenter} but Jelly is at {b.center}; " +
                    $"trying useScale {_useScale}.");
                return false;
            }
            Plugin.Log?.LogWarning($"Jelly meld turned off: baked mesh at {meldCenter} (size {(max - min).magnitude:0.00}) " +
                $"but Jelly is at {b.center} (size {size:0.00}). Showing the normal mesh.");
            // Stops LateUpdateCore for good; the skinned mesh stays visible.
            _ok = false;
            return false;
        }

        // Runs after the animator has posed the frame; timed under the meld
        // slot of JellyPerf.
        void LateUpdate()
        {
            long t0 = JellyPerf.Start();
            LateUpdateCore();
            JellyPerf.Add(JellyPerf.Slot.Meld, t0);
        }

        void LateUpdateCore()
        {
            if (!_ok || _smr == null) return;

            // Decide how to draw it: plain while the meld is switched off, the
            // jelly is inactive, far away or out of sight; otherwise full for
            // the closest few and reduced for the rest. The ranking is shared
            // by all jellies and rebuilt once per frame.
            if ((Plugin.MeldEnabled == null || Plugin.MeldEnabled.Value) && _smr.gameObject.activeInHierarchy)
            {
                // The first jelly to update in a frame ranks everyone, and the others reuse that
                // ranking.
                if (Time.frameCount != _rankFrame) RankAll();
                _mode = PickMode();
            }
            else _mode = MeldMode.Plain;

            bool draw = _mode != MeldMode.Plain;
            bool edge = draw && !_wasDrawing;
            if (edge) _hiddenFrames = 0;
            _wasDrawing = draw;
            // The skinned mesh is hidden while the meld is drawn.
            _smr.forceRenderingOff = draw;
            _meldRenderer.enabled = draw;
            if (!draw) return;

            // Reduced jellies only update every few frames, staggered by
            // instance id so they don't all land on the same frame.
            int crowdEvery = Crowded ? CrowdedEvery : ReducedEvery;
            // Instance ids can be negative; & 255 keeps the stagger term in 0..255 so the modulo
            // stays non-negative. The first drawn frame always updates.
            if (_mode == MeldMode.Reduced && !edge && (Time.frameCount + (GetInstanceID() & 255)) % crowdEvery != 0) return;

            UpdateHaze();
            _wobbleMult = Plugin.MeldWobble != null ? Mathf.Max(0f, Plugin.MeldWobble.Value) : 1f;

            float now = Time.time;
            // dt is the time since this jelly last stepped, not since the last frame, because
            // reduced jellies skip frames. For example, every third frame at 60 fps gives 0.05 s,
            // the clamp's top.
            float dt = Mathf.Clamp(_lastStepTime < 0f || edge ? Time.deltaTime : now - _lastStepTime, 1e-4f, 0.05f);
            _lastStepTime = now;

            var src = _smr.transform;
            // Without scale the bake leaves scale out. The matrix then drops scale too, and the
            // meld object's inverse scale cancels the parent's.
            _smr.BakeMesh(_mesh, _useScale);
            _mesh.GetVertices(_verts);
            int n = _verts.Count;
            if (n == 0) return;
            if (_world == null || _world.Length != n) _world = new Vector3[n];

            Matrix4x4 l2w = _useScale ? src.localToWorldMatrix : Matrix4x4.TRS(src.position, src.rotation, Vector3.one);
            Matrix4x4 w2l = l2w.inverse;
            _meldObject.localScale = _useScale
                ? Vector3.one
                : new Vector3(1f / Mathf.Max(1e-4f, src.lossyScale.x), 1f / Mathf.Max(1e-4f, src.lossyScale.y), 1f / Mathf.Max(1e-4f, src.lossyScale.z));

            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < n; i++)
            {
                var p = l2w.MultiplyPoint3x4(_verts[i]);
                _world[i] = p;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            if (!SanityCheck(min, max)) return;

            Vector3 center = (min + max) * 0.5f;
            float floorY = min.y;
            float height = Mathf.Max(0.2f, max.y - min.y);
            Vector3 fwd = Vector3.ProjectOnPlane(_smr.transform.parent != null ? _smr.transform.parent.forward : _smr.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            // Contact dents. Each direction (a fixed angular grid, sprung with
            // the surroundings) keeps how far it can bulge before the first
            // meldable surface or clutter. A vertex is then only pushed inside
            // the volume that was freed up, so nothing pokes through.
            int S = _sectorRadius.Length;
            // Rebuilt when the sector count changes. 10 starts every direction as wide open.
            if (_dirAllowed == null || _dirAllowed.Length != S * Rows)
            {
                _dirAllowed = new float[S * Rows];
                _dirVel = new float[S * Rows];
                _dirExt = new float[S * Rows];
                for (int i = 0; i < _dirAllowed.Length; i++) _dirAllowed[i] = 10f;
            }
            // Probes start centred, 45% of the way up the body.
            var probeOrigin = new Vector3(center.x, floorY + height * 0.45f, center.z);
            for (int i = 0; i < _dirExt.Length; i++) _dirExt[i] = 0f;
            for (int s = 0; s < S; s++) _sectorRadius[s] = 0.1f;
            for (int i = 0; i < n; i++)
            {
                var rel = _world[i] - probeOrigin;
                float rf = Vector3.Dot(rel, right), rr = Vector3.Dot(rel, fwd), rh = Mathf.Sqrt(rf * rf + rr * rr);
                int s = SectorIndex(rf, rr, S);
                if (rh > _sectorRadius[s]) _sectorRadius[s] = rh;
                // Cells are rows by elevation from the probe origin; for example, 50° gives row
                // 2.67, rounded to 3.
                int row = Mathf.Clamp(Mathf.RoundToInt(RowOf(Mathf.Atan2(rel.y, rh) * Mathf.Rad2Deg)), 0, Rows - 1);
                int k = row * S + s;
                float er = rel.magnitude;
                // Each cell keeps its farthest vertex as the body's extent in that direction.
                if (er > _dirExt[k]) _dirExt[k] = er;
            }
            // Directions with no vertex near them inherit the body's typical
            // size, so a half-cut jelly doesn't end up with paper-thin panels
            // over the missing part (it's still pushed in only where it can be).
            float mean = 0f; int meanN = 0;
            foreach (var e in _dirExt) if (e > 0f) { mean += e; meanN++; }
            mean = meanN > 0 ? mean / meanN : 1f;
            for (int i = 0; i < _dirExt.Length; i++) if (_dirExt[i] <= 0f) _dirExt[i] = mean;

            // Wobble divides the damping. Wobble 2 halves it for more jiggle, and the 0.25 floor
            // caps it at 4× when wobble is 0.
            float K = contactSpring, C = contactDamping / Mathf.Max(0.25f, _wobbleMult);
            var push = Vector3.zero;

            for (int row = 0; row < Rows; row++)
            {
                float el = RowElevations[row] * Mathf.Deg2Rad;
                bool pole = row == Rows - 1;
                float poleRoom = 0f;
                for (int s = 0; s < S; s++)
                {
                    int idx = row * S + s;
                    float ext = _dirExt[idx];
                    float ext2;
                    // Sector 0 of the top row must run before the rest, because they copy what it
                    // found.
                    if (pole && s > 0)
                    {
                        // The top row is one cap: every sector shares the room
                        // found straight up by the first one.
                        ext2 = poleRoom;
                    }
                    else
                    {
                        float az = (s + 0.5f) / S * Mathf.PI * 2f;
                        var hd = right * Mathf.Sin(az) + fwd * Mathf.Cos(az);
                        var dir = pole ? Vector3.up : (hd * Mathf.Cos(el) + Vector3.up * Mathf.Sin(el)).normalized;

                        // The room a surface in that direction leaves for the swell,
                        // probed a little past the hull; clear means the cap plus 0.3 m.
                        float cap = ext + 0.12f;
                        ext2 = cap + 0.3f;
                        // More than about 6° below horizontal. Floor faces are ignored on these
                        // rays and the inward retry is skipped.
                        bool down = dir.y < -0.1f;
                        if (ProbeDir(probeOrigin, dir, cap, ignoreUpFacing: down, out float dh))
                            ext2 = Mathf.Max(0.15f, dh - skin);
                        // If nothing was hit outward, a ray cast back in from past
                        // the swell catches surfaces the outward ray started inside of.
                        else if (!down && ProbeDir(probeOrigin + dir * cap, -dir, cap, false, out float dh2))
                            ext2 = Mathf.Max(0.15f, cap - dh2 - skin);

                        if (pole) poleRoom = ext2;

                        // Where a surface leaves less room than the body needs, the body is pushed
                        // the opposite way horizontally, less for higher rows.
                        float target = ext - ext2;
                        if (!pole && target > 0f && row < Rows - 1)
                            push -= hd * (target * Mathf.Cos(el));
                    }

                    Spring(ref _dirAllowed[idx], ref _dirVel[idx], ext2, K, C, dt);
                }
            }

            // The body shifts away from what it's pressing on, capped at maxShift.
            push *= shiftGain / Mathf.Max(1, S);
            push.y = 0f; // vertical travel is carried by the footprint grid's whole-body lift
            if (push.magnitude > maxShift) push = push.normalized * maxShift;
            float shiftK = K * 0.5f;
            Spring(ref _shiftX, ref _shiftVelX, push.x, shiftK, C, dt);
            Spring(ref _shiftZ, ref _shiftVelZ, push.z, shiftK, C, dt);

            // Ground heights on a 3x3 footprint grid around the body, sized from
            // its widest sector: the bottom drapes up over steps and sags over
            // ledges.
            var shift = new Vector3(_shiftX, 0f, _shiftZ);
            // Cells sit 0.75 × the widest sector radius apart, at most 1.5 m.
            float fp = 0.75f * Mathf.Min(MaxOf(_sectorRadius), 2f);
            float nativeGround = float.NaN;
            var ground = _groundScratch;
            for (int gi = 0; gi < Grid; gi++)
            {
                for (int gj = 0; gj < Grid; gj++)
                {
                    float ox = (gj - 1) * fp, oz = (gi - 1) * fp;
                    var o = center + right * ox + fwd * oz;
                    // Rays start above any step it may drape onto. For example, the defaults give
                    // min(0.65, 0.6 × height).
                    o.y = floorY + Mathf.Min(maxDrape + 0.1f, height * 0.6f);
                    float fy = float.NaN;
                    // Reaches maxSag + 0.4 below the bottom; NaN marks no ground.
                    if (Probe(o, Vector3.down, o.y - floorY + maxSag + 0.4f, out float hh)) fy = o.y - hh;
                    ground[gi * Grid + gj] = fy;
                    if (gj == 1 && gi == 1) nativeGround = fy;
                }
            }
            // Sagging needs the centre cell to find ground within 0.2 of the bottom. An airborne
            // jelly or one without a floor below never droops.
            bool groundOk = !float.IsNaN(nativeGround) && Mathf.Abs(floorY - nativeGround) < 0.2f;
            for (int gi = 0; gi < Grid; gi++)
            {
                for (int gj = 0; gj < Grid; gj++)
                {
                    int gIdx = gi * Grid + gj;
                    float target = 0f;
                    float fy = ground[gIdx];
                    if (!float.IsNaN(fy))
                    {
                        // Up on stairs and step height, a little down over a ledge.
                        float rise = Mathf.Clamp(fy - floorY, 0f, maxDrape);
                        float fall = groundOk ? Mathf.Clamp(fy - nativeGround, -maxSag, 0f) : 0f;
                        // A rise over 2 cm drapes up fully; otherwise 60% of the drop is sagged.
                        target = rise > 0.02f ? rise : fall * 0.6f;
                    }
                    else if (groundOk)
                    {
                        // Hanging over a void: settle instead of bobbing around.
                        target = -maxSag * 0.6f;
                    }
                    Spring(ref _lift[gIdx], ref _liftVel[gIdx], target, K * 0.6f, C, dt);
                }
            }

            // How boxed in it is: the average share of each direction's swell
            // that a surface takes away.
            float pressed = 0f;
            for (int i = 0; i < _dirAllowed.Length; i++)
                pressed += Mathf.Clamp01((_dirExt[i] - _dirAllowed[i]) / Mathf.Max(0.1f, _dirExt[i]));
            pressed /= _dirAllowed.Length;

            // Per-vertex dents: each vertex casts a ray out from the probe
            // origin and one back in from just past it, as two batched jobs.
            EnsureVertexBuffers(n);
            var q = new QueryParameters(_mask, false, QueryTriggerInteraction.Ignore, false);
            for (int i = 0; i < n; i++)
            {
                var world = _world[i];
                float crownT = Mathf.Clamp01((world.y - floorY) / height);
                // The shift is applied 0.75× at the bottom up to 1.25× at the top, so the body
                // leans away rather than sliding flat.
                var offset = world + shift * (0.75f + 0.5f * crownT) - probeOrigin;
                _vOffset[i] = offset;
                float offsetDist = Mathf.Max(0.001f, offset.magnitude);
                var outDir = offset / offsetDist;
                float probeLen = offsetDist + 0.06f;
                _cmdOut[i] = new RaycastCommand(probeOrigin, outDir, q, probeLen);
                // The inward ray starts 6 cm past the vertex and comes back the same length. It
                // catches surfaces the probe origin sits inside, which an outward ray from inside
                // a collider does not report.
                _cmdIn[i] = new RaycastCommand(probeOrigin + outDir * probeLen, -outDir, q, probeLen);
            }
            // Each command reports up to VertexHits results, written at i*VertexHits onward.
            // Unused slots have a null collider, which is why FirstSolid stops at the first null.
            var jobOut = RaycastCommand.ScheduleBatch(_cmdOut, _hitOut, 32, VertexHits);
            var jobIn = RaycastCommand.ScheduleBatch(_cmdIn, _hitIn, 32, VertexHits, jobOut);
            // Both batches must be finished before any hit is read below. The inward batch was
            // scheduled to depend on the outward one, so completing it completes both.
            jobIn.Complete();

            int dentedCount = 0;
            for (int i = 0; i < n; i++)
            {
                var offset = _vOffset[i];
                float offsetDist = Mathf.Max(0.001f, offset.magnitude);
                // More than about 17.5° below horizontal. These vertices skip the inward ray.
                bool below = offset.y < -0.3f * offsetDist;
                float probeLen = offsetDist + 0.06f;
                float target = 0f;
                if (FirstSolid(_hitOut, i, true, out float d))
                    target = Mathf.Max(0f, offsetDist - (d - skin));
                else if (!below && FirstSolid(_hitIn, i, true, out float u))
                    target = Mathf.Max(0f, offsetDist - (probeLen - u - skin));
                // For example, a vertex 0.5 out can dent at most 0.175 with the default 0.35.
                target = Mathf.Min(target, offsetDist * maxDentFraction);
                _vTarget[i] = target;
                if (target > 0.02f) dentedCount++;
            }

            // Dents fade out while the jelly is oozing, or when most of its
            // vertices touch something; up to 25% contacted keeps them in full.
            float boxed = (float)dentedCount / n;
            float allow = _controller != null && _controller.Oozing
                ? 0f : Mathf.Clamp01(1f - (boxed - 0.25f) / 0.2f);
            // Moves at 4 per second, so a full fade takes 0.25 s.
            _dentFade = Mathf.MoveTowards(_dentFade, allow, dt * 4f);
            // Critical damping for the dent springs: k 160 gives c ≈ 25.3.
            float dk = contactSpring, dc = 2f * Mathf.Sqrt(dk);
            for (int i = 0; i < n; i++)
            {
                float want = _vTarget[i] * _dentFade;
                // Dents press in at full stiffness and let go at 35% with their own critical
                // damping. They release more slowly than they form, without overshoot.
                float stiffness = want > _vDent[i] ? dk : dk * 0.35f;
                Spring(ref _vDent[i], ref _vDentVel[i], want, stiffness, want > _vDent[i] ? dc : 2f * Mathf.Sqrt(stiffness), dt);
                // A dent never pushes a vertex outward.
                if (_vDent[i] < 0f) { _vDent[i] = 0f; _vDentVel[i] = 0f; }
            }

            // The dents act as one skin: two passes raise each dent toward the
            // average of its mesh neighbours, the second one reading the
            // results of the first. The sprung dents are restored afterwards.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    var nb = _neighbours != null && i < _neighbours.Length ? _neighbours[i] : null;
                    if (nb == null || nb.Length == 0) { _vSmooth[i] = _vDent[i]; continue; }
                    float sum = 0f;
                    // The neighbour table comes from the shared mesh, so indices at or past the
                    // baked count are read as no dent.
                    foreach (int j in nb) sum += j < n ? Mathf.Max(0f, _vDent[j]) : 0f;
                    _vSmooth[i] = Mathf.Max(Mathf.Max(0f, _vDent[i]), Mathf.Lerp(Mathf.Max(0f, _vDent[i]), sum / nb.Length, 0.5f));
                }
                if (pass == 0)
                {
                    // Pass 0's result feeds pass 1 through _vDent; the sprung values are saved in
                    // _vTmp.
                    System.Array.Copy(_vDent, _vTmp, n);
                    System.Array.Copy(_vSmooth, _vDent, n);
                }
                else
                {
                    // Restores the sprung dents so the smoothing never accumulates across frames.
                    System.Array.Copy(_vTmp, _vDent, n);
                }
            }

            for (int i = 0; i < n; i++)
            {
                float crownT = Mathf.Clamp01((_world[i].y - floorY) / height);
                var offset = _vOffset[i];
                float x = Vector3.Dot(offset, right), z = Vector3.Dot(offset, fwd);
                float hd = Mathf.Sqrt(x * x + z * z);
                float d = offset.magnitude;
                float el = Mathf.Atan2(offset.y, hd) * Mathf.Rad2Deg;
                // −65° or lower gives 0, −30° and up gives 1.
                float under = Mathf.Clamp01((el + 65f) / 35f);  // 0 underneath .. 1 from the sides up
                // Room the direction allows beyond this vertex, relative to its distance, 0..1.
                float expand = Mathf.Clamp01((SampleDir(x, z, el, S, Rows) - d) / Mathf.Max(0.05f, d));
                float dent = _vSmooth[i] * dentStrength;
                // Only undented vertices bulge, and more so the more boxed in the body is.
                float swell = d * (1f + sideBulge * pressed * expand * under * ((dent > 0.01f) ? 0f : 1f));
                // Dents underneath count at least 35%, and a vertex never comes closer than 20% of
                // its distance.
                swell = Mathf.Max(d * 0.2f, swell - dent * Mathf.Max(under, 0.35f));
                var target = d > 1e-4f ? offset * (swell / d) : offset;
                // The top bulges up with how boxed in the body is.
                target.y += topBulge * pressed * height * crownT * crownT * 0.5f;
                // The ground lift is carried by the lower part of the body and
                // fades out towards the top.
                float lift = SampleLift(x, z, fp);
                // The full lift at the bottom fades to none at 65% of the height.
                float carry = 1f - Mathf.Clamp01(crownT / 0.65f);
                target.y += lift * carry * carry;
                // Back into the skinned transform's space, which the meld object shares.
                _verts[i] = w2l.MultiplyPoint3x4(probeOrigin + target);
            }

            _mesh.SetVertices(_verts);
            // The bounds must follow the deformed shape, since culling and next frame's isVisible
            // use them.
            _mesh.RecalculateBounds();
        }

        // Fractional row index for an elevation (degrees), interpolated
        // between the row rings instead of rounded to the nearest one.
        static readonly float[] RowElevations = { -30f, 0f, 30f, 60f, 90f };
        const int Rows = 5;

        static float RowOf(float el)
        {
            if (el <= RowElevations[0]) return 0f;
            for (int k = 1; k < RowElevations.Length; k++)
                if (el <= RowElevations[k])
                    return (k - 1) + (el - RowElevations[k - 1]) / (RowElevations[k] - RowElevations[k - 1]);
            return RowElevations.Length - 1;
        }

        float SampleDir(float x, float z, float el, int S, int R)
        {
            float a = Mathf.Atan2(x, z);
            if (a < 0f) a += Mathf.PI * 2f;
            // The −0.5 puts the weight at sector centres.
            float f = a / (Mathf.PI * 2f) * S - 0.5f;
            // Wraps negative and past-end indices, e.g. −1 becomes 15 with 16 sectors.
            int i0 = Mathf.FloorToInt(f); float bw = f - i0; i0 = (i0 % S + S) % S; int i1 = (i0 + 1) % S;
            float rowF = RowOf(el);
            int r0 = Mathf.Clamp(Mathf.FloorToInt(rowF), 0, R - 1), r1 = Mathf.Min(r0 + 1, R - 1);
            float rw = Mathf.Clamp01(rowF - r0);
            float a0 = Mathf.Lerp(_dirAllowed[r0 * S + i0], _dirAllowed[r0 * S + i1], bw);
            float a1 = Mathf.Lerp(_dirAllowed[r1 * S + i0], _dirAllowed[r1 * S + i1], bw);
            return Mathf.Lerp(a0, a1, rw);
        }

        bool ProbeDir(Vector3 origin, Vector3 dir, float length, bool ignoreUpFacing, out float distance)
        {
            distance = length;
            // Non-alloc hits come back unsorted, so the loop keeps the nearest valid one. The
            // distance stays at the length when nothing counts.
            int n = Physics.RaycastNonAlloc(origin, dir, _hits, length, _mask, QueryTriggerInteraction.Ignore);
            bool got = false;
            for (int h = 0; h < n; h++)
            {
                var hit = _hits[h];
                if (hit.collider == null || hit.distance <= 0f || hit.distance >= distance) continue;
                if (ignoreUpFacing && hit.normal.y > 0.6f) continue; // the short way down off a ledge must not trip the swell
                var rb = hit.collider.attachedRigidbody;
                if (rb != null && (rb == _ownBody || !rb.isKinematic || JellyController.HeldBodies.Contains(rb))) continue;
                if (!IsSolidWorld(hit.collider)) continue;
                distance = hit.distance;
                got = true;
            }
            return got;
        }

        // One frame of a damped spring, split into two steps on slow frames
        // so it can't kick through its target.
        static void Spring(ref float x, ref float v, float target, float k, float c, float dt)
        {
            // Velocity is updated before position. For example, dt 0.05 runs two steps of 0.025.
            int steps = dt > 0.02f ? 2 : 1;
            float sub = dt / steps;
            for (int i = 0; i < steps; i++) { v += ((target - x) * k - v * c) * sub; x += v * sub; }
        }

        static int SectorIndex(float x, float z, int S)
        {
            float a = Mathf.Atan2(x, z);
            if (a < 0f) a += Mathf.PI * 2f;
            // The clamp covers an angle landing exactly on 2π.
            return Mathf.Clamp((int)(a / (Mathf.PI * 2f) * S), 0, S - 1);
        }

        float SampleAllowed(float x, float z, float hNorm, int S, int L)
        {
            float a = Mathf.Atan2(x, z);
            if (a < 0f) a += Mathf.PI * 2f;
            float f = a / (Mathf.PI * 2f) * S - 0.5f;
            int i0 = Mathf.FloorToInt(f); float bw = f - i0; i0 = (i0 % S + S) % S; int i1 = (i0 + 1) % S;
            float l = hNorm * (L + 1) - 1f;
            int j0 = Mathf.Clamp(Mathf.FloorToInt(l), 0, L - 1), j1 = Mathf.Min(j0 + 1, L - 1);
            float lw = Mathf.Clamp01(l - j0);
            float a0 = Mathf.Lerp(_allowed[j0 * S + i0], _allowed[j0 * S + i1], bw);
            float a1 = Mathf.Lerp(_allowed[j1 * S + i0], _allowed[j1 * S + i1], bw);
            return Mathf.Lerp(a0, a1, lw);
        }

        // The footprint grid's height at a point through the body (bilinear
        // over its three by three cells, clamped to its rim).
        float SampleLift(float x, float z, float footprint)
        {
            // Maps −footprint..+footprint to 0..2. The Min keeps the far rim in the last cell at
            // full weight.
            float gx = Mathf.Clamp(x / Mathf.Max(0.05f, footprint) + 1f, 0f, 2f);
            float gz = Mathf.Clamp(z / Mathf.Max(0.05f, footprint) + 1f, 0f, 2f);
            int gj0 = Mathf.Min((int)gx, 1), gi0 = Mathf.Min((int)gz, 1);
            float bw = gx - gj0, bwz = gz - gi0;
            float a0 = Mathf.Lerp(_lift[gi0 * Grid + gj0], _lift[gi0 * Grid + gj0 + 1], bw);
            float a1 = Mathf.Lerp(_lift[(gi0 + 1) * Grid + gj0], _lift[(gi0 + 1) * Grid + gj0 + 1], bw);
            return Mathf.Lerp(a0, a1, bwz);
        }

        static float MaxOf(float[] a)
        {
            float m = 0f;
            for (int i = 0; i < a.Length; i++) m = Mathf.Max(m, a[i]);
            return m;
        }

        /// <summary>
        /// Unlike ProbeDir, floors count, since this finds the ground.
        /// </summary>
        bool Probe(Vector3 origin, Vector3 dir, float length, out float distance)
        {
            distance = length;
            int n = Physics.RaycastNonAlloc(origin, dir, _hits, length, _mask, QueryTriggerInteraction.Ignore);
            bool got = false;
            for (int h = 0; h < n; h++)
            {
                var hit = _hits[h];
                if (hit.collider == null || hit.distance <= 0f || hit.distance >= distance) continue;
                var rb = hit.collider.attachedRigidbody;
                if (rb != null && (rb == _ownBody || !rb.isKinematic || JellyController.HeldBodies.Contains(rb))) continue;
                if (!IsSolidWorld(hit.collider)) continue;
                distance = hit.distance;
                got = true;
            }
            return got;
        }

        // Whether this collider is part of the level rather than a player or
        // an enemy; cached per collider.
        static bool IsSolidWorld(Collider col)
        {
            int id = col.GetInstanceID();
            if (SolidCache.TryGetValue(id, out var cached)) return cached;
            bool solid = col.GetComponentInParent<PlayerAvatar>() == null
                && col.GetComponentInParent<PlayerController>() == null
                && col.GetComponentInParent<EnemyParent>() == null;
            // The cache is cleared past 4096 colliders to bound its size.
            if (SolidCache.Count > 4096) SolidCache.Clear();
            SolidCache[id] = solid;
            return solid;
        }
    }
}
