/*
 * Spawns and manages a single arena boss in the scene OCK_codexfendacitadel. It runs only on the
 * host or in single player. Awake loads the rig and textures and registers a SideLoader character
 * template once packs are loaded. Update waits for a nearby player and a clear spot at a fixed
 * centre, then starts the Create coroutine, which spawns the native character as the damage
 * receiver and attaches a separate visual rig and AI object to it. A generation counter, bumped by
 * Cleanup, makes any Create coroutine still in flight abandon its work after a scene change or an
 * F9 reset.
 */
namespace CodexChefeFornalha;

using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CodexCombat;
using CodexTorretaRunica;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin(Guid,"Codex - Colosso da Fornalha","1.1.2")]
[BepInDependency("com.sinai.SideLoader",BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("codex.outward.sala.preto.teste",BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid="codex.outward.chefe.fornalha";
    internal static Plugin Instance;
    /// <summary>
    /// Arena centre, used for the 100-unit player search, the 40-unit reset radius and the spawn
    /// surface probe.
    /// </summary>
    internal static readonly Vector3 Position=new Vector3(-17f,255f,1874.7f);
    /// <summary>
    /// Shared by NearestPlayer and NearestOpponent and cleared in Cleanup.
    /// </summary>
    static readonly ArenaPlayerCandidates Candidates=new ArenaPlayerCandidates();
    FurnaceModel _model;
    byte[] _texture,_normal;
    GameObject _actor;
    Character _body;
    SL_Character _template;
    /// <summary>
    /// _creating blocks overlapping Create runs, and _visited stops further spawns until a scene
    /// load or F9 clears it.
    /// </summary>
    bool _creating,_visited;
    /// <summary>
    /// Create captures this value when it starts and stops if Cleanup has changed it since.
    /// </summary>
    int _generation;
    /// <summary>
    /// Both are realtime timestamps: _nextAttempt delays the next spawn try, and _warning limits
    /// the "waiting" message to once every 15 seconds.
    /// </summary>
    float _nextAttempt,_warning;
    ConfigEntry<KeyboardShortcut> _reset;
    ConfigEntry<bool> _detailed;
    public static event System.Action<Character> BossDefeated;
    /// <summary>
    /// Invokes each subscriber on its own, so an exception in one is logged and the rest still run.
    /// </summary>
    internal static void ReportVictory(Character body)
    {
        Instance?.Message("DERROTADO uid="+body.UID+";vida="+body.Stats.CurrentHealth);
        var observers=BossDefeated;
        if(observers==null)return;
        foreach(var observer in observers.GetInvocationList())
            try{((System.Action<Character>)observer)(body);}
            catch(System.Exception e){Plugin.Instance?.Logger.LogError("[Fornalha] Observador de missao: "+e);}
    }
    /// <summary>
    /// Reads false until Awake has bound the config entry.
    /// </summary>
    internal bool Detailed{get{return _detailed!=null&&_detailed.Value;}}

    void Awake()
    {
        Instance=this;
        _detailed=Config.Bind("Diagnostico","Detalhado",false,"Registra cada golpe/estado; desligado reduz escrita de log. Spawn e erros sempre registrados.");
        _reset=Config.Bind("Teste","Recriar",new KeyboardShortcut(KeyCode.F9),"Recria SOMENTE o chefe ate40m do centro. F10 continua sendo das torretas.");
        try
        {
            string folder=Path.Combine(Path.GetDirectoryName(Info.Location),"Assets");
            _model=FurnaceModel.Load(Path.Combine(folder,"furnace.rig"));
            _texture=File.ReadAllBytes(Path.Combine(folder,"carapace.png"));
            _normal=File.ReadAllBytes(Path.Combine(folder,"carapace_normal.png"));
            Message("1.1.2;sinal de morte real para missao;perseguicao3m/s,furia4m/s,contatos mais rapidos,recuperacao1s;carapaca1K,8combos+2furia;Beetle Golem externo CC-BY-SA3.0;"+_model.Names.Length+"ossos/"+_model.Vertices.Length+"vertices/"+(_model.Triangles.Length/3)+"triangulos/6clips;import direto sem Unity Editor.");
        }
        catch(System.Exception e)
        {
            Logger.LogError("[Fornalha] FALHA de asset:"+e);
            // Disabling the component stops Update and returns before the pack and scene handlers
            // are subscribed, so no boss is ever spawned.
            enabled=false;return;
        }
        SL.OnPacksLoaded+=Prepare;
        SceneManager.sceneLoaded+=SceneLoaded;
        // Covers packs that finished loading before the subscription, and Prepare's null check
        // makes a second call do nothing.
        if(SL.PacksLoaded)Prepare();
    }

    void Prepare()
    {
        // The template is built and applied only once per plugin lifetime.
        if(_template!=null)return;
        _template=new SL_Character{
            UID="codex.character.fornalha.receiver",
            Name="Colosso da Fornalha",SaveType=CharSaveType.None,SceneToSpawn="",
            DestroyOnDeath=false,StartingPose=Character.SpellCastType.NONE,
            Scale=Vector3.one,
            StartSheathed=true,Faction=Character.Factions.Chateau,
            CharacterVisualsData=new SL_Character.VisualData(),
            Weapon_ID=-1,Shield_ID=-1,Helmet_ID=-1,Chest_ID=-1,
            Boots_ID=-1,Backpack_ID=-1,Health=1500,HealthRegen=0,Protection=0,
            Barrier=0,ImpactResist=100,Damage_Resists=new float[9],
            LootableOnDeath=false,DropWeapons=false,DropPouchContents=false
        };
        _template.ApplyTemplate();
        Message("Receptor nativo registrado;1500HP;sem loot;TAB nativo;F9 reset.");
    }

    void SceneLoaded(Scene scene,LoadSceneMode mode)
    {
        // Additive loads leave the boss in place, and only a full scene change tears it down and
        // allows a new spawn.
        if(mode==LoadSceneMode.Additive)return;
        Cleanup();_visited=false;_nextAttempt=0;
    }

    /// <summary>
    /// Also counts as paused while the level loader does not exist yet.
    /// </summary>
    internal static bool Paused()
    {
        return NetworkLevelLoader.Instance==null||
            !NetworkLevelLoader.Instance.IsOverallLoadingDone||
            NetworkLevelLoader.Instance.IsGameplayPaused;
    }

    void Update()
    {
        // Non-master clients in a room never spawn, so only one copy of the boss exists.
        if(PhotonNetwork.isNonMasterClientInRoom)return;
        if(SceneManager.GetActiveScene().name!="OCK_codexfendacitadel"||_template==null||
           CharacterManager.Instance==null||Paused())return;
        var main=NearestPlayer(Position,100,false);
        if(main==null)return;
        // 1600 is 40 squared, so the reset only works within 40 units of the centre and not while
        // a menu has focus.
        if(_reset.Value.IsDown()&&!_creating&&
           (main.transform.position-Position).sqrMagnitude<1600f&&
           (main.CharacterUI==null||!main.CharacterUI.IsMenuFocused))
        {
            Cleanup();_visited=false;_nextAttempt=0;
            Message("F9:recriando somente chefe.");
        }
        if(_visited||_creating||Time.realtimeSinceStartup<_nextAttempt)return;
        // Both probes share one message, and on failure the next try comes 2 seconds later.
        if(!ArenaPlacement.TrySurface(Position,out Vector3 surface,out Collider ground,out string message) ||
           !ArenaPlacement.SpotClear(surface,ground,out message))
        {
            if(Time.realtimeSinceStartup>_warning)
            {
                Message("Aguardando centro da arena: "+message);
                _warning=Time.realtimeSinceStartup+15f;
            }
            _nextAttempt=Time.realtimeSinceStartup+2f;
            return;
        }
        // The generation is passed by value so the coroutine can tell whether Cleanup ran while it
        // was waiting.
        StartCoroutine(Create(surface,_generation));
    }

    IEnumerator Create(Vector3 surface,int generation)
    {
        _creating=true;
        // A throwing or null spawn falls through to the retry after 5 seconds.
        try{_body=_template.Spawn(surface+Vector3.up*.04f);}
        catch(System.Exception e){Logger.LogError("[Fornalha] Receptor:"+e);}
        if(_body==null)
        {
            _creating=false;_nextAttempt=Time.realtimeSinceStartup+5f;
            yield break;
        }
        _body.gameObject.AddComponent<InvisibleReceiver>();
        float deadline=Time.realtimeSinceStartup+25f;
        // Polls every 0.25 seconds, for up to 25 seconds, until stats, animator and hitboxes
        // exist, and stops early if a reset happened or the body was destroyed.
        while(generation==_generation&&_body!=null&&((_body.Stats==null||
            _body.Animator==null||_body.Hitboxes==null||_body.Hitboxes.Length==0)&&
            Time.realtimeSinceStartup<deadline))yield return new WaitForSeconds(.25f);
        // Extra 2-second settle time before the body is configured.
        yield return new WaitForSeconds(2f);
        if(generation!=_generation||_body==null)yield break;
        try
        {
            // The check is repeated because the wait loop can also end on its deadline, and the
            // exception sends this path to Cleanup.
            if(_body.Stats==null||_body.Animator==null||_body.Hitboxes==null||_body.Hitboxes.Length==0)
                throw new System.InvalidOperationException("Damage receiver incomplete");
            _body.Teleport(surface+Vector3.up*.04f,Quaternion.Euler(0,180,0));
            _body.Invincible=false;
            _body.QuestInvicibility=false;
            _body.QuestNonTargetable=false;
            _body.Stats.SetHealth(1500);
            // The visual model is its own object, placed at the same point with the same
            // 180-degree facing as the body.
            _actor=new GameObject("Codex_Chefe_Fornalha_BeetleGolem");
            _actor.transform.SetPositionAndRotation(surface+Vector3.up*.04f,
                Quaternion.Euler(0,180,0));
            _actor.AddComponent<FurnaceRig>().Initialize(_model,_texture,_normal);
            _actor.AddComponent<FurnaceEnemy>().Initialize(_body);
            // Set only after full setup, so a failed setup retries and a successful one spawns
            // nothing more.
            _visited=true;
            Message("PRONTO:modelo/animacoes externos,IA propria;centro="+surface+
                ";piso nativo;1500HP;perseguicao40m/leash24m;8torretas preservadas.");
        }
        catch(System.Exception e)
        {
            Logger.LogError("[Fornalha] Setup:"+e);
            Cleanup();_nextAttempt=Time.realtimeSinceStartup+5f;
        }
        // If Cleanup stopped this coroutine instead, Cleanup clears the flag itself.
        _creating=false;
    }

    /// <summary>
    /// Keeps the candidate with the smallest squared distance below radius squared (radius 100
    /// gives 10000), and a tie keeps the earlier one. Only living local players with height between
    /// 200 and 280 count, and when combat is true they must also stand at a combat position.
    /// </summary>
    internal static Character NearestPlayer(Vector3 point,float radius,bool combat)
    {
        if(CharacterManager.Instance==null)
            return null;
        List<Character> candidates=Candidates.Query(point,radius);
        Character best=null;
        float bestDistance=radius*radius;
        foreach(Character candidate in candidates)
        {
            if(candidate==null||!candidate.IsLocalPlayer||!candidate.Alive||candidate.transform.position.y<200f||candidate.transform.position.y>280f)
                continue;
            Vector3 candidatePosition=candidate.transform.position;
            if(combat&&!ArenaCatalog.IsCombatPosition(candidatePosition.x,
                    candidatePosition.y,candidatePosition.z))
                continue;
            float distance=(candidatePosition-point).sqrMagnitude;
            if(distance>=bestDistance)continue;
            bestDistance=distance;best=candidate;
        }
        return best;
    }

    /// <summary>
    /// Like NearestPlayer, but any player-side character, as decided by SummonInterop, counts, and
    /// the combat-position filter always applies.
    /// </summary>
    internal static Character NearestOpponent(Vector3 point,float radius)
    {
        if(CharacterManager.Instance==null)return null;
        List<Character> candidates=Candidates.Query(point,radius);
        Character best=null;float bestDistance=radius*radius;
        foreach(var candidate in candidates)
        {
            if(!SummonInterop.IsPlayerSide(candidate))continue;
            if(candidate.transform.position.y<200f||
               candidate.transform.position.y>280f)continue;
            var candidatePosition=candidate.transform.position;
            if(!ArenaCatalog.IsCombatPosition(candidatePosition.x,
                    candidatePosition.y,candidatePosition.z))continue;
            float distance=(candidatePosition-point).sqrMagnitude;
            if(distance>=bestDistance)continue;
            bestDistance=distance;best=candidate;
        }
        return best;
    }

    internal void Message(string value)
    {
        Logger.LogMessage("[Fornalha] "+value);
    }

    internal void Diagnostic(string value)
    {
        if(Detailed)Message(value);
    }

    void Cleanup()
    {
        // Incremented first so that any waiting Create sees a mismatch.
        _generation++;
        StopAllCoroutines();
        Candidates.Reset();
        if(_actor!=null)
        {
            var enemy=_actor.GetComponent<FurnaceEnemy>();
            // The enemy controller is shut down before its object is destroyed.
            if(enemy!=null)enemy.Shutdown();
            Destroy(_actor);
        }
        if(_body!=null)CustomCharacters.DestroyCharacterRPC(_body);
        // _visited is left unchanged, and callers reset it where a respawn is wanted.
        _actor=null;_body=null;_creating=false;
    }

    void OnDestroy()
    {
        SL.OnPacksLoaded-=Prepare;
        SceneManager.sceneLoaded-=SceneLoaded;
        Cleanup();
        if(_template!=null)_template.Unregister();
        if(Instance==this)Instance=null;
    }
}
