// Stand-in for Unity's engine, written from this project's calls: Time, Input, Screen, Cursor, Debug, Application,
// PlayerPrefs and JsonUtility. No editor, no device: the host's part sets the input; the screen is fixed at 1920x1080.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            deltaTime = time = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        Escape = 27,
        A = 97,
        D = 100,
        S = 115,
        W = 119
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Input as the host's part sets it; "this frame" edges clear when a frame ends.</summary>
    public static class Input
    {
        static readonly bool[] _held = new bool[3];
        static readonly bool[] _down = new bool[3];
        static readonly bool[] _up = new bool[3];
        static readonly HashSet<KeyCode> _keys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        static Touch[] _touches = new Touch[0];

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static int touchCount => _touches.Length;

        public static bool GetMouseButton(int button) => _held[button];
        public static bool GetMouseButtonDown(int button) => _down[button];
        public static bool GetMouseButtonUp(int button) => _up[button];
        public static bool GetKey(KeyCode key) => _keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _keysDown.Contains(key);
        public static Touch GetTouch(int index) => _touches[index];

        /// <summary>Host's part: press (true) or release (false) a mouse button.</summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed && !_held[button]) _down[button] = true;
            if (!pressed && _held[button]) _up[button] = true;
            _held[button] = pressed;
        }

        /// <summary>Host's part: hold (true) or release (false) a key.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && _keys.Add(key)) _keysDown.Add(key);
            if (!pressed) _keys.Remove(key);
        }

        /// <summary>Host's part: the touches of the coming frame.</summary>
        public static void SetTouches(params Touch[] touches) => _touches = touches;

        internal static void EndFrame()
        {
            Array.Clear(_down, 0, 3);
            Array.Clear(_up, 0, 3);
            _keysDown.Clear();
            mouseScrollDelta = Vector2.zero;
            _touches = new Touch[0];
        }

        internal static void Reset()
        {
            Array.Clear(_held, 0, 3);
            _keys.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public static class Cursor
    {
        public static Texture2D currentTexture { get; private set; }
        public static Vector2 currentHotspot { get; private set; }

        /// <summary>
        /// This stub only records the texture and hotspot and ignores cursorMode. Unity actually
        /// swaps the hardware or software cursor shown on screen.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            currentTexture = texture;
            currentHotspot = hotspot;
        }
    }

    public enum LogType
    {
        /// <summary>
        /// Warning and Log are numbered 1 and 2 here. Unity's LogType is Error 0, Assert 1, Warning
        /// 2, Log 3, Exception 4, so the numbers differ, and Assert and Exception are missing.
        /// </summary>
        Error,
        Warning,
        Log,
    }

    public static class Debug
    {
        static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            Application.Raise(text, type);
        }

        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        static string _persistentDataPath;

        /// <summary>A real folder; the host's part or a test may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                    _persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GemCore");
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            // Unity's persistentDataPath is read-only. Here it can be set, and setting it also
            // drops the cached PlayerPrefs so that they are read again from the new folder.
            set
            {
                _persistentDataPath = value;
                PlayerPrefs.Forget();
            }
        }

        public static void Quit() => Engine._quitRequested = true;

        /// <summary>
        /// The stack trace argument is always empty here. Unity passes the call stack of the logged
        /// message to logMessageReceived.
        /// </summary>
        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    /// <summary>Kept in a file under persistentDataPath, so values survive a restart.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(FilePath))
                        _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? _values;
                }
                catch (JsonException)
                {
                }
                return _values;
            }
        }

        internal static void Forget() => _values = null;

        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        public static float GetFloat(string key, float defaultValue) =>
            Values.TryGetValue(key, out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var s) ? s : defaultValue;

        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
    }

    /// <summary>Hands on to System.Text.Json: public fields, nested objects, lists, enums as numbers.</summary>
    public static class JsonUtility
    {
        static JsonSerializerOptions Options(bool pretty) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = pretty,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        // Only fields are kept, and with IncludeFields System.Text.Json reads only
                        // public ones. Private fields marked SerializeField are therefore left
                        // out, unlike Unity's JsonUtility, which writes them.
                        for (int i = info.Properties.Count - 1; i >= 0; i--)
                            if (!(info.Properties[i].AttributeProvider is System.Reflection.FieldInfo)) info.Properties.RemoveAt(i);
                    }
                }
            }
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                return JsonSerializer.Deserialize<T>(json, Options(false));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
