// Stand-in for the engine's player loop: the live objects, the frame order of messages, coroutines and destroys.
// Not a Unity API; the host drives it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();

        internal static void Register(GameObject go) { objects.Add(go); }
        internal static void Unregister(GameObject go) { objects.Remove(go); }
        internal static void ScheduleDestroy(Object obj, float at) { pendingDestroys.Add((obj, at)); }

        public static IEnumerable<GameObject> Objects() { return objects.Where(o => o && !o.IsAsset).ToArray(); }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject go in Objects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToArray())
                    if (c && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
            foreach (Object o in Resources.Loaded(type)) yield return o;
        }

        private static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            return Objects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b && b.isActiveAndEnabled).ToArray();
        }

        // One frame of the player loop at a fixed step.
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.ProcessPending();
            foreach (MonoBehaviour b in LiveBehaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start", null); }
            // FixedUpdate runs exactly once per Frame call, whatever fixedDeltaTime holds. Unity
            // runs it zero or more times per frame to keep pace with fixedDeltaTime.
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.isActiveAndEnabled) Messages.Send(b, "FixedUpdate", null);
            Physics.Step();
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.isActiveAndEnabled && b.started) Messages.Send(b, "Update", null);
            foreach (MonoBehaviour b in LiveBehaviours())
                foreach (Coroutine c in b.coroutines.ToArray()) if (b.isActiveAndEnabled) c.Step();
            // Animators, legacy animations and navigation agents advance after Update, as the engine's own systems do.
            foreach (Component c in Objects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).Where(c => c is IFrameTick && c && (!(c is Behaviour b) || b.isActiveAndEnabled)).ToArray())
                ((IFrameTick)c).Tick(Time.deltaTime);
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.isActiveAndEnabled && b.started) Messages.Send(b, "LateUpdate", null);
            FrameEnd?.Invoke();
            ProcessDestroys();
        }

        public static event Action FrameEnd;

        internal static void ProcessDestroys()
        {
            foreach (var d in pendingDestroys.Where(d => d.at <= Time.time + 1e-5f).ToArray())
            {
                pendingDestroys.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
        }
    }

    // An engine system driven once a frame (animation, navigation), not through messages.
    internal interface IFrameTick { void Tick(float deltaTime); }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 30f;
        /// <summary>
        /// Returns the scaled deltaTime, so timeScale affects it. In Unity, unscaledDeltaTime and
        /// unscaledTime ignore timeScale.
        /// </summary>
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float unscaledTime { get { return time; } }
        /// <summary>
        /// Is the scaled game time in this stub, not wall-clock time as in Unity.
        /// WaitForSecondsRealtime therefore slows down or stops with timeScale.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
        public static float fixedDeltaTime { get; set; } = 1f / 30f;
        public static float fixedTime { get { return time; } }
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static float levelLoadTime;

        internal static void Advance(float dt) { deltaTime = dt * timeScale; time += deltaTime; frameCount++; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Application.Emit(message?.ToString(), "", LogType.Log); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Application.Emit(message?.ToString(), "", LogType.Warning); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Application.Emit(message?.ToString(), "", LogType.Error); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        /// <summary>
        /// DrawLine and DrawRay do nothing here. Unity draws these lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath { get { return System.IO.Path.Combine(dataPath, "StreamingAssets"); } }
        /// <summary>
        /// These values are fixed in this stub. Unity reads version and productName from the
        /// project's player settings and reports the platform it actually runs on.
        /// </summary>
        public static string version { get { return "1.0"; } }
        public static string productName { get { return "Game"; } }
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get { return true; } }
        public static int targetFrameRate { get; set; } = 30;
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        internal static void Emit(string message, string stack, LogType type) { logMessageReceived?.Invoke(message ?? "Null", stack ?? "", type); }
        public static void Quit() { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
}
