/*
 * Drives the settlement management panel through the test host's clicks and typing, and checks the
 * effects on each resident's ZDO, the log and the player's messages. The helpers click by button
 * text or by a predicate and then run one 0.1 s frame, so the panel is rebuilt before the next
 * button is looked up. TwoResidents founds a hearth, recruits two residents and opens the second
 * one's card. The tests cover role changes, renaming rules, appearance, transfer, dismissal, the
 * shared settings, each role's options, and the refusal of forged or unauthorized requests.
 * Changed config values and known materials are restored in finally.
 */
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class ManageTests : WorldTest
{
    /// <summary>
    /// Buttons are found by their localized text, so the tests work in whatever language is active.
    /// </summary>
    private static string L(string key) => Localization.instance.Localize(key);
    private static void Press(string text) { Host.Click(text); Host.RunFrames(1, 0.1f); }
    private static void PressWhere(System.Func<string, bool> match) { Host.ClickWhere(match); Host.RunFrames(1, 0.1f); }
    /// <summary>
    /// Types into the focused name field, then applies it with the localized apply button.
    /// </summary>
    private static void Rename(string name) { Host.TypeText(name); Press(L("$hf_appearance_name_apply")); }

    /// <summary>Founds a hearth, recruits two residents and selects the second one's card.</summary>
    private static (SettlerController, SettlerController) TwoResidents()
    {
        var hearth = FoundSettlement(new Vector3(0f, 0f, 5f));
        var first = Recruit(hearth);
        var second = Recruit(hearth);
        // A card's text starts with the resident's name and a newline, so this opens the second
        // resident's card and not the first's.
        PressWhere(t => t.StartsWith(Zdo(second).GetString("hf_name") + "\n"));
        return (first, second);
    }

    [Fact]
    public void ManagingAResidentFromTheSettlersTab()
    {
        // Turned on so the job's role change is written to the log checked below.
        HfConfig.DebugLog.Value = true;
        float radius = HfConfig.WorkRadius.Value;
        try
        {
            // Two beds let the resident claim one; the bed's ZDO later shows that a rename reaches
            // it.
            Build("bed", new Vector3(-3f, 0f, 8f));
            Build("bed", new Vector3(3f, 0f, 8f));
            var (astrid, birger) = TwoResidents();

            // The role reaches the selected resident only; the next RunJob enters the new job.
            Press(SettlerController.RoleLabel(SettlerRole.Lumberjack));
            Assert.Equal((int)SettlerRole.Lumberjack, Zdo(birger).GetInt("hf_role"));
            Assert.Equal((int)SettlerRole.Caretaker, Zdo(astrid).GetInt("hf_role"));
            Assert.StartsWith("Birger — " + L("$hf_role_lumberjack"), birger.GetHoverText());
            // Gives the resident time for its next job run.
            Run(6f);
            Assert.Contains(Log, l => l.EndsWith("Hearthfolk[job]: role -> Lumberjack"));
            var bedId = Zdo(birger).GetZDOID("hf_bed");
            Assert.NotEqual(ZDOID.None, bedId);

            // Rename: a name in use or of symbols only is refused; a good one is cleaned, also on the bed.
            Press(L("$hf_panel_appearance_customize"));
            Rename("astrid");
            // Lower case "astrid" clashes with the other resident's name, so the check ignores
            // case.
            Assert.Equal("$hf_appearance_name_in_use", Player.m_messages.Last());
            Rename("?!*");
            Assert.Equal("$hf_appearance_name_invalid", Player.m_messages.Last());
            Assert.Equal("Birger", Zdo(birger).GetString("hf_name"));
            // Edge spaces are trimmed, inner runs collapse to one space and the "!" is dropped,
            // giving "Sig rid".
            Rename("  Sig   rid! ");
            Assert.Equal("Sig rid", Zdo(birger).GetString("hf_name"));
            Assert.StartsWith("Sig rid — ", birger.GetHoverText());
            Assert.Equal("Sig rid", ZDOMan.instance.GetZDO(bedId).GetString(ZDOVars.s_ownerName));

            // Appearance: a step changes the body, randomize sets the looks; the preview renders.
            string body = birger.AppearanceBodyLabel;
            Press(">");
            Assert.NotEqual(body, birger.AppearanceBodyLabel);
            Press(L("$hf_appearance_randomize"));
            Assert.StartsWith("Hair", Zdo(birger).GetString("hf_appearance_hair"));
            // Single fails unless exactly one preview camera exists.
            var camera = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name.Contains("appearance preview"));
            Assert.True(camera.renderCount > 0 && camera.targetTexture != null);

            // Transfer to a second hearth 20 m east.
            Build("piece_hf_exiles_hearth", new Vector3(20f, 0f, 5f));
            Run(2f);
            Press(L("$hf_panel_transfer"));
            // Transfer targets are listed by distance and compass direction from the current
            // hearth.
            PressWhere(t => t.StartsWith("20 m E"));
            Assert.Equal(new Vector3(20f, 0f, 5f), Zdo(birger).GetVec3("hf_home", Vector3.zero));
            // The resident is moved to the new hearth, within 2.5 m of a point 0.5 m above it.
            Assert.True(Vector3.Distance(birger.transform.position, new Vector3(20f, 0.5f, 5f)) < 2.5f);
            Assert.Contains(L("$hf_status_transferred"), birger.GetHoverText());

            // Dismiss: refused while carrying items, then two clicks send the resident away.
            var inventory = astrid.GetComponent<Humanoid>().GetInventory();
            Give(inventory, "Wood", 3);
            Press(L("$hf_panel_dismiss"));
            Assert.Equal("$hf_dismiss_not_empty", Player.m_messages.Last());
            Assert.False(astrid == null);
            inventory.RemoveAll();
            // Dismissal takes two clicks: the first arms it and the confirm button carries it out.
            Press(L("$hf_panel_dismiss"));
            Press(L("$hf_panel_dismiss_confirm"));
            Assert.True(astrid == null);

            // The Settings tab edits the shared config.
            Press(L("$hf_panel_tab_settings"));
            Press("+");
            // The first "+" on the Settings tab adds 5 to the work radius, kept within 8 to 120;
            // for example, 30 becomes 35.
            Assert.Equal(Mathf.Clamp(radius + 5f, 8f, 120f), HfConfig.WorkRadius.Value);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.DebugLog.Value = false;
            HfConfig.WorkRadius.Value = radius;
        }
    }

    [Fact]
    public void RoleSettingsReachTheResident()
    {
        // Carrot seeds must be known to the player for the carrot entry to appear on the farmer
        // card; removed again in finally.
        Player.m_knownMaterial.Add("$item_carrotseeds");
        try
        {
            var (_, s) = TwoResidents();
            var zdo = Zdo(s);
            PressWhere(t => t.EndsWith(L("$hf_caretaker_task_repair")));
            // Toggling the repair task rewrites the whole task mask, stored as one int.
            Assert.Equal(62, zdo.GetInt("hf_caretaker_tasks"));

            Press(SettlerController.RoleLabel(SettlerRole.Lumberjack));
            Press(L("$hf_lumber_mode_plant"));
            Assert.Equal((int)LumberjackWorkMode.PlantSeeds, zdo.GetInt("hf_lumberjack_mode"));
            Press("✓ " + L("$hf_f_beech"));
            // Unticking beech clears only that bit from the all-flags value.
            Assert.Equal((int)(SettlerFlags.All ^ SettlerFlags.Beech), zdo.GetInt("hf_flags"));

            Press(SettlerController.RoleLabel(SettlerRole.Guard));
            Press(L("$hf_weapon_mode_ranged"));
            Assert.Equal(WeaponMode.Ranged, s.CurrentWeaponMode);
            Press("-");
            Assert.Equal((5, 22), (zdo.GetInt("hf_guard_shift_start"), zdo.GetInt("hf_guard_shift_end")));

            var field = Build("piece_hf_farm_marker", new Vector3(4f, 0f, 9f)).GetComponent<FarmMarker>();
            Press(SettlerController.RoleLabel(SettlerRole.Farmer));
            Press(L("$hf_farmer_mode_harvest"));
            Assert.Equal((int)FarmerWorkMode.Harvest, zdo.GetInt("hf_farmer_mode"));
            // Unticking a field makes the field list explicit, leaving that field off; "use all"
            // clears the list so every field counts again.
            PressWhere(t => t.StartsWith("✓ Field 1: "));
            Assert.True(s.FarmerMarkersConfigured);
            Assert.False(s.FarmerMarkerEnabled(field));
            Press(L("$hf_farmer_fields_use_all"));
            Assert.True(s.FarmerMarkerEnabled(field) && !s.FarmerMarkersConfigured);
            Press("+10");
            Press("+10");
            // Stock targets are stored as "prefab=count"; two +10 presses give 20.
            Assert.Equal("sapling_carrot=20", zdo.GetString("hf_farmer_stock_targets"));
            Press("✓ Carrot");
            Assert.False(s.FarmerCropEnabled(FarmCropCatalog.Find("sapling_carrot")));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            Player.m_knownMaterial.Remove("$item_carrotseeds");
        }
    }

    [Fact]
    public void NamesAreCleanedCappedAndRefused()
    {
        var (_, s) = TwoResidents();
        // Whitespace collapses, symbols are dropped and names are cut to 24 characters before
        // trimming. For example, "Abcdefghijklmnopqrstuvw   xyz" collapses to 27 characters; the
        // first 24 end in a space, which is trimmed away.
        foreach (var (typed, kept) in new[]
        {
            ("  Ulf \t  the-Old's  ", "Ulf the-Old's"), ("#Ym<b>ir@", "Ymbir"), ("Abcdefghijklmnopqrstuvwxyz", "Abcdefghijklmnopqrstuvwx"),
            ("Abcdefghijklmnopqrstuvw   xyz", "Abcdefghijklmnopqrstuvw"),
        })
        {
            s.RequestRename(typed);
            Assert.Equal(kept, Zdo(s).GetString("hf_name"));
        }
        // A name that is only whitespace is invalid; "ASTRID " matches the other resident after
        // trimming and ignoring case, so the last accepted name stays.
        s.RequestRename(" \t ");
        Assert.Equal("$hf_appearance_name_invalid", Player.m_messages.Last());
        s.RequestRename("ASTRID ");
        Assert.Equal("$hf_appearance_name_in_use", Player.m_messages.Last());
        Assert.Equal("Abcdefghijklmnopqrstuvw", Zdo(s).GetString("hf_name"));
    }

    [Fact]
    public void ForgedOrForeignRequestsAreRefusedAndHoursWrap()
    {
        var (astrid, s) = TwoResidents();
        var zdo = Zdo(s);
        var view = s.GetComponent<ZNetView>();
        // This peer cannot speak for another peer's player, nor for nobody.
        var other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        // Player 2 exists but is owned by peer 777, so this peer's claim to act for player 2 is
        // unauthenticated; a claim for player 0 is refused too.
        other.SetPlayerID(2L, "Other");
        Zdo(other).SetOwner(777L);
        view.InvokeRPC("hf_SetRole", 2L, (int)SettlerRole.Guard);
        view.InvokeRPC("hf_RenameSettler", 0L, "Forged");
        Assert.Equal((int)SettlerRole.Caretaker, zdo.GetInt("hf_role"));
        Assert.Equal("Birger", zdo.GetString("hf_name"));
        Assert.Contains("Warning: Hearthfolk[security]: refused unauthenticated resident role change from peer " + ZNet.GetUID() + " claiming player 2", Log);
        Assert.Contains(Log, l => l.Contains("Hearthfolk[security]: refused unauthenticated resident rename from peer"));

        // The real player who may not manage this resident is refused too.
        zdo.Set("hf_owner", 2L);
        s.RequestRole(SettlerRole.Guard);
        Assert.Equal((int)SettlerRole.Caretaker, zdo.GetInt("hf_role"));
        zdo.Set("hf_owner", 1L);

        // Guard hours wrap at 24, from the panel's buttons and from a raw request.
        Press(SettlerController.RoleLabel(SettlerRole.Guard));
        // Hours are taken modulo 24: 25 becomes 1 and -1 becomes 23.
        view.InvokeRPC("hf_SetGuardSchedule", 1L, 25, -1);
        Assert.Equal((1, 23), (zdo.GetInt("hf_guard_shift_start"), zdo.GetInt("hf_guard_shift_end")));
        int plus = 0;
        // The counter makes the predicate true only at the second "+", the end hour's button. From
        // 1 to 23, it moves the end to 0, and two "-" move the start 1 to 0 to 23.
        PressWhere(t => t == "+" && ++plus == 2);
        Press("-");
        Press("-");
        Assert.Equal((23, 0), (zdo.GetInt("hf_guard_shift_start"), zdo.GetInt("hf_guard_shift_end")));

        // The owner refuses a raw dismissal while items are carried; a first click lapses after 6 s.
        Give(astrid.GetComponent<Humanoid>().GetInventory(), "Wood", 1);
        // The dismissal RPC is sent directly, bypassing the panel; the owner still refuses it
        // because astrid carries wood.
        astrid.GetComponent<ZNetView>().InvokeRPC("hf_Dismiss", 1L);
        Host.RunFrames(1, 0.1f);
        Assert.False(astrid == null);
        Press(L("$hf_panel_dismiss"));
        // 6.5 s outlasts the 6 s window, so the confirm that follows does nothing and the resident
        // stays.
        Run(6.5f);
        Press(L("$hf_panel_dismiss_confirm"));
        Assert.False(s == null);
        Press(L("$hf_panel_dismiss"));
        Press(L("$hf_panel_dismiss_confirm"));
        Assert.True(s == null);
        Assert.Empty(Host.Errors);
    }
}
