using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class InventoryTests : WorldTest
{
    private static string L(string key, params string[] words) => Localization.instance.Localize(key, words);
    private static ItemDrop.ItemData Item(Inventory inventory, string token) => inventory.GetAllItems().First(i => i.m_shared.m_name == token);
    private static InventoryGui Gui => InventoryGui.instance;
    private static void Rpc(SettlerController s, string name, params object[] args) =>
        s.GetComponent<ZNetView>().InvokeRPC(name, new object[] { 1L }.Concat(args).ToArray());
    private static Humanoid Enemy(Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Humanoid>();

    /// <summary>Runs on to morning, founds a settlement at x with a bed and recruits a resident; the panel is closed.</summary>
    private static (ExilesHearth hearth, SettlerController settler, Humanoid body) Resident(float x)
    {
        RunToMorning();
        Player.transform.position = new Vector3(x, 0f, -3f);
        Build("bed", new Vector3(x - 4f, 0f, 5f));
        var hearth = FoundSettlement(new Vector3(x, 0f, 0f));
        var settler = Recruit(hearth);
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        return (hearth, settler, settler.GetComponent<Humanoid>());
    }

    /// <summary>The player shift-clicks an item of their own into the open resident inventory.</summary>
    private static void HandOver(Inventory to, string prefab, int amount = 1)
    {
        Give(Player.GetInventory(), prefab, amount);
        to.MoveItemToThis(Player.GetInventory(), Player.GetInventory().GetAllItems().Last());
    }

    private static void AltClick(ItemDrop.ItemData item)
    {
        Host.Hold(KeyCode.LeftAlt);
        Gui.OnSelectedItem(Gui.m_containerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
        Host.Release(KeyCode.LeftAlt);
        Host.RunFrames(1, 0.1f);
    }

    /// <summary>Picks the item up in the resident's grid and lets the mouse button go over the panel's melee slot, which
    /// IMGUI also takes as a click on that slot.</summary>
    private static void DropOnMeleeSlot(ItemDrop.ItemData item)
    {
        Gui.OnSelectedItem(Gui.m_containerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
        var slot = (Rect)typeof(SettlerWeaponLoadoutPanel).GetField("_meleeRect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(Gui.GetComponent<SettlerWeaponLoadoutPanel>()); // where the panel drew the slot
        Input.mousePosition = new Vector3(slot.center.x * HfGuiSkin.Scale, Screen.height - slot.center.y * HfGuiSkin.Scale, 0f);
        Host.Hold(KeyCode.Mouse0);
        Host.Release(KeyCode.Mouse0);
        Host.Click("");
        Host.RunFrames(1, 0.1f);
    }

    private static void Blow(Character target, Character attacker, float slash, Vector3 dir = default)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = slash;
        hit.m_dir = dir;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    [Fact]
    public void ArmingAResidentAndLettingAnEnemyCome()
    {
        var (hearth, settler, body) = Resident(600f);
        var inventory = body.GetInventory();
        var owner = Player;
        var stranger = GameHost.SpawnLocalPlayer(new Vector3(598f, 0f, -3f), 2L, "Stranger");
        Assert.True(settler.Interact(stranger, false, false));
        Assert.Equal("$hf_not_owner", stranger.m_messages.Last());
        Assert.False(InventoryGui.IsVisible());
        Player.m_localPlayer = owner;
        Object.Destroy(stranger.gameObject);

        // The owner opens the resident's inventory and moves in weapons, arrows and armour: the armour is worn and
        // marked, the contents are saved.
        Assert.True(settler.Interact(owner, false, false));
        Assert.True(InventoryGui.IsVisible() && Gui.m_currentContainer is SettlerInventory);
        foreach (var prefab in new[] { "AxeStone", "SwordBronze", "Bow", "ArmorLeatherChest" }) HandOver(inventory, prefab);
        HandOver(inventory, "ArrowWood", 20);
        Run(2.5f);
        var chest = Item(inventory, "$item_chest_leather");
        Assert.Same(chest, body.m_chestItem);
        Assert.True(Gui.m_containerGrid.m_elements.Single(e => e.m_pos.x == chest.m_gridPos.x && e.m_pos.y == chest.m_gridPos.y).m_equiped.enabled);
        var saved = new Inventory("saved", null, 8, 4);
        saved.Load(new ZPackage(Zdo(settler).GetString(ZDOVars.s_items)));
        Assert.Equal(new[] { 1, 1, 1, 1, 20 }, saved.GetAllItems().Select(i => i.m_stack).OrderBy(n => n));

        // Alt-click sets a preference and clears it again; the tooltip tells it.
        var sword = Item(inventory, "$item_sword_bronze");
        var bow = Item(inventory, "$item_bow");
        string melee = L("$hf_weapon_preference_melee"), ranged = L("$hf_weapon_preference_ranged");
        AltClick(sword);
        Assert.Equal("SwordBronze", Zdo(settler).GetString("hf_preferred_melee_weapon"));
        Assert.Equal(L("$hf_preferred_weapon_set", melee, "$item_sword_bronze"), owner.m_messages.Last());
        AltClick(bow);
        Assert.Equal("Bow", Zdo(settler).GetString("hf_preferred_ranged_weapon"));
        var tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
        Gui.m_containerGrid.CreateItemTooltip(bow, tooltip);
        Assert.Contains(L("$hf_preferred_weapon_set", ranged, "$item_bow"), tooltip.m_text);
        Assert.EndsWith(L("$hf_inventory_weapon_hint", ranged), tooltip.m_text);
        AltClick(sword);
        Assert.Equal("", Zdo(settler).GetString("hf_preferred_melee_weapon"));
        Assert.Equal(L("$hf_preferred_weapon_cleared", melee), owner.m_messages.Last());

        // The weapon slots panel takes the axe on the melee slot but not the bow; a click on the slot clears it.
        DropOnMeleeSlot(Item(inventory, "$item_axe_stone"));
        Assert.Equal("AxeStone", Zdo(settler).GetString("hf_preferred_melee_weapon"));
        DropOnMeleeSlot(bow);
        Assert.Equal("$hf_weapon_slot_wrong_type", owner.m_messages.Last());
        Host.Click("");
        Host.RunFrames(1, 0.1f);
        Assert.Equal("", Zdo(settler).GetString("hf_preferred_melee_weapon"));
        Assert.Equal("Bow", Zdo(settler).GetString("hf_preferred_ranged_weapon"));
        Gui.Hide();

        // Made a guard on its card, the resident takes up the sword and goes for an enemy; its armour softens a blow.
        Assert.True(hearth.Interact(owner, false, false));
        Host.RunFrames(1, 0.1f);
        Host.ClickWhere(t => t.StartsWith("Astrid\n"));
        Host.RunFrames(1, 0.1f);
        Host.Click(SettlerController.RoleLabel(SettlerRole.Guard));
        Host.RunFrames(1, 0.1f);
        Host.Press(KeyCode.Escape);
        Run(2.5f);
        Assert.Same(sword, body.GetCurrentWeapon());
        var enemy = Enemy(new Vector3(620f, 0f, 0f));
        enemy.m_health = 400f;
        Run(4f);
        Assert.Same(enemy, body.GetBaseAI().GetTargetCreature());
        Assert.True(Vector3.Distance(body.transform.position, enemy.transform.position) < 3f);
        Assert.InRange(enemy.GetHealth(), 1f, 400f - 35f);
        Assert.Same(sword, body.GetCurrentWeapon());
        Assert.Equal("$hf_status_guarding", Zdo(settler).GetString("hf_status"));
        float health = body.GetHealth();
        Blow(body, enemy, 20f);
        var armoured = new HitData();
        armoured.m_damage.m_slash = 20f;
        armoured.ApplyArmor(10f);
        Assert.Equal(health - armoured.GetTotalDamage(), body.GetHealth(), 3);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WeaponChoiceByRoleAlertModeAndDistance()
    {
        var (hearth, settler, body) = Resident(700f);
        var inventory = body.GetInventory();
        foreach (var prefab in new[] { "Hammer", "AxeStone", "SwordBronze", "Bow", "ShieldWood" }) Give(inventory, prefab, 1);
        var sword = Item(inventory, "$item_sword_bronze");
        var bow = Item(inventory, "$item_bow");
        var shield = Item(inventory, "$item_shield_wood");
        Run(2.5f);

        // A caretaker holds its hammer; in an alert it takes the best blade (a sword before an axe) and the shield.
        Assert.Equal("$item_hammer", body.GetCurrentWeapon().m_shared.m_name);
        Assert.True(hearth.Interact(Player, false, false));
        Host.Click(L("$hf_panel_alert_enable"));
        Run(2.5f);
        Assert.Same(sword, body.GetCurrentWeapon());
        Assert.Same(shield, body.m_leftItem);
        Host.Click(L("$hf_panel_alert_disable"));
        Host.RunFrames(1, 0.1f);
        Assert.False(Zdo(hearth).GetBool("hf_settlement_alert"));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);

        // A guard keeps the sword in ranged mode while the bow has no arrows; with arrows it takes the bow and the
        // arrows, and the shield goes.
        Rpc(settler, "hf_SetRole", (int)SettlerRole.Guard);
        Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Ranged);
        Assert.Same(sword, body.GetCurrentWeapon());
        Give(inventory, "ArrowWood", 10);
        Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Mixed);
        Assert.Same(bow, body.GetCurrentWeapon());
        Assert.Same(Item(inventory, "$item_arrow_wood"), body.m_ammoItem);
        Assert.False(shield.m_equipped);

        // Against an engaged enemy the AI's pick goes by the distance in mixed mode, else by the mode.
        var enemy = Enemy(new Vector3(712f, 0f, 0f));
        Blow(body, enemy, 1f);
        var ai = (MonsterAI)body.GetBaseAI();
        Assert.Same(enemy, ai.GetTargetCreature());
        Assert.Same(bow, ai.SelectBestAttack(body, 0.1f));
        enemy.transform.position = new Vector3(703f, 0f, 0f);
        Assert.Same(sword, ai.SelectBestAttack(body, 0.1f));
        Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Ranged);
        Assert.Same(bow, ai.SelectBestAttack(body, 0.1f));
        Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Melee);
        enemy.transform.position = new Vector3(712f, 0f, 0f);
        Assert.Same(sword, ai.SelectBestAttack(body, 0.1f));

        // The preferred melee weapon comes before a better blade; a bow is refused for the melee slot.
        Rpc(settler, "hf_SetPreferredWeapon", (int)PreferredWeaponSlot.Melee, "AxeStone");
        Assert.Same(Item(inventory, "$item_axe_stone"), ai.SelectBestAttack(body, 0.1f));
        Rpc(settler, "hf_SetPreferredWeapon", (int)PreferredWeaponSlot.Melee, "Bow");
        Assert.Equal("AxeStone", Zdo(settler).GetString("hf_preferred_melee_weapon"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void EquippedMovesBlocksAndBowShots()
    {
        bool debug = HfConfig.DebugLog.Value;
        HfConfig.DebugLog.Value = true;
        try
        {
            var (_, settler, body) = Resident(800f);
            var inventory = body.GetInventory();
            foreach (var prefab in new[] { "SwordBronze", "ShieldWood", "Bow" }) Give(inventory, prefab, 1);
            Give(inventory, "ArrowWood", 20);
            Rpc(settler, "hf_SetRole", (int)SettlerRole.Guard);
            Run(2.5f);
            var sword = Item(inventory, "$item_sword_bronze");
            Assert.Same(sword, body.GetCurrentWeapon());

            // The held sword shift-clicked out of the open inventory arrives unequipped; part of the equipped arrow
            // stack dragged out leaves the rest equipped.
            Assert.True(settler.Interact(Player, false, false));
            Gui.OnSelectedItem(Gui.m_containerGrid, sword, sword.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.True(Player.GetInventory().ContainsItem(sword));
            Assert.False(sword.m_equipped);
            Assert.Null(body.m_rightItem);
            Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Ranged);
            var arrows = Item(inventory, "$item_arrow_wood");
            Assert.True(Player.GetInventory().MoveItemToThis(inventory, arrows, 5, 7, 3));
            Assert.Equal(15, arrows.m_stack);
            Assert.Same(arrows, body.m_ammoItem);
            Assert.True(arrows.m_equipped);

            // A follower in a fight raises its shield: three blows within three seconds break its guard for a while.
            HandOver(inventory, "SwordBronze");
            Gui.Hide();
            Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Melee);
            Rpc(settler, "hf_SetRole", (int)SettlerRole.Follower);
            Rpc(settler, "hf_FollowerCommand", (int)FollowerCommand.FollowMe);
            var enemy = Enemy(body.transform.position + new Vector3(4f, 0f, 0f));
            enemy.m_health = 400f;
            for (int i = 0; i < 50 && !body.IsBlocking(); i++) Host.RunFrames(1, 0.1f);
            // Two blows from behind get past the shield and, with one from the front, do not break its guard.
            float health = body.GetHealth();
            for (int i = 0; i < 2; i++) Blow(body, enemy, 10f, body.transform.forward);
            Assert.Equal(health - 20f, body.GetHealth());
            Blow(body, enemy, 10f);
            bool guarding = false;
            for (int i = 0; i < 15 && !guarding; i++) { Host.RunFrames(1, 0.1f); guarding = body.IsBlocking(); }
            Assert.True(guarding);
            health = body.GetHealth();
            for (int i = 0; i < 3; i++) Blow(body, enemy, 10f);
            Assert.Equal(health, body.GetHealth());
            bool blocked = false;
            for (int i = 0; i < 15; i++) { Host.RunFrames(1, 0.1f); blocked |= body.IsBlocking(); }
            Assert.False(blocked);
            for (int i = 0; i < 20 && !blocked; i++) { Host.RunFrames(1, 0.1f); blocked = body.IsBlocking(); }
            Assert.True(blocked);

            // A guard with a bow draws it fully and leads an enemy walking across its line of fire.
            enemy.GetComponent<MonsterAI>().enabled = false;
            enemy.transform.position = body.transform.position + new Vector3(-6f, 0f, 14f);
            Host.RunFrames(1, 0.1f);
            Rpc(settler, "hf_SetRole", (int)SettlerRole.Guard);
            Rpc(settler, "hf_SetWeaponMode", (int)WeaponMode.Ranged);
            var seen = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
            Projectile shot = null;
            for (int i = 0; i < 40 && shot == null; i++)
            {
                enemy.transform.position += Vector3.right * 0.5f;
                Host.RunFrames(1, 0.1f);
                var shots = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Except(seen).ToList();
                if (i >= 2) shot = shots.FirstOrDefault(); // once the enemy's walking speed is known
                seen.AddRange(shots);
            }
            var straight = (enemy.GetCenterPoint() - shot.transform.position).normalized;
            Assert.True(shot.transform.forward.x > straight.x + 0.05f && shot.transform.forward.y > straight.y);
            Assert.Contains(Log, l => l.Contains("Hearthfolk[shot-release]") && l.Contains("draw=1.00"));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.DebugLog.Value = debug;
        }
    }
}
