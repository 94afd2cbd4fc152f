// Plain stand-in for the game's inventory screen, tooltips and map, written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory screen: Show opens it on a container, Update refreshes the container grid, and
/// OnSelectedItem picks up, drops and moves items as the game's clicks do.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public ItemDrop.ItemData m_dragItem;
    [NonSerialized] public Inventory m_dragInventory;
    [NonSerialized] public int m_dragAmount;
    [NonSerialized] public GameObject m_dragGo;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateContainer(Player.m_localPlayer);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible) UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            if (m_containerGrid != null) m_containerGrid.UpdateInventory(null, player, m_dragItem);
            return;
        }
        if (m_containerGrid != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var inventory = grid != null ? grid.GetInventory() : null;
        if (inventory == null) return;
        if (m_dragItem != null)
        {
            if (inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y)) SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Select:
                SetupDragItem(item, inventory, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, inventory, Math.Max(1, item.m_stack / 2));
                break;
            case InventoryGrid.Modifier.Move:
                // To the other open inventory: the player's from the container grid, else the container's.
                Inventory target = null;
                if (grid == m_containerGrid) { if (Player.m_localPlayer != null) target = Player.m_localPlayer.GetInventory(); }
                else if (m_currentContainer != null) target = m_currentContainer.GetInventory();
                target?.MoveItemToThis(inventory, item);
                break;
        }
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("drag_item");
        m_dragGo.transform.SetParent(transform, false);
    }
}

/// <summary>One element per slot of the shown inventory, rebuilt when the inventory's size changes.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_equiped;
    }

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory?.GetWidth() ?? 0, height = inventory?.GetHeight() ?? 0;
        if (m_elements.Count != width * height) Rebuild(width, height);
        foreach (var element in m_elements) element.m_equiped.enabled = false;
        if (inventory == null) return;
        foreach (var item in inventory.GetAllItems())
        {
            var element = m_elements.Find(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y);
            // The marker shows what the local player wears.
            if (element != null) element.m_equiped.enabled = player != null && player.IsItemEquiped(item);
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (var element in m_elements) Destroy(element.m_go);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var go = new GameObject($"element ({x}, {y})");
                go.transform.SetParent(transform, false);
                var marker = new GameObject("equiped");
                marker.transform.SetParent(go.transform, false);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_equiped = marker.AddComponent<Image>() });
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null || tooltip == null) return;
        // Only the item name is set in this stub; the game's InventoryGrid fills in the whole item
        // tooltip.
        tooltip.m_text = item.m_shared.m_name;
    }
}

/// <summary>The map: keeps its pins in a list; the map texture and its scale are set by the host's part.</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance { get; private set; }

    public Texture2D m_mapTexture;
    public int m_textureSize;
    public float m_pixelSize;
    [NonSerialized] public List<PinData> m_pins = new List<PinData>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        // Only the list changes in this stub; the game's Minimap also shows the pin's icon on the
        // map.
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

namespace Splatform
{
    public struct PlatformUserID { }
}
