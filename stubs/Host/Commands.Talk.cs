// The host's dialogue commands: talk NAME starts a character's dialogue through its DialogueTreeController; choose N picks option N (1-based).
using System;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;

namespace Host
{
    public partial class GameHost
    {
        private bool talkHooked;

        // Prints what every dialogue says, offers and when it ends, from the first talk on.
        private void HookTalk()
        {
            if (talkHooked) return;
            talkHooked = true;
            DialogueTree.Said += (speaker, text) => Print(speaker + ": " + text);
            DialogueTree.Offered += (speaker, options) =>
            {
                for (int i = 0; i < options.Length; i++) Print("  " + (i + 1) + ". " + options[i]);
            };
            DialogueTree.Ended += (tree, success) => Print("(dialogue ended" + (success ? "" : " with an error") + ")");
            Merchant.MenuShown += (merchant, customer) => Print("(shop open for " + customer.Name + ": " + Contents(merchant.MerchantPouch) + ")");
        }

        private void CmdTalk(string[] a)
        {
            string name = string.Join(" ", a);
            Character c = FindTalker(name);
            if (c == null) { Print("nobody named " + name); return; }
            DialogueTreeController controller = c.GetComponentsInChildren<DialogueTreeController>(true)
                .FirstOrDefault(x => x.gameObject.activeInHierarchy && x.graph != null);
            if (controller == null) { Print(c.Name + " has nothing to say"); return; }
            HookTalk();
            controller.StartDialogue(Player);
            Engine.Frame(FrameTime);
        }

        private void CmdChoose(string[] a)
        {
            HookTalk();
            int n = int.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture);
            if (DialogueTree.currentDialogue == null) { Print("no dialogue is waiting for a choice"); return; }
            if (!DialogueTree.Choose(n - 1)) { Print("no choice " + n); return; }
            Engine.Frame(FrameTime);
        }

        // By name or UID first; else the one character whose name starts with (or contains) the words, nearest first.
        private Character FindTalker(string name)
        {
            var all = CharacterManager.Instance.Characters.Values.Where(x => x && x != Player).ToList();
            Character c = all.FirstOrDefault(x => x.Name == name || x.UID.ToString() == name);
            if (c != null) return c;
            Vector3 at = Player.transform.position;
            var byDistance = all.OrderBy(x => Vector3.Distance(at, x.transform.position)).ToList();
            return byDistance.FirstOrDefault(x => x.Name != null && x.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                ?? byDistance.FirstOrDefault(x => x.Name != null && x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
