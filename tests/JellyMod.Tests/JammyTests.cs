/*
 * Tests the Jammy variant and its Mini-Jammy: splitting into minis on death, how both prefabs are
 * built and registered, the enemy pick, a crush by extraction, a mini's behaviour in a cart,
 * grabbing it with strength upgrades, and removal after a despawn. Each test starts a level
 * through Host, seeds UnityEngine.Random where the outcome depends on chance, and steps the
 * simulation with StandInEngine.Frame or Host.Run. Plugin settings a test changes are put back in
 * a finally block, so a failed assert never leaves them changed for the next test.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace JellyMod.Tests
{
    /// <summary>Job: Jammy and Mini-Jammy.</summary>
    public class JammyTests
    {
        /// <summary>
        /// Every JellyController in the scene whose IsMini is set, in no particular order; tests
        /// only count them or check each one.
        /// </summary>
        private static JellyController[] Minis() =>
            Object.FindObjectsByType<JellyController>(FindObjectsSortMode.None).Where(c => c.IsMini).ToArray();

        private static EnemyParent Parent(JellyController jelly) => jelly.GetComponent<Enemy>().EnemyParent;

        /// <summary>
        /// Drops the height so offsets and distances are measured on the floor plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>A death pit under the cube for one frame.</summary>
        private static void KillInPit(JellyController jelly)
        {
            // A 3 m death-pit trigger centred on the cube's body, with 1000 enemy damage, is
            // enough to kill it in one frame.
            GameObject pit = new GameObject("Pit");
            pit.transform.position = Host.Body(jelly).position;
            BoxCollider box = pit.AddComponent<BoxCollider>();
            box.size = Vector3.one * 3f;
            box.isTrigger = true;
            HurtCollider hurt = pit.AddComponent<HurtCollider>();
            hurt.deathPit = true;
            hurt.enemyDamage = 1000;
            StandInEngine.Frame();
            // The pit is removed after that frame so it cannot also catch whatever appears at the
            // spot afterwards.
            Object.Destroy(pit);
        }

        /// <summary>Runs frames until the mini's cart phase is the given one; returns how long it took.</summary>
        private static float RunUntil(JellyController mini, JellyController.CartPhase phase, float limit = 35f)
        {
            // Steps frames until the phase is reached or limit seconds pass; the assert fails on
            // timeout, so the returned time is only used when the phase was reached.
            float start = Time.time;
            while (mini.CurrentCartPhase != phase && Time.time - start < limit) StandInEngine.Frame();
            Assert.Equal(phase, mini.CurrentCartPhase);
            return Time.time - start;
        }

        [Fact]
        public void DeadJammySplitsIntoMiniJammiesThatComeInAndPopOutward()
        {
            Host.Level();
            Random.InitState(3);
            Vector3 centre = new Vector3(8f, 0f, 8f);
            JellyController jammy = Host.Spawn(JellyVariants.JammyPrefabName, centre);
            Host.Run(0.5f);
            // Two more frames let the split run after the death.
            KillInPit(jammy);
            StandInEngine.Frame();
            StandInEngine.Frame();

            Assert.False(Parent(jammy).Spawned);
            JellyController[] minis = Minis();
            Assert.Equal(2, minis.Length);
            foreach (JellyController mini in minis)
            {
                Assert.True(Parent(mini).Spawned);
                Vector3 offset = Flat(Host.Body(mini).position - centre);
                // Each mini sits at splitSpread from the Jammy's centre, to 2 decimals, and moves
                // outward and upward from it.
                Assert.Equal(mini.splitSpread, offset.magnitude, 2);
                Assert.True(Vector3.Dot(Host.Body(mini).linearVelocity, offset) > 0f && Host.Body(mini).linearVelocity.y > 0f);
            }
            // A negative dot product puts the two minis on opposite sides of the centre.
            Assert.True(Vector3.Dot(Host.Body(minis[0]).position - centre, Host.Body(minis[1]).position - centre) < 0f);
        }

        [Fact]
        public void VariantsAreBuiltOnceFromTheJellyPrefab()
        {
            Host.Start();
            GameObject jelly = NetworkPrefabs.Prefabs["Enemies/Enemy - Jelly"];
            GameObject jammy = JellyVariants.JammyPrefab;
            GameObject mini = JellyVariants.MiniPrefab;
            EnemySetup jammySetup = Enemies.RegisteredEnemies.Single(s => s.name == JellyVariants.JammySetupName);
            // The Jammy setup registers exactly one spawn object, which is the very Jammy prefab.
            Assert.Same(jammy, jammySetup.spawnObjects.Single().Prefab);
            Assert.Equal("Jammy", jammy.GetComponent<EnemyParent>().enemyName);
            Assert.Equal(EnemyParent.Difficulty.Difficulty3, jammy.GetComponent<EnemyParent>().difficulty);
            JellyController jammyJelly = jammy.GetComponentInChildren<JellyController>(true);
            Assert.Equal(JellyController.Variant.Jammy, jammyJelly.variant);
            Assert.Equal(4, jammyJelly.damagePerTick);
            // The haze colour has blue and red channels both above green.
            Assert.True(jammyJelly.hazeColor.b > jammyJelly.hazeColor.g && jammyJelly.hazeColor.r > jammyJelly.hazeColor.g);
            Material jellyMaterial = jelly.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
            Material jammyMaterial = jammy.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
            // The Jammy gets its own material with its own one-pixel texture, so recolouring it
            // leaves the Jelly's material as it was.
            Assert.NotSame(jellyMaterial, jammyMaterial);
            Assert.Equal("Jelly_BaseColorAlpha", jellyMaterial.mainTexture.name);
            Assert.Equal("Jammy_BaseColorAlpha", jammyMaterial.mainTexture.name);
            Assert.Equal(1, jammyMaterial.mainTexture.width);

            // The Mini-Jammy: a network prefab with its own setup, never an enemy of the pick.
            Assert.Same(mini, NetworkPrefabs.Prefabs["Enemies/Enemy - Mini Jammy"]);
            // The mini is a network prefab with a setup, but no registered enemy setup spawns it,
            // so the enemy pick never yields one.
            Assert.Same(mini, JellyVariants.MiniSetup.spawnObjects.Single().Prefab);
            Assert.DoesNotContain(Enemies.RegisteredEnemies, s => s.spawnObjects.Any(r => r.Prefab == mini));
            EnemyRigidbody jellyBody = jelly.GetComponentInChildren<EnemyRigidbody>(true);
            EnemyRigidbody miniBody = mini.GetComponentInChildren<EnemyRigidbody>(true);
            // The mini's body scale is the Jelly's scaled by MiniSize, to 4 decimals.
            Assert.Equal(jellyBody.transform.localScale.x * Plugin.MiniSize.Value, miniBody.transform.localScale.x, 4);
            Assert.Equal(100, mini.GetComponentInChildren<EnemyHealth>(true).health);
            // The mini owns its grab-force asset, so changing its amount leaves the Jelly's
            // untouched.
            Assert.NotSame(jellyBody.grabForceNeeded, miniBody.grabForceNeeded);
            Assert.Equal(7.8f, miniBody.grabForceNeeded.amount, 3); // 2 GrabUpgrades
            // Half the Jelly's mass and room for one item.
            Assert.Equal(jellyBody.rb.mass / 2f, miniBody.rb.mass);
            Assert.Equal(1, mini.GetComponentInChildren<JellyController>(true).maxContents);

            // Loading the bundles again must reuse the same prefabs and add no prefab or enemy
            // entries.
            int prefabs = NetworkPrefabs.Prefabs.Count, enemies = Enemies.RegisteredEnemies.Count;
            BundleLoader.LoadAllBundles();
            Assert.Same(jammy, JellyVariants.JammyPrefab);
            Assert.Same(mini, JellyVariants.MiniPrefab);
            Assert.Equal(prefabs, NetworkPrefabs.Prefabs.Count);
            Assert.Equal(enemies, Enemies.RegisteredEnemies.Count);
        }

        [Fact]
        public void DisabledJammyIsLeftOutOfTheEnemyPick()
        {
            Host.Level();
            // The seed makes 20 picks from both setups reliably include the Jammy.
            Random.InitState(5);
            EnemySetup jelly = Enemies.RegisteredEnemies.Single(s => s.name == "Enemy - Jelly");
            EnemySetup jammy = Enemies.RegisteredEnemies.Single(s => s.name == JellyVariants.JammySetupName);
            // PickEnemies adds to enemyList, so this list is read after each round of picks.
            List<EnemySetup> picked = EnemyDirector.instance.enemyList;
            for (int i = 0; i < 20; i++) EnemyDirector.instance.PickEnemies(new List<EnemySetup> { jelly, jammy });
            Assert.Contains(jammy, picked);
            picked.Clear();
            Plugin.JammyEnabled.Value = false;
            try
            {
                for (int i = 0; i < 20; i++) EnemyDirector.instance.PickEnemies(new List<EnemySetup> { jelly, jammy });
                // With JammyEnabled off, every pick from the pair is the Jelly.
                Assert.All(picked, s => Assert.Same(jelly, s));
                // Alone on the list, it is still picked.
                EnemyDirector.instance.PickEnemies(new List<EnemySetup> { jammy });
                Assert.Same(jammy, picked.Last());
            }
            finally
            {
                Plugin.JammyEnabled.Value = true;
            }
        }

        [Fact]
        public void SplitFollowsSplitCountAndMinisIgnorePlayersForTheirGrace()
        {
            PlayerAvatar player = Host.Level();
            Random.InitState(4);
            Vector3 centre = new Vector3(0f, 0f, 2.5f);
            // Three minis are asked for; the finally puts the count back to 2 even if spawning
            // throws.
            Plugin.JammySplitCount.Value = 3;
            try
            {
                JellyController jammy = Host.Spawn(JellyVariants.JammyPrefabName, centre);
                Host.Run(0.3f);
                KillInPit(jammy);
                StandInEngine.Frame();
            }
            finally
            {
                Plugin.JammySplitCount.Value = 2;
            }
            JellyController[] minis = Minis();
            Assert.Equal(3, minis.Length);
            Vector3 sum = Vector3.zero;
            foreach (JellyController mini in minis) sum += Flat(Host.Body(mini).position - centre);
            // Equal offsets spread evenly round the centre cancel out: three at 120 degrees sum to
            // nearly zero.
            Assert.True(sum.magnitude < 0.05f); // an even ring

            // The player 2.5 m away is left alone for the grace, then hunted.
            float start = Time.time;
            // For 2.8 s no mini may chase or pounce on the player 2.5 m away; within 2 s more, one
            // must chase, pounce or have absorbed him.
            while (Time.time - start < 2.8f)
            {
                StandInEngine.Frame();
                Assert.All(minis, m => Assert.True(m.currentState != JellyController.State.Chase && m.currentState != JellyController.State.Pounce));
            }
            Host.Run(2f);
            Assert.Contains(minis, m => m.currentState == JellyController.State.Chase || m.currentState == JellyController.State.Pounce || m.AbsorbedCount > 0);
        }

        [Fact]
        public void JammyCrushedByTheExtractionLeavesNoMinis()
        {
            Host.Level();
            ExtractionPoint point = RoundDirector.instance.extractionPointList[0].GetComponent<ExtractionPoint>();
            // The Jammy stands on the first extraction point, which is then switched to
            // Extracting.
            JellyController jammy = Host.Spawn(JellyVariants.JammyPrefabName, point.transform.position);
            Host.Run(0.5f);
            point.currentState = ExtractionPoint.State.Extracting;
            Host.Run(2f);
            Assert.False(Parent(jammy).Spawned);
            // Crushed this way it leaves no Mini-Jammy among the spawned enemies.
            Assert.DoesNotContain(EnemyDirector.instance.enemiesSpawned, p => p.name == JellyVariants.MiniPrefabName);
        }

        [Fact]
        public void MiniInACartCalmsWarnsThenLeapsOutWithAnItemAndFlees()
        {
            PlayerAvatar player = Host.Level();
            Random.InitState(1);
            // Heavier minis and a faster escape are set here and restored in the finally.
            Plugin.MiniMass.Value = 4f;
            Plugin.MiniCartEscapeSpeed.Value = 3f;
            try
            {
                Host.Cart(new Vector3(4f, 0f, 0f));
                JellyController mini = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(4f, 0f, 0f));
                // The mini must settle into Calm within 3.5 s, and its mass must be the 4 set
                // above.
                RunUntil(mini, JellyController.CartPhase.Calm, 3.5f);
                Assert.Equal(4f, Host.Body(mini).mass);
                // A valuable 0.4 m from the mini in the cart; it is not taken while calm, which
                // lasts 10 to 30.1 s.
                LevelGenerator.SpawnValuable(ValuableVolume.Type.Small, new Vector3(4.4f, 0.3f, 0f));
                float calm = RunUntil(mini, JellyController.CartPhase.Warn);
                Assert.InRange(calm, 10f, 30.1f);
                Assert.Equal(0, mini.HeldItemCount);

                // Bumps grow through the warning.
                float early = 0f, late = 0f, warn = 0f;
                // The warning is sampled frame by frame: the top horizontal speed in its first
                // second against that after its second second.
                while (mini.CurrentCartPhase == JellyController.CartPhase.Warn && warn < 5f)
                {
                    StandInEngine.Frame();
                    warn += Time.deltaTime;
                    float speed = Flat(Host.Body(mini).linearVelocity).magnitude;
                    if (warn < 1f) early = Mathf.Max(early, speed);
                    else if (warn > 2f) late = Mathf.Max(late, speed);
                }
                // The warning lasts about 3 s, later bumps are over 1.5 times the early ones, and
                // it ends in Flee holding the valuable.
                Assert.InRange(warn, 2.9f, 3.1f);
                Assert.True(late > early * 1.5f, $"bumps {early} then {late}");
                Assert.Equal(JellyController.CartPhase.Flee, mini.CurrentCartPhase);
                Assert.Equal(1, mini.HeldItemCount);

                // Fleeing, the mini gains over 5 m on the player in 1.3 s, heads at least 15 m
                // away, at chaseSpeed times 3, the MiniCartEscapeSpeed set above.
                float before = Flat(Host.Body(mini).position - player.transform.position).magnitude;
                Host.Run(1.3f);
                Assert.True(Flat(Host.Body(mini).position - player.transform.position).magnitude > before + 5f);
                Enemy enemy = mini.GetComponent<Enemy>();
                Assert.True(Vector3.Distance(enemy.NavMeshAgent.GetDestination(), player.transform.position) >= 15f);
                Assert.Equal(mini.chaseSpeed * 3f, enemy.NavMeshAgent.Agent.speed, 3);
            }
            finally
            {
                Plugin.MiniMass.Value = 1.5f;
                Plugin.MiniCartEscapeSpeed.Value = 1.8f;
            }
        }

        [Fact]
        public void CartEscapeIsStoppedByAGrabAndStartsWhenTheMiniIsLeftAlone()
        {
            PlayerAvatar player = Host.Level();
            Random.InitState(9);
            Host.Cart(new Vector3(0f, 0f, 2.5f));
            JellyController mini = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(0f, 0f, 2.5f));
            RunUntil(mini, JellyController.CartPhase.Warn);
            Transform camera = player.localCamera.transform;
            // Aiming at the body's centre of mass and pressing grab during the warning stops the
            // escape and returns the mini to Calm.
            camera.rotation = Quaternion.LookRotation(Host.Body(mini).worldCenterOfMass - camera.position);
            InputManager.Press(InputKey.Grab);
            Host.Run(2f);
            Assert.True(Host.Logged("escape was stopped by a grab"));
            Assert.Equal(JellyController.CartPhase.Calm, mini.CurrentCartPhase);

            // Alone in a cart 15 m from the player, it leaves after 8 s, before any calm could run out.
            Host.Level();
            Host.Cart(new Vector3(15f, 0f, 0f));
            mini = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(15f, 0f, 0f));
            RunUntil(mini, JellyController.CartPhase.Calm, 3.5f);
            Assert.InRange(RunUntil(mini, JellyController.CartPhase.Flee), 7.9f, 8.4f);
            Assert.True(Host.Logged("left alone in the cart"));
        }

        [Fact]
        public void MiniIsHeldByAPlayerWithTheStrengthUpgradesOfGrabUpgrades()
        {
            // [MiniJammy] GrabUpgrades is 2: a pull of 6 x 1.4 holds it, 6 x 1.2 doesn't.
            foreach (int upgrades in new[] { 1, 2 })
            {
                PlayerAvatar player = Host.Level();
                // Strength upgrades are stored per steamID; the grab puts the mini into Stun only
                // when the upgrades reach 2.
                StatsManager.instance.playerUpgradeStrength[player.steamID] = upgrades;
                JellyController mini = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(0f, 0f, 3f));
                Host.Run(0.3f);
                Transform camera = player.localCamera.transform;
                camera.rotation = Quaternion.LookRotation(Host.Body(mini).worldCenterOfMass - camera.position);
                player.physGrabber.RayCheck(true);
                Host.Run(0.2f);
                Assert.Equal(upgrades == 2, mini.currentState == JellyController.State.Stun);
            }
        }

        [Fact]
        public void MiniThatDoesNotComeBackWithinASecondIsRemovedForGood()
        {
            Host.Level();
            // Both minis despawn; only back spawns again 0.5 s later, so after 1.2 s gone is
            // destroyed and out of enemiesSpawned while back stays listed.
            EnemyParent gone = Parent(Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(-5f, 0f, 5f)));
            EnemyParent back = Parent(Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(5f, 0f, 5f)));
            Host.Run(0.5f);
            gone.Despawn();
            back.Despawn();
            Host.Run(0.5f);
            back.Spawn();
            Host.Run(0.7f);
            Assert.True(gone == null);
            Assert.DoesNotContain(gone, EnemyDirector.instance.enemiesSpawned);
            Assert.True(back != null && back.Spawned);
            Assert.Contains(back, EnemyDirector.instance.enemiesSpawned);
        }
    }
}
