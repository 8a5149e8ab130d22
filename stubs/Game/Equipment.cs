// Stand-in for the game's Equipment: an item worn or held, with durability, enchantments and a loaded visual.
using System.Collections.Generic;
using UnityEngine;

public class Equipment : Item
{
    public enum IKMode { None, OneHanded, TwoHanded, Shield }
    public enum EquipmentSlotIDs { Helmet, Chest, Foot, RightHand, LeftHand, Back, Quiver }

    public IKMode IKType = IKMode.None;
    public EquipmentSlotIDs EquipSlot = EquipmentSlotIDs.Chest;
    public List<int> ActiveEnchantmentIDs = new List<int>();
    public float MaxDurability = 100f;
    [SerializeField] protected float m_currentDurability = 100f;
    public ItemVisual LoadedVisual;

    public float CurrentDurability { get { return m_currentDurability; } set { m_currentDurability = Mathf.Clamp(value, 0f, MaxDurability); } }
    public float DurabilityRatio { get { return MaxDurability > 0f ? m_currentDurability / MaxDurability : 1f; } }
    public bool IsEquipped { get { return OwnerCharacter != null && transform.parent != null && transform.parent.GetComponent<ItemContainer>() == null; } }

    // Using equipment equips it on the character; a lantern is lit when equipped, and using it again while worn toggles its flame.
    public override bool Use(Character _character)
    {
        if (_character == null || _character.Inventory == null) return false;
        CharacterEquipment equipment = _character.Inventory.Equipment;
        bool lantern = GetComponentInChildren<ItemLanternVisual>(true) != null;
        if (equipment.IsItemEquipped(this))
        {
            if (!lantern) return false;
            LitStatus = LitStatus == Lit.Lit ? Lit.Unlit : Lit.Lit;
            return true;
        }
        equipment.EquipItem(this);
        if (lantern) LitStatus = Lit.Lit;
        return true;
    }

    public void ReduceDurability(float _durabilityLost) { CurrentDurability = m_currentDurability - _durabilityLost; }
    public void RepairAmount(float _repairAmount) { CurrentDurability = m_currentDurability + _repairAmount; }
}

// Stand-in for the game's ItemVisual: the visible model an equipped item loads on its holder.
public class ItemVisual : MonoBehaviour
{
    public Item Item;
}

// Stand-in for the game's lantern visual: its flame particles.
public class ItemLanternVisual : ItemVisual
{
    public ParticleSystem ParticleSystem;
}
