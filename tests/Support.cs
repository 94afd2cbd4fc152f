using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Hearthfolk;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

// The stand-in world is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in once, as the example does; each test then builds its own world around it.</summary>
public abstract class WorldTest : IDisposable
{
    private static bool s_started;
    private readonly HashSet<GameObject> _before;
    protected readonly List<string> Log = new List<string>();

    protected WorldTest()
    {
        if (!s_started)
        {
            s_started = true;
            GameHost.Start();
            Chainloader.LoadPlugins(typeof(HearthfolkPlugin).Assembly);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            GameHost.SpawnLocalPlayer(Vector3.zero, 1L, "Exile");
            Host.RunFrames(3, 0.1f);
            // The path planner gives each search a few milliseconds of real time: its code is compiled once here, before
            // any test, so a first search does not run out of time on the compiler's account.
            for (int i = 0; i < 3; i++)
            {
                Host.RunFrames(1, 0.1f);
                CivilPathPlanner.TryBuildPath(Vector3.zero, new Vector3(20f, 0f, 15f), Player.transform, "warm-up", out _);
            }
            // Residents keep company at random; the jobs are tested without it, and the morale test turns it on.
            HfConfig.EnableSocialRest.Value = false;
        }
        Player.transform.position = Vector3.zero;
        Player.GetInventory().RemoveAll();
        Host.Errors.Clear();
        Jotunn.Logger.Logged += Record;
        _before = new HashSet<GameObject>(Host.AllObjects);
    }

    protected static Player Player => Player.m_localPlayer;

    private void Record(string level, object data) => Log.Add(level + ": " + data);

    protected static GameObject Build(string prefab, Vector3 position) => GameHost.Build(prefab, position, Player);

    protected static void Run(float seconds, float frame = 0.1f) => Host.RunSeconds(seconds, frame);

    /// <summary>Puts items of the named prefab into an inventory, as a player hands them over.</summary>
    protected static void Give(Inventory inventory, string prefab, int amount)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        Assert.True(inventory.AddItem(item));
    }

    /// <summary>The player builds the Exiles' Hearth and uses it: the hearth panel opens.</summary>
    private protected static ExilesHearth FoundSettlement(Vector3 position)
    {
        var hearth = Build("piece_hf_exiles_hearth", position).GetComponent<ExilesHearth>();
        Host.RunFrames(1, 0.1f);
        Assert.True(hearth.Interact(Player, false, false));
        Host.RunFrames(1, 0.1f);
        return hearth;
    }

    /// <summary>Runs 0.1 s frames until done, for at most the given seconds, calling each after every frame.</summary>
    protected static bool RunUntil(Func<bool> done, float seconds, Action each = null)
    {
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            if (done()) return true;
            Host.RunFrames(1, 0.1f);
            each?.Invoke();
        }
        return done();
    }

    /// <summary>The same, gathering every status the settler shows on the way.</summary>
    private protected static bool RunUntil(Func<bool> done, float seconds, SettlerController s, HashSet<string> seen) =>
        RunUntil(done, seconds, () => seen.Add(Status(s)));

    /// <summary>An object of the game's world (a tree, a rock, a creature, a drop) stands here, as input.</summary>
    protected static GameObject Place(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    private protected static string Status(SettlerController s) => Zdo(s).GetString("hf_status");
    protected static int Count(Container chest, string name) => chest.GetInventory().CountItems(name);

    protected static string Text(string key, params object[] args) => string.Format(Localization.instance.Localize(key), args);

    /// <summary>Runs on to early morning of the stand-in's day, in one frame.</summary>
    protected static void RunToMorning()
    {
        long day = EnvMan.instance.m_dayLengthSec;
        Host.RunFrames(1, (0.27f * day - (float)(ZNet.instance.GetTimeSeconds() % day) + day) % day + 0.1f);
    }

    /// <summary>Ctrl+Use on the chest opens its panel; the intake control with this text is clicked.</summary>
    protected static void MarkIntake(Container chest, string control)
    {
        Host.Hold(KeyCode.LeftControl);
        Assert.True(chest.Interact(Player, false, false));
        Host.Release(KeyCode.LeftControl);
        Host.RunFrames(1, 0.1f);
        Host.Click(control);
        Host.RunFrames(1, 0.1f);
    }

    /// <summary>Early morning: a settlement at x with bed and chest; the recruit given the role on its card, the chest
    /// marked as that role's intake on its panel (Ctrl+Use); breakfast, with no food about, is given up first.</summary>
    private protected static (SettlerController settler, Container chest, Vector3 home) Worker(float x, SettlerRole role)
    {
        RunToMorning();
        var at = new Vector3(x, 0f, 0f);
        Player.transform.position = at;
        var hearth = FoundSettlement(at + new Vector3(0f, 0f, 5f));
        Build("bed", at + new Vector3(-4f, 0f, 5f));
        var chest = Build("piece_chest_wood", at + new Vector3(3f, 0f, 3f)).GetComponent<Container>();
        var settler = Recruit(hearth);
        var label = Text("$hf_role_" + role.ToString().ToLowerInvariant());
        Host.ClickWhere(t => t.StartsWith(settler.PanelName));
        Host.RunFrames(1, 0.1f);
        Host.Click(label);
        MarkIntake(chest, "— " + label);
        Assert.Equal((int)role, Zdo(settler).GetInt("hf_role"));
        Assert.Equal((int)Enum.Parse(typeof(IntakeRoles), role.ToString()), Zdo(chest).GetInt("hf_intake_roles"));
        Assert.True(RunUntil(() => Status(settler) == "$hf_status_no_food", 1f));
        Run(31f);
        return (settler, chest, hearth.transform.position);
    }

    /// <summary>Clicks Recruit on the open hearth panel, paying the coins it asks for.</summary>
    private protected static SettlerController Recruit(ExilesHearth hearth)
    {
        var before = new HashSet<SettlerController>(UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None));
        Give(Player.GetInventory(), "Coins", hearth.RecruitCost);
        Host.Click(Text("$hf_panel_recruit", hearth.RecruitCost));
        Host.RunFrames(2, 0.1f);
        return UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None).Single(s => !before.Contains(s));
    }

    public void Dispose()
    {
        Jotunn.Logger.Logged -= Record;
        // Escape closes whatever panel the test left open, as a player leaving would.
        Host.Press(KeyCode.Escape);
        Host.RunFrames(1, 0.1f);
        foreach (var go in Host.AllObjects.Where(g => g.transform.parent == null && !_before.Contains(g)).ToList())
            UnityEngine.Object.Destroy(go);
        Host.RunFrames(1, 0.1f);
    }
}
