// Stand-in for the game's ControlsInput: the player's actions read from the keyboard stand-in (Mouse0 attack, Mouse1 attack 2, E interact, WASD move, LeftControl quick slots).
using UnityEngine;

public static class ControlsInput
{
    public static bool Attack1(int _playerID) { return Input.GetKey(KeyCode.Mouse0); }
    public static bool Attack1Press(int _playerID) { return Input.GetKeyDown(KeyCode.Mouse0); }
    public static bool Attack2(int _playerID) { return Input.GetKey(KeyCode.Mouse1); }
    public static bool Interact(int _playerID) { return Input.GetKeyDown(KeyCode.E); }
    public static bool InteractHold(int _playerID) { return Input.GetKey(KeyCode.E); }
    public static bool QuickSlotToggled(int _playerID) { return Input.GetKey(KeyCode.LeftControl); }
    public static float MoveHorizontal(int _playerID) { return (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f); }
    public static float MoveVertical(int _playerID) { return (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f); }
}
