// Stand-in for the game's StatusEffectManager: the statuses on one character, added by prefab or identifier, kept for their lifespan and removed when they expire.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffectManager : MonoBehaviour
{
    public const float BuildUpThreshold = 100f;

    private readonly List<StatusEffect> m_statuses = new List<StatusEffect>();
    private readonly Dictionary<string, float> m_buildUps = new Dictionary<string, float>();
    private Character m_character;

    public List<StatusEffect> Statuses { get { m_statuses.RemoveAll(s => s == null); return m_statuses; } }
    public Character OwnerCharacter { get { if (m_character == null) m_character = GetComponent<Character>(); return m_character; } }

    // Applies a status from its prefab: a clone goes on the character; the same status again restarts its lifespan.
    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _source)
    {
        if (_statusEffect == null || OwnerCharacter == null || !OwnerCharacter.Alive || OwnerCharacter.QuestStatusImmunity) return null;
        StatusEffect existing = GetStatusEffectOfName(_statusEffect.IdentifierName);
        if (existing != null) { existing.ResetLifespan(); return existing; }
        StatusEffect clone = Instantiate(_statusEffect, transform);
        clone.name = _statusEffect.IdentifierName;
        clone.gameObject.SetActive(true);
        clone.Begin(OwnerCharacter, _source);
        m_statuses.Add(clone);
        return clone;
    }

    public StatusEffect AddStatusEffect(StatusEffect _statusEffect) { return AddStatusEffect(_statusEffect, null); }

    // Applies a native status by identifier ("Bleeding +", "Poisoned", ...); unknown identifiers do nothing.
    public StatusEffect AddStatusEffect(string _statusIdentifier)
    {
        ResourcesPrefabManager prefabs = ResourcesPrefabManager.Instance;
        return prefabs != null ? AddStatusEffect(prefabs.GetStatusEffectPrefab(_statusIdentifier), null) : null;
    }

    // Accumulates build-up per status; reaching 100 applies the status and clears the build-up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatusEffectBuildUp(StatusEffect _statusEffect, float _value, Character _source)
    {
        if (_statusEffect == null || _value <= 0f) return;
        string id = _statusEffect.IdentifierName;
        if (GetStatusEffectOfName(id) != null) { AddStatusEffect(_statusEffect, _source); return; }
        m_buildUps.TryGetValue(id, out float current);
        current += _value;
        if (current >= BuildUpThreshold) { m_buildUps.Remove(id); AddStatusEffect(_statusEffect, _source); }
        else m_buildUps[id] = current;
    }

    public float GetBuildUp(string _identifier) { return m_buildUps.TryGetValue(_identifier, out float v) ? v : 0f; }

    public StatusEffect GetStatusEffectOfName(string _identifier)
    {
        foreach (StatusEffect s in Statuses) if (s.IdentifierName == _identifier) return s;
        return null;
    }

    public bool HasStatusEffect(string _identifier) { return GetStatusEffectOfName(_identifier) != null; }

    public void RemoveStatusWithIdentifierName(string _identifier)
    {
        StatusEffect s = GetStatusEffectOfName(_identifier);
        if (s != null) RemoveStatus(s);
    }

    public void Purge()
    {
        foreach (StatusEffect s in Statuses.ToArray()) if (s.Purgeable) RemoveStatus(s);
    }

    private void RemoveStatus(StatusEffect _status)
    {
        _status.Stop();
        m_statuses.Remove(_status);
        Destroy(_status.gameObject);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        foreach (StatusEffect s in Statuses.ToArray())
        {
            s.Tick(dt);
            if (s.Expired || (OwnerCharacter != null && OwnerCharacter.IsDead)) RemoveStatus(s);
        }
    }
}
