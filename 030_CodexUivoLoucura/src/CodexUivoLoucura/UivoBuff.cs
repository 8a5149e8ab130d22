/*
 * Registers a SideLoader status effect cloned from the "Defense Bonus" template, with a 30-second
 * lifespan and the given icon. It also applies the effect to, or removes it from, the local living
 * player. Build must succeed before Apply, which refuses while the prefab is null. Apply removes
 * any existing copy first, so recasting restarts the timer rather than stacking, and then binds a
 * UivoBuffController to the owner.
 */
using System;
using SideLoader;
using UnityEngine;

namespace CodexUivoLoucura
{
    internal static class UivoBuff
    {
        internal const string Identifier = "Codex.Loucura.Transfiguracao";
        internal const float Duration = 30f;
        private static StatusEffect prefab;

        internal static void Build(Sprite icon)
        {
            // After one successful build, later calls do nothing. An identifier already held by
            // another prefab is treated as an error and not overwritten.
            if (prefab != null) return;
            if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier) != null)
                throw new InvalidOperationException("Buff identifier occupied:" + Identifier);
            new SL_StatusEffect
            {
                TargetStatusIdentifier = "Defense Bonus", StatusIdentifier = Identifier,
                Name = "Loucura Desperta",
                Description = "+50% de dano causado e +50% de dano recebido. Pele roxa e cabelo branco.30 segundos.",
                Lifespan = Duration, DisplayedInHUD = true, IsHidden = false, IsMalusEffect = false,
                Purgeable = true, PlayFXOnActivation = false, PlaySpecialFXOnStop = false,
                Tags = new string[0],
                EffectBehaviour = EditBehaviours.Destroy, Effects = new SL_EffectTransform[0]
            }.ApplyTemplate();
            prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Identifier);
            // The lifespan check confirms the template was applied with the requested duration.
            // Otherwise the exception reaches the caller, whose build then fails.
            if (prefab == null || prefab.StatusData == null || prefab.StatusData.LifeSpan != Duration)
                throw new InvalidOperationException("Buff creation failed");
            prefab.OverrideIcon = icon;
        }

        internal static bool Active(Character owner)
        {
            // False for null, remote or dead characters and while level loading is still
            // unfinished.
            if (owner == null || !owner.IsLocalPlayer || !owner.Alive) return false;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            return loader != null && loader.IsOverallLoadingDone &&
                owner.StatusEffectMngr?.GetStatusEffectOfName(Identifier)?.IsActive == true;
        }

        internal static bool Apply(Character owner)
        {
            if (prefab == null || owner == null || !owner.IsLocalPlayer || !owner.Alive || owner.StatusEffectMngr == null)
            { Plugin.Log.LogWarning("[UivoLoucura] BUFF_REJECTED;prefab/owner/local/alive/manager invalid"); return false; }
            Remove(owner); // Refreshes the buff instead of stacking it.
            StatusEffect status = owner.StatusEffectMngr.AddStatusEffect(prefab, owner);
            if (status == null) { Plugin.Log.LogWarning("[UivoLoucura] BUFF_REJECTED;native status manager declined application"); return false; }
            (owner.GetComponent<UivoBuffController>() ?? owner.gameObject.AddComponent<UivoBuffController>()).Bind(owner);
            Plugin.Log.LogMessage("[UivoLoucura] BUFF_APPLIED;30s;1.5dealt/1.5received;purpleSkin/whiteHair;no stacking/no wave"); return true;
        }

        internal static void Remove(Character owner)
        {
            if (owner != null && owner.StatusEffectMngr != null)
                owner.StatusEffectMngr.RemoveStatusWithIdentifierName(Identifier);
        }
    }
}
