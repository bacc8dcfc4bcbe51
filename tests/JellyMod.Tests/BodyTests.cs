using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JellyMod.Tests
{
    /// <summary>Job: body, sounds, grab reach, meld and the perf log.</summary>
    public class BodyTests
    {
        /// <summary>
        /// Set by Level on every fresh level and read by the camera and grab helpers, so Level must
        /// run before them.
        /// </summary>
        private PlayerAvatar _player;
        /// <summary>
        /// A source counts once, in the first frame it is found with a Jelly clip. Tests clear
        /// _sounds but never this set, so a source heard earlier stays left out.
        /// </summary>
        private readonly HashSet<AudioSource> _heard = new HashSet<AudioSource>();
        private readonly List<AudioSource> _sounds = new List<AudioSource>();
        /// <summary>
        /// Filled in step with _sounds, so the same index gives a sound and its offset.
        /// </summary>
        private readonly List<float> _soundOffsets = new List<float>(); // from the cube as it starts

        /// <summary>A fresh level whose local player the cubes don't see; the Jelly spawned at the spot.</summary>
        private JellyController Level(Vector3 at)
        {
            _player = Host.Level();
            // Reseeds Unity's random generator on every level, so whatever the game draws from it
            // repeats from run to run.
            Random.InitState(7);
            // Keeps the cube from noticing the player, so it doesn't chase or pounce and any
            // movement comes only from Walk. The escape check clears this list so the cube can see
            // the player.
            EnemyDirector.instance.debugNoVision.Add(_player.steamID);
            return Host.Spawn("Enemy - Jelly", at);
        }

        /// <summary>
        /// The animation controller sits under the enemy's parent rather than on the
        /// JellyController. The search climbs to EnemyParent and then goes down again, taking
        /// inactive children too.
        /// </summary>
        private static JellyAnimationController Anim(JellyController jelly) =>
            jelly.GetComponentInParent<EnemyParent>().GetComponentInChildren<JellyAnimationController>(true);

        /// <summary>A grab press aimed 0.7 m beside the cube's middle: on the visual cube, past its core.</summary>
        private PhysGrabber GrabBeside(JellyController jelly)
        {
            Transform camera = _player.localCamera.transform;
            // Aims at a spot 0.7 m along world x from the core's middle, so the ray lands on the
            // cube only if grabs reach the visual body.
            camera.rotation = Quaternion.LookRotation(Host.Core(jelly).bounds.center + Vector3.right * 0.7f - camera.position);
            InputManager.Press(InputKey.Grab);
            // One frame lets the grabber act on the press before the result is read.
            StandInEngine.Frame();
            return _player.physGrabber;
        }

        /// <summary>Runs frames with the local camera on the cube, noting each sound the game starts; calls each after every frame.</summary>
        private void Watch(JellyController jelly, float seconds, System.Action each = null)
        {
            Transform camera = _player.localCamera.transform;
            // Steps by FrameTime until the time is used up, so 1.2 s at a 1/60 s frame is about 72
            // frames; float accumulation may add one more.
            for (float t = 0f; t < seconds; t += StandInEngine.FrameTime)
            {
                // Keeps the camera on a point one metre above the hop root as the cube moves.
                camera.rotation = Quaternion.LookRotation(Anim(jelly).hopRoot.position + Vector3.up - camera.position);
                StandInEngine.Frame();
                foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                {
                    // A null clip is skipped before its name is read. Only clips named from
                    // "Jelly" count, and Add on the set returns false for a source already
                    // recorded.
                    if (source.clip == null || !source.clip.name.StartsWith("Jelly") || !_heard.Add(source)) continue;
                    _sounds.Add(source);
                    _soundOffsets.Add(Vector3.Distance(source.transform.position, Anim(jelly).hopRoot.position));
                }
                each?.Invoke();
            }
        }

        /// <summary>
        /// Steers the cube with an investigate order through EnemyDirector, so it walks there as it
        /// would toward a noise.
        /// </summary>
        private static void Walk(Vector3 to) => EnemyDirector.instance.SetInvestigate(to, 40f);

        /// <summary>
        /// True when the meld mesh under the controller is drawn and the skinned mesh is forced
        /// off, which is how the meld takes the skinned body's place.
        /// </summary>
        private static bool Melded(JellyAnimationController anim) =>
            anim.GetComponentInChildren<MeshRenderer>().enabled && anim.GetComponent<SkinnedMeshRenderer>().forceRenderingOff;

        [Fact]
        public void MovingCubeHopsPlaysAHopSoundAndIsDrawnMelded()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, -4f));
            JellyAnimationController anim = Anim(jelly);
            // The first 1.2 s let the cube settle after spawning before it is sent anywhere.
            Watch(jelly, 1.2f);
            Walk(new Vector3(0f, 0f, 12f));
            // These starts lie outside any value the body takes, so each min or max in the lambda
            // replaces them on the first frame.
            float low = 9f, high = 0f, lift = 0f, ground = 9f;
            Watch(jelly, 2.5f, () =>
            {
                low = Mathf.Min(low, anim.hopRoot.localScale.y);
                high = Mathf.Max(high, anim.hopRoot.localScale.y);
                lift = Mathf.Max(lift, anim.hopRoot.position.y);
                ground = Mathf.Min(ground, anim.hopRoot.position.y);
            });
            // Squash must drop the height scale to between 0.5 and 0.9, and stretch must raise it
            // to between 1.1 and 1.6.
            Assert.InRange(low, 0.5f, 0.9f);
            Assert.InRange(high, 1.1f, 1.6f);
            Assert.True(lift > 0.15f && ground < 0.02f, $"lift {lift}, ground {ground}");
            // The first Jelly sound heard must be a hop, started within 0.5 m of the hop root.
            Assert.StartsWith("JellyHop", _sounds[0].clip.name);
            Assert.True(_soundOffsets[0] < 0.5f);
            Assert.True(Melded(anim));
            // The meld mesh has exactly as many vertices as the skinned mesh; the wall test pairs
            // their vertices by index.
            Assert.Equal(anim.GetComponent<SkinnedMeshRenderer>().sharedMesh.vertexCount, anim.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount);
        }

        [Fact]
        public void SpineLeansCornersLagAndTheAnimationSettingsScaleTheHop()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, -16f));
            JellyAnimationController anim = Anim(jelly);
            // First throws if no bone has that name, so a renamed bone fails the test here.
            Transform spine = anim.GetComponentsInChildren<Transform>().First(t => t.name == "Spine3");
            Transform corner = anim.GetComponentsInChildren<Transform>().First(t => t.name == "Corner8");
            Vector3 cornerRest = corner.localPosition;
            // The core that takes hits and grabs is less than half as wide as the visible cube.
            Assert.True(Host.Core(jelly).bounds.size.x < anim.GetComponent<SkinnedMeshRenderer>().bounds.size.x * 0.5f);
            Watch(jelly, 1.2f);
            Walk(new Vector3(0f, 0f, 16f));
            float lean = 0f, lag = 0f;
            // Returns the spread of the height scale over the window and also raises the shared
            // maxima. Lean is how far the spine's up axis tilts from the body's; lag is how far
            // the corner moves from rest.
            float Swing(float seconds)
            {
                float low = 9f, high = 0f;
                Watch(jelly, seconds, () =>
                {
                    low = Mathf.Min(low, anim.hopRoot.localScale.y);
                    high = Mathf.Max(high, anim.hopRoot.localScale.y);
                    lean = Mathf.Max(lean, Vector3.Distance(spine.up, anim.transform.up));
                    lag = Mathf.Max(lag, Vector3.Distance(corner.localPosition, cornerRest));
                });
                return high - low;
            }
            float normal = Swing(2f);
            Assert.True(lean > 0.03f && lag > 0.01f, $"lean {lean}, lag {lag}");
            // Raising all three settings from the 0.8 defaults to 1.6 must widen the swing by more
            // than 30 percent.
            Plugin.AnimSquashStretch.Value = Plugin.AnimHopHeight.Value = Plugin.AnimWiggle.Value = 1.6f;
            try
            {
                Assert.True(Swing(2f) > normal * 1.3f);
                Plugin.AnimSquashStretch.Value = Plugin.AnimHopHeight.Value = Plugin.AnimWiggle.Value = 0f;
                // The extra 1.5 s lets the body settle at the zero settings before lean and lag
                // are reset and measured.
                Watch(jelly, 1.5f);
                lean = lag = 0f;
                float lift = 0f;
                Assert.True(Swing(1f) < 0.02f);
                Watch(jelly, 0.5f, () => lift = Mathf.Max(lift, anim.hopRoot.position.y));
                Assert.True(lift < 0.01f && lean < 1e-4f && lag < 1e-4f, $"lift {lift}, lean {lean}, lag {lag}");
                // With the drawn motion off, the rigidbody still moves faster than 1 m/s, so these
                // settings change only how the body looks.
                Assert.True(jelly.GetComponent<Enemy>().Rigidbody.rb.linearVelocity.magnitude > 1f);
            }
            finally
            {
                Plugin.AnimSquashStretch.Value = Plugin.AnimHopHeight.Value = Plugin.AnimWiggle.Value = 0.8f;
            }
        }

        [Fact]
        public void DoorwaySqueezesTheCubeAndItsCoreAndItSpringsBackInTheOpen()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, -4f));
            // Each wall is 6 m wide and centred 3.4 m to one side, so their inner faces are at x =
            // ±0.4.
            Host.Box("Wall", new Vector3(-3.4f, 1.5f, 0f), new Vector3(6f, 3f, 0.4f));
            Host.Box("Wall", new Vector3(3.4f, 1.5f, 0f), new Vector3(6f, 3f, 0.4f)); // a 0.8 m gap
            Host.Box("Wall", new Vector3(0f, 3f, 0f), new Vector3(2f, 1f, 0.4f)); // its low ceiling at 2.5 m
            JellyAnimationController anim = Anim(jelly);
            // Positions come from the rigidbody's transform, since that is what passes through the
            // doorway.
            Transform body = jelly.GetComponent<Enemy>().Rigidbody.transform;
            float core = Host.Core(jelly).size.x, squeeze = 0f, tall = 0f, narrowCore = 9f;
            Watch(jelly, 1.2f);
            Walk(new Vector3(0f, 0f, 9f));
            Watch(jelly, 4.5f, () =>
            {
                // Only frames with the body within 0.5 m of the wall plane at z = 0 count, so the
                // extremes come from inside the gap.
                if (Mathf.Abs(body.position.z) > 0.5f) return;
                squeeze = Mathf.Max(squeeze, anim.SqueezeAmount);
                tall = Mathf.Max(tall, anim.hopRoot.localScale.y);
                narrowCore = Mathf.Min(narrowCore, Host.Core(jelly).size.x);
            });
            // In the gap, the squeeze must pass one half, the height scale must pass 1.15, and the
            // core must narrow by more than 5 cm.
            Assert.True(squeeze > 0.5f && tall > 1.15f && narrowCore < core - 0.05f, $"squeeze {squeeze}, tall {tall}, core {narrowCore}");
            // The cube must get through, past z = 3, so the values that follow are taken in the
            // open.
            Assert.True(body.position.z > 3f);
            Assert.True(anim.SqueezeAmount < 0.1f && Host.Core(jelly).size.x > core - 0.03f, $"squeeze {anim.SqueezeAmount}, core {Host.Core(jelly).size.x}");
        }

        [Fact]
        public void HopSoundsVaryGetLouderOnHardLandingsFollowTheVolumeSettingAndAnEscapePops()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, 3f));
            Watch(jelly, 1.3f);
            // Lifting the body 2.5 m drops it onto the floor. Single throws unless that landing
            // made exactly one sound, and that sound's volume is the hard-landing reference.
            jelly.GetComponent<Enemy>().Rigidbody.rb.position += Vector3.up * 2.5f;
            Watch(jelly, 1f);
            float hard = _sounds.Single().volume;
            _sounds.Clear();
            Walk(new Vector3(0f, 0f, -15f));
            Watch(jelly, 3f);
            // Over 3 s of walking there must be four or more hops. Each must use one of the four
            // hop clips, never the same clip twice in a row, and all must be quieter than the
            // drop.
            Assert.True(_sounds.Count >= 4);
            Assert.All(_sounds, s => Assert.Matches("^JellyHop[1-4]$", s.clip.name));
            for (int i = 1; i < _sounds.Count; i++) Assert.NotEqual(_sounds[i - 1].clip, _sounds[i].clip);
            Assert.True(_sounds.Max(s => s.volume) < hard, $"hard {hard}");
            float loud = _sounds.Min(s => s.volume);
            _sounds.Clear();
            try
            {
                // The finally block returns this to 3, the value the quietest walking hop was
                // measured at. At 1, hops must fall below 60 percent of that; at 0, no hop sound
                // is started at all.
                Plugin.AudioHopVolume.Value = 1f;
                Watch(jelly, 1.5f);
                Assert.NotEmpty(_sounds);
                Assert.True(_sounds.Max(s => s.volume) < loud * 0.6f);
                _sounds.Clear();
                Plugin.AudioHopVolume.Value = 0f;
                Watch(jelly, 1.5f);
                Assert.Empty(_sounds);
            }
            finally
            {
                Plugin.AudioHopVolume.Value = 3f;
            }

            // A player seen, swallowed, mashing Jump: the escape pops.
            jelly = Level(new Vector3(0f, 0f, 3f));
            // Clearing the list lets the new cube see the player, chase them and swallow them.
            EnemyDirector.instance.debugNoVision.Clear();
            // Stops at the first pop or after 600 one-frame steps. While a player is held, Jump is
            // pressed on every sixth step.
            for (int i = 0; i < 600 && !_sounds.Any(s => s.clip.name.StartsWith("JellyPop")); i++)
            {
                if (jelly.AbsorbedCount > 0 && i % 6 == 0) InputManager.Press(InputKey.Jump);
                Watch(jelly, StandInEngine.FrameTime);
            }
            Assert.Matches("^JellyPop[1-4]$", _sounds.Last().clip.name);
            // The pop must be the last sound, and it must leave the cube holding no one.
            Assert.Equal(0, jelly.AbsorbedCount);
        }

        [Fact]
        public void GrabChecksReachTheVisualBodyWithin12MetresAndTheGrabLogTellsWhatTheRayHit()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, 3f));
            Watch(jelly, 1.3f);
            float core = Host.Core(jelly).size.x;
            // Grab logging is on only for the first check, and the log lines asserted below depend
            // on it.
            Plugin.GrabLog.Value = true;
            try
            {
                // A grab aimed beside the core still lands on the cube's body.
                Assert.Same(jelly.GetComponent<Enemy>().Rigidbody.physGrabObject, GrabBeside(jelly).grabbedPhysGrabObject);
                // Reaching the visual body leaves the core's size as it was.
                Assert.Equal(core, Host.Core(jelly).size.x);
                Assert.True(Host.Logged("grab press: aimed at its body") && Host.Logged("ray hit the cube"));
                // The log must give the exact best and needed figures and report False for counts
                // as grabbed.
                Assert.True(Host.Logged("best possible 6.0, needed 21.0, counts as grabbed: False"));
            }
            finally
            {
                Plugin.GrabLog.Value = false;
            }

            // Beyond 12 m the core stays as it is, and the same ray misses it.
            jelly = Level(new Vector3(0f, 0f, 14f));
            Watch(jelly, 1.3f);
            // The range is raised to 20 m, so only the 12 m reach limit, not the grabber's own
            // range, can make this miss.
            _player.physGrabber.grabRange = 20f;
            Assert.False(GrabBeside(jelly).grabbed);
        }

        [Fact]
        public void MeldIsDrawnByDistanceRankAndSettingWithItsHaze()
        {
            JellyController near = Level(new Vector3(0f, 0f, 5f));
            // The three cubes are about 5, 8.2 and 11.2 m out, which fixes their distance rank.
            JellyController middle = Host.Spawn("Enemy - Jelly", new Vector3(2f, 0f, 8f));
            Host.Spawn("Enemy - Jelly", new Vector3(-2f, 0f, 11f));
            // A slight downward pitch along z keeps all three in view.
            _player.localCamera.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -0.1f, 1f));
            void Modes(int full, int reduced, int plain)
            {
                // A tenth of a second lets a changed setting take effect before the modes are
                // counted.
                Host.Run(0.1f);
                JellyMeld.CountModes(out int f, out int r, out int p);
                Assert.Equal((full, reduced, plain), (f, r, p));
            }
            Host.Run(1.2f);
            // By default all three cubes are drawn in full, and the last material, the haze, has
            // 0.2 alpha.
            Modes(3, 0, 0);
            Material haze = Anim(near).GetComponentInChildren<MeshRenderer>().sharedMaterials.Last();
            Assert.Equal(0.2f, haze.color.a, 3);
            try
            {
                Plugin.LookHaze.Value = 0.5f;
                Plugin.MeldFullCubes.Value = 1;
                // One full cube leaves the other two reduced, and reduced cubes still count as
                // melded. The haze follows the new 0.5.
                Modes(1, 2, 0);
                Assert.Equal(0.5f, haze.color.a, 3);
                Assert.True(Melded(Anim(near)) && Melded(Anim(middle)));
                Plugin.MeldFullDistance.Value = 6f; // the full one is the nearest, 5 m away
                Modes(1, 2, 0);
                // At 7 m the middle and far cubes fall out of meld range and are drawn plain, with
                // their skinned mesh still visible.
                Plugin.MeldMaxDistance.Value = 7f;
                Modes(1, 0, 2);
                Assert.True(Melded(Anim(near)) && !Melded(Anim(middle)));
                Assert.True(Anim(middle).GetComponent<SkinnedMeshRenderer>().isVisible);
                Plugin.MeldEnabled.Value = false;
                // Turning the meld off makes every cube plain.
                Modes(0, 0, 3);
                Assert.False(Melded(Anim(near)));
            }
            finally
            {
                // These are the defaults the first count ran with.
                Plugin.LookHaze.Value = 0.2f;
                Plugin.MeldFullCubes.Value = 3;
                Plugin.MeldMaxDistance.Value = 30f;
                Plugin.MeldFullDistance.Value = 12f;
                Plugin.MeldEnabled.Value = true;
            }
        }

        [Fact]
        public void WallBesideTheCubeDentsTheMeldMeshOnThatSide()
        {
            JellyController jelly = Level(new Vector3(0f, 0f, 4f));
            Watch(jelly, 1.3f);
            Vector3 centre = Host.Core(jelly).bounds.center;
            Host.Box("Wall", centre + Vector3.right * 0.65f, new Vector3(0.4f, 3f, 3f)); // its face 0.45 m from the middle, past the core
            Watch(jelly, 0.5f);
            SkinnedMeshRenderer skin = Anim(jelly).GetComponent<SkinnedMeshRenderer>();
            Mesh baked = new Mesh();
            // Baked with scale, the skinned mesh's vertices share a local space with the meld
            // mesh, so one matrix maps both to world.
            skin.BakeMesh(baked, true);
            Vector3[] plain = baked.vertices, melded = Anim(jelly).GetComponentInChildren<MeshFilter>().sharedMesh.vertices;
            Matrix4x4 toWorld = skin.transform.localToWorldMatrix;
            float wallSide = 0f, farSide = 0f;
            int onWall = 0, onFar = 0;
            for (int i = 0; i < plain.Length; i++)
            {
                // x is a plain vertex's world offset from the centre. inward is how far its meld
                // counterpart sits further toward -x, so positive means pushed away from the wall;
                // for example, plain at 0.7 and meld at 0.62 give inward 0.08.
                float x = toWorld.MultiplyPoint3x4(plain[i]).x - centre.x, inward = x - (toWorld.MultiplyPoint3x4(melded[i]).x - centre.x);
                // Only vertices more than 0.6 m out on either side count. A side with none gives a
                // NaN average, and the assertion then fails.
                if (x > 0.6f) { wallSide += inward; onWall++; }
                if (x < -0.6f) { farSide += inward; onFar++; }
            }
            wallSide /= onWall;
            farSide /= onFar;
            // The whole body leans away from the wall; the wall side is pressed in further than that.
            Assert.True(wallSide > farSide + 0.03f, $"wall side {wallSide}, far side {farSide}");
        }

        [Fact]
        public void PerfLineEveryFiveSecondsOnlyWhileLogPerfIsOn()
        {
            Level(new Vector3(0f, 0f, 4f));
            // Six seconds with the perf log off must log no perf line.
            Host.Run(6f);
            Assert.False(Host.Logged("Perf ("));
            Plugin.PerfLog.Value = true;
            try
            {
                // Over 10.1 s, one line every 5 s gives exactly two.
                Host.Run(10.1f);
            }
            finally
            {
                Plugin.PerfLog.Value = false;
            }
            string[] lines = Host.Log.Where(l => l.StartsWith("Perf (last 5 s)")).ToArray();
            Assert.Equal(2, lines.Length);
            // With one cube, the line gives that count and its meld mode counts as single digits.
            Assert.Matches(@"1 cube\(s\) on this machine: meld full \d, reduced \d, plain \d\.", lines[0]);
        }
    }
}
