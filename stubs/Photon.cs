// Stand-in for Photon PUN, Realtime and ExitGames: one client in an offline room by default.
// Room and player custom properties are kept; RaiseEvent delivers to EventReceived subscribers
// of this client when the receivers include it (All, or MasterClient on the master).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4 }
    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers; public int[] TargetActors; public EventCaching CachingOption; public byte InterestGroup;
    }
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; } = "";
        public bool IsLocal { get; internal set; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable props) { foreach (var kv in props) CustomProperties[kv.Key] = kv.Value; return true; }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
    public class Room
    {
        public string Name { get; set; } = "offline";
        public bool IsVisible { get; set; } = true;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; set; } = 1;
        public bool SetCustomProperties(Hashtable props) { foreach (var kv in props) CustomProperties[kv.Key] = kv.Value; return true; }
    }
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; internal set; }
        internal void Deliver(EventData e) => EventReceived?.Invoke(e);
        internal int Subscribers => EventReceived?.GetInvocationList().Length ?? 0;
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        static readonly LoadBalancingClient client = NewClient();
        static LoadBalancingClient NewClient()
        {
            var me = new Photon.Realtime.Player { ActorNumber = 1, NickName = "Player 1", IsLocal = true };
            var room = new Room(); room.Players[1] = me;
            return new LoadBalancingClient { LocalPlayer = me, CurrentRoom = room };
        }
        public static LoadBalancingClient NetworkingClient => client;
        public static bool OfflineMode { get; set; } = true;
        public static bool InRoom => client.CurrentRoom != null;
        /// <summary>
        /// This is always true in this stub, while PUN reports whether the client actually has a
        /// connection.
        /// </summary>
        public static bool IsConnected => true;
        public static Room CurrentRoom => client.CurrentRoom;
        public static Photon.Realtime.Player LocalPlayer => client.LocalPlayer;
        public static Photon.Realtime.Player MasterClient => client.CurrentRoom?.Players.TryGetValue(client.CurrentRoom.MasterClientId, out var p) == true ? p : null;
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        public static Photon.Realtime.Player[] PlayerList => client.CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? new Photon.Realtime.Player[0];
        public static Photon.Realtime.Player[] PlayerListOthers => PlayerList.Where(p => p != LocalPlayer).ToArray();
        /// <summary>
        /// This is local unscaled time in seconds here, while PUN's Time follows the server's
        /// clock, so it agrees across clients.
        /// </summary>
        public static double Time => UnityEngine.Time.unscaledTime;
        public static int ServerTimestamp => (int)(UnityEngine.Time.unscaledTime * 1000);
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        /// <summary>Sends an event; this client receives it when the receivers include it.</summary>
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            options ??= RaiseEventOptions.Default;
            int me = LocalPlayer.ActorNumber;
            bool toMe = options.TargetActors != null ? options.TargetActors.Contains(me)
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (toMe) client.Deliver(new EventData { Code = code, CustomData = content, Sender = me });
            return true;
        }
        public static void Destroy(GameObject target) { if (target) UnityEngine.Object.Destroy(target); }
        public static void Destroy(PhotonView view) { if (view) UnityEngine.Object.Destroy(view.gameObject); }
        public static GameObject Instantiate(string prefab, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        { var g = new GameObject(prefab); g.transform.position = position; g.transform.rotation = rotation; g.AddComponent<PhotonView>(); return g; }
    }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    public class MonoBehaviourPun : MonoBehaviour { public PhotonView photonView => GetComponent<PhotonView>(); }

    public class PhotonView : MonoBehaviour
    {
        static int nextId = 1000;
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        int id;
        public int ViewID { get => id; set { views.Remove(id); id = value; views[id] = this; } }
        public int OwnerActorNr { get; set; } = 1;
        public int ControllerActorNr => OwnerActorNr;
        public Photon.Realtime.Player Owner => PhotonNetwork.CurrentRoom?.Players.TryGetValue(OwnerActorNr, out var p) == true ? p : null;
        public bool IsMine => PhotonNetwork.OfflineMode || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public object[] InstantiationData { get; set; }
        void Awake() { ViewID = ++nextId; }
        void OnDestroy() { views.Remove(id); }
        public static PhotonView Find(int viewId) => views.TryGetValue(viewId, out var v) && v ? v : null;
        public static PhotonView Get(Component c) => c.GetComponent<PhotonView>();
        /// <summary>Runs the named method on this object's components when the targets include this client.</summary>
        public void RPC(string method, RpcTarget target, params object[] args)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                // Any method with that name is called here, marked PunRPC or not, and only on the
                // first component that has it, while PUN calls only methods marked PunRPC.
                var m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null) { m.Invoke(c, args); return; }
            }
        }
    }
    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }
}
