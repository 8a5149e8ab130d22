// The game's and the mod loader's part of a session: managers, ground, local player, plug-ins, packs, scenes, frames and commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public partial class GameHost : ILogListener
    {
        public const float FrameTime = 1f / 30f;
        private readonly TextWriter output;

        public GameHost(TextWriter output) { this.output = output; }

        public Character Player { get; private set; }

        public void Start(string scene)
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
            Application.logMessageReceived += (message, stack, type) => Print("[Unity" + (type == LogType.Log ? "" : " " + type) + "] " + message);
            SceneManager.sceneContentLoading += FillScene;
            AudioSource.Played += (clip, at, volume) => Print("[Sound] " + clip + " at " + at + " volume=" + volume.ToString("F2"));

            var managers = new GameObject("GameManagers");
            UnityEngine.Object.DontDestroyOnLoad(managers);
            managers.AddComponent<CharacterManager>();
            managers.AddComponent<TOD_Sky>();
            _ = ResourcesPrefabManager.Instance; // the game's prefab table wakes before any plug-in

            var ground = new GameObject("Ground");
            UnityEngine.Object.DontDestroyOnLoad(ground);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);

            Player = CreatePlayer();

            string codex = Path.Combine(AppContext.BaseDirectory, "Codex.dll");
            Chainloader.Start(new[] { typeof(SideLoader.SL).Assembly, Assembly.LoadFrom(codex) });
            Engine.Frame(FrameTime);
            SideLoader.SL.LoadPacks();
            Run("scene " + scene);
            // The player's own save loads with the scene: the mod library applies its per-character save files.
            SideLoader.SaveData.PlayerSaveExtension.LoadAll(Player, true);
        }

        // What the game puts in every scene it loads.
        private static void FillScene(Scene scene)
        {
            var env = new GameObject("EnvironmentConditions");
            SceneManager.MoveGameObjectToScene(env, scene);
            env.AddComponent<EnvironmentConditions>();
        }

        public void Print(string line)
        {
            lock (output) output.WriteLine(line);
        }

        void ILogListener.LogEvent(object sender, LogEventArgs e)
        {
            Print("[" + e.Level + ":" + e.Source.SourceName + "] " + e.Data);
        }

        void IDisposable.Dispose() { }

        /// <summary>
        /// Game time moves only when this is called, in fixed steps of FrameTime, unlike Unity,
        /// whose player loop runs frames by itself with a varying deltaTime; for example, 0.1
        /// seconds rounds to 3 frames, and 0 still runs 1 frame because of the Math.Max.
        /// </summary>
        public void Frames(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++) Engine.Frame(FrameTime);
        }

        // Runs one typed command: "name args..." calls the method Cmd<Name>(string[] args).
        public void Run(string line)
        {
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            Print("> " + line.Trim());
            string name = "Cmd" + char.ToUpperInvariant(words[0][0]) + words[0].Substring(1).ToLowerInvariant();
            MethodInfo m = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m == null) { Print("unknown command: " + words[0]); return; }
            try { m.Invoke(this, new object[] { words.Skip(1).ToArray() }); }
            catch (TargetInvocationException ex) { Print("command failed: " + ex.InnerException.Message); }
        }

        private static float F(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }
    }
}
