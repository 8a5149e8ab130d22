/*
 * Loads one humanoid clip from an asset bundle after matching the file's SHA-256 against a fixed
 * digest. It then makes one copy for each of three double-jump slots and wraps each copy in an
 * override that the runtime switches per character. Build does nothing once all three overrides
 * exist. Any failure runs Dispose before rethrowing, so callers are left with either the full set
 * or nothing.
 */
using SideLoader;using SideLoader.Animation;using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using UnityEngine;
namespace CodexSaltoTempestade{internal static class TempestClip{internal const string Prefix="SaltoTempestadeHumanoid_"; internal const float Duration=2.3666668f; internal const string Hash="8E1506B1E46F847BAF4ABDD84539EB4E7FA0CF21975D5B57EC821FFC1DD45D67"; static AssetBundle bundle; internal static readonly List<AnimationOverride> Overrides=new List<AnimationOverride>(); static readonly List<UnityEngine.AnimationClip> copies=new List<UnityEngine.AnimationClip>();
/// <summary>
/// A partial list is never ready, because a failed Build clears it.
/// </summary>
internal static bool Ready{get{return Overrides.Count==3;}}
internal static void Build(string folder){ if(Ready)return; try{ string path=Path.Combine(folder,"Assets","codex_salto_tempestade");
using(SHA256 sha=SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-","");if(actual!=Hash)throw new InvalidDataException("Compiled NinjaJump SHA256 mismatch");}
 bundle=AssetBundle.LoadFromFile(path); if(bundle==null)throw new InvalidDataException("Compiled NinjaJump bundle unavailable");
 // Single throws if no clip or several clips carry the name. The clip must also be non-legacy,
 // humanoid, and within 0.001 s of Duration.
 UnityEngine.AnimationClip source=bundle.LoadAllAssets<UnityEngine.AnimationClip>().Single(c=>c.name=="CodexTempestade_NinjaJump");if(source.legacy||!source.isHumanMotion||Math.Abs(source.length-Duration)>0.001f)throw new InvalidDataException("Expected official external Humanoid NinjaJump");
 // Each copy is emptied of events and then given the events of the game's original clip for that
 // slot.
 foreach(PlayerAnimationClip clip in new[]{PlayerAnimationClip.Doublejump_Down,PlayerAnimationClip.Doublejump_Falling,PlayerAnimationClip.Doublejump_Torwards}){UnityEngine.AnimationClip copy=UnityEngine.Object.Instantiate(source);copies.Add(copy);copy.name=Prefix+clip.ToString();copy.events=new AnimationEvent[0];CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(clip),copy);Overrides.Add(new AnimationOverride(clip,copy,false));}
}catch{Dispose();throw;}}
/// <summary>
/// Every step is null-checked, so this also undoes a partly built state. Unload(true) also unloads
/// the assets loaded from the bundle.
/// </summary>
internal static void Dispose(){Overrides.Clear();foreach(UnityEngine.AnimationClip c in copies)if(c!=null)UnityEngine.Object.Destroy(c);copies.Clear();if(bundle!=null)bundle.Unload(true);bundle=null;}}}
