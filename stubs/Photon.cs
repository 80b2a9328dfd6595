// Stand-in for Photon (PUN and Realtime), which can't run here: no network, just the state the
// plug-in reads. The client is offline, in a room as its host (actor 1), or in it as a guest
// (actor 2, with the master as actor 1). RaiseEvent records what was sent; the host (example/)
// delivers the master's events through NetworkingClient.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // Photon's table: a missing key reads as null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public bool IsMasterClient { get; }
        public Player(int actorNumber, bool isMasterClient) { ActorNumber = actorNumber; IsMasterClient = isMasterClient; }
    }

    public class Room
    {
        private readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        public string Name { get; }
        public Room(string name, params Player[] inRoom)
        {
            Name = name;
            foreach (Player p in inRoom) players[p.ActorNumber] = p;
        }
        public Player GetPlayer(int id) => players.TryGetValue(id, out Player p) ? p : null;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        // An event arriving from the room.
        public void Deliver(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(1);

        // Each event raised, in order, until the host takes them.
        public static readonly List<(byte code, ReceiverGroup receivers, object content)> Sent = new List<(byte, ReceiverGroup, object)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add((eventCode, options?.Receivers ?? ReceiverGroup.Others, eventContent));
            return true;
        }

        public static void Offline() { CurrentRoom = null; LocalPlayer = null; }

        public static void Host(string room)
        {
            LocalPlayer = new Player(1, true);
            CurrentRoom = new Room(room, LocalPlayer);
        }

        public static void Guest(string room)
        {
            LocalPlayer = new Player(2, false);
            CurrentRoom = new Room(room, new Player(1, true), LocalPlayer);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public bool IsMine;
        public object[] InstantiationData;
    }
}
