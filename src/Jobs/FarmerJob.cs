/*
 * Runs one settler's farming work, driven by repeated Tick calls. Each tick checks for a
 * cultivator, repairing a broken one at a crafting station when it can. It then finds storage and
 * filters farm markers by assignment and crop permission. The settler takes the first action that
 * applies, in this order: deposit cargo, pick up a loose crop drop, harvest a mature crop, plant a
 * seed. When none of these is in progress, a scan runs at most once per second and stores a new
 * drop, harvest or plant target in instance fields that later ticks pursue. Stock-target checks
 * are cached per crop family and cleared after each successful harvest or planting.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk.Jobs
{
    /// <summary>
    /// Targets, timers and caches live in instance fields that every Tick reads, so whatever one
    /// Tick selects is what the next Tick pursues.
    /// </summary>
    internal sealed class FarmerJob : ISettlerJob
    {
        public SettlerRole Role
        {
            get { return SettlerRole.Farmer; }
        }

        /// <summary>
        /// Clears targets and the stock cache, and zeroes the scan timer so the first Tick scans
        /// right away.
        /// </summary>
        public void Enter(SettlerController s)
        {
            ClearTargets();
            _stockCacheUntil.Clear();
            _stockCacheReached.Clear();
            _nextScan = 0f;
            _idleStatus = null;
        }

        /// <summary>
        /// Drops all targets and the remembered idle status and stands the settler up from any
        /// seat. The stock cache is left in place until the next Enter.
        /// </summary>
        public void Exit(SettlerController s)
        {
            ClearTargets();
            _idleStatus = null;
            s.StopWaitingSit();
        }

        /// <summary>
        /// The early returns set the priority. Missing tools or storage stop all work. Hauling
        /// comes before gathering, and gathering comes before planting. New targets are only
        /// searched for when no current target used the tick.
        /// </summary>
        public void Tick(SettlerController s)
        {
            ItemDrop.ItemData cultivator = s.FindCultivator();
            // Only a farmer allowed to plant needs a cultivator, but lacking one stops harvesting
            // too. RepairTick returns false when it is in cooldown or finds no station, and then
            // the settler rests.
            if (s.FarmerCanPlant && (cultivator == null))
            {
                ClearTargets();
                if (s.HasBrokenCultivator() && RepairTick(s))
                {
                    return;
                }

                RestWhenIdle(s, "$hf_status_farmer_need_cultivator");
                return;
            }

            // A farmer limited to harvesting has no cultivator and carries on without equipping
            // one.
            if (cultivator != null)
            {
                s.EquipTool(cultivator);
            }

            Container storage = s.ResolveStorage();
            if (storage == null)
            {
                ClearTargets();
                RestWhenIdle(s, "$hf_status_no_storage");
                return;
            }

            // Markers are narrowed in three steps: owned, then assigned (a null id set means no
            // assignment is configured, so every owned marker counts), then crops this settler may
            // work. Harvest targets come from all of these. Planting excludes markers whose crop
            // family has reached its stock target.
            List<FarmMarker> owned = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
            HashSet<ZDOID> assignedIds = s.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(s.FarmerMarkerIds)
                : null;
            List<FarmMarker> assigned =
                assignedIds == null ? owned : owned.Where(marker => assignedIds.Contains(marker.PersistentId)).ToList();
            List<FarmMarker> markers = assigned.Where(marker => s.FarmerCropEnabled(marker.Crop)).ToList();
            List<FarmMarker> harvestMarkers = s.FarmerCanHarvest ? markers : new List<FarmMarker>();
            List<FarmMarker> plantMarkers = s.FarmerCanPlant
                ? markers.Where(marker => !StockTargetReached(s, storage, marker, markers)).ToList()
                : new List<FarmMarker>();
            // Cargo is hauled when no usable marker is left, when it reaches the deposit
            // threshold, or when no inventory slot is free. The threshold is clamped to at least
            // 1, so a setting of 0 hauls as soon as one item is carried.
            int cargo = s.FarmCargoCount();
            if (cargo > 0
                && (markers.Count == 0 || cargo >= Mathf.Max(1, HfConfig.DepositThreshold.Value)
                    || !s.HasFreeSlot()))
            {
                ResumeWork(s);
                ClearTargets();
                if (HaulHarvest(s, storage))
                {
                    return;
                }
            }

            // The status names the narrowest cause: no owned field, none of the owned fields
            // assigned, or no assigned field with a permitted crop.
            if (markers.Count == 0)
            {
                ClearTargets();
                string fieldStatus = owned.Count == 0
                    ? "$hf_status_farmer_no_field"
                    : assigned.Count == 0 ? "$hf_status_farmer_no_assigned_field" : "$hf_status_farmer_no_allowed_field";
                RestWhenIdle(s, fieldStatus);
                return;
            }

            if (cargo >= Mathf.Max(1, HfConfig.DepositThreshold.Value)
                || (cargo > 0 && !s.HasFreeSlot()))
            {
                ResumeWork(s);
                ClearTargets();
                if (HaulHarvest(s, storage))
                {
                    return;
                }
            }

            // Each tick method returns true when it used this tick on its current target. A false
            // return means the target was missing or dropped, and the next step is tried.
            if (DropTick(s, harvestMarkers))
            {
                return;
            }

            if (HarvestTick(s))
            {
                return;
            }

            if (PlantTick(s, storage, cultivator, plantMarkers))
            {
                return;
            }

            // Between scans the settler repeats the last idle status, which keeps it seated or
            // heading home, or otherwise holds still.
            if (Time.time < _nextScan)
            {
                if (!string.IsNullOrEmpty(_idleStatus))
                {
                    RestWhenIdle(s, _idleStatus);
                    return;
                }

                s.Hold();
                return;
            }

            // New targets are scanned at most once per second. The tick methods set _nextScan to 0
            // or to a short delay to make the next scan come sooner.
            _nextScan = Time.time + 1f;
            _dropTarget = FindFarmDrop(s, harvestMarkers);
            if (_dropTarget != null)
            {
                ResumeWork(s);
                return;
            }

            FindMatureCrop(s, harvestMarkers, out _harvestTarget, out _harvestMarker);
            if (_harvestTarget != null)
            {
                ResumeWork(s);
                return;
            }

            // Counted again because a pickup may have changed it. Cargo below the threshold is
            // still delivered once there is nothing left to pick up or harvest, before any
            // planting.
            if (s.FarmCargoCount() > 0)
            {
                ResumeWork(s);
                HaulHarvest(s, storage);
                return;
            }

            // First pass: plant with seeds already carried, so no trip to storage is needed. A
            // recovery partner crop qualifies only while the configured crop's seed stock is at or
            // below the reserve.
            foreach (FarmMarker marker in plantMarkers)
            {
                foreach (FarmCrop crop in PlantingCrops(marker))
                {
                    if (s.InventoryItemCount(crop.SeedSharedName) > 0
                        && (!IsRecoveryPartner(marker, crop) || NeedsCyclePartner(s, storage, marker, crop)))
                    {
                        Vector3? foundPoint = FindPlantPoint(marker, crop);
                        if (foundPoint.HasValue)
                        {
                            SelectPlantTarget(s, marker, crop, foundPoint.Value);
                            return;
                        }
                    }
                }
            }

            // Second pass: the seeds must be fetched. A crop qualifies only if storage and drawers
            // together hold more than the reserve. Recovery partners use a reserve of 0. Example:
            // reserve 5, storage 3, drawers 2 gives 5, which is not above 5, so the crop is
            // skipped and reported as missing.
            string missingSeed = string.Empty;
            foreach (FarmMarker marker in plantMarkers)
            {
                foreach (FarmCrop crop in PlantingCrops(marker))
                {
                    bool cyclePartner = IsCyclePartner(marker, crop);
                    if (IsRecoveryPartner(marker, crop) && !NeedsCyclePartner(s, storage, marker, crop))
                    {
                        continue;
                    }

                    Vector3? point = FindPlantPoint(marker, crop);
                    if (!point.HasValue)
                    {
                        continue;
                    }

                    int reserve = IsRecoveryPartner(marker, crop)
                        ? 0
                        : Mathf.Max(0, HfConfig.FarmSeedReserve.Value);
                    int available = s.StorageItemCount(storage, crop.SeedSharedName)
                                    + ItemDrawerBridge.SupplyCount(s, crop.SeedSharedName);
                    if (s.InventoryItemCount(crop.SeedSharedName) <= 0 && available <= reserve)
                    {
                        // Only the first shortage is reported. Partners on markers that do not run
                        // the combined cycle are left out of the message because they are only a
                        // fallback.
                        if ((!cyclePartner || marker.CombinedCycle) && string.IsNullOrEmpty(missingSeed))
                        {
                            missingSeed = crop.SeedPrefabName;
                        }

                        continue;
                    }

                    SelectPlantTarget(s, marker, crop, point.Value);
                    return;
                }
            }

            string status = string.IsNullOrEmpty(missingSeed)
                ? "$hf_status_farmer_waiting"
                : "Missing " + FarmCropCatalog.FriendlyName(missingSeed) + " above reserve";
            RestWhenIdle(s, status);
        }

        /// <summary>
        /// Walks to the chosen drop and picks it up within 2.5 units (3D distance). After a pickup
        /// the scan timer is zeroed so further drops are found on the next tick. A blocked path
        /// drops the target and waits one second before rescanning.
        /// </summary>
        private bool DropTick(SettlerController s, List<FarmMarker> markers)
        {
            if (_dropTarget == null)
            {
                return false;
            }

            // Checked again every tick because the drop may have been picked up, despawned or
            // moved off the fields.
            if (!ValidDrop(_dropTarget, markers))
            {
                _dropTarget = null;
                return false;
            }

            Vector3 point = _dropTarget.transform.position;
            if (s.DistanceTo3D(point) <= 2.5f)
            {
                s.Hold();
                s.TryPickup(_dropTarget, true);
                _dropTarget = null;
                _nextScan = 0f;
                return true;
            }

            // The last argument is true only when the point is more than 8 units away.
            s.GoTo(point, 1.2f, s.DistanceTo(point) > 8f);
            if (s.Ai.PathBlocked)
            {
                _dropTarget = null;
                _nextScan = Time.time + 1f;
                return false;
            }

            s.SetStatus("$hf_status_farmer_collect");
            return true;
        }

        /// <summary>
        /// Walks to the stored mature crop and picks it from within 2.1 units. The target is
        /// checked again every tick because marker settings, permissions or the crop itself can
        /// change between scans.
        /// </summary>
        private bool HarvestTick(SettlerController s)
        {
            if (_harvestTarget == null)
            {
                return false;
            }

            if (_harvestMarker == null || !_harvestMarker.IsValid || !s.FarmerCanHarvest
                || !s.FarmerMarkerEnabled(_harvestMarker)
                || !s.FarmerCropEnabled(_harvestMarker.Crop) || !_harvestTarget.CanBePicked()
                || !MatchesCropFamily(_harvestTarget, _harvestMarker.Crop)
                || Vector3.Distance(_harvestTarget.transform.position, _harvestMarker.Position) > _harvestMarker.Radius)
            {
                _harvestTarget = null;
                _harvestMarker = null;
                return false;
            }

            Vector3 point = _harvestTarget.transform.position;
            if (s.DistanceTo(point) > 2.1f)
            {
                s.GoTo(point, 1.4f, s.DistanceTo(point) > 8f);
                if (s.Ai.PathBlocked)
                {
                    _harvestTarget = null;
                    _harvestMarker = null;
                    return false;
                }

                s.SetStatus("$hf_status_farmer_move_harvest");
                return true;
            }

            s.Hold();
            // A successful pick adds to stock, so the cached stock-target results are cleared. The
            // target is dropped whether or not the pick succeeded, and a rescan follows after 0.25
            // seconds.
            if (_harvestTarget.Interact(s.Char, false, false))
            {
                s.PlayInteractionGesture();
                InvalidateStockCache();
            }

            _harvestTarget = null;
            _harvestMarker = null;
            _nextScan = Time.time + 0.25f;
            s.SetStatus("$hf_status_farmer_harvest");
            return true;
        }

        /// <summary>
        /// Carries out the stored planting target. It fetches a seed first if none is carried, then
        /// walks to the point and creates the plant. The target is dropped if its marker has left
        /// plantMarkers, for example after its stock target was reached.
        /// </summary>
        private bool PlantTick(
            SettlerController s,
            Container storage,
            ItemDrop.ItemData cultivator,
            List<FarmMarker> plantMarkers
        )
        {
            if (_plantPoint == null || _plantMarker == null || !_plantMarker.IsValid || _plantCrop == null
                || !plantMarkers.Contains(_plantMarker) || !FarmCropCatalog.IsCycleCrop(_plantMarker.Crop, _plantCrop))
            {
                ClearPlantTarget();
                return false;
            }

            if (s.InventoryItemCount(_plantCrop.SeedSharedName) <= 0)
            {
                bool recoveryPlant = IsRecoveryPartner(_plantMarker, _plantCrop);
                // A recovery partner may use every seed, but a normal crop must leave the
                // configured reserve in supply.
                int reserveTarget = recoveryPlant ? 0 : Mathf.Max(0, HfConfig.FarmSeedReserve.Value);
                int storageAvailable = s.StorageItemCount(storage, _plantCrop.SeedSharedName);
                ItemDrawerBridge.Target drawer = ItemDrawerBridge.FindSupply(s, _plantCrop.SeedSharedName);
                int drawerAvailable = drawer?.Amount ?? 0;
                int allDrawersAvailable = ItemDrawerBridge.SupplyCount(s, _plantCrop.SeedSharedName);
                // Supply in all drawers counts toward availability, but a withdrawal takes from
                // either the drawer or the storage, never both, so the amount moved can be lower
                // than this sum.
                int available = storageAvailable + allDrawersAvailable - reserveTarget;
                // Returning true while holding keeps the target, so the settler waits here and
                // checks again each tick instead of rescanning.
                if (available <= 0)
                {
                    s.Hold();
                    s.SetStatus("Missing " + FarmCropCatalog.FriendlyName(_plantCrop.SeedPrefabName) + " above reserve");
                    return true;
                }

                // The drawer is used when storage has none of the seed, or when the drawer is
                // closer than the storage.
                bool useDrawer = drawer != null
                    && (storageAvailable <= 0
                        || s.DistanceTo(drawer.Position) < s.DistanceTo(storage.transform.position));
                bool sourceReachable = useDrawer
                    ? ItemDrawerBridge.CanReach(s, drawer, 2.75f)
                    : s.CanReachStorage(storage.gameObject);
                if (!sourceReachable)
                {
                    if (useDrawer)
                    {
                        s.Approach(drawer.GameObject, 1.2f, true);
                    }
                    else
                    {
                        s.ApproachStorage(storage.gameObject, true);
                    }

                    // An unreachable source drops the target and delays the next scan by five
                    // seconds, so the same target is not chosen again at once.
                    if (s.Ai.PathBlocked)
                    {
                        ClearPlantTarget();
                        _nextScan = Time.time + 5f;
                        s.Hold();
                        s.SetStatus("$hf_status_storage_unreachable");
                        return true;
                    }

                    s.SetStatus("$hf_status_farmer_fetch_seed");
                    return true;
                }

                s.Hold();
                // A recovery plant fetches one seed. A normal crop fetches the whole surplus,
                // capped by what the chosen source holds. Example: reserve 5, storage 12, no
                // drawers: available is 7, so 7 seeds are requested and min(7, 12) = 7 are
                // withdrawn.
                int requested = recoveryPlant ? Mathf.Min(1, available) : available;
                int moved = useDrawer
                    ? ItemDrawerBridge.Withdraw(s.Inv, drawer, _plantCrop.SeedSharedName,
                        Mathf.Min(requested, drawerAvailable))
                    : s.WithdrawAvailableFromStorage(storage, _plantCrop.SeedSharedName,
                        Mathf.Min(requested, storageAvailable));
                if (moved <= 0)
                {
                    s.SetStatus("Missing " + FarmCropCatalog.FriendlyName(_plantCrop.SeedPrefabName) + " above reserve");
                    return true;
                }
            }

            // After a successful withdrawal the same tick goes on to walk toward the planting
            // point.
            Vector3 point = _plantPoint.Value;
            if (s.DistanceTo(point) > 1.7f)
            {
                s.GoTo(point, 1.1f, s.DistanceTo(point) > 8f);
                if (s.Ai.PathBlocked)
                {
                    ClearPlantTarget();
                    return false;
                }

                s.SetStatus("$hf_status_farmer_move_plant");
                return true;
            }

            s.Hold();
            // Seed stock can change during the walk, so the need for a recovery plant is checked
            // again at the spot. If it is no longer needed, the target is dropped and a rescan
            // follows at once.
            if (IsRecoveryPartner(_plantMarker, _plantCrop)
                && !NeedsCyclePartner(s, storage, _plantMarker, _plantCrop))
            {
                ClearPlantTarget();
                _nextScan = 0f;
                return false;
            }

            // One seed and one use of durability are spent only when creation succeeds. The target
            // is cleared either way, and a rescan follows after 0.75 seconds.
            if (CreatePlant(s, _plantCrop, point))
            {
                s.ConsumeInventoryItem(_plantCrop.SeedSharedName);
                s.SpendDurability(cultivator);
                s.PlayInteractionGesture();
                _plantMarker.RecordCombinedPlant(_plantCrop);
                InvalidateStockCache();
                Diagnostics.Log("Hearthfolk[farm]: planted " + _plantCrop.PlantPrefabName);
            }

            ClearPlantTarget();
            _nextScan = Time.time + 0.75f;
            s.SetStatus("$hf_status_farmer_planting");
            return true;
        }

        /// <summary>
        /// Stores the plant target for PlantTick and marks the settler as working.
        /// </summary>
        private void SelectPlantTarget(SettlerController s, FarmMarker marker, FarmCrop crop, Vector3 point)
        {
            _plantMarker = marker;
            _plantCrop = crop;
            _plantPoint = point;
            ResumeWork(s);
        }

        /// <summary>
        /// Clearing _idleStatus stops the ticks between scans from sending the settler back to a
        /// seat.
        /// </summary>
        private void ResumeWork(SettlerController s)
        {
            _idleStatus = null;
            s.StopWaitingSit();
        }

        /// <summary>
        /// The status is remembered so ticks before the next scan keep resting. If no seat is
        /// available, the settler goes home when idle.
        /// </summary>
        private void RestWhenIdle(SettlerController s, string status)
        {
            _idleStatus = status;
            if (!s.WaitAtSeat(status))
            {
                s.ReturnHomeIfIdle();
                s.SetStatus(status);
            }
        }

        /// <summary>
        /// Yields nothing when the marker has no crop, only the configured crop when it has no
        /// cycle partner, and otherwise both. The partner comes first when the marker's
        /// CombinedPartnerNext flag is set.
        /// </summary>
        private static IEnumerable<FarmCrop> PlantingCrops(FarmMarker marker)
        {
            FarmCrop configured = marker?.Crop;
            if (configured == null)
            {
                yield break;
            }

            FarmCrop partner = FarmCropCatalog.CyclePartner(configured);
            if (partner == null)
            {
                yield return configured;
                yield break;
            }

            if (marker.CombinedPartnerNext)
            {
                yield return partner;
                yield return configured;
                yield break;
            }

            yield return configured;
            yield return partner;
        }

        /// <summary>
        /// True for a crop in the marker's cycle that is not the configured crop itself, compared
        /// by plant prefab name.
        /// </summary>
        private static bool IsCyclePartner(FarmMarker marker, FarmCrop crop)
        {
            FarmCrop configured = marker?.Crop;
            return configured != null && crop != null
                && configured.PlantPrefabName != crop.PlantPrefabName
                && FarmCropCatalog.IsCycleCrop(configured, crop);
        }

        /// <summary>
        /// A partner on a marker that is not running the combined cycle. Such crops are planted
        /// only while NeedsCyclePartner returns true.
        /// </summary>
        private static bool IsRecoveryPartner(FarmMarker marker, FarmCrop crop)
        {
            return IsCyclePartner(marker, crop) && !marker.CombinedCycle;
        }

        /// <summary>
        /// Adds the configured crop's seed stock across inventory, storage and drawers to the
        /// partner plants on the field times the partner's yield (at least 1). It returns true when
        /// that total is at or below the reserve. Example: reserve 10, stock 4, two pending
        /// partners with yield 3 gives 4 + 6 = 10, which is true.
        /// </summary>
        private static bool NeedsCyclePartner(
            SettlerController s,
            Container storage,
            FarmMarker marker,
            FarmCrop partner
        )
        {
            FarmCrop current = marker?.Crop;
            if (!IsCyclePartner(marker, partner) || current == null)
            {
                return false;
            }

            int reserve = Mathf.Max(0, HfConfig.FarmSeedReserve.Value);
            int currentStock = s.InventoryItemCount(current.SeedSharedName)
                               + s.StorageItemCount(storage, current.SeedSharedName)
                               + ItemDrawerBridge.SupplyCount(s, current.SeedSharedName);
            int pendingUnits = PendingCropCount(marker, partner) * Mathf.Max(1, partner.YieldAmount);
            return currentStock + pendingUnits <= reserve;
        }

        /// <summary>
        /// A target of 0 or less means no limit, so planting continues. Results are cached per
        /// permission key for five seconds, because counting scans storage, drawers and physics
        /// overlaps.
        /// </summary>
        private bool StockTargetReached(
            SettlerController s,
            Container storage,
            FarmMarker marker,
            List<FarmMarker> allowedMarkers
        )
        {
            FarmCrop selected = marker?.Crop;
            int target = s.FarmerStockTarget(selected);
            if (selected == null || target <= 0)
            {
                return false;
            }

            string familyKey = FarmCropCatalog.PermissionKey(selected);
            if (_stockCacheUntil.TryGetValue(familyKey, out float cacheUntil) && Time.time < cacheUntil
                && _stockCacheReached.TryGetValue(familyKey, out bool cached))
            {
                return cached;
            }

            FarmCrop product = FarmCropCatalog.PermissionRepresentative(selected);
            if (product == null)
            {
                return false;
            }

            // Stock counts every drop name of the family's representative crop held in storage,
            // drawers and inventory. Pending counts that crop's plants on every allowed marker of
            // the same family, times its yield. Example: target 50, stock 40, two markers with 3
            // plants each, yield 2 gives 40 + 12 = 52, so the target is reached.
            int stock = product.DropSharedNames.Sum(sharedName => s.StorageItemCount(storage, sharedName)
                                                                 + ItemDrawerBridge.SupplyCount(s, sharedName)
                                                                 + s.InventoryItemCount(sharedName));
            int pending = allowedMarkers
                .Where(candidate => candidate?.Crop != null
                                    && FarmCropCatalog.PermissionKey(candidate.Crop) == familyKey)
                .Sum(candidate => PendingCropCount(candidate, product) * Mathf.Max(1, product.YieldAmount));
            bool reached = stock + pending >= target;
            _stockCacheUntil[familyKey] = Time.time + 5f;
            _stockCacheReached[familyKey] = reached;
            return reached;
        }

        /// <summary>
        /// Counts growing plants and mature pickables of the crop within the marker radius plus 1,
        /// including trigger colliders. Collecting root instance ids means an object with several
        /// colliders counts once.
        /// </summary>
        private static int PendingCropCount(FarmMarker marker, FarmCrop crop)
        {
            if (marker == null || crop == null)
            {
                return 0;
            }

            HashSet<int> roots = new HashSet<int>();
            foreach (Collider collider in Physics.OverlapSphere(marker.Position, marker.Radius + 1f,
                         CropQueryMask, QueryTriggerInteraction.Collide))
            {
                if (collider == null)
                {
                    continue;
                }

                Plant plant = collider.GetComponentInParent<Plant>();
                if (plant != null && MatchesGrowingCrop(plant, crop))
                {
                    roots.Add(plant.transform.root.gameObject.GetInstanceID());
                }

                Pickable pickable = collider.GetComponentInParent<Pickable>();
                if (pickable != null && MatchesCrop(pickable, crop))
                {
                    roots.Add(pickable.transform.root.gameObject.GetInstanceID());
                }
            }

            return roots.Count;
        }

        /// <summary>
        /// Matches by the cleaned name of either the plant's own object or its root object.
        /// </summary>
        private static bool MatchesGrowingCrop(Plant plant, FarmCrop crop)
        {
            if (plant == null || crop == null)
            {
                return false;
            }

            string self = FarmCropCatalog.CleanPrefabName(plant.gameObject.name);
            string root = FarmCropCatalog.CleanPrefabName(plant.transform.root.name);
            return self == crop.PlantPrefabName || root == crop.PlantPrefabName;
        }

        /// <summary>
        /// Spawns the crop's prefab at the point with a random yaw. It returns false and removes
        /// the object when the network view is missing or invalid, or when the object lacks the
        /// component its crop kind needs.
        /// </summary>
        private static bool CreatePlant(SettlerController s, FarmCrop crop, Vector3 point)
        {
            if (crop?.PlantPrefab == null || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject go = Object.Instantiate(crop.PlantPrefab, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Plant plant = go != null ? go.GetComponent<Plant>() : null;
            Pickable pickable = go != null ? go.GetComponentInChildren<Pickable>(true) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null && pickable != null)
            {
                view = pickable.GetComponent<ZNetView>();
            }

            if (view == null || !view.IsValid() || (crop.IsWildRenewable ? pickable == null : plant == null))
            {
                if (go != null)
                {
                    Object.Destroy(go);
                }

                return false;
            }

            // A wild renewable crop is placed as an already-picked pickable, with the current
            // network time as its picked time.
            if (crop.IsWildRenewable)
            {
                pickable.SetEnabled(true);
                pickable.SetPicked(true);
                if (ZNet.instance != null)
                {
                    pickable.m_pickedTime = ZNet.instance.GetTime().Ticks;
                }
            }
            else
            {
                // A normal plant must report Healthy after this update. Otherwise it is removed
                // through its now-valid network view and the planting counts as failed.
                plant.UpdateHealth(10d);
                if (plant.GetStatus() != Plant.Status.Healthy)
                {
                    view.Destroy();
                    return false;
                }
            }

            // The plant is credited to the settlement owner when the prefab has a Piece.
            Piece piece = go.GetComponent<Piece>();
            piece?.SetCreator(s.SettlementOwnerId);
            return true;
        }

        /// <summary>
        /// Walks a square grid aligned with the marker's right and forward axes and returns the
        /// first point that passes every check, or null. Example: radius 6 and grow radius 0.5 give
        /// spacing max(1.15, 1.075) = 1.15 and 6 steps, so 13 by 13 points are tested.
        /// </summary>
        private static Vector3? FindPlantPoint(FarmMarker marker, FarmCrop crop)
        {
            Plant plant = crop.PlantPrefab.GetComponent<Plant>();
            if (plant == null && !crop.IsWildRenewable)
            {
                return null;
            }

            float spacing = Mathf.Max(1.15f, crop.GrowRadius * 2.15f);
            int steps = Mathf.CeilToInt(marker.Radius / spacing);
            Plant[] plants = SceneObjectCache.Get<Plant>(0.5f);
            Pickable[] pickables = SceneObjectCache.Get<Pickable>(0.5f);
            for (int x = -steps; x <= steps; x++)
            {
                for (int z = -steps; z <= steps; z++)
                {
                    Vector3 offset = new Vector3(z * spacing, 0f, x * spacing);
                    // This skips points within 1.2 units of the centre, and points too close to
                    // the rim for the plant to fit inside the radius.
                    if (offset.magnitude < 1.2f
                        || offset.magnitude > marker.Radius - spacing * 0.35f)
                    {
                        continue;
                    }

                    Vector3 point = marker.Position + marker.transform.right * offset.x + marker.transform.forward * offset.z;
                    Heightmap heightmap = Heightmap.FindHeightmap(point);
                    if (heightmap == null || !heightmap.GetWorldHeight(point, out float height))
                    {
                        continue;
                    }

                    point.y = height;
                    // Wild renewable crops without a Plant component skip the cultivated-ground
                    // and biome checks.
                    if (plant != null && plant.m_needCultivatedGround && !heightmap.IsCultivated(point))
                    {
                        continue;
                    }

                    Heightmap.Biome biome = heightmap.GetBiome(point, 0.02f, false);
                    if (plant != null && plant.m_biome != Heightmap.Biome.None && (plant.m_biome & biome) == 0)
                    {
                        continue;
                    }

                    // Any plant or pickable closer than 92% of the spacing rules the point out,
                    // whatever its crop or state.
                    if (plants.Any(candidate => candidate != null
                            && Vector3.Distance(candidate.transform.position, point) < spacing * 0.92f)
                        || pickables.Any(candidate => candidate != null
                            && Vector3.Distance(candidate.transform.position, point) < spacing * 0.92f))
                    {
                        continue;
                    }

                    if (!HasVanillaGrowSpace(point, plant != null ? plant.m_growRadius : crop.GrowRadius))
                    {
                        continue;
                    }

                    // Points whose cover check, taken half a unit above the ground, reports them
                    // as covered are rejected.
                    Cover.GetCoverForPoint(point + Vector3.up * 0.5f, out _, out bool covered,
                        0.5f);
                    if (covered)
                    {
                        continue;
                    }

                    return point;
                }
            }

            return null;
        }

        /// <summary>
        /// Only Healthy Plant components found directly on overlapping colliders block the spot.
        /// The radius is clamped to at least 0.1.
        /// </summary>
        private static bool HasVanillaGrowSpace(Vector3 point, float radius)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            foreach (Collider collider in Physics.OverlapSphere(point, Mathf.Max(0.1f, radius), mask,
                         QueryTriggerInteraction.Ignore))
            {
                Plant blocker = collider != null ? collider.GetComponent<Plant>() : null;
                if (blocker != null && blocker.GetStatus() == Plant.Status.Healthy)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the nearest valid drop by 3D distance whose whole stack fits in the inventory.
        /// </summary>
        private static ItemDrop FindFarmDrop(SettlerController s, List<FarmMarker> markers)
        {
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (!ValidDrop(drop, markers) || s.Inv == null || !s.Inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                {
                    continue;
                }

                float dist = s.DistanceTo3D(drop.transform.position);
                if (dist < bestDist)
                {
                    best = drop;
                    bestDist = dist;
                }
            }

            return best;
        }

        /// <summary>
        /// A drop counts when it lies within the marker radius plus 4 units of some marker, so
        /// items scattered just past the edge are collected. Its cleaned prefab name must also be
        /// among the drop names of a crop in that marker's cycle.
        /// </summary>
        private static bool ValidDrop(ItemDrop drop, List<FarmMarker> markers)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData == null)
            {
                return false;
            }

            string prefabName = FarmCropCatalog.CleanPrefabName(drop.m_itemData.m_dropPrefab != null
                ? drop.m_itemData.m_dropPrefab.name
                : drop.gameObject.name);
            return markers.Any(marker => marker?.Crop != null
                                         && Vector3.Distance(drop.transform.position, marker.Position)
                                         <= marker.Radius + 4f
                                         && FarmCropCatalog.All().Any(crop => FarmCropCatalog.IsCycleCrop(marker.Crop, crop)
                                             && crop.DropPrefabNames.Contains(prefabName)));
        }

        /// <summary>
        /// Returns the nearest pickable crop inside any marker's radius that belongs to that
        /// marker's cycle. On equal distance the earlier marker and pickable are kept, because the
        /// comparison is strict.
        /// </summary>
        private static void FindMatureCrop(
            SettlerController s,
            List<FarmMarker> markers,
            out Pickable best,
            out FarmMarker bestMarker
        )
        {
            best = null;
            bestMarker = null;
            float bestDist = float.MaxValue;
            Pickable[] pickables = SceneObjectCache.Get<Pickable>(0.5f);
            foreach (FarmMarker marker in markers)
            {
                foreach (Pickable pickable in pickables)
                {
                    if (pickable == null || !pickable.CanBePicked() || !MatchesCropFamily(pickable, marker.Crop)
                        || Vector3.Distance(pickable.transform.position, marker.Position) > marker.Radius)
                    {
                        continue;
                    }

                    float distance = s.DistanceTo3D(pickable.transform.position);
                    if (distance < bestDist)
                    {
                        best = pickable;
                        bestMarker = marker;
                        bestDist = distance;
                    }
                }
            }
        }

        /// <summary>
        /// Matches if the cleaned name of the object or its root is one of the crop's mature prefab
        /// names.
        /// </summary>
        private static bool MatchesCrop(Pickable pickable, FarmCrop crop)
        {
            if (pickable == null || crop == null)
            {
                return false;
            }

            string self = FarmCropCatalog.CleanPrefabName(pickable.gameObject.name);
            string root = FarmCropCatalog.CleanPrefabName(pickable.transform.root.name);
            return crop.MaturePrefabNames.Contains(self) || crop.MaturePrefabNames.Contains(root);
        }

        private static bool MatchesCropFamily(Pickable pickable, FarmCrop configured)
        {
            return FarmCropCatalog.All().Any(
                crop => FarmCropCatalog.IsCycleCrop(configured, crop) && MatchesCrop(pickable, crop));
        }

        /// <summary>
        /// Uses the dedicated farm-cargo storage when one resolves, and otherwise the given
        /// storage. Every path returns true, so each caller ends its tick here.
        /// </summary>
        private bool HaulHarvest(SettlerController s, Container storage)
        {
            storage = s.ResolveFarmCargoStorage() ?? storage;
            if (!s.CanReachStorage(storage.gameObject))
            {
                // After a blocked path, the settler holds for 15 seconds before trying to path to
                // storage again.
                if (Time.time < _storageGiveUpUntil)
                {
                    s.Hold();
                    s.SetStatus("$hf_status_storage_unreachable");
                    return true;
                }

                s.ApproachStorage(storage.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    _storageGiveUpUntil = Time.time + 15f;
                    s.Hold();
                    s.SetStatus("$hf_status_storage_unreachable");
                    return true;
                }

                s.SetStatus("$hf_status_farmer_deposit");
                return true;
            }

            _storageGiveUpUntil = 0f;
            s.Hold();
            s.DepositFarmCargo(storage);
            s.SetStatus("$hf_status_farmer_deposit");
            return true;
        }

        /// <summary>
        /// Walks to the nearest crafting station, then waits 2.5 seconds there before repairing
        /// every tool. A blocked path returns false and blocks repair attempts for 30 seconds.
        /// </summary>
        private bool RepairTick(SettlerController s)
        {
            if (Time.time < _repairGiveUpUntil)
            {
                return false;
            }

            CraftingStation station = s.FindNearestCraftingStation();
            if (station == null)
            {
                return false;
            }

            if (s.DistanceTo(station.transform.position) > 2.5f)
            {
                s.GoTo(station.transform.position, 2f, true);
                if (s.Ai.PathBlocked)
                {
                    _repairGiveUpUntil = Time.time + 30f;
                    return false;
                }

                // Leaving the station resets the wait, so it starts again on arrival. Example:
                // arriving at time 100 sets ready at 102.5, and the repair happens on the first
                // tick at or after that.
                _repairReadyAt = 0f;
                s.SetStatus("$hf_status_repair");
                return true;
            }

            s.Hold();
            if (_repairReadyAt <= 0f)
            {
                _repairReadyAt = Time.time + 2.5f;
            }
            else if (Time.time >= _repairReadyAt)
            {
                s.RepairAllTools();
                _repairReadyAt = 0f;
            }

            s.SetStatus("$hf_status_repair");
            return true;
        }

        /// <summary>
        /// Two caches keyed by crop-family permission key: one holds the expiry time, the other the
        /// cached result. Both are always cleared together.
        /// </summary>
        private readonly Dictionary<string, float> _stockCacheUntil = new Dictionary<string, float>();
        private readonly Dictionary<string, bool> _stockCacheReached = new Dictionary<string, bool>();
        /// <summary>
        /// Layers searched when counting pending crops on a field.
        /// </summary>
        private static readonly int CropQueryMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        private void InvalidateStockCache()
        {
            _stockCacheUntil.Clear();
            _stockCacheReached.Clear();
        }

        /// <summary>
        /// Current plant target. All three fields are set and cleared together.
        /// </summary>
        private FarmMarker _plantMarker;
        private FarmCrop _plantCrop;
        private Vector3? _plantPoint;
        private Pickable _harvestTarget;
        private FarmMarker _harvestMarker;
        private ItemDrop _dropTarget;
        /// <summary>
        /// Time before which Tick does not scan for new targets.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Status shown while resting between scans. It is null while working.
        /// </summary>
        private string _idleStatus;
        /// <summary>
        /// Time the station repair finishes. Zero means the wait has not started.
        /// </summary>
        private float _repairReadyAt;
        private float _repairGiveUpUntil;
        private float _storageGiveUpUntil;

        /// <summary>
        /// Clears only the plant target. Harvest and drop targets stay.
        /// </summary>
        private void ClearPlantTarget()
        {
            _plantMarker = null;
            _plantCrop = null;
            _plantPoint = null;
        }

        /// <summary>
        /// Drops all three target kinds. Timers, the idle status and the stock cache are not
        /// touched.
        /// </summary>
        private void ClearTargets()
        {
            ClearPlantTarget();
            _harvestTarget = null;
            _harvestMarker = null;
            _dropTarget = null;
        }
    }
}
