// Stand-in for the game's Bag: a backpack equipment holding an item container.
using UnityEngine;

public class Bag : Equipment
{
    public ItemContainer Container { get { return GetComponentInChildren<ItemContainer>(true); } }
}
