// Stand-in for the game's CharacterUI: the local player's interface state (menus, dialogue, text fields); all closed here.
using UnityEngine;

public class CharacterUI : MonoBehaviour
{
    internal static CharacterUI ForPlayer { get { if (s_player == null) { GameObject go = new GameObject("CharacterUI"); DontDestroyOnLoad(go); s_player = go.AddComponent<CharacterUI>(); } return s_player; } }
    private static CharacterUI s_player;

    public bool IsMenuFocused;
    public bool MenuMapsActive;
    public bool IsDialogueInProgress;
    public bool IsInputFieldFocused;
}
