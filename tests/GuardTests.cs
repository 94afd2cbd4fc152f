using System;
using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class GuardTests : WorldTest
{
    private static readonly Vector3 Base = new Vector3(2000f, 0f, 2000f);
    private const string Patrolling = "$hf_status_patrolling", Guarding = "$hf_status_guarding";

    // Off shift a guard lives as an idle resident, who may sit down for company.
    private static readonly string[] Idle = { "$hf_status_idle", "$hf_status_socializing" };
    private static Inventory Inv(SettlerController s) => s.GetComponent<Humanoid>().GetInventory();
    private static float FromHome(Vector3 p) => Utils.DistanceXZ(p, Base);
    private static string L(string key) => Localization.instance.Localize(key);
    private static void Press(string text) { Host.Click(text); Host.RunFrames(1, 0.1f); }
    private static void PressNth(string text, int nth) { int n = 0; Host.ClickWhere(t => t == text && ++n == nth); Host.RunFrames(1, 0.1f); }
    private static void Close() { Host.Press(KeyCode.Escape); Host.RunFrames(1, 0.1f); }
    private static double SecondsLeft(ExilesHearth h) => (Zdo(h).GetLong("hf_defense_threat_until") - DateTime.UtcNow.Ticks) / 1e7;

    /// <summary>Runs the world, in half-second frames, until the clock shows the given hour.</summary>
    private static void RunTo(float hour) => Run((hour / 24f - EnvMan.instance.GetDayFraction() + 1f) % 1f * EnvMan.instance.m_dayLengthSec, 0.5f);

    /// <summary>Founds the hearth with a bed for each of the residents it recruits; the panel stays open.</summary>
    private static (ExilesHearth, SettlerController[]) Settle(int residents)
    {
        Player.transform.position = Base + Vector3.back * 3f;
        var hearth = FoundSettlement(Base);
        for (int i = 0; i < residents; i++) Build("bed", Base + new Vector3(-4f + 4f * i, 0f, 6f));
        return (hearth, Enumerable.Range(0, residents).Select(_ => Recruit(hearth)).ToArray());
    }

    /// <summary>On the resident's card: the Guard role, then the shift hours stepped up from 06 → 22 with their "+" buttons.</summary>
    private static void MakeGuard(SettlerController s, int start = 6, int end = 22)
    {
        Host.ClickWhere(t => t.StartsWith(s.PanelName + "\n"));
        Host.RunFrames(1, 0.1f);
        Press(SettlerController.RoleLabel(SettlerRole.Guard));
        for (int i = 6; i != start; i = (i + 1) % 24) PressNth("+", 1);
        for (int i = 22; i != end; i = (i + 1) % 24) PressNth("+", 2);
        Assert.Equal((start, end), (Zdo(s).GetInt("hf_guard_shift_start"), Zdo(s).GetInt("hf_guard_shift_end")));
    }

    private static Vector3[] PatrolPoints(params (float x, float z)[] at) =>
        at.Select(p => Build("piece_hf_patrol_point", Base + new Vector3(p.x, 0f, p.z)).transform.position).ToArray();

    /// <summary>Runs on and gives, per guard, the places where it stood keeping watch.</summary>
    private static List<Vector3>[] Dwells(float seconds, params SettlerController[] guards)
    {
        var seen = guards.Select(_ => new List<Vector3>()).ToArray();
        for (float t = 0f; t < seconds; t += 0.5f, Run(0.5f, 0.5f))
            for (int i = 0; i < guards.Length; i++)
                if (Status(guards[i]) == Guarding) seen[i].Add(guards[i].transform.position);
        return seen;
    }

    /// <summary>Every dwell is at one of the points, and each point had a dwell.</summary>
    private static void AssertWalked(IEnumerable<Vector3> dwells, params Vector3[] points)
    {
        var at = dwells.Select(d => points.Single(p => Utils.DistanceXZ(p, d) < 2.5f)).Distinct();
        Assert.Equal(points.OrderBy(p => p.x), at.OrderBy(p => p.x));
    }

    private static Humanoid Greydwarf(float x, float z) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Base + new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Humanoid>();

    private static WearNTear Wall(float x, Player builder) => GameHost.Build("woodwall", Base + new Vector3(x, 0f, 8f), builder).GetComponent<WearNTear>();

    private static HitData Hit(Character attacker, float damage)
    {
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = damage } };
        hit.SetAttacker(attacker);
        return hit;
    }

    [Fact]
    public void TwoGuardsWalkTheirShiftAndDefendTheSettlement()
    {
        RunTo(8.8f);
        var (hearth, guards) = Settle(2);
        SettlerController swordsman = guards[0], archer = guards[1];
        MakeGuard(swordsman, 10, 12);
        MakeGuard(archer, 10, 12);
        Give(Inv(swordsman), "SwordBronze", 1);
        Give(Inv(archer), "Bow", 1);
        Give(Inv(archer), "ArrowWood", 10);
        var chest = Build("piece_chest_wood", Base + new Vector3(3f, 0f, -4f)).GetComponent<Container>();
        Give(chest.GetInventory(), "ArrowWood", 40);
        var points = PatrolPoints((15f, 0f), (-12f, 10f), (0f, -16f));
        var wall = Wall(8f, Player);
        Close();

        // Before 10:00 they are off duty and stay at home; they remain guards.
        RunTo(9.95f);
        Assert.All(guards, g => Assert.DoesNotContain(Status(g), new[] { Patrolling, Guarding }));
        Assert.All(guards, g => Assert.InRange(FromHome(g.transform.position), 0f, 4f));
        Assert.All(guards, g => Assert.Equal((int)SettlerRole.Guard, Zdo(g).GetInt("hf_role")));

        // On shift each walks the hearth's three patrol points, dwelling at each; the archer tops up to 30 arrows.
        var dwells = Dwells(70f, guards);
        AssertWalked(dwells[0], points);
        AssertWalked(dwells[1], points);
        Assert.Equal(30, Inv(archer).CountItems("$item_arrow_wood"));
        Assert.Equal(20, chest.GetInventory().CountItems("$item_arrow_wood"));

        // A greydwarf strikes the wall: the settlement is under attack for 12 s, both guards take it on, arrows bring it down.
        var enemy = Greydwarf(10f, 10f);
        wall.Damage(Hit(enemy, 20f));
        Assert.Equal(80f, Zdo(wall).GetFloat("health"));
        Assert.InRange(SecondsLeft(hearth), 11.5, 12.0);
        Run(0.5f);
        Assert.All(guards, g => Assert.Same(enemy, g.Ai.m_targetCreature));
        Run(3f);
        Assert.True(enemy == null);
        Assert.InRange(Inv(archer).CountItems("$item_arrow_wood"), 0, 29);

        // While it lasts they hold near their post instead of walking the route; after it they patrol again.
        // (An archer short of arrows may first fetch more from the chest nearby.)
        for (int i = 0; i < 110 && !guards.All(g => Status(g) == Guarding); i++) Host.RunFrames(1, 0.1f);
        Assert.All(guards, g => Assert.Equal(Guarding, Status(g)));
        Assert.All(guards, g => Assert.InRange(FromHome(g.transform.position), 0f, 12f));
        Zdo(hearth).Set("hf_defense_threat_until", DateTime.UtcNow.AddSeconds(-1).Ticks); // the 12 s have passed
        Run(1f);
        Assert.Contains(Patrolling, guards.Select(Status));

        // At 12:00 the shift ends: they go home as idle residents.
        RunTo(12.2f);
        Assert.All(guards, g => Assert.Contains(Status(g), Idle));
        Assert.All(guards, g => Assert.InRange(FromHome(g.transform.position), 0f, 4f));

        // The hearth's alert calls them back on duty, holding their post, until it is cleared.
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        Press(L("$hf_panel_alert_enable"));
        Assert.True(Zdo(hearth).GetBool("hf_settlement_alert"));
        Run(2f);
        Assert.All(guards, g => Assert.Equal(Guarding, Status(g)));
        Press(L("$hf_panel_alert_disable"));
        Run(2f);
        Assert.All(guards, g => Assert.Contains(Status(g), Idle));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void AShiftMayRunPastMidnight()
    {
        RunTo(20.5f);
        var (_, guards) = Settle(1);
        var guard = guards[0];
        MakeGuard(guard, 22, 2);
        Give(Inv(guard), "SwordBronze", 1);
        Close();

        // Off duty at night it sleeps; from 22:00 to 02:00 it walks its watch, then goes back to bed.
        foreach (var (hour, onDuty) in new[] { (21.9f, false), (23f, true), (1.5f, true), (2.6f, false) })
        {
            RunTo(hour);
            Assert.Equal(onDuty, Status(guard) == Patrolling || Status(guard) == Guarding);
            Assert.Equal(onDuty, Status(guard) != "$hf_status_rest");
        }
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void TheRouteIsTheDrawnOneElseTheHearthsPointsElseARing()
    {
        RunTo(9f);
        var (hearth, guards) = Settle(1);
        var guard = guards[0];
        MakeGuard(guard);
        Give(Inv(guard), "SwordBronze", 1);
        Close();
        RunTo(10f); // breakfast, with no food about, is given up by then

        // No patrol point: a ring 5.5 m around home.
        var ring = Dwells(25f, guard)[0];
        Assert.NotEmpty(ring);
        Assert.All(ring, d => Assert.InRange(FromHome(d), 4f, 7f));
        Assert.True(ring.Select(d => (Mathf.Round(d.x), Mathf.Round(d.z))).Distinct().Count() >= 3);

        // The hearth's patrol points, all of them.
        var points = PatrolPoints((8f, 0f), (-6f, 6f), (0f, -8f));
        Run(2f);
        AssertWalked(Dwells(40f, guard)[0], points);

        // A route drawn on the guard's patrol map: the first two points picked (south, then east), and only those.
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        MakeGuard(guard);
        Press(L("$hf_patrol_editor_open_guard"));
        for (int i = 0; i < 2; i++) { Host.Click("-"); Host.Click("+"); Host.Click("+"); Host.RunFrames(1, 0.1f); }
        Press(L("$hf_patrol_save"));
        Close();
        Run(2f);
        AssertWalked(Dwells(30f, guard)[0], points[2], points[0]);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void HitsOnTheBaseOrAResidentRaiseATwelveSecondThreat()
    {
        RunTo(9f);
        var (hearth, residents) = Settle(2);
        SettlerController caretaker = residents[0], unarmed = residents[1];
        MakeGuard(unarmed);
        Give(Inv(caretaker), "SwordBronze", 1);
        Close();
        RunTo(10f);
        // Without a weapon the guard still walks its watch.
        Assert.Contains(Status(unarmed), new[] { Patrolling, Guarding });

        // No threat from the player's or a tamed creature's hit, on a piece nobody built or one 45 m off, nor from the
        // player hitting a resident.
        WearNTear wall = Wall(6f, Player), unbuilt = Wall(-6f, null), far = Wall(45f, Player);
        var enemy = Greydwarf(0f, 80f);
        var tame = Greydwarf(0f, -80f);
        tame.SetTamed(true);
        wall.Damage(Hit(Player, 10f));
        wall.Damage(Hit(tame, 10f));
        unbuilt.Damage(Hit(enemy, 10f));
        far.Damage(Hit(enemy, 10f));
        caretaker.GetComponent<Humanoid>().Damage(Hit(Player, 1f));
        Assert.Equal(new[] { 80f, 90f, 90f }, new[] { wall, unbuilt, far }.Select(w => Zdo(w).GetFloat("health")));
        Assert.Equal(0L, Zdo(hearth).GetLong("hf_defense_threat_until"));

        // A creature's hit on a resident: for 12 s every resident is a guard holding its post; the unarmed one asks for a weapon.
        caretaker.GetComponent<Humanoid>().Damage(Hit(enemy, 1f));
        Assert.InRange(SecondsLeft(hearth), 11.5, 12.0);
        Run(2f);
        Assert.Equal(Guarding, Status(caretaker));
        Assert.Equal("$hf_status_need_weapon", Status(unarmed));
        Assert.All(residents, r => Assert.InRange(FromHome(r.transform.position), 0f, 12f));
        // A later hit on the wall starts the 12 s again.
        var first = Zdo(hearth).GetLong("hf_defense_threat_until");
        System.Threading.Thread.Sleep(50);
        wall.Damage(Hit(enemy, 10f));
        Assert.True(Zdo(hearth).GetLong("hf_defense_threat_until") > first);
        Assert.InRange(SecondsLeft(hearth), 11.5, 12.0);

        // Once the window has passed, each goes back to its own work.
        Zdo(hearth).Set("hf_defense_threat_until", DateTime.UtcNow.AddSeconds(-1).Ticks);
        Run(2f);
        Assert.DoesNotContain(Status(caretaker), new[] { Guarding, "$hf_status_need_weapon" });
        Assert.Contains(Status(unarmed), new[] { Patrolling, Guarding });
        Assert.Empty(Host.Errors);
    }
}
