/*
 * Tests the Jelly's state machine: chasing and pouncing on seen players, roaming to loot zones,
 * investigating noises, losing targets, stuns, leaving, and the speed setting. Each test spawns a
 * cube, runs frames through Watch, and asserts on the states entered, the rigidbody and the
 * navmesh agent's destination. SpawnUnseen moves the player into a far corner so the cube acts
 * without being provoked. Tests that change a Plugin setting save it first and restore it in
 * finally, since settings are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using State = JellyMod.JellyController.State;

namespace JellyMod.Tests
{
    public class HuntingTests
    {
        /// <summary>Runs frames until the time is up or stop() holds; returns each state entered with its time.</summary>
        private static List<(State state, float at)> Watch(JellyController jelly, float seconds, Func<bool> stop = null)
        {
            List<(State, float)> entered = new List<(State, float)>();
            State last = jelly.currentState;
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
            {
                StandInEngine.Frame();
                // last is updated inside the tuple, so the next change is compared with the state
                // just entered.
                if (jelly.currentState != last) entered.Add((last = jelly.currentState, Time.time));
                if (stop != null && stop()) break;
            }
            return entered;
        }

        private static Enemy Enemy(JellyController jelly) => jelly.GetComponent<Enemy>();

        /// <summary>
        /// Horizontal distance, so height from hops or from the body's size doesn't count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        private static JellyController SpawnUnseen(Vector3 at, int seed = 0)
        {
            // Moving the player to the far corner keeps the cube from seeing it.
            Host.Level(seed).transform.position = new Vector3(-18f, 0f, -18f);
            return Host.Spawn("Enemy - Jelly", at);
        }

        [Fact]
        public void SpawnedJellyChasesTheSeenPlayerAndPouncesOnIt()
        {
            PlayerAvatar player = Host.Level();
            player.transform.position = new Vector3(0f, 0f, 7f);
            JellyController jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
            Rigidbody body = Host.Body(jelly);

            // Stops at the launch, the first frame the body rises faster than 1 m/s.
            var states = Watch(jelly, 4f, () => body.linearVelocity.y > 1f);
            Assert.Equal(new[] { State.Idle, State.Chase, State.Pounce }, states.Select(s => s.state));
            // Launched on an arc toward the player after the default 0.4 s wind-up.
            Assert.InRange(Time.time - states[2].at, 0.35f, 0.5f);
            Vector3 flat = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
            // The horizontal launch direction must lie within about 26 degrees of the player, a
            // cosine above 0.9.
            Assert.True(Vector3.Dot(flat.normalized, (player.transform.position - body.position).normalized) > 0.9f);
            Watch(jelly, 1f);
            // One second after the launch, the player has been absorbed.
            Assert.Equal(1, jelly.AbsorbedCount);
            Assert.True(Host.Logged("Jelly absorbed Local"));
        }

        [Fact]
        public void IdleJellyRoamsToItsLootZoneAndHeadsForANearItem()
        {
            JellyController jelly = SpawnUnseen(new Vector3(0f, 0f, -12f), 3);
            jelly.logStateChanges = true;
            Vector3 loot = new Vector3(13f, 0f, -12f);
            foreach (Vector3 offset in new[] { Vector3.zero, Vector3.right, Vector3.forward })
                LevelGenerator.SpawnValuable(ValuableVolume.Type.Small, loot + offset + Vector3.up * 0.2f);

            // Stops as Roam is entered; the following 0.1 s lets the zone choice reach the log.
            var states = Watch(jelly, 7f, () => jelly.currentState == State.Roam);
            Assert.Equal(new[] { State.Idle, State.Roam }, states.Select(s => s.state));
            Watch(jelly, 0.1f);
            Match zone = Regex.Match(string.Join("\n", Host.Log), @"picked loot zone Level Point \((-?\d+), (-?\d+)\)");
            Assert.True(zone.Success, string.Join("\n", Host.Log));
            // The zone's coordinates are read from the log line and must lie within 8 m of the
            // loot.
            Assert.True(Flat(new Vector3(float.Parse(zone.Groups[1].Value), 0f, float.Parse(zone.Groups[2].Value)), loot) <= 8f);
            float before = Flat(Host.Body(jelly).position, loot);
            Watch(jelly, 2f);
            // Two more seconds of roaming must bring the cube at least 1.5 m nearer.
            Assert.True(Flat(Host.Body(jelly).position, loot) < before - 1.5f);

            // A loose item it fits, within 6 m and off its way, turns it toward the item.
            Vector3 itemAt = Vector3.Scale(Host.Body(jelly).position, new Vector3(1f, 0f, 1f)) + new Vector3(0f, 0.2f, 5f);
            LevelGenerator.SpawnItem("Tool", SemiFunc.itemType.melee, SemiFunc.itemVolume.small, itemAt);
            Watch(jelly, 0.6f);
            // The cube stays in Roam, and only its destination moves, to within 0.3 m of the item.
            Assert.Equal(State.Roam, jelly.currentState);
            Assert.True(Flat(Enemy(jelly).NavMeshAgent.GetDestination(), itemAt) < 0.3f);
        }

        [Fact]
        public void AZoneItJustLootedIsPassedOverForAnother()
        {
            Host.Start();
            float cooldown = Plugin.PatrolItemCooldown.Value;
            // Set to zero for this test and put back in finally.
            Plugin.PatrolItemCooldown.Value = 0f;
            try
            {
                Vector3 here = new Vector3(-12f, 0f, 12f), there = new Vector3(12f, 0f, -12f);
                JellyController jelly = SpawnUnseen(here, 7);
                jelly.logStateChanges = true;
                // Loot it can't take, as much around here as over there (too wide to swallow, so it doesn't go for it).
                foreach (Vector3 spot in new[] { here, there })
                {
                    foreach (Vector3 offset in new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
                        LevelGenerator.SpawnValuable(ValuableVolume.Type.Wide, spot + offset * 2.5f + Vector3.up * 0.5f);
                }
                // The valuable under it is taken: the zones around here count as visited.
                LevelGenerator.SpawnValuable(ValuableVolume.Type.Small, here + Vector3.up * 0.5f);

                Watch(jelly, 7f, () => jelly.currentState == State.Roam);
                Watch(jelly, 0.1f);
                // The small valuable under the spawn point has been taken by the time roaming
                // starts.
                Assert.Equal(1, jelly.HeldItemCount);
                Match zone = Regex.Match(string.Join("\n", Host.Log), @"picked loot zone Level Point \((-?\d+), (-?\d+)\)");
                Assert.True(zone.Success, string.Join("\n", Host.Log));
                Vector3 picked = new Vector3(float.Parse(zone.Groups[1].Value), 0f, float.Parse(zone.Groups[2].Value));
                // The zone picked must be nearer the far loot than the looted spot, though both
                // have the same wide loot around them.
                Assert.True(Flat(picked, there) < Flat(picked, here), zone.Value);
            }
            finally
            {
                Plugin.PatrolItemCooldown.Value = cooldown;
            }
        }

        [Fact]
        public void ANoiseSendsARoamingJellyThere()
        {
            JellyController jelly = SpawnUnseen(Vector3.zero, 1);
            Watch(jelly, 7f, () => jelly.currentState == State.Roam);
            Watch(jelly, 0.5f);
            Vector3 noise = new Vector3(8f, 0f, 8f);
            // The noise turns the roaming cube to Investigate within 0.1 s. Once there, it goes
            // back to Idle within 2.5 m of the noise.
            EnemyDirector.instance.SetInvestigate(noise, 20f);
            Watch(jelly, 0.1f);
            Assert.Equal(State.Investigate, jelly.currentState);
            Watch(jelly, 6f, () => jelly.currentState != State.Investigate);
            Assert.Equal(State.Idle, jelly.currentState);
            Assert.True(Flat(Host.Body(jelly).position, noise) < 2.5f);
        }

        [Fact]
        public void ChaseTakesOnlyAClearlyNearerPlayerAndInvestigatesALostOne()
        {
            PlayerAvatar player = Host.Level();
            player.transform.position = new Vector3(0f, 0f, 12f);
            JellyController jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
            EnemyNavMeshAgent agent = Enemy(jelly).NavMeshAgent;
            Watch(jelly, 3f, () => jelly.currentState == State.Chase);

            // Beside, at about 11.5 m against the target's 12 m, is not clearly nearer, so the
            // chase keeps its target.
            LevelGenerator.AddPlayer("Beside", new Vector3(1f, 0f, 11.5f), false);
            Watch(jelly, 0.5f);
            Assert.True(Flat(agent.GetDestination(), player.transform.position) < 0.1f);
            // Near, at about 6.3 m, is clearly nearer and takes over the chase.
            PlayerAvatar near = LevelGenerator.AddPlayer("Near", new Vector3(-2f, 0f, 6f), false);
            Watch(jelly, 0.5f);
            Assert.Equal(State.Chase, jelly.currentState);
            Assert.True(Flat(agent.GetDestination(), near.transform.position) < 0.1f);

            // Everyone goes out of sight: after chaseLoseTime it investigates the last spot it saw its target.
            Vector3 lastSeen = near.transform.position;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList) p.transform.position = new Vector3(18f, 0f, -18f);
            float lostAt = Time.time;
            // Watch runs for chaseLoseTime plus a second, so a switch that never comes fails the
            // next assertion.
            Watch(jelly, jelly.chaseLoseTime + 1f, () => jelly.currentState != State.Chase);
            Assert.Equal(State.Investigate, jelly.currentState);
            // Investigate must start between 0.6 s before and 0.1 s after chaseLoseTime, counted
            // from when everyone left sight.
            Assert.InRange(Time.time - lostAt, jelly.chaseLoseTime - 0.6f, jelly.chaseLoseTime + 0.1f);
            Assert.True(Flat(agent.GetDestination(), lastSeen) < 0.1f);
        }

        [Fact]
        public void PounceWaitsForTheWindupSettingAndThenForItsCooldown()
        {
            Host.Start();
            float windup = Plugin.PounceWindupSeconds.Value;
            Plugin.PounceWindupSeconds.Value = 1f;
            try
            {
                PlayerAvatar player = Host.Level();
                player.transform.position = new Vector3(0f, 0f, 5f);
                JellyController jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
                Rigidbody body = Host.Body(jelly);
                var states = Watch(jelly, 4f, () => body.linearVelocity.y > 1f);
                Assert.Equal(State.Pounce, jelly.currentState);
                // Pounce was entered 0.95 to 1.1 s before the launch.
                Assert.InRange(Time.time - states.Last().at, 0.95f, 1.1f);

                // The player steps aside: the pounce misses, and the next one waits for the cooldown.
                player.transform.position += new Vector3(3f, 0f, 0f);
                bool chased = false;
                // chased is set once Chase is seen and stays set, so the watch stops at the first
                // Pounce after it rather than at the one already running.
                states = Watch(jelly, 6f, () => (chased |= jelly.currentState == State.Chase) && jelly.currentState == State.Pounce);
                Assert.Equal(new[] { State.Chase, State.Pounce }, states.Select(s => s.state));
                Assert.Equal(0, jelly.AbsorbedCount);
                // The gap from Chase to the next Pounce must be at least pounceCooldown, with 0.05
                // s slack.
                Assert.True(states[1].at - states[0].at >= jelly.pounceCooldown - 0.05f);
            }
            finally
            {
                Plugin.PounceWindupSeconds.Value = windup;
            }
        }

        [Fact]
        public void StunEndsInChaseOrIdleAndLeavingWaitsWhileHoldingAPlayer()
        {
            JellyController jelly = SpawnUnseen(Vector3.zero, 1);
            Watch(jelly, 7f, () => jelly.currentState == State.Roam);
            Enemy(jelly).stunTimer = 1f;
            // A one-second stun from Roam ends in Idle, and forceLeave then sends the cube to
            // Leave.
            Assert.Equal(new[] { State.Stun, State.Idle }, Watch(jelly, 1.2f).Select(s => s.state));
            Enemy(jelly).EnemyParent.forceLeave = true;
            Watch(jelly, 0.1f);
            Assert.Equal(State.Leave, jelly.currentState);

            PlayerAvatar player = Host.Level();
            player.transform.position = new Vector3(0f, 0f, 7f);
            jelly = Host.Spawn("Enemy - Jelly", Vector3.zero);
            Watch(jelly, 3f, () => jelly.currentState == State.Chase);
            Enemy(jelly).stunTimer = 1f;
            // A stun during a chase returns the cube to Chase.
            Assert.Equal(new[] { State.Stun, State.Chase }, Watch(jelly, 1.2f).Select(s => s.state));
            Watch(jelly, 4f, () => jelly.AbsorbedCount == 1);
            Enemy(jelly).EnemyParent.forceLeave = true;
            var states = Watch(jelly, 2f);
            Assert.Equal(1, jelly.AbsorbedCount);
            // While holding a player, the cube doesn't leave within 2 s, and forceLeave stays set.
            Assert.DoesNotContain(states, s => s.state == State.Leave);
            Assert.True(Enemy(jelly).EnemyParent.forceLeave);
        }

        [Fact]
        public void SpeedSettingScalesMovement()
        {
            Host.Start();
            float speed = Plugin.SpeedJelly.Value;
            try
            {
                float[] moved = new float[2];
                for (int i = 0; i < 2; i++)
                {
                    // Runs at speeds 1 and 2 in turn, each on a fresh level.
                    Plugin.SpeedJelly.Value = 1f + i;
                    JellyController jelly = SpawnUnseen(new Vector3(-15f, 0f, 0f));
                    // The cube gets 1.1 s to pass spawning and then 1 s after the order to get
                    // moving before the measured second.
                    Watch(jelly, 1.1f);
                    EnemyDirector.instance.SetInvestigate(new Vector3(18f, 0f, 0f), 50f);
                    Watch(jelly, 1f);
                    Vector3 from = Host.Body(jelly).position;
                    Watch(jelly, 1f);
                    moved[i] = Flat(Host.Body(jelly).position, from);
                }
                // At speed 1 the cube covers 2.2 to 2.6 m in the second, and doubling the setting
                // doubles that to within 5 percent.
                Assert.InRange(moved[0], 2.2f, 2.6f);
                Assert.InRange(moved[1] / moved[0], 1.9f, 2.1f);
            }
            finally
            {
                Plugin.SpeedJelly.Value = speed;
            }
        }
    }
}
