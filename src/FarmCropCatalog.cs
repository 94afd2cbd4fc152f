/*
 * Builds a cached list of crops that settlers can farm, drawn from the Cultivator's build pieces
 * and from respawning forage pickables among the scene prefabs. Every public helper goes through
 * All(), which rebuilds the shared list whenever the ObjectDB or ZNetScene instance changes or the
 * list is empty. Crops whose drops are each other's seeds share one permission key, and all
 * permission and stock-target settings are keyed by it. Settings live in semicolon-separated
 * strings that the helpers parse, change and return as new strings, with "*" meaning every crop
 * and "-" meaning none.
 */
#region Using Statements
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
#endregion
namespace Hearthfolk
{
    internal sealed class FarmCrop
    {
        /// <summary>
        /// Plant piece or wild prefab name; Find and PermissionKey match on it ordinally.
        /// </summary>
        internal string PlantPrefabName;
        internal GameObject PlantPrefab;
        internal string SeedSharedName;
        internal string SeedPrefabName;
        internal string DisplayName;
        /// <summary>
        /// At least 0.45 for cultivated crops; wild crops get 1.25 for berries and 0.55 otherwise.
        /// </summary>
        internal float GrowRadius;
        /// <summary>
        /// Largest pickable amount across the mature variants, never below 1.
        /// </summary>
        internal int YieldAmount = 1;
        /// <summary>
        /// Names are stored after CleanPrefabName, so "(Clone)" instances match by plain lookup.
        /// </summary>
        internal readonly HashSet<string> MaturePrefabNames = new HashSet<string>();
        internal readonly HashSet<string> DropPrefabNames = new HashSet<string>();
        internal readonly HashSet<string> DropSharedNames = new HashSet<string>();
        internal bool IsWildRenewable;
    }

    /// <summary>
    /// The catalog list is shared: All() returns the same instance it clears and refills, so a held
    /// reference changes on the next rebuild.
    /// </summary>
    internal static class FarmCropCatalog
    {
        private static readonly List<FarmCrop> Cache = new List<FarmCrop>();
        private static ObjectDB _cachedObjectDb;
        private static ZNetScene _cachedZNetScene;

