using System;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace CodexRuinasVivas
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Turns the apothecary into a shop with the game's merchant template as a child. The
        /// PotionStock goes on the body before the clone wakes, so the RefreshInventory prefix
        /// already sees it; any missing part throws and the clone is destroyed, so the caller
        /// retries.
        /// </summary>
        private static void AttachMerchant(Character body)
        {
            GameObject template = Resources.Load<GameObject>("editor/templates/MerchantTemplate");
            if (template == null) throw new InvalidOperationException("MerchantTemplate indisponível");
            GameObject shop = UnityEngine.Object.Instantiate(template);
            shop.SetActive(false);
            shop.name = "RuinasVivas_Botica_maia";
            shop.transform.SetParent(body.transform, false);
            try
            {
                DialogueTreeController controller = shop.GetComponentInChildren<DialogueTreeController>(true);
                DialogueActor actor = shop.GetComponentInChildren<DialogueActor>(true);
                Merchant merchant = shop.GetComponentInChildren<Merchant>(true);
                Graph graph = controller == null ? null : controller.graph;
                if (!(graph is DialogueTreeExt) || actor == null || merchant == null)
                    throw new InvalidOperationException("Loja nativa incompleta");
                System.Collections.Generic.List<DialogueTree.ActorParameter> parameters =
                    At.GetField<DialogueTree>(graph as DialogueTree, "_actorParameters") as System.Collections.Generic.List<DialogueTree.ActorParameter>;
                if (parameters == null || parameters.Count == 0)
                    throw new InvalidOperationException("Ator da loja ausente");
                actor.SetName(body.Name);
                parameters[0].actor = actor;
                parameters[0].name = body.Name;
                PotionStock stock = body.gameObject.AddComponent<PotionStock>();
                stock.Merchant = merchant;
                shop.SetActive(true);
            }
            catch
            {
                UnityEngine.Object.Destroy(shop);
                throw;
            }
        }
    }
}
