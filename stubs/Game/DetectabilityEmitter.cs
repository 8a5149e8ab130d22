// Stand-in for the game's DetectabilityEmitter: how visible a character is to AI of other factions.
using UnityEngine;

public class DetectabilityEmitter : MonoBehaviour
{
    public Character OwnerChar;
    public Character.Factions Faction = Character.Factions.NONE;
    public bool UseLight;
    public bool CanAlert = true;
    public float Detectability = 1f;
    public float VisualDetectability = 1f;
}
