// Stand-in for the game's LockingPoint: the point of a character that target locking aims at.
using UnityEngine;

public class LockingPoint : MonoBehaviour
{
    public Character OwnerChar;
    public bool HideFlare;
}
