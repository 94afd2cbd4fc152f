/*
 * Drives a settler's daily needs and keeps its state in the network ZDO so that all clients see
 * the same progress. RunNeedsRoutine is the per-tick entry point: it picks a routine day, then
 * handles threats first, then dinner or sleep at night, then breakfast and the general needs
 * check. Meals move through MealTick, which finds carried food, fetches it from chests or drawers
 * through TryFetchFood and FindFoodSource, claims a seat and times the meal with a stored end
 * time. The same seat reservation table serves WaitAtSeat for idle rest, and the file also covers
 * passive healing, follower healing snacks, arrow restocking and the health and mood text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Milliseconds of world time, so the meal deadlines written to the ZDO line up across
        /// clients; with no ZNet instance it falls back to local real time since startup.
        /// </summary>
        private static long WorldTimeMilliseconds => ZNet.instance == null
            ? (long)(Time.realtimeSinceStartup * 1000f)
            : (long)(ZNet.instance.GetTimeSeconds() * 1000);

        /// <summary>
        /// Reads the stored happiness and rounds it; before the ZDO is valid it reports the rounded
        /// default, so UI code can read it at any time.
        /// </summary>
        internal int Happiness => Valid
            ? Mathf.RoundToInt(_nview.GetZDO().GetFloat("hf_happiness", DefaultHappiness))
            : Mathf.RoundToInt(DefaultHappiness);

        internal float HealthFraction
        {
            get
            {
                // With no body, or a max health of zero or less, it reports full health instead of
                // dividing by zero.
                if (_body == null || _body.GetMaxHealth() <= 0f) return 1f;
                // For example, 30 health of 120 gives 0.25; any overheal is clamped to 1.
                return Mathf.Clamp01(_body.GetHealth() / _body.GetMaxHealth());
            }
        }

        internal string HealthText
        {
            get
            {
                // A dash placeholder stands in when there is no body to read from.
                if (_body == null) return "—";
                // Both values round up, so 12.3 of 50 shows as "13/50" and a settler with any
                // health left never shows 0.
                return string.Format("{0}/{1}", Mathf.CeilToInt(_body.GetHealth()), Mathf.CeilToInt(_body.GetMaxHealth()));
            }
        }

        // Passive comfort healing, independent of consumables. Suspended in combat or during
        // settlement alerts, and only in an ordinary living state.
        private void MaintainHealthRegen()
        {
            // A missing config entry counts as a rate of zero, which turns regeneration off below.
            var rate = HfConfig.HealthRegen != null ? HfConfig.HealthRegen.Value : 0f;
            if (rate <= 0f || _body == null || IsRespawning || _body.IsDead()) return;
            // Regeneration waits RegenCombatDelay seconds after the last recorded damage.
            if (Time.time - _lastDamageTime < RegenCombatDelay) return;
            if (SettlementAlertActive || (_ai != null && _ai.HasHostileTarget())) return;
            var max = _body.GetMaxHealth();
            var cur = _body.GetHealth();
            // Resetting the fraction at full health stops a stored partial point from being
            // applied right after the next hit.
            if (cur >= max) { _healedFraction = 0f; return; }
            // HealthRegen is health per minute.
            _healedFraction += rate * Time.deltaTime / 60f;
            if (_healedFraction < 1f) return;
            // Only whole points are applied; an accumulated 1.3 heals 1 and keeps 0.3 for later
            // frames.
            var whole = Mathf.Floor(_healedFraction);
            _healedFraction -= whole;
            _body.SetHealth(Mathf.Min(max, cur + whole));
        }

        internal string MoodLabel
        {
            get
            {
                // Thresholds are inclusive lower bounds: 80 and up is very happy, 60 to 79 happy,
                // 40 to 59 neutral, 20 to 39 unhappy and anything lower miserable.
                var key = Happiness >= 80 ? "$hf_mood_very_happy"
                    : Happiness >= 60 ? "$hf_mood_happy"
                    : Happiness >= 40 ? "$hf_mood_neutral"
                    : Happiness >= 20 ? "$hf_mood_unhappy"
                    : "$hf_mood_miserable";
                return Localization.instance.Localize(key);
            }
        }

        internal string MoraleReasonsText
        {
            get
            {
                if (!Valid) return string.Empty;
                // The ZDO holds localization keys separated by '|'; empty segments are dropped, so
                // "a||b" yields two reasons joined by a middle dot.
                var keys = _nview.GetZDO().GetString("hf_morale_reasons", string.Empty);
                return string.Join(" · ", keys
                    .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(key => Localization.instance.Localize(key)));
            }
        }

        internal static bool IsSeatReserved(Chair chair)
        {
            // Seats that are no longer usable have any reservation removed here, so the shared
            // table prunes itself on lookup.
            if (!IsUsablePlacedSeat(chair))
            {
                if (chair != null) SeatReservations.Remove(chair);
                return false;
            }
            // A seat counts as reserved only if an entry exists and its owner is not ZDOID.None.
            return chair != null && SeatReservations.TryGetValue(chair, out var owner) && owner != ZDOID.None;
        }

        /// <summary>
        /// Returns true when the needs routine has taken control of the settler this tick, and
        /// false to let other behaviour run. The order of checks is the priority order.
        /// </summary>
        private bool RunNeedsRoutine(SettlerRole role, bool hasBed, bool requiresSleep)
        {
            if (EnvMan.instance == null || !Valid) return false;
            // All meal and threat markers are keyed by this routine day, not by the raw game day.
            var day = RoutineDay();
            EnsureNeedsInitialized(day);

            // Importance order: danger handling first, then eating, then sleep.
            if (SettlementAlertActive)
            {
                // Recording the threat day in the ZDO leaves a per-day mark, and any meal seat or
                // sleep is dropped so the settler is free to react.
                _nview.GetZDO().Set("hf_threat_day", day);
                ReleaseMealSeat(); StopSleep();
                return false;
            }
            if (_ai.HasHostileTarget())
            {
                _nview.GetZDO().Set("hf_threat_day", day);
                ReleaseMealSeat(); StopSleep();
                return false;
            }

            if (EnvMan.IsNight())
            {
                // At night dinner comes before sleep; a settler that still needs dinner does not
                // go to bed.
                if (NeedsMeal(MealKind.Dinner, day))
                {
                    // A guard whose meal turn has not come returns false and stays on its other
                    // duties, with the dinner still pending.
                    if (role == SettlerRole.Guard && !IsGuardMealTurn()) return false;
                    // carriedOnly follows the Role property, so followers eat only from their own
                    // inventory and never fetch or take seats.
                    return MealTick(MealKind.Dinner, day, carriedOnly: Role == SettlerRole.Follower);
                }
                // Sleep is cancelled if this role does not sleep, night rest is turned off in
                // config, or there is no bed.
                if (!requiresSleep || !HfConfig.NightRest.Value || !hasBed) { StopSleep(); return false; }
                if (role == SettlerRole.Guard)
                {
                    // A guard on shift, or during an alert, has its sleep closed as not-morning
                    // and yields to guard duty.
                    if (SettlementAlertActive || IsGuardOnShift)
                    {
                        CompleteSleep(day, morning: false);
                        return false;
                    }
                }
                RestTick();
                return true;
            }

            // In daytime, sleeping roles have their night closed as a morning wake, and others
            // just have any sleep stopped.
            if (requiresSleep) CompleteSleep(day, morning: true);
            else StopSleep();

            if (NeedsMeal(MealKind.Breakfast, day))
            {
                if (role == SettlerRole.Guard && !IsGuardMealTurn()) return false;
                return MealTick(MealKind.Breakfast, day, carriedOnly: Role == SettlerRole.Follower);
            }
            EvaluateNeeds(day, role, hasBed, requiresSleep);
            // After the needs check, the routine claims the tick only if the settler is leaving
            // the settlement or its ZDO became invalid.
            return _leavingSettlement || !Valid;
        }

        private int RoutineDay()
        {
            var day = EnvMan.instance.GetDay();
            // From three quarters through the day onward the next day number is used; day 10 at
            // fraction 0.8 returns 11, so an evening dinner and the next morning's breakfast share
            // one key.
            return EnvMan.instance.GetDayFraction() >= 0.75f ? day + 1 : day;
        }

        private void EnsureNeedsInitialized(int day)
        {
            var zdo = _nview.GetZDO();
            // The flag makes this a one-time setup per settler, so later calls never reset
            // happiness.
            if (zdo.GetBool("hf_needs_init")) return;
            zdo.Set("hf_needs_init", true);
            zdo.Set("hf_happiness", DefaultHappiness);
            zdo.Set("hf_needs_eval_day", day);
            zdo.Set("hf_morale_reasons", "$hf_reason_new_home");
        }

        private bool NeedsMeal(MealKind kind, int day)
        {
            var zdo = _nview.GetZDO();
            var doneKey = kind == MealKind.Dinner ? "hf_dinner_day" : "hf_breakfast_day";
            var missedKey = kind == MealKind.Dinner ? "hf_dinner_missed_day" : "hf_breakfast_missed_day";
            // A meal is pending unless it was eaten or marked missed on this day; the -1 default
            // means "never" and so matches no real day.
            return zdo.GetInt(doneKey, -1) != day && zdo.GetInt(missedKey, -1) != day;
        }

        private bool MealTick(MealKind kind, int day, bool carriedOnly)
        {
            UseRestMovement();
            var zdo = _nview.GetZDO();
            // Switching between breakfast and dinner clears the old seat, food source and end
            // time, and opens a fresh 30 second search window.
            if (zdo.GetInt("hf_meal_kind", 0) != (int)kind)
            {
                ReleaseMealSeat();
                _mealStorage = null; _mealDrawer = null; _mealFoodName = null;
                zdo.Set("hf_meal_kind", (int)kind);
                zdo.Set("hf_meal_end", 0L);
                zdo.Set("hf_meal_search_until", WorldTimeMilliseconds + 30000L);
                // Clearing this lets the travel budget below be recomputed for the new meal.
                _mealTravelDeadlineKind = MealKind.None;
            }

            var mealEnds = zdo.GetLong("hf_meal_end", 0L);
            // A stored end time means the food is already eaten and the meal is under way, so no
            // more food is consumed.
            if (mealEnds > 0L)
            {
                // Once the end time passes, the meal completes and the tick is given back to the
                // caller.
                if (WorldTimeMilliseconds >= mealEnds) { CompleteMeal(kind, day); return false; }
                else
                {
                    MaintainEatingActivity(day, carriedOnly);
                    SetStatus(carriedOnly ? "$hf_status_follower_eating_meal"
                        : kind == MealKind.Dinner ? "$hf_status_eating_dinner" : "$hf_status_eating_breakfast");
                }
                return true;
            }

            var food = FindCarriedFood();
            if (food == null)
            {
                // Followers do not fetch, so having no carried food counts as a missed meal right
                // away.
                if (carriedOnly) { MissMeal(kind, day); SetStatus("$hf_status_no_food"); return false; }
                if (!TryFetchFood())
                {
                    // Home settlers keep searching until the deadline, which the travel budget
                    // below may have pushed out; after that the meal is marked missed.
                    if (WorldTimeMilliseconds >= zdo.GetLong("hf_meal_search_until", 0L))
                    {
                        MissMeal(kind, day); return false;
                    }
                    else { ReturnHomeIfIdle(); SetStatus("$hf_status_no_food"); }
                }
                else SetStatus("$hf_status_fetch_food");
                return true;
            }

            // The travel budget is set once per meal kind: distance divided by 1.4 plus 45 s,
            // clamped to 60 to 180 s. At 70 m that is 50 + 45 = 95 s.
            if (!carriedOnly && _mealTravelDeadlineKind != kind)
            {
                var gathering = ResolveGatheringPlace();
                var target = gathering?.Position ?? Home;
                var known = Mathf.Clamp(Vector3.Distance(Position, target) / 1.4f + 45f,
                    60f, 180f);
                // Math.Max keeps any later deadline already stored, so the budget can only extend
                // the search, never shorten it.
                zdo.Set("hf_meal_search_until", Math.Max(zdo.GetLong("hf_meal_search_until", 0L),
                    WorldTimeMilliseconds + Mathf.CeilToInt(known) * 1000L));
                _mealTravelDeadlineKind = kind;
            }

            if (!(carriedOnly ? PrepareFollowerMealPlace() : PrepareMealPlace()))
            {
                // While the deadline holds, the settler keeps looking for a seat and does not eat
                // yet.
                if (WorldTimeMilliseconds < zdo.GetLong("hf_meal_search_until", 0L))
                {
                    SetStatus("$hf_status_find_seat"); return true;
                }
                // Surrounded or seatless after the generous travel budget: eat where it stands.
                ReleaseMealSeat(); Hold();
                Diagnostics.Log("Hearthfolk[needs]: " + PanelName + " could not reach a seat; eating where it stands");
            }

            // If the food cannot be removed, nothing is recorded and the tick retries next frame.
            if (!_inv.RemoveItem(food, 1)) return true;
            _inv.Changed();
            // Recording the food name lets FindCarriedFood and FindFoodSource prefer a different
            // food next time.
            zdo.Set("hf_last_food", food.m_shared.m_name);
            // The configured minutes are clamped to 1 to 5, so a setting of 10 gives 300000 ms.
            zdo.Set("hf_meal_end", WorldTimeMilliseconds + Mathf.Clamp(HfConfig.MealMinutes.Value, 1, 5) * 60000L);
            // A seated meal is recorded for the day only if the settler is actually sitting when
            // it starts eating.
            if (_mealSitting) zdo.Set("hf_seated_meal_day", day);
            MarkSocialMeal(day);
            PlayEatAnimation();
            Diagnostics.Log($"Hearthfolk[needs]: {PanelName} started {kind} with {food.m_shared.m_name}");
            return true;
        }

        private ItemDrop.ItemData FindCarriedFood()
        {
            if (_inv == null) return null;
            var last = _nview.GetZDO().GetString("hf_last_food", string.Empty);
            // Picks food other than the last one eaten first (key 0 before 1), then the lowest
            // combined food value, so richer food is saved.
            return _inv.GetAllItems()
                .Where(IsNutritiousFood)
                .OrderBy(item => item.m_shared.m_name == last ? 1 : 0)
                .ThenBy(item => FoodValue(item))
                .FirstOrDefault();
        }

        internal bool TryFollowerEatForHealing()
        {
            // Only followers qualify, and not during a scheduled meal, so healing snacks never
            // overlap an ongoing meal.
            if (!Valid || Role != SettlerRole.Follower || _inv == null || _body == null
                || _nview.GetZDO().GetLong("hf_meal_end", 0L) > 0L) return false;
            // During the 2.5 s pause after a snack the follower stands still and still reports
            // this tick as handled.
            if (Time.time < _followerHealingPauseUntil)
            {
                Hold();
                SetStatus("$hf_status_follower_eating_food");
                return true;
            }
            // Snacks wait for the 45 s cooldown and only start below 65% health; at a max of 100
            // that means below 65.
            if (Time.time < _nextFollowerHealingFood || _body.GetHealth() >= _body.GetMaxHealth() * 0.65f)
                return false;

            // Only food with positive health value is used, cheapest first, so stamina-only food
            // is skipped here.
            var food = _inv.GetAllItems()
                .Where(IsNutritiousFood)
                .Where(item => item.m_shared.m_food > 0f)
                .OrderBy(item => item.m_shared.m_food)
                .FirstOrDefault();
            if (food == null || !_inv.RemoveItem(food, 1)) return false;

            // Heals by the food's health value but at least 1, capped at max health.
            var heal = Mathf.Max(1f, food.m_shared.m_food);
            _body.SetHealth(Mathf.Min(_body.GetMaxHealth(), _body.GetHealth() + heal));
            _inv.Changed();
            _nextFollowerHealingFood = Time.time + 45f;
            _followerHealingPauseUntil = Time.time + 2.5f;
            PlayEatAnimation();
            Hold();
            SetStatus("$hf_status_follower_eating_food");
            Diagnostics.Log($"Hearthfolk[follower]: {PanelName} ate {food.m_shared.m_name} and healed {heal:0}");
            return true;
        }

        private bool TryFetchFood()
        {
            // After a blocked path the fetch waits 5 s before trying again.
            if (Time.time < _mealFetchRetryUntil) return false;
            // Revalidate the physical source before travelling. If the chest or its item was
            // removed between searches, select another valid target before navigation begins.
            var storageStillValid = _mealStorage != null
                && IsUsableSettlementStorage(_mealStorage)
                && !string.IsNullOrEmpty(_mealFoodName)
                && StorageItemCount(_mealStorage, _mealFoodName) > 0;
            // A drawer stays a valid source only while it still holds the remembered food name.
            var drawerStillValid = _mealDrawer != null
                && _mealDrawer.Holds(_mealFoodName);
            // A new search runs only when both the remembered chest and drawer have failed their
            // checks.
            if (!storageStillValid && !drawerStillValid)
                FindFoodSource(out _mealStorage, out _mealDrawer, out _mealFoodName);
            if ((_mealStorage == null && _mealDrawer == null) || string.IsNullOrEmpty(_mealFoodName)) return false;
            // Chests use the storage reach check; drawers use a 2.75 m reach.
            var sourceIsReachable = _mealStorage != null
                ? CanReachStorage(_mealStorage.gameObject)
                : ItemDrawerBridge.CanReach(this, _mealDrawer, 2.75f);
            if (!sourceIsReachable)
            {
                if (_mealStorage != null) ApproachStorage(_mealStorage.gameObject);
                else Approach(_mealDrawer.GameObject, 1.2f);
                // The chest may have been looted or boxed by its owner. Do not keep walking to it forever.
                if (_ai.PathBlocked)
                {
                    _mealStorage = null; _mealDrawer = null; _mealFoodName = null;
                    _mealFetchRetryUntil = Time.time + 5f;
                    return false;
                }
                // Returning true while walking keeps MealTick on the fetch status and not on a
                // missed meal.
                return true;
            }
            // Exactly one item is taken per fetch; the next MealTick then finds it as carried
            // food.
            var taken = _mealStorage != null
                ? WithdrawFromStorage(_mealStorage, _mealFoodName, 1)
                : ItemDrawerBridge.Withdraw(_inv, _mealDrawer, _mealFoodName, 1);
            // The target is cleared on both success and failure, so every fetch begins with fresh
            // validation.
            if (taken <= 0) { _mealStorage = null; _mealDrawer = null; _mealFoodName = null; return false; }
            _mealStorage = null; _mealDrawer = null; _mealFoodName = null;
            return true;
        }

        /// <summary>
        /// Scores each food stack: +10000 for a chest with sort rules, +5000 for the linked chest,
        /// +250 for food other than the last eaten, minus its food value. Only a strictly higher
        /// score replaces the best, so ties keep the first found.
        /// </summary>
        private void FindFoodSource(out Container bestStorage, out ItemDrawerBridge.Target bestDrawer, out string bestFood)
        {
            bestStorage = null; bestDrawer = null; bestFood = null;
            var bestScore = float.MinValue;
            var linkedStorage = StorageLink.GetId(_nview.GetZDO());
            var last = _nview.GetZDO().GetString("hf_last_food", string.Empty);

            foreach (var container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                var chest = container.GetInventory();
                if (chest == null) continue;
                foreach (var item in chest.GetAllItems().Where(IsNutritiousFood))
                {
                    // For example, a sorted chest holding a new food worth 40 scores 10000 + 250 -
                    // 40 = 10210.
                    var score = (ChestSortRules.IsConfigured(container) ? 10000f : 0f)
                        + (container.m_nview.GetZDO().m_uid == linkedStorage ? 5000f : 0f)
                        + (item.m_shared.m_name != last ? 250f : 0f) - FoodValue(item);
                    if (score <= bestScore) continue;
                    (bestStorage, bestDrawer, bestFood, bestScore) = (container, null, item.m_shared.m_name, score);
                }
            }
            foreach (var drawer in ItemDrawerBridge.FindTargets(this))
            {
                var item = drawer.ItemTemplate();
                if (!drawer.IsValid || drawer.Amount <= 0 || !IsNutritiousFood(item)) continue;
                // Drawers get only the variety bonus, so a sorted or linked chest wins unless food
                // values differ by thousands.
                var score = (item.m_shared.m_name != last ? 250f : 0f) - FoodValue(item);
                if (score <= bestScore) continue;
                (bestStorage, bestDrawer, bestFood, bestScore) = (null, drawer, item.m_shared.m_name, score);
            }
        }

        private ItemDrop.ItemData FindBow()
        {
            // Takes the first bow that either does not use durability or still has some left; a
            // broken bow is passed over.
            return _inv?.GetAllItems().FirstOrDefault(item =>
                item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal bool HasBowWithoutAmmo()
        {
            var bow = FindBow();
            return bow != null && AmmoCount(bow) <= 0;
        }

        internal bool TryRestockAmmo()
        {
            var wanted = HfConfig.ArrowSupply != null ? HfConfig.ArrowSupply.Value : 0;
            // A zero or missing arrow target turns restocking off, and the interval limits how
            // often it is checked.
            if (wanted <= 0 || Time.time < _nextAmmoRestock) return false;
            var bow = FindBow();
            // A full quiver or no bow pushes the next check out by the same interval.
            if (bow == null || AmmoCount(bow) >= wanted) { _nextAmmoRestock = Time.time + AmmoRestockInterval; return false; }
            FindAmmoSource(bow.m_shared.m_ammoType, out var storage, out var drawer, out var ammoName);
            if (storage == null && drawer == null) { _nextAmmoRestock = Time.time + AmmoRestockInterval; return false; }
            var reachable = storage != null ? CanReachStorage(storage.gameObject)
                : ItemDrawerBridge.CanReach(this, drawer, 2.75f);
            if (!reachable)
            {
                // After a blocked path, the settler stops walking to the source for 15 s but still
                // runs the check each interval.
                if (Time.time < _ammoStorageGiveUpUntil)
                {
                    _nextAmmoRestock = Time.time + AmmoRestockInterval;
                    return false;
                }
                if (storage != null) ApproachStorage(storage.gameObject);
                else Approach(drawer.GameObject, 1.2f);
                if (_ai.PathBlocked)
                {
                    _ammoStorageGiveUpUntil = Time.time + 15f;
                    _nextAmmoRestock = Time.time + AmmoRestockInterval;
                    Hold();
                    return false;
                }
                SetStatus("$hf_status_fetch_arrows");
                return true;
            }
            // Reaching the source clears the give-up window.
            _ammoStorageGiveUpUntil = 0f;
            Hold();
            // Only the shortfall is requested; with a target of 50 and 12 held it asks for 38.
            var needed = wanted - AmmoCount(bow);
            var taken = storage != null
                ? WithdrawAvailableFromStorage(storage, ammoName, needed)
                : ItemDrawerBridge.Withdraw(_inv, drawer, ammoName, needed);
            _nextAmmoRestock = Time.time + AmmoRestockInterval;
            if (taken > 0) Diagnostics.Log($"Hearthfolk[guard]: {PanelName} took {taken} x {ammoName}");
            SetStatus("$hf_status_fetch_arrows");
            return true;
        }

        /// <summary>
        /// Picks the largest single stack of ammo matching the bow's ammo type. bestAmount starts
        /// at 0, so empty stacks never qualify, and a drawer must beat every chest stack.
        /// </summary>
        private void FindAmmoSource(string ammoType, out Container bestStorage, out ItemDrawerBridge.Target bestDrawer,
            out string bestAmmo)
        {
            bestStorage = null; bestDrawer = null; bestAmmo = null;
            if (string.IsNullOrEmpty(ammoType)) return;
            var bestAmount = 0;
            foreach (var container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                var chest = container.GetInventory();
                if (chest == null) continue;
                foreach (var item in chest.GetAllItems())
                {
                    if (item == null || item.m_stack <= 0
                        || item.m_shared.m_ammoType != ammoType
                        || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                        || item.m_stack <= bestAmount) continue;
                    bestAmount = item.m_stack; bestStorage = container; bestDrawer = null;
                    bestAmmo = item.m_shared.m_name;
                }
            }
            foreach (var drawer in ItemDrawerBridge.FindTargets(this))
            {
                var item = drawer.ItemTemplate();
                if (!drawer.IsValid || drawer.Amount <= bestAmount || item == null
                    || item.m_shared.m_ammoType != ammoType
                    || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                bestAmount = drawer.Amount; bestStorage = null; bestDrawer = drawer;
                bestAmmo = item.m_shared.m_name;
            }
        }

        /// <summary>
        /// A chest qualifies only if it is a stationary player chest, not open or marked in use,
        /// and within WorkRadius of Home.
        /// </summary>
        private bool IsUsableSettlementStorage(Container storage)
        {
            // Boxed or otherwise occupied chests are not available settlement supplies, and
            // movable chests must not remain part of a faction's permanent food logistics.
            if (storage == null || !ChestSortRules.IsStationaryPlayerChest(storage) || storage.IsInUse()
                || storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1
                || Vector3.Distance(storage.transform.position, Home) > WorkRadius) return false;
            // Both the chest's own access for the owner and ward access at its position must pass.
            return storage.CheckAccess(OwnerId)
                && PrivateArea.CheckAccess(storage.transform.position, 0, false, false);
        }

        private static bool IsNutritiousFood(ItemDrop.ItemData item)
        {
            // Any consumable with a positive health, stamina or eitr value counts as food.
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f
                    || item.m_shared.m_foodEitr > 0f);
        }

        private static float FoodValue(ItemDrop.ItemData item)
        {
            // The plain sum of the three food stats is used for the cheapest-first ordering and
            // scoring.
            return item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr;
        }

        /// <summary>
        /// Returns true once the settler is where it will eat. It tries a reserved chair first,
        /// then a gathering stand point, then the home area, and finally eats in place.
        /// </summary>
        private bool PrepareMealPlace()
        {
            // A seat that stopped being usable, for example by being removed, is released before
            // anything else.
            if (_mealChair != null && !IsUsablePlacedSeat(_mealChair)) ReleaseMealSeat();
            if (_mealSitting) { _waitingSitting = false; return true; }
            if (_mealChair == null) _mealChair = ReserveBestSeat();
            if (_mealChair != null && _mealChair.m_attachPoint != null)
            {
                var target = _mealChair.m_attachPoint;
                // A player within 0.6 m of the attach point takes priority, so the reservation is
                // dropped.
                if (Player.GetClosestPlayer(target.position, 0.6f) != null)
                {
                    // A player arrived between reservation and contact. Yield immediately.
                    ReleaseMealSeat();
                    return false;
                }
                if (DistanceTo(target.position) > 1.5f)
                {
                    GoTo(target.position);
                    // A seat that cannot be reached is skipped for 90 s so the next reservation
                    // picks another.
                    if (_ai.PathBlocked) { BlacklistSeat(_mealChair, 90f); ReleaseMealSeat(); }
                    return false;
                }
                StartMealSit(_mealChair);
                return true;
            }
            if (TryGetGatheringStandPoint(out var standPoint))
            {
                if (DistanceTo(standPoint) > 1.4f)
                {
                    GoTo(standPoint);
                    // A blocked stand point is dropped and the settler then holds and eats in
                    // place; an open path returns false while it walks.
                    if (_ai.PathBlocked) InvalidateGatheringStandPoint();
                    else return false;
                }
                Hold();
                return true;
            }
            // Outside 4 m of Home it walks home; if that path is blocked it falls through to eat
            // where it is.
            if (DistanceTo(Home) > 4f)
            {
                GoTo(Home, 2.5f);
                if (!_ai.PathBlocked) return false;
            }
            Hold(); // no seats reachable
            return true;
        }

        private bool PrepareFollowerMealPlace()
        {
            // Followers never hold seats, so any reservation is freed before they eat on the spot.
            ReleaseMealSeat(); // owned seats belong to home settlers; followers use the floor
            Hold();
            return true;
        }

        /// <summary>
        /// Idle rest at a seat or gathering spot; returns false to hand control back.
        /// _waitingSitting marks a seat taken for waiting, so StopWaitingSit knows to release it.
        /// </summary>
        internal bool WaitAtSeat(string statusKey = "$hf_status_resting")
        {
            if (!Valid || _ai == null || _ai.HasHostileTarget())
            {
                StopWaitingSit(); // cancel any optional socialisation before yielding
                return false;
            }
            UseRestMovement();
            MarkSocialRestAvailable();
            if (_mealChair != null && !IsUsablePlacedSeat(_mealChair)) ReleaseMealSeat();
            if (_mealChair == null) _mealChair = ReserveBestSeat();
            if (_mealChair == null || _mealChair.m_attachPoint == null)
            {
                if (TryGetGatheringStandPoint(out var standPoint))
                {
                    _waitingSitting = true;
                    if (DistanceTo(standPoint) > 1.4f)
                    {
                        GoTo(standPoint);
                        if (_ai.PathBlocked) { InvalidateGatheringStandPoint(); _waitingSitting = false; return false; }
                        SetStatus("$hf_status_find_rest");
                        return true;
                    }
                    Hold();
                    SetStatus(TickSocialRest() ? "$hf_status_socializing" : statusKey);
                    return true;
                }
                // With no seat or stand point, ongoing social rest can still hold the settler in
                // place.
                if (TickSocialRest()) { Hold(); SetStatus("$hf_status_socializing"); return true; }
                // Any seat left from an earlier wait is released before yielding.
                if (_waitingSitting) ReleaseMealSeat();
                return false;
            }

            _waitingSitting = true;
            var seatTarget = _mealChair.m_attachPoint;
            // A player near the seat ends the wait at once, the same as at meals.
            if (Player.GetClosestPlayer(seatTarget.position, 0.6f) != null)
            {
                StopWaitingSit();
                return false;
            }
            if (!_mealSitting && DistanceTo(seatTarget.position) > 1.5f)
            {
                GoTo(seatTarget.position);
                if (_ai.PathBlocked) { BlacklistSeat(_mealChair, 90f); StopWaitingSit(); return false; }
                SetStatus("$hf_status_find_rest");
                return true;
            }
            // Sitting starts only on arrival; later ticks just keep up the pose.
            if (!_mealSitting) StartMealSit(_mealChair);
            _waitingSitting = true;
            MaintainMealPose();
            SetStatus(TickSocialRest() ? "$hf_status_socializing" : statusKey);
            return true;
        }

        internal void StopWaitingSit()
        {
            StopSocialRest();
            if (_waitingSitting) ReleaseMealSeat();
        }

        private void BlacklistSeat(Chair chair, float seconds)
        {
            // Keyed by Unity instance id, with an expiry time; entries are pruned in
            // ReserveBestSeat.
            if (chair != null) _seatRetryAfter[chair.GetInstanceID()] = Time.time + seconds;
        }

        private bool SeatBlacklisted(Chair chair)
        {
            return chair != null && _seatRetryAfter.TryGetValue(chair.GetInstanceID(), out var until)
                && Time.time < until;
        }

        /// <summary>
        /// Prunes stale reservations from the shared table, and every 10 s drops expired blacklist
        /// entries. It then picks the best free seat within the gathering place, or DiningRadius of
        /// Home, and reserves it.
        /// </summary>
        private Chair ReserveBestSeat()
        {
            foreach (var reservedChair in SeatReservations.Keys.Where(chair => !IsUsablePlacedSeat(chair)).ToList())
                SeatReservations.Remove(reservedChair);
            if (_seatRetryAfter.Count > 0 && Time.time >= _nextSeatPrune)
            {
                _nextSeatPrune = Time.time + 10f;
                foreach (var key in _seatRetryAfter.Where(pair => Time.time >= pair.Value)
                    .Select(pair => pair.Key).ToList()) _seatRetryAfter.Remove(key);
            }
            var gathering = ResolveGatheringPlace();
            var origin = gathering?.Position ?? Home;
            var radius = gathering?.Radius ?? DiningRadius;
            Chair best = null;
            var bestScore = float.MaxValue;
            foreach (var chair in SceneObjectCache.Get<Chair>(1.5f))
            {
                // Skips seats on ships or carts, seats out of range or blacklisted, and seats with
                // a player at the attach point.
                if (!IsUsablePlacedSeat(chair) || SeatBlacklisted(chair)
                    || chair.GetComponentInParent<Ship>() != null || chair.GetComponentInParent<Vagon>() != null
                    || Vector3.Distance(chair.transform.position, origin) > radius
                    || Player.GetClosestPlayer(chair.m_attachPoint.position, 0.6f) != null) continue;
                // The settler's own earlier reservation still counts as free, so a repeat call can
                // pick the same chair.
                if (SeatReservations.TryGetValue(chair, out var owner) && owner != MyZdoid) continue;
                // The unobstructed seat point may be on a roof or elevated platform. Do not
                // reserve it unless a nearby walked point can carry the settler to that level.
                if (_ai != null && !_ai.TryFindNavigationPoint(chair.m_attachPoint.position, 1.8f, out _)) continue;
                var distance = Vector3.Distance(Position, chair.m_attachPoint.position);
                // Prefer warm, then roofed meal seats; travel distance only breaks ties within a tier.
                Cover.GetCoverForPoint(chair.m_attachPoint.position + Vector3.up * .5f,
                    out _, out var roofed, .5f);
                // A seat counts as warm if a fireplace with fuel stands within 8 m of the attach
                // point.
                var warm = SceneObjectCache.Get<Fireplace>(1.5f).Any(fire => fire != null && fire.m_nview != null
                    && fire.m_nview.IsValid() && Vector3.Distance(fire.transform.position, chair.m_attachPoint.position) <= 8f
                    && fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
                // Tiers are warm roofed 0, warm open 1, cold roofed 2, cold open 3, times 10000
                // plus distance; a warm open seat 20 m away (10020) beats a cold roofed one 5 m
                // away (20005).
                var score = (warm ? (roofed ? 0f : 1f) : (roofed ? 2f : 3f)) * 10000f + distance;
                if (score < bestScore) { best = chair; bestScore = score; }
            }
            // Only the winning seat is written to the table, under this settler's ZDO id.
            if (best != null) SeatReservations[best] = MyZdoid;
            return best;
        }
    }
}
