// Stands in for Photon PUN and Realtime: one room on a pretend server. The server is kept in the
// process's AppDomain data, in plain runtime types, so clients loaded side by side in their own
// load contexts share it: room properties, the master client, and a mailbox of events per actor.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Realtime
{
    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
    }

    public class Room
    {
        /// <summary>
        /// This client's copy of the room's properties. As in Photon, a change reaches it (the
        /// sender's included) when the server's properties-changed event is dispatched.
        /// </summary>
        public Hashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            var changes = new Hashtable();
            foreach (var pair in propertiesToSet) changes[pair.Key] = pair.Value;
            Pun.PhotonNetwork.Trace?.Invoke($"photon: actor {Pun.PhotonNetwork.LocalPlayer.ActorNumber} set room properties "
                + string.Join(", ", propertiesToSet.Select(p => $"{p.Key}=\"{p.Value}\"")));
            Pun.PhotonNetwork.SendToServer(changes);
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        internal sealed class ServerState
        {
            public ConcurrentDictionary<object, object> Props;
            public ConcurrentDictionary<int, ConcurrentQueue<object[]>> Mail;
            /// <summary>[0] the master client's actor number, [1] the last actor number given out.</summary>
            public int[] Actors;
        }

        static ServerState server;

        /// <summary>Where the pretend server logs what is sent (null: quiet).</summary>
        public static Action<string> Trace;

        internal static ServerState Server => server;

        public static bool InRoom => server != null;
        public static Player LocalPlayer { get; } = new();
        public static bool IsMasterClient => InRoom && Server.Actors[0] == LocalPlayer.ActorNumber;
        public static Room CurrentRoom { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new();

        /// <summary>Joins the named room, making it if needed; actors are numbered from 1 in join order and the first is the master client.</summary>
        public static bool JoinRoom(string roomName)
        {
            string slot = "photon stand-in room " + roomName;
            // typeof(object) is the same in every load context, so all clients take this one lock.
            lock (typeof(object))
            {
                if (AppDomain.CurrentDomain.GetData(slot) is not object[] shared)
                {
                    shared = new object[] { new ConcurrentDictionary<object, object>(), new ConcurrentDictionary<int, ConcurrentQueue<object[]>>(), new int[2] };
                    AppDomain.CurrentDomain.SetData(slot, shared);
                }
                var state = new ServerState
                {
                    Props = (ConcurrentDictionary<object, object>)shared[0],
                    Mail = (ConcurrentDictionary<int, ConcurrentQueue<object[]>>)shared[1],
                    Actors = (int[])shared[2],
                };
                LocalPlayer.ActorNumber = ++state.Actors[1];
                if (state.Actors[0] == 0) state.Actors[0] = LocalPlayer.ActorNumber;
                state.Mail[LocalPlayer.ActorNumber] = new ConcurrentQueue<object[]>();
                server = state;
            }
            CurrentRoom = new Room();
            foreach (var pair in server.Props) CurrentRoom.CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        internal const byte PropertiesChanged = 253;

        /// <summary>The server stores changed room properties and tells every actor, the sender too.</summary>
        internal static void SendToServer(Hashtable changes)
        {
            var plain = new Dictionary<object, object>(changes);
            foreach (var pair in plain) server.Props[pair.Key] = pair.Value;
            foreach (var box in server.Mail.Values) box.Enqueue(new object[] { PropertiesChanged, plain });
        }

        /// <summary>Leaves the room; if this was the master client, the next actor in join order takes over.</summary>
        public static bool LeaveRoom()
        {
            if (server == null) return false;
            lock (typeof(object))
            {
                server.Mail.TryRemove(LocalPlayer.ActorNumber, out _);
                if (server.Actors[0] == LocalPlayer.ActorNumber) server.Actors[0] = server.Mail.Keys.DefaultIfEmpty(0).Min();
            }
            server = null;
            CurrentRoom = null;
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            int[] targets = raiseEventOptions?.TargetActors
                ?? Server.Mail.Keys.Where(a => a != LocalPlayer.ActorNumber).ToArray();
            foreach (int actor in targets)
            {
                Trace?.Invoke($"photon: actor {LocalPlayer.ActorNumber} -> actor {actor}: event {eventCode} {Show(eventContent)}");
                if (Server.Mail.TryGetValue(actor, out var box)) box.Enqueue(new object[] { eventCode, eventContent });
            }
            return true;
        }

        static string Show(object content) => content switch
        {
            string s => "\"" + s + "\"",
            object[] list => "[" + string.Join(", ", list.Select(Show)) + "]",
            float[] floats => "[" + floats.Length + " floats]",
            _ => Convert.ToString(content, System.Globalization.CultureInfo.InvariantCulture),
        };

        /// <summary>Hands this client the events waiting for it, as PUN's message loop does each frame.</summary>
        public static void DispatchIncomingMessages()
        {
            if (!InRoom || !Server.Mail.TryGetValue(LocalPlayer.ActorNumber, out var box)) return;
            while (box.TryDequeue(out object[] message))
            {
                var data = new EventData { Code = (byte)message[0], CustomData = message[1] };
                if (data.Code == PhotonView.RpcEvent) PhotonView.RunRpc((object[])data.CustomData);
                if (data.Code == PropertiesChanged)
                    foreach (var pair in (Dictionary<object, object>)data.CustomData) CurrentRoom.CustomProperties[pair.Key] = pair.Value;
                NetworkingClient.Deliver(data);
            }
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        internal const byte RpcEvent = 200;
        static readonly Dictionary<int, PhotonView> Views = new();
        int viewId;

        public int ViewID
        {
            get => viewId;
            set { Views.Remove(viewId); viewId = value; Views[value] = this; }
        }

        public int OwnerActorNr { get; set; }
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        /// <summary>Runs the named method on this view's components here and on the other clients.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var call = new object[] { ViewID, methodName, parameters };
            if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(RpcEvent, call, null, SendOptions.SendReliable);
            RunRpc(call);
        }

        internal static void RunRpc(object[] call)
        {
            PhotonView view = Find((int)call[0]);
            if (view == null) return;
            object[] args = (object[])call[2];
            foreach (UnityEngine.MonoBehaviour c in view.gameObject.GetComponents<UnityEngine.MonoBehaviour>())
            {
                MethodInfo m = c.GetType().GetMethod((string)call[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.GetParameters().Length == args.Length) m.Invoke(c, args);
            }
        }
    }
}
