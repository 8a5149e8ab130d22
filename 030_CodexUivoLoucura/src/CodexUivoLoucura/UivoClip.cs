/*
 * Builds three animation overrides from one humanoid clip, once. Build first checks the bundle
 * file's SHA-256 against Hash, then loads it and takes one clip. It makes a renamed copy for each
 * of the Agony start, end and loop clips. Ready means all three exist, and UivoMotion finds played
 * clips by Prefix. Any failure in Build calls Dispose, which destroys the copies and unloads the
 * bundle, and then the exception is rethrown.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
using SideLoader;using SideLoader.Animation;using UnityEngine;
using System.Security.Cryptography;
namespace CodexUivoLoucura
{
internal static class UivoClip
{
internal const string Prefix="UivoLoucuraHumanoid_";
internal const float Duration=3.7f;
internal const string Hash="D187C1FD7A01D588881CCB11A0696229A72B7D05C805E4A108A6DF7398ADB4EA";
static AssetBundle bundle;
internal static readonly List<AnimationOverride> Overrides=new List<AnimationOverride>();
static readonly List<AnimationClip> copies=new List<AnimationClip>();
internal static bool Ready{get{return Overrides.Count==3;}}
internal static void Build(string folder)
{
if(Ready)return;
try
{
var file=Path.Combine(folder,"Assets","codex_uivo_loucura");
// The whole file is hashed before it is loaded. BitConverter gives uppercase hyphenated hex, so
// the hyphens are removed before comparing with the uppercase constant.
using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-","")!=Hash)throw new InvalidDataException("Compiled punch SHA256 mismatch");
bundle=AssetBundle.LoadFromFile(file);
if(bundle==null)throw new InvalidDataException("Compiled punch bundle unavailable");
// Single throws unless exactly one clip has this name.
var source=bundle.LoadAllAssets<AnimationClip>().Single(c=>c.name=="CodexLoucura_Agony");
// The length may differ from Duration by at most 0.001 s: a 3.7005 s clip passes and a 3.702 s
// clip fails.
if(source.legacy||!source.isHumanMotion||Math.Abs(source.length-Duration)>.001f)throw new InvalidDataException("Expected external Agony Human motion with skinned reference");
foreach(var animation in new[]{PlayerAnimationClip.AgonyStart,PlayerAnimationClip.AgonyEnd,PlayerAnimationClip.AgonyLoop})
{
var copy=UnityEngine.Object.Instantiate(source);copies.Add(copy);
// Events are emptied first, so the copy carries only the events CopyAnimationEvents takes from the
// game's own clip.
copy.name=Prefix+animation.ToString();copy.events=new AnimationEvent[0];
CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(animation),copy);
Overrides.Add(new AnimationOverride(animation,copy));
}
}
catch{Dispose();throw;}
}
internal static void Dispose()
{
Overrides.Clear();
foreach(var copy in copies)if(copy!=null)UnityEngine.Object.Destroy(copy);
// Unload(true) also unloads the assets loaded from the bundle, including the source clip.
copies.Clear();if(bundle!=null)bundle.Unload(true);bundle=null;
}
}
}
