// Stand-in for the Unity engine's services: Time (simulated clock), Debug (log in the profile folder),
// PlayerPrefs (a file in the profile folder), Resources (text assets copied from src/Resources), Application,
// SystemInfo, Screen, Handheld, JsonUtility and SceneManagement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.Host;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0;
            timeScale = 1;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => EngineLoop.WriteLog(message?.ToString(), LogType.Log);
        public static void LogError(object message) => EngineLoop.WriteLog(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => EngineLoop.WriteLog(exception.ToString(), LogType.Exception);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
        private static string FilePath => Path.Combine(EngineLoop.ProfileFolder, "PlayerPrefs.json");

        internal static void Load() => values = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
            : new Dictionary<string, JsonElement>();

        private static void Set(string key, object value)
        {
            values[key] = JsonSerializer.SerializeToElement(value);
            // Writes the file on every change, where Unity keeps changes in memory until Save is
            // called or the application quits.
            Save();
        }

        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        public static void DeleteKey(string key) { if (values.Remove(key)) Save(); }
        public static void DeleteAll() { values.Clear(); Save(); }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) =>
            values.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) =>
            values.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            values.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        private static readonly string[] Extensions = { ".txt", ".json", ".bytes", ".csv", ".xml" };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            // Loads only text assets, from files with the listed extensions. Any other requested
            // type gives null, while Unity's Resources loads every kind of asset.
            if (!type.IsAssignableFrom(typeof(TextAsset))) return null;
            string basePath = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string file = Extensions.Select(e => basePath + e).FirstOrDefault(File.Exists);
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }

    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        // The game runs as the mobile build it is made for.
        public static RuntimePlatform platform => RuntimePlatform.Android;
        public static NetworkReachability internetReachability =>
            EngineLoop.NetworkReachable ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
        /// <summary>
        /// Fixed value, where Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        public static void Quit() => EngineLoop.QuitRequested = true;
        /// <summary>
        /// Only logs the address; nothing is opened, unlike Unity.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The profile folder's name, not an id read from the device as in Unity.
        /// </summary>
        public static string deviceUniqueIdentifier => Path.GetFileName(EngineLoop.ProfileFolder.TrimEnd('/', '\\'));
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size whatever the host display, where Unity reports the real screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public static class Handheld
    {
        public static void Vibrate() => Debug.Log("Vibrate");
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Writes public fields and public properties but no private [SerializeField] fields, while
        /// Unity's JsonUtility writes serializable fields and no properties.
        /// </summary>
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!EngineLoop.HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            var op = new AsyncOperation { sceneName = sceneName };
            EngineLoop.sceneLoads.Add(op);
            return op;
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal string sceneName;
        public bool allowSceneActivation { get; set; } = true;
        public bool isDone { get; internal set; }
    }
}

// Namespaces of the engine that the game's files import without using anything of them.
namespace UnityEngine.Networking { }
namespace UnityEngine.Profiling { }
