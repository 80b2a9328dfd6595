using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoxInfo;

/// <summary>
/// A live copy of the game's own menu avatar (<c>PlayerAvatarMenu</c>),
/// rendered to a texture for the profile page.
///
///   The camera is framed on the head by measuring the head's bounds and
///   backing away along the camera's own axis, through a long lens so the
///   face isn't distorted. The camera's post-processing is switched off and
///   its background cleared to transparent.
///
///   The cosmetics are the game's own code: hair/hats go back through
///   <c>SetupCosmeticsLogic</c>, colours through <c>SetupColorsLogic</c>.
/// </summary>
internal class AvatarHeadshot
{
    /// <summary>Where the copies live.</summary>
    static readonly Vector3 BaseSpot = new Vector3(5000f, 5000f, -5000f);
    static int nextSlot;
    readonly Vector3 spot;

    internal readonly string SteamId;
    internal bool Alive => holder != null;
    internal bool Ready => holder != null && everFramed && lookReady;
    /// <summary>A live avatar showed up but its look never loaded — the card falls back to initials.</summary>
    internal bool GaveUp => holder != null && !lookReady && Time.unscaledTime - spawnedAt > 15f;
    /// <summary>No hair, no hat and no colours: a default avatar, not worth showing once its look is lost.</summary>
    internal static bool IsBlank(int[] colors, int[] cos)
        => (cos == null || cos.Length == 0)
           && (colors == null || colors.All(c => c <= 0));
    internal RawImage Target;
    internal int Size = 384;
    const float Lens = 24f;     // millimetres — a head-shot lens

    GameObject holder, pointer;
    PlayerCosmetics cosmetics;
    PlayerEyes eyes;
    PlayerAvatarVisuals visuals;
    Camera cam;
    RenderTexture rt;
    Transform avatarRoot, camRoot;
    readonly int[] savedColors;
    readonly int[] savedCos;
    readonly string[] savedCosIds;
    int[] wantColors, wantCos;
    Vector3 viewDir;
    float spawnedAt, nextCheck, frameAt;
    int applies;
    int errors;
    bool framed;              // framed at least once
    bool everFramed;          // the card has shown an avatar before — later refits must hold still
    bool lookReady;           // the avatar's look (or the saved one) has been resolved
    Vector3 headCenter;
    float headSize;

    static System.Reflection.MethodInfo setupCos, setupColors, setupColorsAll, eyesOverride;

    internal AvatarHeadshot(string steamId, int[] colors, int[] cos, string[] cosIds)
    {
        SteamId = steamId ?? "";
        savedColors = colors;
        savedCos = cos;
        savedCosIds = cosIds;
        // Each headshot gets its own spot 40 m apart along x. After 32 the slots wrap, so the 33rd
        // shares the first one's spot.
        spot = BaseSpot + Vector3.right * (40f * (nextSlot++ % 32));
    }

