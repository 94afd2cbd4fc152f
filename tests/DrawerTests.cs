using System.Linq;
using System.Reflection;
using Hearthfolk;
using kg_ItemDrawers;
using UnityEngine;
using Xunit;

public class DrawerTests : WorldTest
{
    private static readonly Vector3 Base = new Vector3(2400f, 0f, 600f);

    private static Inventory Inv(Component c) => c.GetComponent<Humanoid>().GetInventory();
    private static ItemDrawerBridge.Target Find(SettlerController s, DrawerComponent d) =>
        ItemDrawerBridge.FindTargets(s).SingleOrDefault(t => t.GameObject == d.gameObject);

    /// <summary>A drawer of the ItemDrawers plug-in that the player has placed and filled with an item.</summary>
    private static DrawerComponent Drawer(Vector3 at, string prefab, int amount, long creator = 1L)
    {
        var go = new GameObject("kg_drawer", typeof(ZNetView), typeof(Piece), typeof(BoxCollider), typeof(DrawerComponent));
        go.layer = LayerMask.NameToLayer("piece");
        go.transform.position = at;
        var box = go.GetComponent<BoxCollider>();
        box.center = Vector3.up * 0.5f;
        box.size = new Vector3(1f, 1f, 0.5f);
        go.GetComponent<Piece>().SetCreator(creator);
        Zdo(go.transform).Set("Prefab", prefab);
        Zdo(go.transform).Set("Amount", amount);
        return go.GetComponent<DrawerComponent>();
    }

    /// <summary>The player founds a settlement here and recruits one settler.</summary>
    private static SettlerController Settler(Vector3 at)
    {
        Player.transform.position = at + Vector3.back * 3f;
        var settler = Recruit(FoundSettlement(at));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        return settler;
    }

