// Stand-in for the game's ArmorVisuals: one worn piece's renderer on a character model.
using UnityEngine;

public class ArmorVisuals : MonoBehaviour
{
    public Renderer Renderer;
}
