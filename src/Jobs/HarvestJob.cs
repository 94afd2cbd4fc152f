using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk.Jobs;

// Shared spine of the gatherer callings. A forager and a hunter both work a
// source and haul the stock home; they disagree only about which source.
// The spine decides in what order: a full pack goes home first, work that
// must not be interrupted keeps its turn, and drops near this job's own
// recent harvest sites are picked up before the next trip starts.
internal abstract class HarvestJob : ISettlerJob
{
    /// <summary>
    /// A site covers an 8 m radius and lasts 3 minutes. At most 4 are kept, and the oldest is
    /// evicted first.
    /// </summary>
    private const float SiteRadius = 8f;
    private const float SiteLifetime = 3f * 60f;
    private const int MaxSites = 4;

    private struct HarvestSite
    {
        internal Vector3 Position;
        internal float ExpiresAt;
    }

    private readonly List<HarvestSite> _sites =
        new List<HarvestSite>();
    private ItemDrop _dropTarget;

    public abstract SettlerRole Role { get; }

    protected abstract string LogTag { get; }
    protected abstract string CollectStatus { get; }

    // One turn of this calling's own work.
    protected abstract void WorkTick(SettlerController s);

    public virtual void Enter(SettlerController s)
    {
        _sites.Clear();
        _dropTarget = null;
    }

    public virtual void Exit(SettlerController s)
    {
        _sites.Clear();
        _dropTarget = null;
        s.StopWaitingSit();
    }

    public void Tick(SettlerController s)
    {
        // Observe runs first so that a hunter's kill marks its site in the same tick the drops are
        // sought.
        Observe(s);
        PruneSites();
        // Pick up own drops in passing.
        if (_sites.Count > 0)
        {
            // Own drops within reach are gathered on every tick, including ticks that cannot be
            // interrupted.
            s.CollectNearbyWhere(IsOwnHarvest);
        }

        // Work that must not be interrupted keeps its turn.
        if (!Interruptible(s))
        {
            WorkTick(s);
            return;
        }

        // Haul home once the pack holds enough stock or is full.
        if (s.DepositableCount() >=
                Mathf.Max(1, HfConfig.DepositThreshold.Value) ||
            !s.HasFreeSlot())
        {
            // Hauling takes priority, so any drop being chased is abandoned; it is reacquired
            // later if still valid.
            _dropTarget = null;
            if (s.HaulToStorage())
            {
                return;
            }
            // Storage is unavailable and the pack is full: rest rather than keep working with
            // nowhere to put stock.
            RestWhenIdle(s, "$hf_status_inv_full");
            return;
        }

        if (SeekDrops(s))
        {
            return;
        }
        WorkTick(s);
    }

    protected virtual void Observe(SettlerController s)
    {
    }

    // Combat must not hand the turn to hauling or drop pickup.
    protected virtual bool Interruptible(SettlerController s)
    {
        return true;
    }

    protected void MarkHarvestSite(Vector3 position)
    {
        for (int index = 0; index < _sites.Count; index++)
        {
            if (Vector3.Distance(_sites[index].Position, position) <=
                SiteRadius)
            {
                // Refresh a nearby site instead of adding another.
                _sites[index] = new HarvestSite
                {
                    Position = _sites[index].Position,
                    ExpiresAt = Time.time + SiteLifetime
                };
                return;
            }
        }

        if (_sites.Count >= MaxSites)
        {
            // The site that expires first is the oldest, since a refresh in place moves its expiry
            // on but not its index.
            int oldest = 0;
            for (int index = 1; index < _sites.Count; index++)
            {
                if (_sites[index].ExpiresAt < _sites[oldest].ExpiresAt) oldest = index;
            }
            _sites.RemoveAt(oldest);
        }
        _sites.Add(new HarvestSite
        {
            Position = position,
            ExpiresAt = Time.time + SiteLifetime
        });
    }

    private void PruneSites()
    {
        // The loop runs backwards so RemoveAt does not shift entries that are still to be checked.
        for (int index = _sites.Count - 1; index >= 0; index--)
        {
            if (Time.time >= _sites[index].ExpiresAt)
            {
                _sites.RemoveAt(index);
            }
        }
    }

    private bool IsOwnHarvest(ItemDrop drop)
    {
        if (drop == null)
        {
            return false;
        }
        var position = drop.transform.position;
        for (int index = 0; index < _sites.Count; index++)
        {
            if (Vector3.Distance(_sites[index].Position, position) <=
                SiteRadius)
            {
                return true;
            }
        }
        return false;
    }

    private bool SeekDrops(SettlerController s)
    {
        if (_sites.Count == 0)
        {
            _dropTarget = null;
            return false;
        }

        var retained =
            _dropTarget != null &&
            _dropTarget.m_nview != null &&
            _dropTarget.m_nview.IsValid();
        // Reacquire once the retained target is gone.
        if (!retained)
        {
            _dropTarget = s.FindNearestDropWhere(IsOwnHarvest);
            if (_dropTarget != null)
            {
                s.StopWaitingSit();
                s.Hold();
            }
        }
        if (_dropTarget == null)
        {
            return false;
        }

        var position = _dropTarget.transform.position;
        // Pickup is attempted within 2.5 m, outside the 1.2 m stopping radius, so arriving counts
        // as in reach.
        if (s.DistanceTo3D(position) <= 2.5f)
        {
            s.Hold();
            // A failed pickup is blacklisted so the same drop is not retried forever.
            if (!s.TryPickup(_dropTarget, farmCargo: false))
            {
                Diagnostics.Log(
                    $"Hearthfolk[{LogTag}]: pickup failed, blacklisting " +
                    "drop");
                s.BlacklistDrop(_dropTarget);
            }
            _dropTarget = null;
            s.ForceDropScan();
            return true;
        }

        s.GoTo(position, 1.2f, run: s.DistanceTo(position) > 8f);
        if (s.Ai.PathBlocked)
        {
            // Unreachable: skip it rather than idle here.
            Diagnostics.Log(
                $"Hearthfolk[{LogTag}]: drop unreachable, skipping");
            s.BlacklistDrop(_dropTarget);
            _dropTarget = null;
            return false;
        }
        s.SetStatus(CollectStatus);
        return true;
    }

    // Rest at the role's bench; settlers without one keep returning home.
    protected static void RestWhenIdle(SettlerController s, string status)
    {
        if (!s.WaitAtSeat(status))
        {
            s.ReturnHomeIfIdle();
            s.SetStatus(status);
        }
    }
}
