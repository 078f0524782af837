// Plain stand-in for the Unity engine and its renderer (UnityEngine, UnityEngine.UI, UnityEngine.Video),
// with only the members that the scripts in src/ call. Nothing is drawn: each object keeps its state for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        /// <summary>
        /// Only null gives false here; Unity's operator also gives false for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject() { transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Showing an object here only sends OnEnable, and disabled behaviours receive it too;
        /// Unity skips disabled behaviours and runs a first Awake and Start on first activation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            SendMessage(value ? "OnEnable" : "OnDisable");
        }

        // Calls the method, private too, on each component, and logs what it throws, as the engine does.
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                // A missing method is skipped silently here; Unity's SendMessage, by default, logs
                // an error when no component has it.
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { method?.Invoke(component, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public float angle { get; private set; }
        /// <summary>
        /// Only the z turn is kept; x and y are ignored, unlike Unity.
        /// </summary>
        public void Rotate(float x, float y, float z) => angle += z;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public record struct Color(float r, float g, float b, float a = 1);

    public record struct Color32(byte r, byte g, byte b, byte a)
    {
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public record struct Vector2(float x, float y);

    public record struct Rect(float x, float y, float width, float height);

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data);
                (width, height) = (image.Width, image.Height);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are ignored here; Unity's sprite uses them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static class Screen
    {
        public static int sleepTimeout;
        public static float brightness = 1;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    /// <summary>
    /// Only two of Unity's log types exist here.
    /// </summary>
    public enum LogType { Error, Log }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static int targetFrameRate = -1;
        public static string persistentDataPath;
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        internal static void Log(object message, LogType type)
        {
            Console.WriteLine($"{type}: {message}");
            logMessageReceived?.Invoke(message?.ToString(), "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public enum KeyCode { UpArrow, DownArrow }

    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new(); // marked by the host for one frame
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    // The device's Java side: each static call is printed as class.method.
    public class AndroidJavaObject { }

    public class AndroidJavaClass : AndroidJavaObject
    {
        readonly string className;
        public AndroidJavaClass(string className) { this.className = className; }
        /// <summary>
        /// Always default here; Unity reads the Java field.
        /// </summary>
        public T GetStatic<T>(string fieldName) => default;
        public void CallStatic(string methodName, params object[] args) => Console.WriteLine(className + "." + methodName);
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color;
    }

    public class Image : MonoBehaviour
    {
        public Color color = new(1, 1, 1);
        public Sprite sprite;
    }

    public class InputField : MonoBehaviour
    {
        public string text = "";
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object { }

    public class VideoPlayer : Behaviour
    {
        public string url;
        public VideoClip clip;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
