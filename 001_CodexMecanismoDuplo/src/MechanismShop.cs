/*
 * Turns the spawned vendor into a working shop. Attach clones the game's merchant template under
 * the character and binds its dialogue actor to the character's name. It gives the merchant a
 * fixed holder UID and calls Populate with the dialogue graph. Filling stock is deferred to a
 * MechanismStock coroutine on the character, which waits until the item systems can generate
 * items.
 */
using System;
using System.Collections;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace CodexMecanismoDuplo
{
    internal static partial class MechanismShop
    {
        internal static void Attach(Character body)
        {
            // The template is kept inactive while it is reparented and configured. It is activated
            // only once the dialogue and merchant are wired.
            GameObject template = Resources.Load<GameObject>("editor/templates/MerchantTemplate");
            if (template == null) throw new InvalidOperationException("MerchantTemplate ausente");
            GameObject instance = UnityEngine.Object.Instantiate(template);
            instance.SetActive(false);
            instance.name = "Codex_Oficina_Breno";
            instance.transform.SetParent(body.transform, false);
            try
            {
                DialogueTreeController controller = instance.GetComponentInChildren<DialogueTreeController>(true);
                DialogueActor actor = instance.GetComponentInChildren<DialogueActor>(true);
                Merchant merchant = instance.GetComponentInChildren<Merchant>(true);
                Graph graph = controller == null ? null : controller.graph;
                DialogueTree tree = graph as DialogueTree;
                // The dialogue graph must be a DialogueTreeExt, and the actor and merchant
                // components must exist, or the clone is unusable.
                if (!(tree is DialogueTreeExt) || actor == null || merchant == null)
                    throw new InvalidOperationException("Loja nativa incompleta");
                // The actor list is read through a private field. The first entry is rebound to
                // this DialogueActor and renamed, so the dialogue speaks as the vendor.
                System.Collections.Generic.List<DialogueTree.ActorParameter> parameters =
                    SideLoader.At.GetField(tree, "_actorParameters") as System.Collections.Generic.List<DialogueTree.ActorParameter>;
                if (parameters == null || parameters.Count == 0) throw new InvalidOperationException("Ator da loja ausente");
                actor.SetName(body.Name);
                parameters[0].actor = actor;
                parameters[0].name = body.Name;
                merchant.SetHolderUID(new UID("codex.character.mechanisms.breno.shop"));
                merchant.NonSavableInventory = true;
                Populate(graph, body.Name, merchant);
                instance.SetActive(true);
                body.gameObject.AddComponent<MechanismStock>().Begin(merchant);
            }
            catch { UnityEngine.Object.Destroy(instance); throw; }
        }
    }

    /// <summary>
    /// Lives on the vendor's GameObject so its coroutine stops when the character is destroyed.
    /// </summary>
    public sealed class MechanismStock : MonoBehaviour
    {
        internal void Begin(Merchant merchant)
        {
            StartCoroutine(Fill(merchant));
        }

        private IEnumerator Fill(Merchant merchant)
        {
            bool ready = false;
            // Polls up to 120 times at 0.5 s, roughly 60 seconds, for the pouch and both managers.
            // It gives up quietly if the merchant disappears or nothing becomes ready.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                if (merchant == null) yield break;
                if (merchant.MerchantPouch != null && ItemManager.Instance != null &&
                    ResourcesPrefabManager.Instance != null && ResourcesPrefabManager.Instance.Loaded)
                {
                    ready = true;
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            if (!ready) yield break;
            yield return new WaitForSeconds(1f);
            if (merchant == null || merchant.MerchantPouch == null) yield break;
            try
            {
                ItemContainer pouch = merchant.MerchantPouch;
                // Each catalog item is generated as one stack of Rules.Stock units (5) and moved
                // into the pouch. A missing prefab aborts the remaining entries.
                foreach (MechanismSpec spec in Rules.Catalog)
                {
                    if (ResourcesPrefabManager.Instance.GetItemPrefab(spec.ItemId) == null)
                        throw new InvalidOperationException("Item da loja ausente: " + spec.Key);
                    Item item = ItemManager.Instance.GenerateItem(spec.ItemId);
                    if (item == null) throw new InvalidOperationException("Falha no estoque: " + spec.Key);
                    item.RemainingAmount = Rules.Stock;
                    item.ChangeParent(pouch.transform);
                }
                // The pouch's silver is set to 1000.
                pouch.ContainedSilver = 1000;
                Debug.Log("[Mecanismos] SHOP_STOCK_READY seven variants/five units/base30silver/no auto gifts");
            }
            catch (Exception error)
            {
                // Errors are logged, not rethrown, since a coroutine has no caller to catch them.
                // Items already moved into the pouch stay there.
                Debug.LogError("[Mecanismos] SHOP_STOCK_FAILED " + error);
            }
        }
    }
}