    internal bool Spawn()
    {
        try
        {
            var template = FindTemplate();
            if (template == null)
            {
                Plugin.Log.LogInfo("Profile avatar: the game's menu avatar wasn't found.");
                return false;
            }

            setupCos        = setupCos        ?? AccessTools.Method(typeof(PlayerCosmetics), "SetupCosmeticsLogic");
            setupColors     = setupColors     ?? AccessTools.Method(typeof(PlayerCosmetics), "SetupColorsLogic");
            setupColorsAll  = setupColorsAll  ?? AccessTools.Method(typeof(PlayerCosmetics), "SetupColorsAllLogic");
            eyesOverride    = eyesOverride    ?? AccessTools.Method(typeof(PlayerEyes), "Override",
                                  new[] { typeof(Vector3), typeof(float), typeof(GameObject) });

            // Parked away and inactive while it's being set up.
            holder = new GameObject("BoxInfo Profile Avatar");
            // Instantiating under an inactive parent holds back the copies' Awake/OnEnable until
            // the holder is activated below, so the flags set in between are already in place.
            holder.SetActive(false);
            holder.transform.position = spot;
            // The holder survives scene loads, and Dispose is what destroys it.
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // Duplicate the menu avatar itself — rig, cosmetic renderers and
            // all — so the copy can be rendered and dressed as the game would.
            var avatar = UnityEngine.Object.Instantiate(template.gameObject, holder.transform, false);
            avatar.name = "Avatar";
            avatar.transform.localPosition = Vector3.zero;
            avatar.transform.localRotation = template.transform.localRotation;

            var menu = avatar.GetComponent<PlayerAvatarMenu>();
            var menuT = Traverse.Create(menu);
            // With this flag set, FindTemplate skips the copy, so a copy is never used as a
            // template.
            menuT.Field("worldAvatar").SetValue(true);
            menu.enabled = false;
            avatarRoot = avatar.transform;

            // The copy's camera rig: its own if it came along, otherwise a
            // copy of the template's, placed the same way relative to the avatar.
            var menuCamRoot = Traverse.Create(template).Field("cameraAndStuff").GetValue() as Transform;
            var copyCamRoot = menuT.Field("cameraAndStuff").GetValue() as Transform;
            if (copyCamRoot == null || !copyCamRoot.IsChildOf(avatar.transform))
            {
                if (menuCamRoot != null)
                {
                    var localPos = menuCamRoot.position - template.transform.position;
                    var worldRot = menuCamRoot.rotation;
                    copyCamRoot = UnityEngine.Object.Instantiate(menuCamRoot.gameObject, holder.transform, false).transform;
                    copyCamRoot.position = avatar.transform.position + localPos;
                    copyCamRoot.rotation = worldRot;
                    menuT.Field("cameraAndStuff").SetValue(copyCamRoot);
                }
            }
            camRoot = copyCamRoot;

            cam = copyCamRoot != null ? copyCamRoot.GetComponentInChildren<Camera>(true) : null;
            if (cam == null)
            {
                // No camera in the rig: a plain one, head-on.
                var go = new GameObject("Camera");
                go.transform.SetParent(holder.transform, false);
                go.transform.position = avatar.transform.position + avatar.transform.forward * 2f + Vector3.up;
                go.transform.LookAt(avatar.transform.position + Vector3.up);
                cam = go.AddComponent<Camera>();
                cam.fieldOfView = 30f;
            }
            holder.SetActive(true);

            // No physics, so it stays in sight.
            var rigBody = avatar.GetComponent<Rigidbody>();
            if (rigBody != null)
            {
                rigBody.isKinematic = true;
                rigBody.useGravity = false;
            }

            cosmetics = avatar.GetComponentInChildren<PlayerCosmetics>(true);
            eyes      = avatar.GetComponentInChildren<PlayerEyes>(true);
            visuals   = avatar.GetComponentInChildren<PlayerAvatarVisuals>(true);
            foreach (var zoom in cam.GetComponentsInChildren<CameraZoom>(true))
            {
                zoom.enabled = false;
            }

            // Screen effects off: the card wants the head clean.
            foreach (var mb in cam.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().FullName.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    mb.enabled = false;
                }
            }

            var live = LiveAvatar();
            if (live != null && visuals != null)
            {
                try
                {
                    Traverse.Create(visuals).Field("playerAvatar").SetValue(live);
                }
                catch
                {
                    // Not every build exposes this — colouring falls back to
                    // the saved colours alone.
                }
            }

            // Size is read only here, so it must be set before Spawn. Example: the default 384
            // renders 384×384.
            var size = Mathf.Clamp(Size, 64, 1024);
            // Depth buffer on: the avatar's 3D shell ordering needs it.
            rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32)
            {
                name = "BoxInfo Profile Avatar",
                antiAliasing = 2,
            };
            rt.Create();
            cam.targetTexture = rt;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Cleared to zero alpha so the card shows through around the head.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.enabled = true;

            if (Target != null)
            {
                Target.texture = rt;
            }

            pointer = new GameObject("Look Target");
            pointer.transform.SetParent(holder.transform, false);  // eyes only read the position

            Plugin.Log.LogInfo($"Profile avatar: copied '{template.name}' " +
                $"({(template.gameObject.scene.IsValid() ? "live" : "prefab")}), camera " +
                $"'{cam.name}', cosmetics {(cosmetics != null ? "yes" : "no")}, " +
                $"eyes {(eyes != null ? "yes" : "no")}.");

