// Stand-in for the game's ItemManager: makes new item instances from the prefab table and tracks live items by UID.
using System.Collections.Generic;
using UnityEngine;

public class ItemManager : MonoBehaviour
{
    private static ItemManager instance;
    public static ItemManager Instance
    {
        get
        {
            if (instance == null)
            {
                var go = new GameObject("ItemManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ItemManager>();
            }
            return instance;
        }
    }

    public readonly Dictionary<string, Item> WorldItems = new Dictionary<string, Item>();

    private void Awake() { if (instance == null || instance == this) instance = this; }

    // A new active instance of the prefab with that id, in the world at the origin; null when the id is unknown.
    public Item GenerateItem(int _itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        if (prefab == null) return null;
        Item item = Instantiate(prefab);
        item.name = prefab.name;
        item.UID = UID.Generate();
        item.RemainingAmount = 1;
        item.gameObject.SetActive(true);
        RegisterItem(item);
        return item;
    }

    // The networked variant: offline it is the same as GenerateItem.
    public Item GenerateItemNetwork(int _itemID) { return GenerateItem(_itemID); }

    public Item GetItem(string _uid) { return _uid != null && WorldItems.TryGetValue(_uid, out Item item) && item != null ? item : null; }

    internal void RegisterItem(Item _item) { if (_item != null && !_item.UID.IsNull) WorldItems[_item.UID] = _item; }
    internal void UnregisterItem(Item _item) { if (_item != null && !_item.UID.IsNull && WorldItems.TryGetValue(_item.UID, out Item i) && i == _item) WorldItems.Remove(_item.UID); }
}
