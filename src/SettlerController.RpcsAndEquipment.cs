/*
 * Handles the network requests that change a resident's setup, and picks what the resident holds.
 * The local-player Request methods check state and send an RPC. Each RPC handler acts only on the
 * ZDO owner, checks the sender (CanManageRequest, or NetworkRequest for follower commands),
 * validates or clamps the value, and writes ZDO keys. SyncEquipment reads those keys: weapon mode
 * and the preferred prefab per slot. It wears armour from the inventory, then holds a role tool or
 * ranks weapons with BestMeleeWeapon and BestRangedWeapon, adding ammo and a shield.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Returns false without sending anything when there is no local player, the resident is
        /// invalid or respawning, or the inventory is missing or not empty. Only the non-empty case
        /// shows a message. RPC_Dismiss repeats the empty-inventory check on the owner, because the
        /// inventory can change before the request arrives.
        /// </summary>
        internal bool RequestDismiss()
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null || IsRespawning) return false;
            if (_inv == null || _inv.NrOfItems() != 0)
            {
                player.Message(MessageHud.MessageType.Center, "$hf_dismiss_not_empty");
                return false;
            }
            _nview.InvokeRPC("hf_Dismiss", player.GetPlayerID());
            return true;
        }

        /// <summary>
        /// Gates transfer requests on the local side; the owner repeats its own checks in
        /// RPC_TransferHearth.
        /// </summary>
        internal bool CanTransfer { get { return Valid && !IsRespawning && LocalPlayerCanManage; } }

        /// <summary>
        /// True only means the RPC was sent. The owner can still refuse it: for example, the hearth
        /// may not resolve or may belong to someone else.
        /// </summary>
        internal bool RequestTransfer(ZDOID hearthId)
        {
            var player = Player.m_localPlayer;
            if (!CanTransfer || player == null || hearthId == ZDOID.None) return false;
            _nview.InvokeRPC("hf_TransferHearth", player.GetPlayerID(), hearthId);
            return true;
        }

        /// <summary>
        /// Runs only on the owner. A hearth that resolves but has a different owner is refused
        /// without a log line. Before the new home is written, the code clears all state tied to
        /// the old settlement: sleep, sitting, bed, place preferences, storage link, workstation
        /// claim, guard route and farmer markers.
        /// </summary>
        private void RPC_TransferHearth(long sender, long requesterId, ZDOID hearthId)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident transfer") || IsRespawning) return;
            Vector3 destination;
            long destinationOwner;
            if (!HearthRegistry.TryResolve(hearthId, out destination, out destinationOwner))
            {
                Diagnostics.Log("Hearthfolk[transfer]: " + PanelName + " has no hearth " + hearthId + " to move to");
                return;
            }
            // A zero owner on either side allows the move. For example, destinationOwner 0 with
            // OwnerId 42 passes, while 7 against 42 returns.
            if (destinationOwner != 0L && OwnerId != 0L && destinationOwner != OwnerId) return;

            // Read before hf_home is overwritten; it is used only for the distance in the log
            // line.
            var previousHome = Home;
            var zdo = _nview.GetZDO();
            StopSleep();
            StopWaitingSit();
            ReleaseBed();
            ClearSettlementPlacePreferences();
            StorageLink.Clear(zdo);
            // Every role owns a shared workstation claim.  Release it when the
            // resident's identity moves to the new hearth so the old station can
            // be assigned again immediately.
            zdo.Set("hf_workstation", ZDOID.None);
            // Each route or marker list is cleared together with its configured flag set to false.
            // This is the same pair RPC_SetFarmerMarkers writes for "not configured".
            zdo.Set("hf_guard_patrol_configured", false);
            zdo.Set("hf_guard_patrol_route", string.Empty);
            zdo.Set("hf_farmer_markers_configured", false);
            zdo.Set("hf_farmer_markers", string.Empty);
            // A follower is switched to Returning, with the new hearth as its wait position, so it
            // heads there instead of to the old home.
            if (Role == SettlerRole.Follower) SetFollowerState(0L, string.Empty, FollowerMode.Returning, destination);
            zdo.Set("hf_home", destination);
            // Drops the cached _anchors value so nothing keeps using what was held for the
            // previous home.
            _anchors = null;
            PlaceAtNewHearth(destination);
            SetStatus("$hf_status_transferred");
            Diagnostics.Log("Hearthfolk[transfer]: " + PanelName + " moved " + Vector3.Distance(previousHome, destination).ToString("0") + "m to a new hearth");
        }

        /// <summary>
        /// Lands 0.5 m above the hearth, offset up to 1.6 m on x and z. For example, hearth
        /// (10,0,20) with offsets 1.2 and -0.7 gives (11.2,0.5,19.3). The position is written to
        /// the transform, the ZDO and the rigidbody, so the local and networked copies agree.
        /// Velocity is zeroed only on a non-kinematic body.
        /// </summary>
        private void PlaceAtNewHearth(Vector3 destination)
        {
            var ground = destination + Vector3.up * 0.5f + new Vector3(Random.Range(-1.6f, 1.6f), 0.0f, Random.Range(-1.6f, 1.6f));
            Hold();
            _ai?.SetPatrolPoint(destination);
            transform.position = ground;
            _nview.GetZDO().SetPosition(ground);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = ground;
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Values not defined in SettlerRole are logged and ignored. Every accepted change drops
        /// the workstation claim. Entering or leaving Follower resets the follow target to
        /// Returning at the current position; entering it also stops sleep and frees the bed.
        /// </summary>
        private void RPC_SetRole(long sender, long requesterId, int requestedRole)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident role change")) return;
            if (!System.Enum.IsDefined(typeof(SettlerRole), requestedRole))
            {
                Diagnostics.Log("Hearthfolk[role]: ignored unknown role " + requestedRole + " for " + PanelName);
                return;
            }
            var role = (SettlerRole)requestedRole;
            var zdo = _nview.GetZDO();
            zdo.Set("hf_workstation", ZDOID.None);
            if (role == SettlerRole.Follower)
            {
                StopSleep();
                ReleaseBed();
                SetFollowerState(0L, string.Empty, FollowerMode.Returning, Position);
            }
            else if (Role == SettlerRole.Follower)
            {
                // Leaving the follower role clears the followed player so no stale target stays in
                // the ZDO.
                SetFollowerState(0L, string.Empty, FollowerMode.Returning, Position);
            }
            zdo.Set("hf_role", (int)role);
            // The 6–22 default applies only the first time the resident becomes a guard. The
            // initialized flag, also set by RPC_SetGuardSchedule, keeps a custom shift across
            // later role changes.
            if (role == SettlerRole.Guard && !zdo.GetBool("hf_guard_shift_initialized", false))
            {
                zdo.Set("hf_guard_shift_start", 6);
                zdo.Set("hf_guard_shift_end", 22);
                zdo.Set("hf_guard_shift_initialized", true);
            }
            SetStatus(string.Empty);
        }

        /// <summary>
        /// Only authenticates the sender as the requesting player, so any player can give follow
        /// and wait commands. Manage rights matter only for ReturnHome. A command value outside the
        /// three handled cases does nothing.
        /// </summary>
        private void RPC_FollowerCommand(long sender, long requesterId, int requestedCommand)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Follower || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "follower command")) return;
            var command = (FollowerCommand)requestedCommand;
            if (command == FollowerCommand.FollowMe)
            {
                // FollowMe needs the requester's Player object, to store its name; if that object
                // can't be found, the request is dropped.
                var player = Player.GetPlayer(requesterId);
                if (player == null) return;
                SetFollowerState(requesterId, player.GetPlayerName(), FollowerMode.Following, Position);
                StopSleep();
                StopWaitingSit();
                SetStatus("$hf_status_follower_following");
            }
            else if (command == FollowerCommand.WaitHere)
            {
                // Only the player currently being followed can make the follower wait.
                if (FollowerTargetId != requesterId) return;
                SetFollowerState(requesterId, FollowerTargetName, FollowerMode.Waiting, Position);
                Hold();
                SetStatus("$hf_status_follower_waiting");
            }
            else if (command == FollowerCommand.ReturnHome)
            {
                // Sends the follower home for either a manager or the player it is following.
                if (CanManage(requesterId) || FollowerTargetId == requesterId)
                {
                    SetFollowerState(0L, string.Empty, FollowerMode.Returning, Position);
                    SetStatus("$hf_status_follower_returning");
                }
            }
        }

        /// <summary>
        /// The stored value is the enum value plus one. For example, mode 2 is saved as 3, so a
        /// stored 0 can only mean "never set". _nextEquip is reset and SyncEquipment is called
        /// right away, so the new mode applies on this call.
        /// </summary>
        private void RPC_SetWeaponMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident weapon mode change")) return;
            if (!System.Enum.IsDefined(typeof(WeaponMode), requestedMode))
            {
                Jotunn.Logger.LogWarning("Hearthfolk: refused unknown weapon mode " + requestedMode);
                return;
            }
            // Zero is reserved for the protocol default (Melee) and never saved.
            _nview.GetZDO().Set("hf_weapon_mode", requestedMode + 1);
            _nextEquip = 0.0f;
            SyncEquipment();
        }

        /// <summary>
        /// A null prefab is treated the same as an empty one, which clears the preference for that
        /// slot. A non-empty name is accepted only after an inventory check.
        /// </summary>
        private void RPC_SetPreferredWeapon(long sender, long requesterId, int requestedSlot, string requestedPrefab)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident preferred weapon change")) return;
            if (!System.Enum.IsDefined(typeof(PreferredWeaponSlot), requestedSlot))
            {
                Jotunn.Logger.LogWarning("Hearthfolk: refused unknown preferred weapon slot " + requestedSlot);
                return;
            }
            var slot = (PreferredWeaponSlot)requestedSlot;
            requestedPrefab = requestedPrefab ?? string.Empty;

            // Validate against the resident's actual inventory.  Clearing sends
            // an empty prefab name; anything else must identify a weapon the
            // resident currently owns in the matching mode slot.  This prevents
            // a forged RPC from asserting ownership of an item they do not have.
            if (!string.IsNullOrEmpty(requestedPrefab))
            {
                // The last clause ties slot to weapon kind: the Ranged slot accepts only bows, the
                // Melee slot only non-bows. A null inventory yields null, so the request is
                // refused.
                var owned = _inv?.GetAllItems().FirstOrDefault(candidate => WeaponPrefabName(candidate) == requestedPrefab && IsWeaponType(candidate) && (slot == PreferredWeaponSlot.Ranged) == IsBow(candidate));
                if (owned == null)
                {
                    Jotunn.Logger.LogWarning("Hearthfolk: refused preferred weapon " + requestedPrefab + " " + "because the resident does not own it in slot " + slot);
                    return;
                }
            }

            // The slot picks which of the two ZDO keys is written; the other slot's preference is
            // left unchanged.
            _nview.GetZDO().Set(slot == PreferredWeaponSlot.Ranged ? "hf_preferred_ranged_weapon" : "hf_preferred_melee_weapon", requestedPrefab);
            _nextEquip = 0.0f;
            SyncEquipment();
        }

        /// <summary>
        /// Out-of-range values are clamped, not refused. For example, 7 becomes 2 and -1 becomes 0.
        /// Choosing Passive also drops the current hostile target at once.
        /// </summary>
        private void RPC_SetFollowerCombatMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Follower || !CanManageRequest(sender, requesterId, "follower combat mode change")) return;
            var mode = (FollowerCombatMode)Mathf.Clamp(requestedMode, 0, 2);
            _nview.GetZDO().Set("hf_follower_combat_mode", (int)mode);
            if (mode == FollowerCombatMode.Passive) _ai.ClearHostileTarget();
        }

        /// <summary>
        /// Writes all four follower keys together, so target, name, mode and wait position never
        /// disagree. A null name is stored as empty. Nothing is written off the owner.
        /// </summary>
        private void SetFollowerState(long targetId, string targetName, FollowerMode mode, Vector3 waitPosition)
        {
            if (!Valid || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set("hf_follower_target", targetId);
            zdo.Set("hf_follower_target_name", targetName ?? string.Empty);
            zdo.Set("hf_follower_mode", (int)mode);
            zdo.Set("hf_follower_wait_position", waitPosition);
        }

        /// <summary>
        /// Only applies while the resident is a guard. It sets the initialized flag so RPC_SetRole
        /// won't later reset the hours to its defaults.
        /// </summary>
        private void RPC_SetGuardSchedule(long sender, long requesterId, int startHour, int endHour)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident guard schedule change") || Role != SettlerRole.Guard) return;
            var zdo = _nview.GetZDO();
            zdo.Set("hf_guard_shift_start", WrapHour(startHour));
            zdo.Set("hf_guard_shift_end", WrapHour(endHour));
            zdo.Set("hf_guard_shift_initialized", true);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, hence the extra +24. For example, -1 gives
        /// (-1+24)%24 = 23, and 25 gives (1+24)%24 = 1.
        /// </summary>
        private static int WrapHour(int hour) { return ((hour % 24) + 24) % 24; }

        private void RPC_SetFlags(long sender, long requesterId, int flags)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident flag change")) return;
            // The flag bits are stored exactly as sent, with no masking.
            _nview.GetZDO().Set("hf_flags", flags);
        }

        private void RPC_SetCaretakerTasks(long sender, long requesterId, int tasks)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident caretaker task change")) return;
            // Keeps only the low six bits. For example, 70 (binary 1000110) is stored as 6.
            _nview.GetZDO().Set("hf_caretaker_tasks", tasks & 63);
        }

        private void RPC_SetLumberjackMode(long sender, long requesterId, int requestedMode)
        {
            // Any failed check, including a mode not defined in LumberjackWorkMode, drops the
            // request without logging.
            if (!_nview.IsOwner() || Role != SettlerRole.Lumberjack || !CanManageRequest(sender, requesterId, "resident lumberjack mode change") || !System.Enum.IsDefined(typeof(LumberjackWorkMode), requestedMode)) return;
            _nview.GetZDO().Set("hf_lumberjack_mode", requestedMode);
        }

        private void RPC_SetFarmerCrops(long sender, long requesterId, string permissions)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident farmer crop change")) return;
            // Unlike the other farmer settings, this has no farmer-role check. The string is
            // stored only after FarmCropCatalog.NormalizePermissions.
            _nview.GetZDO().Set("hf_farmer_crops", FarmCropCatalog.NormalizePermissions(permissions));
        }

        private void RPC_SetFarmerMode(long sender, long requesterId, int requestedMode)
        {
            // The cast happens before validation; any value other than Plant, Harvest or FullCycle
            // is ignored.
            var mode = (FarmerWorkMode)requestedMode;
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer mode change") || mode != FarmerWorkMode.Plant && mode != FarmerWorkMode.Harvest && mode != FarmerWorkMode.FullCycle) return;
            _nview.GetZDO().Set("hf_farmer_mode", (int)mode);
        }

        /// <summary>
        /// configured == 0 resets to "not configured". Otherwise only markers that belong to this
        /// home and owner are kept. The list is stored as configured even if filtering leaves it
        /// empty.
        /// </summary>
        private void RPC_SetFarmerMarkers(long sender, long requesterId, int configured, string encodedMarkers)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer marker change")) return;
            ZDO farmer = _nview.GetZDO();
            if (configured == 0)
            {
                farmer.Set("hf_farmer_markers_configured", false);
                farmer.Set("hf_farmer_markers", string.Empty);
                return;
            }

            // Revalidate against this settlement's markers on the owner;
            // remote marker lists are never authoritative.
            var knownMarkers = new HashSet<ZDOID>(FarmMarker.MarkersFor(Home, OwnerId).Select(marker => marker.PersistentId).Where(id => id != ZDOID.None));
            // Unknown ids are dropped first, then duplicates (keeping the first occurrence, so
            // order is preserved), then the list is cut at 64 entries.
            var markers = ExilesHearth.DecodePatrolRoute(encodedMarkers).Where(knownMarkers.Contains).Distinct().Take(64).ToList();
            farmer.Set("hf_farmer_markers", ExilesHearth.EncodePatrolRoute(markers));
            farmer.Set("hf_farmer_markers_configured", true);
        }

        /// <summary>
        /// cropKey must equal the PermissionKey of a catalog option, or nothing changes. The target
        /// is clamped to 0–10000 (for example, 25000 becomes 10000) and merged into the existing
        /// encoded string.
        /// </summary>
        private void RPC_SetFarmerStockTarget(long sender, long requesterId, string cropKey, int target)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer stock target change")) return;
            var crop = FarmCropCatalog.PermissionOptions().FirstOrDefault(option => FarmCropCatalog.PermissionKey(option) == cropKey);
            if (crop == null) return;
            string previous = _nview.GetZDO().GetString("hf_farmer_stock_targets", string.Empty);
            _nview.GetZDO().Set("hf_farmer_stock_targets", FarmCropCatalog.SetStockTarget(previous, crop, Mathf.Clamp(target, 0, 10000)));
        }

        private void RPC_SetStorage(long sender, long requesterId, ZDOID containerId)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident storage assignment")) return;
            // ZDOID.None unlinks the storage; any other id is linked.
            if (containerId == ZDOID.None) StorageLink.Clear(_nview.GetZDO());
            else StorageLink.Set(_nview.GetZDO(), containerId);
        }

        /// <summary>
        /// Refuses unless the inventory is present and empty, so dismissing never destroys carried
        /// items. The current state is exited and all claims are released before ZNetScene destroys
        /// the object.
        /// </summary>
        private void RPC_Dismiss(long sender, long requesterId)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident dismissal") || IsRespawning || _inv == null || _inv.NrOfItems() != 0) return;
            _current?.Exit(this);
            StopSleep();
            ReleaseWorkstation();
            ReleaseBed();
            ClearSettlementPlacePreferences();
            StorageLink.Clear(_nview.GetZDO());
            Diagnostics.Log("Hearthfolk[dismiss]: " + PanelName + " dismissed by owner " + requesterId);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Falls back to the localized "$hf_settler" when the resident is invalid or has no stored
        /// name.
        /// </summary>
        private string DisplayName
        {
            get
            {
                if (!Valid) return Localization.instance.Localize("$hf_settler");
                string name = _nview.GetZDO().GetString("hf_name", string.Empty);
                return string.IsNullOrEmpty(name) ? Localization.instance.Localize("$hf_settler") : name;
            }
        }

        /// <summary>
        /// Forces the Players faction and copies the display name onto the character. Taming is
        /// applied only on the owner.
        /// </summary>
        private void RepairFriendlyState()
        {
            if (_body == null) return;
            _body.m_faction = Character.Faction.Players;
            string name = DisplayName;
            if (_body.m_name != name) _body.m_name = name;
            if (_nview.IsOwner() && !_body.IsTamed()) _body.SetTamed(true);
        }

        /// <summary>
        /// Writes only on the owner, and only when the key differs from what is stored, which
        /// avoids rewriting an unchanged value.
        /// </summary>
        internal void SetStatus(string statusKey)
        {
            if (!Valid || !_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            if (zdo.GetString("hf_status", string.Empty) != statusKey) zdo.Set("hf_status", statusKey);
        }

        /// <summary>
        /// Clears the equipped flag on every item, then lets SyncEquipment decide again what is
        /// held.
        /// </summary>
        private void NormalizeEquipment()
        {
            if (_inv == null) return;
            foreach (var item in _inv.GetAllItems()) item.m_equipped = false;
            SyncEquipment();
        }

        /// <summary>
        /// Does nothing while an attack is playing, so the held weapon never changes mid-swing. It
        /// first unequips body items that have left the inventory, then equips every armour,
        /// utility and trinket item found.
        /// </summary>
        private void SyncEquipment()
        {
            if (_inv == null || _body == null || _body.InAttack()) return;
            ReleaseMissingEquipment();
            foreach (var item in _inv.GetAllItems())
            {
                var type = item.m_shared.m_itemType;
                if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                    || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Hands
                    || type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Utility
                    || type == ItemDrop.ItemData.ItemType.Trinket) _body.EquipItem(item, false);
            }
            // An alert or a hostile target makes every role choose gear as a guard. For example,
            // an alerted farmer skips the cultivator and takes the weapon path.
            var profession = SettlementAlertActive || (_ai != null && _ai.HasHostileTarget()) ? SettlerRole.Guard : Role;
            var combatTool = profession == SettlerRole.Lumberjack ? FindAxe()
                : profession == SettlerRole.Miner ? FindPickaxe()
                : profession == SettlerRole.Caretaker ? FindHammer()
                : profession == SettlerRole.Farmer ? FindCultivator() : null;
            // A role with its tool equips only that tool. A worker role without its tool gets no
            // weapon either, since it is not Guard, Follower or Hunter.
            if (combatTool != null)
            {
                _body.EquipItem(combatTool, false);
            }
            else if (profession == SettlerRole.Guard || profession == SettlerRole.Follower || profession == SettlerRole.Hunter)
            {
                var weapon = EquippedWeapon();
                // With no weapon held or no active target, the weapon is picked again through
                // FindWeapon. In a fight the held weapon stays, except for the Mixed-mode bow case
                // below.
                if (weapon == null || _ai == null || !_ai.HasHostileTarget())
                {
                    var selected = FindWeapon();
                    if (selected != null && selected != weapon)
                    {
                        _body.EquipItem(selected, false);
                        weapon = selected;
                    }
                }
                else if (CurrentWeaponMode == WeaponMode.Mixed && IsBow(weapon) && _ai.HostileTargetDistance <= MeleeSwapDistance)
                {
                    // A bow held against a close target: re-equip the melee sidearm.
                    var sidearm = FindMeleeWeapon();
                    if (sidearm != null)
                    {
                        _body.EquipItem(sidearm, false);
                        weapon = sidearm;
                    }
                }

                // The first ammo stack with a count and an ammo type matching the bow is equipped;
                // if there is none, the bow stays without ammo.
                if (weapon != null
                    && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    // Keep an actual ammunition item equipped with the bow.
                    var projectile = _inv.GetAllItems().FirstOrDefault(i => i != null &&
                        i.m_stack > 0 &&
                        i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
                        i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
                    if (projectile != null) _body.EquipItem(projectile, false);
                }
                // Only pair a shield with a weapon that leaves a hand free.
                if (!IsTwoHandedWeapon(weapon))
                {
                    var shield = _inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                    if (shield != null) _body.EquipItem(shield, false);
                }
                // Say why the hands stay empty.
                ReportEmptyHands(weapon);
            }
        }

        /// <summary>
        /// Unequips anything still in a body slot that is no longer in the inventory, for example
        /// an item a player took out.
        /// </summary>
        private void ReleaseMissingEquipment()
        {
            foreach (var equipped in EquippedBodyItems()) if (equipped != null && !_inv.ContainsItem(equipped)) _body.UnequipItem(equipped, false);
        }

        /// <summary>
        /// Lists all eleven body slot fields, empty slots included as null; the caller skips nulls.
        /// </summary>
        private IEnumerable<ItemDrop.ItemData> EquippedBodyItems()
        {
            return new[] { _body.m_helmetItem, _body.m_chestItem, _body.m_legItem, _body.m_shoulderItem, _body.m_utilityItem, _body.m_trinketItem, _body.m_rightItem, _body.m_leftItem, _body.m_ammoItem, _body.m_hiddenRightItem, _body.m_hiddenLeftItem };
        }

        internal void EquipTool(ItemDrop.ItemData item) { if (item != null) _body.EquipItem(item, false); }
        /// <summary>
        /// The first usable item in inventory order wins: chop damage above zero, and either no
        /// durability or durability left. FindPickaxe uses the same rule with pickaxe damage.
        /// </summary>
        internal ItemDrop.ItemData FindAxe() { return _inv?.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_damages.m_chop > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f)); }
        internal ItemDrop.ItemData FindPickaxe() { return _inv?.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_damages.m_pickaxe > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f)); }
        /// <summary>
        /// Hammer and cultivator are found by their shared name token instead of damage values,
        /// with the same durability rule.
        /// </summary>
        internal ItemDrop.ItemData FindHammer()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_name == "$item_hammer" && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }
        internal ItemDrop.ItemData FindCultivator()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_name == "$item_cultivator" && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }
        /// <summary>
        /// True when any cultivator is worn out, even if a working one is also carried. This lets
        /// callers tell a broken tool from a missing one.
        /// </summary>
        internal bool HasBrokenCultivator()
        {
            return _inv != null && _inv.GetAllItems().Any(item => item != null && item.m_shared.m_name == "$item_cultivator" && item.m_shared.m_useDurability && item.m_durability <= 0f);
        }
        /// <summary>Plays the vanilla "interact" gesture.</summary>
        internal void PlayInteractionGesture()
        {
            // Without an animator, the gesture is skipped.
            if (_body?.m_zanim != null) _body.m_zanim.SetTrigger("interact");
        }
        /// <summary>
        /// Same test as HasBrokenCultivator, for the hammer.
        /// </summary>
        internal bool HasBrokenHammer()
        {
            return _inv != null && _inv.GetAllItems().Any(item => item != null && item.m_shared.m_name == "$item_hammer" && item.m_shared.m_useDurability && item.m_durability <= 0f);
        }
        /// <summary>
        /// Ranged and Mixed both pick the bow first; Melee and unset modes pick melee first. Each
        /// falls back to the other kind, so Mixed with only a sword returns the sword.
        /// </summary>
        internal ItemDrop.ItemData FindWeapon()
        {
            if (_inv == null) return null;
            var usable = _inv.GetAllItems().Where(IsUsableWeapon).ToList();
            if (usable.Count == 0) return null;
            var melee = BestMeleeWeapon(usable);
            var ranged = BestRangedWeapon(usable);
            switch (CurrentWeaponMode)
            {
                case WeaponMode.Ranged: return ranged ?? melee;
                case WeaponMode.Mixed: return ranged ?? melee;
                default: return melee ?? ranged;
            }
        }

        /// <summary>
        /// A null item counts as not a bow.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData item) { return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow; }

        /// <summary>Mixed-mode quick switch: while a bow is held, swap to the
        /// melee sidearm right now.</summary>
        internal void SwapToMeleeNow()
        {
            // Whether a bow is held is read from the inventory items' equipped flags, not from the
            // body's hand slots.
            if (_body == null || _inv == null || CurrentWeaponMode != WeaponMode.Mixed || _body.InAttack()) return;
            bool holdingBow = _inv.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped && IsBow(item)) != null;
            if (!holdingBow) return;
            var melee = FindMeleeWeapon();
            if (melee != null)
            {
                _body.EquipItem(melee, false);
                Diagnostics.Log("Hearthfolk[equip]: " + PanelName + " drew " + melee.m_shared.m_name + " with the enemy at close quarters");
            }
        }

        /// <summary>
        /// Ranks only usable non-bow weapons, with the same ordering as BestMeleeWeapon.
        /// </summary>
        internal ItemDrop.ItemData FindMeleeWeapon()
        {
            return _inv == null ? null : BestMeleeWeapon(_inv.GetAllItems().Where(IsUsableWeapon));
        }

        /// <summary>Range-aware selection for a committed hostile target:
        /// Mixed closes to a melee sidearm inside 5 m instead of drawing a bow
        /// at point-blank; Melee keeps its sidearm at any range; Ranged prefers
        /// the bow and falls back to melee.</summary>
        internal ItemDrop.ItemData SelectCombatWeapon(float targetDistance)
        {
            if (_inv == null) return null;
            var usable = _inv.GetAllItems().Where(IsUsableWeapon).ToList();
            var melee = BestMeleeWeapon(usable);
            var ranged = BestRangedWeapon(usable);
            switch (CurrentWeaponMode)
            {
                case WeaponMode.Melee: return melee ?? ranged;
                case WeaponMode.Ranged: return ranged ?? melee;
                case WeaponMode.Mixed:
                {
                    // An engaged melee target keeps its melee weapon instead of
                    // flip-flopping back to the ranged weapon.
                    var held = EquippedWeapon();
                    // Holding a non-bow while a hostile target exists counts as melee engagement,
                    // at any distance.
                    bool meleeEngaged = held != null && !IsBow(held) && _ai != null
                        && _ai.HasHostileTarget();
                    // For example, a bow held at a distance beyond MeleeSwapDistance stays ranged.
                    // The same distance with a sword already drawn and a target set keeps melee.
                    bool useMelee = targetDistance <= MeleeSwapDistance || meleeEngaged;
                    return useMelee ? melee ?? ranged : ranged ?? melee;
                }
                default: return melee ?? ranged;
            }
        }

        /// <summary>
        /// Ranked first by the preferred prefab (only when one is set), then by category, then by
        /// creature damage. For example, with no preference, a sword (category 2, 30 damage) beats
        /// an axe (category 1, 40 damage).
        /// </summary>
        private ItemDrop.ItemData BestMeleeWeapon(IEnumerable<ItemDrop.ItemData> items)
        {
            string preferred = PreferredWeaponPrefab(PreferredWeaponSlot.Melee);
            return items.Where(item => !IsBow(item)).OrderByDescending(item => !string.IsNullOrEmpty(preferred) && WeaponPrefabName(item) == preferred)
                .ThenByDescending(MeleeWeaponCategory).ThenByDescending(CreatureDamage).FirstOrDefault();
        }

        /// <summary>
        /// Bows only: the preferred prefab first, then the highest creature damage.
        /// </summary>
        private ItemDrop.ItemData BestRangedWeapon(IEnumerable<ItemDrop.ItemData> items)
        {
            string preferred = PreferredWeaponPrefab(PreferredWeaponSlot.Ranged);
            return items.Where(IsBow).OrderByDescending(item => !string.IsNullOrEmpty(preferred) && WeaponPrefabName(item) == preferred)
                .ThenByDescending(CreatureDamage).FirstOrDefault();
        }

        /// <summary>
        /// Pickaxe damage is checked first, so an item with both pickaxe and chop damage ranks as
        /// 0, the lowest.
        /// </summary>
        private static int MeleeWeaponCategory(ItemDrop.ItemData item)
        {
            var damage = item.GetDamage();
            if (damage.m_pickaxe > 0f) return 0;
            if (damage.m_chop > 0f) return 1;
            return 2;
        }

        /// <summary>
        /// Adds the nine damage types that hurt creatures, leaving out chop and pickaxe. A tool's
        /// work damage therefore doesn't count toward its combat rank.
        /// </summary>
        private static float CreatureDamage(ItemDrop.ItemData item)
        {
            var damage = item.GetDamage();
            return damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }
    }
}