            spawnedAt = Time.unscaledTime;
            nextCheck = spawnedAt + 0.2f;   // first look as soon as it's set up
            frameAt   = spawnedAt + 0.5f;   // first framing a beat later (bounds are settled by then)
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Profile avatar failed: " + ex.Message);
            // Undoes whatever setup got done before the failure.
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// The menu avatar to copy: the prefab asset if there is one, otherwise
    /// the first copy found in a scene.
    /// </summary>
    static PlayerAvatarMenu FindTemplate()
    {
        // Only the real menu avatar — icon maker, world and expression avatars
        // are different flavours of PlayerAvatarMenu.
        PlayerAvatarMenu sceneCopy = null;
        foreach (var menu in Resources.FindObjectsOfTypeAll<PlayerAvatarMenu>())
        {
            if (menu == null) continue;
            var t = Traverse.Create(menu);
            if (Flag(t, "iconMakerAvatar") || Flag(t, "worldAvatar") || Flag(t, "expressionAvatar")) continue;
            // A prefab asset wins at once. The first scene copy is kept only as a fallback.
            if (!menu.gameObject.scene.IsValid()) return menu;
            if (sceneCopy == null) sceneCopy = menu;
        }
        return sceneCopy;
    }

    static bool Flag(Traverse t, string field)
    {
        try
        {
            var v = t.Field(field).GetValue();
            // A missing or non-bool field counts as false.
            return v is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>There's a look to show: a saved one that isn't blank, or the player's avatar in the lobby right now.</summary>
    internal static bool HasLook(string steamId, int[] savedColors, int[] savedCos = null)
    {
        if (savedColors != null && !IsBlank(savedColors, savedCos)) return true;
        return FindLive(steamId) != null;
    }

    PlayerAvatar LiveAvatar() => FindLive(SteamId);

    static PlayerAvatar FindLive(string steamId)
    {
        // The constructor turns a null id into an empty one, which never matches.
        if (string.IsNullOrEmpty(steamId)) return null;
        try
        {
            var list = SemiFunc.PlayerGetList();
            if (list == null) return null;
            foreach (var pa in list)
            {
                if (pa == null) continue;
                if (Traverse.Create(pa).Field("steamID").GetValue() as string == steamId) return pa;
            }
        }
        catch
        {
            // No list in this scene — nobody is in the lobby.
        }
        return null;
    }

    /// <summary>Called every frame while the profile is open; <c>look</c> is where the avatar should glance.</summary>
    internal void Tick(Vector2 look)
    {
        if (holder == null) return;

        try
        {
            // Nothing but this class aims this camera.
            if (cam != null)
            {
                foreach (var mb in cam.GetComponents<MonoBehaviour>())
                {
                    if (mb != null && mb.GetType().Name == "AvatarCameraGate")
                    {
                        // Destroy takes effect only at the end of the frame, so the component is
                        // disabled first to stop it for the rest of this one.
                        mb.enabled = false;
                        UnityEngine.Object.Destroy(mb);
                    }
                }
                if (!cam.enabled) cam.enabled = true;
            }

            // A camera that's lost its target renders to the screen instead;
            // point the camera and the card back at the texture first.
            if (cam != null && cam.targetTexture == null)
            {
                cam.targetTexture = rt;
            }
            var texture = cam != null ? cam.targetTexture : rt;
            if (Target != null && Target.texture != texture)
            {
                Target.texture = texture;
            }

            float now = Time.unscaledTime;
            if (now >= nextCheck)
            {
                nextCheck = now + 0.5f;
                NoScreenEffects();
                KeepLook();
                // Framing is by request now (after a redress), not a poll.
            }
            if (now >= frameAt)
            {
                if (framed)
                {
                    // Once framed, polling stops. Only a redress in KeepLook sets a new time.
                    frameAt = float.MaxValue;
                }
                else
                {
                    frameAt = now + 1f;
                    FrameHead();
                }
            }
            // Past a couple of seconds without a measured head, the camera's
            // own view is shown.
            if (!everFramed && lookReady && now - spawnedAt > 2.5f)
            {
                everFramed = true;
                Plugin.Log.LogInfo("Profile avatar: couldn't measure the head, showing the menu camera's view.");
            }

            if (everFramed) Aim(look);

            if (Target != null)
            {
                // Only a framed head behind the card, and only once the look
                // has been decided: the card's initials are better than a
                // half-loaded or default avatar.
                var a = everFramed && lookReady
                    ? Mathf.MoveTowards(Target.color.a, 1f, Time.unscaledDeltaTime * 4f)
                    : 0f;
                if (!Mathf.Approximately(a, Target.color.a)) Target.color = new Color(1f, 1f, 1f, a);
            }
        }
        catch (Exception ex)
        {
            // Only the first three failures are logged.
            if (errors++ < 3) Plugin.Log.LogWarning("Profile avatar: " + ex);
        }
    }

    /// <summary>The avatar camera's screen effects off, and its background transparent.</summary>
    void NoScreenEffects()
    {
        if (cam == null) return;
        // Anything that post-processes the picture (depth of field, bloom…)
        // is off; the menu scene's own ones come and go.
        foreach (var mb in cam.GetComponents<MonoBehaviour>())
        {
            if (mb == null || !mb.enabled) continue;
            if (mb.GetType().FullName.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) < 0) continue;
            mb.enabled = false;
        }
        // Over a card there's nothing behind it to show.
        if (cam.clearFlags != CameraClearFlags.SolidColor || cam.backgroundColor.a > 0f)
        {
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        }
    }

    /// <summary>
    /// Holds the avatar on the wanted colours and cosmetics. Whenever the
    /// copy's equipped state drifts from them it is re-dressed (a limited
    /// number of times) and the head is framed again.
    /// </summary>
    void KeepLook()
    {
        if (cosmetics == null) return;
        // ResolveLook runs on every check until a look resolves. Until then both wanted lists stay
        // null and the copy is left as it is.
        if (wantColors == null && wantCos == null) ResolveLook();

        var t = Traverse.Create(cosmetics);
        var equipped = (t.Field("cosmeticEquippedRaw").GetValue() as IEnumerable)?
            .Cast<object>().Select(o => Convert.ToInt32(o)).ToArray() ?? new int[0];
        var colors = t.Field("colorsEquipped").GetValue() as int[];

        // Cosmetics compare as sorted lists, so order doesn't count but a duplicate index does.
        var wantCosNow = wantCos == null || equipped.OrderBy(x => x).SequenceEqual(wantCos.OrderBy(x => x));
        var wantColorsNow = wantColors == null ||
                            (colors != null && colors.Take(wantColors.Length).SequenceEqual(wantColors.Take(colors.Length)));
        if (wantCosNow && wantColorsNow) return;

        // Checks run every half second, so twelve redresses give up after about six seconds of
        // drift.
        if (applies >= 12) return;   // don't fight a game that insists; the copy keeps whatever it has
        applies++;

        t.Field("previewCosmetics").SetValue(false);
        t.Field("previewColors").SetValue(false);
        if (!wantCosNow)
        {
            setupCos?.Invoke(cosmetics, new object[] { wantCos, false });
        }
        if (!wantColorsNow)
        {
            var pad = new int[colors != null ? colors.Length : wantColors.Length];
            // Wanted colours are fitted to the copy's slot count: extra slots get 0 and extra
            // wanted values are dropped. Example: want [4,2] with four slots sends [4,2,0,0].
            for (var i = 0; i < pad.Length; i++) pad[i] = i < wantColors.Length ? wantColors[i] : 0;
            setupColors?.Invoke(cosmetics, new object[] { pad });
        }
        // A redress always asks for a new framing, even when a setup method wasn't found and
        // nothing changed.
        framed = false;               // the hair shape changed, so the head moved
        frameAt = Time.unscaledTime + 0.4f;
    }

    /// <summary>The avatar's real look right now: the live colours and cosmetics, or the last saved look (its cosmetics mapped to this game's own asset list).</summary>
    void ResolveLook()
    {
        var live = LiveAvatar();
        if (live != null)
        {
            var t = Traverse.Create(live);
            var pc = t.Field("playerCosmetics").GetValue() as PlayerCosmetics;
            if (pc != null)
            {
                var pct = Traverse.Create(pc);
                var colors = pct.Field("colorsEquipped").GetValue() as int[];
                // A copy of the live colours, so later changes on the live avatar don't move the
                // wanted look.
                colors = colors?.ToArray();
                var equipped = (pct.Field("cosmeticEquippedRaw").GetValue() as IEnumerable)?
                    .Cast<object>().Select(o => Convert.ToInt32(o)).ToArray() ?? new int[0];
                // A live avatar with a blank look falls through to the saved look.
                if (colors != null && !IsBlank(colors, equipped))
                {
                    wantColors = colors;
                    wantCos = equipped;
                    lookReady = true;
                    return;
                }
            }
        }
        // With neither look, lookReady stays false and the card stays hidden. GaveUp turns true 15
        // seconds after spawning.
        if (savedColors != null && !IsBlank(savedColors, savedCos))
        {
            wantColors = savedColors;
            wantCos = MapCosmetics(savedCos, savedCosIds);
            lookReady = true;
        }
    }

    /// <summary>
    /// Turns saved cosmetic indices into indices in THIS game's asset list,
    /// matched by asset id. A cosmetic with an id that has no match here is
    /// skipped rather than guessed at.
    /// </summary>
    static int[] MapCosmetics(int[] idx, string[] ids)
    {
        if (idx == null) return new int[0];

        // This game's asset list, in index order.
        IList mine = null;
        try
        {
            var mm = Traverse.Create(typeof(MetaManager)).Field("instance").GetValue();
            mine = mm != null ? Traverse.Create(mm).Field("cosmeticAssets").GetValue() as IList : null;
        }
        catch
        {
            // No meta manager in this scene — nothing to map against.
        }
        // A null asset gets an empty key, so positions stay aligned with the asset indices.
        var myKeys = mine != null ? mine.Cast<object>().Select(a => a != null ? AssetKey(a) : "").ToList() : null;

        var fixedCos = new List<int>();
        for (var i = 0; i < idx.Length; i++)
        {
            var key = ids != null && i < ids.Length ? ids[i] : "";
            if (myKeys != null && !string.IsNullOrEmpty(key))
            {
                var at = myKeys.IndexOf(key);
                if (at >= 0) { fixedCos.Add(at); continue; }
                // Same index and that slot has no key here either: keep it.
                if (idx[i] >= 0 && idx[i] < myKeys.Count && string.IsNullOrEmpty(myKeys[idx[i]])) fixedCos.Add(idx[i]);
            }
            else if (myKeys == null || (idx[i] >= 0 && idx[i] < myKeys.Count))
            {
                fixedCos.Add(idx[i]);
            }
        }
        // Two saved ids can map to the same asset, so duplicates are removed.
        return fixedCos.Distinct().ToArray();
    }

    static string AssetKey(object asset)
    {
        string id = null;
        try { id = Traverse.Create(asset).Field("assetId").GetValue()?.ToString(); } catch { }
        if (string.IsNullOrEmpty(id))
        {
            try { id = Traverse.Create(asset).Field("assetName").GetValue()?.ToString(); } catch { }
        }
        if (string.IsNullOrEmpty(id) && asset is UnityEngine.Object uo) id = uo.name;
        // Key order is assetId, then assetName, then object name. A saved id matches only if it is
        // in this same cleaned form.
        return (id ?? "").Replace("|", "/").Replace(";", " ").Replace(":", " ").Replace("\n", " ").Trim();
    }

    /// <summary>The head region of the avatar this frame: where it is, and how big — or false while the rig isn't ready.</summary>
    bool HeadBounds(out Bounds b)
    {
        b = default;
        Transform head = null;
        try
        {
            head = Traverse.Create(visuals).Field("headLookAtTransform").GetValue() as Transform;
        }
        catch
        {
            // No head transform — measure the whole avatar instead.
        }
        // Head bounds are accepted only between 0.08 and 2.5 m tall.
        if (head != null && Collect(head, out b) && b.size.y > 0.08f && b.size.y < 2.5f)
        {
            // The head's own mesh bounds, when the rig has any.
            return true;
        }
        // Otherwise the upper part of the whole avatar's bounds.
        if (!Collect(avatarRoot, out var whole) || whole.size.y < 0.05f) return false;
        var h = whole.size.y;
        // Fallback box is centred 0.27 of the avatar's height below its top and 0.55 tall, so it
        // covers roughly the top 55%. Example: a 1.0 m avatar gives a box from about 0.455 to
        // 1.005 m above its base.
        b = new Bounds(new Vector3(whole.center.x, whole.max.y - h * 0.27f, whole.center.z),
            new Vector3(whole.size.x, h * 0.55f, whole.size.z));
        return true;
    }

    /// <summary>Every enabled mesh/skinned-mesh bound at <paramref name="t"/> and below (the copy's own camera rig excluded), in one box.</summary>
    bool Collect(Transform t, out Bounds b)
    {
        b = default;
        var got = false;
        foreach (var r in t.GetComponentsInChildren<Renderer>(false))
        {
            if (r is not (MeshRenderer or SkinnedMeshRenderer) || !r.enabled) continue;
            // Skipped so any meshes in the copy's camera rig don't count as part of the head.
            if (camRoot != null && r.transform.IsChildOf(camRoot)) continue;
            if (!got) { b = r.bounds; got = true; } else { b.Encapsulate(r.bounds); }
        }
        return got;
    }

    /// <summary>Frames the avatar's head in the render texture — once per layout.</summary>
    void FrameHead()
    {
        if (cam == null || avatarRoot == null) return;

        // Composed head first: a hat (or shorter/longer hair) changes the
        // head's look and its height. Then measure and frame.
        if (!HeadBounds(out var headBounds))
        {
            Plugin.Log.LogDebug("Profile avatar: no head to measure yet.");
            return;
        }
        // The view direction is taken once from the camera's first heading, so every refit keeps
        // the same angle.
        if (viewDir == Vector3.zero) viewDir = cam.transform.forward;
        cam.fieldOfView = Lens;

        var width = Mathf.Max(headBounds.size.x, headBounds.size.z);
        // Framed height is the larger of the head's height and width, times 0.78, held to 0.05–3
        // m. Example: a head 0.30 tall and 0.25 wide frames at 0.234 m.
        var height = Mathf.Clamp(Mathf.Max(headBounds.size.y, width) * 0.78f, 0.05f, 3f);

        // Once the card has shown a measured head, a measurement far off the
        // framed size is ignored and the framing is kept; close ones refit.
        if (everFramed && headSize > 0f && (height > headSize * 1.35f || height < headSize * 0.75f))
        {
            Plugin.Log.LogDebug($"Profile avatar: kept the framing (measured {height:0.00} m vs {headSize:0.00} m).");
            framed = true;
            return;
        }
        headSize = height;
        // The top of the frame sits 4% of the framed height below the head's top, and the centre
        // is half a height below that.
        var top = headBounds.max.y - headSize * 0.04f;   // a little headroom
        headCenter = new Vector3(headBounds.center.x, top - headSize * 0.5f, headBounds.center.z);

        // Distance fits half the head height into half the lens angle, then adds half the head's
        // width so the face, not the middle of the skull, sits at that distance. Example: height
        // 0.234, width 0.25 at 24°: 0.117 / tan 12° ≈ 0.55, plus 0.125 ≈ 0.675 m.
        var distance = headSize * 0.5f / Mathf.Tan(Mathf.Deg2Rad * cam.fieldOfView * 0.5f) + width * 0.5f;
        cam.transform.position = headCenter - viewDir * distance;
        cam.transform.rotation = Quaternion.LookRotation(viewDir, Vector3.up);
        // Near plane sits halfway to the front of the head, at least 0.05. Example: (0.675 - 0.25)
        // / 2 ≈ 0.21 m.
        cam.nearClipPlane = Mathf.Max(0.05f, (distance - width) * 0.5f);
        cam.farClipPlane = distance * 3f + headSize * 4f;

        if (!everFramed)
            Plugin.Log.LogInfo($"Profile avatar: head {headSize:0.00} m, camera {distance:0.00} m away (lens {Lens:0}).");
        framed = everFramed = true;
    }

    /// <summary>Points the avatar's eyes at a direction — the profile's glance.</summary>
    void Aim(Vector2 look)
    {
        if (eyes == null || eyesOverride == null || cam == null) return;
        look = new Vector2(Mathf.Clamp(look.x, -4f, 4f), Mathf.Clamp(look.y, -4f, 4f));
        var depth = Vector3.Distance(cam.transform.position, headCenter);
        // Look of ±1 reaches the viewport edge, and the ±4 clamp allows two and a half widths past
        // centre. The point sits at 0.45 of the camera-to-head distance, in front of the face.
        var target = cam.ViewportToWorldPoint(new Vector3(0.5f + look.x * 0.5f, 0.5f + look.y * 0.5f, depth * 0.45f));
        pointer.transform.position = target;
        eyesOverride.Invoke(eyes, new object[] { target, 0.2f, pointer });
    }

    internal void Dispose()
    {
        try
        {
            if (cam != null)
            {
                var own = cam.targetTexture;
                cam.targetTexture = null;
                // Only a foreign texture named like this class's own is destroyed. Its own texture
                // is released just below.
                if (own != null && own != rt && own.name.StartsWith("BoxInfo")) { own.Release(); UnityEngine.Object.Destroy(own); }
            }
        }
        catch
        {
            // Already gone — nothing left to restore.
        }
        if (holder != null) UnityEngine.Object.Destroy(holder);
        // Alive turns false at once, though Destroy itself only finishes at the end of the frame.
        holder = null;
        if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); rt = null; }
        if (Target != null)
        {
            Target.texture = null;
            Target.color = new Color(1f, 1f, 1f, 0f);
        }
    }
}
