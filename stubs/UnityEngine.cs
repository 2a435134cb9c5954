/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, URP's Light2D). It is not
 * the engine: it keeps game objects and components in memory, runs their Start, Update and OnGUI
 * when the host calls Engine.Frame, and records each drawn IMGUI control as a line of text so a
 * host can print the screen, click a control by its label, press keys and type into a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, LeftShift = 304, Mouse0 = 323 }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        /// <summary>
        /// Unity measures the full three-dimensional distance, but this stub converts both points
        /// to Vector2, so the z difference is dropped: (0,0,0) to (0,0,5) gives 0 here and 5 in
        /// Unity.
        /// </summary>
        public static float Distance(Vector3 a, Vector3 b) => Vector2.Distance(a, b);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
        /// <summary>
        /// The angles are ignored and identity is always returned, unlike Unity, which builds the
        /// rotation from them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => identity;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static Color operator *(Color c, Color d) => new Color(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a);
        /// <summary>
        /// This stub compares the four channels exactly, unlike Unity, whose Color equality accepts
        /// a tiny difference through its Vector4 comparison.
        /// </summary>
        public static bool operator ==(Color c, Color d) => c.Equals(d);
        public static bool operator !=(Color c, Color d) => !c.Equals(d);
        public override bool Equals(object o) => o is Color d && r == d.r && g == d.g && b == d.b && a == d.a;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        private static byte B(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.clear;
            // Only "#RRGGBB" and "#RRGGBBAA" are read here, unlike Unity, which also takes the
            // short "#RGB" and "#RGBA" forms and color names such as "red".
            if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9))
            {
                return false;
            }
            if (!uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out uint v))
            {
                return false;
            }
            if (s.Length == 7)
            {
                v = (v << 8) | 0xFF;
            }
            c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) =>
            $"{Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255):X2}";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Min(params int[] values) => values.Min();
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Abs(float v) => Math.Abs(v);
        /// <summary>
        /// This is a smooth sine wave over x and y, not gradient noise as in Unity, so nearby
        /// points follow one regular pattern.
        /// </summary>
        public static float PerlinNoise(float x, float y) => 0.5f + 0.5f * (float)Math.Sin(x * 1.7f + y * 3.1f);
        public const float PI = (float)Math.PI;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static float value => (float)Rng.NextDouble();
        public static float Range(float lo, float hi) => lo + (hi - lo) * value;
        public static int Range(int lo, int hi) => hi <= lo ? lo : Rng.Next(lo, hi);
    }

    public static class Time
    {
        /// <summary>
        /// These values move only when Engine.Frame runs, by a fixed 1/60 of a second each frame,
        /// unlike Unity, which measures real time.
        /// </summary>
        public static float time, unscaledTime, realtimeSinceStartup, deltaTime = 1f / 60f, unscaledDeltaTime = 1f / 60f;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed unless the host assigns it; nothing here follows a window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Debug
    {
        public static void Log(object o) => Console.WriteLine(o);
        public static void LogWarning(object o) => Console.WriteLine(o);
        public static void LogError(object o) => Console.WriteLine(o);
    }

    public static class Application
    {
        public static string version = "stub";
        public static bool isFocused = true;
    }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// The object counts as null at once here, unlike Unity, which waits for the end of the
        /// frame; the children's GameObjects are not destroyed or removed from the scene list
        /// either, unlike Unity, and OnDestroy is never called.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                GameObject.All.Remove(go);
                foreach (Component c in go.components) c.destroyed = true;
            }
        }
        public static void DontDestroyOnLoad(Object o) { }
        // A GameObject copy is a new scene object with copies of its components and children.
        public static T Instantiate<T>(T original) where T : Object => original is GameObject g ? (T)(Object)g.Clone() : (T)original.MemberwiseClone();
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) return null;
            T copy = Instantiate(original);
            if (copy is GameObject go) go.transform.SetParent(parent, false);
            return copy;
        }
        // A delayed destroy: the object goes at the first frame after t seconds.
        public static void Destroy(Object o, float t) => Engine.Later(t, () => Destroy(o));
        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Components().OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only this object's own flag is changed: its children keep running in Engine.Frame and no
        /// OnEnable or OnDisable is called, unlike Unity, where an inactive parent makes its whole
        /// hierarchy inactive.
        /// </summary>
        public void SetActive(bool v) => activeSelf = v;
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Call(mb, "Awake");
            return c;
        }
        internal GameObject Clone()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            copy.transform.rotation = transform.rotation;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                var k = Instantiate(c);
                k.gameObject = copy;
                copy.components.Add(k);
                if (k is MonoBehaviour mb) mb.started = false;
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        /// <summary>
        /// includeInactive is ignored, so inactive children are searched too, unlike Unity's
        /// default, which skips them.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponent<T>() is T t && t != null ? t : transform.children.Select(x => x.gameObject.GetComponentInChildren<T>()).FirstOrDefault(x => x != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            // Only the parents' positions are added; their rotation and scale are not applied,
            // unlike Unity.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localEulerAngles { get; set; }
        /// <summary>
        /// The euler angles are a separate stored value that rotation never changes and that never
        /// changes rotation, unlike Unity, where both describe the same orientation.
        /// </summary>
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// Both names share one field, unlike Unity, where reading material makes a private copy
        /// for this renderer.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public string sortingLayerName { get; set; }
        public Material material { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        /// <summary>
        /// The source material's properties are not copied, unlike Unity, so the new material
        /// starts white and empty.
        /// </summary>
        public Material(Material m) { }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string property, float value) => _floats[property] = value;
    }

    public class Shader : Object
    {
        /// <summary>
        /// A shader is made for any name, so this never returns null, unlike Unity for a name it
        /// does not know.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                var t = new Texture2D(4, 4);
                t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return t;
            }
        }
        /// <summary>
        /// A wrong-sized array is copied as far as it fits, unlike Unity, which throws.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        /// <summary>
        /// Coordinates outside the texture are ignored here and clamped by GetPixel whatever
        /// wrapMode says, unlike Unity, which clamps or repeats them by the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var block = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) block[j * w + i] = GetPixel(x + i, y + j);
            return block;
        }
        // Reads an 8-bit RGB or RGBA PNG (not interlaced), as ImageConversion.LoadImage does.
        public bool LoadImage(byte[] png)
        {
            // JPEG files and other PNG layouts are refused here, though Unity loads them.
            if (png == null || png.Length < 33 || png[1] != 'P') return false;
            var idat = new System.IO.MemoryStream();
            int w = 0, h = 0, channels = 4;
            for (int at = 8; at + 8 <= png.Length;)
            {
                int len = (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
                string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
                if (type == "IHDR")
                {
                    w = (png[at + 8] << 24) | (png[at + 9] << 16) | (png[at + 10] << 8) | png[at + 11];
                    h = (png[at + 12] << 24) | (png[at + 13] << 16) | (png[at + 14] << 8) | png[at + 15];
                    if (png[at + 16] != 8 || (png[at + 17] != 2 && png[at + 17] != 6)) return false;
                    channels = png[at + 17] == 6 ? 4 : 3;
                }
                if (type == "IDAT") idat.Write(png, at + 8, len);
                at += len + 12;
            }
            idat.Position = 0;
            var raw = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] d = raw.ToArray();
            int stride = w * channels;
            byte[] prev = new byte[stride], cur = new byte[stride];
            width = w; height = h; _pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = d[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int pred = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                    cur[i] = (byte)(d[y * (stride + 1) + 1 + i] + pred);
                }
                for (int x = 0; x < w; x++)
                    _pixels[(h - 1 - y) * w + x] = new Color(cur[x * channels] / 255f, cur[x * channels + 1] / 255f, cur[x * channels + 2] / 255f, channels == 4 ? cur[x * channels + 3] / 255f : 1f);
                (prev, cur) = (cur, prev);
            }
            return true;
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        /// <summary>
        /// The pivot is ignored and border stays zero, unlike Unity, which keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset)
        {
            Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        /// <summary>
        /// Nothing is heard: the clip name is only logged, and volume and distance have no effect.
        /// </summary>
        public void Play() => Engine.Log($"[sound] {clip?.name}");
        public void PlayOneShot(AudioClip c, float volume = 1f) => Engine.Log($"[sound] {c?.name}");
    }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>The game's resources by path; the host adds the ones a run has.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static Object Load(string path) => Assets.TryGetValue(path, out var o) ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        /// <summary>
        /// Inactive objects and assets are left out, because this simply forwards to
        /// FindObjectsOfType, unlike Unity, which includes both.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Texture2D[] scaledBackgrounds;
        public Color textColor = Color.black;
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText, stretchWidth, stretchHeight;
        public float fixedWidth, fixedHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public string name = "";
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; name = other.name;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, scaledBackgrounds = s.scaledBackgrounds, textColor = s.textColor };
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle();
        /// <summary>Draws the style's frame only; the text recording has nothing to keep of it.</summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        // Text is measured as a monospace grid: each character is 0.6 of the font size wide.
        public Vector2 CalcSize(GUIContent c) =>
            new Vector2((c?.text ?? "").Length * (fontSize > 0 ? fontSize : 13) * 0.6f + padding.horizontal, lineHeight + padding.vertical);
        public float CalcHeight(GUIContent c, float width)
        {
            float w = Math.Max(1f, width - padding.horizontal);
            int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling(CalcSize(c).x / w)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        /// <summary>
        /// A new empty style with only this name is made, unlike Unity, which looks the name up in
        /// the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };
    }

    public class GUISettings
    {
        public Color cursorColor = Color.white, selectionColor = Color.white;
        public float cursorFlashSpeed;
    }

    public class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle(),
            window = new GUIStyle(), toggle = new GUIStyle(), scrollView = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle(),
            verticalSlider = new GUIStyle(), verticalSliderThumb = new GUIStyle(), horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle(),
            horizontalScrollbarLeftButton = new GUIStyle(), horizontalScrollbarRightButton = new GUIStyle(), verticalScrollbar = new GUIStyle(),
            verticalScrollbarThumb = new GUIStyle(), verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle[] customStyles = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition;
        public int button;
        public EventModifiers modifiers;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp;
        public void Use() => type = EventType.Used;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Held.Contains(k) || Down.Contains(k);
        /// <summary>
        /// This is always false here; mouse clicks reach controls only through Engine.PendingClick.
        /// </summary>
        public static bool GetMouseButtonDown(int b) => false;
        public static bool anyKeyDown => Down.Count > 0;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public delegate void WindowFunction(int id);

    // Immediate-mode GUI: each control adds a line to the frame's record. A button whose label
    // matches the pending click returns true once, as does a button without a label by its number
    // among the buttons ("#3"), and the last button under the first label that matches (found in the
    // mouse pass, clicked in the next one). A text field takes the pending text when it is the focused
    // control (a click on its name focuses it), or the first field drawn when nothing is focused.
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool changed { get; set; }
        private static string _nextName;
        private static string _focused = "";
        private static int _indent;
        internal static readonly List<Rect> Buttons = new List<Rect>();
        internal static int ButtonHit = -1;

        internal static string Indent => new string(' ', _indent * 2);
        internal static void Record(string line) => Engine.Screen.Add(Indent + line + (enabled ? "" : " (disabled)"));
        internal static string Text(GUIContent c) => c?.text ?? "";

        internal static bool Clicked(string label)
        {
            if (!enabled || Engine.PendingClick == null || Engine.PendingClick != label) return false;
            Engine.PendingClick = null;
            Engine.ClickTaken = true;
            changed = true;
            return true;
        }

        internal static string Field(string text, string kind)
        {
            string name = _nextName;
            _nextName = null;
            Record($"{kind}{(name != null ? " " + name : "")} {{{text}}}");
            // A click on a named field by its name gives it the focus.
            if (name != null && Clicked(name)) _focused = name;
            if (enabled && Engine.PendingText != null && (name == null ? _focused == "" : name == _focused))
            {
                text = Engine.PendingText;
                Engine.PendingText = null;
                changed = true;
            }
            return text;
        }

        public static void Label(Rect r, string text) => Label(r, new GUIContent(text), skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent c) => Label(r, c, skin.label);
        public static void Label(Rect r, GUIContent c, GUIStyle style)
        {
            if (string.IsNullOrEmpty(Text(c))) return;
            Record(Text(c));
            int under = Text(c) == Engine.PendingClick ? Buttons.FindLastIndex(b => b.Contains(r.center)) : -1;
            if (under >= 0 && ButtonHit < 0) ButtonHit = under;
        }
        public static void Box(Rect r, string text) => Box(r, new GUIContent(text), skin.box);
        public static void Box(Rect r, string text, GUIStyle style) => Box(r, new GUIContent(text), style);
        public static void Box(Rect r, GUIContent c, GUIStyle style) { if (!string.IsNullOrEmpty(Text(c))) Record(Text(c)); }
        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent c) => Button(r, c, skin.button);
        public static bool Button(Rect r, GUIContent c, GUIStyle style)
        {
            // A button without a label (an icon, a row) is shown and clicked by its number.
            Buttons.Add(r);
            string label = Text(c) != "" ? Text(c) : "#" + Buttons.Count;
            Record($"[{label}]");
            if (Text(c) != "" || Buttons.Count - 1 != ButtonHit) return Clicked(label);
            ButtonHit = -1;
            return Clicked(Engine.PendingClick);
        }
        public static bool Toggle(Rect r, bool value, string text) => Toggle(r, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, new GUIContent(text), style);
        public static bool Toggle(Rect r, bool value, GUIContent c, GUIStyle style)
        {
            Record($"[{(value ? "x" : " ")}] {Text(c)}");
            return Clicked(Text(c)) ? !value : value;
        }
        public static string TextField(Rect r, string text) => Field(text, "field");
        public static string TextField(Rect r, string text, GUIStyle style) => Field(text, "field");
        /// <summary>
        /// maxLength is ignored, so typed text is never cut to it, unlike Unity.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => Field(text, "field");
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect coords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect coords, bool alphaBlend) { }
        public static Rect Window(int id, Rect r, WindowFunction func, string title) => Window(id, r, func, new GUIContent(title), skin.window);
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style) => Window(id, r, func, new GUIContent(title), style);
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title, GUIStyle style)
        {
            Record($"== {Text(title)} ==");
            _indent++;
            try { func(id); }
            finally { _indent--; }
            // The rect is returned unchanged, so windows never move here.
            return r;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
        public static void BringWindowToFront(int id) { }
        public static void FocusWindow(int id) { }
        public static void UnfocusWindow() { }
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        public static void BeginClip(Rect r) { }
        public static void BeginClip(Rect r, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) { }
        public static void EndClip() { }
        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused;
        public static void FocusControl(string name) => _focused = name ?? "";
    }

    public static class GUILayout
    {
        /// <summary>
        /// Every layout control is drawn in this one fixed rect at the origin and all layout
        /// options are ignored, unlike Unity, which places each one in its own slot; a label
        /// therefore matches any layout button under it.
        /// </summary>
        private static readonly Rect Area = new Rect(0, 0, 100, 20);
        public static GUILayoutOption Width(float w) => new GUILayoutOption("w", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("h", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("minw", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("maxw", w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("minh", h);
        public static GUILayoutOption MaxHeight(float h) => new GUILayoutOption("maxh", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("ew", e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption("eh", e ? 1 : 0);
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Label(Area, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Label(Area, text, style);
        public static void Label(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Label(Area, c, style);
        public static void Label(Texture t, params GUILayoutOption[] o) { }
        public static void Label(Texture t, GUIStyle style, params GUILayoutOption[] o) { }
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Box(Area, text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Box(Area, text, style);
        public static void Box(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Box(Area, c, style);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(Area, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Button(Area, text, style);
        public static bool Button(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Button(Area, c, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUI.Toggle(Area, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Toggle(Area, value, text, style);
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.TextField(Area, text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.TextField(Area, text, style);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => GUI.TextField(Area, text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o) => GUI.TextField(Area, text, style);
        public static void Space(float px) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position comes back unchanged, so nothing scrolls here.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) => pos;
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle style, params GUILayoutOption[] o) => pos;
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) => pos;
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) => pos;
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg, params GUILayoutOption[] o) => pos;
        public static void EndScrollView() { }
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void EndArea() { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
        public static Rect GUIToScreenRect(Rect r) => r;
    }

    public struct SortingLayer
    {
        public int id;
        public string name;
        public static SortingLayer[] layers = { new SortingLayer { id = 0, name = "Default" } };
        public static string IDToName(int id) => layers.FirstOrDefault(l => l.id == id).name;
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] o) => GetRect(style.CalcSize(content).x, style.lineHeight, o);
        // Controls have no places here: the last rect is the last one handed out, as wide as a
        // window's column when it expands.
        private static Rect _last = new Rect(0, 0, 100, 20);
        public static Rect GetLastRect() => _last;
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) => _last = new Rect(0, 0, o.Any(x => x.kind == "ew" && x.value > 0) ? 400 : w, h);
    }

    // The engine loop a host drives: time, key presses, pending clicks and typing, the screen
    // record of the last OnGUI pass and the log lines printed since the last look.
    public static class Engine
    {
        public static readonly List<string> Screen = new List<string>();
        public static readonly List<string> Output = new List<string>();
        private static readonly List<(float at, Action action)> Timers = new List<(float, Action)>();
        internal static void Later(float seconds, Action action) => Timers.Add((Time.time + seconds, action));
        public static string PendingClick;
        public static string PendingText;
        public static bool ClickTaken;

        public static void Log(string line)
        {
            Output.Add(line);
            Console.WriteLine(line);
        }

        internal static IEnumerable<Component> Components() =>
            GameObject.All.ToList().Where(g => g.activeSelf).SelectMany(g => g.components.ToList()).Where(c => !c.destroyed);

        internal static void Call(object target, string method)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null || m.GetParameters().Length != 0) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Log($"[engine] {target.GetType().Name}.{method} threw: {e.InnerException}"); }
        }

        public static void PressKey(KeyCode key) => Input.Down.Add(key);

        // One frame: the network's waiting messages, Start once, Update, then OnGUI for a key event
        // if a key went down, a mouse event if a click is pending, Layout, and Repaint, whose
        // controls become the screen record.
        public static void Frame()
        {
            CUCoreLib.Networking.MultiplayerApi.Pump();
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.realtimeSinceStartup += Time.unscaledDeltaTime;
            List<MonoBehaviour> behaviours = Components().OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in behaviours) Call(b, "Update");
            var due = Timers.Where(t => t.at <= Time.time).ToList();
            Timers.RemoveAll(due.Contains);
            foreach (var t in due) t.action();
            foreach (KeyCode k in Input.Down)
            {
                Gui(new Event { type = EventType.KeyDown, keyCode = k }, record: false);
            }
            Screen.Clear();
            ClickTaken = false;
            if (PendingClick != null) Gui(new Event { type = EventType.MouseDown }, record: false);
            Gui(new Event { type = EventType.Layout }, record: false);
            Gui(new Event { type = EventType.Repaint }, record: true);
            Input.Down.Clear();
            PendingClick = PendingText = null;
            GUI.ButtonHit = -1;
        }

        private static void Gui(Event e, bool record)
        {
            List<string> saved = record ? null : Screen.ToList();
            e.mousePosition = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            Event.current = e;
            GUI.Buttons.Clear();
            foreach (MonoBehaviour b in Components().OfType<MonoBehaviour>().Where(b => b.enabled)) Call(b, "OnGUI");
            if (!record)
            {
                Screen.Clear();
                Screen.AddRange(saved);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    // Requests go out through System.Net.Http. The host's frames don't keep real time, so
    // SendWebRequest waits for the answer and isDone is true from the next frame on.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient();
        private System.Threading.Tasks.Task _task;
        public string url { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isDone => _task != null && _task.IsCompleted;
        public float downloadProgress => isDone ? 1f : 0f;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        // The releases API is not called here: RELEASES_HOST (by default http://localhost:8787)
        // takes the place of its host, so a local server can answer.
        public static UnityWebRequest Get(string url) => new UnityWebRequest { url = Releases(url) };
        private static string Releases(string url)
        {
            const string api = "https://api.github.com/";
            if (!url.StartsWith(api, StringComparison.OrdinalIgnoreCase)) return url;
            return (Environment.GetEnvironmentVariable("RELEASES_HOST") ?? "http://localhost:8787").TrimEnd('/') + "/" + url.Substring(api.Length);
        }
        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _task = System.Threading.Tasks.Task.Run(Run);
            _task.Wait();
            return new UnityWebRequestAsyncOperation(this);
        }
        private async System.Threading.Tasks.Task Run()
        {
            try
            {
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                foreach (var h in _headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // A zero timeout gives a 100-second limit here, unlike Unity, where zero means no
                // limit.
                using var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? timeout * 1000 : 100000);
                using var resp = await Client.SendAsync(req, cts.Token);
                responseCode = (long)resp.StatusCode;
                downloadHandler.data = await resp.Content.ReadAsByteArrayAsync();
                result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!resp.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode}";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest r) { webRequest = r; }
        public bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Light2D : Behaviour
    {
        public enum LightType { Parametric, Freeform, Sprite, Point, Global }
        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerRadius { get; set; }
        public bool shadowsEnabled { get; set; }
        public int blendStyleIndex { get; set; }
        public float falloffIntensity { get; set; } = 0.5f;
    }
}
