using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class LegacyTests : WorldTest
{
    private static readonly string[] Retired =
        { "piece_hf_settler_shelter", "piece_hf_settler_lodge", "piece_hf_sawmill", "piece_hf_mine", "piece_hf_barracks" };

    /// <summary>The retired piece as an old world holds it: its registered prefab, loaded where it stood.</summary>
    private static GameObject Load(string prefab, Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>The old world's link: the building names the settler as its worker, the settler names it as workstation.</summary>
    private static void Assign(GameObject building, ZDO settler, int index = 0)
    {
        Zdo(building.transform).Set("hf_building_worker_" + index, settler.m_uid);
        settler.Set("hf_workstation", Zdo(building.transform).m_uid);
    }

    /// <summary>Item names and total stacks lying on the ground within 1.5 m of a point.</summary>
    private static string Drops(Vector3 at) => string.Join(", ", Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => d.transform.parent == null && Vector3.Distance(d.transform.position, at) < 1.5f)
        .GroupBy(d => d.m_itemData.m_shared.m_name).OrderBy(g => g.Key)
        .Select(g => g.Key + " " + g.Sum(d => d.m_itemData.m_stack)));

    [Fact]
    public void RetiredBuildingsAreClearedFromAnOldWorld()
    {
        Player.transform.position = new Vector3(2100f, 0f, -14f);
        var hearth = FoundSettlement(new Vector3(2100f, 0f, -10f));
        var settler = Recruit(hearth);
        Host.Press(KeyCode.Escape);
        var at = Retired.Select((_, k) => new Vector3(2100f + 5f * k, 0f, 10f)).ToArray();
        var buildings = Retired.Select((name, k) => Load(name, at[k])).ToArray();
        Give(buildings[2].GetComponent<Container>().GetInventory(), "Stone", 30);
        Assign(buildings[4], Zdo(settler));

        Host.RunFrames(1, 0.1f);
        Assert.All(buildings.Take(4), b => Assert.True(b == null));
        Assert.True(buildings[4] != null);
        Assert.Equal("$item_deerhide 8, $item_resin 6, $item_wood 22", Drops(at[0]));
        Assert.Equal("$item_stone 30", Drops(at[2]));

        // The settler's old assignment is migrated; the barracks then goes at its next try.
        Run(2.5f);
        Assert.Equal(ZDOID.None, Zdo(settler).GetZDOID("hf_workstation"));
        Assert.True(buildings[4] == null);
        Assert.Equal("", Drops(at[3]) + Drops(at[4]));
        Assert.Equal(5, Log.Count(l => l.Contains("Hearthfolk: removing retired structure")));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void OnlyTheRetiredSheltersRefundTheirBuildCost()
    {
        var mineAt = new Vector3(2205f, 0f, 10f);
        // A legacy building keeps the storage it had; its piece may carry a cost (as the cloned base does in the game),
        // yet only what it stored comes out.
        var mine = Load("piece_hf_mine", mineAt);
        mine.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
        Give(mine.GetComponent<Container>().GetInventory(), "Coal", 4);

        Host.RunFrames(1, 0.1f);
        Assert.True(mine == null);
        Assert.Equal("$item_coal 4", Drops(mineAt));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void RemovalWaitsOnTheOwnerForAWorkerStillNamingIt()
    {
        Player.transform.position = new Vector3(2300f, 0f, -14f);
        var settler = Recruit(FoundSettlement(new Vector3(2300f, 0f, -10f)));
        Host.Press(KeyCode.Escape);
        var guard = Zdo(settler);
        guard.Set("hf_role", (int)SettlerRole.Guard);

        // Another peer's copy is left to that peer.
        var foreign = Load("piece_hf_sawmill", new Vector3(2300f, 0f, 10f));
        Zdo(foreign.transform).SetOwner(2L);
        // The guard worked at the barracks as its second worker, with that slot's shift.
        var barracks = Load("piece_hf_barracks", new Vector3(2305f, 0f, 10f));
        Assign(barracks, guard, 1);
        Zdo(barracks.transform).Set("hf_guard_start_1", 20);
        Zdo(barracks.transform).Set("hf_guard_end_1", 4);
        // A worker that names another station holds nothing.
        var mine = Load("piece_hf_mine", new Vector3(2310f, 0f, 10f));
        Zdo(mine.transform).Set("hf_building_worker_0", guard.m_uid);
        // A settler whose zone is not loaded keeps naming its station: it is waited for about 30 s, then removed anyway.
        var away = ZDOMan.instance.CreateNewZDO(new Vector3(2900f, 0f, 0f), HfConstants.SettlerPrefabName.GetStableHashCode());
        try
        {
            var sawmill = Load("piece_hf_sawmill", new Vector3(2315f, 0f, 10f));
            Assign(sawmill, away);

            Host.RunFrames(1, 0.1f);
            Assert.True(mine == null);
            Assert.True(barracks != null && sawmill != null);

            Run(2.5f);
            Assert.True(barracks == null);
            Assert.Equal(ZDOID.None, guard.GetZDOID("hf_workstation"));
            Assert.Equal((int)SettlerRole.Guard, guard.GetInt("hf_workstation_prev_role"));
            Assert.Equal(20, guard.GetInt("hf_guard_shift_start"));
            Assert.Equal(4, guard.GetInt("hf_guard_shift_end"));

            Run(25f, 0.5f);
            Assert.True(sawmill != null);
            Run(4f, 0.5f);
            Assert.True(sawmill == null);
            Assert.True(foreign != null);
            Assert.Empty(Host.Errors);
        }
        finally
        {
            ZDOMan.instance.DestroyZDO(away);
        }
    }
}
