// Stand-in for Photon PUN (the game's networking) on one machine: offline by default, or this machine in a room as host or client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;

        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }
    }

    public class Room
    {
        public string Name { get; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();

        public Room(string name)
        {
            Name = name;
        }

        /// <summary>Merges the given properties into the room's (a null value removes the key).</summary>
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            // Merges the properties at once and always returns true. In PUN, while online, the
            // room's properties change only when the server sends the update back.
            foreach (KeyValuePair<object, object> pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonView photonView { get; }

        public PhotonMessageInfo(Player sender, PhotonView view)
        {
            Sender = sender;
            photonView = view;
        }
    }

    public static class PhotonNetwork
    {
        private static readonly Player Host = new Player(1, "Host");
        private static readonly Player Guest = new Player(2, "Guest");

        public static bool OfflineMode { get; private set; } = true;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = Host;
        public static Player MasterClient { get; private set; } = Host;

        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer == MasterClient;

        /// <summary>Stand-in entry: this machine hosts a room (it is the master client).</summary>
        public static void HostRoom(string name = "Room")
        {
            OfflineMode = false;
            CurrentRoom = new Room(name);
            LocalPlayer = Host;
            MasterClient = Host;
        }

        /// <summary>Stand-in entry: this machine is a client of a room that another machine hosts.</summary>
        public static void JoinRoomAsClient(string name = "Room")
        {
            OfflineMode = false;
            CurrentRoom = new Room(name);
            LocalPlayer = Guest;
            MasterClient = Host;
        }

        /// <summary>Stand-in entry: back to offline single player.</summary>
        public static void GoOffline()
        {
            OfflineMode = true;
            CurrentRoom = null;
            LocalPlayer = Host;
            MasterClient = Host;
        }

        /// <summary>
        /// Destroys only the local object. PUN's ownership checks and removal on other clients do
        /// not happen here.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _nextViewId = 1000;

        [SerializeField] private int viewIdField;
        private Player _owner;

        public int ViewID
        {
            get { return viewIdField; }
            set
            {
                Views.Remove(viewIdField);
                viewIdField = value;
                if (value != 0) Views[value] = this;
            }
        }

        public Player Owner
        {
            get { return _owner ?? PhotonNetwork.MasterClient; }
            set { _owner = value; }
        }

        public int OwnerActorNr => Owner.ActorNumber;

        private void Awake()
        {
            // A view without an ID numbers itself from 1001 upward. In PUN, a view added at run
            // time keeps ID 0 until one is allocated.
            if (viewIdField == 0) ViewID = ++_nextViewId;
            else Views[viewIdField] = this;
        }

        private void OnDestroy()
        {
            if (Views.TryGetValue(viewIdField, out PhotonView view) && ReferenceEquals(view, this)) Views.Remove(viewIdField);
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Calls run only on this machine. A call for others is dropped rather than sent, and a
            // buffered call is never kept for players who join later.
            bool here = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (here) Deliver(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            // Runs the call only when it targets the local player. A call aimed at any other
            // player is dropped, where PUN would send it.
            if (targetPlayer == PhotonNetwork.LocalPlayer) Deliver(methodName, parameters);
        }

        /// <summary>Calls the [PunRPC] method of that name on every script of this object, sent by the local player.</summary>
        private void Deliver(string methodName, object[] parameters)
        {
            PhotonMessageInfo info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this);
            foreach (MonoBehaviour script in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = script.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true));
                if (method == null) continue;
                ParameterInfo[] formal = method.GetParameters();
                object[] args = new object[formal.Length];
                for (int i = 0; i < formal.Length; i++)
                {
                    if (formal[i].ParameterType == typeof(PhotonMessageInfo)) args[i] = info;
                    else args[i] = i < parameters.Length ? parameters[i] : formal[i].DefaultValue;
                }
                method.Invoke(script, args);
            }
        }
    }
}
