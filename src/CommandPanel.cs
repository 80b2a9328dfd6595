/*
 * Builds a modal panel for chat commands on the shared UI canvas and runs it while it is open.
 * Show takes either plain text lines or a Hashtable payload, decides whether to keep the current
 * page and the back stack, and calls Build. Build clears the content, lets the builder picked by
 * the payload's "kind" draw it and record tooltip areas, click areas, avatar slots and a page
 * count, then adds the close button, the page arrows and the page counter. Tick runs each frame
 * while the panel is open. It reads the mouse in panel coordinates (top left origin, y down) and
 * the keys, dispatches clicks, scrolling, Esc and search typing, and animates the tooltip, the
 * hover box, the headshots and the loaders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BoxInfo
{
    // The vanilla style panel for a chat command, opened in the middle of the screen.
    //
    // Plain text comes as a list of lines and the panel spreads them over pages with the
    // same arrows the vanilla menus use; the single kinds (tokens, profile, leaderboard,
    // badges, abilities, ...) get their own layout.
    internal class CommandPanel
    {
        /// <summary>
        /// One avatar spot on the current page. It holds the spot's rectangle in panel coordinates,
        /// the RawImage a headshot renders into, the placeholder and loader shown in its place, and
        /// the look (colours and cosmetics) the shot is made from. UpdateAvatar skips a slot once
        /// Done is set, which happens when the placeholder is shown.
        /// </summary>
        private class AvatarSlot
        {
            /// <summary>
            /// Player id; AddAvatar turns null into an empty string.
            /// </summary>
            public string Id;
            public Rect Rect;
            public RawImage Image;
            public Image Placeholder;
            public RectTransform Loader;
            /// <summary>
            /// True for the small leaderboard avatar, false for the big profile one. It selects the
            /// shot size (192 or 384), which placeholder sprite is tried first, and the suffix of
            /// the shot key.
            /// </summary>
            public bool Row;
            /// <summary>
            /// True once the look is settled, either because it came with the slot or because it
            /// was read from the looks dictionary. After that, UpdateAvatar stops waiting on looks.
            /// </summary>
            public bool LookKnown;
            public int[] Colors, Cos;
            public string[] CosIds;
            public bool Done;
        }
        /// <summary>
        /// Hover tooltip areas in panel coordinates. Tick shows the first one that contains the
        /// mouse, so the order settles overlaps. The int picks the style: -1 gives a white title
        /// and no accent, 0 to 3 give that rarity's colour, and PlainTip gives a single plain line.
        /// </summary>
        private readonly List<(Rect r, string tip, int rarity)> tips = new List<(Rect, string, int)>();
        /// <summary>
        /// Click targets in panel coordinates. On a press, the first one that contains the mouse
        /// plays its sound, runs its action, and ends that frame's input. UpdateHover also uses
        /// them as the places the hover box can sit on.
        /// </summary>
        private readonly List<(Rect r, Action act, Snd snd)> clicks = new List<(Rect, Action, Snd)>();
        /// <summary>
        /// Click turns each member's int value into the first parameter type of the game's click
        /// method, so the order of the members decides which game sound each one plays.
        /// </summary>
        private enum Snd { Action, Confirm, Deny, Dud, Tick }
        /// <summary>
        /// Tooltip style value that ShowTip treats as one unsplit line with a gold accent. It sits
        /// outside both -1 and the 0 to 3 rarity range.
        /// </summary>
        private const int PlainTip = -2;
        /// <summary>
        /// Lines for the plain text page. They are kept across Show calls for the same command, so
        /// new lines are appended until Show clears them.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Page count of the current entry. Build resets it to 1, builders that page set it, and
        /// Chrome and Flip read it afterwards.
        /// </summary>
        private int pages = 1;
        /// <summary>
        /// Static so that other code can test it. Tick clears it if the frame was deactivated or
        /// destroyed from outside.
        /// </summary>
        internal static bool IsOpen;
        /// <summary>
        /// The frame is PW by PH, 1240 by 720. Every layout coordinate in the builders is in this
        /// space, measured from the top left corner.
        /// </summary>
        private const float PW = 1240f;
        private const float PH = 720f;
        /// <summary>
        /// frame is the dimmed root, content holds everything that Build rebuilds, and cursor is
        /// the pointer image that is kept on top.
        /// </summary>
        private RectTransform frame, content, cursor;
        private UiCard tipCard;
        /// <summary>
        /// The tooltip text last laid out on the card, so the card is only rebuilt when the hovered
        /// text changes.
        /// </summary>
        private string shownTip;
        /// <summary>
        /// Limits the tooltip log line to the first tooltip shown.
        /// </summary>
        private bool tipLogged;

        private static readonly Color Orange = new Color(1f, 0.6f, 0.08f);
        private static readonly Color Light = new Color(0.86f, 0.88f, 0.90f);
        private static readonly Color White = new Color(0.96f, 0.96f, 0.96f);
        private static readonly Color Dim = new Color(0.6f, 0.63f, 0.66f);
        private static readonly Color Grey = new Color(0.47f, 0.49f, 0.5f);
        private static readonly Color Gold = new Color(1f, 0.77f, 0.16f);
        private static readonly Color Purple = new Color(0.76f, 0.45f, 1f);
        /// <summary>
        /// Hover box colours: resting on a target, sliding between targets, and a fully transparent
        /// colour it fades to when nothing is hovered.
        /// </summary>
        private static readonly Color BoxIdle = new Color(0.08f, 0.2f, 0.4f, 0.75f);
        private static readonly Color BoxMoving = new Color(0.2f, 0.5f, 1f, 1f);
        private static readonly Color BoxOff = new Color(0.4f, 0.08f, 0.015f, 0f);
        /// <summary>
        /// Tint for art of locked or missing items.
        /// </summary>
        private static readonly Color LockedTint = new Color(0.3f, 0.3f, 0.3f, 1f);

        // The vanilla box cursor, the one the menus put around a button when it's hovered.
        private Image hoverBox;
        /// <summary>
        /// True while the mouse is over a click target or the leaderboard search box.
        /// </summary>
        private bool hoverActive;
        /// <summary>
        /// The target the box eases toward. boxPos and boxSize are the eased values. boxPrev is
        /// last frame's position, used to measure speed.
        /// </summary>
        private Rect hoverRect;
        private Vector2 boxPos, boxSize, boxPrev;
        /// <summary>
        /// clickTimer starts at 1 on a click and drives the flash. pulseLerp and pulseIn drive the
        /// size pulse.
        /// </summary>
        private float boxGrow, pulseLerp, clickTimer;
        private bool pulseIn;
        /// <summary>
        /// Flash colour for the last click: green for Confirm, otherwise the game's yellow.
        /// </summary>
        private Color flashColor;
        /// <summary>
        /// The command name of the panel shown. Show compares it with the next command to decide
        /// whether to start over.
        /// </summary>
        private string cmd;
        /// <summary>
        /// Payload of the current entry. For a multi-match lookup, this is the Hashtable of the
        /// match being shown, not the outer panel.
        /// </summary>
        private Hashtable data;
        /// <summary>
        /// Value of the payload's "kind" key. Build switches on it, and null falls through to the
        /// plain text page.
        /// </summary>
        private string kind;
        /// <summary>
        /// Zero-based page within the current entry. Each builder clamps it to its own page range.
        /// </summary>
        private int page;
        private object[] people;   // every match, for names that found more than one player
        /// <summary>
        /// Index into people of the match shown.
        /// </summary>
        private int person;
        /// <summary>
        /// The text searched for, quoted in the match tooltip.
        /// </summary>
        private string query;
        /// <summary>
        /// Time of the last Show, used for the ten second restart rule.
        /// </summary>
        private float openedAt;
        // Spins and fills while a profile or look is on its way, the way the vanilla loading
        // icons do: the circle turns, the hourglass winds up.
        private float hourglassLerp;
        // The profile asked for, so the panel that answers it can be gone back from.
        private string pendingProfile;
        /// <summary>
        /// A snapshot for the back stack. Lines is copied because the lines list is reused and
        /// cleared by later calls to Show.
        /// </summary>
        private class Saved
        {
            public string Cmd, Kind, Query;
            public Hashtable Data;
            public object[] People;
            public int Person, Page;
            public List<string> Lines;
        }
        // The panels to go back to, newest on top.
        private readonly Stack<Saved> back = new Stack<Saved>();

        // True while the search box takes the keystrokes.
        internal static bool Typing;

        /// <summary>
        /// True while the leaderboard search box has focus. TypeSearch then consumes the keys, and
        /// Esc first clears focus.
        /// </summary>
        private bool searchFocus;
        /// <summary>
        /// Current search text, up to 32 characters, used as a case-insensitive name filter or an
        /// id substring.
        /// </summary>
        private string search = "";
        /// <summary>
        /// The search box rectangle in panel coordinates. It is only tested while the kind is
        /// leaderboard.
        /// </summary>
        private Rect searchRect;
        private TextMeshProUGUI searchText;
        /// <summary>
        /// The box's four 2 px edges, recoloured orange on focus.
        /// </summary>
        private Image[] searchEdges;

        // Headshots of the players shown, and the looks they are drawn from.
        private readonly Dictionary<string, AvatarHeadshot> shots = new Dictionary<string, AvatarHeadshot>();
        /// <summary>
        /// Looks by player id, filled by OnLooks and read by UpdateAvatar. Show clears it when a
        /// leaderboard opens.
        /// </summary>
        private readonly Dictionary<string, Hashtable> looks = new Dictionary<string, Hashtable>();
        /// <summary>
        /// When each id's look was last requested, so BuildLeaderboard asks again for a missing
        /// look only after five seconds.
        /// </summary>
        private readonly Dictionary<string, float> lookAsked = new Dictionary<string, float>();
        /// <summary>
        /// Avatar slots of the page shown. Build clears the list, and Tick updates each slot every
        /// frame.
        /// </summary>
        private readonly List<AvatarSlot> slots = new List<AvatarSlot>();
        /// <summary>
        /// Loader parts of the page shown, spun by AnimateLoaders.
        /// </summary>
        private readonly List<(RectTransform circle, RectTransform hourglass)> loaders =
            new List<(RectTransform, RectTransform)>();
        /// <summary>
        /// When the pending profile was requested. An answer that arrives within 15 seconds pushes
        /// the old panel onto the back stack.
        /// </summary>
        private float pendingAt;
        /// <summary>
        /// Earliest time for the next profile request, one second after the last one.
        /// </summary>
        private float profileAskAt;

        // Changing a page with the arrows shouldn't stack shots of people's heads.
        private void StopAvatars(HashSet<string> keep)
        {
            // Iterates over a copy of the keys, since removing from the dictionary while
            // enumerating it would throw. A null keep disposes every shot, as Close needs.
            foreach (var id in new List<string>(shots.Keys))
                if (keep == null || !keep.Contains(id)) { shots[id].Dispose(); shots.Remove(id); }
        }


        /// <summary>
        /// Entry point for new content. command names it, newLines are text lines to append, and
        /// panel is an optional payload. A payload with a "people" array of more than one Hashtable
        /// becomes a multi-match lookup, with data set to the first match.
        /// </summary>
        internal void Show(string command, string[] newLines, Hashtable panel)
        {
            // The id of a profile payload, compared with the profile this panel asked for.
            var asked = panel != null && panel.ContainsKey("id") ? panel["id"] as string : null;
            // Only the answer to this panel's own profile request, arriving within 15 seconds,
            // keeps a way back, by pushing a copy of the current state. Any other content starts a
            // new chain and drops the stack.
            if (IsOpen && pendingProfile != null && asked == pendingProfile
                && Time.unscaledTime - pendingAt < 15f)
                back.Push(new Saved { Cmd = cmd, Kind = kind, Data = data, People = people,
                    Person = person, Query = query, Page = page, Lines = new List<string>(lines) });
            else back.Clear();
            // The request has been answered or superseded either way, so a later reply with the
            // same id won't push again.
            pendingProfile = null;

            // A panel opened afresh, another command, or the same text command again within ten
            // seconds, starts over on the first page.
            if (!IsOpen || command != cmd || (panel == null && data == null && Time.unscaledTime - openedAt < 10f)) { lines.Clear(); page = 0; }

            // A null command is stored as an empty string, so BuildText falls back to the title
            // "Command".
            cmd = command ?? "";
            data = panel;
            people = null; person = 0;
            // A lookup that matched more than one player. Example: three hits give people of
            // length 3, person 0, and the first hit's Hashtable as data.
            if (panel != null && panel.ContainsKey("people") && panel["people"] is object[] arr && arr.Length > 1 && arr[0] is Hashtable d)
            { people = arr; data = d; query = panel.ContainsKey("query") ? panel["query"] as string : ""; }
            // kind is read from the entry actually shown, which is the first match for a
            // multi-match lookup.
            kind = data != null && data.ContainsKey("kind") ? data["kind"] as string : null;
            // Blank lines are dropped and the rest are trimmed, so empty text leaves lines
            // unchanged.
            if (newLines != null)
                foreach (var l in newLines)
                    if (!string.IsNullOrWhiteSpace(l)) lines.Add(l.Trim());
            // With no kind and no line there is nothing to draw, so no panel is built.
            if (kind == null && lines.Count == 0) return;

            if (kind == "leaderboard")
            {   // fresh board with you on it, not whichever search and page you left it on
                looks.Clear(); lookAsked.Clear();
                search = ""; searchFocus = false;
                // The board opens on the page holding your row, at six rows a page. Example: me =
                // 13 gives page 13 / 6 = 2, which holds rows 12 to 17.
                var me = Int("me", -1);
                page = me < 0 ? 0 : me / 6;
            }
            // Restarts the ten second window used by the start-over rule above.
            openedAt = Time.unscaledTime;
            // The open sound plays only on the first opening, not when an open panel's content is
            // replaced.
            if (!IsOpen) MenuSound("MenuEffectPopUpOpen");
            IsOpen = true;
            // Build runs after IsOpen is set, and on the first call it creates the frame and
            // cursor that Tick relies on.
            Build();
        }

        /// <summary>
        /// Hides the panel and drops everything tied to this session: the back stack, the pending
        /// profile, search focus and all headshots. The frame is kept and reused by the next Build.
        /// </summary>
        internal void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            // Closing sound, played only when the panel was actually open.
            MenuSound("MenuEffectPopUpClose");
            // The Esc that closed the panel must not open the pause menu as well.
            KeepEscFromPausing(0.3f);
            back.Clear(); pendingProfile = null;
            searchFocus = false; Typing = false;
            // null keeps nothing, so every headshot is disposed.
            StopAvatars(null);
            if (frame != null) frame.gameObject.SetActive(false);
            if (tipCard != null) tipCard.Visible = false;
        }

        /// <summary>
        /// Restores the newest snapshot and rebuilds the panel. Its callers only reach it when back
        /// holds at least one entry.
        /// </summary>
        private void GoBack()
        {
            Click(Snd.Deny);
            var s = back.Pop();
            cmd = s.Cmd; kind = s.Kind; query = s.Query; data = s.Data;
            people = s.People; person = s.Person; page = s.Page;
            // Copies the saved lines back, leaving the snapshot's own list untouched.
            lines.Clear(); lines.AddRange(s.Lines);
            Build();
        }

        /// <summary>
        /// Asks for a player's profile from a leaderboard row. Requests come at most once a second,
        /// and empty ids are ignored. The reply is expected through Show with an "id" equal to
        /// pendingProfile, which is what lets Show push the leaderboard as a way back.
        /// </summary>
        private void OpenProfile(string id)
        {
            if (string.IsNullOrEmpty(id) || Time.unscaledTime < profileAskAt) return;
            profileAskAt = Time.unscaledTime + 1f;
            pendingProfile = id;
            pendingAt = Time.unscaledTime;
            Plugin.AskProfile(id);
        }

        /// <summary>
        /// Stores each incoming look under its "id", and a later look for the same id replaces the
        /// earlier one. Entries without a string id are skipped. UpdateAvatar picks the new looks
        /// up on the next Tick.
        /// </summary>
        internal void OnLooks(object[] list)
        {
            if (list == null) return;
            foreach (var o in list)
                if (o is Hashtable d && d.ContainsKey("id") && d["id"] is string id)
                    looks[id] = d;
        }

        // Called from Update on the main thread.
        internal void Tick()
        {
            // Runs once a frame while open and does the work in a fixed order: keep-alive timers,
            // pointer, Esc and back, search typing, clicks, scroll paging, tooltip, avatars,
            // loaders, hover box, and the typing flag.
            if (!IsOpen) return;
            // A frame deactivated or destroyed elsewhere counts as a close. Only the flag is
            // cleared, without the sound or any other cleanup.
            if (frame == null || !frame.gameObject.activeSelf) { IsOpen = false; return; }
            // Moves the panel to the end of its parent's children each frame, so it draws over
            // siblings added later.
            frame.SetAsLastSibling();

            bool chat = Plugin.ChatOpen();
            // The panel is a modal screen, and Esc and the X both mean close it rather than
            // open the pause menu on top.
            KeepEscFromPausing(0.25f);

            // Keeps the cursor free and look and aim off while the panel is up. Chat keeps
            // its own cursor.
            if (!chat)
            {
                // Each call has its own try, so one failing call doesn't skip the others. The 0.1
                // second timers are refreshed every frame and run out on their own shortly after
                // the panel closes.
                try { SemiFunc.CursorUnlock(0.1f); } catch { }
                try
                {
                    // The game keeps these fields non-public, so they are reached through
                    // Harmony's Traverse by name.
                    var cm = Traverse.Create(typeof(MenuCursor)).Field("instance").GetValue() as MenuCursor;
                    if (cm != null) Traverse.Create(cm).Field("hideTimer").SetValue(0.1f);
                }
                catch { }
                try { SemiFunc.InputDisableAiming(); } catch { }
                try
                {
                    var pc = Traverse.Create(typeof(PlayerController)).Field("instance").GetValue() as PlayerController;
                    if (pc != null) Traverse.Create(pc).Field("InputDisableTimer").SetValue(0.1f);
                }
                catch { }
            }

            // Mouse position in panel coordinates. The same point is used for the pointer, clicks,
            // tooltips and avatars.
            var m = MouseInFrame();
            cursor.gameObject.SetActive(!chat);          // Chat has its own cursor then
            // Panel y grows downward while anchored y grows upward, hence the minus sign.
            cursor.anchoredPosition = new Vector2(m.x, -m.y);

            if (!chat)
            {
                // Esc counts from either the raw key or the game's Back input.
                bool esc = false;
                try { esc = Input.GetKeyDown(KeyCode.Escape); } catch { }
                try { esc |= SemiFunc.InputDown(InputKey.Back); } catch { }
                // With the search box focused, the first Esc only takes focus away and doesn't go
                // back or close.
                if (esc && searchFocus) { searchFocus = false; esc = false; UpdateSearchBox(); }
                if (esc)
                {   // Esc walks back a step before it closes; nothing to go back to, so it closes
                    // Returns right away, because GoBack rebuilds the page and Close hides it, so
                    // the rest of this frame's work would act on stale rectangles.
                    if (back.Count > 0) GoBack(); else Close();
                    return;
                }
                if (searchFocus) TypeSearch();   // before clicking anything: a click outside the box stops the typing
                try
                {
                    // A press over the search box focuses it and any other press unfocuses it. The
                    // click list is then checked, and only the first hit fires.
                    if (Input.GetMouseButtonDown(0))
                    {
                        bool overSearch = kind == "leaderboard" && searchRect.Contains(m);
                        if (overSearch && !searchFocus) Click(Snd.Action);
                        if (overSearch != searchFocus) { searchFocus = overSearch; UpdateSearchBox(); }
                        // Iterates over a copy, because an action may call Build, which clears and
                        // refills clicks. The return then skips the rest of the frame.
                        foreach (var (r, act, snd) in clicks.ToArray())
                            if (r.Contains(m)) { Click(snd); act(); return; }
                    }
                    // Scrolling down goes to the next page and scrolling up to the previous one.
                    // Small deltas under 0.01 are ignored.
                    float scroll = Input.mouseScrollDelta.y;
                    if (scroll < -0.01f) Flip(1);
                    else if (scroll > 0.01f) Flip(-1);
                }
                catch { }
            }

            // The tooltip popup
            string showTip = null;
            int tipRarity = -1;
            foreach (var (r, t, rar) in tips)
                if (r.Contains(m)) { showTip = t; tipRarity = rar; break; }
            // While chat is open no tooltip is shown, because the pointer belongs to chat.
            ShowTip(chat ? null : showTip, tipRarity, m);

            // Headshots follow the cursor, same as the start menu does
            foreach (var a in slots) UpdateAvatar(a, m);
            AnimateLoaders();
            // A point far off the panel means no target while chat is open, so the box fades out.
            UpdateHover(chat ? new Vector2(-9999, -9999) : m);

            // Only leaderboard panels have a search box, so Typing is false for every other kind
            // even if searchFocus was left set.
            Typing = IsOpen && searchFocus && kind == "leaderboard";
            if (Typing)
            {
                // Tells the menus that text is being typed, so the keys don't act as binds.
                try { (Traverse.Create(typeof(MenuManager)).Field("instance").GetValue() as MenuManager)?.TextInputActive(); }
                catch { }
                // Refreshed every frame so the caret blinks even when no key is pressed.
                if (searchText != null) UpdateSearchBox();   // the blink rides the frame even without a keystroke
            }
        }

        /// <summary>
        /// The game's menu singleton, read through Traverse. It is null when no menu manager
        /// exists.
        /// </summary>
        private static MenuManager Menu => Traverse.Create(typeof(MenuManager)).Field("instance").GetValue() as MenuManager;

        // The click code the game itself uses out of a menu, and the right one for each sound.
        private static MethodInfo clickFx;

        /// <summary>
        /// Plays the game's own click sound for snd through MenuEffectClick, found by reflection
        /// once and cached. Action, Confirm and Tick also flash the hover box. Any failure here is
        /// swallowed, so a missing method only means no sound.
        /// </summary>
        private void Click(Snd snd)
        {
            try
            {
                var menu = Menu;
                if (menu != null)
                {
                    if (clickFx == null)
                        clickFx = AccessTools.Method(typeof(MenuManager), "MenuEffectClick");
                    var pars = clickFx?.GetParameters();
                    // The call is made only when the method has six parameters. The sound is
                    // passed as the first parameter's enum type, built from the int value of snd.
                    if (pars != null && pars.Length == 6)
                        clickFx.Invoke(menu, new object[] { Enum.ToObject(pars[0].ParameterType, (int)snd), null, -1f, -1f, true, false });
                }
            }
            catch { }
            // Deny and Dud give no flash, so a disabled arrow or a back step doesn't light the
            // box.
            if (snd == Snd.Action || snd == Snd.Confirm || snd == Snd.Tick)
            {
                // Fallback yellow for when the game's colorYellow can't be read.
                var flash = new Color(1f, 0.8f, 0.1f);
                try
                {
                    var assets = Traverse.Create(typeof(AssetManager)).Field("instance").GetValue() as AssetManager;
                    if (assets != null) flash = Traverse.Create(assets).Field("colorYellow").GetValue<Color>();
                }
                catch { }
                flashColor = snd == Snd.Confirm ? Color.green : flash;
                // UpdateHover lowers this by ten per second, so the flash fades over about a tenth
                // of a second.
                clickTimer = 1f;
            }
        }

        /// <summary>
        /// Calls the named parameterless method on the menu manager by reflection, for the open and
        /// close sounds. It does nothing if there is no menu manager or no such method.
        /// </summary>
        private static void MenuSound(string method)
        {
            try
            {
                var menu = Menu;
                if (menu != null) AccessTools.Method(typeof(MenuManager), method, new Type[0])?.Invoke(menu, null);
            }
            catch { }
        }

        /// <summary>
        /// Shows or hides the tooltip card for the hovered text. The card is created on first use
        /// and its rows are rebuilt only when the text changes. The card is then placed beside the
        /// cursor and flipped when it would run off the canvas.
        /// </summary>
        private void ShowTip(string tip, int rarity, Vector2 m)
        {
            if (tipCard == null)
                tipCard = new UiCard("BoxInfo Tooltip", new Vector2(0.5f, 0.5f), new Vector2(0f, 1f));
            bool show = IsOpen && !string.IsNullOrEmpty(tip);
            tipCard.Visible = show;
            if (!show) { shownTip = null; return; }

            // Laying out rows is costly, so an unchanged tip only gets repositioned.
            if (tip != shownTip)
            {
                shownTip = tip;
                var parts = tip.Split('\n');
                // A plain tip is one row of the whole text, with a gold accent.
                if (rarity == PlainTip)
                    tipCard.Set(new List<Ui.Line> { new Ui.Line(tip, 22f, White, false, false) }, 440f, 0f, Gold);
                else
                {
                    var rows = new List<Ui.Line> { new Ui.Line(parts[0], 24f, rarity >= 0 ? RarityColor(rarity) : White, true, false) };
                    for (int k = 1; k < parts.Length; k++)
                        if (!string.IsNullOrWhiteSpace(parts[k]))
                            rows.Add(new Ui.Line(parts[k], k == 1 ? 18f : 20f, k == 1 ? Dim : Light, false, false));
                    tipCard.Set(rows, 440f, 0f, rarity < 0 ? null : RarityColor(rarity));
                }
                if (!tipLogged)
                {
                    tipLogged = true;
                    Plugin.Log.LogInfo($"Panel tooltip: showing '{parts[0]}' ({tipCard.Width:0}x{tipCard.Height:0}).");
                }
            }
            // Keeps the card above the panel, which itself moves to the front every Tick.
            tipCard.Panel.SetAsLastSibling();

            // Beside the cursor, flipped to the other side where it would leave the screen
            float x = m.x - PW / 2f, y = PH / 2f - m.y;
            float half = Ui.CanvasWidth / 2f;
            // The default spot is 24 to the right of and 26 below the cursor.
            float tx = x + 24f, ty = y - 26f;
            // Flips to the left side when the right edge would pass half the canvas width less 8.
            // Example: with a 1920 wide canvas, half is 960, and a 440 wide card at tx 600 would
            // reach 1040 and so moves left.
            if (tx + tipCard.Width > half - 8f) tx = x - tipCard.Width - 10f;
            // Likewise moves above the cursor when the bottom would drop below -532.
            if (ty - tipCard.Height < -532f) ty = y + tipCard.Height + 10f;
            tipCard.Place(tx, ty);
        }

        /// <summary>
        /// Moves the game-style box cursor onto the hovered click target, or onto the search box on
        /// a leaderboard. It eases the box's position and size, colours it by speed or by a click
        /// flash, pulses it slightly, and fades it out when nothing is hovered.
        /// </summary>
        private void UpdateHover(Vector2 m)
        {
            if (hoverBox == null) return;
            float dt = Time.unscaledDeltaTime;

            Rect? target = null;
            // Click targets come first, and the search box is only a fallback, so a target
            // overlapping it wins.
            foreach (var (r, _, _) in clicks)
                if (r.Contains(m)) { target = r; break; }
            if (target == null && kind == "leaderboard" && searchRect.Contains(m)) target = searchRect;

            if (target != null)
            {
                // A new target plays the hover sound. If the box was hidden, it starts at the
                // target's centre with zero size and grows out. If it was already showing, it
                // slides from its old place.
                if (!hoverActive || target.Value != hoverRect)
                {
                    try { Menu?.MenuEffectHover(-1, -1); } catch { }
                    if (!hoverActive) { boxPos = target.Value.center; boxSize = Vector2.zero; boxGrow = 0f; }
                    hoverRect = target.Value;
                }
            }
            // Set after the check above, so that the check can tell a fresh hover from a move
            // between targets.
            hoverActive = target != null;

            var rt = hoverBox.rectTransform;
            if (hoverActive)
            {
                // The box is 26 larger than the target, so 13 on each side.
                var want = new Vector2(hoverRect.width + 26f, hoverRect.height + 26f);
                boxPrev = boxPos;
                // Eases at 20 per second of the remaining distance. At 60 fps that is about a
                // third of the way each frame.
                boxPos = Vector2.Lerp(boxPos, hoverRect.center, 20f * dt);
                boxSize = Vector2.Lerp(boxSize, want, 20f * dt);

                // Colour follows speed: no motion gives BoxIdle, and 2 units a frame or more gives
                // fully BoxMoving.
                var color = Color.Lerp(BoxIdle, BoxMoving, Vector2.Distance(boxPrev, boxPos) * 0.5f);
                // While a click flash is running, it overrides the speed colour and fades from the
                // flash colour back to BoxIdle.
                if (clickTimer > 0f) { color = Color.Lerp(flashColor, BoxIdle, 1f - clickTimer); clickTimer -= dt * 10f; }
                hoverBox.color = color;
            }
            else hoverBox.color = Color.Lerp(hoverBox.color, BoxOff, 10f * dt);

            // The same little pulse the buttons give themselves
            pulseLerp += 3f * dt;
            if (pulseLerp >= 1f) { pulseLerp = 0f; pulseIn = !pulseIn; }
            float pulse = Mathf.Sin(pulseLerp * Mathf.PI) * (pulseIn ? 1f : -1f) * 0.01f;
            // Panel y grows downward, the canvas y upward
            rt.anchoredPosition = new Vector2(boxPos.x, -boxPos.y);
            rt.sizeDelta = boxSize * (1f + pulse);
            // The box is deactivated once it is nearly transparent, so a faded box costs nothing.
            hoverBox.gameObject.SetActive(hoverBox.color.a > 0.005f);
        }

        /// <summary>
        /// Sets the game director's timer that blocks Esc from opening the pause menu, for the
        /// given seconds. It does nothing when the director can't be reached.
        /// </summary>
        private static void KeepEscFromPausing(float seconds)
        {
            try
            {
                var g = Traverse.Create(typeof(GameDirector)).Field("instance").GetValue() as GameDirector;
                if (g != null) Traverse.Create(g).Field("disableEscMenuTimer").SetValue(seconds);
            }
            catch { }
        }

        // Panel coordinates, from its top left corner and y down, the way tips and clicks
        // read them.
        private Vector2 MouseInFrame()
        {
            // The local point is centred on the frame with y up. Shifting by half the size turns
            // it into panel coordinates. Example: the frame's top left corner gives local (-620,
            // 360) and returns (0, 0).
            RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, Input.mousePosition, null, out var p);
            return new Vector2(p.x + PW / 2f, PH / 2f - p.y);
        }

        // +1/-1: through this entry's pages, then on to the next or previous matching player.
        private void Flip(int dir)
        {
            // Moves within the current entry's pages first. At either end of a multi-match lookup
            // it steps to the neighbouring match, opening it on its first page going forward or on
            // its last page going back.
            if (page + dir >= 0 && page + dir < pages) { page += dir; Build(); return; }
            if (people == null || people.Length < 2) return;
            int p = person + dir;
            // Stops at the first and last match, and also at an entry that isn't a Hashtable.
            if (p < 0 || p >= people.Length || !(people[p] is Hashtable next)) return;
            person = p;
            data = next;
            // A match without a "kind" keeps the current kind.
            kind = next.ContainsKey("kind") ? next["kind"] as string : kind;
            // PagesOf gives the last page of the previous match without building it.
            page = dir > 0 ? 0 : PagesOf(next) - 1;
            Build();
        }

        /// <summary>
        /// Page count of an entry that isn't shown, so Chrome can count pages across all matches.
        /// The per-page sizes here must match the builders: 18 collected badges, 45 wall badges,
        /// and 6 rows elsewhere. Example: 19 collected badges gives (19 + 17) / 18 = 2 pages.
        /// </summary>
        private static int PagesOf(Hashtable d)
        {
            // Length of the array under key, or 0 when the key is missing or holds no array.
            int Count(string key) => d.ContainsKey(key) && d[key] is Array a ? a.Length : 0;
            // An entry with no kind is text, measured only when built, so it counts here as one
            // page.
            if (d == null || !d.ContainsKey("kind")) return 1;
            switch (d["kind"] as string)
            {
                case "profile": return Mathf.Max(1, (Count("colN") + 17) / 18);
                case "badges": return Mathf.Max(1, (Count("n") + 44) / 45);
                case "abilities": return Mathf.Max(1, (Count("n") + 5) / 6);
                case "leaderboard": return Mathf.Max(1, (Count("ids") + 5) / 6);
                case "history": case "queue": return Mathf.Max(1, (Count("lv") + 5) / 6);
                case "haulers": return Mathf.Max(1, (Count("v") + 5) / 6);
                default: return 1;
            }
        }

        /// <summary>
        /// For a multi-match lookup, shows which match this is and its Steam ID in the top right,
        /// with a tooltip that explains the arrows. For a single result it draws nothing.
        /// </summary>
        private void PersonLabel()
        {
            if (people == null || people.Length < 2) return;
            Label(content, $"Match {person + 1} of {people.Length}", 20, White,
                860, 30, 300, 28, TextAlignmentOptions.TopRight);
            var sid = Str("id");
            if (!string.IsNullOrEmpty(sid))
                Label(content, "Steam ID " + sid, 15, Dim, 860, 60, 300, 22, TextAlignmentOptions.TopRight);
            // The tooltip covers both labels. It is placed after anything the builder added, so
            // hovers already claimed above it win.
            tips.Add((new Rect(860, 26, 300, 60),
                $"{people.Length} players match '{query}'.\nThe arrows at the bottom go through all of them.", -1));
        }

        // One arrow, pointing the way it does in the vanilla menus.
        private void Arrow(float cx, float cy, bool forward, bool on, Action act)
        {
            // Draws one page arrow centred on (cx, cy) and registers a 44 by 44 click area. A
            // disabled arrow is drawn at 30 percent alpha, still takes the click, and only plays
            // Dud.
            var img = Box(content, forward ? "Next" : "Back", cx - 11, cy - 11, 22, 22);
            // With a centred pivot, anchoredPosition is the centre, and a -1 x scale mirrors the
            // arrow in place.
            img.pivot = new Vector2(0.5f, 0.5f);   // Flip turns it around its middle
            img.anchoredPosition = new Vector2(cx, -cy);
            var im = img.gameObject.AddComponent<Image>();
            im.raycastTarget = false;
            im.preserveAspect = true;
            if (GameArt.Arrow != null) im.sprite = GameArt.Arrow;
            else { im.sprite = GameArt.White; img.sizeDelta = new Vector2(10, 18); }   // sprite missing, a plain bar
            im.color = new Color(1, 1, 1, on ? 1f : 0.3f);
            if (!forward) img.localScale = new Vector3(-1, 1, 1);   // works even without the sprite
            // An empty delegate keeps a disabled arrow as a click target, so the click is
            // swallowed there rather than passed on.
            clicks.Add((new Rect(cx - 22, cy - 22, 44, 44), on ? act : delegate { }, on ? Snd.Tick : Snd.Dud));
        }

        /// <summary>
        /// Draws the upper-case orange title in the top left. When there is a subtitle, it is
        /// placed 16 after the title's measured width, and its width runs up to a right margin that
        /// depends on what else sits in the header.
        /// </summary>
        private void Title(string title, string subtitle)
        {
            var tmp = Label(content, (title ?? "").ToUpperInvariant(), 52, Orange, 32, 16, 700, 64, TextAlignmentOptions.TopLeft);
            if (string.IsNullOrEmpty(subtitle)) return;
            // Measured width kept between 40 and 700, the title label's own width.
            float w = Mathf.Clamp(tmp.GetPreferredValues(tmp.text).x, 40, 700);
            // Not overlapping the match label, the search box or the close button
            float right = people != null && people.Length > 1 ? 390 : kind == "leaderboard" ? 520 : 90;
            Label(content, subtitle, 24, new Color(0.84f, 0.86f, 0.88f),
                32 + w + 16, 38, PW - (32 + w + 16) - right, 48, TextAlignmentOptions.TopLeft).overflowMode = TextOverflowModes.Ellipsis;
        }

        // The four token piles, one per rarity, with the counts
        private void BuildTokens()
        {
            // Four equal columns, one per rarity from common to ultra-rare. Each has a token pile,
            // the count and the rarity name, with the total underneath.
            Title("Tokens", "this lobby");
            // Padded to four entries, so a missing or short array reads as zeros.
            var counts = Ints("counts", 4);
            // Four 280 wide columns from x 60 fill 60 to 1180. Example: rarity 0 is centred at 60
            // + 140 = 200.
            float col = 280f;
            string[] names = { "COMMON", "UNCOMMON", "RARE", "ULTRA RARE" };
            for (int rar = 0; rar < 4; rar++)
            {
                float cx = 60 + col * rar + col / 2;
                Fill(content, cx - col / 2 + 12, 140, col - 24, 420, new Color(1, 1, 1, 0.055f));
                TokenStack(cx, 330, 96, rar, counts[rar]);
                Label(content, counts[rar].ToString(), 96, White, cx - col / 2, 340, col, 120, TextAlignmentOptions.Top);
                Label(content, names[rar], 28, RarityColor(rar), cx - col / 2, 480, col, 40, TextAlignmentOptions.Top);
            }
            int total = counts[0] + counts[1] + counts[2] + counts[3];
            Label(content, total == 1 ? "1 token in total" : $"{total} tokens in total", 30, new Color(0.84f, 0.86f, 0.88f),
                0, 600, PW, 40, TextAlignmentOptions.Top);
        }


        // One rarity's pile: 1 token, 2, then 3 once there are more. Bottom-aligned, each
        // one a step higher, so 3 read as a pile rather than a column.
        private void TokenStack(float cx, float bottom, float height, int rarity, int count)
        {
            // Draws one to three tokens of a rarity, bottom-aligned at y bottom and centred on cx.
            // Each one is raised by TokenStep times the height. A count of 0 still draws one
            // token, at a quarter alpha.
            var sp = GameArt.Token;
            // The width follows the sprite's aspect ratio, and the height is floored at 1 to avoid
            // dividing by zero. Without the sprite the token is drawn square.
            float width = sp != null ? height * sp.rect.width / Mathf.Max(1f, sp.rect.height) : height;
            float step = GameArt.TokenStep * height;
            // Example: a count of 7 draws 3 tokens and a count of 0 draws 1.
            int n = Mathf.Clamp(count, 1, 3);
            var col = GameArt.TokenColors[Mathf.Clamp(rarity, 0, 3)];
            if (count <= 0) col.a = 0.25f;
            for (int i = 0; i < n; i++)
            {
                // Without a token sprite, each one is a coloured rectangle 60 percent as tall.
                if (sp != null) Pic(content, sp, cx - width / 2, bottom - height - i * step, width, height, col, false);
                else Fill(content, cx - width / 2, bottom - height * 0.6f - i * step, width, height * 0.6f, col);
            }
        }

        // A player's profile: avatar, name, joined date, the tokens they hold, what they've
        // equipped, and the badges they've collected.
        private void BuildProfile()
        {
            // Profile layout: avatar and name with an optional crown, joined date, token counts,
            // equipped badges and abilities, badge and ability totals, and the collected badges
            // paged 18 at a time in two rows of nine.
            Title("Profile", null);
            var name = Str("name");
            var joined = Str("joined");
            // A profile without "counts" belongs to someone who hasn't collected anything, so the
            // date line reads as a notice instead.
            bool known = data.ContainsKey("counts");

            // The avatar, drawn from the look that came with the profile
            AddAvatar(32, 96, 124, Str("id"), false, true, data.ContainsKey("colors") ? data["colors"] as int[] : null,
                data.ContainsKey("cos") ? data["cos"] as int[] : null, data.ContainsKey("cosN") ? data["cosN"] as string[] : null);
            var who = Label(content, name, 50, White, 176, 104, 360, 62, TextAlignmentOptions.TopLeft);
            // The crown of whoever has every badge
            if (Int("comp") == 1) Crown(who, 176, 104, 360, 62, 52);
            Label(content, known ? (string.IsNullOrEmpty(joined) ? "" : "Joined " + joined) : "No tokens collected yet",
                24, new Color(0.8f, 0.82f, 0.84f), 180, 166, 360, 32, TextAlignmentOptions.TopLeft);

            var counts = Ints("counts", 4);
            for (int rar = 0; rar < 4; rar++)
            {
                // One column per rarity, 120 apart, starting at x 560.
                float cx = 560 + rar * 120;   // level with the name, past the avatar
                TokenStack(cx, 172, 48, rar, counts[rar]);
                Label(content, counts[rar].ToString(), 30, White, cx - 55, 176, 110, 40, TextAlignmentOptions.Top);
            }
            int owned = counts[0] + counts[1] + counts[2] + counts[3];
            Label(content, owned.ToString(), 60, White, 1040, 104, 160, 72, TextAlignmentOptions.TopLeft);
            Label(content, "TOKENS", 18, Dim, 1042, 180, 160, 26, TextAlignmentOptions.TopLeft);

            // Equipped, then what else they've got
            Label(content, "EQUIPPED BADGES", 20, Dim, 36, 232, 400, 28, TextAlignmentOptions.TopLeft);
            // Names and rarities are parallel arrays. At returns 0 or "" past the end, so a short
            // rarity array reads as common.
            var eqBn = Strs("eqBn"); var eqBr = Ints("eqBr", 0);
            for (int i = 0; i < 3; i++)
            {
                float x = 36 + i * 134;
                // State 2 draws the star mark. Slots beyond the names given show EMPTY, always
                // three badge slots and two ability slots.
                if (i < eqBn.Length) Tile(x, 260, 126, 100, eqBn[i], At(eqBr, i), 2,
                    eqBn[i] + "\n" + RarityName(At(eqBr, i)) + " badge, equipped");
                else EmptyTile(x, 260, 126, 100);
            }
            Label(content, "EQUIPPED ABILITIES", 20, Dim, 470, 232, 300, 28, TextAlignmentOptions.TopLeft);
            var eqAn = Strs("eqAn"); var eqAr = Ints("eqAr", 0); var eqAm = Ints("eqAm", 0);
            for (int i = 0; i < 2; i++)
            {
                float x = 470 + i * 134;
                if (i < eqAn.Length) Tile(x, 260, 126, 100, eqAn[i], At(eqAr, i), 2,
                    eqAn[i] + "\n" + RarityName(At(eqAr, i)) + " ability, equipped" + (At(eqAm, i) == 1 ? ", mastered" : ""));
                else EmptyTile(x, 260, 126, 100);
            }

            Label(content, "BADGES", 20, Dim, 780, 232, 300, 28, TextAlignmentOptions.TopLeft);
            Label(content, $"{Int("bGot")} / {Int("bAll")}", 52, White, 780, 256, 400, 64, TextAlignmentOptions.TopLeft);
            Label(content, $"{Int("aGot")} / {Int("aAll")} abilities, {Int("aMas")} mastered", 20, new Color(0.8f, 0.82f, 0.84f),
                780, 326, 420, 28, TextAlignmentOptions.TopLeft);

            Label(content, "COLLECTED BADGES", 20, Dim, 36, 380, 400, 28, TextAlignmentOptions.TopLeft);
            // Parallel arrays by index: name, rarity, equipped flag, earned date and where it
            // comes from.
            var n = Strs("colN"); var r = Ints("colR", 0); var eq = Ints("colE", 0); var d = Strs("colD"); var w = Strs("colW");
            if (n.Length == 0)
            {
                Label(content, "No badges yet", 22, Grey, 36, 420, 600, 30, TextAlignmentOptions.TopLeft);
                return;
            }
            // 18 a page. Example: 20 badges gives 2 pages, and page 1 shows indexes 18 and 19.
            pages = Mathf.Max(1, (n.Length + 18 - 1) / 18);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < 18; i++)
            {
                int idx = page * 18 + i;
                if (idx >= n.Length) break;
                // i % 9 is the column and i / 9 the row, with tiles 134 apart across and 104 apart
                // down.
                float x = 36 + (i % 9) * 134;
                float y = 408 + (i / 9) * 104;
                string date = At(d, idx);
                // Collected badges are state 1, or 2 when equipped, so every one here is drawn as
                // earned.
                Tile(x, y, 126, 96, n[idx], At(r, idx), At(eq, idx) == 1 ? 2 : 1,
                    n[idx] + "\n" + RarityName(At(r, idx)) + " badge"
                    + (string.IsNullOrEmpty(date) ? "" : ", earned " + date)
                    + (At(eq, idx) == 1 ? ", equipped" : "") + "\n" + At(w, idx));
            }
        }

        // The whole badge wall: collected ones in colour, missing ones locked.
        private void BuildBadges()
        {
            // The whole badge wall for one player: an earned count and progress bar, then up to 45
            // tiles a page (five rows of nine) centred across the panel. Locked badges show their
            // progress, or a plain not-earned note.
            var who = Str("name");
            Title("Badges", who);

            var names = Strs("n");
            var rars = Ints("r", 0); var states = Ints("s", 0); var dates = Strs("d");
            var progress = Strs("p"); var wheres = Strs("w");

            // Progress for the whole wall
            int got = 0;
            // State 1 or 2 counts as earned, and 0 does not.
            foreach (var s in states) if (s > 0) got++;
            float px = 32, py = 112, pw = PW - px * 2;
            Label(content, $"{got} / {names.Length} earned", 22, new Color(0.92f, 0.92f, 0.92f), px, py - 2, 190, 30, TextAlignmentOptions.TopLeft);
            Fill(content, px + 190, py + 8, pw - 190, 12, new Color(1, 1, 1, 0.16f));
            // The fill is proportional to earned over all. Example: 12 of 48 fills a quarter of
            // the bar.
            if (got > 0) Fill(content, px + 190, py + 8, (pw - 190) * got / Mathf.Max(1, names.Length), 12, Orange);

            float bw = 126, bh = 98, gap = 8;
            // Nine 126 wide tiles with eight gaps of 8 make 1198, so x0 is (1240 - 1198) / 2 = 21.
            float x0 = (PW - (9 * bw + 8 * gap)) / 2;
            pages = Mathf.Max(1, (names.Length + 45 - 1) / 45);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < 45; i++)
            {
                int idx = page * 45 + i;
                if (idx >= names.Length) break;
                float x = x0 + (i % 9) * (bw + gap);
                float y = 152 + (i / 9) * (bh + gap);
                int st = At(states, idx);
                string where = At(wheres, idx), pr = At(progress, idx);
                // Earned badges show their date and an equipped mark. Unearned ones show a
                // progress string, unless it is empty or "done", which read as not earned yet.
                string tip = names[idx] + "\n" + RarityName(At(rars, idx)) + " badge"
                    + (st > 0 ? (string.IsNullOrEmpty(At(dates, idx)) ? ", earned" : ", earned " + At(dates, idx))
                        + (st == 2 ? ", equipped" : "")
                      : (string.IsNullOrEmpty(pr) || pr == "done" ? ", not earned yet" : ", progress " + pr))
                    + "\n" + where;
                Tile(x, y, bw, bh, names[idx], At(rars, idx), st, tip);
            }
        }

        // The ability collection: unlocked, equipped and mastered by state bits, with the
        // mastery progress or what unlocks a locked one.
        private void BuildAbilities()
        {
            // Ability list, six rows a page. Each row shows box art by rarity, name and group,
            // then an unlock hint, a mastery bar, or a note that it can't be mastered, plus an
            // equipped or mastered tag. The header totals come from state bits.
            var who = Str("name");
            var names = Strs("n"); var rars = Ints("r", 0); var states = Ints("s", 0);
            var groups = Strs("g"); var points = Strs("pt"); var locks = Strs("lk"); var wheres = Strs("w");
            var pf = data.ContainsKey("pf") && data["pf"] is float[] pr ? pr : new float[0];
            int unlocked = 0, mastered = 0, equipped = 0;
            // State bits: 1 unlocked, 2 equipped, 4 mastered, and 8 can be mastered. Example:
            // state 7 is unlocked, equipped and mastered.
            foreach (var s in states) { if ((s & 1) != 0) unlocked++; if ((s & 4) != 0) mastered++; if ((s & 2) != 0) equipped++; }
            // The equipped limit defaults to 2 when the payload leaves it out.
            string sub = $"{unlocked} / {names.Length} unlocked  |  {mastered} mastered  |  {equipped} / {Int("eqMax", 2)} equipped";
            // "self" defaults to 1, your own abilities, which omits the name. Someone else's list
            // starts the subtitle with their name.
            Title("Abilities", Int("self", 1) == 1 ? sub : who + "  |  " + sub);

            pages = Mathf.Max(1, (names.Length + 6 - 1) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < 6; i++)
            {
                int idx = page * 6 + i;
                if (idx >= names.Length) break;
                float y = 116 + i * 88;
                int st = At(states, idx);
                bool known = (st & 1) != 0, eq = (st & 2) != 0, mast = (st & 4) != 0, can = (st & 8) != 0;

                Fill(content, 28, y, PW - 56, 78, new Color(1, 1, 1, known ? 0.063f : 0.027f));
                var sp = GameArt.Box[Mathf.Clamp(At(rars, idx), 0, 3)];
                if (sp != null) Pic(content, sp, 44, y + 9, 76, 60, known ? Color.white : LockedTint);
                Label(content, names[idx].ToUpperInvariant(), 30, known ? RarityColor(At(rars, idx)) : Grey,
                    140, y + 6, 470, 38, TextAlignmentOptions.TopLeft);
                Label(content, At(groups, idx), 20, known ? new Color(0.8f, 0.82f, 0.84f) : Grey, 140, y + 46, 470, 28, TextAlignmentOptions.TopLeft);

                const float barX = 620f, barW = 380f, barY = 44f;
                // Locked rows show what unlocks them. Unlocked rows show mastery progress only
                // when bit 8 is set.
                if (!known)
                {   // what unlocks it, next to the lock
                    if (GameArt.Lock != null) Pic(content, GameArt.Lock, barX, y + 24, 26, 26, new Color(1, 1, 1, 0.85f));
                    Label(content, At(locks, idx), 20, Dim, barX + 36, y + 26, 420, 28, TextAlignmentOptions.TopLeft);
                }
                else if (can)
                {
                    // The progress fraction is clamped to 0 to 1. The fill is purple once
                    // mastered, orange before.
                    float f = Mathf.Clamp01(At(pf, idx));
                    Label(content, mast ? "Mastered" : At(points, idx), 20, new Color(0.88f, 0.89f, 0.91f), barX, y + 12, barW, 28, TextAlignmentOptions.TopLeft);
                    Fill(content, barX, y + barY, barW, 14, new Color(1, 1, 1, 0.16f));
                    if (f > 0) Fill(content, barX, y + barY, barW * f, 14, mast ? Purple : Orange);
                }
                else
                    Label(content, "Can't be mastered", 20, Dim, barX, y + 26, barW, 28, TextAlignmentOptions.TopLeft);

                // Tag for equipped, or mastered when not equipped
                const float bs = 30f, right = 1200f;
                // Equipped wins over mastered when both apply. Locked abilities get no tag.
                if (known && (eq || mast))
                {
                    string txt = eq ? "EQUIPPED" : "MASTERED";
                    var ac = eq ? Gold : Purple;
                    float gw = 120f;
                    Fill(content, right - gw, y + 24, gw, bs, new Color(ac.r, ac.g, ac.b, 0.24f));
                    Label(content, txt, 20, ac, right - gw, y + 27, gw, 28, TextAlignmentOptions.Top);
                }
                // The tooltip spans the row. Locked rows pass -1, so they get a white title and no
                // rarity accent.
                tips.Add((new Rect(28, y, PW - 56, 78),
                    names[idx] + "\n" + RarityName(At(rars, idx)) + " ability" + (known ? "" : ", locked") + "\n" + At(wheres, idx), known ? At(rars, idx) : -1));
            }
        }

        // The search box takes the keystrokes itself until focus leaves it.
        private void TypeSearch()
        {
            // Applies the characters typed this frame to the search text. Backspace removes the
            // last one, Enter or Return ends focus, and any other control character is ignored.
            // The text stops growing at 32 characters.
            string keys;
            try { keys = Input.inputString; } catch { return; }
            if (string.IsNullOrEmpty(keys)) return;
            string before = search;
            foreach (char c in keys)
            {
                if (c == '\b') { if (search.Length > 0) search = search.Substring(0, search.Length - 1); }
                else if (c == '\n' || c == '\r') searchFocus = false;   // Enter says it's done
                else if (!char.IsControl(c) && search.Length < 32) search += c;
            }
            // A changed filter rebuilds the board from its first page. Otherwise only the caret
            // and the edge colour are redrawn.
            if (search != before) { page = 0; Build(); }   // page 1 belongs to whoever matches now
            else UpdateSearchBox();
        }

        /// <summary>
        /// Redraws the search label and edges from search and searchFocus. It does nothing until
        /// SearchBox has made the label.
        /// </summary>
        private void UpdateSearchBox()
        {
            if (searchText == null) return;
            // The value time*2 mod 2 runs from 0 to 2 once a second, so the caret is on for 0.6
            // seconds of every second.
            bool on = searchFocus && (Time.unscaledTime * 2f % 2f) < 1.2f;   // on most of the blink, off at the end
            // An empty, unfocused box shows the grey hint in place of text.
            string show = search.Length == 0 && !searchFocus ? "Search players" : search + (on ? "|" : "");
            if (searchText.text != show) searchText.text = show;
            searchText.color = search.Length == 0 && !searchFocus ? Grey : White;
            if (searchEdges == null) return;
            foreach (var e in searchEdges) if (e != null) e.color = searchFocus ? Orange : new Color(1, 1, 1, 0.3f);
        }

        /// <summary>
        /// Builds the leaderboard search box in the header's right part and registers its tooltip.
        /// Tick and UpdateHover test searchRect directly, since the box is not in the click list.
        /// </summary>
        private void SearchBox()
        {
            // From x 740 to 1140, clear of the subtitle, whose right margin of 520 stops it at
            // 720, and of the close button at 1176.
            searchRect = new Rect(740, 30, 400, 44);
            float x = searchRect.x, y = searchRect.y, w = searchRect.width, h = searchRect.height;
            Fill(content, x, y, w, h, new Color(0, 0, 0, 0.45f));
            // Top, bottom, left and right edges, each 2 wide, recoloured by UpdateSearchBox.
            searchEdges = new[] { Fill(content, x, y, w, 2, Color.white), Fill(content, x, y + h - 2, w, 2, Color.white),
                                  Fill(content, x, y, 2, h, Color.white), Fill(content, x + w - 2, y, 2, h, Color.white) };
            searchText = Label(content, "", 22, White, x + 14, y + 7, w - 28, 36, TextAlignmentOptions.TopLeft);
            tips.Add((searchRect, "Search\nA name or Steam ID. Click to type, Enter or Esc when done.", -1));
            UpdateSearchBox();
        }

        /// <summary>
        /// Leaderboard page: the board is filtered by the search text, shown six rows at a time,
        /// and each row has its board rank, avatar, name with an optional crown, per-rarity token
        /// counts, total and a profile button. Looks missing for the visible players are requested
        /// in one batch.
        /// </summary>
        private void BuildLeaderboard()
        {
            var ids = Strs("ids"); var names = Strs("n");
            // A flat array of four counts per player in board order. Player idx's rarity r sits at
            // idx * 4 + r, and padding covers a short array.
            var counts = Ints("c", ids.Length * 4);
            // Who has every badge, for the crown
            var comp = Ints("comp", ids.Length);
            // The viewer's board index, or -1 when the viewer isn't on the board.
            int me = Int("me", -1);
            Title("Leaderboard", me < 0 ? $"{ids.Length} players" : $"you're #{me + 1} of {ids.Length}");
            SearchBox();
            if (ids.Length == 0)
            {
                Label(content, "Nobody has collected a token yet.", 24, Dim, 40, 130, 800, 34, TextAlignmentOptions.TopLeft);
                return;
            }
            // Filtered by name or id; the rank shown stays the one on the whole board
            var shown = new List<int>();
            string want = search.Trim();
            // A row matches when its name contains the text, ignoring case, or when its id
            // contains it as typed. An empty filter matches every row.
            for (int i = 0; i < ids.Length; i++)
                if (want.Length == 0 || At(names, i).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0
                    || ids[i].Contains(want)) shown.Add(i);
            if (shown.Count == 0)
            {
                Label(content, "Nobody matches '" + want + "'.", 24, Dim, 40, 130, 800, 34, TextAlignmentOptions.TopLeft);
                return;
            }
            // Paged over the matching rows. Example: 14 matches gives 3 pages.
            pages = Mathf.Max(1, (shown.Count + 6 - 1) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            // Looks not here yet for the players on this page, asked again after five seconds
            var ask = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                if (page * 6 + i >= shown.Count) break;
                // idx is the board index, so the rank, the colour and "you" stay those of the
                // whole board while filtering.
                int idx = shown[page * 6 + i];
                float y = 116 + i * 88;
                bool you = idx == me;
                Fill(content, 28, y, PW - 56, 78, you ? new Color(Orange.r, Orange.g, Orange.b, 0.14f) : new Color(1, 1, 1, 0.063f));
                if (you) Fill(content, 28, y, 4, 78, Orange);   // your own row gets an edge

                // Gold, silver and bronze for board ranks 1 to 3, light text for the rest.
                var place = idx == 0 ? Gold : idx == 1 ? new Color(0.82f, 0.85f, 0.9f) : idx == 2 ? new Color(0.86f, 0.55f, 0.3f) : Light;
                Label(content, "#" + (idx + 1), 30, place, 38, y + 20, 76, 40, TextAlignmentOptions.Top);

                var id = ids[idx]; var sn = At(names, idx);
                AddAvatar(120, y + 4, 70, id, true, false, null, null, null);
                // A look is requested only if it hasn't arrived and no request for it went out in
                // the last five seconds. Rebuilds while typing therefore don't flood requests.
                if (!looks.ContainsKey(id)) { float last; if (!lookAsked.TryGetValue(id, out last) || Time.unscaledTime - last > 5f) { ask.Add(id); lookAsked[id] = Time.unscaledTime; } }
                var nameLabel = Label(content, sn, 30, you ? Orange : White, 206, y + 6, 520, 38, TextAlignmentOptions.TopLeft);
                if (At(comp, idx) == 1) Crown(nameLabel, 206, y + 6, 520, 38, 34);

                int total = 0;
                for (int r = 0; r < 4; r++)
                {
                    int c = At(counts, idx * 4 + r); total += c;
                    // One column per rarity, 100 apart from x 222, with a small pile and its
                    // count.
                    float cx = 222 + r * 100;
                    TokenStack(cx, y + 72, 22, r, c);
                    Label(content, c.ToString(), 20, new Color(0.86f, 0.88f, 0.9f), cx + 18, y + 48, 70, 26, TextAlignmentOptions.TopLeft);
                }
                Label(content, total.ToString(), 40, White, 910, y + 8, 180, 48, TextAlignmentOptions.TopRight);
                Label(content, "TOKENS", 16, Dim, 910, y + 54, 180, 20, TextAlignmentOptions.TopRight);

                // The button that opens this player's profile
                const float prW = 76f, prH = 54f;
                // The button's right edge sits 44 from the panel's edge, so px is 1240 - 44 - 76 =
                // 1120.
                float px = PW - 44 - prW, py = y + 12;
                Fill(content, px, py, prW, prH, Orange);
                if (GameArt.SteamProfile != null)
                    Pic(content, GameArt.SteamProfile, px + (prW - 46f) / 2f, py + (prH - 46f) / 2f, 46, 46, Color.white);
                else
                    Label(content, "PROFILE", 16, Color.white, px, py + 17, prW, 22, TextAlignmentOptions.Top);
                // id is declared inside the loop, so each button's lambda keeps its own row's
                // player.
                clicks.Add((new Rect(px, py, prW, prH), () => OpenProfile(id),
                    Snd.Confirm));
                tips.Add((new Rect(px, py, prW, prH), "Open " + sn + "'s profile", -1));
            }
            // One request for every missing look on this page.
            if (ask.Count > 0) Plugin.AskLooks(ask.ToArray());
        }

        /// <summary>
        /// Row and big shots of one player are kept apart, so a profile and a leaderboard row don't
        /// share a render.
        /// </summary>
        private string ShotKey(AvatarSlot s) => s.Id + "|" + (s.Row ? "row" : "big");

        // Right after the name, as wide as the name's text
        private void Crown(TextMeshProUGUI nameLabel, float x, float y, float maxW, float h, float size)
        {
            // Draws the crown just after the name's measured text and centred on its line, with a
            // tooltip. It does nothing when the crown sprite is missing.
            if (GameArt.Crown == null) return;
            float w = Mathf.Min(nameLabel.GetPreferredValues(nameLabel.text).x, maxW);
            float cx = x + w + 8;
            float cy = y + h / 2f - size / 2f;
            Pic(content, GameArt.Crown, cx, cy, size, size, Color.white);
            // First in the list, so it wins over the tips of the row beneath it
            tips.Insert(0, (new Rect(cx + size * 0.12f, cy + size * 0.18f, size * 0.76f, size * 0.62f), "Earned all badges.", PlainTip));
        }

        private static int MaxOf(int[] a)
        {
            int best = -1;
            if (a != null) foreach (int v in a) if (v > best) best = v;
            return best;
        }

        /// <summary>
        /// Registers an avatar slot at (x, y) of the given size. It adds a RawImage for the
        /// headshot, a hidden placeholder and a loader, then runs one update so a cached shot shows
        /// right away.
        /// </summary>
        private void AddAvatar(float x, float y, float size, string id, bool row, bool lookKnown, int[] colors, int[] cos, string[] cosIds)
        {
            var slot = new AvatarSlot
            {
                Id = id ?? "", Rect = new Rect(x, y, size, size), Row = row, LookKnown = lookKnown,
                Colors = colors, Cos = cos, CosIds = cosIds
            };
            var box = Box(content, "Avatar", x, y, size, size);
            slot.Image = box.gameObject.AddComponent<RawImage>();
            slot.Image.raycastTarget = false;
            // A shot that survived the rebuild under the same key is already rendered, so the new
            // image starts opaque and the page doesn't flicker.
            bool ready = shots.TryGetValue(ShotKey(slot), out var shot) && shot.Ready;
            slot.Image.color = new Color(1, 1, 1, ready ? 1f : 0f);

            // Shown only when no headshot can be made
            var sp = row ? GameArt.Semibot : GameArt.SteamProfile;
            if (sp == null) sp = row ? GameArt.SteamProfile : GameArt.Semibot;
            slot.Placeholder = Pic(content, sp, x, y, size, size, row ? new Color(0.75f, 0.77f, 0.8f, 0.9f) : Color.white);
            slot.Placeholder.gameObject.SetActive(false);
            // The loader is 60 percent of the avatar, at most 56. Example: 70 gives 42, and 124
            // gives 56.
            slot.Loader = Loader(x + size / 2f, y + size / 2f, Mathf.Min(size * 0.6f, 56f));
            slots.Add(slot);
            // A point far away, so the first update sees no cursor nearby.
            UpdateAvatar(slot, new Vector2(-9999, -9999));
        }

        /// <summary>
        /// Per-frame driver of one slot. It creates the headshot when none is alive, waits for a
        /// look when one is needed, and falls back to the placeholder when there is no usable look,
        /// when spawning fails, or when the shot gives up. Otherwise it rebinds the shot to this
        /// slot's image, turns it toward the mouse, and toggles the loader until the shot is ready.
        /// </summary>
        private void UpdateAvatar(AvatarSlot slot, Vector2 m)
        {
            if (slot.Image == null || slot.Done) return;
            string key = ShotKey(slot);
            if (!shots.TryGetValue(key, out var shot) || !shot.Alive)
            {
                // When HasLook is false, the slot needs colours of its own, from the profile or
                // from the looks dictionary.
                bool hasLook = AvatarHeadshot.HasLook(slot.Id, null, null);
                if (!hasLook && !slot.LookKnown)
                {
                    // Waits for the look to arrive
                    if (!looks.TryGetValue(slot.Id, out var look)) { SetLoading(slot, true); return; }
                    slot.LookKnown = true;
                    // A look with "none" leaves the colours as they were. For leaderboard rows
                    // they are null, so the placeholder follows.
                    if (!look.ContainsKey("none"))
                    {
                        slot.Colors = look.TryGetValue("colors", out var colors) ? colors as int[] : null;
                        slot.Cos = look.TryGetValue("cos", out var cos) ? cos as int[] : null;
                        slot.CosIds = look.TryGetValue("cosN", out var cosIds) ? cosIds as string[] : null;
                    }
                }
                // No colours, or blank ones, means there is nothing to render.
                if (!hasLook && (slot.Colors == null || AvatarHeadshot.IsBlank(slot.Colors, slot.Cos)))
                {
                    ShowPlaceholder(slot);
                    return;
                }
                // Big avatars render at twice the resolution of row avatars.
                shot = new AvatarHeadshot(slot.Id, slot.Colors, slot.Cos, slot.CosIds) { Size = slot.Row ? 192 : 384, Target = slot.Image };
                // A shot that can't be spawned is disposed right away and leaves the placeholder.
                if (!shot.Spawn())
                {
                    shot.Dispose();
                    ShowPlaceholder(slot);
                    return;
                }
                // Stored under the row or big key, so later frames and rebuilds find it.
                shots[key] = shot;
            }
            // A shot that gives up is dropped from the cache, so a later page can try again.
            if (shot.GaveUp)
            {
                shot.Dispose();
                shots.Remove(key);
                ShowPlaceholder(slot);
                return;
            }
            // Build makes a new RawImage for each page, so a cached shot is pointed at this slot's
            // image every frame.
            shot.Target = slot.Image;
            var mid = slot.Rect.center;
            // The mouse offset is scaled by half the slot's size, with y flipped to point up.
            // Example: the mouse on the slot's right edge at its middle height gives (1, 0).
            shot.Tick(new Vector2((m.x - mid.x) / (slot.Rect.width * 0.5f), -(m.y - mid.y) / (slot.Rect.height * 0.5f)));
            SetLoading(slot, !shot.Ready);
        }

        /// <summary>
        /// Toggles the loader only when its state changes.
        /// </summary>
        private static void SetLoading(AvatarSlot slot, bool on)
        {
            if (slot.Loader != null && slot.Loader.gameObject.activeSelf != on)
                slot.Loader.gameObject.SetActive(on);
        }

        /// <summary>
        /// Marks the slot finished, which stops UpdateAvatar. It hides the loader and shows the
        /// placeholder, unless the placeholder has no sprite.
        /// </summary>
        private static void ShowPlaceholder(AvatarSlot slot)
        {
            slot.Done = true;
            SetLoading(slot, false);
            if (slot.Placeholder != null && slot.Placeholder.sprite != null)
                slot.Placeholder.gameObject.SetActive(true);
        }

        /// <summary>
        /// Builds a loader centred on (cx, cy): a circle with the hourglass above it, or three dots
        /// when both sprites are missing. Returns the root, which UpdateAvatar shows or hides
        /// through SetLoading.
        /// </summary>
        private RectTransform Loader(float cx, float cy, float size)
        {
            var root = Box(content, "Loading", cx - size / 2f, cy - size / 2f, size, size);

            // A centred square child. A missing sprite leaves its Image disabled, so the part has
            // nothing to draw.
            RectTransform Part(Sprite sp, Color col, float s)
            {
                var go = new GameObject(sp != null ? sp.name : "Part", typeof(RectTransform));
                go.transform.SetParent(root, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(s, s);
                var im = go.AddComponent<Image>();
                im.sprite = sp; im.color = col; im.preserveAspect = true; im.raycastTarget = false;
                if (sp == null) im.enabled = false;
                return rt;
            }
            // Circle first, hourglass on top
            var circle = Part(GameArt.LoadCircle, GameArt.LoadCircleColor, size);
            var hourglass = Part(GameArt.LoadHourglass, GameArt.LoadHourglassColor, size * GameArt.LoadHourglassScale);
            if (GameArt.LoadCircle == null && GameArt.LoadHourglass == null)   // no sprites: three dots
                Label(root, "...", size * 0.5f, Dim, 0, size * 0.2f, size, size * 0.6f, TextAlignmentOptions.Top);
            // Recorded so AnimateLoaders can turn it. Build clears the list along with the page.
            loaders.Add((circle, hourglass));
            return root;
        }

        // Spin and the wind-up, both on unscaled time so pausing the level can't stop a loader.
        private void AnimateLoaders()
        {
            // Advances the shared hourglass clock and turns every active loader.
            float dt = Time.unscaledDeltaTime;
            hourglassLerp += dt;
            // The clock loops from 0 to 1 once a second.
            if (hourglassLerp > 1f) hourglassLerp = 0f;
            // The game's own hourglass curve when there is one
            float t = GameArt.HourglassCurve != null
                ? GameArt.HourglassCurve.Evaluate(hourglassLerp)
                : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, 0.4f, hourglassLerp));
            foreach (var (circle, hourglass) in loaders)
            {
                // Hidden loaders are skipped, and so are destroyed ones, which Unity treats as
                // null.
                if (circle == null || !circle.gameObject.activeInHierarchy) continue;
                circle.Rotate(0, 0, -dt * 360f);   // one full turn a second
                // Winds from 90 degrees down to 0 as t goes from 0 to 1.
                hourglass.localEulerAngles = new Vector3(0, 0, Mathf.LerpUnclamped(90f, 0f, t));
            }
        }

        // The Odds: the four rarities that can roll in a box and the legendary event.
        private void BuildOdds()
        {
            // Odds page: one row per rarity from ultra-rare down to common, showing the weight,
            // the per-box chance, the share of levels where it shows up, the average per level and
            // pity progress. A gold row for the legendary event follows, then a note on where the
            // figures come from.
            var w = Ints("w", 4); var pity = Ints("pity", 4); var since = Ints("since", 4);
            var lvl = Floats("lvl", 4); var avg = Floats("avg", 4);
            int per = Int("per", 3), max = Int("max", 2);
            float leg = data.ContainsKey("leg") && data["leg"] is float f ? f : 0f;
            // The sum of the four weights. Each rarity's per-box chance is its share of this sum.
            int rolling = w[0] + w[1] + w[2] + w[3];
            Title("Odds", $"{per} boxes a level, at most {max} of one rarity");

            string[] names = { "COMMON", "UNCOMMON", "RARE", "ULTRA RARE" };
            Label(content, "PER BOX", 16, Dim, 410, 104, 160, 22, TextAlignmentOptions.TopLeft);
            Label(content, "SHOWS UP IN", 16, Dim, 590, 104, 320, 22, TextAlignmentOptions.TopLeft);
            Label(content, "GUARANTEED", 16, Dim, 950, 104, 240, 22, TextAlignmentOptions.TopLeft);
            for (int i = 0; i < 4; i++)
            {
                int rar = 3 - i;   // ultra-rare down to common
                float y = 130 + i * 100;
                var col = RarityColor(rar);
                Fill(content, 28, y, PW - 56, 90, new Color(1, 1, 1, 0.063f));
                if (GameArt.Box[rar] != null) Pic(content, GameArt.Box[rar], 44, y + 10, 90, 70, Color.white);
                Label(content, names[rar], 30, col, 150, y + 14, 250, 38, TextAlignmentOptions.TopLeft);
                Label(content, $"weight {w[rar]}", 18, Dim, 152, y + 54, 250, 24, TextAlignmentOptions.TopLeft);

                // Example: weights 60, 25, 10 and 5 give common 60 percent. With all weights 0
                // each row shows 25 percent.
                float chance = rolling > 0 ? w[rar] * 100f / rolling : 100f / 4;
                Label(content, Pct(chance), 42, White, 410, y + 18, 160, 52, TextAlignmentOptions.TopLeft);

                float show = lvl[rar];
                Fill(content, 590, y + 26, 320, 14, new Color(1, 1, 1, 0.16f));
                // lvl holds percentages, so 100 fills the bar.
                if (show > 0) Fill(content, 590, y + 26, 320 * Mathf.Clamp01(show / 100f), 14, col);
                Label(content, Pct(show) + " of levels", 20, new Color(0.9f, 0.91f, 0.93f), 590, y + 46, 320, 26, TextAlignmentOptions.TopLeft);
                Label(content, $"{avg[rar]:0.00} a level", 18, Dim, 590, y + 4, 320, 22, TextAlignmentOptions.TopRight);

                int limit = pity[rar], missed = since[rar];
                // The pity section appears only when there is a limit and the rarity can be picked
                // at all.
                if (limit > 0 && w[rar] > 0)
                {
                    // Example: 3 levels without out of a limit of 5 fills 60 percent. At the limit
                    // the fill turns gold.
                    float pr = Mathf.Clamp01((float)missed / limit);
                    Fill(content, 950, y + 26, 230, 14, new Color(1, 1, 1, 0.16f));
                    if (pr > 0) Fill(content, 950, y + 26, 230 * pr, 14, missed >= limit ? Gold : Orange);
                    string tail = missed >= limit ? "guaranteed next level" : missed == 0 ? "seen last level" : $"{missed} / {limit} levels without";
                    Label(content, $"after {limit} level{(limit == 1 ? "" : "s")} without one", 18, Dim, 950, y + 4, 240, 22, TextAlignmentOptions.TopLeft);
                    Label(content, tail, 20, missed >= limit ? Gold : new Color(0.9f, 0.91f, 0.93f), 950, y + 46, 240, 26, TextAlignmentOptions.TopLeft);
                }
                else
                    Label(content, w[rar] > 0 ? "no guarantee" : "never picked", 20, Dim, 950, y + 30, 240, 26, TextAlignmentOptions.TopLeft);

                tips.Add((new Rect(28, y, PW - 56, 90), names[rar] + "\n" + Pct(chance)
                    + " chance for each box to be " + RarityName(rar).ToLowerInvariant() + ".\n"
                    + $"Counting pity and legendary events, {Pct(show)} of levels have at least one ({avg[rar]:0.00} per level on average).", rar));
            }

            float yy = 540;
            Fill(content, 28, yy, PW - 56, 100, new Color(Gold.r, Gold.g, Gold.b, 0.10f));
            Fill(content, 28, yy, 4, 100, Gold);
            // Left to right: ultra-rare, rare, ultra-rare art.
            for (int i = 0; i < 3; i++)   // the ultra-rare, rare, ultra-rare boxes
            {
                var sp = GameArt.Box[i == 1 ? 2 : 3];
                if (sp != null) Pic(content, sp, 44 + i * 84, yy + 18, 78, 62, Color.white);
            }
            Label(content, "LEGENDARY EVENT", 30, Gold, 310, yy + 14, 500, 38, TextAlignmentOptions.TopLeft);
            Label(content, "2 ultra-rare + 1 rare box, a bigger map with richer valuables", 20, new Color(0.9f, 0.91f, 0.93f), 312, yy + 56, 640, 28, TextAlignmentOptions.TopLeft);
            Label(content, Pct(leg), 42, White, 990, yy + 16, 200, 52, TextAlignmentOptions.TopRight);
            Label(content, "OF LEVELS", 16, Dim, 990, yy + 66, 200, 22, TextAlignmentOptions.TopRight);
            Label(content, "Shows-up and guarantee numbers come from 20,000 simulated levels with the lobby's current settings.",
                17, Dim, 40, 660, PW - 80, 24, TextAlignmentOptions.TopLeft);
        }

        /// <summary>
        /// Whole percent from 10 upward or for 0, otherwise one optional decimal. Example: 12.34
        /// gives "12%", 3.26 gives "3.3%", and 4.0 gives "4%".
        /// </summary>
        private static string Pct(float v) => v >= 10f || v == 0 ? v.ToString("0") + "%" : v.ToString("0.#") + "%";

        /// <summary>
        /// The float array under key, padded with zeros to minLength so the callers' fixed indexes
        /// stay in range. An array already long enough is returned as is.
        /// </summary>
        private float[] Floats(string key, int minLength)
        {
            var raw = data != null && data.ContainsKey(key) && data[key] is float[] f ? f : new float[0];
            if (raw.Length >= minLength) return raw;
            var padded = new float[minLength];
            Array.Copy(raw, padded, raw.Length);
            return padded;
        }

        // The boxes of each level. Hidden ones show a lock instead of their rarity.
        private void BuildBoxLevels(bool queue)
        {
            // History or queue of levels. Each row shows the level number, three boxes, a coloured
            // tally and a badge for legendary, surprise or the next queued level, six rows a page.
            // r holds three rarities per level at idx * 3 + j, and k holds the level kind, with 1
            // legendary and 2 surprise.
            var lv = Ints("lv", 0); var r = Ints("r", 0); var k = Ints("k", 0);
            Title(queue ? "Queue" : "History", queue
                ? $"next {lv.Length} level{(lv.Length == 1 ? "" : "s")}"
                : $"last {lv.Length} level{(lv.Length == 1 ? "" : "s")}");

            if (lv.Length == 0)
            {
                Label(content, queue ? "Nothing planned yet." : "No boxes have spawned yet this run.",
                    24, Dim, 40, 130, 900, 34, TextAlignmentOptions.TopLeft);
                return;
            }
            int per = 3;
            pages = Mathf.Max(1, (lv.Length + 6 - 1) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < 6; i++)
            {
                int idx = page * 6 + i;
                if (idx >= lv.Length) break;
                float y = 116 + i * 88;
                int levelKind = At(k, idx);
                bool legendary = levelKind == 1, surprise = levelKind == 2;
                // a legendary level gets a gold row
                Fill(content, 28, y, PW - 56, 78, legendary ? new Color(Gold.r, Gold.g, Gold.b, 0.10f) : new Color(1, 1, 1, 0.063f));
                if (legendary) Fill(content, 28, y, 4, 78, Gold);

                Label(content, $"LEVEL {lv[idx]}", 30, White, 48, y + 20, 200, 40, TextAlignmentOptions.TopLeft);
                var counts = new int[4];
                for (int j = 0; j < per; j++)
                {
                    int rar = At(r, idx * per + j);
                    float x = 260 + j * 120;
                    // Every box of a surprise level is hidden, and so is any box whose rarity is
                    // negative.
                    if (surprise || rar < 0)
                    {
                        // Hidden: a dark square with the lock on it
                        Fill(content, x + 8, y + 10, 92, 58, new Color(1, 1, 1, 0.04f));
                        if (GameArt.Lock != null) Pic(content, GameArt.Lock, x + 40, y + 25, 28, 28, new Color(1, 1, 1, 0.7f));
                    }
                    else
                    {
                        // Hidden boxes aren't counted, so a surprise level's tally is empty.
                        counts[Mathf.Clamp(rar, 0, 3)]++;
                        if (GameArt.Box[Mathf.Clamp(rar, 0, 3)] != null)
                            Pic(content, GameArt.Box[Mathf.Clamp(rar, 0, 3)], x, y + 6, 108, 66, Color.white);
                    }
                }
                // The tally, each rarity in its own colour
                var tally = new List<string>();
                // Rarest first, and only rarities that appear. Example: one rare and two common
                // gives "1 rare   2 common".
                for (int rar = 3; rar >= 0; rar--)
                    if (counts[rar] > 0)
                        tally.Add($"<color=#{ColorUtility.ToHtmlStringRGB(RarityColor(rar))}>{counts[rar]} {RarityName(rar).ToLowerInvariant()}</color>");
                var what = Label(content, surprise ? "??? (a surprise)" : string.Join("   ", tally),
                    20, surprise ? Dim : White, 640, y + 26, 380, 28, TextAlignmentOptions.TopLeft);
                // Label turns rich text off, so it is turned back on here for the colour tags.
                what.richText = true;

                // In the queue, the first entry is always marked NEXT, unless it is legendary or a
                // surprise.
                if (legendary || surprise || (queue && idx == 0))
                {
                    // LEGENDARY, ??? for a surprise level, or NEXT for the first one queued
                    string badge = legendary ? "LEGENDARY" : surprise ? "???" : "NEXT";
                    var bc = legendary ? Gold : surprise ? Dim : Orange;
                    float bw = 150;
                    Fill(content, PW - 44 - bw, y + 24, bw, 30, new Color(bc.r, bc.g, bc.b, 0.24f));
                    Label(content, badge, 20, bc, PW - 44 - bw, y + 27, bw, 28, TextAlignmentOptions.Top);
                }
            }
        }

        // Loot on the level in play: the count left, what it's worth, what's in carts, the
        // most valuable one, and the haul against the quota.
        private void BuildValuables()
        {
            // Loot on the current level as four cards (count, total worth, carts, most valuable),
            // then a quota bar when the payload gives a goal. "level" must be 1, or only a notice
            // is shown.
            Title("Valuables", "this level");
            if (Int("level") != 1)
            {
                Label(content, "There's no level running right now.", 24, Dim, 40, 130, 900, 34, TextAlignmentOptions.TopLeft);
                return;
            }
            int count = Int("count"), carts = Int("carts");
            float value = Float("value"), cart = Float("cartValue"), best = Float("best"), goal = Float("goal"), haul = Float("haul");

            // Four 284 wide cards with gaps of 16, from x 28 to 1212, which is the panel width
            // less 28.
            void Card(int n, string label, string big, string small, Color col)
            {
                const float cw = 284f;
                float x = 28 + n * (cw + 16), y = 120f;
                Fill(content, x, y, cw, 190, new Color(1, 1, 1, 0.063f));
                Label(content, label, 18, Dim, x + 18, y + 16, cw - 36, 24, TextAlignmentOptions.TopLeft);
                Label(content, big, 52, col, x + 18, y + 50, cw - 36, 64, TextAlignmentOptions.TopLeft);
                Label(content, small, 19, new Color(0.8f, 0.82f, 0.84f), x + 18, y + 130, cw - 36, 50, TextAlignmentOptions.TopLeft, true);
            }
            Card(0, "LEFT IN THE LEVEL", count.ToString(), count == 1 ? "valuable" : "valuables", White);
            Card(1, "WORTH", Money(value), "all of them together", new Color(0.47f, 0.94f, 0.55f));
            Card(2, "IN CARTS", carts.ToString(), carts > 0 ? "worth " + Money(cart) : "none yet", White);
            Card(3, "MOST VALUABLE", Money(best), "the biggest one left", Gold);

            if (goal > 0)
            {
                // The haul so far against the level's quota
                const float bw = PW - 28 - 28;
                const float bx = 28f;
                // The quota section appears only for a positive goal, which also keeps haul / goal
                // from dividing by zero.
                float y = 350;   // clear of the cards above
                Label(content, "HAULED SO FAR", 18, Dim, 28, y, 400, 24, TextAlignmentOptions.TopLeft);
                Label(content, $"{Money(haul)} / {Money(goal)}", 30, White, 28, y + 26, 600, 40, TextAlignmentOptions.TopLeft);
                Fill(content, bx, y + 76, bw, 18, new Color(1, 1, 1, 0.16f));
                // Example: haul 750 and goal 1000 fills 75 percent. At or past the goal the fill
                // turns gold.
                float f = Mathf.Clamp01(haul / goal);
                if (f > 0) Fill(content, bx, y + 76, bw * f, 18, haul >= goal ? Gold : new Color(0.47f, 0.94f, 0.55f));
                bool done = haul >= goal;
                // Example: haul 1500 and goal 1000 reads "Quota reached (150%)".
                Label(content, done ? $"Quota reached ({Pct(haul * 100f / goal)})" : $"{Money(goal - haul)} to go", 20,
                    done ? Gold : new Color(0.8f, 0.82f, 0.84f), 28, y + 104, 600, 28, TextAlignmentOptions.TopLeft);
                // Checks whether collecting everything left would reach the goal. This line is
                // skipped once the goal is reached or when nothing is left.
                if (value > 0 && !done)
                    Label(content, value + haul >= goal ? "What's left is enough to reach the quota."
                        : "What's left isn't enough to reach the quota.", 20,
                        value + haul >= goal ? new Color(0.47f, 0.94f, 0.55f) : new Color(1f, 0.45f, 0.40f), 28, y + 140, 900, 28, TextAlignmentOptions.TopLeft);
            }
        }

        // What each hauler holds, and who drives it.
        private void BuildHaulers()
        {
            // One row per hauler, six a page: its number, who drives it, a bar scaled to the
            // largest value, and its value. The subtitle totals them all.
            var v = Floats("v", 0); var d = Strs("d");
            // topVal starts at 1, so the bars stay finite when every value is 0 or below 1.
            // Example: values 2000 and 500 give a full bar and a quarter bar.
            float total = 0f, topVal = 1f;
            foreach (var x in v) { total += x; if (x > topVal) topVal = x; }
            Title("Haulers", v.Length == 0 ? null : $"{v.Length} hauler{(v.Length == 1 ? "" : "s")}, {Money(total)} in all");
            if (v.Length == 0)
            {
                Label(content, "There are no haulers.", 24, Dim, 40, 130, 900, 34, TextAlignmentOptions.TopLeft);
                return;
            }
            pages = Mathf.Max(1, (v.Length + 6 - 1) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < 6; i++)
            {
                int idx = page * 6 + i;
                if (idx >= v.Length) break;
                float y = 116 + i * 88;
                Fill(content, 28, y, PW - 56, 78, new Color(1, 1, 1, 0.063f));
                Label(content, $"HAULER {idx + 1}", 30, White, 48, y + 8, 260, 38, TextAlignmentOptions.TopLeft);
                string who = At(d, idx);
                Label(content, string.IsNullOrEmpty(who) ? "nobody driving" : "driven by " + who, 19,
                    string.IsNullOrEmpty(who) ? Dim : new Color(0.8f, 0.82f, 0.84f), 50, y + 46, 300, 26, TextAlignmentOptions.TopLeft);
                Fill(content, 360, y + 32, 560, 14, new Color(1, 1, 1, 0.16f));
                if (v[idx] > 0) Fill(content, 360, y + 32, 560 * Mathf.Clamp01(v[idx] / topVal), 14, new Color(0.47f, 0.94f, 0.55f));
                Label(content, Money(v[idx]), 36, new Color(0.47f, 0.94f, 0.55f), 940, y + 16, 250, 46, TextAlignmentOptions.TopRight);
            }
        }

        /// <summary>
        /// Reads a number stored as float or int. Anything else, or a missing key, gives 0.
        /// </summary>
        private float Float(string key)
        {
            if (data == null || !data.ContainsKey(key)) return 0f;
            return data[key] is float f ? f : data[key] is int i ? i : 0f;
        }

        /// <summary>
        /// Rounded to whole units and grouped with invariant commas. Example: 12345.6 gives
        /// "$12,346".
        /// </summary>
        private static string Money(float v)
        {
            return "$" + Mathf.RoundToInt(v).ToString("N0", CultureInfo.InvariantCulture);
        }

        // The list of commands with what each does, two to a row, and a note below.
        private void BuildCommands()
        {
            // Up to twelve commands, two to a row over six rows, each with its description, and an
            // optional note below. Names past the twelfth aren't shown, since this page sets no
            // page count.
            Title("Commands", null);
            var names = Strs("n"); var desc = Strs("d");
            for (int i = 0; i < names.Length && i < 12; i++)
            {
                // Even entries go to the left column and odd ones to the right, with rows 86
                // apart.
                float x = 40 + (i % 2) * 590, y = 116 + (i / 2) * 86;
                Fill(content, x, y, 570, 76, new Color(1, 1, 1, 0.055f));
                Label(content, "/" + names[i], 30, Orange, x + 18, y + 6, 540, 38, TextAlignmentOptions.TopLeft);
                Label(content, At(desc, i), 20, new Color(0.8f, 0.82f, 0.84f), x + 18, y + 44, 540, 28, TextAlignmentOptions.TopLeft);
            }
            var note = Str("note");
            if (!string.IsNullOrEmpty(note)) Label(content, note, 20, Dim, 40, 640, 1160, 30, TextAlignmentOptions.TopLeft);
        }

        // Plain pages: each line measured wrapped, and the lines spread over as many pages
        // as they need.
        private void BuildText()
        {
            // The plain text page. Long lines are split into sentences, each entry is measured
            // wrapped at the content width, and the entries are cut into pages that fit 524 of
            // height below the title. Only the current page's entries are drawn.
            Title(string.IsNullOrEmpty(cmd) ? "Command" : cmd, null);
            var entries = new List<string>();
            foreach (var l in lines) entries.AddRange(SplitEntries(l));

            // An off-screen wrapped label used only to measure. It is destroyed once every entry
            // has been measured.
            var measure = Label(content, "", 24, White, -5000, 0, 1160, 30, TextAlignmentOptions.TopLeft, true);
            var breaks = new List<int> { 0 };
            float y = 0, room = 524;
            var heights = new List<float>();
            for (int i = 0; i < entries.Count; i++)
            {
                // Wrapped height at 1160 wide, plus 12 of spacing.
                float h = measure.GetPreferredValues(entries[i], 1160, 0).y + 12;
                heights.Add(h);
                // Starts a new page when the next entry would overflow and the page already has
                // something on it. An entry taller than the room gets a page to itself. Example:
                // heights 200, 200 and 200 give page starts [0, 2].
                if (y + h > room && y > 0) { breaks.Add(i); y = 0; }
                y += h;
            }
            UnityEngine.Object.Destroy(measure.gameObject);
            // breaks holds the first entry of each page, so its count is the page count. No
            // entries still leaves one empty page.
            pages = breaks.Count;
            page = Mathf.Clamp(page, 0, pages - 1);
            // The page runs from its own start to the next page's start, or to the end.
            int from = breaks[page], to = page + 1 < breaks.Count ? breaks[page + 1] : entries.Count;
            float yy = 116;
            for (int i = from; i < to; i++)
            {
                Label(content, entries[i], 24, new Color(0.9f, 0.91f, 0.93f), 40, yy, 1160, heights[i], TextAlignmentOptions.TopLeft, true);
                yy += heights[i];
            }
        }

        // A long entry is split at the ends of its sentences.
        private static IEnumerable<string> SplitEntries(string line)
        {
            // Lines up to 140 characters are kept whole. Longer ones are cut after ". " once more
            // than 20 characters have passed since the last cut, and the rest is returned last.
            if (line.Length <= 140) { yield return line; yield break; }
            int start = 0;
            for (int i = 0; i < line.Length - 1; i++)
                if (line[i] == '.' && line[i + 1] == ' ' && i - start > 20)
                    // A decimal number isn't the end of a sentence
                    if (i <= 0 || !char.IsDigit(line[i - 1])
                        || i + 2 >= line.Length || !char.IsDigit(line[i + 2]))
                    { yield return line.Substring(start, i - start + 1).Trim(); start = i + 2; }
            if (start < line.Length) yield return line.Substring(start).Trim();
        }

        /// <summary>
        /// One badge or ability tile. State 0 is locked (dim art, grey name, lock), state 1 is
        /// earned, and state 2 is earned with the star. The tooltip gets the rarity colour only
        /// when the tile isn't locked.
        /// </summary>
        private void Tile(float x, float y, float w, float h, string name, int rarity, int state, string tip)
        {
            Fill(content, x, y, w, h, new Color(1, 1, 1, state > 0 ? 0.070f : 0.030f));
            var sp = GameArt.Box[Mathf.Clamp(rarity, 0, 3)];
            // The art leaves 17 on each side and 50 at the bottom for the name.
            if (sp != null) Pic(content, sp, x + 17, y + 8, w - 34, h - 50, state > 0 ? Color.white : LockedTint);
            if (state == 0 && GameArt.Lock != null)
                Pic(content, GameArt.Lock, x + w - 30, y + 6, 24, 24, new Color(1, 1, 1, 0.85f));
            if (state == 2 && GameArt.Star != null)   // the equipped mark
                Pic(content, GameArt.Star, x + w - 31, y + 5, 26, 26, Color.white);
            Label(content, (name ?? "").ToUpperInvariant(), 14, state > 0 ? RarityColor(rarity) : Grey,
                x + 3, y + h - 40, w - 6, 36, TextAlignmentOptions.Bottom, true);
            if (!string.IsNullOrEmpty(tip)) tips.Add((new Rect(x, y, w, h), tip, state > 0 ? rarity : -1));
        }

        /// <summary>
        /// A dim tile with EMPTY for an unused equip slot, without a tooltip.
        /// </summary>
        private void EmptyTile(float x, float y, float w, float h)
        {
            Fill(content, x, y, w, h, new Color(1, 1, 1, 0.025f));
            Label(content, "EMPTY", 14, new Color(0.35f, 0.36f, 0.37f), x, y + h / 2f - 10, w, 22, TextAlignmentOptions.Top);
        }


        // ---- Frame + build ----

        private void EnsureFrame()
        {
            // Creates the panel once and keeps it for reuse. Children are added in draw order:
            // content, then the hover box over it, then the pointer.
            if (frame != null) return;
            var go = new GameObject("BoxInfo Command Panel", typeof(RectTransform));
            // Parented to the shared canvas and centred on it at PW by PH.
            go.transform.SetParent(Ui.Canvas, false);
            frame = (RectTransform)go.transform;
            frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.sizeDelta = new Vector2(PW, PH);
            frame.anchoredPosition = Vector2.zero;

            // Dims the level, so it reads as a game menu and not as chat
            var dim = go.AddComponent<Image>();
            dim.sprite = GameArt.White;
            dim.color = new Color(0, 0, 0, 0.62f);
            dim.raycastTarget = false;
            // Every builder draws into content, and Build clears only content, so the hover box
            // and the pointer survive rebuilds.
            content = Box(frame, "Content", 0, 0, PW, PH);

            // The vanilla box cursor; Build gives it the menu gradient once that's loaded
            var h = Box(frame, "Hover", 0, 0, 10, 10);
            h.pivot = new Vector2(0.5f, 0.5f);
            hoverBox = h.gameObject.AddComponent<Image>();
            hoverBox.raycastTarget = false;
            hoverBox.color = BoxOff;

            // The panel draws its own pointer. Tick positions it and hides it while chat is open.
            cursor = Box(frame, "Pointer", 0, 0, 30, 30);
            var im = cursor.gameObject.AddComponent<Image>();
            im.sprite = GameArt.Cursor;
            im.raycastTarget = false;
        }

        /// <summary>
        /// Redraws the page from the current state. It ensures the art and the frame, clears the
        /// old children and the per-page lists, runs the builder for kind (falling back to plain
        /// text if it throws), drops headshots the new page doesn't use, adds the chrome, and puts
        /// the pointer on top.
        /// </summary>
        private void Build()
        {
            GameArt.Ensure();
            EnsureFrame();
            frame.gameObject.SetActive(true);

            // Destroy takes effect at the end of the frame, but clearing the lists stops the old
            // rectangles from counting right away.
            foreach (Transform ch in content) UnityEngine.Object.Destroy(ch.gameObject);
            tips.Clear(); clicks.Clear(); slots.Clear(); loaders.Clear();
            // Pages default to one. Builders that page set their own count before Chrome reads it.
            pages = 1;

            try
            {
                switch (kind)
                {
                    case "tokens": BuildTokens(); break;
                    case "profile": BuildProfile(); break;
                    case "badges": BuildBadges(); break;
                    case "abilities": BuildAbilities(); break;
                    case "commands": BuildCommands(); break;
                    case "leaderboard": BuildLeaderboard(); break;
                    case "odds": BuildOdds(); break;
                    case "queue": BuildBoxLevels(true); break;
                    case "history": BuildBoxLevels(false); break;
                    case "valuables": BuildValuables(); break;
                    case "haulers": BuildHaulers(); break;
                    default: BuildText(); break;
                }
            }
            catch (Exception e)
            {
                // A panel that fails to build must never blank the page; fall back to plain text.
                Plugin.Log.LogWarning($"Panel '{kind ?? cmd}' failed: {e}");
                // Whatever the failed builder had drawn or registered is cleared before the text
                // page is drawn.
                foreach (Transform ch in content) UnityEngine.Object.Destroy(ch.gameObject);
                tips.Clear(); clicks.Clear(); slots.Clear(); loaders.Clear();
                pages = 1; page = 0;
                BuildText();
            }

            // Shots of anyone the new page doesn't use go now
            var keep = new HashSet<string>();
            foreach (var a in slots) { keep.Add(ShotKey(a)); }
            StopAvatars(keep);
            // Chrome runs after the builder, since it needs the builder's page count.
            Chrome();

            // The game's menu gradient for the hover box once it's loaded, plain white until then
            if (hoverBox != null)
                hoverBox.sprite = GameArt.MenuGradient != null ? GameArt.MenuGradient : GameArt.White;
            // The pointer stays on top of everything
            cursor.SetAsLastSibling();
        }

        // Close, page arrows and the page number belong to both kinds of page
        private void Chrome()
        {
            // Draws the close button and header rule, the match label, the page counter and the
            // arrows. With several matches, the counter runs over every match's pages.
            const float sz = 34f;
            float cx = PW - sz - 30, cy = 28f;
            if (GameArt.Close != null) Pic(content, GameArt.Close, cx, cy, sz, sz, White);
            else Label(content, "X", 34, White, cx, cy - 4, sz, 40, TextAlignmentOptions.Center);
            // The click area is 12 larger than the icon on each side.
            clicks.Add((new Rect(cx - 12, cy - 12, sz + 24, sz + 24), Close, Snd.Action));
            Fill(content, 0, 92, PW, 2, new Color(Orange.r, Orange.g, Orange.b, 0.47f));

            // Page through a lookup that found several players
            PersonLabel();
            // Clamped again here, because builders without paging leave pages at 1.
            page = Mathf.Clamp(page, 0, pages - 1);
            int shown = page, total = pages;
            // Example: three matches with 2, 1 and 3 pages, viewing match 1 page 0, gives shown 2
            // and total 6, so "3 / 6". The current match uses the built count and the others use
            // PagesOf.
            if (people != null && people.Length > 1)
            {
                shown = 0; total = 0;
                for (int i = 0; i < people.Length; i++)
                {
                    int p = i == person ? pages : PagesOf(people[i] as Hashtable);
                    if (i < person) shown += p;
                    total += p;
                }
                shown += page;
            }
            // A single page in total gets no counter and no arrows.
            if (total <= 1) return;
            float ay = 674, cxp = 620;
            string count = $"{shown + 1} / {total}";
            var num = Label(content, count, 24, new Color(0.92f, 0.92f, 0.92f), cxp - 60, ay - 4, 120, 30, TextAlignmentOptions.Top);
            // The arrows sit 11 past the count's half-width, at least 20 from the middle, so a
            // wider count pushes them apart.
            float half = Mathf.Max(40, num.GetPreferredValues(count).x) / 2f + 11;   // clear of the count, grown with it

            // Disabled at the very first and very last page of all matches, and Flip crosses
            // between matches.
            Arrow(cxp - half - 22, ay + 11, false, shown > 0, () => Flip(-1));
            Arrow(cxp + half + 22, ay + 11, true, shown < total - 1, () => Flip(1));
        }

        // ---- Primitives ----

        private static RectTransform Box(Transform parent, string name, float x, float y, float w, float h)
        {
            // Every element is anchored and pivoted at its top left, with y negated. (x, y) are
            // therefore panel coordinates with y down, the same space the tooltip and click
            // rectangles use.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// A solid rectangle made from the white sprite tinted c. It ignores raycasts, like every
        /// element here, so Tick's own rectangles handle all input.
        /// </summary>
        private static Image Fill(Transform parent, float x, float y, float w, float h, Color c)
        {
            var img = Box(parent, "Fill", x, y, w, h).gameObject.AddComponent<Image>();
            img.sprite = GameArt.White;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A sprite image. It keeps the sprite's aspect ratio unless keepShape is false, as token
        /// piles use.
        /// </summary>
        private static Image Pic(Transform parent, Sprite s, float x, float y, float w, float h, Color c,
            bool keepShape = true)
        {
            var img = Box(parent, s != null ? s.name : "Pic", x, y, w, h).gameObject.AddComponent<Image>();
            img.sprite = s;
            img.color = c;
            img.raycastTarget = false;
            img.preserveAspect = keepShape;
            return img;
        }

        /// <summary>
        /// A TextMeshPro label in the shared font when one is loaded. Rich text is off unless the
        /// caller turns it on. Wrapped labels end in an ellipsis, and unwrapped ones overflow their
        /// box.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent, string text, float size, Color c,
            float x, float y, float w, float h, TextAlignmentOptions align, bool wrap = false)
        {
            var t = Box(parent, "Text", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            var font = Ui.Font;
            if (font != null) t.font = font;
            t.raycastTarget = false;
            t.richText = false;
            t.enableWordWrapping = wrap;
            t.overflowMode = wrap ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            t.fontSize = size;
            t.color = c;
            t.alignment = align;
            t.text = text ?? "";
            return t;
        }

        private static Color RarityColor(int r)
        {
            // Out-of-range rarities are clamped to common or ultra-rare.
            r = Mathf.Clamp(r, 0, 3);
            return Notifications.RarityColor(r);   // the whole game's rarity colours
        }

        /// <summary>
        /// Any value other than 0, 1 or 2 gives "Ultra-rare", including negatives.
        /// </summary>
        private static string RarityName(int r) =>
            r == 0 ? "Common" : r == 1 ? "Uncommon" : r == 2 ? "Rare" : "Ultra-rare";

        /// <summary>
        /// Missing keys, wrong types and null data give "" and 0 (or def), and an empty array for
        /// Strs. The builders can read any payload without checking it first.
        /// </summary>
        private string Str(string key) => data != null && data.ContainsKey(key) ? data[key] as string ?? "" : "";
        private int Int(string key, int def = 0) => data != null && data.ContainsKey(key) && data[key] is int v ? v : def;
        private string[] Strs(string key) => data != null && data.ContainsKey(key) && data[key] is string[] s ? s : new string[0];

        /// <summary>
        /// The int array under key, padded with zeros to minLength. Example: counts [3, 1] with
        /// minLength 4 gives [3, 1, 0, 0]. An array already long enough is returned as is.
        /// </summary>
        private int[] Ints(string key, int minLength)
        {
            var raw = data != null && data.ContainsKey(key) && data[key] is int[] a ? a : new int[0];
            if (raw.Length >= minLength) return raw;
            var padded = new int[minLength];
            Array.Copy(raw, padded, raw.Length);
            return padded;
        }

        /// <summary>
        /// Safe indexing: out of range or null gives the default. The string version also turns a
        /// null element into "".
        /// </summary>
        private static T At<T>(T[] a, int i) => a != null && i >= 0 && i < a.Length ? a[i] : default;
        private static string At(string[] a, int i) => a != null && i >= 0 && i < a.Length ? a[i] ?? "" : "";
    }
}
