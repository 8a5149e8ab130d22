/*
 * Forces the game's base temperature calculation to return step 2 while the active scene is the
 * named region, via a Harmony postfix installed at startup. A scene-load callback clears a flag,
 * so the override is logged at most once after each scene load. Teardown removes both the callback
 * and the patch.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexFrioGeada
{
    [BepInPlugin("codex.outward.frio.geada", "Codex - Frio da Geada", "1.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Region = "OCK_codexfrostoutskirts";
        private const string PatchId = "codex.outward.frio.geada";
        private static ManualLogSource log;
        private static bool loggedInRegion;

        private void Awake()
        {
            log = Logger;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Only the overload taking one float is matched; if it is absent, nothing is patched
            // but the scene hook stays registered.
            var target = AccessTools.Method(typeof(EnvironmentConditions), "CalculateBaseTemperature", new[] { typeof(float) });
            if (target == null)
            {
                Logger.LogError("Native temperature method not found; cold not installed.");
                return;
            }

            new Harmony(PatchId).Patch(target, postfix: new HarmonyMethod(typeof(Plugin), nameof(ApplyRegionCold)));
            Logger.LogMessage("Native cold enabled for " + Region);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            loggedInRegion = false;
        }

        /// <summary>
        /// Harmony passes the original's return value by ref, so overwriting it changes what
        /// callers receive.
        /// </summary>
        private static void ApplyRegionCold(EnvironmentConditions __instance, ref int __result)
        {
            if (SceneManager.GetActiveScene().name != Region)
            {
                return;
            }
            int original = __result;
            // Inside the region every call yields 2 regardless of the computed value; elsewhere
            // the result passes through unchanged.
            __result = 2;
            if (!loggedInRegion)
            {
                loggedInRegion = true;
                log.LogMessage("Native cold applied in " + Region + "; original step=" + original + "; environment component scene=" + __instance.gameObject.scene.name);
            }
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Removes only patches registered under this id.
            new Harmony(PatchId).UnpatchSelf();
        }
    }
}
