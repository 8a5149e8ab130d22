// Stand-in for the game's PlayerSystem: the local player slot that owns a character.
using UnityEngine;

public class PlayerSystem : MonoBehaviour
{
    public int PlayerID;
    public Character ControlledCharacter;
}
