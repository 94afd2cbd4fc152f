/*
 * Forager calling on top of HarvestJob: WorkTick finds a pickable, walks into reach, waits
 * PickDuration, then picks it. After a successful pick it marks the spot as a harvest site so the
 * base Tick collects drops near it. _target and _pickReadyAt hold the current pickable and when
 * its pick completes. Both are reset in Enter, Exit and whenever the target is dropped.
 * Unreachable or refused pickables are blacklisted and a fresh forage scan is forced.
 */
using UnityEngine;

namespace Hearthfolk.Jobs;

internal sealed class ForagerJob : HarvestJob
{
    /// <summary>
    /// Measured in 3D from the settler to the pickable.
    /// </summary>
    private const float PickReach = 2.2f;
    private const float PickDuration = 1.1f;

    private Pickable _target;
    /// <summary>
    /// Zero means the pick timer has not started for the current target.
    /// </summary>
    private float _pickReadyAt;

    public override SettlerRole Role => SettlerRole.Forager;

    protected override string LogTag => "forage";
    protected override string CollectStatus => "$hf_status_collect_forage";

    public override void Enter(SettlerController s)
    {
        base.Enter(s);
        _target = null;
        _pickReadyAt = 0f;
    }

    public override void Exit(SettlerController s)
    {
        base.Exit(s);
        _target = null;
        _pickReadyAt = 0f;
    }

    protected override void WorkTick(SettlerController s)
    {
        if (!IsTargetValid(s))
        {
            if (_target != null)
            {
                _target = null;
                s.ForceForageScan();
            }
            // A false return ends the turn with nothing else done. A true return with a null
            // target falls through to hauling or resting.
            if (!s.TryFindForageTarget(out _target))
            {
                return;
            }
            // A new target restarts the pick timer and stands the settler up from any seat.
            _pickReadyAt = 0f;
            s.StopWaitingSit();
            s.Hold();
        }

        if (_target == null)
        {
            // Only a successful haul of something depositable ends the turn; otherwise the forager
            // rests.
            if (s.DepositableCount() > 0 && s.HaulToStorage())
            {
                return;
            }
            RestWhenIdle(s, "$hf_status_no_forage");
            return;
        }

        PickTick(s);
    }

    private void PickTick(SettlerController s)
    {
        var position = _target.transform.position;
        if (s.DistanceTo3D(position) > PickReach)
        {
            // The 2.0 stopping radius is just inside PickReach 2.2, so arriving counts as in reach,
            // and running only happens beyond 8 m.
            s.GoTo(position, 2f, run: s.DistanceTo(position) > 8f);
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log(
                    "Hearthfolk[forage]: unreachable pickable, blacklisting");
                s.BlacklistForageTarget(_target);
                _target = null;
                _pickReadyAt = 0f;
                s.SetStatus("$hf_status_no_forage");
            }
            else
            {
                // The timer resets while moving, so the full pick duration must elapse after
                // arriving; leaving reach mid-pick starts it over.
                _pickReadyAt = 0f;
                s.SetStatus("$hf_status_move_forage");
            }
            return;
        }

        s.Hold();
        s.FaceTowards(position);
        s.SetStatus("$hf_status_foraging");

        // Two-phase timer: the first tick in reach sets the ready time; entering reach at t=5.0
        // picks on the first tick at or after t=6.1.
        if (_pickReadyAt <= 0f)
        {
            _pickReadyAt = Time.time + PickDuration;
            return;
        }
        if (Time.time < _pickReadyAt)
        {
            return;
        }

        if (s.PickHarvest(_target))
        {
            // The marked site makes HarvestJob collect and seek drops within 8 m of this spot for
            // the next three minutes.
            MarkHarvestSite(position);
            s.ForceDropScan();
        }
        else
        {
            // Refused mid-sequence. Remember it and rescan, or the close
            // branch would succeed-and-hold on the same pickable forever.
            Diagnostics.Log(
                "Hearthfolk[forage]: pick refused, blacklisting");
            s.BlacklistForageTarget(_target);
        }
        // Both outcomes clear the target and force a scan, so the next tick looks for a fresh
        // pickable.
        _target = null;
        _pickReadyAt = 0f;
        s.ForceForageScan();
    }

    /// <summary>
    /// Valid only while the object is active, has a valid network view and is not yet picked.
    /// </summary>
    private bool IsTargetValid(SettlerController s)
    {
        return _target != null &&
               _target.gameObject.activeInHierarchy &&
               _target.m_nview != null &&
               _target.m_nview.IsValid() &&
               !_target.GetPicked();
    }
}
