// Stand-in for the game's CharacterInventory: a character's pouch (items and silver), learned skills and worn equipment.
using System.Collections.Generic;
using UnityEngine;

public class CharacterInventory : MonoBehaviour
{
    private Character m_character;
    private ItemContainer m_pouch;
    private CharacterSkillKnowledge m_skillKnowledge;
    private CharacterEquipment m_equipment;

    public Character Character { get { if (m_character == null) m_character = GetComponent<Character>(); return m_character; } }

    public ItemContainer Pouch
    {
        get
        {
            if (m_pouch == null)
            {
                GameObject go = new GameObject("Pouch");
                go.transform.SetParent(transform, false);
                m_pouch = go.AddComponent<ItemContainer>();
            }
            return m_pouch;
        }
    }

    public CharacterSkillKnowledge SkillKnowledge
    {
        get
        {
            if (m_skillKnowledge == null)
            {
                GameObject go = new GameObject("SkillKnowledge");
                go.transform.SetParent(transform, false);
                m_skillKnowledge = go.AddComponent<CharacterSkillKnowledge>();
            }
            return m_skillKnowledge;
        }
    }

    public CharacterEquipment Equipment
    {
        get
        {
            if (m_equipment == null) m_equipment = GetComponent<CharacterEquipment>() ?? gameObject.AddComponent<CharacterEquipment>();
            return m_equipment;
        }
    }

    public int ContainedSilver { get { return Pouch.ContainedSilver; } }

    // Units of that item id held in the pouch (stacks count their amount).
    public int ItemCount(int _itemID)
    {
        int count = 0;
        foreach (Item item in Pouch.GetComponentsInChildren<Item>(true))
            if (item.ItemID == _itemID) count += item.RemainingAmount;
        return count;
    }

    public List<Item> GetOwnedItems(int _itemID)
    {
        List<Item> list = new List<Item>();
        foreach (Item item in Pouch.GetComponentsInChildren<Item>(true)) if (item.ItemID == _itemID) list.Add(item);
        return list;
    }

    // Gives the character new items of that id, made by the ItemManager, into the pouch.
    public void ReceiveItemReward(int _itemID, int _quantity, bool _tryToEquip)
    {
        if (_quantity <= 0 || ItemManager.Instance == null) return;
        int left = _quantity;
        while (left > 0)
        {
            Item item = ItemManager.Instance.GenerateItem(_itemID);
            if (item == null) return;
            int amount = item.IsStackable ? left : 1;
            item.RemainingAmount = amount;
            left -= amount;
            item.ChangeParent(Pouch.transform);
        }
    }

    // Takes that many units of the item id out of the pouch.
    public void RemoveItem(int _itemID, int _quantity)
    {
        int left = _quantity;
        foreach (Item item in GetOwnedItems(_itemID))
        {
            if (left <= 0) break;
            int take = Mathf.Min(left, item.RemainingAmount);
            left -= take;
            item.RemoveQuantity(take);
        }
    }

    public void ReceiveMoneyReward(int _amount) { Pouch.ContainedSilver += _amount; }
    public void RemoveMoney(int _amount) { Pouch.ContainedSilver = Mathf.Max(0, Pouch.ContainedSilver - _amount); }

    // Learns the skill: a copy of it goes into the skill knowledge, owned by this character.
    public bool TryUnlockSkill(Skill _skill)
    {
        if (_skill == null || SkillKnowledge.IsItemLearned(_skill.ItemID)) return false;
        Skill learned = Instantiate(_skill);
        learned.gameObject.SetActive(true);
        learned.OwnerCharacter = Character;
        SkillKnowledge.AddItem(learned);
        return true;
    }
}
