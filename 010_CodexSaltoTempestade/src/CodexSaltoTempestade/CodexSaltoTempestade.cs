/*
 * Registers a plugin that uses SideLoader to clone a native attack skill into a new sword skill
 * with its own ID, icon and costs. Harmony patches route the skill's start, cast, end and
 * interruption through a TempestMotion component on the caster. On landing, TempestAttack deals
 * area electric damage and schedules a delayed movement-speed status with an aura. Awake loads the
 * icon, applies the patches and calls Build once packs are loaded, while the Learn coroutine
 * attaches the per-character components to local players. OnDestroy undoes all of this in reverse.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using CodexSkillIcons;

namespace CodexSaltoTempestade
{
    [BepInPlugin(Guid,"Codex - Salto da Tempestade","1.0.5"), BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid="codex.outward.salto.tempestade";
        public const int SkillId=9106930;
        internal static ManualLogSource Log;
        /// <summary>
        /// prefab being non-null marks a finished build, and building blocks a second Build while
        /// one is running. After a failed build both are clear, so the next pack load retries.
        /// </summary>
        private Skill prefab; private Harmony patches; private Sprite icon; private bool building;
        /// <summary>
        /// Instance IDs of characters whose TempestMotion binding threw. The warning is logged once
        /// per character until a later bind succeeds.
        /// </summary>
        private readonly HashSet<int> rejected=new HashSet<int>();
        private void Awake()
        {
            Log=Logger;
            // The icon is read from the UI folder next to the plugin assembly. If that fails, the
            // warning is logged and TempestVisual.CreateIcon supplies the sprite.
            icon=SkillIcon.Load(Path.GetDirectoryName(Info.Location),TempestVisual.CreateIcon,Log.LogWarning);
            // Patches only the classes in this namespace that carry HarmonyPatch, one class
            // processor per type.
            patches=new Harmony(Guid); foreach(Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))if(type.Namespace==typeof(Plugin).Namespace&&type.IsDefined(typeof(HarmonyPatch),false))patches.CreateClassProcessor(type).Patch();
            // Reports paused only when the level loader exists and says gameplay is paused. A
            // missing loader counts as not paused.
            TempestVisual.Paused=delegate{return NetworkLevelLoader.Instance?.IsGameplayPaused==true;};
            // Prepare runs for every instance of the skill ID. Build is subscribed and also called
            // now if packs are already loaded; the guard turns the second call into a no-op.
            SL_Item.AddOnInstanceStartListener(SkillId,Prepare); SL.OnPacksLoaded+=Build; if(SL.PacksLoaded)Build(); StartCoroutine(Learn());
            Log.LogMessage("[SaltoTempestade] 1.0.5;treinador;cooldown40s;NinjaJump/+2m/buff/combat unchanged");
        }
        private void Build()
        {
            if(prefab!=null||building)return; building=true;
            try
            {
                TempestClip.Build(Path.GetDirectoryName(Info.Location)); TempestVisual.Ensure(Path.GetDirectoryName(Info.Location));
                // A buff failure is only logged and the skill is still built. TempestBuff.Apply
                // then returns false because no status prefab exists.
                try{TempestBuff.Build(icon);}catch(Exception buffFailure){Log.LogError("[SaltoTempestade] BUFF_INITFAILED;approved jump retained:"+buffFailure);}
                // Refuses to overwrite an existing item with this ID. The exception leaves prefab
                // null for a retry on the next pack load.
                if(ResourcesPrefabManager.Instance.GetItemPrefab(SkillId)!=null)throw new InvalidOperationException("Skill ID occupied:"+SkillId);
                // The hard-coded source prefab must be an AttackSkill; otherwise the cast yields
                // null and the next line aborts the build.
                var source=ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill;
                if(source==null)throw new InvalidOperationException("Native template unavailable");
                var template=new SL_AttackSkill();
                template.SerializeItem(source);
                // The serialized copy of the native skill is given the new ID before any other
                // field is changed.
                template.New_ItemID=SkillId; template.LegacyItemID=-1;
                template.Name="Salto da Tempestade"; template.Description="Salto visual com NinjaJump externo. Na aterrissagem libera raios azuis:120 dano eletrico,40 impacto,raio6m. Depois da explosao:+30% de velocidade de movimento por30s,com aura azul. Nao acumula.30vigor,40s recarga. Requer espada1H/2H. Nao salta obstaculos.";
                template.CastType=Character.SpellCastType.OneSwordAttack; template.CastModifier=Character.SpellCastModifier.Immobilized; template.CastSheatheRequired=0;
                template.ManaCost=template.HealthCost=0f; template.StaminaCost=30f; template.Cooldown=40f;
                template.DurabilityCost=template.DurabilityCostPercent=0f; template.RequiredItems=new SL_Skill.SkillItemReq[0];
                template.RequiredWeaponTypes=new[]{Weapon.WeaponType.Sword_1H,Weapon.WeaponType.Sword_2H};
                template.RequiredOffHandTypes=new Weapon.WeaponType[0]; template.RequiredWeaponTags=new string[0]; template.RequireImbue=false;
                // Destroy with an empty list leaves none of the source skill's effect transforms,
                // so the landing damage comes only from TempestAttack.
                template.EffectBehaviour=EditBehaviours.Destroy; template.EffectTransforms=new SL_EffectTransform[0];
                template.StartVFX=SL_PlayVFX.VFXPrefabs.None;
                // Hooking Prepare here gives the prefab itself the icon and stamina setting that
                // instances get through the start listener.
                template.OnTemplateApplied+=Prepare; template.ApplyTemplate();
                prefab=template.CurrentPrefab as Skill;
                if(prefab==null)throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage("[SaltoTempestade] PRONTO:9106930;Salto da Tempestade;Human=True;NinjaJump sequence;30vigor/40s;visual USER APPROVED");
            }
            catch(Exception ex){Log.LogError("[SaltoTempestade] INITFAILED:"+ex);}
            finally{building=false;}
        }
        private void Prepare(Item item)
        {
            if(item==null||item.ItemID!=SkillId)return;
            // Clears the start VFX and sets the icon for both sprite-link variants.
            var s=(Skill)item; s.StartVFX=null; CustomItemVisuals.SetSpriteLink(item,icon,false); CustomItemVisuals.SetSpriteLink(item,icon,true);
            // The field is set by reflection to AlwaysUseStamina on every prepared item.
            AccessTools.Field(typeof(AttackSkill),"m_staminaConsumptionType").SetValue(item,AttackSkill.StaminaConsumptionType.AlwaysUseStamina);
        }
        private IEnumerator Learn()
        {
            // Cached binding from the last scan. An observedCount of -1 forces the first pass to
            // scan.
            Character bound=null; TempestMotion boundMotion=null; TempestBuffController boundBuff=null; int observedCount=-1;
            var delay=new WaitForSeconds(3f);
            while(true)
            {
                var characters=CharacterManager.Instance?.Characters;
                // Rescans when any cached component has been destroyed (Unity null) or the
                // character count has changed. Otherwise a pass does nothing.
                if(bound==null||boundMotion==null||boundBuff==null||characters?.Count!=observedCount)
                {
                    bound=null;boundMotion=null;boundBuff=null;
                    // Binding waits for a built skill and a fully loaded level.
                    if(prefab!=null&&NetworkLevelLoader.Instance!=null&&NetworkLevelLoader.Instance.IsOverallLoadingDone&&CharacterManager.Instance?.Characters!=null)
                        foreach(var candidate in CharacterManager.Instance.Characters.Values)
                        {
                            // Only local players with skill knowledge and an initialized animator
                            // are bound.
                            if(!candidate.IsLocalPlayer||candidate.Inventory?.SkillKnowledge==null||candidate.Animator==null||!candidate.Animator.isInitialized)continue;
                            var controller=candidate.GetComponent<TempestBuffController>();
                            // The buff controller is attached even if TempestMotion later fails to
                            // bind.
                            if(controller==null){controller=candidate.gameObject.AddComponent<TempestBuffController>();controller.Bind(candidate);}
                            var m=candidate.GetComponent<TempestMotion>();
                            if(m==null)
                            {
                                try{m=candidate.gameObject.AddComponent<TempestMotion>();m.Bind(candidate);rejected.Remove(candidate.GetInstanceID());}
                                catch(Exception ex){if(m!=null)Destroy(m);if(rejected.Add(candidate.GetInstanceID()))Log.LogWarning("[SaltoTempestade] AVATARREJECTED:"+ex.Message);continue;}
                            }
                            // Every eligible local player gets components, but only the last one
                            // in the loop is cached.
                            bound=candidate;boundMotion=m;boundBuff=controller;
                        }
                    observedCount=characters?.Count??-1;
                }
                // The binding is rechecked every 3 seconds of scaled time.
                yield return delay;
            }
        }
        private void OnDestroy()
        {
            // Stopping the coroutine first keeps Learn from re-adding components while they are
            // torn down.
            SL.OnPacksLoaded-=Build; StopAllCoroutines();
            foreach(var motion in FindObjectsOfType<TempestMotion>()){motion.Cancel("shutdown");Destroy(motion);}
            // Shutdown also removes the status from each owner before the controller is destroyed.
            foreach(var buff in FindObjectsOfType<TempestBuffController>()){buff.Shutdown();Destroy(buff);}
            foreach(var effect in FindObjectsOfType<TempestEffect>())Destroy(effect.gameObject);
            patches?.UnpatchAll(Guid); TempestClip.Dispose(); TempestVisual.Release(); SkillIcon.Release(icon);
            // SkillIcon.Release destroys only icons it loaded, so this line also covers the
            // fallback icon from TempestVisual.
            if(icon!=null){Destroy(icon.texture);Destroy(icon);}
        }
    }
    [HarmonyPatch(typeof(Skill),"SkillStarted")]
    internal static class Started
    {
        private static bool Prefix(Skill __instance)
        {
            // For this skill, the native start runs only when Begin returns true. A missing owner
            // or component returns false and blocks the start.
            if(__instance.ItemID==Plugin.SkillId)return __instance.OwnerCharacter?.GetComponent<TempestMotion>()?.Begin(__instance)==true;
            return true;
        }
    }
    [HarmonyPatch(typeof(Character),"SpellCast")]
    internal static class Cast
    {
        private static bool Prefix(Character __instance)
        {
            var m=__instance.GetComponent<TempestMotion>();
            // Blocks the native SpellCast only while the motion owns the cast and is not making
            // its own native invocation.
            return m==null||!m.OwnCast||m.NativeInvocation;
        }
    }
    [HarmonyPatch(typeof(Skill),"SkillEnded")]
    internal static class Ended
    {
        private static void Postfix(Skill __instance){if(__instance.ItemID==Plugin.SkillId)__instance.OwnerCharacter?.GetComponent<TempestMotion>()?.EndNative(__instance);}
    }
    [HarmonyPatch(typeof(Character),"ForceCancel")]
    internal static class Interrupted
    {
        /// <summary>
        /// Cancels the motion before the native ForceCancel body runs.
        /// </summary>
        private static void Prefix(Character __instance){__instance.GetComponent<TempestMotion>()?.Cancel("native interruption");}
    }
    [HarmonyPatch(typeof(Skill),"HasAllRequirements")]
    internal static class Requirements
    {
        private static void Postfix(Skill __instance,bool _tryingToActivate,ref bool __result)
        {
            // Only checks that already pass and are real activation attempts are tightened.
            if(!__result||!_tryingToActivate)return;
            var m=__instance.OwnerCharacter?.GetComponent<TempestMotion>();
            // This skill also needs the motion's CanBegin; a character without TempestMotion
            // cannot activate it.
            if(__instance.ItemID==Plugin.SkillId){__result=m?.CanBegin==true;return;}
            // Other skills of the same cast type are refused while the jump's lease is visible.
            if(__instance.ActivateEffectAnimType==Character.SpellCastType.OneSwordAttack&&m?.HasVisibleLease==true)__result=false;
        }
    }
    [HarmonyPatch(typeof(Character),"AttackInput")]
    internal static class AttackWhileCasting
    {
        private static bool Prefix(Character __instance,ref bool __result)
        {
            // While the lease is visible, attack input is swallowed and reported as false.
            if(__instance.GetComponent<TempestMotion>()?.HasVisibleLease!=true)return true;
            __result=false;
            return false;
        }
    }
    internal static class TempestAttack
    {
        internal const float Damage=120f,Impact=40f,Radius=6f;
        internal static void Release(TempestMotion source,Character owner)
        {
            // The ray starts 1.5 m above the feet and reaches 4 m down, so ground deeper than 2.5
            // m below means no burst, no damage and no buff.
            if(!Physics.Raycast(owner.transform.position+Vector3.up*1.5f,Vector3.down,out RaycastHit ground,4f,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))
            {Plugin.Log.LogWarning("[SaltoTempestade] NO_GROUND;no hit/VFX");return;}
            Vector3 epicenter=ground.point; TempestVisual.Burst(epicenter+Vector3.up*0.07f);
            var victims=new HashSet<Character>(); int count=0;
            // Hitbox colliders are triggers, so trigger queries are included here.
            foreach(var collider in Physics.OverlapSphere(epicenter,Radius,LayerMask.GetMask("Hitbox"),QueryTriggerInteraction.Collide))
            {
                Character target=collider.GetComponentInParent<Hitbox>()?.OwnerChar;
                // The set stops characters with several hitboxes from being hit twice. The owner,
                // the dead, any local player and untargetable characters are skipped, and a null
                // targeting system skips everyone.
                if(target==null||target==owner||!target.Alive||target.IsLocalPlayer||victims.Contains(target)||owner.TargetingSystem==null||!owner.TargetingSystem.IsTargetable(target))continue;
                Vector3 toTarget=target.CenterPosition-epicenter;
                // Targets more than 2.8 m above or below the epicenter are ignored.
                if(Mathf.Abs(toTarget.y)>2.8f)continue;
                // Needs a clear line from 0.7 m above the epicenter to the target's center.
                if(Physics.Linecast(epicenter+Vector3.up*0.7f,target.CenterPosition,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))continue;
                victims.Add(target);
                // The hit pushes along the direction from the epicenter to the target.
                target.ReceiveHit(null,new DamageList(DamageType.Types.Electric,TempestAttack.Damage),toTarget.normalized,target.CenterPosition,45f,1f,owner,Impact,true);
                count++;
            }
            Plugin.Log.LogMessage("[SaltoTempestade] LANDING;hits="+count+";120Electric/40impact;6m;unblockable ground special;single hit per target");
            // The buff is scheduled after any grounded landing, even when count is 0.
            TempestBuffController.Landed(owner);
        }
    }
    internal static class TempestBuff
    {
        internal const string Identifier="Codex.Tempestade.CargaAzul"; internal const float Duration=30f,SpeedPercent=30f;
        private static StatusEffect prefab;
        internal static void Build(Sprite icon)
        {
            if(prefab!=null)return;
            // A status with this identifier that this class did not create aborts the build.
            if(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier)!=null)throw new InvalidOperationException("Buff identifier occupied:"+Identifier);
            // Built on the existing status named in TargetStatusIdentifier, with its effects
            // replaced by the single movement-speed modifier.
            var template=new SL_StatusEffect{
                TargetStatusIdentifier="Defense Bonus",StatusIdentifier=Identifier,Name="Carga da Tempestade",
                Description="+30% de velocidade de movimento durante 30 segundos.",Lifespan=Duration,
                DisplayedInHUD=true,IsHidden=false,IsMalusEffect=false,Purgeable=true,PlayFXOnActivation=false,PlaySpecialFXOnStop=false,Tags=new string[0],
                EffectBehaviour=EditBehaviours.Destroy,
                Effects=new[]{new SL_EffectTransform{TransformName="Effects",Effects=new SL_Effect[]{
                    new SL_AffectStat{Stat_Tag="MovementSpeed",AffectQuantity=SpeedPercent,IsModifier=true}
                }}}
            };
            template.ApplyTemplate(); prefab=ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier);
            // The registered prefab is checked to be present and to carry the 30 s lifespan.
            if(prefab==null||prefab.StatusData==null||prefab.StatusData.LifeSpan!=Duration)throw new InvalidOperationException("Temporary speed buff creation failed");
            prefab.OverrideIcon=icon;
            Plugin.Log.LogMessage("[SaltoTempestade] BUFF_READY;30percentMovementSpeed/30s;private status;no stacking");
        }
        internal static bool Apply(Character owner)
        {
            if(prefab==null||owner==null||!owner.IsLocalPlayer||!owner.Alive||owner.StatusEffectMngr==null)return false;
            // Removing before adding refreshes a running buff to a full 30 s instead of stacking
            // it.
            owner.StatusEffectMngr.RemoveStatusWithIdentifierName(Identifier);
            StatusEffect applied=owner.StatusEffectMngr.AddStatusEffect(prefab,owner);
            if(applied==null)
            {
                Plugin.Log.LogWarning("[SaltoTempestade] BUFF_REJECTED;natively immune/unavailable");
                return false;
            }
            Plugin.Log.LogMessage("[SaltoTempestade] BUFF_APPLIED;30percentMovementSpeed;30s;refreshed not stacked");
            return true;
        }
        internal static void Remove(Character owner)
        {
            if(owner!=null&&owner.StatusEffectMngr!=null)owner.StatusEffectMngr.RemoveStatusWithIdentifierName(Identifier);
        }
    }
    public sealed class TempestBuffController:MonoBehaviour
    {
        /// <summary>
        /// One pending delay per controller, so a new landing restarts the 0.7 s countdown.
        /// </summary>
        private readonly TempestBuffDelay delay=new TempestBuffDelay();
        private Character owner; private GameObject aura;
        internal void Bind(Character value){owner=value;}
        internal static void Landed(Character value)
        {
            if(value==null||!value.IsLocalPlayer||!value.Alive)return;
            var controller=value.GetComponent<TempestBuffController>();
            if(controller==null){controller=value.gameObject.AddComponent<TempestBuffController>();controller.Bind(value);}
            controller.delay.Schedule();
        }
        private void Update()
        {
            var loader=NetworkLevelLoader.Instance;
            // Death or a lost owner clears the pending buff, the aura and the status. Remove does
            // nothing when owner is null.
            if(owner==null||!owner.Alive){delay.Cancel();StopAura();TempestBuff.Remove(owner);return;}
            // During loading the delay and aura are dropped, but the status itself stays.
            if(loader==null||!loader.IsOverallLoadingDone){delay.Cancel();StopAura();return;}
            // A paused game returns before ticking, so the countdown freezes.
            if(loader.IsGameplayPaused)return;
            try
            {
                if(delay.Tick(Time.deltaTime,false))TempestBuff.Apply(owner);
                var buff=owner.StatusEffectMngr?.GetStatusEffectOfName(TempestBuff.Identifier);
                bool active=buff!=null&&buff.IsActive;
                // The aura follows the status: it is destroyed when the status ends and created
                // once on the hips bone. It is retried every frame while that bone is missing.
                if(!active)StopAura();
                else if(aura==null){var anchor=owner.Animator?.GetBoneTransform(HumanBodyBones.Hips);if(anchor!=null)aura=TempestVisual.ChargedAura(anchor);}
            }
            catch(Exception ex)
            {
                // After any failure the pending buff is dropped, so it will not fire on a later
                // frame.
                delay.Cancel();
                StopAura();
                Plugin.Log.LogError("[SaltoTempestade] BUFF_FAILED:"+ex);
            }
        }
        private void StopAura(){if(aura!=null){Destroy(aura);aura=null;}}
        /// <summary>
        /// Unlike OnDisable and OnDestroy, Shutdown also removes the status.
        /// </summary>
        internal void Shutdown(){delay.Cancel();StopAura();TempestBuff.Remove(owner);}
        private void OnDisable(){delay.Cancel();StopAura();}
        private void OnDestroy(){delay.Cancel();StopAura();}
    }
}
