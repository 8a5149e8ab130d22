/*
 * Creates a troll and an orc in the Region scene when a local player nears their spawn points, and
 * tears them down on scene changes. Each EnemySpec becomes a SideLoader template in Prepare.
 * Update, throttled and skipped on non-master clients, picks the first unspawned spec with a
 * nearby player and ground below it, then starts the Spawn coroutine. Spawn waits until the native
 * Character is fully initialized, instantiates the bundle model, and attaches NativeEnemy and the
 * loot component. A shared generation counter and _creating flag make Cleanup able to cancel a
 * pending spawn, and Clear undoes one spec so it can spawn again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using SideLoader;
using CodexCombat;

namespace CodexColiseumEnemies
{
    /// <summary>
    /// Static tuning for one enemy, plus the runtime state that Clear resets. The defaults are the
    /// mine ghoul's, which MineGhoulPlugin builds with new EnemySpec(); the coliseum sets each value.
    /// </summary>
    internal sealed class EnemySpec
    {
        internal string Key="Ghoul";
        internal string Name="Ghoul da Galeria";
        /// <summary>
        /// The coliseum entries below do not set Scene, UID or AllowsDamage, so they keep these
        /// defaults. The coliseum template builds its own UID from Key in Prepare.
        /// </summary>
        internal string Scene=MineGhoulPlugin.Region,UID="codex.character.mine.ghoul";
        internal Vector3 Point=new Vector3(17f,0f,237f);
        internal float Height=1.95f;
        internal float Radius=.45f;
        internal float Health=260f;
        internal float Reach=2.1f;
        internal float Speed=2.8f;
        /// <summary>
        /// NativeEnemy.Strike reads Damage and Impact with the same attack index, so both need an
        /// entry for every index used.
        /// </summary>
        internal float[] Damage={18f,24f};
        internal float[] Impact={20f,26f};
        // The damage zone the enemy targets and strikes in: the coliseum's, unless its plug-in sets its own.
        internal Func<Vector3,bool> AllowsDamage=Plugin.AllowsDamage;
        internal SL_Character Template;
        /// <summary>
        /// Body is what Template.Spawn returned and AppliedBody what OnSpawn reported. Ready
        /// requires them to match, and Spawn nulls AppliedBody first so only this spawn counts.
        /// </summary>
        internal Character Body;
        internal Character AppliedBody;
        internal GameObject Actor;
        internal bool Spawned;
        internal CodexSharedLoot.SurpriseDeathLoot Loot;
    }

    [BepInPlugin("codex.outward.coliseum.trollorc","Codex - Troll e Orc do Coliseu","0.1.2")]
    [BepInDependency("com.sinai.SideLoader",BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin:BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal const string Region="OCK_codexfrostoutskirts";
        /// <summary>
        /// Only X and Z of each Point are used; Update raycasts down from 20 units above. Both
        /// points fall inside Plugin.AllowsDamage: the troll's (-16,0,124) is (-16,4) from the
        /// centre, 272 against 1089.
        /// </summary>
        private readonly EnemySpec[] _enemies=new[]
        {
            new EnemySpec{Key="Troll",Name="Troll do Coliseu",Point=new Vector3(-16,0,124),Height=3.4f,Radius=.7f,Health=500,Reach=3,Speed=2.25f,Damage=new float[]{20,22,18,30},Impact=new float[]{30,35,25,50}},
            new EnemySpec{Key="Orc",Name="Orc do Machado",Point=new Vector3(16,0,124),Height=2.35f,Radius=.45f,Health=350,Reach=2.6f,Speed=2.7f,Damage=new float[]{18,22,30},Impact=new float[]{25,30,45}}
        };
        /// <summary>
        /// Loaded on the first spawn attempt, shared by both enemies, and unloaded with its assets
        /// in OnDestroy.
        /// </summary>
        private AssetBundle _bundle;
        /// <summary>
        /// Blocks Update while a Spawn coroutine runs. Cleanup resets it too, because a stopped
        /// coroutine never reaches its own reset.
        /// </summary>
        private bool _creating;
        /// <summary>
        /// A Spawn coroutine keeps the value it started with and quits once Cleanup has bumped
        /// this.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Earliest real time for the next Update pass: 1 s after a pass, 10 s after a failed
        /// spawn, 0 after Cleanup.
        /// </summary>
        private float _next;

        private void Awake()
        {
            Instance=this;
            SL.OnPacksLoaded+=Prepare;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded+=SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded+=SceneUnloaded;
            // Also reached from OnPacksLoaded; Prepare skips any spec that already has a template.
            if(SL.PacksLoaded)Prepare();
        }

        private void Prepare()
        {
            foreach(EnemySpec spec in _enemies)
            {
                if(spec.Template!=null)continue;
                // The UID is built from the lower-cased key, for example
                // codex.character.coliseum.orc. Health comes from the spec while regen,
                // protection, barrier and all nine damage resistances are zero. The corpse is not
                // destroyed on death, so Clear removes it.
                spec.Template=new SL_Character
                {UID="codex.character.coliseum."+spec.Key.ToLowerInvariant(),Name=spec.Name,
                SaveType=CharSaveType.Temporary,SceneToSpawn="",DestroyOnDeath=false,
                StartingPose=Character.SpellCastType.NONE,Scale=Vector3.one,StartSheathed=true,
                Faction=(Character.Factions)9,
                CharacterVisualsData=new SL_Character.VisualData(),
                Weapon_ID=-1,Shield_ID=-1,Helmet_ID=-1,Chest_ID=-1,Boots_ID=-1,Backpack_ID=-1,
                Health=spec.Health,HealthRegen=0,Protection=0,Barrier=0,ImpactResist=100,
                Damage_Resists=new float[9],LootableOnDeath=false,DropWeapons=false,DropPouchContents=false};
                EnemySpec captured=spec;
                // Stores the Character the template was applied to, which Ready checks against
                // Body.
                spec.Template.OnSpawn+=(body,data)=>{captured.AppliedBody=body;};
                spec.Template.ApplyTemplate();
            }
        }

        private void Update()
        {
            // Returns early during a running spawn or the throttle window, and on any non-master
            // networked client.
            if(_creating||Time.realtimeSinceStartup<_next||PhotonNetwork.isNonMasterClientInRoom)return;
            if(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name!=Region||CharacterManager.Instance==null||
                NetworkLevelLoader.Instance==null||!NetworkLevelLoader.Instance.IsOverallLoadingDone||
                NetworkLevelLoader.Instance.IsGameplayPaused)return;
            _next=Time.realtimeSinceStartup+1;
            foreach(EnemySpec spec in _enemies)
            {
                // A spec waits until an alive local player is within 85 units of its point and
                // within 12 units vertically.
                if(spec.Template==null||spec.Spawned||NearestPlayer(spec.Point,85)==null)continue;
                try
                {
                    if(_bundle==null)
                    {
                        // The bundle sits beside the plugin assembly. If it fails to load, the
                        // catch below logs the error and disables this component, which ends all
                        // polling.
                        _bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"coliseumtrollorc"));
                        if(_bundle==null)throw new IOException("Enemy bundle unavailable");
                    }
                    RaycastHit hit;
                    // Casts 40 units down against the environment only. A miss skips this spec and
                    // tries the next; a hit spawns 4 cm above the ground.
                    if(!Physics.Raycast(spec.Point+Vector3.up*20,Vector3.down,out hit,40,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))continue;
                    StartCoroutine(Spawn(spec,hit.point+Vector3.up*.04f,_generation));
                }
                catch(Exception error){Logger.LogError(error);enabled=false;}
                // Reached after a coroutine starts or an exception is logged, so one pass starts
                // at most one spawn. A raycast miss continues past it.
                break;
            }
        }

        private IEnumerator Spawn(EnemySpec spec,Vector3 point,int token)
        {
            _creating=true;
            // Cleared so Ready waits for OnSpawn to report the body created below.
            spec.AppliedBody=null;
            try
            {
                // When Spawn throws, Body keeps its previous value, null after Clear. The loop
                // below ends at once and the Ready check fails, which clears the spec and retries
                // after 10 s.
                spec.Body=spec.Template.Spawn(point,null,null);
                spec.Body.gameObject.AddComponent<InvisibleReceiver>();
            }
            catch(Exception error){Logger.LogError(error);}
            // Polls every 0.25 s for up to 25 s of real time. It stops early if the body is gone
            // or the generation has changed.
            float deadline=Time.realtimeSinceStartup+25;
            while(spec.Body!=null&&token==_generation&&!Ready(spec)&&Time.realtimeSinceStartup<deadline)
                yield return new WaitForSeconds(.25f);
            // An outdated coroutine leaves _creating alone; Cleanup has already reset it.
            if(token!=_generation)yield break;
            // Gameplay initialization necessarily finishes before the generated
            // clip is first sampled; do not move it until async init resets the
            // pose. A short wait prevents a native first-frame flash.
            yield return new WaitForSeconds(.75f);
            if(token!=_generation)yield break;
            try
            {
                // A timed-out wait ends here as a failure.
                if(!Ready(spec))throw new InvalidOperationException("Receiver not ready: "+spec.Key);
                // Makes the body hittable and targetable and sets its health to the spec value.
                spec.Body.Invincible=false;
                spec.Body.QuestInvicibility=false;
                spec.Body.QuestNonTargetable=false;
                spec.Body.Stats.SetHealth(spec.Health);
                GameObject prefab=_bundle.LoadAsset<GameObject>("Assets/Generated/ColiseumTrollOrc/"+spec.Key+".prefab");
                if(prefab==null)throw new IOException("Missing prefab: "+spec.Key);
                // The visible model is its own object at the spawn point. NativeEnemy keeps the
                // Character positioned on it.
                spec.Actor=UnityEngine.Object.Instantiate(prefab,point,Quaternion.identity);
                spec.Actor.name="Codex_Coliseum_"+spec.Key;
                spec.Actor.AddComponent<NativeEnemy>().Initialize(spec);
                spec.Loot=spec.Actor.AddComponent<CodexSharedLoot.SurpriseDeathLoot>();
                spec.Loot.Initialize(spec.Body,Region,Report);
                spec.Spawned=true;Report(spec.Name+" pronto em "+point);
            }
            catch(Exception error){Logger.LogError(error);Clear(spec);_next=Time.realtimeSinceStartup+10;}
            _creating=false;
        }

        /// <summary>
        /// All conditions must hold. NativeEnemy.Initialize uses Animator and Stats unchecked, so
        /// it depends on this test.
        /// </summary>
        private static bool Ready(EnemySpec s)
        {
            return s.Body!=null&&s.Body==s.AppliedBody&&s.Body.Initialized&&s.Body.IsLateInitDone&&
                s.Body.gameObject.activeInHierarchy&&s.Body.Visuals!=null&&s.Body.Stats!=null&&
                s.Body.Animator!=null&&s.Body.Hitboxes!=null&&s.Body.Hitboxes.Length>0;
        }

        internal static Character NearestPlayer(Vector3 point,float radius)
        {
            if(CharacterManager.Instance==null)return null;
            // Compares squared distances, so radius 85 becomes 7225 and a player must be strictly
            // closer. More than 12 units of height difference excludes a player regardless.
            Character best=null;float bestSqr=radius*radius;
            foreach(Character character in CharacterManager.Instance.Characters.Values)
            {
                if(character==null||!character.IsLocalPlayer||!character.Alive||
                    Mathf.Abs(character.transform.position.y-point.y)>12)continue;
                float sqr=(character.transform.position-point).sqrMagnitude;
                if(sqr<bestSqr){bestSqr=sqr;best=character;}
            }
            return best;
        }

        /// <summary>
        /// True in the Region scene inside a horizontal circle of radius 33 around x=0, z=120.
        /// Example: (20,5,100) gives 400+400=800, under 1089, so the result is true.
        /// </summary>
        internal static bool AllowsDamage(Vector3 point)
        {
            return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name==Region&&
                new Vector2(point.x,point.z-120f).sqrMagnitude<33f*33f;
        }

        /// <summary>
        /// Does nothing once no plugin instance exists.
        /// </summary>
        internal static void Report(string text){if(Instance!=null)Instance.Logger.LogMessage("[Coliseum] "+text);}
        /// <summary>
        /// Single-mode loads of any scene clear the enemies; additive loads do not.
        /// </summary>
        private void SceneLoaded(UnityEngine.SceneManagement.Scene scene,UnityEngine.SceneManagement.LoadSceneMode mode)
        {if(mode==UnityEngine.SceneManagement.LoadSceneMode.Single)Cleanup();}
        private void SceneUnloaded(UnityEngine.SceneManagement.Scene scene){if(scene.name==Region)Cleanup();}

        /// <summary>
        /// Releases only the handles that are set, then nulls all of them and resets Spawned so the
        /// enemy can spawn again.
        /// </summary>
        private void Clear(EnemySpec s)
        {
            if(s.Loot!=null)s.Loot.Cancel();
            if(s.Actor!=null)UnityEngine.Object.Destroy(s.Actor);
            if(s.Body!=null)CustomCharacters.DestroyCharacterRPC(s.Body);
            s.Actor=null;s.Body=null;s.AppliedBody=null;s.Loot=null;s.Spawned=false;
        }
        private void Cleanup()
        {
            // The generation bump and StopAllCoroutines cancel a pending Spawn before both specs
            // are cleared. _next=0 lets the next Update try at once.
            _generation++;
            StopAllCoroutines();
            foreach(EnemySpec s in _enemies)Clear(s);
            _creating=false;_next=0;
        }
        private void OnDestroy()
        {
            SL.OnPacksLoaded-=Prepare;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded-=SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded-=SceneUnloaded;
            Cleanup();
            // Runs after Cleanup, so the characters built from each template are already gone.
            foreach(EnemySpec s in _enemies)if(s.Template!=null)s.Template.Unregister();
            // Unload(true) also destroys objects loaded from the bundle.
            if(_bundle!=null)_bundle.Unload(true);
            // Clears the static reference only while it still points here.
            if(Instance==this)Instance=null;
        }
    }
}
