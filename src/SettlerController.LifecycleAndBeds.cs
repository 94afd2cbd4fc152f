/*
 * Runs a settler's per-frame life on the peer that owns its network object, and manages the bed it
 * sleeps in. Awake gathers components, builds the role-to-job table and hooks body events. Update
 * returns early until the ZDO is valid, lets non-owners do only presentation work and claim
 * unowned settlers, then on the owner runs maintenance, equipment sync and RunJob on staggered
 * timers. RunJob switches job modules, lets the needs routine take over, and holds back work until
 * EnsureBed secures a bed. A bed claim is written both on the bed's ZDO and as a link on the
 * settler's ZDO, so it can be restored after a reload; RestTick walks to a computed standing point
 * and StartSleep pins the body to the bed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// The brain of a Hearthfolk settler. Dispatches to the job module for its <see cref="SettlerRole"/>.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>True once a bed has been claimed.</summary>
        internal bool HasBed { get { return _bed != null; } }

        /// <summary>
        /// Setup order matters: _inv is read through _body, and ownership is recorded before
        /// staggering. RegisterRpcs here does nothing while the ZDO is not yet valid; Update
        /// retries it every frame until it succeeds.
        /// </summary>
        private void Awake()
        {
            // Joins the shared Instances registry; OnDestroy removes it again.
            Instances.Add(this);

            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _ai = GetComponent<SettlerAI>();
            _container = GetComponent<SettlerInventory>();
            // _inv stays null when there is no Humanoid; HasBrokenTool and RepairAllTools check
            // for that.
            _inv = _body != null ? _body.GetInventory() : null;

            // Recording current ownership here means Update restaggers the timers only when this
            // peer later gains ownership, not on its first owned frame.
            _wasNetworkOwner = Valid && _nview.IsOwner();
            StaggerRecurringWork();

            // RunJob indexes this table with EffectiveRole, so every role it can return needs an
            // entry here or the lookup throws KeyNotFoundException.
            _jobs[SettlerRole.Idle] = new Hearthfolk.Jobs.IdleJob();
            _jobs[SettlerRole.Lumberjack] = new Hearthfolk.Jobs.LumberjackJob();
            _jobs[SettlerRole.Guard] = new Hearthfolk.Jobs.GuardJob();
            _jobs[SettlerRole.Caretaker] = new Hearthfolk.Jobs.CaretakerJob();
            _jobs[SettlerRole.Miner] = new Hearthfolk.Jobs.MinerJob();
            _jobs[SettlerRole.Follower] = new Hearthfolk.Jobs.FollowerJob();
            _jobs[SettlerRole.Farmer] = new Hearthfolk.Jobs.FarmerJob();
            _jobs[SettlerRole.Cook] = new Hearthfolk.Jobs.CookJob();
            _jobs[SettlerRole.Forager] = new Hearthfolk.Jobs.ForagerJob();
            _jobs[SettlerRole.Hunter] = new Hearthfolk.Jobs.HunterJob();

            if (_body != null)
            {
                // These body callbacks connect death and damage to the settler's own handlers.
                _body.m_onDeath += OnSettlerDeath;
                _body.m_onDamaged += OnSettlerDamaged;
            }

            // Also called at the top of every Update, before the validity check, so the scale
            // holds even before the ZDO exists.
            MaintainVisualScale();
            RegisterRpcs();
        }

        /// <summary>
        /// Deterministically spreads this settler's recurring work across the interval so a freshly
        /// loaded base of settlers does not all scan on the same frame.
        /// </summary>
        private void StaggerRecurringWork()
        {
            // Maps an id to a fraction in [0, 1): the hash is cast to uint so a negative hash
            // wraps to a positive value, then taken modulo 997 and divided by 997. For example, a
            // hash of 1500 gives 1500 % 997 = 503 and a phase of 503 / 997 ≈ 0.505. The network id
            // is used when the ZDO is valid, otherwise the Unity instance id.
            float phase = (float)((uint)(Valid ? _nview.GetZDO().m_uid.GetHashCode() : GetInstanceID()) % 997u) / 997f;
            // Each timer is pushed back by the same fraction of its own interval, so a settler
            // stays at one relative offset within every cycle.
            _nextThink = Time.time + phase * ThinkInterval;
            _nextEquip = Time.time + phase * EquipInterval;
            _nextHearthCheck = Time.time + phase * HearthCheckInterval;
            // The AI's target scan gets the same phase, keeping its schedule in line with the
            // thinking timers.
            if (_ai != null) _ai.StaggerTargetScan(phase);
        }

        /// <summary>
        /// Exits the active job and releases the social rest and meal seat so those are freed. It
        /// then leaves the Instances registry.
        /// </summary>
        private void OnDestroy()
        {
            if (_current != null) _current.Exit(this);
            StopSocialRest();
            ReleaseMealSeat();
            if (_body != null)
            {
                _body.m_onDamaged -= OnSettlerDamaged;
            }
            Instances.Remove(this);
        }

        private void RegisterRpcs()
        {
            // The flag makes repeated calls from Update cheap after the first success.
            // Registration is skipped while there is no valid ZDO. The string names are what
            // callers send, so renaming one here cuts that command off.
            if (_rpcsRegistered || !Valid) return;
            _nview.Register<long, int>("hf_SetRole", RPC_SetRole);
            _nview.Register<long, ZDOID>("hf_SetStorage", RPC_SetStorage);
            _nview.Register<long, ZDOID>("hf_TransferHearth", RPC_TransferHearth);
            _nview.Register<long, int>("hf_SetFlags", RPC_SetFlags);
            _nview.Register<long, int>("hf_SetCaretakerTasks", RPC_SetCaretakerTasks);
            _nview.Register<long, int>("hf_SetLumberjackMode", RPC_SetLumberjackMode);
            _nview.Register<long, string>("hf_SetFarmerCrops", RPC_SetFarmerCrops);
            _nview.Register<long, int>("hf_SetFarmerMode", RPC_SetFarmerMode);
            _nview.Register<long, int, string>("hf_SetFarmerMarkers", RPC_SetFarmerMarkers);
            _nview.Register<long, string, int>("hf_SetFarmerStockTarget", RPC_SetFarmerStockTarget);
            _nview.Register<long>("hf_Dismiss", RPC_Dismiss);
            _nview.Register<long, int, int>("hf_SetGuardSchedule", RPC_SetGuardSchedule);
            _nview.Register<long, int, string>("hf_SetGuardPatrolRoute", RPC_SetGuardPatrolRoute);
            _nview.Register<long, int>("hf_FollowerCommand", RPC_FollowerCommand);
            _nview.Register<long, int>("hf_SetFollowerCombatMode", RPC_SetFollowerCombatMode);
            _nview.Register<long, int>("hf_SetWeaponMode", RPC_SetWeaponMode);
            _nview.Register<long, int, string>("hf_SetPreferredWeapon", RPC_SetPreferredWeapon);
            _nview.Register<long, int, int>("hf_CycleAppearance", RPC_CycleAppearance);
            _nview.Register<long, string>("hf_RenameSettler", RPC_RenameSettler);
            _nview.Register<long, int, ZDOID>("hf_SetPlacePreference", RPC_SetPlacePreference);
            _nview.Register<long, ZDOID>("hf_SetPersonalBed", RPC_SetPersonalBed);
            _rpcsRegistered = true;
        }

        private void Update()
        {
            // Runs before the validity check, so scale is kept even on objects without a ZDO.
            MaintainVisualScale();
            // A freshly spawned prefab has no valid ZDO until the server instantiates it. Do not latch
            // Valid at Awake; RPC registration belongs to Update once the ZDO exists.
            if (!Valid) return;  // pre-ZDO

            // Registers the RPC handlers on the first frame the ZDO is valid; afterwards the flag
            // makes this a no-op.
            RegisterRpcs();
            // These three steps run on every peer with a valid ZDO, owner or not, because they
            // concern what players see.
            RepairFriendlyState();
            MaintainAppearance();
            MaintainSocialPresentation();

            if (!_nview.IsOwner())
            {
                // Orphan rescue. Ownership only transfers when there are in-range players, so a settler
                // nobody owns is claimed by the peer responsible for it.
                if (!_nview.GetZDO().HasOwner() && IsLocalPeerResponsible)
                {
                    // Only a peer that counts as responsible takes an ownerless settler, which
                    // keeps several peers from claiming it.
                    _nview.ClaimOwnership();
                    // The reclaim message is limited to one every 30 seconds per settler.
                    if (Time.time >= _nextReclaimLog)
                    {
                        _nextReclaimLog = Time.time + 30f;
                        Diagnostics.Log("Hearthfolk[net]: reclaimed ownership of " + PanelName + " (far from players)");
                    }
                }

                // Checked again because a peer that made no claim above is still not the owner and
                // must stop here.
                if (!_nview.IsOwner())
                {
                    // Cheap idle: remote peers do not run job logic, rest, or wander.
                    _wasNetworkOwner = false;
                    return;
                }
            }

            // After a spell without ownership every timer may already be in the past; restaggering
            // stops them all firing on the same frame.
            if (!_wasNetworkOwner)
            {
                _wasNetworkOwner = true;
                StaggerRecurringWork();
            }
            // Runs before any bed code, because bed claims store and compare StableIdentity.
            EnsureStableIdentity();
            MaintainHearthMembership();
            MaintainHealthRegen();

            // Hearth membership and regeneration have already run; while respawning nothing below
            // runs.
            if (IsRespawning)
            {
                // While respawning, only the respawn routine runs.
                MaintainRespawn();
                return;
            }

            MigrateLegacyWorkstation();

            // The inventory container must be bound before any job or equipment logic; an unbound
            // container ends this frame's work, and binding is retried next frame.
            if (_container != null && !_container.Bound)
            {
                _container.TryBind();
                if (!_container.Bound) return; // core not ready yet
            }

            // Sleep and meal poses are kept every frame rather than on the think timer, so the
            // body stays pinned in place.
            if (_sleeping)
            {
                MaintainSleep();
            }

            if (_mealSitting)
            {
                MaintainMealPose();
            }

            MaintainFacing();
            MaintainSneak();
            MaintainGuard();

            // The flag makes equipment normalization a one-time step, done once the container is
            // bound.
            if (!_equipmentNormalized)
            {
                NormalizeEquipment();
                _equipmentNormalized = true;
            }

            if (Time.time >= _nextEquip)
            {
                // Timers restart from now rather than adding the interval to the old time, so a
                // long frame never causes a burst of catch-up runs.
                _nextEquip = Time.time + EquipInterval;
                SyncEquipment();
            }

            if (Time.time >= _nextThink)
            {
                _nextThink = Time.time + ThinkInterval;
                // Old blacklist entries are pruned just before the job runs, so the job sees the
                // current list.
                PruneBlacklist();
                RunJob();
            }
        }

        private void RunJob()
        {
            // Cleared each cycle; RestTick sets it again through UseRestMovement when the settler
            // is resting.
            _restMovement = false;
            SettlerRole role = EffectiveRole;
            // On a role change the old job's Exit runs before the new one's Enter, and the patrol
            // point is reset to Home, so no job inherits another's patrol target.
            if (_current == null || _current.Role != role)
            {
                if (_current != null) _current.Exit(this);
                _current = _jobs[role];
                _ai.SetPatrolPoint(Home);
                _current.Enter(this);
                Diagnostics.Log(string.Format("Hearthfolk[job]: role -> {0}", role));
            }

            // Diagnostic snapshot, at most every 2 seconds and only while diagnostics are enabled.
            if (Diagnostics.Enabled && Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 2f;
                Diagnostics.Log(string.Format(
                    "Hearthfolk[job]: role={0} owner={1} bound={2} ",
                    role, _nview.IsOwner(), _container?.Bound) +
                    string.Format("axe={0} distHome={1:0.0} hostile={2} ",
                        FindAxe() != null, DistanceTo(Home), _ai.HasHostileTarget()) +
                    string.Format("vel={0:0.00} moveDir={1:0.00} ", _body.m_currentVel.magnitude, _body.m_moveDir.magnitude) +
                    string.Format("canMove={0} swim={1} onground={2}",
                        _body.CanMove(), _body.IsSwimming(), _body.IsOnGround()));
            }

            // Followers never demand a bed: an order to follow must not be blocked for lack of furniture.
            bool mayDemand = Role != SettlerRole.Follower;
            // Short-circuiting means EnsureBed, with its searches and claim writes, is only called
            // when a bed is actually required: not for followers and not when the RequireBed
            // setting is off.
            bool bedReady = !mayDemand || !HfConfig.RequireBed.Value || EnsureBed();

            // The needs routine runs ahead of the job and may take over this cycle.
            if (RunNeedsRoutine(role, bedReady, mayDemand))
            {
                return;
            }

            // With no bed a settler is barred from working and must be free to reach one. Treating
            // that as "the job owns the hands" would leave it standing still forever, so it never
            // finds the bed that needs it. Progress toward the bed is the productive activity.
            if (mayDemand && !bedReady)
            {
                // Drops any move order the job gave, so the settler heads home toward the bed area
                // instead of working.
                _ai.ClearMove();
                ReturnHomeIfIdle();
                SetStatus("$hf_status_need_bed");
                return;
            }

            _current.Tick(this);
        }

        /// <summary>
        /// ZDOID.None while the ZDO is invalid; bed claims store this value as the claimant.
        /// </summary>
        private ZDOID MyZdoid { get { return Valid ? _nview.GetZDO().m_uid : ZDOID.None; } }
        // Bed claim and scene identity are independent. Renaming changes DisplayName; it must not strip
        // a settler of its assigned bed.
        private string StableIdentity { get { return Valid ? _nview.GetZDO().GetString("hf_identity", string.Empty) : string.Empty; } }

        private void EnsureStableIdentity()
        {
            // Only the owner writes the identity, and an existing value is never replaced, so it
            // stays fixed across renames and reloads.
            if (!Valid || !_nview.IsOwner()) return;
            if (!string.IsNullOrEmpty(_nview.GetZDO().GetString("hf_identity", string.Empty))) return;
            // The "N" format gives 32 hex digits with no hyphens.
            _nview.GetZDO().Set("hf_identity", System.Guid.NewGuid().ToString("N"));
        }

        private void MaintainHearthMembership()
        {
            // Runs only on the owner, once per HearthCheckInterval.
            if (!Valid || !_nview.IsOwner() || Time.time < _nextHearthCheck) return;
            _nextHearthCheck = Time.time + HearthCheckInterval;

            Vector3 oldHome = Home;
            ExilesHearth currentHearth = ExilesHearth.FindFor(oldHome, OwnerId);
            // As long as a hearth is still found for the current home, nothing changes.
            if (currentHearth != null) return;

            ExilesHearth replacement = ExilesHearth.AdoptionCandidateFor(oldHome, OwnerId);
            if (replacement == null) return;
            Vector3 adopted = replacement.transform.position;
            // The new home is stored in the ZDO, the cached _anchors are dropped so they are
            // rebuilt, and patrol moves to the adopted hearth.
            _nview.GetZDO().Set("hf_home", adopted);
            _anchors = null;
            _ai?.SetPatrolPoint(adopted);
            Diagnostics.Log("Hearthfolk[hearth]: " + PanelName + " joined the hearth rebuilt " +
                string.Format("{0:0.0}m from its old home", Vector3.Distance(oldHome, adopted)));
        }

        /// <summary>
        /// Makes sure the settler has a working bed: reclaims the one it already owns, or claims a
        /// free one nearby. Returns true once a bed is secured.
        ///
        /// Unlike the furnace and chests, a bed cannot be carried, so nothing outside this radius is
        /// considered. A bed that belongs to someone else is never taken.
        /// </summary>
        private bool EnsureBed()
        {
            // A configured home area is resolved first, because personal-bed and home-area checks
            // below depend on it.
            if (PlaceConfigured(SettlementPlaceType.HomeArea)) ResolveConfiguredPlace(SettlementPlaceType.HomeArea);

            // Fast path: the cached bed is still networked and fits any personal bed preference. A
            // cached bed that fails this is dropped on the next line.
            if (_bed != null && _bed.m_nview != null && _bed.m_nview.IsValid())
            {
                if (!HasPersonalBedPreference || PersonalBedMatches(_bed)) return true;
            }
            _bed = null;

            // The search below runs at most every 5 seconds; between searches this returns false,
            // so RunJob shows the need-bed status.
            if (Time.time < _nextBedCheck) return false;
            _nextBedCheck = Time.time + 5f;

            if (HasPersonalBedPreference)
            {
                bool stillRequested;
                if (TryEnsurePersonalBed(out stillRequested)) return true;
                // While a personal bed is still requested but cannot be secured, no other bed is
                // tried, so the settler never settles for a substitute.
                if (stillRequested) return false;
            }

            // The ZDO link survives a crash where the scene cache does not.
            ZDOID linked = _nview.GetZDO().GetZDOID("hf_bed");
            // First try the bed named by the ZDO link, without requiring a matching owner name.
            if (linked != ZDOID.None && ZNetScene.instance != null)
            {
                Bed resolved = ResolveBed(linked);
                if (TryRestoreBed(resolved, requirePersistedName: false)) return true;
            }

            // No link remains, for example after a client restart. Reclaim a bed in the scene that still
            // carries this settler's name, then fall back to a freshly unclaimed bed.
            foreach (Bed candidate in SceneObjectCache.Get<Bed>(1.5f))
            {
                // With no usable link, only a scene bed that already carries the settler-owner
                // marker and this settler's exact display name can be restored.
                if (TryRestoreBed(candidate, requirePersistedName: true)) return true;
            }

            // Last resort: the nearest bed that is free to claim.
            float bestDistance;
            Bed bestBed = FindClaimableBed(out bestDistance);
            if (bestBed == null)
            {
                // The failure message is limited to one every 30 seconds.
                if (Time.time >= _nextBedFailureLog)
                {
                    _nextBedFailureLog = Time.time + 30f;
                    Diagnostics.Log("Hearthfolk[bed]: " + PanelName + " could not restore or " +
                        string.Format("find a free bed; saved={0}", linked));
                }
                return false;
            }

            ClaimBed(bestBed, bestDistance, "claimed a bed");
            return true;
        }

        /// <summary>
        /// Beds in configured home areas come first. Otherwise it picks the nearest bed within
        /// BedSearchRadius of Home that passes every ownership and access check. bestDistance comes
        /// back as float.MaxValue when nothing qualifies.
        /// </summary>
        private Bed FindClaimableBed(out float bestDistance)
        {
            Bed personalBed = FindClaimableBedInHomeAreas(out bestDistance);
            if (personalBed != null) return personalBed;

            Vector3 home = Home;
            Bed bestBed = null;
            bestDistance = float.MaxValue;
            foreach (Bed candidate in SceneObjectCache.Get<Bed>(1.5f))
            {
                if (candidate.m_nview == null || !candidate.m_nview.IsValid()) continue;
                if (!IsClaimableBed(candidate)) continue;

                float distance = Vector3.Distance(candidate.transform.position, home);
                // The distance tests come before the ZDO reads and the approach test, so far or
                // worse beds are skipped cheaply.
                if (distance > BedSearchRadius || distance >= bestDistance) continue;

                ZDO bedZdo = candidate.m_nview.GetZDO();
                if (bedZdo == null) continue;
                long currentOwner = bedZdo.GetLong(ZDOVars.s_owner, 0L);
                // A bed owned by a player, meaning any owner other than 0 or the settler marker,
                // is never a candidate.
                if (currentOwner != 0L && currentOwner != BedOwnerMarker) continue;

                // A stable identity is the hard, restart-safe ownership boundary. An identity-less claim
                // is only released when its claimant is no longer alive.
                string claimIdentity = bedZdo.GetString("hf_claim_identity", string.Empty);
                ZDOID claimant = bedZdo.GetZDOID("hf_claim");
                // A stored identity decides on its own: the bed is available only to the settler
                // whose StableIdentity matches. Without an identity, the bed is open when it is
                // unclaimed, already claimed by this settler, or its claimant is not live.
                bool available = !string.IsNullOrEmpty(claimIdentity)
                    ? claimIdentity == StableIdentity
                    : claimant == MyZdoid || claimant == ZDOID.None || !HasLiveBedClaimant(claimant);
                if (!available) continue;

                // The approach test projects up to sixteen walk points, so it runs last, only for
                // beds that are already closer than the best so far.
                if (!HasUsableBedApproach(candidate)) continue;

                bestBed = candidate;
                bestDistance = distance;
            }
            return bestBed;
        }

        private static bool IsClaimableBed(Bed bed)
        {
            // Rejects inactive beds and beds on ships or carts, which move. It also needs a Piece
            // on the bed or a parent that a player placed, so a bed with no Piece is never
            // claimable.
            if (bed == null || !bed.gameObject.activeInHierarchy) return false;
            if (bed.GetComponentInParent<Ship>() != null || bed.GetComponentInParent<Vagon>() != null) return false;
            Piece piece = bed.GetComponent<Piece>() ?? bed.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        private bool HasUsableBedApproach(Bed bed)
        {
            // The bed qualifies as soon as one candidate projects to a walkable point from which
            // the bed is within 2.4 m of interaction.
            foreach (Vector3 candidate in VanillaBedAccessCandidates(bed))
            {
                Vector3 walkPoint;
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out walkPoint)) continue;
                // Assignment requires a walkable standing point from which the bed can be used.
                if (CanInteractFrom(walkPoint, bed.gameObject, 2.4f, 0f, false)) return true;
            }
            return false;
        }

        private void ClaimBed(Bed bed, float distance, string action)
        {
            // Network ownership of the bed is taken before its ZDO is written.
            if (!bed.m_nview.IsOwner()) bed.m_nview.ClaimOwnership();
            ZDO claimZdo = bed.m_nview.GetZDO();
            claimZdo.Set("hf_claim", MyZdoid);
            claimZdo.Set("hf_claim_identity", StableIdentity);
            // The marker plus DisplayName as owner name is what TryRestoreBed's scene scan later
            // looks for.
            claimZdo.Set(ZDOVars.s_owner, BedOwnerMarker);
            claimZdo.Set(ZDOVars.s_ownerName, DisplayName);
            // The settler also keeps a link to its bed so the claim can be restored later.
            _nview.GetZDO().Set("hf_bed", claimZdo.m_uid);
            StoreCurrentBedIdentity(bed);
            _bed = bed;
            // Clearing the cached access point and the unreachable cooldown makes RestTick search
            // fresh for the new bed.
            _bedAccessBed = null;
            _bedUnreachableUntil = 0f;
            Diagnostics.Navigation(string.Format("Hearthfolk[bed]: {0} {1} at {2:0.0}m",
                PanelName, action, distance));
        }

        /// <summary>Resolves a persisted bed reference, tolerating the piece living on a child object.</summary>
        private static Bed ResolveBed(ZDOID id)
        {
            // Returns null if the id is None, the scene is missing or the object is not loaded.
            // The child search includes inactive children.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            return instance == null ? null : instance.GetComponent<Bed>() ?? instance.GetComponentInChildren<Bed>(true);
        }

        private bool TryRestoreBed(Bed bed, bool requirePersistedName)
        {
            // Returns false without writing anything unless the bed is networked and inside the
            // allowed home.
            if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid() || !IsBedWithinAllowedHome(bed))
                return false;

            // Compatible migration is limited to records that actually carry the configured bed name.
            // Without that marker, an old nameless claim could be ordinary player furniture near an
            // assigned home; the scene scan must not convert it into settler ownership.
            ZDO bedZdo = bed.m_nview.GetZDO();
            long currentOwner = bedZdo.GetLong(ZDOVars.s_owner, 0L);
            string ownerName = bedZdo.GetString(ZDOVars.s_ownerName, string.Empty);
            // Matches only the exact settler marker together with an ordinal match on the current
            // DisplayName; after a rename, an older name no longer matches here.
            bool compatibleUnidentifiedClaim = currentOwner == BedOwnerMarker && string.Equals(ownerName, DisplayName, StringComparison.Ordinal);
            // Scene-scan mode (requirePersistedName true) accepts only such a marked, same-name
            // bed.
            if (requirePersistedName && !compatibleUnidentifiedClaim) return false;
            // Player-owned beds are never restored.
            if (currentOwner != 0L && currentOwner != BedOwnerMarker) return false;

            ZDOID claimant = bedZdo.GetZDOID("hf_claim");
            string claimIdentity = bedZdo.GetString("hf_claim_identity", string.Empty);
            // A stored identity must be this settler's own.
            if (!string.IsNullOrEmpty(claimIdentity) && claimIdentity != StableIdentity) return false;

            // An identity-less claim that is neither linked to this settler nor carries its name is only
            // taken when the bed is entirely unclaimed.
            if (!requirePersistedName && string.IsNullOrEmpty(claimIdentity) && claimant != MyZdoid && !compatibleUnidentifiedClaim)
            {
                // In link mode, an identity-less bed that is neither this settler's claim nor
                // marked with its name is accepted only if it has no owner and no claimant at all.
                if (currentOwner != 0L || claimant != ZDOID.None) return false;
            }

            // Do not replace an identity-less claim held by a different live settler.
            if (string.IsNullOrEmpty(claimIdentity) && claimant != ZDOID.None && claimant != MyZdoid && HasLiveBedClaimant(claimant))
                return false;

            // Rewrites the claim with the current ZDOID and identity, so an old identity-less
            // claim gains one and is protected by the identity rule afterwards.
            if (!bed.m_nview.IsOwner()) bed.m_nview.ClaimOwnership();
            bedZdo.Set("hf_claim", MyZdoid);
            bedZdo.Set("hf_claim_identity", StableIdentity);
            bedZdo.Set(ZDOVars.s_owner, BedOwnerMarker);
            bedZdo.Set(ZDOVars.s_ownerName, DisplayName);
            _nview.GetZDO().Set("hf_bed", bedZdo.m_uid);
            StoreCurrentBedIdentity(bed);
            _bed = bed;
            _bedAccessBed = null;
            _bedUnreachableUntil = 0f;
            Diagnostics.Log(string.Format("Hearthfolk[bed]: {0} restored bed link {1}", PanelName, bedZdo.m_uid));
            return true;
        }

        private static bool HasLiveBedClaimant(ZDOID claimant)
        {
            // Returns false when the scene is missing, the claimant object is not loaded, it has
            // no SettlerController, or it is invalid or respawning. So a claim whose settler is
            // not loaded counts as not live, and its bed can be taken.
            if (claimant == ZDOID.None || ZNetScene.instance == null) return false;
            GameObject instance = ZNetScene.instance.FindInstance(claimant);
            if (instance == null) return false;
            SettlerController claimantController = instance.GetComponent<SettlerController>() ??
                instance.GetComponentInChildren<SettlerController>(true);
            return claimantController != null && claimantController.IsValidSettler && !claimantController.IsRespawning;
        }

        private bool TryGetBedAccessPoint(out Vector3 accessPoint)
        {
            // The out value is the zero vector whenever this returns false.
            accessPoint = default(Vector3);
            if (_bed == null) return false;

            Vector3 cachedWalkPoint;
            // Reuse is intentionally keyed to the bed itself, not to a broad unreachable cooldown. A
            // cached point proven valid once is reused while the bed has not moved.
            if (ReferenceEquals(_bedAccessBed, _bed) &&
                Vector3.Distance(_bedAccessBedPosition, _bed.transform.position) <= 0.2f &&
                CanInteractWithBedFrom(_bedAccessPoint) &&
                CivilPathPlanner.TryProjectWalkPoint(_bedAccessPoint, transform, out cachedWalkPoint) &&
                Utils.DistanceXZ(cachedWalkPoint, _bedAccessPoint) <= 0.35f)
            {
                // Reuse needs the same bed object, moved no more than 0.2 m, still usable from the
                // point, and a fresh projection within 0.35 m horizontally of the cached point.
                accessPoint = _bedAccessPoint;
                _bedAccessUnavailable = false;
                return true;
            }

            _bedAccessBed = null;
            // New searches are throttled to one per 0.9 seconds; a throttled call returns false
            // and leaves _bedAccessUnavailable unchanged, so RestTick keeps its last verdict.
            if (Time.time < _nextBedAccessSearch) return false;
            _nextBedAccessSearch = Time.time + 0.9f;

            List<Vector3> candidates = VanillaBedAccessCandidates();
            Vector3 best = default(Vector3);
            float bestScore = float.MaxValue;
            int valid = 0;
            foreach (Vector3 candidate in candidates)
            {
                Vector3 walkPoint;
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out walkPoint) ||
                    !CanInteractWithBedFrom(walkPoint)) continue;
                valid++;
                float distance = Utils.DistanceXZ(transform.position, walkPoint);
                float sleepAlignment = Vector3.Distance(walkPoint,
                    _bed.m_spawnPoint != null ? _bed.m_spawnPoint.position : _bed.transform.position);
                // Score is horizontal distance to the walk point plus 0.15 times its distance from
                // the sleep point. For example, 4 m away and 1 m from the spawn scores 4.15,
                // beating 4.2 m away and 0 m from it (4.2).
                float score = distance + sleepAlignment * 0.15f;
                if (score >= bestScore) continue;
                best = walkPoint;
                bestScore = score;
            }
            // Only when no candidate was valid at all is the bed marked unusable; RestTick then
            // gives up on it and records it as unreachable.
            if (valid == 0)
            {
                _bedAccessUnavailable = true;
                if (Time.time >= _nextBedAccessFailureLog)
                {
                    _nextBedAccessFailureLog = Time.time + 15f;
                    Diagnostics.Navigation("Hearthfolk[bed]: " + PanelName + " found no safe standing point beside the assigned bed");
                }
                return false;
            }

            // The winning point is cached against this bed and its current position for the reuse
            // check above.
            CacheBedAccessPoint(best);
            accessPoint = best;
            _bedAccessUnavailable = false;
            Diagnostics.Navigation("Hearthfolk[bed]: " + PanelName + " selected a safe bed access " +
                string.Format("point ({0} candidate(s), ", valid) + string.Format("{0:0.0} score)", bestScore));
            return true;
        }

        private List<Vector3> VanillaBedAccessCandidates()
        {
            return VanillaBedAccessCandidates(_bed);
        }

        private static List<Vector3> VanillaBedAccessCandidates(Bed bed)
        {
            // Base candidates on the bed's solid colliders.
            List<Collider> bodyColliders = bed.GetComponentsInChildren<Collider>(true)
                .Where(collider => collider != null && collider.enabled && !collider.isTrigger)
                .ToList();
            // Combines the bounds of every enabled solid collider. With none, it falls back to a
            // 1.8 x 0.8 x 2.2 m box centred on the bed's position.
            Bounds bedBody = bodyColliders.Count > 0
                ? bodyColliders[0].bounds
                : new Bounds(bed.transform.position, new Vector3(1.8f, 0.8f, 2.2f));
            for (int i = 1; i < bodyColliders.Count; i++) bedBody.Encapsulate(bodyColliders[i].bounds);

            List<Vector3> result = new List<Vector3>();
            // Sixteen points, 22.5 degrees apart, just outside the bed's footprint at the bed's height.
            for (int candidateIndex = 0; candidateIndex < 16; candidateIndex++)
            {
                float angle = candidateIndex * 22.5f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Along a direction, the box side is hit at extent divided by that direction
                // component, and the nearer side wins. The 0.001 guard avoids dividing by a
                // near-zero sine or cosine on the axes.
                float xDistance = Mathf.Abs(direction.x) > 0.001f
                    ? bedBody.extents.x / Mathf.Abs(direction.x) : float.MaxValue;
                float zDistance = Mathf.Abs(direction.z) > 0.001f
                    ? bedBody.extents.z / Mathf.Abs(direction.z) : float.MaxValue;
                float boundaryDistance = Mathf.Min(xDistance, zDistance);
                // Adds 0.72 m of clearance outside the footprint. With extents 0.9 x 1.1 m, 0°
                // gives 1.1 + 0.72 = 1.82 m and 45° gives min(1.273, 1.556) + 0.72 ≈ 1.99 m from
                // the centre.
                Vector3 candidate = bedBody.center + direction * (boundaryDistance + 0.72f);
                // Height is taken from the bed's pivot, not the bounds centre, so projection
                // starts at floor level.
                candidate.y = bed.transform.position.y;
                result.Add(candidate);
            }

            return result;
        }

        private void CacheBedAccessPoint(Vector3 point)
        {
            // Must only be called while _bed is non-null.
            _bedAccessBed = _bed;
            _bedAccessBedPosition = _bed.transform.position;
            _bedAccessPoint = point;
        }

        /// <summary>
        /// Decision order each think: already asleep, no sleep point, close enough to sleep in
        /// place, cooling down after failing to reach the bed, no access point yet, walking to it,
        /// and finally lying down. Every branch sets the rest status.
        /// </summary>
        private void RestTick()
        {
            UseRestMovement();
            if (_sleeping)
            {
                SetStatus("$hf_status_rest");
                return;
            }

            Transform sleepPoint = BedSleepPoint();
            if (sleepPoint == null)
            {
                ReturnHomeIfIdle();
                SetStatus("$hf_status_rest");
                return;
            }

            // A settler already within reach sleeps where it stands, without walking to the access
            // point.
            if (_bed != null && CanInteractWithBedFrom(transform.position))
            {
                StartSleep(sleepPoint);
                SetStatus("$hf_status_rest");
                return;
            }

            // During the 20-second cooldown set when the path was blocked, it goes home instead of
            // retrying the bed.
            if (Time.time < _bedUnreachableUntil)
            {
                ReturnHomeIfIdle();
                SetStatus("$hf_status_rest");
                return;
            }

            Vector3 accessPoint;
            if (!TryGetBedAccessPoint(out accessPoint))
            {
                // A bed with no valid standing point is recorded as unreachable; a search that was
                // only throttled just holds still until the next try.
                if (_bedAccessUnavailable)
                {
                    RecordPersonalBedUnreachable();
                    ReturnHomeIfIdle();
                }
                else Hold();
                SetStatus("$hf_status_rest");
                return;
            }

            // Beyond 0.72 m it walks to the point with a 0.5 m arrival tolerance. A blocked path
            // drops the cached point and starts the cooldown.
            if (DistanceTo(accessPoint) > 0.72f)
            {
                GoTo(accessPoint, 0.5f, false);
                if (_ai.PathBlocked)
                {
                    _bedAccessBed = null;
                    _bedUnreachableUntil = Time.time + 20f;
                    RecordPersonalBedUnreachable();
                    ReturnHomeIfIdle();
                }
                SetStatus("$hf_status_rest");
                return;
            }

            StartSleep(sleepPoint);
            SetStatus("$hf_status_rest");
        }

        private void StartSleep(Transform point)
        {
            // Clears the cooldown and releases the social rest and meal seat, so sleep never
            // overlaps them.
            _bedUnreachableUntil = 0f;
            StopSocialRest();
            ReleaseMealSeat();
            MarkSleepStarted();
            _sleeping = true;
            _sleepPoint = point;
            Hold();
            // Snaps the settler onto the sleep point; velocity is zeroed only for a non-kinematic
            // rigidbody. The animator flag "attach_bed" gives the lying pose.
            transform.position = point.position;
            transform.rotation = point.rotation;
            if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
            _body.m_zanim.SetBool("attach_bed", true);
            Diagnostics.Navigation("Hearthfolk[bed]: " + PanelName + " reached the bed and went to sleep");
        }

        private void StopSleep()
        {
            // Does nothing when not sleeping, so repeated calls are harmless.
            if (!_sleeping) return;
            _sleeping = false;
            _sleepPoint = null;
            _body.m_zanim.SetBool("attach_bed", false);
            // The position is raised 0.3 m on both transform and rigidbody, so physics resumes
            // from the raised point instead of the old rigidbody position.
            Vector3 free = transform.position + Vector3.up * 0.3f;
            transform.position = free;
            if (_body.m_body != null)
            {
                _body.m_body.position = free;
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
            }
            Diagnostics.Log("Hearthfolk[bed]: " + PanelName + " woke up");
        }

        private void MaintainSleep()
        {
            // When the sleep point has been destroyed, Unity's null check ends sleep.
            if (_sleepPoint == null)
            {
                StopSleep();
                return;
            }
            // Re-pins the settler every frame so physics and movement cannot drift it off the bed.
            transform.position = _sleepPoint.position;
            transform.rotation = _sleepPoint.rotation;
            if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>True when any carried tool is broken.</summary>
        internal bool HasBrokenTool()
        {
            // Checks every inventory item that uses durability, not only tools; any at zero or
            // below counts.
            if (_inv == null) return false;
            return _inv.GetAllItems().Any(i => i != null && i.m_shared.m_useDurability && i.m_durability <= 0f);
        }

        /// <summary>Nearest crafting station within reach of home, without claiming anything.</summary>
        internal CraftingStation FindNearestCraftingStation()
        {
            // Stations are filtered by distance from Home but ranked by distance from the settler.
            // A station 5 m away but outside StationSearchRadius of home is ignored.
            Vector3 home = Home;
            CraftingStation best = null;
            float bestDistance = float.MaxValue;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null) continue;
                if (Vector3.Distance(station.transform.position, home) > StationSearchRadius) continue;
                float d = DistanceTo(station.transform.position);
                if (d < bestDistance)
                {
                    best = station;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Repairs every broken tool to full durability.
        /// </summary>
        internal void RepairAllTools()
        {
            // Only items at zero or less durability are restored to their maximum; partly worn
            // items are left as they are. Changed is signalled only when something was repaired.
            if (_inv == null) return;
            System.Collections.Generic.List<ItemDrop.ItemData> all = _inv.GetAllItems();
            int repaired = 0;
            foreach (ItemDrop.ItemData item in all)
            {
                if (item == null || !item.m_shared.m_useDurability) continue;
                if (item.m_durability > 0f) continue;
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            if (repaired > 0)
            {
                _inv.Changed();
                Diagnostics.Log(string.Format("Hearthfolk[repair]: {0} repaired {1} item(s)", PanelName, repaired));
            }
        }

        public string GetHoverName()
        {
            return DisplayName;
        }

        internal string HoverName() { return GetHoverName(); }
        internal string HoverText() { return GetHoverText(); }

        public string GetHoverText()
        {
            // Status is read from the ZDO key hf_status, so every peer shows the owner's latest
            // status, localized here.
            string status = Valid ? _nview.GetZDO().GetString("hf_status", string.Empty) : string.Empty;
            string line = string.IsNullOrEmpty(status) ? string.Empty : "\n<color=#b6aa89>" + Localization.instance.Localize(status) + "</color>";
            string followerHint = string.Empty;
            // A follower shows "wait here" only to the local player it is following while in
            // Following mode; anyone else sees "follow me".
            if (Role == SettlerRole.Follower)
            {
                Player local = Player.m_localPlayer;
                followerHint = local != null && FollowerTargetId == local.GetPlayerID() && CurrentFollowerMode == FollowerMode.Following
                    ? "\n[<color=yellow><b>$KEY_Crouch+$KEY_Use</b></color>] $hf_follower_wait_here"
                    : "\n[<color=yellow><b>$KEY_Crouch+$KEY_Use</b></color>] $hf_follower_follow_me";
            }
            return Localization.instance.Localize(DisplayName + " — " + LocalizeRole(Role) + line +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $hf_inventory" + followerHint);
        }
    }
}
