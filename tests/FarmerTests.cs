using System.Collections.Generic;
using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class FarmerTests : WorldTest
{
    /// <summary>The player builds a farm marker and presses Use on it the given number of times.</summary>
    private static FarmMarker Field(Vector3 at, int uses)
    {
        var marker = Build("piece_hf_farm_marker", at).GetComponent<FarmMarker>();
        for (int i = 0; i < uses; i++) Assert.True(marker.Interact(Player, false, false));
        return marker;
    }

    private static void Press(string text) { Host.Click(text); Host.RunFrames(1, 0.1f); }

    private static Plant[] Plants() => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);

    /// <summary>The plants of this prefab in the marker's ring.</summary>
    private static int Planted(FarmMarker field, string prefab) =>
        Plants().Count(p => p.name == prefab + "(Clone)" && Utils.DistanceXZ(p.transform.position, field.transform.position) <= 8f);

    /// <summary>Cultivated ground and the seeds the player knows, for the test's length.</summary>
    private static void OnFarmland(System.Action test, params string[] known)
    {
        var ground = GameHost.Main.GetComponent<Heightmap>();
        var threshold = HfConfig.DepositThreshold.Value;
        ground.m_cultivated = true;
        foreach (var seed in known) Player.m_knownMaterial.Add(seed);
        try { test(); }
        finally
        {
            ground.m_cultivated = false;
            ground.m_biome = Heightmap.Biome.Meadows;
            HfConfig.DepositThreshold.Value = threshold;
            foreach (var seed in known) Player.m_knownMaterial.Remove(seed);
        }
    }

    [Fact]
    public void FarmerHarvestsHaulsAndPlantsTwoFields() => OnFarmland(() =>
    {
        var (settler, chest, home) = Worker(1100f, SettlerRole.Farmer);
        Run(2f);
        Assert.Equal("$hf_status_farmer_need_cultivator", Status(settler));
        Give(settler.Inv, "Cultivator", 1);
        var cultivator = settler.Inv.GetAllItems().Single();
        Run(2f);
        Assert.Equal("$hf_status_farmer_no_field", Status(settler));

        // A fresh marker offers the owner's first crop; Use steps to the next one the player knows.
        var carrots = Field(home + new Vector3(-10f, 0f, -12f), 2);
        var turnips = Field(home + new Vector3(10f, 0f, -12f), 1);
        Assert.Equal(Localization.instance.Localize("$piece_hf_farm_marker\n$hf_farm_crop: Turnip\n[<color=yellow><b>$KEY_Use</b></color>] $hf_farm_next_crop"),
            turnips.GetHoverText());
        var ring = turnips.GetComponentInChildren<LineRenderer>();
        Assert.True(ring.enabled && ring.positionCount == 72);
        Assert.Equal(8f, Utils.DistanceXZ(ring.GetPosition(0), turnips.transform.position), 3);
        Assert.Equal(("sapling_carrot", "sapling_turnip"), (Zdo(carrots).GetString("hf_farm_crop"), Zdo(turnips).GetString("hf_farm_crop")));
        var ripe = Enumerable.Range(0, 3).Select(i => Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"),
            carrots.transform.position + new Vector3(2f + i * 1.5f, 0f, 3f), Quaternion.identity)).ToList();
        Give(chest.GetInventory(), "CarrotSeeds", 8);
        Give(chest.GetInventory(), "TurnipSeeds", 6);
        HfConfig.DepositThreshold.Value = 2;

        // Two carrots reach the threshold: hauled while the third still stands.
        Assert.True(RunUntil(() => Count(chest, "$item_carrot") > 0, 120f));
        Assert.Equal(2, Count(chest, "$item_carrot"));
        Assert.Single(ripe, p => p);
        // Seeds above the reserve of 3 are planted; the carrot field then rebuilds its seed stock with one seed carrot,
        // planted from a harvested carrot.
        Assert.True(RunUntil(() => Status(settler) == "Missing Carrot seeds above reserve", 200f));
        Assert.Equal((3, 3, 2), (Count(chest, "$item_carrotseeds"), Count(chest, "$item_turnipseeds"), Count(chest, "$item_carrot")));
        Assert.Equal((5, 1, 3), (Planted(carrots, "sapling_carrot"), Planted(carrots, "sapling_seedcarrot"), Planted(turnips, "sapling_turnip")));
        Assert.Equal(9, Plants().Length);
        Assert.Equal(91f, cultivator.m_durability);
        Run(11f);
        var planted = Plants();
        foreach (var plant in planted)
        {
            Assert.Equal(1L, plant.GetComponent<Piece>().GetCreator());
            Assert.Equal(Plant.Status.Healthy, plant.GetStatus());
            Assert.DoesNotContain(planted, p => p != plant && Vector3.Distance(p.transform.position, plant.transform.position) < 1.05f);
        }
        Assert.Equal(0, settler.FarmCargoCount());
        Assert.Empty(Host.Errors);
    }, "$item_carrotseeds", "$item_turnipseeds");

    [Fact]
    public void CropPermissionsAndStockTargetsDecideWhatIsPlanted() => OnFarmland(() =>
    {
        var (settler, chest, home) = Worker(1200f, SettlerRole.Farmer);
        var zdo = Zdo(settler);
        Give(settler.Inv, "Cultivator", 1);
        var carrots = Field(home + new Vector3(-10f, 0f, -12f), 2);
        var turnips = Field(home + new Vector3(10f, 0f, -12f), 1);
        Give(chest.GetInventory(), "CarrotSeeds", 8);
        Give(chest.GetInventory(), "TurnipSeeds", 5);
        Give(chest.GetInventory(), "Carrot", 10);

        // On the card: turnips switched off, and a carrot stock target of 10 that the chest's ten carrots meet.
        Press("✓ Turnip");
        Press("+10");
        Assert.DoesNotContain("sapling_turnip", zdo.GetString("hf_farmer_crops").Split(';'));
        Assert.Equal("sapling_carrot=10", zdo.GetString("hf_farmer_stock_targets"));
        Run(20f);
        Assert.Equal(0, Plants().Length);
        Assert.Equal("$hf_status_farmer_waiting", Status(settler));

        // Turnips allowed again: every crop is, which the string says with "*"; the turnip field is planted.
        Press("— Turnip");
        Assert.Equal("*", zdo.GetString("hf_farmer_crops"));
        Assert.True(RunUntil(() => Planted(turnips, "sapling_turnip") == 2, 90f));
        // Three carrots taken out: three carrots are planted, which with the seven left make the target.
        chest.GetInventory().RemoveItem("$item_carrot", 3);
        Assert.True(RunUntil(() => Planted(carrots, "sapling_carrot") == 3, 90f));
        Run(20f);
        Assert.Equal(3, Planted(carrots, "sapling_carrot"));
        Assert.Equal(2, settler.Inv.CountItems("$item_carrotseeds"));
        // The target lowered to nothing is dropped from the string.
        Press("-10");
        Assert.Equal("", zdo.GetString("hf_farmer_stock_targets"));

        // The strings as stored: unknown keys go, a seed carrot counts under the carrot's key, a target is capped at 10000.
        var seedCarrot = FarmCropCatalog.Find("sapling_seedcarrot");
        Assert.Equal(new[] { "sapling_turnip", "-", "*" }, new[] { "sapling_turnip;bogus", "", null }.Select(FarmCropCatalog.NormalizePermissions));
        Assert.Equal("sapling_carrot=10000", FarmCropCatalog.SetStockTarget("bogus=5", seedCarrot, 20000));
        Assert.Equal("sapling_carrot=10000", FarmCropCatalog.NormalizeStockTargets("sapling_carrot=20000;sapling_turnip=0;x=y"));
        Assert.Equal(10, FarmCropCatalog.StockTarget("sapling_carrot=10", seedCarrot));
        Assert.Empty(Host.Errors);
    }, "$item_carrotseeds", "$item_turnipseeds");

    [Fact]
    public void UseCyclesTheCropAndACombinedPairAlternates() => OnFarmland(() =>
    {
        var (settler, chest, home) = Worker(1300f, SettlerRole.Farmer);
        Give(settler.Inv, "Cultivator", 1);
        var field = Field(home + new Vector3(0f, 0f, -14f), 0);
        var shown = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            Assert.True(field.Interact(Player, false, false));
            shown.Add(field.GetHoverText().Split('\n')[1]);
        }
        Assert.Equal(new[] { "Crop: Carrot + Carrot seeds", "Crop: Carrot seeds", "Crop: Carrot", "Crop: Carrot + Carrot seeds" }, shown);
        Assert.True(Zdo(field).GetBool("hf_farm_combined"));

        // Both seeds carried, but no point fits on ground of another biome, on uncultivated ground, or under a roof.
        Give(settler.Inv, "CarrotSeeds", 2);
        Give(settler.Inv, "Carrot", 2);
        var ground = GameHost.Main.GetComponent<Heightmap>();
        var roof = new GameObject("roof", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("piece") };
        roof.transform.position = field.transform.position + Vector3.up * 3f;
        roof.GetComponent<BoxCollider>().size = new Vector3(20f, 0.2f, 20f);
        foreach (var (cultivated, biome, roofed) in new[] { (true, Heightmap.Biome.Plains, false), (false, Heightmap.Biome.Meadows, false), (true, Heightmap.Biome.Meadows, true) })
        {
            (ground.m_cultivated, ground.m_biome) = (cultivated, biome);
            roof.SetActive(roofed);
            Run(3f);
            Assert.Equal(0, Plants().Length);
            Assert.Equal("$hf_status_farmer_waiting", Status(settler));
        }
        // In the open, the crops go in by turns.
        roof.SetActive(false);
        var order = new List<string>();
        var seen = new HashSet<Plant>();
        Assert.True(RunUntil(() => order.Count == 4, 90f, () =>
        {
            foreach (var p in Plants())
                if (seen.Add(p)) order.Add(p.name.Replace("(Clone)", ""));
        }));
        Assert.Equal(new[] { "sapling_carrot", "sapling_seedcarrot", "sapling_carrot", "sapling_seedcarrot" }, order);
        Assert.Empty(Host.Errors);
    }, "$item_carrotseeds", "$item_carrot");
}
