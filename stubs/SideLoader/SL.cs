// Replacement for SideLoader's plug-in: loads packs once and raises OnPacksLoaded.
using System;
using BepInEx;

namespace SideLoader
{
    [BepInPlugin(GUID, "SideLoader", "3.8.4")]
    public class SL : BaseUnityPlugin
    {
        public const string GUID = "com.sinai.SideLoader";
        public static SL Instance { get; private set; }
        public static bool PacksLoaded { get; private set; }
        public static event Action OnPacksLoaded;

        private void Awake() { Instance = this; }

        // Called by the host once the game has started: packs load, then the event fires once.
        public static void LoadPacks()
        {
            if (PacksLoaded) return;
            PacksLoaded = true;
            Instance?.Logger.LogMessage("Packs loaded");
            OnPacksLoaded?.Invoke();
        }
    }
}
