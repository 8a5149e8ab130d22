// Stand-in for the game's CharacterManager: every live character by UID.
using System.Collections.Generic;
using UnityEngine;

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }
    public Dictionary<string, Character> Characters = new Dictionary<string, Character>();

    private void Awake() { Instance = this; }

    public Character GetFirstLocalCharacter()
    {
        foreach (Character c in Characters.Values) if (c.IsLocalPlayer) return c;
        return null;
    }
}
