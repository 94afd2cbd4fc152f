/*
 * Keeps a cached list of every hearth object in the world and answers lookups from it. ManagedBy
 * and Find call Refresh first, which rescans at most once per 1.5 seconds of unscaled time and
 * stores each object's id, position and creator as a Record. TryResolve skips the cache and checks
 * one object directly. Label turns a record into distance, compass point and coordinates.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk;

/// <summary>
/// Finds every piece_hf_exiles_hearth in the world, whoever built it and wherever they are,
/// so a workbench placed beside another player's settlement still names that settlement.
/// </summary>
internal static class HearthRegistry
{
    internal sealed class Record
    {
        internal ZDOID Id;
        internal Vector3 Position;
        internal long OwnerId;

        internal string Label(Vector3 from)
        {
            var offset = Position - from;
            var distance = Utils.DistanceXZ(from, Position);
            // Example: 1234 m reads as "1.2 km", 850 m as "850 m".
            var range = distance >= 1000f ? $"{distance / 1000f:0.0} km" : $"{distance:0} m";
            return $"{range} {Compass(offset)} — {Position.x:0}, {Position.z:0}";
        }

        private static string Compass(Vector3 offset)
        {
            if (Mathf.Abs(offset.x) < 0.01f && Mathf.Abs(offset.z) < 0.01f)
            {
                return string.Empty;
            }

            // Atan2(x, z) puts +z at 0° and +x at 90°; 350° rounds to index 8, which % 8 wraps
            // back to N.
            var degrees = Mathf.Repeat(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 360f);
            var points = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            return points[Mathf.RoundToInt(degrees / 45f) % 8];
        }
    }

    private static readonly List<Record> Cached = new();
    private const float RefreshInterval = 1.5f;
    private static float _nextRefresh;

    private static int HearthPrefabHash => "piece_hf_exiles_hearth".GetStableHashCode();

    internal static List<Record> ManagedBy(long playerId, Vector3 from)
    {
        Refresh();
        return Cached
            .Where(record => record.OwnerId == 0L || record.OwnerId == playerId)
            .OrderBy(record => Utils.DistanceXZ(from, record.Position))
            .ToList();
    }

    internal static Record Find(ZDOID id)
    {
        Refresh();
        return Cached.FirstOrDefault(record => record.Id == id);
    }

    internal static bool TryResolve(ZDOID id, out Vector3 position, out long ownerId)
    {
        // Outputs are zeroed first so a false return leaves them at zero; reading the live object
        // lets a hearth built since the last refresh resolve.
        position = Vector3.zero;
        ownerId = 0L;

        if (id == ZDOID.None || ZDOMan.instance is null)
        {
            return false;
        }

        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo is null || !zdo.IsValid() || zdo.GetPrefab() != HearthPrefabHash)
        {
            return false;
        }

        position = zdo.GetPosition();
        ownerId = zdo.GetLong(ZDOVars.s_creator);
        return true;
    }

    private static void Refresh()
    {
        if (Time.unscaledTime < _nextRefresh || ZDOMan.instance is null)
        {
            return;
        }

        // The timer is set before scanning, so calls within 1.5 s reuse the cache even when the
        // scan found nothing.
        _nextRefresh = Time.unscaledTime + RefreshInterval;
        var buffer = new List<ZDO>();
        var skip = 0;
        var complete = false;

        // skip is passed by reference and one buffer collects every page; the loop stops on
        // completion or after 2048 pages.
        for (var passes = 0; !complete && passes++ < 2048; )
        {
            complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative("piece_hf_exiles_hearth", buffer, ref skip);
        }

        Cached.Clear();
        // Grouping by uid keeps one copy of an object returned by more than one page.
        Cached.AddRange(buffer
            .Where(zdo => zdo is not null && zdo.IsValid())
            .GroupBy(zdo => zdo.m_uid)
            .Select(group => group.First())
            .Select(zdo => new Record
            {
                Id = zdo.m_uid,
                Position = zdo.GetPosition(),
                OwnerId = zdo.GetLong(ZDOVars.s_creator)
            }));
    }
}
