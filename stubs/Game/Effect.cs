// Stand-in for the game's Effect family: components under an item, skill, status or blast that act on a character when run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Effect : MonoBehaviour
{
    public Character SourceCharacter;
    public Character OwnerCharacter;
    public Character AffectedCharacter;

    // The synchronizer that owns this effect: the nearest one above it.
    public EffectSynchronizer ParentSynchronizer { get { return GetComponentInParent<EffectSynchronizer>(); } }

    // The category comes from the name of the holder transform (as the game groups effects under named children).
    public virtual EffectSynchronizer.EffectCategories Category
    {
        get
        {
            string holder = transform.parent != null && GetComponent<EffectSynchronizer>() == null ? gameObject.name : "";
            if (holder.StartsWith("Activation")) return EffectSynchronizer.EffectCategories.Activation;
            if (holder.StartsWith("Hit")) return EffectSynchronizer.EffectCategories.Hit;
            if (holder.StartsWith("Block")) return EffectSynchronizer.EffectCategories.Block;
            if (holder.StartsWith("Reference")) return EffectSynchronizer.EffectCategories.Reference;
            return EffectSynchronizer.EffectCategories.Normal;
        }
    }

    public void Activate(Character _affectedCharacter) { Activate(_affectedCharacter, Vector3.zero, Vector3.forward); }
    public void Activate(Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        AffectedCharacter = _affectedCharacter;
        // The source is whoever owns the item or skill, started the status or shot the blast; else the affected character.
        Item item = ParentSynchronizer as Item;
        StatusEffect status = GetComponentInParent<StatusEffect>();
        Blast blast = ParentSynchronizer as Blast;
        Character source = item != null ? item.OwnerCharacter : status != null ? status.SourceCharacter : blast != null ? blast.SourceCharacter : null;
        if (source != null) SourceCharacter = source;
        else if (SourceCharacter == null) SourceCharacter = _affectedCharacter;
        ActivateLocally(_affectedCharacter, new object[] { _pos, _dir });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void ActivateLocally(Character _affectedCharacter, object[] _infos) { }
}

// Heals (or hurts, when negative) the affected character.
public class AffectHealth : Effect
{
    public float AffectQuantity;
    public float AffectQuantityOnAI = -1f;
    public bool IsModifier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || _affectedCharacter.Stats == null) return;
        float amount = IsModifier ? _affectedCharacter.Stats.MaxHealth * AffectQuantity / 100f : AffectQuantity;
        _affectedCharacter.Stats.AffectHealth(amount);
    }
}

// Changes the affected character's mana.
public class AffectMana : Effect
{
    public enum AffectTypes { Instant, Ongoing, Restaure }
    public AffectTypes AffectType = AffectTypes.Instant;
    public float AffectQuantity;
    public bool IsModifier;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || _affectedCharacter.Stats == null) return;
        CharacterStats stats = _affectedCharacter.Stats;
        stats.AffectMana(IsModifier ? stats.MaxMana * AffectQuantity / 100f : AffectQuantity);
    }
}

// Changes the affected character's stamina.
public class AffectStamina : Effect
{
    public float AffectQuantity;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || _affectedCharacter.Stats == null) return;
        _affectedCharacter.Stats.AffectStamina(AffectQuantity);
    }
}

// Adds one stack to the stat named by its tag (AllResistances is the all-damage resistance) while its status lasts;
// a modifier's Value is in percent. StatusEffect.Stop takes the stack away.
public class AffectStat : Effect
{
    public string AffectedStat = "";
    public float Value;
    public bool IsModifier;
    public float Duration = -1f;

    private Stat m_stacked;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        CharacterStats.StatType type = CharacterStats.StatType.DamageResistance;
        if (m_stacked != null || _affectedCharacter == null || _affectedCharacter.Stats == null) return;
        if (AffectedStat != "AllResistances" && !System.Enum.TryParse(AffectedStat, out type)) return;
        m_stacked = _affectedCharacter.Stats.GetStat(type);
        m_stacked.AddStack(new StatStack(GetInstanceID().ToString(), IsModifier ? Value / 100f : Value), IsModifier);
    }

    internal void RemoveStack()
    {
        if (m_stacked != null) m_stacked.RemoveStack(GetInstanceID().ToString(), IsModifier);
        m_stacked = null;
    }
}

// Adds a status effect to the affected character through its StatusEffectManager.
public class AddStatusEffect : Effect
{
    public StatusEffect Status;
    public int BaseChancesToContract = 100;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || Status == null || _affectedCharacter.StatusEffectMngr == null) return;
        if (BaseChancesToContract < 100 && Random.Range(0, 100) >= BaseChancesToContract) return;
        _affectedCharacter.StatusEffectMngr.AddStatusEffect(Status, SourceCharacter);
    }
}

// Adds build-up toward a status on the affected character; the status starts once the build-up is full.
public class AddStatusEffectBuildUp : Effect
{
    public StatusEffect Status;
    public float BuildUpValue;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || Status == null || _affectedCharacter.StatusEffectMngr == null) return;
        _affectedCharacter.StatusEffectMngr.AddStatusEffectBuildUp(Status, BuildUpValue, SourceCharacter);
    }
}

// Removes a status effect, named by identifier, from the affected character.
public class RemoveStatusEffect : Effect
{
    public string StatusName = "";

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || string.IsNullOrEmpty(StatusName) || _affectedCharacter.StatusEffectMngr == null) return;
        _affectedCharacter.StatusEffectMngr.RemoveStatusWithIdentifierName(StatusName);
    }
}

// Deals a damage list to the affected character.
public class PunctualDamage : Effect
{
    public DamageList Damages;
    public float Knockback;
    public bool HitInventory;
    public bool IgnoreHalfResistances;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || Damages == null) return;
        Vector3 dir = _infos != null && _infos.Length > 1 && _infos[1] is Vector3 d ? d : Vector3.forward;
        Vector3 pos = _infos != null && _infos.Length > 0 && _infos[0] is Vector3 p ? p : _affectedCharacter.transform.position;
        // A blast's hit comes from the blast.
        UnityEngine.Object source = ParentSynchronizer is Blast blast ? blast : (UnityEngine.Object)this;
        _affectedCharacter.ReceiveHit(source, Damages.Clone(), dir, pos, 0f, 0f, SourceCharacter, Knockback, HitInventory);
    }
}

// Puts an imbue preset on the affected character's current weapon for a time.
public class ImbueWeapon : Effect
{
    public ImbueEffectPreset ImbuedEffect;
    public float SetLifespan = 60f;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Weapon weapon = _affectedCharacter != null ? _affectedCharacter.CurrentWeapon : null;
        if (weapon != null && ImbuedEffect != null) weapon.AddImbueEffect(ImbuedEffect, SetLifespan);
    }
}

// Plays a VFX system on the affected character.
public class PlayVFX : Effect
{
    public VFXSystem VFX;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (VFX != null) VFX.Play(SourceCharacter, _affectedCharacter);
    }
}
