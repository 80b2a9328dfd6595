// Stand-in for the Unity engine (UnityEngine and its UI, Audio, Networking, SceneManagement and
// EventSystems parts), which can't run here. It keeps the objects, their hierarchy and lifetime,
// runs a frame loop (Awake, Start, Update, coroutines, LateUpdate, the canvases' event, OnGUI),
// and does the math, the ray tests, the camera projection and the UI layout for real. It renders
// nothing: GUI.DrawTexture is recorded, audio is not decoded. Engine is the handle the host
// (example/) drives it with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Compares exactly here. Unity's Vector2 == counts vectors as equal when their squared
        /// distance is under 1e-10, as Vector3 == does here.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        /// <summary>
        /// Any index other than 0 or 1 reads z here; Unity throws IndexOutOfRangeException for an
        /// index outside 0 to 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward gives (0, 0, 0.5, 0) here: f, r and u are all zero, so only the last
            // branch applies and s2 is 2. Unity logs that the viewing vector is zero and returns
            // identity.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-8f) r = Vector3.Cross(Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22;
            if (tr > 0f)
            {
                float s = MathF.Sqrt(tr + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            float s2 = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
        }
    }

    // Affine only: the rows (a b c d), (e f g h), (i j k l) over an implied (0 0 0 1).
    public struct Matrix4x4
    {
        private float a, b, c, d, e, f, g, h, i, j, k, l;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f), y = q * new Vector3(0f, s.y, 0f), z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4 { a = x.x, b = y.x, c = z.x, d = pos.x, e = x.y, f = y.y, g = z.y, h = pos.y, i = x.z, j = y.z, k = z.z, l = pos.z };
        }

        public static Matrix4x4 operator *(Matrix4x4 m, Matrix4x4 n) => new Matrix4x4
        {
            a = m.a * n.a + m.b * n.e + m.c * n.i, b = m.a * n.b + m.b * n.f + m.c * n.j, c = m.a * n.c + m.b * n.g + m.c * n.k, d = m.a * n.d + m.b * n.h + m.c * n.l + m.d,
            e = m.e * n.a + m.f * n.e + m.g * n.i, f = m.e * n.b + m.f * n.f + m.g * n.j, g = m.e * n.c + m.f * n.g + m.g * n.k, h = m.e * n.d + m.f * n.h + m.g * n.l + m.h,
            i = m.i * n.a + m.j * n.e + m.k * n.i, j = m.i * n.b + m.j * n.f + m.k * n.j, k = m.i * n.c + m.j * n.g + m.k * n.k, l = m.i * n.d + m.j * n.h + m.k * n.l + m.l,
        };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(a * p.x + b * p.y + c * p.z + d, e * p.x + f * p.y + g * p.z + h, i * p.x + j * p.y + k * p.z + l);

        public Matrix4x4 inverse
        {
            get
            {
                float det = a * (f * k - g * j) - b * (e * k - g * i) + c * (e * j - f * i);
                if (MathF.Abs(det) < 1e-12f) return default;
                float r = 1f / det;
                var m = new Matrix4x4
                {
                    a = (f * k - g * j) * r, b = (c * j - b * k) * r, c = (b * g - c * f) * r,
                    e = (g * i - e * k) * r, f = (a * k - c * i) * r, g = (c * e - a * g) * r,
                    i = (e * j - f * i) * r, j = (b * i - a * j) * r, k = (a * f - b * e) * r,
                };
                m.d = -(m.a * d + m.b * h + m.c * l);
                m.h = -(m.e * d + m.f * h + m.g * l);
                m.l = -(m.i * d + m.j * h + m.k * l);
                return m;
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        private void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }

        // The box around the eight corners of a local box taken through a matrix.
        internal static Bounds Around(Matrix4x4 m, Vector3 c, Vector3 size)
        {
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int n = 0; n < 8; n++)
                b.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(size * 0.5f, new Vector3((n & 1) == 0 ? -1 : 1, (n & 2) == 0 ? -1 : 1, (n & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static implicit operator Color32(Color c) => new Color32(Color32.Byte(c.r), Color32.Byte(c.g), Color32.Byte(c.b), Color32.Byte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        internal static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => $"{Color32.Byte(c.r):X2}{Color32.Byte(c.g):X2}{Color32.Byte(c.b):X2}";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => MathF.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Pow(float v, float p) => MathF.Pow(v, p);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Tan(float v) => MathF.Tan(v);
        public static float Ceil(float v) => MathF.Ceiling(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
    }

    public static class Random
    {
        // Seeded, so a run of the example can be repeated.
        private static readonly System.Random rng = new System.Random(1);
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Takes effect at once here and ignores fullscreen; Unity switches resolution only when
        /// the current frame has finished.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    // What the player does in one frame; the host sets it and the engine clears it when the
    // frame ends. The mouse stays where it was put.
    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly bool[] buttons = new bool[3];
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < buttons.Length && buttons[button];
        public static void PressKey(KeyCode key) => down.Add(key);
        public static void PressMouse(int button) => buttons[button] = true;

        internal static void EndFrame()
        {
            down.Clear();
            Array.Clear(buttons);
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName;

        public Object() { Engine.Live.Add(this); }

        public virtual string name { get => objectName ?? ""; set => objectName = value; }

        // Like Unity's: a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>
        /// Reference equality only, so a destroyed object's Equals(null) is false here. Unity's
        /// Equals treats a destroyed object as null, as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object o) { if (!(o is null)) Engine.Doomed.Add(o); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // For a child this keeps the child's whole root hierarchy. Unity accepts only root
            // objects, or components on them, and logs a warning for a child.
            if (go != null) go.transform.root.gameObject.home = Engine.Kept;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var source = (original as GameObject) ?? (original as Component)?.gameObject;
            var copy = Engine.Clone(source, parent, instantiateInWorldSpace);
            return original is GameObject ? copy as T : copy.GetComponent<T>();
        }

        /// <summary>
        /// The sort mode is ignored and objects come in creation order, where Unity sorts by
        /// instance ID when asked. Only components are found, so asking for GameObject gives an
        /// empty array, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live.OfType<T>().Where(o => !o.destroyed && o is Component c && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        [NonSerialized] internal Scene home = Engine.Active;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => transform.root.gameObject.home;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Activating runs Awake on scripts not yet awake but never calls OnEnable, and
            // deactivating calls no OnDisable; Unity calls both.
            if (activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            // A canvas or a graphic needs a RectTransform, which takes the Transform's place.
            if ((typeof(Canvas).IsAssignableFrom(t) || typeof(Graphic).IsAssignableFrom(t)) && !(transform is RectTransform))
                transform.BecomeRect();
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>()
        {
            foreach (Component c in owner.components) if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>() => owner.components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.GetComponents<T>());
                foreach (Transform ch in t.children) Walk(ch);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: turning it on or off calls no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awake, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    public class Coroutine { }

    // Done as soon as it's made: nothing here waits.
    public class AsyncOperation { }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            // The world pose is read only when it has to be kept.
            (Vector3 pos, Quaternion rot, Vector3 scale) = worldPositionStays ? (position, rotation, lossyScale) : default;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }

        public void SetAsFirstSibling() { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(0, this); }
        public void SetAsLastSibling() { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Add(this); }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public Matrix4x4 localToWorldMatrix =>
            parentT == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentT.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);

        // Unity swaps the Transform for a RectTransform when a UI component arrives.
        internal void BecomeRect()
        {
            var rt = new RectTransform { localPosition = localPosition, localRotation = localRotation, localScale = localScale };
            owner.components[0] = rt;
            rt.owner = owner;
            rt.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = rt;
            rt.children = children;
            foreach (Transform ch in children) ch.parentT = rt;
            destroyed = true;
            Engine.Live.Remove(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Rect rect { get { Layout(out _, out _, out Rect r); return r; } }

        // Where this rectangle sits on screen: the screen point of its pivot, the screen pixels one
        // of its own units takes, and its rectangle around the pivot in its own units. False when
        // it hangs from no screen-space canvas.
        internal bool Layout(out Vector2 origin, out Vector2 scale, out Rect local)
        {
            Canvas canvas = GetComponent<Canvas>();
            var up = parent as RectTransform;
            if (canvas != null && up == null)
            {
                float s = canvas.ScaleFactor();
                var size = new Vector2(Screen.width / s, Screen.height / s);
                origin = new Vector2(Screen.width / 2f, Screen.height / 2f);
                scale = new Vector2(s, s);
                local = new Rect(-size.x / 2f, -size.y / 2f, size.x, size.y);
                return canvas.renderMode == RenderMode.ScreenSpaceOverlay;
            }
            if (up == null)
            {
                origin = Vector2.zero;
                scale = new Vector2(localScale.x, localScale.y);
                local = new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
                return false;
            }
            bool shown = up.Layout(out Vector2 po, out Vector2 ps, out Rect pr);
            Vector2 lo = pr.min + Vector2.Scale(anchorMin, pr.size), hi = pr.min + Vector2.Scale(anchorMax, pr.size);
            Vector2 sz = hi - lo + sizeDelta;
            Vector2 at = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition;
            origin = po + Vector2.Scale(ps, at);
            scale = Vector2.Scale(ps, new Vector2(localScale.x, localScale.y));
            local = new Rect(-pivot.x * sz.x, -pivot.y * sz.y, sz.x, sz.y);
            return shown;
        }

        // On a screen-space overlay canvas, world space is screen pixels.
        public void GetWorldCorners(Vector3[] corners)
        {
            Layout(out Vector2 o, out Vector2 s, out Rect r);
            Vector2 P(float x, float y) => o + Vector2.Scale(s, new Vector2(x, y));
            corners[0] = P(r.xMin, r.yMin);
            corners[1] = P(r.xMin, r.yMax);
            corners[2] = P(r.xMax, r.yMax);
            corners[3] = P(r.xMax, r.yMin);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored and the result is always true here. For a camera or world-space canvas,
        /// Unity projects through cam and returns false when the point misses the rectangle's
        /// plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.Layout(out Vector2 o, out Vector2 s, out _);
            localPoint = new Vector2((screenPoint.x - o.x) / s.x, (screenPoint.y - o.y) / s.y);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public RenderMode renderMode;
        public int sortingOrder;
        internal static void Render() => willRenderCanvases?.Invoke();

        internal float ScaleFactor()
        {
            var scaler = GetComponent<CanvasScaler>();
            // Only ScaleWithScreenSize changes the factor here. Unity also scales in its other two
            // modes, by the scaler's scale factor or by the screen's DPI.
            if (scaler == null || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
            float w = MathF.Log2(Screen.width / scaler.referenceResolution.x), h = MathF.Log2(Screen.height / scaler.referenceResolution.y);
            return MathF.Pow(2f, w + (h - w) * scaler.matchWidthOrHeight);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;

        public static Camera main =>
            Engine.Live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        private float Width => targetTexture != null ? targetTexture.width : Screen.width;
        private float Height => targetTexture != null ? targetTexture.height : Screen.height;
        private float Slope => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        // Pixels from the bottom left, and the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float aspect = Width / Height;
            return new Vector3((v.x / (v.z * Slope * aspect) * 0.5f + 0.5f) * Width, (v.y / (v.z * Slope) * 0.5f + 0.5f) * Height, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float aspect = Width / Height;
            var local = new Vector3((v.x - 0.5f) * 2f * v.z * Slope * aspect, (v.y - 0.5f) * 2f * v.z * Slope, v.z);
            return transform.position + transform.rotation * local;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        // Against each collider's world box. A ray that starts inside a box doesn't hit it, as
        // in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // layerMask is ignored, so every collider is tested whatever its layer; Unity leaves
            // out colliders on layers the mask excludes.
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Engine.Live.OfType<Collider>())
            {
                if (c.destroyed || !c.enabled || !c.gameObject.activeInHierarchy || !c.gameObject.scene.IsValid()) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = origin[i], dir = d[i], lo = b.min[i], hi = b.max[i];
                    if (MathF.Abs(dir) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / dir, t2 = (hi - o) / dir;
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (miss || near > far || near < 0f || near > maxDistance) continue;
                hits.Add(new RaycastHit { collider = c, distance = near, point = origin + d * near });
            }
            return hits.ToArray();
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Bounds.Around(transform.localToWorldMatrix, center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => Bounds.Around(transform.localToWorldMatrix, center, Vector3.one * radius * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public override Bounds bounds => Bounds.Around(transform.localToWorldMatrix, center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh == null ? new Bounds(transform.position, Vector3.zero)
            : Bounds.Around(transform.localToWorldMatrix, sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds;
        public Bounds bounds => Bounds.Around(transform.localToWorldMatrix, localBounds.center, localBounds.size);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        /// <summary>
        /// The shader argument is dropped here; a Unity material keeps it as its shader.
        /// </summary>
        public Material(Shader shader) { }
        public Material(Material source)
        {
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetFloat(int id, float v) => values[id] = v;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Reads a PNG's size from its header; the picture itself stays a blank placeholder.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            int w = Big(16), h = Big(20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// pivot and pixelsPerUnit are dropped here; a Unity sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        // What the last repaint drew, for the host's screen print.
        public static readonly List<(Rect rect, Texture texture)> Drawn = new List<(Rect, Texture)>();
        public static void DrawTexture(Rect position, Texture image)
        {
            if (Event.current?.type == EventType.Repaint && image != null) Drawn.Add((position, image));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Straight lines between the keys.
    public class AnimationCurve
    {
        private readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys.OrderBy(k => k.time).ToArray();
        /// <summary>
        /// In Unity, Keyframe(time, value) gives flat tangents, so Unity eases between keys where
        /// this draws a straight line. A quarter of the way from 0 to 1, this gives 0.25 and Unity
        /// about 0.16; halfway, both give 0.5.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("A clip needs samples, channels and a frequency.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            // A read past the clip's end stops there; Unity's GetData wraps round and goes on from
            // the clip's start.
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Plays nothing: it records each shot and says so on standard output.
    public sealed class AudioSource : Behaviour
    {
        public static readonly List<(string clip, float volume)> Played = new List<(string, float)>();
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;
        public bool bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Played.Add((clip.name, volume * volumeScale));
            Console.WriteLine($"[Sound] played '{clip.name}' at {volume * volumeScale:0.00}" +
                (outputAudioMixerGroup != null ? " through " + outputAudioMixerGroup.name : ""));
        }
    }

    // The host's handle on the engine: the live objects, the frame loop, scenes and assets.
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly Scene Kept = new Scene(-1, "DontDestroyOnLoad");
        internal static Scene Active = new Scene(1, "Level 1");
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // An asset (a prefab): in no scene, so it never runs and FindObjectsByType skips it.
        public static void MakeAsset(GameObject go) => go.home = default;

        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            List<MonoBehaviour> all = Live.OfType<MonoBehaviour>().ToList();
            foreach (var b in all) if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in all) if (Runs(b)) Call(b, "Update");
            foreach (var (owner, routine) in routines.ToList())
            {
                if (owner.destroyed) { routines.Remove((owner, routine)); continue; }
                // A routine whose script is disabled or whose object is inactive only pauses here
                // and resumes later. In Unity, deactivating the object stops its coroutines for
                // good, while disabling just the script leaves them running.
                if (!Runs(owner)) continue;
                // Each routine moves one step a frame here, whatever it yielded. Unity waits out a
                // yielded wait instruction or nested coroutine, whereas here one frame always
                // passes.
                if (!Step(owner, routine)) routines.Remove((owner, routine));
            }
            foreach (var b in all) if (Runs(b)) Call(b, "LateUpdate");
            Canvas.Render();
            GUI.Drawn.Clear();
            // OnGUI runs once a frame here, with a Repaint event only. Unity also calls it for a
            // Layout event and again for each input event, so no MouseDown event ever reaches it
            // here.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in all) if (Runs(b)) Call(b, "OnGUI");
            Event.current = null;
            EndOfFrame();
            Input.EndFrame();
        }

        // Every object of the old scene goes; what was kept, and the assets, stay.
        public static void LoadScene(string name)
        {
            // The old scene goes at once here. Unity's SceneManager.LoadScene finishes in the next
            // frame and raises sceneUnloaded and sceneLoaded as well as activeSceneChanged.
            Scene old = Active;
            foreach (GameObject go in Live.OfType<GameObject>().ToList())
                if (go.transform.parent == null && go.home.handle == old.handle) Object.Destroy(go);
            EndOfFrame();
            Active = new Scene(old.handle + 1, name);
            SceneManager.Changed(old, Active);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(owner, routine)) routines.Add((owner, routine));
            return new Coroutine();
        }

        private static bool Step(MonoBehaviour owner, IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Report(owner, "coroutine", e); return false; }
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && b.gameObject.scene.IsValid();

        internal static void Wake(GameObject go)
        {
            foreach (var b in go.transform.GetComponentsInChildren<MonoBehaviour>())
                if (!b.awake && go.scene.IsValid()) { b.awake = true; Call(b, "Awake"); }
        }

        private static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(b, method, e.InnerException); }
        }

        // Unity logs an exception a script throws and goes on with the frame.
        private static void Report(MonoBehaviour b, string where, Exception e) =>
            Console.WriteLine($"[Error:Unity] {b.GetType().Name}.{where}: {e}");

        private static void EndOfFrame()
        {
            // Nothing destroyed here gets OnDisable or OnDestroy, both of which Unity calls.
            while (Doomed.Count > 0)
            {
                Object o = Doomed[0];
                Doomed.RemoveAt(0);
                if (o.destroyed) continue;
                if (o is GameObject go) Kill(go);
                else if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); Live.Remove(c); }
                else { o.destroyed = true; Live.Remove(o); }
            }
        }

        private static void Kill(GameObject go)
        {
            foreach (Transform ch in go.transform.children.ToList()) Kill(ch.gameObject);
            go.transform.parentT?.children.Remove(go.transform);
            go.destroyed = true;
            Live.Remove(go);
            foreach (Component c in go.components) { c.destroyed = true; Live.Remove(c); }
        }

        // A copy of a hierarchy: the objects, their components' fields (the [NonSerialized] ones
        // left out, as Unity's serializer leaves them), with references into the original pointed at the copy, and arrays and
        // lists copied as Unity's serializer does.
        internal static GameObject Clone(GameObject source, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject src, Transform under)
            {
                // A copy keeps its source's name here; Unity adds (Clone) to the name of the
                // copied root.
                var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { tag = src.tag };
                go.active = src.active;
                map[src] = go;
                map[src.transform] = go.transform;
                CopyFields(src.transform, go.transform, null);
                if (under != null) go.transform.SetParent(under, false);
                foreach (Component c in src.components.Skip(1))
                {
                    if (c.destroyed) continue;
                    var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(cc);
                    map[c] = cc;
                }
                foreach (Transform ch in src.transform.children) Copy(ch.gameObject, go.transform);
                return go;
            }
            GameObject copy = Copy(source, null);
            foreach (var (from, to) in map.ToList()) if (from is Component c && !(from is Transform)) CopyFields(c, (Component)to, map);
            if (parent != null) copy.transform.SetParent(parent, worldStays);
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Every instance field that is neither [NonSerialized] nor readonly is copied, private
            // ones too; Unity's serializer copies a private field only when it has
            // [SerializeField]. A plain class object or a dictionary ends up shared between
            // original and copy here. Unity instead copies a [Serializable] object and leaves a
            // dictionary at the copy's own value.
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map != null && map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return v;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; }
        public string name { get; }
        public Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void Changed(Scene from, Scene to) => activeSceneChanged?.Invoke(from, to);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    // Fetches nothing and decodes no audio: every request ends in a data processing error.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.DataProcessingError;
            error = "audio decoding is not available here";
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest();
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => throw new InvalidOperationException(www.error);
    }
}

namespace UnityEngine.EventSystems
{
    // Plugin.cs imports this namespace and calls nothing in it; this keeps the import valid.
    public class EventSystem : MonoBehaviour { }
}
