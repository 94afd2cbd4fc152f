/*
 * Moves items between a settler's own inventory and storage containers, and runs the settler's
 * death and delayed respawn. Withdrawals and deposits clone one stack, add it to one side and
 * remove it from the other, and roll back if the second step fails. Items withdrawn for sorting
 * carry an "hf_sort_cargo" custom-data tag, which is how they are found and put away later. On
 * death the owner snapshots equipment into a base64 inventory, spawns a hidden replacement that
 * carries it, and sends cargo to a tombstone or drops it. The replacement's MaintainRespawn keeps
 * it dormant until its stored UTC tick time passes, then moves it home and restores what
 * EnterRespawnDormancy switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Adds up the stack sizes of every item with this shared name; for stacks of 50 and 30 it
        /// returns 80. It returns 0 when the storage, its inventory or the name is missing.
        /// </summary>
        internal int StorageItemCount(Container storage, string sharedName)
        {
            var inv = storage != null ? storage.GetInventory() : null;
            if (inv == null || string.IsNullOrEmpty(sharedName)) return 0;
            return inv.GetAllItems().Where(i => i != null && i.m_shared.m_name == sharedName).Sum(i => i.m_stack);
        }

        /// <summary>
        /// Takes items from only the first matching stack in the container, limited by the request,
        /// that stack and the room in the settler's inventory. When prefabName is given, the drop
        /// prefab name and quality must also match, and a quality of 0 is compared as 1.
        /// </summary>
        internal int WithdrawFromStorage(Container storage, string sharedName, int requested, bool sortingCargo = false, string prefabName = null, int quality = 0)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null || requested <= 0) return 0;
            // Ownership of the container's network view is claimed before its inventory is edited.
            if (!storage.m_nview.IsOwner()) storage.m_nview.ClaimOwnership();
            var inv = storage.GetInventory();
            var item = inv?.GetAllItems().FirstOrDefault(i => i != null && i.m_shared.m_name == sharedName && i.m_stack > 0
                && (string.IsNullOrEmpty(prefabName) || (i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName
                    && i.m_quality == Mathf.Max(1, quality))));
            if (item == null) return 0;
            // Room is free space on existing stacks plus whole empty slots. For example, 10 free
            // on a stack plus 2 empty slots with max stack 50 gives 110; with a stack of 80 and a
            // request of 100, the amount is min(100, min(80, 110)) = 80.
            int capacity = _inv.FindFreeStackSpace(sharedName, item.m_worldLevel) + _inv.GetEmptySlots() * item.m_shared.m_maxStackSize;
            int amount = Mathf.Min(requested, Mathf.Min(item.m_stack, capacity));
            if (amount <= 0) return 0;

            var clone = item.Clone();
            clone.m_stack = amount;
            clone.m_equipped = false;
            // The tag lets FindSortingCargoName and DepositInventoryItem tell sorting cargo apart
            // from the settler's other items.
            if (sortingCargo) clone.m_customData["hf_sort_cargo"] = "1";
            // The settler receives the items first; if taking them out of the container then
            // fails, the same amount is removed again by name so nothing is duplicated.
            if (!_inv.CanAddItem(clone, amount) || !_inv.AddItem(clone)) return 0;
            if (!inv.RemoveItem(item, amount))
            {
                _inv.RemoveItem(sharedName, amount, -1, true);
                return 0;
            }
            // Both inventories are marked changed only after both sides have succeeded.
            inv.Changed();
            _inv.Changed();
            Diagnostics.Log($"Hearthfolk[caretaker]: withdrew {amount} x {sharedName}");
            return amount;
        }

        /// <summary>
        /// Loops because each WithdrawFromStorage call draws from a single stack. With stacks of 30
        /// and 40 and a request of 50, the first call moves 30 and the second 20. The loop stops
        /// early once a call moves nothing. Items taken this way are not tagged as sorting cargo.
        /// </summary>
        internal int WithdrawAvailableFromStorage(Container storage, string sharedName, int requested)
        {
            int moved = 0;
            while (moved < requested)
            {
                int step = WithdrawFromStorage(storage, sharedName, requested - moved);
                if (step <= 0) break;
                moved += step;
            }
            return moved;
        }

        /// <summary>
        /// Removes one unit from the first stack of this name that has stock; returns false when
        /// there is no such stack or no inventory.
        /// </summary>
        internal bool ConsumeInventoryItem(string sharedName)
        {
            if (_inv == null) return false;
            var item = _inv.GetAllItems().FirstOrDefault(i => i != null && i.m_shared.m_name == sharedName && i.m_stack > 0);
            return item != null && _inv.RemoveItem(item, 1);
        }

        /// <summary>
        /// Returns the shared name of the first tagged, non-empty item the settler carries, or null
        /// when there is none.
        /// </summary>
        internal string FindSortingCargoName()
        {
            var inv = _inv;
            if (inv == null) return null;
            return inv.GetAllItems().FirstOrDefault(item => item != null && item.m_stack > 0
                && item.m_customData != null && item.m_customData.ContainsKey("hf_sort_cargo"))?.m_shared.m_name;
        }

        /// <summary>
        /// The reverse of a sorting withdrawal. Only unequipped items that still carry the sort tag
        /// qualify, and the amount is limited by the room in the target container, computed the
        /// same way as in WithdrawFromStorage.
        /// </summary>
        internal int DepositInventoryItem(Container storage, string sharedName, int requested)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null
                || string.IsNullOrEmpty(sharedName) || requested <= 0)
            {
                return 0;
            }
            var item = _inv.GetAllItems().FirstOrDefault(i => i != null && !i.m_equipped && i.m_shared.m_name == sharedName
                && i.m_stack > 0 && i.m_customData != null && i.m_customData.ContainsKey("hf_sort_cargo"));
            var target = storage.GetInventory();
            if (item == null || target == null) return 0;
            int capacity = target.FindFreeStackSpace(sharedName, item.m_worldLevel)
                + target.GetEmptySlots() * item.m_shared.m_maxStackSize;
            int amount = Mathf.Min(requested, Mathf.Min(item.m_stack, capacity));
            if (amount <= 0) return 0;

            // Ownership is claimed only after the early exits, so a deposit that cannot happen
            // does not take over the container.
            if (!storage.m_nview.IsOwner()) storage.m_nview.ClaimOwnership();
            var clone = item.Clone();
            clone.m_stack = amount;
            clone.m_equipped = false;
            // The clone loses the tag so stored items no longer count as sorting cargo.
            clone.m_customData.Remove("hf_sort_cargo");
            // The settler's items are removed before the container add. If the add fails, the
            // clone is tagged again and put back so the cargo is neither lost nor left untagged.
            if (!_inv.RemoveItem(item, amount)) return 0;
            if (!target.AddItem(clone))
            {
                clone.m_customData["hf_sort_cargo"] = "1";
                _inv.AddItem(clone);
                _inv.Changed();
                return 0;
            }
            target.Changed();
            _inv.Changed();
            Diagnostics.Log($"Hearthfolk[caretaker]: sorted {amount} x {sharedName}");
            return amount;
        }

        /// <summary>
        /// Returns false only when no deposit storage can be resolved; every other branch returns
        /// true, meaning the settler is busy with hauling this tick.
        /// </summary>
        internal bool HaulToStorage()
        {
            var storage = ResolveDepositStorage();
            if (storage == null) { SetStatus("$hf_status_no_storage"); return false; }
            if (!CanReachStorage(storage.gameObject))
            {
                // During the back-off window the settler holds in place instead of searching for a
                // path again.
                if (Time.time < _storageUnreachableUntil)
                {
                    Hold();
                    SetStatus("$hf_status_storage_unreachable");
                    return true;
                }
                // The container is approached at a run. A blocked path starts a 6 second back-off.
                ApproachStorage(storage.gameObject, run: true);
                if (_ai.PathBlocked)
                {
                    _storageUnreachableUntil = Time.time + 6f;
                    Hold();
                    SetStatus("$hf_status_storage_unreachable");
                    return true;
                }
                SetStatus("$hf_status_to_storage");
                return true;
            }
            // Reaching the storage clears the back-off so a later trip starts fresh.
            _storageUnreachableUntil = 0f;
            // Wait while the container is open or marked in use.
            if (storage.IsInUse()
                || storage.m_nview != null && storage.m_nview.IsValid()
                && storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                Hold();
                SetStatus("$hf_status_to_storage");
                return true;
            }
            // The settler stops moving before the items are transferred.
            Hold();
            DepositInto(storage);
            SetStatus("$hf_status_deposit");
            return true;
        }

        /// <summary>
        /// Moves each depositable item as a whole stack, and only when the container can take the
        /// full stack; items that do not fit stay with the settler.
        /// </summary>
        private void DepositInto(Container storage)
        {
            if (storage.m_nview == null || !storage.m_nview.IsValid()) return;
            if (!storage.m_nview.IsOwner()) storage.m_nview.ClaimOwnership();
            var target = storage.GetInventory();

            // The list is snapshotted with ToList because MoveItemToThis changes the settler's
            // inventory during the loop.
            foreach (var item in _inv.GetAllItems().Where(IsDepositable).ToList())
            {
                if (target.CanAddItem(item, item.m_stack))
                    target.MoveItemToThis(_inv, item);
            }
        }

        // Unequipped materials go home; equipped items stay with the settler.
        private bool IsDepositable(ItemDrop.ItemData item)
        {
            // Null or equipped items are never deposited.
            if (item == null || item.m_equipped) return false;
            var type = item.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Material) return true; // harvest, cuttings, tool resources
            // Foragers and hunters also bring home consumables and trophies.
            return (Role == SettlerRole.Forager || Role == SettlerRole.Hunter)
                && (type == ItemDrop.ItemData.ItemType.Consumable || type == ItemDrop.ItemData.ItemType.Trophy);
        }

        /// <summary>
        /// Maps the role to its localization key. Any role not listed falls back to the idle key.
        /// </summary>
        private static string LocalizeRole(SettlerRole role) => Localization.instance.Localize(
            role switch
            {
                SettlerRole.Lumberjack => "$hf_role_lumberjack",
                SettlerRole.Guard => "$hf_role_guard",
                SettlerRole.Caretaker => "$hf_role_caretaker",
                SettlerRole.Miner => "$hf_role_miner",
                SettlerRole.Follower => "$hf_role_follower",
                SettlerRole.Farmer => "$hf_role_farmer",
                SettlerRole.Cook => "$hf_role_cook",
                SettlerRole.Forager => "$hf_role_forager",
                SettlerRole.Hunter => "$hf_role_hunter",
                _ => "$hf_role_idle"
            });

        /// <summary>
        /// Called on a dormant replacement. Each call re-applies dormancy, which does nothing once
        /// hidden, and hides stray renderers. It keeps returning until the stored UTC ticks have
        /// passed and any container present is bound. A stored value of 0 counts as ready at once.
        /// </summary>
        private void MaintainRespawn()
        {
            EnterRespawnDormancy();
            SweepDormantRenderers();
            long readyAt = _nview.GetZDO().GetLong("hf_respawn_at", 0L);
            if (readyAt > DateTime.UtcNow.Ticks || (_container != null && !_container.Bound)) return;
            // The same home offset that TryCreateRespawnReplacement used for the spawn: 2.2 m
            // along world X and 0.5 m up.
            var respawnPosition = Home + Vector3.right * 2.2f + Vector3.up * 0.5f;
            transform.position = respawnPosition;
            // The ZDO position is set along with the transform and rigidbody, so the networked
            // copy agrees. Velocity is zeroed only on a non-kinematic body.
            _nview.GetZDO().SetPosition(respawnPosition);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = respawnPosition;
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
            }
            // Visibility is restored before health is refilled, and only then are the respawn
            // flags written by TryCreateRespawnReplacement cleared.
            SetRespawnPresentation(true);
            if (_body != null) _body.SetHealth(_body.GetMaxHealth());
            _nview.GetZDO().Set("hf_respawning", false);
            _nview.GetZDO().Set("hf_respawn_at", 0L);
            // Cleared so any check of this flag treats the equipment as not yet normalized after
            // the return.
            _equipmentNormalized = false;
            SetStatus("$hf_status_respawned");
            Diagnostics.Log("Hearthfolk[respawn]: " + PanelName + " returned at the hearth");
        }

        /// <summary>
        /// Records the enabled state of every renderer and collider, inactive children included,
        /// then disables them. It also disables the AI and body and makes the rigidbody kinematic.
        /// The _respawnHidden guard stops a repeat call from overwriting the saved states with the
        /// already-disabled ones.
        /// </summary>
        private void EnterRespawnDormancy()
        {
            if (_respawnHidden) return;
            _respawnRendererStates = GetComponentsInChildren<Renderer>(true)
                .ToDictionary(renderer => renderer, renderer => renderer.enabled);
            _respawnColliderStates = GetComponentsInChildren<Collider>(true)
                .ToDictionary(collider => collider, collider => collider.enabled);
            foreach (var renderer in _respawnRendererStates.Keys) renderer.enabled = false;
            foreach (var collider in _respawnColliderStates.Keys) collider.enabled = false;
            if (_ai != null)
            {
                _respawnAiWasEnabled = _ai.enabled;
                _ai.enabled = false;
            }
            if (_body != null && _body.m_body != null)
            {
                _respawnBodyWasEnabled = _body.enabled;
                _respawnBodyWasKinematic = _body.m_body.isKinematic;
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
                _body.m_body.isKinematic = true;
                _body.enabled = false;
            }
            _respawnHidden = true;
        }

        /// <summary>
        /// Runs at most every 0.5 s while hidden. Any renderer found enabled is switched off; one
        /// not seen before is recorded as enabled, so it becomes visible again when presentation is
        /// restored.
        /// </summary>
        private void SweepDormantRenderers()
        {
            if (!_respawnHidden || _respawnRendererStates == null || Time.time < _nextDormantSweep) return;
            _nextDormantSweep = Time.time + 0.5f;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled) continue;
                if (!_respawnRendererStates.ContainsKey(renderer)) _respawnRendererStates[renderer] = true;
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Only restores; a false argument or a settler that is not hidden does nothing. Components
        /// that have been destroyed since they were recorded are skipped by the null checks.
        /// </summary>
        private void SetRespawnPresentation(bool visible)
        {
            if (!visible || !_respawnHidden) return;
            if (_respawnRendererStates != null)
                foreach (var state in _respawnRendererStates)
                    if (state.Key != null) state.Key.enabled = state.Value;
            if (_respawnColliderStates != null)
                foreach (var state in _respawnColliderStates)
                    if (state.Key != null) state.Key.enabled = state.Value;
            if (_ai != null) _ai.enabled = _respawnAiWasEnabled;
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.isKinematic = _respawnBodyWasKinematic;
                _body.enabled = _respawnBodyWasEnabled;
            }
            _respawnHidden = false;
        }

        /// <summary>
        /// Handles a death once, on the owner, and not for a settler that is itself still
        /// respawning. The current state is exited first. A replacement is then built with the
        /// equipment snapshot, and the bed is released only if that fails. Cargo goes to a
        /// tombstone or is dropped. Equipment is dropped only when no replacement carries it.
        /// </summary>
        private void OnSettlerDeath()
        {
            if (!Valid || !_nview.IsOwner() || _deathHandled || IsRespawning) return;
            // The flag is set before any work so repeated death events are ignored even if a later
            // step throws.
            _deathHandled = true;
            _current?.Exit(this);
            int retainedCount = 0;
            bool replacementQueued = false;

            try
            {
                // retainedCount is set before the spawn attempt, so the log reports it even when
                // the spawn fails.
                var replacementEquipment = SerializeRespawnEquipment(out retainedCount);
                replacementQueued = TryCreateRespawnReplacement(replacementEquipment);
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Hearthfolk: respawn scheduling failed: " + exception.Message);
            }

            if (!replacementQueued)
            {
                try { ReleaseBed(); }
                catch (Exception exception) { Jotunn.Logger.LogWarning("Hearthfolk: bed release after failed respawn failed: " + exception.Message); }
            }

            if (_inv != null)
            {
                var allItems = _inv.GetAllItems().Where(item => item != null).ToList();
                var cargoItems = allItems.Where(item => !IsRespawnEquipment(item)).ToList();
                // Each stack counts at least 1: stacks of 20, 1 and 0 give 22.
                int cargoStackCount = cargoItems.Sum(item => Mathf.Max(1, item.m_stack));
                bool graveCreated = false;
                try
                {
                    graveCreated = TryCreateDeathCargoGrave(cargoItems);
                    if (!graveCreated) DropDeathItems(cargoItems);
                    // A failed replacement cannot preserve its equipment snapshot; drop that copy rather than lose it.
                    if (!replacementQueued) DropDeathItems(allItems.Where(IsRespawnEquipment));
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Hearthfolk: death inventory recovery failed: " + exception.Message);
                }
                finally
                {
                    // The inventory is emptied in finally, even if recovery threw, so the dead
                    // settler does not keep items that were copied to a grave, dropped or
                    // snapshotted.
                    _inv.RemoveAll();
                }
                string cargoResult = cargoStackCount <= 0 ? "no cargo"
                    : graveCreated ? $"{cargoStackCount} cargo items left in a tombstone"
                    : $"{cargoStackCount} cargo items dropped without a tombstone";
                // The same respawn summary is built in both branches; the branch without an
                // inventory reports no cargo.
                string respawnResult = replacementQueued ? $"respawn queued for {HfConfig.RespawnMinutes.Value} minutes" : "replacement spawn failed; retained equipment dropped";
                Diagnostics.Log($"Hearthfolk[death]: {PanelName} died; {retainedCount} equipment items retained, " + cargoResult + ", " + respawnResult);
            }
            else
            {
                string respawnResult = replacementQueued ? $"respawn queued for {HfConfig.RespawnMinutes.Value} minutes" : "replacement spawn failed; retained equipment dropped";
                Diagnostics.Log($"Hearthfolk[death]: {PanelName} died; {retainedCount} equipment items retained, {respawnResult}");
            }
        }

        /// <summary>
        /// Returns true for empty cargo so the caller drops nothing. It spawns the player tombstone
        /// prefab at the body's center point, or 0.7 m above the settler. If any item cannot be
        /// placed, the whole grave is destroyed and false is returned so the caller drops all
        /// cargo; partial graves are never kept.
        /// </summary>
        private bool TryCreateDeathCargoGrave(IReadOnlyCollection<ItemDrop.ItemData> cargoItems)
        {
            if (cargoItems == null || cargoItems.Count == 0) return true;
            GameObject graveObject = null;
            try
            {
                var tombstonePrefab = PrefabManager.Instance?.GetPrefab("Player_tombstone");
                if (tombstonePrefab == null) return false;
                var deathPoint = _body != null ? _body.GetCenterPoint() : transform.position + Vector3.up * 0.7f;
                graveObject = UnityEngine.Object.Instantiate(tombstonePrefab, deathPoint, transform.rotation);
                var tombstone = graveObject != null ? graveObject.GetComponent<TombStone>() : null;
                var graveContainer = graveObject != null ? graveObject.GetComponent<Container>() : null;
                var graveView = graveObject != null ? graveObject.GetComponent<ZNetView>() : null;
                var graveInventory = graveContainer != null ? graveContainer.GetInventory() : null;
                // The grave is kept only when every needed component exists and this peer owns its
                // valid network view.
                if (tombstone == null || graveContainer == null || graveInventory == null || graveView == null
                    || !graveView.IsValid() || !graveView.IsOwner())
                {
                    DestroyDeathGrave(graveObject);
                    return false;
                }

                foreach (var cargoItem in cargoItems)
                {
                    var clone = cargoItem.Clone();
                    clone.m_equipped = false;
                    // Each clone tries its old grid position first, then any free slot.
                    if (!graveInventory.AddItem(clone, clone.m_gridPos) && !graveInventory.AddItem(clone))
                    {
                        DestroyDeathGrave(graveObject);
                        return false;
                    }
                }

                // Setup gives the tombstone the settler's name and owner id; Save writes the
                // filled container.
                tombstone.Setup(PanelName, OwnerId);
                graveContainer.Save();
                return true;
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Hearthfolk: could not create " + PanelName + "'s cargo grave: " + exception.Message);
                DestroyDeathGrave(graveObject);
                return false;
            }
        }

        /// <summary>
        /// An owned, valid network view is destroyed through ZNetView so the removal is networked;
        /// otherwise the object is destroyed locally.
        /// </summary>
        private static void DestroyDeathGrave(GameObject graveObject)
        {
            if (graveObject == null) return;
            var graveView = graveObject.GetComponent<ZNetView>();
            if (graveView != null && graveView.IsValid() && graveView.IsOwner()) graveView.Destroy();
            else UnityEngine.Object.Destroy(graveObject);
        }

        /// <summary>
        /// Drops each non-null item at a random point within 0.5 m of the settler, 0.7 m up.
        /// Failures are logged per item so the remaining items still drop.
        /// </summary>
        private void DropDeathItems(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items)
        {
            foreach (var item in items.Where(item => item != null))
            {
                try
                {
                    var offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                    ItemDrop.DropItem(item, item.m_stack,
                        transform.position + new Vector3(offset.x, 0.7f, offset.y), Quaternion.identity);
                }
                catch (Exception exception)
                {
                    string itemName = item.m_shared != null ? item.m_shared.m_name : "unknown item";
                    Jotunn.Logger.LogWarning($"Hearthfolk: could not drop {itemName} from {PanelName}'s death inventory: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Builds an inventory the size of the settler's, or 8 by 4 when there is none. Clones of
        /// equipment items are placed at their own grid positions, and retainedCount counts only
        /// those placed. The result is saved to a ZPackage and returned as base64.
        /// </summary>
        private string SerializeRespawnEquipment(out int retainedCount)
        {
            int width = _inv != null ? _inv.GetWidth() : 8;
            int height = _inv != null ? _inv.GetHeight() : 4;
            var replacementEquipment = new Inventory("Hearthfolk respawn", null, width, height);
            retainedCount = 0;
            if (_inv != null)
            {
                foreach (var item in _inv.GetAllItems().Where(IsRespawnEquipment))
                {
                    var clone = item.Clone();
                    if (replacementEquipment.AddItem(clone, clone.m_gridPos)) retainedCount++;
                }
            }

            var package = new ZPackage();
            replacementEquipment.Save(package);
            return package.GetBase64();
        }

        /// <summary>
        /// Spawns a new settler at the home offset and copies this settler's identity, role, job,
        /// appearance, place, storage and needs data into its ZDO. It returns false, destroying the
        /// object, when the spawn has no valid network view or controller.
        /// </summary>
        private bool TryCreateRespawnReplacement(string inventoryData)
        {
            var settlerPrefab = PrefabManager.Instance?.GetPrefab("hf_settler");
            if (settlerPrefab == null) return false;
            var z = _nview.GetZDO();
            var home = Home;
            var respawnPosition = home + Vector3.right * 2.2f + Vector3.up * 0.5f;
            var spawnedRespawn = UnityEngine.Object.Instantiate(settlerPrefab, respawnPosition, transform.rotation);
            var respawnView = spawnedRespawn != null ? spawnedRespawn.GetComponent<ZNetView>() : null;
            var respawn = spawnedRespawn != null ? spawnedRespawn.GetComponent<SettlerController>() : null;
            if (respawnView == null || !respawnView.IsValid() || respawn == null)
            {
                if (spawnedRespawn != null) UnityEngine.Object.Destroy(spawnedRespawn);
                return false;
            }

            var respawnZdo = respawnView.GetZDO();
            respawnZdo.Set("hf_owner", OwnerId);
            respawnZdo.Set("hf_home", home);
            respawnZdo.Set("hf_name", DisplayName);
            respawnZdo.Set("hf_identity", StableIdentity);
            respawnZdo.Set("hf_role", (int)Role);
            respawnZdo.Set("hf_flags", (int)Flags);
            respawnZdo.Set("hf_caretaker_tasks", (int)EnabledCaretakerTasks);
            respawnZdo.Set("hf_lumberjack_mode", (int)LumberjackMode);
            respawnZdo.Set("hf_farmer_crops", FarmerCropPermissions);
            respawnZdo.Set("hf_farmer_mode", (int)FarmerMode);
            respawnZdo.Set("hf_farmer_markers_configured", FarmerMarkersConfigured);
            respawnZdo.Set("hf_farmer_markers", z.GetString("hf_farmer_markers", string.Empty));
            respawnZdo.Set("hf_farmer_stock_targets", FarmerStockTargets);
            // The workstation and follower target are reset, so the replacement starts unattached,
            // and its follower wait position is home.
            respawnZdo.Set("hf_workstation", ZDOID.None);
            // Defaults of 6 and 22 are used when this settler never stored a shift.
            respawnZdo.Set("hf_guard_shift_start", z.GetInt("hf_guard_shift_start", 6));
            respawnZdo.Set("hf_guard_shift_end", z.GetInt("hf_guard_shift_end", 22));
            respawnZdo.Set("hf_guard_shift_initialized", z.GetBool("hf_guard_shift_initialized", false));
            respawnZdo.Set("hf_guard_patrol_configured", z.GetBool("hf_guard_patrol_configured", false));
            respawnZdo.Set("hf_guard_patrol_route", z.GetString("hf_guard_patrol_route", string.Empty));
            respawnZdo.Set("hf_follower_target", 0L);
            respawnZdo.Set("hf_follower_target_name", string.Empty);
            respawnZdo.Set("hf_follower_mode", 0);
            respawnZdo.Set("hf_follower_wait_position", home);
            respawnZdo.Set("hf_follower_combat_mode", z.GetInt("hf_follower_combat_mode", 0));
            CopyAppearanceState(z, respawnZdo);
            respawnZdo.Set("hf_radius", z.GetFloat("hf_radius", 0f));
            CopyPlaceState(z, respawnZdo);
            StorageLink.CopyAssignment(z, respawnZdo);
            CopyNeedsState(z, respawnZdo);
            // The snapshot is written to the ZDO item data and also loaded into the replacement's
            // live inventory.
            respawnZdo.Set(ZDOVars.s_items, inventoryData);
            // At least one minute: a configured 0 still gives now plus 1 minute, in UTC ticks,
            // which MaintainRespawn compares with DateTime.UtcNow.Ticks.
            respawnZdo.Set("hf_respawn_at", DateTime.UtcNow.AddMinutes(Mathf.Max(1, HfConfig.RespawnMinutes.Value)).Ticks);
            respawnZdo.Set("hf_respawning", true);
            respawnZdo.SetPosition(respawnPosition);
            if (respawn._inv != null) respawn._inv.Load(new ZPackage(inventoryData));
            // The replacement is hidden at once, so it stays invisible until its respawn time.
            respawn.EnterRespawnDormancy();
            return true;
        }

        /// <summary>
        /// These item types are kept across death. Any other type, such as materials, consumables
        /// or trophies, is treated as cargo.
        /// </summary>
        private static bool IsRespawnEquipment(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clears the workstation link and the role stored alongside it; does nothing when the
        /// settler is not valid.
        /// </summary>
        private void ReleaseWorkstation()
        {
            if (!Valid) return;
            var z = _nview.GetZDO();
            z.Set("hf_workstation", ZDOID.None);
            z.Set("hf_workstation_prev_role", 0);
        }

        /// <summary>
        /// Clears the local bed references and the settler's own link first. It then finds the bed
        /// by its stored id, or else among cached beds by prefab, creator and distance from the
        /// stored position. The claim is cleared only when it belongs to this settler.
        /// </summary>
        private void ReleaseBed()
        {
            _bed = null;
            _bedAccessBed = null;
            // The stored bed data is read before the link is cleared below.
            var bedId = _nview.GetZDO().GetZDOID("hf_bed");
            Vector3 bedPosition = _nview.GetZDO().GetVec3("hf_bed_pos", Vector3.zero);
            string bedPrefab = _nview.GetZDO().GetString("hf_bed_prefab", string.Empty);
            long bedCreator = _nview.GetZDO().GetLong("hf_bed_creator", 0L);
            _nview.GetZDO().Set("hf_bed", ZDOID.None);
            ClearCurrentBedIdentity();
            // Without a scene only the settler's own state is cleared.
            if (ZNetScene.instance == null) return;
            var bedObject = bedId != ZDOID.None ? ZNetScene.instance.FindInstance(bedId) : null;
            var bed = bedObject != null ? bedObject.GetComponent<Bed>() ?? bedObject.GetComponentInChildren<Bed>(true) : null;
            if (bed == null && !string.IsNullOrEmpty(bedPrefab))
            {
                // Candidates must match the stored prefab and creator and be within 0.85 m of the
                // stored position; the nearest one is used.
                bed = SceneObjectCache.Get<Bed>(1.5f)
                    .Where(candidate => candidate != null && candidate.m_nview != null && candidate.m_nview.IsValid()
                        && string.Equals(BedPrefab(candidate), bedPrefab, StringComparison.Ordinal)
                        && BedCreator(candidate) == bedCreator && Vector3.Distance(candidate.transform.position, bedPosition) <= 0.85f)
                    .OrderBy(candidate => Vector3.Distance(candidate.transform.position, bedPosition))
                    .FirstOrDefault();
            }
            if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid()) return;
            // Ownership is claimed so the claim fields can be written.
            if (!bed.m_nview.IsOwner()) bed.m_nview.ClaimOwnership();
            var bedZdo = bed.m_nview.GetZDO();
            var claimantId = bedZdo.GetZDOID("hf_claim");
            string claimantIdentity = bedZdo.GetString("hf_claim_identity", string.Empty);
            // A stored claimant identity is compared with StableIdentity when present; otherwise
            // the claimant ZDOID is compared with this settler's.
            bool ownsClaim = !string.IsNullOrEmpty(claimantIdentity)
                ? claimantIdentity == StableIdentity
                : claimantId == MyZdoid;
            if (!ownsClaim) return;
            bedZdo.Set("hf_claim", ZDOID.None);
            bedZdo.Set("hf_claim_identity", string.Empty);
            // The bed's own owner id and name are cleared as well, leaving the bed unowned.
            bedZdo.Set(ZDOVars.s_owner, 0L);
            bedZdo.Set(ZDOVars.s_ownerName, string.Empty);
        }
    }
}
