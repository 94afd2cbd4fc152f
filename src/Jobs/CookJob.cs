/*
 * Drives a settler that tends cooking stations. Each Tick it first keeps servicing any active
 * station task, then picks up nearby food drops, then carries farm cargo to storage, and only
 * after that scans for new station work on a timer; if none of these apply, it sits or returns
 * home with a status. A task is taking a finished item, loading raw food or adding fuel.
 * ServiceStation fetches the needed item from settlement storage or a drawer, walks to the
 * station, then dispatches by task. A static reservation map keyed by station instance id, shared
 * by all CookJob instances, keeps two cooks off one station; Begin takes it and ClearTask releases
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk.Jobs
{
    internal sealed class CookJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Cook;

        /// <summary>
        /// None means no station work; each other value selects one branch of the switches in
        /// ServiceStation, StillNeeded and StatusForTask.
        /// </summary>
        private enum Task
        {
            None,
            TakeDone,
            LoadFood,
            AddFuel
        }

        /// <summary>
        /// Seconds between station scans in Tick; ServiceStation can push the next scan later (5 or
        /// 8 seconds) after a failure.
        /// </summary>
        private const float ScanInterval = 1.5f;
        private const float UseReach = 2.8f;
        /// <summary>
        /// A station is a fuel candidate only at or below this fraction of its maximum, e.g. max
        /// fuel 10 means fuel of 3.5 or less.
        /// </summary>
        private const float FuelLowFraction = 0.35f;
        /// <summary>
        /// Caps one fetch from storage: with 7 items still to add, 5 are withdrawn now and the rest
        /// on a later fetch.
        /// </summary>
        private const int MaxCarryBatch = 5;

        /// <summary>
        /// Shared by every CookJob; the key is the station GameObject's instance id, and only the
        /// owning job removes its entry in ClearTask.
        /// </summary>
        private static readonly Dictionary<int, CookJob> Reservations = new Dictionary<int, CookJob>();

        private Task _task = Task.None;
        private CookingStation _station;
        private ItemDrawerBridge.Target _sourceDrawer;
        /// <summary>
        /// Zero means this job holds no reservation.
        /// </summary>
        private int _reservedId;
        /// <summary>
        /// Shared item name, used for inventory and storage lookups; _itemPrefabName is what
        /// RPC_AddItem receives.
        /// </summary>
        private string _itemName;
        private string _itemPrefabName;
        /// <summary>
        /// Items still to add in the current task; set by Begin to at least 1 and decremented once
        /// per RPC sent.
        /// </summary>
        private int _remaining;
        private ItemDrop _dropTarget;
        private float _nextScan;
        /// <summary>
        /// Earliest time the next done-item RPC may be sent.
        /// </summary>
        private float _takeCooldown;
        /// <summary>
        /// Chooses the no-food status over the idle status when Tick has nothing to do.
        /// </summary>
        private bool _lastScanMissingFood;

        public void Enter(SettlerController s)
        {
            ClearTask();
            _dropTarget = null;
            // Zero makes the first Tick scan for stations at once.
            _nextScan = 0f;
            _lastScanMissingFood = false;
        }

        public void Exit(SettlerController s)
        {
            s.StopWaitingSit();
            // Releases any station reservation so other cooks can take it.
            ClearTask();
            _dropTarget = null;
        }

        public void Tick(SettlerController s)
        {
            // Prefers the first intake storage, falling back to the general storage; when both are
            // null, hauling is skipped and the no-storage status is shown.
            Container storage = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            if (_task != Task.None)
            {
                s.StopWaitingSit();
                // A false result means the task can't go on; it is cleared and the rest of Tick
                // still runs this frame.
                if (ServiceStation(s, storage))
                    return;
                ClearTask();
            }

            // Order is fixed: drop pickup, then hauling cargo, then scanning; each earlier step
            // that returns true blocks the later ones for this tick.
            if (PursueDrop(s))
                return;

            if (storage != null && s.FarmCargoCount() > 0 && HaulFood(s, storage))
                return;

            if (Time.time >= _nextScan)
            {
                // Set before scanning, so a scan that finds nothing waits a full interval; any
                // later delay set inside ServiceStation overrides it.
                _nextScan = Time.time + ScanInterval;
                if (TryFindTask(s, storage))
                {
                    s.StopWaitingSit();
                    // Called at once so the settler starts moving this tick; its result is not
                    // checked here, and a failing task is cleared by the next Tick's
                    // ServiceStation call.
                    ServiceStation(s, storage);
                    return;
                }
            }

            string status = storage == null
                ? "$hf_status_no_storage"
                : _lastScanMissingFood ? "$hf_status_cook_no_food" : "$hf_status_cook_idle";
            // Sitting at a seat takes precedence; only when WaitAtSeat declines does the settler
            // head home.
            if (s.WaitAtSeat(status))
                return;
            s.ReturnHomeIfIdle();
            s.SetStatus(status);
        }

        private bool PursueDrop(SettlerController s)
        {
            // The target is renewed when missing or its network view is gone; a fresh target makes
            // the settler hold still this tick.
            if (_dropTarget == null || _dropTarget.m_nview == null || !_dropTarget.m_nview.IsValid())
            {
                _dropTarget = s.FindNearestFoodDrop();
                if (_dropTarget != null)
                    s.Hold();
            }
            if (_dropTarget == null)
                return false;

            s.StopWaitingSit();
            Vector3 drop = _dropTarget.transform.position;
            // Within 2.5 units it tries the pickup; a failed pickup blacklists the drop, and the
            // target is cleared either way so the forced rescan picks the next one.
            if (s.DistanceTo3D(drop) <= 2.5f)
            {
                s.Hold();
                if (!s.TryPickup(_dropTarget, true))
                    s.BlacklistDrop(_dropTarget);
                _dropTarget = null;
                s.ForceDropScan();
                s.SetStatus("$hf_status_cook_collect");
                return true;
            }

            // Runs when the drop is more than 8 units away.
            s.GoTo(drop, 1.2f, s.DistanceTo(drop) > 8f);
            if (s.Ai.PathBlocked)
            {
                // A blocked path blacklists the drop and returns false, letting Tick fall through
                // to hauling or scanning.
                s.BlacklistDrop(_dropTarget);
                _dropTarget = null;
                return false;
            }
            s.SetStatus("$hf_status_cook_collect");
            return true;
        }

        /// <summary>
        /// Always returns true, so while cargo is carried and storage exists, Tick never reaches
        /// the station scan.
        /// </summary>
        private bool HaulFood(SettlerController s, Container storage)
        {
            if (!s.CanReachStorage(storage.gameObject))
            {
                s.ApproachStorage(storage.gameObject);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                    s.SetStatus("$hf_status_storage_unreachable");
                    return true;
                }
                s.SetStatus("$hf_status_cook_deposit");
                return true;
            }

            s.Hold();
            s.DepositFarmCargo(storage);
            s.SetStatus("$hf_status_cook_deposit");
            return true;
        }

        /// <summary>
        /// Returns true while the task is progressing, including while walking; false tells Tick to
        /// clear it. The first check drops tasks whose station is gone, inactive, invalid or no
        /// longer needs the work.
        /// </summary>
        private bool ServiceStation(SettlerController s, Container storage)
        {
            if (_station == null || !_station.gameObject.activeInHierarchy || _station.m_nview == null
                || !_station.m_nview.IsValid() || !StillNeeded())
            {
                return false;
            }

            // Fetching happens only for load and fuel tasks, and only when the settler carries
            // none of the item.
            if (_task != Task.TakeDone && s.InventoryItemCount(_itemName) <= 0)
            {
                // Settlement storage wins over a drawer; a cached drawer is kept until it no
                // longer holds the item.
                Container source = SettlementStorage.FindSupply(s, storage, _itemName);
                if (source != null)
                {
                    _sourceDrawer = null;
                }
                else if (_sourceDrawer == null || !_sourceDrawer.Holds(_itemName))
                {
                    _sourceDrawer = ItemDrawerBridge.FindSupply(s, _itemName);
                }
                if (source == null && _sourceDrawer == null)
                {
                    // Only a load task reports missing food, so running out of fuel keeps the idle
                    // status.
                    _lastScanMissingFood = _task == Task.LoadFood;
                    return false;
                }

                // Storage and drawers use different reach checks; a drawer counts as reachable
                // within 3.55 units.
                bool sourceReachable = source != null
                    ? s.CanReachStorage(source.gameObject)
                    : ItemDrawerBridge.CanReach(s, _sourceDrawer, 3.55f);
                if (!sourceReachable)
                {
                    GameObject sourceTarget = source != null ? source.gameObject : _sourceDrawer.GameObject;
                    if (source != null)
                        s.ApproachStorage(sourceTarget);
                    else
                        s.Approach(sourceTarget, 1.68f);
                    if (s.Ai.PathBlocked)
                    {
                        // A blocked path delays the next scan by 8 seconds before the task is
                        // dropped.
                        _nextScan = Time.time + 8f;
                        return false;
                    }
                    s.SetStatus("$hf_status_cook_fetch");
                    return true;
                }

                s.Hold();
                // Example: 3 items remaining gives 3; 9 remaining gives 5.
                int amount = Mathf.Clamp(_remaining, 1, MaxCarryBatch);
                int moved = source != null
                    ? s.WithdrawFromStorage(source, _itemName, amount, false)
                    : ItemDrawerBridge.Withdraw(s.Inv, _sourceDrawer, _itemName, amount);
                // If nothing moved, the task is dropped and the next scan waits 5 seconds.
                if (moved <= 0)
                {
                    _lastScanMissingFood = _task == Task.LoadFood;
                    _nextScan = Time.time + 5f;
                    return false;
                }
            }

            if (!s.CanInteractWith(_station.gameObject, UseReach))
            {
                s.Approach(_station.gameObject, 2.24f);
                if (s.Ai.PathBlocked)
                {
                    _nextScan = Time.time + 8f;
                    return false;
                }
                // Status while walking comes from the task type.
                s.SetStatus(StatusForTask());
                return true;
            }

            s.Hold();
            switch (_task)
            {
                case Task.TakeDone:
                    return TakeDoneItem(s);
                case Task.LoadFood:
                    return AddFood(s);
                case Task.AddFuel:
                    return AddFuel(s);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends one removal request at most every 0.6 seconds and keeps the task until the station
        /// reports no finished item.
        /// </summary>
        private bool TakeDoneItem(SettlerController s)
        {
            if (Time.time < _takeCooldown)
            {
                s.SetStatus("$hf_status_cook_take");
                return true;
            }
            _takeCooldown = Time.time + 0.6f;
            _station.m_nview.InvokeRPC("RPC_RemoveDoneItem", s.Position, 1);
            s.ForceDropScan();
            s.SetStatus("$hf_status_cook_take");
            // The task ends as soon as the station reports no finished item left.
            if (!_station.HaveDoneItem())
                ClearTask();
            return true;
        }

        /// <summary>
        /// Ends the task when the station has no free slot.
        /// </summary>
        private bool AddFood(SettlerController s)
        {
            if (_station.GetFreeSlot() < 0)
            {
                ClearTask();
                return false;
            }

            // Failing to consume keeps the task; on the next Tick the empty inventory makes
            // ServiceStation fetch again.
            if (!s.ConsumeInventoryItem(_itemName))
                return true;

            _station.m_nview.InvokeRPC("RPC_AddItem", _itemPrefabName);
            _remaining--;
            s.SetStatus("$hf_status_cook_load");
            // Ends when the batch is used up or the station fills, whichever comes first.
            if (_remaining <= 0 || _station.GetFreeSlot() < 0)
                ClearTask();
            return true;
        }

        /// <summary>
        /// Unlike AddFood, no capacity is checked here; the task ends when _remaining reaches zero
        /// or when StillNeeded fails.
        /// </summary>
        private bool AddFuel(SettlerController s)
        {
            if (!s.ConsumeInventoryItem(_itemName))
                return true;
            _station.m_nview.InvokeRPC("RPC_AddFuel");
            _remaining--;
            s.SetStatus("$hf_status_cook_fuel");
            if (_remaining <= 0)
                ClearTask();
            return true;
        }

        /// <summary>
        /// Rechecked every service tick; a fuel task stays needed while fuel is at most max minus
        /// 1, e.g. max 10 with fuel 9 still needs fuel, fuel 9.5 does not.
        /// </summary>
        private bool StillNeeded()
        {
            switch (_task)
            {
                case Task.TakeDone:
                    return _station.HaveDoneItem();
                case Task.LoadFood:
                    return _station.GetFreeSlot() >= 0 && FireReady(_station);
                case Task.AddFuel:
                    return _station.m_useFuel && _station.GetFuel() <= _station.m_maxFuel - 1f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks the nearest reservable managed station for each kind of work, then prefers taking
        /// done items, then loading food, then fuel. A station holding a done item is considered
        /// for nothing else.
        /// </summary>
        private bool TryFindTask(SettlerController s, Container storage)
        {
            _lastScanMissingFood = false;
            List<Container> storages = SettlementStorage.Managed(s);
            CookingStation bestDone = null;
            float bestDoneDistance = float.MaxValue;
            CookingStation bestFood = null;
            float bestFoodDistance = float.MaxValue;
            string rawFoodName = null;
            string rawFoodPrefab = null;
            int batch = 0;
            CookingStation bestFuel = null;
            float bestFuelDistance = float.MaxValue;
            string fuelName = null;
            int fuelBatch = 0;

            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>())
            {
                if (!IsManagedStation(s, station) || !CanReserve(station.gameObject))
                    continue;
                float distance = Vector3.Distance(s.Position, station.transform.position);
                if (station.HaveDoneItem())
                {
                    if (distance < bestDoneDistance)
                    {
                        bestDone = station;
                        bestDoneDistance = distance;
                    }
                    continue;
                }

                // The fuel check runs before the slot check, so one station can be both a fuel and
                // a food candidate; food then wins.
                if (station.m_useFuel && station.m_fuelItem != null && station.m_maxFuel > 0
                    && station.GetFuel() <= station.m_maxFuel * FuelLowFraction)
                {
                    string candidate = station.m_fuelItem.m_itemData.m_shared.m_name;
                    if (SettlementStorage.HasSupply(s, storages, candidate) && distance < bestFuelDistance)
                    {
                        bestFuel = station;
                        bestFuelDistance = distance;
                        fuelName = candidate;
                        // Example: max fuel 10 and current fuel 3.2 gives ceil(6.8) = 7 items.
                        fuelBatch = Mathf.Max(1,
                            Mathf.CeilToInt(station.m_maxFuel - station.GetFuel()));
                    }
                }

                if (station.GetFreeSlot() < 0 || !FireReady(station))
                    continue;
                ItemDrop food = FindRawFood(s, storages, station);
                if (food == null)
                {
                    // Set when any eligible station has no raw food in supply; cleared again below
                    // if another station gets a load task.
                    _lastScanMissingFood = true;
                    continue;
                }
                if (distance < bestFoodDistance)
                {
                    bestFood = station;
                    bestFoodDistance = distance;
                    rawFoodName = food.m_itemData.m_shared.m_name;
                    rawFoodPrefab = food.gameObject.name;
                    // Load as many items as there are empty slots, at least 1.
                    batch = FreeSlots(station);
                }
            }

            if (bestDone != null)
                return Begin(Task.TakeDone, bestDone, null, null, 1);
            if (bestFood != null)
            {
                _lastScanMissingFood = false;
                return Begin(Task.LoadFood, bestFood, rawFoodName, rawFoodPrefab, batch);
            }
            // Fuel is chosen only when no done item and no food task exists.
            return bestFuel != null && Begin(Task.AddFuel, bestFuel, fuelName, null, fuelBatch);
        }

        /// <summary>
        /// Returns the first conversion input, in the station's list order, that managed storage
        /// can supply.
        /// </summary>
        private static ItemDrop FindRawFood(SettlerController s, List<Container> storages,
            CookingStation station)
        {
            if (station.m_conversion == null)
                return null;
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion?.m_from == null || conversion.m_from.m_itemData == null)
                    continue;
                if (SettlementStorage.HasSupply(s, storages, conversion.m_from.m_itemData.m_shared.m_name))
                    return conversion.m_from;
            }
            return null;
        }

        private static int FreeSlots(CookingStation station)
        {
            int count = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                station.GetSlot(i, out string item, out float _, out CookingStation.Status _);
                if (string.IsNullOrEmpty(item))
                    count++;
            }
            // A station with no empty slot still yields 1, e.g. 0 empty slots gives a batch of 1.
            return Mathf.Max(1, count);
        }

        private static bool FireReady(CookingStation station)
        {
            // Fire is required only when the station asks for it, and fuel stations need at least
            // one unit.
            return (!station.m_requireFire || station.IsFireLit())
                && (!station.m_useFuel || station.GetFuel() >= 1f);
        }

        private static bool IsManagedStation(SettlerController s, CookingStation station)
        {
            // Stations outside the settler's work radius around home are skipped.
            if (station == null || station.m_nview == null || !station.m_nview.IsValid()
                || !station.gameObject.activeInHierarchy
                || Vector3.Distance(station.transform.position, s.Home) > s.WorkRadius)
            {
                return false;
            }
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            // Only pieces placed by a player whose position passes the access check count.
            return piece != null && piece.IsPlacedByPlayer()
                && PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
        }

        private bool Begin(Task task, CookingStation station, string sharedName, string prefabName,
            int amount)
        {
            // Reserve clears any previous task first, releasing its reservation, so the fields
            // below start fresh.
            if (!Reserve(station.gameObject))
                return false;
            _task = task;
            _station = station;
            _itemName = sharedName;
            _itemPrefabName = prefabName;
            _remaining = Mathf.Max(1, amount);
            _dropTarget = null;
            Diagnostics.Log($"Hearthfolk[cook]: task={task} item={sharedName} amount={_remaining}");
            return true;
        }

        private void ClearTask()
        {
            if (_reservedId != 0)
            {
                // Removes the entry only when this job owns it, so another cook's reservation of
                // the same id survives.
                if (Reservations.TryGetValue(_reservedId, out CookJob owner) && owner == this)
                    Reservations.Remove(_reservedId);
                _reservedId = 0;
            }
            _task = Task.None;
            _station = null;
            _itemName = null;
            _itemPrefabName = null;
            _sourceDrawer = null;
            _remaining = 0;
        }

        private bool CanReserve(GameObject target)
        {
            int id = target.GetInstanceID();
            // A station is free when it has no entry, its owner is null, or this job already holds
            // it.
            return !Reservations.TryGetValue(id, out CookJob owner) || owner == null || owner == this;
        }

        private bool Reserve(GameObject target)
        {
            if (!CanReserve(target))
                return false;
            ClearTask();
            _reservedId = target.GetInstanceID();
            Reservations[_reservedId] = this;
            return true;
        }

        /// <summary>
        /// Status shown while the settler walks toward the station.
        /// </summary>
        private string StatusForTask()
        {
            switch (_task)
            {
                case Task.TakeDone:
                    return "$hf_status_cook_take";
                case Task.LoadFood:
                    return "$hf_status_cook_load";
                case Task.AddFuel:
                    return "$hf_status_cook_fuel";
                default:
                    return "$hf_status_cook_idle";
            }
        }
    }
}
