/*
 * Runs the caretaker role as a per-tick job. Each Tick walks a fixed priority list: mend a broken
 * hammer at a crafting station, continue a committed service, return sorted cargo, pick up loose
 * drops, haul carried items to storage, and only then, at most every two seconds, scan for new
 * work. A scan ranks damaged pieces first, then smelter fuel and ore, then fires, then intake
 * sorting, and keeps the lowest score within each stage. The winner is reserved in a static table
 * shared by all caretakers, so later scans skip it until it is released. The chosen service lives
 * in instance fields until ClearService resets them and drops the reservation. Unreachable
 * repairs, sources and storage go on timed cooldowns so the loop moves on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk.Jobs
{
    // Maintains the settlement without any player prompting:
    //   1. Collect loose output and put personal carry back into the
    //      settlement storage.
    //   2. Service one nearby job at a time -- repair settlement built
    //      damage (with a hammer the settler carries), sort the intake
    //      storage into other chests and drawers, top up a fire that is
    //      running low, and keep a smelter fuelled and loaded. A fetch is
    //      a whole trip (supplies in hand, drop in, back) committed to
    //      its target; a job whose route is blocked is left for a while.
    //   3. With nothing to do, sit back down.
    internal sealed class CaretakerJob : ISettlerJob
    {
        /// <summary>
        /// The kind of job the caretaker is committed to. None means no service is active, and
        /// TaskForService maps each other value to the setting that must stay enabled for the job
        /// to continue.
        /// </summary>
        private enum ServiceKind
        {
            None,
            StructureRepair,
            ChestSort,
            ItemDrawerSort,
            FireplaceFuel,
            SmelterFuel,
            SmelterInput
        }

        /// <summary>
        /// Seconds between scans for new work. Tick moves _nextScan forward by this each time it
        /// scans, and failure paths in ServiceTarget push it further, by 5 s or 8 s.
        /// </summary>
        private const float ScanInterval = 2f;
        /// <summary>
        /// Reach passed to CanInteractWith for service targets. Drawer reach checks add 0.75 to it,
        /// giving 3.55.
        /// </summary>
        private const float UseReach = 2.8f;
        // A fire or machine is serviced before it actually goes out.
        private const float LowFraction = 0.35f;
        /// <summary>
        /// Top-ups aim for 75 % of capacity rather than full.
        /// </summary>
        private const float FillFraction = 0.75f;
        /// <summary>
        /// A piece is only picked for repair below 90 % health. Once picked, StillNeedsService
        /// keeps the job going until the piece is above 99.9 %.
        /// </summary>
        private const float RepairBelowFraction = 0.9f;
        /// <summary>
        /// Most fuel or ore taken per withdrawal; the rest comes in further trips. Sorting instead
        /// withdraws the whole remaining amount at once.
        /// </summary>
        private const int MaxCarryBatch = 5;

        /// <summary>
        /// Targets currently claimed, keyed by GameObject instance id and shared by every
        /// CaretakerJob. Reserve adds entries, and only the owning job removes its entry, in
        /// ClearService.
        /// </summary>
        private static readonly Dictionary<int, CaretakerJob> Reservations =
            new Dictionary<int, CaretakerJob>();

        // Pieces the repair pass could not reach after a full
        // approach attempt, keyed by instance id, value = time
        // the retry cooldown expires. Without this, an
        // unreachable damaged piece becomes the nearest forever
        // (it outranks everything) and the scan re-picks it every
        // interval, stranding the settler on a spot he can never
        // use.
        private static readonly Dictionary<int, float> RepairRetryAfter =
            new Dictionary<int, float>();

        /// <summary>
        /// One possible job found during a scan. A lower Score wins, and BeginService copies the
        /// other fields into the service fields.
        /// </summary>
        private struct Candidate
        {
            public GameObject Target;
            public Container SourceStorage;
            public ServiceKind Kind;
            public string ItemName;
            public string ItemPrefabName;
            public int ItemQuality;
            public string OrePrefabName;
            public ItemDrawerBridge.Target DrawerTarget;
            public int Amount;
            public float Score;
        }

        public SettlerRole Role
        {
            get { return SettlerRole.Caretaker; }
        }

        /// <summary>
        /// The active service, set from a Candidate in BeginService and reset in ClearService.
        /// _remaining counts the units still to deliver; reaching zero ends the service.
        /// </summary>
        private ServiceKind _serviceKind;
        private GameObject _serviceTarget;
        /// <summary>
        /// Instance id of the reserved target, 0 when there is none, so ClearService knows which
        /// entry to release.
        /// </summary>
        private int _reservedId;
        private string _itemName;
        private string _itemPrefabName;
        private int _itemQuality;
        private string _orePrefabName;
        private ItemDrawerBridge.Target _drawerTarget;
        /// <summary>
        /// Drawer used as a supply source for fuel or ore when no chest holds the item. It is not
        /// taken from the candidate; ServiceTarget looks it up when needed.
        /// </summary>
        private ItemDrawerBridge.Target _sourceDrawer;
        private Container _sourceStorage;
        private int _remaining;
        /// <summary>
        /// Loose item currently being collected by PursueOutput; cleared whenever a service starts.
        /// </summary>
        private ItemDrop _dropTarget;
        private float _nextScan;
        /// <summary>
        /// Results of the last scan, kept between scans so the idle status can say why nothing is
        /// being done.
        /// </summary>
        private bool _lastScanMissingSupplies;
        private bool _lastScanNeedsHammer;
        /// <summary>
        /// Labels for the first missing supply of a scan and the target that needed it, shown by
        /// MissingSupplyStatus.
        /// </summary>
        private string _missingSupplyLabel;
        private string _missingTargetLabel;
        /// <summary>
        /// Time when standing at the crafting station ends and tools get mended; 0 means the wait
        /// has not started.
        /// </summary>
        private float _toolRepairReadyAt;
        /// <summary>
        /// Cooldown ends: hammer repair after a blocked route to the station (30 s), walking back
        /// to unreachable storage (15 s), and retrying a sort return that deposited nothing (15 s).
        /// </summary>
        private float _toolRepairGiveUpUntil;
        private float _sortReturnGiveUpUntil;
        private float _sortReturnRetryAt;

        /// <summary>
        /// Clears the service, drop target and scan results, and sets _nextScan to 0 so the first
        /// Tick scans at once. The cooldown timers are kept as they are.
        /// </summary>
        public void Enter(SettlerController s)
        {
            ClearService();
            _dropTarget = null;
            _nextScan = 0f;
            _lastScanMissingSupplies = false;
            _lastScanNeedsHammer = false;
            _missingSupplyLabel = string.Empty;
            _missingTargetLabel = string.Empty;
        }

        /// <summary>
        /// Gets up from any seat and releases the reservation, so another caretaker's scan can take
        /// the target.
        /// </summary>
        public void Exit(SettlerController s)
        {
            s.StopWaitingSit();
            ClearService();
            _dropTarget = null;
        }

        /// <summary>
        /// Runs one step of the priority chain. A branch that returns true owns this tick; a branch
        /// that returns false lets the lower priorities run. StopWaitingSit is called before any
        /// real work.
        /// </summary>
        public void Tick(SettlerController s)
        {
            // The first intake storage serves as the deposit and supply storage; without any
            // intake storage, the general storage from ResolveStorage is used.
            List<Container> intakeStorages = s.ResolveIntakeStorages();
            Container storage = System.Linq.Enumerable.FirstOrDefault(intakeStorages) ?? s.ResolveStorage();
            // Mending a broken hammer comes first, but only when repair is enabled and no usable
            // hammer is carried. If the station is absent or on cooldown, RepairHammerTick returns
            // false and the chain goes on.
            if (s.CaretakerTaskEnabled(CaretakerTasks.RepairStructures) &&
                s.FindHammer() == null &&
                s.HasBrokenHammer())
            {
                s.StopWaitingSit();
                if (RepairHammerTick(s)) return;
            }

            // An active service continues while its task stays enabled and ServiceTarget returns
            // true. Apart from repairs, it also needs some possible source: a storage, a known
            // drawer, items already carried, or a drawer holding the item. Otherwise the service
            // is cleared and lower priorities run.
            if (_serviceKind != ServiceKind.None)
            {
                s.StopWaitingSit();
                if (!s.CaretakerTaskEnabled(TaskForService(_serviceKind)))
                {
                    ClearService();
                }
                else if ((_serviceKind == ServiceKind.StructureRepair || storage != null ||
                          _sourceDrawer != null ||
                          s.InventoryItemCount(_itemName) > 0 ||
                          ItemDrawerBridge.HasSupply(s, _itemName)) &&
                    ServiceTarget(s, storage))
                {
                    return;
                }
                else
                {
                    ClearService();
                }
            }

            // Leftover sorted goods are returned before any other hauling, unless the 15 s retry
            // after a failed deposit is still running.
            string cargoName = s.FindSortingCargoName();
            if (!string.IsNullOrEmpty(cargoName) && Time.time >= _sortReturnRetryAt)
            {
                s.StopWaitingSit();
                if (ReturnSortingCargo(s, storage)) return;
            }

            // Output collection only runs when some storage exists.
            if (storage != null && s.CaretakerTaskEnabled(CaretakerTasks.CollectOutputs) &&
                PursueOutput(s))
            {
                return;
            }
            // Ordinary hauling is skipped while sorting cargo is carried; that cargo goes through
            // ReturnSortingCargo instead.
            if (storage != null && string.IsNullOrEmpty(cargoName) && s.HasDepositableItems())
            {
                s.StopWaitingSit();
                if (s.HaulToStorage()) return;
            }

            if (Time.time >= _nextScan)
            {
                // The timer is moved forward before scanning, so even a failed scan waits
                // ScanInterval. The out flags feed the idle status below.
                _nextScan = Time.time + ScanInterval;
                if (TryFindService(s, storage, intakeStorages,
                    out _lastScanMissingSupplies, out _lastScanNeedsHammer))
                {
                    s.StopWaitingSit();
                    // Work starts in the same tick; the result is not checked because the
                    // reservation is already held.
                    ServiceTarget(s, storage);
                    return;
                }
            }

            // Status priority: no storage, then a missing-supply message, then a needed hammer,
            // then plain idle.
            string idleStatus = storage == null ? "$hf_status_no_storage"
                : _lastScanMissingSupplies ? MissingSupplyStatus() :
                _lastScanNeedsHammer ? "$hf_status_caretaker_need_hammer" : "$hf_status_caretaker_idle";
            // If WaitAtSeat returns true this tick is done; otherwise ReturnHomeIfIdle is called
            // and the status is still shown.
            if (s.WaitAtSeat(idleStatus)) return;
            s.ReturnHomeIfIdle();
            s.SetStatus(idleStatus);
        }

        /// <summary>
        /// Walks to the nearest drop and picks it up, keeping the same drop across ticks while its
        /// network view stays valid. A failed pickup or a blocked path blacklists the drop, so the
        /// next search can pick another. Pickup happens within 2.5 m.
        /// </summary>
        private bool PursueOutput(SettlerController s)
        {
            if (_dropTarget == null || _dropTarget.m_nview == null || !_dropTarget.m_nview.IsValid())
            {
                _dropTarget = s.FindNearestCaretakerDrop();
                if (_dropTarget != null) s.Hold();
            }
            if (_dropTarget == null) return false;
            s.StopWaitingSit();

            Vector3 point = _dropTarget.transform.position;
            if (s.DistanceTo3D(point) <= 2.5f)
            {
                s.Hold();
                if (!s.TryPickup(_dropTarget)) s.BlacklistDrop(_dropTarget);
                _dropTarget = null;
                s.ForceDropScan();
                s.SetStatus("$hf_status_caretaker_collect");
                return true;
            }

            // The third argument is true only when DistanceTo reports more than 8 m.
            s.GoTo(point, 1.2f, s.DistanceTo(point) > 8f);
            if (s.Ai.PathBlocked)
            {
                s.BlacklistDrop(_dropTarget);
                _dropTarget = null;
                return false;
            }
            s.SetStatus("$hf_status_caretaker_collect");
            return true;
        }

        /// <summary>
        /// Advances the committed service by one step: fetch supplies if none are carried, walk to
        /// the target, then deliver one unit of fuel or ore, or a whole batch when sorting. Returns
        /// true while work continues. False tells Tick to clear the service, and several failure
        /// paths also delay the next scan. Repairs branch off to RepairStructure before any supply
        /// handling.
        /// </summary>
        private bool ServiceTarget(SettlerController s, Container storage)
        {
            if (_serviceTarget == null || !_serviceTarget.activeInHierarchy || _remaining <= 0) return false;
            // Sorting is dropped if the inbox, or for chest sorts the destination, is no longer a
            // managed storage.
            if ((_serviceKind == ServiceKind.ChestSort ||
                 _serviceKind == ServiceKind.ItemDrawerSort) &&
                !IsManagedStorage(s, _sourceStorage)) return false;
            if (_serviceKind == ServiceKind.ChestSort &&
                !IsManagedStorage(s, _serviceTarget.GetComponent<Container>())) return false;
            // A drawer that no longer matches the item and quality is not sorted into.
            if (_serviceKind == ServiceKind.ItemDrawerSort &&
                (_drawerTarget == null || !_drawerTarget.Matches(_itemPrefabName, _itemQuality)))
            {
                return false;
            }
            if (!StillNeedsService()) return false;

            if (_serviceKind == ServiceKind.StructureRepair)
            {
                return RepairStructure(s);
            }

            // Supplies are only fetched when none of the item is carried, so leftovers from an
            // earlier trip are used first.
            if (s.InventoryItemCount(_itemName) <= 0)
            {
                bool sorting = _serviceKind == ServiceKind.ChestSort ||
                               _serviceKind == ServiceKind.ItemDrawerSort;
                // Sorts always pull from their inbox. Fuel and ore come from the settlement supply
                // search, with a drawer as the fallback.
                Container src = sorting ? _sourceStorage :
                    FindSupplyStorage(s, storage, _itemName);
                if (src != null)
                {
                    _sourceDrawer = null;
                }
                else if (!sorting)
                {
                    // A drawer source is kept while it still holds the item, and looked up again
                    // otherwise.
                    if (_sourceDrawer == null || !_sourceDrawer.Holds(_itemName))
                        _sourceDrawer = ItemDrawerBridge.FindSupply(s, _itemName);
                }
                if (src == null && _sourceDrawer == null)
                {
                    // Chest sorts do not set the missing-supply flag; the other kinds record the
                    // item and target for the status.
                    _lastScanMissingSupplies = _serviceKind != ServiceKind.ChestSort;
                    if (_lastScanMissingSupplies) MarkMissingSupply(_itemName, _serviceTarget);
                    return false;
                }
                // Chests are checked with CanReachStorage; drawers use UseReach plus 0.75.
                bool sourceReachable = src != null ?
                    s.CanReachStorage(src.gameObject) :
                    ItemDrawerBridge.CanReach(s, _sourceDrawer, UseReach + 0.75f);
                if (!sourceReachable)
                {
                    GameObject sourceObject = src != null ?
                        src.gameObject : _sourceDrawer.GameObject;
                    if (src != null) s.ApproachStorage(sourceObject, true);
                    else s.Approach(sourceObject, 1.68f,
                        true);
                    // A blocked route delays the next scan by 8 s and ends the service.
                    if (s.Ai.PathBlocked)
                    {
                        _nextScan = Time.time + 8f;
                        return false;
                    }
                    s.SetStatus(_serviceKind == ServiceKind.ChestSort ||
                        _serviceKind == ServiceKind.ItemDrawerSort
                        ? "$hf_status_caretaker_sort_fetch" : "$hf_status_caretaker_fetch");
                    return true;
                }
                s.Hold();
                // Sorting asks for the whole remaining amount; fuel and ore ask for at most
                // MaxCarryBatch. Example: with _remaining 12 the first trip asks for 5, after
                // those are delivered 7 remain and the next asks for 5, then 2.
                int ask = _serviceKind == ServiceKind.ChestSort ||
                          _serviceKind == ServiceKind.ItemDrawerSort ? _remaining :
                    Mathf.Clamp(_remaining, 1, MaxCarryBatch);
                // Drawer sorts also pass the prefab name and quality, so the withdrawal is
                // narrowed to that stack. Withdrawals without a chest come from the drawer through
                // ItemDrawerBridge.
                int got = src != null
                    ? s.WithdrawFromStorage(src, _itemName, ask, sorting,
                        _serviceKind == ServiceKind.ItemDrawerSort ? _itemPrefabName : null,
                        _serviceKind == ServiceKind.ItemDrawerSort ? _itemQuality : 0)
                    : ItemDrawerBridge.Withdraw(s.Inv, _sourceDrawer, _itemName, ask);
                // When nothing is withdrawn, the next scan is delayed by 5 s.
                if (got <= 0)
                {
                    _lastScanMissingSupplies = _serviceKind != ServiceKind.ChestSort;
                    if (_lastScanMissingSupplies) MarkMissingSupply(_itemName, _serviceTarget);
                    _nextScan = Time.time + 5f;
                    s.SetStatus(_serviceKind == ServiceKind.ChestSort ||
                        _serviceKind == ServiceKind.ItemDrawerSort
                        ? "$hf_status_caretaker_sort" : MissingSupplyStatus());
                    return false;
                }
            }

            // Drawer targets are checked through the bridge by position; other targets need to be
            // within UseReach.
            bool usable = _serviceKind == ServiceKind.ItemDrawerSort
                ? ItemDrawerBridge.CanReach(s, _drawerTarget, UseReach + 0.75f)
                : s.CanInteractWith(_serviceTarget, UseReach);
            if (!usable)
            {
                // Stop distance is 1.68 for drawers and 2.24 for other targets, both inside the
                // reach checked above.
                s.Approach(_serviceTarget, _serviceKind == ServiceKind.ItemDrawerSort ?
                    1.68f : 2.24f, true);
                if (s.Ai.PathBlocked)
                {
                    _nextScan = Time.time + 8f;
                    return false;
                }
                s.SetStatus(StatusForService());
                return true;
            }

            s.Hold();
            // Checked again on arrival, because the target's state can change during the walk.
            if (!StillNeedsService()) return false;
            if (_serviceKind == ServiceKind.ChestSort || _serviceKind == ServiceKind.ItemDrawerSort)
            {
                // Deposits can be partial. _remaining keeps the rest, and a deposit that moves
                // nothing ends the service.
                int deposited = _serviceKind == ServiceKind.ChestSort
                    ? s.DepositInventoryItem(_serviceTarget.GetComponent<Container>(), _itemName,
                        _remaining)
                    : ItemDrawerBridge.Deposit(s.Inv, _drawerTarget, _itemName, _itemPrefabName,
                        _itemQuality, _remaining);
                if (deposited <= 0) return false;
                _remaining -= deposited;
                s.SetStatus("$hf_status_caretaker_sort");
                if (_remaining <= 0) ClearService();
                return true;
            }
            // One unit per tick. A failed consume still returns true and leaves the service active
            // for the next tick.
            if (!s.ConsumeInventoryItem(_itemName)) return true;
            switch (_serviceKind)
            {
                case ServiceKind.FireplaceFuel:
                    // Fires take fuel through AddFuel. Smelters take it through their network
                    // RPCs, with the ore prefab name as the argument when loading ore.
                    _serviceTarget.GetComponent<Fireplace>()?.AddFuel(1f);
                    break;
                case ServiceKind.SmelterFuel:
                    GetView(_serviceTarget.GetComponent<Smelter>())
                        ?.InvokeRPC("RPC_AddFuel", System.Array.Empty<object>());
                    break;
                case ServiceKind.SmelterInput:
                    GetView(_serviceTarget.GetComponent<Smelter>())
                        ?.InvokeRPC("RPC_AddOre", new object[] { _orePrefabName });
                    break;
            }
            // Each delivered unit counts down _remaining, and the service ends at zero even if the
            // target could take more.
            _remaining--;
            s.SetStatus(StatusForService());
            if (_remaining <= 0) ClearService();
            return true;
        }

        /// <summary>
        /// Called every tick while sorted goods are still in the inventory, so a failed sort
        /// deposit never leaves items stranded on the settler. It returns true while on the way or
        /// waiting. A deposit that moves nothing, such as into a full chest, leaves the cargo
        /// carried and Tick skips the return for 15 s, so other work goes on in between.
        /// </summary>
        private bool ReturnSortingCargo(SettlerController s, Container storage)
        {
            string cargoName = s.FindSortingCargoName();
            if (string.IsNullOrEmpty(cargoName))
            {
                return false;
            }

            // Without any storage the settler holds still with the cargo, and this branch still
            // blocks all lower priorities.
            if (storage == null)
            {
                s.Hold();
                s.SetStatus("$hf_status_no_storage");
                return true;
            }

            if (!s.CanReachStorage(storage.gameObject))
            {
                // After a blocked route the settler stands still for 15 s with the unreachable
                // status, instead of retrying the route every tick.
                if (Time.time < _sortReturnGiveUpUntil)
                {
                    s.Hold();
                    s.SetStatus("$hf_status_storage_unreachable");
                    return true;
                }

                s.ApproachStorage(storage.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    _sortReturnGiveUpUntil = Time.time + 15f;
                    s.Hold();
                    s.SetStatus("$hf_status_storage_unreachable");
                    return true;
                }
                s.SetStatus("$hf_status_caretaker_sort_return");
                return true;
            }
            // Reaching the storage clears the give-up timer.
            _sortReturnGiveUpUntil = 0f;

            s.Hold();
            // While ContainerInUse reports the storage busy, the settler waits beside it.
            if (ContainerInUse(storage))
            {
                s.SetStatus("$hf_status_caretaker_sort_return");
                return true;
            }

            // int.MaxValue asks to deposit every carried unit of the cargo item.
            if (s.DepositInventoryItem(storage, cargoName, int.MaxValue) <= 0) _sortReturnRetryAt = Time.time + 15f;
            s.SetStatus("$hf_status_caretaker_sort_return");
            return true;
        }
        /// <summary>
        /// Maps the active kind to its status key; both sort kinds share one key.
        /// </summary>
        private string StatusForService()
        {
            switch (_serviceKind)
            {
                case ServiceKind.FireplaceFuel: return "$hf_status_caretaker_fire";
                case ServiceKind.StructureRepair: return "$hf_status_caretaker_repair_base";
                case ServiceKind.ChestSort: return "$hf_status_caretaker_sort";
                case ServiceKind.ItemDrawerSort: return "$hf_status_caretaker_sort";
                case ServiceKind.SmelterFuel: return "$hf_status_caretaker_fuel";
                case ServiceKind.SmelterInput: return "$hf_status_caretaker_input";
                default: return "$hf_status_caretaker_idle";
            }
        }

        /// <summary>
        /// Rechecks the target from live network data, so a service stops once the target is full,
        /// repaired or busy. Fires and smelters test fuel differently: a fire needs fuel while its
        /// rounded-up level is below max, a smelter while at least one whole unit fits. Example: at
        /// max 20, a level of 19.2 counts as full for both, since ceil(19.2) = 20 and 19.2 &gt; 19.
        /// </summary>
        private bool StillNeedsService()
        {
            switch (_serviceKind)
            {
                case ServiceKind.FireplaceFuel:
                    Fireplace fireplace = _serviceTarget.GetComponent<Fireplace>();
                    ZNetView fireView = GetView(fireplace);
                    return fireplace != null && fireView != null && fireView.IsValid() &&
                           Mathf.CeilToInt(fireView.GetZDO()
                               .GetFloat(ZDOVars.s_fuel, 0f)) < fireplace.m_maxFuel;
                // Repair goes on until 99.9 % health, not just back to the 90 % pick threshold.
                case ServiceKind.StructureRepair:
                    WearNTear repair = _serviceTarget.GetComponent<WearNTear>();
                    return repair != null && HealthFraction(repair) < 0.999f;
                // A chest stays a valid sort target while its network view is valid and it is not
                // in use.
                case ServiceKind.ChestSort:
                    Container chest = _serviceTarget.GetComponent<Container>();
                    return chest != null && chest.m_nview != null &&
                           chest.m_nview.IsValid() && !ContainerInUse(chest);
                case ServiceKind.ItemDrawerSort:
                    return _drawerTarget != null &&
                           _drawerTarget.Matches(_itemPrefabName, _itemQuality);
                case ServiceKind.SmelterFuel:
                    Smelter fuelling = _serviceTarget.GetComponent<Smelter>();
                    ZNetView fuelView = GetView(fuelling);
                    return fuelling != null && fuelView != null && fuelView.IsValid() &&
                           fuelView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <=
                           fuelling.m_maxFuel - 1f;
                // Ore is still wanted while the queue is below m_maxOre and the smelter still
                // converts the chosen ore prefab.
                case ServiceKind.SmelterInput:
                    Smelter loading = _serviceTarget.GetComponent<Smelter>();
                    ZNetView loadingView = GetView(loading);
                    return loading != null && loadingView != null && loadingView.IsValid() &&
                           loadingView.GetZDO().GetInt(ZDOVars.s_queued, 0) < loading.m_maxOre &&
                           System.Linq.Enumerable.Any(loading.m_conversion, c =>
                               c != null && c.m_from != null &&
                               c.m_from.gameObject.name == _orePrefabName);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scans in stages and returns at the first stage with a winner: repairs, then smelters,
        /// then fires, then sorting. Within a stage Consider keeps the lowest score. Scores add
        /// urgency to a small distance term, so distance mostly decides between similar urgencies.
        /// Missing supplies and a missing hammer are reported through the out flags and labels even
        /// when nothing is chosen.
        /// </summary>
        private bool TryFindService(SettlerController s, Container storage,
            List<Container> intakeStorages,
            out bool missingSupplies, out bool needsHammer)
        {
            missingSupplies = false;
            needsHammer = false;
            // Labels are reset for each scan, and MarkMissingSupply only keeps the first one set.
            _missingSupplyLabel = string.Empty;
            _missingTargetLabel = string.Empty;
            Candidate best = new Candidate();
            bool found = false;
            ItemDrop.ItemData hammer = s.FindHammer();

            // Repair candidates are damaged pieces that are not reserved and not on retry
            // cooldown. The score is the health fraction plus a tiny distance term, so the most
            // damaged piece wins. Example: health 0.4 at 50 m scores 0.4005, which beats health
            // 0.6 at 2 m.
            foreach (WearNTear wear in SceneObjectCache.Get<WearNTear>())
            {
                if (!s.CaretakerTaskEnabled(CaretakerTasks.RepairStructures) ||
                    !IsRepairablePiece(s, wear) ||
                    !CanReserve(wear.gameObject) ||
                    !CanRetryRepair(wear.gameObject)) continue;
                float health = HealthFraction(wear);
                if (health >= RepairBelowFraction) continue;
                // Without a hammer, damaged pieces only raise needsHammer, and the later stages
                // still run.
                if (hammer == null)
                {
                    needsHammer = true;
                    continue;
                }
                Consider(ref best, ref found, new Candidate
                {
                    Target = wear.gameObject,
                    Kind = ServiceKind.StructureRepair,
                    Amount = 1,
                    Score = health + Vector3.Distance(s.Position, wear.transform.position) * 0.00001f
                });
            }
            // A repair candidate ends the scan here, so it beats every fuel, ore or sort job.
            if (found) return BeginService(best);
            // Drawers are valid caretaker sinks even without a chest.
            if (storage == null && ItemDrawerBridge.FindTargets(s).Count == 0)
            {
                return false;
            }

            // Managed storages are fetched once and reused for every supply check in this scan.
            List<Container> storages = FindManagedStorages(s);

            // Fuel and ore candidates from all smelters share one ranking.
            foreach (Smelter smelter in SceneObjectCache.Get<Smelter>())
            {
                if (!IsManagedPiece(s, smelter) || !CanReserve(smelter.gameObject)) continue;
                ZNetView view = GetView(smelter);
                if (view == null || !view.IsValid()) continue;

                ZDO zdo = view.GetZDO();
                float distance = Vector3.Distance(s.Position, smelter.transform.position);

                if (s.CaretakerTaskEnabled(CaretakerTasks.FuelMachines)
                    && smelter.m_maxFuel > 0 && smelter.m_fuelItem != null)
                {
                    float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                    if (fuel <= smelter.m_maxFuel * LowFraction)
                    {
                        string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                        // Example: max fuel 20 holding 3 triggers because 3 <= 7, and needs
                        // ceil(15 - 3) = 12 units.
                        int need = Mathf.Max(1, Mathf.CeilToInt(smelter.m_maxFuel * FillFraction - fuel));
                        if (!HasSupply(s, storages, fuelName))
                        {
                            missingSupplies = true;
                            MarkMissingSupply(fuelName, smelter.gameObject,
                                smelter.m_fuelItem.gameObject.name);
                        }
                        else
                        {
                            // The fuel score is 0 when the smelter is empty, otherwise 1 plus the
                            // fill fraction, so an empty smelter outranks every partly fuelled
                            // one. Example: 3 of 20 at 10 m scores 1 + 0.15 + 0.01 = 1.16.
                            Consider(ref best, ref found, new Candidate
                            {
                                Target = smelter.gameObject,
                                Kind = ServiceKind.SmelterFuel,
                                ItemName = fuelName,
                                Amount = need,
                                Score = (fuel <= 0f ? 0f : 1f + fuel / smelter.m_maxFuel) + distance * 0.001f
                            });
                        }
                    }
                }

                if (s.CaretakerTaskEnabled(CaretakerTasks.LoadMachines)
                    && smelter.m_maxOre > 0 && smelter.m_conversion != null && smelter.m_conversion.Count > 0)
                {
                    // Loading triggers at or below 35 % of m_maxOre queued.
                    int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                    if (queued <= smelter.m_maxOre * LowFraction)
                    {
                        // If ore is already queued, the same ore is kept, read from the first
                        // queue slot. Otherwise the first conversion with a supply in storage is
                        // chosen.
                        string queuedPrefab = queued > 0 ? zdo.GetString(ZDOVars.s_item0, "") : string.Empty;
                        Smelter.ItemConversion conversion = !string.IsNullOrEmpty(queuedPrefab)
                            ? System.Linq.Enumerable.FirstOrDefault(smelter.m_conversion, c =>
                                c != null && c.m_from != null && c.m_from.gameObject.name == queuedPrefab)
                            : System.Linq.Enumerable.FirstOrDefault(smelter.m_conversion, c =>
                                c != null && c.m_from != null && HasSupply(s, storages,
                                    c.m_from.m_itemData.m_shared.m_name));
                        // With nothing loadable, the first convertible ore is reported as missing
                        // and this smelter is skipped.
                        if (conversion == null || conversion.m_from == null)
                        {
                            missingSupplies = true;
                            Smelter.ItemConversion fallback = System.Linq.Enumerable.FirstOrDefault(
                                smelter.m_conversion, c => c != null && c.m_from != null);
                            MarkMissingSupply(fallback?.m_from?.m_itemData?.m_shared?.m_name,
                                smelter.gameObject, fallback?.m_from?.gameObject.name);
                            continue;
                        }
                        string oreName = conversion.m_from.m_itemData.m_shared.m_name;
                        // Reached when the queued ore has no supply left.
                        if (!HasSupply(s, storages, oreName))
                        {
                            missingSupplies = true;
                            MarkMissingSupply(oreName, smelter.gameObject,
                                conversion.m_from.gameObject.name);
                            continue;
                        }
                        // The ore score is 0.25 with an empty queue, otherwise 1.25 plus the queue
                        // fraction, so an empty fuel slot (0) still ranks ahead of an empty ore
                        // queue. Amount example: max 10 with 2 queued gives ceil(7.5) - 2 = 6.
                        Consider(ref best, ref found, new Candidate
                        {
                            Target = smelter.gameObject,
                            Kind = ServiceKind.SmelterInput,
                            ItemName = oreName,
                            OrePrefabName = conversion.m_from.gameObject.name,
                            Amount = Mathf.Max(1, Mathf.CeilToInt(smelter.m_maxOre * FillFraction) - queued),
                            Score = (queued <= 0 ? 0.25f : 1.25f + (float)queued / smelter.m_maxOre) + distance * 0.001f
                        });
                    }
                }
            }

            // Fires are only scanned when no smelter job was found. Fires with infinite fuel,
            // without refill, or without a fuel item or capacity are skipped.
            if (!found && s.CaretakerTaskEnabled(CaretakerTasks.FuelFires))
            {
                foreach (Fireplace fireplace in SceneObjectCache.Get<Fireplace>())
                {
                if (!IsManagedPiece(s, fireplace) || !CanReserve(fireplace.gameObject) ||
                    fireplace.m_infiniteFuel || !fireplace.m_canRefill ||
                    fireplace.m_fuelItem == null || fireplace.m_maxFuel <= 0f)
                {
                    continue;
                }
                ZNetView view = GetView(fireplace);
                if (view == null || !view.IsValid()) continue;

                float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                if (fuel > fireplace.m_maxFuel * LowFraction) continue;

                string fuelName = fireplace.m_fuelItem.m_itemData.m_shared.m_name;
                if (!HasSupply(s, storages, fuelName))
                {
                    missingSupplies = true;
                    MarkMissingSupply(fuelName, fireplace.gameObject,
                        fireplace.m_fuelItem.gameObject.name);
                    continue;
                }
                float distance = Vector3.Distance(s.Position, fireplace.transform.position);
                // Example: max 10 holding 2 at 5 m gives amount ceil(7.5 - 2) = 6 and score 10 +
                // 0.2 + 0.005 = 10.205.
                Consider(ref best, ref found, new Candidate
                {
                    Target = fireplace.gameObject,
                    Kind = ServiceKind.FireplaceFuel,
                    ItemName = fuelName,
                    Amount = Mathf.Max(1, Mathf.CeilToInt(fireplace.m_maxFuel * FillFraction - fuel)),
                    Score = 10f + fuel / fireplace.m_maxFuel + distance * 0.001f
                });
                }
            }

            // Sorting runs last; the best candidate across every intake storage wins.
            if (!found && s.CaretakerTaskEnabled(CaretakerTasks.SortStorage))
            {
                foreach (Container inbox in intakeStorages)
                {
                    CaretakerJob.Candidate sortCandidate;
                    if (TryFindSortCandidate(s, inbox, intakeStorages, storages, out sortCandidate))
                        Consider(ref best, ref found, sortCandidate);
                }
            }

            if (!found) return false;
            return BeginService(best);
        }

        /// <summary>
        /// Maps a service kind to the setting that Tick checks on each step; None falls back to
        /// All.
        /// </summary>
        private static CaretakerTasks TaskForService(ServiceKind kind)
        {
            switch (kind)
            {
                case ServiceKind.StructureRepair:
                    return CaretakerTasks.RepairStructures;
                case ServiceKind.ChestSort:
                case ServiceKind.ItemDrawerSort:
                    return CaretakerTasks.SortStorage;
                case ServiceKind.FireplaceFuel:
                    return CaretakerTasks.FuelFires;
                case ServiceKind.SmelterFuel:
                    return CaretakerTasks.FuelMachines;
                case ServiceKind.SmelterInput:
                    return CaretakerTasks.LoadMachines;
                default:
                    return CaretakerTasks.All;
            }
        }

        /// <summary>
        /// Records only the first missing supply of a scan, preferring the prefab name over the
        /// shared name for the label.
        /// </summary>
        private void MarkMissingSupply(string sharedName, GameObject target,
            string prefabName = null)
        {
            if (!string.IsNullOrEmpty(_missingSupplyLabel)) return;
            _missingSupplyLabel = FriendlyName(string.IsNullOrEmpty(prefabName) ?
                sharedName : prefabName);
            _missingTargetLabel = FriendlyName(target != null ?
                target.name : "production machine");
        }

        /// <summary>
        /// Falls back to the generic key when no label was recorded; otherwise builds a plain
        /// English message.
        /// </summary>
        private string MissingSupplyStatus()
        {
            if (string.IsNullOrEmpty(_missingSupplyLabel))
                return "$hf_status_caretaker_no_supplies";
            return string.IsNullOrEmpty(_missingTargetLabel)
                ? "Missing " + _missingSupplyLabel
                : "Missing " + _missingSupplyLabel + " for " + _missingTargetLabel;
        }

        /// <summary>
        /// Turns a prefab or shared name into display text. It strips the clone suffix, a leading $
        /// and an item_ or piece_ prefix, then either uses the fixed table or splits on _, - and
        /// capitals. Example: BoneFragments becomes "Bone fragments". An empty result gives
        /// "supplies".
        /// </summary>
        private static string FriendlyName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "supplies";
            raw = raw.Replace("(Clone)", string.Empty).Trim().TrimStart('$');
            if (raw.StartsWith("item_")) raw = raw.Substring(5);
            if (raw.StartsWith("piece_")) raw = raw.Substring(6);
            switch (raw.ToLowerInvariant())
            {
                case "fire_pit": return "Campfire";
                case "roundlog": return "Core wood";
                case "charcoal_kiln": return "Charcoal kiln";
                case "spinningwheel": return "Spinning wheel";
                case "oven":
                case "piece_oven": return "Stone oven";
                case "blastfurnace": return "Blast furnace";
                case "copperore": return "Copper ore";
                case "tinore": return "Tin ore";
                case "silverore": return "Silver ore";
                case "ironore": return "Iron ore";
                case "flametalore": return "Flametal ore";
                case "blackmetalscrap": return "Black metal scrap";
            }
            System.Text.StringBuilder words = new System.Text.StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char character = raw[i];
                if (character == '_' || character == '-')
                {
                    words.Append(' ');
                    continue;
                }
                // A capital starts a new word unless a space was just added.
                if (i > 0 && char.IsUpper(character) && words[words.Length - 1] != ' ')
                    words.Append(' ');
                words.Append(character);
            }
            string readable = words.ToString().Trim().ToLowerInvariant();
            return readable.Length == 0 ? "supplies" :
                char.ToUpperInvariant(readable[0]) + readable.Substring(1);
        }

        /// <summary>
        /// Reserves the target first; if it has been taken since the scan, nothing is started. The
        /// source drawer is left for ServiceTarget to find.
        /// </summary>
        private bool BeginService(Candidate best)
        {
            if (!Reserve(best.Target)) return false;
            _serviceTarget = best.Target;
            _serviceKind = best.Kind;
            _itemName = best.ItemName;
            _itemPrefabName = best.ItemPrefabName;
            _itemQuality = best.ItemQuality;
            _orePrefabName = best.OrePrefabName;
            _drawerTarget = best.DrawerTarget;
            _sourceDrawer = null;
            _sourceStorage = best.SourceStorage;
            _remaining = best.Amount;
            _dropTarget = null;
            Diagnostics.Log("Hearthfolk[caretaker]: target=" + _serviceKind
                + " item=" + _itemName + " amount=" + _remaining);
            return true;
        }

        // One completed repair: the caretaker holds a hammer, walks to
        // the piece, and restores it. The piece counts as handled either
        // way -- a refusal (e.g. nothing left to repair) must not loop.
        private bool RepairStructure(SettlerController s)
        {
            WearNTear wear = _serviceTarget.GetComponent<WearNTear>();
            ItemDrop.ItemData hammer = s.FindHammer();
            if (!IsRepairablePiece(s, wear) || hammer == null)
            {
                _lastScanNeedsHammer = hammer == null;
                return false;
            }
            // Computed before walking and only used to aim the tool animation.
            Vector3 repairPoint = RepairPoint(wear, s.Position);
            if (!s.CanInteractWith(wear.gameObject, UseReach))
            {
                s.Approach(wear.gameObject, 1.96f, true);
                if (s.Ai.PathBlocked)
                {
                    // A blocked approach puts the piece on a 20 s cooldown, so the next scans pass
                    // it over.
                    RepairRetryAfter[wear.gameObject.GetInstanceID()] = Time.time + 20f;
                    return false;
                }
                s.SetStatus("$hf_status_caretaker_repair_base");
                return true;
            }
            s.Hold();
            // Hammer durability and effects are only spent when Repair reports success; either way
            // the service ends below.
            if (wear.Repair())
            {
                Piece piece = wear.GetComponent<Piece>();
                s.AnimateToolUse(hammer, repairPoint);
                s.SpendDurability(hammer);
                if (piece != null) piece.m_placeEffect.Create(piece.transform.position,
                    piece.transform.rotation, null, 1f);
                Diagnostics.Log("Hearthfolk[caretaker]: repaired "
                    + wear.gameObject.name);
            }
            _remaining = 0;
            s.SetStatus("$hf_status_caretaker_repair_base");
            ClearService();
            return true;
        }

        // The hammer has worn out and is broken. The caretaker goes to
        // the nearest crafting station and mends his tools; the "work"
        // is spent standing there, like a chore.
        private bool RepairHammerTick(SettlerController s)
        {
            // Returning false lets Tick carry on with normal work while the station is on cooldown
            // or absent.
            if (Time.time < _toolRepairGiveUpUntil) return false;
            CraftingStation station = s.FindNearestCraftingStation();
            if (station == null) return false;
            if (s.DistanceTo(station.transform.position) > 2.5f)
            {
                s.GoTo(station.transform.position, 2f, true);
                if (s.Ai.PathBlocked)
                {
                    _toolRepairGiveUpUntil = Time.time + 30f;
                    return false;
                }
                // Resets the wait so it starts fresh on arrival.
                _toolRepairReadyAt = 0f;
                s.SetStatus("$hf_status_repair");
                return true;
            }
            s.Hold();
            // The first tick at the station starts a 2.5 s wait; the first tick after it has
            // passed mends all tools and resets the wait.
            if (_toolRepairReadyAt <= 0f)
            {
                _toolRepairReadyAt = Time.time + 2.5f;
            }
            else if (Time.time >= _toolRepairReadyAt)
            {
                s.RepairAllTools();
                _toolRepairReadyAt = 0f;
            }
            s.SetStatus("$hf_status_repair");
            return true;
        }

        /// <summary>
        /// A piece qualifies when it is managed, alive, has a Piece on itself or a parent, is not
        /// under a Ship or Vagon, passes PrivateArea.CheckAccess, and either needs no station, has
        /// its station in range, or build costs are off.
        /// </summary>
        private static bool IsRepairablePiece(SettlerController s, WearNTear wear)
        {
            if (!IsManagedPiece(s, wear) || wear.m_health <= 0f ||
                HealthFraction(wear) <= 0f)
            {
                return false;
            }
            Piece piece = wear.GetComponent<Piece>() ??
                wear.GetComponentInParent<Piece>();
            if (piece == null ||
                wear.GetComponentInParent<Ship>() != null ||
                wear.GetComponentInParent<Vagon>() != null ||
                !PrivateArea.CheckAccess(piece.transform.position))
            {
                return false;
            }
            // Pieces whose required workbench is gone crumble on their
            // own; repairing them is impossible and paying a hammer for
            // nothing.
            bool noBuildCost = ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            return piece.m_craftingStation == null || noBuildCost ||
                CraftingStation.HaveBuildStationInRange(
                    piece.m_craftingStation.m_name, piece.transform.position) != null;
        }

        /// <summary>
        /// Divides the health stored in network data by the piece's m_health. An invalid view or a
        /// non-positive m_health counts as full health (1), so such pieces are never picked.
        /// Example: 300 of 1000 gives 0.3.
        /// </summary>
        private static float HealthFraction(WearNTear wear)
        {
            ZNetView view = GetView(wear);
            if (wear == null || view == null || !view.IsValid() || wear.m_health <= 0f)
                return 1f;
            return Mathf.Clamp01(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) /
                wear.m_health);
        }

        // The nearest solid part of a damaged piece instead of its
        // pivot. Large log structures frequently put the pivot far from
        // the visible log ends.
        private static Vector3 RepairPoint(WearNTear wear, Vector3 from)
        {
            Vector3 bestPoint = wear.transform.position;
            float bestDistance = Vector3.Distance(from, bestPoint);
            foreach (Collider collider in wear.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                // Each enabled, non-trigger collider is tried at the nearest point of its bounds,
                // and the closest one beats the pivot.
                Vector3 point = collider.bounds.ClosestPoint(from);
                float distance = Vector3.Distance(from, point);
                if (distance < bestDistance)
                {
                    bestPoint = point;
                    bestDistance = distance;
                }
            }
            return bestPoint;
        }

        /// <summary>
        /// Expired cooldown entries are removed when they are checked.
        /// </summary>
        private static bool CanRetryRepair(GameObject target)
        {
            int id = target.GetInstanceID();
            float retryAt;
            if (!RepairRetryAfter.TryGetValue(id, out retryAt)) return true;
            if (Time.time < retryAt) return false;
            RepairRetryAfter.Remove(id);
            return true;
        }

        /// <summary>
        /// Pass-throughs to SettlementStorage, used by both the scan and the service steps.
        /// </summary>
        private static bool HasSupply(SettlerController s, IEnumerable<Container> storages, string itemName)
        {
            return SettlementStorage.HasSupply(s, storages, itemName);
        }

        private static Container FindSupplyStorage(SettlerController s, Container preferred, string itemName)
        {
            return SettlementStorage.FindSupply(s, preferred, itemName);
        }

        /// <summary>
        /// Picks the best destination for any sortable item in one inbox. Drawers score -10 plus
        /// distance, so any matching drawer beats every chest. Chests score 0 when a partial stack
        /// can be topped up and 1 otherwise. An item is skipped if any amount of it is already
        /// carried.
        /// </summary>
        private static bool TryFindSortCandidate(SettlerController s, Container inbox,
            List<Container> intakeStorages, List<Container> storages, out Candidate candidate)
        {
            candidate = new Candidate();
            Inventory source = inbox?.GetInventory();
            // A busy inbox yields nothing in this scan.
            if (source == null || ContainerInUse(inbox)) return false;
            bool found = false;
            var drawers = ItemDrawerBridge.FindTargets(s);
            foreach (ItemDrop.ItemData item in source.GetAllItems())
            {
                if (item == null || item.m_stack <= 0 || item.m_equipped ||
                    !ChestSortRules.IsSortable(item) ||
                    s.InventoryItemCount(item.m_shared.m_name) > 0)
                {
                    continue;
                }
                foreach (var drawer in drawers)
                {
                    if (!ItemDrawerBridge.CanStore(item, drawer) || !CanReserve(drawer.GameObject)) continue;
                    Consider(ref candidate, ref found, new Candidate
                    {
                        Target = drawer.GameObject,
                        SourceStorage = inbox,
                        DrawerTarget = drawer,
                        Kind = ServiceKind.ItemDrawerSort,
                        ItemName = item.m_shared.m_name,
                        ItemPrefabName = item.m_dropPrefab.name,
                        ItemQuality = item.m_quality,
                        Amount = item.m_stack,
                        Score = -10f +
                            Vector3.Distance(s.Position, drawer.Position) * 0.001f
                    });
                }
                foreach (Container chest in storages)
                {
                    // Intake storages never receive sorted goods.
                    if (intakeStorages.Contains(chest) || !CanReserve(chest.gameObject)) continue;
                    Inventory receiver = chest.GetInventory();
                    if (receiver == null || !ChestSortRules.Accepts(chest, item.m_shared.m_name)) continue;
                    // Capacity is the free room in existing stacks plus whole empty slots.
                    // Example: 30 free in stacks and 2 empty slots with stack size 50 give 130
                    // movable, so a stack of 200 moves 130.
                    int free = receiver.FindFreeStackSpace(item.m_shared.m_name,
                        item.m_worldLevel);
                    int movable = free + receiver.GetEmptySlots() * item.m_shared.m_maxStackSize;
                    int amount = Mathf.Min(item.m_stack, movable);
                    if (amount <= 0) continue;
                    Consider(ref candidate, ref found, new Candidate
                    {
                        Target = chest.gameObject,
                        SourceStorage = inbox,
                        Kind = ServiceKind.ChestSort,
                        ItemName = item.m_shared.m_name,
                        Amount = amount,
                        Score = (free > 0 ? 0f : 1f) +
                            Vector3.Distance(s.Position, chest.transform.position) * 0.001f
                    });
                }
            }
            return found;
        }

        private static List<Container> FindManagedStorages(SettlerController s)
        {
            return SettlementStorage.Managed(s);
        }

        private static bool IsManagedStorage(SettlerController s, Container storage)
        {
            return SettlementStorage.IsManaged(s, storage);
        }

        private static bool ContainerInUse(Container storage)
        {
            return SettlementStorage.InUse(storage);
        }

        /// <summary>
        /// A component counts when it is active, within WorkRadius of Home, and belongs to a
        /// player-placed Piece on itself or a parent.
        /// </summary>
        private static bool IsManagedPiece(SettlerController s, Component component)
        {
            if (component == null || !component.gameObject.activeInHierarchy ||
                Vector3.Distance(component.transform.position, s.Home) > s.WorkRadius)
            {
                return false;
            }
            Piece piece = component.GetComponent<Piece>() ?? component.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Looks on the component first, then on its parents.
        /// </summary>
        private static ZNetView GetView(Component component)
        {
            return component == null ? null :
                component.GetComponent<ZNetView>() ?? component.GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// Keeps the lower score; on a tie the earlier candidate stays.
        /// </summary>
        private static void Consider(ref Candidate best, ref bool haveBest, Candidate candidate)
        {
            if (!haveBest || candidate.Score < best.Score)
            {
                best = candidate;
                haveBest = true;
            }
        }

        /// <summary>
        /// A target is free when no entry exists. A job's own reservation also counts as taken.
        /// </summary>
        private static bool CanReserve(GameObject target)
        {
            if (target == null) return false;
            CaretakerJob owner;
            return !Reservations.TryGetValue(target.GetInstanceID(), out owner) ||
                owner == null;
        }

        /// <summary>
        /// Overwrites _reservedId, so a job holds at most the one reservation it tracks.
        /// </summary>
        private bool Reserve(GameObject target)
        {
            if (!CanReserve(target)) return false;
            _reservedId = target.GetInstanceID();
            Reservations[_reservedId] = this;
            return true;
        }

        /// <summary>
        /// Releases the reservation only if this job still owns it, then resets every service
        /// field; the drop target and scan results are left alone.
        /// </summary>
        private void ClearService()
        {
            CaretakerJob owner;
            if (_reservedId != 0 && Reservations.TryGetValue(_reservedId, out owner) && owner == this)
                Reservations.Remove(_reservedId);
            _reservedId = 0;
            _serviceKind = ServiceKind.None;
            _serviceTarget = null;
            _itemName = null;
            _itemPrefabName = null;
            _itemQuality = 0;
            _orePrefabName = null;
            _drawerTarget = null;
            _sourceDrawer = null;
            _sourceStorage = null;
            _remaining = 0;
        }
    }
}
