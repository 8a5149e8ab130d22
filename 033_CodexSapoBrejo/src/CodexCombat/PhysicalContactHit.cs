/*
 * Resolves a melee contact hit against a target and hooks summoned characters into native
 * detection and lock-on. Apply measures the angle from the target's facing to the hitting object
 * and chooses the blocking weapon and block angle by whether a shield is equipped. It then sends
 * the damage to ReceiveHit or ReceiveBlock. EnsureEmitter returns a trigger hurtbox that Solidify
 * can later turn solid, and EnsureLockingPoint adds a lock-on target.
 */
using System;
using System.Reflection;
using UnityEngine;
using PhysicalDamageType=DamageType.Types;

namespace CodexCombat;

/// <summary>Physical melee hit resolved with the native block rules.</summary>
internal static class PhysicalContactHit{internal static bool CanBlock(bool blockable,bool blocking,bool hasWeapon,float angle,float blockAngle){return blockable&blocking&hasWeapon&&angle<blockAngle;}
    /// <summary>
    /// Returns true when the hit is blocked and false when it lands.
    /// </summary>
    internal static bool Apply(MonoBehaviour source,Character dealer,Character target,float damage,Vector3 direction,float impact,bool blockable){
        // A source at the target's exact position gets angle 180, which counts as directly behind
        // the target.
        var toSource=source.transform.position-target.transform.position;float angle=toSource.sqrMagnitude>0.000001f?Vector3.Angle(target.transform.forward,toSource):180f;
        var blockingWeapon=target.ShieldEquipped?target.LeftHandWeapon:target.CurrentWeapon;float blockAngle=target.ShieldEquipped?Weapon.SHIELD_BLOCK_ANGLE:Weapon.BLOCK_ANGLE;
        var list=new DamageList((PhysicalDamageType)0,damage);
        if(!CanBlock(blockable,target.Blocking,blockingWeapon!=null,angle,blockAngle)){target.ReceiveHit(null,list,direction,target.CenterPosition,45f,1f,dealer,impact,true);return false;}
        float dirAngle=direction.AngleDir(target.transform.forward,Vector3.up);
        if(target.CurrentWeapon!=null&&target.CurrentWeapon.Type==Weapon.WeaponType.FistW_2H){
            // GetMitigatedDamage rewrites list through ref, and a tenth of the mitigated total
            // drains vitality, so 100 damage mitigated to 80 gives qd 8. ReceiveBlock below still
            // gets the raw damage.
            target.Stats.GetMitigatedDamage(null,ref list,false);float qd=list.TotalDamage*0.1f;var curve=CharacterManager.Instance.DeathImpulseCurve;
            // Sums the death-impulse curve sampled at qd and at impact, each clamped to 0..200,
            // and caps the total at 60.
            var vimpulse=direction*Mathf.Clamp(curve.Evaluate(Mathf.Clamp(qd,0f,200f))+curve.Evaluate(Mathf.Clamp(impact,0f,200f)),0f,60f);
            target.VitalityHit(dealer,qd,vimpulse);
        }
        target.ReceiveBlock(source,damage,direction,angle,dirAngle,dealer,impact);return true;
    }
}

/// <summary>Native monster contract: detection emitter, damage hurtbox and lock point.</summary>
internal static class SummonInterop
{
    private static readonly FieldInfo EmitterField=typeof(Character).GetField("m_detectabilityEmitter",BindingFlags.Instance|BindingFlags.NonPublic);
    internal static bool IsPlayerSide(Character candidate)=>candidate!=null&&candidate.Alive&&candidate.Stats!=null&&!candidate.QuestNonTargetable&&candidate.gameObject.activeInHierarchy&&candidate.IsStartInitDone&&candidate.IsLateInitDone&&(candidate.IsLocalPlayer||candidate.Faction==Character.Factions.Player);

    internal static Collider EnsureEmitter(Character owner)
    {
        if(EmitterField==null)throw new MissingFieldException("Character.m_detectabilityEmitter");
        var emitter=owner.DetectabilityEmitter;
        // A missing emitter, or one sitting on the owner's own transform, is replaced by a new
        // child object that is stored into the private field by reflection.
        if(emitter==null||emitter.transform==owner.transform)
        {
            var e=new GameObject("Codex_Detectabilidade");e.transform.SetParent(owner.transform,false);
            emitter=e.AddComponent<DetectabilityEmitter>();EmitterField.SetValue(owner,emitter);
        }
        // Takes the lowest layer set in the detectability mask, so a mask with bits 9 and 12 set
        // gives layer 9.
        int layer=0;while(layer<32&&(Global.DetectabilityEmittersMask&(1<<layer))==0)layer++;
        if(layer==32)throw new InvalidOperationException("Native detectability layer unavailable");
        emitter.gameObject.layer=layer;emitter.OwnerChar=owner;emitter.Faction=owner.Faction;emitter.UseLight=false;
        emitter.CanAlert=true;emitter.Detectability=100f;emitter.VisualDetectability=100f;
        // A sphere of radius 0.8 is added when the emitter has no collider or only a
        // CharacterController.
        var hurtbox=emitter.GetComponent<Collider>();if(hurtbox==null||hurtbox is CharacterController)
        {var body=emitter.gameObject.AddComponent<SphereCollider>();body.radius=0.8f;hurtbox=body;}
        hurtbox.isTrigger=true;hurtbox.enabled=true;emitter.enabled=true;emitter.gameObject.SetActive(true);return hurtbox;
    }

    internal static void Solidify(Character owner,Collider hurtbox)
    {
        // Pass in the hurtbox from EnsureEmitter. The kinematic, gravity-free rigidbody keeps
        // physics from moving it, and the ignored pairs stop it from colliding with its own owner.
        hurtbox.isTrigger=false;var body=hurtbox.gameObject.GetComponent<Rigidbody>()??hurtbox.gameObject.AddComponent<Rigidbody>();
        body.isKinematic=true;body.useGravity=false;
        if(owner.CharacterController!=null)Physics.IgnoreCollision(hurtbox,owner.CharacterController,true);
        if(owner.CharMoveBlockCollider!=null)Physics.IgnoreCollision(hurtbox,owner.CharMoveBlockCollider,true);
    }
    internal static SphereCollider EnsureLockingPoint(Character owner,Vector3 offset)
    {
        int layer=LayerMask.NameToLayer("LockingPoints");
        if(layer<0||(Global.LockingPointsMask&(1<<layer))==0)throw new InvalidOperationException("Native LockingPoints layer unavailable");
        // Each call adds another child locking point.
        var go=new GameObject("Codex_MiraNativa");go.transform.SetParent(owner.transform,false);go.transform.localPosition=offset;go.layer=layer;
        var collider=go.AddComponent<SphereCollider>();collider.radius=0.18f;collider.isTrigger=true;
        var point=go.AddComponent<LockingPoint>();point.OwnerChar=owner;point.HideFlare=false;return collider;
    }
}
