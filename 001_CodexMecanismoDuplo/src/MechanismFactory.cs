/*
 * Builds the SideLoader templates behind each two-element mechanism. ImbueTemplate clones the
 * first element's native imbue preset under the spec's PresetId and gives it one hit of damage in
 * both elements. ItemTemplate serializes the varnish prefab and redirects its weapon imbue to that
 * preset. CombineNativeFx stacks clones of both elements' native imbue visuals under one root. The
 * plugin's Build applies the imbue before the item, since the item's imbue points at the preset id
 * the imbue template registers.
 */
using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;

namespace CodexMecanismoDuplo
{
    internal static class MechanismFactory
    {
        /// <summary>
        /// Clones the preset of spec.First (Rules.NativePreset) into spec.PresetId. With
        /// EditBehaviours.Destroy, the Effects listed here take the place of the cloned preset's
        /// own effects. So the new imbue deals both elements' damage instead of only the first's.
        /// </summary>
        internal static SL_ImbueEffect ImbueTemplate(MechanismSpec spec)
        {
            return new SL_ImbueEffect
            {
                TargetStatusID = Rules.NativePreset(spec.First),
                NewStatusID = spec.PresetId,
                Name = spec.Name,
                Description = spec.DamageText + " por acerto. Uma unica infusao hibrida.",
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        // The effect lives under a child transform named "Effects" on the preset.
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_PunctualDamage
                            {
                                // One punctual hit carries both damage entries. For the first
                                // catalog spec that is 35 Fire plus 35 Frost on each hit, with no
                                // knockback.
                                Damage = new List<SL_Damage>
                                {
                                    new SL_Damage { Type = NativeType(spec.First), Damage = spec.FirstDamage },
                                    new SL_Damage { Type = NativeType(spec.Second), Damage = spec.SecondDamage }
                                },
                                Knockback = 0f,
                                HitInventory = false,
                                IgnoreHalfResistances = false,
                                OverrideCategory = EffectSynchronizer.EffectCategories.Hit
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Maps by enum name rather than by value, so every Element name must also exist in
        /// DamageType.Types. For example, Element.Frost becomes DamageType.Types.Frost. A name with
        /// no match makes Enum.Parse throw.
        /// </summary>
        internal static DamageType.Types NativeType(Element e)
        {
            return (DamageType.Types)Enum.Parse(typeof(DamageType.Types), e.ToString());
        }

        /// <summary>
        /// Both sources must be present. The root is parented with worldPositionStays false, so it
        /// takes the holder's space. If the holder is inactive, the clones stay dormant templates.
        /// </summary>
        internal static Transform CombineNativeFx(Transform first, Transform second, Transform holder)
        {
            if (first == null || second == null) throw new InvalidOperationException("FX nativos dos elementos ausentes");
            Transform root = new GameObject("Codex_Mecanismo_Hibrido_FX").transform;
            root.SetParent(holder, false);
            try
            {
                Add(first, "Elemento_A", root);
                Add(second, "Elemento_B", root);
                // The combined FX must hold at least one particle system and no gameplay Effect or
                // Collider, so attaching it to a weapon is purely visual. Any failure destroys the
                // half-built root before rethrowing.
                if (root.GetComponentsInChildren<ParticleSystem>(true).Length == 0) throw new InvalidOperationException("FX sem particulas");
                if (root.GetComponentsInChildren<Effect>(true).Length != 0 || root.GetComponentsInChildren<Collider>(true).Length != 0)
                    throw new InvalidOperationException("FX contem efeitos de jogo ou colisoes");
                return root;
            }
            catch { UnityEngine.Object.Destroy(root.gameObject); throw; }
        }

        /// <summary>
        /// Each clone is reactivated and reset to the root's origin, so the two element visuals
        /// overlap exactly.
        /// </summary>
        private static void Add(Transform native, string name, Transform parent)
        {
            Transform child = UnityEngine.Object.Instantiate(native, parent, false);
            child.name = name;
            child.gameObject.SetActive(true);
            child.localPosition = Vector3.zero;
            child.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Only the prefab whose ItemID equals Rules.FireVarnish is accepted as a base. Its
        /// serialized effect tree must contain exactly one SL_ImbueWeapon, which is redirected to
        /// the new preset. Zero or several of them count as a mismatch and abort.
        /// </summary>
        internal static SL_Item ItemTemplate(Item basis, Sprite icon, MechanismSpec spec)
        {
            if (basis == null || basis.ItemID != Rules.FireVarnish)
                throw new InvalidOperationException("Verniz nativo indisponivel");
            SL_Item template = new SL_Item();
            template.SerializeItem(basis);
            int redirected = Redirect(template.EffectTransforms, spec);
            if (redirected != 1)
                throw new InvalidOperationException("Esperado um ImbueWeapon nativo, obtido " + redirected);
            template.New_ItemID = spec.ItemId;
            template.LegacyItemID = -1;
            template.Name = spec.Name;
            template.Description = spec.Description;
            template.IsUsable = true;
            template.IsPickable = true;
            template.QtyRemovedOnUse = 1;
            template.OverrideSellModifier = -1f;
            if (template.StatsHolder == null) template.StatsHolder = new SL_ItemStats();
            template.StatsHolder.BaseValue = Rules.Value;
            template.StatsHolder.RawWeight = Rules.Weight;
            template.ItemVisuals = new SL_ItemVisual { ResourcesPrefabPath = Rules.CoilVisual };
            template.SpecialItemVisuals = null;
            template.SpecialFemaleItemVisuals = null;
            // The icon is applied both when the template is applied and whenever an instance of
            // this item id starts. This covers prefab and spawned copies alike.
            SL_Item.AddOnInstanceStartListener(spec.ItemId, value => SetIcon(value, icon));
            template.OnTemplateApplied += value => SetIcon(value, icon);
            return template;
        }

        /// <summary>
        /// Walks the effect transforms depth-first, including ChildEffects. It rewrites every
        /// SL_ImbueWeapon to spec.PresetId with a Rules.Duration lifespan and returns how many it
        /// changed. A null array counts as zero.
        /// </summary>
        internal static int Redirect(SL_EffectTransform[] transforms, MechanismSpec spec)
        {
            int count = 0;
            if (transforms == null) return count;
            foreach (SL_EffectTransform transform in transforms)
            {
                if (transform.Effects != null)
                    foreach (SL_Effect effect in transform.Effects)
                    {
                        if (effect is SL_ImbueWeapon imbue)
                        {
                            imbue.ImbueEffect_Preset_ID = spec.PresetId;
                            imbue.Lifespan = Rules.Duration;
                            count++;
                        }
                    }
                count += Redirect(transform.ChildEffects, spec);
            }
            return count;
        }

        /// <summary>
        /// Silently skips when either side is null. The link is set once with false and once with
        /// true, so both variants use the same sprite.
        /// </summary>
        private static void SetIcon(Item item, Sprite icon)
        {
            if (item == null || icon == null) return;
            CustomItemVisuals.SetSpriteLink(item, icon, false);
            CustomItemVisuals.SetSpriteLink(item, icon, true);
        }
    }
}
