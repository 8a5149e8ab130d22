// The host's item commands: learn ID (the player learns a skill, or receives an item) and use ID (the player uses it through the game's path).
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class GameHost
    {
        // learn ID: a skill goes into the player's skill knowledge, as a trainer teaches it; any other item into the pouch.
        private void CmdLearn(string[] a)
        {
            if (a.Length < 1 || !int.TryParse(a[0], out int id)) { Print("usage: learn ID"); return; }
            Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(id);
            if (prefab == null) { Print("no item " + id); return; }
            if (prefab is Skill skill)
            {
                bool learned = Player.Inventory.TryUnlockSkill(skill);
                Engine.Frame(FrameTime);
                Print((learned ? "learned " : "already known: ") + id + " " + skill.Name);
                return;
            }
            Player.Inventory.ReceiveItemReward(id, 1, false);
            Engine.Frame(FrameTime);
            Print("received " + id + " " + prefab.Name + "; held " + Player.Inventory.ItemCount(id));
        }

        // use ID: the player's learned skill, pouch item or worn equipment of that id is used (a skill casts, a potion is drunk,
        // a weapon or lantern is equipped).
        private void CmdUse(string[] a)
        {
            if (a.Length < 1 || !int.TryParse(a[0], out int id)) { Print("usage: use ID"); return; }
            CharacterInventory inventory = Player.Inventory;
            Item item = inventory.SkillKnowledge.GetItemFromItemID(id)
                ?? inventory.GetOwnedItems(id).FirstOrDefault()
                ?? Player.GetComponentsInChildren<Equipment>(true).FirstOrDefault(e => e.ItemID == id && inventory.Equipment.IsItemEquipped(e));
            if (item == null) { Print("the player has no " + id); return; }
            string name = item.Name;
            bool used = item.Use(Player);
            Engine.Frame(FrameTime);
            Print((used ? "used " : "could not use ") + id + " " + name);
        }
    }
}
