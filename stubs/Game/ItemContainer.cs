// Stand-in for the game's ItemContainer: a transform whose child items it holds (like items stack) plus a silver count.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemContainer : MonoBehaviour
{
    [SerializeField] protected int m_containedSilver;
    public Character OwnerCharacter;

    public int ContainedSilver { get { return m_containedSilver; } set { m_containedSilver = Mathf.Max(0, value); } }

    // The items held: the live Item components directly under this transform.
    public List<Item> GetContainedItems()
    {
        var list = new List<Item>();
        foreach (Transform child in transform)
        {
            Item item = child.GetComponent<Item>();
            if (item != null && item.RemainingAmount > 0) list.Add(item);
        }
        return list;
    }

    public int ItemCount { get { return GetContainedItems().Count; } }

    // Units of an item id held (a stack counts its quantity).
    public int ItemStackCount(int _itemID) { return GetContainedItems().Where(i => i.ItemID == _itemID).Sum(i => i.RemainingAmount); }
    public bool Contains(int _itemID) { return ItemStackCount(_itemID) > 0; }
    public Item GetItemFromID(int _itemID) { return GetContainedItems().FirstOrDefault(i => i.ItemID == _itemID); }

    // Takes an item in; a stackable item joins an existing stack of the same id (and is destroyed), otherwise it becomes a child.
    public virtual bool AddItem(Item _item)
    {
        if (_item == null) return false;
        if (_item.IsStackable)
        {
            Item stack = GetContainedItems().FirstOrDefault(i => i != _item && i.ItemID == _item.ItemID && i.IsStackable);
            if (stack != null)
            {
                stack.RemainingAmount += _item.RemainingAmount;
                _item.transform.SetParent(null, false);
                Object.Destroy(_item.gameObject);
                return true;
            }
        }
        _item.transform.SetParent(transform, false);
        _item.transform.localPosition = Vector3.zero;
        if (OwnerCharacter != null) { _item.OwnerCharacter = OwnerCharacter; _item.MostRecentOwnerUID = OwnerCharacter.UID; }
        return true;
    }

    public virtual void RemoveItem(Item _item)
    {
        if (_item != null && _item.transform.parent == transform) _item.transform.SetParent(null, true);
    }

    // Removes a number of units of an id, taking from stacks or single items; returns how many were removed.
    public int RemoveAmount(int _itemID, int _amount)
    {
        int removed = 0;
        foreach (Item item in GetContainedItems().Where(i => i.ItemID == _itemID).ToList())
        {
            if (removed >= _amount) break;
            int take = Mathf.Min(item.RemainingAmount, _amount - removed);
            item.RemoveQuantity(take);
            removed += take;
        }
        return removed;
    }

    public void AddSilver(int _amount) { ContainedSilver += _amount; }
    public void RemoveSilver(int _amount) { ContainedSilver -= _amount; }
}
