// Plain stand-in for the game's built pieces and world objects (containers, beds, doors, stations, plants, trees, rocks, ships), written from Hearthfolk's calls.
// World objects keep what is set on them: health and state live in their ZDO, drops are the prefabs they were given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class WorldObjects
{
    internal static ZDO Zdo(ZNetView view) => view != null && view.IsValid() ? view.GetZDO() : null;

    internal static void Remove(Component c, ZNetView view)
    {
        if (view != null && view.IsValid()) view.Destroy();
        else UnityEngine.Object.Destroy(c.gameObject);
    }

    /// <summary>Each prefab is spawned once beside the point, as it is (an item drop keeps its own stack).</summary>
    internal static void Spawn(IEnumerable<GameObject> prefabs, Vector3 at)
    {
        if (prefabs == null) return;
        int n = 0;
        foreach (var prefab in prefabs)
        {
            if (prefab == null) continue;
            float a = n++ * 1.1f;
            UnityEngine.Object.Instantiate(prefab, at + new Vector3(Mathf.Cos(a) * 0.4f, 0.3f, Mathf.Sin(a) * 0.4f), Quaternion.identity);
        }
    }

    internal static GameObject SpawnItem(GameObject prefab, int stack, Vector3 at, Quaternion rotation)
    {
        if (prefab == null || stack <= 0) return null;
        var go = UnityEngine.Object.Instantiate(prefab, at, rotation);
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null) drop.m_itemData.m_stack = stack;
        return go;
    }

    /// <summary>The hit's damage, if its tool tier reaches the minimum; types the object is immune to or ignores count for nothing.</summary>
    internal static float Damage(HitData hit, int minToolTier, HitData.DamageModifiers? modifiers = null)
    {
        if (hit == null || hit.m_toolTier < minToolTier) return 0f;
        var d = hit.m_damage;
        if (modifiers.HasValue)
        {
            var m = modifiers.Value;
            if (Blocks(m.m_slash)) d.m_slash = 0f;
            if (Blocks(m.m_chop)) d.m_chop = 0f;
            if (Blocks(m.m_pickaxe)) d.m_pickaxe = 0f;
        }
        return Mathf.Max(0f, d.GetTotalDamage());
    }

    /// <summary>Takes the damage off the health kept in the ZDO (or locally, without one) and gives what is left.</summary>
    internal static float TakeHealth(ZNetView view, float maxHealth, ref float localHealth, float damage)
    {
        var zdo = Zdo(view);
        float health = (zdo != null ? zdo.GetFloat(ZDOVars.s_health, maxHealth) : localHealth < 0f ? maxHealth : localHealth) - damage;
        if (zdo != null) zdo.Set("health", health); else localHealth = health;
        return health;
    }

    private static bool Blocks(HitData.DamageModifier m) => m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore;

    internal static long Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : TimeSpan.FromSeconds(Time.time).Ticks;
}

