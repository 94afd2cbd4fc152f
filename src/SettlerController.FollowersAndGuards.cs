/*
 * Handles player interaction with a settler, follower and guard settings, weapon preferences and
 * movement pace. Nearly all persistent state lives in the networked ZDO under "hf_" keys. Getters
 * fall back to defaults when the settler is not Valid, and Request methods send RPCs that carry
 * the local player's ID. The patrol route RPC handler writes only on the owning peer after a
 * permission check. Guard routes are saved as a base64 ZPackage of position, prefab and creator,
 * then matched back to current patrol points when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Hold presses and any user other than the local player are ignored. A crouching player
        /// toggles a Follower between its two commands. Anyone else must pass CanManage before the
        /// container opens.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p) || p != Player.m_localPlayer || !Valid) return false;
            if (Role == SettlerRole.Follower && p.IsCrouching())
            {
                // WaitHere is sent only when this player is already the target and the mode is
                // Following. From Waiting, Returning, or another player's follower, the command is
                // FollowMe.
                FollowerCommand command = FollowerTargetId == p.GetPlayerID() && CurrentFollowerMode == FollowerMode.Following
                    ? FollowerCommand.WaitHere
                    : FollowerCommand.FollowMe;
                RequestFollowerCommand(p, command);
                return true;
            }
            // Returning true after the message consumes the interaction even though nothing opens.
            if (!CanManage(p.GetPlayerID()))
            {
                p.Message(MessageHud.MessageType.Center, "$hf_not_owner");
                return true;
            }
            // With no container the interaction reports false. The user's hold and alt flags are
            // not passed on.
            return _container != null && _container.Interact(user, false, false);
        }

        /// <summary>
        /// Using an item on a settler is never handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        internal string PanelName => DisplayName;

        internal SettlerRole CurrentRole => Role;

        /// <summary>
        /// Storage counts as present when the owning hearth has intake storage for the current
        /// role, or when this settler's ZDO holds its own storage link.
        /// </summary>
        internal bool HasStorage
        {
            get
            {
                if (!Valid) return false;
                ExilesHearth hearth = ExilesHearth.FindFor(Home, OwnerId);
                return (hearth && hearth.HasIntakeStorageFor(CurrentRole)) ||
                       StorageLink.GetId(_nview.GetZDO()) != ZDOID.None;
            }
        }
        internal bool IsValidSettler => Valid;
        internal Vector3 HomePosition => Home;
        internal ZDOID PersistentId => MyZdoid;

        // PlayerID the Follower is paired with; 0 means no command has been received yet.
        internal long FollowerTargetId => Valid ? _nview.GetZDO().GetLong("hf_follower_target", 0L) : 0L;
        internal string FollowerTargetName => Valid ? _nview.GetZDO().GetString("hf_follower_target_name", string.Empty) : string.Empty;
        /// <summary>
        /// The stored int is clamped, so a value such as 9 reads as Waiting and a negative one
        /// reads as the enum's zero value. An invalid settler reads as Returning.
        /// </summary>
        internal FollowerMode CurrentFollowerMode => Valid
            ? (FollowerMode)Mathf.Clamp(_nview.GetZDO().GetInt("hf_follower_mode", 0), 0, (int)FollowerMode.Waiting)
            : FollowerMode.Returning;

        internal WeaponMode CurrentWeaponMode
        {
            get
            {
                // The stored value is offset by one so that 0 can mean "never chosen".
                int stored = Valid ? _nview.GetZDO().GetInt("hf_weapon_mode", 0) : 0;
                // When unset, the PreferRangedWeapons config decides. A missing config entry
                // counts as false and gives Melee.
                if (stored <= 0)
                    return HfConfig.PreferRangedWeapons != null && HfConfig.PreferRangedWeapons.Value
                        ? WeaponMode.Ranged
                        : WeaponMode.Melee;
                // Stored 1 maps to enum value 0, and anything from 3 upward clamps to enum value
                // 2.
                return (WeaponMode)Mathf.Clamp(stored - 1, 0, 2);
            }
        }

        /// <summary>
        /// True only when an explicit mode has been stored, not when the config fallback is in use.
        /// </summary>
        internal bool WeaponModeConfigured => Valid && _nview.GetZDO().GetInt("hf_weapon_mode", 0) > 0;

        internal void RequestWeaponMode(WeaponMode mode)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player) return;
            _nview.InvokeRPC("hf_SetWeaponMode", player.GetPlayerID(), (int)mode);
        }

        /// <summary>
        /// Acts as a toggle. Bows go to the Ranged slot and all other weapons to Melee. If the
        /// item's prefab is already the preference for that slot, an empty string is sent, which
        /// clears it.
        /// </summary>
        internal void RequestPreferredWeapon(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            string prefab = WeaponPrefabName(item);
            if (!Valid || !player || string.IsNullOrEmpty(prefab) || !IsWeaponType(item)) return;
            PreferredWeaponSlot slot = IsBow(item) ? PreferredWeaponSlot.Ranged : PreferredWeaponSlot.Melee;
            string value = PreferredWeaponPrefab(slot) == prefab ? string.Empty : prefab;
            _nview.InvokeRPC("hf_SetPreferredWeapon", player.GetPlayerID(), (int)slot, value);
            string label = Localization.instance.Localize(slot == PreferredWeaponSlot.Ranged
                ? "$hf_weapon_preference_ranged"
                : "$hf_weapon_preference_melee");
            // The message is built from the locally computed value, before the owner has processed
            // the RPC.
            string message = string.IsNullOrEmpty(value)
                ? Localization.instance.Localize("$hf_preferred_weapon_cleared", label)
                : Localization.instance.Localize("$hf_preferred_weapon_set", label,
                    Localization.instance.Localize(item.m_shared.m_name));
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Does nothing, and shows no message, when the slot already has no preference.
        /// </summary>
        internal void RequestClearPreferredWeapon(PreferredWeaponSlot slot)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player || string.IsNullOrEmpty(PreferredWeaponPrefab(slot))) return;
            _nview.InvokeRPC("hf_SetPreferredWeapon", player.GetPlayerID(), (int)slot, string.Empty);
            string label = Localization.instance.Localize(slot == PreferredWeaponSlot.Ranged
                ? "$hf_weapon_preference_ranged"
                : "$hf_weapon_preference_melee");
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$hf_preferred_weapon_cleared", label));
        }

        internal string PreferredWeaponPrefab(PreferredWeaponSlot slot)
        {
            if (!Valid) return string.Empty;
            return _nview.GetZDO().GetString(slot == PreferredWeaponSlot.Ranged
                ? "hf_preferred_ranged_weapon"
                : "hf_preferred_melee_weapon", string.Empty);
        }

        /// <summary>
        /// The slot out parameter is always assigned from IsBow, even when the method returns
        /// false.
        /// </summary>
        internal bool IsPreferredWeapon(ItemDrop.ItemData item, out PreferredWeaponSlot slot)
        {
            slot = IsBow(item) ? PreferredWeaponSlot.Ranged : PreferredWeaponSlot.Melee;
            string prefab = WeaponPrefabName(item);
            // An empty prefab name never matches, so an unset preference cannot equal an unnamed
            // item.
            return !string.IsNullOrEmpty(prefab) && PreferredWeaponPrefab(slot) == prefab;
        }

        /// <summary>
        /// Clamped the same way as the follower mode. Defensive is the fallback for invalid
        /// settlers.
        /// </summary>
        internal FollowerCombatMode CurrentFollowerCombatMode => Valid
            ? (FollowerCombatMode)Mathf.Clamp(_nview.GetZDO().GetInt("hf_follower_combat_mode", 0), 0, (int)FollowerCombatMode.Passive)
            : FollowerCombatMode.Defensive;
        /// <summary>
        /// Without a stored wait point, the settler's current Position is used.
        /// </summary>
        internal Vector3 FollowerWaitPosition => Valid ? _nview.GetZDO().GetVec3("hf_follower_wait_position", Position) : Position;
        /// <summary>
        /// A target ID of 0 yields null without calling Player.GetPlayer.
        /// </summary>
        internal Player FollowedPlayer => FollowerTargetId != 0L ? Player.GetPlayer(FollowerTargetId) : null;

        // Bodyguards keep a stable belt slot instead of circling the player independently.
        internal Vector3 FollowerFormationPosition(Player target)
        {
            // A null target leaves the settler where it is.
            if (target == null) return Position;
            long targetId = target.GetPlayerID();
            // Sorting by the persistent ID's hash, then by name, gives each follower a slot that
            // does not depend on the enumeration order of Instances.
            List<SettlerController> following = Instances
                .Where(s => s != null && s.IsValidSettler && !s.IsRespawning &&
                            s.CurrentRole == SettlerRole.Follower &&
                            s.CurrentFollowerMode == FollowerMode.Following &&
                            s.FollowerTargetId == targetId)
                .OrderBy(s => s.PersistentId.GetHashCode()).ThenBy(s => s.PanelName).ToList();
            int slot = following.IndexOf(this);
            // A settler missing from the list, such as one that is respawning, takes slot 0.
            if (slot < 0) slot = 0;
            // Offset x runs along the target's right vector and y along its forward vector, so
            // negative y lies behind the player.
            Vector2 offset = FollowerFormationOffset(slot, following.Count);
            Vector3 forward = target.transform.forward;
            Vector3 right = target.transform.right;
            // Both axes are flattened to the horizontal plane. When a flattened axis is nearly
            // zero (sqrMagnitude 0.01 or less), a world axis is used instead.
            forward.y = 0f;
            right.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
            // Example: a player at the origin facing +z with three followers puts slot 1 at offset
            // (-2.2, -3.8), which is world (-2.2, 0, -3.8).
            return target.transform.position + right * offset.x + forward * offset.y;
        }

        // Places the owned followers of a player in formation after a scene transition.
        internal static void TeleportFollowersThroughTransition(Player target)
        {
            if (target == null) return;
            long targetId = target.GetPlayerID();
            // Uses the same filter and ordering as FollowerFormationPosition, restricted to
            // followers whose network view this peer owns.
            List<SettlerController> following = Instances
                .Where(s => s != null && s.IsValidSettler && !s.IsRespawning &&
                            s.CurrentRole == SettlerRole.Follower &&
                            s.CurrentFollowerMode == FollowerMode.Following &&
                            s.FollowerTargetId == targetId && s._nview.IsOwner())
                .OrderBy(s => s.PersistentId.GetHashCode()).ThenBy(s => s.PanelName).ToList();
            // Each follower receives its index and the size of the owned list as its slot and
            // count.
            for (int i = 0; i < following.Count; i++)
                following[i].TeleportFollowerThroughTransition(target, i, following.Count);
        }

        // Center, right, left, rear, outer-left, outer-right, then deeper rear rows.
        private static Vector2 FollowerFormationOffset(int slot, int count)
        {
            // A single follower stands 3.2 units directly behind. A pair flanks at ±1.6 and 3.4
            // back.
            if (count <= 1) return new Vector2(0f, -3.2f);
            if (count == 2) return new Vector2(slot == 0 ? -1.6f : 1.6f, -3.4f);
            switch (slot)
            {
                case 0: return new Vector2(0f, -3.2f);
                // Negative x places slot 1 on the target's left side and slot 2 on the right.
                case 1: return new Vector2(-2.2f, -3.8f);
                case 2: return new Vector2(2.2f, -3.8f);
                case 3: return new Vector2(-3.4f, -5.4f);
                case 4: return new Vector2(0f, -5.4f);
                case 5: return new Vector2(3.4f, -5.4f);
                default:
                    // From slot 6 on, followers fill rows of four, 3 units apart and 2.2 units
                    // deeper per row. Example: slot 11 gives extra 5, row 1, col 1, so the offset
                    // is (-1.5, -9.2).
                    int extra = slot - 6;
                    int row = extra / 4;
                    int col = extra % 4;
                    return new Vector2(-4.5f + col * 3f, -7f - row * 2.2f);
            }
        }

        // Settlement alerts and active hostile targets take precedence over role duties.
        private bool ThreatMovement => SettlementAlertActive ||
                                       (_ai != null && _ai.HasHostileTarget());
        /// <summary>
        /// Only the four outdoor gathering roles run, and only while not resting or sneaking.
        /// EffectiveRole is checked, so an alert turns these into guards and stops this case.
        /// </summary>
        private bool FieldWorkerRunning => !_restMovement && !IsSneaking &&
                                           (EffectiveRole == SettlerRole.Lumberjack ||
                                            EffectiveRole == SettlerRole.Miner ||
                                            EffectiveRole == SettlerRole.Forager ||
                                            EffectiveRole == SettlerRole.Hunter);

        // Followers match the pace of the player they are following.
        private Player PacedPlayer =>
            EffectiveRole == SettlerRole.Follower && CurrentFollowerMode == FollowerMode.Following
                ? FollowedPlayer
                : null;

        /// <summary>
        /// True when the followed player is not walking. This lets the follower drop forced walking
        /// to keep up.
        /// </summary>
        private bool FollowerMatchesPlayerPace
        {
            get
            {
                Player player = PacedPlayer;
                return player && !player.IsWalking();
            }
        }

        /// <summary>
        /// Running or being attached both count as fast travel for a follower.
        /// </summary>
        private bool FollowerCopiesPlayerRun
        {
            get
            {
                Player player = PacedPlayer;
                return player && (player.IsRunning() || player.IsAttached());
            }
        }


        /// <summary>
        /// The settler walks unless a threat, field work or a fast-moving followed player calls for
        /// speed. Example: a follower whose player is running gets false here.
        /// </summary>
        internal bool ShouldForceWalk
        {
            get
            {
                return !ThreatMovement && !FieldWorkerRunning && !FollowerMatchesPlayerPace;
            }
        }

        /// <summary>
        /// Sets the flag that makes FieldWorkerRunning false.
        /// </summary>
        private void UseRestMovement() => _restMovement = true;

        /// <summary>
        /// ID 0 is never connected. A loaded local Player object is the fast path. Otherwise each
        /// listed player's character ZDO is checked for a matching player ID.
        /// </summary>
        internal static bool IsPlayerConnected(long playerId)
        {
            if (playerId == 0) return false;
            if (Player.GetPlayer(playerId)) return true;
            // Without a network or ZDO manager, only loaded players count as connected.
            if (!ZNet.instance || ZDOMan.instance == null) return false;

            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                ZDO c = ZDOMan.instance.GetZDO(player.m_characterID);
                if (c != null && c.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    return true;
            }
            return false;
        }

        internal bool SettlementAlertActive
        {
            get
            {
                // The settlement-wide check is cached once per frame.
                int frame = Time.frameCount;
                // Later calls in the same frame return the cached result without looking up the
                // hearth again.
                if (_alertFrame == frame) return _alertCached;
                _alertFrame = frame;
                Vector3 home = Home;
                ExilesHearth hearth = ExilesHearth.FindFor(home, OwnerId);
                // A raid at the home position raises the alert even when no hearth is found for
                // this owner.
                _alertCached = (hearth && (hearth.AlertActive || hearth.DefenseThreatActive)) ||
                               ExilesHearth.RaidAt(home);
                return _alertCached;
            }
        }

        private void OnSettlerDamaged(float damage, Character attacker)
        {
            // Zero or negative damage, and hits while respawning, change nothing.
            if (damage <= 0f || !Valid || IsRespawning) return;
            _lastDamageTime = Time.time;
            // The settler wakes and stands before engaging, so it is not left sleeping or sitting
            // mid-fight.
            StopSleep();
            StopWaitingSit();
            _ai?.EngageAttacker(attacker);
            // Resetting the equip timer before syncing lets the settler switch to combat gear
            // right away.
            _nextEquip = 0f;
            SyncEquipment();
            // The attack is also reported to the settlement, which can feed the alert state read
            // by SettlementAlertActive.
            ExilesHearth.ReportSettlerAttack(Home, OwnerId, attacker);
        }

        // During a settlement alert every resident acts as a guard;
        // guards off shift behave as idle residents.
        private SettlerRole EffectiveRole
        {
            get
            {
                // The alert check comes first, so an off-shift guard still fights during an alert.
                if (SettlementAlertActive) return SettlerRole.Guard;
                if (Role == SettlerRole.Guard && !IsGuardOnShift) return SettlerRole.Idle;
                return Role;
            }
        }

        internal Vector3 GuardPosition => Home;
        internal bool GuardPatrolConfigured =>
            Valid && _nview.GetZDO().GetBool("hf_guard_patrol_configured", false);
        internal List<ZDOID> GuardPatrolRouteIds =>
            ResolveGuardPatrolPoints().Select(point => point.PersistentId).ToList();
        internal List<Vector3> GuardPatrolRoute
        {
            get
            {
                ExilesHearth owner = ExilesHearth.FindFor(Home, OwnerId);
                if (!owner) return new List<Vector3>();
                // Without a custom route, a guard patrols every patrol point of its hearth. With
                // one, it patrols the resolved subset in saved order.
                if (!GuardPatrolConfigured)
                    return PatrolPoint.PointsFor(owner).Select(point => point.Position).ToList();
                return ResolveGuardPatrolPoints().Select(point => point.Position).ToList();
            }
        }

        /// <summary>
        /// One decoded entry of a saved route. It identifies a patrol point by position, prefab
        /// name and creator rather than by ZDOID.
        /// </summary>
        private sealed class GuardPatrolEntry
        {
            public Vector3 Position;
            public string Prefab;
            public long Creator;
        }
        /// <summary>
        /// The default shift runs from hour 6 to hour 22.
        /// </summary>
        internal int GuardShiftStart =>
            Valid ? _nview.GetZDO().GetInt("hf_guard_shift_start", 6) : 6;
        internal int GuardShiftEnd =>
            Valid ? _nview.GetZDO().GetInt("hf_guard_shift_end", 22) : 22;
        internal bool IsGuardOnShift
        {
            get
            {
                // Raids never leave a guard's post empty.
                if (SettlementAlertActive || !EnvMan.instance) return true;
                int start = GuardShiftStart;
                int end = GuardShiftEnd;
                // Equal start and end hours mean a full-day shift.
                if (start == end) return true;
                float hour = EnvMan.instance.GetDayFraction() * 24f;
                // Overnight shifts wrap. With start 22 and end 6, hours 23 and 3 are on shift and
                // hour 12 is off.
                return start < end ? hour >= start && hour < end : hour >= start || hour < end;
            }
        }

        /// <summary>
        /// Dismissal requires an empty inventory and a settler that is not respawning.
        /// </summary>
        internal bool CanDismiss => !IsRespawning && _inv != null && _inv.NrOfItems() == 0;
        internal string RespawnStatusText => IsRespawning
            ? FormatRespawnStatus(_nview.GetZDO().GetLong("hf_respawn_at", 0L))
            : string.Empty;

        internal static string FormatRespawnStatus(long deadline)
        {
            // The deadline is in UTC ticks, at 10,000,000 per second. Rounding up means one
            // remaining tick still shows 00:01, and a passed deadline shows 00:00.
            int remaining = (int)Math.Ceiling(Math.Max(0L, deadline - DateTime.UtcNow.Ticks) / 10000000.0);
            // The whole seconds are shown as mm:ss.
            int minutes = remaining / 60;
            int seconds = remaining % 60;
            return string.Format(Localization.instance.Localize("$hf_status_respawning"), $"{minutes:00}:{seconds:00}");
        }

        internal bool LocalPlayerCanManage
        {
            get
            {
                Player player = Player.m_localPlayer;
                return player && CanManage(player.GetPlayerID());
            }
        }

        // Exactly one peer decides this resident's local presentation. A live
        // non-host owner keeps sovereignty; otherwise the server is the fallback.
        private bool IsLocalPeerResponsible
        {
            get
            {
                Player localPlayer = Player.m_localPlayer;
                // With a local player, this peer is responsible when it owns the settler, when the
                // settler has no owner (OwnerId 0), or when it is the follower's current target.
                // For unowned settlers, any peer with a local player therefore answers true.
                if (localPlayer)
                {
                    long localId = localPlayer.GetPlayerID();
                    if (OwnerId == 0L || OwnerId == localId) return true;
                    if (Role == SettlerRole.Follower && FollowerTargetId == localId) return true;
                }

                // The server takes over only when neither the owner nor a follower's target is
                // connected.
                return ZNet.instance && ZNet.instance.IsServer() && !HasConnectedResponsibleClient;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The owner check and the follower-target check are two
        /// separate alternatives.
        /// </summary>
        private bool HasConnectedResponsibleClient =>
            OwnerId != 0L && IsPlayerConnected(OwnerId) ||
            Role == SettlerRole.Follower && FollowerTargetId != 0L &&
            IsPlayerConnected(FollowerTargetId);
        internal string CurrentStatusText
        {
            get
            {
                // While respawning, the countdown replaces any stored status.
                if (IsRespawning) return RespawnStatusText;
                string status = Valid ? _nview.GetZDO().GetString("hf_status", string.Empty) : string.Empty;
                // The stored status is a localization token, translated on read.
                return string.IsNullOrEmpty(status) ? string.Empty : Localization.instance.Localize(status);
            }
        }

        internal static string RoleLabel(SettlerRole role) => LocalizeRole(role);

        internal void RequestRole(SettlerRole role)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player) return;
            // Each request carries the local player's ID, for example for the permission check
            // done on the owner.
            _nview.InvokeRPC("hf_SetRole", player.GetPlayerID(), (int)role);
        }

        internal void RequestFollowerReturnHome()
        {
            Player player = Player.m_localPlayer;
            // Only followers accept the return-home command.
            if (Valid && player && Role == SettlerRole.Follower)
                RequestFollowerCommand(player, FollowerCommand.ReturnHome);
        }

        internal void RequestFollowerCombatMode(FollowerCombatMode mode)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player || Role != SettlerRole.Follower) return;
            _nview.InvokeRPC("hf_SetFollowerCombatMode", player.GetPlayerID(), (int)mode);
        }

        private void RequestFollowerCommand(Player player, FollowerCommand command)
        {
            if (Valid && player && Role == SettlerRole.Follower)
                _nview.InvokeRPC("hf_FollowerCommand", player.GetPlayerID(), (int)command);
        }

        // Idempotent cleanup of the retired workstation assignment.
        private void MigrateLegacyWorkstation()
        {
            // Only the owner migrates. Once hf_workstation is cleared, later calls return early,
            // so repeating them is harmless.
            if (!Valid || !_nview.IsOwner()) return;
            ZDO z = _nview.GetZDO();
            ZDOID station = z.GetZDOID("hf_workstation");
            if (station == ZDOID.None) return;

            // A guard without an initialized shift inherits one from the legacy station slot that
            // pointed at it.
            if (Role == SettlerRole.Guard && !z.GetBool("hf_guard_shift_initialized", false) && ZDOMan.instance != null)
            {
                ZDO stationZdo = ZDOMan.instance.GetZDO(station);
                if (stationZdo != null)
                {
                    // Index i is the worker slot on the old station. The default shifts are
                    // staggered by 8 hours: slot 0 gets 6 to 14, slot 1 gets 14 to 22, and later
                    // ones are passed through WrapHour.
                    for (int i = 0; i < LegacyBuildingWorkerKeys.Length; i++)
                    {
                        if (stationZdo.GetZDOID(LegacyBuildingWorkerKeys[i]) != MyZdoid) continue;
                        z.Set("hf_guard_shift_start",
                            stationZdo.GetInt(LegacyGuardStartKeys[i], WrapHour(6 + i * 8)));
                        z.Set("hf_guard_shift_end",
                            stationZdo.GetInt(LegacyGuardEndKeys[i], WrapHour(14 + i * 8)));
                        z.Set("hf_guard_shift_initialized", true);
                        break;
                    }
                }
            }

            z.Set("hf_workstation", ZDOID.None);
            // The role held at migration time is recorded next to the cleared station ID.
            z.Set("hf_workstation_prev_role", (int)Role);
            SetStatus(string.Empty);
        }

        internal void RequestSetGuardSchedule(int startHour, int endHour)
        {
            Player p = Player.m_localPlayer;
            if (Valid && p && Role == SettlerRole.Guard)
                _nview.InvokeRPC("hf_SetGuardSchedule", p.GetPlayerID(), WrapHour(startHour), WrapHour(endHour));
        }

        internal void RequestSetGuardPatrolRoute(IList<ZDOID> route)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player || Role != SettlerRole.Guard) return;
            // Flag 1 marks a custom route. The chosen patrol point IDs travel encoded by
            // ExilesHearth.
            _nview.InvokeRPC("hf_SetGuardPatrolRoute", player.GetPlayerID(),
                1, ExilesHearth.EncodePatrolRoute(route));
        }

        internal void RequestAutomaticGuardPatrolRoute()
        {
            Player player = Player.m_localPlayer;
            if (!Valid || !player || Role != SettlerRole.Guard) return;
            // Flag 0 with an empty route asks the owner to return to the automatic route.
            _nview.InvokeRPC("hf_SetGuardPatrolRoute", player.GetPlayerID(), 0, string.Empty);
        }

        private void RPC_SetGuardPatrolRoute(long sender, long requesterId, int configured,
                                             string encodedRoute)
        {
            // Only the owning peer of a Guard applies the change, and only after CanManageRequest
            // accepts the sender and requester.
            if (!_nview.IsOwner() || Role != SettlerRole.Guard ||
                !CanManageRequest(sender, requesterId, "resident guard patrol route change")) return;
            ZDO z = _nview.GetZDO();
            if (configured == 0)
            {
                z.Set("hf_guard_patrol_configured", false);
                z.Set("hf_guard_patrol_route", string.Empty);
                Jotunn.Logger.LogInfo($"Hearthfolk[patrol]: {PanelName} returned to the automatic route.");
                return;
            }

            ExilesHearth hearth = ExilesHearth.FindFor(Home, OwnerId);
            if (!hearth) return;
            List<PatrolPoint> current = PatrolPoint.PointsFor(hearth);
            // If two points share a persistent ID, only the first is kept. Points with ZDOID.None
            // are dropped.
            Dictionary<ZDOID, PatrolPoint> byId = current
                .Where(point => point && point.PersistentId != ZDOID.None)
                .GroupBy(point => point.PersistentId)
                .ToDictionary(group => group.Key, group => group.First());
            // Requested IDs are kept in request order, limited to points currently on this hearth,
            // deduplicated and capped at 64.
            List<PatrolPoint> selected = ExilesHearth.DecodePatrolRoute(encodedRoute)
                .Where(byId.ContainsKey).Distinct().Take(64)
                .Select(id => byId[id]).ToList();
            // If no requested point survives filtering, the previously saved route is left
            // unchanged.
            if (selected.Count == 0) return;

            // Points are saved by position, prefab and creator, which ResolveGuardPatrolPoints
            // matches again on read.
            z.Set("hf_guard_patrol_route", EncodeGuardPatrolRoute(selected));
            z.Set("hf_guard_patrol_configured", true);
            Jotunn.Logger.LogInfo($"Hearthfolk[patrol]: saved {selected.Count} route point(s) for {PanelName}.");
        }

        private List<PatrolPoint> ResolveGuardPatrolPoints()
        {
            // An unconfigured, invalid or hearthless guard resolves to an empty list.
            if (!Valid || !GuardPatrolConfigured) return new List<PatrolPoint>();
            ExilesHearth owner = ExilesHearth.FindFor(Home, OwnerId);
            if (!owner) return new List<PatrolPoint>();
            List<GuardPatrolEntry> entries = DecodeGuardPatrolRoute(
                _nview.GetZDO().GetString("hf_guard_patrol_route", string.Empty));
            List<PatrolPoint> current = PatrolPoint.PointsFor(owner);
            HashSet<ZDOID> used = new HashSet<ZDOID>();
            List<PatrolPoint> resolved = new List<PatrolPoint>();
            foreach (GuardPatrolEntry entry in entries)
            {
                // Match by creator, prefab and a nearby position; each point is used once.
                PatrolPoint match = current
                    .Where(point => point && !used.Contains(point.PersistentId) &&
                                    PointCreator(point) == entry.Creator &&
                                    string.Equals(PointPrefab(point), entry.Prefab, StringComparison.Ordinal) &&
                                    Vector3.Distance(point.Position, entry.Position) <= 0.85f)
                    .OrderBy(point => Vector3.Distance(point.Position, entry.Position))
                    .FirstOrDefault();
                if (!match) continue;
                used.Add(match.PersistentId);
                resolved.Add(match);
            }
            return resolved;
        }

        private static string EncodeGuardPatrolRoute(IEnumerable<PatrolPoint> route)
        {
            // A null route encodes as zero points. Null points are dropped and at most 64 are
            // written.
            List<PatrolPoint> points = route == null
                ? new List<PatrolPoint>()
                : route.Where(point => point).Take(64).ToList();
            // The layout is a format version of 1, then the count, then for each point x, y, z,
            // the prefab name and the creator ID. DecodeGuardPatrolRoute reads the same order.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(points.Count);
            foreach (PatrolPoint point in points)
            {
                package.Write(point.Position.x);
                package.Write(point.Position.y);
                package.Write(point.Position.z);
                package.Write(PointPrefab(point));
                package.Write(PointCreator(point));
            }
            return package.GetBase64();
        }

        private static List<GuardPatrolEntry> DecodeGuardPatrolRoute(string encoded)
        {
            List<GuardPatrolEntry> entries = new List<GuardPatrolEntry>();
            if (string.IsNullOrEmpty(encoded)) return entries;
            try
            {
                ZPackage package = new ZPackage(encoded);
                // A different format version yields an empty route.
                if (package.ReadInt() != 1) return entries;
                // The count is clamped to 0 through 64, matching the encoder's cap.
                int count = Mathf.Clamp(package.ReadInt(), 0, 64);
                for (int i = 0; i < count; i++)
                    entries.Add(new GuardPatrolEntry
                    {
                        Position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                        Prefab = package.ReadString(), Creator = package.ReadLong()
                    });
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning($"Hearthfolk[patrol]: invalid guard route: {exception.Message}");
                // Any read failure discards every entry, so a partly decoded route is never used.
                entries.Clear();
            }
            return entries;
        }

        private static string PointPrefab(PatrolPoint point)
        {
            // The Piece on the point itself is preferred, then one on a parent. Without either,
            // the point's own object name is used.
            Piece piece = point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
            return MaterialFilters.PrefabName(piece ? piece.gameObject : point.gameObject);
        }

        private static long PointCreator(PatrolPoint point)
        {
            Piece piece = point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
            // Points that are not part of a Piece report creator 0.
            return piece ? piece.GetCreator() : 0L;
        }
    }
}
