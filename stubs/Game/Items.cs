// Plain stand-in for the game's items and inventories (ItemDrop, Inventory, ObjectDB), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_armor;
            public HitData.DamageTypes m_damages;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public int m_toolTier;
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        /// <summary>
        /// These return the base values and ignore quality, unlike the game's item data, whose
        /// armor, damage and maximum durability also grow with the item's quality level.
        /// </summary>
        public float GetArmor() => m_shared.m_armor;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    // Takes one from the stack; the last one takes the drop with it.
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1)
        {
            if (m_nview != null) m_nview.Destroy();
            else Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack--;
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

// The pieces a tool item builds.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is dropped here, while the game's Inventory keeps it.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void Changed() => m_onChanged?.Invoke();

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int FindFreeStackSpace(string name, int worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel).Sum(i => Math.Max(0, MaxStack(i) - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = m_inventory.Where(i => i != item && Stacks(i, item)).Sum(i => Math.Max(0, MaxStack(i) - i.m_stack));
        return stack <= free + GetEmptySlots() * MaxStack(item);
    }

    // Fills the matching stacks first, then free slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i != item && Stacks(i, item)))
        {
            if (left == 0) break;
            int n = Math.Min(Math.Max(0, MaxStack(stack) - stack.m_stack), left);
            stack.m_stack += n;
            left -= n;
        }
        bool first = true;
        while (left > 0)
        {
            var part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, MaxStack(item));
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (at != item && Stacks(at, item) && at.m_stack + item.m_stack <= MaxStack(at)) at.m_stack += item.m_stack;
        else return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves every item that fits; the rest stays behind.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            if (!CanAddItem(item)) continue;
            fromInventory.m_inventory.Remove(item);
            AddItem(item);
        }
        fromInventory.Changed();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !fromInventory.ContainsItem(item) || !CanAddItem(item)) return;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || !fromInventory.ContainsItem(item)) return false;
        var pos = new Vector2i(x, y);
        if (amount == item.m_stack)
        {
            var old = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            if (!AddItem(item, pos))
            {
                item.m_gridPos = old;
                fromInventory.m_inventory.Add(item);
                return false;
            }
        }
        else
        {
            var part = item.Clone();
            part.m_stack = amount;
            if (!AddItem(part, pos)) return false;
            item.m_stack -= amount;
        }
        fromInventory.Changed();
        return true;
    }

    /// <summary>
    /// Writes a layout of its own, marked version 1, with fewer fields per item than the game's
    /// Inventory saves.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped ? 1 : 0);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            var data = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (var pair in data)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Items are made again from their prefabs in ObjectDB; an unknown prefab is left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadInt() != 0;
            int quality = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++) data[pkg.ReadString()] = pkg.ReadString();

            var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // An item prefab's own item data points back at the prefab, as drops made from it do.
    private static GameObject Linked(GameObject prefab)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null && drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    public GameObject GetItemPrefab(string name) => Linked(m_items.FirstOrDefault(p => p != null && p.name == name));

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Where(p => p != null && p.name.StartsWith(startWith, StringComparison.Ordinal))
            .Select(p => Linked(p).GetComponent<ItemDrop>())
            .Where(d => d != null && d.m_itemData.m_shared.m_itemType == type)
            .ToList();
}
