// Stand-in for the game's own content that the plug-ins name by id or path: a small table of items, statuses, imbue presets and
// Resources templates. Each prefab is a plain GameObject built on first use under an inactive holder kept across scenes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NodeCanvas.DialogueTrees;
using UnityEngine;

internal static class NativeContent
{
    private enum Kind { Misc, Consumable, Armor, Weapon, Shield, OffHand, Lantern, Skill, AttackSkill }

    private sealed class Entry
    {
        public readonly string Name; public readonly Kind Kind; public readonly int Value; public readonly float Weight;
        public Entry(string name, Kind kind, int value, float weight) { Name = name; Kind = kind; Value = value; Weight = weight; }
    }

    // Items the plug-ins name (as templates, rewards, stock, loot or clothes).
    private static readonly Dictionary<int, Entry> Items = new Dictionary<int, Entry>
    {
        { 2000050, new Entry("Iron Sword", Kind.Weapon, 50, 5f) },
        { 2110010, new Entry("Great Axe", Kind.Weapon, 80, 8f) },
        { 2300060, new Entry("Round Shield", Kind.Shield, 60, 5f) },
        { 3000010, new Entry("Padded Vest", Kind.Armor, 20, 4f) },
        { 3000012, new Entry("Padded Boots", Kind.Armor, 12, 2f) },
        { 3000020, new Entry("Traveler Tunic", Kind.Armor, 18, 3f) },
        { 3000030, new Entry("Scholar Robe", Kind.Armor, 25, 3f) },
        { 3000034, new Entry("Scholar Sandals", Kind.Armor, 10, 1f) },
        { 3000040, new Entry("Jade-Lich Robes", Kind.Armor, 400, 6f) },
        { 3000041, new Entry("Jade-Lich Mask", Kind.Armor, 250, 2f) },
        { 3000043, new Entry("Jade-Lich Boots", Kind.Armor, 250, 3f) },
        { 3000120, new Entry("Merchant Coat", Kind.Armor, 30, 3f) },
        { 3000132, new Entry("Worker Jacket", Kind.Armor, 22, 3f) },
        { 3000136, new Entry("Worker Boots", Kind.Armor, 14, 2f) },
        { 3000200, new Entry("Fur Coat", Kind.Armor, 40, 5f) },
        { 3000205, new Entry("Fur Boots", Kind.Armor, 20, 2f) },
        { 3000210, new Entry("Gold-Lich Robes", Kind.Armor, 400, 6f) },
        { 3000211, new Entry("Gold-Lich Mask", Kind.Armor, 250, 2f) },
        { 3000212, new Entry("Gold-Lich Boots", Kind.Armor, 250, 3f) },
        { 3000260, new Entry("Ritual Robe", Kind.Armor, 120, 4f) },
        { 3000270, new Entry("Ritual Vestment", Kind.Armor, 120, 4f) },
        { 3100070, new Entry("Scaled Armor", Kind.Armor, 150, 10f) },
        { 3100080, new Entry("Guard Armor", Kind.Armor, 90, 9f) },
        { 3100082, new Entry("Guard Boots", Kind.Armor, 45, 4f) },
        { 3100090, new Entry("Crimson Plate Armor", Kind.Armor, 300, 14f) },
        { 3100091, new Entry("Crimson Plate Helm", Kind.Armor, 150, 5f) },
        { 3100092, new Entry("Crimson Plate Boots", Kind.Armor, 150, 6f) },
        { 3100110, new Entry("Brigandine", Kind.Armor, 160, 10f) },
        { 3100140, new Entry("Copper Armor", Kind.Armor, 200, 12f) },
        { 3100141, new Entry("Copper Helm", Kind.Armor, 100, 4f) },
        { 3100142, new Entry("Copper Boots", Kind.Armor, 100, 5f) },
        { 3100150, new Entry("Engineer Coat", Kind.Armor, 70, 5f) },
        { 3100152, new Entry("Engineer Boots", Kind.Armor, 35, 3f) },
        { 3100190, new Entry("Armadura Mestre Kazite (Legacy)", Kind.Armor, 350, 12f) },
        { 3100200, new Entry("Armadura Kintsugi Branca (Legacy)", Kind.Armor, 350, 12f) },
        { 4100550, new Entry("Travel Ration", Kind.Consumable, 3, 0.5f) },
        { 4300010, new Entry("Health Potion", Kind.Consumable, 15, 0.5f) },
        { 4300020, new Entry("Stamina Potion", Kind.Consumable, 15, 0.5f) },
        { 4300030, new Entry("Mana Potion", Kind.Consumable, 15, 0.5f) },
        { 4300240, new Entry("Great Health Potion", Kind.Consumable, 40, 0.5f) },
        { 4300250, new Entry("Great Stamina Potion", Kind.Consumable, 40, 0.5f) },
        { 4300260, new Entry("Great Mana Potion", Kind.Consumable, 40, 0.5f) },
        { 4300270, new Entry("Frost Elixir", Kind.Consumable, 60, 0.5f) },
        { 4400010, new Entry("Bandages", Kind.Consumable, 5, 0.2f) },
        { 4400041, new Entry("Fire Varnish", Kind.Consumable, 30, 0.2f) },
        { 5100000, new Entry("Old Lantern", Kind.Lantern, 25, 1f) },
        { 5100010, new Entry("Candle Lantern", Kind.Lantern, 15, 1f) },
        { 5100070, new Entry("Frost Lantern", Kind.Lantern, 20, 1f) },
        { 5100080, new Entry("Soul Lantern", Kind.Lantern, 500, 1f) },
        { 5100090, new Entry("Electric Lantern", Kind.Lantern, 300, 1f) },
        { 5100100, new Entry("Glass Lantern", Kind.Lantern, 25, 1f) },
        { 5100110, new Entry("Copper Lantern", Kind.Lantern, 250, 1f) },
        { 5110150, new Entry("Ritual Tome", Kind.OffHand, 120, 1f) },
        { 6200150, new Entry("Copper Coil", Kind.Misc, 65, 0.3f) },
        { 6400130, new Entry("Mana Stone", Kind.Misc, 20, 0.2f) },
        { 6600070, new Entry("Lantern Oil", Kind.Misc, 6, 0.2f) },
        { 8100090, new Entry("Flamethrower", Kind.Skill, 0, 0f) },
        { 8100130, new Entry("Mana Push", Kind.Skill, 0, 0f) },
        { 8200310, new Entry("Weapon Technique", Kind.AttackSkill, 0, 0f) },
        // Custom weapons the loot and finds name (9000011 and 9000006 carry the names the finds give them).
        { 9000006, new Entry("Geluzia", Kind.Weapon, 300, 5f) },
        { 9000007, new Entry("Custom Weapon 9000007", Kind.Weapon, 300, 5f) },
        { 9000008, new Entry("Custom Weapon 9000008", Kind.Weapon, 300, 5f) },
        { 9000011, new Entry("wodd", Kind.Weapon, 300, 5f) },
        { 9000012, new Entry("Custom Weapon 9000012", Kind.Weapon, 300, 5f) },
    };

