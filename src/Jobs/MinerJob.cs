/*
 * Runs a miner settler one tick at a time. Without a pickaxe it repairs a broken tool at a
 * crafting station or rests. With one, it equips the pick, hauls once the deposit threshold is met
 * or no slot is free, picks up ore drops, and then mines a MineTarget inside the work area. Each
 * swing records the target's health, so the next free swing can tell whether the hit registered
 * and follow up with a manual pick. The target, pending swing and repair timers persist on the
 * instance between ticks, and Enter clears the target state before the first Tick.
 */
using UnityEngine;

namespace Hearthfolk.Jobs;

/// <summary>
/// Gather ore drops and swing at rocks/mesh veins while holding a
/// pickaxe. Haul when nothing reachable and the inventory is non-empty.
/// </summary>
internal sealed class MinerJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Miner;
    /// <summary>
    /// Swings in a row that leave health unchanged before the target is blacklisted; the manual
    /// follow-up counts as a miss whatever its own effect.
    /// </summary>
    private const int MaxIneffectiveSwings = 3;
    private MineTarget? _target;
    private ItemDrop? _dropTarget;
    private bool _swingPending;
    private float _healthBeforeSwing;
    private int _ineffectiveSwings;
    /// <summary>
    /// _repairReadyAt is 0 while no repair wait is running; _repairGiveUpUntil blocks repairs for
    /// 30 seconds after a blocked path to the station.
    /// </summary>
    private float _repairReadyAt;
    private float _repairGiveUpUntil;
    private Vector3? _approachAim;
    private Vector3 _approachAimTargetCenter;

    public void Enter(SettlerController s)
    {
        _target = null;
        _dropTarget = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
    }

    public void Exit(SettlerController s)
    {
        _target = null;
        _dropTarget = null;
        _swingPending = false;
        s.StopWaitingSit();
    }

    public void Tick(SettlerController s)
    {
        var pick = s.FindPickaxe();
        if (pick == null)
        {
            _target = null;
            _dropTarget = null;
            if (s.HasBrokenTool() && RepairTick(s)) return;
            RestWhenIdle(s, "$hf_status_need_pick");
            return;
        }

        s.EquipTool(pick);
        s.CollectNearbyOre();

        // Mathf.Max(1, ...) means a threshold of 0 or less still needs one item before hauling. If
        // no storage accepts the load, the settler rests with the full-inventory status.
        if (s.DepositableCount() >= Mathf.Max(1, HfConfig.DepositThreshold.Value)
            || !s.HasFreeSlot())
        {
            _dropTarget = null;
            if (s.HaulToStorage()) return;
            RestWhenIdle(s, "$hf_status_inv_full");
            return;
        }

        if (SeekDrops(s))
            return;

        if (!IsTargetValid(s))
        {
            if (_target != null)
            {
                // A stale or out-of-area target is dropped and the drop and mine scans are forced,
                // so the next searches run at once.
                _target = null;
                s.ForceDropScan();
                s.ForceMineScan();
            }
            if (!s.TryFindMineTarget(pick, out _target))
                return;   // search throttled — try next tick
            // A new target resets swing tracking; the search may still yield null, which the next
            // block handles.
            _swingPending = false;
            _ineffectiveSwings = 0;
            s.StopWaitingSit();
            s.Hold();
        }

        if (_target == null)
        {
            // With nothing to mine, carried items are hauled first. LastMineTierBlocked chooses
            // between the better-pick and no-rock statuses.
            if (s.DepositableCount() > 0 && s.HaulToStorage()) return;
            RestWhenIdle(s, s.LastMineTierBlocked
                ? "$hf_status_need_better_pick"
                : "$hf_status_no_rock");
            return;
        }

        MineTick(s, pick);
    }

    /// <summary>
    /// Reuses the drop while its network view is valid, otherwise takes the nearest ore drop. It
    /// picks up within 2.5 units, runs when beyond 8, and blacklists drops whose pickup fails or
    /// whose path is blocked. False leaves the tick free for mining.
    /// </summary>
    private bool SeekDrops(SettlerController s)
    {
        if (_dropTarget == null || _dropTarget.m_nview == null
            || !_dropTarget.m_nview.IsValid())
        {
            _dropTarget = s.FindNearestOreDrop();
            if (_dropTarget != null)
            {
                s.StopWaitingSit();
                s.Hold();
            }
        }
        if (_dropTarget == null)
            return false;

        var position = _dropTarget.transform.position;
        if (s.DistanceTo3D(position) <= 2.5f)
        {
            s.Hold();
            if (!s.TryPickup(_dropTarget))
            {
                Diagnostics.Log("Hearthfolk[mine]: pickup failed, blacklisting drop");
                s.BlacklistDrop(_dropTarget);
            }
            _dropTarget = null;
            s.ForceDropScan();
            return true;
        }
        s.GoTo(position, 1.2f, s.DistanceTo(position) > 8f);
        if (s.Ai.PathBlocked)
        {
            Diagnostics.Log("Hearthfolk[mine]: ore drop unreachable, skipping");
            s.BlacklistDrop(_dropTarget);
            _dropTarget = null;
            return false;
        }
        s.SetStatus("$hf_status_collect_ore");
        return true;
    }

    private static void RestWhenIdle(SettlerController s, string status)
    {
        if (!s.WaitAtSeat(status))
        {
            s.ReturnHomeIfIdle();
            s.SetStatus(status);
        }
    }

    /// <summary>
    /// Mining reach is a fixed 3.5 units from the target's closest point, and terrain hits are
    /// turned off for the swing. Example: 50 before a swing and 50 after is not below 49.99, so a
    /// manual pick is applied and the miss count rises. Three misses in a row abandon the target
    /// with the better-pick status, while any swing that lowers health resets the count.
    /// </summary>
    private void MineTick(SettlerController s, ItemDrop.ItemData? pick)
    {
        Vector3 aim = _target!.ClosestPoint(s.Position);
        float dist = s.DistanceTo(aim);
        bool inRange = dist <= 3.5f;

        s.GoTo(ApproachAim(inRange, aim), stopDistance: 2.3f,
               run: !inRange);
        if (!inRange)
        {
            // Blocked while out of reach: the target is blacklisted so the next search chooses
            // another.
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Hearthfolk[mine]: unreachable target (dist={dist:0.0}), blacklisting");
                AbandonTarget(s);
                s.SetStatus("$hf_status_no_rock");
            }
            else
                s.SetStatus("$hf_status_move_rock");
            return;
        }

        if (s.CanSwing() && !s.Char.InAttack())
        {
            if (_swingPending)
            {
                if (_target.ReadHealth() >= _healthBeforeSwing - 0.01f)
                {
                    s.ApplyManualPick(_target, pick, aim);
                    _ineffectiveSwings++;
                    if (_ineffectiveSwings >= MaxIneffectiveSwings)
                    {
                        Diagnostics.Log("Hearthfolk[mine]: target takes no damage (tier/protection), blacklisting");
                        AbandonTarget(s);
                        s.SetStatus("$hf_status_need_better_pick");
                        return;
                    }
                }
                else
                {
                    _ineffectiveSwings = 0;
                }
                _swingPending = false;
            }

            _healthBeforeSwing = _target.ReadHealth();
            s.FaceAndSwing(aim, allowTerrainHit: false);
            s.SpendDurability(pick);
            _swingPending = true;
            Diagnostics.Log($"Hearthfolk[mine]: swing {(_target.IsVein ? "VEIN" : "boulder")} dist={dist:0.0} hp={_healthBeforeSwing:0.0}");
        }
        s.SetStatus("$hf_status_mining");
    }

    /// <summary>
    /// Walks to the nearest crafting station, then holds 2.5 seconds before repairing all tools.
    /// Walking sets _repairReadyAt back to 0, so the wait restarts on each arrival. A blocked path
    /// returns false and blocks retries for 30 seconds.
    /// </summary>
    private bool RepairTick(SettlerController s)
    {
        if (Time.time < _repairGiveUpUntil) return false;
        var station = s.FindNearestCraftingStation();
        if (station == null) return false;
        Vector3 dest = station.transform.position;
        if (s.DistanceTo(dest) > 2.5f)
        {
            s.GoTo(dest, 2f, true);
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log("Hearthfolk[mine]: station unreachable, retrying later");
                _repairGiveUpUntil = Time.time + 30f;
                return false;
            }
            _repairReadyAt = 0f;
            s.SetStatus("$hf_status_repair");
            return true;
        }
        s.Hold();
        if (_repairReadyAt <= 0f)
            _repairReadyAt = Time.time + 2.5f;
        else if (Time.time >= _repairReadyAt)
        {
            s.RepairAllTools();
            _repairReadyAt = 0f;
        }
        s.SetStatus("$hf_status_repair");
        return true;
    }

    /// <summary>
    /// Caches the approach point while out of reach, because ClosestPoint moves with the settler.
    /// It is recomputed only when the target center shifts more than 0.5 units, and cleared once in
    /// range.
    /// </summary>
    private Vector3 ApproachAim(bool inRange, Vector3 aim)
    {
        if (inRange)
        {
            _approachAim = null;
            return aim;
        }
        if (_approachAim == null ||
            Vector3.Distance(_approachAimTargetCenter, _target!.Center) > 0.5f)
        {
            _approachAim = aim;
            _approachAimTargetCenter = _target!.Center;
        }
        return _approachAim.Value;
    }

    private void AbandonTarget(SettlerController s)
    {
        // Blacklists the target for mine searches and clears all state tied to it.
        s.BlacklistMineTarget(_target);
        _target = null;
        _approachAim = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
    }

    private bool IsTargetValid(SettlerController s)
        => _target != null && _target.IsValid()
           && s.IsInWorkArea(_target.Center);
}
