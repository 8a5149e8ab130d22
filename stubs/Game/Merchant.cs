// Stand-in for the game's Merchant: a shopkeeper whose pouch holds the stock; its own restock adds its stock table to the pouch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Merchant : MonoBehaviour
{
    [System.Serializable]
    public class StockEntry { public int ItemID; public int Quantity = 1; }

    public bool NonSavableInventory;
    public List<StockEntry> Stock = new List<StockEntry>();
    [SerializeField] private ItemContainer m_merchantPouch;
    [SerializeField] private UID m_holderUID;
    private bool refreshed;

    public UID HolderUID { get { return m_holderUID; } }

    public ItemContainer MerchantPouch
    {
        get
        {
            if (m_merchantPouch == null)
            {
                var pouch = new GameObject("MerchantPouch");
                pouch.transform.SetParent(transform, false);
                m_merchantPouch = pouch.AddComponent<ItemContainer>();
            }
            return m_merchantPouch;
        }
    }

    public void SetHolderUID(UID _uid) { m_holderUID = _uid; }

    // The shop window: it opens on the pouch for one customer (the host prints what it offers).
    public static event System.Action<Merchant, Character> MenuShown;
    public Character Customer { get; private set; }

    public void ShowMerchantMenu(Character _character)
    {
        if (_character == null) return;
        Customer = _character;
        MenuShown?.Invoke(this, _character);
    }

    private void Start()
    {
        if (!refreshed) RefreshInventory();
    }

    // The game's restock: generates the stock table's items into the pouch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshInventory()
    {
        refreshed = true;
        if (ItemManager.Instance == null) return;
        foreach (StockEntry entry in Stock)
        {
            Item item = ItemManager.Instance.GenerateItem(entry.ItemID);
            if (item == null) continue;
            if (item.IsStackable) item.RemainingAmount = entry.Quantity;
            item.ChangeParent(MerchantPouch.transform);
        }
    }

    // A sale: the buyer pays the item's value and the item goes to the buyer's container.
    public bool Sell(Item _item, ItemContainer _buyerPouch, int _price)
    {
        if (_item == null || _buyerPouch == null || _buyerPouch.ContainedSilver < _price || _item.ParentContainer != MerchantPouch) return false;
        _buyerPouch.ContainedSilver -= _price;
        MerchantPouch.ContainedSilver += _price;
        _item.ChangeParent(_buyerPouch.transform);
        return true;
    }
}
