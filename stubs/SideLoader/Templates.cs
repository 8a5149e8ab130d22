// Replacement for SideLoader's templates: SL_Item, SL_Skill, SL_AttackSkill, SL_StatusEffect, SL_ImbueEffect, SL_ItemSpawn and their enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SideLoader.Model;
using UnityEngine;

namespace SideLoader
{
    // What a template does with the effects its target already has.
    public enum EditBehaviours { NONE = 0, Override = 1, Destroy = 2 }

    public enum CharSaveType { None = 0, NONE = 0, NoSave = 0, Temporary = 1, Scene = 2, Follower = 3 }

    [XmlInclude(typeof(SL_Skill)), XmlInclude(typeof(SL_AttackSkill))]
    public class SL_Item : ContentTemplate
    {
        public int Target_ItemID = -1;
        public int New_ItemID = -1;
        public int? LegacyItemID;
        public string Name;
        public string Description;
        public bool? IsUsable;
        public bool? IsPickable;
        public int? QtyRemovedOnUse;
        public float? OverrideSellModifier;
        public float? OverrideBuyModifier;
        public SL_ItemStats StatsHolder;
        public SL_ItemVisual ItemVisuals;
        public SL_ItemVisual SpecialItemVisuals;
        public SL_ItemVisual SpecialFemaleItemVisuals;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] EffectTransforms;

        [XmlIgnore] public Item CurrentPrefab { get; private set; }
        public event Action<Item> OnTemplateApplied;

        private static readonly Dictionary<int, List<Action<Item>>> startListeners = new Dictionary<int, List<Action<Item>>>();

        // Runs the callback on every instance of that item id when it starts.
        public static void AddOnInstanceStartListener(int id, Action<Item> listener)
        {
            if (!startListeners.TryGetValue(id, out List<Action<Item>> list)) startListeners[id] = list = new List<Action<Item>>();
            list.Add(listener);
        }

        internal static void InstanceStarted(Item item)
        {
            if (item == null || !startListeners.TryGetValue(item.ItemID, out List<Action<Item>> list)) return;
            foreach (Action<Item> listener in list.ToArray())
            {
                try { listener(item); }
                catch (Exception e) { SL.LogWarning("Item start listener for " + item.ItemID + " failed: " + e); }
            }
        }

        // Reads the item's own values into this template: id, texts, stats and its effect transforms.
        public virtual void SerializeItem(Item item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            Target_ItemID = item.ItemID;
            New_ItemID = item.ItemID;
            Name = item.Name;
            Description = item.Description;
            IsUsable = item.IsUsable;
            IsPickable = item.IsPickable;
            QtyRemovedOnUse = item.QtyRemovedOnUse;
            ItemStats stats = item.GetComponent<ItemStats>();
            if (stats != null) StatsHolder = new SL_ItemStats { BaseValue = stats.BaseValue, RawWeight = stats.RawWeight, MaxDurability = stats.MaxDurability };
            EffectTransforms = SL_EffectTransform.Serialize(item.transform);
        }

        public override void ApplyTemplate()
        {
            int targetId = Target_ItemID;
            Item target = GameTables.GetItemPrefab(targetId);
            if (target == null) throw new InvalidOperationException("SL_Item: target item " + targetId + " not found");
            int newId = New_ItemID == -1 ? targetId : New_ItemID;
            Item prefab = newId == targetId ? target : GameTables.Clone(target, newId + "_" + (Name ?? target.Name).Replace(" ", ""));
            prefab.ItemID = newId;
            if (prefab.GetComponent<SL_ItemStartHook>() == null) prefab.gameObject.AddComponent<SL_ItemStartHook>();
            ApplyToItem(prefab);
            CurrentPrefab = prefab;
            GameTables.RegisterItem(newId, prefab);
            SL.Templates.Add(this);
            OnTemplateApplied?.Invoke(prefab);
        }

