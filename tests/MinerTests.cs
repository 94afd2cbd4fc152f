using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class MinerTests : WorldTest
{
    [Fact]
    public void MiningBreaksTheDepositThenTheRockAndHaulsOreAndStone()
    {
        var (settler, chest, home) = Worker(1300f, SettlerRole.Miner);
        Run(3f);
        Assert.Equal("$hf_status_need_pick", Status(settler));
        Give(settler.Inv, "PickaxeAntler", 1);
        var pick = settler.Inv.GetAllItems().Single();
        // The rock lies nearer, but a deposit goes first.
        var rock = Place("Rock_destructible", home + new Vector3(-5f, 0f, -8f));
        var deposit = Place("rock4_copper", home + new Vector3(10f, 0f, -12f));
        for (int i = 0; i < 3; i++) Place("Stone", home + new Vector3(4f + i * 0.3f, 0.2f, -6f));
        var resin = Place("Resin", home + new Vector3(5f, 0.2f, -6f));
        var seen = new HashSet<string>();

        Assert.True(RunUntil(() => !deposit, 60f, settler, seen));
        Assert.True(rock);
        Assert.True(RunUntil(() => Count(chest, "$item_stone") == 8, 60f, settler, seen));
        // Each of the deposit's three areas left copper ore and stone, the rock two stone.
        Assert.Equal(3, Count(chest, "$item_copperore"));
        Assert.False(rock);
        Assert.True(resin);
        Assert.Contains("$hf_status_mining", seen);
        Assert.DoesNotContain("$hf_status_need_better_pick", seen);
        Assert.True(settler.Inv.NrOfItems() == 1 && pick.m_equipped);
        Assert.InRange(pick.m_durability, 80f, 95f);
        Run(3f);
        Assert.Equal("$hf_status_no_rock", Status(settler));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void RocksFollowTierFiltersAndBannersAndOnlyOreIsTaken()
    {
        var (settler, chest, home) = Worker(1400f, SettlerRole.Miner);
        Give(settler.Inv, "PickaxeAntler", 1);
        var pick = settler.Inv.GetAllItems().Single();

        // A silver vein wants a better pick than the antler one: it says so and does not swing.
        var vein = Place("silvervein", home + new Vector3(6f, 0f, -8f));
        Run(5f);
        Assert.Equal("$hf_status_need_better_pick", Status(settler));
        Assert.Equal(100f, pick.m_durability);
        Assert.Equal(90f, vein.GetComponent<MineRock5>().m_hitAreas.Sum(a => a.m_health));
        Object.Destroy(vein);

        // Copper switched off on the card: a copper deposit and copper ore are left; silver ore and stone are taken,
        // wood is no ore.
        Host.Click("✓ " + Text("$hf_f_copper"));
        Host.RunFrames(1, 0.1f);
        var deposit = Place("rock4_copper", home + new Vector3(-6f, 0f, -8f));
        var drops = new[] { "CopperOre", "SilverOre", "Stone", "Wood" }
            .Select((name, i) => Place(name, home + new Vector3(4f + 3f * i, 0.2f, -10f))).ToArray();
        Assert.True(RunUntil(() => Count(chest, "$item_silverore") == 1 && Count(chest, "$item_stone") == 1, 40f));
        Assert.True(drops[0] && drops[3] && deposit);
        Assert.Equal(0, Count(chest, "$item_copperore"));
        Assert.True(RunUntil(() => Status(settler) == "$hf_status_no_rock", 10f));

        // A rock beyond the work radius is left until a miner banner stands beside it.
        var far = home + new Vector3(0f, 0f, -60f);
        var rock = Place("Rock_destructible", far);
        Run(5f);
        Assert.True(rock);
        Build("piece_hf_miner_banner", far + new Vector3(3f, 0f, 0f));
        Assert.True(RunUntil(() => !rock, 60f));
        Assert.True(RunUntil(() => Count(chest, "$item_stone") == 3, 60f));
        Assert.True(deposit);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ABrokenPickIsMendedAtTheWorkbench()
    {
        var (settler, chest, home) = Worker(1500f, SettlerRole.Miner);
        Build("piece_workbench", home + new Vector3(-6f, 0f, -6f));
        Give(settler.Inv, "PickaxeAntler", 1);
        var pick = settler.Inv.GetAllItems().Single();
        pick.m_durability = 0f;
        var seen = new HashSet<string>();
        Assert.True(RunUntil(() => pick.m_durability == pick.GetMaxDurability(), 30f, settler, seen));
        Assert.Contains("$hf_status_repair", seen);
        Assert.InRange(Vector3.Distance(settler.transform.position, home + new Vector3(-6f, 0f, -6f)), 0f, 3f);
        Assert.Empty(Host.Errors);
    }
}