        internal static IReadOnlyList<FarmCrop> All()
        {
            // Before ObjectDB exists this returns whatever the list holds, which may be empty or
            // left from a previous ObjectDB.
            if (ObjectDB.instance == null)
                return Cache;
            // A rebuild that finds no crops leaves Count at 0, so the next call rebuilds again.
            if (_cachedObjectDb == ObjectDB.instance && _cachedZNetScene == ZNetScene.instance && Cache.Count > 0)
                return Cache;
            _cachedObjectDb = ObjectDB.instance;
            _cachedZNetScene = ZNetScene.instance;
            Cache.Clear();

            var cultivator = ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
            // Without a Cultivator the piece list is empty and only wild renewables are added.
            var pieces = cultivator?.m_itemData?.m_shared?.m_buildPieces?.m_pieces ?? new List<GameObject>();
            foreach (GameObject piecePrefab in pieces)
            {
                Plant plant = piecePrefab != null ? piecePrefab.GetComponent<Plant>() : null;
                Piece piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
                // The seed is the first requirement with an item and a positive amount; a piece
                // without one is skipped.
                Piece.Requirement resource = piece?.m_resources?.FirstOrDefault(requirement => requirement?.m_resItem != null && requirement.m_amount > 0);
                if (plant == null || piece == null || resource == null || plant.m_grownPrefabs == null)
                    continue;

                // Grown variants without a Pickable anywhere in their hierarchy are ignored, and a
                // piece with none left is skipped.
                List<GameObject> mature = plant.m_grownPrefabs
                    .Where(grown => grown != null && grown.GetComponentInChildren<Pickable>(true) != null)
                    .ToList();
                if (mature.Count == 0)
                    continue;

                FarmCrop crop = new FarmCrop
                {
                    PlantPrefabName = piecePrefab.name,
                    PlantPrefab = piecePrefab,
                    SeedSharedName = resource.m_resItem.m_itemData.m_shared.m_name,
                    SeedPrefabName = resource.m_resItem.gameObject.name,
                    GrowRadius = Mathf.Max(0.45f, plant.m_growRadius)
                };
                foreach (GameObject grown in mature)
                {
                    crop.MaturePrefabNames.Add(CleanPrefabName(grown.name));
                    Pickable pickable = grown.GetComponentInChildren<Pickable>(true);
                    if (pickable?.m_itemPrefab != null)
                    {
                        // With variants yielding 0 and 3, YieldAmount becomes 3; a 0 amount counts
                        // as 1.
                        crop.YieldAmount = Mathf.Max(crop.YieldAmount, Mathf.Max(1, pickable.m_amount));
                        crop.DropPrefabNames.Add(CleanPrefabName(pickable.m_itemPrefab.name));
                        string dropShared = pickable.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                        if (!string.IsNullOrEmpty(dropShared))
                            crop.DropSharedNames.Add(dropShared);
                        // The first dropped item names the crop, for example "CarrotSeeds" becomes
                        // "Carrot seeds".
                        if (string.IsNullOrEmpty(crop.DisplayName))
                            crop.DisplayName = FriendlyName(pickable.m_itemPrefab.name);
                    }
                }
                // With no usable drop the piece name is used instead, for example "sapling_turnip"
                // becomes "Turnip".
                if (string.IsNullOrEmpty(crop.DisplayName))
                    crop.DisplayName = FriendlyName(piecePrefab.name);
                Cache.Add(crop);
            }

            // Wild entries are appended before sorting, so the final order is case-insensitive by
            // display name across both kinds.
            AddWildRenewables();
            Cache.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase));
            return Cache;
        }

        /// <summary>
        /// Adds respawning pickables that carry no Plant component and are classified as berries,
        /// mushrooms or herbs by MaterialFilters.ForageFlag.
        /// </summary>
        private static void AddWildRenewables()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene?.m_prefabs == null)
                return;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Pickable pickable = prefab != null ? prefab.GetComponentInChildren<Pickable>(true) : null;
                GameObject item = pickable?.m_itemPrefab;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                string sharedName = drop?.m_itemData?.m_shared?.m_name;
                if (pickable == null || drop == null || pickable.m_respawnTimeMinutes <= 0f || prefab.GetComponentInChildren<Plant>(true) != null || string.IsNullOrEmpty(sharedName))
                    continue;
                SettlerFlags family = MaterialFilters.ForageFlag(prefab);
                if (family != SettlerFlags.Berries && family != SettlerFlags.Mushrooms && family != SettlerFlags.Herbs)
                    continue;
                // Only one wild entry per dropped item is kept; the first matching prefab in scene
                // order wins.
                if (Cache.Any(existing => existing.IsWildRenewable && existing.SeedSharedName == sharedName))
                    continue;

                // For wild crops the dropped item also serves as the seed, so SeedSharedName and
                // the drop names coincide.
                FarmCrop crop = new FarmCrop
                {
                    PlantPrefabName = prefab.name,
                    PlantPrefab = prefab,
                    SeedSharedName = sharedName,
                    SeedPrefabName = item.name,
                    DisplayName = FriendlyName(item.name),
                    GrowRadius = family == SettlerFlags.Berries ? 1.25f : 0.55f,
                    YieldAmount = Mathf.Max(1, pickable.m_amount),
                    IsWildRenewable = true
                };
                // Both the root prefab name and the name of the object holding the Pickable are
                // recorded, so either one matches.
                crop.MaturePrefabNames.Add(CleanPrefabName(prefab.name));
                crop.MaturePrefabNames.Add(CleanPrefabName(pickable.gameObject.name));
                crop.DropPrefabNames.Add(CleanPrefabName(item.name));
                crop.DropSharedNames.Add(sharedName);
                Cache.Add(crop);
            }
        }

        /// <summary>
        /// Exact ordinal match on the plant prefab name; returns null when nothing matches.
        /// </summary>
        internal static FarmCrop Find(string plantPrefabName)
        {
            return All().FirstOrDefault(crop => crop.PlantPrefabName == plantPrefabName);
        }

        /// <summary>
        /// Finds the crop that A's harvest plants and whose harvest replants A, for example A drops
        /// B's seed and B drops A's seed; the first such match in display-name order is returned.
        /// </summary>
        internal static FarmCrop CyclePartner(FarmCrop crop)
        {
            if (crop == null)
                return null;
            string seedPrefab = CleanPrefabName(crop.SeedPrefabName);
            return All().FirstOrDefault(candidate =>
                candidate != null
                && candidate != crop
                && crop.DropPrefabNames.Contains(CleanPrefabName(candidate.SeedPrefabName))
                && candidate.DropPrefabNames.Contains(seedPrefab)
                && candidate.PlantPrefabName != crop.PlantPrefabName);
        }

        /// <summary>
        /// True when the candidate is the configured crop itself or its cycle partner.
        /// </summary>
        internal static bool IsCycleCrop(FarmCrop configured, FarmCrop candidate)
        {
            if (configured == null || candidate == null)
                return false;
            return configured.PlantPrefabName == candidate.PlantPrefabName
                || CyclePartner(configured)?.PlantPrefabName == candidate.PlantPrefabName;
        }

        /// <summary>
        /// Both partners resolve to the ordinally smaller plant prefab name, for example
        /// "sapling_a" and "sapling_b" both give "sapling_a"; a crop without a partner keys on its
        /// own name, and null gives an empty string.
        /// </summary>
        internal static string PermissionKey(FarmCrop crop)
        {
            if (crop == null)
                return string.Empty;
            FarmCrop partner = CyclePartner(crop);
            return partner != null && string.CompareOrdinal(crop.PlantPrefabName, partner.PlantPrefabName) > 0
                ? partner.PlantPrefabName
                : crop.PlantPrefabName;
        }

        /// <summary>
        /// Keeps one crop per permission key, preferring display names without "seed", then shorter
        /// names, then alphabetical order, so "Carrot" beats "Carrot seeds"; the options themselves
        /// are sorted by display name.
        /// </summary>
        internal static List<FarmCrop> PermissionOptions()
        {
            return All()
                .Where(crop => crop != null && !string.IsNullOrEmpty(PermissionKey(crop)))
                .GroupBy(PermissionKey, StringComparer.Ordinal)
                .Select(group => group.OrderBy(crop => crop.DisplayName?.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                    .ThenBy(crop => crop.DisplayName?.Length ?? int.MaxValue)
                    .ThenBy(crop => crop.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .First())
                .OrderBy(crop => crop.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A null crop yields an empty key, which no option carries, so the result is null.
        /// </summary>
        internal static FarmCrop PermissionRepresentative(FarmCrop crop)
        {
            string key = PermissionKey(crop);
            return PermissionOptions().FirstOrDefault(option => PermissionKey(option) == key);
        }

        internal static bool PermissionEnabled(string serialized, FarmCrop crop)
        {
            if (crop == null)
                return false;
            // "*" (or null, as NormalizePermissions reads it) enables every crop, including crops
            // added to the catalog after the string was saved.
            if (serialized == null || serialized == AllPermissionsToken)
                return true;
            // Keys that are no longer in the catalog are simply ignored; "-" parses as an ordinary
            // entry, so it enables nothing unless some key equals it.
            string key = PermissionKey(crop);
            return ParsePermissions(serialized).Contains(key);
        }

        internal static string TogglePermission(string serialized, FarmCrop crop)
        {
            string key = PermissionKey(crop);
            // A null crop yields an empty key, and the string is only normalized.
            if (string.IsNullOrEmpty(key))
                return NormalizePermissions(serialized);
            HashSet<string> known = new HashSet<string>(PermissionOptions().Select(PermissionKey), StringComparer.Ordinal);
            // Toggling from "*" (or null) first expands it to the explicit set of known keys, so
            // turning one crop off leaves all the others on.
            HashSet<string> enabled = serialized == null || serialized == AllPermissionsToken
                ? new HashSet<string>(known, StringComparer.Ordinal)
                : ParsePermissions(serialized);
            // Remove returns false when the key is absent, so the same call switches the key
            // either way.
            if (!enabled.Remove(key))
                enabled.Add(key);
            // With known keys {a, b}, toggling a from "*" gives "b", and toggling a again gives
            // back "*".
            return SerializePermissions(enabled, known);
        }

        internal static string NormalizePermissions(string serialized)
        {
            if (serialized == null || serialized == AllPermissionsToken)
                return AllPermissionsToken;
            HashSet<string> known = new HashSet<string>(PermissionOptions().Select(PermissionKey), StringComparer.Ordinal);
            HashSet<string> enabled = ParsePermissions(serialized);
            // Drops saved keys that no longer belong to the catalog; if the catalog is empty, any
            // explicit list becomes "-".
            enabled.IntersectWith(known);
            return SerializePermissions(enabled, known);
        }

        /// <summary>
        /// Entries are trimmed and compared ordinally; duplicates collapse into one entry.
        /// </summary>
        private static HashSet<string> ParsePermissions(string serialized)
        {
            return new HashSet<string>(
                (serialized ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Trim())
                    .Where(value => !string.IsNullOrEmpty(value)),
                StringComparer.Ordinal);
        }

        private static string SerializePermissions(HashSet<string> enabled, HashSet<string> known)
        {
            // Collapses to "*" only when at least one key is known and all of them are enabled;
            // otherwise unknown keys are dropped and an empty result becomes "-".
            if (known.Count > 0 && known.All(enabled.Contains))
                return AllPermissionsToken;
            string serialized = string.Join(";", enabled.Where(known.Contains).OrderBy(value => value, StringComparer.Ordinal));
            return string.IsNullOrEmpty(serialized) ? NoPermissionsToken : serialized;
        }

        /// <summary>
        /// 0 means no target is set; unlike the setters, this does not check whether the key is
        /// still in the catalog.
        /// </summary>
        internal static int StockTarget(string serialized, FarmCrop crop)
        {
            string key = PermissionKey(crop);
            return !string.IsNullOrEmpty(key) && ParseStockTargets(serialized).TryGetValue(key, out int target) ? target : 0;
        }

        internal static string SetStockTarget(string serialized, FarmCrop crop, int target)
        {
            string key = PermissionKey(crop);
            HashSet<string> known = new HashSet<string>(PermissionOptions().Select(PermissionKey), StringComparer.Ordinal);
            Dictionary<string, int> targets = ParseStockTargets(serialized)
                .Where(pair => known.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // A target of 0 or less removes the entry, and large values are clamped, so 25000 is
            // stored as 10000; entries for keys no longer in the catalog are dropped.
            if (known.Contains(key) && target > 0)
                targets[key] = Mathf.Clamp(target, 1, 10000);
            else
                targets.Remove(key);
            return SerializeStockTargets(targets);
        }

        internal static string NormalizeStockTargets(string serialized)
        {
            HashSet<string> known = new HashSet<string>(PermissionOptions().Select(PermissionKey), StringComparer.Ordinal);
            return SerializeStockTargets(ParseStockTargets(serialized)
                .Where(pair => known.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => Mathf.Clamp(pair.Value, 1, 10000), StringComparer.Ordinal));
        }

        private static Dictionary<string, int> ParseStockTargets(string serialized)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string entry in (serialized ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the last '=' means an entry with an empty key is rejected, and
                // unparsable or non-positive values are skipped; for a repeated key the later
                // entry wins.
                int equals = entry.LastIndexOf('=');
                if (equals <= 0 || !int.TryParse(entry.Substring(equals + 1), out int target) || target <= 0)
                    continue;
                result[entry.Substring(0, equals)] = Mathf.Clamp(target, 1, 10000);
            }
            return result;
        }

        private static string SerializeStockTargets(Dictionary<string, int> targets)
        {
            // An empty map serializes to an empty string rather than "-", and keys are written in
            // ordinal order.
            return string.Join(";", targets.Where(pair => pair.Value > 0).OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"{pair.Key}={pair.Value}"));
        }

        /// <summary>
        /// A null player sees every crop; otherwise a crop is listed only when the player knows its
        /// seed item, and for wild crops that item is the harvest itself.
        /// </summary>
        internal static List<FarmCrop> AvailableTo(Player player)
        {
            return All().Where(crop => player == null || player.IsKnownMaterial(crop.SeedSharedName)).ToList();
        }

        /// <summary>
        /// Only planted crops count, so a mature wild pickable returns false; the name is cleaned
        /// first, so clone instances match.
        /// </summary>
        internal static bool IsCultivated(string prefabName)
        {
            string clean = CleanPrefabName(prefabName);
            if (string.IsNullOrEmpty(clean))
                return false;
            foreach (FarmCrop crop in All())
            {
                if (!crop.IsWildRenewable && crop.MaturePrefabNames.Contains(clean))
                    return true;
            }
            return false;
        }

        internal const string AllPermissionsToken = "*";
        internal const string NoPermissionsToken = "-";

        /// <summary>
        /// Removes every "(Clone)" occurrence and trims; null or empty input gives an empty string.
        /// </summary>
        internal static string CleanPrefabName(string name)
        {
            return string.IsNullOrEmpty(name) ? string.Empty : name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// For example "Pickable_BlueberryBush" loses its prefix, gains a space before the inner
        /// capital and becomes "Blueberry bush"; only the first matching prefix is removed.
        /// </summary>
        internal static string FriendlyName(string raw)
        {
            raw = CleanPrefabName(raw);
            if (string.IsNullOrEmpty(raw))
                return "Unknown crop";
            foreach (string prefix in new[] { "piece_", "sapling_", "Pickable_" })
            {
                if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring(prefix.Length);
                    break;
                }
            }
            StringBuilder builder = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '_' || c == '-')
                {
                    builder.Append(' ');
                    continue;
                }
                // A space goes in only where lowercase meets uppercase, so a run of capitals such
                // as "XYZ" stays joined.
                if (i > 0 && char.IsUpper(c) && raw[i - 1] != '_' && !char.IsUpper(raw[i - 1]))
                    builder.Append(' ');
                builder.Append(c);
            }
            string clean = builder.ToString().Trim().ToLowerInvariant();
            return clean.Length == 0 ? "Unknown crop" : char.ToUpperInvariant(clean[0]) + clean.Substring(1);
        }
    }
}
