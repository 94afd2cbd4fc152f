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
        }
        Player.transform.position = Vector3.zero;
        Host.Errors.Clear();
        Jotunn.Logger.Logged += Record;
        _before = new HashSet<GameObject>(Host.AllObjects);
    }

    protected static Player Player => Player.m_localPlayer;

    private void Record(string level, object data) => Log.Add(level + ": " + data);

    protected static GameObject Build(string prefab, Vector3 position) => GameHost.Build(prefab, position, Player);

    protected static void Run(float seconds, float frame = 0.1f) => Host.RunSeconds(seconds, frame);

    public void Dispose()
    {
        Jotunn.Logger.Logged -= Record;
        foreach (var go in Host.AllObjects.Where(g => g.transform.parent == null && !_before.Contains(g)).ToList())
            UnityEngine.Object.Destroy(go);
        Host.RunFrames(1, 0.1f);
    }
}
