/*
 * Runs a settler that follows a player, holds a wait post, or falls back home, choosing by
 * follower mode on each Tick. Waiting mode walks to the wait post and holds there. Any other mode,
 * or a missing player, holds in place while the remembered player is still connected and otherwise
 * returns home. Following mode first gives SailWith the turn while a ship carries the player.
 * After that, eating for healing and long-range teleport run only when no hostile target is
 * pending, and vanilla follow takes over. _nextBoarding persists across ticks so boarding and
 * disembark teleports are tried at most once per retry window.
 */
using UnityEngine;

namespace Hearthfolk.Jobs;

internal sealed class FollowerJob : ISettlerJob
{
    /// <summary>
    /// Ship the follower was put on or found sitting aboard; cleared as soon as the leader is no
    /// longer carried.
    /// </summary>
    private Ship _boardedShip;
    /// <summary>
    /// Time.time before which no new boarding or disembark teleport is tried; a boarding at t=10
    /// blocks retries until t=12.
    /// </summary>
    private float _nextBoarding;

    /// <summary>
    /// Only picks the status text: at 10 m or more from the leader the status reads catching up.
    /// </summary>
    private const float RunDistance = 10f;
    /// <summary>
    /// Compared against 3D distance, so height differences count toward the teleport threshold.
    /// </summary>
    private const float TeleportDistance = 65f;
    private const float BoardingRetrySeconds = 2f;

    public SettlerRole Role => SettlerRole.Follower;

    public void Enter(SettlerController s)
    {
        s.StopWaitingSit();
    }

    public void Exit(SettlerController s)
    {
        s.LeaveVanillaFollow();
    }

    /// <summary>
    /// Returns true when the ship case handled the whole tick, false when Tick should go on with
    /// ordinary following.
    /// </summary>
    private bool SailWith(SettlerController s, Player target)
    {
        var shipCarrying = SettlerController.ShipCarrying(target);
        // The vessel owns movement while it carries the leader, so vanilla
        // follow lets go.
        if (shipCarrying != null)
        {
            s.LeaveVanillaFollow();
        }

        if (shipCarrying == null)
        {
            // Leader left the vessel: ordinary following resumes.
            if (s.ShipAboard() != null &&
                Time.time >= _nextBoarding)
            {
                // The settler is still on a ship after the leader stepped off, so at most once per
                // retry window it is stood up and teleported beside the leader.
                _nextBoarding = Time.time + BoardingRetrySeconds;
                s.StopWaitingSit();
                s.TeleportFollowerNear(target);
            }
            _boardedShip = null;
            return false;
        }

        if (!s.IsAboard(shipCarrying))
        {
            // A boarding was tried less than BoardingRetrySeconds ago and has not registered yet,
            // so the settler holds instead of boarding again.
            if (Time.time < _nextBoarding)
            {
                s.Hold();
                s.SetStatus("$hf_status_follower_boarding");
                return true;
            }
            _nextBoarding = Time.time + BoardingRetrySeconds;
            s.BoardShip(shipCarrying, target);
            _boardedShip = shipCarrying;
            s.SetStatus("$hf_status_follower_aboard");
            return true;
        }

        _boardedShip = shipCarrying;
        // If no seat is taken aboard, the settler holds in place instead.
        if (!s.SitAboard(shipCarrying))
        {
            s.Hold();
        }
        s.SetStatus("$hf_status_follower_aboard");
        return true;
    }

    public void Tick(SettlerController s)
    {
        var mode = s.CurrentFollowerMode;
        var target = s.FollowedPlayer;

        if (mode == FollowerMode.Waiting)
        {
            s.LeaveVanillaFollow();
            var post = s.FollowerWaitPosition;
            // The walk stops within 1.1 m, inside the 1.8 m tolerance, so once arrived the settler
            // just holds.
            if (s.DistanceTo(post) > 1.8f)
            {
                s.GoTo(post, 1.1f, run: false);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                }
            }
            else
            {
                s.Hold();
            }
            s.SetStatus("$hf_status_follower_waiting");
            return;
        }

        // Reached for any mode besides Waiting and Following, or for Following when the player
        // object is missing.
        if (mode != FollowerMode.Following || target == null)
        {
            s.LeaveVanillaFollow();

            if (mode == FollowerMode.Following &&
                SettlerController.IsPlayerConnected(s.FollowerTargetId))
            {
                // The remembered player is still connected. Wait rather than
                // returning to the bench or camp.
                s.Hold();
                s.SetStatus("$hf_status_follower_waiting_for_player");
                return;
            }

            s.ReturnHomeIfIdle();
            // More than 4 m from home shows returning. Closer in, Following mode with a
            // disconnected player shows waiting for player, and any other mode shows available.
            s.SetStatus(
                s.DistanceTo(s.Home) > 4f
                ? "$hf_status_follower_returning"
                : (mode == FollowerMode.Following
                    ? "$hf_status_follower_waiting_for_player"
                    : "$hf_status_follower_available"));
            return;
        }

        // The vessel owns movement while it carries the leader.
        if (SailWith(s, target))
        {
            return;
        }

        // Combat outranks self-care.
        bool hostilePending = s.Ai.HasHostileTarget();

        // Healing by eating only happens when no hostile target is pending.
        if (!hostilePending && s.TryFollowerEatForHealing())
        {
            return;
        }

        var distance = s.DistanceTo3D(target.transform.position);
        if (!hostilePending && distance >= TeleportDistance)
        {
            // Too far apart to pathfind; reappear near the leader.
            s.TeleportFollowerNear(target);
            return;
        }

        // Vanilla follow is entered even during combat; the status then depends on whether a
        // weapon is found.
        s.EnterVanillaFollow(target);
        if (hostilePending)
        {
            s.SetStatus(s.FindWeapon() != null
                ? "$hf_status_follower_defending"
                : "$hf_status_need_weapon");
            return;
        }

        s.SetStatus(distance >= RunDistance
            ? "$hf_status_follower_catching_up"
            : "$hf_status_follower_following");
    }
}
