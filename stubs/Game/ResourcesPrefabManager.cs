// Stand-in for the game's ResourcesPrefabManager: the native content that the plug-ins name (items, statuses, imbue presets) as a
// small table of plain prefabs, built on first lookup and kept inactive across scenes; new prefabs are registered under their id.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ResourcesPrefabManager : MonoBehaviour
{
    private static ResourcesPrefabManager instance;
    public static ResourcesPrefabManager Instance
    {
        get
        {
            if (instance == null)
            {
                var go = new GameObject("ResourcesPrefabManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ResourcesPrefabManager>();
            }
            return instance;
        }
    }

    public bool Loaded { get { return true; } }

    private readonly Dictionary<int, Item> ITEM_PREFABS = new Dictionary<int, Item>();
    private readonly Dictionary<string, StatusEffect> STATUSEFFECT_PREFABS = new Dictionary<string, StatusEffect>();
    private readonly Dictionary<int, EffectPreset> EFFECTPRESET_PREFABS = new Dictionary<int, EffectPreset>();

    private void Awake()
    {
        if (instance == null || instance == this) instance = this;
        NativeContent.BuildNamedVisuals();
    }

    public Item GetItemPrefab(int _itemID)
    {
        if (ITEM_PREFABS.TryGetValue(_itemID, out Item item) && item != null) return item;
        item = NativeContent.BuildItem(_itemID);
        if (item != null) ITEM_PREFABS[_itemID] = item;
        return item;
    }
    public Item GetItemPrefab(string _itemIDString) { return int.TryParse(_itemIDString, out int id) ? GetItemPrefab(id) : null; }

    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier)
    {
        if (string.IsNullOrEmpty(_statusIdentifier)) return null;
        if (STATUSEFFECT_PREFABS.TryGetValue(_statusIdentifier, out StatusEffect status) && status != null) return status;
        status = NativeContent.BuildStatus(_statusIdentifier);
        if (status != null) STATUSEFFECT_PREFABS[_statusIdentifier] = status;
        return status;
    }

    public EffectPreset GetEffectPreset(int _presetID)
    {
        if (EFFECTPRESET_PREFABS.TryGetValue(_presetID, out EffectPreset preset) && preset != null) return preset;
        preset = NativeContent.BuildPreset(_presetID);
        if (preset != null) EFFECTPRESET_PREFABS[_presetID] = preset;
        return preset;
    }

    // Registration of new prefabs (SideLoader's clones): each one replaces whatever the id held.
    public void AddItemPrefab(int _itemID, Item _prefab) { if (_prefab != null) { _prefab.ItemID = _itemID; ITEM_PREFABS[_itemID] = _prefab; } }
    public void AddStatusEffectPrefab(string _identifier, StatusEffect _prefab) { if (_prefab != null && !string.IsNullOrEmpty(_identifier)) { _prefab.IdentifierName = _identifier; STATUSEFFECT_PREFABS[_identifier] = _prefab; } }
    public void AddEffectPreset(int _presetID, EffectPreset _prefab) { if (_prefab != null) { _prefab.PresetID = _presetID; EFFECTPRESET_PREFABS[_presetID] = _prefab; } }

    public bool ContainsItemPrefab(int _itemID) { return GetItemPrefab(_itemID) != null; }

    // The parent that keeps every prefab out of play: inactive, never unloaded.
    internal static Transform PrefabHolder { get { return NativeContent.Holder; } }

    // Item.GetItemIDForLegacy's table.
    internal static int LegacyUpgrade(int _id) { return NativeContent.LegacyUpgrade(_id); }
}
