// Plain stand-in for the game's world services (ZoneSystem, Heightmap, EnvMan, Cover, PrivateArea, RandEventSystem), written from Hearthfolk's calls.
// The ground is a flat plane at ZoneSystem.GroundHeight (0 unless the host's part sets it).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>The host's part: height of the flat ground plane.</summary>
    public static float GroundHeight { get; set; }

    public float m_waterLevel = -1000f;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => GroundHeight;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GroundHeight; return true; }
    public float GetSolidHeight(Vector3 p) => GroundHeight;
    /// <summary>
    /// Always true in this stub; in the game a point outside the loaded zones gives false.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public Biome m_biome = Biome.Meadows;
    public bool m_cultivated;

    /// <summary>
    /// Ignores the point and gives the first Heightmap in the scene, or null; the game finds the
    /// heightmap that covers the point.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => FindObjectsByType<Heightmap>(FindObjectsSortMode.None).FirstOrDefault();

    public bool GetWorldHeight(Vector3 point, out float height) { height = ZoneSystem.GroundHeight; return true; }
    /// <summary>
    /// Ignores the point and the other arguments and gives the field above; the game works out the
    /// biome at the point.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
    public bool IsCultivated(Vector3 point) => m_cultivated;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private static double WorldTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => (int)(WorldTime() / m_dayLengthSec);
    public float GetDayFraction() => (float)(WorldTime() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

public class Cover
{
    private static readonly Vector3[] Rays = BuildRays();

    private static Vector3[] BuildRays()
    {
        var rays = new List<Vector3> { Vector3.up };
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            rays.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)).normalized);
            rays.Add(new Vector3(Mathf.Cos(a), 1f, Mathf.Sin(a)).normalized);
        }
        return rays.ToArray();
    }

    /// <summary>Cover is the share of rays from the point that hit something within 30 m; roof is a hit straight up.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float roofCheckOffset = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        int hits = 0;
        foreach (var dir in Rays)
            if (Physics.Raycast(startPos, dir, 30f, mask)) hits++;
        coverPercentage = hits / (float)Rays.Length;
        underRoof = Physics.Raycast(startPos + Vector3.up * roofCheckOffset, Vector3.up, 30f, mask);
    }
}

/// <summary>A ward: enabled and its permitted players are kept in its ZDO ("enabled", "permitted", "pu_id0"...); its builder is always permitted.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }
    private void OnDestroy() => m_allAreas.Remove(this);

    private ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsEnabled() => Zdo()?.GetBool("enabled", false) ?? false;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool IsPermitted(long playerID)
    {
        var piece = GetComponent<Piece>();
        if (piece != null && piece.GetCreator() == playerID) return true;
        var zdo = Zdo();
        if (zdo == null) return false;
        int count = zdo.GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    /// <summary>False when the point lies in an enabled ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(playerID)) return false;
        return true;
    }
}

[Serializable]
public class RandomEvent
{
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Nothing in this stub sets the active event, so this always gives null; the game gives the
    /// running event.
    /// </summary>
    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}
