using System.Linq;
using Hearthfolk;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class PlacesTests : WorldTest
{
    private static readonly Vector3 Base = new Vector3(900f, 0f, -900f);

    private static ZDO Zdo(GameObject g) => g.GetComponent<ZNetView>().GetZDO();
    private static string L(string key) => Localization.instance.Localize(key);
    private static string Name(SettlerController s) => Zdo(s).GetString("hf_name");
    private static void Press(string text) { Host.Click(text); Host.RunFrames(1, 0.1f); }
    private static void Card(SettlerController s) { Host.ClickWhere(t => t.StartsWith(Name(s) + "\n")); Host.RunFrames(1, 0.1f); }
    private static GameObject At(string prefab, float x, float z) => Build(prefab, Base + new Vector3(x, 0f, z));
    private static SettlementPlaceMarker Place(string prefab, float x, float z) => At(prefab, x, z).GetComponent<SettlementPlaceMarker>();
    private static bool Ring(Component marker) => marker.GetComponentInChildren<LineRenderer>().enabled;

    private static ExilesHearth Settle() { Player.transform.position = Base + Vector3.back * 3f; return FoundSettlement(Base); }

    /// <summary>Map nodes follow the zoom buttons: "-" and "+" keep the zoom, the next "+" takes the first free node.</summary>
    private static void PickTwoNodes()
    {
        for (int i = 0; i < 2; i++) { Host.Click("-"); Host.Click("+"); Host.Click("+"); Host.RunFrames(1, 0.1f); }
    }

    [Fact]
    public void ResidentsGetPlacesAndAPersonalBedFromThePanel()
    {
        var env = EnvMan.instance;
        Run((0.5f - env.GetDayFraction() + 1f) % 1f * env.m_dayLengthSec, 0.5f);
        var hearth = Settle();
        var astrid = Recruit(hearth);
        var birger = Recruit(hearth);
        SettlementPlaceMarker west = Place("piece_hf_home_area", -12f, 0f), east = Place("piece_hf_home_area", 14f, 0f);
        SettlementPlaceMarker north = Place("piece_hf_gathering_spot", 0f, 12f), south = Place("piece_hf_gathering_spot", 0f, -15f);
        var westBed = At("bed", -9f, 2f);
        var eastBeds = new[] { At("bed", 16f, 2f), At("bed", 12f, -3f) };
        Host.RunFrames(1, 0.1f);

        // Identity and default radius; hovering shows the ring briefly, Use for longer.
        Assert.NotEqual("", Zdo(east).GetString("hf_place_identity"));
        Assert.Equal(new[] { 18f, 14f }, new[] { east, south }.Select(m => Zdo(m).GetFloat("hf_place_radius")));
        Assert.Equal(L("$piece_hf_gathering_spot\n$hf_place_hover"), south.GetHoverText());
        Assert.True(Ring(south));
        Assert.True(east.Interact(Player, false, false));
        Run(5f);
        Assert.False(Ring(south));
        Assert.True(Ring(east));

        // Places tab: all four renamed in one go (trimmed), the west hall grows by a metre.
        Press(L("$hf_panel_tab_places"));
        var names = new[] { "West hall", "  East hall  ", "North fire", "South yard" };
        foreach (var name in names) { Host.TypeText(name); Host.Click(L("$hf_places_rename")); }
        Host.RunFrames(1, 0.1f);
        Assert.Equal(names.Select(n => n.Trim()), new[] { west, east, north, south }.Select(m => Zdo(m).GetString("hf_place_name")));
        Press("+");
        Assert.Equal(19f, Zdo(west).GetFloat("hf_place_radius"));

        // Both residents ticked and sent to the east hall and the south yard at once.
        Press(Name(astrid));
        Press(Name(birger));
        Press(Text("$hf_places_assign_named", "East hall"));
        Press(Text("$hf_places_assign_named", "South yard"));
        foreach (var s in new[] { astrid, birger })
        {
            Assert.Equal(Zdo(east).GetString("hf_place_identity"), Zdo(s).GetString("hf_home_area_identity"));
            Assert.Equal(Zdo(south).m_uid, Zdo(s).GetZDOID("hf_gathering_spot"));
        }

        // They take the east beds, not the one nearer to them; Astrid eats her breakfast at the south yard.
        Give(astrid.GetComponent<Humanoid>().GetInventory(), "CookedMeat", 1);
        Run(20f, 0.5f);
        Assert.Equal(eastBeds.Select(b => Zdo(b).m_uid).OrderBy(i => i.ID), new[] { astrid, birger }.Select(s => Zdo(s).GetZDOID("hf_bed")).OrderBy(i => i.ID));
        Assert.Equal(0L, Zdo(westBed).GetLong(ZDOVars.s_owner));
        Assert.Equal("$hf_status_eating_breakfast", Zdo(astrid).GetString("hf_status"));
        Assert.InRange(Vector3.Distance(astrid.transform.position, south.transform.position), 0f, 6f);

        // "Select bed" closes the panel; the bed the player then uses becomes Birger's, wherever it stands.
        Press(L("$hf_panel_tab_settlers"));
        Card(birger);
        Press(L("$hf_places_select_bed"));
        Assert.False(GUIManager.IsInputBlocked);
        Assert.True(westBed.GetComponent<Bed>().Interact(Player, false, false));
        Assert.Equal("$hf_bed_selection_sent", Player.m_messages.Last());
        Assert.Equal(Zdo(westBed).m_uid, Zdo(birger).GetZDOID("hf_bed"));
        Assert.True(Zdo(birger).GetBool("hf_personal_bed_configured"));
        Assert.Equal(SettlerController.BedOwnerMarker, Zdo(westBed).GetLong(ZDOVars.s_owner));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void BedSelectionEndsOnEscapeOrAfterAMinute()
    {
        var astrid = Recruit(Settle());
        // A bed no player built: the settler leaves it alone, the player may still sleep in it.
        var bed = GameHost.Build("bed", Base + new Vector3(-6f, 0f, 2f), null).GetComponent<Bed>();
        Card(astrid);
        Press(L("$hf_places_select_bed"));
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        Assert.Equal("$hf_bed_selection_cancelled", Player.m_messages.Last());
        Assert.True(bed.Interact(Player, false, false));
        Assert.Equal(1L, Zdo(bed).GetLong(ZDOVars.s_owner));

        SettlementBedSelection.Begin(astrid);
        Run(59f, 0.5f);
        Assert.Equal("$hf_bed_selection_instruction", Player.m_messages.Last());
        Run(1.5f, 0.5f);
        Assert.Equal("$hf_bed_selection_cancelled", Player.m_messages.Last());
        Assert.False(SettlementBedSelection.Active);
    }

    [Fact]
    public void GuardRoutesAndGatewayDoorsArePickedOnTheirMaps()
    {
        var hearth = Settle();
        var guard = Recruit(hearth);
        var points = new[] { (20f, 20f), (-20f, 20f), (0f, -25f), (0f, 70f) }.Select(p => At("piece_hf_patrol_point", p.Item1, p.Item2).transform.position).ToArray();
        Host.RunFrames(1, 0.1f);
        // Within Guards/PatrolPointRadius (60 m) of the hearth, anticlockwise from the west.
        Assert.Equal(new[] { points[2], points[0], points[1] }, PatrolPoint.PointsFor(hearth).Select(p => p.Position));

        Card(guard);
        Press(SettlerController.RoleLabel(SettlerRole.Guard));
        Press(L("$hf_patrol_editor_open_guard"));
        PickTwoNodes();
        Press(L("$hf_patrol_save"));
        Assert.True(Zdo(guard).GetBool("hf_guard_patrol_configured"));
        Assert.Equal(new[] { points[2], points[0] }, guard.GuardPatrolRoute);
        Press(L("$hf_patrol_use_automatic"));
        Assert.False(Zdo(guard).GetBool("hf_guard_patrol_configured"));
        Assert.Equal(3, guard.GuardPatrolRoute.Count);
        Press(L("$hf_patrol_editor_back"));

        // Gateway editor: of three doors the two nearest are picked, saved and marked.
        var doors = new[] { At("wood_door", 10f, 10f), At("wood_door", -10f, 10f), At("wood_door", 0f, -12f) };
        Run(1.5f);
        Press(L("$hf_panel_tab_settings"));
        Press(L("$hf_gateway_editor_open"));
        PickTwoNodes();
        Press(L("$hf_gateway_save"));
        var saved = new[] { Zdo(doors[2]).m_uid, Zdo(doors[0]).m_uid };
        Assert.Equal(saved, ExilesHearth.DecodePatrolRoute(Zdo(hearth).GetString("hf_gateway_doors")));
        Assert.Equal(new[] { true, false, true }, doors.Select(d => Zdo(d).GetBool("hf_gateway_marker")));

        // A lost list comes back from the door markers; a door rebuilt in place keeps its slot under its new id.
        Zdo(hearth).Set("hf_gateway_doors", string.Empty);
        Assert.Equal(saved, hearth.SavedGatewayDoorIds);
        Object.Destroy(doors[0]);
        Host.RunFrames(1, 0.1f);
        var rebuilt = Zdo(At("wood_door", 10f, 10f)).m_uid;
        Run(1.5f);
        Assert.Equal(new[] { saved[0], rebuilt }, hearth.SavedGatewayDoorIds);

        // Unknown doors are refused; "use automatic" clears the list and the markers.
        hearth.RequestSetGatewayDoors(new[] { new ZDOID(9L, 9u) });
        Assert.Equal(2, hearth.SavedGatewayDoorIds.Count);
        Press(L("$hf_gateway_use_automatic"));
        Assert.False(hearth.GatewayDoorsConfigured);
        Assert.False(Zdo(doors[2]).GetBool("hf_gateway_marker"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void PlaceRadiusAndNameAreHeldToTheirLimits()
    {
        Settle();
        var spot = Place("piece_hf_gathering_spot", 5f, 5f);
        var far = Place("piece_hf_home_area", 150f, 0f);
        Host.RunFrames(1, 0.1f);
        spot.RequestRadius(2f);
        Assert.Equal(5f, Zdo(spot).GetFloat("hf_place_radius"));
        spot.RequestRadius(99f);
        Assert.Equal(30f, Zdo(spot).GetFloat("hf_place_radius"));
        spot.GetComponent<ZNetView>().InvokeRPC("hf_SetPlaceRadius", 1L, float.NaN);
        Zdo(far).Set("hf_place_radius", 80f);
        Assert.Equal(30f, spot.Radius);
        Assert.Equal(30f, far.Radius);

        spot.RequestRename("  " + new string('a', 39) + " bcd  ");
        Assert.Equal(new string('a', 39), Zdo(spot).GetString("hf_place_name"));
        // No hearth within 120 m: the request is ignored.
        far.RequestRename("Outpost");
        Assert.Equal("", Zdo(far).GetString("hf_place_name"));

        // A stranger's hearth a little nearer to the spot: the stranger's requests are refused, the owner's from the panel
        // still apply.
        var owner = Player;
        GameHost.Build("piece_hf_exiles_hearth", Base + new Vector3(5f, 0f, 11f), GameHost.SpawnLocalPlayer(Base, 2L, "Stranger"));
        Host.RunFrames(1, 0.1f);
        spot.RequestRadius(6f);
        Assert.Equal(30f, Zdo(spot).GetFloat("hf_place_radius"));
        Player.m_localPlayer = owner;
        Press(L("$hf_panel_tab_places"));
        Host.TypeText("Square");
        Press(L("$hf_places_rename"));
        Press("−");
        Assert.Equal(("Square", 29f), (Zdo(spot).GetString("hf_place_name"), Zdo(spot).GetFloat("hf_place_radius")));
    }

    [Fact]
    public void WorkBannersServeTheirRoleWithinRangeAndShowOnTheMap()
    {
        var range = HfConfig.BannerMaxRange.Value;
        var water = ZoneSystem.instance.m_waterLevel;
        try
        {
            var settler = Recruit(Settle());
            Vector3 near = At("piece_hf_lumber_banner", 15f, 0f).transform.position, mine = At("piece_hf_miner_banner", 0f, -30f).transform.position;
            var mid = At("piece_hf_lumber_banner", 0f, 150f);
            At("piece_hf_lumber_banner", -250f, 0f); // beyond range
            GameHost.Build("piece_hf_lumber_banner", Base + new Vector3(-15f, 0f, 0f), null).GetComponent<Piece>().SetCreator(2L);
            Vector3[] Anchors(SettlerRole role) => WorkArea.Anchors(Base, 1L, role).Select(a => a.Position).ToArray();

            // Own role only, within Work/BannerMaxRange (200 m, never under 20), not another player's.
            Assert.Equal(new[] { Base, near, mid.transform.position }, Anchors(SettlerRole.Lumberjack));
            Assert.Equal(new[] { Base, mine }, Anchors(SettlerRole.Miner));
            Assert.Equal(4, Anchors(SettlerRole.Caretaker).Length);
            HfConfig.BannerMaxRange.Value = 5f;
            Assert.Equal(new[] { Base, near }, Anchors(SettlerRole.Lumberjack));

            var anchors = WorkArea.Anchors(Base, 1L, SettlerRole.Lumberjack);
            Assert.True(WorkArea.Contains(Base + Vector3.forward, anchors));
            ZoneSystem.instance.m_waterLevel = 5f;
            Assert.False(WorkArea.Contains(Base + Vector3.forward, anchors));

            // A pin for each banner and the settler; a banner's pin goes with it.
            int BannerPins() => Minimap.instance.m_pins.Count(p => p.m_type == Minimap.PinType.Icon2 && Vector3.Distance(p.m_pos, Base) < 300f);
            Run(1.5f);
            Assert.Equal(5, BannerPins());
            Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Player && p.m_name == Name(settler));
            Object.Destroy(mid);
            Run(1.5f);
            Assert.Equal(4, BannerPins());
        }
        finally
        {
            HfConfig.BannerMaxRange.Value = range;
            ZoneSystem.instance.m_waterLevel = water;
        }
    }

    [Fact]
    public void ARouteFromARaisedFloorGoesDownItsStepAndAlongItsSide()
    {
        void Box(Vector3 centre, Vector3 size)
        {
            var box = new GameObject("box", typeof(BoxCollider));
            box.transform.position = Base + centre;
            box.GetComponent<BoxCollider>().size = size;
        }
        // A deck 1.6 m high with a 0.8 m step at its west end; a wall 1.1 m off its long side leaves a lane between.
        Box(new Vector3(4f, 0.8f, 0f), new Vector3(8f, 1.6f, 4f));
        Box(new Vector3(-0.8f, 0.4f, 0f), new Vector3(1.6f, 0.8f, 4f));
        Box(new Vector3(4f, 1.5f, 3.3f), new Vector3(14f, 3f, 0.4f));
        Host.RunFrames(1, 0.1f);
        // From the deck to the lane beside it: down the step, then back east along the lane, whose ground the search
        // first meets from the deck above it.
        Assert.True(CivilPathPlanner.TryBuildPath(Base + new Vector3(1f, 1.6f, 0f), Base + new Vector3(6f, 0f, 2.5f),
            Player.transform, "settler", out var route));
        Assert.Contains(route, p => p.x < Base.x && p.y < 1f);
    }

    [Fact]
    public void RoutesEncodeAndDecode()
    {
        ZDOID a = new ZDOID(5L, 1u), b = new ZDOID(5L, 2u);
        Assert.Equal(new[] { a, b }, ExilesHearth.DecodePatrolRoute(ExilesHearth.EncodePatrolRoute(new[] { a, ZDOID.None, a, b })));
        Assert.Empty(ExilesHearth.DecodePatrolRoute(ExilesHearth.EncodePatrolRoute(null)));
        var many = Enumerable.Range(1, 70).Select(i => new ZDOID(5L, (uint)i)).ToList();
        Assert.Equal(many.Take(64), ExilesHearth.DecodePatrolRoute(ExilesHearth.EncodePatrolRoute(many)));
        Assert.Empty(ExilesHearth.DecodePatrolRoute("not a package"));
        var cut = new ZPackage();
        cut.Write(3);
        cut.Write(a);
        Assert.Equal(new[] { a }, ExilesHearth.DecodePatrolRoute(cut.GetBase64()));
    }
}
