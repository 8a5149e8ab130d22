/*
 * Defines four consumable potions and five timed statuses through SideLoader, with icons cut from
 * a PNG stored beside the plugin DLL. Awake hooks Build to pack loading and starts AttachToPlayer.
 * Build loads the icons first because BuildStatus indexes them, then creates the statuses before
 * the item calls that name them. A scene-load hook reattaches PotionAftereffects, which applies
 * the timed side effects, to the local player.
 */
using BepInEx;
using SideLoader;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CodexPocoesEnfermaria; [BepInPlugin("codex.outward.pocoes.enfermaria", "Codex - Pocoes da Enfermaria", "1.0.0")] [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)] public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The four ids go to Create with icon indices 0 to 3. A non-empty items list makes Build skip
    /// a repeat run.
    /// </summary>
    internal const int Tonic = 9301001, Blood = 9301002, Breath = 9301003, Mind = 9301004; private Sprite[] icons; private Texture2D sheet; private bool building; private readonly List<SL_Item> items = new List<SL_Item>();
    /// <summary>
    /// Build runs at once if packs are already loaded and also stays subscribed, so the building
    /// flag and items check stop it from running twice.
    /// </summary>
    private void Awake(){SL.OnPacksLoaded += Build; SceneManager.sceneLoaded += OnSceneLoaded; if(SL.PacksLoaded)Build(); StartCoroutine(AttachToPlayer());}
    internal const string FragileStatus = "Codex.Potions.Fragile"; internal const string BloodStatus = "Codex.Potions.Blood"; internal const string BreathStatus = "Codex.Potions.Breath"; internal const string ExhaustedStatus = "Codex.Potions.Exhausted"; internal const string MindStatus = "Codex.Potions.Mind";
    /// <summary>
    /// Any exception, such as a missing PNG or a taken status id, is logged and stops the remaining
    /// steps. Finally clears building either way.
    /// </summary>
    private void Build(){if(building||items.Count>0)return;building=true;try{LoadIcons();
        BuildStatus(FragileStatus,"Vigilia Fragil","Resistencias -30 por 60 segundos.",60f,0,new SL_AffectStat{Stat_Tag="AllResistances",AffectQuantity=-30f});
        // This status only carries the damage modifier. PotionAftereffects applies the 2 health
        // per second loss while it is active.
        BuildStatus(BloodStatus,"Sangue de Brasa","+25% de dano; perde 2 de vida por segundo.",45f,1,new SL_AffectStat{Stat_Tag="AllDamages",AffectQuantity=25f,IsModifier=true});
        BuildStatus(BreathStatus,"Folego Emprestado","+20% de velocidade por 30 segundos. Exaustao depois.",30f,2,new SL_AffectStat{Stat_Tag="MovementSpeed",AffectQuantity=20f,IsModifier=true});
        // No item grants Exhausted. PotionAftereffects adds it when Breath ends, and it shares
        // Breath's icon 2.
        BuildStatus(ExhaustedStatus,"Folego Cobrado","Recuperacao de energia -50% por 60 segundos.",60f,2,new SL_AffectStat{Stat_Tag="StaminaRegen",AffectQuantity=-50f,IsModifier=true});
        BuildStatus(MindStatus,"Mente Aberta","Custo de mana -30%; resistencias -25 por 40 segundos.",40f,3,new SL_AffectStat{Stat_Tag="ManaUse",AffectQuantity=-30f,IsModifier=true},new SL_AffectStat{Stat_Tag="AllResistances",AffectQuantity=-25f});
        Create(Tonic,0,"Tonico da Ultima Vigilia","Recupera 100 de vida, mana e energia. Resistencias -30 por 60 segundos.",150,FragileStatus,new SL_AffectHealth{AffectQuantity=100f},new SL_AffectMana{AffectType=AffectMana.AffectTypes.Ongoing,AffectQuantity=100f,IsModifier=false},new SL_AffectStamina{AffectQuantity=100f});
        Create(Blood,1,"Sangue de Brasa","+25% de dano por 45 segundos. Perde 2 de vida por segundo enquanto durar.",90,BloodStatus);
        Create(Breath,2,"Folego Emprestado","Recupera toda a energia e ganha +20% de velocidade por 30 segundos. Depois, recuperacao de energia -50% por 60 segundos.",80,BreathStatus,new SL_AffectStamina{AffectQuantity=10000f});
        Create(Mind,3,"Elixir da Mente Aberta","Recupera 100 de mana. Custo de mana -30% e resistencias -25 por 40 segundos.",100,MindStatus,new SL_AffectMana{AffectType=AffectMana.AffectTypes.Ongoing,AffectQuantity=100f,IsModifier=false});
        Logger.LogMessage("[PocoesEnfermaria] Quatro poções prontas com animação de beber nativa.");}catch(Exception e){Logger.LogError("[PocoesEnfermaria] Falha ao criar itens: "+e);}finally{building=false;}}
    /// <summary>
    /// Refuses an id that already has a prefab and builds the template on the game's Defense Bonus
    /// status. After applying it, the prefab is looked up again to set the icon, and that lookup
    /// throws if nothing was created. Only icon index 0 (Fragile) is flagged as a malus.
    /// </summary>
    private void BuildStatus(string id,string name,string description,float duration,int iconIndex,params SL_Effect[] effects){if(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(id)!=null)throw new InvalidOperationException("Status ID ocupado: "+id);SL_StatusEffect effect=new();effect.TargetStatusIdentifier="Defense Bonus";effect.StatusIdentifier=id;effect.Name=name;effect.Description=description;effect.Lifespan=duration;effect.DisplayedInHUD=true;effect.IsHidden=false;effect.IsMalusEffect=iconIndex==0;effect.Purgeable=true;effect.PlayFXOnActivation=false;effect.PlaySpecialFXOnStop=false;effect.Tags=Array.Empty<string>();effect.EffectBehaviour=EditBehaviours.Destroy;effect.Effects=effects.Length==0?Array.Empty<SL_EffectTransform>():new[]{new SL_EffectTransform{TransformName="Effects",Effects=effects}};effect.ApplyTemplate();StatusEffect native=ResourcesPrefabManager.Instance.GetStatusEffectPrefab(id);if(native==null)throw new InvalidOperationException("Status nao criado: "+id);native.OverrideIcon=icons[iconIndex];}
    private static void SetIcon(Item item,Sprite icon){if(item==null||icon==null)return;CustomItemVisuals.SetSpriteLink(item,icon,false);CustomItemVisuals.SetSpriteLink(item,icon,true);}
    /// <summary>
    /// Splits the sheet into a 2x2 grid with a 3-pixel inset on every side. Unity rect y counts
    /// from the bottom, so i&lt;2 takes the upper half and the order is top-left, top-right,
    /// bottom-left, bottom-right. For a 512x512 sheet, icon 1 is Rect(259, 259, 250, 250).
    /// </summary>
    private void LoadIcons(){string path=Path.Combine(Path.GetDirectoryName(Info.Location),"potions-sheet.png");if(!File.Exists(path))throw new FileNotFoundException("Arte das poções ausente",path);sheet=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(sheet,File.ReadAllBytes(path)))throw new InvalidOperationException("PNG invalido");sheet.filterMode=FilterMode.Bilinear;int width=sheet.width/2,height=sheet.height/2;icons=new Sprite[4];for(int i=0;i<4;i++){var rect=new Rect(i%2*width+3,(i<2?height:0)+3,width-6,height-6);icons[i]=Sprite.Create(sheet,rect,new Vector2(.5f,.5f),100f);icons[i].name="CodexPotionIcon"+i;}}
    /// <summary>
    /// Only full scene loads restart the search. StopAllCoroutines ends any earlier AttachToPlayer
    /// still polling.
    /// </summary>
    private void OnSceneLoaded(Scene scene,LoadSceneMode mode){if(mode!=LoadSceneMode.Additive){StopAllCoroutines();StartCoroutine(AttachToPlayer());}}
    /// <summary>
    /// Polls every half second of real time for up to 120 tries, about 60 seconds, until loading is
    /// done and a local player exists. It then adds the component to each local character that
    /// lacks it.
    /// </summary>
    private IEnumerator AttachToPlayer(){for(int attempt=0;attempt<120;attempt++){var manager=CharacterManager.Instance;var loader=NetworkLevelLoader.Instance;if(manager!=null&&loader!=null&&loader.IsOverallLoadingDone){bool attached=false;foreach(Character character in manager.Characters.Values){if(character!=null&&character.IsLocalPlayer){if(character.GetComponent<PotionAftereffects>()==null)character.gameObject.AddComponent<PotionAftereffects>();attached=true;}}if(attached)yield break;}yield return new WaitForSecondsRealtime(.5f);}Logger.LogWarning("[PocoesEnfermaria] Nenhum jogador local para monitorar efeitos de pos-uso.");}
    /// <summary>
    /// Unhooks both events and destroys the sprites and texture that LoadIcons created at runtime.
    /// </summary>
    private void OnDestroy(){SL.OnPacksLoaded-=Build;SceneManager.sceneLoaded-=OnSceneLoaded;if(icons!=null)foreach(Sprite sprite in icons)if(sprite!=null)Destroy(sprite);if(sheet!=null)Destroy(sheet);}
}
