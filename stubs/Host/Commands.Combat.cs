// The host's combat commands: spawn a hostile character (or a SideLoader template's character) and the player's hits on a character.
using System;
using System.Globalization;
using System.Linq;
using SideLoader;
using UnityEngine;

namespace Host
{
    public partial class GameHost
    {
        // spawn NAME x y z: the SideLoader template whose UID is NAME, else a plain hostile character of the game named NAME.
        // A template's first character carries the template's UID, as the character a template places in its scene does.
        private void CmdSpawn(string[] a)
        {
            if (a.Length < 4) { Print("usage: spawn NAME x y z"); return; }
            string name = Words(a, a.Length - 3);
            var at = new Vector3(F(a[a.Length - 3]), F(a[a.Length - 2]), F(a[a.Length - 1]));
            Character c = CustomCharacters.Templates.TryGetValue(name, out SL_Character template)
                ? template.Spawn(at, CharacterManager.Instance.Characters.ContainsKey(name) ? null : name) : SpawnTarget(name, at);
            Engine.Frame(FrameTime);
            Print("spawned " + c.Name + " uid=" + c.UID + " at " + c.transform.position + " health=" + c.Stats.CurrentHealth.ToString("F1") + " faction=" + c.Faction);
        }

        // A plain target as the game builds one: a body collider, a hitbox on the Hitbox layer, stats and a hostile faction.
        private static Character SpawnTarget(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Characters");
            go.transform.position = at;
            var body = go.AddComponent<CapsuleCollider>();
            body.radius = 0.4f; body.height = 1.8f; body.center = Vector3.up * 0.9f;
            var part = new GameObject("Hitbox");
            part.layer = LayerMask.NameToLayer("Hitbox");
            part.transform.SetParent(go.transform, false);
            var shape = part.AddComponent<CapsuleCollider>();
            shape.radius = 0.45f; shape.height = 1.8f; shape.center = Vector3.up * 0.9f; shape.isTrigger = true;
            Hitbox hitbox = part.AddComponent<Hitbox>();
            Character c = go.AddComponent<Character>();
            c.Name = name;
            c.Faction = Character.Factions.Bandits;
            c.IsAI = true;
            c.CharMoveBlockCollider = body;
            hitbox.OwnerChar = c;
            go.SetActive(true);
            return c;
        }

        // hit NAME DAMAGE [TYPE]: the player hits the nearest living character of that name (or UID) through ReceiveHit with a DamageList.
        private void CmdHit(string[] a)
        {
            if (a.Length < 2) { Print("usage: hit NAME DAMAGE [TYPE]"); return; }
            DamageType.Types type = DamageType.Types.Physical;
            int tail = 1;
            if (a.Length >= 3 && !float.TryParse(a[a.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                if (!Enum.TryParse(a[a.Length - 1], true, out type)) { Print("unknown damage type " + a[a.Length - 1]); return; }
                tail = 2;
            }
            string name = Words(a, a.Length - tail);
            float damage = F(a[a.Length - tail]);
            Vector3 from = Player.transform.position;
            Character c = CharacterManager.Instance.Characters.Values
                .Where(x => x && x != Player && (x.Name == name || x.UID.ToString() == name))
                .OrderBy(x => x.IsDead).ThenBy(x => Vector3.Distance(from, x.transform.position)).FirstOrDefault();
            if (c == null) { Print("nobody named " + name); return; }
            float before = c.Stats.CurrentHealth;
            Vector3 dir = c.transform.position - from; dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Player.transform.forward;
            object source = (object)Player.CurrentWeapon ?? Player;
            c.ReceiveHit((UnityEngine.Object)source, new DamageList(type, damage), dir, c.CenterPosition, 0f, 0f, Player, 0f, true);
            Engine.Frame(FrameTime);
            // A character that the hit removed from the world (a body that vanishes when struck) has no health left to read.
            if (!c) { Print("hit " + name + ": " + damage.ToString("0.##", CultureInfo.InvariantCulture) + " " + type + " dealt; it is gone"); return; }
            Print("hit " + c.Name + ": " + damage.ToString("0.##", CultureInfo.InvariantCulture) + " " + type + " dealt, " +
                (before - c.Stats.CurrentHealth).ToString("0.##", CultureInfo.InvariantCulture) + " taken; health=" +
                c.Stats.CurrentHealth.ToString("F1") + "/" + c.Stats.MaxHealth.ToString("F1") + (c.IsDead ? " (dead)" : ""));
        }

        // The first n words as one name; quotes around it are dropped.
        private static string Words(string[] a, int n) { return string.Join(" ", a.Take(n)).Trim('"'); }
    }
}
