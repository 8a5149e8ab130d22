// Stand-in for the game's TargetingSystem: which factions a character may target, and its locked target.
using System.Collections.Generic;
using UnityEngine;

public class TargetingSystem : MonoBehaviour
{
    public Character.Factions[] TargetableFactions;
    private LockingPoint m_lockingPoint;
    private Character m_character;

    private Character Owner { get { if (m_character == null) m_character = GetComponent<Character>(); return m_character; } }
    public LockingPoint LockingPoint { get { return m_lockingPoint; } }
    public Character LockedCharacter { get { return m_lockingPoint != null ? m_lockingPoint.OwnerChar : null; } }
    public bool Locked { get { return m_lockingPoint != null; } }

    private void Awake() { if (TargetableFactions == null) InitTargetableFaction(); }

    // Every faction but the owner's own is targetable.
    public void InitTargetableFaction()
    {
        List<Character.Factions> list = new List<Character.Factions>();
        Character.Factions own = Owner != null ? Owner.Faction : Character.Factions.NONE;
        foreach (Character.Factions f in System.Enum.GetValues(typeof(Character.Factions)))
            if (f != Character.Factions.NONE && f != own) list.Add(f);
        TargetableFactions = list.ToArray();
    }

    public bool IsTargetable(Character _character)
    {
        if (_character == null || _character == Owner || !_character.Alive || _character.QuestNonTargetable) return false;
        return IsTargetable(_character.Faction);
    }

    public bool IsTargetable(Character.Factions _faction)
    {
        if (TargetableFactions == null) return false;
        foreach (Character.Factions f in TargetableFactions) if (f == _faction) return true;
        return false;
    }

    public void SetLockingPoint(LockingPoint _point) { m_lockingPoint = _point; }
    public void ReleaseTarget() { m_lockingPoint = null; }
}