/// <summary>Effects show nothing here: Create makes no objects.</summary>
[Serializable]
public class EffectList
{
    /// <summary>
    /// Returns an empty array every time; the game's EffectList instantiates its effect prefabs at
    /// the given position and rotation.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public Vagon m_wagon;
    public ZNetView m_nview;
    protected Inventory m_inventory;
    private string m_loadedData;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        Load();
        InvokeRepeating("CheckForChanges", 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText()
    {
        string text = Localization.instance.Localize(m_name);
        if (m_inventory != null && m_inventory.NrOfItems() == 0) text += Localization.instance.Localize(" ( $piece_container_empty )");
        return text;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>In use while the inventory screen shows this container.</summary>
    public bool IsInUse() => InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == this;

    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        var piece = GetComponent<Piece>();
        return piece == null || piece.GetCreator() == 0L || piece.GetCreator() == playerID;
    }

    public void Save()
    {
        var zdo = WorldObjects.Zdo(m_nview);
        if (zdo == null || m_inventory == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetBase64();
        zdo.Set(ZDOVars.s_items, m_loadedData);
    }

    /// <summary>Reads the saved items from the ZDO when they differ from what this container last read or wrote.</summary>
    protected void Load()
    {
        var zdo = WorldObjects.Zdo(m_nview);
        if (zdo == null || m_inventory == null) return;
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (string.IsNullOrEmpty(data) || data == m_loadedData) return;
        m_loadedData = data;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    private void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory != null && m_inventory.NrOfItems() == 0)
            m_nview.Destroy();
    }

    protected void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>The container's items go to its loot prefab's container if it has one, else onto the ground.</summary>
    public void OnDestroyed()
    {
        if (m_inventory == null || m_inventory.NrOfItems() == 0) return;
        Vector3 at = transform.position + Vector3.up * 0.5f;
        if (m_destroyedLootPrefab != null)
        {
            var loot = Instantiate(m_destroyedLootPrefab, at, transform.rotation).GetComponent<Container>();
            loot?.GetInventory()?.MoveAll(m_inventory);
        }
        foreach (var item in m_inventory.GetAllItems().ToList())
            if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    private bool Grant(long playerID) => m_nview.IsOwner() && !IsInUse() && CheckAccess(playerID);

    protected void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC("OpenRespons", Grant(playerID));
    }

    protected void RPC_OpenRespons(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        m_openEffects?.Create(transform.position, transform.rotation);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    protected void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC("RPC_StackResponse", Grant(playerID));
    }

    /// <summary>Moves the local player's unequipped items of kinds this container already holds.</summary>
    protected void RPC_StackResponse(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (player == null || !granted) return;
        var from = player.GetInventory();
        foreach (var item in from.GetAllItems().ToList())
            if (!item.m_equipped && m_inventory.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name))
                m_inventory.MoveItemToThis(from, item);
    }

    protected void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC("TakeAllRespons", Grant(playerID));
    }

    protected void RPC_TakeAllRespons(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (player == null || !granted) return;
        player.GetInventory().MoveAll(m_inventory);
    }
}

public class Bed : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_spawnPoint;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    /// <summary>A player claims a free bed as theirs; their own bed answers true, another's refuses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid human, bool hold, bool alt)
    {
        var zdo = WorldObjects.Zdo(m_nview);
        if (hold || zdo == null || !(human is Player player)) return false;
        long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
        if (owner == player.GetPlayerID()) return true;
        if (owner != 0L)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_bedsomeoneelses");
            return false;
        }
        // The game's bed also requires a roof and a nearby fire before it sets the spawn point;
        // this stub claims the bed without either check and never starts sleep.
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        zdo.Set(ZDOVars.s_owner, player.GetPlayerID());
        zdo.Set(ZDOVars.s_ownerName, player.GetPlayerName());
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }
}

public class Door : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_canNotBeClosed;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private int State() => WorldObjects.Zdo(m_nview)?.GetInt(ZDOVars.s_state, 0) ?? 0;

    public bool CanInteract() => m_nview != null && m_nview.IsValid() && !(m_canNotBeClosed && State() != 0);

    /// <summary>A closed door opens away from the user (state 1 or -1); an open one closes (state 0).</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || !CanInteract()) return false;
        int state = 0;
        if (State() == 0)
            state = Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f ? 1 : -1;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("state", state);
        return true;
    }
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";

    /// <summary>The user is put on the seat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human == null || m_attachPoint == null) return false;
        // Only moves the transform; the game's chair attaches the character to the point and plays
        // the sitting animation, which this stub never does.
        human.transform.position = m_attachPoint.position;
        human.transform.rotation = m_attachPoint.rotation;
        return true;
    }
}

/// <summary>
/// Empty in this stub, while the game's cart has its own attach and physics logic.
/// </summary>
public class Vagon : MonoBehaviour { }

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;

    private void Awake()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }
    private void OnDestroy() => Instances.Remove(this);

    /// <summary>On board: standing on the ship, or within its hull box (up to 3 m above it).</summary>
    public bool IsPlayerInBoat(Player player)
    {
        if (player == null) return false;
        if (player.GetStandingOnShip() == this) return true;
        if (m_floatCollider == null) return false;
        var hull = m_floatCollider.bounds;
        var p = player.transform.position;
        return p.x >= hull.min.x && p.x <= hull.max.x && p.z >= hull.min.z && p.z <= hull.max.z
            && p.y >= hull.min.y - 1f && p.y <= hull.max.y + 3f;
    }
}

