// Stand-in for the companion mod LobbyCommands, which can't run here: the BoxInfoLink members
// Plugin finds by reflection, answering from a small in-memory lobby that the host (example/)
// fills (its wall boxes and their states, what tracking reports, players' profiles and looks),
// and the queue of messages TakeLocal hands out.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LobbyCommands
{
    public static class BoxInfoLink
    {
        public const string WallTag = "LobbyCommands.BadgeWall";
        // The codes the messages go out under, as Plugin.cs numbers them.
        private const int EvToast = 169, EvCommand = 177, EvLook = 179;

        // One wall box. State bits: 1 have, 2 equipped, 4 mastered.
        public class Box
        {
            public string Kind, Id, Title, Body, Percent, Progress, How;
            public int Rarity, State;
        }

        public static readonly Dictionary<GameObject, Box> Boxes = new Dictionary<GameObject, Box>();
        public static readonly Dictionary<string, Hashtable> Profiles = new Dictionary<string, Hashtable>();
        public static readonly Dictionary<string, Hashtable> Looks = new Dictionary<string, Hashtable>();
        public static readonly List<bool> Replies = new List<bool>();
        private static readonly Queue<object[]> queue = new Queue<object[]>();

        public static void Send(int code, object payload) => queue.Enqueue(new object[] { code, payload });

        public static object[] TakeLocal() => queue.Count > 0 ? queue.Dequeue() : null;

        public static object[] LocalInfo(GameObject go) =>
            go != null && Boxes.TryGetValue(go, out Box b) ? new object[] { b.Kind, b.Title, b.Body, b.Rarity, b.Id } : null;

        public static string LocalStatus(GameObject go)
        {
            if (go == null || !Boxes.TryGetValue(go, out Box b) || b.Kind == "drone") return null;
            if ((b.State & 1) == 0) return "You don't have it yet.";
            return "You have it" + ((b.State & 2) != 0 ? ", equipped" : "") + ((b.State & 4) != 0 ? ", mastered" : "") + ".";
        }

        public static string LocalPercent(GameObject go) => go != null && Boxes.TryGetValue(go, out Box b) ? b.Percent : null;

        public static object[] LocalAll()
        {
            var live = Boxes.Where(kv => kv.Key != null).ToList();
            return new object[] { live.Select(kv => kv.Key).ToArray(), live.Select(kv => kv.Value.State).ToArray() };
        }

        public static object[] LocalTrack(string kind, string id)
        {
            Box b = Boxes.Values.FirstOrDefault(x => x.Kind == kind && x.Id == id);
            return b == null ? null : new object[] { b.Kind, b.Id, b.Title, b.Progress, b.Rarity, b.How };
        }

        // The drone box takes everything off; any other box you have goes on or off.
        public static void LocalUse(GameObject go)
        {
            if (go == null || !Boxes.TryGetValue(go, out Box b)) return;
            if (b.Kind == "drone")
            {
                foreach (Box x in Boxes.Values) x.State &= ~2;
                Send(EvToast, "Unequipped everything.");
            }
            else if ((b.State & 1) == 0) Send(EvToast, "You don't have '" + b.Title + "' yet.");
            else
            {
                b.State ^= 2;
                Send(EvToast, ((b.State & 2) != 0 ? "Equipped '" : "Unequipped '") + b.Title + "'.");
            }
        }

        public static void LocalReply(bool yes)
        {
            Replies.Add(yes);
            Send(EvToast, yes ? "You said yes." : "You said no.");
        }

        // The looks asked for; an id with no look known answers "none".
        public static void LocalLook(string[] ids)
        {
            var list = new List<object>();
            foreach (string id in ids)
            {
                var look = new Hashtable { ["id"] = id };
                if (Looks.TryGetValue(id, out Hashtable known)) foreach (var kv in known) look[kv.Key] = kv.Value;
                else look["none"] = true;
                list.Add(look);
            }
            Send(EvLook, list.ToArray());
        }

        public static void LocalProfile(string id)
        {
            if (id == null || !Profiles.TryGetValue(id, out Hashtable profile)) { Send(EvToast, "No profile for " + id + "."); return; }
            var table = new Hashtable { ["kind"] = "profile", ["id"] = id };
            foreach (var kv in profile) table[kv.Key] = kv.Value;
            Send(EvCommand, new object[] { "profile", new string[0], table });
        }
    }
}
