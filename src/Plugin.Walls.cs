/*
 * Finds the wall boxes among the scene's grabbable objects and keeps one WallBox record per object
 * in the boxes dictionary. It reads what each box is from its network instantiation data or,
 * outside a room, from the link's LocalInfo method. WallsTick drives everything on timers: a
 * rescan every 2 seconds, a state request every 15, a visibility pass every quarter second and a
 * tracker request every 3. Visibility decides which boxes get an IMGUI icon in DrawMarkers and
 * which get a pooled TextMeshPro name laid out just before the canvases render. Requests go
 * straight to the local link methods when offline or hosting, otherwise to the master client as
 * Photon events, whose answers return through ApplyStates and ApplyTrack.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace BoxInfo
{
    // Your own markers on the wall boxes: an icon for what you have, and the name written
    // on the box in its rarity colour. The names only show while you're standing on the truck.
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// One record per wall box, kept while its PhysGrabObject lives. Kind, Title, Body, Rarity
        /// and Id are set once by Parse, and State later by ApplyStates. The geometry fields are
        /// refreshed by MeasureBox, and Visible, NameVisible and Dist by UpdateVisibility.
        /// UpdateNameLabels owns NameAlpha, Label, LongestWord and NameHalfPx.
        /// </summary>
        private class WallBox
        {
            public PhysGrabObject Pgo;
            /// <summary>
            /// Photon view id, or -1 when the object has no PhotonView. ApplyStates matches only
            /// ids above zero, and Keys sends this value as the equip request.
            /// </summary>
            public int View;
            /// <summary>
            /// Compared against "badge" and "drone"; Completed treats every other kind the way it
            /// treats abilities.
            /// </summary>
            public string Kind;
            /// <summary>
            /// Joined with Kind as "kind:id", the key stored in the tracker setting. A box without
            /// an Id can't be tracked and gets an empty key hint.
            /// </summary>
            public string Id;
            public string Title;
            public string Body;
            // Top of the box, world and in its own space.
            public Vector3 Top;
            public Vector3 Center;
            public Vector3 TopLocal;
            public int Rarity = -1;
            /// <summary>
            /// Read both as a number, where 1 or more means you have it, and as flags tested with
            /// &amp; 1, &amp; 2 and &amp; 4.
            /// </summary>
            public int State = -1; // -1 unknown, 0 not owned, 1 owned, 2 equipped, 4 mastered
            public bool Visible;
            // The box's bounds in its own space.
            public Vector3 LocalMin, LocalMax;
            /// <summary>
            /// False when MeasureLocal counted no collider. The placement methods then fall back to
            /// TopLocal, and the name label isn't shown.
            /// </summary>
            public bool HasLocal;
            public bool NameVisible;
            /// <summary>
            /// Fade level from 0 to 1 that UpdateNameLabels moves toward its target over 0.3
            /// seconds.
            /// </summary>
            public float NameAlpha;
            public TextMeshProUGUI Label;
            /// <summary>
            /// Width of the widest word in the label plus 4, in unscaled label units. A value of 0
            /// means it must be measured again, after a new label or a font change.
            /// </summary>
            public float LongestWord;
            /// <summary>
            /// Half the label's height in screen pixels, which DrawMarkers uses to lift the icon
            /// clear of the name.
            /// </summary>
            public float NameHalfPx;
            /// <summary>
            /// Distance from the camera to the box centre, taken in the last visibility pass that
            /// passed this box.
            /// </summary>
            public float Dist;
        }

        /// <summary>
        /// Every parsed wall box, keyed by its object. Scan drops entries whose object was
        /// destroyed, and ClearWalls empties it on a scene change.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, WallBox> boxes = new Dictionary<PhysGrabObject, WallBox>();
        /// <summary>
        /// Last status text per box, so looking back at a box shows the old status until a new
        /// answer comes.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, string> StatusCache = new Dictionary<PhysGrabObject, string>();
        private ConfigEntry<KeyCode> useKey;
        /// <summary>
        /// The WallBox under the crosshair, set and cleared by Look; Keys and KeyHint act on it.
        /// </summary>
        private WallBox lookedBox;
        /// <summary>
        /// Time of the last tracker answer. The card hides once this is more than 12 seconds old,
        /// and the start value keeps it hidden before the first answer.
        /// </summary>
        private float trackAnswerAt = -99f;
        private int trackRarity = -1;
        private ConfigEntry<KeyCode> trackKey;
        private ConfigEntry<bool> markersOn;
        private ConfigEntry<bool> namesOn;
        private ConfigEntry<float> markerDistance;
        private ConfigEntry<float> markerSize;
        private ConfigEntry<float> trackerX;
        private ConfigEntry<float> trackerY;
        private ConfigEntry<float> nameDistance;
        private ConfigEntry<float> nameSize;
        /// <summary>
        /// Holds "kind:id" as written by Keys, or empty for nothing. It lives in the config file,
        /// so tracking carries over to the next start.
        /// </summary>
        private ConfigEntry<string> tracked;
        /// <summary>
        /// Room name last seen by Network as a guest; a change resets the hello and state timers.
        /// </summary>
        private string lastRoom;
        /// <summary>
        /// Next due times in unscaled seconds for the rescan, the state request, the visibility
        /// pass and the tracker request.
        /// </summary>
        private float scanAt;
        private float statesAt;
        private float visibleAt;
        private float trackAt;
        private string trackTitle;
        private string trackProgress;
        private string trackHow;
        private Texture2D checkTex, starTex, ringTex;
        /// <summary>
        /// Earliest time the marker summary may be logged again, so it's logged at most every 5
        /// seconds.
        /// </summary>
        private float markerLogAt;
        /// <summary>
        /// Counts from the last logged visibility pass. The -1 start values make the first pass
        /// log.
        /// </summary>
        private int lastBoxCount = -1, lastStateCount = -1, lastVisibleCount = -1;
        /// <summary>
        /// Frame already handled by OnWillRenderCanvases, so labels are laid out at most once per
        /// frame even if the callback fires again.
        /// </summary>
        private int nameFrame = -1;
        private UiCard trackCard;
        /// <summary>
        /// Hidden name labels waiting to be reused; ReleaseLabel pushes to it and UpdateNameLabels
        /// pops from it.
        /// </summary>
        private readonly Stack<TextMeshProUGUI> spareLabels = new Stack<TextMeshProUGUI>();

        /// <summary>
        /// Registers the wall-box settings in the BepInEx config and subscribes the name layout to
        /// the canvas render callback. It's called once, from Awake.
        /// </summary>
        private void BindWalls()
        {
            useKey = Config.Bind("Keys", "Equip Key", KeyCode.G, "While looking at a badge or ability box: equip / unequip it (same as grabbing it, without touching the box).");
            trackKey = Config.Bind("Keys", "Track Key", KeyCode.T, "While looking at a badge or ability box: keep its progress on screen. Press again on the same box to stop.");

            markersOn = Config.Bind("Markers", "Show Markers", true, "Draw your own markers on the wall boxes: green check = earned / unlocked, gold star = equipped, purple ring = mastered. Only you see them.");
            markerDistance = Config.Bind("Markers", "Marker Distance", 14f, new ConfigDescription("Show markers for boxes up to this far away (meters).",
                new AcceptableValueRange<float>(3f, 40f)));
            markerSize = Config.Bind("Markers", "Marker Size", 1f, new ConfigDescription("Size of the markers.",
                new AcceptableValueRange<float>(0.3f, 3f)));
            namesOn = Config.Bind("Markers", "Show Names", true, "Write each badge / ability name on its box (in its rarity color). Only you see them.");
            nameDistance = Config.Bind("Markers", "Name Distance", 7f, new ConfigDescription("Show names on boxes up to this far away (meters).",
                new AcceptableValueRange<float>(2f, 30f)));
            nameSize = Config.Bind("Markers", "Name Size", 1f, new ConfigDescription("Size of the names (1 = normal).",
                new AcceptableValueRange<float>(0.3f, 3f)));
            // Upgrades installs that still have the old bigger default.
            if (Mathf.Approximately(nameSize.Value, 1.7f)) nameSize.Value = 1f;
            // Name labels are laid out from this callback, not from Update.
            Canvas.willRenderCanvases += OnWillRenderCanvases;

            // Keys writes this setting and AskTrack reads it; clearing it stops both polling and
            // the card.
            tracked = Config.Bind("Tracker", "Tracked", "", "What the tracker follows (set with the Track Key). Empty = nothing.");
            trackerX = Config.Bind("Tracker", "Left Edge", 0.015f, new ConfigDescription("Tracker position from the left, as a share of the screen width.",
                new AcceptableValueRange<float>(0f, 0.9f)));
            trackerY = Config.Bind("Tracker", "Top Edge", 0.22f, new ConfigDescription("Tracker position from the top, as a share of the screen height.",
                new AcceptableValueRange<float>(0f, 0.9f)));
        }

        /// <summary>
        /// Runs on every scene change. It returns each label to the pool before dropping the
        /// records, so no label stays on screen for an object that's gone.
        /// </summary>
        private void ClearWalls()
        {
            foreach (WallBox old in boxes.Values) ReleaseLabel(old);
            boxes.Clear();
            // World ids don't carry across scenes, and a reused id would pick up the old entry's hover/track state.
            StatusCache.Clear();
            PercentCache.Clear();
            lookedBox = null;
            // A zero makes the next WallsTick rescan at once.
            scanAt = 0f;
            // State and tracker requests wait 3 seconds after the change. BoxFor pulls the state
            // request in to half a second once a new box is parsed.
            statesAt = Time.unscaledTime + 3f;
            trackAt = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Called every frame from Update. Each timer is moved forward before its step runs, so a
        /// step that throws still waits a full period before it runs again. An exception in any
        /// step also skips Keys for that frame, because Update catches it around the whole call.
        /// </summary>
        private void WallsTick()
        {
            float now = Time.unscaledTime;
            if (now >= scanAt) { scanAt = now + 2f; Scan(); }
            // No state request is sent while no boxes are known.
            if (boxes.Count > 0 && now >= statesAt) { statesAt = now + 15f; AskStates(); }
            if (now >= visibleAt) { visibleAt = now + 0.25f; UpdateVisibility(); }
            // Progress is polled only while something is tracked.
            if (!string.IsNullOrEmpty(tracked.Value) && now >= trackAt) { trackAt = now + 3f; AskTrack(); }
            Keys();
        }

        /// <summary>
        /// Handles the equip and track keys while a wall box is under the crosshair, and does
        /// nothing while chat or the command panel is open. Tracking stays on this client: the key
        /// switches the config key on or off, or refuses with a toast when Completed says nothing
        /// is left. Equip calls the link's LocalUse when offline or hosting; a guest sends the
        /// box's view id to the master client instead.
        /// </summary>
        private void Keys()
        {
            bool equip = false, track = false;
            // A key lookup that throws counts as not pressed.
            try { equip = Input.GetKeyDown(useKey.Value); track = Input.GetKeyDown(trackKey.Value); } catch { }
            if (!equip && !track) return;
            // Look clears lookedAt and lookedBox together, and both must be set for a key to act.
            if (lookedBox == null || lookedAt == null || ChatOpen() || CommandPanel.IsOpen) return;

            if (track && !string.IsNullOrEmpty(lookedBox.Id))
            {
                // Same "kind:id" format that AskTrack later splits at the first colon.
                string key = lookedBox.Kind + ":" + lookedBox.Id;
                string done = Completed(lookedBox);
                // Pressing again on the box already tracked turns tracking off, whatever its
                // state.
                if (tracked.Value == key)
                {
                    tracked.Value = "";
                    ShowLocalToast("Stopped tracking '" + ShortTitle(lookedBox.Title) + "'.");
                }
                else if (done != null)
                {
                    ShowLocalToast("'" + ShortTitle(lookedBox.Title) + "' is " + done + ", there's nothing left to track.");
                }
                else
                {
                    tracked.Value = key;
                    // The card can show this box with "..." as progress until ApplyTrack writes
                    // the host's answer over these fields.
                    trackTitle = ShortTitle(lookedBox.Title);
                    trackRarity = lookedBox.Rarity;
                    trackProgress = null;
                    trackHow = null;
                    ShowLocalToast("Tracking '" + trackTitle + "'. Its progress stays on screen.");
                    // A zero makes the next WallsTick ask for progress at once.
                    trackAt = 0f;
                }
            }
            // While a message is waiting for yes or no, the equip key does nothing.
            if (equip && !string.IsNullOrEmpty(question) && Time.unscaledTime < questionUntil) return;
            // Both the local call and the network send sit in one try, so a failing invoke or send
            // is dropped silently.
            if (equip)
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    // LocalUse gets the box's GameObject itself; the null-conditional skips the
                    // call when the link type wasn't found.
                    localUse?.Invoke(null, new object[] { lookedAt.gameObject });
                }
                else
                    PhotonNetwork.RaiseEvent(EvUse, lookedBox.View,
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        // Local and right away, without asking the host.
        private void ShowLocalToast(string text)
        {
            // Uses the same fields as toasts from the host (EvToast in Handle), so the newest
            // message replaces the older one. UpdateUi shows it for 3 seconds.
            toast = text;
            toastUntil = Time.unscaledTime + 3f;
        }

        // What to tell you when there's nothing to track. A badge you've earned can't
        // change, and an ability past basic unlock can't either unless it can be mastered.
        private static string Completed(WallBox b)
        {
            // An unknown state (-1) never counts as done, so tracking is allowed until the states
            // arrive.
            if (b == null || b.State < 0) return null;
            // A badge is done as soon as bit 1 is set. Anything else is done only when mastered
            // (bit 4) or when the rule below applies.
            if (b.Kind == "badge")
                return (b.State & 1) != 0 ? "already earned" : null;
            if ((b.State & 4) != 0) return "already mastered";
            // An unlocked ability counts as done only if its description says it can't be
            // mastered. For example, State 1 with that phrase in Body gives the third message,
            // while State 1 without it gives null, so mastery can still be tracked.
            if ((b.State & 1) != 0 && (b.Body ?? "").IndexOf("can't be mastered", StringComparison.OrdinalIgnoreCase) >= 0)
                return "already unlocked and can't be mastered";
            return null;
        }

        // "Mobility (Invisibility)" becomes "Mobility" for the tracker: the kind is already on its own line.
        private static string ShortTitle(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            // Cuts only when " (" comes after the first character; a title without it is returned
            // unchanged.
            int i = t.IndexOf(" (", StringComparison.Ordinal);
            return i > 0 ? t.Substring(0, i) : t;
        }

        /// <summary>
        /// Key hint shown on the look card. Drone boxes only offer unequip-all, and a box without
        /// an Id gets an empty hint.
        /// </summary>
        private string KeyHint()
        {
            if (lookedBox == null) return "";
            if (lookedBox.Kind == "drone") return "[" + useKey.Value + "] Unequip all";
            if (string.IsNullOrEmpty(lookedBox.Id)) return "";
            bool tracking = tracked.Value == lookedBox.Kind + ":" + lookedBox.Id;
            return "[" + useKey.Value + "] Equip / unequip      [" + trackKey.Value + "] " + (tracking ? "Stop tracking" : "Track progress");
        }

        // Reads the tag off a wall box once and keeps it, since the instantiation data
        // survives on the object and tells us what to ask the host about.
        private WallBox BoxFor(PhysGrabObject pgo)
        {
            if (pgo == null) return null;
            if (boxes.TryGetValue(pgo, out WallBox w)) return w;
            // A non-box object gets null and no entry, so it's parsed again on every Scan and
            // every Look that finds it.
            w = Parse(pgo);
            if (w != null)
            {
                boxes[pgo] = w;
                // A new box: ask for the states soon rather than at the next regular round.
                statesAt = Mathf.Min(statesAt, Time.unscaledTime + 0.5f);
            }
            return w;
        }

        private void Scan()
        {
            // Drop boxes whose object has gone.
            var gone = new List<PhysGrabObject>();
            // Gathered into a list first because the dictionary can't change while it's being
            // enumerated. A destroyed Unity object compares equal to null.
            foreach (PhysGrabObject k in boxes.Keys) if (k == null) gone.Add(k);
            foreach (PhysGrabObject k in gone) { ReleaseLabel(boxes[k]); boxes.Remove(k); StatusCache.Remove(k); }

            PhysGrabObject[] all;
            // If the search throws, the pass ends after the pruning.
            try { all = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None); }
            catch { return; }
            foreach (PhysGrabObject p in all)
            {
                if (p == null || boxes.ContainsKey(p)) continue;
                BoxFor(p);
            }
        }

        /// <summary>
        /// Turns a PhysGrabObject into a WallBox, or returns null. In tagged instantiation data,
        /// slot 3 holds the wall tag and slots 4 to 7 hold kind, title, body and rarity, with an
        /// optional id in slot 8. These are repacked into the five-slot layout the code below reads
        /// from either source.
        /// </summary>
        private WallBox Parse(PhysGrabObject pgo)
        {
            PhotonView pv = pgo.GetComponent<PhotonView>();
            object[] d = null;
            object[] hint = pv != null ? pv.InstantiationData as object[] : null;
            // Needs at least 8 entries; the id slot is read only when a ninth one exists.
            if (hint != null && hint.Length >= 8 && hint[3] is string tag && tag == WallTag)
                d = new[] { hint[4], hint[5], hint[6], hint[7], hint.Length >= 9 ? hint[8] : null };
            // No tag: only outside a room, ask LobbyCommands directly whether it is one of its boxes.
            else if (!PhotonNetwork.InRoom)
            {
                FindLobbyCommands();
                // A throwing or missing LocalInfo leaves d null, so the object isn't a box.
                try { d = localInfo?.Invoke(null, new object[] { pgo.gameObject }) as object[]; } catch { }
            }
            // Without kind, title, body and rarity slots, or with an empty title, the object isn't
            // treated as a box.
            if (d == null || d.Length < 4) return null;
            string title = d[1] as string;
            if (string.IsNullOrEmpty(title)) return null;

            WallBox w = new WallBox {
                Pgo = pgo,
                View = pv != null ? pv.ViewID : -1,
                Kind = d[0] as string,
                Title = title,
                Body = d[2] as string,
                Rarity = d[3] is int x ? x : -1,
                Id = d.Length >= 5 ? d[4] as string : null,
            };
            // Measured once here; UpdateVisibility measures again for boxes in range.
            MeasureBox(w);
            return w;
        }

        // Everything that looks like the box, colliders first. The renderers can carry a
        // glow or a note that sticks out on one side and drags the top somewhere useless.
        private static void MeasureBox(WallBox b)
        {
            bool any = false;
            // Starts as an empty box at the object's pivot, so with neither colliders nor
            // renderers the centre and top are the pivot itself.
            Bounds box = new Bounds(b.Pgo.transform.position, Vector3.zero);
            foreach (Collider c in b.Pgo.GetComponentsInChildren<Collider>())
            {
                // Triggers and disabled colliders are skipped, so only solid, active shapes count.
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!any) { box = c.bounds; any = true; } else box.Encapsulate(c.bounds);
            }
            // Renderers are used only when no collider counted.
            if (!any)
            {
                foreach (MeshRenderer r in b.Pgo.GetComponentsInChildren<MeshRenderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (!any) { box = r.bounds; any = true; } else box.Encapsulate(r.bounds);
                }
            }
            b.Center = box.center;
            // The top sits 60% of the way from the centre to the upper face of the world bounds.
            // For example, a box 1 m tall centred at y = 2 gets its top at y = 2.3.
            b.Top = box.center + Vector3.up * box.extents.y * 0.6f;
            // Also kept in the object's own space, so it follows the box when it moves or turns.
            b.TopLocal = b.Pgo.transform.InverseTransformPoint(b.Top);
            MeasureLocal(b);
        }

        // The box's collider bounds in its own space, for placing the name on one of its faces.
        private static void MeasureLocal(WallBox b)
        {
            // Taken once here; Add uses it for every corner.
            Matrix4x4 toLocal = b.Pgo.transform.worldToLocalMatrix;
            bool any = false;
            Vector3 mn = new Vector3(), mx = new Vector3();
            // Adds the 8 corners of an axis-aligned box (centre c, size) given in the space of
            // matrix m, carried to world and then into the root's space. Bits 0, 1 and 2 of i pick
            // minus or plus half on x, y and z, so i = 5 gives (+x, -y, +z).
            void Add(Matrix4x4 m, Vector3 c, Vector3 size)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 v = c + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toLocal.MultiplyPoint3x4(m.MultiplyPoint3x4(v));
                    // The first corner sets both min and max.
                    if (!any) { mn = mx = p; any = true; }
                    else { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
                }
            }
            // Colliders only. A glow or a note that sticks out on one side would drag the
            // corners out and put the name over open air.
            foreach (Collider col in b.Pgo.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                Matrix4x4 m = col.transform.localToWorldMatrix;
                if (col is BoxCollider bc) Add(m, bc.center, bc.size);
                else if (col is MeshCollider mc)
                {
                    // A mesh collider counts as its mesh's bounding box; without a shared mesh it
                    // adds no corners.
                    if (mc.sharedMesh != null) Add(m, mc.sharedMesh.bounds.center, mc.sharedMesh.bounds.size);
                }
                else if (col is SphereCollider sc) Add(m, sc.center, Vector3.one * sc.radius * 2f);
                else if (col is CapsuleCollider cc) Add(m, cc.center, new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f));
            }
            // With no counted collider, LocalMin and LocalMax keep their old values and HasLocal
            // is false.
            b.HasLocal = any;
            if (!any) return;
            b.LocalMin = mn;
            b.LocalMax = mx;
        }

        /// <summary>
        /// Point where the name is centred, on the box face nearer the camera: middle of the box
        /// across x, 22% up from its bottom, and 5% of its depth out from that face. For example,
        /// with local z from -0.5 to 0.5 and the camera at local z = -3, the near face is -0.5 and
        /// the point sits at z = -0.55. Without local bounds it falls back to the measured top.
        /// </summary>
        private static Vector3 NamePoint(WallBox b, Camera cam)
        {
            Transform t = b.Pgo.transform;
            if (!b.HasLocal) return t.TransformPoint(b.TopLocal);
            Vector3 mn = b.LocalMin, mx = b.LocalMax;
            float nz = t.InverseTransformPoint(cam.transform.position).z;
            float zEdge = nz < (mn.z + mx.z) * 0.5f ? mn.z : mx.z;
            Vector3 ext = mx - mn;
            float inset = 0.05f;
            return t.TransformPoint(new Vector3((mn.x + mx.x) * 0.5f,
                mn.y + ext.y * 0.22f,
                zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset)));
        }

        /// <summary>
        /// Anchor at an upper corner of the near face, inset 20% of the width and height from the
        /// corner and 5% of the depth out of the face. Both upper corners are built, and the one
        /// that projects further right on screen is returned.
        /// </summary>
        private static Vector3 MarkerPoint(WallBox b, Camera cam)
        {
            Transform t = b.Pgo.transform;
            if (!b.HasLocal) return t.TransformPoint(b.TopLocal);
            Vector3 mn = b.LocalMin, mx = b.LocalMax;
            float nz = t.InverseTransformPoint(cam.transform.position).z;
            float zEdge = nz < (mn.z + mx.z) * 0.5f ? mn.z : mx.z;
            Vector3 ext = mx - mn;
            float inset = 0.05f;
            float cx = ext.x * 0.2f;
            float cy = ext.y * 0.2f;
            // The upper corner on your right, on the face toward you.
            Vector3 aU = t.TransformPoint(new Vector3(mx.x - cx, mx.y - cy, zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset)));
            // Same height and depth as aU, but at the opposite x edge.
            Vector3 bU = t.TransformPoint(new Vector3(mn.x + cx, mx.y - cy, zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset)));
            return cam.WorldToScreenPoint(aU).x < cam.WorldToScreenPoint(bU).x ? bU : aU;
        }

        /// <summary>
        /// Requests the owned, equipped and mastered states for every box. When offline or hosting,
        /// LocalAll is called and its answer applied at once. A guest sends EvAllAsk to the master
        /// client, and the reply returns as EvAll through Handle into ApplyStates.
        /// </summary>
        private void AskStates()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    ApplyStates(localAll?.Invoke(null, null) as object[]);
                }
                else
                    PhotonNetwork.RaiseEvent(EvAllAsk, null,
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Writes states from two parallel arrays. d[1] must be the int states, and d[0] is either
        /// int view ids or the boxes' GameObjects. Only as many pairs as the shorter array holds
        /// are used. Ids that match no known box are skipped, while objects go through BoxFor, so
        /// an object not yet scanned is parsed and added here.
        /// </summary>
        private void ApplyStates(object[] d)
        {
            if (d == null || d.Length < 2) return;
            // The boxes come either by network id or as the objects themselves.
            if (d[1] is int[] got)
            {
                if (d[0] is int[] ids)
                {
                    var by = new Dictionary<int, WallBox>();
                    // Built once per answer for lookup by view id; boxes without a view (-1) can't
                    // be matched this way.
                    foreach (WallBox w in boxes.Values) if (w.View > 0) by[w.View] = w;
                    for (int i = 0; i < ids.Length && i < got.Length; i++)
                        if (by.TryGetValue(ids[i], out WallBox w)) w.State = got[i];
                    return;
                }
            }
            else return;
            // Reached only when d[1] is an int array and d[0] isn't an int array.
            if (!(d[0] is GameObject[] objects)) return;
            for (int i = 0; i < objects.Length && i < got.Length; i++)
            {
                PhysGrabObject pg = objects[i] != null ? objects[i].GetComponent<PhysGrabObject>() : null;
                WallBox w = BoxFor(pg);
                if (w != null) w.State = got[i];
            }
        }

        /// <summary>
        /// Runs every quarter second to decide which boxes get a marker and which get a name. A box
        /// qualifies when it's in range, in front of the camera, and the first thing the ray to its
        /// centre hits, not counting your own player. The marker range counts only for boxes you
        /// have (State 1 or more), while the name range counts for all. A feature that's switched
        /// off counts as range 0.
        /// </summary>
        private void UpdateVisibility()
        {
            Camera cam = Camera.main;
            if (cam == null || (!markersOn.Value && !namesOn.Value)) return;
            Vector3 me = cam.transform.position;
            float markerRange = markersOn.Value ? markerDistance.Value : 0f;
            float nameRange = namesOn.Value ? nameDistance.Value : 0f;
            int owned = 0, inView = 0;
            foreach (WallBox w in boxes.Values)
            {
                // Reset first, so every box skipped below ends up hidden.
                w.Visible = false;
                w.NameVisible = false;
                if (w.Pgo == null) continue;
                if (w.State >= 1) owned++;
                // For example, with markers at 14 m and names at 7 m, an owned box is considered
                // up to 14 m away and an unowned one only up to 7 m.
                float range = Mathf.Max(w.State >= 1 ? markerRange : 0f, nameRange);
                if (range <= 0f) continue;
                // A quick check on the pivot with 3 m of slack, before the costlier measuring and
                // raycast; the exact test below uses the measured centre.
                if ((w.Pgo.transform.position - me).sqrMagnitude > (range + 3f) * (range + 3f)) continue;
                // Re-measured every time: anything that moves keeps the
                // name on it instead of at the point it was picked up.
                MeasureBox(w);
                Vector3 toBox = w.Center - me;
                float dist = toBox.magnitude;
                if (dist > range || dist < 0.01f) continue;
                // Boxes behind the camera plane are skipped.
                if (Vector3.Dot(toBox, cam.transform.forward) <= 0f) continue;
                bool blocked = false;
                // The ray runs half a metre past the centre so it reaches the box's own colliders.
                // RaycastAll returns hits in no set order, so they're sorted by distance.
                RaycastHit[] hits = Physics.RaycastAll(me, toBox / dist, dist + 0.5f, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit h in hits)
                {
                    PlayerAvatar p = h.collider.GetComponentInParent<PlayerAvatar>();
                    // Your own avatar, or one without a view, never blocks; other players do.
                    if (p != null && (p.photonView == null || p.photonView.IsMine)) continue;
                    // The nearest remaining hit decides: the box is blocked unless that hit
                    // belongs to it. With no such hit at all, the box counts as visible.
                    blocked = h.collider.GetComponentInParent<PhysGrabObject>() != w.Pgo;
                    break;
                }
                if (blocked) continue;
                w.Dist = dist;
                w.Visible = w.State >= 1 && dist <= markerRange;
                w.NameVisible = dist <= nameRange;
                if (w.Visible) inView++;
            }
            // Logs when the box count or owned count changes, or when markers in view switch
            // between none and some.
            if ((boxes.Count != lastBoxCount || owned != lastStateCount || (inView > 0) != (lastVisibleCount > 0))
                && Time.unscaledTime >= markerLogAt)
            {
                markerLogAt = Time.unscaledTime + 5f;
                lastBoxCount = boxes.Count; lastStateCount = owned; lastVisibleCount = inView;
                Log.LogInfo("Markers: " + boxes.Count + " wall boxes found, " + owned + " you have, " + inView + " in view.");
            }
        }

        /// <summary>
        /// Draws the icons with IMGUI from OnGUI. Each owned, visible box gets a star if equipped
        /// or a check otherwise, with a ring behind it when mastered. The icon is placed over the
        /// name point and shrinks with depth: 44 divided by the depth, clamped to 8..24, then
        /// scaled by screen height over 1080 and the setting. For example, at 4 m on a 1080-pixel
        /// screen with size 1, the icon is 11 px.
        /// </summary>
        private void DrawMarkers()
        {
            // OnGUI runs once per GUI event, and drawing only in the Repaint pass draws each icon
            // once per frame.
            if (!markersOn.Value || boxes.Count == 0 || Event.current.type != EventType.Repaint) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Textures are built on first use.
            MakeIcons();
            float mul = Screen.height / 1080f * markerSize.Value;
            Color saved = GUI.color;
            // Icons are drawn at 90% opacity, and the previous GUI colour is restored afterwards.
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            foreach (WallBox w in boxes.Values)
            {
                if (!w.Visible || w.Pgo == null || w.State < 1) continue;
                Vector3 s = cam.WorldToScreenPoint(NamePoint(w, cam));
                // A point behind the camera isn't drawn.
                if (s.z <= 0f) continue;
                float size = Mathf.Clamp(44f / Mathf.Max(0.5f, s.z), 8f, 24f) * mul;
                // The icon sits just above the name, clear of it.
                float nameHalf = w.Label != null ? w.NameHalfPx : 0f;
                // Lifted by half the label height, half the icon and 3 px at 1080p. Without a
                // label, only the last two apply.
                float above = nameHalf + size / 2f + 3f * Screen.height / 1080f;
                float cx = s.x;
                // GUI y runs down from the top while screen points run up from the bottom, hence
                // the flip.
                float cy = Screen.height - s.y - above;
                Rect r = new Rect(cx - size / 2f, cy - size / 2f, size, size);
                if ((w.State & 4) != 0)
                {
                    // The ring is 1.35 times the icon's size, centred on the same point, and drawn
                    // first so the icon sits on top.
                    float ring = size * 1.35f;
                    GUI.DrawTexture(new Rect(cx - ring / 2f, cy - ring / 2f, ring, ring), ringTex);
                }
                GUI.DrawTexture(r, (w.State & 2) != 0 ? starTex : checkTex);
            }
            GUI.color = saved;
        }

        // Lining the labels up just before the canvases render keeps the names from
        // lagging a frame behind where you look.
        private void OnWillRenderCanvases()
        {
            // Layout runs at most once per frame.
            if (Time.frameCount == nameFrame) return;
            nameFrame = Time.frameCount;
            // Errors are logged at debug level and go no further than this callback.
            try { UpdateNameLabels(); } catch (Exception ex) { Log.LogDebug("Names: " + ex.Message); }
        }

        // The name only shows while you're in the truck.
        private static bool LocalInTruck()
        {
            try
            {
                // Reads PlayerAvatar.instance and its RoomVolumeCheck.inTruck through Harmony's
                // Traverse. Any missing piece or error reads as not in the truck.
                PlayerAvatar mine = Traverse.Create(typeof(PlayerAvatar)).Field("instance").GetValue<PlayerAvatar>();
                if (mine == null) return false;
                object vol = Traverse.Create(mine).Field("RoomVolumeCheck").GetValue();
                return vol != null && Traverse.Create(vol).Field("inTruck").GetValue<bool>();
            }
            catch { return false; }
        }

        // One shared shadow material, made again when the font changes.
        private static Material shadowMat;
        private static TMP_FontAsset shadowMatFont;

        /// <summary>
        /// Lays out the name labels on the overlay canvas. A name fades in only while names are on,
        /// a camera exists, you're in the truck and the box passed the name-range check; otherwise
        /// it fades out and goes back to the pool once fully faded. Each label sits at the point
        /// NamePoint describes, scales with distance and is at least as wide as the box face on
        /// screen, so the text wraps inside it.
        /// </summary>
        private void UpdateNameLabels()
        {
            Camera cam = Camera.main;
            bool want = namesOn.Value && cam != null && LocalInTruck();
            // Fade step for this frame: a full fade from 0 to 1 takes 0.3 s of unscaled time.
            float step = Time.unscaledDeltaTime / 0.3f;
            // Converts screen pixels to 1080-high canvas units; for example, a 1440-pixel screen
            // gives 0.75.
            float scale = 1080f / Mathf.Max(1f, Screen.height);

            // Labels fade in and out instead of popping.
            foreach (WallBox w in boxes.Values)
            {
                float want01 = want && w.NameVisible ? 1f : 0f;
                w.NameAlpha = Mathf.MoveTowards(w.NameAlpha, want01, step);
                // Returned to the pool once faded out, or when the box is gone, has no local
                // bounds or no title.
                if (w.NameAlpha <= 0.001f || w.Pgo == null || !w.HasLocal || cam == null || string.IsNullOrEmpty(w.Title))
                { ReleaseLabel(w); continue; }

                Transform t = w.Pgo.transform;
                Vector3 mn = w.LocalMin, mx = w.LocalMax;
                // Whichever face you're closest to, just off it.
                float nz = t.InverseTransformPoint(cam.transform.position).z;
                float zEdge = nz < (mn.z + mx.z) * 0.5f ? mn.z : mx.z;
                Vector3 ext = mx - mn;
                float inset = 0.05f;
                Vector3 anchor = t.TransformPoint(new Vector3((mn.x + mx.x) * 0.5f, mn.y + ext.y * 0.22f,
                    zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset)));
                Vector3 sp = cam.WorldToScreenPoint(anchor);
                // An anchor behind or nearly at the camera plane hides the label at once, without
                // fading.
                if (sp.z <= 0.05f) { ReleaseLabel(w); continue; }
                // The face's left and right edges, projected at the name height, give its
                // on-screen width, which is converted to canvas units and widened by 10%.
                Vector3 left = cam.WorldToScreenPoint(t.TransformPoint(new Vector3(mn.x, mn.y + ext.y * 0.22f, zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset))));
                float faceWidth = Mathf.Abs(cam.WorldToScreenPoint(t.TransformPoint(new Vector3(mx.x, mn.y + ext.y * 0.22f, zEdge + (zEdge > (mn.z + mx.z) * 0.5f ? ext.z * inset : -ext.z * inset)))).x - left.x) * scale * 1.1f;

                TextMeshProUGUI tmp = w.Label;
                if (tmp == null)
                {
                    // Hidden ones are pooled instead of destroyed.
                    tmp = w.Label = spareLabels.Count > 0 ? spareLabels.Pop() : NewNameLabel();
                    tmp.gameObject.SetActive(true);
                    // Text and colour are set only when a label is handed out; a label that stays
                    // with its box isn't rewritten. Drone boxes read "Unequip" in red.
                    tmp.text = w.Kind == "drone" ? "Unequip" : ShortTitle(w.Title);
                    tmp.color = w.Kind == "drone" ? new Color(1f, 0.27f, 0.25f) : RarityColor(w.Rarity);
                    // The font size stays at 20, and the visible size comes from localScale.
                    tmp.fontSize = 20f;
                    w.LongestWord = 0f;
                }
                // Fresh ones can be created before the panel font has loaded and keep the
                // fallback. Take the real font once it exists.
                TMP_FontAsset f = Ui.Font;
                if (f != null && tmp.font != f) { tmp.font = f; Shadow(tmp); w.LongestWord = 0f; }
                // Measured word by word at the current font, so the minimum width below fits the
                // widest word.
                if (w.LongestWord <= 0f)
                    foreach (string word in tmp.text.Split(' '))
                        if (word.Length > 0) w.LongestWord = Mathf.Max(w.LongestWord, tmp.GetPreferredValues(word).x + 4f);
                float dist = Vector3.Distance(cam.transform.position, anchor);
                // The distance factor is 36 divided by the distance, clamped to 7..20, divided by
                // 20, then multiplied by 1.7 and the Name Size setting. For example, at 3 m with
                // size 1: 36/3 = 12, 12/20 = 0.6, and 0.6 × 1.7 = 1.02.
                float size = Mathf.Clamp(36f / Mathf.Max(0.5f, dist), 7f, 20f) / 20f * 1.7f * nameSize.Value;
                RectTransform rt = (RectTransform)tmp.transform;
                // The width set next is divided by this scale, so after scaling it still matches
                // the face on screen.
                rt.localScale = new Vector3(size, size, 1f);
                // Never narrower than the face, nor than the longest word, so no word gets broken.
                rt.sizeDelta = new Vector2(Mathf.Max(Mathf.Max(40f, faceWidth) / size, w.LongestWord), 60f);
                // The anchors sit at the canvas's lower-left corner (see NewNameLabel), so the
                // screen position times scale places the label.
                rt.anchoredPosition = new Vector2(sp.x * scale, sp.y * scale);
                tmp.alpha = w.NameAlpha;
                // Recorded in screen pixels so the checkmark lines up without asking Unity again.
                w.NameHalfPx = tmp.preferredHeight * size * 0.5f / scale;
            }
        }

        /// <summary>
        /// Hides the label and pushes it onto the pool; a box with no label is left as it is.
        /// </summary>
        private void ReleaseLabel(WallBox b)
        {
            if (b.Label == null) return;
            b.Label.gameObject.SetActive(false);
            spareLabels.Push(b.Label);
            b.Label = null;
        }

        // Light glyph, dark underlay. In TMP the rarity colour is how the whole letter shape reads,
        // so an outline (which only rings the edge) would hide it. The underlay is the part the
        // colour stays on top of.
        private TextMeshProUGUI NewNameLabel()
        {
            GameObject go = new GameObject("BoxInfo Name", typeof(RectTransform));
            go.transform.SetParent(Ui.Canvas, false);
            // As the first sibling, the names are drawn before, and so beneath, the other cards on
            // the same canvas.
            go.transform.SetAsFirstSibling();
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.Center;
            // With the width fixed in UpdateNameLabels, wrapping keeps the lines within the box
            // face.
            t.enableWordWrapping = true;
            // Overflow rather than an ellipsis, so a long name isn't cut off.
            t.overflowMode = TextOverflowModes.Overflow;
            t.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            if (Ui.Font != null) t.font = Ui.Font;
            Shadow(t);
            RectTransform rt = (RectTransform)go.transform;
            // Both anchors sit at the bottom-left, so anchoredPosition counts in canvas units from
            // that corner.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            return t;
        }

        // Shared material, so it's a couple of property sets rather than one per label.
        // Many labels share that one material, so it's tuned to stay legible whatever the rarity colour is.
        // The shadow sits a little below and to the right.
        private static void Shadow(TextMeshProUGUI t)
        {
            try
            {
                // A label with no font gets no shadow here; UpdateNameLabels calls this again once
                // the panel font is assigned.
                if (t.font == null) return;
                if (shadowMat == null || shadowMatFont != t.font)
                {
                    // Copied from the font's own material so it keeps the font's atlas and
                    // settings.
                    shadowMat = new Material(t.font.material) { name = "BoxInfo Name Shadow" };
                    shadowMat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                    shadowMat.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.9f));
                    shadowMat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.2f);
                    shadowMat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.3f);
                    shadowMat.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.6f);
                    shadowMat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 1f);
                    shadowMatFont = t.font;
                }
                t.fontSharedMaterial = shadowMat;
                // Padding is recomputed because the underlay reaches past the glyph edges.
                t.UpdateMeshPadding();
            }
            catch { }
        }

        private void AskTrack()
        {
            // Splits at the first colon only, so an id containing ':' stays whole; a value without
            // a colon sends nothing.
            string[] kv = tracked.Value.Split(new[] { ':' }, 2);
            if (kv.Length < 2) return;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    ApplyTrack(localTrack?.Invoke(null, new object[] { kv[0], kv[1] }) as object[]);
                }
                else PhotonNetwork.RaiseEvent(EvTrackAsk, new object[] { kv[0], kv[1] },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Reads a six-slot answer: kind, id, title, progress, rarity and how-to text. An answer
        /// for anything other than what's tracked now is dropped, so a late reply after switching
        /// boxes doesn't overwrite the card.
        /// </summary>
        private void ApplyTrack(object[] d)
        {
            if (d == null || d.Length < 6 || !(d[0] is string kind) || !(d[1] is string id)) return;
            if (tracked.Value != kind + ":" + id) return;
            trackTitle = d[2] as string;
            trackProgress = d[3] as string;
            trackRarity = d[4] is int r ? r : -1;
            trackHow = d[5] as string;
            trackAnswerAt = Time.unscaledTime;
            // Stop once there's nothing left to watch.
            if (trackProgress == "Earned!" || trackProgress == "Mastered!" || (trackProgress ?? "").StartsWith("Unlocked (can't"))
            {
                // Clearing the setting also stops AskTrack and hides the card.
                tracked.Value = "";
                ShowLocalToast("'" + trackTitle + "' is done, stopped tracking it.");
            }
        }

        /// <summary>
        /// Creates the tracker card on first call and shows it while something is tracked, a title
        /// is known and the last answer is at most 12 seconds old, so it disappears when answers
        /// stop. k scales the text with the Font Size setting.
        /// </summary>
        private void UpdateTracker(float k)
        {
            if (trackCard == null)
                trackCard = new UiCard("BoxInfo Tracker", new Vector2(0f, 1f), new Vector2(0f, 1f));
            bool show = !string.IsNullOrEmpty(tracked.Value) && !string.IsNullOrEmpty(trackTitle)
                        && Time.unscaledTime - trackAnswerAt <= 12f;
            trackCard.Visible = show;
            if (!show) return;
            trackCard.Set(new[] {
                new Ui.Line("Tracking", 20f * k, new Color(0.86f, 0.88f, 0.9f)),
                new Ui.Line(trackTitle, 34f * k, RarityColor(trackRarity), true),
                new Ui.Line(trackProgress ?? "...", 22f * k, new Color(0.96f, 0.96f, 0.96f)),
                new Ui.Line(trackHow ?? "", 18f * k, new Color(0.75f, 0.78f, 0.8f))
            }, 400f * k, 220f * k);
            // Anchored at the top-left. X is a share of the canvas width and Y a share of 1080
            // going down; for example, 0.22 puts the card about 238 units below the top.
            trackCard.Place(trackerX.Value * Ui.CanvasWidth, -trackerY.Value * 1080f);
        }

        private void MakeIcons()
        {
            // All three textures are made together, so checking one is enough.
            if (checkTex != null) return;
            // The check mark is two round-ended strokes 0.075 thick, meeting at (0.43, 0.34).
            checkTex = Icon(new Color(0.2f, 0.72f, 0.33f), (x, y) =>
                Seg(x, y, 0.27f, 0.5f, 0.43f, 0.34f, 0.075f) || Seg(x, y, 0.43f, 0.34f, 0.74f, 0.67f, 0.075f));
            starTex = Icon(new Color(0.95f, 0.66f, 0.05f), Star);
            ringTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color ringColor = new Color(0.66f, 0.36f, 1f);
            // Each pixel takes 4 sub-samples, and its alpha is the share inside the band between
            // radius 0.40 and 0.49. For example, 2 of 4 samples inside gives alpha 0.5.
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float hit = 0f;
                    for (int i = 0; i < 4; i++)
                    {
                        float px = (x + 0.25f + 0.5f * (i & 1)) / 64f - 0.5f;
                        float py = (y + 0.25f + 0.5f * (i >> 1)) / 64f - 0.5f;
                        float dist = Mathf.Sqrt(px * px + py * py);
                        if (dist <= 0.49f && dist >= 0.40f) hit += 0.25f;
                    }
                    ringTex.SetPixel(x, y, new Color(ringColor.r, ringColor.g, ringColor.b, hit));
                }
            }
            ringTex.Apply();
        }

        // A filled round badge with the symbol in white, over 4 samples a pixel so the edge is smooth.
        private static Texture2D Icon(Color fill, Func<float, float, bool> symbol)
        {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // The rim colour is the fill at 45% brightness.
            Color dark = new Color(fill.r * 0.45f, fill.g * 0.45f, fill.b * 0.45f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color sum = Color.clear;
                    for (int i = 0; i < 4; i++)
                    {
                        // Sub-samples sit at the quarter and three-quarter points of the pixel,
                        // picked by the bits of i.
                        float sx = (x + 0.25f + 0.5f * (i & 1)) / 64f;
                        float sy = (y + 0.25f + 0.5f * (i >> 1)) / 64f;
                        float dist = Mathf.Sqrt((sx - 0.5f) * (sx - 0.5f) + (sy - 0.5f) * (sy - 0.5f));
                        Color c = Color.clear;
                        // Outside radius 0.48 stays transparent, 0.42 to 0.48 is the dark rim, and
                        // inside that each sample is white where the symbol covers it, otherwise
                        // the fill.
                        if (dist <= 0.48f)
                            c = dist >= 0.42f ? dark : (symbol(sx, sy) ? Color.white : fill);
                        sum += c * 0.25f;
                    }
                    t.SetPixel(x, y, sum);
                }
            }
            t.Apply();
            return t;
        }

        // A segment with round ends, in sx/sy space.
        private static bool Seg(float x, float y, float ax, float ay, float bx, float by, float w)
        {
            float dx = bx - ax, dy = by - ay;
            // Projects the point onto the segment, clamped to its ends, then compares the squared
            // distance to that nearest point with w squared.
            float p = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            float mx = x - (ax + dx * p), my = y - (ay + dy * p);
            return mx * mx + my * my <= w * w;
        }

        private static bool Star(float x, float y)
        {
            // Ten vertices alternate between outer radius 0.31 and inner radius 0.13, starting
            // straight up from the centre (0.5, 0.48).
            Vector2[] p = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float r = (i % 2 == 0 ? 0.31f : 0.13f);
                p[i] = new Vector2(0.5f + r * Mathf.Cos(a), 0.48f + r * Mathf.Sin(a));
            }
            bool inside = false;
            // Even-odd test: each edge that the horizontal line through the point crosses to the
            // right of the point flips inside.
            for (int i = 0, j = 9; i < 10; j = i++)
            {
                if ((p[i].y > y) != (p[j].y > y) &&
                    x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
