/*
 * Reaches an optional drawer-storage mod entirely through reflection so settlers can put items
 * into its drawers and take supplies out. EnsureApi resolves the API type, the nested drawer type
 * and its members, at most once per RetryInterval; any failure goes through ResetForRetry.
 * FindTargets lists drawers around a settler's home, wraps each in a Target, keeps those IsManaged
 * accepts, and caches the list per settler for 0.75 seconds. CanStore, FindSupply, SupplyCount,
 * CanReach, Deposit and Withdraw build on those targets. A Target reads contents from the drawer's
 * ZDO and changes them only through the drawer's reflected Add and Remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Hearthfolk
{
    // Optional ItemDrawers integration without a project reference. Each drawer
    // stores exactly one item type, so these adapters only accept items that
    // match a drawer's prefab and quality. Every persistent mutation stays owned
    // by the drawer's own API.
    internal static class ItemDrawerBridge
    {
        /// <summary>
        /// A per-settler snapshot. It is reused only before Until, and only while the settler's
        /// home and work radius still match the values it was built with.
        /// </summary>
        private sealed class TargetCache
        {
            internal float Until;
            internal Vector3 Home;
            internal float Radius;
            internal List<Target> Targets;
        }

        /// <summary>
        /// An assembly-qualified name lets Type.GetType find the type in the loaded mod assembly
        /// with no compile-time reference. The lookup yields null when that assembly is absent.
        /// </summary>
        private const string ApiTypeName = "API.ItemDrawers_API, kg_ItemDrawers";
        /// <summary>
        /// Seconds between reflection lookup attempts after a miss or failure.
        /// </summary>
        private const float RetryInterval = 10f;

        /// <summary>
        /// Keyed by the settler's Unity instance ID. Entries are overwritten on refresh and only
        /// cleared all at once by ResetForRetry.
        /// </summary>
        private static readonly Dictionary<int, TargetCache> TargetCaches = new Dictionary<int, TargetCache>();
        private static Type _apiType, _drawerType, _drawerComponentType;
        private static MethodInfo _allInRange, _add, _remove;
        private static FieldInfo _view, _prefab, _amount, _quality;
        private static float _retryAt;
        private static bool _loggedAvailable;

        internal sealed class Target
        {
            private readonly object _drawer;
            private readonly GameObject _physicalObject;
            internal Target(object drawer, ZNetView view)
            {
                _drawer = drawer;
                View = view;
                // The Piece on the view or one of its parents is preferred, so position and
                // activity checks use the whole placed piece. Otherwise the view's own object is
                // used.
                Piece piece = view ? view.GetComponent<Piece>() ?? view.GetComponentInParent<Piece>() : null;
                _physicalObject = piece ? piece.gameObject : view ? view.gameObject : null;
            }

            internal ZNetView View { get; }
            internal GameObject GameObject { get { return _physicalObject; } }
            internal Vector3 Position { get { return _physicalObject ? _physicalObject.transform.position : Vector3.zero; } }
            /// <summary>
            /// These read the drawer's synced ZDO keys directly. When the target is invalid they
            /// return defaults: an empty prefab, 0 items, quality 1.
            /// </summary>
            internal string Prefab { get { return IsValid ? View.GetZDO().GetString("Prefab", string.Empty) : string.Empty; } }
            internal int Amount { get { return IsValid ? View.GetZDO().GetInt("Amount", 0) : 0; } }
            internal int Quality { get { return IsValid ? View.GetZDO().GetInt("Quality", 1) : 1; } }
            internal bool IsValid
            {
                // Unity's overloaded boolean checks also treat destroyed views and objects as
                // invalid, and an inactive piece is rejected too.
                get { return _drawer != null && View && View.IsValid() && GameObject && GameObject.activeInHierarchy; }
            }

            internal bool Matches(string prefab, int quality)
            {
                // The item quality is raised to at least 1 before comparing, so quality 0 matches
                // a drawer at quality 1.
                return IsValid && !string.IsNullOrEmpty(prefab) && Prefab == prefab
                    && Quality == Mathf.Max(1, quality);
            }

            internal bool Add(int amount, int quality)
            {
                // A true result means only that the reflected Add returned without throwing.
                if (!IsValid || amount <= 0 || _add == null) return false;
                try
                {
                    _add.Invoke(_drawer, new object[] { amount, Mathf.Max(1, quality) });
                    return true;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Hearthfolk: ItemDrawers deposit RPC failed: " + Unwrap(e).Message);
                    return false;
                }
            }

            internal bool Holds(string sharedName)
            {
                ItemDrop.ItemData template = ItemTemplate();
                // An empty drawer never counts as holding an item, even if its prefab key is still
                // set.
                return Amount > 0 && template != null && template.m_shared.m_name == sharedName;
            }

            internal ItemDrop.ItemData ItemTemplate()
            {
                if (!IsValid || string.IsNullOrEmpty(Prefab) || !ObjectDB.instance) return null;
                // The null-conditional chain returns null when the prefab is not registered or has
                // no ItemDrop.
                return ObjectDB.instance.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            }

            internal bool Remove(int amount)
            {
                if (!IsValid || amount <= 0 || _remove == null) return false;
                try
                {
                    // The amount is clamped to what the drawer holds: asking for 50 from a drawer
                    // with 20 removes 20 and still returns true.
                    int removable = Mathf.Min(amount, Amount);
                    if (removable <= 0) return false;
                    _remove.Invoke(_drawer, new object[] { removable });
                    return true;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Hearthfolk: ItemDrawers withdrawal RPC failed: " + Unwrap(e).Message);
                    return false;
                }
            }
        }

        internal static List<Target> FindTargets(SettlerController settler)
        {
            List<Target> targets = new List<Target>();
            if (!settler || !EnsureApi()) return targets;
            int settlerId = settler.GetInstanceID();
            TargetCache cache;
            // The cache is used only if it has not expired, the home moved less than 0.1 units
            // (squared distance under 0.01) and the radius is unchanged. Cached targets are
            // filtered again by IsManaged because drawers can vanish or lose access within the
            // window.
            if (TargetCaches.TryGetValue(settlerId, out cache)
                && Time.realtimeSinceStartup < cache.Until
                && Vector3.SqrMagnitude(cache.Home - settler.Home) < 0.01f
                && Mathf.Approximately(cache.Radius, settler.WorkRadius))
                return cache.Targets.Where(target => IsManaged(settler, target)).ToList();
            try
            {
                // AllDrawersInRange is static and takes the home and radius; its result is only
                // treated as an IEnumerable of drawer objects.
                IEnumerable source = _allInRange.Invoke(null, new object[] { settler.Home, settler.WorkRadius }) as IEnumerable;
                if (source == null) return targets;
                foreach (object drawer in source)
                {
                    // The view comes from the first ZNetView-typed field EnsureApi found on the
                    // drawer type. A null drawer yields an invalid Target, which IsManaged
                    // rejects.
                    ZNetView view = drawer != null ? _view.GetValue(drawer) as ZNetView : null;
                    Target target = new Target(drawer, view);
                    if (!IsManaged(settler, target)) continue;
                    targets.Add(target);
                }
                // The cache holds its own copy, so callers changing the returned list do not alter
                // it.
                TargetCaches[settlerId] = new TargetCache
                {
                    Until = Time.realtimeSinceStartup + 0.75f,
                    Home = settler.Home,
                    Radius = settler.WorkRadius,
                    Targets = new List<Target>(targets)
                };
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Hearthfolk: ItemDrawers discovery failed: " + Unwrap(e).Message);
                // Any discovery failure drops all reflected members and caches and postpones the
                // next attempt by RetryInterval.
                ResetForRetry();
            }
            return targets;
        }

        internal static bool CanStore(ItemDrop.ItemData item, Target target)
        {
            // The drawer records only prefab, quality and amount, so equipped, empty or
            // prefab-less items, and items carrying any custom data, are refused.
            if (item == null || target == null || item.m_dropPrefab == null || item.m_stack <= 0
                || item.m_equipped || (item.m_customData != null && item.m_customData.Count > 0))
                return false;
            return target.Matches(item.m_dropPrefab.name, item.m_quality);
        }

        internal static bool HasSupply(SettlerController settler, string sharedName)
            => FindSupply(settler, sharedName) != null;

        internal static int SupplyCount(SettlerController settler, string sharedName)
        {
            // Both supply queries require _remove, because without it nothing can be withdrawn.
            // Example: two matching drawers holding 30 and 12 give 42.
            if (!settler || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null)
                return 0;
            return FindTargets(settler).Where(target => target.Holds(sharedName))
                .Sum(target => Mathf.Max(0, target.Amount));
        }

        internal static Target FindSupply(SettlerController settler, string sharedName)
        {
            if (!settler || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null)
                return null;
            Target best = null;
            float bestDistance = float.MaxValue;
            foreach (Target target in FindTargets(settler))
            {
                if (!target.Holds(sharedName)) continue;
                float targetDistance = settler.DistanceTo(target.Position);
                // The strict comparison keeps the first-found drawer on equal distances.
                if (targetDistance < bestDistance) { best = target; bestDistance = targetDistance; }
            }
            return best;
        }

        internal static bool CanReach(SettlerController settler, Target target, float reach)
        {
            if (!settler || target == null || !target.IsValid || _drawerComponentType == null)
                return false;

            // Sight runs from roughly head height on the settler to a point 0.75 above the
            // drawer's pivot, before the collider search below may move that point closer.
            Vector3 eye = settler.Position + Vector3.up * 1.05f;
            Vector3 targetPoint = target.Position + Vector3.up * 0.75f;
            float distance = Vector3.Distance(eye, targetPoint);
            // Distance is taken to the nearest solid collider, since a large drawer's pivot can be
            // farther than its face; inactive children are left out.
            foreach (Collider collider in target.GameObject.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                Vector3 closest = collider.ClosestPoint(eye);
                float candidate = Vector3.Distance(eye, closest);
                if (candidate < distance) { targetPoint = closest; distance = candidate; }
            }
            // Reach is checked against the nearest solid surface found, not the pivot.
            if (distance > reach) return false;

            Vector3 delta = targetPoint - eye;
            float rayDistance = delta.magnitude;
            // Within 5 cm counts as reachable with no raycast, which also avoids normalizing a
            // near-zero vector.
            if (rayDistance <= 0.05f) return true;
            // Hits are sorted nearest first. Characters, parts of the target piece, objects
            // containing it and any drawer component are skipped, so neighbouring drawers do not
            // block. Any other hit blocks the trade.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, delta / rayDistance,
                rayDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
            {
                Transform hitTransform = hit.collider != null ? hit.collider.transform : null;
                if (hitTransform == null || hitTransform.GetComponentInParent<Character>() != null
                    || hitTransform.IsChildOf(target.GameObject.transform)
                    || target.GameObject.transform.IsChildOf(hitTransform)
                    || hitTransform.GetComponentInParent(_drawerComponentType) != null) continue;
                // Never trade through a visible obstruction.
                return false;
            }
            return true;
        }

        internal static int Deposit(Inventory inventory, Target target, string sharedName,
            string prefabName, int quality, int requested)
        {
            if (inventory == null || target == null || requested <= 0 || string.IsNullOrEmpty(sharedName)
                || string.IsNullOrEmpty(prefabName) || !target.Matches(prefabName, quality)) return 0;
            // Only a stack carrying exactly one custom-data key, hf_sort_cargo, and matching name,
            // prefab and quality is taken, so other inventory items are never deposited.
            ItemDrop.ItemData candidate = inventory.GetAllItems().FirstOrDefault(item => item != null
                && !item.m_equipped && item.m_stack > 0 && item.m_shared.m_name == sharedName
                && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName && item.m_quality == quality
                && item.m_customData != null && item.m_customData.Count == 1
                && item.m_customData.ContainsKey("hf_sort_cargo"));
            if (candidate == null) return 0;
            // Example: requesting 50 from a stack of 20 deposits 20.
            int count = Mathf.Min(requested, candidate.m_stack);
            // The copy is made before removal and sized to the moved count; it is what returns to
            // the inventory if the drawer's Add fails.
            ItemDrop.ItemData removed = candidate.Clone();
            removed.m_stack = count;
            if (!inventory.RemoveItem(candidate, count)) return 0;
            if (!target.Add(count, quality))
            {
                // A failed deposit gives the settler the same items back.
                inventory.AddItem(removed);
                inventory.Changed();
                return 0;
            }
            inventory.Changed();
            Diagnostics.Log(string.Format("Hearthfolk[itemdrawers]: deposited {0} x {1} quality={2}",
                count, prefabName, quality));
            return count;
        }

        internal static int Withdraw(Inventory inventory, Target target, string sharedName, int requested)
        {
            ItemDrop.ItemData template = target?.ItemTemplate();
            if (inventory == null || template == null || requested <= 0 || target.Amount <= 0
                || template.m_shared.m_name != sharedName) return 0;
            ItemDrop.ItemData prototype = template.Clone();
            prototype.m_quality = Mathf.Max(1, target.Quality);
            prototype.m_durability = prototype.GetMaxDurability();
            prototype.m_equipped = false;

            // Free space is room in existing partial stacks plus empty slots times the max stack.
            // Example: 5 spare in one stack plus 2 empty slots at 50 each gives 105.
            int freeSpace = inventory.FindFreeStackSpace(sharedName, prototype.m_worldLevel)
                + inventory.GetEmptySlots() * prototype.m_shared.m_maxStackSize;
            int count = Mathf.Min(requested, Mathf.Min(target.Amount, freeSpace));
            if (count <= 0 || !inventory.CanAddItem(prototype, count)) return 0;

            prototype.m_stack = count;
            // The drawer is emptied first; if the inventory then refuses the item, the same count
            // is added back to the drawer.
            if (!target.Remove(count)) return 0;
            if (!inventory.AddItem(prototype))
            {
                target.Add(count, prototype.m_quality);
                return 0;
            }
            inventory.Changed();
            Diagnostics.Log(string.Format("Hearthfolk[itemdrawers]: withdrew {0} x {1} quality={2}",
                count, target.Prefab, prototype.m_quality));
            return count;
        }

        private static bool IsManaged(SettlerController settler, Target target)
        {
            // A drawer is managed when it is valid, within WorkRadius of home by straight 3D
            // distance, passes a ward access check without flashing the ward, and belongs to a
            // player-placed piece.
            if (target == null || !target.IsValid || Vector3.Distance(target.Position, settler.Home) > settler.WorkRadius
                || !PrivateArea.CheckAccess(target.Position, 0f, false, false)) return false;
            Piece piece = target.View.GetComponent<Piece>() ?? target.View.GetComponentInParent<Piece>();
            return piece && piece.IsPlacedByPlayer();
        }

        private static bool EnsureApi()
        {
            // The fast path does not require _remove. Without it deposits still work, while supply
            // lookups, which check _remove themselves, stay off.
            if (_apiType != null && _drawerType != null && _drawerComponentType != null
                && _allInRange != null && _add != null
                && _view != null) return true;
            // Lookups are throttled so a missing mod costs at most one reflection attempt per
            // RetryInterval.
            if (Time.realtimeSinceStartup < _retryAt) return false;
            _retryAt = Time.realtimeSinceStartup + RetryInterval;
            try
            {
                _apiType = Type.GetType(ApiTypeName, false);
                _drawerType = _apiType?.GetNestedType("Drawer", BindingFlags.Public | BindingFlags.NonPublic);
                _drawerComponentType = Type.GetType("kg_ItemDrawers.DrawerComponent, kg_ItemDrawers", false);
                _allInRange = _apiType?.GetMethod("AllDrawersInRange", BindingFlags.Public | BindingFlags.Static);
                _add = _drawerType?.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
                _remove = _drawerType?.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
                // The view field is found by its type rather than by name.
                _view = _drawerType?.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(field => typeof(ZNetView).IsAssignableFrom(field.FieldType));
                _prefab = _drawerType?.GetField("Prefab", BindingFlags.Public | BindingFlags.Instance);
                _amount = _drawerType?.GetField("Amount", BindingFlags.Public | BindingFlags.Instance);
                _quality = _drawerType?.GetField("Quality", BindingFlags.Public | BindingFlags.Instance);
                if (_apiType == null || _drawerType == null || _drawerComponentType == null || _allInRange == null || _add == null
                    || _view == null || _prefab == null || _amount == null || _quality == null)
                {
                    ResetForRetry();
                    return false;
                }
                // Logged once per session. The message says whether withdrawal (Remove) is
                // available.
                if (!_loggedAvailable)
                {
                    _loggedAvailable = true;
                    Jotunn.Logger.LogInfo(_remove != null
                        ? "Hearthfolk: compatible ItemDrawers API detected; sorting and supply access enabled."
                        : "Hearthfolk: compatible ItemDrawers API detected; caretaker sorting enabled.");
                }
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Hearthfolk: ItemDrawers API initialization failed: " + Unwrap(e).Message);
                ResetForRetry();
                return false;
            }
        }

        private static void ResetForRetry()
        {
            _apiType = null; _drawerType = null; _drawerComponentType = null; _allInRange = null;
            _add = null; _remove = null; _view = null; _prefab = null; _amount = null; _quality = null;
            TargetCaches.Clear();
            _retryAt = Time.realtimeSinceStartup + RetryInterval;
        }

        /// <summary>
        /// Reflected Invoke wraps a thrown exception in TargetInvocationException, so the inner one
        /// is logged when present.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            TargetInvocationException target = exception as TargetInvocationException;
            return target == null || target.InnerException == null ? exception : target.InnerException;
        }
    }
}
