using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoxInfo
{
    /// <summary>
    /// Art pulled out of the game instead of drawn:
    /// - the result-screen box sprites, matched by asset name;
    /// - the cosmetic token image and rarity colors, read from the game's token prefab;
    /// - the lock, arrow, close, Steam profile, player, crown and menu gradient icons;
    /// - the loading spinner sprites and animation curve.
    /// Missing art is searched again a few times, also in the loose textures folder;
    /// the white square, star and cursor are drawn here.
    /// </summary>
    internal static class GameArt
    {
        /// <summary>
        /// Indices follow BoxNames: common, uncommon, rare, ultra rare.
        /// </summary>
        internal static readonly Sprite[] Box = new Sprite[4];
        internal static Sprite Token;
        internal static Sprite Lock;
        internal static Sprite Arrow;   // the game's arrow icon ("Icon Arrow")
        internal static Sprite Close;   // the game's X icon ("Icon X")
        internal static Sprite Star;   // builtin
        internal static Sprite Cursor;  // builtin
        internal static Sprite White;       // builtin: solid white square, for tinted flat shapes
        internal static Sprite SteamProfile; // the game's Steam profile icon ("Icon Steam Profile")
        internal static Sprite Semibot;      // a game player silhouette ("Counter_Player_Icon")
        internal static Sprite LoadCircle;   // the game's loading ring ("Icon Loading Circle")
        internal static Sprite LoadHourglass; // the game's loading hourglass, sized to match
        internal static Sprite Crown;        // the game's "Arena Crown" badge
        internal static Sprite MenuGradient; // the game's "menugradient1" sprite
        /// <summary>
        /// These defaults stay in use until the game's spinner is read.
        /// </summary>
        internal static Color LoadCircleColor = Color.white, LoadHourglassColor = Color.white;
        internal static float LoadHourglassScale = 0.55f;
        internal static AnimationCurve HourglassCurve; // the game's hourglass animation curve

        /// <summary>Game rarity colors in order common, uncommon, rare, ultra rare
        /// (replaced by the token prefab's rarityColors when found).</summary>
        internal static Color[] TokenColors =
        {
            new Color(0.45f, 1f, 0.35f),
            new Color(0.35f, 0.67f, 1f),
            new Color(0.92f, 0.35f, 0.9f),
            new Color(1f, 0.8f, 0.16f)
        };
        /// <summary>Per-page token step; replaced by a value measured from the game's token
        /// prefab once it is read.</summary>
        internal static float TokenStep = 0.15f;
        /// <summary>
        /// When this is null or empty, every folder lookup is skipped.
        /// </summary>
        internal static string TexturesFolder;

        static readonly string[] BoxNames =
        {
            "result screen_box common",
            "result screen_box uncommon",
            "result screen_box rare",
            "result screen_box ultra rare"
        };

        static bool folderTried;
        static float nextSearch;
        static int searches;

        internal static void Ensure()
        {
            // Unity objects compare equal to null once destroyed, so a destroyed built-in is drawn
            // again.
            if (White == null) White = MakeWhite();
            if (Star == null) Star = MakeStar();
            if (Cursor == null) Cursor = MakeCursor();
            // This is retried on every call until the token element is found, with no throttle.
            // The CosmeticTokenUI instance may not exist yet.
            if (!tokenRead) ReadTokenPrefab();
            // The crown and the menu gradient are tried once from the loose textures folder.
            if (!folderTried)
            {
                // The flag is set before loading, so a missing file is never looked up again.
                // Search can still fill these from memory.
                folderTried = true;
                if (Crown == null) Crown = FromFolder("Arena Crown");
                if (MenuGradient == null) MenuGradient = FromFolder("menugradient1");
            }
            // The spinner read has its own budget of 6 tries, 5 seconds apart. It is separate from
            // Search, so one never delays the other.
            if (!loadingRead && loadingTries < 6 && Time.unscaledTime >= loadingNext)
            { loadingTries++; loadingNext = Time.unscaledTime + 5f; ReadLoadingGraphics(); }
            // Search runs at most 6 times, 5 unscaled seconds apart, and stops early once AllFound
            // holds. The crown and gradient are not part of AllFound, so the search can end
            // without them.
            if (AllFound() || Time.unscaledTime < nextSearch || searches >= 6) return;
            nextSearch = Time.unscaledTime + 5f;
            searches++;
            try { Search(); }
            catch (Exception e) { Plugin.Log.LogDebug("Art search failed: " + e.Message); }
            if (AllFound() || searches >= 6)
            {
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo("Panel art: boxes " + Count(Box) + "/4, token " + (Token != null ? "yes" : "no")
                        + ", lock " + (Lock != null ? "yes" : "no")
                        + ", arrow " + (Arrow != null ? "yes" : "no")
                        + ", X " + (Close != null ? "yes" : "no")
                        + ", token colors " + (tokenRead ? "from the game" : "default")
                        + ", steam profile " + (SteamProfile != null ? "yes" : "no")
                        + ", semibot " + (Semibot != null ? "yes" : "no")
                        + ", crown " + (Crown != null ? "yes" : "no")
                        + ", hover " + (MenuGradient != null ? "yes" : "no")
                        + ", loading " + (LoadCircle != null && LoadHourglass != null ? "yes" : "no")
                        + " (" + (loadingRead ? "game animation" : "default animation") + ").");
                }
            }
        }

        static int Count(Sprite[] a) { int n = 0; foreach (var s in a) if (s != null) n++; return n; }
        /// <summary>
        /// The crown and menu gradient are optional and do not hold the search open.
        /// </summary>
        static bool AllFound() { return Count(Box) == 4 && Token != null && Lock != null && Arrow != null && Close != null && SteamProfile != null && Semibot != null && LoadCircle != null && LoadHourglass != null; }

        static void Search()
        {
            // In-memory sprites and textures.
            foreach (var sp in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sp == null) continue;
                Match(Norm(sp.name), sp);
                // A sprite also matches through its texture's name, for sprites whose own name
                // differs.
                if (sp.texture != null) Match(Norm(sp.texture.name), sp);
            }
            if (!AllFound())
            {
                foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    // Textures are filtered by name first, so sprites are only created for names
                    // that are wanted.
                    if (t == null || !Wanted(Norm(t.name))) continue;
                    // A sprite no slot keeps is destroyed, so repeated searches don't pile them up.
                    var sp = ToSprite(t);
                    Match(Norm(t.name), sp);
                    if (!Kept(sp)) UnityEngine.Object.Destroy(sp);
                }
            }
            // Mod folder PNGs.
            if (!AllFound() && !string.IsNullOrEmpty(TexturesFolder) && Directory.Exists(TexturesFolder))
            {
                foreach (var path in Directory.GetFiles(TexturesFolder, "*.png"))
                {
                    string n = Norm(Path.GetFileNameWithoutExtension(path));
                    if (!Wanted(n)) continue;
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2×2 placeholder to the file's size. Files that fail to
                    // decode are skipped, and a texture no slot keeps is destroyed with its sprite.
                    if (!tex.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(tex); continue; }
                    tex.name = n;
                    var sp = ToSprite(tex);
                    Match(n, sp);
                    if (!Kept(sp)) { UnityEngine.Object.Destroy(sp); UnityEngine.Object.Destroy(tex); }
                }
            }
        }

        /// <summary>A loose PNG from the textures folder ("Arena Crown.png"), kept across
        /// scene loads.</summary>
        static Sprite FromFolder(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(TexturesFolder)) return null;
                string path = Path.Combine(TexturesFolder, name + ".png");
                if (!File.Exists(path)) return null;
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                if (!tex.LoadImage(File.ReadAllBytes(path))) return null;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return ToSprite(tex);
            }
            catch { return null; }
        }

        /// <summary>Trims and lowercases a name and spells "ultrarare" as "ultra rare".</summary>
        static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant().Replace("ultrarare", "ultra rare"); }

        static bool Wanted(string n)
        {
            // This accepts any name containing "semibot", which is wider than Match. Match also
            // requires "icon".
            return BoxIndex(n) >= 0 || n == "cosmetic token ui" || n == "locked_icon" || n == "icon arrow" || n == "icon x" || n == "icon steam profile" || n == "icon loading hourglass" || n == "icon loading circle" || n == "counter_player_icon" || n.Contains("semibot") || n == "arena crown" || n == "menugradient1";
        }

        static int BoxIndex(string n)
        {
            // Norm turns "ultrarare" into "ultra rare", so the ultra rare box also matches when
            // spelled without the space.
            for (int i = 3; i >= 0; i--) if (n == BoxNames[i]) return i;
            return -1;
        }

        static void Match(string n, Sprite sp)
        {
            if (sp == null) return;
            int bi = BoxIndex(n);
            // Only empty slots are filled, so the first match is kept. In-memory sprites are
            // matched before textures, and textures before folder PNGs.
            if (bi >= 0) { if (Box[bi] == null) Box[bi] = sp; return; }
            if (n == "cosmetic token ui") { if (Token == null) Token = sp; return; }
            if (n == "locked_icon") { if (Lock == null) Lock = sp; return; }
            if (n == "icon arrow") { if (Arrow == null) Arrow = sp; return; }
            if (n == "icon x") { if (Close == null) Close = sp; return; }
            if (n == "icon steam profile") { if (SteamProfile == null) SteamProfile = sp; return; }
            if (n == "arena crown") { if (Crown == null) Crown = sp; return; }
            if (n == "menugradient1") { if (MenuGradient == null) MenuGradient = sp; return; }
            if (n == "icon loading hourglass") { if (LoadHourglass == null) LoadHourglass = sp; return; }
            if (n == "icon loading circle") { if (LoadCircle == null) LoadCircle = sp; return; }
            if (n == "counter_player_icon" || (n.Contains("semibot") && n.Contains("icon")))
            { if (Semibot == null) Semibot = sp; }
        }

        /// <summary>Whether a slot holds this sprite.</summary>
        static bool Kept(Sprite sp) { return Array.IndexOf(Box, sp) >= 0 || sp == Token || sp == Lock || sp == Arrow || sp == Close || sp == SteamProfile || sp == Crown || sp == MenuGradient || sp == LoadHourglass || sp == LoadCircle || sp == Semibot; }

        static Sprite ToSprite(Texture2D t)
        {
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        static bool tokenRead;
        static bool logged;

        static void ReadTokenPrefab()
        {
            try
            {
                var cui = Traverse.Create(typeof(CosmeticTokenUI)).Field("instance").GetValue() as CosmeticTokenUI;
                if (cui == null) return;
                object prefab = Traverse.Create(cui).Field("tokenPrefab").GetValue();
                // The field may hold a GameObject or a Component; resolve either into the prefab root.
                GameObject root = prefab as GameObject ?? (prefab as Component)?.gameObject;
                CosmeticTokenUIElement el = root != null ? root.GetComponent<CosmeticTokenUIElement>() : null;
                if (el == null) return;
                // The token is marked read as soon as the element exists, even if its colors or
                // image turn out unusable.
                tokenRead = true;
                var colors = Traverse.Create(el).Field("rarityColors").GetValue() as Color[];
                // With fewer than 4 colors, the defaults stay in place. Only the first four
                // entries are copied.
                if (colors != null && colors.Length >= 4) TokenColors = new[] { colors[0], colors[1], colors[2], colors[3] };
                var img = el.GetComponentInChildren<Image>(true);
                if (img != null)
                {
                    if (img.sprite != null) Token = img.sprite;
                    // The prefab's own height, scaled up to the element root.
                    float h = img.rectTransform.rect.height;
                    // Every scale from the image up to, but not including, the element root is
                    // multiplied in. The root's own scale is left out.
                    for (var tr = img.transform; tr != null && tr != el.transform; tr = tr.parent)
                        h *= Mathf.Abs(tr.localScale.y);
                    // The step is 43.2 divided by the scaled height. A 288-unit token gives the
                    // default 0.15, and a 108-unit token gives 0.4. Heights of 1 or less keep the
                    // previous step so the division never runs on a zero or near-zero size.
                    if (h > 1f) TokenStep = 6f * 7.2f / h;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Token prefab: " + e.Message); }
        }

        /// <summary>The game's spinner: its ring and hourglass sprites and colors, and its
        /// hourglass curve so the animation matches in timing and scale.</summary>
        static bool loadingRead;
        static int loadingTries;
        static float loadingNext;

        static void ReadLoadingGraphics()
        {
            try
            {
                foreach (var mlg in Resources.FindObjectsOfTypeAll<MenuLoadingGraphics>())
                {
                    if (mlg == null) continue;
                    var t = Traverse.Create(mlg);
                    var circle = t.Field("loadingCircle").GetValue() as Transform;
                    var hour = t.Field("loadingHourglass").GetValue() as Transform;
                    if (circle == null || hour == null) continue;
                    var ic = circle.GetComponent<Image>() ?? circle.GetComponentInChildren<Image>(true);
                    var ih = hour.GetComponent<Image>() ?? hour.GetComponentInChildren<Image>(true);
                    // The color is taken even when the sprite is null.
                    if (ic != null) { if (ic.sprite != null) LoadCircle = ic.sprite; LoadCircleColor = ic.color; }
                    if (ih != null) { if (ih.sprite != null) LoadHourglass = ih.sprite; LoadHourglassColor = ih.color; }
                    // Hourglass fits the ring's inside: its rect vs the (uniformly scaled) circle.
                    if (ic != null && ih != null)
                    {
                        // The ring width is floored at 1 to avoid dividing by zero. With a
                        // 100-wide ring and a 55-wide hourglass the scale is 0.55, the same as the
                        // default. The result is clamped to 0.2–1.
                        float dia = Mathf.Max(ic.rectTransform.rect.width * circle.lossyScale.x, 1f);
                        float hw = ih.rectTransform.rect.width * hour.lossyScale.x;
                        if (hw > 0f) LoadHourglassScale = Mathf.Clamp(hw / dia, 0.2f, 1f);
                    }
                    // This can be null when the field is missing or of another type.
                    HourglassCurve = t.Field("hourglassCurve").GetValue() as AnimationCurve;
                    // The first MenuLoadingGraphics with both transforms wins. It counts as read
                    // even if no Image or curve was found there.
                    loadingRead = true;
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Loading graphic: " + e.Message); }
        }

        static Sprite MakeWhite()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            t.SetPixels32(px); t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A five-pointed star: a dark outer star behind a scaled-down gold one.</summary>
        static Sprite MakeStar()
        {
            // The star has an outer tip radius of 31 and an inner notch radius of 13 on a 64-pixel
            // square.
            const int N = 64; const float oR = 31f, iR = 13f;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color32[N * N];
            // Both layers are point-in-polygon tests.
            var outer = new Vector2[10]; var inner = new Vector2[10];
            // The centre sits 2 below the middle because the lower tips reach only about 0.81 of
            // the radius. The top tip lands at y 3 and the lower tips near y 59.
            Vector2 c0 = new Vector2(N / 2f, 34f);
            for (int k = 0; k < 10; k++)
            {
                // k = 0 is the top tip. Vertices are 36° apart, with even k as tips and odd k as
                // notches.
                float a = k * Mathf.PI / 5f - Mathf.PI / 2f;
                float rr = k % 2 == 0 ? oR : iR;
                outer[k] = c0 + new Vector2(rr * Mathf.Cos(a), rr * Mathf.Sin(a));
                // The gold layer is the outer star pulled 80% of the way out from the centre. The
                // band left between the two is the dark outline.
                inner[k] = Vector2.Lerp(c0, outer[k], 0.8f);
            }
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int o = 0, i = 0; // supersample the edges so the star is smooth
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            var p = new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f);
                            if (!Inside(outer, p)) continue;
                            o++;
                            if (Inside(inner, p)) i++;
                        }
                    // There are 16 samples per pixel. Alpha is the covered share, so 8 of 16
                    // samples gives 0.5. Color is the share of covered samples that fall in the
                    // inner shape.
                    float a = o / 16f, intensity = o > 0 ? i / (float)o : 0f;
                    Color col = Color.Lerp(new Color(0.45f, 0.28f, 0f), new Color(1f, 0.77f, 0.16f), intensity);
                    col.a = a;
                    // The geometry's y runs downward, while Texture2D rows start at the bottom, so
                    // rows are flipped.
                    px[(N - 1 - y) * N + x] = col;
                }
            t.SetPixels32(px); t.Apply();
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>The classic mouse arrow: a black outline around a white shape scaled inward;
        /// pivot at the top-left corner.</summary>
        static Sprite MakeCursor()
        {
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color32[N * N];
            var big = new Vector2[]
            {
                new Vector2(4, 2), new Vector2(4, 50), new Vector2(16, 39), new Vector2(25, 59),
                new Vector2(33, 55), new Vector2(24, 36), new Vector2(40, 36)
            };
            var small = new Vector2[big.Length];
            var sizes = new[]
            {
                new Vector2(12, 22), new Vector2(10, 38), new Vector2(18, 38), new Vector2(26, 50),
                new Vector2(28, 50), new Vector2(24, 36), new Vector2(26, 34)
            };
            // Each vertex moves 30% toward its target. For example, (4,2) becomes (6.4,8). What is
            // left between the two shapes is the black outline.
            for (int k = 0; k < big.Length; k++) small[k] = Vector2.Lerp(big[k], sizes[k], 0.3f);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int o = 0, i = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            var p = new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f);
                            if (!Inside(big, p)) continue;
                            o++;
                            if (Inside(small, p)) i++;
                        }
                    float a = o / 16f, intensity = o > 0 ? i / (float)o : 0f;
                    Color col = Color.Lerp(Color.black, Color.white, intensity);
                    col.a = a;
                    px[(N - 1 - y) * N + x] = col;
                }
            t.SetPixels32(px); t.Apply();
            // The pivot at top-left is the arrow tip, which sits at (4,2) in the drawing and ends
            // up top-left after the flip.
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0f, 1f), 100f);
        }

        static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            // This is an even-odd ray cast. The division only runs when the edge straddles p.y, so
            // its y difference is never zero. Points exactly on an edge may fall either way.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
    }
}
