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
        { "item_meat_cooked", "Cooked meat" }, { "item_raspberries", "Raspberries" },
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
        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);
        s_prefabs = prefabs.transform;

        foreach (var (name, token) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("Coal", "$item_coal"), ("Resin", "$item_resin"),
                     ("LeatherScraps", "$item_leatherscraps"), ("DeerHide", "$item_deerhide"), ("FineWood", "$item_finewood") })
            Item(name, token, ItemType.Material, 50);
        Item("Coins", "$item_coins", ItemType.Material, 999);
        Item("CookedMeat", "$item_meat_cooked", ItemType.Consumable, 20, s => { s.m_food = 30f; s.m_foodStamina = 10f; });
        Item("Raspberry", "$item_raspberries", ItemType.Consumable, 50, s => { s.m_food = 7f; s.m_foodStamina = 20f; });
        Item("Hammer", "$item_hammer", ItemType.Tool, 1, s => { s.m_buildPieces = Child(s_prefabs.gameObject, "_HammerPieceTable").AddComponent<PieceTable>(); s.m_useDurability = true; });
        Item("Cultivator", "$item_cultivator", ItemType.Tool, 1, s => { s.m_buildPieces = Child(s_prefabs.gameObject, "_CultivatorPieceTable").AddComponent<PieceTable>(); s.m_useDurability = true; });
        Item("RawMeat", "$item_meat_raw", ItemType.Material, 50);
        // An arrow carries the projectile the bow releases; the bow is drawn before it shoots.
        var arrow = Prefab("bow_projectile", "Default");
        arrow.AddComponent<Projectile>().m_gravity = 5f;
        Item("ArrowWood", "$item_arrow_wood", ItemType.Ammo, 100, s => { s.m_ammoType = "$ammo_arrows"; s.m_attack.m_attackProjectile = arrow; s.m_attack.m_projectileVel = 30f; });
        Item("Bow", "$item_bow", ItemType.Bow, 1, s => { s.m_ammoType = "$ammo_arrows"; s.m_attack.m_bowDraw = true; s.m_aiAttackRange = 20f; s.m_damages.m_pierce = 22f; });
        // A sword, a shield and a leather chest piece.
        Item("SwordBronze", "$item_sword_bronze", ItemType.OneHandedWeapon, 1, s => { s.m_damages.m_slash = 35f; s.m_useDurability = true; });
        Item("ShieldWood", "$item_shield_wood", ItemType.Shield, 1);
        Item("ArmorLeatherChest", "$item_chest_leather", ItemType.Chest, 1, s => s.m_armor = 10f);
        // A forest creature that goes for players and their settlers.
        var greydwarf = Prefab("Greydwarf", "character");
        greydwarf.AddComponent<Rigidbody>();
        greydwarf.AddComponent<CapsuleCollider>().center = Vector3.up;
        var greydwarfBody = greydwarf.AddComponent<Humanoid>();
        greydwarfBody.m_name = "$enemy_greydwarf";
        greydwarfBody.m_faction = Character.Faction.ForestMonsters;
        greydwarfBody.m_health = 40f;
        greydwarf.AddComponent<MonsterAI>();
        // Game animals that leave meat and hide where they die.
        Animal("Boar", "$enemy_boar", 10f, "RawMeat", "LeatherScraps");
        Animal("Deer", "$enemy_deer", 10f, "RawMeat", "DeerHide");
        // The hair and beard styles a character's look is chosen from.
        foreach (var name in new[] { "HairNone", "Hair1", "Hair2", "Hair3", "BeardNone", "Beard1", "Beard2" })
            Item(name, "$customization_" + name.ToLowerInvariant(), ItemType.Customization, 1);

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
        fireplace.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
        fireplace.m_enabledObject = Child(firePit, "_enabled");
        fireplace.m_enabledObjectLow = Child(firePit, "_enabled_low");
        fireplace.m_enabledObjectHigh = Child(firePit, "_enabled_high");
        Child(firePit, "fire_aoe").AddComponent<Aoe>();
        Child(firePit, "Point light").AddComponent<Light>();
        Piece("piece_workbench", new Vector3(2f, 1f, 1f)).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        // A smelter burns coal and turns copper ore into copper.
        Item("CopperOre", "$item_copperore", ItemType.Material, 50);
        Item("Copper", "$item_copper", ItemType.Material, 50);
        var smelter = Piece("smelter", new Vector3(2f, 3f, 2f)).AddComponent<Smelter>();
        smelter.m_fuelItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
        smelter.m_maxFuel = 20;
        smelter.m_maxOre = 10;
        smelter.m_conversion.Add(new Smelter.ItemConversion
        {
            m_from = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>(),
            m_to = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>(),
        });
        Piece("piece_stonecutter", new Vector3(2f, 1f, 1f)).AddComponent<CraftingStation>().m_name = "$piece_stonecutter";
        foreach (var name in new[] { "wood_pole2", "wood_pole", "wood_beam" }) Piece(name, new Vector3(0.2f, 2f, 0.2f));
        Piece("woodwall", new Vector3(2f, 2f, 0.25f));
        for (int i = 1; i <= 9; i++) Piece("piece_banner0" + i, new Vector3(1f, 2f, 0.1f));
        var bed = Piece("bed", new Vector3(1f, 0.5f, 2f));
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint").transform;
        Piece("wood_door", new Vector3(1.6f, 2.2f, 0.2f)).AddComponent<Door>();
        var chair = Piece("piece_chair", new Vector3(0.6f, 0.5f, 0.6f));
        var seat = Child(chair, "attachpoint");
        seat.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        chair.AddComponent<Chair>().m_attachPoint = seat.transform;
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
        // A player who dies leaves this grave.
        player.GetComponent<Player>().m_tombstone = tombstone;
        // A cooking station with two slots: raw meat cooks into cooked meat while it has wood burning.
        var cooking = Piece("piece_cookingstation", new Vector3(2f, 1f, 0.6f));
        var cookingStation = cooking.AddComponent<CookingStation>();
        cookingStation.m_slots = new[] { Child(cooking, "slot0").transform, Child(cooking, "slot1").transform };
        cookingStation.m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>(),
            m_to = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 25f,
        });
        cookingStation.m_useFuel = true;
        cookingStation.m_requireFire = false;
        cookingStation.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
        cookingStation.m_maxFuel = 10;

        // Axes, and the beech and birch trees: a tree falls into its stub, its log and its drops; a log and a stub
        // break into wood; the Cultivator plants the beech sapling from beech seeds.
        Item("AxeStone", "$item_axe_stone", ItemType.OneHandedWeapon, 1, s => Axe(s, 20f, 0));
        Item("BeechSeeds", "$item_beech_seeds", ItemType.Material, 100);
        var wood = ObjectDB.instance.GetItemPrefab("Wood");
        var beechStub = Solid(Prefab("Beech_Stub", "static_solid"), new Vector3(0.8f, 1f, 0.8f)).AddComponent<Destructible>();
        beechStub.m_health = 40f;
        beechStub.m_dropWhenDestroyed.AddRange(new[] { wood, wood });
        var beechLog = Solid(Prefab("beech_log", "static_solid"), new Vector3(0.8f, 0.8f, 6f)).AddComponent<TreeLog>();
        beechLog.m_health = 60f;
        beechLog.m_dropWhenDestroyed.AddRange(new[] { wood, wood, wood, wood });
        var beech = Solid(Prefab("Beech1", "static_solid"), new Vector3(0.8f, 8f, 0.8f)).AddComponent<TreeBase>();
        beech.m_health = 60f;
        beech.m_logPrefab = beechLog.gameObject;
        beech.m_stubPrefab = beechStub.gameObject;
        beech.m_dropWhenDestroyed.Add(ObjectDB.instance.GetItemPrefab("BeechSeeds"));
        var birch = Solid(Prefab("Birch1", "static_solid"), new Vector3(0.8f, 9f, 0.8f)).AddComponent<TreeBase>();
        birch.m_health = 80f;
        birch.m_minToolTier = 2;
        birch.m_dropWhenDestroyed.Add(ObjectDB.instance.GetItemPrefab("FineWood"));
        var sapling = Solid(Prefab("Beech_Sapling", "piece_nonsolid"), new Vector3(0.3f, 0.5f, 0.3f));
        sapling.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("BeechSeeds").GetComponent<ItemDrop>(), m_amount = 1 } };
        var plant = sapling.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { beech.gameObject };
        plant.m_growTime = 3000f;
        plant.m_growRadius = 2f;
        plant.m_needCultivatedGround = true;
        ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(sapling);

        // Carrots: the Cultivator plants a carrot sapling from carrot seeds; it grows into a pickable carrot.
        Item("CarrotSeeds", "$item_carrotseeds", ItemType.Material, 100);
        Item("Carrot", "$item_carrot", ItemType.Consumable, 50);
        var carrot = Solid(Prefab("Pickable_Carrot", "piece_nonsolid"), new Vector3(0.3f, 0.5f, 0.3f)).AddComponent<Pickable>();
        carrot.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Carrot");
        var carrotSapling = Solid(Prefab("sapling_carrot", "piece_nonsolid"), new Vector3(0.3f, 0.3f, 0.3f));
        carrotSapling.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("CarrotSeeds").GetComponent<ItemDrop>(), m_amount = 1 } };
        var carrotPlant = carrotSapling.AddComponent<Plant>();
        carrotPlant.m_grownPrefabs = new[] { carrot.gameObject };
        carrotPlant.m_growTime = 3000f;
        carrotPlant.m_growRadius = 0.5f;
        carrotPlant.m_needCultivatedGround = true;
        ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(carrotSapling);
        // A seed carrot, planted from a carrot, grows into a pickable that gives carrot seeds; turnips grow from turnip seeds.
        Crop("sapling_seedcarrot", "Pickable_SeedCarrot", "Carrot", "CarrotSeeds");
        Item("TurnipSeeds", "$item_turnipseeds", ItemType.Material, 100);
        Item("Turnip", "$item_turnip", ItemType.Consumable, 50);
        Crop("sapling_turnip", "Pickable_Turnip", "TurnipSeeds", "Turnip");
        // Wild pickables: a mushroom and a raspberry bush, which grow again after a while.
        Item("Mushroom", "$item_mushroomcommon", ItemType.Consumable, 50, s => { s.m_food = 15f; s.m_foodStamina = 15f; });
        Wild("Pickable_Mushroom", "Mushroom", 240f);
        Wild("RaspberryBush", "Raspberry", 300f);

        // A pickaxe; a copper deposit and a silver vein break area by area into ore and stone, a plain rock breaks
        // whole into stone.
        Item("PickaxeAntler", "$item_pickaxe_antler", ItemType.TwoHandedWeapon, 1, s => Pickaxe(s, 20f, 0));
        Item("SilverOre", "$item_silverore", ItemType.Material, 50);
        var stone = ObjectDB.instance.GetItemPrefab("Stone");
        Deposit("rock4_copper", 0, ObjectDB.instance.GetItemPrefab("CopperOre"), stone);
        Deposit("silvervein", 2, ObjectDB.instance.GetItemPrefab("SilverOre"), stone);
        var rock = Solid(Prefab("Rock_destructible", "static_solid"), new Vector3(1.2f, 1f, 1.2f)).AddComponent<Destructible>();
        rock.m_health = 50f;
        rock.m_damages.m_slash = HitData.DamageModifier.Immune;
        rock.m_damages.m_chop = HitData.DamageModifier.Immune;
        rock.m_dropWhenDestroyed.AddRange(new[] { stone, stone });
    }

    /// <summary>Brings the local player into the world, as the game does when a character joins.</summary>
    public static Player SpawnLocalPlayer(Vector3 position, long playerID, string name)
    {
        // The game's scene comes up with the character, after the plug-ins have loaded: its inventory screen too.
        if (InventoryGui.instance == null) InventoryScreen();
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>The inventory screen: its container panel (in screen pixels) and the container's grid.</summary>
    private static void InventoryScreen()
    {
        var screen = new GameObject("InventoryGui");
        var panel = Child(screen, "Container").AddComponent<RectTransform>();
        panel.sizeDelta = new Vector2(570f, 300f);
        panel.transform.position = new Vector3(660f, 380f, 0f);
        var gui = screen.AddComponent<InventoryGui>();
        gui.m_container = panel;
        gui.m_containerGrid = Child(panel.gameObject, "ContainerGrid").AddComponent<InventoryGrid>();
    }

    /// <summary>The object's area unloads, as when players go away: the object goes and its ZDO stays with its values.</summary>
    public static void Unload(GameObject go) => go.GetComponent<ZNetView>().Unload();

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

    private static GameObject Solid(GameObject go, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;
        return go;
    }

    private static void Axe(SharedData shared, float chop, int tier)
    {
        shared.m_damages.m_chop = chop;
        shared.m_damages.m_slash = chop / 2f;
        shared.m_toolTier = tier;
        shared.m_useDurability = true;
        shared.m_useDurabilityDrain = 1f;
    }

    private static void Pickaxe(SharedData shared, float pickaxe, int tier)
    {
        shared.m_damages.m_pickaxe = pickaxe;
        shared.m_toolTier = tier;
        shared.m_useDurability = true;
        shared.m_useDurabilityDrain = 1f;
    }

    /// <summary>A rock of three hit areas side by side, each a child with its own collider.</summary>
    private static void Deposit(string name, int minToolTier, params GameObject[] drops)
    {
        var rock = Prefab(name, "static_solid").AddComponent<MineRock5>();
        rock.m_minToolTier = minToolTier;
        rock.m_dropWhenDestroyed.AddRange(drops);
        for (int i = 0; i < 3; i++)
        {
            var area = Child(rock.gameObject, "area" + i);
            area.transform.localPosition = new Vector3(i - 1f, 0f, 0f);
            rock.m_hitAreas.Add(new MineRock5.HitArea { m_collider = Solid(area, Vector3.one).GetComponent<BoxCollider>(), m_health = 30f });
        }
    }

    /// <summary>A crop on the Cultivator's table: the sapling, planted from the seed item, grows into a pickable that gives the product.</summary>
    private static void Crop(string sapling, string pickable, string seed, string product)
    {
        var ripe = Solid(Prefab(pickable, "piece_nonsolid"), new Vector3(0.3f, 0.5f, 0.3f)).AddComponent<Pickable>();
        ripe.m_itemPrefab = ObjectDB.instance.GetItemPrefab(product);
        var young = Solid(Prefab(sapling, "piece_nonsolid"), new Vector3(0.3f, 0.3f, 0.3f));
        young.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(seed).GetComponent<ItemDrop>(), m_amount = 1 } };
        var plant = young.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { ripe.gameObject };
        plant.m_growTime = 3000f;
        plant.m_growRadius = 0.5f;
        plant.m_needCultivatedGround = true;
        ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(young);
    }

    /// <summary>A creature of the animals' faction with a body of the given health; it leaves the drops where it dies.</summary>
    private static void Animal(string name, string token, float health, params string[] drops)
    {
        var go = Prefab(name, "character");
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.5f, 0f);
        capsule.height = 1f;
        var body = go.AddComponent<Character>();
        body.m_name = token;
        body.m_faction = Character.Faction.AnimalsVeg;
        body.m_health = health;
        foreach (var drop in drops) body.m_dropWhenDestroyed.Add(ObjectDB.instance.GetItemPrefab(drop));
        go.AddComponent<MonsterAI>();
    }

    /// <summary>A pickable that grows in the wild and gives the item; picked, it grows again after the minutes.</summary>
    private static void Wild(string name, string item, float respawnMinutes)
    {
        var pickable = Solid(Prefab(name, "piece_nonsolid"), new Vector3(0.6f, 0.6f, 0.6f)).AddComponent<Pickable>();
        pickable.m_itemPrefab = ObjectDB.instance.GetItemPrefab(item);
        pickable.m_respawnTimeMinutes = respawnMinutes;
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
