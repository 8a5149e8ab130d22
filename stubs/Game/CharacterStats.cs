// Stand-in for the game's CharacterStats: health, stamina and mana pools with max stats, resistances and the damage and heal paths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterStats : MonoBehaviour
{
    public enum StatType
    {
        Health, Stamina, Mana, DamageResistance, ImpactResistance, MovementSpeed, PhysicalResistance,
        EtherealResistance, DecayResistance, ElectricResistance, FrostResistance, FireResistance,
        DamageProtection, Barrier, StaminaRegen, ManaUse, HealthRegen
    }

    private Character m_character;
    private readonly Dictionary<StatType, Stat> m_stats = new Dictionary<StatType, Stat>();
    private float m_health = 100f;
    private float m_stamina = 100f;
    private float m_mana = 0f;

    private void Awake() { m_character = GetComponent<Character>(); }

    internal Stat GetStat(StatType _type)
    {
        if (!m_stats.TryGetValue(_type, out Stat stat))
        {
            float start = _type == StatType.Health || _type == StatType.Stamina ? 100f : _type == StatType.MovementSpeed ? 1f : 0f;
            stat = new Stat(start);
            m_stats[_type] = stat;
        }
        return stat;
    }

    public float BaseMaxHealth { get { return GetStat(StatType.Health).BaseValue; } set { GetStat(StatType.Health).BaseValue = value; ClampPools(); } }
    public float BaseMaxStamina { get { return GetStat(StatType.Stamina).BaseValue; } set { GetStat(StatType.Stamina).BaseValue = value; ClampPools(); } }
    public float BaseMaxMana { get { return GetStat(StatType.Mana).BaseValue; } set { GetStat(StatType.Mana).BaseValue = value; ClampPools(); } }
    public float ActiveMaxHealth { get { return GetStat(StatType.Health).CurrentValue; } }
    public float ActiveMaxStamina { get { return GetStat(StatType.Stamina).CurrentValue; } }
    public float ActiveMaxMana { get { return GetStat(StatType.Mana).CurrentValue; } }
    public float MaxHealth { get { return ActiveMaxHealth; } set { BaseMaxHealth = value; } }
    public float MaxStamina { get { return ActiveMaxStamina; } }
    public float MaxMana { get { return ActiveMaxMana; } }
    public float CurrentHealth { get { return m_health; } }
    public float CurrentStamina { get { return m_stamina; } }
    public float CurrentMana { get { return m_mana; } }
    public float HealthRatio { get { return ActiveMaxHealth > 0f ? m_health / ActiveMaxHealth : 0f; } }
    public float MovementSpeed { get { return GetStat(StatType.MovementSpeed).CurrentValue; } }

    // Sets health; a value above the max raises the base max to it.
    public void SetHealth(float _health)
    {
        if (_health > ActiveMaxHealth) BaseMaxHealth = _health;
        SetHealthValue(_health);
    }
    public void SetMana(float _mana) { m_mana = Mathf.Clamp(_mana, 0f, Mathf.Max(ActiveMaxMana, _mana)); if (m_mana > ActiveMaxMana) BaseMaxMana = m_mana; }
    public void SetStamina(float _stamina) { m_stamina = Mathf.Clamp(_stamina, 0f, ActiveMaxStamina); }

    private void SetHealthValue(float _health)
    {
        bool wasDead = m_health <= 0f;
        m_health = Mathf.Clamp(_health, 0f, ActiveMaxHealth);
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null) return;
        if (m_health <= 0f && !wasDead) m_character.Die(Vector3.zero, false);
        else if (m_health > 0f && wasDead) m_character.Revived();
    }

    // Positive heals, negative hurts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AffectHealth(float _quantity) { SetHealthValue(m_health + _quantity); }
    public void RestoreHealth(float _quantity) { AffectHealth(Mathf.Abs(_quantity)); }
    public void RestoreAllVitals() { m_health = ActiveMaxHealth; m_stamina = ActiveMaxStamina; m_mana = ActiveMaxMana; m_character?.Revived(); }
    public void AffectStamina(float _quantity) { m_stamina = Mathf.Clamp(m_stamina + _quantity, 0f, ActiveMaxStamina); }
    public void UseStamina(float _quantity) { AffectStamina(-_quantity); }
    public void AffectMana(float _quantity) { m_mana = Mathf.Clamp(m_mana + _quantity, 0f, ActiveMaxMana); }
    public void UseMana(float _quantity) { AffectMana(-_quantity); }
    public void RestoreMana(float _quantity) { AffectMana(Mathf.Abs(_quantity)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveDamage(float _damage) { if (_damage > 0f) SetHealthValue(m_health - _damage); }

    // Resistance in percent for one element: the element's own plus the all-damage resistance.
    public float GetDamageResistance(DamageType.Types _type)
    {
        float all = GetStat(StatType.DamageResistance).CurrentValue;
        return all + GetStat(ResistanceOf(_type)).CurrentValue;
    }
    public float GetDamageProtection(DamageType.Types _type) { return GetStat(StatType.DamageProtection).CurrentValue; }
    public float GetBarrier() { return GetStat(StatType.Barrier).CurrentValue; }
    public float GetImpactResistance() { return GetStat(StatType.ImpactResistance).CurrentValue; }

    // Each element is reduced by its resistance (percent), then by protection; the barrier comes off the rest unless ignored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMitigatedDamage(Tag[] _damageTags, ref DamageList _damages, bool _ignoreBarrier)
    {
        if (_damages == null) return;
        foreach (DamageType d in _damages.List)
        {
            float res = Mathf.Clamp(GetDamageResistance(d.Type), -100f, 100f);
            d.Damage = Mathf.Max(0f, d.Damage * (1f - res / 100f) - GetDamageProtection(d.Type));
            if (!_ignoreBarrier) d.Damage = Mathf.Max(0f, d.Damage - GetBarrier());
        }
    }

    public void RefreshVitalMaxStat(bool _updateNeeds = false) { ClampPools(); }
    public void UpdateStats() { foreach (Stat s in m_stats.Values) s.Update(); ClampPools(); }

    private void ClampPools()
    {
        m_health = Mathf.Min(m_health, ActiveMaxHealth);
        m_stamina = Mathf.Min(m_stamina, ActiveMaxStamina);
        m_mana = Mathf.Min(m_mana, ActiveMaxMana);
    }

    private static StatType ResistanceOf(DamageType.Types _type)
    {
        switch (_type)
        {
            case DamageType.Types.Physical: return StatType.PhysicalResistance;
            case DamageType.Types.Ethereal: return StatType.EtherealResistance;
            case DamageType.Types.Decay: return StatType.DecayResistance;
            case DamageType.Types.Electric: return StatType.ElectricResistance;
            case DamageType.Types.Frost: return StatType.FrostResistance;
            case DamageType.Types.Fire: return StatType.FireResistance;
            default: return StatType.DamageResistance;
        }
    }
}
