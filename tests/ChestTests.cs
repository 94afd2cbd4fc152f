/*
 * Drives chests through the same steps a player takes, Ctrl+Use to open the panel, clicks by
 * visible text and Escape, then checks what lands on each chest's ZDO and how ChestSortRules and
 * ExilesHearth read it back. Sort rules are kept as a "|"-joined item-name list plus a configured
 * flag; intake links store a role bitmask with the hearth's id, position and creator. Tests that
 * switch the local player or change HfConfig values put them back in finally blocks so later tests
 * start from the defaults.
 */
using System.Linq;
using Hearthfolk;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class ChestTests : WorldTest
{
    /// <summary>
    /// Far enough from the other test files' bases that their hearths and chests do not come into
    /// range.
    /// </summary>
    private static readonly Vector3 Base = new Vector3(1800f, 0f, 1800f);

    private static string L(string key) => Localization.instance.Localize(key);
    private static Container Chest(Vector3 at) => Build("piece_chest_wood", at).GetComponent<Container>();
    private static ExilesHearth Hearth(Vector3 at) => Build("piece_hf_exiles_hearth", at).GetComponent<ExilesHearth>();

    /// <summary>The local player steps up to the chest and presses Use with Ctrl held: the chest panel opens.</summary>
    private static void OpenPanel(Container chest)
    {
        // Two units behind the chest keeps the player within use range; Ctrl is released in
        // finally so a failed assert does not leave it held for the next test.
        Player.transform.position = chest.transform.position + Vector3.back * 2f;
        Host.Hold(KeyCode.LeftControl);
        try { Assert.True(chest.Interact(Player, false, false)); }
        finally { Host.Release(KeyCode.LeftControl); }
        // The panel is built on the next frame, so clicks before this would find no buttons.
        Host.RunFrames(1, 0.1f);
    }

    private static void Click(string text)
    {
        Host.Click(text);
        Host.RunFrames(1, 0.1f);
    }

    [Fact]
    public void DestroyingTheHearthOrChestUnderAnOpenPanelReleasesTheInput()
    {
        Player.transform.position = Base + Vector3.back * 2f;
        var hearth = FoundSettlement(Base);
        // Founding a settlement leaves its panel open, which blocks game input.
        Assert.True(GUIManager.IsInputBlocked);
        Object.Destroy(hearth.gameObject);
        // Two frames give the destroyed object time to go and the panel time to notice and release
        // input.
        Host.RunFrames(2, 0.1f);
        Assert.False(GUIManager.IsInputBlocked);

        var chest = Chest(Base + new Vector3(4f, 0f, 0f));
        OpenPanel(chest);
        Assert.True(GUIManager.IsInputBlocked);
        Object.Destroy(chest.gameObject);
        Host.RunFrames(2, 0.1f);
        Assert.False(GUIManager.IsInputBlocked);
    }

    [Fact]
    public void OwnerAndPermittedGuestSetSortRulesAndIntake()
    {
        var owner = Player;
        var homeA = Hearth(Base);
        var homeB = Hearth(Base + new Vector3(60f, 0f, 0f));
        var chestA = Chest(Base + new Vector3(4f, 0f, 0f));
        var chestB = Chest(Base + new Vector3(56f, 0f, 0f));
        Give(chestA.GetInventory(), "Wood", 5);
        owner.m_knownMaterial.Add("$item_stone");
        // The sort hint is appended as a last line after the chest's usual hover text.
        Assert.EndsWith("\n" + L("$hf_chest_sort_hover"), chestA.GetHoverText());

        // Sort rules: tick what the chest holds and a known material, save.
        OpenPanel(chestA);
        Click(L("$hf_chest_sort_select_present"));
        // Stone is offered only because it was added to the player's known materials above; the
        // chest does not hold any.
        Click("Stone");
        Click(L("$hf_chest_sort_save"));
        Assert.True(Zdo(chestA).GetBool("hf_sort_configured"));
        // Names are stored sorted, so stone comes before wood whatever order they were ticked in.
        Assert.Equal("$item_stone|$item_wood", Zdo(chestA).GetString("hf_sort_items"));
        Assert.True(ChestSortRules.Accepts(chestA, "$item_stone"));
        Assert.False(ChestSortRules.Accepts(chestA, "$item_coal"));

        // Intake: all roles, then the miner's toggle off; the chest carries the nearest hearth's link.
        OpenPanel(chestA);
        Click(L("$hf_chest_intake_all"));
        Click("✓ " + L("$hf_role_miner"));
        // All five roles give 31; with the miner as bit 2, switching it off leaves 31 - 2 = 29.
        Assert.Equal(29, Zdo(chestA).GetInt("hf_intake_roles"));
        Assert.Equal(homeA.PersistentId, Zdo(chestA).GetZDOID("hf_intake_hearth"));
        Assert.Equal(homeA.transform.position, Zdo(chestA).GetVec3("hf_intake_hearth_pos", Vector3.zero));
        // The creator stored is the hearth's builder, player id 1.
        Assert.Equal(1L, Zdo(chestA).GetLong("hf_intake_hearth_creator"));
        // "Use auto" clears the sort rules again.
        Click(L("$hf_chest_sort_use_auto"));
        Assert.False(Zdo(chestA).GetBool("hf_sort_configured"));
        Assert.Equal("", Zdo(chestA).GetString("hf_sort_items"));

        // A guest whom the ward permits marks the other chest for the other hearth.
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = Base;
        ward.GetComponent<PrivateArea>().m_radius = 100f;
        Zdo(ward.transform).Set("enabled", true);
        Zdo(ward.transform).Set("permitted", 2);
        Zdo(ward.transform).Set("pu_id0", 1L);
        Zdo(ward.transform).Set("pu_id1", 2L);
        var guest = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        guest.SetPlayerID(2L, "Guest");
        var access = HfConfig.SharedAccess.Value;
        try
        {
            HfConfig.SharedAccess.Value = SettlementAccessMode.WardPermitted;
            Player.m_localPlayer = guest;
            OpenPanel(chestB);
            // chestB sits 4 units from homeB and 56 from homeA, so the nearer hearth wins.
            Assert.Same(homeB, ExilesHearth.IntakeCandidateFor(chestB, 2L));
            Click(L("$hf_chest_intake_all"));
            Host.Press(KeyCode.Escape);
            Host.RunFrames(1, 0.1f);
            Assert.Equal(31, Zdo(chestB).GetInt("hf_intake_roles"));
            Assert.Equal(homeB.PersistentId, Zdo(chestB).GetZDOID("hf_intake_hearth"));
            // The link still names the hearth's creator, 1, not the guest who set it.
            Assert.Equal(1L, Zdo(chestB).GetLong("hf_intake_hearth_creator"));
        }
        finally
        {
            Player.m_localPlayer = owner;
            HfConfig.SharedAccess.Value = access;
        }

        // Each hearth resolves only the chest linked to it, even though the ward covers both.
        Assert.Equal(new[] { chestA }, homeA.ResolveIntakeStorages());
        Assert.Equal(new[] { chestB }, homeB.ResolveIntakeStorages());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SortRuleStringRoundTripAndWhatAChestAccepts()
    {
        var chest = Chest(Base + new Vector3(0f, 0f, 40f));
        Give(chest.GetInventory(), "Wood", 3);
        // Before any rules are saved, a chest accepts what it already holds.
        Assert.True(ChestSortRules.Accepts(chest, "$item_wood"));
        Assert.False(ChestSortRules.Accepts(chest, "$item_stone"));

        // Saved names come back sorted and distinct; empty names and names with the separator are dropped.
        Player.transform.position = chest.transform.position + Vector3.back * 2f;
        ChestSortRules.RequestSet(chest, new[] { "$item_stone", "", "a|b", "$item_coal", "$item_stone" }, true);
        Assert.Equal("$item_coal|$item_stone", Zdo(chest).GetString("hf_sort_items"));
        // ReadItems promises no order, hence the sort before comparing.
        Assert.Equal(new[] { "$item_coal", "$item_stone" }, ChestSortRules.ReadItems(chest).OrderBy(n => n));
        // An explicit list overrides the chest's contents, so the wood it holds no longer counts.
        Assert.False(ChestSortRules.Accepts(chest, "$item_wood"));

        // The search hides what does not match; Clear then Save keeps an explicit, empty list that accepts nothing.
        OpenPanel(chest);
        Host.TypeText("sto");
        Host.RunFrames(1, 0.1f);
        // The filter "sto" hides Wood, so this click ticks nothing; coal stays because it was
        // saved earlier, not because it is visible.
        Click("Wood");
        Click("✓ Stone");
        Click(L("$hf_chest_sort_save"));
        Assert.Equal("$item_coal", Zdo(chest).GetString("hf_sort_items"));
        OpenPanel(chest);
        Click(L("$hf_chest_sort_clear"));
        Click(L("$hf_chest_sort_save"));
        // Clear then Save leaves the chest configured with an empty list, which is different from
        // "Use auto".
        Assert.True(ChestSortRules.IsConfigured(chest));
        Assert.Empty(ChestSortRules.ReadItems(chest));
        Assert.False(ChestSortRules.Accepts(chest, "$item_wood"));

        // Tools and quest items are never offered.
        Assert.True(ChestSortRules.IsSortable(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData));
        Assert.False(ChestSortRules.IsSortable(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData));
        Assert.False(ChestSortRules.IsSortable(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_questItem = true } }));

        // A chest no player placed has no hint, and Ctrl+Use opens it as usual.
        var wild = GameHost.Build("piece_chest_wood", Base + new Vector3(4f, 0f, 40f), null).GetComponent<Container>();
        Assert.DoesNotContain(L("$hf_chest_sort_hover"), wild.GetHoverText());
        Host.Hold(KeyCode.LeftControl);
        try
        {
            Assert.True(wild.Interact(Player, false, false));
            Assert.True(InventoryGui.IsVisible());
        }
        finally
        {
            Host.Release(KeyCode.LeftControl);
            // Hiding the inventory in finally keeps a failed assert from leaving it open for the
            // next test.
            InventoryGui.instance.Hide();
        }
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void IntakeRoleBitsAndTheNearestHearth()
    {
        var origin = Base + new Vector3(0f, 0f, 120f);
        Player.transform.position = origin + Vector3.back * 3f;
        var home = FoundSettlement(origin);
        var settler = Recruit(home);
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        Hearth(origin + new Vector3(30f, 0f, 0f));
        // The foreign hearth, built by player 3, is 2 units from the chest; the own hearths are 12
        // and 18 units away.
        var foreign = GameHost.Build("piece_hf_exiles_hearth", origin + new Vector3(10f, 0f, 0f), null).GetComponent<ExilesHearth>();
        foreign.GetComponent<Piece>().SetCreator(3L);
        var chest = Chest(origin + new Vector3(12f, 0f, 0f));
        var far = Chest(origin + new Vector3(-25f, 0f, 0f));
        Run(1.5f);

        // The nearest hearth the player may manage, within max(20, WorkRadius).
        var (radius, access) = (HfConfig.WorkRadius.Value, HfConfig.SharedAccess.Value);
        try
        {
            Assert.Same(home, ExilesHearth.IntakeCandidateFor(chest, 1L));
            // far is 25 units from home; it is found only because max(20, WorkRadius) reaches 25
            // with the default WorkRadius.
            Assert.Same(home, ExilesHearth.IntakeCandidateFor(far, 1L));
            HfConfig.WorkRadius.Value = 10f;
            // With WorkRadius 10 the limit is max(20, 10) = 20, which is short of 25.
            Assert.Null(ExilesHearth.IntakeCandidateFor(far, 1L));
            HfConfig.SharedAccess.Value = SettlementAccessMode.Everyone;
            // Under Everyone access the foreign hearth may be managed too, and at 2 units it is
            // nearest.
            Assert.Same(foreign, ExilesHearth.IntakeCandidateFor(chest, 1L));
        }
        finally
        {
            HfConfig.WorkRadius.Value = radius;
            HfConfig.SharedAccess.Value = access;
        }

        // Role bits: a settler hauls only to chests of its role; a caretaker sees them all.
        Player.transform.position = chest.transform.position;
        home.RequestSetIntakeStorageRoles(chest, IntakeRoles.Lumberjack | IntakeRoles.Farmer);
        // Lumberjack and Farmer are stored as 5, the sum of their two bits.
        Assert.Equal(5, Zdo(chest).GetInt("hf_intake_roles"));
        Assert.Equal(new[] { chest }, home.ResolveRoleIntakeStorages(settler));
        settler.RequestRole(SettlerRole.Miner);
        Assert.Empty(home.ResolveRoleIntakeStorages(settler));
        Assert.False(home.HasIntakeStorageFor(SettlerRole.Miner));
        settler.RequestRole(SettlerRole.Lumberjack);
        Assert.Equal(new[] { chest }, home.ResolveRoleIntakeStorages(settler));
        home.RequestSetIntakeStorageRoles(chest, (IntakeRoles)255);
        // Bits outside the five roles are dropped: 255 is stored as 31.
        Assert.Equal(31, Zdo(chest).GetInt("hf_intake_roles"));

        // A rebuilt hearth at the same place links the chest again by its stored position and creator.
        Object.Destroy(home.gameObject);
        Host.RunFrames(1, 0.1f);
        var rebuilt = Hearth(origin);
        Assert.Equal(new[] { chest }, rebuilt.ResolveIntakeStorages());
        // Resolving through the rebuilt hearth writes its new id back onto the chest.
        Assert.Equal(rebuilt.PersistentId, Zdo(chest).GetZDOID("hf_intake_hearth"));

        // Remove clears the chest's link.
        rebuilt.RequestSetIntakeStorageRoles(chest, IntakeRoles.None);
        Assert.Equal(0, Zdo(chest).GetInt("hf_intake_roles"));
        Assert.Equal(ZDOID.None, Zdo(chest).GetZDOID("hf_intake_hearth"));
        // The default Vector3.one would come back if the key were removed; reading zero shows the
        // position is overwritten with zero.
        Assert.Equal(Vector3.zero, Zdo(chest).GetVec3("hf_intake_hearth_pos", Vector3.one));
        Assert.Empty(Host.Errors);
    }
}
