/*
 * Steers a settler's movement and combat on top of MonsterAI. Settler logic runs only on the
 * network owner, and other peers run the base AI. Each owner tick first tracks body motion and
 * closes doors the settler opened. A role-based policy then picks, keeps or drops a hostile
 * target, after which followers and hunters fight through DriveCombat and everyone else walks.
 * Callers set a goal with MoveTo or ClearMove: _requestedTarget keeps that goal, while _moveTarget
 * is the point actually steered to, which door and recovery routes replace with their own
 * waypoints and restore when they finish or fail.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk;

/// <summary>
/// Goal-driven AI for settlers, built on vanilla MonsterAI. Everything
/// that is specific to settlers happens BEFORE the movement decision:
///
///   1. Settlement defense (an active alert, or a guard on shift)
///      re-targets threats near home each tick.
///   2. A follower's combat stance does the same from the player's side;
///      a hunter keeps or releases its prey; everyone else drops targets
///      that drag them too far.
///   3. Followers and hunters with a live target fight directly.
///   4. Otherwise we walk to the requested goal destination and do
///      physical work: door routes, door opening, yielding, route recovery.
/// </summary>
internal sealed class SettlerAI : MonsterAI
{
    /// <summary>
    /// Looked up lazily in UpdateAI and may stay null; then the role checks all fail and the
    /// settler falls through to the resident combat policy.
    /// </summary>
    private SettlerController _controller;

    /// <summary>
    /// The caller's final goal from MoveTo. It is kept while a door or recovery route puts its own
    /// waypoints in _moveTarget, and the three requested fields are copied back when a route ends.
    /// </summary>
    private Vector3? _requestedTarget;
    private float _requestedStopDistance;
    private bool _requestedRun;
    /// <summary>
    /// The point currently steered to: either the requested goal or the current route waypoint.
    /// Null means no walk is in progress.
    /// </summary>
    private Vector3? _moveTarget;
    private float _stopDistance;
    private bool _run;
    /// <summary>
    /// Set by ClearMove. When there is no move target, it makes UpdateAI stand still instead of
    /// handing the settler to vanilla idle behaviour.
    /// </summary>
    private bool _holdPosition;
    /// <summary>
    /// Set when vanilla pathfinding gives up. While it is set, UpdateAI steers straight at the
    /// target unless a structure is in the way, and it clears once _nextPathRetry has passed.
    /// </summary>
    private bool _pathFailing;
    private float _nextPathRetry;
    /// <summary>
    /// Door interaction cooldown, also read by TryOpenDoorAhead, so probing pauses while an opening
    /// is pending.
    /// </summary>
    private float _nextDoorTry;
    private float _nextDoorProbe;
    private float _nextDoorMaintenance;
    /// <summary>
    /// Doors this settler opened itself; only these are closed again behind it.
    /// </summary>
    private readonly List<OpenedDoor> _openedDoors = new();

    /// <summary>
    /// Horizontal distance to the move target at the last recorded progress. _progressTime is when
    /// that distance last shrank by more than 0.35 m.
    /// </summary>
    private float _progressDistance;
    private float _progressTime;
    /// <summary>
    /// Per-door cooldowns keyed by GameObject instance id: 8 s after a successful crossing and 15 s
    /// after a failed route. Expired entries are pruned when a door search starts.
    /// </summary>
    private readonly Dictionary<int, float> _doorRetryAfter = new();
    /// <summary>
    /// Anchor for stall detection. It moves only when the body gets more than BodyMotionEpsilon
    /// away from it or has arrived, and _bodyMovedAt records when that happened.
    /// </summary>
    private Vector3 _lastBodyPosition;
    private float _bodyMovedAt;
    private bool _bodyTracked;

    /// <summary>
    /// Shared by the follower scan and the settlement-defense scan; StaggerTargetScan offsets it.
    /// </summary>
    private float _nextTargetScan;
    /// <summary>
    /// Where the settler stood when it first engaged the current target. The resident and hunter
    /// leashes measure drag from here.
    /// </summary>
    private Vector3 _engagementAnchor;
    private float _nextPreyValidation;

    /// <summary>
    /// _yieldUntil ends the current sidestep to _yieldPoint, and _yieldCooldownUntil blocks
    /// starting another one.
    /// </summary>
    private float _yieldUntil;
    private float _yieldCooldownUntil;
    private Vector3 _yieldPoint;
    /// <summary>
    /// Start time of the current continuous player block, or 0 when no player is blocking; see
    /// TryYieldToPlayer.
    /// </summary>
    private float _playerYieldSince;
    private float _playerYieldCooldownUntil;
    /// <summary>
    /// Active door-crossing plan. While it is set, UpdateAI steers directly to its waypoints and
    /// MaintainDoorRoute advances it.
    /// </summary>
    private DoorRoute _doorRoute;
    /// <summary>
    /// Active fallback waypoint chain from TryBeginRecoveryRoute, advanced by
    /// MaintainRecoveryRoute.
    /// </summary>
    private WaypointRoute _recoveryRoute;
    private float _nextDoorRouteSearch;
    private float _nextRecoveryRouteSearch;

    /// <summary>
    /// With a door or recovery route active, only the six-second physical stall counts. Without
    /// one, 4.5 s without the target distance shrinking by 0.35 m is also enough.
    /// </summary>
    internal bool PathBlocked => _moveTarget.HasValue &&
        (PhysicallyStalled ||
         (_doorRoute == null && _recoveryRoute == null && Time.time - _progressTime > 4.5f));

    /// <summary>
    /// True when the body has not moved 0.3 m for six seconds while still outside the arrival band.
    /// Example: a stop distance of 0.2 gives a band of max(0.2, 0.5) + 0.35 = 0.85 m, so a settler
    /// frozen 1 m from its goal counts as stalled.
    /// </summary>
    private bool PhysicallyStalled =>
        _bodyTracked && _moveTarget.HasValue &&
        Time.time - _bodyMovedAt > PhysicalStallSeconds &&
        Utils.DistanceXZ(transform.position, _moveTarget.Value) > Mathf.Max(_stopDistance, 0.5f) + 0.35f;

    /// <summary>
    /// Label used only in diagnostic navigation messages.
    /// </summary>
    private string NavigationActor => _controller != null ? _controller.PanelName : gameObject.name;

    /// <summary>
    /// Delegates to CivilPathPlanner's walk-point projection around the desired point.
    /// </summary>
    internal bool TryFindNavigationPoint(Vector3 desired, float radius, out Vector3 point) =>
        CivilPathPlanner.TryProjectWalkPoint(desired, transform, out point);

    /// <summary>
    /// Records a new goal and decides whether it is a small refinement of the current one. Without
    /// a physical route, a shift of 1.25 m or less keeps the progress and stall clocks running, so
    /// a jittering target cannot keep resetting them. With a door or recovery route active, shifts
    /// of up to 4 m only update the requested fields and leave the route in charge. Example: the
    /// goal moves 3 m during a door route, so only _requestedTarget changes and the route later
    /// resumes toward it.
    /// </summary>
    internal void MoveTo(Vector3 point, float stopDistance, bool run)
    {
        bool physicalRouteActive = _doorRoute != null || _recoveryRoute != null;
        // The first request has no previous goal, so the shift is MaxValue and it is never treated
        // as a refinement.
        float requestedShift = _requestedTarget.HasValue
            ? Vector3.Distance(_requestedTarget.Value, point)
            : float.MaxValue;
        bool minorRefinement = _requestedTarget.HasValue &&
                               requestedShift <= (physicalRouteActive ? 4f : 1.25f);
        _requestedTarget = point;
        _requestedStopDistance = stopDistance;
        _requestedRun = run;

        // Leaves _moveTarget on the route waypoint; the route copies the updated requested fields
        // back when it finishes.
        if (physicalRouteActive && minorRefinement)
        {
            _holdPosition = false;
            return;
        }
        if (physicalRouteActive)
            Diagnostics.Navigation(
                "Hearthfolk[ai]: " + NavigationActor + " cancelled physical " +
                $"route because target shifted {requestedShift:0.0}m");
        // Any larger shift drops both routes, because they were planned for the old goal.
        _doorRoute = null;
        _recoveryRoute = null;
        // The progress and body clocks restart only for a new destination. A refinement keeps
        // them, so an already stuck settler still reaches the stall thresholds.
        if (!_moveTarget.HasValue || !minorRefinement)
        {
            _pathFailing = false;   // a fresh destination gets a fresh chance
            ResetProgress(point);
            ResetBodyTracking();
        }
        _moveTarget = point;
        _stopDistance = stopDistance;
        _run = run;
        _holdPosition = false;
    }

    /// <summary>
    /// Stops walking and sets hold position. EngageAttacker and EngagePrey also call this, so
    /// combat starts without the old walk goal.
    /// </summary>
    internal void ClearMove()
    {
        _requestedTarget = null;
        _moveTarget = null;
        _doorRoute = null;
        _recoveryRoute = null;
        _pathFailing = false;
        _holdPosition = true;
        ResetProgress();
        ResetBodyTracking();
    }

    internal bool HasHostileTarget()
    {
        return m_targetCreature != null && !m_targetCreature.IsDead();
    }

    /// <summary>
    /// Returns MaxValue when there is no live target, so any range comparison against it fails.
    /// </summary>
    internal float HostileTargetDistance
    {
        get
        {
            if (!HasHostileTarget()) return float.MaxValue;
            return Utils.DistanceXZ(transform.position, m_targetCreature.transform.position);
        }
    }

    // ----- Vanilla AI driving ----------------------------------------------

    private bool _vanillaDriven;

    /// <summary>
    /// Hands the settler over to vanilla MonsterAI, following the given
    /// target with the given alert range.
    /// </summary>
    internal void DriveWithVanillaAI(GameObject followTarget, float alertRange)
    {
        // Only the first hand-over clears the settler's own walk state; later calls just refresh
        // the alert range and the follow target.
        if (!_vanillaDriven)
        {
            ClearMove();
            _vanillaDriven = true;
        }
        _holdPosition = false;
        m_alertRange = alertRange;
        // Re-point only when the follow target changes.
        if (GetFollowTarget() != followTarget)
            SetFollowTarget(followTarget);
    }

    /// <summary>
    /// Does nothing unless vanilla driving is active. Afterwards the settler holds position until
    /// the next MoveTo.
    /// </summary>
    internal void StopDrivingWithVanillaAI()
    {
        if (!_vanillaDriven) return;
        _vanillaDriven = false;
        SetFollowTarget(null);
        ClearMove();
    }

    internal bool IsVanillaDriven => _vanillaDriven;

    /// <summary>
    /// Offsets the next target scan by a fraction of the follower scan interval; the phase is
    /// clamped to 0..1. Example: a phase of 0.5 puts the first scan 0.225 s out.
    /// </summary>
    internal void StaggerTargetScan(float phase)
    {
        _nextTargetScan = Time.time + Mathf.Clamp01(phase) * FollowerTargetScanInterval;
    }

    /// <summary>
    /// Clears both target fields and the alert together, so the policies and UpdateAI treat the
    /// settler as out of combat on the same tick.
    /// </summary>
    internal void ClearHostileTarget()
    {
        m_targetCreature = null;
        m_targetStatic = null;
        SetAlerted(false);
    }

    /// <summary>
    /// Engages only a live enemy, then drops the walk goal so the fight starts from where the
    /// settler stands.
    /// </summary>
    internal void EngageAttacker(Character attacker)
    {
        if (attacker == null || attacker.IsDead() || !IsEnemy(m_character, attacker)) return;
        EngageTarget(attacker);
        ClearMove();
    }

    /// <summary>
    /// Unlike EngageAttacker, prey need not be an enemy; ApplyHunterCombatPolicy keeps non-enemy
    /// prey through the controller's IsPrey check.
    /// </summary>
    internal void EngagePrey(Character prey)
    {
        if (prey == null || prey.IsDead()) return;
        EngageTarget(prey);
        ClearMove();
    }

    /// <summary>
    /// The anchor resets only for a different creature, so re-engaging the same target does not
    /// lengthen the leash. The sensing timer is zeroed so the target counts as just sensed.
    /// </summary>
    private void EngageTarget(Character target)
    {
        if (m_targetCreature != target) _engagementAnchor = transform.position;
        m_targetCreature = target;
        m_targetStatic = null;
        m_lastKnownTargetPos = target.transform.position;
        m_timeSinceSensedTargetCreature = 0f;
        SetAlerted(true);
    }

    /// <summary>
    /// All radii below are in metres. Follower radii are measured from the follower or the followed
    /// player, settlement radii from home or the settler, and leashes from the engagement anchor.
    /// </summary>
    private const float DefensiveThreatRadius = 10f;
    private const float DefensiveReleaseRadius = 4f;
    private const float DefensiveRetainRadius = 20f;
    private const float AggressiveAcquireRadius = 30f;
    private const float AggressiveRetainRadius = 45f;
    private const float FollowerTargetScanInterval = 0.45f;
    private const float SettlementAcquireRadius = 32f;
    private const float SettlementSelfAcquireRadius = 18f;
    private const float SettlementRetainRadius = 42f;
    private const float ResidentChaseLeash = 15f;
    private const float ResidentRetainRadius = 22f;
    private const float HunterChaseLeash = 25f;
    // Melee ranged duel. Swap to the weapon that fits the distance, then
    // close to the bow band. Too-close trouble gets answered by the
    // blade while there is no room to draw the bow.
    private const float MeleeSwapRange = 5f;
    /// <summary>
    /// A bow user closer than this backs off toward a point RangedStandoff + 3 = 10 m away from the
    /// target.
    /// </summary>
    private const float RangedStandoff = 7f;

    // Wayfinding. A body blocked by a wall, fence, player or another
    // settler counts as physically stalled after six idle seconds. These
    // constants govern stepping aside for a player in the way and the
    // stall monitor.
    private const float PlayerYieldRadius = 1.3f;
    private const float PlayerYieldSeconds = 2f;
    private const float PlayerYieldCooldownSeconds = 2.5f;
    private const float PhysicalStallSeconds = 6f;

    /// <summary>
    /// Movement smaller than this from the stall anchor does not reset the stall clock.
    /// </summary>
    private const float BodyMotionEpsilon = 0.3f;

    /// <summary>
    /// Returns true when it has handled the tick itself. base.UpdateAI runs for non-owners, for
    /// vanilla-driven settlers, and for any settler with no walk or hold to serve, which includes
    /// residents and guards that hold a hostile target. The role policy runs first, so a target
    /// acquired or dropped this tick already decides between fighting and walking.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        // Non-owners skip all settler logic and run the vanilla update.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return base.UpdateAI(dt);
        _controller = _controller != null ? _controller : GetComponent<SettlerController>();
        // Both run before any early return below, so stall tracking and door closing continue
        // during combat and vanilla driving.
        TrackBodyMotion();
        MaintainOpenedDoors();

        // Settlement defense overrides the role policy but is suppressed while vanilla drives. A
        // guard off shift falls through to the resident policy.
        bool settlementDefense = _controller != null && !_vanillaDriven &&
                                 (_controller.SettlementAlertActive ||
                                  (_controller.CurrentRole == SettlerRole.Guard && _controller.IsGuardOnShift));
        if (settlementDefense)
            ApplySettlementDefensePolicy();
        else if (_controller != null && _controller.CurrentRole == SettlerRole.Follower)
            ApplyFollowerCombatPolicy();
        else if (_controller != null && _controller.CurrentRole == SettlerRole.Hunter)
            ApplyHunterCombatPolicy();
        else
            ApplyResidentCombatPolicy();

        bool hostile = HasHostileTarget();
        // Only followers and hunters fight through DriveCombat. Other roles with a target skip the
        // walk branch and end in base.UpdateAI.
        if (hostile && _controller != null &&
            (_controller.CurrentRole == SettlerRole.Follower || _controller.CurrentRole == SettlerRole.Hunter))
        {
            DriveCombat(dt);
            return true;
        }
        if (_vanillaDriven) return base.UpdateAI(dt);

        // Forced walking is lifted while a hostile target exists.
        m_character.SetWalk(_controller != null && _controller.ShouldForceWalk && !hostile);
        if (_moveTarget.HasValue && !hostile)
        {
            // Route upkeep may swap _moveTarget to the next waypoint, so the target is read only
            // after it.
            MaintainDoorRoute();
            MaintainRecoveryRoute();
            Vector3 target = _moveTarget.Value;
            float distance = Utils.DistanceXZ(transform.position, target);
            TrackProgress(target);
            TryOpenDoorAhead();
            // A yield returns before any pathing, so the settler stands still or sidesteps this
            // tick.
            if (TryYieldToPlayer(target) || TryYieldToSettler(dt, target)) return true;
            // An active route bypasses vanilla pathfinding and steers straight at the
            // planner-built waypoint, stopping within a band of at least 0.4 m.
            if (_doorRoute != null || _recoveryRoute != null)
            {
                _pathFailing = false;
                if (distance <= Mathf.Max(_stopDistance, 0.4f))
                    StopMoving();
                else
                    MoveAndAvoid(dt, target, _stopDistance, _run);
                return true;
            }
            // After 2.25 s without 0.35 m of progress, a door route is tried first, and a recovery
            // route only if no door route starts.
            if (Time.time - _progressTime > 2.25f && (TryBeginDoorRoute() || TryBeginRecoveryRoute()))
                return true;
            // The failing flag clears once its retry time passes, giving vanilla pathfinding
            // another attempt.
            if (_pathFailing && Time.time >= _nextPathRetry) _pathFailing = false;
            if (_pathFailing)
            {
                // While failing, the settler stops when within max(stop distance, 1 m) or when a
                // structure lies between it and the real goal. Otherwise it pushes straight toward
                // the target with local avoidance.
                if (distance <= Mathf.Max(_stopDistance, 1f))
                    StopMoving();
                else if (HasStructuralObstructionTowards(_requestedTarget ?? target))
                    StopMoving();
                else
                    MoveAndAvoid(dt, target, _stopDistance, _run);
            }
            else if (base.MoveTo(dt, target, _stopDistance, _run) && distance > _stopDistance + 2f)
            {
                // base.MoveTo returning true while still more than 2 m outside the stop distance
                // is read as vanilla pathfinding giving up. Direct steering then takes over for 3
                // s unless a physical route can start.
                _pathFailing = true;
                _nextPathRetry = Time.time + 3f;
                if (TryBeginDoorRoute() || TryBeginRecoveryRoute()) return true;
                Diagnostics.Navigation(
                    "Hearthfolk[ai]: " + NavigationActor + " no path " +
                    $"(dist={distance:0.0}); physical recovery unavailable");
            }
            return true;
        }
        // Holding with no walk goal: the settler stands still instead of running vanilla idle
        // behaviour.
        if (_holdPosition && !hostile)
        {
            StopMoving();
            return true;
        }
        // A follower with no walk goal and no target also stands still instead of running vanilla
        // idle behaviour.
        if (_controller != null && _controller.CurrentRole == SettlerRole.Follower && !hostile)
        {
            StopMoving();
            return true;
        }
        return base.UpdateAI(dt);
    }

    /// <summary>
    /// Discards an active hostile target that no longer matters, so
    /// UpdateAI resumes ordinary job walking.
    /// </summary>
    private void ApplyResidentCombatPolicy()
    {
        if (m_targetCreature == null) return;
        float dragged = Utils.DistanceXZ(transform.position, _engagementAnchor);
        float targetDistance = Utils.DistanceXZ(transform.position, m_targetCreature.transform.position);
        // Example: a target only 10 m away is still dropped once the settler has been dragged 16 m
        // from where it engaged, past the 15 m leash.
        bool targetInvalid = m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature) ||
                             dragged > ResidentChaseLeash || targetDistance > ResidentRetainRadius;
        if (!targetInvalid) return;
        Diagnostics.Navigation(
            "Hearthfolk[ai]: " + NavigationActor + " disengaged " +
            $"(dragged {dragged:0.0}m, target {targetDistance:0.0}m)");
        ClearHostileTarget();
    }

    /// <summary>
    /// Steers and attacks directly rather than through vanilla combat. It approaches when out of
    /// reach, or when holding a bow without line of sight. It backs off when a bow user is too
    /// close, and otherwise stands, turns and swings. Distance is measured to the target's surface
    /// by subtracting its radius.
    /// </summary>
    private void DriveCombat(float dt)
    {
        if (_controller == null || m_targetCreature == null) return;
        Vector3 at = m_targetCreature.transform.position;
        ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        bool ranged = weapon != null && weapon.m_shared != null &&
                      weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        float reach = ranged ? RangedReach(weapon) : MeleeReach();
        float distance = Utils.DistanceXZ(transform.position, at) - m_targetCreature.GetRadius();

        if (distance > reach || (ranged && !CanSeeTarget(m_targetCreature)))
        {
            bool slow = _controller != null && _controller.IsSneaking;
            m_character.SetWalk(slow);
            // Stops well inside reach. Example: a melee reach of 2 m gives a stop distance of
            // max(0.6, 1.4) = 1.4 m. A sneaking settler walks the approach instead of running.
            MoveAndAvoid(dt, at, Mathf.Max(0.6f, reach * 0.7f), !slow);
            return;
        }

        // Backing off applies only while the settler is in ranged mode or has no melee weapon to
        // swap to.
        if (ranged && distance < RangedStandoff && _controller != null &&
            (_controller.CurrentWeaponMode == WeaponMode.Ranged ||
             _controller.FindMeleeWeapon() == null))
        {
            // The retreat point is 10 m from the target along the line away from it. It is skipped
            // when the settler stands on the target, where that direction is undefined.
            Vector3 away = transform.position - at;
            away.y = 0f;
            if (away.sqrMagnitude > 0.01f)
            {
                m_character.SetWalk(false);
                MoveAndAvoid(dt, transform.position + away.normalized * (RangedStandoff + 3f),
                    0.5f, true);
            }
        }
        else
            StopMoving();

        Vector3 dir = at - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.01f)
        {
            dir.Normalize();
            // The body turns at most 240 degrees per second. With a bow, the look direction aims
            // from the eye to the target's centre rather than level.
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(dir), 240f * dt);
            m_character.SetLookDir(ranged ? RangedAim() : dir, 0f);
        }

        // Within 5 m a bow user switches to melee at once, while a melee user raises its guard
        // every tick.
        if (ranged && distance <= MeleeSwapRange)
            _controller.SwapToMeleeNow();
        if (!ranged)
            _controller.RaiseGuard();

        if (_controller.CanSwing())
            _controller.FaceAndSwing(m_targetCreature.GetCenterPoint(), true,
                ranged ? m_targetCreature : null);
    }

    /// <summary>
    /// A hunter holds prey until it is dead, until it is neither an enemy
    /// nor prey any more, or until the hunter has been dragged too far
    /// from where the hunt began.
    /// </summary>
    private void ApplyHunterCombatPolicy()
    {
        // Death is checked every tick; the leash and prey checks run at most every 0.5 s.
        if (m_targetCreature == null) return;
        if (m_targetCreature.IsDead()) { ClearHostileTarget(); return; }
        if (Time.time < _nextPreyValidation) return;
        _nextPreyValidation = Time.time + 0.5f;

        float dragged = Utils.DistanceXZ(transform.position, _engagementAnchor);
        bool enemy = IsEnemy(m_character, m_targetCreature);
        // Example: with the 25 m leash, a hunter that has chased prey 26 m from where the hunt
        // began lets it go even though the prey is alive.
        if (dragged > HunterChaseLeash ||
            (!enemy && _controller != null && !_controller.IsPrey(m_targetCreature)))
        {
            Diagnostics.Navigation(
                "Hearthfolk[ai]: " + NavigationActor + " broke off the hunt " +
                $"(dragged {dragged:0.0}m)");
            ClearHostileTarget();
        }
    }

    /// <summary>
    /// Melee reach in vanilla units: the current weapon's aiAttackRange,
    /// scaled down and clamped.
    /// </summary>
    private float MeleeReach()
    {
        ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        float range = weapon != null && weapon.m_shared != null
            ? weapon.m_shared.m_aiAttackRange
            : 0f;
        // Example: an aiAttackRange of 2.5 gives 2.0 m, and 6 gives 4.8, clamped to 4. No weapon,
        // or a range of 0.1 or less, gives the 1.6 m default.
        return Mathf.Clamp(range > 0.1f ? range * 0.8f : 1.6f, 1.2f, 4f);
    }

    /// <summary>
    /// Where a settler's bow wants to point: straight at the target's
    /// middle.
    /// </summary>
    private Vector3 RangedAim()
    {
        Vector3 dir = m_targetCreature.GetCenterPoint() - m_character.GetEyePoint();
        // Falls back to the body's forward direction when the eye and the target's centre
        // coincide.
        return dir.sqrMagnitude > 0.001f ? dir.normalized : m_character.transform.forward;
    }

    /// <summary>
    /// How far a settler should stand when shooting with the given
    /// weapon: most of what the bow can actually do.
    /// </summary>
    private static float RangedReach(ItemDrop.ItemData weapon)
    {
        float range = weapon != null && weapon.m_shared != null
            ? weapon.m_shared.m_aiAttackRange
            : 0f;
        // Example: a range of 30 gives 21, capped at the 20 m DefensiveRetainRadius, and a range
        // of 10 gives 7, raised to 8. No usable range gives 14.
        return Mathf.Clamp(range > 0.1f ? range * 0.7f : 14f, 8f, DefensiveRetainRadius);
    }

    /// <summary>
    /// Follower target selection according to the follower's combat
    /// stance.
    /// </summary>
    private void ApplyFollowerCombatPolicy()
    {
        if (_controller == null || _controller.CurrentRole != SettlerRole.Follower) return;
        FollowerCombatMode stance = _controller.CurrentFollowerCombatMode;
        // Under this policy a passive follower drops any target on every tick.
        if (stance == FollowerCombatMode.Passive)
        {
            ClearHostileTarget();
            return;
        }
        // An existing target is re-checked every tick. New targets are searched only when none is
        // held, and at most every 0.45 s.
        if (m_targetCreature != null)
        {
            if (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature) ||
                !FollowerMayRetainTarget(m_targetCreature, stance))
                ClearHostileTarget();
        }
        if (m_targetCreature != null || Time.time < _nextTargetScan) return;
        _nextTargetScan = Time.time + FollowerTargetScanInterval;
        Character closest = null;
        float closestDistance = float.MaxValue;
        Player player = _controller.FollowedPlayer;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null || candidate == m_character || candidate.IsDead() ||
                !IsEnemy(m_character, candidate)) continue;
            float selfDistance = Vector3.Distance(transform.position, candidate.transform.position);
            float playerDistance = player != null
                ? Vector3.Distance(player.transform.position, candidate.transform.position)
                : float.MaxValue;
            // Aggressive accepts any enemy within 30 m of the follower; other stances accept only
            // committed threats.
            bool eligible = stance == FollowerCombatMode.Aggressive
                ? selfDistance <= AggressiveAcquireRadius
                : IsCommittedThreat(candidate, player, selfDistance, playerDistance);
            if (!eligible) continue;
            // Candidates rank by whichever is nearer, the follower or the player. Example: an
            // enemy 25 m from the follower and 6 m from the player ranks at 6.
            float distance = Mathf.Min(selfDistance, playerDistance);
            if (distance >= closestDistance) continue;
            closest = candidate;
            closestDistance = distance;
        }
        if (closest != null) EngageTarget(closest);
    }

    /// <summary>
    /// Keeps a target while it is within 42 m of either home or the settler. It scans at most every
    /// 0.25 s for the enemy nearest either point, accepting those within 32 m of home or 18 m of
    /// the settler. _controller is dereferenced without a check; UpdateAI only reaches this when
    /// the controller exists.
    /// </summary>
    private void ApplySettlementDefensePolicy()
    {
        if (m_targetCreature != null)
        {
            bool invalid = m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature) ||
                           (Utils.DistanceXZ(_controller.HomePosition,
                                m_targetCreature.transform.position) > SettlementRetainRadius &&
                            Utils.DistanceXZ(transform.position,
                                m_targetCreature.transform.position) > SettlementRetainRadius);
            if (invalid) ClearHostileTarget();
        }
        if (m_targetCreature != null || Time.time < _nextTargetScan) return;
        _nextTargetScan = Time.time + 0.25f;
        Character closest = null;
        float closestDistance = float.MaxValue;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null || candidate == m_character || candidate.IsDead() ||
                !IsEnemy(m_character, candidate)) continue;
            float fromSettlement = Utils.DistanceXZ(_controller.HomePosition,
                candidate.transform.position);
            float fromSelf = Utils.DistanceXZ(transform.position, candidate.transform.position);
            // Example: an enemy 40 m from home but 15 m from the settler is accepted through the
            // settler radius and ranks at 15.
            if (fromSettlement > SettlementAcquireRadius && fromSelf > SettlementSelfAcquireRadius)
                continue;
            float distance = Mathf.Min(fromSettlement, fromSelf);
            if (distance < closestDistance) { closest = candidate; closestDistance = distance; }
        }
        if (closest != null) EngageTarget(closest);
    }

    /// <summary>
    /// A committed threat must be an alerted MonsterAI whose target is this settler or the followed
    /// player, and it must be within 10 m of one of them. Characters without MonsterAI never
    /// qualify.
    /// </summary>
    private bool IsCommittedThreat(Character candidate, Player player,
        float selfDistance, float playerDistance)
    {
        var ai = candidate.GetBaseAI() as MonsterAI;
        if (ai == null || !ai.IsAlerted()) return false;
        Character candidateTarget = ai.m_targetCreature;
        if (candidateTarget != m_character &&
            (player == null || candidateTarget != player))
            return false;
        return selfDistance <= DefensiveThreatRadius ||
               playerDistance <= DefensiveThreatRadius;
    }

    /// <summary>
    /// Looser than IsCommittedThreat: it checks only whom the candidate's AI targets, with no alert
    /// or distance test.
    /// </summary>
    private bool Threatens(Character candidate, Player player)
    {
        if (candidate == null) return false;
        var ai = candidate.GetBaseAI() as MonsterAI;
        Character target = ai?.m_targetCreature;
        return target != null && (target == m_character ||
            (player != null && target == player));
    }

    /// <summary>
    /// Aggressive keeps anything within 45 m. Other stances keep a target that still threatens the
    /// party or is within 4 m, and only while it is within 20 m of the follower or the player.
    /// Example: a creature 3 m away that has switched to another victim is kept, but at 8 m it is
    /// released.
    /// </summary>
    private bool FollowerMayRetainTarget(Character target, FollowerCombatMode stance)
    {
        float selfDistance = Vector3.Distance(transform.position, target.transform.position);
        if (stance == FollowerCombatMode.Aggressive)
            return selfDistance <= AggressiveRetainRadius;
        Player player = _controller.FollowedPlayer;
        float playerDistance = player != null
            ? Vector3.Distance(player.transform.position, target.transform.position)
            : float.MaxValue;
        return (Threatens(target, player) || selfDistance <= DefensiveReleaseRadius) &&
               (selfDistance <= DefensiveRetainRadius || playerDistance <= DefensiveRetainRadius);
    }

    /// <summary>
    /// Only a net approach of more than 0.35 m counts. Circling, or sliding along a wall at the
    /// same distance, lets _progressTime age toward the route and PathBlocked thresholds.
    /// </summary>
    private void TrackProgress(Vector3 target)
    {
        float distance = Utils.DistanceXZ(transform.position, target);
        if (_progressDistance - distance > 0.35f)
            ResetProgress(target);
    }

    /// <summary>
    /// With nothing to measure against, the distance becomes MaxValue, so the next TrackProgress
    /// call re-anchors it.
    /// </summary>
    private void ResetProgress(Vector3? target = null)
    {
        Vector3? measured = target ?? _moveTarget;
        _progressDistance = measured.HasValue ? Utils.DistanceXZ(transform.position, measured.Value) : float.MaxValue;
        _progressTime = Time.time;
    }

    /// <summary>
    /// The first call only arms tracking. Inside the arrival band the timestamp refreshes every
    /// tick, so standing at the goal does not read as stalled; elsewhere only a displacement beyond
    /// 0.3 m from the anchor refreshes it.
    /// </summary>
    private void TrackBodyMotion()
    {
        if (!_bodyTracked)
        {
            ResetBodyTracking();
            return;
        }
        bool arrived = _moveTarget.HasValue &&
                       Utils.DistanceXZ(transform.position, _moveTarget.Value) <=
                       Mathf.Max(_stopDistance, 0.5f) + 0.35f;
        if (arrived || Utils.DistanceXZ(transform.position, _lastBodyPosition) > BodyMotionEpsilon)
        {
            _lastBodyPosition = transform.position;
            _bodyMovedAt = Time.time;
        }
    }

    private void ResetBodyTracking()
    {
        _bodyTracked = true;
        _lastBodyPosition = transform.position;
        _bodyMovedAt = Time.time;
    }

    // ----- Door interaction ------------------------------------------------

    private bool TryBeginDoorRoute()
    {
        // Searches at most every 0.9 s and only while the planner's frame budget allows.
        if (_doorRoute != null || !_requestedTarget.HasValue || Time.time < _nextDoorRouteSearch ||
            !CivilPathPlanner.HasFrameBudget()) return false;
        _nextDoorRouteSearch = Time.time + 0.9f;
        PruneDoorRetries();
        Vector3 finalTarget = _requestedTarget.Value;
        float directDistance = Utils.DistanceXZ(transform.position, finalTarget);
        // Trips under 4 m, or with no structure on the straight line to the goal, need no door.
        if (directDistance < 4f || !HasStructuralObstructionTowards(finalTarget)) return false;

        Door bestDoor = null;
        Vector3 bestEntry = default;
        Vector3 bestExit = default;
        Vector3 bestNormal = default;
        float bestEntrySide = 0f;
        List<Vector3> bestApproach = null;
        float bestScore = float.MaxValue;
        bool bestConfigured = false;
        // Example: a goal 10 m away searches doors within 28 m, and a goal 50 m away is capped at
        // 60 m.
        float searchRadius = Mathf.Clamp(directDistance + 18f, 20f, 60f);
        ExilesHearth hearth = _controller != null
            ? ExilesHearth.FindFor(_controller.HomePosition, _controller.SettlementOwnerId)
            : null;
        HashSet<ZDOID> configuredIds = hearth != null && hearth.GatewayDoorsConfigured
            ? new HashSet<ZDOID>(hearth.SavedGatewayDoorIds)
            : new HashSet<ZDOID>();
        // Without a hearth, every door in the scene cache is a candidate.
        IEnumerable<Door> gatewayCandidates = hearth != null
            ? hearth.AvailableGatewayDoors
            : SceneObjectCache.Get<Door>(1f);
        var loadedGateways = gatewayCandidates
            .Where(UsableGateway)
            .Where(door => !_doorRetryAfter.TryGetValue(door.gameObject.GetInstanceID(), out float after) ||
                           Time.time >= after)
            .Where(door => Utils.DistanceXZ(transform.position, door.transform.position) <= searchRadius &&
                           Mathf.Abs(door.transform.position.y - transform.position.y) <= 5f)
            .ToList();
        // When any configured gateway separates the settler from its goal across the settlement
        // ring, only those gateways are considered.
        var configuredBoundary = loadedGateways
            .Where(door =>
            {
                ZDO zdo = door.m_nview.GetZDO();
                return zdo != null && configuredIds.Contains(zdo.m_uid) &&
                       CrossesSettlementBoundary(hearth, door.transform.position, finalTarget);
            })
            .ToList();
        // Doors are tried cheapest first by the straight-line estimate through them, with
        // configured boundary gateways discounted by 14 m. At most six doors are tried per search.
        foreach (Door door in (configuredBoundary.Count > 0 ? configuredBoundary : loadedGateways)
                     .OrderBy(door =>
                     {
                         ZDO zdo = door.m_nview.GetZDO();
                         bool configured = zdo != null && configuredIds.Contains(zdo.m_uid);
                         float estimate = Utils.DistanceXZ(transform.position, door.transform.position) +
                                          Utils.DistanceXZ(door.transform.position, finalTarget);
                         return configured && CrossesSettlementBoundary(hearth,
                             door.transform.position, finalTarget)
                             ? estimate - 14f
                             : estimate;
                     }).Take(6))
        {
            // Each portal build runs path searches, so the frame budget is rechecked before every
            // door.
            if (!CivilPathPlanner.HasFrameBudget()) break;
            if (!UsableGateway(door)) continue;
            int doorId = door.gameObject.GetInstanceID();
            if (_doorRetryAfter.TryGetValue(doorId, out float until) && Time.time < until) continue;
            Vector3 doorPosition = door.transform.position;
            if (Utils.DistanceXZ(transform.position, doorPosition) > searchRadius ||
                Mathf.Abs(doorPosition.y - transform.position.y) > 5f) continue;
            ZDO doorZdo = door.m_nview.GetZDO();
            bool configured = doorZdo != null && configuredIds.Contains(doorZdo.m_uid);
            foreach (Vector3 normal in DoorPortalNormals(door))
            {
                bool refinesConfiguredPortal = configured &&
                    CrossesSettlementBoundary(hearth, doorPosition, finalTarget);
                // The entry is tried first on the side of the door the settler stands on.
                float preferredSide = Mathf.Sign(Vector3.Dot(normal, transform.position - doorPosition));
                if (preferredSide == 0f) preferredSide = 1f;
                IEnumerable<float> orientations;
                if (refinesConfiguredPortal && hearth != null)
                {
                    // For a configured boundary gateway only one orientation is used. It is the
                    // normal side nearer the hearth when the settler is nearer the hearth than the
                    // door, and the far side otherwise, so the entry lies on the settler's side of
                    // the ring.
                    float exteriorSign =
                        Utils.DistanceXZ(doorPosition + normal, hearth.transform.position) <
                        Utils.DistanceXZ(doorPosition - normal, hearth.transform.position)
                            ? 1f : -1f;
                    // Approach and re-entry may validly use different
                    // walls of the same portal prefab. Do not build the
                    // outside-inside-outside path that makes settlers
                    // appear to wander back out of their own gateway.
                    bool enteringHearth =
                        Utils.DistanceXZ(transform.position, hearth.transform.position) <
                        Utils.DistanceXZ(doorPosition, hearth.transform.position);
                    orientations = new[] { enteringHearth ? exteriorSign : -exteriorSign };
                }
                else
                    orientations = new[] { preferredSide, -preferredSide };
                foreach (float orientation in orientations)
                {
                    if (TryBuildDoorPortal(doorPosition, normal, orientation, finalTarget,
                            out Vector3 entry, out Vector3 exit, out List<Vector3> approach,
                            out float score))
                    {
                        // Each metre of height difference to the door adds three metres of score.
                        float requiredVertical =
                            Mathf.Abs(transform.position.y - doorPosition.y) * 3f;
                        float portalScore = score + requiredVertical;
                        // A door whose state is not 0 adds 1.5, and a configured door subtracts 14
                        // when it crosses the settlement boundary and 2 otherwise.
                        if (doorZdo.GetInt(ZDOVars.s_state, 0) != 0) portalScore += 1.5f;
                        if (configured) portalScore -=
                            CrossesSettlementBoundary(hearth, doorPosition, finalTarget)
                                ? 14f : 2f;
                        if (portalScore >= bestScore) continue;
                        bestDoor = door;
                        bestEntry = entry;
                        bestExit = exit;
                        bestNormal = normal;
                        bestEntrySide = orientation;
                        bestApproach = approach;
                        bestScore = portalScore;
                        bestConfigured = configured;
                        break;
                    }
                }
                // The first portal built has no rival score, so it becomes best and these breaks
                // end both loops; the door taken is the first in estimate order that yields a
                // portal.
                if (bestDoor == door) break;
            }
            if (bestDoor == door) break;
        }
        if (bestDoor == null)
        {
            Diagnostics.Navigation(
                "Hearthfolk[ai]: " + NavigationActor + " found no usable " +
                $"door route (loaded={loadedGateways.Count}, " +
                $"configured-boundary={configuredBoundary.Count})");
            return false;
        }

        // Example: a 12 m approach gives 12 × 1.5 + 10 = 28 s before the route times out, within
        // the 14 to 35 s limits.
        _doorRoute = new DoorRoute
        {
            Door = bestDoor,
            Entry = bestEntry,
            Exit = bestExit,
            Normal = bestNormal,
            EntrySide = bestEntrySide,
            Approach = bestApproach,
            ExpiresAt = Time.time + Mathf.Clamp(
                CivilPathPlanner.PathLength(bestApproach, transform.position) * 1.5f + 10f, 14f, 35f)
        };
        // Steering starts at the first approach waypoint, or at the entry when the approach is
        // empty.
        _moveTarget = bestApproach != null && bestApproach.Count > 0
            ? bestApproach[0]
            : bestEntry;
        _stopDistance = 0.55f;
        _run = _requestedRun;
        _pathFailing = false;
        ResetProgress(_moveTarget);
        Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " routing via door " +
                  bestDoor.gameObject.name + " " + $"(detour={bestScore - directDistance:0.0}m, " +
                  $"configured={bestConfigured})");
        return true;
    }

    /// <summary>
    /// Samples 20 entry and exit pairs, four depths times five sideways offsets, mirrored across
    /// the door plane. It keeps pairs whose projected points stay on their own sides, then builds a
    /// real path to the entry for at most the two best. The score is that path's length plus the
    /// straight distance from exit to goal.
    /// </summary>
    private bool TryBuildDoorPortal(Vector3 doorPosition, Vector3 normal, float orientation,
        Vector3 finalTarget, out Vector3 bestEntry, out Vector3 bestExit,
        out List<Vector3> bestApproach, out float bestScore)
    {
        bestEntry = default;
        bestExit = default;
        bestApproach = null;
        bestScore = float.MaxValue;
        Vector3 lateral = Vector3.Cross(Vector3.up, normal).normalized;
        float[] boundarySeparations = { 1.35f, 1.85f, 2.4f, 3f };
        float[] lateralOffsets = { 0f, 0.65f, -0.65f, 1.15f, -1.15f };
        var candidates = new List<PortalCandidate>();
        foreach (float boundary in boundarySeparations)
        {
            foreach (float cross in lateralOffsets)
            {
                Vector3 entryDesired = doorPosition + normal * orientation * boundary + lateral * cross;
                Vector3 exitDesired = doorPosition - normal * orientation * boundary + lateral * cross;
                if (!TryFindPortalPoint(entryDesired, doorPosition, normal, orientation,
                        out Vector3 entry) ||
                    !TryFindPortalPoint(exitDesired, doorPosition, normal, -orientation,
                        out Vector3 exit)) continue;
                candidates.Add(new PortalCandidate
                {
                    Entry = entry,
                    Exit = exit,
                    Estimate = Utils.DistanceXZ(transform.position, entry) +
                               Utils.DistanceXZ(exit, finalTarget) + Mathf.Abs(cross) * 0.35f
                });
            }
        }
        // Prove only the most direct projected candidates. The second
        // keeps a local wall-wrap fallback without turning the hot
        // movement path into an expensive exhaustive search.
        foreach (PortalCandidate candidate in candidates.OrderBy(item => item.Estimate).Take(2))
        {
            if (!CivilPathPlanner.TryBuildPath(transform.position, candidate.Entry, transform,
                    NavigationActor, out List<Vector3> approach)) continue;
            bestEntry = candidate.Entry;
            bestExit = candidate.Exit;
            bestApproach = approach;
            bestScore = CivilPathPlanner.PathLength(approach, transform.position) +
                        Utils.DistanceXZ(candidate.Exit, finalTarget);
            break;
        }
        return bestScore < float.MaxValue;
    }

    /// <summary>
    /// Projection can slide a point onto or through the door plane. The point is rejected unless it
    /// stays on the expected side, at least 0.45 m from the plane and within 2.5 m of the door's
    /// height.
    /// </summary>
    private bool TryFindPortalPoint(Vector3 desired, Vector3 doorPosition,
        Vector3 normal, float expectedSide, out Vector3 point)
    {
        point = desired;
        if (!CivilPathPlanner.TryProjectWalkPoint(desired, transform, out point)) return false;
        Vector3 relative = point - doorPosition;
        relative.y = 0f;
        return Mathf.Sign(Vector3.Dot(normal, relative)) == expectedSide &&
               Mathf.Abs(Vector3.Dot(normal, relative)) >= 0.45f &&
               Mathf.Abs(point.y - doorPosition.y) <= 2.5f;
    }

    /// <summary>
    /// Portal geometry for a gateway GameObject. A man can walk through
    /// a narrow solid gate as well as a wide open one: the useful face is
    /// the one he crosses, not merely the one with the broadest bounds.
    /// </summary>
    private static IEnumerable<Vector3> DoorPortalNormals(Door door)
    {
        var normals = new List<Vector3>();
        var traversable = new List<BoxCollider>();
        float traversableArea = 0f;
        // Keeps only the single solid box with the largest world-scaled horizontal footprint among
        // boxes at least 0.75 m tall.
        foreach (BoxCollider box in door.GetComponentsInChildren<BoxCollider>(true))
        {
            if (box == null || box.isTrigger) continue;
            float xAxis = box.transform.TransformVector(
                Vector3.right * box.size.x).magnitude;
            float yAxis = box.transform.TransformVector(
                Vector3.up * box.size.y).magnitude;
            float zAxis = box.transform.TransformVector(
                Vector3.forward * box.size.z).magnitude;
            float area = xAxis * zAxis;
            if (yAxis < 0.75f || area <= traversableArea) continue;
            traversable.Clear();
            traversable.Add(box);
            traversableArea = area;
        }
        if (traversable.Count > 0)
        {
            BoxCollider primary = traversable[0];
            float xAxis = primary.transform.TransformVector(
                Vector3.right * primary.size.x).magnitude;
            float zAxis = primary.transform.TransformVector(
                Vector3.forward * primary.size.z).magnitude;
            // The normal follows the box's thinner horizontal axis, the direction a walker crosses
            // it. Example: a box 2 m along local X and 0.2 m along Z yields its forward axis.
            AddPortalNormal(normals, xAxis <= zAxis
                ? primary.transform.right
                : primary.transform.forward);
            return normals;
        }

        // Without geometry, try both horizontal crossings.
        AddPortalNormal(normals, door.transform.forward);
        AddPortalNormal(normals, door.transform.right);
        return normals;
    }

    /// <summary>
    /// Flattens the candidate, drops near-vertical ones, and skips any within about 20 degrees of
    /// an existing normal in either direction (|dot| &gt; 0.94).
    /// </summary>
    private static void AddPortalNormal(ICollection<Vector3> normals, Vector3 candidate)
    {
        candidate.y = 0f;
        if (candidate.sqrMagnitude < 0.1f) return;
        candidate.Normalize();
        if (normals.Any(existing => Mathf.Abs(Vector3.Dot(existing, candidate)) > 0.94f)) return;
        normals.Add(candidate);
    }

    /// <summary>
    /// Compares horizontal distances from the hearth. It is true when the settler and the goal lie
    /// on opposite sides of the door's ring with a margin of at least 1.25 m each. Example: door at
    /// 20 m, settler at 15 m and goal at 25 m gives true; a goal at 21 m gives false.
    /// </summary>
    private bool CrossesSettlementBoundary(ExilesHearth hearth, Vector3 doorPosition,
        Vector3 finalTarget)
    {
        if (hearth == null) return false;
        Vector3 c = hearth.transform.position;
        float doorRing = Utils.DistanceXZ(c, doorPosition);
        float selfRing = Utils.DistanceXZ(c, transform.position);
        float targetRing = Utils.DistanceXZ(c, finalTarget);
        return (selfRing < doorRing - 1.25f && targetRing > doorRing + 1.25f) ||
               (selfRing > doorRing + 1.25f && targetRing < doorRing - 1.25f);
    }

    /// <summary>
    /// Fallback when no door route starts: it builds a planner path to the goal, or, if that fails,
    /// to a point backed off from the goal toward the settler. It searches at most every 2 s and
    /// skips goals within 3 m or with a clear straight line.
    /// </summary>
    private bool TryBeginRecoveryRoute()
    {
        if (_doorRoute != null || _recoveryRoute != null || !_requestedTarget.HasValue ||
            Time.time < _nextRecoveryRouteSearch || !CivilPathPlanner.HasFrameBudget()) return false;
        _nextRecoveryRouteSearch = Time.time + 2f;
        Vector3 target = _requestedTarget.Value;
        if (Utils.DistanceXZ(transform.position, target) < 3f ||
            !HasStructuralObstructionTowards(target)) return false;
        if (!CivilPathPlanner.TryBuildPath(transform.position, target, transform,
                NavigationActor, out List<Vector3> points))
        {
            // A domestic goal can coincide with geometry even though a
            // nearby co-standing point is walkable, for example a hearth,
            // bed, workstation or worksite sitting inside a dividing wall.
            Vector3 direction = transform.position - target;
            direction.y = 0f;
            // With the settler on top of the goal there is no direction to back off along, so
            // recovery gives up.
            if (direction.sqrMagnitude < 0.1f) return false;
            // The backed-off point lies max(0.9 m, requested stop distance) from the goal and
            // keeps the goal's height.
            Vector3 reflected = target + direction.normalized *
                Mathf.Max(0.9f, _requestedStopDistance);
            reflected.y = target.y;
            if (!CivilPathPlanner.TryBuildPath(transform.position, reflected, transform,
                    NavigationActor, out points)) return false;
        }
        // Example: a 20 m path expires after 20 × 1.5 + 8 = 38 s, within the 12 to 45 s limits.
        _recoveryRoute = new WaypointRoute
        {
            Points = points,
            ExpiresAt = Time.time + Mathf.Clamp(
                CivilPathPlanner.PathLength(points, transform.position) * 1.5f + 8f,
                12f, 45f)
        };
        _moveTarget = points[0];
        // Recovery waypoints are steered to with a 0.45 m stop band.
        _stopDistance = 0.45f;
        _run = _requestedRun;
        _pathFailing = false;
        ResetProgress(_moveTarget);
        Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " following physical recovery route " +
                  $"({points.Count} waypoint(s))");
        return true;
    }

    /// <summary>
    /// Advances past every waypoint already within 0.72 m, possibly several in one tick. When none
    /// are left, it hands back to the requested goal and blocks a new recovery search for 3 s.
    /// </summary>
    private void MaintainRecoveryRoute()
    {
        WaypointRoute route = _recoveryRoute;
        if (route == null) return;
        if (Time.time > route.ExpiresAt || route.Points == null || route.Points.Count == 0)
        {
            FailRecoveryRoute();
            return;
        }
        int before = route.Index;
        while (route.Index < route.Points.Count &&
               Utils.DistanceXZ(transform.position, route.Points[route.Index]) <= 0.72f)
            route.Index++;
        if (route.Index != before)
            Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " reached recovery " +
                      $"waypoint {route.Index}/{route.Points.Count}");
        if (route.Index >= route.Points.Count)
        {
            _recoveryRoute = null;
            _moveTarget = _requestedTarget;
            _stopDistance = _requestedStopDistance;
            _run = _requestedRun;
            _pathFailing = false;
            _nextRecoveryRouteSearch = Time.time + 3f;
            ResetProgress();
            Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " completed physical recovery route");
            return;
        }
        Vector3 next = route.Points[route.Index];
        // Only a changed waypoint resets the target and the progress clock, so progress timing
        // covers each whole leg.
        if (!_moveTarget.HasValue || Utils.DistanceXZ(_moveTarget.Value, next) > 0.1f)
        {
            _moveTarget = next;
            _stopDistance = 0.45f;
            _pathFailing = false;
            ResetProgress(next);
        }
    }

    /// <summary>
    /// Returns to the requested goal in failing mode for 2 s and keeps recovery searches off for 8
    /// s.
    /// </summary>
    private void FailRecoveryRoute()
    {
        _recoveryRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = true;
        _nextPathRetry = Time.time + 2f;
        _nextRecoveryRouteSearch = Time.time + 8f;
        ResetProgress();
    }

    private sealed class PortalCandidate
    {
        internal Vector3 Entry;
        internal Vector3 Exit;
        /// <summary>
        /// Ranks candidates before any path is built.
        /// </summary>
        internal float Estimate;
    }

    /// <summary>Short-lived waypoint chain for physical route recovery.</summary>
    private sealed class WaypointRoute
    {
        internal List<Vector3> Points;
        /// <summary>
        /// Index of the next unreached waypoint.
        /// </summary>
        internal int Index;
        internal float ExpiresAt;
    }

    // Bound physics cost: this is only a straight-line probe towards the
    // target, not a whole-world search.
    private static readonly RaycastHit[] ObstructionHits = new RaycastHit[32];
    /// <summary>
    /// Layers probed by TryOpenDoorAhead's overlap sphere.
    /// </summary>
    private static readonly int DoorProbeMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default");
    private float _obstructionCheckedAt;
    private bool _obstructionCached;
    private bool _obstructionValid;
    private Vector3 _obstructionTarget;
    private Vector3 _obstructionOrigin;

    /// <summary>
    /// Reuses the last probe result for 0.5 s while the origin and the target each stay within 0.75
    /// m of the cached ones.
    /// </summary>
    private bool HasStructuralObstructionTowards(Vector3 target)
    {
        if (_obstructionValid && Time.time - _obstructionCheckedAt < 0.5f &&
            Utils.DistanceXZ(_obstructionTarget, target) < 0.75f &&
            Utils.DistanceXZ(_obstructionOrigin, transform.position) < 0.75f)
            return _obstructionCached;
        _obstructionValid = true;
        _obstructionCheckedAt = Time.time;
        _obstructionTarget = target;
        _obstructionOrigin = transform.position;
        _obstructionCached = ProbeStructuralObstruction(target);
        return _obstructionCached;
    }

    /// <summary>
    /// Casts from 0.95 m above the settler's origin straight to the target point. It reports true
    /// on any hit belonging to a building piece, door or WearNTear object, and ignores the
    /// settler's own colliders and every character. At most 32 hits are examined, from a buffer
    /// shared by all settlers.
    /// </summary>
    private bool ProbeStructuralObstruction(Vector3 target)
    {
        Vector3 origin = transform.position + Vector3.up * 0.95f;
        Vector3 delta = target - origin;
        float distance = delta.magnitude;
        // A target within 0.1 m of the ray origin counts as unobstructed.
        if (distance <= 0.1f) return false;
        int hits = Physics.RaycastNonAlloc(origin, delta / distance, ObstructionHits,
            distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Transform hit = ObstructionHits[i].collider != null
                ? ObstructionHits[i].collider.transform
                : null;
            if (hit == null || hit.IsChildOf(transform) ||
                hit.GetComponentInParent<Character>() != null) continue;
            if (hit.GetComponentInParent<Piece>() != null ||
                hit.GetComponentInParent<Door>() != null ||
                hit.GetComponentInParent<WearNTear>() != null) return true;
        }
        return false;
    }

    private sealed class DoorRoute
    {
        internal Door Door;
        internal Vector3 Entry;
        internal Vector3 Exit;
        internal Vector3 Normal;
        /// <summary>
        /// Sign of the normal side the entry lies on; reaching the other side marks the crossing.
        /// </summary>
        internal float EntrySide;
        internal List<Vector3> Approach;
        internal int ApproachIndex;
        /// <summary>
        /// Becomes true once the door has been opened at the entry, and from then on the exit is
        /// the target.
        /// </summary>
        internal bool Crossing;
        internal float ExpiresAt;
    }

    private sealed class OpenedDoor
    {
        internal Door Door;
        internal float OpenedAt;
        /// <summary>
        /// Side of the door's forward axis the settler stood on when opening it; reaching the other
        /// side marks having passed through.
        /// </summary>
        internal float StartingSide;
    }

    /// <summary>
    /// Runs the route in two phases: walk the approach waypoints, then the entry, and open the
    /// door; then cross to the exit. The crossing ends when the settler is past the door plane and
    /// more than 1.15 m from the door, or within 0.65 m of the exit. The door then gets an 8 s
    /// retry cooldown before the requested goal is restored.
    /// </summary>
    private void MaintainDoorRoute()
    {
        DoorRoute route = _doorRoute;
        if (route == null) return;
        Door door = route.Door;
        if (!LiveDoor(door) || Time.time > route.ExpiresAt)
        {
            FailDoorRoute(door, !LiveDoor(door) ? "door unavailable" : "route timeout");
            return;
        }
        float doorDistance = Utils.DistanceXZ(transform.position,
            door.transform.position);
        // A state of 0 is treated as closed throughout this class.
        int state = door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (!route.Crossing)
        {
            if (route.Approach != null && route.ApproachIndex < route.Approach.Count)
            {
                Vector3 waypoint = route.Approach[route.ApproachIndex];
                if (Utils.DistanceXZ(transform.position, waypoint) > 0.72f)
                {
                    if (!_moveTarget.HasValue || Utils.DistanceXZ(_moveTarget.Value, waypoint) > 0.1f)
                    {
                        _moveTarget = waypoint;
                        _stopDistance = 0.45f;
                        _pathFailing = false;
                        ResetProgress(waypoint);
                    }
                    return;
                }
                route.ApproachIndex++;
                Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " reached door " +
                          $"waypoint {route.ApproachIndex}/{route.Approach.Count}");
                if (route.ApproachIndex < route.Approach.Count)
                {
                    _moveTarget = route.Approach[route.ApproachIndex];
                    _stopDistance = 0.45f;
                    _pathFailing = false;
                    ResetProgress(_moveTarget.Value);
                    return;
                }
                // After the last approach waypoint the entry becomes the target, and the entry
                // check below runs on the same tick.
                _moveTarget = route.Entry;
                _stopDistance = 0.45f;
                _pathFailing = false;
                ResetProgress(route.Entry);
            }
            // Opening waits until the settler is within 0.9 m of the entry or 2.15 m of the door.
            if (Utils.DistanceXZ(transform.position, route.Entry) > 0.9f && doorDistance > 2.15f) return;
            // A closed door that cannot be opened aborts the route, while an open door is crossed
            // as it is.
            if (state == 0 && !TryOpenDoor(door))
            {
                FailDoorRoute(door, "open failed");
                return;
            }
            route.Crossing = true;
            _moveTarget = route.Exit;
            _stopDistance = 0.45f;
            _pathFailing = false;
            ResetProgress(route.Exit);
            return;
        }

        Vector3 relative = transform.position - door.transform.position;
        relative.y = 0f;
        float side = Mathf.Sign(Vector3.Dot(route.Normal, relative));
        bool crossedDoorPlane = side != 0f && side != route.EntrySide && doorDistance > 1.15f;
        if (!crossedDoorPlane &&
            Utils.DistanceXZ(transform.position, route.Exit) > 0.65f)
        {
            // A door that swung shut mid-crossing is reopened while the settler is still within
            // 2.35 m of it.
            if (state == 0 && doorDistance < 2.35f && !TryOpenDoor(door))
                FailDoorRoute(door, "reopen failed while crossing");
            return;
        }
        _doorRetryAfter[door.gameObject.GetInstanceID()] = Time.time + 8f;
        _doorRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = false;
        ResetProgress();
        Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " crossed " + door.gameObject.name +
                  "; resuming destination");
    }

    /// <summary>
    /// Puts the door on a 15 s cooldown and returns to the requested goal in failing mode for 2 s.
    /// A new door search is allowed after 0.5 s and skips this door.
    /// </summary>
    private void FailDoorRoute(Door door, string reason)
    {
        Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " abandoned door route (" + reason + ")");
        if (door != null)
            _doorRetryAfter[door.gameObject.GetInstanceID()] = Time.time + 15f;
        _doorRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = true;
        _nextPathRetry = Time.time + 2f;
        _nextDoorRouteSearch = Time.time + 0.5f;
        ResetProgress();
    }

    private static bool UsableGateway(Door door)
    {
        if (!LiveDoor(door)) return false;
        ZDO zdo = door.m_nview.GetZDO();
        // An already open door is usable even when it cannot be interacted with.
        return zdo != null && (zdo.GetInt(ZDOVars.s_state, 0) != 0 || door.CanInteract());
    }

    private static bool LiveDoor(Door door)
    {
        return door != null && door.isActiveAndEnabled && door.m_nview != null &&
               door.m_nview.IsValid() && door.m_nview.GetZDO() != null;
    }

    private void PruneDoorRetries()
    {
        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated.
        var expired = new List<int>();
        foreach (KeyValuePair<int, float> entry in _doorRetryAfter)
            if (Time.time >= entry.Value) expired.Add(entry.Key);
        foreach (int key in expired) _doorRetryAfter.Remove(key);
    }

    /// <summary>
    /// Opens the nearest closed door found in a 1.55 m sphere centred 1.35 m ahead and 1 m up. It
    /// probes at most every 0.4 s and not while a door interaction is cooling down.
    /// </summary>
    private void TryOpenDoorAhead()
    {
        if (Time.time < _nextDoorTry || Time.time < _nextDoorProbe) return;
        _nextDoorProbe = Time.time + 0.4f;
        Vector3 probe = transform.position + transform.forward * 1.35f + Vector3.up;
        Door closest = null;
        float closestDistance = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(probe, 1.55f, DoorProbeMask))
        {
            Door door = collider.GetComponentInParent<Door>();
            if (door == null || door.m_nview == null || !door.m_nview.IsValid() ||
                door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) continue;
            float distance = Utils.DistanceXZ(transform.position, door.transform.position);
            if (distance < closestDistance) { closest = door; closestDistance = distance; }
        }
        if (closest == null) return;
        TryOpenDoor(closest);
    }

    /// <summary>
    /// Returns true when the door is open, or when an opening is pending within the 0.35 s
    /// interaction cooldown. Returns false when the door is gone or not interactable, when the
    /// settler is not a Humanoid, or when Interact fails. Each door is recorded once, with the side
    /// it was opened from, for MaintainOpenedDoors.
    /// </summary>
    private bool TryOpenDoor(Door door)
    {
        if (!LiveDoor(door)) return false;
        if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return true;
        if (!door.CanInteract()) return false;
        if (Time.time < _nextDoorTry) return true;
        var humanoid = m_character as Humanoid;
        if (humanoid == null) return false;
        _nextDoorTry = Time.time + 0.35f;
        Vector3 offset = transform.position - door.transform.position;
        float startingSide = Mathf.Sign(Vector3.Dot(door.transform.forward, offset));
        Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " opening a door");
        if (!door.Interact(humanoid, false, false)) return false;
        if (!_openedDoors.Exists(entry => entry.Door == door))
            _openedDoors.Add(new OpenedDoor { Door = door, OpenedAt = Time.time, StartingSide = startingSide });
        return true;
    }

    /// <summary>
    /// Runs every 0.25 s and walks the list backwards so removals keep indices valid, first
    /// dropping doors that are gone or already closed. A door is closed once the settler is more
    /// than 1.35 m away and has either crossed to the other side or opened it more than 6 s ago. It
    /// is left open while anyone is within 1.45 m or it cannot be closed.
    /// </summary>
    private void MaintainOpenedDoors()
    {
        if (_openedDoors.Count == 0 || Time.time < _nextDoorMaintenance) return;
        _nextDoorMaintenance = Time.time + 0.25f;
        var humanoid = m_character as Humanoid;
        for (int i = _openedDoors.Count - 1; i >= 0; i--)
        {
            OpenedDoor opened = _openedDoors[i];
            Door door = opened.Door;
            if (door == null || door.m_nview == null || !door.m_nview.IsValid() ||
                door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
            {
                _openedDoors.RemoveAt(i);
                continue;
            }
            // The 0.8 s grace keeps a freshly opened door from being toggled shut at once.
            if (humanoid == null || door.m_canNotBeClosed || Time.time - opened.OpenedAt < 0.8f) continue;
            Vector3 offset = transform.position - door.transform.position;
            float distance = Utils.DistanceXZ(transform.position, door.transform.position);
            float side = Mathf.Sign(Vector3.Dot(door.transform.forward, offset));
            bool passedThrough = opened.StartingSide != 0f && side != 0f &&
                                 side != opened.StartingSide && distance > 1.35f;
            bool stale = Time.time - opened.OpenedAt > 6f && distance > 1.35f;
            if (!passedThrough && !stale) continue;
            if (CharacterNearDoor(door, 1.45f) || !door.CanInteract()) continue;
            Diagnostics.Navigation("Hearthfolk[ai]: " + NavigationActor + " closing a door");
            door.Interact(humanoid, false, false);
            // The door stays listed until its state reads closed, so a failed close is retried on
            // a later pass.
            if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                _openedDoors.RemoveAt(i);
        }
    }

    /// <summary>
    /// Counts any live character except this settler, players included.
    /// </summary>
    private bool CharacterNearDoor(Door door, float radius)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == m_character || character.IsDead()) continue;
            if (Utils.DistanceXZ(character.transform.position, door.transform.position) < radius)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Stops while a player blocks the way, for at most PlayerYieldSeconds of continuous blocking,
    /// then ignores players for the cooldown so the settler pushes on. Example: blocked from t = 0,
    /// the settler waits; at t = 2 it resumes and does not yield again before t = 4.5.
    /// </summary>
    private bool TryYieldToPlayer(Vector3 finalTarget)
    {
        if (Time.time < _playerYieldCooldownUntil) return false;
        if (!PlayerInTheWay(finalTarget))
        {
            _playerYieldSince = 0f;
            return false;
        }
        if (_playerYieldSince <= 0f) _playerYieldSince = Time.time;
        else if (Time.time - _playerYieldSince >= PlayerYieldSeconds)
        {
            // After a short yield, stop yielding for a while and carry on.
            _playerYieldSince = 0f;
            _playerYieldCooldownUntil = Time.time + PlayerYieldCooldownSeconds;
            return false;
        }
        StopMoving();
        return true;
    }

    /// <summary>
    /// A player counts when within 1.3 m horizontally and 1.6 m vertically, and ahead: the
    /// direction to them must be within about 78 degrees of the direction to the goal (dot at least
    /// 0.2).
    /// </summary>
    private bool PlayerInTheWay(Vector3 finalTarget)
    {
        Vector3 toward = finalTarget - transform.position;
        toward.y = 0f;
        if (toward.sqrMagnitude <= 0.01f) return false;
        toward.Normalize();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            Vector3 offset = player.transform.position - transform.position;
            if (Mathf.Abs(offset.y) > 1.6f) continue;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > PlayerYieldRadius || distance <= 0.01f) continue;
            if (Vector3.Dot(toward, offset / distance) < 0.2f) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A running sidestep continues until it expires. A new one needs 1.1 s without progress and an
    /// expired cooldown, and reacts to the nearest valid settler within 1.45 m roughly ahead (dot
    /// at least 0.15). With no clear heading, any such nearby settler counts.
    /// </summary>
    private bool TryYieldToSettler(float dt, Vector3 finalTarget)
    {
        if (Time.time < _yieldUntil)
        {
            MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
            return true;
        }
        if (Time.time < _yieldCooldownUntil || Time.time - _progressTime < 1.1f) return false;

        SettlerController blocker = null;
        float closest = float.MaxValue;
        foreach (SettlerController other in SettlerController.Instances)
        {
            if (other == null || other == _controller || !other.IsValidSettler ||
                other.IsRespawning) continue;
            Vector3 offset = other.Position - transform.position;
            float distance = offset.magnitude;
            if (distance > 1.45f || distance >= closest) continue;
            Vector3 toward = finalTarget - transform.position;
            toward.y = 0f;
            offset.y = 0f;
            if (toward.sqrMagnitude > 0.1f && Vector3.Dot(toward.normalized, offset.normalized) < 0.15f)
                continue;
            blocker = other;
            closest = distance;
        }
        if (blocker == null) return false;

        // Of the two settlers, the one with the higher PersistentId hash steps aside and the lower
        // keeps walking; equal hashes fall back to instance ids.
        int ownId = _controller.PersistentId.GetHashCode();
        int blockerId = blocker.PersistentId.GetHashCode();
        if (ownId < blockerId ||
            (ownId == blockerId &&
             GetInstanceID() < blocker.GetInstanceID())) return false;

        Vector3 direction = finalTarget - transform.position;
        direction.y = 0f;
        direction = direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
        Vector3 lateral = Vector3.Cross(Vector3.up, direction);
        // The parity of the id hash picks which side to step to.
        if ((ownId & 1) == 0) lateral = -lateral;
        // The yield point is 1.65 m sideways and 0.25 m back. The sidestep lasts 0.75 s, and no
        // new one starts until 1.8 s after this one began.
        _yieldPoint = transform.position + lateral * 1.65f - direction * 0.25f;
        _yieldUntil = Time.time + 0.75f;
        _yieldCooldownUntil = Time.time + 1.8f;
        MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
        return true;
    }
}
