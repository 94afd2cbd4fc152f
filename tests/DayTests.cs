using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class DayTests : WorldTest
{
    private static readonly Vector3 Base = new Vector3(-700f, 0f, 700f);

    private static ZDO Zdo(GameObject g) => g.GetComponent<ZNetView>().GetZDO();
    private static Humanoid Body(SettlerController s) => s.GetComponent<Humanoid>();
    private static int Food(Inventory inventory) => inventory.CountItems("$item_meat_cooked");

    /// <summary>Runs the world, in half-second frames, until the day reaches the given fraction.</summary>
    private static void RunTo(float fraction)
    {
        var env = EnvMan.instance;
        Run((fraction - env.GetDayFraction() + 1f) % 1f * env.m_dayLengthSec, 0.5f);
    }

    /// <summary>The routine day: an evening counts toward the next day's meals and sleep.</summary>
    private static int RoutineDay() => EnvMan.instance.GetDay() + (EnvMan.instance.GetDayFraction() >= 0.75f ? 1 : 0);

    private static SettlerController Settle()
    {
        Player.transform.position = Base + new Vector3(0f, 0f, -8f);
        var settler = Recruit(FoundSettlement(Base));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        return settler;
    }

    [Fact]
    public void ASettlerDinesSleepsInItsBedAndBreakfasts()
    {
        var regen = HfConfig.HealthRegen.Value;
        HfConfig.HealthRegen.Value = 0f;
        try
        {
            RunTo(0.5f);
            var settler = Settle();
            var bed = Build("bed", Base + new Vector3(6f, 0f, 0f)).GetComponent<Bed>();
            var chair = Build("piece_chair", Base + new Vector3(-4f, 0f, 2f)).GetComponent<Chair>();
            var chest = Build("piece_chest_wood", Base + new Vector3(3f, 0f, -4f)).GetComponent<Container>();
            Give(chest.GetInventory(), "CookedMeat", 3);
            Run(6f, 0.5f);

            // The bed is claimed for the settler; the settler keeps a link to it.
            var zdo = Zdo(settler);
            Assert.Equal(Zdo(bed).m_uid, zdo.GetZDOID("hf_bed"));
            Assert.Equal(zdo.m_uid, Zdo(bed).GetZDOID("hf_claim"));
            Assert.Equal(SettlerController.BedOwnerMarker, Zdo(bed).GetLong(ZDOVars.s_owner));
            Assert.Equal(zdo.GetString("hf_name"), Zdo(bed).GetString(ZDOVars.s_ownerName));

            // Daytime: breakfast is still due today; it is fetched from the chest and eaten on the chair.
            Run(20f, 0.5f);
            Assert.Equal("$hf_status_eating_breakfast", zdo.GetString("hf_status"));
            Assert.Equal(chair.m_attachPoint.position, settler.transform.position);
            Assert.Equal(2, Food(chest.GetInventory()));
            Assert.Equal(0, Food(Body(settler).GetInventory()));
            Assert.Equal("$item_meat_cooked", zdo.GetString("hf_last_food"));

            // A reserved chair refuses the player.
            Assert.False(chair.Interact(Player, false, false));
            Assert.Equal("$msg_blocked", Player.m_messages.Last());
            Run(120f, 0.5f);
            Assert.Equal(EnvMan.instance.GetDay(), zdo.GetInt("hf_breakfast_day"));

            // Evening: dinner for the next routine day, then to bed.
            Body(settler).SetHealth(30f);
            RunTo(0.76f);
            Run(20f, 0.5f);
            Assert.Equal("$hf_status_eating_dinner", zdo.GetString("hf_status"));
            Assert.Equal(1, Food(chest.GetInventory()));
            RunTo(0.95f);
            var day = RoutineDay();
            Assert.Equal(day, zdo.GetInt("hf_dinner_day"));
            Assert.Equal("$hf_status_rest", zdo.GetString("hf_status"));
            Assert.Equal(bed.m_spawnPoint.position, settler.transform.position);
            Assert.Equal(30f, Body(settler).GetHealth());

            // Morning: it wakes healed, the night counted, and breakfasts from the last food.
            RunTo(0.4f);
            Assert.Equal(day, zdo.GetInt("hf_slept_day"));
            Assert.Equal(Body(settler).GetMaxHealth(), Body(settler).GetHealth());
            Assert.Equal(day, zdo.GetInt("hf_breakfast_day"));
            Assert.Equal(0, Food(chest.GetInventory()));
            Assert.NotEqual(bed.m_spawnPoint.position, settler.transform.position);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.HealthRegen.Value = regen;
        }
    }

    [Fact]
    public void OnlyAFreePlayerBuiltBedNearTheHearthIsClaimed()
    {
        RunTo(0.5f);
        var first = Settle();
        var unbuilt = GameHost.Build("bed", Base + new Vector3(5f, 0f, 0f), null);
        var players = Build("bed", Base + new Vector3(-5f, 0f, 0f));
        Assert.True(players.GetComponent<Bed>().Interact(Player, false, false));
        var far = Build("bed", Base + new Vector3(40f, 0f, 0f));
        Run(40f, 0.5f);

        // No bed it may take: it needs one and does no work; the beds stay as they were.
        Assert.Equal("$hf_status_need_bed", Zdo(first).GetString("hf_status"));
        Assert.Equal(ZDOID.None, Zdo(first).GetZDOID("hf_bed"));
        Assert.Equal(0L, Zdo(unbuilt).GetLong(ZDOVars.s_owner));
        Assert.Equal(1L, Zdo(players).GetLong(ZDOVars.s_owner));
        Assert.Equal(ZDOID.None, Zdo(far).GetZDOID("hf_claim"));

        // A free bed the player builds is claimed; a second settler finds it taken.
        var free = Build("bed", Base + new Vector3(0f, 0f, 5f));
        Run(6f, 0.5f);
        Assert.Equal(Zdo(free).m_uid, Zdo(first).GetZDOID("hf_bed"));
        var hearth = Object.FindObjectsByType<ExilesHearth>(FindObjectsSortMode.None).Single(h => h.transform.position == Base);
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        var second = Recruit(hearth);
        Host.Press(KeyCode.Escape);
        Run(40f, 0.5f);
        Assert.Equal("$hf_status_need_bed", Zdo(second).GetString("hf_status"));
        Assert.Equal(Zdo(first).m_uid, Zdo(free).GetZDOID("hf_claim"));
        Assert.Equal(Zdo(free).m_uid, Zdo(first).GetZDOID("hf_bed"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void MealsFallDueByTheRoutineDayAndMissedOnesAreRecorded()
    {
        var minutes = HfConfig.MealMinutes.Value;
        HfConfig.MealMinutes.Value = 9;
        try
        {
            RunTo(0.5f);
            var settler = Settle();
            var zdo = Zdo(settler);
            var day = EnvMan.instance.GetDay();

            // Breakfast is due all day; with no food anywhere it is missed after the search time.
            Run(10f, 0.5f);
            Assert.Equal("$hf_status_no_food", zdo.GetString("hf_status"));
            Run(30f, 0.5f);
            Assert.Equal(day, zdo.GetInt("hf_breakfast_missed_day"));
            Assert.Equal(-1, zdo.GetInt("hf_breakfast_day", -1));

            // Dinner falls due at nightfall and counts for the next day; carried food comes before a chest's.
            var chest = Build("piece_chest_wood", Base + new Vector3(3f, 0f, -4f)).GetComponent<Container>();
            Give(chest.GetInventory(), "CookedMeat", 1);
            var carried = Body(settler).GetInventory();
            Give(carried, "Raspberry", 1);
            RunTo(0.74f);
            Assert.Equal(1, carried.CountItems("$item_raspberries"));
            RunTo(0.76f);
            Assert.Equal(0, carried.CountItems("$item_raspberries"));
            Assert.Equal(1, Food(chest.GetInventory()));
            Assert.Equal("$item_raspberries", zdo.GetString("hf_last_food"));
            Assert.Equal("$hf_status_eating_dinner", zdo.GetString("hf_status"));
            Assert.InRange(Vector3.Distance(settler.transform.position, Base), 0f, 4.5f); // no chair: it eats at home

            // The meal lasts MealMinutes of world time, at most five minutes.
            Run(280f, 0.5f);
            Assert.Equal(-1, zdo.GetInt("hf_dinner_day", -1));
            Run(30f, 0.5f);
            Assert.Equal(day + 1, zdo.GetInt("hf_dinner_day"));
            Assert.Empty(Host.Errors);
        }
        finally
        {
            HfConfig.MealMinutes.Value = minutes;
        }
    }
}
