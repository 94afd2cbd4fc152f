/*
 * Runs a lumberjack settler one tick at a time in one of two modes, chosen by the settler's
 * LumberjackMode. In seed mode it fetches allowed tree seeds from storage or a drawer. It then
 * picks a point inside the work area that keeps clear of home, walks there and plants. In the
 * other mode it needs an axe, repairing at a crafting station or resting without one. It hauls
 * when full, picks up wood drops before choosing a tree, and swings at the current ChopTarget
 * while reading its health to catch swings that deal no damage. The target, pending swing, harvest
 * sites and timers live on the instance between ticks, and Enter resets them before the first
 * Tick.
 */
using UnityEngine;

namespace Hearthfolk.Jobs;

/// <summary>
/// Cut trees and gather wood until the inventory is reasonably full, then
/// haul back to the nearest chest inside the work area.
/// </summary>
internal sealed class LumberjackJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Lumberjack;
    /// <summary>
    /// Number of swings in a row that leave the target's health unchanged, even after a manual
    /// follow-up hit, before the target is blacklisted.
    /// </summary>
    private const int MaxIneffectiveSwings = 3;
    /// <summary>
    /// Harvest sites are the last positions of felled targets. Material drops within
    /// HarvestSiteRadius of one count as this settler's output and are collected. A site expires
    /// HarvestSiteLifetime seconds after it was last marked, and at most MaxHarvestSites are kept.
    /// </summary>
    private const float HarvestSiteRadius = 8f;
    private const float HarvestSiteLifetime = 180f;
    private const int MaxHarvestSites = 4;
    private ChopTarget? _target;
    private ItemDrop? _dropTarget;
    /// <summary>
    /// Center of the current target, refreshed every chop tick, so a harvest site can be marked
    /// where the target was when it disappeared.
    /// </summary>
    private Vector3? _targetLastPosition;
    /// <summary>
    /// Set when a swing starts; the next tick that can swing compares health with
    /// _healthBeforeSwing to see whether the hit landed.
    /// </summary>
    private bool _swingPending;
    private float _healthBeforeSwing;
    private int _ineffectiveSwings;
    /// <summary>
    /// Cached walk destination while out of reach; _approachAimTargetCenter is the target center it
    /// was computed for.
    /// </summary>
    private Vector3? _approachAim;
    private Vector3 _approachAimTargetCenter;
    /// <summary>
    /// Tree type and ground point chosen for the next planting; ClearSeedPlantTarget always clears
    /// both together.
    /// </summary>
    private TreePlanting? _seedPlanting;
    private Vector3? _seedPlantPoint;
    /// <summary>
    /// Time.time before which seed searching and fetching wait; it is pushed forward after each
    /// scan, planting attempt or failure.
    /// </summary>
    private float _nextSeedScan;
    /// <summary>
    /// Running index into SeedSearchCenter. It persists across scans, so each search continues
    /// outward from where the last one stopped.
    /// </summary>
    private int _seedSearchCursor;
    /// <summary>
    /// _repairReadyAt is 0 while no repair wait is running, otherwise the time the repair happens.
    /// _repairGiveUpUntil skips repairs for 30 seconds after the station proved unreachable.
    /// </summary>
    private float _repairReadyAt;
    private float _repairGiveUpUntil;
    private readonly System.Collections.Generic.List<HarvestSite> _harvestSites = new();

    private struct HarvestSite
    {
        internal Vector3 Position;
        internal float ExpiresAt;
    }

    /// <summary>
    /// Clears all per-job state so a settler entering this job starts without a target. Setting
    /// _nextSeedScan to 0 lets the first seed tick scan at once.
    /// </summary>
    public void Enter(SettlerController s)
    {
        _target = null;
        _dropTarget = null;
        _harvestSites.Clear();
        _targetLastPosition = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
        ClearSeedPlantTarget();
        _nextSeedScan = 0f;
        _seedSearchCursor = 0;
    }

    /// <summary>
    /// Drops targets and sites and stands the settler up; the miss counter is reset by the next
    /// Enter rather than here.
    /// </summary>
    public void Exit(SettlerController s)
    {
        _target = null;
        _dropTarget = null;
        _harvestSites.Clear();
        _targetLastPosition = null;
        _swingPending = false;
        ClearSeedPlantTarget();
        s.StopWaitingSit();
    }

    public void Tick(SettlerController s)
    {
        // Seed mode bypasses chopping entirely and drops any chop or drop target, so both are
        // chosen afresh when chopping resumes.
        if (s.LumberjackMode == LumberjackWorkMode.PlantSeeds)
        {
            _target = null;
            _dropTarget = null;
            _swingPending = false;
            PlantSeedsTick(s);
            return;
        }
        // Leaving seed mode discards any planting point that was chosen but not yet used.
        ClearSeedPlantTarget();

        var axe = s.FindAxe();
        if (axe == null)
        {
            _target = null;
            _dropTarget = null;
            // With no axe, a broken tool triggers a repair trip. When RepairTick declines (no
            // station, or inside the 30 second give-up window), the settler rests instead.
            if (s.HasBrokenTool() && RepairTick(s)) return;
            RestWhenIdle(s, "$hf_status_need_axe");
            return;
        }

        s.EquipTool(axe);
        // Expired sites are pruned before collecting, so only recently marked sites widen what
        // counts as this settler's wood.
        PruneHarvestSites();
        s.CollectNearbyWood();
        // Material drops near recent felling spots are gathered as well as plain wood.
        if (_harvestSites.Count > 0)
            s.CollectNearbyWhere(IsOwnChopMaterial);

        // Haul once DepositThreshold is reached, or earlier when there is
        // no more room for wood.
        if (s.DepositableCount() >= Mathf.Max(1, HfConfig.DepositThreshold.Value)
            || !s.HasFreeSlot())
        {
            // Mathf.Max(1, ...) above means a threshold of 0 or less still needs one item. The
            // pending drop is forgotten so pickup restarts with a fresh search after hauling. If
            // no storage takes the load, the settler rests with the full-inventory status.
            _dropTarget = null;
            if (s.HaulToStorage())
                return;
            RestWhenIdle(s, "$hf_status_inv_full");
            return;
        }

        // Priority: finish pickups first so we don't leave free wood lying
        // around while another tree is already in swing range.
        if (SeekDrops(s))
            return;

        // The target is replaced once it is gone or has left the work area. Only a target that no
        // longer IsValid marks a harvest site at its last center; a tree that is merely outside
        // the area marks nothing. Forcing the drop and chop scans makes the next searches run
        // without waiting.
        if (!IsTargetValid(s))
        {
            if (_target != null)
            {
                if (!_target.IsValid() && _targetLastPosition.HasValue)
                    MarkHarvestSite(_targetLastPosition.Value);
                _target = null;
                _targetLastPosition = null;
                s.ForceDropScan();
                s.ForceChopScan();
            }
            if (!s.TryFindChopTarget(axe, out _target))
                return;   // search is throttled — try again next tick
            // A new target resets swing tracking. The search can still leave _target null when
            // nothing was found, which the next block handles.
            _swingPending = false;
            _ineffectiveSwings = 0;
            _targetLastPosition = _target?.Center;
            s.StopWaitingSit();
            s.Hold();
        }

        if (_target == null)
        {
            // Nothing reachable: haul what we carry, otherwise wait at home.
            if (s.DepositableCount() > 0 && s.HaulToStorage())
                return;
            // LastSearchTierBlocked selects the status saying trees exist but need a better axe.
            RestWhenIdle(s, s.LastSearchTierBlocked
                ? "$hf_status_need_better_axe"
                : "$hf_status_no_tree");
            return;
        }

        ChopTick(s, axe);
    }

    /// <summary>
    /// Keeps the current drop while its network view is valid, otherwise asks for the nearest wood
    /// drop that IsOwnChopMaterial accepts. Returns true when the tick was spent walking to or
    /// picking up a drop. Returns false when there is none or it proved unreachable, letting Tick
    /// go on to chopping in the same tick.
    /// </summary>
    private bool SeekDrops(SettlerController s)
    {
        if (_dropTarget == null || _dropTarget.m_nview == null
            || !_dropTarget.m_nview.IsValid())
        {
            _dropTarget = s.FindNearestWoodDrop(IsOwnChopMaterial);
            if (_dropTarget != null)
            {
                s.StopWaitingSit();
                s.Hold();
            }
        }
        if (_dropTarget == null)
            return false;

        var position = _dropTarget.transform.position;
        // Within 2.5 units in 3D the settler picks the drop up. A failed pickup blacklists it so
        // it is not chosen again. The drop is cleared either way, and a forced scan finds the next
        // one on the following tick.
        if (s.DistanceTo3D(position) <= 2.5f)
        {
            s.Hold();
            if (!s.TryPickup(_dropTarget))
            {
                Diagnostics.Log("Hearthfolk[lumber]: pickup failed, blacklisting drop");
                s.BlacklistDrop(_dropTarget);
            }
            _dropTarget = null;
            s.ForceDropScan();
            return true;
        }
        // Runs only when the drop is more than 8 units away; a blocked path blacklists the drop.
        s.GoTo(position, 1.2f, s.DistanceTo(position) > 8f);
        if (s.Ai.PathBlocked)
        {
            Diagnostics.Log("Hearthfolk[lumber]: wood drop unreachable, skipping");
            s.BlacklistDrop(_dropTarget);
            _dropTarget = null;
            return false;
        }
        s.SetStatus("$hf_status_collect");
        return true;
    }

    /// <summary>
    /// Sits at a seat with the given status when WaitAtSeat succeeds; otherwise the settler heads
    /// home and shows the status.
    /// </summary>
    private static void RestWhenIdle(SettlerController s, string status)
    {
        if (!s.WaitAtSeat(status))
        {
            s.ReturnHomeIfIdle();
            s.SetStatus(status);
        }
    }

    /// <summary>
    /// Walks into ChopReach of the target's closest point, then swings whenever the settler can.
    /// Each swing stores the health it started from, and on the next free swing unchanged health
    /// means the hit did not register. Example: 100 before and 100 after is not below 99.99, so a
    /// manual chop follows. If that chop drops health to 80, the counter resets; if health stays at
    /// 100, the counter rises. The third such miss in a row abandons the target with the better-axe
    /// status.
    /// </summary>
    private void ChopTick(SettlerController s, ItemDrop.ItemData? axe)
    {
        _targetLastPosition = _target!.Center;
        Vector3 aim = _target.ClosestPoint(s.Position);
        float dist = s.DistanceTo(aim);
        bool inRange = dist <= SettlerController.ChopReach;
        s.GoTo(ApproachAim(inRange, aim), stopDistance: 2.3f,
               run: !inRange);
        if (!inRange)
        {
            // Out of reach with a blocked path, the target is blacklisted so the next search picks
            // another.
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Hearthfolk[lumber]: unreachable target (dist={dist:0.0}), blacklisting");
                AbandonTarget(s);
                s.SetStatus("$hf_status_no_tree");
            }
            else
                s.SetStatus("$hf_status_move_tree");
            return;
        }

        if (s.CanSwing() && !s.Char.InAttack())
        {
            // Previous swing resolution: if HP didn't drop, the hit didn't
            // register, so follow up with a manual hit.
            if (_swingPending)
            {
                float after = _target.ReadHealth();
                if (after >= _healthBeforeSwing - 0.01f)
                {
                    s.ApplyManualChop(_target, axe, aim);
                    // The manual chop may fell the target. There is then nothing left to measure,
                    // and the next tick finds the target invalid.
                    if (!_target.IsValid())
                    {
                        _swingPending = false;
                        return;
                    }

                    float afterManual = _target.ReadHealth();
                    if (afterManual < after - 0.01f)
                    {
                        _ineffectiveSwings = 0;
                    }
                    else
                    {
                        _ineffectiveSwings++;
                        if (_ineffectiveSwings >= MaxIneffectiveSwings)
                        {
                            Diagnostics.Log("Hearthfolk[lumber]: target takes no damage (tier/protection), blacklisting");
                            AbandonTarget(s);
                            s.SetStatus("$hf_status_need_better_axe");
                            return;
                        }
                    }
                }
                else
                {
                    // The natural swing did damage, so the miss streak ends.
                    _ineffectiveSwings = 0;
                }
                _swingPending = false;
            }

            // Health is read right before swinging so the next free tick has a baseline to compare
            // against.
            _healthBeforeSwing = _target.ReadHealth();
            s.FaceAndSwing(aim);
            s.SpendDurability(axe);
            _swingPending = true;
            Diagnostics.Log($"Hearthfolk[lumber]: chop {(_target.IsLog ? "LOG" : _target.IsStump ? "STUMP" : "tree")} dist={dist:0.0} hp={_healthBeforeSwing:0.0}");
        }
        s.SetStatus("$hf_status_chopping");
    }

    // Keep the approach point fixed while the target stays in place.
    private Vector3 ApproachAim(bool inRange, Vector3 aim)
    {
        // ClosestPoint depends on the settler's position, so without the cache the destination
        // would shift while walking. The cache is cleared once in range and recomputed when the
        // target center moves more than 0.5 units.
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

    /// <summary>
    /// Walks to the nearest crafting station, then waits 2.5 seconds beside it before calling
    /// RepairAllTools. Returns true while it owns the tick. Returns false when there is no station,
    /// when the give-up window is active, or when the path is blocked, which also starts a 30
    /// second window. Walking resets _repairReadyAt, so the wait starts on arrival: the first tick
    /// in reach sets it to now plus 2.5, and a tick at or past that time repairs and resets it to
    /// 0.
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
                Diagnostics.Log("Hearthfolk[repair]: station unreachable, retrying later");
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
    /// Blacklists the current target so searches skip it, and clears all state tied to it.
    /// </summary>
    private void AbandonTarget(SettlerController s)
    {
        s.BlacklistTarget(_target);
        _target = null;
        _targetLastPosition = null;
        _approachAim = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
    }

    /// <summary>
    /// A target counts only while it exists and its center lies inside the work area.
    /// </summary>
    private bool IsTargetValid(SettlerController s)
        => _target != null && _target.IsValid() &&
           s.IsInWorkArea(_target.Center);

    /// <summary>
    /// Refreshes a site within 8 units instead of adding a near-duplicate, keeping the site's
    /// position and giving it a new 180 second expiry. A new site evicts index 0 when four are
    /// held. Refreshing never reorders the list, so index 0 is the oldest one added.
    /// </summary>
    private void MarkHarvestSite(Vector3 position)
    {
        for (int i = 0; i < _harvestSites.Count; i++)
        {
            if (Vector3.Distance(_harvestSites[i].Position, position) <= HarvestSiteRadius)
            {
                _harvestSites[i] = new HarvestSite
                {
                    Position = _harvestSites[i].Position,
                    ExpiresAt = Time.time + HarvestSiteLifetime
                };
                return;
            }
        }

        if (_harvestSites.Count >= MaxHarvestSites)
            _harvestSites.RemoveAt(0);
        _harvestSites.Add(new HarvestSite
        {
            Position = position,
            ExpiresAt = Time.time + HarvestSiteLifetime
        });
    }

    private void PruneHarvestSites()
    {
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        for (int i = _harvestSites.Count - 1; i >= 0; i--)
            if (Time.time >= _harvestSites[i].ExpiresAt)
                _harvestSites.RemoveAt(i);
    }

    /// <summary>
    /// Accepts only Material-type drops lying within 8 units of a current site; with no sites,
    /// nothing passes.
    /// </summary>
    private bool IsOwnChopMaterial(ItemDrop drop)
    {
        if (drop == null || drop.m_itemData == null
            || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
            return false;

        Vector3 position = drop.transform.position;
        for (int i = 0; i < _harvestSites.Count; i++)
            if (Vector3.Distance(_harvestSites[i].Position, position) <= HarvestSiteRadius)
                return true;
        return false;
    }

    /// <summary>
    /// First discards a chosen point that is no longer usable: its seed type ran out, it left the
    /// work area, or it is too close to home. Without a point, the settler fetches seeds when no
    /// allowed seed is carried, and otherwise searches for a point at most once per second. With a
    /// point, it walks within 1.7 units and plants, consuming one seed on success. Success and
    /// refusal both clear the point and delay the next search by 0.75 seconds.
    /// </summary>
    private void PlantSeedsTick(SettlerController s)
    {
        s.StopWaitingSit();
        if (_seedPlantPoint != null && (_seedPlanting == null
            || s.InventoryItemCount(_seedPlanting.SeedSharedName) <= 0
            || !s.IsInWorkArea(_seedPlantPoint.Value)
            || !ClearOfHearth(s, _seedPlantPoint.Value)))
            ClearSeedPlantTarget();

        if (_seedPlantPoint == null)
        {
            if (!HasAllowedCarriedSeed(s))
            {
                // While a delay from an earlier attempt runs, the settler holds in place instead
                // of fetching again.
                if (Time.time < _nextSeedScan)
                {
                    s.Hold();
                    s.SetStatus("$hf_status_lumber_fetch_seeds");
                    return;
                }
                if (FetchPlantingSeeds(s))
                    return;
                RestWhenIdle(s, "$hf_status_lumber_no_seeds");
                return;
            }

            if (Time.time < _nextSeedScan)
            {
                s.Hold();
                s.SetStatus("$hf_status_lumber_find_plant_space");
                return;
            }
            _nextSeedScan = Time.time + 1f;
            FindSeedPlantTarget(s);
            if (_seedPlantPoint == null)
            {
                RestWhenIdle(s, "$hf_status_lumber_find_plant_space");
                return;
            }
        }

        Vector3 target = _seedPlantPoint.Value;
        if (s.DistanceTo(target) > 1.7f)
        {
            s.GoTo(target, 1.1f, s.DistanceTo(target) > 8f);
            // A blocked path drops the point and delays the next search by 3 seconds, so a later
            // scan tries elsewhere.
            if (s.Ai.PathBlocked)
            {
                ClearSeedPlantTarget();
                _nextSeedScan = Time.time + 3f;
                return;
            }
            s.SetStatus("$hf_status_lumber_replant");
            return;
        }

        s.Hold();
        // Clearance is checked again at the spot itself, so no planting happens inside the
        // clearance even if the point passed earlier.
        if (!ClearOfHearth(s, target))
        {
            ClearSeedPlantTarget();
            _nextSeedScan = Time.time + 0.75f;
            s.SetStatus("$hf_status_lumber_find_plant_space");
            return;
        }
        if (TreePlantCatalog.Create(_seedPlanting!, target, s.SettlementOwnerId))
        {
            s.ConsumeInventoryItem(_seedPlanting!.SeedSharedName);
            s.PlayInteractionGesture();
            Diagnostics.Log("Hearthfolk[lumber]: planted " + _seedPlanting.PlantPrefabName
                            + " in seed mode");
        }
        else
            Diagnostics.Log($"Hearthfolk[lumber]: seed-mode placement refused at {target}");
        ClearSeedPlantTarget();
        _nextSeedScan = Time.time + 0.75f;
        s.SetStatus("$hf_status_lumber_replant");
    }

    /// <summary>
    /// True when the tree type of any carried seed passes the settler's material filter flags.
    /// </summary>
    private bool HasAllowedCarriedSeed(SettlerController s)
    {
        foreach (var option in TreePlantCatalog.CarriedOptions(s.Inv))
            if (MaterialFilters.Allowed(s.Flags, option.TreeFlag))
                return true;
        return false;
    }

    /// <summary>
    /// Tries the allowed carried seed types in catalog order, each with up to 8 search centers from
    /// SeedSearchCenter, and keeps the first point that is inside the work area and clear of home.
    /// With no anchors nothing is found, _seedPlantPoint stays null, and the caller rests.
    /// </summary>
    private void FindSeedPlantTarget(SettlerController s)
    {
        var anchors = s.WorkAnchors;
        if (anchors == null || anchors.Count == 0)
            return;

        foreach (var option in TreePlantCatalog.CarriedOptions(s.Inv))
        {
            if (!MaterialFilters.Allowed(s.Flags, option.TreeFlag))
                continue;
            for (int step = 0; step < 8; step++)
            {
                // The cursor is shared by all seed types and survives across calls, so each failed
                // step moves the search on for good; cursor % 97 is passed to FindPlantPoint
                // unchanged.
                int cursor = _seedSearchCursor++;
                var point = TreePlantCatalog.FindPlantPoint(
                    SeedSearchCenter(anchors, cursor), option, cursor % 97);
                if (point == null || !s.IsInWorkArea(point.Value)
                    || !ClearOfHearth(s, point.Value))
                    continue;
                _seedPlanting = option;
                _seedPlantPoint = point;
                return;
            }
        }
    }

    /// <summary>
    /// A clearance of 0 or less turns the check off. Otherwise the horizontal distance to home must
    /// reach it: with clearance 6, a point 5 units away is refused and one 6 units away passes.
    /// </summary>
    private static bool ClearOfHearth(SettlerController s, Vector3 point)
    {
        float clearance = Mathf.Max(0f, HfConfig.LumberjackHearthClearance.Value);
        return clearance <= 0f
               || Utils.DistanceXZ(point, s.Home) >= clearance;
    }

    /// <summary>Starts at each settlement work anchor, then walks outward
    /// in small rings. The work radius remains the outer bound.</summary>
    private static Vector3 SeedSearchCenter(
        System.Collections.Generic.IReadOnlyList<WorkAnchor> anchors, int cursor)
    {
        // Cursors cycle through the anchors first, so ring 0 of each anchor is the anchor's own
        // position. Later rings hold 16 points each, spaced 8 units apart outward up to the usable
        // radius, and wrap after ringCount × 16 points. Example: with two anchors of radius 40,
        // cursor 5 picks anchors[1] and ring 2. That gives usable 32, ringCount 4, offset 1, step
        // 1, angle π/8 and distance 8.
        var anchor = anchors[cursor % anchors.Count];
        int ring = cursor / anchors.Count;
        if (ring == 0)
            return anchor.Position;
        float usable = Mathf.Max(8f, anchor.Radius - 8f);
        int ringCount = Mathf.Max(1, Mathf.FloorToInt(usable / 8f));
        int offset = (ring - 1) % (ringCount * 16);
        int step = offset / 16 + 1;
        float angle = (offset % 16) * Mathf.PI * 2f / 16f;
        float distance = Mathf.Min(usable, step * 8f);
        return anchor.Position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
    }

    /// <summary>
    /// Takes the first allowed seed type found in storage or a drawer, from whichever source is
    /// closer, and moves at most 8 per trip. Returns false if none exists, the source is
    /// unreachable or nothing could be taken, which also delays the next attempt by 5 seconds.
    /// </summary>
    private bool FetchPlantingSeeds(SettlerController s)
    {
        var preferred = s.ResolveStorage();
        // Only the first seed type in catalog order that has any supply is handled. The method
        // returns on it whether it walks, withdraws or fails, so later types wait for another
        // call. When no type has supply, it returns false without setting a delay.
        foreach (var option in TreePlantCatalog.All())
        {
            if (!MaterialFilters.Allowed(s.Flags, option.TreeFlag))
                continue;

            var local = SettlementStorage.FindSupply(s, preferred, option.SeedSharedName);
            var drawer = ItemDrawerBridge.FindSupply(s, option.SeedSharedName);
            if (local == null && drawer == null)
                continue;

            // The drawer is used only when strictly closer; on a tie the storage container wins.
            bool useDrawer = drawer != null
                             && (local == null
                                 || s.DistanceTo(drawer.Position)
                                 < s.DistanceTo(local.transform.position));
            if (useDrawer ? !ItemDrawerBridge.CanReach(s, drawer!, 2.75f)
                : !s.CanReachStorage(local!.gameObject))
            {
                if (useDrawer) s.Approach(drawer!.GameObject, 1.2f, run: true);
                else s.ApproachStorage(local!.gameObject);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                    _nextSeedScan = Time.time + 5f;
                    return false;
                }
                s.SetStatus("$hf_status_lumber_fetch_seeds");
                return true;
            }

            s.Hold();
            // Asks for at most 8, capped by what the chosen source holds.
            int requested = useDrawer ? Mathf.Min(8, drawer!.Amount)
                : Mathf.Min(8, s.StorageItemCount(local!, option.SeedSharedName));
            int moved = useDrawer
                ? ItemDrawerBridge.Withdraw(s.Inv, drawer!, option.SeedSharedName, requested)
                : s.WithdrawAvailableFromStorage(local!, option.SeedSharedName, requested);
            if (moved > 0)
                Diagnostics.Log($"Hearthfolk[lumber]: fetched {moved} x "
                                + $"{option.SeedSharedName} for seed mode");
            else
            {
                _nextSeedScan = Time.time + 5f;
                return false;
            }
            s.SetStatus("$hf_status_lumber_fetch_seeds");
            return true;
        }
        return false;
    }

    private void ClearSeedPlantTarget()
    {
        _seedPlanting = null;
        _seedPlantPoint = null;
    }
}
