// Stand-in for the game's Hitbox: a collider part of a character that weapons and blasts hit.
using UnityEngine;

public class Hitbox : MonoBehaviour
{
    public Character OwnerChar;
    public bool Melee = true;
    public bool Ranged = true;
}
