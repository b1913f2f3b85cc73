// Stand-in for the engine's runtime services: Time, Input, Screen, Application, Debug, scenes, profiler.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time, s_delta, s_unscaled, s_unscaledDelta, s_real;
        internal static int s_frame;
        public static float time => s_time;
        public static float deltaTime => s_delta;
        /// <summary>
        /// smoothDeltaTime returns the raw deltaTime in this stub, unlike Unity, which gives a
        /// smoothed average over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_delta;
        public static float unscaledTime => s_unscaled;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float realtimeSinceStartup => s_real;
        public static int frameCount => s_frame;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static Vector3 s_mouse;
        internal static string s_inputString = "";
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => s_mouse;
    }


    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Width and height are ignored in this stub, so Screen.width and Screen.height keep their
        /// values, unlike Unity, where this call changes the resolution.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { fullScreen = fullscreen; }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();
        static void Emit(LogType t, object message) => Application.Log(message == null ? "Null" : message.ToString(), t == LogType.Log || t == LogType.Warning ? "" : Environment.StackTrace, t);
        public static void LogError(object message) => Emit(LogType.Error, message);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public interface ILogHandler
    {
    }
    public interface ILogger : ILogHandler
    {
    }
    public class Logger : ILogger
    {
        public Logger() { logHandler = this; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
    }


    public struct LayerMask
    {
        /// <summary>
        /// Only layer 0 has a name in this stub; every other layer gives an empty string, unlike
        /// Unity, which also names its other built-in layers.
        /// </summary>
        public static string LayerToName(int layer) => layer == 0 ? "Default" : "";
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string m_name;
        public string name => m_name ?? "";
        public static bool operator ==(Scene a, Scene b) => a.m_name == b.m_name;
        public static bool operator !=(Scene a, Scene b) => a.m_name != b.m_name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => (m_name ?? "").GetHashCode();
    }

    public static class SceneManager
    {
        internal static string s_active = "";
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new Scene { m_name = s_active };
        internal static void Raise(string oldName, string newName)
        {
            var old = new Scene { m_name = oldName };
            var now = new Scene { m_name = newName };
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, now);
            sceneLoaded?.Invoke(now, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// All four profiler calls return the same managed-heap figure from GC.GetTotalMemory in
        /// this stub, unlike Unity, which reports separate allocated, reserved and Mono sizes.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetTotalMemory(false);
    }
}