    [Fact]
    public void SettlersEatArmAndSortThroughDrawers()
    {
        // Morning: a hearth with two beds, a caretaker and a hunter (chosen on its card) who has a bow but no arrows.
        var env = EnvMan.instance;
        Run((0.27f - env.GetDayFraction() + 1f) % 1f * env.m_dayLengthSec, 0.5f);
        Build("bed", Base + new Vector3(6f, 0f, 6f));
        Build("bed", Base + new Vector3(8f, 0f, 6f));
        Player.transform.position = Base + Vector3.back * 3f;
        var hearth = FoundSettlement(Base);
        var keeper = Recruit(hearth);
        var hunter = Recruit(hearth);
        Host.ClickWhere(t => t.StartsWith(hunter.PanelName + "\n"));
        Host.RunFrames(1, 0.1f);
        Host.Click(SettlerController.RoleLabel(SettlerRole.Hunter));
        Host.RunFrames(1, 0.1f);
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        Give(Inv(hunter), "Bow", 1);

        // An intake chest (Ctrl+Use, "all roles") with wood in it, and drawers of wood, raw meat, arrows and cooked meat.
        var chest = Build("piece_chest_wood", Base + new Vector3(4f, 0f, 0f)).GetComponent<Container>();
        Player.transform.position = chest.transform.position + Vector3.back * 2f;
        Host.Hold(KeyCode.LeftControl);
        Assert.True(chest.Interact(Player, false, false));
        Host.Release(KeyCode.LeftControl);
        Host.RunFrames(1, 0.1f);
        Host.Click(Localization.instance.Localize("$hf_chest_intake_all"));
        Host.RunFrames(1, 0.1f);
        Host.Press(KeyCode.Escape);
        Assert.Equal((int)IntakeRoles.All, Zdo(chest).GetInt("hf_intake_roles"));
        Give(chest.GetInventory(), "Wood", 20);
        var wood = Drawer(Base + new Vector3(-4f, 0f, 0f), "Wood", 10);
        var meat = Drawer(Base + new Vector3(-4f, 0f, 2f), "RawMeat", 5);
        var arrows = Drawer(Base + new Vector3(-4f, 0f, -2f), "ArrowWood", 50);
        var food = Drawer(Base + new Vector3(-4f, 0f, 4f), "CookedMeat", 5);

        // Two minutes of breakfast, then work.
        for (int i = 0; i < 300 && (Zdo(wood).GetInt("Amount") < 30 || Inv(hunter).CountItems("$item_arrow_wood") < 30); i++)
            Run(1f, 0.5f);

        // Breakfast came out of the food drawer, one each; the hunter took its 30 arrows; the wood went to its drawer.
        Assert.Equal(3, Zdo(food).GetInt("Amount"));
        Assert.Equal("$item_meat_cooked", Zdo(keeper).GetString("hf_last_food"));
        Assert.Equal("$item_meat_cooked", Zdo(hunter).GetString("hf_last_food"));
        Assert.Equal(20, Zdo(arrows).GetInt("Amount"));
        Assert.Equal(30, Inv(hunter).CountItems("$item_arrow_wood"));
        Assert.Equal(30, Zdo(wood).GetInt("Amount"));
        Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
        Assert.Equal(0, Inv(keeper).CountItems("$item_wood"));
        Assert.Equal(5, Zdo(meat).GetInt("Amount"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void OnlyTheDrawerOfTheSameItemTakesItAndOnlyWithinReach()
    {
        var at = Base + new Vector3(200f, 0f, 0f);
        var s = Settler(at);
        var wood = Drawer(at + new Vector3(0f, 0f, 10f), "Wood", 5);
        var meat = Drawer(at + new Vector3(2f, 0f, 10f), "RawMeat", 5);
        var empty = Drawer(at + new Vector3(4f, 0f, 10f), "", 0);
        var fine = Drawer(at + new Vector3(6f, 0f, 10f), "Wood", 5);
        Zdo(fine).Set("Quality", 2);
        var foreign = Drawer(at + new Vector3(8f, 0f, 10f), "Wood", 5, creator: 0L);
        var far = Drawer(at + new Vector3(0f, 0f, 40f), "Wood", 5);
        Run(1f); // the settler's last look at its drawers is kept for 0.75 s

        // Only player-placed drawers within the work radius count; of those, only the same item of the same quality
        // (0 reads as 1) and a plain stack: no equipped item, none carrying data.
        Assert.Null(Find(s, foreign));
        Assert.Null(Find(s, far));
        var stack = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
        Assert.True(ItemDrawerBridge.CanStore(stack, Find(s, wood)));
        stack.m_quality = 0;
        Assert.True(ItemDrawerBridge.CanStore(stack, Find(s, wood)));
        Assert.False(ItemDrawerBridge.CanStore(stack, Find(s, fine)));
        Assert.False(ItemDrawerBridge.CanStore(stack, Find(s, meat)));
        Assert.False(ItemDrawerBridge.CanStore(stack, Find(s, empty)));
        stack.m_quality = 1;
        stack.m_customData["crafter"] = "Exile";
        Assert.False(ItemDrawerBridge.CanStore(stack, Find(s, wood)));

        // Supply is every held unit of that item; the nearest drawer serves. Withdrawing more than it holds takes what
        // is there and leaves the drawer set to its item; an empty drawer is no supply.
        Assert.Equal(10, ItemDrawerBridge.SupplyCount(s, "$item_wood"));
        Assert.Equal(wood.gameObject, ItemDrawerBridge.FindSupply(s, "$item_wood").GameObject);
        Assert.Equal(5, ItemDrawerBridge.Withdraw(Inv(s), Find(s, wood), "$item_wood", 8));
        Assert.Equal(0, Zdo(wood).GetInt("Amount"));
        Assert.Equal("Wood", Zdo(wood).GetString("Prefab"));
        Assert.Equal(fine.gameObject, ItemDrawerBridge.FindSupply(s, "$item_wood").GameObject);
        Assert.Equal(0, ItemDrawerBridge.Withdraw(Inv(s), Find(s, wood), "$item_wood", 1));
        // Only sorting cargo is put back in: the withdrawn wood stays with the settler.
        Assert.Equal(0, ItemDrawerBridge.Deposit(Inv(s), Find(s, wood), "$item_wood", "Wood", 1, 5));
        Inv(s).GetAllItems().Single(i => i.m_shared.m_name == "$item_wood").m_customData["hf_sort_cargo"] = "1";
        Assert.Equal(5, ItemDrawerBridge.Deposit(Inv(s), Find(s, wood), "$item_wood", "Wood", 1, 5));
        Assert.Equal(5, Zdo(wood).GetInt("Amount"));
        Assert.Equal(0, Inv(s).CountItems("$item_wood"));

        // Reach is taken from the settler's eyes to the drawer's nearest face: 2.25 m reaches, 3.25 m does not; a wall
        // between blocks it, another drawer between does not.
        var target = Find(s, wood);
        s.transform.position = wood.transform.position + new Vector3(0f, 0f, -2.5f);
        Assert.True(ItemDrawerBridge.CanReach(s, target, 2.75f));
        s.transform.position = wood.transform.position + new Vector3(0f, 0f, -3.5f);
        Assert.False(ItemDrawerBridge.CanReach(s, target, 2.75f));
        s.transform.position = wood.transform.position + new Vector3(0f, 0f, -2.5f);
        var wall = new GameObject("wall", typeof(BoxCollider));
        wall.transform.position = wood.transform.position + new Vector3(0f, 0f, -1.2f);
        wall.GetComponent<BoxCollider>().size = new Vector3(3f, 4f, 0.2f);
        Assert.False(ItemDrawerBridge.CanReach(s, target, 2.75f));
        wall.GetComponent<BoxCollider>().enabled = false;
        var between = Drawer(wood.transform.position + new Vector3(0f, 0f, -1.2f), "Stone", 1).GetComponent<BoxCollider>();
        between.size = new Vector3(3f, 4f, 0.2f);
        Assert.True(ItemDrawerBridge.CanReach(s, target, 2.75f));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WithoutTheDrawerApiEveryCallAnswersEmpty()
    {
        var at = Base + new Vector3(400f, 0f, 0f);
        var s = Settler(at);
        var wood = Drawer(at + new Vector3(0f, 0f, 3f), "Wood", 5);
        Run(1f);
        var target = Find(s, wood);
        Assert.NotNull(target);

        // A failed discovery drops every binding, as if the plug-in were not installed, and nothing is looked up again
        // for ten seconds.
        typeof(ItemDrawerBridge).GetMethod("ResetForRetry", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Assert.Empty(ItemDrawerBridge.FindTargets(s));
        Assert.False(ItemDrawerBridge.HasSupply(s, "$item_wood"));
        Assert.Equal(0, ItemDrawerBridge.SupplyCount(s, "$item_wood"));
        Assert.Null(ItemDrawerBridge.FindSupply(s, "$item_wood"));
        Assert.False(ItemDrawerBridge.CanReach(s, target, 100f));
        Assert.False(target.Add(1, 1));
        Assert.False(target.Remove(1));
        Assert.Equal(0, ItemDrawerBridge.Withdraw(Inv(s), target, "$item_wood", 1));
        Assert.Equal(5, Zdo(wood).GetInt("Amount"));
        Run(5f, 0.5f);
        Assert.Empty(ItemDrawerBridge.FindTargets(s));

        // Past the wait the plug-in is found again.
        Run(6f, 0.5f);
        Assert.Equal(5, ItemDrawerBridge.SupplyCount(s, "$item_wood"));
        Assert.Empty(Host.Errors);
    }
}