        protected virtual void ApplyToItem(Item item)
        {
            if (Name != null) item.Name = Name;
            if (Description != null) item.Description = Description;
            if (IsUsable.HasValue) item.IsUsable = IsUsable.Value;
            if (IsPickable.HasValue) item.IsPickable = IsPickable.Value;
            if (QtyRemovedOnUse.HasValue) item.QtyRemovedOnUse = QtyRemovedOnUse.Value;
            if (OverrideSellModifier.HasValue) At.TrySet(item, "m_overrideSellModifier", OverrideSellModifier.Value);
            if (OverrideBuyModifier.HasValue) At.TrySet(item, "m_overrideBuyModifier", OverrideBuyModifier.Value);
            if (StatsHolder != null) StatsHolder.ApplyTo(item);
            if (ItemVisuals != null) ItemVisuals.ApplyTo(item, "VisualPrefabPath");
            if (SpecialItemVisuals != null) SpecialItemVisuals.ApplyTo(item, "SpecialVisualPrefabDefaultPath");
            if (SpecialFemaleItemVisuals != null) SpecialFemaleItemVisuals.ApplyTo(item, "SpecialVisualPrefabFemalePath");
            SL_EffectTransform.ApplyAll(item.transform, EffectTransforms, EffectBehaviour);
        }
    }

    // Fires the instance-start listeners of SL_Item when a copy of a template item starts.
    public class SL_ItemStartHook : MonoBehaviour
    {
        private void Start() { SL_Item.InstanceStarted(GetComponent<Item>()); }
    }

    public class SL_ItemStats
    {
        public int? BaseValue;
        public float? RawWeight;
        public int? MaxDurability;

        public virtual void ApplyTo(Item item)
        {
            ItemStats stats = item.GetComponent<ItemStats>() ?? item.gameObject.AddComponent<ItemStats>();
            if (BaseValue.HasValue) stats.BaseValue = BaseValue.Value;
            if (RawWeight.HasValue) stats.RawWeight = RawWeight.Value;
            if (MaxDurability.HasValue) stats.MaxDurability = MaxDurability.Value;
        }
    }

    public class SL_ItemVisual
    {
        public string ResourcesPrefabPath;

        // Points the item at another visual prefab path.
        internal void ApplyTo(Item item, string member)
        {
            if (!string.IsNullOrEmpty(ResourcesPrefabPath)) At.TrySet(item, member, ResourcesPrefabPath);
        }
    }

    public class SL_Skill : SL_Item
    {
        public class SkillItemReq
        {
            public int ItemID;
            public int Quantity;
            public bool Consume;
        }

        public Character.SpellCastType? CastType;
        public Character.SpellCastModifier? CastModifier;
        public int? CastSheatheRequired;
        public float? ManaCost;
        public float? HealthCost;
        public float? StaminaCost;
        public float? Cooldown;
        public float? DurabilityCost;
        public float? DurabilityCostPercent;
        public SkillItemReq[] RequiredItems;
        public Weapon.WeaponType[] RequiredWeaponTypes;
        public Weapon.WeaponType[] RequiredOffHandTypes;
        public string[] RequiredWeaponTags;
        public bool? RequireImbue;
        public SL_PlayVFX.VFXPrefabs? StartVFX;

        public override void SerializeItem(Item item)
        {
            base.SerializeItem(item);
            CastType = item.ActivateEffectAnimType;
            ManaCost = Read<float?>(item, "ManaCost");
            HealthCost = Read<float?>(item, "HealthCost");
            StaminaCost = Read<float?>(item, "StaminaCost");
            Cooldown = Read<float?>(item, "Cooldown");
            DurabilityCost = Read<float?>(item, "DurabilityCost");
            DurabilityCostPercent = Read<float?>(item, "DurabilityCostPercent");
            CastSheatheRequired = Read<int?>(item, "CastSheathRequired");
            RequireImbue = Read<bool?>(item, "RequireImbue");
        }

        internal static T Read<T>(object o, string name)
        {
            object v = At.GetField(o, name);
            if (v == null) return default(T);
            Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)At.Convert(v, t);
        }

        protected override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (CastType.HasValue) item.ActivateEffectAnimType = CastType.Value;
            Set(item, "CastModifier", CastModifier);
            Set(item, "CastSheathRequired", CastSheatheRequired);
            Set(item, "ManaCost", ManaCost);
            Set(item, "HealthCost", HealthCost);
            Set(item, "StaminaCost", StaminaCost);
            Set(item, "Cooldown", Cooldown);
            Set(item, "DurabilityCost", DurabilityCost);
            Set(item, "DurabilityCostPercent", DurabilityCostPercent);
            Set(item, "RequireImbue", RequireImbue);
            if (RequiredWeaponTypes != null) At.TrySet(item, "RequiredWeaponTypes", RequiredWeaponTypes.ToArray());
            if (RequiredOffHandTypes != null) At.TrySet(item, "RequiredOffHandTypes", RequiredOffHandTypes.ToArray());
            if (RequiredWeaponTags != null) At.TrySet(item, "RequiredWeaponTags", RequiredWeaponTags.ToArray());
            if (RequiredItems != null) At.TrySet(item, "RequiredItems", RequiredItems.Select(r => r.ItemID).ToArray());
            if (StartVFX.HasValue && (StartVFX.Value == SL_PlayVFX.VFXPrefabs.None || StartVFX.Value == SL_PlayVFX.VFXPrefabs.Empty)) At.TrySet(item, "StartVFX", null);
        }

        internal static void Set<T>(object target, string member, T? value) where T : struct
        {
            if (value.HasValue) At.TrySet(target, member, value.Value);
        }
    }

    public class SL_AttackSkill : SL_Skill
    {
        public Weapon.WeaponType[] AmmunitionTypes;
        public int? AmmunitionAmount;

        protected override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (AmmunitionTypes != null) At.TrySet(item, "AmmunitionTypes", AmmunitionTypes.ToArray());
            Set(item, "AmmunitionAmount", AmmunitionAmount);
        }
    }

    public class SL_StatusEffect : ContentTemplate
    {
        public string TargetStatusIdentifier;
        public string StatusIdentifier;
        public string Name;
        public string Description;
        public float? Lifespan;
        public bool? DisplayedInHUD;
        public bool? IsHidden;
        public bool? IsMalusEffect;
        public bool? Purgeable;
        public bool? PlayFXOnActivation;
        public bool? PlaySpecialFXOnStop;
        public string[] Tags;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] Effects;

        [XmlIgnore] public StatusEffect CurrentPrefab { get; private set; }
        public event Action<StatusEffect> OnTemplateApplied;

        // Clones the native status, gives it the new identifier and values, and registers it.
        public override void ApplyTemplate()
        {
            StatusEffect target = GameTables.GetStatusEffectPrefab(TargetStatusIdentifier);
            if (target == null) throw new InvalidOperationException("SL_StatusEffect: target status '" + TargetStatusIdentifier + "' not found");
            string id = string.IsNullOrEmpty(StatusIdentifier) ? TargetStatusIdentifier : StatusIdentifier;
            StatusEffect prefab = id == TargetStatusIdentifier ? target : GameTables.Clone(target, id);
            prefab.IdentifierName = id;
            // The copy gets its own timing data, so the target's lifespan stays as it was.
            var data = new StatusEffect.TimingData();
            if (prefab.StatusData != null) SL_Effect.CopyFields(prefab.StatusData, data);
            if (Lifespan.HasValue) data.LifeSpan = Lifespan.Value;
            prefab.StatusData = data;
            if (Name != null) prefab.StatusName = Name;
            if (Description != null) prefab.Description = Description;
            if (DisplayedInHUD.HasValue) prefab.DisplayInHud = DisplayedInHUD.Value;
            if (IsHidden.HasValue) prefab.IsHidden = IsHidden.Value;
            if (IsMalusEffect.HasValue) prefab.IsMalusEffect = IsMalusEffect.Value;
            if (Purgeable.HasValue) prefab.Purgeable = Purgeable.Value;
            if (PlayFXOnActivation.HasValue) prefab.PlayFXOnActivation = PlayFXOnActivation.Value;
            if (PlaySpecialFXOnStop.HasValue) prefab.PlaySpecialFXOnStop = PlaySpecialFXOnStop.Value;
            SL_EffectTransform.ApplyAll(prefab.transform, Effects, EffectBehaviour);
            CurrentPrefab = prefab;
            GameTables.RegisterStatus(id, prefab);
            SL.Templates.Add(this);
            OnTemplateApplied?.Invoke(prefab);
        }

    }

    public class SL_ImbueEffect : ContentTemplate
    {
        public int TargetStatusID = -1;
        public int NewStatusID = -1;
        public string Name;
        public string Description;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] Effects;

        [XmlIgnore] public ImbueEffectPreset CurrentPrefab { get; private set; }
        public event Action<ImbueEffectPreset> OnTemplateApplied;

        // Clones the native imbue preset, gives it the new id, name and effects, and registers it.
        public override void ApplyTemplate()
        {
            ImbueEffectPreset target = GameTables.GetEffectPreset(TargetStatusID) as ImbueEffectPreset;
            if (target == null) throw new InvalidOperationException("SL_ImbueEffect: target preset " + TargetStatusID + " not found");
            int id = NewStatusID == -1 ? TargetStatusID : NewStatusID;
            ImbueEffectPreset prefab = id == TargetStatusID ? target : GameTables.Clone(target, id + "_" + (Name ?? "Imbue"));
            prefab.PresetID = id;
            if (Name != null) prefab.Name = Name;
            if (Description != null) prefab.Description = Description;
            SL_EffectTransform.ApplyAll(prefab.transform, Effects, EffectBehaviour);
            CurrentPrefab = prefab;
            GameTables.RegisterPreset(id, prefab);
            SL.Templates.Add(this);
            OnTemplateApplied?.Invoke(prefab);
        }
    }

    // A template that places one item of the game in the world, once, at its spawn position.
    public class SL_ItemSpawn : ContentTemplate
    {
        public string IdentifierName;
        public int ItemID = -1;
        public int Quantity = 1;
        public string SceneToSpawnIn;
        public Vector3 SpawnPosition;
        public Vector3 SpawnRotation;
        public bool ForceNonPickable;

        [XmlIgnore] public Item LastSpawned { get; private set; }
        private static readonly HashSet<string> spawned = new HashSet<string>();

        public override void ApplyTemplate()
        {
            if (string.IsNullOrEmpty(IdentifierName)) throw new InvalidOperationException("SL_ItemSpawn needs an IdentifierName");
            SL.Templates.Add(this);
        }

        // Creates the item unless this spawn already made one; returns null then, as the game keeps the first.
        protected Item GenerateItem()
        {
            if (spawned.Contains(IdentifierName)) return null;
            Item prefab = GameTables.GetItemPrefab(ItemID);
            if (prefab == null) throw new InvalidOperationException("SL_ItemSpawn: item " + ItemID + " not found");
            Item item = UnityEngine.Object.Instantiate(prefab);
            item.gameObject.name = prefab.gameObject.name;
            if (Quantity > 1 && item.IsStackable) item.RemainingAmount = Quantity;
            spawned.Add(IdentifierName);
            ApplyToItem(item);
            LastSpawned = item;
            return item;
        }

        protected virtual void ApplyToItem(Item item)
        {
            item.ChangeParent(null, SpawnPosition, Quaternion.Euler(SpawnRotation));
            if (ForceNonPickable) item.IsPickable = false;
        }
    }
}

namespace SideLoader.Model
{
    // Base of every SideLoader template: ApplyTemplate builds and registers its content.
    public abstract class ContentTemplate
    {
        public abstract void ApplyTemplate();

        // Forgets the template; content already built stays.
        public virtual void Unregister() { SL.Templates.Remove(this); }
    }
}
