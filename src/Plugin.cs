/*
 * Entry point of the plugin: binds settings, hooks scene changes and Photon events, and each frame
 * runs the network hello, the local message queue, the answer keys, the wall-box logic and a
 * throttled look check. Look casts a ray from the camera every 0.1 s to find the wall box under
 * the crosshair and asks for its status. Answers come either as Photon events from the master
 * client or, when offline or hosting, from a queue on LobbyCommands.BoxInfoLink that PollLocal
 * drains; both routes end in Handle. LateUpdate then rebuilds the bottom cards and the tracker
 * card from that shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoxInfo
{
    // Say what a badge or ability wall box is. Look at it while in a pod and its name,
    // what it does and its rarity come up at the bottom of the screen.
    [BepInPlugin(Guid, ModName, Version)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "author.BoxInfo";
        public const string ModName = "BoxInfo";
        public const string Version = "3.9.0";

        /// <summary>
        /// Value in slot 3 of the instantiation data that marks a wall box; Parse compares against
        /// it.
        /// </summary>
        private const string WallTag = "LobbyCommands.BadgeWall";

        // Same numbers as LobbyCommands.cs.
        private const byte EvHello = 165;
        private const byte EvAsk = 166;
        private const byte EvAnswer = 167;
        private const byte EvNotify = 168;
        private const byte EvToast = 169;
        private const byte EvPrompt = 170;
        private const byte EvReply = 171;
        private const byte EvAllAsk = 172;
        private const byte EvAll = 173;
        private const byte EvTrackAsk = 174;
        private const byte EvTrack = 175;
        private const byte EvUse = 176;
        private const byte EvCommand = 177;
        private const byte EvLookAsk = 178;
        private const byte EvLook = 179;
        private const byte EvProfileAsk = 180;

        /// <summary>
        /// Static so other classes can log through it; set in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<bool> showPanel;
        private ConfigEntry<KeyCode> toggleKey;
        private ConfigEntry<KeyCode> yesKey;
        private ConfigEntry<KeyCode> noKey;
        private ConfigEntry<int> fontSize;
        private ConfigEntry<float> maxDistance;
        private ConfigEntry<float> panelWidth;
        private ConfigEntry<float> bottomGap;

        // What the host said the box is and how you're doing.
        private PhysGrabObject lookedAt;
        /// <summary>
        /// View id of the looked-at box; status answers carrying another id are ignored.
        /// </summary>
        private int lookedView = -1;
        private string title;
        private string body;
        private string status;
        private int rarity = -1;
        /// <summary>
        /// Static methods of LobbyCommands.BoxInfoLink found by reflection. Each stays null when
        /// the type or method isn't there, and each call site checks for null before calling.
        /// </summary>
        private static MethodInfo localStatus;
        private static MethodInfo localInfo;
        private static MethodInfo takeLocal;
        private static MethodInfo localReply;
        private static MethodInfo localAll;
        private static MethodInfo localTrack;
        private static MethodInfo localUse;
        private static MethodInfo localPercent;
        private static MethodInfo localLook;
        private static MethodInfo localProfile;
        /// <summary>
        /// Last percent text per box, shown until a fresh answer arrives.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, string> PercentCache = new Dictionary<PhysGrabObject, string>();
        private string percent;
        private string toast;
        /// <summary>
        /// A question counts as open only while it's non-empty and before questionUntil.
        /// </summary>
        private string question;
        private float toastUntil;
        private float questionUntil;
        private float pollAt;
        /// <summary>
        /// Set before the search, so the assemblies are searched only once, even if the type loads
        /// later.
        /// </summary>
        private static bool lcChecked;
        private float checkAt;
        private float askAt;
        /// <summary>
        /// Next time a guest sends EvHello; 0 means send on the next Network call.
        /// </summary>
        private float helloAt;
        private int lastMaster = -1;
        /// <summary>
        /// Keeps OnEvent from being subscribed more than once.
        /// </summary>
        private bool hooked;
        private readonly CommandPanel panel = new CommandPanel();
        private UiCard lookCard;
        private UiCard questionCard;
        private UiCard toastCard;
        /// <summary>
        /// Limits command-panel warnings to the first 3.
        /// </summary>
        private int panelErrors;

        /// <summary>
        /// Binds the general settings, points Notifications at the sounds and textures folders next
        /// to the plugin file, binds the wall settings and resets state on every scene change.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            showPanel = Config.Bind("General", "Enabled", true, "Show the info panel when looking at a badge or ability wall box.");
            toggleKey = Config.Bind("General", "Toggle Key", KeyCode.F9, "Turns the panel on/off.");
            yesKey = Config.Bind("General", "Yes Key", KeyCode.Y, "Answers YES to an on-screen question (\"Would you like to equip...?\"). Typing yes in chat works too.");
            noKey = Config.Bind("General", "No Key", KeyCode.N, "Answers NO to an on-screen question.");
            maxDistance = Config.Bind("General", "Max Distance", 6f, new ConfigDescription("How far away a box can be (meters).",
                new AcceptableValueRange<float>(1f, 20f)));

            fontSize = Config.Bind("Look", "Font Size", 18, new ConfigDescription("Text size.",
                new AcceptableValueRange<int>(10, 40)));
            panelWidth = Config.Bind("Look", "Panel Width", 0.5f, new ConfigDescription("Width as a share of the screen.",
                new AcceptableValueRange<float>(0.2f, 0.95f)));
            bottomGap = Config.Bind("Look", "Gap From Bottom", 0.06f, new ConfigDescription("Space between the panel and the bottom of the screen, as a share of the screen height.",
                new AcceptableValueRange<float>(0f, 0.6f)));

            Notifications.Bind(Config);
            // With no directory this becomes an empty string, and the folders resolve as relative
            // paths.
            Notifications.SoundsFolder = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "sounds");
            GameArt.TexturesFolder = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "textures");
            gameObject.AddComponent<Notifications>();

            BindWalls();
            // Clears the look, the walls and the command panel; a helloAt of 0 resends the hello
            // on the next Network call.
            SceneManager.activeSceneChanged += (_, __) =>
            {
                helloAt = 0f;
                lookedAt = null;
                ClearWalls();
                panel.Close();
            };

            Log.LogInfo(ModName + " " + Version + " loaded. Look at a badge or ability wall box to see what it is (" + toggleKey.Value + " toggles).");
            if (!showPanel.Value) Log.LogWarning("The box info panel is switched off (General > Enabled = false). Press " + toggleKey.Value + " in game to turn it back on.");
        }

        /// <summary>
        /// Each part catches its own exceptions, so one failing part doesn't stop the others.
        /// Everything up to the toggle key runs every frame, while Look runs at most every 0.1 s.
        /// </summary>
        private void Update()
        {
            Network();
            PollLocal();
            AnswerKeys();
            try { panel.Tick(); } catch (Exception ex) { if (panelErrors++ < 3) Log.LogWarning("Command panel: " + ex); }
            try { WallsTick(); } catch (Exception ex) { Log.LogDebug("Walls: " + ex.Message); }
            try
            {
                if (!CommandPanel.Typing && !ChatOpen() && Input.GetKeyDown(toggleKey.Value))
                {
                    showPanel.Value = !showPanel.Value;
                    ShowLocalToast(showPanel.Value ? "Box info panel on." : "Box info panel off. Press " + toggleKey.Value + " to turn it back on.");
                    Log.LogInfo("Box info panel turned " + (showPanel.Value ? "on" : "off") + " (" + toggleKey.Value + ").");
                }
            }
            catch { }
            // Switching the panel off also clears lookedAt, which hides the look card.
            if (!showPanel.Value) { lookedAt = null; return; }
            if (Time.unscaledTime < checkAt) return;
            checkAt = Time.unscaledTime + 0.1f;
            try { Look(); } catch (Exception ex) { lookedAt = null; Log.LogDebug("Look failed: " + ex.Message); }
        }

        /// <summary>
        /// Subscribes OnEvent once a Photon client exists. As a guest, it sends EvHello to the
        /// master client every 20 seconds, and at once when the room or master changes, which also
        /// moves the state request to one second later. When offline or hosting it only clears
        /// lastRoom, so later joining as a guest counts as a change.
        /// </summary>
        private void Network()
        {
            try
            {
                if (!hooked && PhotonNetwork.NetworkingClient != null)
                {
                    PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                    hooked = true;
                }
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    lastRoom = null;
                    return;
                }
                string room = PhotonNetwork.CurrentRoom?.Name;
                int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
                if (room != lastRoom || master != lastMaster)
                {
                    lastRoom = room;
                    lastMaster = master;
                    helloAt = 0f;
                    statesAt = Time.unscaledTime + 1f;
                }
                if (Time.unscaledTime >= helloAt)
                {
                    helloAt = Time.unscaledTime + 20f;
                    PhotonNetwork.RaiseEvent(EvHello, null,
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                }
            }
            catch { }
        }

        private void OnEvent(EventData ev)
        {
            try
            {
                // Accepts the run from EvAnswer to EvPrompt (answer, notify, toast, prompt) plus
                // EvAll, EvTrack, EvCommand and EvLook; every other code is ignored.
                if ((ev.Code < EvAnswer || ev.Code > EvPrompt)
                    && ev.Code != EvAll && ev.Code != EvTrack && ev.Code != EvCommand && ev.Code != EvLook) return;
                Player sender = PhotonNetwork.CurrentRoom?.GetPlayer(ev.Sender);
                // Only the master client is listened to; events from other players are dropped.
                if (sender == null || !sender.IsMasterClient) return;
                Handle(ev.Code, ev.CustomData);
            }
            catch { }
        }

        /// <summary>
        /// Asks for the status and percent of the looked-at box. Look calls it when a box comes
        /// into view and again every 2 seconds while it stays. Offline or hosting, the answers are
        /// stored and cached per object right away. As a guest, EvAsk carries the view id, and the
        /// reply arrives as EvAnswer.
        /// </summary>
        private void AskStatus()
        {
            askAt = Time.unscaledTime + 2f;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    if (localStatus != null && lookedAt != null)
                        status = localStatus.Invoke(null, new object[] { lookedAt.gameObject }) as string ?? status;
                    if (lookedAt != null && status != null) StatusCache[lookedAt] = status;
                    if (localPercent != null && lookedAt != null)
                    {
                        string p = localPercent.Invoke(null, new object[] { lookedAt.gameObject }) as string;
                        if (!string.IsNullOrEmpty(p)) { percent = p; PercentCache[lookedAt] = p; }
                    }
                }
                else
                    PhotonNetwork.RaiseEvent(EvAsk, lookedView,
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Single dispatcher for both routes: Photon events from the master client and messages
        /// drained from the local queue.
        /// </summary>
        private void Handle(byte code, object data)
        {
            switch (code)
            {
                case EvAnswer:
                    object[] a = data as object[];
                    if (a == null || a.Length < 2) break;
                    // A status answer for a box you're no longer looking at is discarded.
                    if (!(a[0] is int v) || v != lookedView) break;
                    status = a[1] as string;
                    if (lookedAt != null && status != null) StatusCache[lookedAt] = status;
                    if (a.Length >= 3)
                    {
                        string pct = a[2] as string;
                        if (!string.IsNullOrEmpty(pct))
                        {
                            percent = pct;
                            if (lookedAt != null) PercentCache[lookedAt] = pct;
                        }
                    }
                    break;

                case EvAll:
                    ApplyStates(data as object[]);
                    break;

                case EvCommand:
                    object[] m = data as object[];
                    if (m == null || m.Length < 2) break;
                    panel.Show(m[0] as string, m[1] as string[], m.Length >= 3 ? m[2] as Hashtable : null);
                    break;

                case EvTrack:
                    ApplyTrack(data as object[]);
                    break;

                case EvLook:
                    panel.OnLooks(data as object[]);
                    break;

                case EvNotify:
                    object[] n = data as object[];
                    if (n == null || n.Length < 4) break;
                    // Bits 1 and 2 of the optional flags slot become the last two Show arguments;
                    // the optional bool in slot 4 comes just before them.
                    int flags = n.Length >= 6 && n[5] is int f ? f : 0;
                    Notifications.Show(n[0] as string, n[1] as string, n[2] as string, n[3] is int r ? r : -1,
                        n.Length >= 5 && n[4] is bool c && c, (flags & 1) != 0, (flags & 2) != 0);
                    break;

                case EvToast:
                    string text = data as string;
                    if (string.IsNullOrEmpty(text)) break;
                    toast = text;
                    // Stays 3.5 s plus 0.03 s per character; for example, 100 characters stay for
                    // 6.5 s.
                    toastUntil = Time.unscaledTime + 3.5f + text.Length * 0.03f;
                    // "Not there" just came through, look again now instead of in two seconds.
                    statesAt = Mathf.Min(statesAt, Time.unscaledTime + 0.5f);
                    break;

                case EvPrompt:
                    object[] p = data as object[];
                    if (p != null && p.Length >= 2)
                    {
                        question = p[0] as string;
                        // Hold time in seconds, 30 when the slot isn't a float; an empty question
                        // closes the prompt.
                        float hold = p[1] is float s ? s : 30f;
                        questionUntil = string.IsNullOrEmpty(question) ? 0f : Time.unscaledTime + hold;
                    }
                    break;
            }
        }

        /// <summary>
        /// The Yes and No keys answer the open question, but not while chat or the command panel is
        /// taking text. The question is cleared here before the reply goes out; Yes wins if both
        /// keys are pressed.
        /// </summary>
        private void AnswerKeys()
        {
            if (string.IsNullOrEmpty(question) || Time.unscaledTime > questionUntil) return;
            bool yes = false, no = false;
            try { yes = Input.GetKeyDown(yesKey.Value); no = Input.GetKeyDown(noKey.Value); } catch { }
            if (!yes && !no) return;
            if (ChatOpen() || CommandPanel.Typing) return;
            question = null;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    localReply?.Invoke(null, new object[] { yes });
                }
                else PhotonNetwork.RaiseEvent(EvReply, yes,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Reads ChatManager.instance.chatActive through Traverse; any failure reads as closed.
        /// </summary>
        internal static bool ChatOpen()
        {
            try
            {
                ChatManager chat = Traverse.Create(typeof(ChatManager)).Field("instance").GetValue<ChatManager>();
                return chat != null && Traverse.Create(chat).Field("chatActive").GetValue<bool>();
            }
            catch { return false; }
        }

        /// <summary>
        /// Offline or hosting only: every 0.25 s it takes up to 10 queued messages from TakeLocal,
        /// each a code and a payload, and passes them to Handle. The loop ends at the first missing
        /// or malformed message.
        /// </summary>
        private void PollLocal()
        {
            if (Time.unscaledTime < pollAt) return;
            pollAt = Time.unscaledTime + 0.25f;
            try
            {
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
                FindLobbyCommands();
                if (takeLocal == null) return;
                for (int guard = 0; guard < 10; guard++)
                {
                    var msg = takeLocal.Invoke(null, null) as object[];
                    if (msg == null || msg.Length < 2 || !(msg[0] is int code)) break;
                    // The code arrives as an int and is narrowed to the byte event code.
                    Handle((byte)code, msg[1]);
                }
            }
            catch { }
        }

        // Asks for the looks of these ids, from the host in a pod or from LobbyCommands alone.
        internal static void AskLooks(string[] ids)
        {
            try
            {
                if (ids == null || ids.Length == 0) return;
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    localLook?.Invoke(null, new object[] { ids });
                }
                else PhotonNetwork.RaiseEvent(EvLookAsk, ids,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Same routing as AskLooks for a single id: LocalProfile when offline or hosting,
        /// EvProfileAsk to the master client otherwise.
        /// </summary>
        internal static void AskProfile(string id)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    FindLobbyCommands();
                    localProfile?.Invoke(null, new object[] { id });
                }
                else PhotonNetwork.RaiseEvent(EvProfileAsk, id,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Searches every loaded assembly for LobbyCommands.BoxInfoLink and caches its static
        /// methods, public or not, stopping at the first assembly that has the type. A method it
        /// doesn't find stays null.
        /// </summary>
        private static void FindLobbyCommands()
        {
            if (lcChecked) return;
            lcChecked = true;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType("LobbyCommands.BoxInfoLink", false);
                    if (t == null) continue;
                    BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    localStatus = t.GetMethod("LocalStatus", flags);
                    localInfo = t.GetMethod("LocalInfo", flags);
                    takeLocal = t.GetMethod("TakeLocal", flags);
                    localReply = t.GetMethod("LocalReply", flags);
                    localAll = t.GetMethod("LocalAll", flags);
                    localTrack = t.GetMethod("LocalTrack", flags);
                    localUse = t.GetMethod("LocalUse", flags);
                    localPercent = t.GetMethod("LocalPercent", flags);
                    localLook = t.GetMethod("LocalLook", flags);
                    localProfile = t.GetMethod("LocalProfile", flags);
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the nearest hit within Max Distance that isn't your own avatar, then the
        /// PhysGrabObject that hit belongs to, if any, so a nearer plain surface hides a box behind
        /// it. For the same object as before, it only refreshes the status on the 2-second
        /// schedule. For a new object, it clears the look fields, fills them from its WallBox and
        /// the caches, and asks for its status at once.
        /// </summary>
        private void Look()
        {
            Camera cam = Camera.main;
            if (cam == null) { lookedAt = null; return; }

            // The nearest surface the ray hits that isn't your own player.
            PhysGrabObject found = null;
            // RaycastAll returns hits in no set order, so the nearest is found by keeping the
            // smallest distance seen.
            float foundDist = maxDistance.Value;
            foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, maxDistance.Value, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.distance >= foundDist) continue;
                PlayerAvatar p = h.collider.GetComponentInParent<PlayerAvatar>();
                if (p != null && (p.photonView == null || p.photonView.IsMine)) continue;
                foundDist = h.distance;
                found = h.collider.GetComponentInParent<PhysGrabObject>();
            }

            if (found == lookedAt)
            {
                if (lookedAt != null && Time.unscaledTime >= askAt) AskStatus();
                return;
            }
            // Cleared before checking the new object, so a hit that isn't a box leaves nothing
            // selected.
            lookedAt = null;
            lookedView = -1;
            status = null;
            percent = null;
            lookedBox = null;
            if (found == null) return;

            WallBox w = BoxFor(found);
            if (w == null || string.IsNullOrEmpty(w.Title)) return;
            title = w.Title;
            body = w.Body;
            rarity = w.Rarity;
            lookedAt = found;
            lookedBox = w;
            lookedView = w.View;
            // A cache miss sets status or percent to null, leaving that line empty until the
            // answer arrives.
            StatusCache.TryGetValue(found, out status);
            PercentCache.TryGetValue(found, out percent);
            AskStatus();
        }

        private void OnGUI()
        {
            // Markers are the only IMGUI drawing; an error in them is ignored.
            try { DrawMarkers(); } catch { }
        }

        private void LateUpdate()
        {
            // Runs after every Update, so the cards reflect this frame's look, toast and question.
            try { UpdateUi(); } catch (Exception ex) { Log.LogDebug("UI: " + ex.Message); }
        }

        /// <summary>
        /// Splits "Name (kind)" into the name and the kind with its first letter capitalised; for
        /// example, "Mobility (invisibility)" gives ("Mobility", "Invisibility"). A title without a
        /// closing ")" or starting with " (" comes back whole with an empty kind.
        /// </summary>
        private static (string name, string kind) SplitTitle(string t)
        {
            if (string.IsNullOrEmpty(t)) return (t, "");
            int i = t.IndexOf(" (", StringComparison.Ordinal);
            if (i <= 0 || !t.EndsWith(")")) return (t, "");
            string inner = t.Substring(i + 2, t.Length - i - 3);
            return (t.Substring(0, i), inner.Length > 0 ? char.ToUpperInvariant(inner[0]) + inner.Substring(1) : inner);
        }

        /// <summary>
        /// Bottom cards stack upward from Gap From Bottom: the question first, then the toast above
        /// it. The look card appears only when neither is up and the command panel is closed, and
        /// sits at the gap itself. k scales all text with Font Size relative to 18, and the width
        /// is the Panel Width share of the canvas, capped at 1100.
        /// </summary>
        private void UpdateUi()
        {
            if (lookCard == null)
            {
                Vector2 bottom = new Vector2(0.5f, 0f);
                lookCard = new UiCard("BoxInfo Look", bottom, bottom);
                questionCard = new UiCard("BoxInfo Question", bottom, bottom);
                toastCard = new UiCard("BoxInfo Message", bottom, bottom);
            }

            float k = fontSize.Value / 18f;
            float width = Mathf.Min(panelWidth.Value * Ui.CanvasWidth, 1100f);
            // The gap is a share of 1080 canvas units; 0.06 gives about 65.
            float y = bottomGap.Value * 1080f;
            Color white = new Color(0.96f, 0.96f, 0.96f);
            Color soft = new Color(0.86f, 0.88f, 0.9f);
            Color dim = new Color(0.65f, 0.68f, 0.7f);

            bool asking = !string.IsNullOrEmpty(question) && Time.unscaledTime < questionUntil;
            bool speaking = !string.IsNullOrEmpty(toast) && Time.unscaledTime < toastUntil;

            questionCard.Visible = asking;
            if (asking)
            {
                questionCard.Set(new[] {
                    new Ui.Line(question, 28f * k, white, false, true),
                    new Ui.Line("[" + yesKey.Value + "]  Yes          [" + noKey.Value + "]  No          " + Mathf.CeilToInt(questionUntil - Time.unscaledTime) + "s", 22f * k, soft, false, true)
                }, width, 380f * k);
                questionCard.Place(0f, y);
                // The toast goes 8 units above the question card when both are showing.
                y += questionCard.Height + 8f;
            }

            toastCard.Visible = speaking;
            if (speaking)
            {
                toastCard.Set(new[] { new Ui.Line(toast, 24f * k, white, false, true) }, width);
                // Fades over the last half second: the remaining time divided by 0.5, clamped to
                // 0..1.
                toastCard.Alpha = Mathf.Clamp01((toastUntil - Time.unscaledTime) / 0.5f);
                toastCard.Place(0f, y);
            }

            bool showLook = !asking && !speaking && !CommandPanel.IsOpen && showPanel.Value && lookedAt != null && !string.IsNullOrEmpty(title);
            lookCard.Visible = showLook;
            if (showLook)
            {
                var (name, kind) = SplitTitle(title);
                lookCard.Set(new[] {
                    new Ui.Line(string.IsNullOrEmpty(percent) ? kind : kind + "  |  " + percent, 22f * k, soft),
                    new Ui.Line(name, 44f * k, RarityColor(rarity), true),
                    new Ui.Line(status ?? "", 22f * k, white),
                    new Ui.Line(body ?? "", 20f * k, soft),
                    new Ui.Line(KeyHint(), 19f * k, dim)
                }, width);
                lookCard.Place(0f, bottomGap.Value * 1080f);
            }

            UpdateTracker(k);
        }

        /// <summary>
        /// A rarity of -1 (unknown) gets light grey; every other value takes its colour from
        /// Notifications.
        /// </summary>
        private static Color RarityColor(int r) => r >= 0 ? Notifications.RarityColor(r) : new Color(0.85f, 0.85f, 0.85f);
    }
}
