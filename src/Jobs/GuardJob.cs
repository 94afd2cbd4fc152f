/*
 * Guard behaviour per tick, in priority order: a held hostile target ends the turn, then the
 * status reports the weapon or ammo state, then ammo is restocked. Outside a settlement alert the
 * guard patrols either the drawn route or a generated ring of points around home. At each point it
 * walks up, waits 3 s facing outward, then advances. During an alert, patrol and restock are
 * skipped and the guard goes to a navigable spot near its guard post. The navigable point for the
 * current patrol index is cached until the index changes or the marker moves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk.Jobs;

internal sealed class GuardJob : ISettlerJob
{
    /// <summary>
    /// The generated ring has a 5.5 m radius around home.
    /// </summary>
    private const float WatchRingRadius = 5.5f;
    private const int WatchRingPoints = 6;

    private int _patrolIndex;
    private float _waitUntil;
    /// <summary>
    /// Cache key for the resolved patrol point: index and raw marker; -1 marks an empty cache.
    /// </summary>
    private int _resolvedPatrolIndex;
    private Vector3 _resolvedMarker;
    private Vector3 _resolvedPatrolPoint;
    private bool _hasResolvedPatrolPoint;
    private List<Vector3> _watchRing;
    /// <summary>
    /// Home at the time the ring was built; moving home more than 0.5 m rebuilds the ring.
    /// </summary>
    private Vector3 _watchRingHome;

    public SettlerRole Role => SettlerRole.Guard;

    public void Enter(SettlerController s)
    {
        // Offset from id → deterministic, still decorrelated.
        var route = WatchRoute(s);
        // The start index is the absolute id hash modulo the route length; a hash of -13 on a
        // six-point ring starts at index 1.
        _patrolIndex = route.Count > 0
            ? System.Math.Abs(s.PersistentId.GetHashCode()) % route.Count
            : 0;
        _waitUntil = 0f;
        InvalidatePatrolPoint();
    }

    // Without a drawn route the guard walks a ring of six logical watch
    // points around home; nothing is created in the world.
    private List<Vector3> WatchRoute(SettlerController s)
    {
        var drawn = s.GuardPatrolRoute;
        if (drawn.Count > 0)
        {
            // Dropping the ring means a later fallback builds it fresh around the current home.
            _watchRing = null;
            return drawn;
        }

        var home = s.Home;
        if (_watchRing == null ||
            Vector3.Distance(_watchRingHome, home) > 0.5f)
        {
            _watchRingHome = home;
            _watchRing = new List<Vector3>(WatchRingPoints);
            // Start 45 degrees off the cardinal directions.
            for (int point = 0; point < WatchRingPoints; point++)
            {
                // The six angles are 45, 105, 165, 225, 285 and 345 degrees; point 0 sits about
                // (3.89, 0, 3.89) from home.
                var angle = (point * (360f / WatchRingPoints) + 45f) *
                            Mathf.Deg2Rad;
                _watchRing.Add(home + new Vector3(
                    Mathf.Sin(angle),
                    0f,
                    Mathf.Cos(angle)) * WatchRingRadius);
            }
        }
        return _watchRing;
    }

    public void Exit(SettlerController s)
    {
        InvalidatePatrolPoint();
    }

    public void Tick(SettlerController s)
    {
        // Hostile targeting/combat must outrank weapon self-care.
        if (s.Ai.HasHostileTarget())
        {
            // While a hostile target is held, pending movement is cleared and the rest of the tick
            // is skipped.
            s.Ai.ClearMove();
            s.SetStatus("$hf_status_guarding");
            return;
        }

        // The status is set before restock and patrol, which may overwrite it later in the same
        // tick.
        if (s.FindWeapon() != null)
        {
            s.SetStatus("$hf_status_guarding");
        }
        else
        {
            s.SetStatus(s.HasBowWithoutAmmo()
                ? "$hf_status_need_arrows"
                : "$hf_status_need_weapon");
        }

        // A settlement alert is a combat state and is never adjourned for
        // restocking.
        if (!s.SettlementAlertActive && s.TryRestockAmmo())
        {
            return;
        }

        if (!s.SettlementAlertActive)
        {
            var route = WatchRoute(s);
            if (route.Count > 0)
            {
                // Keeps the index in range if the route is now shorter than when the index was
                // set.
                _patrolIndex %= route.Count;
                ResolvePatrolPoint(s, route[_patrolIndex]);
                var point = _resolvedPatrolPoint;
                // The walk stops within 1.2 m, inside the 1.8 m arrival tolerance, so arrival
                // leads on to the waiting branch.
                if (s.DistanceTo(point) > 1.8f)
                {
                    s.GoTo(point, 1.2f, run: false);
                    if (s.Ai.PathBlocked)
                    {
                        // Never abandon a post over an unreachable
                        // marker; skip to the next one.
                        s.Hold();
                        AdvancePatrol(route.Count);
                        return;
                    }
                    s.SetStatus("$hf_status_patrolling");
                    return;
                }

                s.Hold();
                // Faces a spot further out along the line from home through the point; home
                // (0,0,0) and point (3,0,4) face (6,0,8).
                s.FaceTowards(point + (point - s.Home));
                s.SetStatus("$hf_status_guarding");
                // Two-phase wait: the first tick at the point starts a 3 s timer, and a later tick
                // past it advances to the next point.
                if (_waitUntil <= 0f)
                {
                    _waitUntil = Time.time + 3f;
                    return;
                }
                if (Time.time >= _waitUntil)
                {
                    AdvancePatrol(route.Count);
                }
                return;
            }
            InvalidatePatrolPoint();
        }

        // Otherwise hold the guard post.
        var guardPost = s.GuardPosition;
        // Snaps the guard post to a navigable point within 2.25 m when one is found, else uses the
        // raw position.
        if (s.Ai.TryFindNavigationPoint(
            guardPost,
            2.25f,
            out var reachableGuardPost))
        {
            guardPost = reachableGuardPost;
        }
        // Beyond GuardLeash the guard runs back; within it the guard holds.
        if (s.DistanceTo(guardPost) > SettlerController.GuardLeash)
        {
            s.GoTo(guardPost, 2f, run: true);
            if (s.Ai.PathBlocked)
            {
                // A failed walk stands down instead.
                s.Hold();
                return;
            }
        }
        else
        {
            s.Hold();
        }
    }

    private void ResolvePatrolPoint(
        SettlerController s,
        Vector3 marker)
    {
        // Cache hit: same index and a marker moved no more than 0.25 m.
        if (_hasResolvedPatrolPoint &&
            _resolvedPatrolIndex == _patrolIndex &&
            Vector3.Distance(_resolvedMarker, marker) <= 0.25f)
        {
            return;
        }

        _resolvedPatrolIndex = _patrolIndex;
        _resolvedMarker = marker;
        if (!s.Ai.TryFindNavigationPoint(
            marker,
            2.25f,
            out _resolvedPatrolPoint))
        {
            // If no navigable point is found, the raw marker is used and still cached, so the
            // lookup is not retried until the index or marker changes.
            _resolvedPatrolPoint = marker;
            Diagnostics.Navigation(
                $"Hearthfolk[guard]: patrol point {_patrolIndex + 1} " +
                "uses its raw physical position");
        }
        _hasResolvedPatrolPoint = true;
    }

    private void AdvancePatrol(int routeCount)
    {
        _waitUntil = 0f;
        // Wraps to 0 after the last point; an empty route also gives 0.
        _patrolIndex = routeCount > 0
            ? (_patrolIndex + 1) % routeCount
            : 0;
        InvalidatePatrolPoint();
    }

    private void InvalidatePatrolPoint()
    {
        // -1 never equals a valid index, so the next ResolvePatrolPoint recomputes.
        _resolvedPatrolIndex = -1;
        _resolvedMarker = default;
        _resolvedPatrolPoint = default;
        _hasResolvedPatrolPoint = false;
    }
}
