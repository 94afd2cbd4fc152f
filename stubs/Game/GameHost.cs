// Plain stand-in for the game's start: its singletons, the prefabs and items that Hearthfolk asks for by name, its own
// words, and the local player. Part of the host's part that the example and the tests run.
using System;
using UnityEngine;
using SharedData = ItemDrop.ItemData.SharedData;
using ItemType = ItemDrop.ItemData.ItemType;

public static class GameHost
{
    public static GameObject Main { get; private set; }
    private static Transform s_prefabs;

    /// <summary>The game's own words for the tokens Hearthfolk shows.</summary>
    private static readonly string[,] Words =
    {
        { "KEY_Use", "E" }, { "KEY_Crouch", "Left Ctrl" }, { "msg_blocked", "Blocked" }, { "msg_cantopen", "You can't open this" },
        { "item_coins", "Coins" }, { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_finewood", "Fine wood" },
        { "item_hammer", "Hammer" }, { "item_cultivator", "Cultivator" }, { "item_coal", "Coal" }, { "item_resin", "Resin" },
        { "item_leatherscraps", "Leather scraps" }, { "item_deerhide", "Deer hide" },
    };

    /// <summary>Brings up the game's singletons and fills ZNetScene and ObjectDB, as the game does before a world loads.</summary>
    public static void Start()
    {
        if (Main != null) return;
        for (int i = 0; i < Words.GetLength(0); i++) Localization.instance.AddGameWord(Words[i, 0], Words[i, 1]);
        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNet>();
        Main.AddComponent<ZNetScene>();
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<EnvMan>();
        Main.AddComponent<RandEventSystem>();
        Main.AddComponent<Heightmap>();
        Main.AddComponent<Minimap>();
        Main.AddComponent<MessageHud>();
        Main.AddComponent<Chat>();
        Main.AddComponent<InventoryGui>();
        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);
        s_prefabs = prefabs.transform;

        foreach (var (name, token) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("Coal", "$item_coal"), ("Resin", "$item_resin"),
                     ("LeatherScraps", "$item_leatherscraps"), ("DeerHide", "$item_deerhide"), ("FineWood", "$item_finewood") })
            Item(name, token, ItemType.Material, 50);
        Item("Coins", "$item_coins", ItemType.Material, 999);
        Item("Hammer", "$item_hammer", ItemType.Tool, 1, s => s.m_buildPieces = Child(s_prefabs.gameObject, "_HammerPieceTable").AddComponent<PieceTable>());
        Item("Cultivator", "$item_cultivator", ItemType.Tool, 1, s => s.m_buildPieces = Child(s_prefabs.gameObject, "_CultivatorPieceTable").AddComponent<PieceTable>());

        var player = Prefab("Player", "character");
        player.AddComponent<Rigidbody>();
        player.AddComponent<CapsuleCollider>().center = Vector3.up;
        player.AddComponent<Player>().m_name = "Human";
        player.AddComponent<VisEquipment>();
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<PlayerController>();
        player.AddComponent<Talker>();
        player.AddComponent<Skills>();
        Child(player, "Visual").AddComponent<Animator>();

        var firePit = Piece("fire_pit", new Vector3(2f, 0.5f, 2f));
        var fireplace = firePit.AddComponent<Fireplace>();
        fireplace.m_enabledObject = Child(firePit, "_enabled");
        fireplace.m_enabledObjectLow = Child(firePit, "_enabled_low");
        fireplace.m_enabledObjectHigh = Child(firePit, "_enabled_high");
        Child(firePit, "fire_aoe").AddComponent<Aoe>();
        Child(firePit, "Point light").AddComponent<Light>();
        Piece("piece_workbench", new Vector3(2f, 1f, 1f)).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Piece("piece_stonecutter", new Vector3(2f, 1f, 1f)).AddComponent<CraftingStation>().m_name = "$piece_stonecutter";
        foreach (var name in new[] { "wood_pole2", "wood_pole", "wood_beam" }) Piece(name, new Vector3(0.2f, 2f, 0.2f));
        for (int i = 1; i <= 9; i++) Piece("piece_banner0" + i, new Vector3(1f, 2f, 0.1f));
        var bed = Piece("bed", new Vector3(1f, 0.5f, 2f));
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint").transform;
        var chest = Piece("piece_chest_wood", new Vector3(1.2f, 0.8f, 0.8f)).AddComponent<Container>();
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        var tombstone = Prefab("Player_tombstone", "piece");
        tombstone.AddComponent<BoxCollider>();
        var grave = tombstone.AddComponent<Container>();
        grave.m_name = "$piece_tombstone";
        grave.m_width = 8;
        grave.m_height = 4;
        tombstone.AddComponent<TombStone>();
    }

    /// <summary>Brings the local player into the world, as the game does when a character joins.</summary>
    public static Player SpawnLocalPlayer(Vector3 position, long playerID, string name)
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>The player builds a piece: the prefab is placed and the builder named its creator.</summary>
    public static GameObject Build(string prefab, Vector3 position, Player builder)
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        go.GetComponent<Piece>()?.SetCreator(builder != null ? builder.GetPlayerID() : 0L);
        return go;
    }

    private static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_prefabs, false);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Piece(string name, Vector3 size)
    {
        var go = Prefab(name, "piece");
        go.AddComponent<Piece>();
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;
        var look = Child(go, "new");
        look.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece")) { name = name + "_mat" } };
        go.AddComponent<WearNTear>().m_new = look;
        return go;
    }

    private static void Item(string name, string token, ItemType type, int maxStack, Action<SharedData> setup = null)
    {
        var go = Prefab(name, "item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        setup?.Invoke(shared);
        ObjectDB.instance.m_items.Add(go);
    }
}
