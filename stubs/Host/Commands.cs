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
            string name = string.Join(" ", a);
            Character c = CharacterManager.Instance.Characters.Values.FirstOrDefault(x => x && (x.Name == name || x.UID == name));
            if (c != null) { ShowCharacter(c); return; }
            GameObject go = Engine.Objects().FirstOrDefault(g => g.name == name);
            if (go == null) { Print("nothing named " + name); return; }
            Print(go.name + " at " + go.transform.position + " scene=" + go.scene.name + " active=" + go.activeInHierarchy);
            foreach (Component comp in go.GetComponents<Component>().Where(x => !(x is Transform)))
                Print("  " + comp.GetType().Name + Fields(comp));
        }

        private void ShowCharacter(Character c)
        {
            Print(c.Name + " uid=" + c.UID + " at " + c.transform.position + " health=" + c.Stats.CurrentHealth.ToString("F1") + "/" + c.Stats.MaxHealth.ToString("F1"));
        }

        // The component's own public values of plain types.
        private static string Fields(Component comp)
        {
            var parts = comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .Where(f => f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)
                .Select(f => f.Name + "=" + f.GetValue(comp));
            string s = string.Join(" ", parts);
            return s.Length == 0 ? "" : " " + s;
        }
    }
}
