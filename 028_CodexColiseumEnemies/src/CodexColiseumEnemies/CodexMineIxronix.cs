/*
 * Spawns and runs one scripted enemy in a single region scene. Once packs are loaded the plugin
 * builds a character template, then checks about once per second whether a local player is near
 * the anchor; if so it loads the asset bundle, finds the ground with a raycast and starts a spawn
 * coroutine. That coroutine waits for the spawned character to finish initializing, then strips
 * its native AI, colliders and physics and hides its renderers. It also attaches a bundle prefab
 * whose motor the native body follows every frame. A generation counter, raised on scene changes,
 * stops stale coroutines, and NativeCombatGuard keeps a static set of these bodies that a Harmony
 * prefix reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using CodexCombat;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexColiseumEnemies
{
    /// <summary>
    /// Mutable state for the one enemy, shared by the plugin and IxronixNativeEnemy. Body comes
    /// from the template's Spawn call, and AppliedBody comes from its OnSpawn callback.
    /// </summary>
    internal sealed class IxronixEnemySpec
    {
        internal SL_Character Template;
        internal Character Body;
        /// <summary>
        /// Ready requires this to equal Body, so a spawn only counts once the OnSpawn callback has
        /// run for that same character.
        /// </summary>
        internal Character AppliedBody;
        internal GameObject Actor;
        /// <summary>
        /// While true, Update stops polling; only Clear sets it back to false.
        /// </summary>
        internal bool Spawned;
        internal IxronixDeathLoot Loot;

        internal string Key = "Ixronix";
        internal string Name = "Ixronix da Geada";
        /// <summary>
        /// Anchor for the proximity check (55 units) and the ground raycast, which starts 3 units
        /// above and reaches 8 down. Ground is therefore only found between y=+3 and y=-5 around
        /// this point.
        /// </summary>
        internal Vector3 Point = new Vector3(-4f,0f,135f);
        /// <summary>
        /// Height and Radius size both the hit capsule and the actor's CharacterController. Height
        /// also places the lock point: 3.4125 × 0.6 ≈ 2.05 units up.
        /// </summary>
        internal float Height = 3.4125001f;
        internal float Radius = 0.7f;
        internal float Health = 2000f;
        internal float Reach = 2.5f;
        internal float Speed = 7.5f;
        /// <summary>
        /// Indexed by the strike index that the motor passes to IxronixNativeEnemy.Strike.
        /// </summary>
        internal float[] Damage = new float[0];
        internal float[] Impact = new float[0];
    }

    /// <summary>
    /// Drives the spawn lifecycle; the hard dependency keeps the plugin from loading without
    /// SideLoader.
    /// </summary>
    [BepInPlugin("codex.outward.mine.ixronix","Codex - Ixronix da Mina","0.3.1")]
    [BepInDependency("com.sinai.SideLoader",BepInDependency.DependencyFlags.HardDependency)]
    public sealed class IxronixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Scene name compared by Update, SceneUnloaded, AllowsDamage and the guard prefix.
        /// </summary>
        internal const string Region = "OCK_codexfrozenmine";
        internal static IxronixPlugin Instance;

        private readonly IxronixEnemySpec _enemy = new IxronixEnemySpec();
        private AssetBundle _bundle;
        private Harmony _harmony;
        /// <summary>
        /// True while a Spawn coroutine runs, so Update cannot start a second one.
        /// </summary>
        private bool _creating;
        /// <summary>
        /// Each Spawn captures this value as its token; Cleanup increments it so a running
        /// coroutine exits at its next token check.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Realtime throttle for Update: 1 s between normal attempts, 10 s after a failed spawn,
        /// reset to 0 by Cleanup.
        /// </summary>
        private float _next;

        /// <summary>
        /// The hostility patch is installed before any spawn. Calling Prepare directly covers packs
        /// that finished loading before the subscription.
        /// </summary>
        private void Awake()
        {
            Instance=this;
            _harmony=new Harmony("codex.outward.mine.ixronix");
            _harmony.Patch(
                AccessTools.Method(typeof(Character),"StartCheckingAiHostility"),
                prefix:new HarmonyMethod(typeof(NativeCombatGuard),"Prefix"));
            SL.OnPacksLoaded+=Prepare;
            SceneManager.sceneLoaded+=SceneLoaded;
            SceneManager.sceneUnloaded+=SceneUnloaded;
            if(SL.PacksLoaded) Prepare();
        }

        /// <summary>
        /// The Template null check makes this idempotent, because both Awake and the packs-loaded
        /// event can call it.
        /// </summary>
        private void Prepare()
        {
            if(_enemy.Template!=null) return;
            _enemy.Template=new SL_Character
            {
                UID="codex.character.mine.ixronix",
                Name=_enemy.Name,
                SaveType=CharSaveType.NONE,
                SceneToSpawn="",
                DestroyOnDeath=false,
                StartingPose=Character.SpellCastType.NONE,
                Scale=Vector3.one,
                StartSheathed=true,
                Faction=Character.Factions.Bandits,
                CharacterVisualsData=new SL_Character.VisualData(),
                Weapon_ID=-1,Shield_ID=-1,Helmet_ID=-1,Chest_ID=-1,Boots_ID=-1,Backpack_ID=-1,
                Health=_enemy.Health,
                HealthRegen=0f,Protection=0f,Barrier=0f,ImpactResist=100,Damage_Resists=new float[9],
                LootableOnDeath=false,DropWeapons=false,DropPouchContents=false
            };
            // Every body the template spawns is recorded as AppliedBody and registered with the
            // guard.
            _enemy.Template.OnSpawn+=(body,_)=>{_enemy.AppliedBody=body;NativeCombatGuard.Register(body);};
            _enemy.Template.ApplyTemplate();
        }

        /// <summary>
        /// Cheap state checks come first. Non-master clients never spawn, so only the host or a
        /// solo game creates the enemy.
        /// </summary>
        private void Update()
        {
            if(_creating || _enemy.Spawned || Time.realtimeSinceStartup<_next
                || PhotonNetwork.isNonMasterClientInRoom
                || SceneManager.GetActiveScene().name != Region||CharacterManager.Instance==null
                ||NetworkLevelLoader.Instance==null
                ||!NetworkLevelLoader.Instance.IsOverallLoadingDone
                ||NetworkLevelLoader.Instance.IsGameplayPaused) return;
            // The timer is set before the template and player checks, so a missing template or an
            // absent player is retried once per second.
            _next=Time.realtimeSinceStartup+1f;
            if(_enemy.Template==null || NearestPlayer(_enemy.Point,55f)==null) return;
            try
            {
                // The bundle is loaded once and kept until OnDestroy unloads it.
                if(_bundle==null)
                {
                    _bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"minekadita"));
                    if(_bundle==null) throw new IOException("Ixronix bundle unavailable");
                }
                RaycastHit h;
                // With no ground hit the method returns without an error, and the next attempt
                // follows after the 1 s throttle.
                if(!Physics.Raycast(_enemy.Point+Vector3.up*3f,Vector3.down,out h,8f,
                    Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))
                    return;
                StartCoroutine(Spawn(h.point+Vector3.up*0.04f,_generation));
            }
            catch(Exception ex){Logger.LogError(ex);enabled=false;}
        }

        /// <summary>
        /// Spawns the native character, waits until it is Ready, then builds the visual actor.
        /// Failures lead to Clear and a 10 s backoff.
        /// </summary>
        private IEnumerator Spawn(Vector3 point,int token)
        {
            _creating=true;
            // Cleared first so that a callback from an earlier body cannot satisfy Ready.
            _enemy.AppliedBody=null;
            try
            {
                _enemy.Body=_enemy.Template.Spawn(point,null,null);
                NativeCombatGuard.Register(_enemy.Body);
                _enemy.Body.gameObject.AddComponent<IxronixInvisibleReceiver>();
            }catch(Exception ex){Logger.LogError(ex);}
            // Polls every 0.25 s for up to 25 s, about 100 checks, and then waits a fixed 0.75 s
            // more.
            float deadline=Time.realtimeSinceStartup+25f;
            while(_enemy.Body != null && token==_generation && !Ready()
                && Time.realtimeSinceStartup<deadline)
                yield return new WaitForSeconds(0.25f);
            // The token is re-checked after each wait because Cleanup may have run in the
            // meantime.
            if(token!=_generation)yield break;
            yield return new WaitForSeconds(0.75f);
            if(token!=_generation)yield break;
            try
            {
                if(!Ready()) throw new InvalidOperationException("Ixronix receiver not ready");
                _enemy.Body.Invincible=false;
                _enemy.Body.QuestInvicibility=false;
                _enemy.Body.QuestNonTargetable=false;
                _enemy.Body.Stats.BaseMaxHealth=_enemy.Health;
                _enemy.Body.Stats.SetHealth(_enemy.Health);
                GameObject source=_bundle.LoadAsset<GameObject>("Assets/Generated/MineIxronix/Ixronix.prefab");
                if(source==null)throw new IOException("Ixronix prefab missing");
                _enemy.Actor=Instantiate(source,point,Quaternion.Euler(0f,180f,0f));
                _enemy.Actor.name="Codex_MineIxronix";
                Transform fit=_enemy.Actor.transform.Find("Fit");
                if(fit==null)throw new IOException("Ixronix visual fit missing");
                // Scaling both size and offset by 1.75 keeps the child proportionally placed; for
                // example, a local offset of (0,1,0) becomes (0,1.75,0).
                fit.localScale*=1.75f;
                fit.localPosition*=1.75f;
                _enemy.Actor.AddComponent<IxronixNativeEnemy>().Initialize(_enemy);
                _enemy.Loot=_enemy.Actor.AddComponent<IxronixDeathLoot>();
                _enemy.Loot.Initialize(_enemy.Body);
                _enemy.Spawned=true;
                Report("Ixronix pronta em "+point);
            }catch(Exception ex){Logger.LogError(ex);Clear();_next=Time.realtimeSinceStartup+10f;}
            // Reached after both success and caught failure. When Cleanup stops the coroutine
            // instead, Cleanup resets this flag itself.
            _creating=false;
        }

        /// <summary>
        /// Every condition must hold, including at least one native hitbox and a matching OnSpawn
        /// callback.
        /// </summary>
        private bool Ready()
        {
            return _enemy.Body != null && _enemy.Body==_enemy.AppliedBody
                && _enemy.Body.Initialized && _enemy.Body.IsLateInitDone
                && _enemy.Body.gameObject.activeInHierarchy
                && _enemy.Body.Visuals != null && _enemy.Body.Stats != null
                && _enemy.Body.Animator != null && _enemy.Body.Hitboxes != null
                && _enemy.Body.Hitboxes.Length > 0;
        }

        /// <summary>
        /// Considers only living local players within 12 units vertically and compares squared
        /// distances. For radius 55 the limit is 3025, and it returns null when no one qualifies.
        /// </summary>
        private static Character NearestPlayer(Vector3 point,float radius)
        {
            Character best=null;
            float bestSq=radius*radius;
            foreach(Character c in CharacterManager.Instance.Characters.Values)
            {
                if(c==null||!c.IsLocalPlayer||!c.Alive)continue;
                if(Mathf.Abs(c.transform.position.y-point.y)>12f)continue;
                float sq=(c.transform.position-point).sqrMagnitude;
                if(sq<bestSq){bestSq=sq;best=c;}
            }
            return best;
        }

        /// <summary>
        /// Axis-aligned rectangle with x in (-28,20) and z in [102,166); height is ignored. The
        /// anchor (-4,135) lies inside it.
        /// </summary>
        internal static bool AllowsDamage(Vector3 point)
        {
            return SceneManager.GetActiveScene().name==Region
                && point.z>=102f&&point.z<166f&&point.x>-28f&&point.x<20f;
        }

        internal static void Report(string text)
        {
            if(Instance!=null)Instance.Logger.LogMessage("[MineIxronix] "+text);
        }

        /// <summary>
        /// A single-mode load replaces every open scene, so all state is reset; additive loads are
        /// ignored.
        /// </summary>
        private void SceneLoaded(Scene scene,LoadSceneMode mode)
        {
            if(mode == LoadSceneMode.Single)
                Cleanup();
        }
        private void SceneUnloaded(Scene scene)
        {
            if(scene.name == Region) Cleanup();
        }

        /// <summary>
        /// Cancels loot before destroying the actor. Both bodies are unregistered because they can
        /// differ, and Unregister accepts null.
        /// </summary>
        private void Clear()
        {
            if(_enemy.Loot!=null)_enemy.Loot.Cancel();
            if(_enemy.Actor!=null)Destroy(_enemy.Actor);
            NativeCombatGuard.Unregister(_enemy.Body);
            NativeCombatGuard.Unregister(_enemy.AppliedBody);
            if(_enemy.Body!=null)SideLoader.CustomCharacters.DestroyCharacterRPC(_enemy.Body);
            _enemy.Actor=null;_enemy.Body=null;_enemy.AppliedBody=null;_enemy.Loot=null;_enemy.Spawned=false;
        }

        /// <summary>
        /// Invalidates running coroutines, removes the enemy, and clears the guard's body and
        /// report sets. Setting _next to 0 allows an immediate retry.
        /// </summary>
        private void Cleanup()
        {
            _generation++;
            StopAllCoroutines();
            Clear();
            NativeCombatGuard.Reset();
            _creating=false;
            _next=0;
        }

        /// <summary>
        /// Unsubscribes before Cleanup so that no callback re-enters during teardown, then removes
        /// patches, the template and the bundle assets.
        /// </summary>
        private void OnDestroy()
        {
            SL.OnPacksLoaded-=Prepare;
            SceneManager.sceneLoaded-=SceneLoaded;
            SceneManager.sceneUnloaded-=SceneUnloaded;
            Cleanup();
            _harmony?.UnpatchSelf();
            _enemy.Template?.Unregister();
            if(_bundle!=null)_bundle.Unload(true);
            if(Instance==this)Instance=null;
        }
    }

    /// <summary>
    /// Disables every renderer under the spawned body each LateUpdate. The renderer list is
    /// refilled every 0.15 s for the first 4 s, then every 1 s, which catches renderers added late.
    /// </summary>
    internal sealed class IxronixInvisibleReceiver : MonoBehaviour
    {
        private readonly List<Renderer> _renderers=new List<Renderer>();
        private float _started=-1,_next;
        private void LateUpdate()
        {
            if(_started<0)_started=Time.unscaledTime;
            if(Time.unscaledTime>=_next)
            {
                GetComponentsInChildren(true,_renderers);
                _next=Time.unscaledTime+(Time.unscaledTime-_started<4f?.15f:1f);
            }
            foreach(Renderer r in _renderers)if(r!=null)r.enabled=false;
        }
    }

    /// <summary>
    /// Sits on the visual actor and turns the native body into a passive target that follows the
    /// actor. It bridges health, death, targeting and strikes to the motor.
    /// </summary>
    internal sealed class IxronixNativeEnemy : MonoBehaviour
    {
        private IxronixEnemySpec _spec;
        private Character _body;
        private IxronixEnemyMotor _motor;
        private Collider[] _native;
        private Rigidbody[] _rigidbodies;
        private CapsuleCollider _hit;
        private SphereCollider _lock;
        private Collider _emitter;
        private Character _target;
        private float _nextTarget,_health;

        /// <summary>
        /// Layer lookups and the reflection step throw on failure; those exceptions reach Spawn's
        /// catch, which clears everything.
        /// </summary>
        internal void Initialize(IxronixEnemySpec spec)
        {
            _spec=spec;_body=spec.Body;
            CharacterAI ai=_body.GetComponent<CharacterAI>();
            if(ai!=null)ai.enabled=false;
            UnityEngine.AI.NavMeshAgent agent=_body.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if(agent!=null)agent.enabled=false;
            CharacterControl control=_body.GetComponent<CharacterControl>();
            if(control!=null)control.enabled=false;
            _body.Animator.applyRootMotion=false;
            if(_body.CharacterController!=null)_body.CharacterController.enabled=false;
            // Native colliders are disabled here, and LateUpdate disables them again every frame,
            // except the emitter.
            _native=_body.GetComponentsInChildren<Collider>(true);
            foreach(Collider c in _native)c.enabled=false;
            _rigidbodies=_body.GetComponentsInChildren<Rigidbody>(true);
            foreach(Rigidbody r in _rigidbodies){r.isKinematic=true;r.useGravity=false;}
            int hitboxLayer=LayerMask.NameToLayer("Hitbox");
            if(hitboxLayer<0)throw new Exception("No Hitbox layer");
            GameObject receiver=new GameObject("NativeDamageReceiver");
            receiver.transform.SetParent(_body.transform,false);receiver.layer=hitboxLayer;
            _hit=receiver.AddComponent<CapsuleCollider>();
            _hit.height=spec.Height;_hit.radius=spec.Radius;
            _hit.center=Vector3.up*spec.Height*0.5f;
            Rigidbody body=receiver.AddComponent<Rigidbody>();
            body.isKinematic=true;body.useGravity=false;
            Hitbox h=receiver.AddComponent<Hitbox>();
            h.OwnerChar=_body;h.Melee=true;h.Ranged=true;
            // Replaces the private hitbox array with only the new capsule hitbox.
            FieldInfo hitboxes=typeof(Character).GetField("m_hitboxes",
                BindingFlags.Instance|BindingFlags.NonPublic);
            if(hitboxes==null)throw new MissingFieldException("Character.m_hitboxes");
            hitboxes.SetValue(_body,new[]{h});
            CodexFendaHostil.IxronixSummonCombat.IgnoreOwnColliders(_body,_hit);
            int lockLayer=LayerMask.NameToLayer("LockingPoints");
            if(lockLayer<0)throw new Exception("No lock layer");
            GameObject lockTarget=new GameObject("NativeAim");
            lockTarget.transform.SetParent(_body.transform,false);
            lockTarget.transform.localPosition=Vector3.up*spec.Height*0.6f;
            lockTarget.layer=lockLayer;
            _lock=lockTarget.AddComponent<SphereCollider>();
            _lock.radius=.18f;_lock.isTrigger=true;
            LockingPoint point=lockTarget.AddComponent<LockingPoint>();
            point.OwnerChar=_body;
            _emitter=CodexFendaHostil.IxronixSummonCombat.EnsureEmitter(_body);
            gameObject.layer=_body.gameObject.layer;
            // The actor gets its own CharacterController, sized like the hit capsule.
            CharacterController controller=gameObject.AddComponent<CharacterController>();
            controller.height=spec.Height;controller.radius=spec.Radius;
            controller.center=Vector3.up*spec.Height*.5f;
            controller.skinWidth=.025f;controller.stepOffset=.3f;controller.slopeLimit=45;
            foreach(Animation animation in GetComponentsInChildren<Animation>(true))
                animation.cullingType=AnimationCullingType.BasedOnRenderers;
            foreach(SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer.updateWhenOffscreen=false;
            _motor=gameObject.AddComponent<IxronixEnemyMotor>();
            _motor.Initialize(spec,new IxronixEnemyVisual(gameObject),controller);
            _motor.Target=Target;
            _motor.Strike=Strike;
            // Baseline health for the drop detection in Update.
            _health=_body.Stats.CurrentHealth;
            _body.OnDeath+=Dead;
        }

        /// <summary>
        /// Searches again within 18 units every 0.25 s, or sooner if the current target fails
        /// CanTarget at 12 units. A target outside the AllowsDamage rectangle yields null.
        /// </summary>
        private Vector3? Target()
        {
            if(Time.time>=_nextTarget
                || (_target!=null && !CodexFendaHostil.IxronixSummonCombat.CanTarget(
                    _target,transform.position,12f)))
            {
                _target=CodexFendaHostil.IxronixSummonCombat.NearestOpponent(transform.position,18f);
                _nextTarget=Time.time+.25f;
            }
            return _target==null||!IxronixPlugin.AllowsDamage(_target.transform.position)?
                null:(Vector3?)_target.transform.position;
        }

        /// <summary>
        /// Only decreases trigger Hurt; for example, 2000→1950 calls it once, while healing just
        /// moves the baseline.
        /// </summary>
        private void Update()
        {
            if(_body==null)return;
            if(!_body.Alive)Dead();
            float current=_body.Stats.CurrentHealth;
            if(current<_health)_motor.Hurt();
            _health=current;
        }

        /// <summary>
        /// Reused across strikes to avoid allocating a new list each time.
        /// </summary>
        private List<Character> _targets=new List<Character>();
        /// <summary>
        /// Filters by CanDamage, duplicates, a vertical gap of 2.5 units, horizontal Reach, 65°
        /// from facing, and line of sight from 0.55 of Height.
        /// </summary>
        private void Strike(int index)
        {
            if(_body==null||!_body.Alive||_motor.Dead||CharacterManager.Instance==null)return;
            _targets.Clear();
            CharacterManager.Instance.FindCharactersInRange(
                transform.position,_spec.Reach+2f,ref _targets);
            HashSet<Character> struck=new HashSet<Character>();
            foreach(Character target in _targets)
            {
                if(!CodexFendaHostil.IxronixSummonCombat.CanDamage(_body,target,transform.position)||!struck.Add(target))continue;
                Vector3 toTarget=target.transform.position-transform.position;
                if(Mathf.Abs(toTarget.y)>2.5f)continue;
                toTarget.y=0f;
                if(toTarget.magnitude>_spec.Reach
                    || Vector3.Angle(transform.forward,toTarget)>65f)continue;
                if(Physics.Linecast(transform.position+Vector3.up*_spec.Height*.55f,
                    target.CenterPosition,Global.GeneralEnvironmentMask,
                    QueryTriggerInteraction.Ignore))continue;
                // Falls back to the actor's facing when the target is almost directly overhead,
                // because a near-zero vector cannot be normalized.
                Vector3 dir=toTarget.sqrMagnitude>.001f?toTarget.normalized:transform.forward;
                CodexCombat.PhysicalContactHit.Apply(this,_body,target,
                    _spec.Damage[index],dir,_spec.Impact[index],true);
            }
        }

        private void Dead(){if(_motor!=null)_motor.Kill();}

        /// <summary>
        /// Snaps the body to the actor and re-applies the physics and collider overrides each
        /// frame. Hit, lock and emitter colliders are enabled only while the motor is alive.
        /// </summary>
        private void LateUpdate()
        {
            if(_body==null||_motor==null)return;
            _body.transform.SetPositionAndRotation(transform.position,transform.rotation);
            foreach(Rigidbody r in _rigidbodies)
                if(r!=null){r.isKinematic=true;r.useGravity=false;}
            foreach(Collider c in _native)
                if(c!=null&&c!=_emitter)c.enabled=false;
            bool alive=!_motor.Dead;
            if(_hit!=null)_hit.enabled=alive;
            if(_lock!=null)_lock.enabled=alive;
            if(_emitter!=null)_emitter.enabled=alive;
        }

        private void OnDestroy()
        {if(_body!=null)_body.OnDeath-=Dead;}
    }

    /// <summary>
    /// Supports two layouts: a single Animation when no Mode_Idle child exists, or
    /// Mode_&lt;name&gt; children that each hold their own Animation.
    /// </summary>
    internal sealed class IxronixEnemyVisual
    {
        private readonly Transform _root;
        private readonly Animation _single;
        private Animation _active;
        private string _mode;

        internal IxronixEnemyVisual(GameObject root)
        {
            _root=root.transform;
            _single=_root.Find("Mode_Idle")==null?root.GetComponentInChildren<Animation>():null;
        }

        private Animation For(string name)
        {
            if(_single!=null)return _single;
            Transform mode=_root.Find("Mode_"+name);
            return mode==null?null:mode.GetComponentInChildren<Animation>(true);
        }
        internal bool Has(string name)
        {return For(name)!=null&&For(name)[name]!=null;}
        internal float Length(string name){return For(name)[name].length;}
        /// <summary>
        /// Switches mode children only when the name changes. Restart rewinds the clip, and the
        /// single layout crossfades over 0.12 s.
        /// </summary>
        internal void Play(string name,bool restart)
        {
            Animation selected=For(name);
            if(_single==null&&_mode!=name)
            {
                foreach(Transform child in _root)
                    if(child.name.StartsWith("Mode_"))
                        child.gameObject.SetActive(child.name=="Mode_"+name);
                _mode=name;
            }
            _active=selected;
            selected[name].speed=1;
            if(restart)selected[name].time=0;
            if(_single!=null)selected.CrossFade(name,.12f);
            else selected.Play(name);
        }
        /// <summary>
        /// Affects only the Animation used by the last Play call.
        /// </summary>
        internal void Speed(string name,float value)
        {if(_active!=null)_active[name].speed=value;}
    }

    internal static class NativeCombatGuard
    {
        private static readonly HashSet<Character> Receivers=new HashSet<Character>();
        private static readonly HashSet<string> Reported=new HashSet<string>();
        internal static void Register(Character body){if(body!=null)Receivers.Add(body);}
        /// <summary>
        /// ReferenceEquals still removes destroyed Unity objects, which compare equal to null under
        /// Unity's == operator.
        /// </summary>
        internal static void Unregister(Character body){if(!ReferenceEquals(body,null))Receivers.Remove(body);}
        internal static void Reset(){Receivers.Clear();Reported.Clear();}
        /// <summary>
        /// Returning false skips the original method. That happens only without an AI, in the
        /// region, and when the last engaged character is a registered body not controlled by
        /// CharacterAI. At most 8 distinct pairs are logged per Cleanup.
        /// </summary>
        internal static bool Prefix(Character __instance,CharacterAI _ai)
        {
            if(_ai!=null||SceneManager.GetActiveScene().name!=IxronixPlugin.Region)
                return true;
            List<Character> engaged=__instance==null?null:__instance.EngagedCharacters;
            Character target=engaged==null||engaged.Count==0?null:engaged[engaged.Count-1];
            bool scripted=target!=null&&Receivers.Contains(target)
                && !(target.CharacterControl is CharacterAI);
            if(!NativeCombatPolicy.SkipNativeMonitor(
                _ai==null,SceneManager.GetActiveScene().name==IxronixPlugin.Region,scripted))
                return true;
            string key=__instance.UID+"/"+target.UID;
            if(Reported.Count<8&&Reported.Add(key))
                IxronixPlugin.Report("Skipped missing native AI monitor for "+target.name+"; engagement and native hit/lock receivers retained.");
            return false;
        }
    }

    internal static class NativeCombatPolicy
    {
        internal static bool SkipNativeMonitor(bool aiMissing,bool ownRegion,bool ownScriptedReceiver)
        {
            return aiMissing && ownRegion && ownScriptedReceiver;
        }
    }

    internal enum IxronixAction
    {None,IceLance,IceFan,Heal,IceBomb}
}
