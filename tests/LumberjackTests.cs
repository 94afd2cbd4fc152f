using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class LumberjackTests : WorldTest
{
    [Fact]
    public void CuttingFellsEverythingAndHaulsTheWood()
    {
        var (settler, chest, home) = Worker(300f, SettlerRole.Lumberjack);
        Give(settler.Inv, "AxeStone", 1);
        var axe = settler.Inv.GetAllItems().Single();
        var tree = Place("Beech1", home + new Vector3(10f, 0f, -10f));
        var log = Place("beech_log", home + new Vector3(-8f, 0f, -10f));
        var stump = Place("Beech_Stub", home + new Vector3(0f, 0f, -15f));
        for (int i = 0; i < 3; i++) Place("Wood", home + new Vector3(5f + i * 0.3f, 0.2f, -7f));
        // Other material is taken only where this lumberjack felled something.
        Place("Resin", home + new Vector3(11f, 0.2f, -9f));
        var farResin = Place("Resin", home + new Vector3(0f, 0.2f, 20f));

        Assert.True(RunUntil(() => Count(chest, "$item_wood") == 15, 150f));
        // 3 drops, the log's 4 and the stub's 2, then the tree's own log (4) and stub (2); the tree dropped a seed.
        Assert.Equal(1, Count(chest, "$item_beech_seeds"));
        Assert.Equal(1, Count(chest, "$item_resin"));
        Assert.True(farResin);
        Assert.False(tree || log || stump);
        Assert.True(settler.Inv.NrOfItems() == 1 && axe.m_equipped);
        Assert.InRange(axe.m_durability, 85f, 95f);
        Run(3f);
        Assert.Equal("$hf_status_no_tree", Status(settler));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void PlantingFetchesSeedsAndPlantsSaplingsAwayFromTheHearth()
    {
        var (settler, chest, home) = Worker(400f, SettlerRole.Lumberjack);
        Host.Click(Text("$hf_lumber_mode_plant"));
        Host.RunFrames(1, 0.1f);
        Assert.Equal((int)LumberjackWorkMode.PlantSeeds, Zdo(settler).GetInt("hf_lumberjack_mode"));
        Give(chest.GetInventory(), "BeechSeeds", 10);
        var seen = new HashSet<string>();
        List<Plant> Saplings() => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Where(p => Vector3.Distance(p.transform.position, home) < 40f).ToList();

        int carried = 0;
        Assert.True(RunUntil(() =>
        {
            carried = Mathf.Max(carried, settler.Inv.CountItems("$item_beech_seeds"));
            return Saplings().Count == 10;
        }, 200f, settler, seen));
        Assert.Equal(8, carried);
        Assert.Contains("$hf_status_lumber_fetch_seeds", seen);
        Assert.Equal(0, Count(chest, "$item_beech_seeds"));
        Assert.Equal(0, settler.Inv.CountItems("$item_beech_seeds"));
        var control = Place("Beech_Sapling", home + new Vector3(0f, 0f, 45f)).GetComponent<Plant>();
        // As after a reload, each sapling has its prefab's need for cultivated ground again.
        foreach (var sapling in Saplings()) sapling.m_needCultivatedGround = true;
        Run(12f);
        foreach (var sapling in Saplings())
        {
            Assert.True(Zdo(sapling).GetBool("hf_lumber_replant"));
            Assert.Equal(1L, sapling.GetComponent<Piece>().GetCreator());
            Assert.InRange(Utils.DistanceXZ(sapling.transform.position, home), HfConfig.LumberjackHearthClearance.Value, HfConfig.WorkRadius.Value);
            // Off cultivated ground it stays healthy; the control sapling, planted without the mark, does not.
            Assert.Equal(Plant.Status.Healthy, sapling.GetStatus());
            Assert.DoesNotContain(Saplings(), p => p != sapling && Vector3.Distance(p.transform.position, sapling.transform.position) < 4.2f);
        }
        Assert.Equal(Plant.Status.NotCultivated, control.GetStatus());
        Run(5f);
        Assert.Equal("$hf_status_lumber_no_seeds", Status(settler));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void TargetsGoLogsStumpsTreesAndRefusalsFollowTierFilterAndDamage()
    {
        var (settler, chest, home) = Worker(500f, SettlerRole.Lumberjack);
        Give(settler.Inv, "AxeStone", 1);
        var axe = settler.Inv.GetAllItems().Single();
        // The tree stands nearest, the log farthest: the order is by kind, not by distance.
        var targets = new[]
        {
            Place("beech_log", home + new Vector3(-12f, 0f, -14f)), Place("Beech_Stub", home + new Vector3(10f, 0f, -10f)),
            Place("Beech1", home + new Vector3(0f, 0f, -8f)),
        };
        var felled = new List<int>();
        Assert.True(RunUntil(() =>
        {
            for (int i = 0; i < targets.Length; i++) if (!targets[i] && !felled.Contains(i)) felled.Add(i);
            return felled.Count == 3;
        }, 120f));
        Assert.Equal(new[] { 0, 1, 2 }, felled);
        Assert.True(RunUntil(() => Status(settler) == "$hf_status_no_tree", 90f));

        // A stump that takes no axe damage: three swings that do nothing, then it is let be for a while.
        var tough = Place("Beech_Stub", home + new Vector3(0f, 0f, -10f)).GetComponent<Destructible>();
        tough.m_damages.m_chop = tough.m_damages.m_slash = HitData.DamageModifier.Immune;
        var seen = new HashSet<string>();
        float before = axe.m_durability;
        Assert.True(RunUntil(() => seen.Contains("$hf_status_need_better_axe"), 30f, settler, seen));
        float after = axe.m_durability;
        Assert.Equal(before - 3f, after, 3);
        Run(10f);
        Assert.Equal(after, axe.m_durability);
        Assert.Equal("$hf_status_no_tree", Status(settler));
        Assert.True(tough);
        Object.Destroy(tough.gameObject);

        // Beech switched off on the card: a beech is left standing.
        Host.Click("✓ " + Text("$hf_f_beech"));
        Host.RunFrames(1, 0.1f);
        var beech = Place("Beech1", home + new Vector3(6f, 0f, -8f));
        Run(5f);
        Assert.Equal("$hf_status_no_tree", Status(settler));
        // A birch wants a bronze axe: the stone axe's lumberjack says so and does not swing.
        var birch = Place("Birch1", home + new Vector3(-6f, 0f, -8f));
        float durability = axe.m_durability;
        Run(5f);
        Assert.Equal("$hf_status_need_better_axe", Status(settler));
        Assert.True(beech && birch);
        Assert.Equal(durability, axe.m_durability);

        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void DepositThresholdAxeRepairAndNoAxe()
    {
        var threshold = HfConfig.DepositThreshold.Value;
        try
        {
            var (settler, chest, home) = Worker(600f, SettlerRole.Lumberjack);
            Build("piece_workbench", home + new Vector3(-6f, 0f, -6f));
            Run(3f);
            Assert.Equal("$hf_status_need_axe", Status(settler));

            // A broken axe: taken to the workbench near home and mended there.
            Give(settler.Inv, "AxeStone", 1);
            var axe = settler.Inv.GetAllItems().Single();
            axe.m_durability = 0f;
            var seen = new HashSet<string>();
            Assert.True(RunUntil(() => axe.m_durability == axe.GetMaxDurability(), 30f, settler, seen));
            Assert.Contains("$hf_status_repair", seen);
            Assert.InRange(Vector3.Distance(settler.transform.position, home + new Vector3(-6f, 0f, -6f)), 0f, 3f);

            // Three carried pieces of wood reach the threshold: hauled before the tree beside them is touched.
            HfConfig.DepositThreshold.Value = 3;
            var tree = Place("Beech1", home + new Vector3(6f, 0f, -12f));
            for (int i = 0; i < 4; i++) Place("Wood", home + new Vector3(4f + i * 0.3f, 0.2f, -10f));
            Assert.True(RunUntil(() => Count(chest, "$item_wood") >= 3, 60f));
            Assert.Equal(60f, Zdo(tree.transform).GetFloat("health", 60f));
            Assert.True(RunUntil(() => !tree, 60f));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.DepositThreshold.Value = threshold;
        }
    }
}
