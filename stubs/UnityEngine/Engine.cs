// Stand-in for the engine's runtime services: Time, Input, Screen, Application, Debug, Cursor, SystemInfo, scenes, profiler.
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
        public static float smoothDeltaTime => s_delta;
        public static float unscaledTime => s_unscaled;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float realtimeSinceStartup => s_real;
        public static float timeSinceLevelLoad => s_time - EngineLoop.s_levelLoadTime;
        public static int frameCount => s_frame;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => s_time;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int captureFramerate { get; set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static Vector3 s_mouse;
        internal static string s_inputString = "";
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        static KeyCode Parse(string name) { KeyCode k; return Enum.TryParse(name.Replace(" ", ""), true, out k) ? k : KeyCode.None; }
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static Vector3 mousePosition => s_mouse;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        public static string inputString => s_inputString;
        public static bool mousePresent => true;
        public static int touchCount => 0;
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string[] GetJoystickNames() => new string[0];
        public static void ResetInputAxes() { s_held.Clear(); s_down.Clear(); s_up.Clear(); }
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, bool fullscreen, int preferredRefreshRate) { fullScreen = fullscreen; }
        public static int sleepTimeout { get; set; }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum SystemLanguage { English = 10, Unknown = 42 }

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
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        public static string temporaryCachePath => Path.GetTempPath();
        public static string version => "1.0";
        public static string unityVersion => "2017.4";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string identifier => "game";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static void Quit() { EngineLoop.RequestQuit(); }
        public static void Quit(int exitCode) { EngineLoop.RequestQuit(); }
        public static void OpenURL(string url) { }
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static ILogger unityLogger { get; } = new Logger();
        static void Emit(LogType t, object message) => Application.Log(message == null ? "Null" : message.ToString(), t == LogType.Log || t == LogType.Warning ? "" : Environment.StackTrace, t);
        public static void Log(object message) => Emit(LogType.Log, message);
        public static void Log(object message, Object context) => Emit(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Emit(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Emit(LogType.Error, message);
        public static void LogError(object message, Object context) => Emit(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void Break() { }
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }
    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(object message);
        void Log(LogType logType, object message);
    }
    public class Logger : ILogger
    {
        public Logger() { logHandler = this; }
        public Logger(ILogHandler handler) { logHandler = handler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(object message) => Debug.Log(message);
        public void Log(LogType logType, object message) => Application.Log(message?.ToString() ?? "Null", "", logType);
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => Application.Log(string.Format(format, args), "", logType);
        public void LogException(Exception exception, Object context) => Debug.LogException(exception);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "0";
        public static string processorType => "cpu";
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 8192;
        public static string graphicsDeviceName => "stand-in";
        public static int graphicsMemorySize => 1024;
        public static int maxTextureSize => 8192;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
    }

    public struct LayerMask
    {
        int m_mask;
        public int value { get { return m_mask; } set { m_mask = value; } }
        public static implicit operator int(LayerMask m) => m.m_mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_mask = i };
        public static string LayerToName(int layer) => layer == 0 ? "Default" : "";
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : -1;
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string m_name;
        public string name => m_name ?? "";
        public bool isLoaded => true;
        public bool IsValid() => m_name != null;
        public int buildIndex => 0;
        public string path => m_name ?? "";
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (Object o in Object.s_all) if (o is GameObject g && !g.m_dead && g.transform.parent == null && !g.m_ddol) l.Add(g);
            return l.ToArray();
        }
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
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene { m_name = s_active };
        public static Scene GetSceneAt(int index) => GetActiveScene();
        internal static void Raise(string oldName, string newName)
        {
            var old = new Scene { m_name = oldName };
            var now = new Scene { m_name = newName };
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, now);
            sceneLoaded?.Invoke(now, LoadSceneMode.Single);
        }
        public static void LoadScene(string sceneName) => EngineLoop.SetScene(sceneName);
        public static AsyncOperation LoadSceneAsync(string sceneName) { EngineLoop.SetScene(sceneName); return new AsyncOperation(); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public class UnityEvent
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (UnityAction a in m_calls.ToArray()) a(); }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetTotalMemory(false);
        public static uint GetTotalAllocatedMemory() => (uint)GC.GetTotalMemory(false);
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
