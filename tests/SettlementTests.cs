/*
 * Tests the Exiles' Hearth from founding through recruiting to access rules, driving the hearth
 * panel by clicks and reading results from settler and hearth ZDO fields. The first test follows a
 * failed then a paid recruit, the alert toggle and a second hearth's transfer label. The second
 * covers unique names from a one-name pool and whether player 1 may manage a hearth whose creator
 * is player 2 under each sharing mode. Config values changed here are put back in finally blocks
 * because one plug-in instance serves every test in the process.
 */
using System.Linq;
using Hearthfolk;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class SettlementTests : WorldTest
{
    [Fact]
    public void FoundingASettlementAndRecruiting()
    {
        var hearth = FoundSettlement(new Vector3(0f, 0f, 5f));
        // The hover text is the hearth's name on one line, then the use key in yellow bold with
        // the localized manage word.
        Assert.Equal("Exiles' Hearth\n[<color=yellow><b>E</b></color>] " + Localization.instance.Localize("$hf_manage"), hearth.GetHoverText());
        var panel = HearthfolkPlugin.Instance.GetComponent<HearthPanel>();
        Assert.True(panel.enabled && GUIManager.IsInputBlocked);

        // Too few coins: nothing spawns.
        Host.Click(Text("$hf_panel_recruit", 10));
        Host.RunFrames(2, 0.1f);
        Assert.Empty(Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None));
        Assert.Equal(Text("$hf_need_coins", 10), Player.m_messages.Last());

        // Recruit hands over exactly RecruitCost coins, which are all spent, so the count below
        // drops to 0.
        var settler = Recruit(hearth);
        var zdo = Zdo(settler);
        // Owner 1 is the local player's id from SpawnLocalPlayer.
        Assert.Equal(1L, zdo.GetLong("hf_owner"));
        Assert.Equal("Astrid", zdo.GetString("hf_name"));
        Assert.Equal((int)SettlerRole.Caretaker, zdo.GetInt("hf_role"));
        Assert.Equal(hearth.transform.position, zdo.GetVec3("hf_home", Vector3.zero));
        // The settler stands 2.2 m along the hearth's forward direction and 0.2 m higher.
        Assert.Equal(hearth.transform.position + hearth.transform.forward * 2.2f, settler.transform.position - Vector3.up * 0.2f);
        Assert.Equal(0, Player.GetInventory().CountItems("$item_coins"));
        Assert.Equal(Text("$hf_recruited", "Astrid"), Player.m_messages.Last());
        // After one recruit the cost rises from the 10 asked at the start to 50.
        Assert.Equal(50, hearth.RecruitCost);

        // The alert button flips the hearth's alert; a second hearth is offered for transfer with its distance and direction.
        Host.Click(Localization.instance.Localize("$hf_panel_alert_enable"));
        Host.RunFrames(1, 0.1f);
        Assert.True(Zdo(hearth).GetBool("hf_settlement_alert"));
        var second = Build("piece_hf_exiles_hearth", new Vector3(20f, 0f, 5f));
        Run(2f);
        // The second hearth sits at (20, 0, 5) and the first at (0, 0, 5). That is 20 m along +x,
        // shown as "E", followed by the rounded x and z coordinates.
        Assert.Equal("20 m E — 20, 5", HearthRegistry.ManagedBy(1L, hearth.transform.position).Last().Label(hearth.transform.position));
        Assert.NotEqual("", zdo.GetString("hf_identity"));
        Assert.NotEqual("", zdo.GetString("hf_status"));
        Assert.Empty(Host.Errors);

        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        Assert.False(GUIManager.IsInputBlocked);
    }

    [Fact]
    public void NamesStayUniqueAndAccessFollowsTheSharingMode()
    {
        var pool = HfConfig.SettlerNamePool.Value;
        // A one-name pool forces a clash on the second recruit, which gets " 2" appended.
        HfConfig.SettlerNamePool.Value = "Runa";
        try
        {
            var hearth = FoundSettlement(new Vector3(0f, 0f, 5f));
            Assert.Equal("Runa", Recruit(hearth).GetComponent<ZNetView>().GetZDO().GetString("hf_name"));
            Assert.Equal("Runa 2", Recruit(hearth).GetComponent<ZNetView>().GetZDO().GetString("hf_name"));
        }
        finally
        {
            HfConfig.SettlerNamePool.Value = pool;
        }

        // Another player's hearth: refused under OwnerOnly, opened where a ward permits or for everyone.
        var foreign = GameHost.Build("piece_hf_exiles_hearth", new Vector3(0f, 0f, -5f), null).GetComponent<ExilesHearth>();
        // Creator 2 differs from the local player's id 1, so this hearth belongs to someone else.
        foreign.GetComponent<Piece>().SetCreator(2L);
        // Interact still returns true while refusing: the refusal shows only as the can't-open
        // message.
        Assert.True(foreign.Interact(Player, false, false));
        Assert.Equal("$msg_cantopen", Player.m_messages.Last());
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        // These are the ward fields the game reads: switched on, with one permitted entry whose
        // player id is 1.
        ward.GetComponent<ZNetView>().GetZDO().Set("enabled", true);
        ward.GetComponent<ZNetView>().GetZDO().Set("permitted", 1);
        ward.GetComponent<ZNetView>().GetZDO().Set("pu_id0", 1L);
        try
        {
            HfConfig.SharedAccess.Value = SettlementAccessMode.WardPermitted;
            Assert.True(foreign.CanManage(1L));
            // Swapping the entry to id 3 drops player 1 from the ward's list, so WardPermitted
            // refuses.
            ward.GetComponent<ZNetView>().GetZDO().Set("pu_id0", 3L);
            Assert.False(foreign.CanManage(1L));
            HfConfig.SharedAccess.Value = SettlementAccessMode.Everyone;
            Assert.True(foreign.CanManage(1L));
        }
        finally
        {
            // Resets to OwnerOnly, the mode the refusal above ran under, even when an assertion
            // fails.
            HfConfig.SharedAccess.Value = SettlementAccessMode.OwnerOnly;
        }
    }
}
