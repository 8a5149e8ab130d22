/*
 * Adds sounds to abilities from other plugins by attaching Harmony postfixes to their release,
 * burst, begin and apply methods, which it finds by type and method name. Each postfix takes the
 * acting Character, Skill or hit position from Harmony's argument array and calls a Play overload.
 * Play skips sound while gameplay is paused and, for characters, unless the character is the local
 * player. The static instance field gives these static postfixes access to the running plugin for
 * coroutines and logging; OnDestroy clears it and removes the patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace CodexHabilidadesSons {
[BepInPlugin(Guid, "Codex - Sons das Habilidades", "1.0.0")]
[BepInDependency("codex.outward.combo.rubro", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("codex.outward.investida.carmesim", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("codex.outward.salto.tempestade", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("codex.outward.lanca.tempestade", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("codex.outward.uivo.loucura", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid="codex.outward.habilidades.sons";
    private Harmony harmony; private static Plugin instance;
    /// <summary>
    /// Keys already reported by Warn, so a sound that throws on every cast logs only its first
    /// exception.
    /// </summary>
    private readonly HashSet<string> warned=new HashSet<string>();
    /// <summary>
    /// The dependencies are soft, so any target here may be absent; Hook logs and skips it rather
    /// than failing the load.
    /// </summary>
    private void Awake(){instance=this; harmony=new Harmony(Guid);
        Hook("CodexComboRubro.ComboAttack","Release","ComboRelease");
        Hook("CodexInvestidaCarmesim.DashAttack","Release","DashRelease");
        Hook("CodexSaltoTempestade.TempestAttack","Release","TempestRelease");
        Hook("CodexLancaTempestade.SpearAttack","Release","SpearRelease");
        Hook("CodexLancaTempestade.SpearVisual","Burst","SpearImpact");
        Hook("CodexUivoLoucura.UivoMotion","Begin","UivoBegin");
        Hook("CodexUivoLoucura.UivoBuff","Apply","UivoBuffApplied");}
    /// <summary>
    /// Resolves the target at runtime with no compile-time reference, then patches the named static
    /// callback of this class onto it as a postfix. Each call has its own try, so one failed patch
    /// leaves the other hooks in place.
    /// </summary>
    private void Hook(string typeName,string methodName,string callback){try{
        Type t=AccessTools.TypeByName(typeName); MethodInfo m=t==null?null:AccessTools.Method(t,methodName);
        MethodInfo p=AccessTools.Method(typeof(Plugin),callback);
        if(m==null||p==null){Logger.LogWarning("[HabilidadesSons] Sem alvo: "+typeName+"."+methodName);return;}
        harmony.Patch(m,postfix:new HarmonyMethod(p)); Logger.LogMessage("[HabilidadesSons] Audio ligado: "+typeName+"."+methodName);
    }catch(Exception ex){Logger.LogError("[HabilidadesSons] Falha ao ligar "+typeName+"."+methodName+": "+ex);}}
    /// <summary>
    /// Harmony fills __args with the target's arguments. These three release methods carry the
    /// acting Character at index 1. A non-Character there becomes null, which Play ignores. Each
    /// plays a full-volume launch sound plus a quieter second layer.
    /// </summary>
    private static void ComboRelease(object[] __args){Character o=__args[1] as Character; Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GreatRune_Launch_04,o,"combo"); Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GhostWeapon_MoveLoop_01,o,"combo-feixe",0.48f);}
    private static void DashRelease(object[] __args){Character o=__args[1] as Character; Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GreatRune_Launch_04,o,"resvaldo"); Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GreatRune_EarthMine_Explosion,o,"resvaldo-feixe",0.6f);}
    private static void TempestRelease(object[] __args){Character o=__args[1] as Character; Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_Wall_Summon_01,o,"salto-pouso"); Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GreatRune_EarthMine_AirBurst,o,"salto-raio",0.8f);}
    /// <summary>
    /// The spear's thrower is read from index 0 instead.
    /// </summary>
    private static void SpearRelease(object[] __args){Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GhostWeapon_HolySpray_Impact,__args[0] as Character,"lanca-arremesso");}
    /// <summary>
    /// Impact supplies only a position, so it uses the Vector3 overload, which has no local-player
    /// check. An empty array or a non-Vector3 first argument plays nothing.
    /// </summary>
    private static void SpearImpact(object[] __args){if(__args.Length>0&&__args[0] is Vector3 p)Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GhostWeapon_HolySpray_Low_Impact,p,"lanca-impacto");}
    /// <summary>
    /// __result is the target's return value. When it is false, the howl did not begin and no sound
    /// plays.
    /// </summary>
    private static void UivoBegin(object[] __args,bool __result){if(!__result)return;Skill s=__args[0] as Skill; Character o=s is null?null:s.OwnerCharacter;
        Play(GlobalAudioManager.Sounds.Character_Monster_Troll_Roar,o,"uivo-inicio",0.6f);
        if(o!=null&&o.IsLocalPlayer)instance?.StartCoroutine(UivoCry(o,s));}
    /// <summary>
    /// After 0.45 s, the second roar plays only if the owner is still alive and its CastReceiver is
    /// still the skill's object, so a cancelled howl stays silent.
    /// </summary>
    private static IEnumerator UivoCry(Character owner,Skill skill){yield return new WaitForSeconds(0.45f);
        if(owner!=null&&owner.Alive&&skill!=null&&owner.CastReceiver==skill.gameObject)Play(GlobalAudioManager.Sounds.Character_Monster_Fetid_Troll_Roar_2,owner,"uivo-grito");}
    private static void UivoBuffApplied(object[] __args,bool __result){if(__result)Play(GlobalAudioManager.Sounds.LocalPlayer_Magic_GreatRune_EarthMine_HardPlant,__args[0] as Character,"uivo-buff",0.9f);}
    private static void Play(GlobalAudioManager.Sounds sound,Character owner,string key,float volume=1f){if(owner!=null&&owner.IsLocalPlayer)Play(sound,owner.transform,key,volume);}
    /// <summary>
    /// Nothing plays while instance is null or gameplay is paused; a missing level loader counts as
    /// not paused.
    /// </summary>
    private static void Play(GlobalAudioManager.Sounds sound,Vector3 point,string key,float volume=1f){if(instance==null||NetworkLevelLoader.Instance?.IsGameplayPaused==true)return;
        try{Global.AudioManager?.PlaySoundAtPosition(sound,point,0,volume,volume,1,1);}catch(Exception ex){instance.Warn(key,ex);}}
    private static void Play(GlobalAudioManager.Sounds sound,Transform anchor,string key,float volume=1f){if(instance==null||anchor==null||NetworkLevelLoader.Instance?.IsGameplayPaused==true)return;
        try{Global.AudioManager?.PlaySoundAtPosition(sound,anchor,0,volume,volume,1,1);}catch(Exception ex){instance.Warn(key,ex);}}
    private void Warn(string key,Exception ex){if(warned.Add(key))Logger.LogWarning("[HabilidadesSons] "+key+": "+ex.Message);}
    /// <summary>
    /// instance is cleared only if it still points to this object.
    /// </summary>
    private void OnDestroy(){harmony?.UnpatchAll(Guid); if(instance==this)instance=null;}}}
