// Stand-in for the Unity engine: Debug, PlayerPrefs, Application, SystemInfo, Screen, quality, audio and renderer values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();
        public static void Log(object message) { lock (gate) Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { lock (gate) Console.Out.WriteLine("Warning: " + message); }
        public static void LogError(object message) { lock (gate) Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { lock (gate) Console.Error.WriteLine("Exception: " + e); }
    }

    /// <summary>Saved to playerprefs.json in the data folder, so that two clients on one machine keep apart.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values = new Dictionary<string, object>();
        static string folder;
        internal static string Folder => folder ?? Directory.GetCurrentDirectory();
        static string FilePath => Path.Combine(Folder, "playerprefs.json");

        internal static void SetFolder(string dataFolder)
        {
            folder = dataFolder;
            Directory.CreateDirectory(Folder);
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();
        }

        public static void SetString(string key, string value) => values[key] = value;
        public static void SetInt(string key, int value) => values[key] = (long)value;
        public static void SetFloat(string key, float value) => values[key] = (double)value;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        /// <summary>
        /// Nothing reaches the disk until Save is called. Unity also writes the prefs on its own
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }

    public static class Application
    {
        /// <summary>
        /// The version is fixed here. Unity returns the version set in the Player Settings.
        /// </summary>
        public static string version => "1.0";
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { if (Engine.quitCode < 0) Engine.quitCode = exitCode; }
    }

    public static class SystemInfo
    {
        /// <summary>Stable per data folder (kept in device-id beside the PlayerPrefs).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string path = Path.Combine(PlayerPrefs.Folder, "device-id");
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(PlayerPrefs.Folder);
                    File.WriteAllText(path, Guid.NewGuid().ToString("N"));
                }
                return File.ReadAllText(path).Trim();
            }
        }
        public static Rendering.GraphicsDeviceType graphicsDeviceType
            => Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>The window; like the Unity player, it keeps its resolution and mode in the prefs across runs.</summary>
    public static class Screen
    {
        public static int width => PlayerPrefs.GetInt("Screenmanager Resolution Width", 1920);
        public static int height => PlayerPrefs.GetInt("Screenmanager Resolution Height", 1080);
        public static bool fullScreen
        {
            get => PlayerPrefs.GetInt("Screenmanager Fullscreen mode", 1) == 1;
            set { PlayerPrefs.SetInt("Screenmanager Fullscreen mode", value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static void SetResolution(int w, int h, bool full)
        {
            PlayerPrefs.SetInt("Screenmanager Resolution Width", w);
            PlayerPrefs.SetInt("Screenmanager Resolution Height", h);
            fullScreen = full;
        }
    }

    /// <summary>Quality levels; like the Unity player, the chosen level is kept in the prefs.</summary>
    public static class QualitySettings
    {
        /// <summary>
        /// The list is fixed here. Unity takes the names from the project's quality settings.
        /// </summary>
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => PlayerPrefs.GetInt("UnityGraphicsQuality", 3);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
            => PlayerPrefs.SetInt("UnityGraphicsQuality", Mathf.Clamp(index, 0, names.Length - 1));
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Resources
    {
        /// <summary>
        /// This always returns null here. Unity loads the asset at that path under a Resources
        /// folder and returns null only when nothing matches.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true, progress = 1f };
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// This draws nothing. In Unity it draws in the editor's scene view.
        /// </summary>
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>
    /// This is built on Json.NET, which also fills public properties and dictionaries. Unity's
    /// JsonUtility fills only serializable fields.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>Strings stay as written (no date conversion), as in Unity's JsonUtility.</summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
    }

    public class AudioClip : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float spatialBlend;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true once it is set, since no sound plays. Unity clears it when the clip
        /// ends. PlayOneShot ignores its clip.
        /// </summary>
        public void Play() => isPlaying = true;
        public void PlayOneShot(AudioClip clip) { }
    }
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class Material : Object
    {
        public Color color = Color.white;
        /// <summary>
        /// Only _Color gives true here. Unity asks the material's shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color";
    }
    public class Renderer : Component
    {
        public Material material = new Material();
        public Material[] materials => new[] { material };
    }
    public class TextMesh : Component
    {
        public string text;
        public Color color = Color.white;
    }
    public class Light : Behaviour { }
    public class Camera : Behaviour
    {
        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }
    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
        }
        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }
        internal MinMaxGradient startColor;
        public MainModule main => new MainModule { system = this };
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
}
