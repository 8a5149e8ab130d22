// The host's typed commands for the world: scenes, time, objects, the player, keys and what is near.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public partial class GameHost
    {
        private void CmdScene(string[] a)
        {
            SceneManager.LoadScene(a[0]);
            Engine.Frame(FrameTime);
        }

        private void CmdWait(string[] a) { Frames(F(a[0])); }

        private void CmdObject(string[] a)
        {
            var go = new GameObject(a[0]);
            Vector3 size = Vector3.one;
            Transform parent = null;
            var numbers = a.Skip(1).Where(s => !s.StartsWith("parent=")).Select(F).ToArray();
            string p = a.FirstOrDefault(s => s.StartsWith("parent="));
            if (p != null) parent = GameObject.Find(p.Substring(7))?.transform;
            if (numbers.Length >= 6) size = new Vector3(numbers[3], numbers[4], numbers[5]);
            go.AddComponent<BoxCollider>().size = size;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(numbers[0], numbers[1], numbers[2]);
            go.AddComponent<BakedNavMesh>(); // the scene's baked NavMesh covers its top
        }

        private void CmdPlayer(string[] a)
        {
            Player.transform.position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
            Engine.Frame(FrameTime);
        }

        private void CmdKey(string[] a)
        {
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), a[0], true);
            Input.Press(key);
            Engine.Frame(FrameTime);
            Engine.Frame(FrameTime);
            Input.Release(key);
        }

        private void CmdNight(string[] a) { TOD_Sky.Instance.Hour = 23f; Engine.Frame(FrameTime); }
        private void CmdDay(string[] a) { TOD_Sky.Instance.Hour = 12f; Engine.Frame(FrameTime); }

        private void CmdList(string[] a)
        {
            Vector3 at = Player.transform.position;
            Print("scene " + SceneManager.GetActiveScene().name + "; player at " + at);
            foreach (Character c in CharacterManager.Instance.Characters.Values.Where(c => c && c != Player))
                Print("character " + c.Name + " uid=" + c.UID + " at " + c.transform.position + " d=" + Vector3.Distance(at, c.transform.position).ToString("F1"));
            foreach (GameObject go in Engine.Objects().Where(g => g.activeInHierarchy && g.transform.parent == null && g.GetComponent<Character>() == null && g.scene.isLoaded)
                .OrderBy(g => Vector3.Distance(at, g.transform.position)).Take(40))
                Print("object " + go.name + " at " + go.transform.position + " d=" + Vector3.Distance(at, go.transform.position).ToString("F1"));
        }

        private void CmdShow(string[] a)
        {
            string name = string.Join(" ", a).Trim('"');
            Character c = CharacterManager.Instance.Characters.Values.FirstOrDefault(x => x && (x.Name == name || x.UID == name));
            if (c != null) { ShowCharacter(c); return; }
            // An object in play before a prefab of the same name.
            GameObject go = Engine.Objects().Where(g => g.name == name).OrderByDescending(g => g.activeInHierarchy).FirstOrDefault();
            if (go == null) { Print("nothing named " + name); return; }
            Print(go.name + " at " + go.transform.position + " scene=" + go.scene.name + " active=" + go.activeInHierarchy);
            foreach (Component comp in go.GetComponents<Component>().Where(x => !(x is Transform)))
                Print("  " + comp.GetType().Name + Fields(comp));
            foreach (Transform child in go.transform)
                Print("  child " + child.name + " at " + child.position + (child.gameObject.activeSelf ? "" : " inactive"));
        }

        private void ShowCharacter(Character c)
        {
            Print(c.Name + " uid=" + c.UID + " at " + c.transform.position + " health=" + c.Stats.CurrentHealth.ToString("F1") + "/" + c.Stats.MaxHealth.ToString("F1")
                + (c.GetComponentsInChildren<Renderer>(true).Length == 0 ? "" : " visible=" + c.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled)));
            ShowHoldings(c);
        }

        // A character's statuses (with the seconds left), pouch (items with amounts, silver), learnt skills and, for a
        // shopkeeper, the shop's pouch. Read from what the character already holds; nothing is created by looking.
        private void ShowHoldings(Character c)
        {
            StatusEffectManager statuses = c.GetComponent<StatusEffectManager>();
            if (statuses != null)
                Print("  statuses: " + List(statuses.Statuses.Where(s => s && s.IsActive).Select(s => s.IdentifierName
                    + (float.IsInfinity(s.RemainingLifespan) ? "" : " (" + s.RemainingLifespan.ToString("F1") + " s)"))));
            CharacterInventory inventory = c.GetComponent<CharacterInventory>();
            if (inventory != null)
            {
                ItemContainer pouch = inventory.GetComponentsInChildren<ItemContainer>(true).FirstOrDefault(p => p.transform.parent == inventory.transform && p.name == "Pouch");
                Print("  inventory: " + Contents(pouch));
                CharacterSkillKnowledge skills = inventory.GetComponentInChildren<CharacterSkillKnowledge>(true);
                if (skills != null && skills.LearnedItems.Count > 0) Print("  skills: " + List(skills.LearnedItems.Select(s => s.ItemID + " " + s.Name)));
            }
            foreach (Merchant merchant in c.GetComponentsInChildren<Merchant>(true))
                Print("  shop: " + Contents(merchant.MerchantPouch));
        }

        private static string Contents(ItemContainer pouch)
        {
            if (pouch == null) return "none; silver=0";
            return List(pouch.GetContainedItems().Select(i => i.ItemID + " " + i.Name + " x" + i.RemainingAmount)) + "; silver=" + pouch.ContainedSilver;
        }

        private static string List(System.Collections.Generic.IEnumerable<string> parts)
        {
            string s = string.Join(", ", parts);
            return s.Length == 0 ? "none" : s;
        }

        // The component's own public values of plain types.
        private static string Fields(Component comp)
        {
            var parts = comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .Where(f => f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)
                .Select(f => f.Name + "=" + f.GetValue(comp));
            if (comp is Renderer r)
            {
                // A renderer: whether it draws, and the values its property block sets.
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                parts = parts.Concat(new[] { "enabled=" + r.enabled, block.ToString() }.Where(x => x.Length > 0));
            }
            // A light: what it gives off, and whether it is on.
            if (comp is Light light)
                parts = parts.Concat(new[] { "type=" + light.type, "range=" + light.range.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    "intensity=" + light.intensity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "color=" + light.color, "enabled=" + light.enabled });
            // A particle system: whether it plays and how many particles it holds.
            if (comp is ParticleSystem ps)
                parts = parts.Concat(new[] { "playing=" + ps.isPlaying, "particles=" + ps.particleCount });
            string s = string.Join(" ", parts);
            return s.Length == 0 ? "" : " " + s;
        }
    }
}
