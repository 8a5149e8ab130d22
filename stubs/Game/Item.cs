// Stand-in for the game's Item: a prefab-made thing with an id, a stack quantity, a parent container and effects run on use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Item : EffectSynchronizer
{
    public enum Lit { Unlit, Lit }

    public int ItemID = -1;
    public string Name = "";
    public string Description = "";
    public UID UID;
    public string MostRecentOwnerUID = "";
    public bool IsPickable = true;
    public bool IsUsable;
    public bool ForceNonSavable;
    public int QtyRemovedOnUse = 1;
    public bool GroupItemInDisplay;
    public Lit LitStatus = Lit.Unlit;

    [SerializeField] protected int m_stackAmount = 1;
    [SerializeField] protected bool m_isStackable;
    [SerializeField] protected float m_overrideBuyModifier = -1f;
    [SerializeField] protected float m_overrideSellModifier = -1f;
    [SerializeField] protected Character.SpellCastType m_activateEffectAnimType = Character.SpellCastType.NONE;
    [SerializeField] protected Sprite m_itemIcon;
    [SerializeField] protected Sprite m_quickSlotIcon;
    private Vector3? targetMove;
    private bool forceSyncPos;

    public Character OwnerCharacter;
    public ItemContainer ParentContainer { get { return transform.parent != null ? transform.parent.GetComponent<ItemContainer>() : null; } }
    public bool IsInContainer { get { return ParentContainer != null; } }
    public ItemStats Stats { get { return GetComponent<ItemStats>(); } }
    public virtual bool IsStackable { get { return m_isStackable; } set { m_isStackable = value; } }
    public float OverrideBuyModifier { get { return m_overrideBuyModifier; } }
    public Character.SpellCastType ActivateEffectAnimType { get { return m_activateEffectAnimType; } set { m_activateEffectAnimType = value; } }
    public string DisplayName { get { return Name; } }
    public int Value { get { return Stats != null ? Stats.BaseValue : 0; } }

    // Stack size: a stackable item holds many units in one instance; others always hold one.
    public int RemainingAmount
    {
        get { return IsStackable ? m_stackAmount : 1; }
        set { m_stackAmount = Math.Max(0, value); }
    }

    public Sprite ItemIcon
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get { return m_itemIcon; }
    }
    public Sprite QuickSlotIcon
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get { return m_quickSlotIcon != null ? m_quickSlotIcon : m_itemIcon; }
    }
    public void SetItemIcon(Sprite icon) { m_itemIcon = icon; }
    public void SetQuickSlotIcon(Sprite icon) { m_quickSlotIcon = icon; }

    // Legacy items of the native table map to their newer id; any other id is returned unchanged.
    public static int GetItemIDForLegacy(int _legacyID) { return ResourcesPrefabManager.LegacyUpgrade(_legacyID); }

    protected virtual void Awake()
    {
        if (UID.IsNull) UID = UID.Generate();
    }

    protected virtual void Start()
    {
        ItemManager.Instance?.RegisterItem(this);
    }

    protected virtual void OnDestroy()
    {
        ItemManager.Instance?.UnregisterItem(this);
    }

    // Moves the item under a new parent; a parent holding an ItemContainer takes it in (stacking with a like item).
    public void ChangeParent(Transform _newParent) { ChangeParent(_newParent, Vector3.zero, Quaternion.identity); }
    public void ChangeParent(Transform _newParent, Vector3 _position, Quaternion _rotation)
    {
        ItemContainer from = ParentContainer;
        ItemContainer to = _newParent != null ? _newParent.GetComponent<ItemContainer>() : null;
        if (from != null && from != to) from.RemoveItem(this);
        if (to != null) { to.AddItem(this); return; }
        transform.SetParent(_newParent, false);
        if (_newParent == null) { transform.position = _position; transform.rotation = _rotation; }
        else { transform.localPosition = _position; transform.localRotation = _rotation; }
    }

    public void ResetTargetMove() { targetMove = null; }
    public void SetForceSyncPos() { forceSyncPos = true; }

    // Uses the item on a character: its effects run on the user, then the used quantity goes away.
    public virtual bool Use(Character _character)
    {
        if (_character == null || !IsUsable) return false;
        OwnerCharacter = _character;
        SynchronizeEffects(EffectSynchronizer.EffectCategories.Normal, _character);
        if (QtyRemovedOnUse > 0) RemoveQuantity(QtyRemovedOnUse);
        return true;
    }

    // Takes units off the stack; the last unit destroys the item.
    public void RemoveQuantity(int _quantity)
    {
        int left = RemainingAmount - _quantity;
        if (left > 0 && IsStackable) { RemainingAmount = left; return; }
        m_stackAmount = 0;
        ParentContainer?.RemoveItem(this);
        Destroy(gameObject);
    }
}

// Stand-in for the game's ItemStats: value and weight of an item.
public class ItemStats : MonoBehaviour
{
    [SerializeField] protected int m_baseValue;
    [SerializeField] protected float m_rawWeight;
    [SerializeField] protected int m_baseMaxDurability = -1;
    public int BaseValue { get { return m_baseValue; } set { m_baseValue = value; } }
    public float RawWeight { get { return m_rawWeight; } set { m_rawWeight = value; } }
    public int MaxDurability { get { return m_baseMaxDurability; } set { m_baseMaxDurability = value; } }
}
