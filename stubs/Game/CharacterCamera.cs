// Stand-in for the game's CharacterCamera: the local player's camera rig and its engine camera.
using UnityEngine;

public class CharacterCamera : MonoBehaviour
{
    public Camera CameraScript;
}
