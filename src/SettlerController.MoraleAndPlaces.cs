/*
 * Handles a settler's meals, sleep, daily morale and the places it is told to use, keeping almost
 * all of that state in per-day stamps on the settler's ZDO. Meal seating reserves chairs in the
 * shared SeatReservations map (chair to settler ZDOID), pins the body to the seat's attach point,
 * and releases both together. CompleteMeal, MissMeal, MarkSleepStarted and CompleteSleep write day
 * numbers that EvaluateNeeds later scores into a clamped 0–100 happiness, which can warn the owner
 * and eventually make the settler leave. Place and personal-bed choices arrive as RPCs that only
 * the owning peer applies, and they feed the bed search and gathering-spot lookup further down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hearthfolk.Jobs;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Returns false while the settler is invalid or has a hostile target. It also returns
        /// false when no seat on this ship is free. Otherwise it returns whether the settler
        /// actually ended up seated.
        /// </summary>
        internal bool SitAboard(Ship ship)
        {
            if (!Valid || ship == null || _ai == null || _ai.HasHostileTarget())
                return false;
            // Already sitting on a chair whose parent Ship is this ship: only re-pin the pose, so
            // no second reservation is made.
            if (_mealSitting && _mealChair != null && _mealChair.GetComponentInParent<Ship>() == ship)
            {
                MaintainMealPose();
                return true;
            }
            var seat = ReserveShipSeat(ship);
            if (seat == null)
                return false;
            StartMealSit(seat);
            // Must come after StartMealSit, because StartMealSit clears _waitingSitting.
            _waitingSitting = true;
            // StartMealSit releases everything if the seat turns out unusable, so _mealSitting,
            // not the reservation, decides success.
            return _mealSitting;
        }

        /// <summary>
        /// Picks the nearest chair to the settler that is a usable player-placed seat on the given
        /// ship, is not occupied by a player, and is not reserved by another settler. It records
        /// this settler as its reservation holder. For example, free chairs 2 m and 5 m away, with
        /// the 2 m one reserved by someone else, yield the 5 m chair.
        /// </summary>
        private Chair ReserveShipSeat(Ship ship)
        {
            Chair best = null;
            var bestDist = float.MaxValue;
            foreach (var seat in SceneObjectCache.Get<Chair>(1.5f))
            {
                if (!IsUsablePlacedSeat(seat) || seat.GetComponentInParent<Ship>() != ship)
                    continue;
                // A player within 0.6 m of the attach point counts as sitting there.
                if (Player.GetClosestPlayer(seat.m_attachPoint.position, 0.6f) != null)
                    continue;
                ZDOID reserved;
                // A reservation already held by this settler's own ZDOID does not block, so
                // repeated calls keep choosing the same seat.
                if (SeatReservations.TryGetValue(seat, out reserved) && reserved != MyZdoid)
                    continue;
                var dist = Vector3.Distance(Position, seat.m_attachPoint.position);
                if (dist < bestDist)
                {
                    best = seat;
                    bestDist = dist;
                }
            }
            if (best != null)
                SeatReservations[best] = MyZdoid;
            return best;
        }

        /// <summary>
        /// A seat qualifies only if the chair and its attach point are active in the hierarchy. A
        /// Piece on the chair or a parent must report IsPlacedByPlayer, and a ZNetView there must
        /// be valid and have a ZDO.
        /// </summary>
        private static bool IsUsablePlacedSeat(Chair chair)
        {
            if (chair == null || !chair.isActiveAndEnabled || !chair.gameObject.activeInHierarchy ||
                chair.m_attachPoint == null || !chair.m_attachPoint.gameObject.activeInHierarchy)
                return false;
            var piece = chair.GetComponent<Piece>() ?? chair.GetComponentInParent<Piece>();
            var nview = chair.GetComponent<ZNetView>() ?? chair.GetComponentInParent<ZNetView>();
            return piece != null && piece.IsPlacedByPlayer() &&
                nview != null && nview.IsValid() && nview.GetZDO() != null;
        }

        /// <summary>
        /// An unusable chair releases any current seat instead of sitting. Otherwise it snaps the
        /// transform to the attach point and turns gravity off so the body stays put, then sets the
        /// chair's attach animation bool.
        /// </summary>
        private void StartMealSit(Chair chair)
        {
            if (!IsUsablePlacedSeat(chair))
            {
                ReleaseMealSeat();
                return;
            }
            _mealChair = chair;
            _mealSitting = true;
            _waitingSitting = false;
            Hold();
            transform.position = chair.m_attachPoint.position;
            transform.rotation = chair.m_attachPoint.rotation;
            // Velocity is only written on a non-kinematic rigidbody, since Unity does not support
            // setting velocity on a kinematic one.
            if (!_body.m_body.isKinematic)
                _body.m_body.linearVelocity = Vector3.zero;
            _body.m_body.useGravity = false;
            _body.m_zanim.SetBool(chair.m_attachAnimation, true);
        }

        /// <summary>
        /// Re-snaps position and rotation to the current chair and stops drift. If the chair has
        /// become unusable, it releases the seat instead. Gravity is left as StartMealSit set it.
        /// </summary>
        private void MaintainMealPose()
        {
            if (!IsUsablePlacedSeat(_mealChair))
            {
                ReleaseMealSeat();
                return;
            }
            transform.position = _mealChair.m_attachPoint.position;
            transform.rotation = _mealChair.m_attachPoint.rotation;
            if (!_body.m_body.isKinematic)
                _body.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Safe to call when not seated: it always resets the three seating fields.
        /// </summary>
        private void ReleaseMealSeat()
        {
            ZDOID reservation;
            // The reservation is removed only if it belongs to this settler, or if this settler is
            // no longer Valid. That way a settler never clears a chair another settler has since
            // reserved.
            if (_mealChair != null && SeatReservations.TryGetValue(_mealChair, out reservation) &&
                (!Valid || reservation == MyZdoid))
                SeatReservations.Remove(_mealChair);
            if (_mealSitting && _body != null)
            {
                if (_mealChair != null)
                    _body.m_zanim.SetBool(_mealChair.m_attachAnimation, false);
                if (_body.m_body != null)
                    _body.m_body.useGravity = true;
                // The 0.3 m lift moves the body off the seat before gravity takes over again.
                transform.position += Vector3.up * 0.3f;
            }
            _mealChair = null;
            _mealSitting = false;
            _waitingSitting = false;
        }

        /// <summary>
        /// carriedOnly picks the follower preparation path. If preparation fails, nothing is held,
        /// animated or stamped this call.
        /// </summary>
        private void MaintainEatingActivity(int day, bool carriedOnly)
        {
            if (!(carriedOnly ? PrepareFollowerMealPlace() : PrepareMealPlace()))
                return;
            Hold();
            // Throttles the eat trigger to once every 12 seconds of Time.time, the interval set in
            // PlayEatAnimation.
            if (Time.time >= _nextEatAnimation)
                PlayEatAnimation();
            MarkSocialMeal(day);
        }

        private void PlayEatAnimation()
        {
            _nextEatAnimation = Time.time + 12f;
            _body?.m_zanim?.SetTrigger("eat");
        }

        /// <summary>
        /// Stamps this settler's own social-meal day as soon as one other valid settler within 8 m
        /// has a nonzero hf_meal_end, meaning that settler has a meal under way. It stops at the
        /// first match and does not stamp the other settler.
        /// </summary>
        private void MarkSocialMeal(int day)
        {
            foreach (var other in Instances)
            {
                if (other == null || other == this || !other.IsValidSettler || Vector3.Distance(other.Position, Position) > 8f)
                    continue;
                if (other._nview.GetZDO().GetLong("hf_meal_end", 0L) <= 0L)
                    continue;
                _nview.GetZDO().Set("hf_social_meal_day", day);
                return;
            }
        }

        /// <summary>
        /// Any kind other than Dinner stamps the breakfast key. EvaluateNeeds' ScoreMeal later
        /// compares these keys with the day.
        /// </summary>
        private void CompleteMeal(MealKind kind, int day)
        {
            _nview.GetZDO().Set(kind == MealKind.Dinner ? "hf_dinner_day" : "hf_breakfast_day", day);
            ClearMealState();
            Hearthfolk.Diagnostics.Log("Hearthfolk[needs]: " + PanelName + " completed " + kind);
        }

        /// <summary>
        /// Writes the missed-meal stamp for the same day. ScoreMeal only checks the completed key,
        /// so the penalty comes from that key being absent.
        /// </summary>
        private void MissMeal(MealKind kind, int day)
        {
            _nview.GetZDO().Set(kind == MealKind.Dinner ? "hf_dinner_missed_day" : "hf_breakfast_missed_day", day);
            ClearMealState();
            Hearthfolk.Diagnostics.Log("Hearthfolk[needs]: " + PanelName + " missed " + kind + "; no food available");
        }

        /// <summary>
        /// Resetting hf_meal_kind to None here is what IsGuardMealTurn reads to let the next guard
        /// eat. hf_meal_end going to 0 also removes this settler from other settlers' social-meal
        /// checks.
        /// </summary>
        private void ClearMealState()
        {
            ReleaseMealSeat();
            _mealStorage = null;
            _mealDrawer = null;
            _mealFoodName = null;
            var zdo = _nview.GetZDO();
            zdo.Set("hf_meal_kind", (int)MealKind.None);
            zdo.Set("hf_meal_end", 0L);
            zdo.Set("hf_meal_search_until", 0L);
        }

        /// <summary>
        /// Only the first call per routine day records a start time. Later calls that day keep the
        /// original timestamp, so CompleteSleep's 60-second test counts from the first lie-down.
        /// </summary>
        private void MarkSleepStarted()
        {
            var day = RoutineDay();
            var zdo = _nview.GetZDO();
            if (zdo.GetInt("hf_sleep_started_day", -1) != day)
            {
                zdo.Set("hf_sleep_started_day", day);
                zdo.Set("hf_sleep_started_at", WorldTimeMilliseconds);
            }
        }

        /// <summary>
        /// Ends sleep through one of three paths, and every path calls StopSleep. If sleep is
        /// already credited today, a morning call heals once per day. If it is already marked
        /// missed, it just stops. Otherwise sleep is credited when it started today and at least
        /// 60000 ms of world time have passed.
        /// </summary>
        private void CompleteSleep(int day, bool morning)
        {
            var zdo = _nview.GetZDO();
            if (zdo.GetInt("hf_slept_day", -1) == day)
            {
                // hf_healed_day stops a second morning call on the same day from healing again.
                if (morning && zdo.GetInt("hf_healed_day", -1) != day)
                {
                    _body.SetHealth(_body.GetMaxHealth());
                    zdo.Set("hf_healed_day", day);
                    SetStatus("$hf_status_woke_healthy");
                }
                StopSleep();
                return;
            }
            if (zdo.GetInt("hf_sleep_missed_day", -1) == day)
            {
                StopSleep();
                return;
            }
            var started = zdo.GetInt("hf_sleep_started_day", -1) == day;
            var startedAt = zdo.GetLong("hf_sleep_started_at", 0L);
            // For example, a start at 1,000,000 and a call at 1,045,000 is 45,000 ms, which is too
            // short. The result is no credit, and a missed mark only if morning is true.
            if (started && startedAt > 0L && WorldTimeMilliseconds - startedAt >= 60000L)
            {
                zdo.Set("hf_slept_day", day);
                if (morning)
                {
                    _body.SetHealth(_body.GetMaxHealth());
                    zdo.Set("hf_healed_day", day);
                    SetStatus("$hf_status_woke_healthy");
                }
                Hearthfolk.Diagnostics.Log("Hearthfolk[needs]: " + PanelName + " completed sleep and recovered health");
            }
            else if (morning)
            {
                zdo.Set("hf_sleep_missed_day", day);
            }
            StopSleep();
        }

        /// <summary>
        /// True when no other guard of this settlement has a meal kind other than None, so guards
        /// eat one at a time.
        /// </summary>
        private bool IsGuardMealTurn()
        {
            return !System.Linq.Enumerable.Any(SettlementGuards(), other =>
                other != this && other._nview.GetZDO().GetInt("hf_meal_kind", (int)MealKind.None) != (int)MealKind.None);
        }

        /// <summary>
        /// Includes this settler. Guards count as the same settlement when their Home is within 6 m
        /// of this Home. Ordering by the ZDOID hash gives every caller the same sequence.
        /// </summary>
        private List<SettlerController> SettlementGuards()
        {
            return Instances.Where(settler =>
                settler != null && settler.IsValidSettler && !settler.IsRespawning &&
                settler.Role == SettlerRole.Guard && Vector3.Distance(settler.Home, Home) <= 6f)
                .OrderBy(settler => settler.MyZdoid.GetHashCode())
                .ToList();
        }

        /// <summary>
        /// Scores the needs stamps of the given day into happiness at most once per day.
        /// </summary>
        private void EvaluateNeeds(int day, SettlerRole role, bool hasBed, bool requiresSleep)
        {
            var zdo = _nview.GetZDO();
            // A missing key defaults to day, so nothing is scored until an evaluation day has been
            // stored.
            var lastDay = zdo.GetInt("hf_needs_eval_day", day);
            if (lastDay >= day)
                return;
            // Do not score skipped days; establish a fresh evaluation date.
            if (day - lastDay > 1)
            {
                zdo.Set("hf_needs_eval_day", day);
                return;
            }
            // Best case with sleep required and no seated meal is rested +8, both meals +10,
            // social +2, safe +2, equipped +2, giving +24. Worst case is no bed -22, both meals
            // missed -18, threatened -4, unequipped -5, giving -49.
            var reasons = new List<string>();
            float delta = 0f;
            if (requiresSleep)
            {
                if (zdo.GetInt("hf_slept_day", -1) == day)
                { delta += 8f; reasons.Add("$hf_reason_rested"); }
                else
                {
                    // Missing sleep costs -14. Having no bed at all costs a further -8, and the
                    // reason recorded is "no bed" rather than "missed sleep".
                    delta -= 14f;
                    reasons.Add(hasBed ? "$hf_reason_missed_sleep" : "$hf_reason_no_bed");
                    if (!hasBed)
                        delta -= 8f;
                }
            }
            ScoreMeal(day, "hf_dinner_day", "$hf_reason_had_dinner", "$hf_reason_missed_dinner", reasons, ref delta);
            ScoreMeal(day, "hf_breakfast_day", "$hf_reason_had_breakfast", "$hf_reason_missed_breakfast", reasons, ref delta);
            if (zdo.GetInt("hf_seated_meal_day", -1) == day)
            { delta += 2f; reasons.Add("$hf_reason_sat_to_eat"); }
            if (zdo.GetInt("hf_social_meal_day", -1) == day)
            { delta += 2f; reasons.Add("$hf_reason_social_meal"); }
            if (zdo.GetInt("hf_threat_day", -1) == day)
            { delta -= 4f; reasons.Add("$hf_reason_threatened"); }
            else
            { delta += 2f; reasons.Add("$hf_reason_safe"); }
            if (HasShelteredFire())
            { delta += 3f; reasons.Add("$hf_reason_comfortable"); }
            if (HasRoleEquipment(role))
            { delta += 2f; reasons.Add("$hf_reason_equipped"); }
            else
            { delta -= 5f; reasons.Add("$hf_reason_unequipped"); }

            // Clamped to 0–100, so 30 with a delta of -49 becomes 0, not -19.
            var happiness = Mathf.Clamp(zdo.GetFloat("hf_happiness", DefaultHappiness) + delta, 0f, 100f);
            // Counts consecutive evaluations below 20 and drops back to 0 at the first day at or
            // above 20.
            int unhappyDays = happiness < 20f ? zdo.GetInt("hf_unhappy_days", 0) + 1 : 0;
            zdo.Set("hf_happiness", happiness);
            // Reasons are stored as one '|'-separated string in the order they were added.
            zdo.Set("hf_morale_reasons", string.Join("|", reasons));
            zdo.Set("hf_needs_eval_day", day);
            zdo.Set("hf_unhappy_days", unhappyDays);
            NotifyMorale(happiness, unhappyDays);
            // Max(1, …) makes a DesertionDays setting of 0 or less behave as 1, so desertion
            // always needs at least one unhappy day.
            if (HfConfig.EnableDesertion.Value &&
                happiness < 20f && unhappyDays >= Mathf.Max(1, HfConfig.DesertionDays.Value))
                LeaveSettlement();
        }

        /// <summary>
        /// A completed meal adds 5 and a missing one subtracts 9. The matching reason key goes into
        /// the list.
        /// </summary>
        private void ScoreMeal(int day, string completedKey, string goodReason, string badReason, List<string> reasons, ref float delta)
        {
            if (_nview.GetZDO().GetInt(completedKey, -1) == day)
            { delta += 5f; reasons.Add(goodReason); }
            else
            { delta -= 9f; reasons.Add(badReason); }
        }

        /// <summary>
        /// True only when the point 1 m above the comfort centre is under a roof and some valid
        /// fireplace within 12 m of the centre has fuel above zero. The wetness output is not used.
        /// </summary>
        private bool HasShelteredFire()
        {
            var center = DomesticComfortCenter();
            bool hasRoof; float wetness;
            Cover.GetCoverForPoint(center + Vector3.up, out wetness, out hasRoof, 0.5f);
            if (!hasRoof)
                return false;
            return SceneObjectCache.Get<Fireplace>(1.5f).Any(fire =>
                fire != null && fire.m_nview != null && fire.m_nview.IsValid() &&
                Vector3.Distance(fire.transform.position, center) <= 12f &&
                fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
        }

        /// <summary>
        /// Roles not listed count as equipped. Guard and Follower both need a weapon.
        /// </summary>
        private bool HasRoleEquipment(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack: return FindAxe() != null;
                case SettlerRole.Miner: return FindPickaxe() != null;
                case SettlerRole.Guard: return FindWeapon() != null;
                case SettlerRole.Caretaker: return FindHammer() != null;
                case SettlerRole.Follower: return FindWeapon() != null;
                case SettlerRole.Farmer: return FindCultivator() != null;
                default: return true;
            }
        }

        /// <summary>
        /// Silent when happiness is 40 or more, or when no player is found for OwnerId. Below 20 it
        /// uses the critical message, otherwise the warning.
        /// </summary>
        private void NotifyMorale(float happiness, int unhappyDays)
        {
            if (happiness >= 40f)
                return;
            var owner = Player.GetPlayer(OwnerId);
            if (owner == null)
                return;
            var key = happiness < 20f ? "$hf_morale_critical" : "$hf_morale_warning";
            var format = Localization.instance.Localize(key);
            // Format arguments are {0} name, {1} rounded happiness and {2} days left. For example,
            // DesertionDays 3 and 1 unhappy day gives 2, floored at 0.
            var remaining = Mathf.Max(0, HfConfig.DesertionDays.Value - unhappyDays);
            owner.Message(MessageHud.MessageType.Center,
                string.Format(format, DisplayName, Mathf.RoundToInt(happiness), remaining));
        }

        /// <summary>
        /// _leavingSettlement makes this run once. The order matters: the current job is exited,
        /// and sleep, seat, inventory, workstation, bed, places and storage links are all given up
        /// while the ZDO and inventory still exist. Only then is the network object destroyed.
        /// </summary>
        private void LeaveSettlement()
        {
            if (_leavingSettlement)
                return;
            _leavingSettlement = true;
            var owner = Player.GetPlayer(OwnerId);
            if (owner != null)
            {
                var text = Localization.instance.Localize("$hf_settler_left");
                owner.Message(MessageHud.MessageType.Center, string.Format(text, DisplayName));
            }
            _current?.Exit(this);
            StopSleep();
            ReleaseMealSeat();
            LeaveInventoryAtHearth();
            ReleaseWorkstation();
            ReleaseBed();
            ClearSettlementPlacePreferences();
            StorageLink.Clear(_nview.GetZDO());
            Hearthfolk.Diagnostics.Log("Hearthfolk[needs]: " + PanelName + " left the settlement at happiness " + Happiness);
            if (ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Does nothing with no inventory or no items. It first tries to put everything into a
        /// tombstone from the Player prefab placed 0.8 m above Home and labelled with this
        /// settler's name and owner. If that cannot be built or throws, the items are scattered on
        /// the ground instead.
        /// </summary>
        private void LeaveInventoryAtHearth()
        {
            if (_inv == null || _inv.NrOfItems() == 0)
                return;
            try
            {
                var playerPrefab = ZNetScene.instance?.GetPrefab("Player");
                var tombPrefab = playerPrefab?.GetComponent<Player>()?.m_tombstone;
                if (tombPrefab != null)
                {
                    // Unequipping first clears equipped state before MoveAll hands the items over.
                    _body.UnequipAllItems();
                    var tombObject = UnityEngine.Object.Instantiate(tombPrefab, Home + Vector3.up * 0.8f, Quaternion.identity);
                    var container = tombObject.GetComponent<Container>();
                    var tombstone = tombObject.GetComponent<TombStone>();
                    if (container != null && tombstone != null)
                    {
                        container.GetInventory().MoveAll(_inv);
                        tombstone.Setup(DisplayName, OwnerId);
                        return;
                    }
                    // A tombstone without both Container and TombStone is discarded and the
                    // fallback below runs.
                    UnityEngine.Object.Destroy(tombObject);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Hearthfolk: departure sack failed: " + ex.Message);
            }
            // Drops each item's full stack at a random point within 0.8 m of Home and 0.8 m up,
            // iterating a snapshot. RemoveAll then empties the inventory, since the loop itself
            // removes nothing.
            foreach (var item in _inv.GetAllItems().ToList())
            {
                var offset = UnityEngine.Random.insideUnitCircle * 0.8f;
                ItemDrop.DropItem(item, item.m_stack, Home + new Vector3(offset.x, 0.8f, offset.y), Quaternion.identity);
            }
            _inv.RemoveAll();
        }

        /// <summary>
        /// Copies needs and morale stamps between ZDOs, defaulting day keys to -1. The in-progress
        /// meal fields are not copied but forced to None and 0, so the destination never starts
        /// mid-meal.
        /// </summary>
        private static void CopyNeedsState(ZDO source, ZDO destination)
        {
            destination.Set("hf_needs_init", source.GetBool("hf_needs_init", false));
            destination.Set("hf_happiness", source.GetFloat("hf_happiness", DefaultHappiness));
            destination.Set("hf_morale_reasons", source.GetString("hf_morale_reasons", string.Empty));
            destination.Set("hf_needs_eval_day", source.GetInt("hf_needs_eval_day", -1));
            destination.Set("hf_unhappy_days", source.GetInt("hf_unhappy_days", 0));
            foreach (var key in new[] {
                "hf_dinner_day", "hf_dinner_missed_day", "hf_breakfast_day", "hf_breakfast_missed_day",
                "hf_sleep_started_day", "hf_slept_day", "hf_healed_day", "hf_sleep_missed_day", "hf_seated_meal_day", "hf_social_meal_day",
                "hf_threat_day", "hf_socialized_day"
            })
                destination.Set(key, source.GetInt(key, -1));
            destination.Set("hf_sleep_started_at", source.GetLong("hf_sleep_started_at", 0L));
            destination.Set("hf_last_food", source.GetString("hf_last_food", string.Empty));
            destination.Set("hf_meal_kind", (int)MealKind.None);
            destination.Set("hf_meal_end", 0L);
            destination.Set("hf_meal_search_until", 0L);
        }

        internal bool HasPersonalBedPreference
        {
            // Reads false rather than touching the ZDO when the settler is not Valid.
            get { return Valid && _nview.GetZDO().GetBool("hf_personal_bed_configured", false); }
        }

        internal string PersonalBedDisplayName
        {
            get
            {
                return HasPersonalBedPreference
                    ? Localization.instance.Localize("$hf_places_personal_bed")
                    : Localization.instance.Localize("$hf_places_automatic");
            }
        }

        internal string HomeAreaDisplayName { get { return PlaceDisplayName(SettlementPlaceType.HomeArea); } }
        internal string GatheringSpotDisplayName { get { return PlaceDisplayName(SettlementPlaceType.GatheringSpot); } }

        /// <summary>
        /// Local-side request: the enum is checked before sending and travels as an int with the
        /// local player's ID. The owning peer applies it in RPC_SetPlacePreference.
        /// </summary>
        internal void RequestSetPlacePreference(SettlementPlaceType type, ZDOID markerId)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null || !Enum.IsDefined(typeof(SettlementPlaceType), type))
                return;
            _nview.InvokeRPC("hf_SetPlacePreference", player.GetPlayerID(), (int)type, markerId);
        }

        internal void RequestSetPersonalBed(ZDOID bedId)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null)
                return;
            _nview.InvokeRPC("hf_SetPersonalBed", player.GetPlayerID(), bedId);
        }

        /// <summary>
        /// Only the ZDO owner applies the change, after CanManageRequest accepts the sender and
        /// requester. The int type is re-checked because it arrives from the network.
        /// </summary>
        private void RPC_SetPlacePreference(long sender, long requesterId, int requestedType, ZDOID markerId)
        {
            if (!_nview.IsOwner() ||
                !CanManageRequest(sender, requesterId, "resident settlement place change") ||
                !Enum.IsDefined(typeof(SettlementPlaceType), requestedType))
                return;
            var type = (SettlementPlaceType)requestedType;
            // ZDOID.None means clear the preference. A cleared Home Area drops the current bed
            // unless a personal bed overrides it. A cleared Gathering Spot drops the meal seat.
            if (markerId == ZDOID.None)
            {
                ClearPlacePreference(type);
                if (type == SettlementPlaceType.HomeArea && !HasPersonalBedPreference)
                {
                    ReleaseBed();
                    // Zeroing _nextBedCheck lets a new bed be looked for without waiting out the
                    // previous interval.
                    _nextBedCheck = 0f;
                }
                else if (type == SettlementPlaceType.GatheringSpot)
                    ReleaseMealSeat();
                return;
            }
            var record = SettlementPlaceRegistry.ResolveClaim(Home, OwnerId, type, markerId);
            // A claim the registry does not resolve, or one without an Identity, changes nothing,
            // and the old preference stays.
            if (record == null || string.IsNullOrEmpty(record.Identity))
                return;
            var zdo = _nview.GetZDO();
            // Stores the configured flag, record ID and identity under the per-type keys, so the
            // place can be resolved again by identity later.
            zdo.Set(PlaceConfiguredKey(type), true);
            zdo.Set(PlaceIdKey(type), record.Id);
            zdo.Set(PlaceIdentityKey(type), record.Identity);
            if (type == SettlementPlaceType.HomeArea && !HasPersonalBedPreference)
            {
                ReleaseBed();
                _nextBedCheck = 0f;
            }
            if (type == SettlementPlaceType.GatheringSpot)
            {
                ReleaseMealSeat();
                InvalidateGatheringStandPoint();
            }
        }

        /// <summary>
        /// Owner-only, like RPC_SetPlacePreference. None clears the personal bed and falls back to
        /// automatic choice. Otherwise the exact bed must pass CanClaimExactBed and the claim test
        /// below.
        /// </summary>
        private void RPC_SetPersonalBed(long sender, long requesterId, ZDOID bedId)
        {
            if (!_nview.IsOwner() ||
                !CanManageRequest(sender, requesterId, "resident personal bed change"))
                return;
            if (bedId == ZDOID.None)
            {
                ReleaseBed();
                ClearPersonalBedPreference();
                _nextBedCheck = 0f;
                return;
            }
            var bed = ResolveBed(bedId);
            if (!CanClaimExactBed(bed))
                return;
            var bedZdo = bed.m_nview.GetZDO();
            var claimIdentity = bedZdo.GetString("hf_claim_identity", string.Empty);
            var old = bedZdo.GetZDOID("hf_claim");
            // The claim is refused when the bed carries a different identity claim, or, with no
            // identity, a different ZDOID claim whose claimant is still live. It is accepted when
            // the claim is this settler's, absent, or left by a claimant that is no longer live.
            if (!(!string.IsNullOrEmpty(claimIdentity) ? claimIdentity == StableIdentity : old == MyZdoid) &&
                (!string.IsNullOrEmpty(claimIdentity) || (old != ZDOID.None && HasLiveBedClaimant(old))))
                return;
            // The old bed is released before the new identity and flag are stored, and ClaimBed
            // records the bed's distance from Home.
            ReleaseBed();
            StorePersonalBedIdentity(bed);
            _nview.GetZDO().Set("hf_personal_bed_configured", true);
            ClaimBed(bed, Vector3.Distance(bed.transform.position, Home), "was assigned a personal bed");
        }

        /// <summary>
        /// Requires a valid, claimable bed with a usable approach and no player owner other than
        /// BedOwnerMarker. The bed must be within MaxSettlementRange of Home and must have this
        /// settlement's hearth as its nearest hearth, which keeps out beds of a neighbouring
        /// settlement.
        /// </summary>
        private bool CanClaimExactBed(Bed bed)
        {
            if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid() ||
                !IsClaimableBed(bed) || !HasUsableBedApproach(bed))
                return false;
            var owner = bed.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
            if (owner != 0L && owner != BedOwnerMarker)
                return false;
            var hearth = ExilesHearth.FindFor(Home, OwnerId);
            return hearth != null && Vector3.Distance(bed.transform.position, Home) <= SettlementPlaceMarker.MaxSettlementRange &&
                ExilesHearth.NearestTo(bed.transform.position, OwnerId) == hearth;
        }

        /// <summary>
        /// Returns true once the personal bed is restored and resets the unreachable counter. It
        /// first tries the stored hf_bed, then every cached bed matching the stored prefab, creator
        /// and position. pending is set when the bed's zone is not loaded, and then the preference
        /// is kept.
        /// </summary>
        private bool TryEnsurePersonalBed(out bool pending)
        {
            pending = false;
            if (!HasPersonalBedPreference)
                return false;
            var zdo = _nview.GetZDO();
            var bed = ResolveBed(zdo.GetZDOID("hf_bed"));
            if (PersonalBedMatches(bed) && TryRestoreBed(bed, false))
            {
                _personalBedReachFailures = 0;
                return true;
            }
            foreach (var candidate in SceneObjectCache.Get<Bed>(1.5f))
            {
                if (PersonalBedMatches(candidate) && TryRestoreBed(candidate, false))
                {
                    _personalBedReachFailures = 0;
                    return true;
                }
            }
            var position = zdo.GetVec3("hf_personal_bed_pos", Home);
            // Loaded-zone absence is not proof that a network bed is gone. Leave
            // the reservation alive while its authoritative zone remains away.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(position))
            {
                pending = true;
                return false;
            }
            // The zone is loaded but no matching bed exists, so the personal bed is forgotten and
            // the Home Area search takes over.
            Diagnostics.Log("Hearthfolk[bed]: " + PanelName + "'s personal bed no longer exists; using Home Area fallback");
            zdo.Set("hf_bed", ZDOID.None);
            ClearCurrentBedIdentity();
            ClearPersonalBedPreference();
            _personalBedReachFailures = 0;
            return false;
        }

        /// <summary>
        /// Recognises the bed by stored prefab name (ordinal compare), creator, and a position
        /// within 0.85 m of the saved one, not by its ZDOID.
        /// </summary>
        private bool PersonalBedMatches(Bed bed)
        {
            if (!HasPersonalBedPreference || bed == null || bed.m_nview == null || !bed.m_nview.IsValid())
                return false;
            var zdo = _nview.GetZDO();
            return string.Equals(BedPrefab(bed), zdo.GetString("hf_personal_bed_prefab", string.Empty), StringComparison.Ordinal) &&
                BedCreator(bed) == zdo.GetLong("hf_personal_bed_creator", 0L) &&
                Vector3.Distance(bed.transform.position,
                    zdo.GetVec3("hf_personal_bed_pos", Home)) <= 0.85f;
        }

        /// <summary>
        /// Only counts while a personal bed is set and held. On the third consecutive failure it
        /// releases the bed and drops the preference. TryEnsurePersonalBed resets the count
        /// whenever the bed is restored.
        /// </summary>
        private void RecordPersonalBedUnreachable()
        {
            if (!HasPersonalBedPreference || _bed == null)
                return;
            _personalBedReachFailures++;
            if (_personalBedReachFailures < 3)
                return;
            Diagnostics.Log("Hearthfolk[bed]: " + PanelName +
                            "'s loaded personal bed remained unreachable; using Home Area fallback");
            ReleaseBed();
            ClearPersonalBedPreference();
            _personalBedReachFailures = 0;
            _nextBedCheck = 0f;
        }

        /// <summary>
        /// With a configured Home Area only that one area counts. If it no longer resolves, the
        /// null is removed and no bed is found. Otherwise every Home Area of the settlement counts.
        /// Returns the usable bed inside any area radius that is nearest to the settler, with
        /// bestDistance left at float.MaxValue when there is none.
        /// </summary>
        private Bed FindClaimableBedInHomeAreas(out float bestDistance)
        {
            var areas = PlaceConfigured(SettlementPlaceType.HomeArea)
                ? new List<SettlementPlaceRegistry.Record> { ResolveConfiguredPlace(SettlementPlaceType.HomeArea) }
                : SettlementPlaceRegistry.ForSettlement(Home, OwnerId, SettlementPlaceType.HomeArea);
            areas.RemoveAll(record => record == null);
            Bed best = null;
            bestDistance = float.MaxValue;
            foreach (var bed in SceneObjectCache.Get<Bed>(1.5f))
            {
                if (!CanUseAutomaticBed(bed))
                    continue;
                var record = areas.FirstOrDefault(area => Vector3.Distance(bed.transform.position, area.Position) <= area.Radius);
                if (record == null)
                    continue;
                var dist = Vector3.Distance(Position, bed.transform.position);
                if (dist < bestDistance)
                {
                    best = bed;
                    bestDistance = dist;
                }
            }
            return best;
        }

        /// <summary>
        /// Same validity and owner rules as CanClaimExactBed, without the hearth and range test. An
        /// identity claim must equal StableIdentity. Without one, the ZDOID claim must be this
        /// settler's, absent, or held by a claimant that is not live.
        /// </summary>
        private bool CanUseAutomaticBed(Bed bed)
        {
            if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid() ||
                !IsClaimableBed(bed) || !HasUsableBedApproach(bed))
                return false;
            var zdo = bed.m_nview.GetZDO();
            var owner = zdo.GetLong(ZDOVars.s_owner, 0L);
            if (owner != 0L && owner != BedOwnerMarker)
                return false;
            var claimIdentity = zdo.GetString("hf_claim_identity", string.Empty);
            var claim = zdo.GetZDOID("hf_claim");
            return !string.IsNullOrEmpty(claimIdentity)
                ? claimIdentity == StableIdentity
                : claim == MyZdoid || (string.IsNullOrEmpty(claimIdentity) &&
                                      (claim == ZDOID.None || !HasLiveBedClaimant(claim)));
        }

        /// <summary>
        /// A matching personal bed is always allowed. Other beds qualify within BedSearchRadius of
        /// Home or inside any registered Home Area, not only the configured one.
        /// </summary>
        private bool IsBedWithinAllowedHome(Bed bed)
        {
            if (bed == null)
                return false;
            if (HasPersonalBedPreference && PersonalBedMatches(bed))
                return true;
            if (Vector3.Distance(bed.transform.position, Home) <= BedSearchRadius)
                return true;
            return SettlementPlaceRegistry.ForSettlement(Home, OwnerId, SettlementPlaceType.HomeArea)
                .Any(record => Vector3.Distance(bed.transform.position, record.Position) <= record.Radius);
        }

        /// <summary>
        /// Returns null for a guard on shift or a follower in Following mode. Otherwise it returns
        /// the configured Gathering Spot if it resolves, else the registered spot nearest the
        /// settler's current position, or null when the settlement has none.
        /// </summary>
        private SettlementPlaceRegistry.Record ResolveGatheringPlace()
        {
            if ((Role == SettlerRole.Guard && IsGuardOnShift) ||
                (Role == SettlerRole.Follower && CurrentFollowerMode == FollowerMode.Following))
                return null;
            var configured = ResolveConfiguredPlace(SettlementPlaceType.GatheringSpot);
            if (configured != null)
                return configured;
            return SettlementPlaceRegistry.ForSettlement(Home, OwnerId, SettlementPlaceType.GatheringSpot)
                .OrderBy(record => Vector3.Distance(record.Position, Position)).FirstOrDefault();
        }
    }
}
