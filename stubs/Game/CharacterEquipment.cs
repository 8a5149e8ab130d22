// Stand-in for the game's CharacterEquipment: what a character wears or holds, by slot; equipping sets its weapon and left hand.
using System.Collections.Generic;
using UnityEngine;

public class CharacterEquipment : MonoBehaviour
{
    private readonly Dictionary<Equipment.EquipmentSlotIDs, Equipment> m_slots = new Dictionary<Equipment.EquipmentSlotIDs, Equipment>();
    private Character m_character;

    private Character Owner { get { if (m_character == null) m_character = GetComponent<Character>(); return m_character; } }

    public Equipment GetEquippedItem(Equipment.EquipmentSlotIDs _slot) { return m_slots.TryGetValue(_slot, out Equipment e) ? e : null; }

    public bool IsItemEquipped(Item _item) { return _item is Equipment e && m_slots.ContainsValue(e); }

    public void EquipItem(Equipment _equipment)
    {
        if (_equipment == null) return;
        UnequipSlot(_equipment.EquipSlot);
        m_slots[_equipment.EquipSlot] = _equipment;
        _equipment.OwnerCharacter = Owner;
        _equipment.transform.SetParent(transform, false);
        Refresh();
    }

    public void UnequipItem(Equipment _equipment)
    {
        if (_equipment != null && GetEquippedItem(_equipment.EquipSlot) == _equipment) UnequipSlot(_equipment.EquipSlot);
    }

    private void UnequipSlot(Equipment.EquipmentSlotIDs _slot)
    {
        if (!m_slots.Remove(_slot, out Equipment old)) return;
        if (Owner != null && Owner.Inventory != null && old != null) old.ChangeParent(Owner.Inventory.Pouch.transform);
        Refresh();
    }

    private void Refresh()
    {
        if (Owner == null) return;
        Owner.CurrentWeapon = GetEquippedItem(Equipment.EquipmentSlotIDs.RightHand) as Weapon;
        Owner.LeftHandEquipment = GetEquippedItem(Equipment.EquipmentSlotIDs.LeftHand);
        Owner.LeftHandWeapon = Owner.LeftHandEquipment as Weapon;
        Owner.ShieldEquipped = Owner.LeftHandWeapon != null && Owner.LeftHandWeapon.Type == Weapon.WeaponType.Shield;
    }
}
