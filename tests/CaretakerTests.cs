using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class CaretakerTests : WorldTest
{
    private static float Fuel(Component c) => Zdo(c).GetFloat("fuel", 0f);
    private static float Health(GameObject piece) => Zdo(piece.transform).GetFloat("health", 100f);
    private static Container Chest(Vector3 at) => Build("piece_chest_wood", at).GetComponent<Container>();

    private static T Fueled<T>(string prefab, Vector3 at, float fuel) where T : Component
    {
        var c = Build(prefab, at).GetComponent<T>();
        Zdo(c).Set("fuel", fuel);
        return c;
    }

    private static readonly (CaretakerTasks task, string key)[] Toggles =
    {
        (CaretakerTasks.RepairStructures, "$hf_caretaker_task_repair"), (CaretakerTasks.SortStorage, "$hf_caretaker_task_sort"),
        (CaretakerTasks.FuelFires, "$hf_caretaker_task_fires"), (CaretakerTasks.FuelMachines, "$hf_caretaker_task_machine_fuel"),
        (CaretakerTasks.LoadMachines, "$hf_caretaker_task_machine_input"), (CaretakerTasks.CollectOutputs, "$hf_caretaker_task_outputs"),
    };

    /// <summary>Early morning: a settlement at x with a bed and a chest marked intake for all roles (Ctrl+Use); the recruit,
    /// a Caretaker from the start, has its card open; breakfast, with no food about, is given up first.</summary>
    private static (SettlerController settler, Container intake, Vector3 home) Caretaker(float x)
    {
        RunToMorning();
        var at = new Vector3(x, 0f, 0f);
        Player.transform.position = at;
        var hearth = FoundSettlement(at + new Vector3(0f, 0f, 5f));
        Build("bed", at + new Vector3(-4f, 0f, 5f));
        var intake = Chest(at + new Vector3(3f, 0f, 3f));
        var settler = Recruit(hearth);
        MarkIntake(intake);
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        Host.ClickWhere(t => t.StartsWith(settler.PanelName));
        Host.RunFrames(1, 0.1f);
        Run(32f);
        return (settler, intake, hearth.transform.position);
    }

    private static void MarkIntake(Container chest)
    {
        MarkIntake(chest, Text("$hf_chest_intake_all"));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
    }

    /// <summary>Clicks the card's task toggles until exactly the wanted tasks are on.</summary>
    private static void Tasks(SettlerController s, CaretakerTasks wanted)
    {
        foreach (var (task, key) in Toggles)
        {
            bool on = s.CaretakerTaskEnabled(task);
            if (on == ((wanted & task) != 0)) continue;
            Host.Click((on ? "✓ " : "— ") + Text(key));
            Host.RunFrames(1, 0.1f);
        }
        Assert.Equal((int)wanted, Zdo(s).GetInt("hf_caretaker_tasks", -1));
    }

    private class Works { public GameObject Pole; public Smelter Smelter; public Fireplace Fire; public Container Intake, Sorted, Stones; }

    /// <summary>Pole health, smelter coal and ore, fire wood, resin sorted, stone left in the intake chest.</summary>
    private static string State(Works w) => $"{Health(w.Pole)} {Fuel(w.Smelter)} {Zdo(w.Smelter).GetInt("queued")} {Fuel(w.Fire)} {Count(w.Sorted, "$item_resin")} {Count(w.Intake, "$item_stone")}";

    /// <summary>A pole at half health, a smelter low on coal and ore, a fire low on wood, a chest set for resin and cooked
    /// meat, a chest holding stone, mixed items in the intake chest and three stones on the ground.</summary>
    private static Works Settle(Vector3 home, Container intake)
    {
        var w = new Works
        {
            Pole = Build("wood_pole2", home + new Vector3(6f, 0f, -6f)), Intake = intake,
            Smelter = Fueled<Smelter>("smelter", home + new Vector3(-6f, 0f, -6f), 2f),
            Fire = Fueled<Fireplace>("fire_pit", home + new Vector3(0f, 0f, -8f), 1f),
            Sorted = Chest(home + new Vector3(-3f, 0f, -2f)), Stones = Chest(home + new Vector3(-5f, 0f, -2f)),
        };
        Zdo(w.Pole.transform).Set("health", 50f);
        Player.transform.position = w.Sorted.transform.position;
        ChestSortRules.RequestSet(w.Sorted, new[] { "$item_resin", "$item_meat_cooked" }, true);
        Give(w.Stones.GetInventory(), "Stone", 1);
        foreach (var (item, n) in new[] { ("Coal", 20), ("CopperOre", 20), ("Wood", 20), ("Resin", 7), ("CookedMeat", 3), ("Stone", 4), ("Cultivator", 1) })
            Give(intake.GetInventory(), item, n);
        for (int i = 0; i < 3; i++) Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), home + new Vector3(8f + i * 0.3f, 0.2f, 2f), Quaternion.identity);
        return w;
    }

    [Fact]
    public void TheCaretakerKeepsTheSettlementRunning()
    {
        var (settler, intake, home) = Caretaker(2400f);
        Assert.Equal((int)SettlerRole.Caretaker, Zdo(settler).GetInt("hf_role"));
        Assert.Equal(CaretakerTasks.All, settler.EnabledCaretakerTasks);
        Give(settler.Inv, "Hammer", 1);
        var hammer = settler.Inv.GetAllItems().Single();
        var chair = Build("piece_chair", home + new Vector3(3f, 0f, -3f)).GetComponent<Chair>();
        var w = Settle(home, intake);

        // Stones brought in, the pole mended, the smelter filled to 75% (15 coal, 8 ore), the fire to 8, the goods sorted.
        Assert.True(RunUntil(() => Count(w.Sorted, "$item_meat_cooked") == 3, 120f));
        Assert.Equal("100 15 8 8 7 0", State(w));
        Assert.Equal((99f, "CopperOre", 8), (hammer.m_durability, Zdo(w.Smelter).GetString("item7"), Count(w.Stones, "$item_stone")));
        Assert.Equal(new[] { "$item_coal7", "$item_copperore12", "$item_wood13", "$item_cultivator1" },
            intake.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + i.m_stack));
        // Then it rests on the chair.
        Run(10f);
        Assert.Equal("$hf_status_caretaker_idle", Status(settler));
        Assert.InRange(Vector3.Distance(settler.transform.position, chair.m_attachPoint.position), 0f, 1.5f);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void EachTaskSwitchedOnInTurnDoesOnlyItsOwnPart()
    {
        var (settler, intake, home) = Caretaker(2600f);
        Tasks(settler, CaretakerTasks.None);
        Give(settler.Inv, "Hammer", 1);
        var w = Settle(home, intake);
        Run(20f);
        Assert.Equal("50 2 0 1 0 4", State(w));
        Assert.Equal("$hf_status_caretaker_idle", Status(settler));
        Assert.InRange(Vector3.Distance(settler.transform.position, home), 0f, 4f);

        var on = CaretakerTasks.None;
        foreach (var (task, after) in new[]
                 {
                     (CaretakerTasks.CollectOutputs, "50 2 0 1 0 7"), (CaretakerTasks.RepairStructures, "100 2 0 1 0 7"),
                     (CaretakerTasks.FuelMachines, "100 15 0 1 0 7"), (CaretakerTasks.LoadMachines, "100 15 8 1 0 7"),
                     (CaretakerTasks.FuelFires, "100 15 8 8 0 7"), (CaretakerTasks.SortStorage, "100 15 8 8 7 0"),
                 })
        {
            Tasks(settler, on |= task);
            Assert.True(RunUntil(() => State(w) == after, 60f), task + ": " + State(w));
            Run(10f);
            Assert.Equal(after, State(w));
        }
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void AtOrBelow35PercentIsFilledToward75FiveATrip()
    {
        var (settler, intake, home) = Caretaker(2800f);
        Give(intake.GetInventory(), "Coal", 30);
        Give(intake.GetInventory(), "CopperOre", 10);
        Give(intake.GetInventory(), "Wood", 10);
        // 7 of 20 coal and 3 of 10 ore are at 35%; 8 coal, 4 ore and 3.6 of 10 wood are above it.
        var (low, high) = (Fueled<Smelter>("smelter", home + new Vector3(-4f, 0f, -7f), 7f), Fueled<Smelter>("smelter", home + new Vector3(4f, 0f, -7f), 8f));
        foreach (var (sm, queued) in new[] { (low, 3), (high, 4) })
        {
            for (int i = 0; i < queued; i++) Zdo(sm).Set("item" + i, "CopperOre");
            Zdo(sm).Set("queued", queued);
        }
        var lowFire = Fueled<Fireplace>("fire_pit", home + new Vector3(-4f, 0f, -12f), 3.5f);
        var highFire = Fueled<Fireplace>("fire_pit", home + new Vector3(4f, 0f, -12f), 3.6f);
        int carried = 0;
        Assert.True(RunUntil(() => Fuel(lowFire) > 3.5f, 120f, () => carried = Mathf.Max(carried, settler.Inv.CountItems("$item_coal"))));
        Assert.True(RunUntil(() => Fuel(lowFire) >= 7.5f, 30f));
        Assert.Equal(5, carried);
        Assert.Equal((15f, 8, 7.5f), (Fuel(low), Zdo(low).GetInt("queued"), Fuel(lowFire)));
        Assert.Equal((8f, 4, 3.6f), (Fuel(high), Zdo(high).GetInt("queued"), Fuel(highFire)));

        // A low smelter with no coal left: the status names what is missing.
        intake.GetInventory().RemoveItem("$item_coal", intake.GetInventory().CountItems("$item_coal"));
        Zdo(low).Set("fuel", 0f);
        Run(6f);
        Assert.Equal("Missing Coal for Smelter", Status(settler));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void RepairWantsAHammerAndOnlyPiecesTheSettlerMayTouch()
    {
        var (settler, intake, home) = Caretaker(3000f);
        GameObject Pole(Vector3 offset, float health, bool byPlayer = true)
        {
            var pole = GameHost.Build("wood_pole2", home + offset, byPlayer ? Player : null);
            Zdo(pole.transform).Set("health", health);
            return pole;
        }
        var damaged = Pole(new Vector3(6f, 0f, -6f), 50f);
        // Its worn variant is an inactive child with a collider: the caretaker must still walk to the pole itself.
        var worn = new GameObject("worn", typeof(BoxCollider));
        worn.transform.SetParent(damaged.transform, false);
        worn.SetActive(false);
        Run(4f);
        Assert.Equal("$hf_status_caretaker_need_hammer", Status(settler));

        // Left alone: a piece no player built, one at 95%, one beyond the work radius, one on a ship, one in a foreign ward.
        var untouched = new List<GameObject>
        {
            Pole(new Vector3(-6f, 0f, -6f), 50f, false), Pole(new Vector3(0f, 0f, -6f), 95f),
            Pole(new Vector3(HfConfig.WorkRadius.Value + 2f, 0f, 0f), 50f), Pole(new Vector3(-8f, 0f, -12f), 50f),
            Pole(new Vector3(8f, 0f, -14f), 50f),
        };
        var ship = new GameObject("Karve", typeof(Ship));
        untouched[3].transform.SetParent(ship.transform, true);
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = untouched[4].transform.position;
        ward.GetComponent<PrivateArea>().m_radius = 2f;
        Zdo(ward.transform).Set("enabled", true);

        // A broken hammer is mended at the workbench first, then used.
        Build("piece_workbench", home + new Vector3(-6f, 0f, 0f));
        Give(settler.Inv, "Hammer", 1);
        var hammer = settler.Inv.GetAllItems().Single();
        hammer.m_durability = 0f;
        var seen = new HashSet<string>();
        Assert.True(RunUntil(() => Health(damaged) == 100f, 60f, () => seen.Add(Status(settler))));
        Assert.Contains("$hf_status_repair", seen);
        Assert.InRange(Vector3.Distance(settler.transform.position, damaged.transform.position), 0f, 3f);
        Assert.Equal(99f, hammer.m_durability);
        Run(20f);
        Assert.Equal(new[] { 50f, 95f, 50f, 50f, 50f }, untouched.Select(Health));
        Assert.Equal(99f, hammer.m_durability);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SortingPicksAnAcceptingChestAndTakesBackWhatCannotBePlaced()
    {
        var (settler, intake, home) = Caretaker(3200f);
        Container At(float dx, string held, string[] rules = null)
        {
            var c = Chest(home + new Vector3(dx, 0f, -4f));
            if (held != null) Give(c.GetInventory(), held, 1);
            Player.transform.position = c.transform.position;
            if (rules != null) ChestSortRules.RequestSet(c, rules, true);
            return c;
        }
        // For resin: another intake chest holding some, a chest set for resin with only empty slots, and one holding a
        // part stack (chosen). Wood goes nowhere: its chest keeps an explicit empty list. A cultivator is never sorted.
        var otherIntake = At(-6f, "Resin");
        MarkIntake(otherIntake);
        var (empty, partial) = (At(-3f, null, new[] { "$item_resin" }), At(0f, "Resin"));
        At(3f, "Wood", new string[0]);
        var stoneChest = At(6f, null, new[] { "$item_stone" });
        foreach (var (item, n) in new[] { ("Resin", 10), ("Wood", 5), ("Stone", 3), ("Cultivator", 1) }) Give(intake.GetInventory(), item, n);

        Assert.True(RunUntil(() => Count(partial, "$item_resin") == 11, 60f));
        Assert.Equal((1, 0), (Count(otherIntake, "$item_resin"), Count(empty, "$item_resin")));

        // The stone chest fills up while the stones are on their way: they go back to the intake chest.
        Assert.True(RunUntil(() => settler.Inv.CountItems("$item_stone") == 3, 30f));
        for (int i = 0; i < 10; i++) Give(stoneChest.GetInventory(), "Coal", 50);
        var seen = new HashSet<string>();
        Assert.True(RunUntil(() => Count(intake, "$item_stone") == 3, 30f, () => seen.Add(Status(settler))));
        Assert.Contains("$hf_status_caretaker_sort_return", seen);
        Run(10f);
        Assert.Equal(0, settler.Inv.CountItems("$item_stone"));
        Assert.Equal(new[] { "$item_wood5", "$item_cultivator1", "$item_stone3" },
            intake.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + i.m_stack));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SortCargoThatCannotGoBackWaitsWhileOtherWorkGoesOn()
    {
        var (settler, intake, home) = Caretaker(3400f);
        var stoneChest = Chest(home + new Vector3(6f, 0f, -4f));
        Player.transform.position = stoneChest.transform.position;
        ChestSortRules.RequestSet(stoneChest, new[] { "$item_stone" }, true);
        Give(intake.GetInventory(), "Stone", 3);
        Assert.True(RunUntil(() => settler.Inv.CountItems("$item_stone") == 3, 30f));
        // Both chests fill up while the stones are on their way, and a fire burns low: it is fuelled from the intake chest.
        for (int i = 0; i < 10; i++)
        {
            Give(stoneChest.GetInventory(), "Coal", 50);
            Give(intake.GetInventory(), "Wood", 50);
        }
        var fire = Fueled<Fireplace>("fire_pit", home + new Vector3(0f, 0f, -8f), 1f);
        Assert.True(RunUntil(() => Fuel(fire) >= 7f, 60f), Status(settler));
        Assert.Equal(3, settler.Inv.CountItems("$item_stone"));
        // Once the intake chest has room, the stones go back.
        intake.GetInventory().RemoveItem(intake.GetInventory().GetAllItems().Last(), 50);
        Assert.True(RunUntil(() => Count(intake, "$item_stone") == 3, 30f));
        Assert.Empty(Host.Errors);
    }
}
