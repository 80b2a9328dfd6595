/*
 * Builds a fixed scene around the plug-in, then drives it from a text script and prints what it
 * shows. The constructor's order matters: screen size first, then the game's managers, the main
 * camera, your avatar (made PlayerAvatar.instance), the floor and wall, the placeholder art and
 * the menu avatar prefab, and the plug-in last, so its Awake finds all of them. Do turns each line
 * either into changes of shared state (the Boxes and Players lists, BoxInfoLink's tables, Input,
 * the Photon room) or into whole 1/60 s frames. Screen reads the live UI back as sorted text
 * lines, and Json and Show convert between script JSON and Photon values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BoxInfo;
using ExitGames.Client.Photon;
using LobbyCommands;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace Example
{
    // The host's part, and no more: a 1920x1080 screen, the game (its managers, a room with a
    // floor and the box wall, your camera and avatar, its UI font, its art, its menu avatar), the
    // mod loader starting the plug-in, then one action a line from a script (README.md lists them),
    // with what the plug-in logs printed as it goes.
    public class World
    {
        /// <summary>
        /// One frame's length. Wait turns seconds into a whole number of these, so 0.5 s is 30
        /// frames and Time.unscaledTime moves in steps of 1/60.
        /// </summary>
        private const float Step = 1f / 60f;
        /// <summary>
        /// Every number in a script is parsed and printed with this culture, so 0.5 reads as a half
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public Plugin Plugin { get; }
        public Camera Camera { get; }
        public PlayerAvatar Me { get; }
        /// <summary>
        /// Script actions name a box by its 1-based place in this list (progress 3, look 3). Each
        /// GameObject here is also a key of BoxInfoLink.Boxes, which holds that box's data.
        /// </summary>
        public readonly List<GameObject> Boxes = new List<GameObject>();
        public readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();

        public World()
        {
            // Set before anything reads the screen size: Mouse flips y against the height, and
            // Screen clips what it prints to 1920x1080.
            UnityEngine.Screen.SetResolution(1920, 1080, true);
            // Game runs before Art because Art reads CosmeticTokenUI.instance, and the only
            // CosmeticTokenUI is added in Game.
            Game();
            // The MainCamera tag lets Camera.main find this camera. Kept moves it into the kept
            // scene, so a scene action does not destroy it.
            Camera = Kept(new GameObject("Main Camera") { tag = "MainCamera" }).AddComponent<Camera>();
            Camera.transform.position = new Vector3(0f, 1.6f, 0f);
            Me = Avatar("Player (you)", "me", "You", true);
            Me.transform.position = Vector3.zero;
            // A capsule 1.8 high centred at 0.9 spans y 0 to 1.8, feet on the floor's top face, so
            // ray tests can hit your body.
            var body = Me.gameObject.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.3f;
            PlayerAvatar.instance = Me;
            Solid("Floor", new Vector3(0f, -0.1f, 0f), new Vector3(30f, 0.2f, 30f));
            // The wall spans z 6.0 to 6.2. Boxes, 0.4 deep at z 5.8, span 5.6 to 6.0, so each one
            // sits flush against the wall's face.
            Solid("Wall", new Vector3(0f, 1.5f, 6.1f), new Vector3(16f, 3f, 0.2f));
            Art();
            MenuAvatar();

            // As BepInEx does: one kept object carries the plug-in, whose Awake runs at once.
            Plugin = Kept(new GameObject("BepInEx_Manager")).AddComponent<Plugin>();
        }

        /// <summary>
        /// Reads lines until ReadLine returns null. An exception from one line is printed with that
        /// line and the script goes on, so later lines see whatever the failed one had already
        /// changed.
        /// </summary>
        public void Run(TextReader script)
        {
            for (string line; (line = script.ReadLine()) != null;)
            {
                try { Do(line); }
                catch (Exception e) { Console.WriteLine("error in '" + line.Trim() + "': " + e.Message); }
            }
        }

        /// <summary>
        /// Blank lines and lines starting with # do nothing. The verb is the text before the first
        /// space, and w is the rest split by Words; profile, looks and send instead read the raw
        /// JSON after their first word. A missing word throws ArgumentOutOfRangeException and an
        /// unknown verb throws ArgumentException, and Run reports both.
        /// </summary>
        public void Do(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            int cut = line.IndexOf(' ');
            string verb = cut < 0 ? line : line.Substring(0, cut), rest = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            List<string> w = Words(rest);
            switch (verb)
            {
                case "box": AddBox(w); break;
                // Sets box N's Progress and How. With no third word, How goes back to null rather
                // than keeping its old value.
                case "progress": Box(w[0]).Progress = w[1]; Box(w[0]).How = w.Count > 2 ? w[2] : null; break;
                case "player": AddPlayer(w); break;
                // The JSON has to be an object, which Json returns as a Hashtable; an array or a
                // plain value fails the cast. Example: profile 42 {"a": 1} stores a table mapping
                // a to 1 under 42.
                case "profile": BoxInfoLink.Profiles[w[0]] = (Hashtable)Json(rest.Substring(w[0].Length)); break;
                case "looks": BoxInfoLink.Looks[w[0]] = (Hashtable)Json(rest.Substring(w[0].Length)); break;
                case "look": Look(w[0]); break;
                // Case is ignored, so escape names KeyCode.Escape. One frame runs, so the press is
                // seen during that frame, and Input clears it when the frame ends.
                case "key": Input.PressKey(Enum.Parse<KeyCode>(w[0], true)); Frame(); break;
                case "mouse": Mouse(w); Frame(); break;
                case "click": Mouse(w); Input.PressMouse(0); Frame(); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0f, Number(w[0])); Frame(); break;
                // The script writes backspace and newline as \b and \n. They become the real
                // characters, which inputString holds for one frame. Example: type ab\b gives a,
                // b, then a backspace.
                case "type": Input.inputString = rest.Replace("\\b", "\b").Replace("\\n", "\n"); Frame(); break;
                case "wait": Wait(Number(w[0])); break;
                case "send": Send(int.Parse(w[0], Inv), Json(rest.Substring(w[0].Length))); break;
                case "offline": PhotonNetwork.Offline(); break;
                case "host": PhotonNetwork.Host("R1"); break;
                case "guest": PhotonNetwork.Guest("R1"); break;
                case "sent": Sent(); break;
                case "truck": Me.RoomVolumeCheck.inTruck = w[0] == "on"; break;
                case "chat": ChatManager.instance.chatActive = w[0] == "on"; break;
                case "scene": NewScene(); break;
                case "set": Set(rest); break;
                case "screen": Console.Write(Screen()); break;
                default: throw new ArgumentException("no such action");
            }
        }

        public void Frame() => Engine.Frame(Step);

        public void Wait(float seconds)
        {
            // Rounds to the nearest whole frame: 0.5 s is 30 frames, 0.01 s (0.6 of a frame) is
            // one, and 0.008 s (0.48 of a frame) is none at all.
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame();
        }

        // ---- The game ----

        private static T Kept<T>(T o) where T : Object
        {
            // DontDestroyOnLoad moves the object's root into the kept scene, which a scene change
            // leaves alone. Anything left in the active scene is destroyed by the scene action.
            Object.DontDestroyOnLoad(o);
            return o;
        }

        private static void Game()
        {
            var game = Kept(new GameObject("Game"));
            game.AddComponent<MenuManager>();
            game.AddComponent<MenuCursor>();
            game.AddComponent<PlayerController>();
            game.AddComponent<GameDirector>();
            game.AddComponent<ChatManager>();
            game.AddComponent<AssetManager>().colorYellow = new Color(1f, 0.82f, 0.2f);
            game.AddComponent<AudioManager>().SoundMasterGroup = new UnityEngine.Audio.AudioMixerGroup { name = "Sound Master" };
            var meta = game.AddComponent<MetaManager>();
            // Each id also serves as the asset id, and its assetName has underscores turned to
            // spaces, so hat_cowboy becomes hat cowboy.
            foreach (string id in new[] { "hat_cowboy", "glasses_round", "hair_spiky", "scarf_red" })
                meta.cosmeticAssets.Add(new CosmeticAsset { name = id, assetId = id, assetName = id.Replace('_', ' ') });
            game.AddComponent<CosmeticTokenUI>();
        }

        private static void Solid(string name, Vector3 at, Vector3 size)
        {
            var go = Kept(new GameObject(name));
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        private PlayerAvatar Avatar(string name, string steamId, string playerName, bool mine)
        {
            var go = Kept(new GameObject(name));
            var pa = go.AddComponent<PlayerAvatar>();
            pa.steamID = steamId;
            pa.playerName = playerName;
            pa.photonView = go.AddComponent<PhotonView>();
            pa.photonView.IsMine = mine;
            pa.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
            pa.playerCosmetics = go.AddComponent<PlayerCosmetics>();
            return pa;
        }

        // Blank placeholders under the names of the game's own art, the token prefab, the
        // loading graphics and the game's UI font on one of its menus.
        private static void Art()
        {
            foreach (string name in new[] { "result screen_box common", "result screen_box uncommon", "result screen_box rare",
                "result screen_box ultrarare", "Locked_Icon", "Icon Arrow", "Icon X", "Icon Steam Profile", "Counter_Player_Icon" })
                Placeholder(name);

            // An asset rather than a scene object: its components never wake or run, and Screen
            // skips it. It is only handed to CosmeticTokenUI as tokenPrefab.
            var token = new GameObject("Cosmetic Token");
            Engine.MakeAsset(token);
            token.AddComponent<CosmeticTokenUIElement>().rarityColors = new[]
                { new Color(0.5f, 1f, 0.4f), new Color(0.4f, 0.7f, 1f), new Color(0.9f, 0.4f, 0.9f), new Color(1f, 0.8f, 0.2f) };
            Image face = Part(token.transform, "Token Image", Placeholder("Cosmetic Token UI"), 240f);
            face.rectTransform.sizeDelta = new Vector2(200f, 240f);
            CosmeticTokenUI.instance.tokenPrefab = token;

            var loading = Kept(new GameObject("Loading Graphics"));
            // Made inactive before its component is added, so MenuLoadingGraphics gets no Awake
            // until something activates the object.
            loading.SetActive(false);
            var mlg = loading.AddComponent<MenuLoadingGraphics>();
            mlg.loadingCircle = Part(loading.transform, "Circle", Placeholder("Icon Loading Circle"), 100f).transform;
            mlg.loadingHourglass = Part(loading.transform, "Hourglass", Placeholder("Icon Loading Hourglass"), 55f).transform;
            // The value rises from 0 to 1 over the first half and then holds at 1. With straight
            // lines between keys, 0.25 gives 0.5.
            mlg.hourglassCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 1f));

            // The font sits on a label in an inactive menu. Both objects exist and can be found by
            // type, but Shows needs activeInHierarchy, so the Play label never appears in Screen's
            // print.
            var font = new TMP_FontAsset { name = "Game UI Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
            var menu = Kept(new GameObject("Game Menu"));
            menu.SetActive(false);
            var label = new GameObject("Play", typeof(RectTransform));
            label.transform.SetParent(menu.transform, false);
            TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.text = "Play";
        }

        private static Sprite Placeholder(string name)
        {
            var tex = new Texture2D(64, 64) { name = name };
            var px = new Color32[64 * 64];
            Array.Fill(px, new Color32(255, 255, 255, 255));
            tex.SetPixels32(px);
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            return s;
        }

        private static Image Part(Transform parent, string name, Sprite sprite, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(size, size);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            return img;
        }

        // The game's menu avatar, a prefab: a body and a head, its cosmetics, eyes and visuals,
        // and the camera rig that faces it.
        private static void MenuAvatar()
        {
            var root = new GameObject("Menu Avatar");
            Engine.MakeAsset(root);
            var menu = root.AddComponent<PlayerAvatarMenu>();
            root.AddComponent<Rigidbody>();
            GameObject visuals = Child(root.transform, "Visuals", Vector3.zero);
            var pav = visuals.AddComponent<PlayerAvatarVisuals>();
            visuals.AddComponent<PlayerCosmetics>().colorsEquipped = new int[4];
            visuals.AddComponent<PlayerEyes>();
            Child(visuals.transform, "Body", new Vector3(0f, 0.5f, 0f)).AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.5f, 1f, 0.4f));
            GameObject head = Child(visuals.transform, "Head", new Vector3(0f, 1.2f, 0f));
            head.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f));
            pav.headLookAtTransform = head.transform;
            GameObject rig = Child(root.transform, "Camera Rig", new Vector3(0f, 1.2f, 1.5f));
            // Turned 180 degrees about y, the rig's forward is -z, so from z 1.5 it looks back at
            // the avatar at the origin.
            rig.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            GameObject lens = Child(rig.transform, "Menu Camera", Vector3.zero);
            lens.AddComponent<Camera>().fieldOfView = 40f;
            lens.AddComponent<CameraZoom>();
            menu.cameraAndStuff = rig.transform;
        }

        private static GameObject Child(Transform parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        // ---- Actions ----

        // box KIND ID "TITLE" "BODY" RARITY STATE ["PERCENT"]; an ID of "-" is none.
        private void AddBox(List<string> w)
        {
            // n counts from 1 and slot from 0. Boxes go seven to a row, 0.8 apart starting at x
            // -2.4, with rows 0.7 apart starting at y 1.2. Example: box 9 is slot 8, so row 1,
            // column 1, at x -1.6, y 1.9.
            int n = Boxes.Count + 1, slot = n - 1;
            var go = new GameObject("Wall Box " + n);
            go.transform.position = new Vector3(-2.4f + slot % 7 * 0.8f, 1.2f + slot / 7 * 0.7f, 5.8f);
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.4f);
            go.AddComponent<PhysGrabObject>();
            var pv = go.AddComponent<PhotonView>();
            pv.ViewID = 1000 + n;
            var box = new BoxInfoLink.Box
            {
                Kind = w[0], Id = w[1] == "-" ? null : w[1], Title = w[2], Body = w[3],
                Rarity = int.Parse(w[4], Inv), State = int.Parse(w[5], Inv), Percent = w.Count > 6 ? w[6] : null,
            };
            // Instantiation data is set only while in a room, so a box added offline carries none.
            // The wall tag goes fourth, after three nulls, followed by kind, title, body, rarity
            // and id.
            if (PhotonNetwork.InRoom)
                pv.InstantiationData = new object[] { null, null, null, BoxInfoLink.WallTag, box.Kind, box.Title, box.Body, box.Rarity, box.Id };
            BoxInfoLink.Boxes[go] = box;
            Boxes.Add(go);
        }

        /// <summary>
        /// N is 1-based, so 1 is the first box; 0 or a number past the count throws.
        /// </summary>
        private BoxInfoLink.Box Box(string n) => BoxInfoLink.Boxes[Boxes[int.Parse(n, Inv) - 1]];

        // player ID "NAME" [COLORS]: someone in the lobby, standing behind you.
        private void AddPlayer(List<string> w)
        {
            PlayerAvatar p = Avatar("Player " + w[1], w[0], w[1], false);
            // Players stand one metre apart along x starting at -6, at z -4. That is behind the
            // camera's start at the origin, which faces +z.
            p.transform.position = new Vector3(-6f + Players.Count, 0f, -4f);
            // Colours are comma-separated ints, e.g. 3,0,12 gives {3, 0, 12}. With no colours the
            // array is empty.
            p.playerCosmetics.colorsEquipped = w.Count > 2 ? w[2].Split(',').Select(c => int.Parse(c, Inv)).ToArray() : new int[0];
            Players.Add(p);
        }

        private void Look(string at)
        {
            // none puts the camera back at eye height, pitched 90 degrees down, so it sees only
            // the floor.
            if (at == "none")
            {
                Camera.transform.position = new Vector3(0f, 1.6f, 0f);
                Camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                return;
            }
            // Otherwise the camera stands 2 m in front of box N (toward -z) and looks along +z, so
            // the box is straight ahead. Box 1 at z 5.8 puts the camera at z 3.8.
            Vector3 box = Boxes[int.Parse(at, Inv) - 1].transform.position;
            Camera.transform.position = box - Vector3.forward * 2f;
            Camera.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        }

        /// <summary>
        /// Script y counts from the top and Input's from the bottom, so y 100 becomes 980 on the
        /// 1080-high screen.
        /// </summary>
        private static void Mouse(List<string> w) =>
            Input.mousePosition = new Vector3(Number(w[0]), UnityEngine.Screen.height - Number(w[1]), 0f);

        // Through the companion mod's queue offline or as host, as the master's event as a guest.
        private static void Send(int code, object payload)
        {
            // Offline or as master, the payload goes through BoxInfoLink.Send. A guest instead has
            // it delivered as an event whose sender is actor 1.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) BoxInfoLink.Send(code, payload);
            else PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = (byte)code, Sender = 1, CustomData = payload });
        }

        private static void Sent()
        {
            // Prints each event sent since the last call, then empties the list, so each sent
            // action shows only what is new.
            foreach (var (code, receivers, content) in PhotonNetwork.Sent) Console.WriteLine("sent " + code + " " + receivers + " " + Show(content));
            PhotonNetwork.Sent.Clear();
        }

        private void NewScene()
        {
            // Boxes were never kept, so LoadScene destroys them. Dropping them from
            // BoxInfoLink.Boxes and from the list stops later numbers naming dead objects, and the
            // next box added is box 1 again.
            Engine.LoadScene("Level");
            foreach (GameObject go in Boxes) BoxInfoLink.Boxes.Remove(go);
            Boxes.Clear();
        }

        // set SECTION/KEY VALUE: the key may hold spaces, the value is the last word.
        private void Set(string rest)
        {
            // The section ends at the first slash and the value starts after the last space.
            // Example: Sec/Some Key 5 gives section Sec, key Some Key and value 5, which
            // SetSerializedValue converts to the entry's type. A key that was never bound throws
            // KeyNotFoundException.
            int slash = rest.IndexOf('/'), space = rest.LastIndexOf(' ');
            Plugin.Config[rest.Substring(0, slash), rest.Substring(slash + 1, space - slash - 1)].SetSerializedValue(rest.Substring(space + 1));
        }

        // ---- The screen print ----

        public string Screen()
        {
            var shown = new List<(float y, float x, string line)>();
            // Text lines print their font size in screen pixels, so a size of 36 on a canvas
            // scaled by 2 prints as 72.
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (Shows(t) && t.shownText.Trim().Length > 0 && Place(t.rectTransform, out Rect r, out float scale))
                    shown.Add((r.y, r.x, $"text \"{t.shownText}\" {r.x:0},{r.y:0} {t.fontSize * scale:0} #{ColorUtility.ToHtmlStringRGB(t.color)}"));
            foreach (RawImage img in Resources.FindObjectsOfTypeAll<RawImage>())
                if (Shows(img) && img.texture != null && Place(img.rectTransform, out Rect r, out _))
                    shown.Add((r.y, r.x, $"image {img.texture.name} {r.x:0},{r.y:0} {r.width:0} {r.height:0}"));
            // GUI.Drawn holds only what the last frame's OnGUI drew, so icons show as of the last
            // frame run.
            foreach (var (r, tex) in GUI.Drawn)
                if (r.xMax >= 0f && r.x <= UnityEngine.Screen.width && r.yMax >= 0f && r.y <= UnityEngine.Screen.height)
                    shown.Add((r.y, r.x, $"icon {Name(tex)} {r.x:0},{r.y:0} {r.width:0} {r.height:0}"));
            var print = new StringBuilder();
            print.AppendLine(string.Format(Inv, "screen at {0:0.00} s", Time.unscaledTime));
            // Rounding y first puts items within half a pixel of each other on one row, ordered
            // left to right.
            foreach (var s in shown.OrderBy(s => Math.Round(s.y)).ThenBy(s => s.x)) print.AppendLine(s.line);
            return print.ToString();
        }

        private static bool Shows(Graphic g)
        {
            if (!g.enabled || !g.gameObject.activeInHierarchy || !g.gameObject.scene.IsValid() || g.GetComponentInParent<Canvas>() == null) return false;
            float a = g.color.a;
            // The colour's alpha is multiplied by every enabled CanvasGroup up to the root. Alpha
            // 1 under groups of 0.5 and 0.01 gives 0.005, which counts as hidden.
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled) a *= group.alpha;
            }
            return a > 0.01f;
        }

        // Screen pixels, y from the top, and how many pixels one of the element's units takes.
        private static bool Place(RectTransform rt, out Rect r, out float scale)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float x0 = c.Min(p => p.x), x1 = c.Max(p => p.x), y0 = c.Min(p => p.y), y1 = c.Max(p => p.y);
            // Corners come in screen pixels measured from the bottom, and y is flipped to count
            // from the top. Example: a rect spanning y 900 to 1000 gives r.y 80 and height 100.
            r = new Rect(x0, UnityEngine.Screen.height - y1, x1 - x0, y1 - y0);
            Rect own = rt.rect;
            // Scale is screen pixels per own unit, taken from the height, or from the width when
            // the height is zero. Example: 100 pixels over 50 units gives 2.
            scale = own.height > 0f ? (y1 - y0) / own.height : own.width > 0f ? (x1 - x0) / own.width : 1f;
            return x1 >= 0f && x0 <= UnityEngine.Screen.width && y1 >= 0f && y0 <= UnityEngine.Screen.height;
        }

        // A texture's name, or where it has none the average colour of its opaque pixels.
        private static string Name(Texture tex)
        {
            if (!string.IsNullOrEmpty(tex.name) || !(tex is Texture2D t2)) return tex.name;
            // Used only for a nameless Texture2D. Pixels with alpha 0.5 or more are averaged, so
            // half opaque red and half opaque blue give #800080, and a texture with none gives
            // #000000.
            Color[] opaque = t2.GetPixels().Where(p => p.a >= 0.5f).ToArray();
            if (opaque.Length == 0) return "#000000";
            return "#" + ColorUtility.ToHtmlStringRGB(new Color(opaque.Average(p => p.r), opaque.Average(p => p.g), opaque.Average(p => p.b)));
        }

        // ---- Reading a line ----

        // Words apart, or in double quotes (\" for a quote inside).
        private static List<string> Words(string s)
        {
            var words = new List<string>();
            for (int i = 0; i < s.Length;)
            {
                if (s[i] == ' ') { i++; continue; }
                var word = new StringBuilder();
                if (s[i] == '"')
                {
                    // Inside quotes a backslash takes the next character literally, so \" gives a
                    // quote and \\ one backslash. With no closing quote, the word runs to the end
                    // of the line. Example: a "b c" d gives a, b c and d.
                    for (i++; i < s.Length && s[i] != '"'; i++)
                        word.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                    i++;
                }
                else for (; i < s.Length && s[i] != ' '; i++) word.Append(s[i]);
                words.Add(word.ToString());
            }
            return words;
        }

        private static float Number(string s) => float.Parse(s, Inv);

        // JSON as Photon carries it: a number with a point a float, a whole one an int; an array
        // of one kind int[], float[] or string[] (null fits a string), a mixed one object[]; an
        // object a Hashtable.
        public static object Json(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return Value(doc.RootElement);
        }

        private static object Value(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                // A number with a point or an exponent becomes a float and any other an int: 2
                // gives 2, 2.0 gives 2f, 1e3 gives 1000f. A whole number beyond int's range
                // throws.
                case JsonValueKind.Number: return e.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? e.GetSingle() : (object)e.GetInt32();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Object:
                    var table = new Hashtable();
                    foreach (JsonProperty p in e.EnumerateObject()) table[p.Name] = Value(p.Value);
                    return table;
                case JsonValueKind.Array:
                    List<object> items = e.EnumerateArray().Select(Value).ToList();
                    // Example: [1, 2] gives int[] {1, 2}; [1, 2.5] mixes int and float and gives
                    // object[]; ["a", null] gives string[]. An empty array and [null] both give
                    // object[].
                    if (items.Count > 0 && items.All(i => i is int)) return items.Cast<int>().ToArray();
                    if (items.Count > 0 && items.All(i => i is float)) return items.Cast<float>().ToArray();
                    if (items.Any(i => i is string) && items.All(i => i is string || i == null)) return items.Cast<string>().ToArray();
                    return items.ToArray();
                default: return null;
            }
        }

        private static string Show(object v)
        {
            // string and Hashtable are tested before IEnumerable because both are enumerable and
            // would otherwise print as lists.
            switch (v)
            {
                case null: return "null";
                case string s: return JsonSerializer.Serialize(s);
                case bool b: return b ? "true" : "false";
                // Floats get at least one decimal and at most three, so 2 prints as 2.0 and
                // 0.12345 as 0.123.
                case float f: return f.ToString("0.0##", Inv);
                case Hashtable h: return "{" + string.Join(", ", h.Select(kv => Show(kv.Key) + ": " + Show(kv.Value))) + "}";
                case IEnumerable list: return "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]";
                default: return Convert.ToString(v, Inv);
            }
        }
    }
}
