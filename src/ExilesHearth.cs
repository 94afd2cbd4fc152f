/*
 * Implements a player-built hearth that stores a settlement's shared state on its own ZDO: the
 * alert flag, a defense-threat deadline, the patrol route, gateway doors, intake chest roles and
 * the recruitment count. Request methods run on the local client and send RPCs carrying the player
 * id. The RPC handlers run on the owning peer, check authentication and management rights, then
 * write ZDO keys. Saved patrol and gateway selections are kept twice: as a base64 ZPackage list of
 * ZDOIDs and as an identity list of position, prefab and creator, so a selection can be matched
 * again after ids change. Intake chests and gateway doors also carry keys that point back at the
 * hearth, which lets either side rebuild the other. Static helpers search the shared Instances
 * list for the nearest matching hearth to a position.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// The Interactable and Hoverable interfaces let the game show the hover text and route the use
    /// key to Interact. Each instance adds itself to Instances in Awake and removes itself in
    /// OnDestroy.
    /// </summary>
    internal sealed class ExilesHearth : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Holds every hearth that has run Awake, including those without a valid network view.
        /// Each static search (Nearest, IntakeHearthWithinRange, AdoptOrphanedIntake) therefore
        /// skips null entries or entries whose view or id is unusable.
        /// </summary>
        internal static readonly List<ExilesHearth> Instances = new List<ExilesHearth>();
        /// <summary>
        /// Fallback pool for NextName, used when the configured pool gives no names after
        /// splitting, trimming and removing duplicates.
        /// </summary>
        private static readonly string[] SettlerNames = {
            "Astrid", "Birger", "Eira", "Freydis", "Gorm", "Hakon",
            "Ingrid", "Kari", "Leif", "Runa", "Sigrid", "Torsten"
        };

        private ZNetView _nview;
        private Piece _piece;
        /// <summary>
        /// Time.time at which Update may run the dormant-settler checks again, which limits them to
        /// about once per second per hearth.
        /// </summary>
        private float _nextDormantSettlerCheck;
        /// <summary>
        /// Door list from FindAvailableGatewayDoors, reused until _availableGatewayCacheUntil. A
        /// null value forces a rebuild on the next read.
        /// </summary>
        private List<Door> _availableGatewayCache;
        private float _availableGatewayCacheUntil;
        /// <summary>
        /// Raw intake chest list, rebuilt at most once per second. Code that changes a chest's link
        /// sets it back to null and the expiry to 0 so the next read rescans.
        /// </summary>
        private List<Container> _intakeStorageCache;
        private float _intakeStorageCacheUntil;
        /// <summary>
        /// Set after ReportIntakeOnce has logged, so the diagnostic dump runs at most once per
        /// hearth instance.
        /// </summary>
        private bool _intakeReported;
        /// <summary>
        /// Largest distance in metres between a stored position and a current one at which the two
        /// count as the same object. It is used for intake chests and saved route entries whose ZDO
        /// ids no longer match.
        /// </summary>
        private const float HearthRecoveryRadius = 0.85f;
        private const int MaxGatewayDoors = 32;
        /// <summary>
        /// Upper bound on ids and identity entries written by the encoders. The decoders clamp the
        /// stored count to it, so a corrupt count cannot drive a huge read loop.
        /// </summary>
        private const int MaxRouteEntries = 64;
        /// <summary>
        /// 31 keeps the low five bits of a role value. Requested and stored role values are masked
        /// with it, so higher bits never reach a chest ZDO or a caller.
        /// </summary>
        private const int IntakeRoleMask = 31;

        /// <summary>
        /// Caches the sibling components and registers the RPC handlers. Each handler checks
        /// ownership or management rights itself, because an RPC can arrive on any peer.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // Handlers are only registered when the view exists and is valid. A hearth without one
            // still joins Instances, but it never reacts to RPCs.
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<long>("hf_ToggleSettlementAlert", RPC_ToggleAlert);
                _nview.Register("hf_SignalDefenseThreat", RPC_SignalDefenseThreat);
                _nview.Register<long, int, string>("hf_SetPatrolRoute",
                    RPC_SetPatrolRoute);
                _nview.Register<long, ZDOID>("hf_SetIntakeStorage",
                    RPC_SetIntakeStorage);
                _nview.Register<long, ZDOID, int>("hf_SetIntakeStorageRoles",
                    RPC_SetIntakeStorageRoles);
                _nview.Register<long, int, string>("hf_SetGatewayDoors",
                    RPC_SetGatewayDoors);
            }

            // The Contains check stops a second Awake on the same object from adding a duplicate
            // entry that OnDestroy would then only half remove.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        /// <summary>
        /// Throttled heartbeat that lets the dormant-settler registry wake settlers whose time has
        /// passed and recall followers for this hearth.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextDormantSettlerCheck) return;
            _nextDormantSettlerCheck = Time.time + 1f;
            DormantSettlerRegistry.WakeExpired(this);
            DormantSettlerRegistry.RecallDisconnectedFollowers(this);
        }

        /// <summary>
        /// Returns ZDOID.None when there is no valid view. Callers treat None as "no identity":
        /// AdoptOrphanedIntake skips such hearths, and a chest link of None never matches.
        /// </summary>
        internal ZDOID PersistentId
        {
            get
            {
                return _nview != null && _nview.IsValid()
                    ? _nview.GetZDO().m_uid : ZDOID.None;
            }
        }

        internal bool IsNetworkOwner
        {
            get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); }
        }

        /// <summary>
        /// Creator id of the hearth piece, or 0 without a Piece. A value of 0 acts as a wildcard in
        /// Nearest and FindAvailableGatewayDoors and blocks adoption in AdoptOrphanedIntake.
        /// </summary>
        internal long OwnerId { get { return _piece == null ? 0L : _piece.GetCreator(); } }

        /// <summary>
        /// Access depends on the hearth's owner, the requester and the hearth position, all handed
        /// to SettlementAccess.
        /// </summary>
        internal bool CanManage(long requesterId)
        {
            return SettlementAccess.CanManage(OwnerId, requesterId,
                transform.position);
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so when NetworkRequest.AuthenticatePlayer rejects the
        /// sender and claimed requester, CanManage is never checked. The action text is only passed
        /// through to the authenticator.
        /// </summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            return NetworkRequest.AuthenticatePlayer(sender, requesterId, action)
                && CanManage(requesterId);
        }

        /// <summary>
        /// Because the flag lives on the hearth ZDO, every peer reads the state written by the
        /// owner in RPC_ToggleAlert.
        /// </summary>
        internal bool AlertActive
        {
            get
            {
                return _nview != null && _nview.IsValid() &&
                    _nview.GetZDO().GetBool("hf_settlement_alert", false);
            }
        }

        /// <summary>
        /// True while the current random event's area covers the hearth position (see RaidAt).
        /// </summary>
        internal bool RaidActive { get { return RaidAt(transform.position); } }

        /// <summary>
        /// Compares the stored UTC tick deadline with the current time. RPC_SignalDefenseThreat
        /// sets the deadline 12 seconds ahead, so the threat lapses without any call to clear it.
        /// </summary>
        internal bool DefenseThreatActive
        {
            get
            {
                return _nview != null && _nview.IsValid() &&
                    _nview.GetZDO().GetLong("hf_defense_threat_until", 0L) >
                        DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// PatrolPointCount builds the full route list just to count it, and each of these
        /// properties queries PatrolPoint again on every read.
        /// </summary>
        internal List<Vector3> PatrolRoute { get { return PatrolPoint.RouteFor(this); } }
        internal int PatrolPointCount { get { return PatrolRoute.Count; } }
        internal int AvailablePatrolPointCount { get { return PatrolPoint.PointsFor(this).Count; } }

        internal List<PatrolPoint> AvailablePatrolPoints
        {
            get { return PatrolPoint.PointsFor(this); }
        }

        /// <summary>
        /// False means automatic routing. RPC_SetPatrolRoute sets it to true only when an explicit
        /// selection is saved and back to false when automatic mode is requested.
        /// </summary>
        internal bool PatrolRouteConfigured
        {
            get
            {
                return _nview != null && _nview.IsValid()
                    && _nview.GetZDO().GetBool("hf_patrol_route_configured", false);
            }
        }

        /// <summary>
        /// Resolves the stored patrol ids against the patrol points currently available to this
        /// hearth, falling back to identity matching. On the owner this may rewrite the stored
        /// route keys as a side effect (see ResolveSavedRoute).
        /// </summary>
        internal List<ZDOID> SavedPatrolRoute
        {
            get
            {
                return ResolveSavedRoute(
                    "hf_patrol_route",
                    "hf_patrol_route_identity",
                    PatrolPoint.PointsFor(this).Select(PatrolRouteEntry),
                    "patrol");
            }
        }

        internal List<ZDOID> CurrentPatrolRouteIds { get { return PatrolPoint.RouteIdsFor(this); } }
        /// <summary>
        /// Also true when any nearby door carries this hearth's marker. Markers on doors alone
        /// therefore count as a configuration even if the hearth's own keys are empty.
        /// </summary>
        internal bool GatewayDoorsConfigured
        {
            get
            {
                return (_nview != null && _nview.IsValid()
                    && _nview.GetZDO().GetBool("hf_gateway_doors_configured", false))
                    || TaggedGatewayDoors().Count > 0;
            }
        }

        /// <summary>
        /// The hearth ZDO list is preferred. Door markers serve as the backup, and each source is
        /// used to restore the other when it is missing, but only on the owning peer.
        /// </summary>
        internal List<ZDOID> SavedGatewayDoorIds
        {
            get
            {
                List<ZDOID> stored = ResolveSavedRoute(
                    "hf_gateway_doors",
                    "hf_gateway_doors_identity",
                    AvailableGatewayDoors.Select(GatewayRouteEntry),
                    "gateway");
                List<Door> tagged = TaggedGatewayDoors();
                if (stored.Count > 0)
                {
                    // If the hearth has a saved list but no door is tagged yet, the owner copies
                    // the selection onto the doors so it survives the hearth keys being cleared.
                    if (tagged.Count == 0 && _nview != null && _nview.IsValid() && _nview.IsOwner())
                        PersistGatewayMarkers(AvailableGatewayDoors, stored);
                    return stored;
                }
                // Neither the hearth nor any door holds a selection, so the empty list is
                // returned.
                if (tagged.Count == 0) return stored;
                // Tagged doors come from AvailableGatewayDoors, so the restored ids are ordered
                // nearest first. For example, three tagged doors at 5, 9 and 14 m restore three
                // ids in that order, capped at 32.
                List<ZDOID> restored = tagged
                    .Select(door => door.m_nview.GetZDO().m_uid)
                    .Distinct()
                    .Take(MaxGatewayDoors)
                    .ToList();
                // Only the owner writes the rebuilt list, its identity data and the configured
                // flag back to the hearth. Other peers just return the restored ids.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    ZDO zdo = _nview.GetZDO();
                    zdo.Set("hf_gateway_doors", EncodePatrolRoute(restored));
                    StoreRouteIdentity(zdo, "hf_gateway_doors_identity", restored,
                        tagged.Select(GatewayRouteEntry));
                    zdo.Set("hf_gateway_doors_configured", true);
                    Jotunn.Logger.LogInfo(string.Format(
                        "Hearthfolk[gateway]: restored {0} entrance(s) from their door markers.",
                        restored.Count));
                }
                return restored;
            }
        }

        /// <summary>
        /// Returns the same list object to every caller until the one-second cache expires, so the
        /// door search runs at most once per second.
        /// </summary>
        internal List<Door> AvailableGatewayDoors
        {
            get
            {
                if (_availableGatewayCache == null || Time.time >= _availableGatewayCacheUntil)
                {
                    _availableGatewayCache = FindAvailableGatewayDoors();
                    _availableGatewayCacheUntil = Time.time + 1f;
                }
                return _availableGatewayCache;
            }
        }
        internal int AvailableGatewayDoorCount { get { return AvailableGatewayDoors.Count; } }

        /// <summary>
        /// Keeps the saved order and drops saved ids that have no door in range.
        /// AvailableGatewayDoors is already grouped by uid, so the dictionary keys are unique.
        /// </summary>
        internal List<Door> ConfiguredGatewayDoors
        {
            get
            {
                Dictionary<ZDOID, Door> byId = AvailableGatewayDoors
                    .Where(door => door != null && door.m_nview != null && door.m_nview.IsValid())
                    .ToDictionary(door => door.m_nview.GetZDO().m_uid);
                return SavedGatewayDoorIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            }
        }

        /// <summary>
        /// Id of the intake chest nearest the hearth, or ZDOID.None when no intake chest resolves.
        /// </summary>
        internal ZDOID IntakeStorageId
        {
            get
            {
                Container primary = ResolveIntakeStorages().FirstOrDefault();
                return primary != null && primary.m_nview != null
                    ? primary.m_nview.GetZDO().m_uid : ZDOID.None;
            }
        }

        internal bool HasIntakeStorage { get { return ResolveIntakeStorages().Count > 0; } }
        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_hf_hearth");
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "$piece_hf_hearth\n[<color=yellow><b>$KEY_Use</b></color>] $hf_manage");
        }

        /// <summary>
        /// Only a local player's short press opens the panel. A refused player gets a message, and
        /// true is still returned so the press counts as handled.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            if (hold || player == null || player != Player.m_localPlayer)
                return false;

            if (_nview == null || !_nview.IsValid())
                return false;
            if (!CanManage(player.GetPlayerID()))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantopen", 0, null);
                return true;
            }

            HearthPanel.Toggle(this);
            return true;
        }

        /// <summary>
        /// Reads the stored count without checking the dormant registry, which keeps repeated UI
        /// reads cheap. Recruit refreshes the count before charging.
        /// </summary>
        internal int RecruitCost { get { return NextRecruitCost(false); } }

        private int NextRecruitCost(bool forceRefresh)
        {
            return HfConfig.RecruitmentCost(RecruitmentCount(forceRefresh));
        }

        /// <summary>
        /// A stored value of -1 means the count was never written; the first read takes the count
        /// from the dormant registry and stores it. With forceRefresh the count can only grow:
        /// stored 3 and verified 5 returns and stores 5, while stored 3 and verified 2 still
        /// returns 3.
        /// </summary>
        private int RecruitmentCount(bool forceRefresh)
        {
            ZDO zdo = _nview != null && _nview.IsValid()
                ? _nview.GetZDO() : null;
            if (zdo == null) return 0;
            int stored = zdo.GetInt("hf_recruitment_count", -1);
            if (stored >= 0)
            {
                if (!forceRefresh) return stored;
                // Append-only refresh: a verified dormant registry count may
                // raise the stored value but never lowers the displayed cost.
                int verified = DormantSettlerRegistry.CountForHearth(this, true);
                if (verified > stored)
                {
                    StoreRecruitmentCount(verified);
                    return verified;
                }
                return stored;
            }
            int migrated = DormantSettlerRegistry.CountForHearth(this, forceRefresh);
            StoreRecruitmentCount(migrated);
            return migrated;
        }

        /// <summary>
        /// Tries to claim ownership when needed, and writes only if this peer owns the ZDO
        /// afterwards; otherwise the call has no effect. Negative counts are stored as 0.
        /// </summary>
        private void StoreRecruitmentCount(int count)
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (_nview.IsOwner())
                _nview.GetZDO().Set("hf_recruitment_count", Mathf.Max(0, count));
        }

        /// <summary>
        /// Sends only the local player's id; the owner decides whether the toggle applies.
        /// </summary>
        internal void RequestToggleAlert()
        {
            var player = Player.m_localPlayer;
            if (player != null && _nview != null && _nview.IsValid())
                _nview.InvokeRPC("hf_ToggleSettlementAlert", player.GetPlayerID());
        }

        /// <summary>
        /// Non-owners return at once, so only one peer flips the shared flag for each request.
        /// </summary>
        private void RPC_ToggleAlert(long sender, long requesterId)
        {
            if (!_nview.IsOwner()
                || !CanManageRequest(sender, requesterId, "settlement alert change"))
                return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set("hf_settlement_alert",
                !zdo.GetBool("hf_settlement_alert", false));
        }

        /// <summary>
        /// A configured value of 1 marks an explicit selection. Encoding drops None ids and
        /// duplicates and keeps at most 64 entries.
        /// </summary>
        internal void RequestSetPatrolRoute(IList<ZDOID> route)
        {
            var player = Player.m_localPlayer;
            if (player == null || _nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC("hf_SetPatrolRoute", player.GetPlayerID(),
                1, EncodePatrolRoute(route));
        }

        /// <summary>
        /// A configured value of 0 with an empty payload asks the owner to return to the automatic
        /// route.
        /// </summary>
        internal void RequestAutomaticPatrolRoute()
        {
            var player = Player.m_localPlayer;
            if (player == null || _nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC("hf_SetPatrolRoute", player.GetPlayerID(),
                0, string.Empty);
        }

        /// <summary>
        /// Runs on the owner after authentication. It either clears the explicit route or replaces
        /// it with a version filtered against the points this hearth can see.
        /// </summary>
        private void RPC_SetPatrolRoute(long sender, long requesterId,
            int configured, string encodedRoute)
        {
            if (!_nview.IsOwner()
                || !CanManageRequest(sender, requesterId,
                    "settlement patrol route change"))
                return;

            ZDO zdo = _nview.GetZDO();
            // Automatic mode wipes the route and its identity data together, so no old identity
            // can later remap into a route.
            if (configured == 0)
            {
                zdo.Set("hf_patrol_route_configured", false);
                zdo.Set("hf_patrol_route", string.Empty);
                zdo.Set("hf_patrol_route_identity", string.Empty);
                return;
            }

            // Only ids of patrol points currently available to this hearth are kept. For example,
            // a request [A, B, A, X], where X is not available, is saved as [A, B].
            List<PatrolPoint> available = PatrolPoint.PointsFor(this);
            HashSet<ZDOID> validIds =
                new HashSet<ZDOID>(available.Select(point => point.PersistentId));
            List<ZDOID> clean = DecodePatrolRoute(encodedRoute)
                .Where(id => id != ZDOID.None && validIds.Contains(id))
                .Distinct()
                .Take(MaxRouteEntries)
                .ToList();
            zdo.Set("hf_patrol_route", EncodePatrolRoute(clean));
            // The identity data is written together with the ids so ResolveSavedRoute can match
            // points again if their ZDO ids change.
            StoreRouteIdentity(zdo, "hf_patrol_route_identity", clean,
                available.Select(PatrolRouteEntry));
            zdo.Set("hf_patrol_route_configured", true);
            Diagnostics.Log(string.Format(
                "Hearthfolk[patrol]: saved {0} persistent route point(s).",
                clean.Count));
        }

        /// <summary>
        /// Same payload as RequestSetPatrolRoute, with door ZDO ids instead of patrol points.
        /// </summary>
        internal void RequestSetGatewayDoors(IList<ZDOID> doors)
        {
            var player = Player.m_localPlayer;
            if (player == null || _nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC("hf_SetGatewayDoors", player.GetPlayerID(),
                1, EncodePatrolRoute(doors));
        }

        internal void RequestAutomaticGatewayDoors()
        {
            var player = Player.m_localPlayer;
            if (player == null || _nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC("hf_SetGatewayDoors", player.GetPlayerID(),
                0, string.Empty);
        }

        /// <summary>
        /// Owner-only handler. Automatic mode clears this hearth's door markers and keys, and an
        /// explicit selection is filtered, stored and copied onto the doors.
        /// </summary>
        private void RPC_SetGatewayDoors(long sender, long requesterId,
            int configured, string encodedDoors)
        {
            if (!_nview.IsOwner()
                || !CanManageRequest(sender, requesterId,
                    "settlement gateway change"))
                return;
            ZDO zdo = _nview.GetZDO();
            if (configured == 0)
            {
                // Markers are cleared before the keys, so GatewayDoorsConfigured does not stay
                // true because doors are still tagged.
                ClearGatewayMarkers(AvailableGatewayDoors);
                zdo.Set("hf_gateway_doors_configured", false);
                zdo.Set("hf_gateway_doors", string.Empty);
                zdo.Set("hf_gateway_doors_identity", string.Empty);
                return;
            }
            // Valid ids come only from doors within the search radius that have a valid view.
            List<Door> available = AvailableGatewayDoors;
            HashSet<ZDOID> validIds = new HashSet<ZDOID>(
                available.Where(door => door != null && door.m_nview != null
                    && door.m_nview.IsValid())
                    .Select(door => door.m_nview.GetZDO().m_uid));
            List<ZDOID> clean = DecodePatrolRoute(encodedDoors)
                .Where(id => id != ZDOID.None && validIds.Contains(id))
                .Distinct()
                .Take(MaxGatewayDoors)
                .ToList();
            // Never let a stale client replace the persistent identities with
            // an empty list.
            if (clean.Count == 0) return;
            // An empty filtered selection returns before this point, so a request with only
            // unknown or None ids leaves the previous saved doors in place.
            zdo.Set("hf_gateway_doors", EncodePatrolRoute(clean));
            StoreRouteIdentity(zdo, "hf_gateway_doors_identity", clean, available.Select(GatewayRouteEntry));
            zdo.Set("hf_gateway_doors_configured", true);
            // Writes markers onto the chosen doors and removes this hearth's markers from doors
            // that were dropped from the selection.
            PersistGatewayMarkers(available, clean);
            Jotunn.Logger.LogInfo(string.Format(
                "Hearthfolk[gateway]: saved {0} persistent entrance(s).", clean.Count));
        }
        private List<Door> TaggedGatewayDoors()
        {
            return AvailableGatewayDoors.Where(GatewayMarkerMatches).ToList();
        }

        /// <summary>
        /// A door counts as this hearth's only if its marker is set, its stored creator equals
        /// OwnerId and its stored hearth position is within 0.75 m. A hearth with OwnerId 0
        /// therefore matches doors whose stored creator is 0.
        /// </summary>
        private bool GatewayMarkerMatches(Door door)
        {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                return false;
            ZDO zdo = door.m_nview.GetZDO();
            return zdo.GetBool("hf_gateway_marker", false)
                && zdo.GetLong("hf_gateway_creator", 0L) == OwnerId
                && Vector3.Distance(zdo.GetVec3("hf_gateway_hearth", Vector3.zero),
                    transform.position) <= 0.75f;
        }

        /// <summary>
        /// Chosen doors get the marker, this hearth's position and its owner. Unchosen doors marked
        /// for this hearth are reset, and doors tagged by other hearths are left alone.
        /// </summary>
        private void PersistGatewayMarkers(IEnumerable<Door> available, ICollection<ZDOID> selected)
        {
            HashSet<ZDOID> chosen = new HashSet<ZDOID>(selected);
            foreach (Door door in available)
            {
                if (door == null || door.m_nview == null || !door.m_nview.IsValid()) continue;
                ZDOID id = door.m_nview.GetZDO().m_uid;
                bool add = chosen.Contains(id);
                // Clear only markers that belong to this hearth.
                if (!add && !GatewayMarkerMatches(door)) continue;
                // Writing a door ZDO needs ownership. A door still owned by another peer after the
                // claim is skipped with a warning, and the loop continues.
                if (!door.m_nview.IsOwner()) door.m_nview.ClaimOwnership();
                if (!door.m_nview.IsOwner())
                {
                    Jotunn.Logger.LogWarning(
                        "Hearthfolk[gateway]: could not persist marker on " +
                        door.name + "; door is owned by another peer.");
                    continue;
                }
                ZDO zdo = door.m_nview.GetZDO();
                zdo.Set("hf_gateway_marker", add);
                zdo.Set("hf_gateway_hearth", add ? transform.position : Vector3.zero);
                zdo.Set("hf_gateway_creator", add ? OwnerId : 0L);
            }
        }

        /// <summary>
        /// An empty selection makes every door marked for this hearth count as unchosen, so only
        /// this hearth's markers are reset.
        /// </summary>
        private void ClearGatewayMarkers(IEnumerable<Door> available)
        {
            PersistGatewayMarkers(available, new List<ZDOID>());
        }

        /// <summary>
        /// The cached list holds chests that pass BelongsToThisHearth, plus any chest linked
        /// through StorageLink on the hearth ZDO. Each call then drops inactive objects and sorts
        /// the rest nearest first.
        /// </summary>
        internal List<Container> ResolveIntakeStorages(Component self = null)
        {
            if (_nview == null || !_nview.IsValid()) return new List<Container>();
            if (_intakeStorageCache == null || Time.time >= _intakeStorageCacheUntil)
            {
                // A scene query of every Container on every tick is too costly
                // in large bases, so the result is cached briefly.
                _intakeStorageCache = SceneObjectCache.Get<Container>(1f)
                    .Where(container => container != null && container.m_nview != null
                        && container.m_nview.IsValid()
                        && ChestSortRules.IsStationaryPlayerChest(container)
                        && BelongsToThisHearth(container.m_nview.GetZDO()))
                    .ToList();
                Container legacy = StorageLink.Resolve(_nview.GetZDO(), this);
                if (legacy != null && !_intakeStorageCache.Contains(legacy))
                    _intakeStorageCache.Add(legacy);
                _intakeStorageCacheUntil = Time.time + 1f;
                ReportIntakeOnce();
            }

            // With a caller component, chests are sorted by distance from that component, so a
            // settler gets the chest nearest to itself rather than nearest the hearth.
            Vector3 origin = self != null ? self.transform.position : transform.position;
            return _intakeStorageCache
                .Where(container => container != null && container.gameObject.activeInHierarchy)
                .OrderBy(container => Vector3.Distance(origin, container.transform.position))
                .ToList();
        }

        /// <summary>
        /// One-time diagnostic that logs every chest with a non-zero role value within the work
        /// radius (at least 18 m, on the horizontal plane), including its hearth link and stored
        /// identity position.
        /// </summary>
        private void ReportIntakeOnce()
        {
            if (_intakeReported || _nview == null || !_nview.IsValid()) return;
            _intakeReported = true;
            // Example: a configured work radius of 12 gives an 18 m search, and a missing config
            // gives 30 m.
            float radius = Mathf.Max(18f,
                HfConfig.WorkRadius != null ? HfConfig.WorkRadius.Value : 30f);
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (container == null || container.m_nview == null
                    || !container.m_nview.IsValid()) continue;
                ZDO zdo = container.m_nview.GetZDO();
                int rolesValue = zdo.GetInt("hf_intake_roles", (int)IntakeRoles.None);
                if (rolesValue == (int)IntakeRoles.None) continue;
                if (Utils.DistanceXZ(transform.position, zdo.GetPosition()) > radius)
                    continue;
                ZDOID link = zdo.GetZDOID("hf_intake_hearth");
                Jotunn.Logger.LogInfo(
                    "Hearthfolk[storage]: chest " + zdo.m_uid +
                    " carries roles=" + rolesValue +
                    " hearth=" + link +
                    ", this hearth is " + PersistentId +
                    ", identity=" + zdo.GetVec3("hf_intake_hearth_pos", Vector3.zero));
            }
        }

        /// <summary>
        /// Non-settler callers get the nearest chest of any role. Settlers get the nearest chest
        /// that accepts their current role.
        /// </summary>
        internal Container ResolveIntakeStorage(Component self = null)
        {
            var settler = self as SettlerController;
            if (settler == null)
                return ResolveIntakeStorages(self).FirstOrDefault();

            return ResolveRoleIntakeStorages(settler).FirstOrDefault();
        }

        /// <summary>
        /// Caretakers accept every chest. Other roles need at least one shared bit: a Miner matches
        /// a chest with Lumberjack|Miner but not one with only Farmer.
        /// </summary>
        internal List<Container> ResolveRoleIntakeStorages(SettlerController settler)
        {
            List<Container> all = ResolveIntakeStorages(settler);
            if (settler == null || settler.CurrentRole == SettlerRole.Caretaker)
                return all;

            IntakeRoles required = IntakeRoleFor(settler.CurrentRole);
            return all.Where(container => (IntakeRolesFor(container) & required) != IntakeRoles.None).ToList();
        }

        /// <summary>
        /// Roles that IntakeRoleFor maps to None, apart from Caretaker, never have matching
        /// storage.
        /// </summary>
        internal bool HasIntakeStorageFor(SettlerRole role)
        {
            if (role == SettlerRole.Caretaker) return HasIntakeStorage;
            IntakeRoles required = IntakeRoleFor(role);
            return required != IntakeRoles.None &&
                ResolveIntakeStorages().Any(container => (IntakeRolesFor(container) & required) != IntakeRoles.None);
        }

        /// <summary>
        /// A chest linked to this hearth reports its masked stored roles. A chest linked only
        /// through StorageLink on the hearth ZDO reports All, and any other chest reports None.
        /// </summary>
        internal IntakeRoles IntakeRolesFor(Container container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
                return IntakeRoles.None;
            ZDO zdo = container.m_nview.GetZDO();
            if (BelongsToThisHearth(zdo))
                return (IntakeRoles)(zdo.GetInt("hf_intake_roles", (int)IntakeRoles.None) & IntakeRoleMask);
            return StorageLink.GetId(_nview.GetZDO()) == zdo.m_uid ? IntakeRoles.All : IntakeRoles.None;
        }

        /// <summary>
        /// Checks run in order. A chest with no roles is rejected; a direct id match is accepted; a
        /// chest with no stored position goes to adoption. Otherwise position and creator must
        /// match, and a match rewrites the id link.
        /// </summary>
        private bool BelongsToThisHearth(ZDO chestZdo)
        {
            if (chestZdo.GetInt("hf_intake_roles", (int)IntakeRoles.None)
                == (int)IntakeRoles.None) return false;

            if (chestZdo.GetZDOID("hf_intake_hearth") == PersistentId) return true;

            Vector3 identityPosition =
                chestZdo.GetVec3("hf_intake_hearth_pos", Vector3.zero);
            // Vector3.zero serves as "no stored hearth position", which SetPhysicalIntakeRoles
            // writes when a chest is cleared.
            if (identityPosition == Vector3.zero) return AdoptOrphanedIntake(chestZdo);
            long identityCreator = chestZdo.GetLong("hf_intake_hearth_creator", 0L);
            // The creator test only applies when both creator values are non-zero. For example, a
            // chest stored 0.5 m from this hearth with creator 0 is accepted by position alone.
            if (Vector3.Distance(identityPosition, transform.position)
                    > HearthRecoveryRadius ||
                (identityCreator != 0L && OwnerId != 0L && identityCreator != OwnerId))
                return false;

            // The stored position and creator identify this hearth; restore
            // the direct ZDO reference.
            HealIntakeReference(chestZdo);
            return true;
        }

        /// <summary>
        /// Takes over a chest whose link points at a hearth id that no live hearth has. It only
        /// does this when the chest still has a link, this peer owns the chest ZDO, this hearth has
        /// an owner and the chest lies within the work radius.
        /// </summary>
        private bool AdoptOrphanedIntake(ZDO chestZdo)
        {
            ZDOID link = chestZdo.GetZDOID("hf_intake_hearth");
            if (link == ZDOID.None || !chestZdo.IsOwner() || OwnerId == 0L)
                return false;
            float radius = Mathf.Max(18f,
                HfConfig.WorkRadius != null ? HfConfig.WorkRadius.Value : 30f);
            Vector3 position = chestZdo.GetPosition();
            if (Utils.DistanceXZ(transform.position, position) > radius) return false;
            // Adoption is refused if any live hearth holds the linked id. It is also refused if
            // another hearth of the same owner is within the radius, which leaves the choice
            // unresolved rather than guessing.
            foreach (ExilesHearth other in Instances)
            {
                if (other == null || other.PersistentId == ZDOID.None) continue;
                if (other.PersistentId == link) return false;
                if (other != this && other.OwnerId == OwnerId &&
                    Utils.DistanceXZ(other.transform.position, position) <= radius)
                    return false;
            }
            Jotunn.Logger.LogInfo("Hearthfolk[storage]: adopted intake chest " +
                chestZdo.m_uid + ", assigned to a hearth id (" + link +
                ") that no longer exists after a world load");
            // Writes a full identity and resets the cache, so later checks succeed through the
            // direct id match.
            chestZdo.Set("hf_intake_hearth", PersistentId);
            chestZdo.Set("hf_intake_hearth_pos", transform.position);
            chestZdo.Set("hf_intake_hearth_creator", OwnerId);
            _intakeStorageCache = null;
            _intakeStorageCacheUntil = 0f;
            return true;
        }

        /// <summary>
        /// Only the chest's owning peer rewrites the link, and a link that already matches is left
        /// untouched and not logged again.
        /// </summary>
        private void HealIntakeReference(ZDO chestZdo)
        {
            if (!chestZdo.IsOwner() || chestZdo.GetZDOID("hf_intake_hearth") == PersistentId) return;
            Jotunn.Logger.LogInfo("Hearthfolk[storage]: intake chest " +
                chestZdo.m_uid + " reconnected to this hearth by position (" +
                chestZdo.GetZDOID("hf_intake_hearth") + " -> " + PersistentId + ")");
            chestZdo.Set("hf_intake_hearth", PersistentId);
            _intakeStorageCache = null;
            _intakeStorageCacheUntil = 0f;
        }

        /// <summary>
        /// Assigns every role, which makes the chest a general intake for all settlers.
        /// </summary>
        internal void RequestSetIntakeStorage(Container container)
        {
            RequestSetIntakeStorageRoles(container, IntakeRoles.All);
        }

        /// <summary>
        /// The client-side check mirrors the owner's: the player must be allowed to configure the
        /// chest, and this hearth must be the one IntakeCandidateFor picks. Otherwise nothing is
        /// sent.
        /// </summary>
        internal void RequestSetIntakeStorageRoles(Container container, IntakeRoles roles)
        {
            var player = Player.m_localPlayer;
            if (player == null || container == null || container.m_nview == null
                || !container.m_nview.IsValid() || _nview == null
                || !_nview.IsValid()
                || IntakeCandidateFor(container, player.GetPlayerID()) != this)
                return;

            _nview.InvokeRPC("hf_SetIntakeStorageRoles", player.GetPlayerID(),
                container.m_nview.GetZDO().m_uid, (int)roles & IntakeRoleMask);
        }

        /// <summary>
        /// Unlike the alert, patrol and gateway handlers, which return when this peer is not
        /// already the owner, the intake handlers try to take ownership first.
        /// </summary>
        private bool TakeRequestOwnership()
        {
            if (_nview.IsOwner()) return true;
            _nview.ClaimOwnership();
            return _nview.IsOwner();
        }

        /// <summary>
        /// Finds the container by ZDOID on the root object or any child, including inactive ones.
        /// It writes only when the object is a stationary player chest, the requester can open it,
        /// and this hearth is the nearest manageable hearth in range.
        /// </summary>
        private void RPC_SetIntakeStorage(long sender, long requesterId,
            ZDOID containerId)
        {
            if (_nview == null || !_nview.IsValid()
                || !CanManageRequest(sender, requesterId,
                    "settlement intake assignment")
                || ZNetScene.instance == null
                || !TakeRequestOwnership())
                return;
            GameObject instance =
                ZNetScene.instance.FindInstance(containerId);
            Container container = instance == null ? null :
                instance.GetComponent<Container>() ??
                instance.GetComponentInChildren<Container>(true);
            if (!ChestSortRules.IsStationaryPlayerChest(container)
                || !container.CheckAccess(requesterId)
                || IntakeHearthWithinRange(container, requesterId) != this)
                return;
            SetIntakeStorageRoles(container, IntakeRoles.All);
        }

        /// <summary>
        /// Same checks as RPC_SetIntakeStorage. The role value sent by the client is masked before
        /// it is applied.
        /// </summary>
        private void RPC_SetIntakeStorageRoles(long sender, long requesterId,
            ZDOID containerId, int requestedRoles)
        {
            if (_nview == null || !_nview.IsValid()
                || !CanManageRequest(sender, requesterId,
                    "settlement intake role change")
                || ZNetScene.instance == null
                || !TakeRequestOwnership())
                return;
            GameObject instance =
                ZNetScene.instance.FindInstance(containerId);
            Container container = instance == null ? null :
                instance.GetComponent<Container>() ??
                instance.GetComponentInChildren<Container>(true);
            if (!ChestSortRules.IsStationaryPlayerChest(container)
                || !container.CheckAccess(requesterId)
                || IntakeHearthWithinRange(container, requesterId) != this)
                return;
            SetIntakeStorageRoles(container, (IntakeRoles)(requestedRoles & IntakeRoleMask));
        }

        /// <summary>
        /// If a different chest is still linked through StorageLink, it is first given all roles as
        /// its own keys, so it stays an intake chest once the link is cleared.
        /// </summary>
        private void SetIntakeStorageRoles(Container container, IntakeRoles roles)
        {
            if (container == null || container.m_nview == null
                || !container.m_nview.IsValid()) return;
            // Assigning a new owned chest is the migration path from the old
            // exclusive filter to visible roles on the same selected chest.
            Container previous = StorageLink.Resolve(_nview.GetZDO(), this);
            if (previous != null && previous.m_nview != null && previous.m_nview.IsValid()
                && previous != container)
                SetPhysicalIntakeRoles(previous, IntakeRoles.All);
            StorageLink.Clear(_nview.GetZDO());
            // The cache is reset even when the write failed, so the next read reflects whatever
            // the chest ZDO holds now.
            bool wrote = SetPhysicalIntakeRoles(container, roles);
            _intakeStorageCache = null;
            _intakeStorageCacheUntil = 0f;
            if (wrote)
                Jotunn.Logger.LogInfo("Hearthfolk[storage]: intake chest " +
                    container.m_nview.GetZDO().m_uid + " roles=" + (int)roles +
                    " hearth=" + PersistentId + " persisted");
        }

        /// <summary>
        /// Returns false only when ownership of the chest cannot be obtained. Clearing a chest that
        /// belongs to another hearth changes nothing and still returns true.
        /// </summary>
        private bool SetPhysicalIntakeRoles(Container container, IntakeRoles roles)
        {
            // Clearing roles must claim ownership like assignment does.
            if (!container.m_nview.IsOwner())
            {
                container.m_nview.ClaimOwnership();
                if (!container.m_nview.IsOwner())
                {
                    Jotunn.Logger.LogWarning("Hearthfolk[storage]: intake roles for chest " +
                        container.m_nview.GetZDO().m_uid +
                        " not written; the chest is owned by another peer");
                    return false;
                }
            }

            ZDO zdo = container.m_nview.GetZDO();
            if (roles == IntakeRoles.None)
            {
                // Clearing a remembered chest removes its persistent reference.
                if (BelongsToThisHearth(zdo))
                {
                    zdo.Set("hf_intake_hearth", ZDOID.None);
                    zdo.Set("hf_intake_roles", (int)IntakeRoles.None);
                    zdo.Set("hf_intake_hearth_pos", Vector3.zero);
                    zdo.Set("hf_intake_hearth_creator", 0L);
                }
                return true;
            }

            // Stores the id link together with the position and creator. BelongsToThisHearth uses
            // the last two to recover the link if the hearth's ZDO id changes.
            zdo.Set("hf_intake_hearth", PersistentId);
            zdo.Set("hf_intake_roles", (int)roles & IntakeRoleMask);
            zdo.Set("hf_intake_hearth_pos", transform.position);
            zdo.Set("hf_intake_hearth_creator", OwnerId);
            return true;
        }

        /// <summary>
        /// Caretaker and any role not listed map to None. Callers handle Caretaker separately as
        /// matching every chest.
        /// </summary>
        private static IntakeRoles IntakeRoleFor(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack: return IntakeRoles.Lumberjack;
                case SettlerRole.Miner: return IntakeRoles.Miner;
                case SettlerRole.Farmer: return IntakeRoles.Farmer;
                case SettlerRole.Forager: return IntakeRoles.Forager;
                case SettlerRole.Hunter: return IntakeRoles.Hunter;
                default: return IntakeRoles.None;
            }
        }

        /// <summary>
        /// Each stored id is tried first as an exact id among the available entries. Failing that,
        /// the nearest unused entry with the same creator and prefab (ordinal comparison) within
        /// 0.85 m of the stored position is used. The used set keeps one entry from standing in for
        /// two stored ids.
        /// </summary>
        private List<ZDOID> ResolveSavedRoute(string routeKey, string identityKey,
            IEnumerable<SavedRouteEntry> available, string label)
        {
            if (_nview == null || !_nview.IsValid()) return new List<ZDOID>();
            ZDO zdo = _nview.GetZDO();
            List<ZDOID> stored = DecodePatrolRoute(zdo.GetString(routeKey, string.Empty));
            if (stored.Count == 0) return stored;

            // Available entries are reduced to one per id so byId can be built without
            // duplicate-key errors.
            List<SavedRouteEntry> candidates = available
                .Where(entry => entry != null && entry.Id != ZDOID.None)
                .GroupBy(entry => entry.Id)
                .Select(group => group.First())
                .ToList();
            Dictionary<ZDOID, SavedRouteEntry> byId = candidates.ToDictionary(entry => entry.Id);
            Dictionary<ZDOID, SavedRouteEntry> identities = DecodeRouteIdentity(zdo.GetString(identityKey, string.Empty))
                .Where(entry => entry != null && entry.Id != ZDOID.None)
                .GroupBy(entry => entry.Id)
                .ToDictionary(group => group.Key, group => group.First());

            List<SavedRouteEntry> resolved = new List<SavedRouteEntry>();
            HashSet<ZDOID> used = new HashSet<ZDOID>();
            bool remapped = false;
            foreach (ZDOID id in stored)
            {
                SavedRouteEntry exact;
                if (byId.TryGetValue(id, out exact) && used.Add(exact.Id))
                {
                    resolved.Add(exact);
                    continue;
                }

                SavedRouteEntry identity;
                if (!identities.TryGetValue(id, out identity)
                    || string.IsNullOrEmpty(identity.Prefab)) continue;
                SavedRouteEntry match = candidates
                    .Where(candidate => !used.Contains(candidate.Id)
                        && candidate.Creator == identity.Creator
                        && string.Equals(candidate.Prefab, identity.Prefab,
                            StringComparison.Ordinal)
                        && Vector3.Distance(candidate.Position, identity.Position)
                            <= HearthRecoveryRadius)
                    .OrderBy(candidate => Vector3.Distance(
                        candidate.Position, identity.Position))
                    .FirstOrDefault();
                if (match == null) continue;
                used.Add(match.Id);
                resolved.Add(match);
                remapped = true;
            }

            // Writes back only when every stored id resolved, and only on the owner. Example:
            // stored [A, B], where A still exists and B now has id C at the same spot; this
            // resolves to [A, C] and rewrites both keys. If B finds no match, [A] is returned and
            // the stored data stays as it was, so B can still be matched on a later call.
            if (resolved.Count == stored.Count && _nview.IsOwner())
            {
                List<ZDOID> resolvedIds =
                    resolved.Select(entry => entry.Id).ToList();
                if (remapped || !stored.SequenceEqual(resolvedIds))
                    zdo.Set(routeKey, EncodePatrolRoute(resolvedIds));
                // The identity data is rewritten on each complete resolution, which updates
                // positions to where the matched objects now stand.
                zdo.Set(identityKey, EncodeRouteIdentity(resolved));
                if (remapped)
                    Diagnostics.Log(string.Format(
                        "Hearthfolk[{0}]: restored {1} saved selection(s) after ZDO identity changed.",
                        label, resolved.Count));
            }
            return resolved.Select(entry => entry.Id).ToList();
        }

        /// <summary>
        /// Builds identity entries in route order, and only for ids found among the available
        /// entries; an id with no live entry gets no identity and cannot be matched later.
        /// </summary>
        private static void StoreRouteIdentity(ZDO zdo, string identityKey,
            IEnumerable<ZDOID> route, IEnumerable<SavedRouteEntry> available)
        {
            Dictionary<ZDOID, SavedRouteEntry> candidates = available
                .Where(entry => entry != null && entry.Id != ZDOID.None)
                .GroupBy(entry => entry.Id)
                .ToDictionary(group => group.Key, group => group.First());
            List<SavedRouteEntry> identities = route
                .Where(candidates.ContainsKey)
                .Select(id => candidates[id])
                .ToList();
            zdo.Set(identityKey, EncodeRouteIdentity(identities));
        }

        /// <summary>
        /// Prefab and creator come from the nearest Piece on the point or its parents. Without a
        /// Piece the point's own object names the prefab and the creator is 0.
        /// </summary>
        private static SavedRouteEntry PatrolRouteEntry(PatrolPoint point)
        {
            if (point == null) return null;
            Piece piece = point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
            return new SavedRouteEntry
            {
                Id = point.PersistentId,
                Position = point.Position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : point.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L
            };
        }

        /// <summary>
        /// Returns null for a door without a valid view. The candidate filters in ResolveSavedRoute
        /// and StoreRouteIdentity drop such null entries.
        /// </summary>
        private static SavedRouteEntry GatewayRouteEntry(Door door)
        {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return null;
            Piece piece = door.GetComponent<Piece>() ?? door.GetComponentInParent<Piece>();
            return new SavedRouteEntry
            {
                Id = door.m_nview.GetZDO().m_uid,
                Position = door.transform.position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : door.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L
            };
        }

        /// <summary>
        /// Layout: version 1, count, then for each entry the id, x, y, z, prefab and creator, in
        /// base64. DecodeRouteIdentity reads the same order and rejects other versions.
        /// </summary>
        private static string EncodeRouteIdentity(IEnumerable<SavedRouteEntry> entries)
        {
            List<SavedRouteEntry> clean = (entries == null ? null :
                entries.Where(entry => entry != null)
                    .Take(MaxRouteEntries)
                    .ToList()) ?? new List<SavedRouteEntry>();
            var package = new ZPackage();
            package.Write(1);
            package.Write(clean.Count);
            foreach (SavedRouteEntry entry in clean)
            {
                package.Write(entry.Id);
                package.Write(entry.Position.x);
                package.Write(entry.Position.y);
                package.Write(entry.Position.z);
                package.Write(entry.Prefab ?? string.Empty);
                package.Write(entry.Creator);
            }
            return package.GetBase64();
        }

        /// <summary>
        /// Returns empty for a null or empty string, a version other than 1, or any read error. On
        /// an error the entries already read are discarded, so a damaged payload never yields a
        /// partial identity list.
        /// </summary>
        private static List<SavedRouteEntry> DecodeRouteIdentity(string encoded)
        {
            var entries = new List<SavedRouteEntry>();
            if (string.IsNullOrEmpty(encoded)) return entries;
            try
            {
                var package = new ZPackage(encoded);
                if (package.ReadInt() != 1) return entries;
                // A negative count becomes 0 and a count above 64 becomes 64.
                int count = Mathf.Clamp(package.ReadInt(), 0,
                    MaxRouteEntries);
                for (int i = 0; i < count; i++)
                    entries.Add(new SavedRouteEntry
                    {
                        Id = package.ReadZDOID(),
                        Position = new Vector3(package.ReadSingle(),
                            package.ReadSingle(), package.ReadSingle()),
                        Prefab = package.ReadString(),
                        Creator = package.ReadLong()
                    });
            }
            catch (Exception error)
            {
                Diagnostics.Log("Hearthfolk[routing]: invalid saved identity: " +
                    error.Message);
                entries.Clear();
            }
            return entries;
        }

        /// <summary>
        /// Also used for gateway door lists. None ids and duplicates are removed and at most 64
        /// kept. An empty input still encodes a count of 0, so the result is not an empty string.
        /// </summary>
        internal static string EncodePatrolRoute(IEnumerable<ZDOID> route)
        {
            List<ZDOID> clean = (route == null ? null :
                route.Where(id => id != ZDOID.None)
                    .Distinct()
                    .Take(MaxRouteEntries)
                    .ToList()) ?? new List<ZDOID>();
            var package = new ZPackage();
            package.Write(clean.Count);
            foreach (ZDOID id in clean) package.Write(id);
            return package.GetBase64();
        }

        /// <summary>
        /// A negative stored count reads nothing. Unlike DecodeRouteIdentity, a read error keeps
        /// the ids decoded before it. Duplicates and None ids are skipped, so the result can be
        /// shorter than the count.
        /// </summary>
        internal static List<ZDOID> DecodePatrolRoute(string encoded)
        {
            var result = new List<ZDOID>();
            if (string.IsNullOrEmpty(encoded)) return result;
            try
            {
                var package = new ZPackage(encoded);
                int count = Mathf.Clamp(package.ReadInt(), 0,
                    MaxRouteEntries);
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    if (id != ZDOID.None && !result.Contains(id)) result.Add(id);
                }
            }
            catch (Exception error)
            {
                Diagnostics.Log("Hearthfolk[patrol]: invalid saved route: " +
                    error.Message);
            }
            return result;
        }

        /// <summary>
        /// Looks up the hearth within 6 m of a settler's home, so a settler far from any hearth
        /// never sees an alert.
        /// </summary>
        internal static bool AlertAt(Vector3 home, long ownerId)
        {
            ExilesHearth hearth = FindFor(home, ownerId);
            return hearth != null && hearth.AlertActive;
        }
        internal static bool DefenseThreatAt(Vector3 home, long ownerId)
        {
            ExilesHearth hearth = FindFor(home, ownerId);
            return hearth != null && hearth.DefenseThreatActive;
        }
        /// <summary>
        /// Attacks by players, tamed creatures, settlers or dead characters are ignored.
        /// </summary>
        internal static void ReportSettlerAttack(Vector3 home, long ownerId,
            Character attacker)
        {
            if (!IsActualAttacker(attacker)) return;
            FindFor(home, ownerId)?.SignalDefenseThreat();
        }
        /// <summary>
        /// Only damage to pieces with a creator counts. The nearest hearth of any owner is chosen
        /// (ownerId 0 turns off the owner filter) and signalled only if the piece is within the
        /// work radius on the horizontal plane, at least 18 m.
        /// </summary>
        internal static void ReportBaseDamage(WearNTear target, Character attacker)
        {
            if (target == null || target.m_piece == null
                || target.m_piece.GetCreator() == 0L || !IsActualAttacker(attacker))
                return;
            ExilesHearth hearth = NearestTo(target.transform.position, 0L);
            float radius = Mathf.Max(18f,
                HfConfig.WorkRadius != null ? HfConfig.WorkRadius.Value : 30f);
            if (hearth != null && Utils.DistanceXZ(hearth.transform.position,
                target.transform.position) <= radius)
                hearth.SignalDefenseThreat();
        }

        private static bool IsActualAttacker(Character attacker)
        {
            return attacker != null && !attacker.IsDead()
                && !attacker.IsTamed() && !(attacker is Player)
                && attacker.GetComponent<SettlerController>() == null;
        }

        /// <summary>
        /// Sent as an RPC so the deadline is written by the owning peer, which is the only one
        /// whose handler acts.
        /// </summary>
        private void SignalDefenseThreat()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC("hf_SignalDefenseThreat");
        }

        private void RPC_SignalDefenseThreat(long sender)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Each signal pushes the deadline to 12 seconds from now, so repeated hits keep
            // DefenseThreatActive true until 12 seconds after the last one.
            _nview.GetZDO().Set("hf_defense_threat_until",
                DateTime.UtcNow.AddSeconds(12).Ticks);
            Diagnostics.Log("Hearthfolk[defense]: settlement is under attack");
        }
        /// <summary>
        /// Positions with y above 3000 never count. Otherwise the horizontal distance to the
        /// current event centre must be below its range.
        /// </summary>
        internal static bool RaidAt(Vector3 position)
        {
            if (RandEventSystem.instance == null || position.y > 3000f) return false;
            RandomEvent ev = RandEventSystem.instance.GetCurrentRandomEvent();
            return ev != null
                && Utils.DistanceXZ(position, ev.m_pos) < ev.m_eventRange;
        }

        /// <summary>
        /// A 6 m radius links a settler's stored home position to the hearth that spawned it.
        /// </summary>
        internal static ExilesHearth FindFor(Vector3 home, long ownerId)
        {
            const float detectionRadius = 6f;
            return Nearest(home, ownerId, detectionRadius);
        }

        internal static ExilesHearth NearestTo(Vector3 point, long ownerId)
        {
            return Nearest(point, ownerId, float.MaxValue);
        }

        /// <summary>
        /// The radius defaults to 24 m without config. A zero or negative radius turns adoption off
        /// and returns null.
        /// </summary>
        internal static ExilesHearth AdoptionCandidateFor(Vector3 home, long ownerId)
        {
            float radius = HfConfig.RehomeRadius == null
                ? 24f : HfConfig.RehomeRadius.Value;
            return radius <= 0f ? null : Nearest(home, ownerId, radius);
        }

        /// <summary>
        /// The owner filter is skipped when either id is 0. Distance is measured in 3D, and the
        /// strict &lt; keeps the earlier instance on a tie.
        /// </summary>
        private static ExilesHearth Nearest(Vector3 point, long ownerId,
            float maxDistance)
        {
            ExilesHearth result = null;
            float best = float.MaxValue;
            for (int i = 0; i < Instances.Count; i++)
            {
                ExilesHearth hearth = Instances[i];
                if (hearth == null || hearth._nview == null || !hearth._nview.IsValid())
                    continue;
                long hearthOwner = hearth.OwnerId;
                if (ownerId != 0L && hearthOwner != 0L && hearthOwner != ownerId)
                    continue;
                float distance = Vector3.Distance(hearth.transform.position, point);
                if (distance <= maxDistance && distance < best)
                {
                    result = hearth;
                    best = distance;
                }
            }
            return result;
        }

        /// <summary>
        /// ChestSortRules must allow the player to configure the chest before any hearth is
        /// considered.
        /// </summary>
        internal static ExilesHearth IntakeCandidateFor(Container container, long ownerId)
        {
            if (!ChestSortRules.CanConfigure(container, ownerId)) return null;
            return IntakeHearthWithinRange(container, ownerId);
        }

        /// <summary>
        /// The chest must be within the work radius of the nearest hearth the requester may manage,
        /// using a 20 m minimum. For example, a work radius of 10 still allows 20 m.
        /// </summary>
        private static ExilesHearth IntakeHearthWithinRange(Container container, long ownerId)
        {
            if (container == null) return null;
            // Only the nearest manageable hearth is tested against the radius. If it is out of
            // range, the result is null, even when a farther manageable hearth would be in range.
            ExilesHearth hearth = Instances.Where(h => h != null && h._nview != null && h._nview.IsValid() && h.CanManage(ownerId))
                .OrderBy(h => Vector3.Distance(h.transform.position, container.transform.position)).FirstOrDefault();
            float radius = Mathf.Max(20f,
                HfConfig.WorkRadius != null ? HfConfig.WorkRadius.Value : 30f);
            return hearth != null && Vector3.Distance(hearth.transform.position, container.transform.position) <= radius
                ? hearth : null;
        }

        /// <summary>
        /// Example radii: a work radius of 8 gives max(20, 18) = 20 m, and a missing config gives
        /// 40 m.
        /// </summary>
        private List<Door> FindAvailableGatewayDoors()
        {
            // Slightly larger than settler radius so an entrance just outside
            // the patrol envelope remains selectable.
            float radius = Mathf.Max(20f,
                HfConfig.WorkRadius != null ? HfConfig.WorkRadius.Value + 10f
                    : 40f);
            return SceneObjectCache.Get<Door>(1f)
                .Where(door => door != null && door.m_nview != null
                    && door.m_nview.IsValid()
                    && Vector3.Distance(transform.position,
                        door.transform.position) <= radius)
                .Where(door =>
                {
                    // Doors must be player-placed pieces. When both the hearth owner and the door
                    // creator are non-zero they must be equal; an unowned hearth or door accepts
                    // either side.
                    Piece piece = door.GetComponent<Piece>() ??
                        door.GetComponentInParent<Piece>();
                    long creator = piece != null ? piece.GetCreator() : 0L;
                    return piece != null && piece.IsPlacedByPlayer()
                        && (OwnerId == 0L || creator == 0L || creator == OwnerId);
                })
                .GroupBy(door => door.m_nview.GetZDO().m_uid)
                .Select(group => group.First())
                .OrderBy(door => Vector3.Distance(transform.position,
                    door.transform.position))
                .ToList();
        }

        /// <summary>
        /// The count is refreshed before the cost is computed. Coins are removed only after the
        /// settler's view proves valid, so a missing prefab or failed spawn costs nothing.
        /// </summary>
        internal void Recruit(Player player)
        {
            if (player == null || _nview == null || !_nview.IsValid()) return;
            Inventory inventory = player.GetInventory();
            int count = RecruitmentCount(true);
            int cost = HfConfig.RecruitmentCost(count);
            if (inventory.CountItems("$item_coins") < cost)
            {
                Message(player, "$hf_need_coins", cost);
                return;
            }
            GameObject prefab =
                PrefabManager.Instance.GetPrefab("hf_settler");
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "$hf_prefab_missing");
                return;
            }
            // The settler spawns 2.2 m in front of the hearth and 0.2 m up, facing the hearth's
            // forward direction.
            Vector3 outside = transform.position +
                transform.forward * 2.2f + Vector3.up * 0.2f;
            GameObject newSettler = UnityEngine.Object.Instantiate(prefab,
                outside, Quaternion.LookRotation(transform.forward));
            ZNetView nview = newSettler.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                if (newSettler != null)
                    UnityEngine.Object.Destroy(newSettler);
                player.Message(MessageHud.MessageType.Center,
                    "$hf_recruit_failed");
                return;
            }
            inventory.RemoveItem("$item_coins", cost);
            string name = NextName();
            ZDO zdo = nview.GetZDO();
            // An unowned hearth gives the settler to the recruiting player instead of owner 0.
            zdo.Set("hf_owner", OwnerId != 0L ? OwnerId : player.GetPlayerID());
            zdo.Set("hf_home", transform.position);
            zdo.Set("hf_name", name);
            zdo.Set("hf_role", (int)SettlerRole.Caretaker);
            // The count is stored as count + 1 and the registry cache is invalidated, so the next
            // refresh sees the new settler.
            StoreRecruitmentCount(count + 1);
            DormantSettlerRegistry.Invalidate();
            Message(player, "$hf_recruited", name);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// The counter on the hearth ZDO advances on every call. Configured names are split on
        /// commas, semicolons and line breaks, trimmed, and deduplicated case-insensitively. With
        /// the 12 default names, call 1 gives "Astrid", call 12 gives "Torsten", and call 13 gives
        /// "Astrid 2".
        /// </summary>
        private string NextName()
        {
            ZDO zdo = _nview.GetZDO();
            int next = zdo.GetInt("hf_next_settler", 0) + 1;
            zdo.Set("hf_next_settler", next);
            string[] configured = (HfConfig.SettlerNamePool?.Value ?? string.Empty)
                .Split(new[] { ',', ';', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (configured.Length == 0) configured = SettlerNames;
            int index = next - 1;
            string baseName = configured[index % configured.Length];
            int cycle = index / configured.Length;
            return cycle == 0
                ? baseName
                : string.Format("{0} {1}", baseName, cycle + 1);
        }

        /// <summary>
        /// The localized text is used as a format string with a single argument, such as a cost or
        /// a settler name.
        /// </summary>
        private static void Message(Player player, string key, object arg)
        {
            string text = Localization.instance.Localize(key);
            player.Message(MessageHud.MessageType.Center,
                string.Format(text, arg));
        }

        /// <summary>
        /// One record type serves both live candidates and decoded identity data. Matching compares
        /// Creator, Prefab and Position, while Id is what gets stored in the route.
        /// </summary>
        private sealed class SavedRouteEntry
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal string Prefab;
            internal long Creator;
        }
    }
}
