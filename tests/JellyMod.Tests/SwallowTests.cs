/*
 * Covers swallowing players and escaping: a cube pounces, holds players in JellyController.Holding
 * keyed by photon view ID, digests them over time, and lets them go when they mash Jump, are
 * rescued, or the cube dies. Pounce spawns a cube 3 m away and runs until it holds the wanted
 * number of players; MashOut presses Jump every frame and times the escape; Held and Pops read the
 * shared hold table and count pop sounds. Each test sets its level up again through Host.Level(),
 * and config values a test changes are restored in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JellyMod.Tests
{
    /// <summary>Job: swallowing players and escaping.</summary>
    public class SwallowTests
    {

        /// <summary>Spawns a cube of that setup 3 m from the local player and runs until it has pounced on that many players.</summary>
        private static JellyController Pounce(string setup, int held = 1)
        {
            JellyController jelly = Host.Spawn(setup, new Vector3(3f, 0f, 0f));
            // Up to 4 s are allowed for the pounce to land.
            Assert.True(Host.RunUntil(() => jelly.AbsorbedCount == held, 4f));
            return jelly;
        }

        /// <summary>Presses Jump every frame until the player is out; returns the seconds it took.</summary>
        private static float MashOut(PlayerAvatar player)
        {
            // Time.time is read before and after, so the result is the game time the mash took.
            float start = Time.time;
            Assert.True(Host.RunUntil(() =>
            {
                InputManager.Press(InputKey.Jump);
                return !Held(player);
            }, 6f));
            return Time.time - start;
        }

        private static bool Held(PlayerAvatar player) => JellyController.Holding.ContainsKey(player.photonView.ViewID);

        /// <summary>
        /// Pop sounds are counted by AudioSource clips whose names start with JellyPop.
        /// </summary>
        private static int Pops() => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Count(s => s.clip != null && s.clip.name.StartsWith("JellyPop"));

        [Fact]
        public void PounceSwallowsThePlayerWhoMashesOut()
        {
            PlayerAvatar player = Host.Level();
            JellyController jelly = Pounce("Enemy - Jelly");

            Assert.Same(jelly, JellyController.Holding[player.photonView.ViewID]);
            Assert.True(player.tumble.isTumbling);
            Assert.Contains(player.steamID, EnemyDirector.instance.debugNoVision);
            // The cube's core ignores collisions with the held player's tumble collider so the
            // player can sit inside it.
            Assert.True(Physics.GetIgnoreCollision(Host.Core(jelly), player.tumble.GetComponent<Collider>()));
            Host.Run(1.1f);
            Assert.True(Vector3.Distance(player.tumble.rb.position, Host.Core(jelly).bounds.center) < 0.6f);
            // After 1.1 s one digest has taken 2, the Jelly's Damage default.
            Assert.Equal(98, player.playerHealth.health);

            // Jump is pressed every fifth frame, giving up after 600 frames.
            for (int f = 0; Held(player) && f < 600; f++)
            {
                if (f % 5 == 0) InputManager.Press(InputKey.Jump);
                StandInEngine.Frame();
            }
            Assert.True(Host.Logged("Jelly released Local: escaped."));
            Assert.Equal(0, jelly.AbsorbedCount);
            Assert.Empty(EnemyDirector.instance.debugNoVision);
            Assert.False(Physics.GetIgnoreCollision(Host.Core(jelly), player.tumble.GetComponent<Collider>()));
            Assert.Equal(1, Pops());
            // The player leaves with speed above 2 m/s, thrown out of the cube.
            Assert.True(player.tumble.rb.linearVelocity.magnitude > 2f);
        }

        [Fact]
        public void TwoPlayersFitByCountAndPointsTheRestAreKnockedAway()
        {
            PlayerAvatar local = Host.Level();
            PlayerAvatar mate = LevelGenerator.AddPlayer("Mate", new Vector3(0f, 0f, 0.3f), false);
            PlayerAvatar third = LevelGenerator.AddPlayer("Third", new Vector3(0f, 0f, -0.3f), false);
            JellyController jelly = Pounce("Enemy - Jelly", 2);
            Host.Run(0.5f);
            // Only two of the three players are held; the third was knocked away and keeps normal
            // collisions.
            Assert.True(Held(local) && Held(mate) && !Held(third));
            Assert.True(Host.Logged("knocked Third away"));
            Assert.True(Physics.GetIgnoreCollision(Host.Core(jelly), mate.tumble.GetComponent<Collider>()));
            Assert.False(Physics.GetIgnoreCollision(Host.Core(jelly), third.tumble.GetComponent<Collider>()));
            // A player who leaves while inside is forgotten with their avatar.
            int mateId = mate.photonView.ViewID;
            UnityEngine.Object.Destroy(mate.gameObject);
            Host.Run(0.1f);
            // Destroying the mate's avatar removes its entry from Holding and drops the count to
            // 1.
            Assert.False(JellyController.Holding.ContainsKey(mateId));
            Assert.Equal(1, jelly.AbsorbedCount);

            // Held items take points: a big and a medium (12 of 16) leave room for one player only.
            local = Host.Level();
            ValuableObject big;
            // Items per zone is raised to 2 while the cube and the two valuables are set up, and
            // put back to 1 afterwards.
            Plugin.PatrolItemsPerZone.Value = 2;
            try
            {
                jelly = Host.Spawn("Enemy - Jelly", new Vector3(0f, 0f, -5f));
                big = LevelGenerator.SpawnValuable(ValuableVolume.Type.Big, new Vector3(0f, 0.5f, -5f));
                LevelGenerator.SpawnValuable(ValuableVolume.Type.Medium, new Vector3(0.3f, 0.5f, -5f));
                mate = LevelGenerator.AddPlayer("Mate", new Vector3(0f, 0f, 0.5f), false);
                // The mate is added after the items, so the points they take leave no room and the
                // mate is knocked away.
                Assert.True(Host.RunUntil(() => Host.Logged("knocked Mate away"), 5f));
            }
            finally
            {
                Plugin.PatrolItemsPerZone.Value = 1;
            }
            Assert.True(Held(local) && !Held(mate));
            Assert.Equal(2, jelly.HeldItemCount);
            Host.Run(0.3f);
            Assert.True(Vector3.Distance(mate.tumble.rb.position, Host.Core(jelly).bounds.center) > 2f);
            Assert.Equal(100, mate.playerHealth.health);
            // The held player also ignores collisions with the held item.
            Assert.True(Physics.GetIgnoreCollision(local.tumble.GetComponent<Collider>(), big.GetComponent<Collider>()));
            // It leaves the knocked player alone for a while, even standing next to it.
            mate.tumble.TumbleSet(false, false);
            mate.transform.position = Host.Core(jelly).bounds.center + Vector3.forward * 2f;
            Host.Run(3f);
            Assert.Single(Host.Log, l => l.Contains("knocked Mate away"));
            Assert.NotEqual(JellyController.State.Chase, jelly.currentState);
        }

        [Fact]
        public void DigestHurtsByTheVariantsSettingAndTheShieldBlocksOtherHurt()
        {
            PlayerAvatar player = Host.Level();
            JellyController jammy = Pounce("Enemy - Jammy");
            // While held, a 50 damage hit is blocked by the shield.
            player.playerHealth.Hurt(50, false, -1, false);
            Assert.Equal(100, player.playerHealth.health);
            Host.Run(2.05f);
            // 2.05 s of digesting took 8, two digests at the Jammy's default Damage of 4.
            Assert.Equal(92, player.playerHealth.health);
            Assert.True(Host.Logged("Jelly shielded Local from 50 damage"));

            int damage = Plugin.DamageJammy.Value;
            // With DamageJammy at 0 a further 2 s of digesting takes nothing.
            Plugin.DamageJammy.Value = 0;
            try
            {
                Host.Run(2f);
                Assert.Equal(92, player.playerHealth.health);
            }
            finally
            {
                Plugin.DamageJammy.Value = damage;
            }
            jammy.gameObject.SetActive(false);
            // With the Jammy inactive the shield is gone and 50 damage lands: 92 minus 50 gives
            // 42.
            player.playerHealth.Hurt(50, false, -1, false);
            Assert.Equal(42, player.playerHealth.health);
        }

        [Fact]
        public void MashCountsOncePer80msTimesStrengthAndTheEscapeeIsImmuneForAWhile()
        {
            PlayerAvatar player = Host.Level();
            JellyController jelly = Pounce("Enemy - Jelly");
            // After escaping, the player is left alone for 3 s.
            jelly.escapeImmunityTime = 3f;
            // Jump is pressed every frame but only counted once per 80 ms, so the escape takes 3.3
            // to 3.8 s.
            Assert.InRange(MashOut(player), 3.3f, 3.8f);
            // The player stands 2 m from the cube: it leaves them alone until the immunity ends.
            Func<bool> near = () =>
            {
                if (jelly.currentState != JellyController.State.Pounce && !Held(player))
                {
                    player.tumble.TumbleSet(false, false);
                    // Whenever it is not pouncing and the player is free, the player is stood up 2
                    // m to the right of the cube at floor level.
                    player.transform.position = Vector3.Scale(Host.Core(jelly).bounds.center, new Vector3(1f, 0f, 1f)) + Vector3.right * 2f;
                }
                return Held(player);
            };
            // No grab in the first 2.8 s, then one within 2 s more, after the 3 s immunity ends.
            Assert.False(Host.RunUntil(near, 2.8f));
            Assert.True(Host.RunUntil(near, 2f));

            player = Host.Level();
            // With Strength upgrade 5 each mash counts for more, so the escape drops to 1.55 to
            // 1.8 s.
            StatsManager.instance.playerUpgradeStrength[player.steamID] = 5;
            Pounce("Enemy - Jelly");
            Assert.InRange(MashOut(player), 1.55f, 1.8f);
        }

        [Fact]
        public void TeammatesGrabFillsTheMeterOnlyWithRescueGrabHelps()
        {
            PlayerAvatar local = Host.Level();
            JellyController jelly = Pounce("Enemy - Jelly");
            Vector3 cube = Host.Core(jelly).bounds.center;
            // The mate stands on the floor 2.5 m from the cube's centre, and its camera is turned
            // to look straight at it.
            PlayerAvatar mate = LevelGenerator.AddPlayer("Mate", cube + new Vector3(0f, -cube.y, 2.5f), false);
            Transform eye = mate.localCamera.transform;
            eye.rotation = Quaternion.LookRotation(cube - eye.position);
            // Strong enough to hold the cube (stunned), so it doesn't pounce on the teammate meanwhile.
            mate.physGrabber.grabStrength = 6f;
            // The ray check grabs the cube, and the assert confirms the grabbed object is the
            // cube's own.
            mate.physGrabber.RayCheck(true);
            Assert.Same(jelly.GetComponent<Enemy>().Rigidbody.physGrabObject, mate.physGrabber.grabbedPhysGrabObject);

            Plugin.RescueGrabHelps.Value = false;
            try
            {
                // With RescueGrabHelps off the grab does not free the player within 3 s.
                Assert.False(Host.RunUntil(() => !Held(local), 3f));
            }
            finally
            {
                Plugin.RescueGrabHelps.Value = true;
            }
            // Once it is on again, the same grab frees the player within 3 s.
            Assert.True(Host.RunUntil(() => !Held(local), 3f));
            Assert.True(Host.Logged("Jelly released Local: escaped."));
        }

        [Fact]
        public void InsideTintAndMuffleThenDeathReleasesAllWithTwoSecondsOfSafety()
        {
            PlayerAvatar local = Host.Level();
            PlayerAvatar mate = LevelGenerator.AddPlayer("Mate", new Vector3(0f, 0f, 0.3f), false);
            JellyController jelly = Pounce("Enemy - Jelly", 2);
            Host.Run(0.1f);
            Image tint = RenderTextureMain.instance.GetComponentInChildren<Image>();
            // 0.1 s in, the tint is still fading in at 0.01 to 0.15 alpha.
            Assert.InRange(tint.color.a, 0.01f, 0.15f);
            Host.Run(0.4f);
            Assert.True(tint.enabled);
            // By 0.5 s it has the cube's haze colour at alpha 0.2, the TintJelly default.
            Assert.Equal(new Color(jelly.hazeColor.r, jelly.hazeColor.g, jelly.hazeColor.b, 0.2f), tint.color);
            AudioLowPassLogic voice = mate.voiceChat.lowPassLogic;
            // The held mate's voice is cut to 725 Hz and 0.8 volume, the Inside defaults.
            Assert.Equal(725f, voice.GetComponent<AudioLowPassFilter>().cutoffFrequency);
            Assert.Equal(0.8f, voice.GetComponent<AudioSource>().volume, 3);

            GameObject pit = new GameObject("Pit");
            pit.transform.position = Host.Core(jelly).bounds.center;
            // A trigger death pit with 1000 enemy damage placed on the cube's centre kills it.
            pit.AddComponent<BoxCollider>().isTrigger = true;
            pit.AddComponent<HurtCollider>().deathPit = true;
            pit.GetComponent<HurtCollider>().enemyDamage = 1000;
            Assert.True(Host.RunUntil(() => jelly.AbsorbedCount == 0, 0.5f));
            Assert.True(Host.Logged("Jelly released Mate: Jelly died."));
            Assert.False(Held(local) || Held(mate));
            Assert.Empty(EnemyDirector.instance.debugNoVision);
            // Just after release a 30 damage hit is blocked, the two seconds of safety.
            local.playerHealth.Hurt(30, false, -1, false);
            Assert.Equal(100, local.playerHealth.health);
            Host.Run(2.1f);
            Assert.False(tint.enabled);
            Assert.Equal(1f, voice.GetComponent<AudioSource>().volume);
            // After 2.1 s the tint and voice are back to normal and the same hit takes 30.
            local.playerHealth.Hurt(30, false, -1, false);
            Assert.Equal(70, local.playerHealth.health);
        }

        [Fact]
        public void EscapeHintShowsOncePerSaveUnlessAlwaysOrNever()
        {
            // A fresh save name each run, so the hint list on disk has never seen it.
            string save = "save-" + Guid.NewGuid().ToString("N");
            string list = Path.Combine(Paths.ConfigPath, "Jelly.hints.txt");
            Host.Start();
            Plugin.HintMode mode = Plugin.EscapeHintMode.Value;
            try
            {
                // The first time in this save the hint shows and the save is added to the list
                // file.
                Assert.Equal("Mash <color=#fff><u><b>space</b></u></color> to escape!", Hint(save));
                Assert.Contains(save, File.ReadAllLines(list));
                // The same save shows an empty hint the second time.
                Assert.Equal("", Hint(save));
                Plugin.EscapeHintMode.Value = Plugin.HintMode.Always;
                Assert.Contains("space", Hint(save));
                Plugin.EscapeHintMode.Value = Plugin.HintMode.Never;
                // In Never mode a new save shows nothing and is not added to the list.
                Assert.Equal("", Hint(save + "-new"));
                Assert.DoesNotContain(save + "-new", File.ReadAllLines(list));
            }
            finally
            {
                Plugin.EscapeHintMode.Value = mode;
            }
        }

        /// <summary>The HUD text while the local player is inside a cube, playing that save.</summary>
        private static string Hint(string save)
        {
            Host.Level();
            StatsManager.instance.saveFileCurrent = save;
            Pounce("Enemy - Jelly");
            StandInEngine.Frame();
            // The hint is read from the item info message text after one frame inside the cube.
            return ItemInfoUI.instance.messageText;
        }
    }
}
