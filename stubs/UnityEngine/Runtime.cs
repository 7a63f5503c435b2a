// Stands in for Unity's Time, Input, Screen, Camera, Application, Debug, Handheld and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityHost;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        public static float deltaTime { get; private set; }
        public static float time => (float)s_time;
        // Advanced by the host's frames too, so runs repeat.
        public static float realtimeSinceStartup => (float)s_time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            s_time += dt;
            frameCount++;
        }

        internal static void Reset() { s_time = 0; deltaTime = 0; frameCount = 0; }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        private static Vector3 s_position;
        private static bool s_held, s_downPending, s_upPending, s_down, s_up;
        private static readonly HashSet<KeyCode> s_keysPending = new HashSet<KeyCode>(), s_keysDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition => s_position;
        /// <summary>
        /// Only button 0 can be held here; Unity also reports buttons 1 and 2, which this stub
        /// always answers false for.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && s_held;
        public static bool GetMouseButtonDown(int button) => button == 0 && s_down;
        public static bool GetMouseButtonUp(int button) => button == 0 && s_up;
        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);

        internal static void SetPointer(Vector3 pos, bool held)
        {
            s_position = pos;
            s_downPending |= held && !s_held;
            s_upPending |= !held && s_held;
            s_held = held;
        }

        internal static void PressKey(KeyCode key) => s_keysPending.Add(key);

        internal static void BeginFrame()
        {
            s_down = s_downPending; s_up = s_upPending;
            s_downPending = s_upPending = false;
            s_keysDown.Clear();
            s_keysDown.UnionWith(s_keysPending);
            s_keysPending.Clear();
        }

        internal static void Reset()
        {
            s_position = Vector3.zero;
            s_held = s_downPending = s_upPending = s_down = s_up = false;
            s_keysPending.Clear(); s_keysDown.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1080 by 1920 unless the host sets these fields; Unity reports the real screen or
        /// window size.
        /// </summary>
        internal static int s_width = 1080, s_height = 1920;
        public static int width => s_width;
        public static int height => s_height;
    }

    // Screen pixels are world units, one to one.
    public sealed class Camera : Behaviour
    {
        internal static Camera s_main;
        private Rect? m_pixelRect;

        public static Camera main => s_main != null ? s_main : s_main = new GameObject("Main Camera").AddComponent<Camera>();
        public Rect pixelRect { get => m_pixelRect ?? new Rect(0, 0, Screen.width, Screen.height); set => m_pixelRect = value; }
        public Vector3 ScreenToWorldPoint(Vector3 p) => p;
    }

    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        internal static RuntimePlatform s_platform = RuntimePlatform.Android;
        internal static NetworkReachability s_reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        private const string ADVERTISING_ID_KEY = "UnityHost.AdvertisingId";

        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        public static RuntimePlatform platform => s_platform;
        public static NetworkReachability internetReachability => s_reachability;
        /// <summary>
        /// A fixed string; Unity returns the version from the player settings.
        /// </summary>
        public static string version => "1.3.0";

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TensDice");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Records and prints the URL without opening anything; Unity hands it to the system to
        /// open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Engine.OpenedUrls.Add(url);
            Console.WriteLine("[OpenURL] " + url);
        }

        // The id lives in PlayerPrefs, so one install answers the same id; the answer comes on the next frame.
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback callback)
        {
            if (!PlayerPrefs.HasKey(ADVERTISING_ID_KEY)) PlayerPrefs.SetString(ADVERTISING_ID_KEY, Guid.NewGuid().ToString());
            string id = PlayerPrefs.GetString(ADVERTISING_ID_KEY);
            Engine.RunOnMainThread(() => callback(id, true, ""));
            return true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        private static void Write(string level, object message) => Console.Error.WriteLine("[Unity] " + level + message);
    }

    public static class Handheld
    {
        /// <summary>
        /// Only counts the call; Unity vibrates the device.
        /// </summary>
        public static void Vibrate() => Engine.VibrateCount++;
    }

    // Kept in memory, written to a JSON file in persistentDataPath whenever a value changes.
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static Store s_store;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                if (s_store != null) return s_store;
                try { s_store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null; }
                catch (Exception ex) { Debug.LogWarning("PlayerPrefs file unreadable: " + ex.Message); }
                return s_store ??= new Store();
            }
        }

        internal static void Unload() => s_store = null;

        public static bool HasKey(string key) => Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Remove(key); Data.ints[key] = value; Save(); }
        public static void SetFloat(string key, float value) { Remove(key); Data.floats[key] = value; Save(); }
        public static void SetString(string key, string value) { Remove(key); Data.strings[key] = value ?? ""; Save(); }
        public static void DeleteKey(string key) { Remove(key); Save(); }
        public static void DeleteAll() { s_store = new Store(); Save(); }

        private static void Remove(string key) { Data.ints.Remove(key); Data.floats.Remove(key); Data.strings.Remove(key); }

        public static void Save()
        {
            if (s_store == null) return;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(s_store)); }
            catch (IOException ex) { Debug.LogWarning("PlayerPrefs not saved: " + ex.Message); }
        }
    }
}
