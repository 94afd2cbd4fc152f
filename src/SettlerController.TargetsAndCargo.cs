/*
 * Finds work targets for a settler (rocks, trees, logs, stumps, item drops, wild plants and prey),
 * applies manual tool hits, and moves carried items into storage. Each kind of search is throttled
 * by its own timestamp field, and the Force*Scan methods push that timestamp far into the past so
 * the next call scans at once. All searches share one blacklist dictionary that maps Unity
 * instance ids to an expiry time: the Blacklist* methods write to it, IsBlacklisted reads it, and
 * PruneBlacklist trims it. For cargo, TryPickup can tag an item as farm cargo, FarmCargoCount and
 * DepositFarmCargo look for that tag, and the Resolve* methods pick target containers, preferring
 * hearth-provided storages over a single linked container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        internal bool TryFindMineTarget(ItemDrop.ItemData pick, out MineTarget target)
        {
            target = null;
            // Throttled to one scan per second. A false return means no scan ran this call, not
            // that nothing was found.
            if (Time.time - _lastMineScan < 1f)
            {
                return false;
            }
            _lastMineScan = Time.time;

            var anchors = Anchors();
            // A null pick counts as tier 0, so only rocks whose m_minToolTier is 0 or below can be
            // chosen.
            var pickTier = pick != null ? pick.m_shared.m_toolTier : 0;
            var bestDistance = float.MaxValue;
            // These two counters feed LastMineTierBlocked, which tells "nothing to mine" apart
            // from "rocks exist but the pick is too weak".
            var inArea = 0;
            var inAreaTierOk = 0;

            foreach (var rock in SceneObjectCache.Get<MineRock5>(0.75f))
            {
                if (rock == null || !rock.gameObject.activeInHierarchy ||
                    IsBlacklisted(rock.gameObject.GetInstanceID()) ||
                    !MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(rock.gameObject)) ||
                    !WorkArea.Contains(rock.transform.position, anchors))
                {
                    continue;
                }

                var candidate = new MineTarget(rock);
                if (!candidate.IsValid())
                {
                    continue;
                }
                // Counted before the tier check so that rocks the pick cannot break still register
                // as present in the area.
                inArea++;
                if (rock.m_minToolTier > pickTier)
                {
                    continue;
                }
                inAreaTierOk++;

                var distance = Vector3.Distance(transform.position, rock.transform.position);
                if (distance < bestDistance)
                {
                    target = candidate;
                    bestDistance = distance;
                }
            }

            // Mineable destructibles only when no MineRock5 qualifies.
            if (target == null)
            {
                // The counters carry over from the MineRock5 loop, but that loop found no target,
                // so every rock it counted failed the tier check.
                foreach (var destructible in SceneObjectCache.Get<Destructible>(0.75f))
                {
                    if (destructible == null || !destructible.gameObject.activeInHierarchy ||
                        !MineTarget.IsMineableRock(destructible) ||
                        IsBlacklisted(destructible.gameObject.GetInstanceID()) ||
                        !MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(destructible.gameObject)) ||
                        !WorkArea.Contains(destructible.transform.position, anchors))
                    {
                        continue;
                    }

                    var candidate = new MineTarget(destructible);
                    if (!candidate.IsValid())
                    {
                        continue;
                    }
                    inArea++;
                    if (destructible.m_minToolTier > pickTier)
                    {
                        continue;
                    }
                    inAreaTierOk++;

                    var distance = Vector3.Distance(transform.position, destructible.transform.position);
                    if (distance < bestDistance)
                    {
                        target = candidate;
                        bestDistance = distance;
                    }
                }
            }

            // Example: three valid rocks in the area, each needing tier 2, with a tier-1 pick
            // gives inArea=3 and inAreaTierOk=0, so the flag is true. With no rocks in the area at
            // all, inArea=0 and the flag stays false.
            LastMineTierBlocked = target == null && inAreaTierOk == 0 && inArea > 0;
            if (target == null)
            {
                Diagnostics.Log(
                    $"Hearthfolk[mine]: no target — inArea={inArea} tierOK(pickTier={pickTier})={inAreaTierOk}" +
                    (LastMineTierBlocked ? " [TIER-BLOCKED]" : ""));
            }
            else
            {
                Diagnostics.Log(
                    $"Hearthfolk[mine]: target {(target.IsVein ? "VEIN" : "boulder")} {MaterialFilters.PrefabName(target.GameObject)} at {bestDistance:0.0}m");
            }
            // Returns true whenever a scan ran, even if target is still null; callers must check
            // target separately.
            return true;
        }

        internal void ForceMineScan()
        {
            // -999 makes Time.time minus the stamp exceed the one-second cooldown, so the next
            // TryFindMineTarget scans immediately.
            _lastMineScan = -999f;
        }

        internal void ApplyManualPick(MineTarget target, ItemDrop.ItemData pick, Vector3 point)
        {
            if (target == null || !target.IsValid())
            {
                return;
            }
            // The hit points from the settler toward the struck point and carries the pick's tool
            // tier, or 0 without a pick.
            var hit = new HitData
            {
                m_point = point,
                m_dir = (point - transform.position).normalized,
                m_toolTier = (short)(pick != null ? pick.m_shared.m_toolTier : 0)
            };
            // Damage is clamped to at least 1, so a zero or negative config value still makes
            // progress on the target.
            hit.m_damage.m_pickaxe = Mathf.Max(1f, HfConfig.PickDamage.Value);
            hit.SetAttacker(_body);
            target.Damage(hit);
        }

        internal void ApplyManualChop(ChopTarget target, ItemDrop.ItemData axe, Vector3 point)
        {
            if (target == null || !target.IsValid())
            {
                return;
            }
            // Same hit construction as ApplyManualPick, with chop damage and the axe's tier in
            // place of pickaxe damage.
            var hit = new HitData
            {
                m_point = point,
                m_dir = (point - transform.position).normalized,
                m_toolTier = (short)(axe != null ? axe.m_shared.m_toolTier : 0)
            };
            hit.m_damage.m_chop = Mathf.Max(1f, HfConfig.ChopDamage.Value);
            hit.SetAttacker(_body);
            target.Damage(hit);
        }

        internal void BlacklistTarget(ChopTarget target)
        {
            if (target != null && target.IsValid())
            {
                // Chop and mine targets are skipped for 20 seconds. Writing again replaces the
                // expiry, so blacklisting twice extends the window instead of stacking it.
                _targetBlacklist[target.InstanceId] = Time.time + 20f;
            }
        }

        internal void BlacklistMineTarget(MineTarget target)
        {
            if (target != null && target.IsValid())
            {
                _targetBlacklist[target.InstanceId] = Time.time + 20f;
            }
        }

        internal void BlacklistDrop(ItemDrop drop)
        {
            if (drop != null)
            {
                // Drops are skipped for 15 seconds, keyed by the drop's GameObject instance id.
                _targetBlacklist[drop.gameObject.GetInstanceID()] = Time.time + 15f;
            }
        }

        internal void ForceDropScan()
        {
            _lastDropScan = -999f;
        }

        internal void ForceChopScan()
        {
            _lastTreeScan = -999f;
        }

        internal ItemDrop FindNearestWoodDrop(Func<ItemDrop, bool> additionalYield = null)
        {
            // Operator grouping matters here: wood must pass the material filter, but any seed and
            // anything the extra predicate accepts bypass that filter.
            return FindNearestDropWhere(drop =>
                (WoodNames.Contains(drop.m_itemData.m_shared.m_name) &&
                 MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name))) ||
                TreePlantCatalog.IsSeed(drop.m_itemData) ||
                (additionalYield != null && additionalYield(drop)));
        }

        internal ItemDrop FindNearestOreDrop()
        {
            return FindNearestDrop(OreNames);
        }

        // Caretaker intake: material drops within the work radius of home.
        internal ItemDrop FindNearestCaretakerDrop()
        {
            // Shares _lastDropScan with FindNearestFoodDrop and FindNearestDropWhere, so calling
            // two of them within one second makes the second return null. A throttled null looks
            // the same as finding nothing.
            if (Time.time - _lastDropScan < 1f || _inv == null)
            {
                return null;
            }
            _lastDropScan = Time.time;

            ItemDrop best = null;
            var bestDistance = float.MaxValue;
            foreach (var drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                // Unlike FindNearestDropWhere, the whole stack must fit, and distance is measured
                // from Home against WorkRadius rather than against the work anchors or the guard
                // leash.
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() ||
                    drop.m_itemData == null ||
                    drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material ||
                    IsBlacklisted(drop.gameObject.GetInstanceID()) ||
                    WorkArea.Submerged(drop.transform.position) ||
                    !_inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) ||
                    Vector3.Distance(drop.transform.position, Home) > WorkRadius)
                {
                    continue;
                }
                var distance = Vector3.Distance(transform.position, drop.transform.position);
                if (distance < bestDistance)
                {
                    best = drop;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // Diner intake: consumable drops within the work radius of home.
        internal ItemDrop FindNearestFoodDrop()
        {
            if (Time.time - _lastDropScan < 1f || _inv == null)
            {
                return null;
            }
            _lastDropScan = Time.time;

            ItemDrop best = null;
            var bestDistance = float.MaxValue;
            foreach (var drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                // Same filter as the caretaker search except that it accepts consumables instead
                // of materials.
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() ||
                    drop.m_itemData == null ||
                    !IsCookedProduce(drop.m_itemData) ||
                    IsBlacklisted(drop.gameObject.GetInstanceID()) ||
                    WorkArea.Submerged(drop.transform.position) ||
                    !_inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) ||
                    Vector3.Distance(drop.transform.position, Home) > WorkRadius)
                {
                    continue;
                }
                var distance = Vector3.Distance(transform.position, drop.transform.position);
                if (distance < bestDistance)
                {
                    best = drop;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static bool IsCookedProduce(ItemDrop.ItemData item)
        {
            // Any consumable counts; nothing here checks whether the item was actually cooked.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        private ItemDrop FindNearestDrop(HashSet<string> names)
        {
            // Only names in the given set that also pass the settler's material filter are
            // accepted.
            return FindNearestDropWhere(drop =>
                names.Contains(drop.m_itemData.m_shared.m_name) &&
                MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));
        }

        internal ItemDrop FindNearestDropWhere(Func<ItemDrop, bool> accept)
        {
            // Drops count when inside the work area or within the guard leash
            // of the settler.
            if (Time.time - _lastDropScan < 1f || _inv == null || accept == null ||
                !HasFreeSlot())
            {
                return null;
            }
            _lastDropScan = Time.time;
            var anchors = Anchors();

            ItemDrop best = null;
            var bestDistance = float.MaxValue;
            foreach (var drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() ||
                    drop.m_itemData == null ||
                    !accept(drop) ||
                    IsBlacklisted(drop.gameObject.GetInstanceID()) ||
                    WorkArea.Submerged(drop.transform.position) ||
                    !_inv.CanAddItem(drop.m_itemData, 1))
                {
                    continue;
                }

                // The area test comes after the cheaper filters and reuses the distance that was
                // already computed for ranking.
                var dropPosition = drop.transform.position;
                var distance = Vector3.Distance(transform.position, dropPosition);
                // Example: if GuardLeash were 10, a drop outside every anchor 8m from the settler
                // is kept and one at 12m is skipped; a drop inside an anchor is kept at any
                // distance.
                if (!WorkArea.Contains(dropPosition, anchors) && distance > GuardLeash)
                {
                    continue;
                }
                if (distance < bestDistance)
                {
                    best = drop;
                    bestDistance = distance;
                }
            }
            if (best != null)
            {
                Diagnostics.Log($"Hearthfolk[work]: resource drop at {bestDistance:0.0}m");
            }
            return best;
        }

        private bool IsBlacklisted(int instanceId)
        {
            // Expired entries stay in the dictionary until pruned, but they no longer block
            // anything once Time.time reaches their expiry.
            return _targetBlacklist.TryGetValue(instanceId, out var until) &&
                   Time.time < until;
        }

        private void PruneBlacklist()
        {
            // The blacklist is a short TTL cache; never-found instance ids
            // must not accumulate over a long session. Expired entries are
            // irrelevant (IsBlacklisted already ignores them), so prune rarely.
            if (Time.time < _nextBlacklistPrune || _targetBlacklist.Count == 0)
            {
                return;
            }
            // Prunes at most once every 30 seconds.
            _nextBlacklistPrune = Time.time + 30f;
            // Expired keys are collected first, because removing from a Dictionary while
            // enumerating it throws. The list is only allocated if at least one entry has expired.
            List<int> expired = null;
            foreach (var entry in _targetBlacklist)
            {
                if (Time.time >= entry.Value)
                {
                    (expired ?? (expired = new List<int>())).Add(entry.Key);
                }
            }
            if (expired == null)
            {
                return;
            }
            foreach (var instanceId in expired)
            {
                _targetBlacklist.Remove(instanceId);
            }
        }

        /// <summary>
        /// Set by each chop scan: true only when no log or stump qualified and every in-area tree
        /// needs a stronger axe than the one held.
        /// </summary>
        internal bool LastSearchTierBlocked { get; private set; }

        internal bool TryFindChopTarget(ItemDrop.ItemData axe, out ChopTarget target)
        {
            target = FindNearestChopTarget(axe, out var scanned);
            // Returns whether a scan ran; the target can be null even when this is true.
            return scanned;
        }

        private ChopTarget FindNearestChopTarget(ItemDrop.ItemData axe, out bool scanned)
        {
            scanned = false;
            // Uses TreeScanCooldown rather than the one-second cooldown of the other searches.
            if (Time.time - _lastTreeScan < TreeScanCooldown)
            {
                return null;
            }
            scanned = true;
            _lastTreeScan = Time.time;

            var anchors = Anchors();
            var axeTier = axe != null ? axe.m_shared.m_toolTier : 0;
            ChopTarget best = null;
            var bestDistance = float.MaxValue;
            // logsOk counts both logs and stumps that qualify. treesSeen counts every active tree
            // before any area filter and is used only in the diagnostic line.
            var logsOk = 0;
            var treesSeen = 0;
            var inArea = 0;
            var inAreaTierOk = 0;

            // Felled logs first; stumps only when no log qualifies, live trees
            // only when neither does.
            foreach (var log in SceneObjectCache.Get<TreeLog>(0.75f))
            {
                // Logs are checked for tier inside the same condition, so a log the axe cannot cut
                // is dropped silently and never counts toward the tier-blocked flag.
                if (log != null && log.gameObject.activeInHierarchy &&
                    log.m_minToolTier <= axeTier &&
                    !IsBlacklisted(log.gameObject.GetInstanceID()) &&
                    MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(log.gameObject)) &&
                    WorkArea.Contains(log.transform.position, anchors))
                {
                    logsOk++;
                    var distance = Vector3.Distance(transform.position, log.transform.position);
                    if (distance < bestDistance)
                    {
                        best = new ChopTarget(log);
                        bestDistance = distance;
                    }
                }
            }

            if (best == null)
            {
                foreach (var stump in SceneObjectCache.Get<Destructible>(0.75f))
                {
                    if (ChopTarget.IsTreeStump(stump) &&
                        stump.gameObject.activeInHierarchy &&
                        stump.m_minToolTier <= axeTier &&
                        !IsBlacklisted(stump.gameObject.GetInstanceID()) &&
                        MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(stump.gameObject)) &&
                        WorkArea.Contains(stump.transform.position, anchors))
                    {
                        logsOk++;
                        var distance = Vector3.Distance(transform.position, stump.transform.position);
                        if (distance < bestDistance)
                        {
                            best = new ChopTarget(stump);
                            bestDistance = distance;
                        }
                    }
                }
            }

            if (best == null)
            {
                foreach (var treeBase in SceneObjectCache.Get<TreeBase>(0.75f))
                {
                    if (treeBase == null || !treeBase.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // Counted before the area and blacklist tests, so the log shows how many trees
                    // were considered at all.
                    treesSeen++;
                    if (!WorkArea.Contains(treeBase.transform.position, anchors) ||
                        !MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(treeBase.gameObject)) ||
                        IsBlacklisted(treeBase.gameObject.GetInstanceID()))
                    {
                        continue;
                    }
                    // inArea is counted before the tier check, mirroring the mine search, so trees
                    // that are too hard still register as present.
                    inArea++;
                    if (treeBase.m_minToolTier > axeTier)
                    {
                        continue;
                    }
                    inAreaTierOk++;
                    var distance = Vector3.Distance(transform.position, treeBase.transform.position);
                    if (distance < bestDistance)
                    {
                        best = new ChopTarget(treeBase);
                        bestDistance = distance;
                    }
                }
            }

            // Example: no logs or stumps, two trees in the area needing tier 3, axe tier 2 gives
            // logsOk=0, inArea=2, inAreaTierOk=0, so the flag is set. A single qualifying log
            // makes it false.
            LastSearchTierBlocked = best == null && logsOk == 0 && inAreaTierOk == 0 && inArea > 0;
            if (best == null)
            {
                Diagnostics.Log(
                    $"Hearthfolk[lumber]: no target — logsOK={logsOk} trees seen={treesSeen} " +
                    $"inArea={inArea} tierOK(axeTier={axeTier})={inAreaTierOk} anchors={anchors.Count}" +
                    (LastSearchTierBlocked ? " [TIER-BLOCKED]" : ""));
            }
            else
            {
                Diagnostics.Log(
                    $"Hearthfolk[lumber]: target {(best.IsLog ? "LOG" : best.IsStump ? "STUMP" : "tree")} at {bestDistance:0.0}m " +
                    $"(logsOK={logsOk}, anchors={anchors.Count})");
            }
            return best;
        }

        internal void ForceForageScan()
        {
            _lastForageScan = -999f;
        }

        internal void ForcePreyScan()
        {
            _lastPreyScan = -999f;
        }

        // A pickable plant inside any field ring is left to the field crew rather
        // than read as wild supply.
        internal bool TryFindForageTarget(out Pickable target)
        {
            target = null;
            // Same one-second throttle and return contract as TryFindMineTarget: false means no
            // scan ran, true with a null target means nothing qualified.
            if (Time.time - _lastForageScan < 1f)
            {
                return false;
            }
            _lastForageScan = Time.time;

            var anchors = Anchors();
            Pickable best = null;
            var bestDistance = float.MaxValue;
            foreach (var pickable in SceneObjectCache.Get<Pickable>(1f))
            {
                if (!IsForageTarget(pickable, anchors))
                {
                    continue;
                }
                var distance = Vector3.Distance(transform.position, pickable.transform.position);
                if (distance < bestDistance)
                {
                    best = pickable;
                    bestDistance = distance;
                }
            }
            target = best;
            if (best != null)
            {
                Diagnostics.Log(
                    "Hearthfolk[forage]: target " + MaterialFilters.PrefabName(best.gameObject) + " " +
                    $"at {bestDistance:0.0}m (anchors={anchors.Count})");
            }
            return true;
        }

        // Wild pickables only: inside the work area, outside every owned field,
        // and not a cultivated crop.
        private bool IsForageTarget(Pickable pickable, List<WorkAnchor> anchors)
        {
            // Plants that are already picked or cannot be picked right now are rejected before the
            // more costly area and field checks.
            if (pickable == null || !pickable.gameObject.activeInHierarchy ||
                pickable.m_nview == null || !pickable.m_nview.IsValid() ||
                pickable.GetPicked() || !pickable.CanBePicked() ||
                IsBlacklisted(pickable.gameObject.GetInstanceID()))
            {
                return false;
            }

            var position = pickable.transform.position;
            // Inside the work area but within one of this settler's fields is still rejected.
            if (!WorkArea.Contains(position, anchors) ||
                InsideFarmField(position))
            {
                return false;
            }

            var prefabName = MaterialFilters.PrefabName(pickable.gameObject);
            // Cultivated crops are excluded by prefab name even when they grow outside every
            // marked field.
            return !FarmCropCatalog.IsCultivated(prefabName) &&
                   MaterialFilters.Allowed(Flags, MaterialFilters.ForageFlag(pickable.gameObject));
        }

        private bool InsideFarmField(Vector3 point)
        {
            foreach (var marker in FarmMarker.Instances)
            {
                // Only markers that belong to this settler's Home and OwnerId count. The radius
                // test is inclusive, so a point exactly on the rim is inside.
                if (marker != null && marker.IsValid &&
                    marker.BelongsTo(Home, OwnerId) &&
                    Vector3.Distance(marker.Position, point) <= marker.Radius)
                {
                    return true;
                }
            }
            return false;
        }

        // Owner-side harvest through the vanilla Pickable interaction.
        internal bool PickHarvest(Pickable pickable)
        {
            if (pickable == null || pickable.m_nview == null || !pickable.m_nview.IsValid() ||
                pickable.GetPicked())
            {
                return false;
            }
            // Ownership is claimed first so that the interaction below runs as the network owner
            // of the plant.
            if (!pickable.m_nview.IsOwner())
            {
                pickable.m_nview.ClaimOwnership();
            }
            // The settler's body is passed as the character doing the picking.
            var ok = pickable.Interact(_body, false, false);
            Diagnostics.Log(
                "Hearthfolk[forage]: pick " + MaterialFilters.PrefabName(pickable.gameObject) + " " +
                $"ok={ok}");
            return ok;
        }

        // Nearest huntable Character the settler is allowed to kill: not the
        // settler itself or another settler, not dead, not a player, never
        // tamed, never a boss, never an event creature.
        internal bool TryFindPrey(out Character target)
        {
            target = null;
            // One-second throttle with the same return contract as the forage and mine searches.
            if (Time.time - _lastPreyScan < 1f)
            {
                return false;
            }
            _lastPreyScan = Time.time;

            var anchors = Anchors();
            Character best = null;
            var bestDistance = float.MaxValue;
            foreach (var candidate in SceneObjectCache.Get<Character>(0.5f))
            {
                if (!IsPrey(candidate, anchors))
                {
                    continue;
                }
                var distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            target = best;
            if (best != null)
            {
                Diagnostics.Log(
                    "Hearthfolk[hunt]: prey " + MaterialFilters.PrefabName(best.gameObject) + " " +
                    $"at {bestDistance:0.0}m (anchors={anchors.Count})");
            }
            return true;
        }

        internal bool IsPrey(Character candidate)
        {
            // This overload rebuilds the anchor list on every call; the scan loop passes one list
            // to the private overload instead.
            return IsPrey(candidate, Anchors());
        }

        private bool IsPrey(Character candidate, List<WorkAnchor> anchors)
        {
            // Identity, life state, player, tamed, boss and blacklist checks run first, before any
            // area test or component lookup.
            if (candidate == null || candidate == _body || candidate.IsDead() ||
                !candidate.gameObject.activeInHierarchy ||
                candidate.IsPlayer() || candidate.IsTamed() || candidate.m_boss ||
                IsBlacklisted(candidate.gameObject.GetInstanceID()))
            {
                return false;
            }

            if (!WorkArea.Contains(candidate.transform.position, anchors))
            {
                return false;
            }

            var creatureFlag = MaterialFilters.PreyFlag(candidate.gameObject);
            // A creature with no prey flag is never hunted; otherwise the settler's Flags must
            // include that creature's bit.
            if (creatureFlag == SettlerFlags.None || (Flags & creatureFlag) == SettlerFlags.None)
            {
                return false;
            }

            // Excludes other settlers, which the earlier body comparison alone does not.
            if (candidate.GetComponent<SettlerController>() != null)
            {
                return false;
            }

            // Event/raid creatures are never hunted.
            var monster = candidate.GetComponent<MonsterAI>();
            return monster == null || !monster.IsEventCreature();
        }

        internal void BlacklistPrey(Character prey)
        {
            if (prey != null)
            {
                // Prey and forage targets are skipped for 30 seconds, longer than drops or chop
                // and mine targets.
                _targetBlacklist[prey.gameObject.GetInstanceID()] = Time.time + 30f;
            }
        }

        internal void BlacklistForageTarget(Pickable pickable)
        {
            if (pickable != null)
            {
                _targetBlacklist[pickable.gameObject.GetInstanceID()] = Time.time + 30f;
            }
        }

        internal void CollectNearbyWood()
        {
            // Same acceptance rule as FindNearestWoodDrop, without the optional extra predicate.
            CollectNearbyWhere(drop =>
                (WoodNames.Contains(drop.m_itemData.m_shared.m_name) &&
                 MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name))) ||
                TreePlantCatalog.IsSeed(drop.m_itemData));
        }

        internal void CollectNearbyOre()
        {
            CollectNearby(OreNames);
        }

        private void CollectNearby(HashSet<string> names)
        {
            CollectNearbyWhere(drop =>
                names.Contains(drop.m_itemData.m_shared.m_name) &&
                MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));
        }

        internal void CollectNearbyWhere(Func<ItemDrop, bool> accept)
        {
            // HasFreeSlot is checked only once here; the per-drop CanAddItem call below guards
            // each individual pickup.
            if (_inv == null || accept == null || !HasFreeSlot())
            {
                return;
            }

            // Uses a physics sphere on the "item" layer within CollectRadius, so it ignores the
            // scan cooldown, the blacklist and the work area.
            var mask = LayerMask.GetMask("item");
            var hits = Physics.OverlapSphere(transform.position, CollectRadius, mask);
            foreach (var hit in hits)
            {
                var attachedBody = hit.attachedRigidbody;
                // The ItemDrop is read from the attached rigidbody when there is one, otherwise
                // from the collider's own GameObject.
                var drop = attachedBody != null
                    ? attachedBody.GetComponent<ItemDrop>()
                    : hit.GetComponent<ItemDrop>();
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData == null ||
                    !accept(drop) ||
                    !_inv.CanAddItem(drop.m_itemData, 1))
                {
                    continue;
                }

                // Only one unit is taken per drop per call, so a stack of 5 needs five calls to
                // clear. The clone is added only if RemoveOne succeeded, which keeps a unit from
                // appearing in both places.
                var clone = drop.m_itemData.Clone();
                clone.m_stack = 1;
                if (drop.RemoveOne())
                {
                    _inv.AddItem(clone);
                }
            }
        }

        internal bool HasFreeSlot()
        {
            // Counts occupied stacks against grid cells: with a 4x2 grid and 8 stacks this returns
            // false even if one of those stacks could still take more.
            return _inv != null &&
                   _inv.NrOfItems() < _inv.GetWidth() * _inv.GetHeight();
        }

        // Farm cargo is tagged in the item's custom data until it is deposited.
        private const string FarmCargoKey = "hf_farm_cargo";

        /// <summary>
        /// Unlike CollectNearbyWhere, this takes the whole stack at once and fails if the whole
        /// stack does not fit.
        /// </summary>
        internal bool TryPickup(ItemDrop drop, bool farmCargo = false)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || _inv == null ||
                ZNetScene.instance == null)
            {
                return false;
            }

            var item = drop.m_itemData;
            if (!_inv.CanAddItem(item, item.m_stack))
            {
                return false;
            }

            if (!drop.m_nview.IsOwner())
            {
                drop.m_nview.ClaimOwnership();
            }

            var clone = item.Clone();
            if (farmCargo)
            {
                // The tag stays on the carried item until DepositFarmCargo removes it, which is
                // how farm cargo is told apart from other carried items.
                clone.m_customData[FarmCargoKey] = "1";
            }
            // If adding fails, the drop is left in the world, although ownership may already have
            // been claimed.
            if (!_inv.AddItem(clone))
            {
                return false;
            }

            // The world object is destroyed only after the clone is safely in the inventory.
            ZNetScene.instance.Destroy(drop.gameObject);
            return true;
        }

        internal int FarmCargoCount()
        {
            var inventory = _inv;
            // Sums stack sizes, not item entries: two tagged stacks of 3 and 5 give 8.
            return inventory == null
                ? 0
                : inventory.GetAllItems()
                    .Where(item => item != null && item.m_stack > 0 &&
                        item.m_customData != null &&
                        item.m_customData.ContainsKey(FarmCargoKey))
                    .Sum(item => item.m_stack);
        }

        internal bool DepositFarmCargo(Container storage)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null)
            {
                return false;
            }
            if (!storage.m_nview.IsOwner())
            {
                storage.m_nview.ClaimOwnership();
            }

            var inventory = storage.GetInventory();
            var moved = false;
            // ToList takes a snapshot, because MoveItemToThis changes _inv while the loop is still
            // running.
            foreach (var item in _inv.GetAllItems()
                .Where(candidate => candidate != null && candidate.m_stack > 0 &&
                    candidate.m_customData != null &&
                    candidate.m_customData.ContainsKey(FarmCargoKey))
                .ToList())
            {
                // Items that do not fit whole are skipped and keep their tag, so they still count
                // as farm cargo afterwards.
                if (inventory == null || !inventory.CanAddItem(item, item.m_stack))
                {
                    continue;
                }
                // The tag is removed before the move so the item does not arrive in the chest
                // still marked as cargo.
                item.m_customData.Remove(FarmCargoKey);
                inventory.MoveItemToThis(_inv, item);
                moved = true;
            }
            if (moved)
            {
                // Both inventories are marked changed once, after all moves, and only if anything
                // actually moved.
                inventory.Changed();
                _inv.Changed();
            }
            return moved;
        }

        internal bool HasDepositableItems()
        {
            return _inv != null && _inv.GetAllItems().Any(IsDepositable);
        }

        internal int DepositableCount()
        {
            if (_inv == null)
            {
                return 0;
            }
            var total = 0;
            foreach (var item in _inv.GetAllItems())
            {
                if (IsDepositable(item))
                {
                    // Adds stack sizes, so the total is a unit count rather than a count of item
                    // entries.
                    total += item.m_stack;
                }
            }
            return total;
        }

        internal Container ResolveStorage()
        {
            // Takes the first candidate without checking whether it has room.
            return ResolveRoleStorageCandidates().FirstOrDefault();
        }

        private Container ResolveDepositStorage()
        {
            var candidates = ResolveRoleStorageCandidates();
            // Prefers the first container that can take at least one depositable item whole, falls
            // back to the first candidate so the caller still has a destination, and returns null
            // when there are no candidates.
            return candidates.FirstOrDefault(storage => CanAcceptCarriedCargo(storage, false)) ??
                candidates.FirstOrDefault();
        }

        internal Container ResolveFarmCargoStorage()
        {
            var candidates = ResolveRoleStorageCandidates();
            // Same choice as ResolveDepositStorage, but only tagged farm cargo is tested for fit.
            return candidates.FirstOrDefault(storage => CanAcceptCarriedCargo(storage, true)) ??
                candidates.FirstOrDefault();
        }

        private List<Container> ResolveRoleStorageCandidates()
        {
            // An invalid settler gets an empty list, never null, so callers can use FirstOrDefault
            // safely.
            if (!Valid)
            {
                return new List<Container>();
            }
            var hearth = ExilesHearth.FindFor(Home, OwnerId);
            // Role storages supplied by the hearth take precedence; the single linked container is
            // used only when the hearth gives none.
            var provisioned = hearth?.ResolveRoleIntakeStorages(this) ?? new List<Container>();
            if (provisioned.Count > 0)
            {
                return provisioned;
            }
            var linked = StorageLink.Resolve(_nview.GetZDO(), this);
            return linked != null ? new List<Container> { linked } : new List<Container>();
        }

        private bool CanAcceptCarriedCargo(Container storage, bool farmCargoOnly)
        {
            var inventory = storage != null ? storage.GetInventory() : null;
            if (inventory == null || _inv == null)
            {
                return false;
            }
            foreach (var item in _inv.GetAllItems())
            {
                var isFarmCargo = item != null && item.m_stack > 0 &&
                    item.m_customData != null && item.m_customData.ContainsKey(FarmCargoKey);
                // farmCargoOnly tests only tagged items; otherwise IsDepositable decides. It
                // returns true on the first item that fits with its full stack.
                if (farmCargoOnly ? isFarmCargo : IsDepositable(item))
                {
                    if (inventory.CanAddItem(item, item.m_stack))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal List<Container> ResolveIntakeStorages()
        {
            if (!Valid)
            {
                return new List<Container>();
            }
            var hearth = ExilesHearth.FindFor(Home, OwnerId);
            // Same fallback order as ResolveRoleStorageCandidates, but it asks the hearth for its
            // general intake storages instead of the role-specific ones.
            var provisioned = hearth?.ResolveIntakeStorages(this) ?? new List<Container>();
            if (provisioned.Count > 0)
            {
                return provisioned;
            }
            var linked = StorageLink.Resolve(_nview.GetZDO(), this);
            return linked != null ? new List<Container> { linked } : new List<Container>();
        }

        internal int InventoryItemCount(string sharedName)
        {
            if (_inv == null || string.IsNullOrEmpty(sharedName))
            {
                return 0;
            }
            var total = 0;
            foreach (var item in _inv.GetAllItems())
            {
                // Matches m_shared.m_name exactly and adds up all stacks, so two stacks of 10 and
                // 4 give 14.
                if (item != null && item.m_shared.m_name == sharedName)
                {
                    total += item.m_stack;
                }
            }
            return total;
        }
    }
}
