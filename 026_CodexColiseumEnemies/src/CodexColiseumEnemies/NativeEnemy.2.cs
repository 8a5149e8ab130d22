/*
 * Hands a spawned Character over to a separately instantiated model. The native AI, navigation,
 * control, colliders and physics are switched off, and a new capsule Hitbox and locking point
 * sized from the EnemySpec are attached to the body. The component itself lives on the model,
 * where it adds a CharacterController and an EnemyMotor, and gives the motor a Target callback for
 * where to go and a Strike callback for attacks landing. Each frame Update turns health drops into
 * Hurt and death into Kill, and LateUpdate snaps the Character onto the model and keeps the native
 * parts switched off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using CodexCombat;
using CodexFendaHostil;

namespace CodexColiseumEnemies
{
    // Persistent receiver, body locator and movement state machine for one
    // native-shaped enemy.
    internal sealed class NativeEnemy:MonoBehaviour
    {
        private EnemySpec _spec;
        private Character _body;
        private EnemyMotor _motor;
        /// <summary>
        /// Every collider under the Character, inactive ones included. It is disabled in Initialize
        /// and again each LateUpdate, except the emitter.
        /// </summary>
        private Collider[] _native;
        private Rigidbody[] _rigidbodies;
        private CapsuleCollider _hit;
        private SphereCollider _lock;
        private Collider _emitter;
        /// <summary>
        /// Reused by Strike to collect characters in range.
        /// </summary>
        private List<Character> _targets=new List<Character>();
        private Character _target;
        private float _nextTarget;
        /// <summary>
        /// Health seen on the previous frame, used to detect damage.
        /// </summary>
        private float _health;

        internal void Initialize(EnemySpec spec)
        {
            _spec=spec;
            _body=spec.Body;
            // Must run after Plugin.Ready has passed, since Animator and Stats are used below
            // without null checks.
            CharacterAI ai=_body.GetComponent<CharacterAI>();
            if(ai!=null)ai.enabled=false;
            NavMeshAgent nav=_body.GetComponent<NavMeshAgent>();
            if(nav!=null)nav.enabled=false;
            CharacterControl control=_body.GetComponent<CharacterControl>();
            if(control!=null)control.enabled=false;
            _body.Animator.applyRootMotion=false;
            if(_body.CharacterController!=null)_body.CharacterController.enabled=false;
            _native=_body.GetComponentsInChildren<Collider>(true);
            foreach(Collider native in _native)native.enabled=false;
            _rigidbodies=_body.GetComponentsInChildren<Rigidbody>(true);
            foreach(Rigidbody body in _rigidbodies){body.isKinematic=true;body.useGravity=false;}
            int hitboxLayer=LayerMask.NameToLayer("Hitbox");
            // Throws when the layer is missing; Plugin.Spawn catches it and clears the spec.
            if(hitboxLayer<0)throw new Exception("No Hitbox layer");
            GameObject receiver=new GameObject("NativeDamageReceiver");
            receiver.transform.SetParent(_body.transform,false);
            receiver.layer=hitboxLayer;
            _hit=receiver.AddComponent<CapsuleCollider>();
            _hit.height=spec.Height;
            _hit.radius=spec.Radius;
            // The centre is at half height so the capsule rests on the ground: the troll's 3.4
            // gives 1.7.
            _hit.center=Vector3.up*spec.Height*0.5f;
            Rigidbody receiverBody=receiver.AddComponent<Rigidbody>();
            receiverBody.isKinematic=true;
            receiverBody.useGravity=false;
            Hitbox hit=receiver.AddComponent<Hitbox>();
            hit.OwnerChar=_body;
            hit.Melee=true;
            hit.Ranged=true;
            // Replaces Character's private hitbox array so the new receiver is the body's only
            // Hitbox. A missing field throws rather than keeping the native ones.
            FieldInfo field=typeof(Character).GetField("m_hitboxes",BindingFlags.Instance|BindingFlags.NonPublic);
            if(field==null)throw new MissingFieldException("Character.m_hitboxes");
            field.SetValue(_body,new Hitbox[]{hit});
            SummonCombat.IgnoreOwnColliders(_body,_hit);
            int lockLayer=LayerMask.NameToLayer("LockingPoints");
            if(lockLayer<0)throw new Exception("No lock layer");
            GameObject aim=new GameObject("NativeAim");
            aim.transform.SetParent(_body.transform,false);
            // The lock target sits at 60% of height, 2.04 for the troll, and is switched off with
            // the receiver on death.
            aim.transform.localPosition=Vector3.up*spec.Height*0.6f;
            aim.layer=lockLayer;
            _lock=aim.AddComponent<SphereCollider>();
            _lock.radius=0.18f;
            _lock.isTrigger=true;
            LockingPoint point=aim.AddComponent<LockingPoint>();
            point.OwnerChar=_body;
            // The emitter may be one of the native colliders, so LateUpdate skips it in the
            // per-frame disable and toggles it by liveness instead.
            _emitter=SummonCombat.EnsureEmitter(_body);
            gameObject.layer=_body.gameObject.layer;
            // This controller on the model, sized like the receiver, is what the motor moves.
            CharacterController locator=gameObject.AddComponent<CharacterController>();
            locator.height=spec.Height; locator.radius=spec.Radius; locator.center=Vector3.up*spec.Height*.5f;
            locator.skinWidth=.025f; locator.stepOffset=.3f; locator.slopeLimit=45;
            foreach(Animation anim in GetComponentsInChildren<Animation>(true))anim.cullingType=AnimationCullingType.BasedOnRenderers;
            foreach(SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))skin.updateWhenOffscreen=false;
            _motor=gameObject.AddComponent<EnemyMotor>();
            _motor.Initialize(spec,new EnemyVisual(gameObject),locator);
            _motor.Target=Target;
            _motor.Strike=Strike;
            // Baseline for Update's damage check.
            _health=_body.Stats.CurrentHealth;
            _body.OnDeath+=Dead;
        }

        private Vector3?Target()
        {
            // Retargets every 0.25 s, or sooner when the current target fails CanTarget within 12
            // units. The search covers 18 units around the model.
            if(Time.time>=_nextTarget||_target!=null&&!SummonCombat.CanTarget(_target,transform.position,12f))
            {
                _target=SummonCombat.NearestOpponent(transform.position,18f);
                _nextTarget=Time.time+.25f;
            }
            // Gives null unless the target stands inside the coliseum damage zone.
            return _target!=null&&Plugin.AllowsDamage(_target.transform.position)?(Vector3?)_target.transform.position:null;
        }

        private void Update()
        {
            if(_body==null)return;
            // Runs on every frame the body is not alive, not only when OnDeath fires.
            if(!_body.Alive)Dead();
            float h=_body.Stats.CurrentHealth;
            // Any drop since the last frame calls Hurt once. For example, 350 then 330 triggers
            // it, a further 330 does not, and healing never does.
            if(h<_health)_motor.Hurt();
            _health=h;
        }

        private void Strike(int index)
        {
            if(_body==null||!_body.Alive||_motor.Dead||CharacterManager.Instance==null)return;
            _targets.Clear();
            // Queries Reach+2 and lets the checks below decide; for example, the orc's 2.6 queries
            // 4.6.
            CharacterManager.Instance.FindCharactersInRange(transform.position,_spec.Reach+2f,ref _targets);
            HashSet<Character> seen=new HashSet<Character>();
            foreach(Character target in _targets)
            {
                // The set skips a character that appears twice in the list.
                if(!SummonCombat.CanDamage(_body,target,transform.position)||!seen.Add(target))continue;
                Vector3 delta=target.transform.position-transform.position;
                if(Mathf.Abs(delta.y)>2.5f)continue;
                delta.y=0;
                // A hit needs at most 2.5 units of height difference, flat distance up to Reach,
                // and at most 65° from facing, which is a 130° arc.
                if(delta.magnitude>_spec.Reach||Vector3.Angle(transform.forward,delta)>65)continue;
                // Environment between chest height (55% of Height) and the target's centre blocks
                // the hit.
                if(Physics.Linecast(transform.position+Vector3.up*_spec.Height*.55f,target.CenterPosition,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))continue;
                // Falls back to the model's facing when the target is almost exactly on top of it.
                Vector3 direction=delta.sqrMagnitude>.001f?delta.normalized:transform.forward;
                // Uses one index for both tables, so the orc's attack 2 deals 30 damage with 45
                // impact.
                PhysicalContactHit.Apply(this,_body,target,_spec.Damage[index],direction,_spec.Impact[index],true);
            }
        }

        private void Dead()
        {
            if(_motor!=null)_motor.Kill();
        }

        private void LateUpdate()
        {
            if(_body==null||_motor==null)return;
            // Runs after all Update calls and moves the Character onto the model, so its receiver
            // and lock point children follow.
            _body.transform.SetPositionAndRotation(transform.position,transform.rotation);
            // Kinematic and collider settings are reapplied each frame instead of relying on
            // Initialize alone.
            foreach(Rigidbody body in _rigidbodies)if(body!=null){body.isKinematic=true;body.useGravity=false;}
            foreach(Collider native in _native)
                if(native!=null&&native!=_emitter)native.enabled=false;
            // While the motor is dead, the receiver, lock point and emitter stay off.
            bool live=!_motor.Dead;
            if(_hit!=null)_hit.enabled=live;
            if(_lock!=null)_lock.enabled=live;
            if(_emitter!=null)_emitter.enabled=live;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the dead component is not called from OnDeath.
            if(_body!=null)_body.OnDeath-=Dead;
        }
    }
}
