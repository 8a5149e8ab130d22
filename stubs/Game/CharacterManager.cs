// Stand-in for the game's CharacterManager: every live character by UID, with range queries.
using System.Collections.Generic;
using UnityEngine;

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }
    public Dictionary<string, Character> Characters = new Dictionary<string, Character>();
    // Death push strength by the killing blow's impact.
    public AnimationCurve DeathImpulseCurve = AnimationCurve.Linear(0f, 0f, 200f, 10f);

    private void Awake() { Instance = this; }

    public Character GetFirstLocalCharacter()
    {
        foreach (Character c in Characters.Values) if (c != null && c.IsLocalPlayer) return c;
        return null;
    }

    public Character GetCharacter(string _uid)
    {
        if (_uid == null) return null;
        if (Characters.TryGetValue(_uid, out Character c)) return c;
        foreach (Character other in Characters.Values) if (other != null && other.UID == _uid) return other;
        return null;
    }

    // Adds to the list every live character whose position lies within range of the point.
    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _characters)
    {
        if (_characters == null) _characters = new List<Character>();
        foreach (Character c in Characters.Values)
        {
            if (c == null || !c.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(c.transform.position, _position) <= _range && !_characters.Contains(c)) _characters.Add(c);
        }
    }
}