    // Old ids and the id of their newer (legacy) version.
    private static readonly Dictionary<int, int> Legacy = new Dictionary<int, int>
    {
        { 3000260, 3000265 }, { 3000270, 3000275 }, { 3100070, 3100075 }, { 3100110, 3100115 },
        { 2000050, 2000055 }, { 2110010, 2110015 }, { 2300060, 2300065 }, { 5110150, 5110155 },
    };

    // Statuses the plug-ins look up or clone: identifier -> (lifespan, health per second, malus).
    private static readonly Dictionary<string, (float life, float hps, bool malus)> Statuses = new Dictionary<string, (float, float, bool)>
    {
        { "Bleeding", (30f, -0.5f, true) }, { "Bleeding +", (45f, -1f, true) }, { "Extreme Bleeding", (60f, -1.5f, true) },
        { "Poisoned", (30f, -0.5f, true) }, { "Poisoned +", (45f, -1f, true) }, { "Extreme Poison", (60f, -1.5f, true) },
        { "Burning", (10f, -2f, true) }, { "Scorched", (30f, 0f, true) }, { "Chill", (30f, 0f, true) }, { "Slow Down", (20f, 0f, true) },
        { "Sapped", (30f, 0f, true) }, { "Haunted", (30f, 0f, true) }, { "Doomed", (30f, 0f, true) }, { "Pain", (30f, 0f, true) },
        { "Cursed", (30f, 0f, true) }, { "Weaken", (30f, 0f, true) }, { "Confusion", (20f, 0f, true) },
        { "Defense Bonus", (60f, 0f, false) },
    };

    // Imbue presets: id -> (name, element of the extra hit damage).
    private static readonly Dictionary<int, (string name, DamageType.Types type)> Presets = new Dictionary<int, (string, DamageType.Types)>
    {
        { 203, ("Fire Imbue", DamageType.Types.Fire) }, { 205, ("Frost Imbue", DamageType.Types.Frost) },
        { 207, ("Lightning Imbue", DamageType.Types.Electric) }, { 208, ("Ethereal Imbue", DamageType.Types.Ethereal) },
        { 211, ("Decay Imbue", DamageType.Types.Decay) },
    };

