// Stand-in for the game's LocalCharacterControl: reads the local player's input each frame, moves the character and sends attacks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LocalCharacterControl : CharacterControl
{
    public float MoveSpeed = 4f;
    private Vector2 m_moveInput;
    private Vector3 m_modifMoveInput;
    private Vector3 m_localMovementVector;

    public Vector2 MoveInput { get { return m_moveInput; } }

    protected virtual void Update()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null) return;
        DetectMovementInputs();
        UpdateMovement();
        UpdateWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DetectMovementInputs()
    {
        int id = m_character.OwnerPlayerSys != null ? m_character.OwnerPlayerSys.PlayerID : 0;
        m_moveInput = InputLocked ? Vector2.zero : new Vector2(ControlsInput.MoveHorizontal(id), ControlsInput.MoveVertical(id));
        m_modifMoveInput = new Vector3(m_moveInput.x, 0f, m_moveInput.y);
        m_localMovementVector = m_character.transform.rotation * m_modifMoveInput;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMovement()
    {
        if (!m_character.Alive || m_localMovementVector.sqrMagnitude < 0.0001f) return;
        m_character.transform.position += m_localMovementVector.normalized * MoveSpeed * m_character.Stats.MovementSpeed * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWeapon()
    {
        if (InputLocked || !m_character.Alive) return;
        int id = m_character.OwnerPlayerSys != null ? m_character.OwnerPlayerSys.PlayerID : 0;
        if (ControlsInput.Attack1Press(id)) m_character.AttackInput();
        if (ControlsInput.Interact(id)) m_character.OnInteractButtonDown();
    }
}
