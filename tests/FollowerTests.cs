using System.Linq;
using Hearthfolk;
using UnityEngine;
using Xunit;

public class FollowerTests : WorldTest
{
    private static void Press(string text) { Host.Click(text); Host.RunFrames(1, 0.1f); }
    private static float To(SettlerController s, Component c) => Vector3.Distance(s.transform.position, c.transform.position);

    /// <summary>Founds a settlement at x, recruits and makes the resident a Follower on its card (left open).</summary>
    private static (SettlerController, ExilesHearth) Follower(float x)
    {
        Player.transform.position = new Vector3(x, 0f, 0f);
        var hearth = FoundSettlement(new Vector3(x, 0f, 5f));
        var settler = Recruit(hearth);
        Host.ClickWhere(t => t.StartsWith(settler.PanelName));
        Host.RunFrames(1, 0.1f);
        Press(SettlerController.RoleLabel(SettlerRole.Follower));
        Assert.Equal((int)SettlerRole.Follower, Zdo(settler).GetInt("hf_role"));
        return (settler, hearth);
    }

    private static void CrouchUse(SettlerController s, Player p)
    {
        p.SetCrouch(true);
        Assert.True(s.Interact(p, false, false));
        p.SetCrouch(false);
    }

    private static HitData Hit(Character attacker)
    {
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } };
        hit.SetAttacker(attacker);
        return hit;
    }

    private static Character Greydwarf(Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();

    /// <summary>The flat direction from the player to the settler; walking straight at the player keeps it.</summary>
    private static Vector3 Bearing(SettlerController s)
    {
        var d = s.transform.position - Player.transform.position;
        return new Vector3(d.x, 0f, d.z).normalized;
    }

    private static void AssertSame(Vector3[] expected, Vector3[] actual) =>
        Assert.All(expected, e => Assert.Single(actual, a => Vector3.Distance(a, e) < 0.01f));

    [Fact]
    public void FollowWaitFollowAgainAndSendHome()
    {
        var (s, hearth) = Follower(1000f);
        Run(2f);
        Assert.Equal("$hf_status_follower_available", Status(s));
        Assert.EndsWith(Text("$hf_follower_follow_me"), s.GetHoverText());

        CrouchUse(s, Player);
        Assert.Equal(FollowerMode.Following, s.CurrentFollowerMode);
        Assert.EndsWith(Text("$hf_follower_wait_here"), s.GetHoverText());
        Player.transform.position = new Vector3(1020f, 0f, 0f);
        Run(12f);
        Assert.InRange(To(s, Player), 2.5f, 3.5f);
        Assert.Equal("$hf_status_follower_following", Status(s));

        // Waiting, it keeps its post while the player walks on; pushed off, it walks back.
        CrouchUse(s, Player);
        Assert.Equal(FollowerMode.Waiting, s.CurrentFollowerMode);
        var post = s.transform.position;
        Player.transform.position = new Vector3(1040f, 0f, 0f);
        s.transform.position = post + new Vector3(0f, 0f, 5f);
        Run(6f);
        Assert.InRange(Utils.DistanceXZ(s.transform.position, post), 0f, 1.8f);
        Assert.Equal("$hf_status_follower_waiting", Status(s));

        CrouchUse(s, Player);
        Assert.Equal(FollowerMode.Following, s.CurrentFollowerMode);
        Run(12f);
        Assert.InRange(To(s, Player), 2.5f, 3.5f);

        // Back at the hearth the player sends it home from its card; it stays when the player leaves.
        Player.transform.position = new Vector3(1000f, 0f, 0f);
        Run(12f);
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        Host.ClickWhere(t => t.StartsWith(s.PanelName));
        Host.RunFrames(1, 0.1f);
        Press(Text("$hf_follower_recall"));
        Assert.Equal(FollowerMode.Returning, s.CurrentFollowerMode);
        Player.transform.position = new Vector3(1030f, 0f, 0f);
        Run(10f);
        Assert.InRange(To(s, hearth), 0f, 4f);
        Assert.Equal("$hf_status_follower_available", Status(s));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ModeReadBackAndFormationSlots()
    {
        var (first, hearth) = Follower(1100f);
        // The stored mode reads back as written; values out of range clamp into the modes.
        foreach (var (stored, mode) in new[] { (0, FollowerMode.Returning), (1, FollowerMode.Following), (2, FollowerMode.Waiting),
                     (7, FollowerMode.Waiting), (-3, FollowerMode.Returning) })
        {
            Zdo(first).Set("hf_follower_mode", stored);
            Assert.Equal(mode, first.CurrentFollowerMode);
        }
        Zdo(first).Set("hf_follower_mode", 0);
        var all = new[] { first, Recruit(hearth), Recruit(hearth), Recruit(hearth) };
        foreach (var s in all.Skip(1)) s.RequestRole(SettlerRole.Follower);
        foreach (var s in all) CrouchUse(s, Player);
        var waiting = all[3];
        CrouchUse(waiting, Player);
        var post = waiting.transform.position;
        var three = all.Take(3).ToArray();

        // 100 m ahead of them: the three who follow reappear in the three slots behind the player; the one who waits stays.
        Player.transform.position = new Vector3(1200f, 0f, 0f);
        Run(1f);
        AssertSame(new[] { new Vector3(0f, 0f, -3.2f).normalized, new Vector3(-2.2f, 0f, -3.8f).normalized, new Vector3(2.2f, 0f, -3.8f).normalized },
            three.Select(Bearing).ToArray());
        Assert.All(three, s => Assert.InRange(To(s, Player), 2.9f, 4.5f));

        // Through a dungeon door (a short teleport) they come along in front of the player, who now faces east.
        Player.TeleportTo(new Vector3(1200f, 0f, 40f), Quaternion.Euler(0f, 90f, 0f), false);
        Host.RunFrames(1, 0.1f);
        AssertSame(new[] { new Vector3(0.9f, 0.35f, 0f), new Vector3(1.08f, 0.35f, 0.77f), new Vector3(1.08f, 0.35f, -0.77f) },
            three.Select(s => s.transform.position - Player.transform.position).ToArray());
        // A portal (a distant teleport) carries nobody along.
        var before = three.Select(s => s.transform.position).ToArray();
        Player.TeleportTo(new Vector3(1200f, 0f, 80f), Quaternion.identity, true);
        Host.RunFrames(1, 0.1f);
        for (int i = 0; i < 3; i++) Assert.InRange(Vector3.Distance(three[i].transform.position, before[i]), 0f, 0.7f);
        Assert.Equal(post, waiting.transform.position);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void StanceChoosesWhomItFightsAndAnyoneMayLeadIt()
    {
        var (s, hearth) = Follower(1300f);
        Give(s.Inv, "SwordBronze", 1);
        CrouchUse(s, Player);
        Run(3f);
        // Passive: a hit on the player leaves it out of the fight.
        Press(Text("$hf_follower_combat_passive"));
        Assert.Equal(FollowerCombatMode.Passive, s.CurrentFollowerCombatMode);
        var near = Greydwarf(Player.transform.position + new Vector3(3f, 0f, 0f));
        near.m_health = 400f;
        Player.Damage(Hit(near));
        Run(2f);
        Assert.False(s.Ai.HasHostileTarget());
        // Defensive: the hit turns it on the attacker at once; it closes in, sword drawn, and its blows land.
        Press(Text("$hf_follower_combat_defensive"));
        Player.Damage(Hit(near));
        Assert.Same(near, s.Ai.m_targetCreature);
        Run(3f);
        Assert.Equal("$hf_status_follower_defending", Status(s));
        Assert.InRange(To(s, near), 0f, 2.5f);
        Assert.InRange(near.GetHealth(), 1f, 400f - 35f);
        Object.Destroy(near.gameObject);
        Player.SetHealth(Player.GetMaxHealth());
        // A creature 20 m off that goes for nobody: a defensive follower lets it be, an aggressive one goes for it.
        var far = Greydwarf(Player.transform.position + new Vector3(0f, 0f, 20f));
        Run(2f);
        Assert.False(s.Ai.HasHostileTarget());
        Assert.Equal("$hf_status_follower_following", Status(s));
        Press(Text("$hf_follower_combat_aggressive"));
        Run(1f);
        Assert.Same(far, s.Ai.m_targetCreature);
        Object.Destroy(far.gameObject);
        Host.Press(KeyCode.Escape);
        Run(1f);

        // Bjorn, who may not manage it: his crouch-use takes it along; his plain use and stance request are refused.
        var exile = Player;
        var bjorn = GameHost.SpawnLocalPlayer(exile.transform.position + new Vector3(-4f, 0f, 0f), 2L, "Bjorn");
        try
        {
            Assert.EndsWith(Text("$hf_follower_follow_me"), s.GetHoverText());
            CrouchUse(s, bjorn);
            Assert.Equal(2L, s.FollowerTargetId);
            Assert.True(s.Interact(bjorn, false, false));
            Assert.Equal("$hf_not_owner", bjorn.m_messages.Last());
            s.RequestFollowerCombatMode(FollowerCombatMode.Passive);
            Assert.Equal(FollowerCombatMode.Aggressive, s.CurrentFollowerCombatMode);
            bjorn.transform.position += new Vector3(-15f, 0f, 0f);
            Run(6f);
            Assert.InRange(To(s, bjorn), 2.5f, 3.5f);
        }
        finally
        {
            Player.m_localPlayer = exile;
        }
        // Bjorn leaves the world: it goes home and waits there for him.
        Object.Destroy(bjorn.gameObject);
        Run(12f);
        Assert.InRange(To(s, hearth), 0f, 4f);
        Assert.Equal("$hf_status_follower_waiting_for_player", Status(s));
        Assert.Equal(FollowerMode.Following, s.CurrentFollowerMode);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ShipFoodAndTheHearthRecallingAFollowerWhoseLeaderLeft()
    {
        var (s, hearth) = Follower(1400f);
        CrouchUse(s, Player);
        Run(2f);
        // A player-built ship, 4 x 12 m with its deck 1 m up and one seat.
        var ship = new GameObject("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Piece), typeof(Ship));
        ship.transform.position = new Vector3(1410f, 0f, 0f);
        var hull = ship.GetComponent<BoxCollider>();
        (hull.center, hull.size) = (new Vector3(0f, 0.5f, 0f), new Vector3(4f, 1f, 12f));
        ship.GetComponent<Ship>().m_floatCollider = hull;
        ship.GetComponent<Piece>().SetCreator(1L);
        var seat = new GameObject("seat", typeof(Chair)).transform;
        seat.SetParent(ship.transform, false);
        seat.localPosition = new Vector3(1f, 1.5f, -3f);
        seat.GetComponent<Chair>().m_attachPoint = seat;

        // The player steps aboard: the follower boards and takes the seat; the ship carries it.
        Player.transform.position = new Vector3(1410f, 1f, 2f);
        Run(3f);
        Assert.Equal(seat.position, s.transform.position);
        Assert.Equal("$hf_status_follower_aboard", Status(s));
        ship.transform.position += new Vector3(0f, 0f, 30f);
        Player.transform.position += new Vector3(0f, 0f, 30f);
        Run(1f);
        Assert.Equal(seat.position, s.transform.position);
        // Ashore, it is brought behind the player.
        Player.transform.position = new Vector3(1420f, 0f, 50f);
        Run(3f);
        Assert.InRange(Vector3.Distance(Bearing(s), Vector3.back), 0f, 0.01f);
        Assert.InRange(To(s, Player), 2.9f, 3.3f);
        Assert.Equal("$hf_status_follower_following", Status(s));

        // Hurt, it eats the leanest food it carries, once: then it is well enough again.
        Give(s.Inv, "CookedMeat", 1);
        Give(s.Inv, "Raspberry", 2);
        s.Char.SetHealth(s.Char.GetMaxHealth() * 0.5f);
        Run(1f);
        Assert.Equal("$hf_status_follower_eating_food", Status(s));
        Assert.Equal(s.Char.GetMaxHealth() * 0.5f + 7f, s.Char.GetHealth());
        Run(4f);
        Assert.Equal(1, s.Inv.CountItems("$item_raspberries"));
        Assert.Equal(1, s.Inv.CountItems("$item_meat_cooked"));
        Assert.Equal("$hf_status_follower_following", Status(s));

        // Unloaded followers: the hearth brings home the one whose leader left the world, not the one whose leader is here.
        var gone = ZDOMan.instance.CreateNewZDO(new Vector3(1700f, 0f, 0f), HfConstants.SettlerPrefabName.GetStableHashCode());
        var kept = ZDOMan.instance.CreateNewZDO(new Vector3(1700f, 0f, 20f), HfConstants.SettlerPrefabName.GetStableHashCode());
        try
        {
            foreach (var (zdo, leader) in new[] { (gone, 7L), (kept, 1L) })
            {
                zdo.Set("hf_owner", 1L);
                zdo.Set("hf_home", hearth.transform.position);
                zdo.Set("hf_role", (int)SettlerRole.Follower);
                zdo.Set("hf_follower_mode", (int)FollowerMode.Following);
                zdo.Set("hf_follower_target", leader);
            }
            Run(2f);
            Assert.Equal(hearth.transform.position + hearth.transform.right * 2.2f + Vector3.up * 0.5f, gone.GetPosition());
            Assert.Equal("$hf_status_follower_waiting_for_player", gone.GetString("hf_status"));
            Assert.Equal(new Vector3(1700f, 0f, 20f), kept.GetPosition());
        }
        finally
        {
            ZDOMan.instance.DestroyZDO(gone);
            ZDOMan.instance.DestroyZDO(kept);
        }
        Assert.Empty(Host.Errors);
    }
}