public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public long m_pickedTime;
    /// <summary>
    /// Picked state and time live only in these fields, so they are neither shared with other
    /// clients nor saved, unlike the game, which keeps them in the ZDO.
    /// </summary>
    private bool m_picked;
    private bool m_enabled = true;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && WorldObjects.Now() - m_pickedTime >= TimeSpan.FromMinutes(m_respawnTimeMinutes).Ticks)
            m_picked = false;
    }

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => m_enabled && !m_picked;
    public void SetEnabled(bool enabled) => m_enabled = enabled;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked) m_pickedTime = WorldObjects.Now();
    }

    /// <summary>Picking drops the item beside the pickable; one that does not grow back is removed.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        WorldObjects.SpawnItem(m_itemPrefab, m_amount, transform.position + Vector3.up * 0.3f, Quaternion.identity);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) WorldObjects.Remove(this, m_nview);
        return true;
    }
}

/// <summary>
/// Unlike the game's piece, this one checks no structural support and applies no damage modifiers,
/// so only the raw total damage lowers its health.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public GameObject m_new;
    public Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    private float Health() => WorldObjects.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;

    public bool Repair()
    {
        var zdo = WorldObjects.Zdo(m_nview);
        if (zdo == null || Health() >= m_health) return false;
        zdo.Set("health", m_health);
        return true;
    }

    /// <summary>A hit on the piece, as a creature's attack lands on it: its total damage is applied.</summary>
    public void Damage(HitData hit) { if (hit != null) ApplyDamage(hit.GetTotalDamage(), hit); }

    /// <summary>Takes the damage off the health in the ZDO; at zero the piece breaks, dropping its contents and resources.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private bool ApplyDamage(float damage, HitData hitData)
    {
        var zdo = WorldObjects.Zdo(m_nview);
        float health = Health();
        if (zdo == null || damage <= 0f || health <= 0f) return false;
        health -= damage;
        zdo.Set("health", health);
        if (health <= 0f)
        {
            GetComponent<Container>()?.OnDestroyed();
            if (m_piece != null) m_piece.DropResources(hitData);
            WorldObjects.Remove(this, m_nview);
        }
        return true;
    }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public List<GameObject> m_dropWhenDestroyed = new List<GameObject>();
    private float m_localHealth = -1f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        float damage = WorldObjects.Damage(hit, m_minToolTier, m_damages);
        if (damage <= 0f) return;
        float health = WorldObjects.TakeHealth(m_nview, m_health, ref m_localHealth, damage);
        if (health > 0f) return;
        WorldObjects.Spawn(m_dropWhenDestroyed, transform.position);
        WorldObjects.Remove(this, m_nview);
    }
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public bool m_useFuel;
    public bool m_requireFire = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private static string PrefabName(ItemDrop drop) => drop != null ? Utils.GetPrefabName(drop.gameObject) : "";
    private ItemConversion From(string name) => m_conversion.FirstOrDefault(c => c != null && c.m_from != null && PrefabName(c.m_from) == name);
    private ItemConversion To(string name) => m_conversion.FirstOrDefault(c => c != null && c.m_to != null && PrefabName(c.m_to) == name);

    private void SetSlot(int slot, string itemName, float cookedTime)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
    }

    /// <summary>Raw items cook while the fire is ready; after their cook time they turn into the cooked item.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if ((m_requireFire && !IsFireLit()) || (m_useFuel && GetFuel() <= 0f)) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            var conversion = status == Status.NotDone ? From(item) : null;
            if (conversion == null) continue;
            time += Time.deltaTime;
            if (time >= conversion.m_cookTime) SetSlot(i, PrefabName(conversion.m_to), 0f);
            else SetSlot(i, item, time);
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        var zdo = WorldObjects.Zdo(m_nview);
        itemName = zdo != null ? zdo.GetString("slot" + slot, "") : "";
        cookedTime = zdo != null ? zdo.GetFloat("slot" + slot + "_time", 0f) : 0f;
        // Status here is only Done or NotDone; the game also marks an item left on the station too
        // long as Burnt.
        status = !string.IsNullOrEmpty(itemName) && From(itemName) == null && To(itemName) != null ? Status.Done : Status.NotDone;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _);
            if (string.IsNullOrEmpty(item)) return i;
        }
        return -1;
    }

    public float GetFuel() => WorldObjects.Zdo(m_nview)?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out _, out _, out Status status);
            if (status == Status.Done) return true;
        }
        return false;
    }

    /// <summary>A burning fireplace within 1.5 m heats the station.</summary>
    public bool IsFireLit() =>
        FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Any(f => f.IsBurning() && Vector3.Distance(f.transform.position, transform.position) <= 1.5f);

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || From(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot >= 0) SetSlot(slot, itemName, 0f);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    /// <summary>Done items are taken off their slots and dropped beside them.</summary>
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            GetSlot(i, out string item, out _, out Status status);
            if (status != Status.Done) continue;
            var prefab = (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null) ?? To(item).m_to.gameObject;
            var slot = m_slots[i] != null ? m_slots[i].position : transform.position;
            WorldObjects.SpawnItem(prefab, 1, slot + (userPoint - slot).normalized * 0.3f, Quaternion.identity);
            SetSlot(i, "", 0f);
            amount--;
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_clipEverything;
    public bool m_clipGround;
    public bool m_noClipping;
    public bool m_noInWater;
    public bool m_allowAltGroundPlacement;
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    private ZDO Zdo() => WorldObjects.Zdo(GetComponent<ZNetView>());

    public long GetCreator() => Zdo()?.GetLong(ZDOVars.s_creator, m_creator) ?? m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        Zdo()?.Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>The recoverable resources are dropped where the piece stands.</summary>
    public void DropResources(HitData hitData)
    {
        foreach (var req in m_resources)
            if (req != null && req.m_recover && req.m_resItem != null)
                WorldObjects.SpawnItem(req.m_resItem.gameObject, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated }

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_growRadius = 1f;
    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    private Status m_status;
    private float m_plantedAt;

    private void Awake()
    {
        // The planting time is kept locally from Time.time, so growth starts over whenever the
        // object is created again; the game keeps the planting time in the ZDO.
        m_plantedAt = Time.time;
        InvokeRepeating(nameof(CheckGrow), 1f, 1f);
    }

    public Status GetStatus() => m_status;

    private void CheckGrow()
    {
        double age = Time.time - m_plantedAt;
        UpdateHealth(age);
        if (age >= m_growTime && m_status == Status.Healthy) Grow();
    }

    /// <summary>Becomes one of its grown prefabs, which keeps the creator.</summary>
    private void Grow()
    {
        var grown = m_grownPrefabs.Where(p => p != null).ToArray();
        if (grown.Length > 0)
        {
            var go = Instantiate(grown[UnityEngine.Random.Range(0, grown.Length)], transform.position, transform.rotation);
            var piece = GetComponent<Piece>();
            var grownPiece = go.GetComponent<Piece>();
            if (piece != null && grownPiece != null) grownPiece.SetCreator(piece.GetCreator());
        }
        WorldObjects.Remove(this, GetComponent<ZNetView>());
    }

    /// <summary>Healthy unless the ground is of another biome, not cultivated when it must be, under a roof, or another plant grows too close.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateHealth(double timeSincePlanted)
    {
        m_status = Status.Healthy;
        if (timeSincePlanted < 10.0) return;
        Vector3 p = transform.position;
        var ground = Heightmap.FindHeightmap(p);
        if (m_biome != Heightmap.Biome.None && ground != null && (ground.GetBiome(p) & m_biome) == 0) { m_status = Status.WrongBiome; return; }
        if (m_needCultivatedGround && (ground == null || !ground.IsCultivated(p))) { m_status = Status.NotCultivated; return; }
        // A roof is the world or a piece overhead; a character standing by is none.
        int roof = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.up, 30f, roof).Any(h => h.collider.GetComponentInParent<Plant>() != this)) { m_status = Status.NoSun; return; }
        foreach (var c in Physics.OverlapSphere(p, m_growRadius))
        {
            var other = c.GetComponentInParent<Plant>();
            if (other != null && other != this) { m_status = Status.NotEnoughSpace; return; }
        }
    }
}

