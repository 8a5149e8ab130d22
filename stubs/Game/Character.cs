// Stand-in for the game's Character: a named, placed actor with stats, statuses, faction, hitboxes and a simple damage chain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class Character : MonoBehaviour
{
    public enum SpellCastType
    {
        NONE = -1, SwordAttack = 0, OneSwordAttack = 1, Animation_Standing = 2, ItemUse = 3, Special_Domination = 4,
        Frenzy = 5, Dodge = 6, Bed = 7, GolemCharge = 8, Sunder = 9, Agony = 10, SpellInvoke35 = 35, Unused51 = 51
    }
    public enum SpellCastModifier { Neutral, Immobilized, Mobile, Attack, Any }
    public enum Factions { NONE, Player, Bandits, Animal, Boss, Chateau, Corrupted, CorruptionSpirit, Custom1, Golden }
    public enum Gender { Male, Female }

    public string Name = "Character";
    public UID UID;
    public bool IsLocalPlayer;
    public bool IsAI;
    public bool Invincible;
    public bool QuestInvicibility;
    public bool QuestNonTargetable;
    public bool QuestStatusImmunity;
    public Factions Faction = Factions.NONE;
    public Animator Animator;
    public GameObject CastReceiver;
    public Transform VisualHolderTrans;
    public Collider CharMoveBlockCollider;
    public LockingPoint LockingPoint;
    public Character CurrentSummon;
    public List<Character> EngagedCharacters = new List<Character>();
    public Weapon CurrentWeapon;
    public Weapon LeftHandWeapon;
    public Equipment LeftHandEquipment;
    public bool ShieldEquipped;
    public bool Blocking;
    public SpellCastType CurrentSpellCast = SpellCastType.NONE;
    public SpellCastModifier CurrentCastModifier = SpellCastModifier.Neutral;
    // Raised once when the character dies.
    public UnityAction OnDeath;
    public event Action OnTeleport;

    private Hitbox[] m_hitboxes = new Hitbox[0];
    private DetectabilityEmitter m_detectabilityEmitter;
    private bool m_falling;
    private bool m_sliding;
    private Vector2 m_fallingMoveInput;
    private float m_lastFallingYPos;
    private float m_fallStrength;
    private float m_fallingTriggerTime;
    private float m_slidingStrength;
    private float m_lastFallingYVel;
    private float m_lastSlopeCastYVel;
    private bool m_dead;

    public bool Initialized { get; private set; }
    public bool IsStartInitDone { get; private set; }
    public bool IsLateInitDone { get; private set; }
    public bool IsPhotonPlayerLocal { get { return IsLocalPlayer; } }
    public PlayerSystem OwnerPlayerSys { get { return IsLocalPlayer ? GetComponent<PlayerSystem>() : null; } }
    public CharacterStats Stats { get { return GetComponent<CharacterStats>(); } }
    public StatusEffectManager StatusEffectMngr { get { return GetComponent<StatusEffectManager>(); } }
    public CharacterInventory Inventory { get { return GetComponent<CharacterInventory>(); } }
    public TargetingSystem TargetingSystem { get { return GetComponent<TargetingSystem>(); } }
    public CharacterControl CharacterControl { get { return GetComponent<CharacterControl>(); } }
    public CharacterAI CharacterAI { get { return GetComponent<CharacterAI>(); } }
    public CharacterController CharacterController { get { return GetComponent<CharacterController>(); } }
    public CharacterVisuals Visuals { get { return GetComponentInChildren<CharacterVisuals>(); } }
    public CharacterUI CharacterUI { get { return IsLocalPlayer ? CharacterUI.ForPlayer : null; } }
    public Hitbox[] Hitboxes { get { return m_hitboxes; } }
    public DetectabilityEmitter DetectabilityEmitter { get { return m_detectabilityEmitter; } }
    public CharacterVisualData VisualData = new CharacterVisualData();
    public CharacterCamera CharacterCamera { get { return IsLocalPlayer ? GetComponent<CharacterCamera>() : null; } }
    public bool IsCasting { get { return CurrentSpellCast != SpellCastType.NONE; } }
    public bool InLocomotion { get { return !IsCasting && !IsInKnockback; } }
    public bool NextIsLocomotion { get { return InLocomotion; } }
    public bool IsInKnockback { get; private set; }
    public bool NextIsInKnockback { get { return IsInKnockback; } }
    public bool IsDead { get { return m_dead || (Stats != null && Stats.CurrentHealth <= 0f); } }
    public bool Alive { get { return !IsDead; } }
    public bool Falling { get { return m_falling; } }
    public bool Sliding { get { return m_sliding; } }
    public Vector3 CenterPosition { get { return transform.position + Vector3.up * 1f; } }

    private void Awake()
    {
        if (UID.IsNull) UID = UID.Generate();
        if (GetComponent<CharacterStats>() == null) gameObject.AddComponent<CharacterStats>();
        if (GetComponent<StatusEffectManager>() == null) gameObject.AddComponent<StatusEffectManager>();
        if (GetComponent<CharacterInventory>() == null) gameObject.AddComponent<CharacterInventory>();
        if (GetComponent<TargetingSystem>() == null) gameObject.AddComponent<TargetingSystem>();
        if (CastReceiver == null) CastReceiver = gameObject;
        // Like the game's character prefab: the hitboxes are the Hitbox parts under the character.
        if (m_hitboxes.Length == 0) m_hitboxes = GetComponentsInChildren<Hitbox>(true);
        Initialized = true;
    }
    private void OnEnable() { if (CharacterManager.Instance != null && !UID.IsNull) CharacterManager.Instance.Characters[UID] = this; }
    private void OnDisable() { if (CharacterManager.Instance != null && !UID.IsNull && CharacterManager.Instance.Characters.TryGetValue(UID, out Character c) && c == this) CharacterManager.Instance.Characters.Remove(UID); }
    private void Start() { IsStartInitDone = true; }
    private void LateUpdate()
    {
        IsLateInitDone = true;
        // A cast that no skill drives ends once its state has played (after the animator's step, as it blends back); a looping pose stays until cancelled.
        if (!IsCasting || Animator == null || CastReceiver == null || CastReceiver.GetComponent<Skill>() != null) return;
        AnimatorStateInfo state = Animator.GetCurrentAnimatorStateInfo(0);
        if (!state.loop && state.normalizedTime >= 1f && (!Animator.IsInTransition(0) || Animator.GetNextAnimatorStateInfo(0).loop)) ResetCastType();
    }

    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        transform.position = _pos;
        transform.rotation = _rot;
        OnTeleport?.Invoke();
    }
    public void Teleport(Vector3 _pos, Vector3 _rot) { Teleport(_pos, Quaternion.Euler(_rot)); }

    public void ChangeFaction(Factions _faction, bool _resetTargeting = true)
    {
        Faction = _faction;
        if (_resetTargeting && TargetingSystem != null) TargetingSystem.InitTargetableFaction();
    }

    // The damage chain: a hit is mitigated by the stats' resistances, then its total goes through OnReceiveHit and VitalityHit to ReceiveDamage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DamageList ReceiveHit(UnityEngine.Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack = 0f, bool _hitInventory = true)
    {
        if (_damage == null || IsDead || Invincible || QuestInvicibility) return new DamageList();
        DamageList taken = _damage.Clone();
        if (Stats != null) Stats.GetMitigatedDamage(null, ref taken, true);
        // The hit lands as the character's own hit reaction, which reaches health through the dealer's vitality hit, as the game's chain does.
        OnReceiveHit(_damageSource as Weapon, taken.TotalDamage, _hitDir, _hitPoint, _angle, _angleDir, _dealerChar, _knockBack);
        return taken;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveHit(Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        OnReceiveHit(_weapon, _damage, _hitDir, _hitPoint, _angle, _angleDir, _dealerChar, _knockBack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnReceiveHit(Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        if (IsDead || Invincible || QuestInvicibility) return;
        VitalityHit(_dealerChar, _damage, _hitDir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBlock(MonoBehaviour _weapon, float _damage, Vector3 _hitDir, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        // A blocked hit costs stamina instead of health.
        if (Stats != null) Stats.AffectStamina(-_damage * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VitalityHit(Character _dealerChar, float _damage, Vector3 _hitVec)
    {
        if (IsDead || Invincible || QuestInvicibility) return;
        // A hit engages the dealer with the one it hit, once; the game then watches that one's AI for hostility.
        if (_dealerChar != null && _dealerChar != this && !_dealerChar.EngagedCharacters.Contains(this))
        {
            _dealerChar.EngagedCharacters.Add(this);
            _dealerChar.StartCheckingAiHostility(CharacterControl as CharacterAI);
        }
        ReceiveDamage(_damage, _hitVec, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveDamage(float _damage, Vector3 _hitVec, bool _syncIfClient = true)
    {
        if (IsDead) return;
        SendDamage(_damage, _hitVec);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendDamage(float _damage, Vector3 _hitVec)
    {
        if (Stats == null) return;
        Stats.ReceiveDamage(_damage);
        if (Stats.CurrentHealth <= 0f) Die(_hitVec, false);
    }

    public void Die(Vector3 _hitVec, bool _loadedDead = false)
    {
        if (m_dead) return;
        m_dead = true;
        if (Stats != null && Stats.CurrentHealth > 0f) Stats.SetHealth(0f);
        ForceCancel(false, true);
        OnDeath?.Invoke();
    }

    // Called by CharacterStats when health rises above zero again.
    internal void Revived() { m_dead = false; }

    public void StartDestroy() { Destroy(gameObject); }
    public void SetCurrentSummon(Character _summon) { CurrentSummon = _summon; }
    public void DestroyCurrentSummon() { if (CurrentSummon != null) { CurrentSummon.StartDestroy(); CurrentSummon = null; } }

    public float GetCooldownModifierOnSkillActivation(float _cooldown) { return 1f; }

    public bool CastSpell(SpellCastType _type, GameObject _source, SpellCastModifier _modifier, int _sheatheRequired, float _mobileCastMoveMult = 1f)
    {
        if (IsDead || CurrentSpellCast != SpellCastType.NONE) return false;
        ForceCastSpell(_type, _source, _modifier, _sheatheRequired, _mobileCastMoveMult);
        return true;
    }
    public void ForceCastSpell(SpellCastType _type, GameObject _source, SpellCastModifier _modifier, int _sheatheRequired, float _mobileCastMoveMult = 1f)
    {
        CurrentSpellCast = _type;
        CurrentCastModifier = _modifier;
        // What is cast (a skill's object) receives the cast's events until it ends.
        if (_source != null) CastReceiver = _source;
        if (Animator != null) Animator.SetInteger("SpellType", (int)_type);
    }

    // The animation event that ends a cast's wind-up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpellCast() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceCancel(bool _cancelAnim, bool _cancelSpell)
    {
        if (_cancelSpell) ResetCastType();
    }

    public void ResetCastType() { CurrentSpellCast = SpellCastType.NONE; CurrentCastModifier = SpellCastModifier.Neutral; CastReceiver = gameObject; }
    public void ForceBackToLocomotion() { ResetCastType(); }

    public void SetAnimMove(float _x, float _z)
    {
        if (Animator == null) return;
        Animator.SetFloat("moveSide", _x);
        Animator.SetFloat("moveForward", _z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttackInput() { return !IsDead && CurrentSpellCast == SpellCastType.NONE; }

    public void SprintInput(bool _sprint) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteractButtonDown() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryFallingDamage() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSlopeRotation() { }

    private void StartCheckingAiHostility(CharacterAI _ai)
    {
        if (_ai != null) _ai.CheckHostility = true;
    }
}
