using SideLoader;
using System;
using System.Collections.Generic;
namespace CodexPocoesEnfermaria; public sealed partial class Plugin
{
    /// <summary>Native health potion: each new potion is its clone, so it keeps the native drinking animation and use path.</summary>
    private const int NativePotion = 4300010;
    /// <summary>
    /// Fails loudly when the item ID is already registered. The native potion's own effects are
    /// destroyed; the given effects and the status run on drinking. The icon goes on the prefab,
    /// which every instance copies.
    /// </summary>
    private void Create(int id,int iconIndex,string name,string description,int value,string statusIdentifier,params SL_Effect[] effects){if(ResourcesPrefabManager.Instance.GetItemPrefab(id)!=null)throw new InvalidOperationException("Item ID ocupado: "+id);var all=new List<SL_Effect>(effects){new SL_AddStatusEffect{StatusEffect=statusIdentifier,ChanceToContract=100}};SL_Item item=new();item.Target_ItemID=NativePotion;item.New_ItemID=id;item.Name=name;item.Description=description;item.IsUsable=true;item.QtyRemovedOnUse=1;item.StatsHolder=new SL_ItemStats{BaseValue=value};item.EffectBehaviour=EditBehaviours.Destroy;item.EffectTransforms=new[]{new SL_EffectTransform{TransformName="Effects",Effects=all.ToArray()}};item.ApplyTemplate();Item prefab=ResourcesPrefabManager.Instance.GetItemPrefab(id);if(prefab==null)throw new InvalidOperationException("Item nao criado: "+id);SetIcon(prefab,icons[iconIndex]);items.Add(item);}
}
