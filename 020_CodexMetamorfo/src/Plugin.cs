/*
 * Registers five skills (Troll, Giant, Wolf, Raven and Thought) by cloning a native attack skill
 * through SideLoader, and wires them into the game. Awake applies this namespace's Harmony
 * patches, hooks Prepare onto instance start for the five IDs, and runs Build once packs are
 * loaded. Build fills the skills and icons arrays slot by slot. Index 0 to 4 maps to Troll, Giant,
 * Wolf, Raven, Thought here, in LoadIcon and in Prepare. A once-per-second coroutine attaches
 * MorphController and ThoughtController to local players. Scene changes and OnDestroy end active
 * forms, and OnDestroy also releases assets, patches and icon textures.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexMetamorfo
{
    [BepInPlugin(Guid, "Codex - Metamorfo", "0.6.2")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.metamorph.prototype";
        public const int TrollId = 9107100;
        public const int GiantId = 9107110;
        public const int WolfId = 9107120;
        public const int RavenId = 9107130;
        public const int ThoughtId = 9107140;
        internal static ManualLogSource Log;
        Harmony harmony;
        readonly Skill[] skills = new Skill[5];
        readonly Sprite[] icons = new Sprite[5];
        string folder;

        void Awake()
        {
            Log = Logger;
            folder = Path.GetDirectoryName(Info.Location);
            harmony = new Harmony(Guid);
            // Only types in this namespace that carry a HarmonyPatch attribute are processed, each
            // through its own class processor.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) harmony.CreateClassProcessor(type).Patch();
            SL_Item.AddOnInstanceStartListener(TrollId, Prepare);
            SL_Item.AddOnInstanceStartListener(GiantId, Prepare);
            SL_Item.AddOnInstanceStartListener(WolfId, Prepare);
            SL_Item.AddOnInstanceStartListener(RavenId, Prepare);
            SL_Item.AddOnInstanceStartListener(ThoughtId, Prepare);
            // Build may run from the event and also right away if packs are already loaded;
            // skipping filled slots keeps a second run from recreating skills.
            SL.OnPacksLoaded += Build;
            SceneManager.sceneLoaded += Loaded;
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
        }

        void Build()
        {
            try
            {
                TrollAssets.Load(folder);
                // Every clone is serialized from this prefab, so it must resolve to an AttackSkill
                // or nothing is built.
                AttackSkill focus = ResourcesPrefabManager.Instance
                    .GetItemPrefab(8200310) as AttackSkill;
                if (focus == null)
                    throw new InvalidOperationException("Native Focus template unavailable");
                for (int i = 0; i < skills.Length; i++)
                {
                    // After a failure part-way, a later Build resumes at the first empty slot
                    // because earlier slots stay filled.
                    if (skills[i] != null) continue;
                    // Wolf, Raven and Thought assets load only when their slot is about to be
                    // built; Troll assets load on every Build call.
                    if (i == 2) WolfAssets.Load(folder);
                    if (i == 3) RavenAssets.Load(folder);
                    if (i == 4) ThoughtArt.Load(folder);
                    int id = i == 0 ? TrollId : i == 1 ? GiantId : i == 2 ? WolfId :
                        i == 3 ? RavenId : ThoughtId;
                    // A prefab already registered under this ID aborts the whole build rather than
                    // overwriting it.
                    if (ResourcesPrefabManager.Instance.GetItemPrefab(id) != null)
                        throw new InvalidOperationException("Skill ID already occupied: " + id);
                    icons[i] = LoadIcon(folder, i);
                    SL_AttackSkill clone = new SL_AttackSkill();
                    clone.SerializeItem(focus);
                    clone.New_ItemID = id;
                    clone.LegacyItemID = -1;
                    clone.Name = i == 3 ? "Metamorfose: Corvo" : i == 2 ? "Metamorfose: Lobo" :
                        i == 1 ? "Metamorfose: Gigante" : i == 0 ? "Metamorfose: Troll" :
                        "Pensamento Vivo";
                    clone.Description =
                        i == 3 ? "Corvo por 30s. Analogo/WASD voa na direcao da camera, incluindo subir/descer ao olhar para cima/baixo. Soltar para pairar. Velocidade8m/s,sem ataques/bonus de atributos. Colisao humana mantida. Ao terminar no alto,volta a ser humano e cai com dano de queda nativo. Recarga200s,sem custo." :
                        i == 2 ? "Lobo por 30s. +350% de velocidade de movimento (4.5x base), -50% de vida maxima. X:mordida80 fisico/35 impacto, bloqueavel. A:arrancada adicional ate4m,recarga4s,sem dano. Sem custo de conjuracao. Recarga da forma:200s. Sem bonus de mana/vigor." :
                        i == 1 ? "Gigante1.5x por 30s. +50% de vida, vigor e mana maximos; +20 resistencias de dano; +200 resistencia a impacto (impacto recebido chega a zero pela regra nativa); +20% de velocidade de movimento. Ataques/alcance/colisao/camera nativos. Sem custo. Recarga base:200s." :
                        i == 0 ? "Troll por 30s. X:150 fisico/70 impacto; A:200 fisico/200 impacto. Golpes frontais bloqueaveis. +150% de vida maxima, -50% de vigor maximo, +30 resistencia fisica. Mana normal. Sem custo. Recarga base:200s." :
                        "Inspirado por Elatt, seu pensamento ganha forma luminosa por 30s: mantem sua roupa equipada, com pele branca, cabelo azul e inscricoes solares. Seu corpo permanece sentado e vulneravel: um golpe nele causa dano real e encerra a manifestacao. Tres acertos diretos desfazem o pensamento; intervalo de0.75s entre marcas. X:Lanca de Luz,100 etereo/20 impacto,recarga1.25s. A:Onda do Julgamento,120 etereo/100 impacto,raio4m,recarga8s. Limite40m. Sem retorno voluntario. Recarga200s,sem custo. Prototipo solo.";
                    // Thought uses the Frenzy cast type and the rest use Dodge; Prepare sets the
                    // same Frenzy value on Thought instances.
                    clone.CastType = i == 4 ? Character.SpellCastType.Frenzy :
                        Character.SpellCastType.Dodge;
                    clone.CastModifier = Character.SpellCastModifier.Immobilized;
                    clone.CastSheatheRequired = 0;
                    clone.HealthCost = clone.ManaCost = clone.StaminaCost = 0f;
                    clone.Cooldown = 200f;
                    clone.DurabilityCost = clone.DurabilityCostPercent = 0f;
                    clone.RequiredItems = new SL_Skill.SkillItemReq[0];
                    clone.RequiredWeaponTypes = new Weapon.WeaponType[0];
                    clone.RequiredOffHandTypes = new Weapon.WeaponType[0];
                    clone.RequiredWeaponTags = new string[0];
                    clone.RequireImbue = false;
                    clone.AmmunitionTypes = new Weapon.WeaponType[0];
                    clone.AmmunitionAmount = 0;
                    // Override with an empty transform array replaces the template's effects with
                    // none.
                    clone.EffectBehaviour = EditBehaviours.Override;
                    clone.EffectTransforms = new SL_EffectTransform[0];
                    clone.StartVFX = SL_PlayVFX.VFXPrefabs.Empty;
                    // Prepare runs on the prefab once the template is applied, and again for each
                    // instance through the start listeners.
                    clone.OnTemplateApplied += Prepare;
                    clone.ApplyTemplate();
                    skills[i] = clone.CurrentPrefab as Skill;
                    if (skills[i] == null)
                        throw new InvalidOperationException("Skill creation failed: " + id);
                }
                Log.LogMessage("[Metamorfo] READY 0.6.2;cinco habilidades somente por treinadores;bindings mantidos;sem aprendizagem automatica");
            }
            catch (Exception ex) { Log.LogError("[Metamorfo] BUILD_FAILED " + ex); }
        }

        /// <summary>
        /// Index selects the file in the plugin's UI folder using the same 0 to 4 order as Build; a
        /// missing file throws from ReadAllBytes.
        /// </summary>
        static Sprite LoadIcon(string folder, int index)
        {
            string path = Path.Combine(folder, "UI",
                index == 3 ? "raven.png" : index == 2 ? "wolf.png" : index == 1
                    ? "giant.png" : index == 0 ? "troll.png" : "thought.png");
            // LoadImage replaces this 2x2 placeholder with the decoded image size.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = "Metamorfo_Icon_" + index;
            if (!texture.LoadImage(System.IO.File.ReadAllBytes(path), false))
            {
                // The texture is destroyed before throwing so a failed decode leaves no orphaned
                // texture.
                Destroy(texture);
                throw new IOException("Cannot load icon: " + path);
            }
            // The second argument marks the texture no longer readable, dropping its CPU-side copy
            // after upload.
            texture.Apply(false, true);
            // Pivot is centred and 100 pixels map to one world unit.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f), 100f);
        }

        /// <summary>
        /// Reapplies zero costs, the 200 s cooldown and icons to each prefab or instance, because
        /// these values are not taken only from the template.
        /// </summary>
        void Prepare(Item item)
        {
            if (item == null) return;
            int index = item.ItemID == TrollId ? 0 : item.ItemID == GiantId ? 1 :
                item.ItemID == WolfId ? 2 : item.ItemID == RavenId ? 3 :
                item.ItemID == ThoughtId ? 4 : -1;
            // IDs outside the five skills are ignored.
            if (index < 0) return;
            if (item.ItemID == ThoughtId)
                AccessTools.Field(typeof(Item), "m_activateEffectAnimType").SetValue(
                    item, Character.SpellCastType.Frenzy);
            Skill skill = item as Skill;
            if (skill != null)
            {
                skill.StartVFX = null;
                skill.AddedItems = new Skill.ItemAdded[0];
                skill.HealthCost = skill.ManaCost = skill.StaminaCost = 0f;
                skill.Cooldown = 200f;
            }
            if (item is AttackSkill)
                AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType")
                    .SetValue(item, AttackSkill.StaminaConsumptionType.NoStamina);
            // Icons may still be null if Build failed before loading them; the links are then left
            // untouched.
            if (icons[index] != null)
            {
                // Both values of the flag are linked to the same sprite.
                CustomItemVisuals.SetSpriteLink(item, icons[index], false);
                CustomItemVisuals.SetSpriteLink(item, icons[index], true);
            }
        }

        /// <summary>
        /// Polls every second until the Troll and Giant skills exist and level loading is done,
        /// then gives each initialized local player one MorphController and one ThoughtController.
        /// It runs until OnDestroy stops all coroutines.
        /// </summary>
        IEnumerator Learn()
        {
            WaitForSeconds wait = new WaitForSeconds(1f);
            while (true)
            {
                CharacterManager manager = CharacterManager.Instance;
                NetworkLevelLoader level = NetworkLevelLoader.Instance;
                if (skills[0] != null && skills[1] != null && manager != null &&
                    level != null && level.IsOverallLoadingDone)
                    foreach (Character c in manager.Characters.Values)
                    {
                        if (c == null || !c.IsLocalPlayer || !c.IsPhotonPlayerLocal ||
                            !c.Initialized || c.Inventory?.SkillKnowledge == null)
                            continue;
                        // The component checks keep repeated polls from adding or binding a
                        // controller twice.
                        if (c.GetComponent<MorphController>() == null)
                            c.gameObject.AddComponent<MorphController>().Bind(c);
                        if (c.GetComponent<ThoughtController>() == null)
                            c.gameObject.AddComponent<ThoughtController>().Bind(c);
                    }
                yield return wait;
            }
        }

        void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads leave active forms running; only a full scene replacement ends them.
            if (mode != LoadSceneMode.Single) return;
            foreach (MorphController item in FindObjectsOfType<MorphController>())
                item.End("scene change");
            foreach (ThoughtController item in FindObjectsOfType<ThoughtController>())
                item.Finish("scene change", false);
        }

        void OnDestroy()
        {
            SL.OnPacksLoaded -= Build;
            SceneManager.sceneLoaded -= Loaded;
            StopAllCoroutines();
            // Forms are ended before their components are destroyed, so each controller can undo
            // its changes while still attached.
            foreach (MorphController item in FindObjectsOfType<MorphController>())
            {
                item.End("plugin removed");
                Destroy(item);
            }
            foreach (ThoughtController item in FindObjectsOfType<ThoughtController>())
            {
                item.Finish("plugin removed", false);
                Destroy(item);
            }
            // Removes only the patches registered under this plugin's ID.
            if (harmony != null) harmony.UnpatchAll(Guid);
            TrollAssets.Release();
            WolfAssets.Release();
            RavenAssets.Release();
            ThoughtArt.Release();
            // Icon textures and sprites were created in LoadIcon and are destroyed here with them.
            foreach (Sprite icon in icons)
                if (icon != null)
                {
                    Destroy(icon.texture);
                    Destroy(icon);
                }
        }

        /// <summary>
        /// True for exactly the five skill IDs above; the Harmony patches use it to pick out these
        /// skills.
        /// </summary>
        internal static bool Ours(int id)
        {
            return id == TrollId || id == GiantId || id == WolfId || id == RavenId ||
                id == ThoughtId;
        }
    }
}
