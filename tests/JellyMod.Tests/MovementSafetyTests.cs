/*
 * Exercises the Jelly's movement safety nets by spawning cubes into a level, changing the geometry
 * or state around them, and stepping time with Host.Run and Host.RunUntil until a condition holds
 * or a time limit passes. Each test reads the core collider, rigidbody and log to check the
 * outcome: oozing through an obstacle, hopping when oozing is off, being moved back onto walkable
 * floor, being lifted out of a floor or put back after falling under it, and speed on an
 * extraction pad. Config values that a test changes are restored in a finally block so later tests
 * see the defaults.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace JellyMod.Tests
{
    public class MovementSafetyTests
    {

        /// <summary>A Jelly at the origin with nobody in sight, sent past a 1.2 m high bench standing across its way.</summary>
        private static (JellyController, BoxCollider) JellyHeadingForABench()
        {
            // Host.Level() returns the local player avatar, so this moves the player into a far
            // corner and leaves the Jelly with nobody in sight.
            Host.Level().transform.position = new Vector3(-18f, 0f, -18f);
            JellyController jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
            jelly.logStateChanges = true;
            // The box is centred at z 4 and is 0.6 m deep, so its near face is at z 3.7 and its
            // far face at z 4.3; its top is at 1.2 m.
            BoxCollider bench = Host.Box("Bench", new Vector3(0f, 0.6f, 4f), new Vector3(2f, 1.2f, 0.6f));
            Host.Run(1.1f);
            // The noise at z 12 lies straight beyond the bench, so the path from the origin runs
            // across it.
            EnemyDirector.instance.SetInvestigate(new Vector3(0f, 0f, 12f), 50f);
            return (jelly, bench);
        }

        [Fact]
        public void SnaggedJellyOozesThroughTheBenchAndIsSolidAgainBeyondIt()
        {
            var (jelly, bench) = JellyHeadingForABench();
            Rigidbody body = Host.Body(jelly);

            Assert.True(Host.RunUntil(() => jelly.Oozing, 3f));
            // Stopped at the bench's face while its agent went on.
            Assert.InRange(Host.Core(jelly).bounds.max.z, 3.6f, 3.701f);
            // The transform has gone on to within 0.1 m of the bench's far face at 4.3 while the
            // core is held at the near face, so body and transform have separated.
            Assert.True(jelly.transform.position.z > 4.2f);
            Assert.True(Host.Core(jelly).isTrigger);
            Assert.False(body.useGravity);

            // deepest records how far the core's front face reaches on any frame; above 4.3 means
            // the front has passed the far face while the core was a trigger.
            float deepest = 0f;
            Assert.True(Host.RunUntil(() =>
            {
                deepest = Mathf.Max(deepest, Host.Core(jelly).bounds.max.z);
                return !jelly.Oozing;
            }, 3f));
            Assert.True(deepest > 4.3f);
            Assert.False(Host.Core(jelly).isTrigger);
            Assert.True(body.useGravity);
            // Once the ooze ends, the core's back face lies beyond the far face, so the solid body
            // does not overlap the bench.
            Assert.True(Host.Core(jelly).bounds.min.z > bench.bounds.max.z);
            // Only the start of the message is matched; the text after "clear" is not checked.
            Assert.True(Host.Logged("ooze ended (clear"));
        }

        [Fact]
        public void OozeEndingInsideTheBenchPutsTheBodyOnItsPathAndWithOozeOffItHops()
        {
            var (jelly, bench) = JellyHeadingForABench();
            // A centre past 3.9 puts the core inside the bench's 3.7 to 4.3 span, still mid-ooze.
            Assert.True(Host.RunUntil(() => Host.Core(jelly).bounds.center.z > 3.9f, 4f));
            Assert.True(jelly.Oozing);
            // Going by the logged "state Stun", a positive stunTimer makes the ooze end while the
            // core is still inside the bench.
            jelly.GetComponent<Enemy>().stunTimer = 1f;
            Host.Run(0.1f);
            Assert.False(jelly.Oozing);
            Assert.True(Host.Logged("ooze ended inside something (state Stun); moved onto its path"));
            Assert.False(Host.Core(jelly).isTrigger);
            // The bounds no longer intersect, so the body was placed on its path outside the bench
            // rather than left inside it.
            Assert.False(Host.Core(jelly).bounds.Intersects(bench.bounds));

            (jelly, bench) = JellyHeadingForABench();
            jelly.oozeEnabled = false;
            // With oozing off, being snagged shows as an upward velocity above 3 m/s, logged as a
            // stuck-hop.
            Assert.True(Host.RunUntil(() => Host.Body(jelly).linearVelocity.y > 3f, 3f));
            Assert.True(Host.Logged("stuck-hop"));
            // The front face has not passed the near face by more than 1 mm, so it hopped without
            // passing through.
            Assert.True(Host.Core(jelly).bounds.max.z <= bench.bounds.min.z + 0.001f);
            Assert.False(Host.Logged("oozing"));
        }

        [Fact]
        public void BodyWedgedOffTheWalkableFloorIsMovedBackAfterFourSeconds()
        {
            Host.Level().transform.position = new Vector3(-18f, 0f, -18f);
            JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(19f, 0f, 0f));
            Host.Run(1.1f);
            EnemyDirector.instance.spawnIdlePauseTimer = 30f;
            // A ledge beyond the level's walkable floor, with a rail between it and the floor.
            Host.Box("Ledge", new Vector3(22f, -0.5f, 0f), new Vector3(4f, 1f, 6f));
            Host.Box("Rail", new Vector3(20.7f, 0.5f, 0f), new Vector3(0.2f, 1f, 6f));
            // The body is set on the ledge at x 21.6, behind the rail.
            Host.Body(jelly).position = new Vector3(21.6f, 1f, 0f);

            // After 3.7 s it is still on the ledge; the next step gives 0.6 s more, so the move
            // back must come at about 4 s.
            Host.Run(3.7f);
            Assert.True(Host.Body(jelly).position.x > 21f);
            // x below 20.5 is on the floor side of the rail.
            Assert.True(Host.RunUntil(() => Host.Body(jelly).position.x < 20.5f, 0.6f));
            // The message is matched in two parts because the distance printed between them is not
            // fixed.
            Assert.True(Host.Logged("off the walkable floor (") && Host.Logged("m away) for 4 s: moved back onto it."));
        }

        [Fact]
        public void SunkBodyIsLiftedOutAndOneUnderTheFloorIsPutBack()
        {
            Host.Level().transform.position = new Vector3(-18f, 0f, -18f);
            JellyController jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
            Host.Run(1.1f);
            // A raised floor appears under it: the body stands 0.5 m deep in it.
            BoxCollider step = Host.Box("Step", new Vector3(0f, 0.25f, 0f), new Vector3(4f, 0.5f, 4f));
            // The core's bottom rising above 0.45 within 0.5 s shows it was lifted to the top.
            Assert.True(Host.RunUntil(() => Host.Core(jelly).bounds.min.y > 0.45f, 0.5f));
            Assert.True(Host.Logged("was 0.50 m into the floor (resting): lifted back onto it."));

            UnityEngine.Object.Destroy(step.gameObject);
            // After the step is removed the body is given 0.5 s to settle back onto the floor, and
            // that spot is recorded.
            Host.Run(0.5f);
            Vector3 spot = Host.Body(jelly).position;
            // The body is moved 1.5 m sideways and 1.8 m down, under the floor.
            Host.Body(jelly).position = spot + new Vector3(1.5f, -1.8f, 0f);
            Assert.True(Host.RunUntil(() => Host.Body(jelly).position.y > 0f, 0.4f));
            Assert.True(Host.Logged("fell through the level (under the floor); put back at (0.00, 0.00, 0.00)"));
            Host.Run(0.2f);
            // The body ends within 5 cm of the recorded spot rather than where it was dropped.
            Assert.True(Vector3.Distance(Host.Body(jelly).position, spot) < 0.05f);
        }

        [Fact]
        public void StickyPadSlowsTheJellyAndStopsItsPounceWithinItsArea()
        {
            Host.Start();
            // The pad settings are saved here and written back in the finally block.
            float speed = Plugin.ExtractionStickySpeed.Value, area = Plugin.ExtractionStickyArea.Value;
            // With StickyArea 0.4 and a 2 m half-size, the sticky part reaches 0.8 m from the
            // middle.
            Plugin.ExtractionStickySpeed.Value = 0.2f;
            Plugin.ExtractionStickyArea.Value = 0.4f;
            try
            {
                // The pad's middle is (15, 0, 15), its half-size 2 m: the sticky part reaches 0.8 m from the middle.
                PlayerAvatar player = Host.Level();
                // The player stands at z 11.5, 3.5 m from the Jelly spawned at the pad's middle.
                player.transform.position = new Vector3(15f, 0f, 11.5f);
                ExtractionPoint pad = RoundDirector.instance.extractionPointList[0].GetComponent<ExtractionPoint>();
                // The pad is only sticky while Active, so it is switched on by hand.
                pad.currentState = ExtractionPoint.State.Active;
                JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(15f, 0f, 15f));
                Assert.True(Host.RunUntil(() => jelly.currentState == JellyController.State.Chase, 2f));
                Vector3 from = Host.Body(jelly).position;
                Host.Run(0.5f);
                // The distance covered over 0.5 s gives a speed of 0.3 to 0.55 m/s, slowed on the
                // pad.
                Assert.InRange(Vector3.Distance(Host.Body(jelly).position, from) / 0.5f, 0.3f, 0.55f);
                // In range from the start, it only pounces once it is off the sticky part.
                Assert.True(Host.RunUntil(() => jelly.currentState == JellyController.State.Pounce, 3f));
                // The pounce starts between 0.8 and 1.2 m from the middle, just past the sticky
                // part's 0.8 m edge.
                Assert.InRange(15f - Host.Body(jelly).position.z, 0.8f, 1.2f);

                // Back on the pad's middle, walking to a noise: slow while the pad is on, full speed once it is off.
                player.transform.position = new Vector3(-18f, 0f, -18f);
                jelly = Host.Spawn("Enemy - Jelly", new Vector3(15f, 0f, 15f));
                Host.Run(1.1f);
                EnemyDirector.instance.SetInvestigate(new Vector3(15f, 0f, 0f), 50f);
                float[] moved = new float[2];
                // On i = 0 it waits 0.3 s, measures over 0.5 s with the pad on, then sets the pad
                // Idle; on i = 1 it waits 0.7 s and measures with the pad off.
                for (int i = 0; i < 2; i++)
                {
                    Host.Run(0.3f + 0.4f * i);
                    from = Host.Body(jelly).position;
                    Host.Run(0.5f);
                    moved[i] = Vector3.Distance(Host.Body(jelly).position, from) / 0.5f;
                    pad.currentState = ExtractionPoint.State.Idle;
                }
                Assert.InRange(moved[0], 0.4f, 0.55f);
                // The second speed is the Jelly's full walk without the pad, about five times the
                // first.
                Assert.InRange(moved[1], 2.3f, 2.6f);
            }
            finally
            {
                Plugin.ExtractionStickySpeed.Value = speed;
                Plugin.ExtractionStickyArea.Value = area;
            }
        }

        [Fact]
        public void MiniJammyFleeingFromACartIgnoresThePad()
        {
            // A fixed seed makes the leap out of the cart land in the same place every run.
            UnityEngine.Random.InitState(1);
            // Left alone in a cart, it leaps away from the player and lands on the switched-on pad (middle (15, 0, 15)).
            Host.Level().transform.position = new Vector3(15f, 0f, -8.1f);
            RoundDirector.instance.extractionPointList[0].GetComponent<ExtractionPoint>().currentState = ExtractionPoint.State.Active;
            Host.Cart(new Vector3(15f, 0f, 2.4f));
            JellyController mini = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(15f, 0.2f, 2.4f));
            Assert.True(Host.RunUntil(() => mini.CurrentCartPhase == JellyController.CartPhase.Flee, 10f));
            Assert.True(Host.Logged("leaps out of the cart and flees!"));

            NavMeshAgent agent = mini.GetComponent<Enemy>().NavMeshAgent.Agent;
            Host.Run(1.2f);
            Assert.Equal(JellyController.CartPhase.Flee, mini.CurrentCartPhase);
            // The agent runs at chaseSpeed times MiniCartEscapeSpeed even while it stands on the
            // active pad.
            Assert.Equal(mini.chaseSpeed * Plugin.MiniCartEscapeSpeed.Value, agent.speed, 0.01f);
            Vector3 offset = Host.Body(mini).position - new Vector3(15f, 0f, 15f);
            // Its horizontal distance from the pad's middle is under 0.6 m, so it is on the pad
            // while it flees.
            Assert.True(new Vector2(offset.x, offset.z).magnitude < 0.6f, offset.ToString());
        }
    }
}
