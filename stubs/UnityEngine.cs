// Stand-in for the Unity engine: objects, the frame loop, input, time and the UI types the plugin builds. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;
        public static implicit operator bool(Object o) { return o != null && !o.destroyed; }
        /// <summary>
        /// Destruction here is immediate: children, components and the object itself are gone
        /// before the call returns, and OnDestroy runs at once. Unity instead delays the actual
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) {
            if (!o) return;
            o.destroyed = true;
            if (o is GameObject go) {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                Engine.objects.Remove(go);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
            } else if (o is Component component) {
                if (component is MonoBehaviour) Engine.Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
        }
        /// <summary>
        /// This also returns components on inactive GameObjects and disabled behaviours, because it
        /// only skips destroyed ones. Unity's FindObjectsOfType leaves out objects that are
        /// inactive.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component {
            return Engine.objects.ToArray().SelectMany(go => go.components.OfType<T>()).Where(c => c).ToArray();
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform;
        public GameObject(string name, params Type[] types) {
            this.name = name; Engine.objects.Add(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        private Component Attach(Type type) {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; component.name = name; components.Add(component); return component;
        }
        public Component AddComponent(Type type) { Component component = Attach(type); Engine.Call(component, "Awake"); return component; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes here; no OnEnable or OnDisable message is sent to the behaviours,
        /// unlike Unity.
        /// </summary>
        public void SetActive(bool value) { active = value; }
    }

    public class Component : Object {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// What Unity's player loop does for this machine: time, Start/Update/LateUpdate/OnGUI, and
    /// the keys of the last frame.
    /// </summary>
    public static class Engine {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>
        /// Calls a message method such as Update, private ones included, as Unity does.
        /// </summary>
        internal static void Call(object target, string method) {
            MethodInfo info;
            if (!messages.TryGetValue((target.GetType(), method), out info)) {
                for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(target.GetType(), method)] = info;
            }
            info?.Invoke(target, null);
        }
        /// <summary>
        /// Advances time, runs the host's part of the frame, then the behaviours.
        /// </summary>
        public static void RunFrame(Action hostFrame) {
            Time.Advance();
            hostFrame?.Invoke();
            foreach (string method in new[] { "Update", "LateUpdate", "OnGUI" }) {
                if (method == "OnGUI") GUI.boxes.Clear();
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>()) {
                    if (!behaviour || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                    // As in Unity, an exception is logged and the other behaviours still run.
                    try {
                        if (started.Add(behaviour)) Call(behaviour, "Start");
                        if (behaviour) Call(behaviour, method);
                    } catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
                }
            }
            Input.EndFrame();
        }
    }

    public static class Time {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float last;
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        internal static void Advance() { float now = realtimeSinceStartup; unscaledDeltaTime = now - last; unscaledTime = last = now; }
    }

    public static class Debug {
        /// <summary>
        /// Where this machine's log lines go; the host sets it.
        /// </summary>
        public static Action<string> Sink = Console.WriteLine;
        /// <summary>
        /// A null message throws NullReferenceException here, where Unity logs "Null".
        /// </summary>
        public static void Log(object message) { Sink(message.ToString()); }
    }

    public enum KeyCode { None, Tab, Escape, Space, E, Q, W, Mouse0, JoystickButton0, JoystickButton6, JoystickButton7 }
    public static class Input {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> lastFrame = new HashSet<KeyCode>();
        internal static void EndFrame() { lastFrame = new HashSet<KeyCode>(held); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !lastFrame.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return !held.Contains(key) && lastFrame.Contains(key); }
        public static bool GetKey(string name) { return GetKey(Parse(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(Parse(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(Parse(name)); }
        public static KeyCode Parse(string name) {
            // An unknown key name gives KeyCode.None here, so GetKey("x") is false. Unity's string
            // overloads throw ArgumentException for a name they do not know.
            KeyCode key; return Enum.TryParse(name.Replace(" ", ""), true, out key) ? key : KeyCode.None;
        }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
    }
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static float Distance(Vector3 a, Vector3 b) { Vector3 d = a - b; return Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override string ToString() { return FormattableString.Invariant($"({x:0.#}, {y:0.#}, {z:0.#})"); }
    }
    public struct Quaternion {
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { eulerAngles = new Vector3(x, y, z) }; }
    }
    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public static class Mathf {
        public const float Rad2Deg = 57.29578f;
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        /// <summary>
        /// Math.Clamp throws ArgumentException when min is greater than max, while Unity's
        /// Mathf.Clamp never throws.
        /// </summary>
        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
        public static float Atan2(float y, float x) { return MathF.Atan2(y, x); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float InverseLerp(float a, float b, float value) { return a == b ? 0f : Clamp01((value - a) / (b - a)); }
    }
    public static class Screen {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }
    public static class PlayerPrefs {
        // No game settings are stored on these machines, so every key has its default.
        public static float GetFloat(string key, float defaultValue) { return defaultValue; }
    }
    public static class SystemInfo {
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
    }
    public static class GUI {
        /// <summary>
        /// The boxes drawn in this frame's OnGUI, for the host to show.
        /// </summary>
        public static readonly List<string> boxes = new List<string>();
        public static void Box(Rect position, string text) { boxes.Add(text); }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position, localScale = Vector3.one;
        public Quaternion localRotation;
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public void SetParent(Transform value, bool worldPositionStays) {
            // worldPositionStays is ignored here, so position and scale never change on
            // reparenting. Unity adjusts the local values when it is true.
            parent?.children.Remove(this); parent = value; value?.children.Add(this);
        }
    }
    public sealed class RectTransform : Transform { public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition; }
    public static class RectTransformUtility {
        /// <summary>
        /// The root canvas covers the screen, with its origin in the middle.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint) {
            localPoint = new Vector2(screenPoint.x - Screen.width / 2f, screenPoint.y - Screen.height / 2f); return true;
        }
    }
    /// <summary>
    /// Looks along +z from its position, with a 90 degree vertical field of view.
    /// </summary>
    public sealed class Camera : Behaviour {
        public Vector3 WorldToScreenPoint(Vector3 position) {
            Vector3 d = position - transform.position; float f = Screen.height / 2f / Math.Max(Math.Abs(d.z), 1e-4f);
            return new Vector3(Screen.width / 2f + d.x * f, Screen.height / 2f + d.y * f, d.z);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public sealed class Texture2D : Object {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels(Color[] colors) { pixels = colors; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }
    public sealed class Sprite : Object {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture }; }
    }
    public sealed class Font : Object {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font { name = fontnames[0] }; }
    }

    public enum AnimatorControllerParameterType { Bool = 4, Trigger = 9 }
    public sealed class AnimatorControllerParameter {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash { get { return Animator.StringToHash(name); } }
    }
    /// <summary>
    /// Holds the character's emote parameters: the bools emote_sit and emote_rest and the trigger
    /// emote_stop.
    /// </summary>
    public sealed class Animator : Behaviour {
        public readonly Dictionary<int, bool> values = new Dictionary<int, bool>();
        public AnimatorControllerParameter[] parameters { get; } = {
            new AnimatorControllerParameter { name = "emote_sit", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "emote_rest", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "emote_stop", type = AnimatorControllerParameterType.Trigger } };
        public static int StringToHash(string name) { int hash = 17; foreach (char c in name) hash = hash * 31 + c; return hash; }
        public void SetBool(int id, bool value) { values[id] = value; }
        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public bool GetBool(string name) { bool value; return values.TryGetValue(StringToHash(name), out value) && value; }
        /// <summary>
        /// The trigger stays true until ResetTrigger is called. Unity also clears a trigger when a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(string name) { values[StringToHash(name)] = true; }
        public void ResetTrigger(int id) { values[id] = false; }
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public enum TextAnchor { MiddleCenter }
    public enum HorizontalWrapMode { Wrap }
}

namespace UnityEngine.Rendering {
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI {
    public sealed class CanvasScaler : MonoBehaviour {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
    public class Graphic : MonoBehaviour {
        public Color color;
        public bool raycastTarget;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
    public sealed class Image : Graphic {
        public enum Type { Filled = 3 }
        public enum FillMethod { Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool fillClockwise;
        public float fillAmount = 1f;
    }
    public sealed class Text : Graphic {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool supportRichText;
        public HorizontalWrapMode horizontalOverflow;
    }
    public sealed class Shadow : MonoBehaviour { public Color effectColor; }
}
