// Stand-in for the game's Skill: an item that a character casts; it checks requirements, spends resources, runs its effects and goes on cooldown.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skill : Item
{
    // An item the skill gives its caster when it is used.
    [System.Serializable]
    public class ItemAdded { public Item Item; public int Quantity = 1; }

    public float Cooldown;
    public float ManaCost;
    public float HealthCost;
    public float StaminaCost;
    public float DurabilityCost;
    public float DurabilityCostPercent;
    public float MobileCastMovementMult = -1f;
    public float CastTime = 0.5f;
    public VFXSystem StartVFX;
    public Sprite SkillTreeIcon;
    public ItemAdded[] AddedItems = new ItemAdded[0];
    // The weapon types one of which the caster must hold; none: any or no weapon.
    public Weapon.WeaponType[] RequiredWeaponTypes = new Weapon.WeaponType[0];

    [SerializeField] private float m_remainingCooldownTime;
    [SerializeField] private float m_lastUpdateCooldownTime = -999f;
    [SerializeField] private float m_lastReceivedCooldownProgress = -1f;
    [SerializeField] private float m_cooldownModifierOnCast = 1f;
    [SerializeField] private bool m_inProgress;
    private float castLeft;
    private bool casting;

    public bool InProgress { get { return m_inProgress; } }
    public float RemainingCooldownTime { get { return m_remainingCooldownTime; } }
    public bool InCooldown() { return m_remainingCooldownTime > 0f; }
    public float CooldownProgress { get { return Cooldown > 0f ? 1f - m_remainingCooldownTime / (Cooldown * m_cooldownModifierOnCast) : 1f; } }

    public override bool IsStackable { get { return false; } set { } }

    // The game's path for a character using a skill: requirements, use, start, then effects, cooldown and end once the cast is done.
    public override bool Use(Character _character)
    {
        if (_character == null) return false;
        OwnerCharacter = _character;
        if (!HasAllRequirements(true)) return false;
        // The character plays the cast (its animation type), then the skill is used and started.
        Character.SpellCastType castType = ActivateEffectAnimType == Character.SpellCastType.NONE ? Character.SpellCastType.ItemUse : ActivateEffectAnimType;
        if (!_character.CastSpell(castType, gameObject, Character.SpellCastModifier.Neutral, 0, MobileCastMovementMult)) return false;
        casting = true;
        SkillUsed();
        SkillStarted();
        castLeft = Mathf.Max(0f, CastTime);
        if (castLeft <= 0f) FinishCast();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool HasAllRequirements(bool _tryingToActivate)
    {
        if (OwnerCharacter == null || m_inProgress || casting || InCooldown()) return false;
        if (RequiredWeaponTypes != null && RequiredWeaponTypes.Length > 0 &&
            (OwnerCharacter.CurrentWeapon == null || System.Array.IndexOf(RequiredWeaponTypes, OwnerCharacter.CurrentWeapon.Type) < 0)) return false;
        CharacterStats stats = OwnerCharacter.Stats;
        if (stats == null) return true;
        return stats.CurrentHealth > HealthCost && stats.CurrentMana >= ManaCost && stats.CurrentStamina >= StaminaCost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SkillUsed()
    {
        m_inProgress = true;
        ConsumeResources();
        if (OwnerCharacter != null && AddedItems != null)
            foreach (ItemAdded added in AddedItems)
                if (added != null && added.Item != null) OwnerCharacter.Inventory?.ReceiveItemReward(added.Item.ItemID, added.Quantity, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void ConsumeResources()
    {
        CharacterStats stats = OwnerCharacter != null ? OwnerCharacter.Stats : null;
        if (stats == null) return;
        if (ManaCost > 0f) stats.UseMana(ManaCost);
        if (StaminaCost > 0f) stats.UseStamina(StaminaCost);
        if (HealthCost > 0f) stats.AffectHealth(-HealthCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SkillStarted()
    {
        m_inProgress = true;
        if (StartVFX != null) StartVFX.Play(OwnerCharacter, OwnerCharacter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SkillEnded(bool _wasCancelled)
    {
        m_inProgress = false;
        castLeft = 0f;
        if (casting && OwnerCharacter != null && !_wasCancelled) OwnerCharacter.ResetCastType();
        casting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartCooldown()
    {
        m_cooldownModifierOnCast = 1f;
        m_remainingCooldownTime = Mathf.Max(0f, Cooldown * m_cooldownModifierOnCast);
        m_lastUpdateCooldownTime = Time.time;
        m_lastReceivedCooldownProgress = -1f;
    }

    // Runs the skill's effects on the affected character (the caster for DoneByStarter).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SynchronizeEffects(EffectSynchronizer.EffectCategories _category, Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        RunEffects(_category, _affectedCharacter, _pos, _dir);
    }

    // A cast cut short (the character was interrupted).
    public void CancelCast()
    {
        if (m_inProgress || casting) SkillEnded(true);
    }

    private void FinishCast()
    {
        Character owner = OwnerCharacter;
        // The cast's animation event: the character's SpellCast.
        if (owner != null) owner.SpellCast();
        Vector3 pos = owner != null ? owner.transform.position : transform.position;
        Vector3 dir = owner != null ? owner.transform.forward : Vector3.forward;
        SynchronizeEffects(EffectSynchronizer.EffectCategories.Normal, owner, pos, dir);
        SynchronizeEffects(EffectSynchronizer.EffectCategories.DoneByStarter, owner, pos, dir);
        StartCooldown();
        SkillEnded(false);
    }

    protected virtual void Update()
    {
        if (m_remainingCooldownTime > 0f) m_remainingCooldownTime = Mathf.Max(0f, m_remainingCooldownTime - Time.deltaTime);
        // The character dropped the cast (ForceCancel, death): the skill ends cancelled.
        if (casting && OwnerCharacter != null && OwnerCharacter.CurrentSpellCast == Character.SpellCastType.NONE)
        {
            SkillEnded(true);
            return;
        }
        if (casting && castLeft > 0f)
        {
            castLeft -= Time.deltaTime;
            if (castLeft <= 0f) FinishCast();
        }
    }
}

// Stand-in for the game's AttackSkill: a skill with a stamina rule.
public class AttackSkill : Skill
{
    public enum StaminaConsumptionType { None, OnStart, Cast, ConstantOnUse, AlwaysUseStamina, NoStamina, Staminaless }

    [SerializeField] private StaminaConsumptionType m_staminaConsumptionType = StaminaConsumptionType.OnStart;
    public StaminaConsumptionType StaminaConsumption { get { return m_staminaConsumptionType; } }
}

// Stand-in for the game's PassiveSkill: a learned skill whose effects are always on.
public class PassiveSkill : Skill
{
}
