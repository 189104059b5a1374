// Stand-in for Unity: objects, components and a transform hierarchy (world position = parent's + local,
// rotations kept as set), the vector, bounds and colour math that the calls need, Time, Screen, IMGUI that
// records the labels it would draw, TMPro's text, and a frame loop of its own (Frames). Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;
        internal bool kept;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public static void DontDestroyOnLoad(Object target) => target.kept = true;

        /// <summary>
        /// Destruction here is immediate and OnDestroy is never called, whereas Unity defers
        /// destruction to the end of the frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            obj.transform.SetParent(null, true);
            foreach (var child in obj.transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }

            obj.destroyed = true;
            obj.components.ForEach(c => c.destroyed = true);
            GameObject.all.Remove(obj);
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        /// <summary>
        /// Awake runs here even on an inactive object, and OnEnable and Start are never called,
        /// unlike Unity, which waits for activation and then calls all three.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
            {
                throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            }

            var withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = (T)(withPointer != null ? withPointer.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(typeof(T)));
            c.gameObject = this;
            components.Add(c);
            Frames.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour()
        {
        }

        // IL2CPP's constructor of an injected type; the stand-in gives every object a pointer of its own.
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        /// <summary>
        /// Kept apart from localRotation and from the parent's rotation in this stub, whereas in
        /// Unity each is derived from the other.
        /// </summary>
        public Quaternion rotation { get; set; }
        public int childCount => children.Count;

        /// <summary>
        /// The parent's rotation and scale are ignored here, unlike Unity, which applies them when
        /// converting between local and world positions.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        // Rotations turn about the vertical axis only (see Quaternion.LookRotation).
        public Vector3 forward => new(2 * (rotation.x * rotation.z + rotation.w * rotation.y),
            2 * (rotation.y * rotation.z - rotation.w * rotation.x), 1 - 2 * (rotation.x * rotation.x + rotation.y * rotation.y));

        /// <summary>
        /// Always world up in this stub, unlike Unity, where up turns with the rotation.
        /// </summary>
        public Vector3 up => Vector3.up;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Ignores rotation and scale, unlike Unity's world-space bounds.
        /// </summary>
        public Bounds bounds => new(transform.position + localBounds.center, localBounds.size);
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first active camera found, unlike Unity, which picks the camera tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.gameObject.activeInHierarchy);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.all.Concat<Object>(GameObject.all.SelectMany(g => g.components)).OfType<T>().ToArray();
    }

    public struct Vector2
    {
        public float x, y;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
            vector - planeNormal * ((vector.x * planeNormal.x + vector.y * planeNormal.y + vector.z * planeNormal.z) / planeNormal.sqrMagnitude);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Turns about the vertical axis only: the stand-in's objects never tilt.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var half = MathF.Atan2(forward.x, forward.z) / 2;
            return new Quaternion { y = MathF.Sin(half), w = MathF.Cos(half) };
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public void Encapsulate(Bounds other)
        {
            var lo = Vector3.Min(min, other.min);
            var hi = Vector3.Max(max, other.max);
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes in this stub, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Repaint = 7 }

    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow, Clip }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class GUIContent
    {
        public static readonly GUIContent none = new("");

        public GUIContent(string text) => this.text = text;

        public string text;
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new();
        public RectOffset border;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;

        // No font is loaded: an average glyph is half as wide as the font size.
        public Vector2 CalcSize(GUIContent content) => new() { x = content.text.Length * fontSize * 0.5f, y = fontSize * 1.2f };
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        private readonly int width;

        /// <summary>
        /// The format and mip chain arguments are ignored, and Apply does nothing, whereas Unity's
        /// Apply uploads the pixels to the GPU.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false);
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public void Apply()
        {
        }
    }

    /// <summary>IMGUI: nothing is drawn; each label's text is recorded for the current frame.</summary>
    public static class GUI
    {
        public static readonly List<string> Labels = new();

        public static Color color { get; set; } = new(1f, 1f, 1f, 1f);

        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }
    }

    /// <summary>
    /// The stand-in's own frame loop, 60 frames a second: each frame advances the time and calls Update,
    /// LateUpdate and OnGUI (with a Repaint event) on the active MonoBehaviours, by name, as Unity does.
    /// </summary>
    public static class Frames
    {
        public const float Rate = 60f;

        public static void Run(float seconds)
        {
            for (var i = 0; i < Math.Round(seconds * Rate); i++)
            {
                Step();
            }
        }

        /// <summary>
        /// OnGUI is called once a frame, with a Repaint event only, whereas Unity also calls it for
        /// Layout and input events.
        /// </summary>
        public static void Step()
        {
            Time.unscaledTime += 1f / Rate;
            GUI.Labels.Clear();
            CallAll("Update");
            CallAll("LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            CallAll("OnGUI");
            Event.current = null;
        }

        /// <summary>A new scene: every object is destroyed but those kept with DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && !g.kept).ToArray())
            {
                Object.Destroy(go);
            }
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

        private static void CallAll(string method)
        {
            foreach (var b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (b.enabled && b.gameObject.activeInHierarchy)
                {
                    Call(b, method);
                }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public UnityEngine.Color color;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
