// Stand-in for the Unity engine, which cannot run here: only what FoodTweaks, the ModHub replacement and the
// example host use. Objects keep Unity's null check after Destroy, GameObject runs Awake as Unity does and
// named methods on SendMessage, and GUI is IMGUI in text: each OnGUI pass records the controls it draws and
// takes at most one input event a frame (Engine.Frame).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool _destroyed;

        private static bool Dead(Object o) => o is null || o._destroyed;

        // Destroying a GameObject runs OnDestroy on its components, as Unity does.
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                go.SendMessage("OnDestroy");
                foreach (var c in go.components) c._destroyed = true;
                Engine.Objects.Remove(go);
            }
            obj._destroyed = true;
        }

        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
        }

        // Awake runs at once on an active object, or when an inactive one is activated.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.gameObject = this;
            components.Add(c);
            if (activeSelf) c.Wake();
            return c;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (var c in components.ToArray()) c.Wake();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SendMessage(string methodName)
        {
            foreach (var c in components.ToArray()) c.Call(methodName);
        }
    }

    public class Component : Object
    {
        private bool _awake;
        public GameObject gameObject { get; internal set; }

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            Call("Awake");
        }

        // Exceptions are logged and the frame goes on, as in Unity.
        internal void Call(string methodName)
        {
            try { GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public class MonoBehaviour : Component { }

    public class Sprite : Object { }

    /// <summary>
    /// The player loop: each frame runs Update, then one OnGUI pass, on every active object. The host hands
    /// in at most one input event a frame.
    /// </summary>
    public static class Engine
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        private static Vector2 _mouse;

        public static void Frame(Event input = null)
        {
            var e = input ?? new Event();
            if (e.click) _mouse = e.mouse; else e.mouse = _mouse;
            Event.current = e;
            Send("Update");
            GUI.Begin();
            Send("OnGUI");
        }

        private static void Send(string method)
        {
            foreach (var go in Objects.ToArray())
                if (go != null && go.activeSelf) go.SendMessage(method);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Round(float f) => (float)Math.Round(f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public record struct Color(float r, float g, float b, float a);

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public enum KeyCode { None, Escape, F1 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && Event.current.keyCode == key;
    }

    /// <summary>
    /// One input of a frame: a click at a screen point, text typed into the focused field, or a key.
    /// </summary>
    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public bool click;
        public Vector2 mouse;
        public string text;
        public KeyCode keyCode;
        internal bool used;

        // In the coordinates of the scroll view being drawn.
        public Vector2 mousePosition => new Vector2(mouse.x - GUI.origin.x, mouse.y - GUI.origin.y);
    }

    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public TextClipping clipping;
        public bool wordWrap = true;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    /// <summary>A control as the last OnGUI pass drew it, in screen coordinates.</summary>
    public record Drawn(string Kind, string Text, Rect Rect, bool Disabled);

    /// <summary>
    /// IMGUI in text. Controls inside a scroll view are moved by it and seen only inside it. A click goes to
    /// the first enabled button, toggle, slider or text field under it; a click on a text field focuses it,
    /// and typed text replaces the focused field's text.
    /// </summary>
    public static class GUI
    {
        public static bool enabled = true;
        public static readonly List<Drawn> drawn = new List<Drawn>();
        internal static Vector2 origin;
        private static Rect _clip;
        private static readonly Stack<(Vector2, Rect)> Views = new Stack<(Vector2, Rect)>();
        private static Rect? _focus;
        private static string _focusName, _nextName;

        internal static void Begin()
        {
            drawn.Clear();
            Views.Clear();
            enabled = true;
            origin = Vector2.zero;
            _clip = new Rect(0, 0, Screen.width, Screen.height);
            if (Event.current.click) { _focus = null; _focusName = null; }
        }

        private static Rect Place(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);

        private static Rect Add(string kind, string text, Rect s)
        {
            if (s.x < _clip.xMax && s.xMax > _clip.x && s.y < _clip.yMax && s.yMax > _clip.y)
                drawn.Add(new Drawn(kind, text, s, !enabled));
            return s;
        }

        private static bool Hit(Rect s)
        {
            var e = Event.current;
            if (!enabled || !e.click || e.used || !s.Contains(e.mouse) || !_clip.Contains(e.mouse)) return false;
            return e.used = true;
        }

        public static void Box(Rect r, string text) => Add("box", text, Place(r));
        public static void Label(Rect r, string text, GUIStyle style) => Add("label", text, Place(r));
        public static bool Button(Rect r, string text, GUIStyle style) => Hit(Add("button", text, Place(r)));
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, content.text, style);
        public static bool Toggle(Rect r, bool value, string text) => Hit(Add("toggle", (value ? "[x] " : "[ ] ") + text, Place(r))) != value;

        public static float HorizontalSlider(Rect r, float value, float min, float max)
        {
            var s = Add("slider", value.ToString("0.###", CultureInfo.InvariantCulture), Place(r));
            return Hit(s) ? min + (Event.current.mouse.x - s.x) / s.width * (max - min) : value;
        }

        public static string TextField(Rect r, string text, GUIStyle style)
        {
            string name = _nextName;
            _nextName = null;
            var s = Place(r);
            if (Hit(s)) _focus = s;
            bool focused = enabled && _focus == s;
            var e = Event.current;
            if (focused)
            {
                _focusName = name;
                if (e.text != null && !e.used) { e.used = true; text = e.text; }
            }
            Add(focused ? "field*" : "field", text, s);
            return text;
        }

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focusName ?? "";

        public static Vector2 BeginScrollView(Rect view, Vector2 scroll, Rect content, bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical)
        {
            Views.Push((origin, _clip));
            _clip = Place(view);
            origin = new Vector2(_clip.x - scroll.x, _clip.y - scroll.y);
            return scroll;
        }

        public static void EndScrollView() => (origin, _clip) = Views.Pop();
    }
}
