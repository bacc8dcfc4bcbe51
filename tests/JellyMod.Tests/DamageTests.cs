/*
 * Checks which hits hurt the Jelly by sending each one through the game's own damage paths: direct
 * Hurt calls, explosions, hurt colliders, grenades, a spewer's acid and a fall out of the level. A
 * Harmony postfix on JellyAnimationController.Jiggle adds to a static counter, which tells an
 * ignored hit apart from no hit at all. xUnit builds a new instance for every test, so the
 * constructor patches only the first time. Spawn zeroes the counter after the spawn period, and a
 * full Jelly has 300 health.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace JellyMod.Tests
{
    /// <summary>Job 7: damage rules, each hit sent through the game's own paths.</summary>
    public class DamageTests
    {
        /// <summary>
        /// Cubes here spawn at this point, about 37 m from where Spawn moves the player.
        /// </summary>
        private static readonly Vector3 At = new Vector3(8f, 0f, 8f);
        /// <summary>
        /// Static because the postfix is a static method shared by every test instance.
        /// </summary>
        private static int _jiggles;
        private static bool _counting;

        public DamageTests()
        {
            Host.Start();
            // The flag keeps the patch from being applied again for each new instance, while
            // Host.Start still runs every time.
            if (_counting) return;
            _counting = true;
            new Harmony("JellyMod.Tests.Jiggles").Patch(AccessTools.Method(typeof(JellyAnimationController), "Jiggle"),
                postfix: new HarmonyMethod(typeof(DamageTests), nameof(CountJiggle)));
        }

        private static void CountJiggle() => _jiggles++;

        /// <summary>A fresh level, the local player far away, a cube of that setup at At past its spawn state.</summary>
        private static EnemyHealth Spawn(int seed, string setup = "Enemy - Jelly")
        {
            // Moving the player far off keeps the cube from seeing it, so no chase adds to what is
            // measured.
            Host.Level(seed).transform.position = new Vector3(-18f, 0f, -18f);
            JellyController jelly = Host.Spawn(setup, At);
            // 1.2 s takes the cube past its spawn state, and any jiggle from that time is wiped.
            Host.Run(1.2f);
            _jiggles = 0;
            return jelly.GetComponent<EnemyHealth>();
        }

        private static Vector3 Centre(Component cube) => cube.GetComponent<Enemy>().Rigidbody.transform.position;

        /// <summary>A hurt collider box of that size around the spot, as a saw, a pit or the like places one.</summary>
        private static HurtCollider Collider(Vector3 at, float size, int damage)
        {
            GameObject go = new GameObject("Hurt Collider") { transform = { position = at } };
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = Vector3.one * size;
            box.isTrigger = true;
            HurtCollider hurt = go.AddComponent<HurtCollider>();
            hurt.enemyDamage = damage;
            return hurt;
        }

        [Fact]
        public void IgnoresAnOutsideHitButAnExplosionInsideKillsIt()
        {
            EnemyHealth health = Spawn(7);
            // A direct hit from outside leaves health at its full 300 and logs the immunity.
            health.Hurt(120, Vector3.forward);
            Assert.Equal(300, health.healthCurrent);
            Assert.True(Host.Logged("Jelly shrugged off 120 damage (immune)."));

            // An explosion at the centre carries only 10 damage yet takes all 300 health.
            ParticlePrefabExplosion.Spawn(Centre(health), 0.5f, 10);
            Host.Run(0.1f);
            Assert.Equal(0, health.healthCurrent);
            Assert.True(Host.Logged("Jelly died."));
        }

        [Fact]
        public void OutsideHitsOnlyJiggleItAtMostEveryQuarterSecond()
        {
            EnemyHealth health = Spawn(71);
            health.Hurt(10, Vector3.forward);
            // Two hits in the same instant and a third 0.1 s later give one jiggle. The fourth,
            // 0.3 s after the first, gives the second.
            health.Hurt(10, Vector3.forward);
            Host.Run(0.1f);
            health.Hurt(10, Vector3.forward);
            Assert.Equal(1, _jiggles);
            Host.Run(0.2f);
            health.Hurt(10, Vector3.forward);
            Assert.Equal(2, _jiggles);

            // After another 0.3 s, a plain hurt collider over the centre counts as an outside hit:
            // a third jiggle and no damage.
            Host.Run(0.3f);
            Collider(Centre(health), 1f, 50);
            Host.Run(0.1f);
            Assert.Equal(3, _jiggles);
            Assert.Equal(300, health.healthCurrent);
        }

        [Fact]
        public void PitAndExtractionCollidersHurtItAndExplosionsOnlyFromInside()
        {
            EnemyHealth health = Spawn(72);
            // A 2.5 m explosion 2.5 m off reaches the cube but went off outside it, so it only
            // jiggles the cube.
            ParticlePrefabExplosion.Spawn(Centre(health) + new Vector3(2.5f, 0f, 0f), 2.5f, 500);
            Host.Run(0.3f);
            Assert.Equal(1, _jiggles);
            Assert.Equal(300, health.healthCurrent);
            // Just outside the visible cube, though within absorbRadius of its centre.
            ParticlePrefabExplosion.Spawn(Centre(health) + new Vector3(1.3f, 0f, 0f), 1f, 500);
            Host.Run(0.3f);
            Assert.Equal(2, _jiggles);
            Assert.Equal(300, health.healthCurrent);

            HurtCollider pit = Collider(At, 6f, 30);
            // A death-pit collider is let through: 30 damage takes 300 to 270.
            pit.deathPit = true;
            Host.Run(0.1f);
            Assert.Equal(270, health.healthCurrent);
            // Destroying the pit keeps it from hitting again during the extraction check.
            Object.Destroy(pit.gameObject);

            ExtractionPoint point = RoundDirector.instance.extractionPointList[0].GetComponent<ExtractionPoint>();
            // The cube is moved onto the first extraction point, which then starts extracting. Its
            // hurt colliders take 100, from 270 to 170.
            health.GetComponent<Enemy>().EnemyTeleported(point.transform.position);
            point.currentState = ExtractionPoint.State.Extracting;
            Host.Run(0.1f);
            Assert.Equal(170, health.healthCurrent);
            Assert.True(Host.Logged("Jelly hit by a pit (Hurt Collider): damage allowed.") && Host.Logged("Jelly hit by the extraction point (Hurt Colliders): damage allowed."));
        }

        [Fact]
        public void ShockwaveGrenadeKillsItOnlyGoingOffInside()
        {
            EnemyHealth health = Spawn(73);
            // The outside grenade goes first, so the cube is still alive when the inside one is
            // checked.
            foreach (Vector3 offset in new[] { new Vector3(3f, 0f, 0f), Vector3.zero })
            {
                PhysGrabObject grenade = LevelGenerator.SpawnItem("Shockwave", SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, Centre(health) + offset);
                grenade.gameObject.AddComponent<ItemGrenadeShockwave>();
                ItemGrenade fuse = grenade.GetComponent<ItemGrenade>();
                // A 0.3 s fuse inside a 0.4 s run lets it go off, and Unity's == then reports the
                // destroyed grenade as null.
                fuse.tickTime = 0.3f;
                fuse.isActive = true;
                Host.Run(0.4f);
                Assert.True(grenade == null);
                Assert.Equal(offset == Vector3.zero ? 0 : 300, health.healthCurrent);
            }
            Assert.True(Host.Logged("shockwave grenade went off inside it: killed."));
        }

        [Fact]
        public void SpewerAcidInsideHurtsEveryTenthSecondAndAFullStreamKills()
        {
            PlayerAvatar player = Host.Level(74);
            JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(0f, 0f, 3f));
            EnemyHealth health = jelly.GetComponent<EnemyHealth>();
            // Up to 300 frames for the cube to swallow the local player.
            for (int i = 0; i < 300 && jelly.AbsorbedCount == 0; i++) StandInEngine.Frame();
            Assert.True(jelly.IsAbsorbed(player));

            GameObject mouth = new GameObject("Spewer");
            // Parented to the swallowed player's visuals, the mouth sits inside the cube.
            mouth.transform.SetParent(player.playerAvatarVisuals.transform, false);
            EnemySlowMouthAttached spewer = mouth.AddComponent<EnemySlowMouthAttached>();
            spewer.state = EnemySlowMouthAttached.State.Puke;
            Host.Run(0.5f);
            spewer.state = EnemySlowMouthAttached.State.Attached;
            Host.Run(0.2f);
            // Half a second of acid takes 5 health, one per tenth of a second, and stopping early
            // leaves the cube alive.
            Assert.Equal(295, health.healthCurrent);
            Assert.True(Host.Logged("Spewer acid stream inside Jelly stopped early (0.5 s), Jelly survives."));

            spewer.state = EnemySlowMouthAttached.State.Puke;
            Host.Run(1f);
            // A full second takes 10 more, down to 285, and ending a stream that lasted 1.0 s
            // kills the cube.
            Assert.Equal(285, health.healthCurrent);
            spewer.state = EnemySlowMouthAttached.State.Attached;
            Host.Run(0.2f);
            Assert.Equal(0, health.healthCurrent);
            Assert.True(Host.Logged("Jelly dissolved by a full Spewer acid stream inside it (1.0 s)."));
        }

        [Fact]
        public void OutOfLevelKillPutsItBackOnItsLastGoodSpotOrKillsItWithoutOne()
        {
            // A Mini-Jammy: the placeholder Jelly's body sits 1 m above the floor, past the 0.6 m a good spot allows.
            EnemyHealth health = Spawn(75, JellyVariants.MiniPrefabName);
            Enemy enemy = health.GetComponent<Enemy>();
            Vector3 spot = Centre(health);
            // With grounding off for 3 s, the cube walks away without reaching a new good spot, so
            // spot stays its last good one.
            enemy.Grounded.GroundedDisable(3f);
            EnemyDirector.instance.SetInvestigate(spot + new Vector3(4f, 0f, 0f), 10f);
            Host.Run(1.5f);
            Assert.True(Vector3.Distance(spot, Centre(health)) > 1.5f, "it left the spot, off the ground");
            // Dropped 20 m, the out-of-level hit restores full health and puts the cube back
            // within 0.1 m of spot.
            enemy.Rigidbody.rb.position += Vector3.down * 20f;
            health.Hurt(99999, Vector3.down);
            Assert.Equal(health.health, health.healthCurrent);
            Assert.True(Vector3.Distance(spot, Centre(health)) < 0.1f);
            Assert.True(Host.Logged("(out of the level); put back at"));

            // With no navmesh left, the new cube has no good spot to return to, so the same hit
            // kills it.
            NavMesh.ClearSurfaces();
            EnemyHealth lost = Host.Spawn("Enemy - Jelly", new Vector3(-8f, 0f, -8f)).GetComponent<EnemyHealth>();
            Host.Run(0.5f);
            lost.Hurt(99999, Vector3.down);
            Assert.Equal(0, lost.healthCurrent);
            Assert.True(Host.Logged("Jelly fell out of the level and couldn't be put back: killed."));
        }

        [Fact]
        public void FreshMiniJammyShrugsOffAllowedHitsForASecondAndAHalf()
        {
            EnemyHealth jammy = Spawn(76, "Enemy - Jammy");
            // An inside explosion kills the Jammy, which splits into two Mini-Jammies within 0.5
            // s.
            ParticlePrefabExplosion.Spawn(Centre(jammy), 0.5f, 10);
            Host.Run(0.5f);
            JellyController[] minis = Object.FindObjectsByType<JellyController>(FindObjectsSortMode.None).Where(j => j.IsMini).ToArray();
            Assert.Equal(2, minis.Length);
            EnemyHealth mini = minis[0].GetComponent<EnemyHealth>();

            ParticlePrefabExplosion.Spawn(Centre(mini), 0.3f, 10);
            Host.Run(0.1f);
            // About 0.6 s after the split, the mini is still protected.
            Assert.Equal(mini.health, mini.healthCurrent);
            Assert.True(Host.Logged("fresh Mini-Jammy shrugged off 10 damage (split protection)."));

            Host.Run(1.2f);
            ParticlePrefabExplosion.Spawn(Centre(mini), 0.3f, 10);
            Host.Run(0.1f);
            // About 1.8 s after the split, past the 1.5 s, the same small inside explosion kills
            // it.
            Assert.Equal(0, mini.healthCurrent);
        }
    }
}
