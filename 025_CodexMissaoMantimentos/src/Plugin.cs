/*
 * Every two seconds, while one custom scene is active, finds characters that have a lore profile
 * or a delivery mission and prepares their dialogue trees. For each one that is ready for
 * dialogue, it walks the DialogueTreeControllers under matching child objects, writes lore text
 * through VillageLore.Apply and attaches one delivery option per mission that includes the
 * character. Trees that are running are skipped and picked up on a later scan. Exceptions from
 * readiness checks and graph edits share one throttle, so at most one error is logged every 30
 * seconds.
 */
using BepInEx;
using BepInEx.Logging;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexMissaoMantimentos
{
    /// <summary>
    /// BepInEx loads this plugin only when both hard dependencies are present.
    /// </summary>
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(
        "codex.outward.sala.preto.teste",
        BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("codex.outward.missao.mantimentos", "Codex - Mantimentos para Tomas", "1.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so other classes can log through Plugin.Log, which they call with ?. because it
        /// is null before Awake and after OnDestroy.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// _nextScan sets the two-second scan cadence; _nextError is one throttle shared by both
        /// catch blocks below.
        /// </summary>
        private float _nextScan, _nextError;

        private void Awake()
        {
            Log = base.Logger;
            Log.LogMessage("[Mantimentos] 1.1.1;3 entregas independentes;2 recompensasLegacy;Kael/Nara fora da arena;rotas sem portal verde;schema3 compativel com1/2.");
        }

        private void Update()
        {
            // Unscaled time keeps the cadence steady when the game's time scale is changed or set
            // to zero.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 2f;
            if (SceneManager.GetActiveScene().name != "OCK_codexfendacitadel") return;
            var manager = CharacterManager.Instance;
            if (manager == null) return;
            foreach (var npc in manager.Characters.Values)
            {
                if (npc == null || !npc.Initialized) continue;
                var uid = npc.UID.ToString();
                bool historyProfile = VillageLore.Get(uid) != null;
                foreach (var spec in DeliveryCatalog.All)
                    if (spec.Includes(uid))
                        historyProfile = true;
                if (!historyProfile)
                    continue;
                bool dialogueReady = false;
                // Readiness is found by comparing a component's full type name as a string, so no
                // compile-time reference to that type is needed.
                foreach (var behaviour in npc.GetComponents<MonoBehaviour>())
                    if (behaviour != null && behaviour.GetType().FullName == "CodexSalaPretoTeste.VillageDialogueHost")
                        dialogueReady = true;
                // For arena recipients ArenaRecipients.Ready decides instead; if it throws, the
                // value from the component check above is kept and the character comes up again on
                // the next scan.
                if (ArenaRecipients.IsRecipient(uid))
                {
                    try { dialogueReady = ArenaRecipients.Ready(npc); }
                    catch (Exception exception)
                    {
                        if (Time.unscaledTime >= _nextError)
                        {
                            _nextError = Time.unscaledTime + 30f;
                            Log.LogError("[EntregasArena] NPC sera repetido: " + exception);
                        }
                    }
                }
                if (!dialogueReady)
                    continue;
                // Passing true includes inactive children, so trees on disabled objects are
                // prepared too.
                foreach (var controller in npc.GetComponentsInChildren<DialogueTreeController>(true))
                {
                    if (!IsVillageController(controller.transform, npc.transform))
                        continue;
                    try
                    {
                        var graph = controller.graph;
                        if (graph == null)
                            continue;
                        // Nao modifica uma arvore que esta em execucao; a proxima
                        // varredura de 2s aplica a historia antes da conversa.
                        if (graph.isRunning)
                            continue;
                        var tree = graph as DialogueTree;
                        // The actor name for the delivery option is the tree's first actor
                        // parameter, falling back to the character's own name.
                        var actor = tree != null && tree.actorParameters.Count > 0 ? tree.actorParameters[0].name : npc.Name;
                        if (VillageLore.Apply(graph, uid))
                            Log.LogMessage("[EntregasArena] HISTORIA PRONTA npc=" + uid + ";somente falas/rotulos;conexoes preservadas.");
                        foreach (var spec in DeliveryCatalog.All)
                            if (spec.Includes(uid))
                            {
                                bool already = false;
                                // A mission whose DeliveryNode is already in the graph is skipped,
                                // so repeated scans never attach a second copy of the option.
                                foreach (var node in graph.allNodes)
                                    if (node is DeliveryNode dn && dn.Mission == spec.Key)
                                        already = true;
                                if (!already && DialogueAddon.Attach(graph, uid, actor, spec.Key))
                                    Log.LogMessage("[Mantimentos] DIALOGO PRONTO npc=" + uid + ";mission=" + spec.Key + ";opcao extra.");
                            }
                    }
                    catch (Exception exception)
                    {
                        if (Time.unscaledTime >= _nextError)
                        {
                            _nextError = Time.unscaledTime + 30f;
                            Log.LogError("[Mantimentos] Dialogo sera repetido: " + exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the controller toward the character, not including the character itself,
        /// and accepts it if any object on that path starts with either name prefix. A controller
        /// outside the character's hierarchy is checked all the way to the scene root.
        /// </summary>
        private static bool IsVillageController(Transform item, Transform character)
        {
            for (var transform = item; transform != null && transform != character; transform = transform.parent)
                if (transform.name.StartsWith("Aldeia_Dialogo_", StringComparison.Ordinal) ||
                    transform.name.StartsWith("Entregas_Arena_Dialogo_", StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Clears the static logger only if it still belongs to this instance.
        /// </summary>
        private void OnDestroy() { if (Log == base.Logger) Log = null; }
    }
}
