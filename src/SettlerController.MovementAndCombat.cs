/*
 * Movement, reach and combat helpers for a settler: weapon and ammo checks, line-of-sight reach
 * tests, cached walk targets for structures and storage, follower teleporting and ship boarding,
 * and short timed overrides for guard, sneak and facing. Reach tests measure from a chest point
 * 1.05 above the feet to the nearest collider point of the target, then raycast for blockers.
 * Guard, sneak and facing are requested by setting an expiry time, and the Maintain methods apply
 * them to the body while that time lasts. Swings and tool animations rotate the body toward the
 * point before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Usable means a weapon type that is not broken when it tracks durability and, for bows,
        /// has matching ammo in the inventory.
        /// </summary>
        private bool IsUsableWeapon(ItemDrop.ItemData item)
        {
            if ((item == null) || !IsWeaponType(item) || item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            return HasAmmoFor(item);
        }
        /// <summary>
        /// Only these four item types count as weapons, so shields and other equipment are never
        /// treated as weapons here.
        /// </summary>
        internal static bool IsWeaponType(ItemDrop.ItemData item)
        {
            return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }
        /// <summary>
        /// Bows count as two-handed along with both two-handed types; one-handed weapons do not.
        /// </summary>
        internal static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }
        /// <summary>
        /// Returns an empty string when the item or its drop prefab is missing.
        /// </summary>
        internal static string WeaponPrefabName(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab == null ? string.Empty : item.m_dropPrefab.name;
        }
        /// <summary>
        /// Sums the stacks of every inventory item sharing the weapon's ammo type, leaving out the
        /// weapon itself and any weapon-type item; stacks of 20 and 15 give 35. Returns 0 with no
        /// inventory or no ammo type.
        /// </summary>
        internal int AmmoCount(ItemDrop.ItemData weapon)
        {
            string ammoType = weapon?.m_shared.m_ammoType;
            if (_inv == null || string.IsNullOrEmpty(ammoType)) return 0;
            return _inv.GetAllItems().Where(item => item != null && item != weapon && !IsWeaponType(item)
                && item.m_shared.m_ammoType == ammoType).Sum(item => item.m_stack);
        }
        /// <summary>
        /// Only bows need ammo; any other weapon passes this check.
        /// </summary>
        private bool HasAmmoFor(ItemDrop.ItemData weapon)
        {
            return weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || AmmoCount(weapon) > 0;
        }
        /// <summary>
        /// Null when there is no inventory, or when the equipped weapon is broken or is a bow
        /// without ammo.
        /// </summary>
        private ItemDrop.ItemData EquippedWeapon()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped && IsUsableWeapon(item));
        }
        /// <summary>
        /// Logs an empty-hands state once per episode, and only when a weapon was intended, one is
        /// owned, or a shield is equipped.
        /// </summary>
        private void ReportEmptyHands(ItemDrop.ItemData intended)
        {
            if (_inv == null) return;
            bool holdingWeapon = _inv.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped && IsWeaponType(item)) != null;
            // Any equipped weapon-type item, even an unusable one, rearms the flag so the next
            // empty spell is logged again.
            if (holdingWeapon) { _emptyHandsReported = false; return; }
            ItemDrop.ItemData equippedShield = _inv.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            ItemDrop.ItemData owned = FindWeapon();
            if ((intended == null && owned == null && equippedShield == null) || _emptyHandsReported) return;
            _emptyHandsReported = true;
            Diagnostics.Log("Hearthfolk[equip]: " + PanelName + " has nothing in hand — intended=" + (intended != null ? intended.m_shared.m_name : "none") + " owns=" + (owned != null ? owned.m_shared.m_name : "none") + " shield=" + (equippedShield != null ? "equipped" : "no") + " " + string.Format("attacking={0}", _body.InAttack()));
        }

        /// <summary>
        /// Sums the armour of the four worn slots; a helmet of 4 and a chest of 10 with the other
        /// slots empty give 14. Returns 0 when there is no body.
        /// </summary>
        internal float EquippedArmor
        {
            get
            {
                if (_body == null) return 0.0f;
                float total = 0.0f;
                if (_body.m_helmetItem != null) total += _body.m_helmetItem.GetArmor();
                if (_body.m_chestItem != null) total += _body.m_chestItem.GetArmor();
                if (_body.m_legItem != null) total += _body.m_legItem.GetArmor();
                if (_body.m_shoulderItem != null) total += _body.m_shoulderItem.GetArmor();
                return total;
            }
        }

        /// <summary>
        /// Horizontal distance only, so height differences are ignored; DistanceTo3D counts them.
        /// </summary>
        internal float DistanceTo(Vector3 point) { return Utils.DistanceXZ(transform.position, point); }
        internal float DistanceTo3D(Vector3 point) { return Vector3.Distance(transform.position, point); }

        /// <summary>
        /// Uses straight-line reach, and containers along the way block.
        /// </summary>
        internal bool CanInteractWith(GameObject target, float reach)
        {
            return CanInteractFrom(transform.position, target, reach);
        }
        /// <summary>
        /// Storage uses a horizontal reach plus a separate vertical limit, and container colliders
        /// along the ray do not block.
        /// </summary>
        internal bool CanReachStorage(GameObject storage)
        {
            return CanInteractFrom(transform.position, storage, StorageReach, StorageVerticalReach, true);
        }
        /// <summary>
        /// Aims from chest height at the target's nearest collider point rather than its pivot.
        /// </summary>
        private bool CanInteractFrom(Vector3 standingPoint, GameObject target, float reach, float verticalReach = 0.0f, bool ignoreContainers = false)
        {
            if (target == null) return false;
            Vector3 chest = standingPoint + Vector3.up * 1.05f;
            Vector3 point = InteractionPoint(target, chest);
            return CanInteractWithPointFrom(standingPoint, point, target, reach, verticalReach, ignoreContainers);
        }
        /// <summary>
        /// Bed reach is fixed at 2.4 and false without a bed.
        /// </summary>
        private bool CanInteractWithBedFrom(Vector3 standingPoint)
        {
            return _bed != null && CanInteractFrom(standingPoint, _bed.gameObject, 2.4f);
        }
        private Transform BedSleepPoint()
        {
            return _bed == null ? null : _bed.m_spawnPoint;
        }
        /// <summary>
        /// With a vertical limit, horizontal distance is checked against reach and height against
        /// that limit; otherwise the 3D distance is used. With reach 2 and vertical limit 1.5, a
        /// point 1.8 away and 1.2 above the chest passes, although its 3D distance of about 2.16
        /// would fail.
        /// </summary>
        private bool CanInteractWithPointFrom(Vector3 standingPoint, Vector3 point, GameObject target, float reach, float verticalReach = 0.0f, bool ignoreContainers = false)
        {
            Vector3 chest = standingPoint + Vector3.up * 1.05f;
            if (verticalReach > 0.0f)
            {
                if (Utils.DistanceXZ(chest, point) > reach || Mathf.Abs(point.y - chest.y) > verticalReach) return false;
            }
            else if (Vector3.Distance(chest, point) > reach)
            {
                return false;
            }
            Vector3 between = point - chest;
            float span = between.magnitude;
            // A point within 0.05 counts as touching, which also keeps the direction from being
            // divided by a near-zero span.
            if (span <= 0.05f) return true;

            // RaycastAll returns hits in no set order, so every hit is inspected; triggers are
            // ignored.
            RaycastHit[] hits = Physics.RaycastAll(chest, between / span, span,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Transform blocker = hit.collider != null ? hit.collider.transform : null;
                // Hits on the settler itself, on the target's hierarchy or on any ancestor of the
                // target are not obstacles.
                if (blocker == null || blocker.IsChildOf(transform) || blocker.IsChildOf(target.transform) || target.transform.IsChildOf(blocker)) continue;
                // Characters never block interaction.
                if (blocker.GetComponentInParent<Character>() != null) continue;
                // A container hit passes only when containers are ignored; any other remaining hit
                // blocks.
                if (!ignoreContainers || blocker.GetComponentInParent<Container>() == null) return false;
                // Storage inventory UI belongs to the same nearby crate; never treat it as a wall.
            }
            return true;
        }

        // Walk the whole body, so attention and hauling progress on different axes.
        internal void GoTo(Vector3 point, float stopDistance = 1.2f, bool run = false)
        {
            // Clearing the facing override stops MaintainFacing from turning the body while it
            // walks.
            this._facing = null;
            StandUpToMove();
            _ai.MoveTo(point, stopDistance, AllowCivilRun(run));
        }

        /// <summary>
        /// Only acts while seated at a meal, ending the social rest and freeing the seat before any
        /// move.
        /// </summary>
        private void StandUpToMove()
        {
            if (!_mealSitting) return;
            StopSocialRest();
            ReleaseMealSeat();
        }

        /// <summary>
        /// The interaction point is cached per target and recomputed only when the target changes
        /// or moves more than 0.25, so it stays measured from where the approach began.
        /// </summary>
        internal void Approach(GameObject target, float stopDistance, bool run = false)
        {
            if (target == null) { Hold(); return; }
            Vector3 from = transform.position + Vector3.up * 1.05f;
            if (_approachTarget != target || Vector3.Distance(_approachTargetPosition, target.transform.position) > 0.25f)
            {
                _approachTarget = target;
                _approachTargetPosition = target.transform.position;
                _approachPoint = InteractionPoint(target, from);
            }
            this._facing = null;
            StandUpToMove();
            _ai.MoveTo(_approachPoint, stopDistance, AllowCivilRun(run));
        }

        /// <summary>
        /// Prefers a searched post beside the storage; without one it falls back to Approach with a
        /// stop distance of 0.85 of StorageReach.
        /// </summary>
        internal void ApproachStorage(GameObject storage, bool run = false)
        {
            if (storage == null) { Hold(); return; }
            if (TryFindStoragePost(storage, out Vector3 post))
            {
                // Clearing the approach target makes any later Approach to the same object
                // recompute its point.
                _approachTarget = null;
                this._facing = null;
                StandUpToMove();
                _ai.MoveTo(post, StoragePostStopDistance, AllowCivilRun(run));
                return;
            }
            Approach(storage, StorageReach * 0.85f, run);
        }

        /// <summary>
        /// Reuses a cached post while the storage is the same, the cache has not expired and the
        /// storage has moved no more than 0.25. When the planner's frame budget is spent, the last
        /// result counts only if it belongs to this storage.
        /// </summary>
        private bool TryFindStoragePost(GameObject storage, out Vector3 post)
        {
            if (_storagePostTarget == storage && Time.time < _storagePostExpires
                && Vector3.Distance(_storagePostTargetPosition, storage.transform.position) <= 0.25f)
            {
                post = _storagePost;
                return _storagePostValid;
            }
            if (!CivilPathPlanner.HasFrameBudget())
            {
                post = _storagePost;
                return _storagePostValid && _storagePostTarget == storage;
            }
            _storagePostTarget = storage;
            _storagePostTargetPosition = storage.transform.position;
            _storagePostExpires = Time.time + StoragePostCacheSeconds;
            // A failed search is cached too, so unreachable storage is not searched again until
            // the cache expires.
            _storagePostValid = SearchStoragePost(storage, out _storagePost);
            post = _storagePost;
            return _storagePostValid;
        }

        /// <summary>
        /// The out value defaults to the storage position, but false is returned unless a candidate
        /// passes.
        /// </summary>
        private bool SearchStoragePost(GameObject storage, out Vector3 post)
        {
            post = storage.transform.position;
            // Candidate rings are at least 1.2 from the crate centre. For example, with
            // StorageReach 1.2 the radius is max(1.2, 0.9) = 1.2.
            float clearance = Mathf.Max(1.2f, StorageReach * 0.75f);
            List<Vector3> candidates = StoragePostCandidates(
                new Vector3(storage.transform.position.x, transform.position.y, storage.transform.position.z), clearance);
            // Sorting nearest first means the first projected candidate that passes the reach
            // check is the closest usable post.
            candidates.Sort((left, right) => Utils.DistanceXZ(transform.position, left)
                .CompareTo(Utils.DistanceXZ(transform.position, right)));
            foreach (Vector3 candidate in candidates)
            {
                if (CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out Vector3 projected))
                {
                    Vector3 chest = projected + Vector3.up * 1.05f;
                    Vector3 point = InteractionPoint(storage, chest);
                    if (CanInteractWithPointFrom(projected, point, storage, StorageReach, StorageVerticalReach, true))
                    {
                        post = projected;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each direction yields two points, one at the full radius and one at 0.6 of it; with 8
        /// directions they lie 45 degrees apart, and a radius of 1.2 gives rings at 1.2 and 0.72,
        /// 16 points in all.
        /// </summary>
        private static List<Vector3> StoragePostCandidates(Vector3 centre, float radius)
        {
            List<Vector3> candidates = new List<Vector3>(StoragePostDirections * 2);
            for (int index = 0; index < StoragePostDirections; index++)
            {
                float radians = index * (360f / StoragePostDirections) * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians));
                candidates.Add(centre + direction * radius);
                candidates.Add(centre + direction * (radius * 0.6f));
            }
            return candidates;
        }

        private static Vector3 InteractionPoint(GameObject target, Vector3 from)
        {
            // Walk to the nearest touched part of the structure rather than its pivot.
            Vector3 best = target.transform.position;
            float bestDistance = Vector3.Distance(from, best);
            foreach (Collider collider in target.GetComponentsInChildren<Collider>())
            {
                // Inactive children are left out of the search, and disabled colliders and
                // triggers are skipped.
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                // ClosestPoint returns the query point itself when that point is inside the
                // collider, which gives a distance of 0.
                Vector3 candidate = collider.ClosestPoint(from);
                float distance = Vector3.Distance(from, candidate);
                if (distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Threat movement, copying the player's run or field work forces running whatever was
        /// requested; otherwise a requested run is allowed unless walking is forced.
        /// </summary>
        private bool AllowCivilRun(bool requestedRun)
        {
            return ThreatMovement || FollowerCopiesPlayerRun || FieldWorkerRunning
                || (requestedRun && !ShouldForceWalk);
        }

        /// <summary>
        /// Only owner-side followers that are following this player and not set to passive engage
        /// the attacker; self-harm is ignored.
        /// </summary>
        internal static void ReportFollowedPlayerAttacked(Player player, Character attacker)
        {
            if (player == null || attacker == null || attacker == player) return;
            long id = player.GetPlayerID();
            foreach (SettlerController controller in Instances)
            {
                // The player ID match ties each follower to the player it follows.
                if (controller == null || !controller.IsValidSettler || controller.IsRespawning
                    || controller.CurrentRole != SettlerRole.Follower
                    || controller.CurrentFollowerMode != FollowerMode.Following
                    || controller.CurrentFollowerCombatMode == FollowerCombatMode.Passive
                    || controller.FollowerTargetId != id || !controller._nview.IsOwner()) continue;
                controller._ai?.EngageAttacker(attacker);
            }
        }

        /// <summary>
        /// The body is tamed and sleep and waiting sits are ended before the vanilla AI takes over
        /// with the follower's alert range.
        /// </summary>
        internal void EnterVanillaFollow(Player target)
        {
            if (!Valid || _ai == null || target == null) return;
            if (_body != null && !_body.IsTamed()) _body.SetTamed(true);
            StopSleep();
            StopWaitingSit();
            _ai.DriveWithVanillaAI(target.gameObject, FollowerAlertRange);
        }

        /// <summary>
        /// Reverses EnterVanillaFollow, untaming the body if it is tamed.
        /// </summary>
        internal void LeaveVanillaFollow()
        {
            if (_ai == null) return;
            _ai.StopDrivingWithVanillaAI();
            if (_body != null && _body.IsTamed()) _body.SetTamed(false);
        }

        /// <summary>
        /// Aggressive 30, passive 0, every other mode 15.
        /// </summary>
        private float FollowerAlertRange
        {
            get
            {
                switch (CurrentFollowerCombatMode)
                {
                    case FollowerCombatMode.Aggressive: return 30.0f;
                    case FollowerCombatMode.Passive: return 0f;
                    default: return 15f;
                }
            }
        }

        /// <summary>
        /// Clearing the approach target forces the next Approach to recompute its interaction
        /// point.
        /// </summary>
        internal void Hold()
        {
            _approachTarget = null;
            _ai.ClearMove();
        }

        /// <summary>
        /// Holds within 4 of home; farther away it walks with stop distance 2. A blocked path
        /// starts a 15-second wait in place before home is tried again.
        /// </summary>
        internal void ReturnHomeIfIdle()
        {
            UseRestMovement();
            // The hearth being unreachable must not strand a settler short of their spot.
            if (Time.time < _homeUnreachableUntil) { Hold(); return; }
            if (DistanceTo(Home) > 4.0f)
            {
                GoTo(Home, 2.0f, false);
                if (_ai.PathBlocked)
                {
                    // Reassertion may occur frequently while deciding or interacting; do not spam the log.
                    _homeUnreachableUntil = Time.time + 15.0f;
                    Hold();
                    Diagnostics.Navigation("Hearthfolk[ai]: " + PanelName + " cannot reach the hearth; waiting in place");
                }
            }
            else Hold();
        }

        /// <summary>
        /// A submerged formation spot falls back to the player's position, and either is lifted
        /// 0.35 before placement.
        /// </summary>
        internal void TeleportFollowerNear(Player target)
        {
            if (!Valid || !_nview.IsOwner() || target == null) return;
            Vector3 desired = FollowerFormationPosition(target);
            Vector3 destination = (WorkArea.Submerged(desired) ? target.transform.position : desired) + Vector3.up * 0.35f;
            PlaceFollowerAt(destination);
            Diagnostics.Log("Hearthfolk[follower]: teleported " + PanelName + " near " + target.GetPlayerName());
        }

        /// <summary>
        /// Packs followers into a tight group in front of the player: the side offset is scaled by
        /// 0.35, and the forward distance is 0.9 plus 0.3 per unit of slot depth past 3.2. A slot y
        /// of -5 gives 0.9 + 1.8 * 0.3 = 1.44; a slot y of -2 gives 0.9.
        /// </summary>
        private void TeleportFollowerThroughTransition(Player target, int slot, int count)
        {
            if (!Valid || !_nview.IsOwner() || target == null) return;
            Vector2 slotOffset = FollowerFormationOffset(slot, count);
            Vector3 forward = target.transform.forward;
            Vector3 side = target.transform.right;
            forward.y = 0f;
            side.y = 0f;
            // Flattened axes fall back to world axes when the player's own axes are nearly
            // vertical.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.right;
            Vector3 desired = target.transform.position + side * (slotOffset.x * 0.35f)
                + forward * (0.9f + Mathf.Max(0f, -slotOffset.y - 3.2f) * 0.3f);
            // A submerged standing point falls back to the player's own position.
            if (WorkArea.Submerged(desired)) desired = target.transform.position;
            PlaceFollowerAt(desired + Vector3.up * 0.35f);
            Diagnostics.Log("Hearthfolk[follower]: carried " + PanelName + " through a dungeon transition with " + target.GetPlayerName());
        }

        /// <summary>
        /// Moves the transform, the network ZDO and the rigidbody together so the three positions
        /// agree.
        /// </summary>
        private void PlaceFollowerAt(Vector3 destination)
        {
            // Discard the old path first; otherwise the settler can have a new transform but keep steering
            // from the previous map location.
            Hold();
            this.transform.position = destination;
            _nview.GetZDO().SetPosition(destination);
            if (this._body != null && this._body.m_body != null)
            {
                this._body.m_body.position = destination;
                // Velocity is zeroed only on a non-kinematic body.
                if (!this._body.m_body.isKinematic) this._body.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Returns the first ship in Ship.Instances the settler is aboard; entries are cast because
        /// the list holds IMonoUpdater.
        /// </summary>
        internal Ship ShipAboard()
        {
            List<IMonoUpdater> ships = Ship.Instances;
            for (int idx = 0; idx < ships.Count; idx++)
            {
                Ship ship = ships[idx] as Ship;
                if (ship != null && IsAboard(ship)) return ship;
            }
            return null;
        }
        /// <summary>
        /// The ship the player stands on comes first; otherwise any ship that reports the player
        /// inside its boat.
        /// </summary>
        internal static Ship ShipCarrying(Player player)
        {
            if (player == null) return null;
            Ship standing = player.GetStandingOnShip();
            if (standing != null) return standing;
            List<IMonoUpdater> ships = Ship.Instances;
            for (int idx = 0; idx < ships.Count; idx++)
            {
                Ship ship = ships[idx] as Ship;
                if (ship != null && ship.IsPlayerInBoat(player)) return ship;
            }
            return null;
        }
        /// <summary>
        /// Standing on the ship wins; otherwise a hull box test with no margin decides.
        /// </summary>
        internal bool IsAboard(Ship ship)
        {
            if (ship == null) return false;
            if (_body != null && _body.GetStandingOnShip() == ship) return true;
            return InsideHull(ship, transform.position, 0f);
        }
        /// <summary>
        /// Works in the float collider's local space around its centre, so X and Z must stay within
        /// the half-size minus margin, while Y may reach 1 below the box and 3 above it.
        /// </summary>
        private static bool InsideHull(Ship ship, Vector3 position, float margin)
        {
            BoxCollider hull = ship.m_floatCollider;
            if (hull == null) return false;
            Vector3 local = hull.transform.InverseTransformPoint(position) - hull.center;
            Vector3 half = hull.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x - margin && Mathf.Abs(local.z) <= half.z - margin
                && local.y > -half.y - 1f && local.y < half.y + 3f;
        }

        /// <summary>
        /// Places the settler on deck and, for a non-kinematic body, copies the ship's velocity, or
        /// zero when the ship has no rigidbody.
        /// </summary>
        internal void BoardShip(Ship ship, Player target)
        {
            if (!Valid || !_nview.IsOwner() || ship == null || target == null) return;
            Vector3 deck = DeckPosition(ship, target);
            Hold();
            StandUpToMove();
            transform.position = deck;
            _nview.GetZDO().SetPosition(deck);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = deck;
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = ship.m_body != null ? ship.m_body.linearVelocity : Vector3.zero;
            }
            Diagnostics.Log("Hearthfolk[follower]: " + PanelName + " boarded " + ship.gameObject.name + " with " + target.GetPlayerName());
        }
        /// <summary>
        /// Starts 1.6 behind the player along the ship's forward axis and clamps X and Z to at
        /// least 0.6 inside the hull; with a half-width of 1.5, local X is held between -0.9 and
        /// 0.9. Height is reset to the player's plus 0.25.
        /// </summary>
        private static Vector3 DeckPosition(Ship ship, Player target)
        {
            Vector3 sameDeck = target.transform.position + Vector3.up * 0.25f;
            BoxCollider hull = ship.m_floatCollider;
            if (hull == null) return sameDeck;
            // A rear-deck position, clamped inside the hull.
            Vector3 candidate = sameDeck - ship.transform.forward * 1.6f;
            Vector3 local = hull.transform.InverseTransformPoint(candidate) - hull.center;
            Vector3 half = hull.size * 0.5f;
            local.x = Mathf.Clamp(local.x, -half.x + 0.6f, half.x - 0.6f);
            local.z = Mathf.Clamp(local.z, -half.z + 0.6f, half.z - 0.6f);
            candidate = hull.transform.TransformPoint(local + hull.center);
            candidate.y = sameDeck.y;
            return candidate;
        }

        /// <summary>
        /// Ignored when fighting or when the point is within 0.1 horizontally; the override lasts
        /// one second.
        /// </summary>
        internal void FaceTowards(Vector3 point)
        {
            if (_body == null || _ai == null || _ai.HasHostileTarget()) return;
            Vector3 flat = new Vector3(point.x - transform.position.x, 0f, point.z - transform.position.z);
            if (flat.sqrMagnitude < 0.01f) return;
            _facing = flat.normalized;
            _facingUntil = Time.time + 1.0f;
        }

        internal bool HasGuard
        {
            get { return _body != null && _body.GetCurrentBlocker() != null; }
        }

        /// <summary>
        /// The count resets when more than GuardRecoverySeconds have passed since the last block;
        /// reaching MaxBlocksBeforeGuardBreaks resets it and breaks the guard for
        /// GuardBreakSeconds.
        /// </summary>
        internal void NoteBlockedHit()
        {
            if (Time.time - _lastBlockedAt > GuardRecoverySeconds) _blocksTaken = 0;
            _lastBlockedAt = Time.time;
            if (++_blocksTaken < MaxBlocksBeforeGuardBreaks) return;
            _blocksTaken = 0;
            _guardBrokenUntil = Time.time + GuardBreakSeconds;
            Diagnostics.Log("Hearthfolk[block]: " + PanelName + " lost its guard after " + string.Format("{0} blows", MaxBlocksBeforeGuardBreaks));
        }

        /// <summary>
        /// Each call keeps the guard up for 0.5 seconds, so it must be repeated to hold it.
        /// </summary>
        internal void RaiseGuard()
        {
            _blockUntil = Time.time + 0.5f;
        }

        /// <summary>
        /// Blocks only within the raise window, outside an attack, after any guard break and with a
        /// blocker equipped; the body is written only when the state changes.
        /// </summary>
        private void MaintainGuard()
        {
            if (_body == null) return;
            bool blocking = Time.time < _blockUntil && !_body.InAttack() && Time.time >= _guardBrokenUntil
                && HasGuard;
            if (blocking == _body.m_blocking) return;
            _body.m_blocking = blocking;
            // The block timer is set to 1 only when a block begins.
            if (blocking) _body.m_blockTimer = 1f;
        }

        /// <summary>
        /// Each call keeps sneaking wanted for one second.
        /// </summary>
        internal void Sneak()
        {
            _sneakUntil = Time.time + 1f;
        }

        internal bool IsSneaking
        {
            get { return Time.time < _sneakUntil; }
        }

        /// <summary>
        /// Crouch is dropped while sleeping or seated at a meal, and SetCrouch is called only on
        /// change.
        /// </summary>
        private void MaintainSneak()
        {
            if (_body == null) return;
            bool wanted = IsSneaking && !_sleeping && !_mealSitting;
            if (wanted != _body.IsCrouching()) _body.SetCrouch(wanted);
        }

        /// <summary>
        /// The override ends on expiry, sleep, a meal seat or a hostile target; otherwise the body
        /// turns at up to 120 degrees per second.
        /// </summary>
        private void MaintainFacing()
        {
            if (!_facing.HasValue) return;
            if (Time.time >= _facingUntil || _sleeping
                || _mealSitting
                || (_ai != null && _ai.HasHostileTarget()))
            { _facing = null; return; }
            Vector3 direction = _facing.Value;
            _body.SetLookDir(direction, 0.0f);
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(direction), 120.0f * Time.deltaTime);
        }

        internal bool CanSwing() { return Time.time >= _nextSwing; }

        /// <summary>
        /// Aims the look direction from the eye point and turns the body at most 40 degrees per
        /// call. The next swing time is set before the attack, whether or not it starts.
        /// </summary>
        internal void FaceAndSwing(Vector3 point, bool allowTerrainHit = true, Character target = null)
        {
            Vector3 aim = point - _body.GetEyePoint();
            if (aim.sqrMagnitude > 0.001f) _body.SetLookDir(aim.normalized, 0.0f);

            Vector3 flat = new Vector3(point.x - transform.position.x, 0.0f, point.z - transform.position.z);
            if (flat.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), 40.0f);

            _nextSwing = Time.time + SwingInterval;
            ItemDrop.ItemData tool = _body.GetCurrentWeapon();
            Attack attack = tool?.m_shared.m_attack;
            // The attack's terrain flag is saved so it can be put back after a swing that must not
            // hit terrain.
            bool terrainAllowed = attack != null && attack.m_hitTerrain;
            if (attack != null && !allowTerrainHit) attack.m_hitTerrain = false;
            bool started;
            try
            {
                started = _body.StartAttack(target, false);
            }
            finally
            {
                // Restoring in finally puts the flag back even if StartAttack throws.
                if (attack != null && !allowTerrainHit) attack.m_hitTerrain = terrainAllowed;
            }
            // Bow shots log aim error, target health and remaining ammo; other swings log only the
            // start result.
            if (tool != null && tool.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                Vector3 origin = aim;
                Vector3 aimed = origin.sqrMagnitude > 0.001f ? origin.normalized : transform.forward;
                Vector3 lookDir = _body.GetLookDir();
                Vector3 sampled = _body.GetAimDir(_body.GetEyePoint());
                Diagnostics.Log("Hearthfolk[shot]: " + $"started={started} "
                    + "target=" + (target != null ? target.name : "none") + " "
                    + $"dist={Vector3.Distance(_body.GetEyePoint(), point):0.0} "
                    + $"aimOff={Vector3.Angle(aimed, lookDir):0.0}deg "
                    + $"preReleaseOff={Vector3.Angle(aimed, sampled):0.0}deg "
                    + $"mode={CurrentWeaponMode} "
                    + $"blade={(FindMeleeWeapon() != null ? "yes" : "none")} "
                    + $"targetHp={(target != null ? target.GetHealth() : 0f):0} "
                    + $"ammo={AmmoCount(tool)}");
            }
            else Diagnostics.Log("Hearthfolk[work]: swing StartAttack=" + started + " terrain=" + allowTerrainHit);
        }

        /// <summary>
        /// Equips the tool, snaps the body to face the point and fires only the animation trigger,
        /// without starting an attack.
        /// </summary>
        internal void AnimateToolUse(ItemDrop.ItemData tool, Vector3 point)
        {
            if (tool == null || _body == null) return;
            EquipTool(tool);
            Vector3 aim = point - _body.GetEyePoint();
            if (aim.sqrMagnitude > 0.001f) _body.SetLookDir(aim.normalized, 0.0f);
            Vector3 flat = new Vector3(point.x - transform.position.x, 0.0f, point.z - transform.position.z);
            if (flat.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(flat);
            string attackAnimation = tool.m_shared.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(attackAnimation)) _body.m_zanim.SetTrigger(attackAnimation);
        }

        /// <summary>
        /// Each use drains at least 0.1 and never goes below 0; a drain of 0 still costs 0.1, and a
        /// tool at 0.05 drops to 0 and is unequipped.
        /// </summary>
        internal void SpendDurability(ItemDrop.ItemData tool)
        {
            if (tool == null || !tool.m_shared.m_useDurability || _inv == null) return;
            tool.m_durability = Mathf.Max(0f, tool.m_durability - Mathf.Max(0.1f, tool.m_shared.m_useDurabilityDrain));
            _inv.Changed();
            if (tool.m_durability <= 0f) _body.UnequipItem(tool, false);
        }
        internal bool LastMineTierBlocked { get; private set; }
    }
}
