/*
 * Keeps a bound character's buff look in step with its buff state. Each frame Update checks the
 * owner and the level loader, then asks UivoBuff.Active. If the buff is gone, visuals are torn
 * down. Otherwise an aura is attached once, and every half second the skin and hair slots are
 * re-applied through a UivoAppearance. StopVisuals disposes the appearance and destroys the aura,
 * and Shutdown also removes the buff. Bind must come first, because a null owner shuts down at
 * once.
 */
using UnityEngine;
using HarmonyLib;

namespace CodexUivoLoucura
{
public sealed class UivoBuffController : MonoBehaviour
{
/// <summary>
/// These private CharacterVisuals fields are read by reflection on every refresh. RefreshAppearance
/// runs inside Update's try block, so a read that throws there removes the buff.
/// </summary>
static readonly System.Reflection.FieldInfo Skin=AccessTools.Field(typeof(CharacterVisuals),"m_skinMat");
static readonly System.Reflection.FieldInfo Head=AccessTools.Field(typeof(CharacterVisuals),"m_defaultHeadVisuals");
static readonly System.Reflection.FieldInfo Hair=AccessTools.Field(typeof(CharacterVisuals),"m_defaultHairVisuals");
Character owner;GameObject aura;UivoAppearance appearance;float refresh;bool logged;
/// <summary>
/// Visuals of any previous owner are dropped first. Zeroing refresh makes the first active frame
/// refresh at once and log again.
/// </summary>
internal void Bind(Character value){StopVisuals();owner=value;refresh=0;logged=false;}
void Update()
{
var loader=NetworkLevelLoader.Instance;
// A dead or missing owner, or an unfinished load, removes the buff itself, not only its visuals.
if(owner==null||!owner.Alive||loader==null||!loader.IsOverallLoadingDone){Shutdown();return;}
if(!UivoBuff.Active(owner))
{
StopVisuals();
return;
}
// Pause is checked after the buff test, so visuals still clear if the buff ends while paused. The
// countdown freezes during pause.
if(loader.IsGameplayPaused)return;
try
{
if(aura==null&&owner.Animator!=null)aura=UivoVisual.AttachBuff(owner.Animator,owner.transform);
refresh-=Time.deltaTime;
// Example: at 60 fps refresh drops by about 0.0167 per frame, so the next refresh comes roughly 30
// frames after it was set to 0.5.
if(refresh>0)return;
refresh=.5f;
RefreshAppearance();
}
catch(System.Exception exception)
{
// Any failure drops both the visuals and the buff, so a half-applied look does not remain.
StopVisuals();
UivoBuff.Remove(owner);
Plugin.Log.LogError("[UivoLoucura] BUFF_VISUAL_FAILED:"+exception);
}
}
void RefreshAppearance()
{
var visuals=owner.Visuals;if(visuals==null)return;
if(appearance==null)appearance=new UivoAppearance();
appearance.BeginRefresh();
var skinMaterial=Skin.GetValue(visuals) as Material;
var head=Head.GetValue(visuals) as ArmorVisuals;var hair=Hair.GetValue(visuals) as ArmorVisuals;
var headRenderer=head!=null?head.Renderer:null;var hairRenderer=hair!=null?hair.Renderer:null;
// Passing true also visits renderers on inactive children.
var renderers=visuals.GetComponentsInChildren<SkinnedMeshRenderer>(true);
foreach(var renderer in renderers)
{
var materials=renderer.sharedMaterials;
for(var slot=0;slot<materials.Length;slot++)
{
// Every slot of the hair renderer is treated as hair. Other slots become skin only if SkinSlot
// accepts them from the material name, the skin-material match, the head-renderer test and the
// slot index. Null materials are skipped except on hair.
if(renderer==hairRenderer)appearance.Apply(renderer,slot,UivoSurface.Hair);
else if(materials[slot]!=null&&UivoAppearance.SkinSlot(materials[slot].name,materials[slot]==skinMaterial,renderer==headRenderer,slot))
appearance.Apply(renderer,slot,UivoSurface.Skin);
}
}
appearance.EndRefresh();
// This is logged once per Bind, since the refresh repeats every half second.
if(!logged)
{
Plugin.Log.LogMessage("[UivoLoucura] TRANSFORM;skinSlots="+appearance.SkinSlots+";whiteHairSlots="+appearance.HairSlots+";armor unchanged");
logged=true;
}
}
void StopVisuals()
{
appearance?.Dispose();appearance=null;
if(aura!=null){Destroy(aura);aura=null;}
}
internal void Shutdown(){StopVisuals();UivoBuff.Remove(owner);}
void OnDisable(){Shutdown();}
void OnDestroy(){Shutdown();}
}
}
