// Stand-in for Unity's engine services (Debug, Application, Time, Screen, Cursor, PlayerPrefs, Resources,
// JsonUtility, LayerMask, the legacy Input): the members the game calls, doing plainly what each call says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogger
    {
        LogType filterLogType { get; set; }
    }

    public static class Debug
    {
        sealed class Logger : ILogger
        {
            public LogType filterLogType { get; set; } = LogType.Log;
        }

        public static ILogger unityLogger { get; } = new Logger();

        static void Write(LogType type, object message)
        {
            if (type <= unityLogger.filterLogType || type == LogType.Exception) Console.WriteLine(message);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        /// <summary>
        /// The exception's type, message and the place it was thrown.
        /// </summary>
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace?.Split('\n')[0]}");
    }

    public static class Application
    {
        internal static bool quitRequested;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// The folder named by UNITY_PERSISTENT_DATA_PATH, else one under the user's local data folder.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = System.Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") ??
                    Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Game");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool isQuitting => quitRequested;

        /// <summary>
        /// The browser is not rebuilt: the address is only written out.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        public static void Quit()
        {
            Console.WriteLine("Application.Quit");
            quitRequested = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; internal set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; }
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// Kept in memory; Save writes them to prefs.json in the persistent data folder, read back at the first use.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, float> floats;

        static string file => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Dictionary<string, float> values => floats ??= File.Exists(file)
            ? JsonConvert.DeserializeObject<Dictionary<string, float>>(File.ReadAllText(file))
            : new Dictionary<string, float>();

        public static float GetFloat(string key) => values.TryGetValue(key, out float v) ? v : 0;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void Save() => File.WriteAllText(file, JsonConvert.SerializeObject(values));

        internal static void DeleteAll() { floats = null; }
    }

    /// <summary>
    /// Loads from the Resources folder beside the program: ScriptableObjects from .json, textures from .png,
    /// audio clips from .wav; anything else, or a missing file, gives null.
    /// </summary>
    public static class Resources
    {
        public static string root = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(root, path);
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && File.Exists(file + ".json"))
            {
                T asset = (T)Serializer.Create(typeof(T));
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".json"), asset);
                asset.name = Path.GetFileName(path);
                return asset;
            }
            if (typeof(T) == typeof(Texture2D) && File.Exists(file + ".png"))
            {
                Texture2D texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                texture.LoadImage(File.ReadAllBytes(file + ".png"));
                return texture as T;
            }
            if (typeof(T) == typeof(AudioClip) && File.Exists(file + ".wav"))
            {
                return new AudioClip { name = Path.GetFileName(path) } as T;
            }
            return null;
        }
    }

    /// <summary>
    /// Handed on to Newtonsoft.Json, with Unity's rules: public and [SerializeField] fields only, nested classes only when [Serializable].
    /// </summary>
    public static class JsonUtility
    {
        sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                Serializer.Fields(type).Where(f => Writable(f.FieldType)).Cast<MemberInfo>().ToList();

            static bool Writable(Type t) =>
                !typeof(Object).IsAssignableFrom(t) && (t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || t.IsArray ||
                (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || t.IsSerializable);

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        /// <summary>
        /// Unity's built-in layers, then the project's own layers in the order the project first names them.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!names.Contains(layerName)) names.Add(layerName);
            return names.IndexOf(layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// No touch screen here: there are never touches.
    /// </summary>
    public static class Input
    {
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
    }
}
