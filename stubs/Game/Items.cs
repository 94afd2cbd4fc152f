// Plain stand-in for the game's items and inventories (ItemDrop, Inventory, ObjectDB), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour { [Serializable] public class ItemData { } }

public class Inventory
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) => false;
}

public class ObjectDB : MonoBehaviour { }
