// Plain stand-in for the game's inventory screen, tooltips and map, written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateContainer(Player player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) { }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData { }
}

public class UITooltip : MonoBehaviour { }
