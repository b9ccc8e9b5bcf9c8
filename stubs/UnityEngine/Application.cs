// Stand-in for UnityEngine core: Application, Screen, Display and PlayerPrefs (kept in memory).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        /// <summary>The folder of GAME_PERSISTENT_DATA_PATH, else a folder under the temp dir.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "Game", "persistent");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static bool isPlaying => true;
        public static bool IsPlaying(Object obj) => true;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string unityVersion => "6000.0.0f1";
        public static int targetFrameRate { get; set; } = -1;
        public static event Action lowMemory;
        public static event Action onBeforeRender;
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        /// <summary>
        /// OpenURL only logs the address here, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL({url})");
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Width and height change only through SetResolution, which here just stores the values,
        /// while Unity resizes the window.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w; height = h; fullScreen = fullscreen;
        }
    }

    public class Display
    {
        public static Display[] displays { get; } = { new Display() };
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    /// <summary>
    /// Values live only in memory and are lost at exit, while Unity's PlayerPrefs keep them between
    /// runs.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        internal static void Clear() => values.Clear();
    }
}