public class MineRock5 : MonoBehaviour
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public List<HitArea> m_hitAreas = new List<HitArea>();
    public int m_minToolTier;
    /// <summary>Spawned for each area that breaks.</summary>
    public List<GameObject> m_dropWhenDestroyed = new List<GameObject>();

    /// <summary>Damages the hit collider's area, or every area within the hit's radius; a broken area drops and its collider goes; with none left the rock is gone.</summary>
    public void Damage(HitData hit)
    {
        float damage = WorldObjects.Damage(hit, m_minToolTier);
        if (damage <= 0f || m_hitAreas == null) return;
        foreach (var area in m_hitAreas)
        {
            if (area == null || area.m_health <= 0f || area.m_collider == null) continue;
            bool struck = area.m_collider == hit.m_hitCollider
                || (hit.m_radius > 0f && area.m_collider.bounds.SqrDistance(hit.m_point) <= hit.m_radius * hit.m_radius);
            if (!struck) continue;
            area.m_health -= damage;
            if (area.m_health > 0f) continue;
            WorldObjects.Spawn(m_dropWhenDestroyed, area.m_collider.bounds.center);
            area.m_collider.enabled = false;
        }
        if (m_hitAreas.All(a => a == null || a.m_health <= 0f)) WorldObjects.Remove(this, GetComponent<ZNetView>());
    }
}

