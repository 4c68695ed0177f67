// Stand-in for the Unity engine (and TMPro's text), which can't run here: game objects and their
// live components, an in-memory PlayerPrefs saved to a text file, an immediate-mode GUI that records
// what each frame draws, and PlayerLoop, which runs frames as Unity's player loop does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public class Object
    {
        public static T[] FindObjectsOfType<T>() where T : Object => Component.live.OfType<T>().ToArray();

        // The stand-in has no scenes to unload, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object target) => Component.live.RemoveAll(c => c.gameObject == target);
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public string name { get; set; }

        /// <summary>
        /// Creates the component through its IntPtr constructor, as Il2CppInterop does. A type from
        /// outside the engine and the game has to be registered with ClassInjector first.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.registered.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered in IL2CPP");
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            component.gameObject = this;
            Component.live.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new();

        public Component(IntPtr ptr) { }

        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public class SpriteRenderer : Component
    {
        public SpriteRenderer(IntPtr ptr) : base(ptr) { }

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;

        public static readonly Vector2 zero;
    }

    public static class Mathf
    {
        public static float Ceil(float f) => MathF.Ceiling(f);

        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public static class Time
    {
        public static float deltaTime => 0.02f;
    }

    public enum KeyCode { None, F1 }

    public static class Input
    {
        internal static KeyCode pressed;

        public static bool GetKeyDown(KeyCode key) => key == pressed;
    }

    public static class PlayerPrefs
    {
        private static string filePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, object> prefs = Read(filePath);

        /// <summary>
        /// The text file that Save writes, one "key TAB i|s TAB value" a line. Setting it reads the
        /// file back, as a new run of the game does.
        /// </summary>
        public static string FilePath
        {
            get => filePath;
            set { filePath = value; prefs = Read(value); }
        }

        private static Dictionary<string, object> Read(string path)
        {
            var read = new Dictionary<string, object>();
            if (File.Exists(path))
                foreach (var parts in File.ReadAllLines(path).Select(line => line.Split('\t', 3)))
                    read[parts[0]] = parts[1] == "i" ? int.Parse(parts[2]) : parts[2];
            return read;
        }

        public static void SetInt(string key, int value) => prefs[key] = value;

        public static int GetInt(string key) => prefs.TryGetValue(key, out var value) && value is int i ? i : 0;

        public static void SetString(string key, string value) => prefs[key] = value;

        public static string GetString(string key) => prefs.TryGetValue(key, out var value) && value is string s ? s : "";

        public static bool HasKey(string key) => prefs.ContainsKey(key);

        public static void Save() =>
            File.WriteAllLines(filePath, prefs.Select(p => $"{p.Key}\t{(p.Value is int ? "i" : "s")}\t{p.Value}"));
    }

    public static class GUI
    {
        /// <summary>What the last frame drew: the kind, the position on screen and the text.</summary>
        public static readonly List<(string Kind, float X, float Y, string Text)> Drawn = new();

        internal static string pendingClick;
        internal static readonly Stack<Vector2> origins = new();

        private static void Draw(string kind, Rect position, string text)
        {
            origins.TryPeek(out var origin);
            Drawn.Add((kind, origin.x + position.x, origin.y + position.y, text));
        }

        private static void PushOrigin(Rect position, Vector2 scroll)
        {
            origins.TryPeek(out var origin);
            origins.Push(new Vector2 { x = origin.x + position.x - scroll.x, y = origin.y + position.y - scroll.y });
        }

        public static void Label(Rect position, string text) => Draw("Label", position, text);

        public static void Box(Rect position, string text) => Draw("Box", position, text);

        /// <summary>True once, for the first button drawn with the text of the frame's click.</summary>
        public static bool Button(Rect position, string text)
        {
            Draw("Button", position, text);
            if (text != pendingClick) return false;
            pendingClick = null;
            return true;
        }

        public static void BeginGroup(Rect position) => PushOrigin(position, Vector2.zero);

        public static void EndGroup() => origins.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            PushOrigin(position, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => origins.Pop();
    }

    /// <summary>
    /// Stand-in for Unity's player loop: each frame calls FixedUpdate, then Update, then OnGUI, by
    /// name, on every live component that has them.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>Runs that many frames; the key press and the click go to the first one.</summary>
        public static void Run(int frames, KeyCode key = KeyCode.None, string click = null)
        {
            for (int i = 0; i < frames; i++)
            {
                Input.pressed = i == 0 ? key : KeyCode.None;
                GUI.pendingClick = i == 0 ? click : null;
                foreach (var step in new[] { "FixedUpdate", "Update", "OnGUI" })
                {
                    if (step == "OnGUI")
                    {
                        GUI.Drawn.Clear();
                        GUI.origins.Clear();
                    }
                    foreach (var component in Component.live.ToArray())
                        component.GetType().GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
                }
            }
        }
    }
}

namespace TMPro
{
    public class TextMeshPro
    {
        public string text { get; set; }
    }
}
