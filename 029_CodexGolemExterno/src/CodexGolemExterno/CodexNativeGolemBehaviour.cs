/*
 * Replaces a native Character's behaviour with a self-driven stone golem. StoneEnemy switches off
 * the body's own AI, navigation, controller, colliders and physics, then adds a damage receiver, a
 * lock-on point and a CharacterController, and hands movement and attacks to StoneMotor.
 * StoneMotor runs a string-named phase machine each frame: it chases a target within a leash of
 * its home and swings a right punch, a left punch and a warned ground slam. When a blow lands it
 * calls back into StoneEnemy.Strike, which takes damage, impact, radius and the hit test from
 * StoneCombat. StoneEnemy turns health drops into hurt and death animations, and in LateUpdate
 * moves the native body onto its own transform.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CodexCombat;
using UnityEngine;
using UnityEngine.AI;
using CodexFendaHostil;

namespace CodexGolemExterno
{
    public sealed class StoneMotor : MonoBehaviour
    {
        /// <summary>
        /// Leash caps how far from Home the golem walks, and how far a target may sit from Home
        /// (plus Reach) before it gives up. Speed is in metres per second and is also the reference
        /// rate for the walk clip.
        /// </summary>
        public const float Leash = 40f, DetectRange=40f, Reach=2.35f, Speed=1.45f;
        /// <summary>
        /// Callbacks the owner assigns after Initialize; every call site null-checks them, so any
        /// may be left unset.
        /// </summary>
        public Func<Vector3?> Target; public Func<bool> Paused; public Action<StoneBlow> Strike; public Action<float> SlamWarning; public Action<string> Trace;
        private CharacterController _controller; private Animation _animation; private int _environment;
        /// <summary>
        /// _until ends the current timed phase, _strikeAt is when the current swing deals damage,
        /// and _lastHit drives the hurt cooldown.
        /// </summary>
        private float _vertical, _until, _strikeAt, _lastHit;
        /// <summary>
        /// _comboStep is 0 for the right punch, 1 for the left and 2 for the slam. _clip remembers
        /// the playing clip so Play can skip repeats.
        /// </summary>
        private bool _struck; private int _comboStep; private string _clip;
        public string Phase {get;private set;}
        public float DistanceWalked {get;private set;}
        public int AttackCount {get;private set;}
        public int ComboCount {get;private set;}
        public StoneBlow CurrentBlow {get;private set;}
        public bool Dead {get;private set;}
        public Vector3 Home {get;private set;}
        /// <summary>
        /// Update does nothing until this has set the controller and animation. Home is fixed at
        /// the spawn position, and the call throws if any of the seven clips is absent.
        /// </summary>
        public void Initialize(Animation animation, CharacterController controller, int environment){
            _animation=animation; _controller=controller; _environment=environment; Home=transform.position;
            foreach(var clip in new[]{"Idle","Walk","Punch","LeftPunch","Smash","Hit","Death"}) if(animation[clip]==null) throw new InvalidOperationException("Missing external animation: "+clip);
            Phase="Idle"; Play("Idle");
        }
        /// <summary>
        /// A second hit within 0.55 s is ignored. Otherwise the Hit phase replaces whatever was
        /// running, including a swing not yet struck, and any slam warning is cleared with 0.
        /// </summary>
        public void Hurt(){if(Dead||Time.time-_lastHit<.55f)return;_lastHit=Time.time;Phase="Hit";_until=Time.time+_animation["Hit"].length;SlamWarning?.Invoke(0f);Play("Hit",true);}
        /// <summary>
        /// Idempotent. Once Dead, Update still applies gravity but never calls Think again.
        /// </summary>
        public void Kill(){if(Dead)return;Dead=true;Phase="Dead";Play("Death",true);Trace?.Invoke("Morte com animacao externa.");SlamWarning?.Invoke(0f);}
        void Update(){
            if(_controller==null||_animation==null||!_controller.enabled)return;
            if(Paused!=null && Paused())return;
            // Clamping the step keeps a long frame from teleporting the golem; a 0.2 s hitch moves
            // it only as far as 0.05 s would.
            float step=Mathf.Min(Time.deltaTime,.05f);
            // While grounded a small constant -2 keeps the controller pressed to the floor. In the
            // air speed falls by 22 m/s² down to -20.
            _vertical=_controller.isGrounded?-2f:Mathf.Max(_vertical-22f*step,-20f);
            var velocity=Vector3.up*_vertical; if(!Dead)velocity+=Think();
            var before=transform.position;
            _controller.Move(velocity*step);
            var delta=transform.position-before; delta.y=0f; DistanceWalked+=delta.magnitude;
            // Walk playback follows real ground speed: 0.029 m in 0.02 s is 1.45 m/s, giving a
            // rate of 1.0. Walking into a wall clamps the rate to 0.05.
            if(_clip=="Walk")_animation["Walk"].speed=Mathf.Clamp(delta.magnitude/Mathf.Max(step,.0001f)/Speed,.05f,1.2f);
        }
        /// <summary>
        /// Returns the horizontal velocity for this frame. The timed phases (Hit, Attack, ComboGap,
        /// SlamWarning, Recovery) are checked first and return zero until _until passes.
        /// </summary>
        private Vector3 Think(){
            if(Phase=="Hit"&&Time.time<_until)return Vector3.zero;
            if(Phase=="Attack"){
                // Damage is dealt once per swing. Dead and Phase are rechecked after the callback
                // so that a state change made during it is not overwritten by the combo logic
                // below.
                if(!_struck&&Time.time>=_strikeAt){_struck=true;if(CurrentBlow==StoneBlow.GroundSlam)SlamWarning?.Invoke(0f);Strike?.Invoke(CurrentBlow);if(Dead||Phase!="Attack")return Vector3.zero;}
                if(Time.time<_until)return Vector3.zero;
                // After the first two blows a 0.18 s gap leads to the next. After the slam a 1.6 s
                // recovery runs before chasing resumes.
                if(_comboStep<2){Phase="ComboGap";_until=Time.time+.18f;}else{Phase="Recovery";_until=Time.time+1.6f;Play("Idle");}
                return Vector3.zero;
            }
            if(Phase=="ComboGap"){
                if(Time.time<_until)return Vector3.zero;
                _comboStep++;
                if(_comboStep==2){Phase="SlamWarning";_until=Time.time+.9f;Play("Idle");SlamWarning?.Invoke(.9f+_animation["Smash"].length*.68f);Trace?.Invoke("Combo #"+ComboCount+": aviso do abalo,raio4.5m.");}
                else BeginSwing(StoneBlow.LeftPunch);
                return Vector3.zero;
            }
            if(Phase=="SlamWarning"){if(Time.time>=_until)BeginSwing(StoneBlow.GroundSlam);return Vector3.zero;}
            if(Phase=="Recovery"&&Time.time<_until)return Vector3.zero;
            var target=Target?.Invoke();
            var fromHome=transform.position-Home;fromHome.y=0f;
            // It returns when the golem is more than 40 m from Home, when there is no target, or
            // when the target is more than 42.35 m from Home. A target 41 m out is still chased.
            bool returning=fromHome.magnitude>Leash||!target.HasValue; if(target.HasValue){var targetFromHome=target.Value-Home;targetFromHome.y=0f;if(targetFromHome.magnitude>Leash+Reach)returning=true;}
            Vector3 goal=returning?Home:target.Value;
            var delta=goal-transform.position; delta.y=0f; float distance=delta.magnitude;
            // Arrival means within 0.2 m of Home when returning, or within Reach with line of
            // sight when chasing. A combo starts only when facing within 25° of the target;
            // otherwise it turns in place while idle. The 0.01 guard keeps Angle off a zero
            // vector.
            if(returning && distance<.2f || !returning && distance<Reach && CanSee(goal)){
                if(!returning && distance>.01f && Vector3.Angle(transform.forward,delta)<25f){ComboCount++;_comboStep=0;BeginSwing(StoneBlow.RightPunch);}else{Phase="Idle";Play("Idle");Turn(delta);}
                return Vector3.zero;
            }
            Turn(delta);
            var direction=delta.normalized;
            var probeOrigin=transform.position+Vector3.up*1.2f;
            // A 0.48 m sphere cast from 1.2 m up looks 1.15 m ahead. If that is blocked it tries
            // 65° left first, then 65° right, and stops as Blocked when both fail.
            if(Physics.SphereCast(probeOrigin,.48f,direction,out _,1.15f,_environment,QueryTriggerInteraction.Ignore)){
                var left=Quaternion.Euler(0,-65,0)*direction; var right=Quaternion.Euler(0,65,0)*direction;
                bool l=!Physics.SphereCast(probeOrigin,.48f,left,out _,1.15f,_environment,QueryTriggerInteraction.Ignore), r=!Physics.SphereCast(probeOrigin,.48f,right,out _,1.15f,_environment,QueryTriggerInteraction.Ignore);
                if(l)direction=left;else if(r)direction=right;else{Phase="Blocked";Play("Idle");return Vector3.zero;}
                Turn(direction);
            }
            // A 1.4 m ray cast down from 0.6 m up, 0.9 m ahead, finds ground. When it misses, the
            // golem refuses to step off a drop deeper than about 0.8 m.
            if(!Physics.Raycast(transform.position+direction*.9f+Vector3.up*.6f,Vector3.down,1.4f,_environment,QueryTriggerInteraction.Ignore)){Phase="Blocked";Play("Idle");return Vector3.zero;}
            Phase=returning?"Return":"Chase";Play("Walk");return direction*Speed;
        }
        private void BeginSwing(StoneBlow blow){
            CurrentBlow=blow;Phase="Attack";AttackCount++;
            var clip=blow==StoneBlow.LeftPunch?"LeftPunch":blow==StoneBlow.RightPunch?"Punch":"Smash";
            Play(clip,true);
            // Damage lands at 50% of the clip for the right punch, 55% for the left punch and 58%
            // for the slam; the swing phase ends when the clip ends.
            float at=blow==StoneBlow.GroundSlam?.58f:blow==StoneBlow.RightPunch?.50f:.55f;
            _strikeAt=Time.time+_animation[clip].length*at;_until=Time.time+_animation[clip].length;_struck=false;
            Trace?.Invoke("Combo #"+ComboCount+",golpe "+blow+" com clip externo "+clip+".");
        }
        /// <summary>
        /// Line of sight runs from 1.3 m above the golem's feet to 1 m above the point, against
        /// environment layers only, ignoring triggers.
        /// </summary>
        private bool CanSee(Vector3 point){var eye=transform.position+Vector3.up*1.3f;var target=point+Vector3.up;return !Physics.Linecast(eye,target,_environment,QueryTriggerInteraction.Ignore);}
        /// <summary>
        /// Turns at up to 160° per second, using the unclamped frame time.
        /// </summary>
        private void Turn(Vector3 delta){if(delta.sqrMagnitude>.001f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(delta),160*Time.deltaTime);}
        /// <summary>
        /// Without restart, asking for the playing clip does nothing. Speed is reset to 1 so the
        /// scaled walk rate never carries over to another clip.
        /// </summary>
        private void Play(string clip,bool restart=false){if(_clip==clip&&!restart)return;_clip=clip;_animation[clip].speed=1f;if(restart)_animation[clip].time=0f;_animation.CrossFade(clip,.12f);}
    }

    /// <summary>
    /// NearestPlayer forwards to the boss plug-in. NearestOpponent caches one target and refreshes
    /// it every 0.25 s, or sooner when the cached one fails CanTarget. Message rewrites any text
    /// starting with "MODELO EXTERNO" before reporting it.
    /// </summary>
    internal sealed class Plugin{internal static readonly Plugin Instance=new Plugin();private static Character _target; private static float _nextTarget;internal static Character NearestPlayer(Vector3 point,float radius){return global::CodexIceGolemBoss.Plugin.NearestPlayer(point,radius);}internal static Character NearestOpponent(Vector3 point,float radius){
        if(Time.time>=_nextTarget || _target!=null && !IceGolemSummonCombat.CanTarget(_target,point,12f)){_target=IceGolemSummonCombat.NearestOpponent(point,radius);_nextTarget=Time.time+.25f;}
        // The cached target is returned as null, but not cleared, when it is outside the radius or
        // the boss plug-in disallows damage at its position.
        if(_target!=null && (!global::CodexIceGolemBoss.Plugin.AllowsDamage(_target.transform.position) || (_target.transform.position-point).sqrMagnitude>radius*radius))return null;
        return _target;
    } internal void Message(string message){if(message.StartsWith("MODELO EXTERNO"))message="Vendrel / Ossian: rig de 14 ossos e nove animacoes originais; materiais de gelo e receptor nativo.";global::CodexIceGolemBoss.Plugin.Report(message);}}

    /// <summary>
    /// A one-shot latch: Arm while alive, TryBegin once when dead, authoritative and ready, then
    /// TryCommit once. Pending is true only between those two steps, and Cancel blocks every later
    /// step for good.
    /// </summary>
    public sealed class DeathDropGate
    {
        bool _armed,_started,_cancelled,_attempted;
        public bool Pending=>_started&&!_cancelled&&!_attempted;
        /// <summary>
        /// Each call overwrites the armed state until the gate starts or is cancelled, so the last
        /// Arm before TryBegin decides.
        /// </summary>
        public void Arm(bool alive){if(!_cancelled&&!_started)_armed=alive;}
        public bool TryBegin(bool dead,bool authority,bool ready)
        {
            if(!_armed||_started||_cancelled||!dead||!authority||!ready)return false;
            _started=true;return true;
        }
        public bool TryCommit(bool dead,bool authority,bool ready)
        {
            if(!Pending||!dead||!authority||!ready)return false;
            _attempted=true;return true;
        }
        public void Cancel(){_cancelled=true;}
    }

    /// <summary>
    /// Keeps every renderer under this object disabled, including renderers added later.
    /// </summary>
    internal sealed class InvisibleReceiver:MonoBehaviour
    {
        private float started=-1f,nextScan;private readonly List<Renderer>renderers=new List<Renderer>();
        private void LateUpdate()
        {
            if(started<0)started=Time.unscaledTime;
            // Children are rescanned every 0.15 s for the first 4 s, then every 1 s. Unscaled time
            // keeps this running when the time scale is zero.
            if(Time.unscaledTime>=nextScan){GetComponentsInChildren(true,renderers);nextScan=Time.unscaledTime+(Time.unscaledTime-started<4f?.15f:1f);}
            foreach(var renderer in renderers)if(renderer!=null&&renderer.enabled)renderer.enabled=false;
        }
    }
    /// <summary>
    /// Glue between the native Character and StoneMotor: it feeds targets and pause state in, takes
    /// strikes out, and keeps the native body passive.
    /// </summary>
    internal sealed class StoneEnemy : MonoBehaviour
    {
        private Character _body; private StoneMotor _motor; private StoneShockwave _shockwave; private Hitbox _receiver; private SphereCollider _lockingCollider; private Collider _emitterCollider;
        private float _health,_nextReport,_nextVisibility;
        private Renderer[] _renderers;
        private Collider[] _nativeColliders; private Rigidbody[] _nativeRigidbodies;
        // The route of the plug-in that spawns the golem (players, opponents, damage zone, log); this folder's by default.
        internal Func<Vector3,float,Character> NearestPlayer=Plugin.NearestPlayer,NearestOpponent=Plugin.NearestOpponent; internal Func<Character,Character,Vector3,bool> CanDamage=IceGolemSummonCombat.CanDamage; internal Action<string> Message=Plugin.Instance.Message;
        /// <summary>
        /// The native parts are switched off first, so only the added receiver, lock-on point and
        /// controller act for the golem. It throws when a required layer, mask bit or private field
        /// is absent.
        /// </summary>
        internal void Initialize(Character body)
        {
            _body=body;
            var ai=body.GetComponent<CharacterAI>(); if(ai!=null)ai.enabled=false;
            var agent=body.GetComponent<NavMeshAgent>(); if(agent!=null)agent.enabled=false;
            var native=body.GetComponent<CharacterControl>(); if(native!=null)native.enabled=false;
            body.Animator.applyRootMotion=false;
            if(body.CharacterController!=null)body.CharacterController.enabled=false;
            _nativeColliders=body.GetComponentsInChildren<Collider>(true); foreach(var collider in _nativeColliders)collider.enabled=false;
            _nativeRigidbodies=body.GetComponentsInChildren<Rigidbody>(true); foreach(var nativeBody in _nativeRigidbodies){nativeBody.isKinematic=true;nativeBody.useGravity=false;}
            int hitboxLayer=LayerMask.NameToLayer("Hitbox"); if(hitboxLayer<0)throw new InvalidOperationException("Native Hitbox layer missing");
            var receiverObject=new GameObject("GolemExterno_ReceptorDano");receiverObject.transform.SetParent(body.transform,false);receiverObject.layer=hitboxLayer;
            var receiverShape=receiverObject.AddComponent<CapsuleCollider>();receiverShape.radius=.73f;receiverShape.height=2.65f;receiverShape.center=Vector3.up*1.325f;receiverShape.isTrigger=false;
            var receiverBody=receiverObject.AddComponent<Rigidbody>();receiverBody.isKinematic=true;receiverBody.useGravity=false;
            _receiver=receiverObject.AddComponent<Hitbox>();_receiver.OwnerChar=body;_receiver.Melee=true;_receiver.Ranged=true;
            IceGolemSummonCombat.IgnoreOwnColliders(body,receiverShape);
            var boxField=typeof(Character).GetField("m_hitboxes",BindingFlags.Instance|BindingFlags.NonPublic);
            if(boxField==null)throw new MissingFieldException("Character.m_hitboxes");
            // Replacing the private hitbox array routes the native hit detection to this one
            // capsule only.
            boxField.SetValue(body,new[]{_receiver});
            int lockingLayer=LayerMask.NameToLayer("LockingPoints");
            if(lockingLayer<0||(Global.LockingPointsMask&(1<<lockingLayer))==0)throw new InvalidOperationException("Native LockingPoints layer/mask missing");
            var lockingObject=new GameObject("GolemExterno_MiraNativa");lockingObject.transform.SetParent(body.transform,false);lockingObject.transform.localPosition=Vector3.up*1.45f;lockingObject.layer=lockingLayer;
            _lockingCollider=lockingObject.AddComponent<SphereCollider>();_lockingCollider.radius=.18f;_lockingCollider.isTrigger=true;
            var locking=lockingObject.AddComponent<LockingPoint>();locking.OwnerChar=body;locking.HideFlare=false;
            _emitterCollider=IceGolemSummonCombat.EnsureEmitter(body);
            gameObject.layer=body.gameObject.layer;
            // Same capsule size as the receiver. minMoveDistance 0 makes even tiny per-frame moves
            // apply.
            var controller=gameObject.AddComponent<CharacterController>();controller.radius=.68f;controller.height=2.65f;controller.center=Vector3.up*1.325f;controller.skinWidth=.025f;controller.stepOffset=.30f;controller.slopeLimit=45f;controller.minMoveDistance=0f;
            _motor=gameObject.AddComponent<StoneMotor>();
            _motor.Initialize(GetComponentInChildren<Animation>(true),controller,Global.GeneralEnvironmentMask);
            // The motor chases the nearest opponent within DetectRange, or has no target.
            _motor.Target=()=>{var opponent=NearestOpponent(transform.position,StoneMotor.DetectRange);return opponent==null?null:(Vector3?)opponent.transform.position;};
            // The golem freezes while there is no level loader, while loading is unfinished, or
            // while gameplay is paused.
            _motor.Paused=()=>NetworkLevelLoader.Instance==null||!NetworkLevelLoader.Instance.IsOverallLoadingDone||NetworkLevelLoader.Instance.IsGameplayPaused;
            _motor.Strike=Strike;_motor.Trace=message=>Message(message);
            _renderers=GetComponentsInChildren<Renderer>(true);
            foreach(var renderer in _renderers){renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=true;}
            _shockwave=gameObject.AddComponent<StoneShockwave>();_shockwave.Initialize(Global.GeneralEnvironmentMask);
            _motor.SlamWarning=_shockwave.Warn;
            _health=body.Stats.CurrentHealth;
            // Combine keeps existing OnDeath listeners. OnDestroy removes a new delegate with the
            // same target and method, which Delegate.Remove matches by equality.
            body.OnDeath=(UnityEngine.Events.UnityAction)Delegate.Combine(body.OnDeath,new UnityEngine.Events.UnityAction(Dead));
            Message("MODELO EXTERNO ativo: rig morvane,10 clips; IA propria; corpo nativo invisivel somente para dano. Camada locomocao="+LayerMask.LayerToName(gameObject.layer));
            Message("MIRA NATIVA criada: LockingPoint/OwnerChar,camada="+lockingLayer+",mask="+Global.LockingPointsMask+"; deteccao/perseguicao40m,dano16 mantido.");
        }
        private List<Character> _targets=new List<Character>(); private readonly HashSet<Character> _hit=new HashSet<Character>();
        private void Update()
        {
            if(_body==null||_motor==null)return;
            if(!_body.Alive)Dead();
            float health=_body.Stats.CurrentHealth;
            // Every drop in health is logged; StoneMotor.Hurt's own 0.55 s cooldown decides
            // whether it reacts.
            if(health<_health&&!_motor.Dead){_motor.Hurt();Message("Dano recebido: "+(_health-health)+"; vida="+health);}
            _health=health;
            // Every 0.25 s the golem is shown only when a player is within 150 m. The motor is
            // disabled only when no player is near and it is Idle, so a golem mid-chase keeps
            // moving unseen.
            if(Time.time>=_nextVisibility){
                bool detected=NearestPlayer(transform.position,150f)!=null;
                foreach(var renderer in _renderers)if(renderer!=null&&renderer.enabled!=detected)renderer.enabled=detected;
                _shockwave.SetVisible(detected);
                bool active=detected||_motor.Phase!="Idle";
                if(_motor.enabled!=active)_motor.enabled=active;
                _nextVisibility=Time.time+.25f;
            }
            if(Time.time>=_nextReport){Message("Estado="+_motor.Phase+"; pos="+transform.position+"; andou="+_motor.DistanceWalked.ToString("F1")+"m; vida="+health);_nextReport=Time.time+15f;}
        }
        private void Strike(StoneBlow blow)
        {
            if(_body==null||!_body.Alive||_motor.Dead||CharacterManager.Instance==null)return;
            bool slam=blow==StoneBlow.GroundSlam;
            if(slam)_shockwave.Impact();
            float range=StoneCombat.Radius(blow),damage=StoneCombat.Damage(blow),impact=StoneCombat.Impact(blow);
            // The search radius is two metres wider than the blow; CanHit then applies the exact
            // radius. The HashSet ensures a character listed twice is damaged once per blow.
            _targets.Clear();_hit.Clear();CharacterManager.Instance.FindCharactersInRange(transform.position,range+2f,ref _targets);
            foreach(var target in _targets)
            {
                if(!CanDamage(_body,target,transform.position)||!_hit.Add(target))continue;
                if(!StoneCombat.CanHit(transform.position,transform.forward,target.transform.position,target.CenterPosition,blow,Global.GeneralEnvironmentMask))continue;
                var push=target.transform.position-transform.position;push.y=0;
                // Knockback points horizontally away from the golem, falling back to its facing
                // when the target stands on its centre.
                Vector3 dir=push.sqrMagnitude>.001f?push.normalized:transform.forward;
                // The final argument is true for punches and false for the slam; the return value
                // reports whether the blow was blocked.
                bool blocked=PhysicalContactHit.Apply(this,_body,target,damage,dir,impact,!slam);
                Message(blow+(blocked?" BLOQUEADO por ":" acertou ")+target.Name+":"+damage+" fisico/"+impact+" impacto,uma vez neste golpe.");
            }
        }
        private void Dead(){if(_motor!=null)_motor.Kill();if(_shockwave!=null)_shockwave.Hide();}
        /// <summary>
        /// Runs after all Updates so the native body copies this frame's motor movement. Native
        /// rigidbodies and colliders are forced passive again every frame, except the emitter, and
        /// the receiver, lock-on and emitter go dark once dead.
        /// </summary>
        private void LateUpdate()
        {
            if(_body==null||_motor==null)return;
            _body.transform.SetPositionAndRotation(transform.position,transform.rotation);
            foreach(var body in _nativeRigidbodies){if(body==null)continue;body.isKinematic=true;body.useGravity=false;}
            foreach(var collider in _nativeColliders)if(collider!=null&&collider!=_emitterCollider)collider.enabled=false;
            if(_receiver!=null){_receiver.gameObject.SetActive(!_motor.Dead);foreach(var collider in _receiver.GetComponents<Collider>())collider.enabled=!_motor.Dead;}
            if(_lockingCollider!=null)_lockingCollider.enabled=!_motor.Dead;
            if(_emitterCollider!=null)_emitterCollider.enabled=!_motor.Dead;
        }
        private void OnDestroy(){if(_body!=null)_body.OnDeath=(UnityEngine.Events.UnityAction)Delegate.Remove(_body.OnDeath,new UnityEngine.Events.UnityAction(Dead));}
    }
    /// <summary>
    /// The slam deals 24 damage, 65 impact and reaches 4.5 m; each punch deals 16 damage, 22 impact
    /// and reaches 2.65 m.
    /// </summary>
    public static class StoneCombat
    {
        public static float Damage(StoneBlow blow)=>blow==StoneBlow.GroundSlam?24:16;
        public static float Impact(StoneBlow blow)=>blow==StoneBlow.GroundSlam?65:22;
        public static float Radius(StoneBlow blow)=>blow==StoneBlow.GroundSlam?4.5f:2.65f;
        /// <summary>
        /// Hits need feet within 2.5 m vertically and within the blow's horizontal radius. Punches
        /// also need the target within 55° of facing, so a target 2 m away at 60° escapes a punch
        /// but not the slam. Lastly a clear line must run from 1.3 m above origin to the target's
        /// centre.
        /// </summary>
        public static bool CanHit(Vector3 origin,Vector3 forward,Vector3 feet,Vector3 center,StoneBlow blow,int environment)
        {
            var delta=feet-origin; if(Mathf.Abs(delta.y)>2.5f)return false;
            delta.y=0; if(delta.magnitude>Radius(blow))return false;
            if(blow!=StoneBlow.GroundSlam && Vector3.Angle(forward,delta)>55f)return false;
            return !Physics.Linecast(origin+Vector3.up*1.3f,center,environment,QueryTriggerInteraction.Ignore);
        }
    }
}
