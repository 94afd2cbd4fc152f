/*
 * Tests that settlers set to the Cook role fuel cooking stations, load raw meat, take the cooked
 * meat off and store it in a chest. Each test starts from Cooks, which founds a settlement, gives
 * every recruit a bed and the Cook role through its card, and marks one chest as intake for all
 * roles. The tests then build stations, stock the chest and run the world, reading station fuel
 * and slots, chest counts and settler statuses.
 */
using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class CookTests : WorldTest
{
    /// <summary>Early morning: a settlement at x with a chest marked for all roles on its panel (Ctrl+Use), and the
    /// given number of recruits made Cook on their cards; breakfast, with no food about, is given up first.</summary>
    private static (SettlerController[] cooks, Container chest, Vector3 home) Cooks(float x, int count)
    {
        RunToMorning();
        var at = new Vector3(x, 0f, 0f);
        Player.transform.position = at;
        var hearth = FoundSettlement(at + new Vector3(0f, 0f, 5f));
        var chest = Build("piece_chest_wood", at + new Vector3(3f, 0f, 3f)).GetComponent<Container>();
        // One bed per cook, 2 units apart, since a settler with no bed claims no work and reports
        // it needs one.
        for (int i = 0; i < count; i++) Build("bed", at + new Vector3(-4f - 2f * i, 0f, 5f));
        var cooks = new SettlerController[count];
        for (int i = 0; i < count; i++)
        {
            cooks[i] = Recruit(hearth);
            // Opens the card of the recruit just made; its panel button text starts with the
            // settler's PanelName.
            Host.ClickWhere(t => t.StartsWith(cooks[i].PanelName));
            Host.RunFrames(1, 0.1f);
            Host.Click(Text("$hf_role_cook"));
            Host.RunFrames(1, 0.1f);
            Assert.Equal((int)SettlerRole.Cook, Zdo(cooks[i]).GetInt("hf_role"));
        }
        MarkIntake(chest, Text("$hf_chest_intake_all"));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        // Every cook must first report no food, then 31 s outlasts the breakfast search, so the
        // tests begin with idle cooks.
        Assert.True(RunUntil(() => cooks.All(c => Status(c) == "$hf_status_no_food"), 2f));
        Run(31f);
        return (cooks, chest, hearth.transform.position);
    }

    private static CookingStation Station(Vector3 at) => Build("piece_cookingstation", at).GetComponent<CookingStation>();

    private static string Slot(CookingStation station, int i)
    {
        // Only the slot's item name is kept; an empty slot reads as "".
        station.GetSlot(i, out string item, out _, out _);
        return item;
    }

    [Fact]
    public void TwoCooksFuelLoadAndStoreTheCookedMeat()
    {
        var (cooks, chest, home) = Cooks(700f, 2);
        var stations = new[] { Station(home + new Vector3(-5f, 0f, -4f)), Station(home + new Vector3(5f, 0f, -4f)) };
        Give(chest.GetInventory(), "RawMeat", 4);
        Give(chest.GetInventory(), "Wood", 30);

        Assert.True(RunUntil(() => Count(chest, "$item_meat_cooked") == 4, 200f));
        Assert.Equal(0, Count(chest, "$item_meat_raw"));
        // Each station was filled with fuel from empty: ten pieces of wood apiece.
        Assert.Equal(10, Count(chest, "$item_wood"));
        Assert.All(stations, s => Assert.Equal(10f, s.GetFuel()));
        Assert.All(stations, s => Assert.Equal(0, s.GetFreeSlot()));
        Assert.All(cooks, c => Assert.Equal(0, c.Inv.NrOfItems()));
        Run(3f);
        Assert.All(cooks, c => Assert.Equal("$hf_status_cook_no_food", Status(c)));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void OneCookPerStationTakesThenLoadsThenFuelsInTripsOfFive()
    {
        var (cooks, chest, home) = Cooks(800f, 2);
        // One station: a done piece of meat on its first slot, the second free, fuel low but burning.
        var station = Station(home + new Vector3(0f, 0f, -14f));
        // Slot 0 holds meat already done and slot 1 is empty, so taking off must come before
        // loading the second raw piece.
        Zdo(station).Set("slot0", "CookedMeat");
        Zdo(station).Set("fuel", 2f);
        Give(chest.GetInventory(), "RawMeat", 2);
        Give(chest.GetInventory(), "Wood", 20);

        var events = new List<string>();
        var working = new HashSet<string> { "$hf_status_cook_fetch", "$hf_status_cook_take", "$hf_status_cook_load", "$hf_status_cook_fuel" };
        int together = 0, longest = 0, carried = 0;
        string[] slots = { "CookedMeat", "" };
        float fuel = 2f;
        Assert.True(RunUntil(() => station.GetFuel() >= 10f, 120f, () =>
        {
            for (int i = 0; i < 2; i++)
            {
                string now = Slot(station, i);
                // Classifies each slot change per frame: emptied is a take, RawMeat is a load,
                // anything else is the meat finishing.
                if (now != slots[i]) events.Add(now == "" ? "take" : now == "RawMeat" ? "load" : "cooked");
                slots[i] = now;
            }
            // Any rise in fuel between frames counts as one fuel event; going from 2 to 10 takes 8
            // wood, one at a time.
            if (station.GetFuel() > fuel) events.Add("fuel");
            fuel = station.GetFuel();
            // A status stays up to one think (0.3 s) after its task ends: only a longer overlap is two cooks at work.
            together = cooks.All(c => working.Contains(Status(c))) ? together + 1 : 0;
            longest = Mathf.Max(longest, together);
            carried = Mathf.Max(carried, cooks.Max(c => c.Inv.CountItems("$item_wood")));
        }));
        Assert.Equal(new[] { "take", "load", "load" }, events.Take(3));
        Assert.Equal(8, events.Count(e => e == "fuel"));
        // A short overlap of at most three frames comes from lingering statuses, not from both
        // cooks serving the one station.
        Assert.InRange(longest, 0, 3);
        Assert.Equal(5, carried);
        // 20 wood less the 8 put in leaves 12, carried at most 5 at a time.
        Assert.Equal(12, Count(chest, "$item_wood"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WithoutRawFoodOnlyManagedStationsAreFuelled()
    {
        var (cooks, chest, home) = Cooks(900f, 2);
        var stations = new[] { Station(home + new Vector3(-5f, 0f, -4f)), Station(home + new Vector3(5f, 0f, -4f)) };
        // Beyond the work radius, and one no player built: neither is touched.
        var far = Station(home + new Vector3(0f, 0f, -35f));
        // Passing no player marks the station as not player built.
        var wild = GameHost.Build("piece_cookingstation", home + new Vector3(0f, 0f, -8f), null).GetComponent<CookingStation>();
        Give(chest.GetInventory(), "Wood", 40);

        Assert.True(RunUntil(() => stations.All(s => s.GetFuel() == 10f), 120f));
        Run(5f);
        // Each managed station takes 10 wood from empty: 40 less 20 leaves 20.
        Assert.Equal(20, Count(chest, "$item_wood"));
        Assert.Equal(0f, far.GetFuel());
        Assert.Equal(0f, wild.GetFuel());
        Assert.All(stations, s => Assert.Equal(0, s.GetFreeSlot()));
        Assert.All(cooks, c => Assert.Equal("$hf_status_cook_no_food", Status(c)));
        Assert.Empty(Host.Errors);
    }
}
