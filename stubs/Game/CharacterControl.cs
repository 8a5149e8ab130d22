// Stand-in for the game's CharacterControl: the component that drives a character (player input or AI).
using UnityEngine;

public class CharacterControl : MonoBehaviour
{
    protected Character m_character;
    public bool InputLocked;
    public Character Character { get { return m_character; } }

    protected virtual void Awake() { m_character = GetComponent<Character>(); }
}
