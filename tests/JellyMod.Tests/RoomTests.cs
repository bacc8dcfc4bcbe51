/*
 * Checks the Jelly mod in a Photon room: how the host publishes the two synced settings as room
 * custom properties, and how RPCs behave on the host's machine and on a client. WithSettings sets
 * the pounce windup and Mini-Jammy mass, runs the test body, then restores both settings and goes
 * offline even when an assertion fails. MiniMass and HitJiggle read values from a freshly spawned
 * cube: the rigidbody mass after one frame, and the drop in the animator's private shape velocity
 * when the cube is hurt. Props always reads the current room's properties, so it reflects
 * whichever room was last hosted or joined.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace JellyMod.Tests
{
    /// <summary>Job: playing in a room (host sync of settings, RPCs on the host's own machine).</summary>
    public class RoomTests
    {
        /// <summary>
        /// Room property keys under which the host publishes the pounce windup and the Mini-Jammy
        /// mass.
        /// </summary>
        private const string Windup = "Jelly.PounceWindup";
        private const string Mass = "Jelly.MiniMass";

        private static Hashtable Props => PhotonNetwork.CurrentRoom.CustomProperties;

        /// <summary>Runs the body with the two synced settings set to these values, restoring them after.</summary>
        private static void WithSettings(float windup, float mass, Action body)
        {
            float oldWindup = Plugin.PounceWindupSeconds.Value, oldMass = Plugin.MiniMass.Value;
            Plugin.PounceWindupSeconds.Value = windup;
            Plugin.MiniMass.Value = mass;
            try
            {
                body();
            }
            finally
            {
                Plugin.PounceWindupSeconds.Value = oldWindup;
                Plugin.MiniMass.Value = oldMass;
                PhotonNetwork.GoOffline();
            }
        }

        /// <summary>The body mass of a Mini-Jammy spawned here, once it has run a frame.</summary>
        private static float MiniMass()
        {
            // One frame is run before mass is read, so the value the Mini-Jammy applies once it
            // starts running is what is returned.
            Rigidbody body = Host.Spawn(JellyVariants.MiniPrefabName, new Vector3(-5f, 0f, 5f)).GetComponent<Enemy>().Rigidbody.rb;
            StandInEngine.Frame();
            return body.mass;
        }

        /// <summary>
        /// Reflection handle on the animator's private _shapeVel field, read before and after a
        /// hit.
        /// </summary>
        private static readonly FieldInfo ShapeVel = typeof(JellyAnimationController).GetField("_shapeVel", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A hit from outside the cube: how much it jiggled the body.</summary>
        private static float HitJiggle(JellyController jelly)
        {
            // The animator is found by walking two parents up from the controller and searching
            // that subtree.
            JellyAnimationController anim = jelly.transform.parent.parent.GetComponentInChildren<JellyAnimationController>();
            float before = (float)ShapeVel.GetValue(anim);
            jelly.GetComponent<EnemyHealth>().Hurt(10, Vector3.up);
            // before minus after: a positive result means the hit drove the shape velocity down,
            // that is, the body jiggled; 0 means the hit had no visible effect.
            return before - (float)ShapeVel.GetValue(anim);
        }

        [Fact]
        public void HostPublishesTheSettingsAndAClientReadsThem()
        {
            Host.Level();
            // The published values are copied into a new table so they can be applied to the
            // client room joined later.
            Hashtable published = new Hashtable();
            WithSettings(0.7f, 3f, () =>
            {
                PhotonNetwork.HostRoom();
                Host.Spawn("Enemy - Jelly", new Vector3(3f, 0f, 0f));
                // Both keys appear within 2.1 s of hosting with a cube spawned.
                Assert.True(Host.RunUntil(() => Props.Count == 2, 2.1f));
                foreach (var pair in Props) published[pair.Key] = pair.Value;
                Assert.Equal(0.7f, published[Windup]);
                Assert.Equal(3f, published[Mass]);

                Host.Level();
                PhotonNetwork.JoinRoomAsClient();
                // The client room is given the host's published properties.
                PhotonNetwork.CurrentRoom.SetCustomProperties(published);
                // Local settings are changed after joining; the asserts below show the client
                // still uses the published 0.7 and 3.
                Plugin.PounceWindupSeconds.Value = 0.9f;
                Plugin.MiniMass.Value = 7f;
                Assert.Equal(0.7f, JellyController.PounceWindup);
                Assert.Equal(3f, MiniMass());
            });
        }

        [Fact]
        public void HostRepublishesOnlyWhatChangedAtMostEvery2sClamped()
        {
            Host.Level();
            WithSettings(0.4f, 1.5f, () =>
            {
                PhotonNetwork.HostRoom();
                Host.Spawn("Enemy - Jelly", new Vector3(3f, 0f, 0f));
                Assert.True(Host.RunUntil(() => Props.Count == 2, 2.1f));
                // The mass object is kept to show later that it was not rewritten.
                object mass = Props[Mass];
                Plugin.PounceWindupSeconds.Value = 5f;
                // 1.8 s after the change the old 0.4 is still published, so republishing waits out
                // its interval.
                Host.Run(1.8f);
                Assert.Equal(0.4f, Props[Windup]);
                // The value set was 5 but 1 is published, so the windup is clamped to 1.
                Assert.True(Host.RunUntil(() => (float)Props[Windup] == 1f, 0.3f));
                // Assert.Same compares references: the mass entry is the same object, so only the
                // changed key was written.
                Assert.Same(mass, Props[Mass]);

                object windup = Props[Windup];
                Plugin.MiniMass.Value = 0.01f;
                // 0.01 is published as 0.2, the lower clamp for mass.
                Assert.True(Host.RunUntil(() => (float)Props[Mass] == 0.2f, 2.1f));
                Assert.Same(windup, Props[Windup]);
            });
        }

        [Fact]
        public void ClientUsesTheDefaultsWhileTheHostPublishedNone()
        {
            Host.Level();
            WithSettings(0.9f, 7f, () =>
            {
                PhotonNetwork.JoinRoomAsClient();
                // With no properties published, the client falls back to 0.4 and 1.5 instead of
                // its local 0.9 and 7.
                Assert.Equal(0.4f, JellyController.PounceWindup);
                Assert.Equal(1.5f, MiniMass());
            });
        }

        [Fact]
        public void HostRpcsSwallowDigestAndEscapeOnItsOwnMachine()
        {
            PlayerAvatar local = Host.Level();
            PlayerAvatar mate = LevelGenerator.AddPlayer("Mate", new Vector3(0f, 0f, 0.3f), false);
            // Giving the mate an owner with actor number 2 makes it a remote player whose inputs
            // come from its own machine.
            mate.photonView.Owner = new Player(2, "Mate");
            PhotonNetwork.HostRoom();
            try
            {
                JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(3f, 0f, 0f));
                Assert.True(Host.RunUntil(() => jelly.AbsorbedCount == 2, 4f));
                Assert.Same(jelly, JellyController.Holding[local.photonView.ViewID]);
                Assert.Contains(local.steamID, EnemyDirector.instance.debugNoVision);
                // On the host a hit from outside the cube jiggles it by 1.5.
                Assert.Equal(1.5f, HitJiggle(jelly), 3);
                Host.Run(1.1f);
                // The digest goes to each player's owner: the local one is hurt here, the mate on its own machine.
                Assert.Equal(98, local.playerHealth.health);
                Assert.Equal(100, mate.playerHealth.health);

                // Mashes for the mate sent from this machine are not the mate's own: ignored.
                PhotonView view = jelly.GetComponent<PhotonView>();
                // Sixty mash RPCs for the mate, one per frame, leave the count at 2 because they
                // did not come from the mate's owner.
                for (int i = 0; i < 60; i++)
                {
                    view.RPC("EscapeMashRPC", RpcTarget.MasterClient, mate.photonView.ViewID);
                    StandInEngine.Frame();
                }
                Assert.Equal(2, jelly.AbsorbedCount);
                Assert.True(Host.RunUntil(() =>
                {
                    // Jump is pressed every frame until the local player is out.
                    InputManager.Press(InputKey.Jump);
                    return jelly.AbsorbedCount == 1;
                }, 4f));
                Assert.True(Host.Logged("Jelly released Local: escaped."));
                Assert.False(JellyController.Holding.ContainsKey(local.photonView.ViewID));
                Assert.DoesNotContain(local.steamID, EnemyDirector.instance.debugNoVision);
                // A JellyPop clip being present shows the escape played its pop sound.
                Assert.Contains(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
                    s => s.clip != null && s.clip.name.StartsWith("JellyPop"));
            }
            finally
            {
                PhotonNetwork.GoOffline();
            }
        }

        [Fact]
        public void OnAClientRpcsFromANonMasterSenderAreIgnored()
        {
            PlayerAvatar local = Host.Level();
            // As a client, every RPC sent from this machine comes from a non-master sender.
            PhotonNetwork.JoinRoomAsClient();
            try
            {
                JellyController jelly = Host.Spawn("Enemy - Jelly", new Vector3(3f, 0f, 0f));
                Host.Run(0.2f);
                // A hit gives no jiggle on a client.
                Assert.Equal(0f, HitJiggle(jelly));
                PhotonView view = jelly.GetComponent<PhotonView>();
                view.RPC("AbsorbRPC", RpcTarget.All, local.photonView.ViewID);
                view.RPC("UpdateStateRPC", RpcTarget.All, (int)JellyController.State.Chase);
                view.RPC("DigestRPC", RpcTarget.All, local.photonView.ViewID, 50);
                // None of the three RPCs changed anything: nobody absorbed, no one held, state
                // unchanged, health still 100.
                Assert.Equal(0, jelly.AbsorbedCount);
                Assert.Empty(JellyController.Holding);
                Assert.NotEqual(JellyController.State.Chase, jelly.currentState);
                Assert.Equal(100, local.playerHealth.health);
            }
            finally
            {
                PhotonNetwork.GoOffline();
            }
        }
    }
}
