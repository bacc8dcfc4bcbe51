/*
 * Tests how a Jelly takes loose items and dead players' heads into its body, holds them while it
 * moves, and lets them go again. Each test builds a fresh level through Host with the Jelly
 * spawned at At and the local player parked far off. The test then drops valuables or items into
 * the body, steps simulated time with Host.Run, and checks ownership through the static
 * HeldItemOwners map, the drop guard and log lines. The constructor records the cooldown and pit
 * grace and Dispose puts them back, so one test's settings never reach the next.
 */
using System;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace JellyMod.Tests
{
    /// <summary>Jobs 5 and 6: loose items absorbed by points, held, guarded and dropped; dead players' heads.</summary>
    public class ItemsAndHeadsTests : IDisposable
    {
        /// <summary>
        /// Spawn point shared by the tests; the local player is moved to (-18, 0, -18), about 37 m
        /// away, so the Jelly starts out alone.
        /// </summary>
        private static readonly Vector3 At = new Vector3(8f, 0f, 8f);
        /// <summary>
        /// Values read from the plugin config before a test changes them, so Dispose can restore
        /// them.
        /// </summary>
        private readonly float _cooldown, _pitGrace;

        public ItemsAndHeadsTests()
        {
            // Host.Start runs before the fields read Plugin config entries, which are expected to
            // exist once it has run.
            Host.Start();
            _cooldown = Plugin.PatrolItemCooldown.Value;
            _pitGrace = Plugin.PitItemGrace.Value;
        }

        /// <summary>xunit runs this after each test, passed or failed: the settings the tests change go back.</summary>
        public void Dispose()
        {
            // ItemsPerZone and AbsorbHeads are reset to fixed values rather than saved ones: every
            // test that changes them goes through Jelly() or sets AbsorbHeads itself.
            Plugin.PatrolItemsPerZone.Value = 1;
            Plugin.PatrolItemCooldown.Value = _cooldown;
            Plugin.PitItemGrace.Value = _pitGrace;
            Plugin.AbsorbHeads.Value = true;
        }

        /// <summary>A fresh level, the local player far away, a Jelly at At past its spawn state; share = [Patrol] ItemsPerZone.</summary>
        private static JellyController Jelly(int seed, int share = 10)
        {
            // Host.Level returns the local player's avatar, so this moves the player itself away
            // from At.
            Host.Level(seed).transform.position = new Vector3(-18f, 0f, -18f);
            Plugin.PatrolItemsPerZone.Value = share;
            JellyController jelly = Host.Spawn("Enemy - Jelly", At);
            // Steps 1.2 s so that items dropped afterwards are judged by a settled Jelly.
            Host.Run(1.2f);
            return jelly;
        }

        /// <summary>
        /// The Enemy component on the same object gives access to health and the Rigidbody whose
        /// position is the body's centre.
        /// </summary>
        private static Enemy EnemyOf(JellyController jelly) => jelly.GetComponent<Enemy>();

        private static Vector3 Centre(JellyController jelly) => EnemyOf(jelly).Rigidbody.transform.position;

        /// <summary>A loose valuable let go inside the body, a little above its middle.</summary>
        private static PhysGrabObject Drop(JellyController jelly, ValuableVolume.Type type, float dx = 0f, float dz = 0f) =>
            LevelGenerator.SpawnValuable(type, Centre(jelly) + new Vector3(dx, 0.3f, dz)).physGrabObject;

        /// <summary>
        /// Spawns a shop item of the given type, small volume, 0.3 m to one side and 0.3 m up from
        /// the centre; dz lets two items sit apart.
        /// </summary>
        private static PhysGrabObject DropItem(JellyController jelly, SemiFunc.itemType type, float dz) =>
            LevelGenerator.SpawnItem(type.ToString(), type, SemiFunc.itemVolume.small, Centre(jelly) + new Vector3(-0.3f, 0.3f, dz));

        /// <summary>
        /// HeldItemOwners is one static map shared by every Jelly, so it must also match this
        /// owner: an item held by another cube counts as not held.
        /// </summary>
        private static bool Held(JellyController jelly, PhysGrabObject item) =>
            JellyController.HeldItemOwners.TryGetValue(item, out JellyController owner) && owner == jelly;

        /// <summary>The local player looks at the item and grabs it through the grabber's ray.</summary>
        private static void Grab(PhysGrabObject item)
        {
            PlayerAvatar player = PlayerAvatar.instance;
            Transform cam = player.localCamera.transform;
            // Points the camera straight at the item's centre so RayCheck(true) hits it; the
            // assert stops the test at once if the grab failed, instead of a later guard check
            // passing for the wrong reason.
            cam.rotation = Quaternion.LookRotation(item.centerPoint - cam.position);
            player.physGrabber.RayCheck(true);
            Assert.True(item.grabbed);
        }

        /// <summary>A hard knock, which breaks an item nothing protects. True when it survived.</summary>
        private static bool SurvivesKnock(PhysGrabObject item)
        {
            // A 20 m/s upward shove, then 0.05 s of simulation; the null check uses Unity's
            // overloaded equality, which reads true for a destroyed object.
            item.rb.linearVelocity = Vector3.up * 20f;
            Host.Run(0.05f);
            return item != null;
        }

        [Fact]
        public void AbsorbsLooseLootHoldsItWhileMovingAndDropsItGuardedOnDeath()
        {
            // Seed 6 with share 10, so one gem and one gun both fit.
            JellyController jelly = Jelly(6);
            // The JellyAnimationController lives beside the controller under the same EnemyParent;
            // its ContainsPoint with margin 0 tests whether a point is inside the visible body.
            JellyAnimationController body = jelly.GetComponentInParent<EnemyParent>().GetComponentInChildren<JellyAnimationController>();
            PhysGrabObject gem = Drop(jelly, ValuableVolume.Type.Small, 0.3f);
            PhysGrabObject gun = LevelGenerator.SpawnItem("Gun", SemiFunc.itemType.gun, SemiFunc.itemVolume.medium, Centre(jelly) + new Vector3(-0.3f, 0.3f, 0f));
            Host.Run(0.3f);
            Assert.True(Held(jelly, gem) && Held(jelly, gun));

            Vector3 start = Centre(jelly);
            // A noise 6 m along x for 10; after 1.5 s the centre must be more than 2 m from the
            // start, yet both items must still be inside the body.
            EnemyDirector.instance.SetInvestigate(start + new Vector3(6f, 0f, 0f), 10f);
            Host.Run(1.5f);
            Assert.True(Vector3.Distance(start, Centre(jelly)) > 2f, "it moves off to the noise");
            Assert.True(body.ContainsPoint(gem.centerPoint, 0f) && body.ContainsPoint(gun.centerPoint, 0f));

            Vector3 last = Centre(jelly);
            // An explosion at the last centre kills the Jelly; the log must report both items
            // released, with "Jelly died." as the reason.
            ParticlePrefabExplosion.Spawn(last, 1f, 10);
            Host.Run(0.5f);
            Assert.Equal(0, EnemyOf(jelly).Health.healthCurrent);
            Assert.True(Host.Logged("Jelly dropped 2 item(s): Jelly died."));
            foreach (PhysGrabObject item in new[] { gem, gun })
            {
                Assert.False(JellyController.HeldItemOwners.ContainsKey(item));
                // Only the horizontal distance from the last centre is measured: each item must
                // end more than 0.9 m out, clear of where the body stood.
                Vector3 away = item.centerPoint - last;
                Assert.True(new Vector2(away.x, away.z).magnitude > 0.9f, "pushed out of the body");
                Assert.True(JellyDropGuard.IsProtected(item) && SurvivesKnock(item));
            }
        }

        [Fact]
        public void TakesItemsByPointsAndContentsAndNeverCarts()
        {
            // Fixed seed so the 300-frame wait below ends the same way every run.
            Random.InitState(61);
            PlayerAvatar player = Host.Level();
            Plugin.PatrolItemsPerZone.Value = 10;
            // The Jelly spawns 3 m from the player; the loop steps frames, at most 300, until
            // something is absorbed, and the assert confirms it was the player.
            JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(0f, 0f, 3f));
            for (int i = 0; i < 300 && jelly.AbsorbedCount == 0; i++) StandInEngine.Frame();
            Assert.True(jelly.IsAbsorbed(player));

            // A pocket cart goes in first and is never taken, whatever points remain.
            PhysGrabObject cart = DropItem(jelly, SemiFunc.itemType.pocket_cart, 0f);
            Host.Run(0.1f);
            PhysGrabObject big = Drop(jelly, ValuableVolume.Type.Big);
            PhysGrabObject medium = Drop(jelly, ValuableVolume.Type.Medium, 0.3f);
            Host.Run(0.2f);
            PhysGrabObject small = Drop(jelly, ValuableVolume.Type.Small, 0f, 0.3f);
            Host.Run(0.3f);
            Assert.True(Held(jelly, big) && Held(jelly, medium));
            // Big is 8 pts and Medium 4; whichever of them lands second logs 16/16, so the cube,
            // with what it already holds, is full and the Small dropped afterwards finds no room.
            Assert.True(Host.Logged("(Medium, 4 pts; 16/16 points used)") || Host.Logged("(Big, 8 pts; 16/16 points used)"));
            Assert.False(Held(jelly, small) || Held(jelly, cart));

            // A Mini holds one item, so of two Tiny valuables dropped 0.2 m apart exactly one is
            // taken, which the XOR checks.
            JellyController mini = Host.Spawn(JellyVariants.MiniPrefabName, At);
            Host.Run(1.2f);
            PhysGrabObject first = Drop(mini, ValuableVolume.Type.Tiny, 0f, -0.1f);
            PhysGrabObject second = Drop(mini, ValuableVolume.Type.Tiny, 0f, 0.1f);
            Host.Run(0.3f);
            Assert.Equal(1, mini.HeldItemCount);
            Assert.True(Held(mini, first) ^ Held(mini, second));
        }

        [Fact]
        public void SwallowsLitExplosivesWhenFullAndGuardsHeldItemsButNotExplosives()
        {
            // Two Big valuables at 8 pts each fill 16/16, so the Tiny one is refused while the lit
            // grenade and armed mine are still swallowed for free.
            JellyController jelly = Jelly(62);
            PhysGrabObject keep = Drop(jelly, ValuableVolume.Type.Big, 0.2f);
            PhysGrabObject vase = Drop(jelly, ValuableVolume.Type.Big, -0.2f);
            Host.Run(0.2f);
            PhysGrabObject grenade = DropItem(jelly, SemiFunc.itemType.grenade, 0.3f);
            // isActive with a 0.6 s tick makes the grenade lit; the Armed state does the same for
            // the mine.
            grenade.GetComponent<ItemGrenade>().isActive = true;
            grenade.GetComponent<ItemGrenade>().tickTime = 0.6f;
            PhysGrabObject mine = DropItem(jelly, SemiFunc.itemType.mine, -0.3f);
            mine.GetComponent<ItemMine>().state = ItemMine.States.Armed;
            PhysGrabObject tiny = Drop(jelly, ValuableVolume.Type.Tiny, 0.3f, 0.3f);
            Host.Run(0.2f);
            Assert.True(Held(jelly, grenade) && Held(jelly, mine) && !Held(jelly, tiny));
            Assert.True(Host.Logged("swallowed a lit explosive: grenade (free, 16/16 points used)"));

            // The false call on a held valuable is refused, the true call still destroys its
            // object, and the held mine gets no such protection.
            keep.impactDetector.DestroyObject(false);
            vase.impactDetector.DestroyObject(true);
            mine.impactDetector.DestroyObject(false);
            Host.Run(0.05f);
            Assert.True(keep != null && vase == null && mine == null);

            // The grenade's 0.6 s tick runs out inside the body: it is gone and the Jelly's health
            // is 0.
            Host.Run(0.6f);
            Assert.True(grenade == null);
            Assert.Equal(0, EnemyOf(jelly).Health.healthCurrent);
        }

        [Fact]
        public void DropGuardEndsWhenSomebodyGrabsTheItem()
        {
            JellyController jelly = Jelly(63);
            PhysGrabObject grabbed = Drop(jelly, ValuableVolume.Type.Small, 0.3f);
            PhysGrabObject left = Drop(jelly, ValuableVolume.Type.Small, -0.3f);
            Host.Run(0.2f);
            // The explosion kills the cube and both released items become guarded; one second lets
            // the drop settle.
            ParticlePrefabExplosion.Spawn(Centre(jelly), 1f, 10);
            Host.Run(1f);
            Assert.True(JellyDropGuard.IsProtected(grabbed) && JellyDropGuard.IsProtected(left));

            // The player stands 2 m back and 1 m below the item so the grab ray reaches it.
            PlayerAvatar.instance.transform.position = grabbed.centerPoint + new Vector3(0f, -1f, -2f);
            Grab(grabbed);
            Host.Run(0.3f);
            Assert.False(JellyDropGuard.IsProtected(grabbed));
            Assert.True(JellyDropGuard.IsProtected(left));
            // Only the grabbed item loses the guard: the same knock destroys it and spares the
            // untouched one.
            Assert.False(SurvivesKnock(grabbed));
            Assert.True(SurvivesKnock(left));
        }

        [Fact]
        public void TakesItsShareThenLeavesLootAloneForTheCooldownButTakesThrownItems()
        {
            // Cooldown 1 s with a share of 2: a and b fill the share and c, dropped 0.1 s later,
            // is left alone.
            Plugin.PatrolItemCooldown.Value = 1f;
            JellyController jelly = Jelly(64, 2);
            PhysGrabObject a = Drop(jelly, ValuableVolume.Type.Small, 0.3f);
            PhysGrabObject b = Drop(jelly, ValuableVolume.Type.Small, -0.3f);
            Host.Run(0.1f);
            PhysGrabObject c = Drop(jelly, ValuableVolume.Type.Small, 0f, 0.3f);
            Host.Run(0.3f);
            Assert.True(Held(jelly, a) && Held(jelly, b) && !Held(jelly, c));

            PlayerAvatar.instance.transform.position = At + new Vector3(0f, 0f, -5f);
            // A valuable spawned 1.6 m up near the player and grabbed: while held it is teleported
            // into the body and is not taken; once released it is absorbed at once, cooldown or
            // not.
            PhysGrabObject thrown = LevelGenerator.SpawnValuable(ValuableVolume.Type.Small, At + new Vector3(0f, 1.6f, -3f)).physGrabObject;
            Grab(thrown);
            thrown.Teleport(Centre(jelly) + new Vector3(0.2f, 0.3f, -0.3f), Quaternion.identity);
            Host.Run(0.3f);
            Assert.False(Held(jelly, thrown));
            PlayerAvatar.instance.physGrabber.ReleaseObject(-1);
            Host.Run(0.1f);
            Assert.True(Held(jelly, thrown));

            // About 1.3 s have now passed since c was refused, past the 1 s cooldown, so a fresh
            // drop is taken again.
            Host.Run(0.6f);
            PhysGrabObject later = Drop(jelly, ValuableVolume.Type.Small, 0.3f, -0.3f);
            Host.Run(0.2f);
            Assert.True(Held(jelly, later));
        }

        [Fact]
        public void AfterAPitKillItemsGetThePitGraceThenThePitTakesThem()
        {
            Plugin.PitItemGrace.Value = 1f;
            JellyController jelly = Jelly(65);
            PhysGrabObject gem = Drop(jelly, ValuableVolume.Type.Medium);
            Host.Run(0.2f);
            // A 12 x 2 x 12 trigger centred on At with a death-pit HurtCollider kills the cube
            // within 0.1 s.
            GameObject pit = new GameObject("Pit") { transform = { position = At } };
            BoxCollider box = pit.AddComponent<BoxCollider>();
            box.size = new Vector3(12f, 2f, 12f);
            box.isTrigger = true;
            HurtCollider hurt = pit.AddComponent<HurtCollider>();
            hurt.deathPit = true;
            hurt.enemyDamage = 1000;
            Host.Run(0.1f);
            Assert.Equal(0, EnemyOf(jelly).Health.healthCurrent);
            Assert.True(Host.Logged("fell in a pit: 1 item(s) bounce in the pit for 1 s"));

            // Grace is 1 s: at 0.8 s the gem is still inside the pit box, and by 1.2 s the pit has
            // destroyed it.
            Host.Run(0.8f);
            Assert.True(gem != null && box.bounds.Contains(gem.centerPoint));
            Host.Run(0.4f);
            Assert.True(gem == null);
        }

        /// <summary>Another player dies where the Jelly stands: their head drops inside its body.</summary>
        private static PlayerDeathHead DeadHead(Vector3 at)
        {
            // Bob is added at the given spot and hurt for 500, which the deadSet assert shows is
            // enough to kill him, so his head drops there.
            PlayerAvatar bob = LevelGenerator.AddPlayer("Bob", at, false);
            bob.playerHealth.Hurt(500, false, -1, false);
            Assert.True(bob.deadSet);
            return bob.playerDeathHead;
        }

        [Fact]
        public void AbsorbsDeadPlayersHeadsOnlyWhenOnAndLetsGoOnceTheyLive()
        {
            // Share 1 keeps loose items out of the way; heads are checked with AbsorbHeads off,
            // then on.
            JellyController jelly = Jelly(66, 1);
            Plugin.AbsorbHeads.Value = false;
            PlayerDeathHead head = DeadHead(At);
            Host.Run(0.3f);
            Assert.False(JellyController.IsHeadHeld(head));

            Plugin.AbsorbHeads.Value = true;
            Host.Run(0.2f);
            Assert.True(JellyController.IsHeadHeld(head));
            // A head costs 2 pts, and it is the only thing held, so 2/16.
            Assert.True(Host.Logged("Jelly absorbed Bob's head (2 pts; 2/16 points used)"));

            // Reviving Bob takes the head out of the cube, leaving it holding nothing.
            head.playerAvatar.Revive(false);
            Host.Run(0.1f);
            Assert.False(JellyController.IsHeadHeld(head));
            Assert.Equal(0, jelly.HeldItemCount);
        }

        [Fact]
        public void HeadInTheExtractionRoomIsLeftThereWhileThePointIsOff()
        {
            JellyController jelly = Jelly(68, 1);
            // The Jelly is teleported to (12.5, 0, 12.5) and Bob dies there: the head ends inside
            // the core's bounds but is not taken while the point there is off.
            Vector3 room = new Vector3(12.5f, 0f, 12.5f);
            EnemyOf(jelly).EnemyTeleported(room);
            PlayerDeathHead head = DeadHead(room);
            Host.Run(0.5f);
            Assert.True(Host.Core(jelly).bounds.Contains(head.transform.position));
            Assert.False(JellyController.IsHeadHeld(head));
        }

        [Fact]
        public void HeldHeadIsNotRevivedOnTheExtractionPadUntilTheExtractionKillsTheCube()
        {
            JellyController jelly = Jelly(67, 1);
            PlayerDeathHead head = DeadHead(At);
            Host.Run(0.3f);
            Assert.True(JellyController.IsHeadHeld(head));

            // The head is held first; the cube is then moved onto the first extraction point and
            // the point is switched to Active.
            ExtractionPoint point = RoundDirector.instance.extractionPointList[0].GetComponent<ExtractionPoint>();
            EnemyOf(jelly).EnemyTeleported(point.transform.position);
            point.currentState = ExtractionPoint.State.Active;
            Host.Run(0.5f);
            // The head counts as on the point, yet Bob stays dead because the head is inside a
            // cube.
            Assert.True(head.inExtractionPoint && head.playerAvatar.deadSet);
            Assert.True(Host.Logged("Not reviving Bob: their head is still inside a jelly cube."));

            // Extracting kills the cube within 1.2 s, and only then is Bob revived.
            point.currentState = ExtractionPoint.State.Extracting;
            Host.Run(1.2f);
            Assert.Equal(0, EnemyOf(jelly).Health.healthCurrent);
            Assert.True(Host.Logged("Jelly was crushed by the extraction: reviving Bob."));
            Assert.False(head.playerAvatar.deadSet);
        }
    }
}