    private static GameObject holder;
    internal static Transform Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("NativePrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }
    }

    // The Resources folder's templates, registered when the game's code loads.
#pragma warning disable CA2255 // the game stand-in's own start: its Resources paths exist as soon as its code is loaded
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RegisterResources()
    {
        Resources.Register("editor/templates/TrainerTemplate", () => BuildDialogueTemplate("TrainerTemplate", false));
        Resources.Register("Summons/Ghost", () => BuildSummon("Ghost"));
        Resources.Register("editor/templates/MerchantTemplate", () => BuildDialogueTemplate("MerchantTemplate", true));
    }

    // Native visual prefabs that the plug-ins find by name among loaded objects: fire VFX systems and the frost beetle's ice blast.
    private static bool visualsBuilt;
    internal static void BuildNamedVisuals()
    {
        if (visualsBuilt) return;
        visualsBuilt = true;
        foreach (string name in new[] { "FireLinger", "Flamethrower_FXFire", "VFXBoonFire", "BurningBlast" })
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<VFXSystem>();
            Child(go, "Particles").gameObject.AddComponent<ParticleSystem>();
        }
        GameObject ice = NewPrefab("BeetleFrostIceBlast");
        var blast = ice.AddComponent<Blast>();
        blast.Radius = 3f;
        Transform fx = Child(ice, "ExplosionFX");
        fx.gameObject.AddComponent<VFXSystem>();
        fx.gameObject.AddComponent<ParticleSystem>();
    }

    internal static int LegacyUpgrade(int id) { return Legacy.TryGetValue(id, out int newer) ? newer : id; }

    private static GameObject NewPrefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder, false);
        return go;
    }

    private static Transform Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.transform;
    }

    internal static Item BuildItem(int id)
    {
        Entry entry;
        int source = -1;
        if (!Items.TryGetValue(id, out entry))
        {
            foreach (var pair in Legacy) if (pair.Value == id) source = pair.Key;
            if (source < 0 || !Items.TryGetValue(source, out Entry old)) return null;
            entry = new Entry(old.Name + " (Legacy)", old.Kind, old.Value * 2, old.Weight);
        }
        GameObject go = NewPrefab(id + "_" + entry.Name.Replace(" ", ""));
        Item item;
        switch (entry.Kind)
        {
            case Kind.Armor:
            {
                var eq = go.AddComponent<Equipment>();
                int last = id % 10;
                eq.EquipSlot = last == 0 || last == 5 ? Equipment.EquipmentSlotIDs.Chest : last == 1 ? Equipment.EquipmentSlotIDs.Helmet : Equipment.EquipmentSlotIDs.Foot;
                item = eq;
                break;
            }
            case Kind.Weapon:
            {
                var w = go.AddComponent<Weapon>();
                w.Type = id / 10000 == 211 ? Weapon.WeaponType.Axe_2H : Weapon.WeaponType.Sword_1H;
                w.EquipSlot = Equipment.EquipmentSlotIDs.RightHand;
                w.IKType = w.TwoHanded ? Equipment.IKMode.TwoHanded : Equipment.IKMode.OneHanded;
                item = w;
                break;
            }
            case Kind.Shield:
            {
                var w = go.AddComponent<Weapon>();
                w.Type = Weapon.WeaponType.Shield;
                w.EquipSlot = Equipment.EquipmentSlotIDs.LeftHand;
                w.IKType = Equipment.IKMode.Shield;
                item = w;
                break;
            }
            case Kind.OffHand:
            {
                var eq = go.AddComponent<Equipment>();
                eq.EquipSlot = Equipment.EquipmentSlotIDs.LeftHand;
                item = eq;
                break;
            }
            case Kind.Lantern:
            {
                var eq = go.AddComponent<Equipment>();
                eq.EquipSlot = Equipment.EquipmentSlotIDs.LeftHand;
                eq.IKType = Equipment.IKMode.OneHanded;
                eq.MaxDurability = id == 5100080 ? 0f : 100f;
                eq.CurrentDurability = eq.MaxDurability;
                if (id == 5100110) eq.ActiveEnchantmentIDs.Add(19); // the copper lantern's copper enchantment
                Transform visual = Child(go, "LanternVisual");
                var lv = visual.gameObject.AddComponent<ItemLanternVisual>();
                lv.Item = eq;
                lv.ParticleSystem = Child(visual.gameObject, "Flame").gameObject.AddComponent<ParticleSystem>();
                eq.LoadedVisual = lv;
                item = eq;
                break;
            }
            case Kind.Skill:
            case Kind.AttackSkill:
            {
                Skill skill = entry.Kind == Kind.AttackSkill ? go.AddComponent<AttackSkill>() : go.AddComponent<Skill>();
                skill.Cooldown = entry.Kind == Kind.AttackSkill ? 30f : 10f;
                skill.StaminaCost = entry.Kind == Kind.AttackSkill ? 8f : 0f;
                skill.ManaCost = entry.Kind == Kind.AttackSkill ? 0f : 5f;
                skill.ActivateEffectAnimType = entry.Kind == Kind.AttackSkill ? Character.SpellCastType.SwordAttack : Character.SpellCastType.Animation_Standing;
                skill.StartVFX = Child(go, "StartVFX").gameObject.AddComponent<VFXSystem>();
                if (id == 8100130) AddManaPushBlast(skill);
                if (id == 8100090) AddLanternConeBlast(skill);
                item = skill;
                break;
            }
            case Kind.Consumable:
            {
                item = go.AddComponent<Item>();
                item.IsUsable = true;
                item.IsStackable = true;
                item.QtyRemovedOnUse = 1;
                item.ActivateEffectAnimType = Character.SpellCastType.NONE;
                AddConsumableEffects(id, Child(go, "Effects").gameObject);
                break;
            }
            default:
            {
                item = go.AddComponent<Item>();
                item.IsStackable = true;
                break;
            }
        }
        item.ItemID = id;
        item.Name = entry.Name;
        var stats = go.AddComponent<ItemStats>();
        stats.BaseValue = entry.Value;
        stats.RawWeight = entry.Weight;
        return item;
    }

    private static void AddConsumableEffects(int id, GameObject effects)
    {
        switch (id)
        {
            case 4300010: effects.AddComponent<AffectHealth>().AffectQuantity = 30f; break;
            case 4300240: effects.AddComponent<AffectHealth>().AffectQuantity = 70f; break;
            case 4300020: effects.AddComponent<AffectStamina>().AffectQuantity = 40f; break;
            case 4300250: effects.AddComponent<AffectStamina>().AffectQuantity = 90f; break;
            case 4300030: effects.AddComponent<AffectMana>().AffectQuantity = 30f; break;
            case 4300260: effects.AddComponent<AffectMana>().AffectQuantity = 70f; break;
            case 4300270: effects.AddComponent<AffectHealth>().AffectQuantity = 20f; break;
            case 4100550: effects.AddComponent<AffectStamina>().AffectQuantity = 20f; break;
            case 4400010:
                effects.AddComponent<AffectHealth>().AffectQuantity = 10f;
                effects.AddComponent<RemoveStatusEffect>().StatusName = "Bleeding";
                break;
            case 4400041:
            {
                var imbue = effects.AddComponent<ImbueWeapon>();
                imbue.ImbuedEffect = ResourcesPrefabManager.Instance.GetEffectPreset(203) as ImbueEffectPreset;
                imbue.SetLifespan = 180f;
                break;
            }
        }
    }

    // The lantern skill's cone: a ShootBlast effect whose base blast is a lantern cone blast (one flame particle per element) with a fire hit.
    private static void AddLanternConeBlast(Skill skill)
    {
        Transform effects = Child(skill.gameObject, "Effects");
        var shoot = effects.gameObject.AddComponent<ShootBlast>();
        GameObject blastGo = NewPrefab("LanternConeBlast");
        var blast = blastGo.AddComponent<LanternConeBlast>();
        blast.Radius = 4f;
        blast.FXFire = Child(blastGo, "FXFire").gameObject.AddComponent<ParticleSystem>();
        blast.FXLightning = Child(blastGo, "FXLightning").gameObject.AddComponent<ParticleSystem>();
        blast.FXEthereal = Child(blastGo, "FXEthereal").gameObject.AddComponent<ParticleSystem>();
        blast.FXIce = Child(blastGo, "FXIce").gameObject.AddComponent<ParticleSystem>();
        blast.FXDecay = Child(blastGo, "FXDecay").gameObject.AddComponent<ParticleSystem>();
        blast.FXCopper = Child(blastGo, "FXCopper").gameObject.AddComponent<ParticleSystem>();
        var damage = Child(blastGo, "Effects").gameObject.AddComponent<PunctualDamage>();
        damage.Damages = new DamageList(DamageType.Types.Fire, 10f);
        damage.Knockback = 10f;
        shoot.BaseBlast = blast;
    }

    // The push skill's blast: a ShootBlast effect whose base blast holds the explosion particle and a push of damage.
    private static void AddManaPushBlast(Skill skill)
    {
        Transform effects = Child(skill.gameObject, "Effects");
        var shoot = effects.gameObject.AddComponent<ShootBlast>();
        GameObject blastGo = NewPrefab("ManaPushBlast");
        var blast = blastGo.AddComponent<Blast>();
        blast.Radius = 3f;
        Child(blastGo, "ExplosionFX").gameObject.AddComponent<ParticleSystem>();
        var damage = Child(blastGo, "Effects").gameObject.AddComponent<PunctualDamage>();
        damage.Damages = new DamageList(DamageType.Types.Ethereal, 10f);
        damage.Knockback = 20f;
        shoot.BaseBlast = blast;
    }

    internal static StatusEffect BuildStatus(string identifier)
    {
        if (!Statuses.TryGetValue(identifier, out var spec)) return null;
        GameObject go = NewPrefab(identifier);
        var status = go.AddComponent<StatusEffect>();
        status.IdentifierName = identifier;
        status.StatusName = identifier;
        status.IsMalusEffect = spec.malus;
        status.StatusData = new StatusEffect.TimingData { LifeSpan = spec.life, EffectsDataInterval = 1f };
        if (spec.hps != 0f) Child(go, "Effects").gameObject.AddComponent<AffectHealth>().AffectQuantity = spec.hps;
        return status;
    }

    internal static EffectPreset BuildPreset(int id)
    {
        if (!Presets.TryGetValue(id, out var spec)) return null;
        GameObject go = NewPrefab(spec.name);
        var preset = go.AddComponent<ImbueEffectPreset>();
        preset.PresetID = id;
        preset.Name = spec.name;
        preset.Description = spec.name;
        preset.ImbueFX = Child(go, "ImbueFX");
        preset.ImbueFX.gameObject.AddComponent<ParticleSystem>();
        var damage = Child(go, "Effects").gameObject.AddComponent<PunctualDamage>();
        damage.Damages = new DamageList(spec.type, 10f);
        return preset;
    }

    // A summoned ghost as its prefab holds it: an AI character with a hitbox, a combat state and a flee state.
    private static GameObject BuildSummon(string name)
    {
        GameObject go = NewPrefab(name);
        go.layer = LayerMask.NameToLayer("Characters");
        Transform part = Child(go, "Hitbox");
        part.gameObject.layer = LayerMask.NameToLayer("Hitbox");
        var shape = part.gameObject.AddComponent<CapsuleCollider>();
        shape.radius = 0.45f; shape.height = 1.8f; shape.center = Vector3.up * 0.9f; shape.isTrigger = true;
        var hitbox = part.gameObject.AddComponent<Hitbox>();
        Character c = go.AddComponent<Character>();
        c.Name = name;
        c.IsAI = true;
        hitbox.OwnerChar = c;
        go.AddComponent<CharacterAI>();
        Child(go, "Combat").gameObject.AddComponent<AISCombat>().StateID = 1;
        Child(go, "Flee").gameObject.AddComponent<AISCombatFlee>().StateID = 2;
        return go;
    }

    // A trainer's or merchant's dialogue object: a dialogue tree controller whose tree has one actor, the actor, and for a
    // merchant the merchant with its pouch.
    private static GameObject BuildDialogueTemplate(string name, bool withMerchant)
    {
        GameObject go = NewPrefab(name);
        var actor = Child(go, "NPC").gameObject.AddComponent<DialogueActor>();
        actor.SetName(name);
        var controller = Child(go, "Dialogue").gameObject.AddComponent<DialogueTreeController>();
        var tree = new DialogueTreeExt();
        tree.name = name + "_Dialogue";
        tree.actorParameters.Add(new DialogueTree.ActorParameter(name, actor));
        controller.graph = tree;
        if (withMerchant)
        {
            var merchant = Child(go, "Merchant").gameObject.AddComponent<Merchant>();
            _ = merchant.MerchantPouch;
            // The merchant's own talk: a greeting, then the shop opens.
            var greeting = tree.AddNode<StatementNodeExt>();
            greeting.statement = new Statement("Welcome, traveler. Have a look at my wares.");
            greeting.ContinueOnStatementFinished = true;
            tree.primeNode = greeting;
            tree.ConnectNodes(greeting, tree.AddNode<MerchantShopNode>());
        }
        return go;
    }
}
