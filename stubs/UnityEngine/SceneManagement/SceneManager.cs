// Stand-in for UnityEngine.SceneManagement: named scenes, single and additive loads, and their events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;
        internal string sceneName;
        public Scene(int id, string name) { this.id = id; sceneName = name; }
        public string name { get { return sceneName ?? ""; } }
        public int handle { get { return id; } }
        /// <summary>
        /// The path assumes every scene sits in Assets/Scenes, while Unity gives the asset's real
        /// path.
        /// </summary>
        public string path { get { return "Assets/Scenes/" + name + ".unity"; } }
        /// <summary>
        /// buildIndex is the load counter here, so loading the same scene twice gives two different
        /// values; Unity's comes from the build list and stays the same.
        /// </summary>
        public int buildIndex { get { return id == 0 ? -1 : id; } }
        public bool isLoaded { get { return id != 0 && SceneManager.IsLoaded(id); } }
        public bool IsValid() { return id != 0; }
        public int rootCount { get { return GetRootGameObjects().Length; } }
        public GameObject[] GetRootGameObjects()
        {
            int h = id;
            return Engine.Objects().Where(g => g.transform.parent == null && g.scene.id == h).ToArray();
        }
        public bool Equals(Scene other) { return id == other.id; }
        public override bool Equals(object obj) { return obj is Scene s && s.id == id; }
        public override int GetHashCode() { return id; }
        public static bool operator ==(Scene a, Scene b) { return a.id == b.id; }
        public static bool operator !=(Scene a, Scene b) { return a.id != b.id; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get { return isDone ? 1f : 0f; } }
        /// <summary>
        /// This flag is never read, so setting it to false does not hold a load back, and progress
        /// jumps from 0 straight to 1. In Unity, a load waits at 0.9 until the flag is set again.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
    }

    public static class SceneManager
    {
        private static int nextId = 1;
        private static readonly List<Scene> loaded = new List<Scene>();
        private static Scene active;
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        // Stand-in hook: the game fills a scene with its own content before the loaded event.
        public static event Action<Scene> sceneContentLoading;

        public static int sceneCount { get { return loaded.Count; } }
        public static Scene GetActiveScene() { return active; }
        public static Scene GetSceneAt(int index) { return loaded[index]; }
        public static Scene GetSceneByName(string name) { return loaded.FirstOrDefault(s => s.name == name); }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene old = active; active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.transform.root.gameObject.MoveToScene(scene); }
        internal static bool IsLoaded(int id) { return loaded.Any(s => s.id == id); }

        public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }
        public static void LoadScene(string name, LoadSceneMode mode) { pending.Add((name, mode, new AsyncOperation())); }
        public static AsyncOperation LoadSceneAsync(string name) { return LoadSceneAsync(name, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            pending.Add((name, mode, op));
            return op;
        }
        /// <summary>
        /// The scene is unloaded at once and the operation returned is already finished. This also
        /// happens for the last loaded scene, which Unity refuses to unload.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene) { Unload(scene); return new AsyncOperation { isDone = true }; }
        public static AsyncOperation UnloadSceneAsync(string name) { return UnloadSceneAsync(GetSceneByName(name)); }

        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                var p = pending[0];
                pending.RemoveAt(0);
                LoadNow(p.name, p.mode);
                p.op.isDone = true;
            }
        }

        // Loads a scene at once (the host's own loads and queued ones at the frame start).
        public static Scene LoadNow(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (Scene s in loaded.ToArray()) Unload(s);
            var scene = new Scene(nextId++, name);
            loaded.Add(scene);
            Scene old = active;
            if (mode == LoadSceneMode.Single || active.id == 0) active = scene;
            Time.levelLoadTime = Time.time;
            sceneContentLoading?.Invoke(scene);
            sceneLoaded?.Invoke(scene, mode);
            if (old != active) activeSceneChanged?.Invoke(old, active);
            return scene;
        }

        private static void Unload(Scene scene)
        {
            if (!loaded.Remove(scene)) return;
            foreach (GameObject root in scene.GetRootGameObjects()) root.DestroyNow();
            if (active == scene) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(scene);
        }
    }
}
