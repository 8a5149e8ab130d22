// Stand-in for the game's CharacterSkillKnowledge: the skills a character has learned.
using System.Collections.Generic;
using UnityEngine;

public class CharacterSkillKnowledge : MonoBehaviour
{
    private readonly List<Item> m_learned = new List<Item>();

    public List<Item> LearnedItems { get { m_learned.RemoveAll(i => i == null); return m_learned; } }

    public bool IsItemLearned(int _itemID)
    {
        foreach (Item i in LearnedItems) if (i.ItemID == _itemID) return true;
        return false;
    }

    public Item GetItemFromItemID(int _itemID)
    {
        foreach (Item i in LearnedItems) if (i.ItemID == _itemID) return i;
        return null;
    }

    public void AddItem(Item _item)
    {
        if (_item == null || IsItemLearned(_item.ItemID)) return;
        _item.transform.SetParent(transform, false);
        m_learned.Add(_item);
    }
}
