// Replacement for SideLoader's SL_Character and CustomCharacters: character templates that spawn real characters of the game.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SideLoader.Model;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SideLoader
{
    public class SL_Character : ContentTemplate
    {
        public class VisualData
        {
            public Character.Gender Gender = Character.Gender.Male;
            public int SkinIndex;
            public int HeadVariationIndex;
            public int HairStyleIndex;
            public int HairColorIndex;
        }

        public string UID;
        public string Name;
        public CharSaveType SaveType = CharSaveType.Temporary;
        public string SceneToSpawn;
        public Vector3 SpawnPosition;
        public Vector3 SpawnRotation;
        public Character.SpellCastType StartingPose = Character.SpellCastType.NONE;
        public Vector3 Scale = Vector3.one;
        public bool StartSheathed = true;
        public Character.Factions Faction = Character.Factions.NONE;
        public float? Health;
        public float? HealthRegen;
        public float? Protection;
        public float? Barrier;
        public float? ImpactResist;
        public float[] Damage_Resists;
        public int Weapon_ID = -1;
        public int Shield_ID = -1;
        public int Helmet_ID = -1;
        public int Chest_ID = -1;
        public int Boots_ID = -1;
        public int Backpack_ID = -1;
        public bool DestroyOnDeath;
        public bool AutoTeleportWhenFar = true;
        public bool LootableOnDeath;
        public bool DropWeapons;
        public bool DropPouchContents;
        public VisualData CharacterVisualsData;

        // Raised for each character this template spawns, with the spawn's extra data.
        public event Action<Character, string> OnSpawn;

        // Registers the template under its UID, where CustomCharacters.Templates finds it.
        public override void ApplyTemplate()
        {
            if (string.IsNullOrEmpty(UID)) throw new InvalidOperationException("SL_Character needs a UID");
            CustomCharacters.Templates[UID] = this;
            SL.Templates.Add(this);
        }

        public override void Unregister()
        {
            base.Unregister();
            if (UID != null && CustomCharacters.Templates.TryGetValue(UID, out SL_Character t) && t == this) CustomCharacters.Templates.Remove(UID);
        }

        public Character Spawn(Vector3 position, string characterUID = null, string extraRpcData = null)
        {
            return Spawn(position, SpawnRotation, characterUID, extraRpcData);
        }

        // Creates the character in the active scene at that place, with this template's name, faction,
        // health and equipment, and registers it with the game's CharacterManager.
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID = null, string extraRpcData = null)
        {
            string uid = string.IsNullOrEmpty(characterUID) ? global::UID.Generate().ToString() : characterUID;
            var go = new GameObject(Name ?? UID);
            go.SetActive(false);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(rotation);
            go.transform.localScale = Scale;
            Character character = go.AddComponent<Character>();
            character.UID = uid;
            character.Name = Name ?? UID;
            character.Faction = Faction;
            character.IsAI = true;
            var info = go.AddComponent<SL_CharacterInfo>();
            info.Template = this;
            info.TemplateUID = UID;
            info.ExtraData = extraRpcData;
            // The game's character prefab carries its model on a child: the visuals, the animator and the skinned body.
            var model = new GameObject("Visuals");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<CharacterVisuals>();
            character.Animator = model.AddComponent<Animator>();
            model.AddComponent<SkinnedMeshRenderer>();
            // ...and its hitbox: a capsule on the Hitbox layer that weapons and blasts hit.
            var part = new GameObject("Hitbox");
            part.layer = LayerMask.NameToLayer("Hitbox");
            part.transform.SetParent(go.transform, false);
            var shape = part.AddComponent<CapsuleCollider>();
            shape.radius = 0.45f; shape.height = 1.8f; shape.center = Vector3.up * 0.9f;
            part.AddComponent<Hitbox>().OwnerChar = character;
            // ...and, as every character of the game, a CharacterController on the Characters layer (out of the environment masks).
            go.layer = LayerMask.NameToLayer("Characters");
            go.AddComponent<CharacterController>();
            go.SetActive(true);

            CharacterStats stats = character.Stats;
            if (stats != null)
            {
                if (Health.HasValue)
                {
                    stats.BaseMaxHealth = Health.Value;
                    if (!At.TrySet(stats, "m_health", Health.Value)) TryCall(stats, "SetHealth", Health.Value);
                }
                if (HealthRegen.HasValue) At.TrySet(stats, "HealthRegen", HealthRegen.Value);
                if (Protection.HasValue) At.TrySet(stats, "Protection", Protection.Value);
                if (Barrier.HasValue) At.TrySet(stats, "Barrier", Barrier.Value);
                if (ImpactResist.HasValue) At.TrySet(stats, "ImpactResistance", ImpactResist.Value);
                if (Damage_Resists != null) At.TrySet(stats, "DamageResistances", Damage_Resists.Clone());
            }
            if (CharacterVisualsData != null)
            {
                // The game's own visual data of the character (gender, skin, head, hair) takes the template's values.
                object look = At.GetField(character, "VisualData");
                if (look != null) { SL_Effect.CopyFields(CharacterVisualsData, look); At.TrySet(character, "VisualData", look); }
            }
            info.EquipmentIDs = new[] { Weapon_ID, Shield_ID, Helmet_ID, Chest_ID, Boots_ID, Backpack_ID };
            foreach (int id in info.EquipmentIDs) Equip(character, id);

            CustomCharacters.ActiveCharacters.Add(character);
            OnSpawn?.Invoke(character, extraRpcData);
            return character;
        }

        private static void TryCall(object target, string method, params object[] args)
        {
            try { At.Invoke(target, method, args); } catch (MissingMethodException) { }
        }

        // Gives the character a copy of the item and equips it through the game's inventory when it can.
        private static void Equip(Character character, int itemID)
        {
            if (itemID == -1) return;
            Item prefab = GameTables.GetItemPrefab(itemID);
            if (prefab == null) { SL.LogWarning("SL_Character: item " + itemID + " not found for " + character.Name); return; }
            Item item = UnityEngine.Object.Instantiate(prefab, character.transform, false);
            item.gameObject.name = prefab.gameObject.name;
            object equipment = At.GetField(character.Inventory, "Equipment");
            if (equipment != null)
            {
                try { At.Invoke(equipment, "EquipItem", item); return; }
                catch (MissingMethodException) { }
            }
            if (item is Equipment e) TryCall(character, "EquipItem", e);
        }
    }

    // What SideLoader knows about a character it spawned: its template and the equipment ids it was given.
    public class SL_CharacterInfo : MonoBehaviour
    {
        public SL_Character Template;
        public string TemplateUID;
        public string ExtraData;
        public int[] EquipmentIDs = new int[0];

        private void OnDestroy() { CustomCharacters.ActiveCharacters.Remove(GetComponent<Character>()); }
    }

    public static class CustomCharacters
    {
        public static readonly Dictionary<string, SL_Character> Templates = new Dictionary<string, SL_Character>();
        public static readonly List<Character> ActiveCharacters = new List<Character>();

        // Destroys a spawned character (the multiplayer call of the library; here it acts locally).
        public static void DestroyCharacterRPC(Character character)
        {
            if (character == null) return;
            ActiveCharacters.Remove(character);
            UnityEngine.Object.Destroy(character.gameObject);
        }

        public static void DestroyCharacterRPC(string characterUID)
        {
            if (CharacterManager.Instance != null && CharacterManager.Instance.Characters.TryGetValue(characterUID, out Character c))
                DestroyCharacterRPC(c);
        }
    }
}
