// Stand-in for the Unity engine (UnityEngine runtime services: Screen, Time, Application, PlayerPrefs, Resources,
// Debug, Input, GUI, GUIUtility, Camera, Canvas, CanvasGroup). The screen, time, pointer and clipboard are values the
// host sets (EngineHost); PlayerPrefs live in memory; Application.OpenURL records the URL; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum ScreenOrientation { LandscapeLeft = 3 }
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public struct Resolution
    {
        public int width;
        public int height;
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        internal static Rect? safeAreaOverride;

        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi { get; internal set; } = 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        /// <summary>The whole screen unless the host set a safe area.</summary>
        public static Rect safeArea => safeAreaOverride ?? new Rect(0f, 0f, width, height);

        /// <summary>The modes a desktop monitor offers, up to the host's screen size.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                var list = new List<Resolution>();
                foreach (var (w, h) in new[] { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) })
                    if (w <= Math.Max(width, 1280) && h <= Math.Max(height, 720)) list.Add(new Resolution { width = w, height = h });
                return list.ToArray();
            }
        }

        /// <summary>
        /// The new size shows in Screen.width and height at once; Unity switches only when the
        /// current frame has finished.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreenMode = mode;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        internal static readonly List<string> openedUrls = new List<string>();

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isPlaying => true;
        public static string version { get; internal set; } = "1.0.0";

        /// <summary>No browser here: the URL is recorded for the host (EngineHost.OpenedUrls).</summary>
        public static void OpenURL(string url) => openedUrls.Add(url);
    }

    /// <summary>Kept in memory for the life of the process.</summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);

        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetInt(string key, int value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void Save() { }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        /// <summary>The built-in font ("LegacyRuntime.ttf") and other built-ins as named, empty objects.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            if (!builtin.TryGetValue(path, out Object o) || !(o is T))
                builtin[path] = o = new T { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            return (T)o;
        }

        /// <summary>No asset bundle here: nothing is found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Input
    {
        internal static readonly bool[] buttons = new bool[3];
        internal static readonly bool[] down = new bool[3];
        internal static readonly bool[] up = new bool[3];

        public static Vector3 mousePosition { get; internal set; }
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => down[button];
        public static bool GetMouseButtonUp(int button) => up[button];
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>No renderer: drawing only counts (EngineHost reads nothing of it).</summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>
    /// Camera.main here takes the first Camera found in object order, with no tag check, and gives
    /// null if that one is disabled even when another is enabled; Unity returns the first enabled
    /// camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>() is Camera c && c.enabled ? c : null;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => !(transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null);
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}
