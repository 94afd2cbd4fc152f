/*
 * These tests set up a forager or a hunter settler with a home and a chest, and place plants or
 * creatures around it. Each runs the world until a condition holds, then checks what was picked or
 * killed, what reached the chest, the settler's status key and that the host logged no errors.
 * Worker reopens the resident's card after the shared setup, and Toggle clicks filter buttons on
 * that open card, so Toggle only works after Worker. Two tests change a shared config value and
 * restore it in finally.
 */
using System.Collections.Generic;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class ForageHuntTests : WorldTest
{
    /// <summary>
    /// Both helpers return the component of the placed object that the assertions read.
    /// </summary>
    private static Character Creature(string prefab, Vector3 at) => Place(prefab, at).GetComponent<Character>();
    private static Pickable Plant(string prefab, Vector3 at) => Place(prefab, at).GetComponent<Pickable>();

    /// <summary>As the shared Worker, with the resident's card open again for its filters.</summary>
    private static new (SettlerController settler, Container chest, Vector3 home) Worker(float x, SettlerRole role)
    {
        // The shared setup runs first, and one second of world time passes before the card is
        // clicked by its label, which begins with the settler's PanelName.
        var worker = WorldTest.Worker(x, role);
        Run(1f);
        Host.ClickWhere(t => t.StartsWith(worker.settler.PanelName));
        // One frame lets the opened card draw before Toggle clicks its buttons.
        Host.RunFrames(1, 0.1f);
        return worker;
    }

    /// <summary>Switches a gather filter on the open card.</summary>
    private static void Toggle(string filter, bool on)
    {
        // The button label shows the current state: an off filter reads "— " plus its localized
        // name, and an on filter reads "✓ ". Switching on therefore clicks the dash label;
        // Toggle("$hf_f_berries", false) clicks "✓ " plus the localized berries text.
        Host.Click((on ? "— " : "✓ ") + Text(filter));
        Host.RunFrames(1, 0.1f);
    }

    [Fact]
    public void ForagerPicksTheWildAndLeavesTheFieldAlone()
    {
        var (settler, chest, home) = Worker(5100f, SettlerRole.Forager);
        var mushroom = Plant("Pickable_Mushroom", home + new Vector3(8f, 0f, -8f));
        var bush = Plant("RaspberryBush", home + new Vector3(-9f, 0f, -10f));
        var field = Build("piece_hf_farm_marker", home + new Vector3(0f, 0f, -20f));
        // The carrot stands inside the field marker's area, so it counts as a crop, not as forage.
        var carrot = Plant("Pickable_Carrot", field.transform.position + new Vector3(2f, 0f, 1f));
        var seen = new HashSet<string>();

        Assert.True(RunUntil(() => Count(chest, "$item_raspberries") == 1 && Count(chest, "$item_mushroomcommon") == 1, 120f, settler, seen));
        Assert.True(mushroom.GetPicked() && bush.GetPicked());
        Assert.False(carrot.GetPicked());
        Assert.Contains("$hf_status_foraging", seen);
        // Three more seconds let it find nothing left; an empty inventory shows that every pick
        // was hauled.
        Run(3f);
        Assert.Equal("$hf_status_no_forage", Status(settler));
        Assert.Equal(0, settler.Inv.NrOfItems());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ForageIsWildInTheWorkAreaOutsideFieldsAndAllowedByTheFilters()
    {
        var (settler, chest, home) = Worker(5300f, SettlerRole.Forager);
        var field = Build("piece_hf_farm_marker", home + new Vector3(0f, 0f, -18f));
        var fieldBush = Plant("RaspberryBush", field.transform.position + new Vector3(2f, 0f, 2f));
        var carrot = Plant("Pickable_Carrot", home + new Vector3(-12f, 0f, -6f));
        var far = Plant("Pickable_Mushroom", home + new Vector3(0f, 0f, 45f));
        var bush = Plant("RaspberryBush", home + new Vector3(10f, 0f, -6f));
        // With berries off, the wild bush is excluded too, so no forage is left at first.
        Toggle("$hf_f_berries", false);
        // A bush in a field, a crop of the cultivator outside any field, a mushroom beyond the work radius, berries off.
        Run(15f);
        Assert.Equal("$hf_status_no_forage", Status(settler));
        // A hunter's banner by the mushroom does not widen a forager's area; a forager's banner does.
        Build("piece_hf_hunter_banner", home + new Vector3(0f, 0f, 40f));
        Run(5f);
        Assert.False(far.GetPicked());
        Build("piece_hf_forager_banner", home + new Vector3(0f, 0f, 40f));
        Assert.True(RunUntil(() => far.GetPicked(), 60f));
        Toggle("$hf_f_berries", true);
        Assert.True(RunUntil(() => bush.GetPicked(), 60f));
        Assert.True(RunUntil(() => Count(chest, "$item_raspberries") == 1 && Count(chest, "$item_mushroomcommon") == 1, 60f));
        Run(5f);
        // The field bush and the off-field carrot stay unpicked even after every allowed plant is
        // gone.
        Assert.False(fieldBush.GetPicked() || carrot.GetPicked());
        Assert.Equal("$hf_status_no_forage", Status(settler));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ForagerHaulsAtTheThresholdAndGathersOnlyNearItsPicks()
    {
        // The configured value is saved so that finally can put it back.
        var threshold = HfConfig.DepositThreshold.Value;
        try
        {
            HfConfig.DepositThreshold.Value = 2;
            var (settler, chest, home) = Worker(5400f, SettlerRole.Forager);
            var first = Plant("Pickable_Mushroom", home + new Vector3(4f, 0f, -8f));
            var second = Plant("Pickable_Mushroom", home + new Vector3(-8f, 0f, -14f));
            var near = Place("Raspberry", home + new Vector3(8f, 0.2f, -10f));
            var loose = Place("Raspberry", home + new Vector3(-20f, 0.2f, 12f));

            // The first pick and the raspberry lying by it make two: hauled before the second is picked.
            Assert.True(RunUntil(() => chest.GetInventory().NrOfItems() > 0, 60f));
            Assert.Equal(1, Count(chest, "$item_mushroomcommon"));
            Assert.Equal(1, Count(chest, "$item_raspberries"));
            Assert.True(first.GetPicked() && !near);
            Assert.False(second.GetPicked());
            // Nothing left to pick: the single mushroom is hauled; the raspberry far from every pick stays.
            Assert.True(RunUntil(() => Count(chest, "$item_mushroomcommon") == 2, 60f));
            Run(3f);
            Assert.Equal("$hf_status_no_forage", Status(settler));
            Assert.True(loose);
            Assert.Equal(1, Count(chest, "$item_raspberries"));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.DepositThreshold.Value = threshold;
        }
    }

    [Fact]
    public void HunterShootsTheGameHaulsTheDropsAndLeavesTheTamedAlone()
    {
        var (settler, chest, home) = Worker(5200f, SettlerRole.Hunter);
        Give(settler.Inv, "Bow", 1);
        Give(settler.Inv, "ArrowWood", 5);
        // There are 45 arrows in all: 5 carried and 40 in the chest.
        Give(chest.GetInventory(), "ArrowWood", 40);
        var boar = Creature("Boar", home + new Vector3(12f, 0f, -14f));
        var deer = Creature("Deer", home + new Vector3(-14f, 0f, -12f));
        var pet = Creature("Boar", home + new Vector3(2f, 0f, -10f));
        pet.SetTamed(true);
        var seen = new HashSet<string>();

        Assert.True(RunUntil(() => Count(chest, "$item_deerhide") == 1 && Count(chest, "$item_leatherscraps") == 1, 120f, settler, seen));
        // One raw meat drops from the boar and one from the deer.
        Assert.Equal(2, Count(chest, "$item_meat_raw"));
        Assert.False(boar || deer);
        // The tamed boar still exists and is alive, so it was never shot.
        Assert.True(pet && !pet.IsDead());
        Assert.Contains("$hf_status_stalking", seen);
        Assert.Contains("$hf_status_collect_game", seen);
        Run(3f);
        Assert.Equal("$hf_status_no_prey", Status(settler));
        // The arrows are topped up to 30 from the chest, at most once a minute; the shots spent two.
        Assert.True(RunUntil(() => settler.Inv.CountItems("$item_arrow_wood") == 30, 60f));
        // Worked count: two shots leave 3 of the 5 carried arrows, topping up to 30 takes 27 from
        // the chest, and 40 − 27 = 13 = 45 − 30 − 2.
        Assert.Equal(45 - 30 - 2, Count(chest, "$item_arrow_wood"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void PreyIsGameInTheWorkAreaNotBossNorEventAndAllowedByTheFilters()
    {
        var (settler, _, home) = Worker(5500f, SettlerRole.Hunter);
        Give(settler.Inv, "Bow", 1);
        Give(settler.Inv, "ArrowWood", 30);
        Toggle("$hf_f_boar", false);
        var boss = Creature("Deer", home + new Vector3(10f, 0f, -10f));
        // Each deer, and the greydwarf, is excluded for its own reason: the boss flag, the
        // event-creature flag, not being game, being beyond the radius, or (for the boar) being
        // filtered off.
        boss.m_boss = true;
        var raider = Creature("Deer", home + new Vector3(-10f, 0f, -10f));
        raider.GetComponent<MonsterAI>().SetEventCreature(true);
        var greydwarf = Creature("Greydwarf", home + new Vector3(0f, 0f, -22f));
        var boar = Creature("Boar", home + new Vector3(14f, 0f, 0f));
        var far = Creature("Deer", home + new Vector3(0f, 0f, 45f));
        Run(15f);
        Assert.Equal("$hf_status_no_prey", Status(settler));
        // Thirty arrows still carried means no shot was fired at any excluded creature.
        Assert.Equal(30, settler.Inv.CountItems("$item_arrow_wood"));

        // A hunter's banner by the far deer brings it into the area; the boar switched back on is hunted too.
        Build("piece_hf_hunter_banner", home + new Vector3(8f, 0f, 40f));
        Assert.True(RunUntil(() => !far, 90f));
        Toggle("$hf_f_boar", true);
        Assert.True(RunUntil(() => !boar, 90f));
        Run(5f);
        // The boss, the raider and the greydwarf all still exist after the allowed prey are gone.
        Assert.True(boss && raider && greydwarf);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void HunterBreaksOffBelow45PercentAndResumesAt80()
    {
        var regen = HfConfig.HealthRegen.Value;
        try
        {
            // Set for this test so the climb from 44% to 80% fits in the waits below; restored in
            // finally.
            HfConfig.HealthRegen.Value = 60f;
            var (settler, _, home) = Worker(5600f, SettlerRole.Hunter);
            Give(settler.Inv, "Bow", 1);
            Give(settler.Inv, "ArrowWood", 30);
            // A wound takes it to 44%.
            var body = settler.Char;
            var wound = new HitData();
            // Blunt damage of 0.56 × max leaves 44%: with 200 max, 112 damage leaves 88, just
            // under the 45% mark of 90.
            wound.m_damage.m_blunt = body.GetMaxHealth() * 0.56f;
            body.Damage(wound);
            // Alerted game is hunted without sneaking.
            var deer = Creature("Deer", home + new Vector3(8f, 0f, -12f));
            deer.GetBaseAI().SetAlerted(true);
            // It rests while it heals, past 45% and up to 79%; at 80% it goes for the deer.
            var seen = new HashSet<string>();
            // The wait stops at 79%, one point short of the resume mark, so the status must still
            // be recovering and no hunting status may have shown.
            Assert.True(RunUntil(() => body.GetHealth() >= body.GetMaxHealth() * 0.79f, 90f, settler, seen));
            Assert.Equal("$hf_status_hunt_recovering", Status(settler));
            Assert.DoesNotContain("$hf_status_hunting", seen);
            Assert.True(deer && !deer.IsDead());
            seen.Clear();
            // After recovery, the deer must be gone within 30 s; since it is alerted, hunting
            // shows and stalking does not.
            Assert.True(RunUntil(() => !deer, 30f, settler, seen));
            Assert.Contains("$hf_status_hunting", seen);
            Assert.DoesNotContain("$hf_status_stalking", seen);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.HealthRegen.Value = regen;
        }
    }
}
