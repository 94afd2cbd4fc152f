/*
 * Keeps every loaded patrol waypoint in a static list and works out which of them serve a given
 * hearth, and in what order. PointsFor filters the list with BelongsTo and sorts the result by
 * angle around the hearth. RouteIdsFor keeps that order unless the hearth has a configured route,
 * in which case the saved order is used. RouteFor turns the resulting ids into positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    // A patrol waypoint. Points near a hearth, nearest to it and manageable by its owner form that
    // hearth's circuit, ordered by angle unless a route has been saved.
    internal sealed class PatrolPoint : MonoBehaviour
    {
        internal static readonly List<PatrolPoint> Instances = new List<PatrolPoint>();
        private ZNetView _nview;
        private Piece _piece;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The guard keeps a point from being listed twice; OnDestroy takes it out again.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDestroy() => Instances.Remove(this);
        internal bool IsValid { get { return _nview != null && _nview.IsValid(); } }
        private long OwnerId { get { return _piece != null ? _piece.GetCreator() : 0L; } }
        internal Vector3 Position { get { return transform.position; } }
        internal ZDOID PersistentId { get { return IsValid ? _nview.GetZDO().m_uid : ZDOID.None; } }

        internal bool BelongsTo(ExilesHearth hearth)
        {
            if (hearth == null) return false;
            // The radius setting is floored at 10 m.
            float radius = Mathf.Max(10f, HfConfig.PatrolPointRadius.Value);
            // A point with no recorded creator skips the management check.
            if (!IsValid || (OwnerId != 0L && !hearth.CanManage(OwnerId)) ||
                Vector3.Distance(transform.position, hearth.transform.position) > radius) return false;
            // A point in range of several hearths goes only to the one NearestTo returns for its
            // position and this hearth's owner.
            return ExilesHearth.NearestTo(transform.position, hearth.OwnerId) == hearth;
        }

        internal static List<PatrolPoint> PointsFor(ExilesHearth hearth)
        {
            // Atan2 of the z and x offsets gives an angle from −π to π, measured from the +x
            // direction. A point due −z (−π/2) sorts before one due +x (0), which sorts before one
            // due +z (π/2).
            return Instances
                .Where(point => point != null && point.BelongsTo(hearth))
                .OrderBy(point => Mathf.Atan2(
                    point.transform.position.z - hearth.transform.position.z,
                    point.transform.position.x - hearth.transform.position.x))
                .ToList();
        }

        internal static List<ZDOID> RouteIdsFor(ExilesHearth hearth)
        {
            List<PatrolPoint> points = PointsFor(hearth);
            if (hearth == null || !hearth.PatrolRouteConfigured)
                return points.Select(point => point.PersistentId).ToList();
            Dictionary<ZDOID, PatrolPoint> byId = points.ToDictionary(point => point.PersistentId);
            List<ZDOID> route = new List<ZDOID>();
            foreach (ZDOID id in hearth.SavedPatrolRoute)
            {
                // Keeps the saved order but drops empty ids, points no longer present and repeats.
                // For example, saved [A, gone, A, B] yields [A, B], and current points missing
                // from the saved route are left out.
                if (id != ZDOID.None && byId.ContainsKey(id) && !route.Contains(id)) route.Add(id);
            }
            return route;
        }

        internal static List<Vector3> RouteFor(ExilesHearth hearth)
        {
            Dictionary<ZDOID, PatrolPoint> points = PointsFor(hearth).ToDictionary(point => point.PersistentId);
            // Ids are resolved against a fresh PointsFor list, and any id not found there is
            // skipped.
            return RouteIdsFor(hearth).Where(points.ContainsKey).Select(id => points[id].Position).ToList();
        }
    }
}
