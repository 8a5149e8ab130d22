/*
 * A BepInEx plugin that creates two skills by cloning a native attack skill through SideLoader and
 * hands their runtime behavior to FieldMotion through Harmony patches. Awake loads the icons,
 * applies every patch class in this namespace, hooks item instance starts, builds the skills once
 * packs are loaded, and starts a coroutine that attaches FieldMotion to the local player. The
 * patches send skill start, cast, end and interruption to FieldMotion, and block other standing
 * casts and attacks while it holds a visible lease. OnDestroy undoes the hooks, components,
 * patches and cached assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CodexGeloCinzas
{
    [BepInPlugin(Guid, "Codex - Prisao de Gelo e Ritual das Cinzas", "1.1.1")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.gelo.cinzas";
        /// <summary>
        /// Create refuses either ID if an item prefab already uses it.
        /// </summary>
        public const int IceId = 9106980, AshId = 9106990;
        internal static ManualLogSource Log;
        /// <summary>
        /// Shared clips are built in Build and disposed in OnDestroy.
        /// </summary>
        internal static readonly ExternalClip IceClip = new ExternalClip(), AshClip = new ExternalClip();
        /// <summary>
        /// Filled by Create; a count of 2 means both skills exist, which gates Build and Learn.
        /// </summary>
        readonly Dictionary<int, Skill> prefabs = new Dictionary<int, Skill>();
        /// <summary>
        /// Holds the instance IDs of characters whose FieldMotion bind threw, so the warning logs
        /// once per character until a bind succeeds.
        /// </summary>
        readonly HashSet<int> rejected = new HashSet<int>();
        Harmony patches; Sprite iceIcon, ashIcon; bool building;

        void Awake()
        {
            // Assigned first, since FieldVisual and the patches log through Plugin.Log.
            Log = Logger;
            var folder = Path.GetDirectoryName(Info.Location);
            // Icons load before the listeners so Prepare has sprites; an exception here leaves the
            // rest of Awake unrun.
            iceIcon = FieldVisual.Icon(false, folder); ashIcon = FieldVisual.Icon(true, folder);
            // Only classes in this namespace that carry a HarmonyPatch attribute are patched.
            patches = new Harmony(Guid); foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            SL_Item.AddOnInstanceStartListener(IceId, Prepare); SL_Item.AddOnInstanceStartListener(AshId, Prepare);
            SL.OnPacksLoaded += Build;
            // Covers packs that finished loading before the subscription; Build's guard makes a
            // second call harmless.
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
            Log.LogMessage("[GeloCinzas] 1.1.1;treinador;external Humanoid ice prison + ash ritual;native FireLinger;PENDING USER");
        }

        void Build()
        {
            // Returns once both skills exist or while a build runs. A failed build leaves prefabs
            // partial, so the next pack load retries, and Create skips IDs already made.
            if (prefabs.Count == 2 || building) return; building = true;
            try
            {
                var folder = Path.GetDirectoryName(Info.Location);
                IceClip.Build(folder, "codex_prisao_gelo", "CodexPrison_IceCall", "CodexPrisaoHumanoid_", BundleHashes.Ice);
                AshClip.Build(folder, "codex_ritual_cinzas", "CodexRitual_AshPlant", "CodexCinzasHumanoid_", BundleHashes.Ash);
                FieldVisual.Ensure();
                Create(IceId, "Prisao de Gelo", "Ergue um circulo de estalagmites de gelo ao redor de um inimigo a ate 15m por 5s. As paredes solidas restringem movimento, sem dano. 25 vigor, 35s de recarga.", 25, 35);
                Create(AshId, "Ritual das Cinzas", "Acende um circulo de brasas no chao a sua frente por 8s. Inimigos na area recebem 15 dano de fogo a cada segundo. 30 vigor, 45s de recarga.", 30, 45);
                Log.LogMessage("[GeloCinzas] PRONTO:9106980/9106990;Human=True;ice5s;ash8s/15FirePerSecond");
            }
            catch (Exception exception) { Log.LogError("[GeloCinzas] INITFAILED:" + exception); }
            finally { building = false; }
        }

        /// <summary>
        /// Copies item 8200310, which must be an AttackSkill, then overrides ID, text, casting and
        /// costs. It strips all requirements and effects, so none of the template's effects carry
        /// over.
        /// </summary>
        void Create(int id, string name, string description, int stamina, int cooldown)
        {
            if (prefabs.ContainsKey(id)) return;
            if (ResourcesPrefabManager.Instance.GetItemPrefab(id) != null) throw new InvalidOperationException("Skill ID occupied:" + id);
            var reference = ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill;
            if (reference == null) throw new InvalidOperationException("Native template unavailable");
            var skill = new SL_AttackSkill();
            skill.SerializeItem(reference);
            skill.New_ItemID = id; skill.LegacyItemID = -1; skill.Name = name; skill.Description = description;
            skill.CastType = Character.SpellCastType.Animation_Standing; skill.CastModifier = Character.SpellCastModifier.Immobilized; skill.CastSheatheRequired = 0;
            skill.ManaCost = skill.HealthCost = 0; skill.StaminaCost = stamina; skill.Cooldown = cooldown; skill.DurabilityCost = skill.DurabilityCostPercent = 0;
            skill.RequiredItems = new SL_Skill.SkillItemReq[0]; skill.RequiredWeaponTypes = new Weapon.WeaponType[0]; skill.RequiredOffHandTypes = new Weapon.WeaponType[0];
            skill.RequiredWeaponTags = new string[0]; skill.RequireImbue = false; skill.EffectBehaviour = EditBehaviours.Destroy; skill.EffectTransforms = new SL_EffectTransform[0];
            skill.StartVFX = SL_PlayVFX.VFXPrefabs.None;
            // Prepare is subscribed before ApplyTemplate so the new prefab gets its icon and
            // stamina mode.
            skill.OnTemplateApplied += Prepare; skill.ApplyTemplate();
            var created = skill.CurrentPrefab as Skill;
            if (created == null) throw new InvalidOperationException("Skill creation failed:" + id);
            prefabs[id] = created;
        }

        void Prepare(Item item)
        {
            if (item == null || (item.ItemID != IceId && item.ItemID != AshId)) return;
            // Clears the start VFX and forces constant-on-use stamina through the private field.
            var skill = (Skill)item; skill.StartVFX = null;
            var sprite = item.ItemID == IceId ? iceIcon : ashIcon;
            CustomItemVisuals.SetSpriteLink(item, sprite, false);
            CustomItemVisuals.SetSpriteLink(item, sprite, true);
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType").SetValue(item,
                AttackSkill.StaminaConsumptionType.ConstantOnUse);
        }

        /// <summary>
        /// Every 3 s, rescans when the bound player or its FieldMotion is gone, or when the
        /// character count changed. With no manager, count is null, and null != -1 stays true, so
        /// it rescans every tick.
        /// </summary>
        IEnumerator Learn()
        {
            Character bound = null; FieldMotion boundMotion = null; int observedCount = -1;
            var delay = new WaitForSeconds(3f);
            while (true)
            {
                var chars = CharacterManager.Instance?.Characters; var count = chars?.Count;
                if (bound == null || boundMotion == null || count != observedCount)
                {
                    bound = null; boundMotion = null;
                    if (prefabs.Count == 2 && NetworkLevelLoader.Instance != null &&
                        NetworkLevelLoader.Instance.IsOverallLoadingDone &&
                        CharacterManager.Instance?.Characters != null)
                    {
                        foreach (var character in CharacterManager.Instance.Characters.Values)
                        {
                            // Only an initialized local player with skill knowledge qualifies.
                            if (!character.IsLocalPlayer || character.Inventory?.SkillKnowledge == null ||
                                character.Animator == null || !character.Animator.isInitialized) continue;
                            var motion = character.GetComponent<FieldMotion>();
                            if (motion == null)
                            {
                                try
                                {
                                    motion = character.gameObject.AddComponent<FieldMotion>(); motion.Bind(character);
                                    rejected.Remove(character.GetInstanceID());
                                }
                                catch (Exception exception)
                                {
                                    // A component half-added before Bind threw is removed.
                                    if (motion != null) Destroy(motion);
                                    if (rejected.Add(character.GetInstanceID())) Log.LogWarning("[GeloCinzas] AVATARREJECTED:" + exception.Message);
                                    continue;
                                }
                            }
                            // When several local players qualify, the last one scanned stays
                            // bound.
                            bound = character; boundMotion = motion;
                        }
                    }
                    observedCount = count ?? -1;
                }
                yield return delay;
            }
        }

        void OnDestroy()
        {
            // Stops polling first so FieldMotion isn't re-added during teardown.
            SL.OnPacksLoaded -= Build; StopAllCoroutines();
            foreach (var motion in FindObjectsOfType<FieldMotion>()) { motion.Cancel("shutdown"); Destroy(motion); }
            foreach (var area in FindObjectsOfType<FieldArea>()) Destroy(area.gameObject);
            // Unpatches only this plugin's Harmony ID.
            patches?.UnpatchAll(Guid); IceClip.Dispose(); AshClip.Dispose(); FieldVisual.Release();
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillStarted")] internal static class Started
    {
        static bool Prefix(Skill __instance)
        {
            // Other skills run natively. These two start only if the owner's FieldMotion.Begin
            // returns true, and a missing FieldMotion skips the start.
            return !FieldMotion.Our(__instance.ItemID) ||
                __instance.OwnerCharacter?.GetComponent<FieldMotion>()?.Begin(__instance) == true;
        }
    }
    [HarmonyPatch(typeof(Character), "SpellCast")] internal static class Cast
    {
        static bool Prefix(Character __instance)
        {
            var motion = __instance.GetComponent<FieldMotion>();
            // Skips the native cast while FieldMotion owns it, unless it is invoking the native
            // path itself.
            return motion == null || !motion.OwnCast || motion.NativeInvocation;
        }
    }
    [HarmonyPatch(typeof(Skill), "SkillEnded")] internal static class Ended
    {
        static void Postfix(Skill __instance, bool _wasCancelled)
        {
            if (!FieldMotion.Our(__instance.ItemID)) return;
            var motion = __instance.OwnerCharacter?.GetComponent<FieldMotion>();
            if (_wasCancelled) motion?.Cancel("native cancelled"); else motion?.EndNative(__instance);
        }
    }
    [HarmonyPatch(typeof(Character), "ForceCancel")] internal static class Interrupted
    {
        /// <summary>
        /// Runs before the native cancel so FieldMotion cancels first.
        /// </summary>
        static void Prefix(Character __instance) { __instance.GetComponent<FieldMotion>()?.Cancel("native interruption"); }
    }
    [HarmonyPatch(typeof(Skill), "HasAllRequirements")] internal static class Requirements
    {
        static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            // Only narrows a true result while activating.
            if (!__result || !_tryingToActivate) return;
            var motion = __instance.OwnerCharacter?.GetComponent<FieldMotion>();
            if (FieldMotion.Our(__instance.ItemID)) { __result = motion?.CanBegin(__instance.ItemID) == true; return; }
            if (__instance.ActivateEffectAnimType == Character.SpellCastType.Animation_Standing &&
                motion?.HasVisibleLease == true) __result = false;
        }
    }
    [HarmonyPatch(typeof(Character), "AttackInput")] internal static class AttackWhileCasting
    {
        static bool Prefix(Character __instance, ref bool __result)
        {
            if (__instance.GetComponent<FieldMotion>()?.HasVisibleLease != true) return true;
            // Skipping the original with a false result refuses the attack input.
            __result = false; return false;
        }
    }
    /// <summary>
    /// Hex constants passed to ExternalClip.Build, one per bundle.
    /// </summary>
    internal static class BundleHashes
    {
        internal const string Ice = "3F32AF7475CDD5C924C92E642EAC03F11B9C5890005513F1321BDDAA6399595A";
        internal const string Ash = "17E5C0782A7C7CAF067FD6B3F6A09064E563F4C6BF2CB28D414341F281B963AC";
    }
}