public class TreeLog : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 60f;
    public int m_minToolTier;
    public List<GameObject> m_dropWhenDestroyed = new List<GameObject>();
    private float m_localHealth = -1f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        float damage = WorldObjects.Damage(hit, m_minToolTier);
        if (damage <= 0f) return;
        float health = WorldObjects.TakeHealth(m_nview, m_health, ref m_localHealth, damage);
        if (health > 0f) return;
        WorldObjects.Spawn(m_dropWhenDestroyed, transform.position);
        WorldObjects.Remove(this, m_nview);
    }
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public List<GameObject> m_dropWhenDestroyed = new List<GameObject>();
    private float m_localHealth = -1f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>A felled tree leaves its stub, its log and its drops.</summary>
    public void Damage(HitData hit)
    {
        float damage = WorldObjects.Damage(hit, m_minToolTier);
        if (damage <= 0f) return;
        float health = WorldObjects.TakeHealth(m_nview, m_health, ref m_localHealth, damage);
        if (health > 0f) return;
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        WorldObjects.Spawn(m_dropWhenDestroyed, transform.position);
        WorldObjects.Remove(this, m_nview);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Fuel never burns down in this stub, so a fire once fed stays burning; the game's fireplace
    /// uses up fuel over time.
    /// </summary>
    internal bool IsBurning() => m_infiniteFuel || (WorldObjects.Zdo(m_nview)?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f) > 0f;

    public void AddFuel(float fuel)
    {
        var zdo = WorldObjects.Zdo(m_nview);
        if (zdo == null) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        zdo.Set("fuel", Mathf.Clamp(zdo.GetFloat(ZDOVars.s_fuel, 0f) + fuel, 0f, m_maxFuel));
    }
}

/// <summary>
/// Fuel and ore are only stored; nothing here turns the queue into bars, as the game's smelter does
/// over time.
/// </summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
    }

    private void RPC_AddFuel(long sender)
    {
        var zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner()) return;
        zdo.Set("fuel", Mathf.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f));
    }

    /// <summary>The ore joins the queue (item0, item1, ...) while there is room.</summary>
    private void RPC_AddOre(long sender, string name)
    {
        var zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || !m_conversion.Any(c => c != null && c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == name)) return;
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        if (queued >= m_maxOre) return;
        zdo.Set("item" + queued, name);
        zdo.Set("queued", queued + 1);
    }
}

/// <summary>A grave: Setup names its owner in its ZDO.</summary>
public class TombStone : MonoBehaviour
{
    public void Setup(string ownerName, long ownerUID)
    {
        var zdo = WorldObjects.Zdo(GetComponent<ZNetView>());
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_ownerName, ownerName);
    }
}

/// <summary>An area that hurts what is in it; the plug-in only removes it from prefabs.</summary>
public class Aoe : MonoBehaviour { }

public class ImpactEffect : MonoBehaviour
{
    /// <summary>
    /// Empty here; the game's component spawns its hit effects and can deal damage on collision.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collision info) { }
}
