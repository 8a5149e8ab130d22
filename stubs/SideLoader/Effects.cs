// Replacement for SideLoader's effect templates: SL_EffectTransform and the SL_Effect family, which add the game's Effect components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader
{
    // A child transform (by name) of a template's prefab and the effects it holds.
    public class SL_EffectTransform
    {
        public string TransformName;
        public Vector3? Position;
        public Vector3? Rotation;
        public Vector3? Scale;
        public SL_Effect[] Effects;
        public SL_EffectTransform[] ChildEffects;

        // Applies the transforms under root: Destroy first removes every effect of the prefab, Override
        // replaces the effects of each named transform.
        internal static void ApplyAll(Transform root, SL_EffectTransform[] transforms, EditBehaviours behaviour)
        {
            if (behaviour == EditBehaviours.Destroy)
                foreach (Effect effect in root.GetComponentsInChildren<Effect>(true)) UnityEngine.Object.DestroyImmediate(effect);
            if (transforms == null) return;
            foreach (SL_EffectTransform t in transforms) t.ApplyTo(root, behaviour);
        }

        internal void ApplyTo(Transform parent, EditBehaviours behaviour)
        {
            if (string.IsNullOrEmpty(TransformName)) return;
            Transform child = parent.Find(TransformName);
            if (child == null)
            {
                child = new GameObject(TransformName).transform;
                child.SetParent(parent, false);
            }
            else if (behaviour == EditBehaviours.Override)
                foreach (Effect effect in child.GetComponents<Effect>()) UnityEngine.Object.DestroyImmediate(effect);
            if (Position.HasValue) child.localPosition = Position.Value;
            if (Rotation.HasValue) child.localRotation = Quaternion.Euler(Rotation.Value);
            if (Scale.HasValue) child.localScale = Scale.Value;
            if (Effects != null)
                foreach (SL_Effect effect in Effects) effect?.ApplyToTransform(child);
            if (ChildEffects != null)
                foreach (SL_EffectTransform t in ChildEffects) t.ApplyTo(child, behaviour);
        }

        // Reads the effect transforms under root (each child holding effects, or children that do).
        internal static SL_EffectTransform[] Serialize(Transform root)
        {
            var list = new List<SL_EffectTransform>();
            for (int i = 0; i < root.childCount; i++)
            {
                SL_EffectTransform t = SerializeOne(root.GetChild(i));
                if (t != null) list.Add(t);
            }
            return list.ToArray();
        }

        private static SL_EffectTransform SerializeOne(Transform t)
        {
            Effect[] effects = t.GetComponents<Effect>();
            SL_EffectTransform[] children = Serialize(t);
            if (effects.Length == 0 && children.Length == 0) return null;
            return new SL_EffectTransform
            {
                TransformName = t.name,
                Effects = effects.Select(SL_Effect.Serialize).ToArray(),
                ChildEffects = children
            };
        }
    }

    // One effect of a template: adds the game Effect of the matching name (SL_AffectStat adds AffectStat)
    // and copies the template's fields onto it.
    [XmlInclude(typeof(SL_AffectStat)), XmlInclude(typeof(SL_AffectHealth)), XmlInclude(typeof(SL_AffectMana)),
     XmlInclude(typeof(SL_AffectStamina)), XmlInclude(typeof(SL_PunctualDamage)), XmlInclude(typeof(SL_ImbueWeapon)),
     XmlInclude(typeof(SL_AddStatusEffect)), XmlInclude(typeof(SL_AddStatusEffectBuildUp)), XmlInclude(typeof(SL_PlayVFX)),
     XmlInclude(typeof(SL_ShootBlast)), XmlInclude(typeof(SL_SummonAI))]
    public abstract class SL_Effect
    {
        public bool? Delay;
        public EffectSynchronizer.EffectCategories? OverrideCategory;

        [XmlIgnore] public virtual string GameTypeName { get { return GetType().Name.Substring(3); } }

        public Effect ApplyToTransform(Transform t)
        {
            Type type = GameTables.GameType(GameTypeName);
            if (type == null || !typeof(Effect).IsAssignableFrom(type))
            {
                SL.LogWarning("SideLoader: the game has no effect type " + GameTypeName);
                return null;
            }
            Effect effect = (Effect)t.gameObject.AddComponent(type);
            CopyFields(this, effect);
            if (OverrideCategory.HasValue) At.TrySet(effect, "OverrideCategory", OverrideCategory.Value);
            ApplyToComponent(effect);
            return effect;
        }

        // What each subclass maps by hand (fields whose name or shape differs in the game).
        protected virtual void ApplyToComponent(Effect effect) { }
        protected virtual void SerializeComponent(Effect effect) { }

        internal static SL_Effect Serialize(Effect effect)
        {
            Type slType = typeof(SL_Effect).Assembly.GetType("SideLoader.SL_" + effect.GetType().Name);
            SL_Effect sl = slType != null && typeof(SL_Effect).IsAssignableFrom(slType) && !slType.IsAbstract
                ? (SL_Effect)Activator.CreateInstance(slType)
                : new SL_NativeEffect { Source = effect };
            CopyFields(effect, sl);
            sl.SerializeComponent(effect);
            return sl;
        }

        // Copies public fields of the same name and a compatible type from one object to the other.
        internal static void CopyFields(object from, object to)
        {
            foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = f.GetValue(from);
                if (value == null) continue;
                Type vt = Nullable.GetUnderlyingType(f.FieldType) ?? f.FieldType;
                if (!vt.IsValueType && vt != typeof(string)) continue;
                MemberInfo target = (MemberInfo)to.GetType().GetField(f.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? to.GetType().GetProperty(f.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (target == null) continue;
                Type tt = target is FieldInfo tf ? tf.FieldType : ((PropertyInfo)target).PropertyType;
                Type core = Nullable.GetUnderlyingType(tt) ?? tt;
                if (core == vt) { try { At.TrySet(to, f.Name, value); } catch (ArgumentException) { } }
            }
        }
    }

    // A game effect that SideLoader has no template for: re-applying copies the original component's fields.
    public class SL_NativeEffect : SL_Effect
    {
        [XmlIgnore] public Effect Source;
        public override string GameTypeName { get { return Source != null ? Source.GetType().Name : "Effect"; } }
        protected override void ApplyToComponent(Effect effect)
        {
            if (Source == null) return;
            foreach (FieldInfo f in Source.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (!f.IsInitOnly && f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(UnityEngine.Object) && f.DeclaringType != typeof(Behaviour))
                    f.SetValue(effect, f.GetValue(Source));
        }
    }

    public class SL_AffectStat : SL_Effect
    {
        public string Stat_Tag;
        public float AffectQuantity;
        public bool IsModifier;
        public string[] Tags;

        protected override void ApplyToComponent(Effect effect)
        {
            At.TrySet(effect, "Value", AffectQuantity);
            if (Stat_Tag == null) return;
            foreach (string name in new[] { "Stat_Tag", "AffectedStat", "StatTag" })
                if (At.TrySet(effect, name, Stat_Tag)) return;
        }
        protected override void SerializeComponent(Effect effect)
        {
            foreach (string name in new[] { "Stat_Tag", "AffectedStat", "StatTag", "AffectedStatName" })
                if (At.GetField(effect, name) is string s) { Stat_Tag = s; break; }
            if (At.GetField(effect, "Value") is float v) AffectQuantity = v;
        }
    }

    public class SL_AffectHealth : SL_Effect
    {
        public float AffectQuantity;
        public bool IsModifier;
        public float AffectQuantityOnAI;
    }

    public class SL_AffectMana : SL_Effect
    {
        public float AffectQuantity;
        public bool IsModifier;
        public AffectMana.AffectTypes AffectType;
    }

    public class SL_AffectStamina : SL_Effect
    {
        public float AffectQuantity;
    }

    public class SL_Damage
    {
        public DamageType.Types Type;
        public float Damage;
    }

    public class SL_PunctualDamage : SL_Effect
    {
        public List<SL_Damage> Damage = new List<SL_Damage>();
        public List<SL_Damage> Damages_AI = new List<SL_Damage>();
        public float Knockback;
        public bool HitInventory;
        public bool IgnoreHalfResistances;

        protected override void ApplyToComponent(Effect effect)
        {
            if (effect is PunctualDamage hit) hit.Damages = ToGame(Damage);
        }

        protected override void SerializeComponent(Effect effect)
        {
            if (effect is PunctualDamage hit) Damage = FromGame(hit.Damages);
        }

        internal static DamageList ToGame(List<SL_Damage> list)
        {
            var damages = new DamageList();
            foreach (SL_Damage d in list ?? new List<SL_Damage>()) damages.Add(new DamageType(d.Type, d.Damage));
            return damages;
        }

        internal static List<SL_Damage> FromGame(DamageList damages)
        {
            var list = new List<SL_Damage>();
            if (damages != null)
                foreach (DamageType d in damages.List) list.Add(new SL_Damage { Type = d.Type, Damage = d.Damage });
            return list;
        }
    }

    public class SL_ImbueWeapon : SL_Effect
    {
        public int ImbueEffect_Preset_ID = -1;
        public float Lifespan;

        protected override void ApplyToComponent(Effect effect)
        {
            if (!(effect is ImbueWeapon imbue)) return;
            imbue.ImbuedEffect = GameTables.GetEffectPreset(ImbueEffect_Preset_ID) as ImbueEffectPreset;
            imbue.SetLifespan = Lifespan;
        }

        protected override void SerializeComponent(Effect effect)
        {
            if (!(effect is ImbueWeapon imbue)) return;
            ImbueEffect_Preset_ID = imbue.ImbuedEffect != null ? imbue.ImbuedEffect.PresetID : -1;
            Lifespan = imbue.SetLifespan;
        }
    }

    public class SL_AddStatusEffect : SL_Effect
    {
        public string StatusEffect;
        public int ChanceToContract = 100;

        protected override void ApplyToComponent(Effect effect)
        {
            if (effect is AddStatusEffect add) add.Status = GameTables.GetStatusEffectPrefab(StatusEffect);
        }
    }

    public class SL_AddStatusEffectBuildUp : SL_Effect
    {
        public string StatusEffect;
        public float Buildup;

        protected override void ApplyToComponent(Effect effect)
        {
            StatusEffect status = GameTables.GetStatusEffectPrefab(StatusEffect);
            if (status != null) { try { At.TrySet(effect, "Status", status); } catch (ArgumentException) { } }
            At.TrySet(effect, "BuildUpValue", Buildup);
        }
    }

    // Plays a native VFX prefab; GetVfxSystem finds the game's prefab of that name.
    public class SL_PlayVFX : SL_Effect
    {
        /// <summary>
        /// Only these four names exist here; SideLoader's enum lists many more of the game's VFX
        /// prefabs.
        /// </summary>
        public enum VFXPrefabs { None, Empty, Flamethrower_FXFire, VFXBoonFire }

        public VFXPrefabs VFXPrefab;

        public static GameObject GetVfxSystem(VFXPrefabs prefab)
        {
            if (prefab == VFXPrefabs.None || prefab == VFXPrefabs.Empty) return null;
            string name = prefab.ToString();
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g != null && g.name == name);
        }
    }

    // Summons a character: Prefab is the Resources path of the game's prefab of the summoned character.
    public class SL_SummonAI : SL_Effect
    {
        public string Prefab;

        protected override void ApplyToComponent(Effect effect)
        {
            GameObject prefab = string.IsNullOrEmpty(Prefab) ? null : Resources.Load<GameObject>(Prefab);
            if (prefab == null) SL.LogWarning("SL_SummonAI: the game has no prefab " + Prefab);
            else At.TrySet(effect, "SummonedPrefab", prefab.transform);
        }
    }

    // Shoots a native blast; GetBlastPrefab finds the game's blast prefab of that name.
    public class SL_ShootBlast : SL_Effect
    {
        /// <summary>
        /// Only one blast exists here; SideLoader's enum names many of the game's blast prefabs.
        /// </summary>
        public enum BlastPrefabs { NONE, BeetleFrostIceBlast }

        public BlastPrefabs BaseBlast;

        public static GameObject GetBlastPrefab(BlastPrefabs prefab)
        {
            if (prefab == BlastPrefabs.NONE) return null;
            string name = prefab.ToString();
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g != null && g.name == name);
        }
    }
}
