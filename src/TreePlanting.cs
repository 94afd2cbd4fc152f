/*
 * Builds and caches a table of tree saplings from the Cultivator's build pieces. Each entry pairs
 * a sapling's Plant prefab with its seed item and with every prefab name its grown trees and
 * stumps can carry. The table is used to recognise a tree or a seed, to pick a sapling the settler
 * carries seeds for, to search a fixed ring pattern around a site for a free planting spot, and to
 * spawn a sapling there. Spawned saplings are flagged in their ZDO, and a prefix on
 * Plant.UpdateHealth uses that flag to drop the cultivated-ground requirement before each health
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// Describes one sapling entry. GrowRadius is at least 0.5. TreeFlag combines the flags of all
    /// grown trees. GrownPrefabNames holds cleaned names used to match trees and stumps.
    /// </summary>
    internal sealed class TreePlanting
    {
        internal string PlantPrefabName;
        internal GameObject PlantPrefab;
        internal string SeedSharedName;
        internal string SeedPrefabName;
        internal float GrowRadius;
        internal SettlerFlags TreeFlag;
        internal readonly HashSet<string> GrownPrefabNames = new HashSet<string>();
    }

    /// <summary>
    /// Valheim couples each sapling recipe to one seed item and one Plant prefab.
    /// Derive the seed/tree table from the shared Cultivator catalogue so it stays in sync
    /// with game updates.
    /// </summary>
    internal static class TreePlantCatalog
    {
        private static readonly List<TreePlanting> Cache = new List<TreePlanting>();
        private static ObjectDB _cachedObjectDb;

        internal static IReadOnlyList<TreePlanting> All()
        {
            // Before ObjectDB exists, the cached list is returned as it is. The table is rebuilt
            // when ObjectDB.instance changes or the cache is empty, so a table that came out empty
            // is rebuilt on every call.
            if (ObjectDB.instance == null) return Cache;
            if (_cachedObjectDb == ObjectDB.instance && Cache.Count > 0) return Cache;
            _cachedObjectDb = ObjectDB.instance;
            Cache.Clear();

            var cultivatorPieces = ObjectDB.instance.GetItemPrefab("Cultivator")?
                .GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            foreach (var plant in cultivatorPieces?.m_pieces ?? new List<GameObject>())
            {
                var plantComponent = plant != null ? plant.GetComponent<Plant>() : null;
                var piece = plant != null ? plant.GetComponent<Piece>() : null;
                // The seed is the first build resource that has an item and a positive amount.
                var seed = piece?.m_resources?
                    .FirstOrDefault(resource => resource?.m_resItem != null && resource.m_amount > 0);
                // Pieces without a Plant, a seed or a grown-prefab list are skipped, and the next
                // check also drops those with no grown prefab carrying a TreeBase.
                if (plantComponent == null || seed == null || plantComponent.m_grownPrefabs == null) continue;

                var grownTrees = plantComponent.m_grownPrefabs
                    .Where(grown => grown != null && grown.GetComponentInChildren<TreeBase>(true) != null)
                    .ToList();
                if (grownTrees.Count == 0) continue;

                var option = new TreePlanting
                {
                    PlantPrefabName = plant.name,
                    PlantPrefab = plant,
                    SeedSharedName = seed.m_resItem.m_itemData.m_shared.m_name,
                    SeedPrefabName = seed.m_resItem.gameObject.name,
                    GrowRadius = Mathf.Max(0.5f, plantComponent.m_growRadius)
                };

                foreach (var grown in grownTrees)
                {
                    option.TreeFlag |= MaterialFilters.TreeFlag(grown);
                    // Stumps inherit the mature tree family. Store that alias once so removal can
                    // recognise the stump's prefab name.
                    option.GrownPrefabNames.Add(FarmCropCatalog.CleanPrefabName(grown.name));
                    option.GrownPrefabNames.Add(FarmCropCatalog.CleanPrefabName(MaterialFilters.PrefabName(grown)));
                    // The names of the TreeBase object and of its stump prefab are added both as
                    // cleaned object names and as prefab names, so ForTree can match whichever of
                    // these names a scene object carries.
                    var treeBase = grown.GetComponentInChildren<TreeBase>(true);
                    if (treeBase != null)
                    {
                        option.GrownPrefabNames.Add(FarmCropCatalog.CleanPrefabName(treeBase.gameObject.name));
                        if (treeBase.m_stubPrefab != null)
                        {
                            option.GrownPrefabNames.Add(
                                FarmCropCatalog.CleanPrefabName(treeBase.m_stubPrefab.name));
                            option.GrownPrefabNames.Add(FarmCropCatalog.CleanPrefabName(
                                MaterialFilters.PrefabName(treeBase.m_stubPrefab)));
                        }
                    }
                }

                Cache.Add(option);
            }

            return Cache;
        }

        internal static TreePlanting ForTree(GameObject tree)
        {
            if (tree == null) return null;
            // A tree matches by its own name, its root object's name or its prefab name. The first
            // table entry that contains any of them is returned.
            string own = FarmCropCatalog.CleanPrefabName(tree.name);
            string root = FarmCropCatalog.CleanPrefabName(tree.transform.root.name);
            string prefab = FarmCropCatalog.CleanPrefabName(MaterialFilters.PrefabName(tree));
            return All().FirstOrDefault(planting =>
                planting.GrownPrefabNames.Contains(own) || planting.GrownPrefabNames.Contains(root) ||
                planting.GrownPrefabNames.Contains(prefab));
        }

        /// <summary>
        /// Seeds are identified by shared item name, the same name CarriedOptions passes to
        /// CountItems.
        /// </summary>
        internal static bool IsSeed(ItemDrop.ItemData item) =>
            item != null && All().Any(planting => planting.SeedSharedName == item.m_shared.m_name);

        internal static IEnumerable<TreePlanting> CarriedOptions(Inventory inventory,
            TreePlanting preferred = null)
        {
            // Lazily yields, in the order given by Options, only the entries whose seed the
            // inventory holds at least one of.
            if (inventory == null) yield break;
            foreach (var planting in Options(preferred))
                if (inventory.CountItems(planting.SeedSharedName) > 0) yield return planting;
        }

        internal static IEnumerable<TreePlanting> Options(TreePlanting preferred)
        {
            // The preferred entry comes first even if it is not in the table. The rest follow in
            // table order, with the preferred one skipped by reference.
            if (preferred != null) yield return preferred;
            foreach (var planting in All())
                if (planting != preferred) yield return planting;
        }

        /// <summary>
        /// A finite, deterministic plot pattern. Candidate 0 is the site itself; subsequent
        /// candidates form eight rings of twelve slots around it.
        /// </summary>
        internal static Vector3? FindPlantPoint(Vector3 site, TreePlanting planting, int startCandidate = 0)
        {
            var plant = planting?.PlantPrefab?.GetComponent<Plant>();
            if (plant == null) return null;
            // The start is clamped to 0..96 and the index wraps with modulo, so each of the 97
            // candidates is tried once. Index 0 is the site itself. Index i above 0 lies on ring
            // (i-1)/12+1, at angle ((i-1)%12) times 30 degrees, ring times 1.5 units out. For
            // example, index 14 is on ring 2 at 30 degrees, 3 units from the site.
            int start = Mathf.Clamp(startCandidate, 0, MaxCandidates - 1);
            for (int offset = 0; offset < MaxCandidates; offset++)
            {
                int index = (start + offset) % MaxCandidates;
                int ring = index == 0 ? 0 : ((index - 1) / RingSlots) + 1;
                int angle = index == 0 ? 0 : ((index - 1) % RingSlots);
                int slots = ring == 0 ? 1 : RingSlots;
                float theta = angle * Mathf.PI * 2f / slots;
                var point = site + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) *
                            (ring * SeedSpacing);
                var heightmap = Heightmap.FindHeightmap(point);
                // A point is skipped when no terrain height is found; otherwise it is dropped onto
                // the terrain.
                if (heightmap == null || !heightmap.GetWorldHeight(point, out float height)) continue;
                point.y = height;
                var biome = heightmap.GetBiome(point);
                // A plant whose biome is None accepts any biome. Otherwise the point's biome must
                // share a bit with the plant's mask.
                if (plant.m_biome != Heightmap.Biome.None && (plant.m_biome & biome) == 0) continue;
                // A point must be at least max(1.25, 2.1 x GrowRadius) from every plant in the
                // scene cache. A GrowRadius of 1 gives 2.1 units.
                float minSpacing = Mathf.Max(1.25f, planting.GrowRadius * 2.1f);
                if (SceneObjectCache.Get<Plant>(PlantScanTtl)
                    .Any(candidate => candidate != null &&
                                      Vector3.Distance(candidate.transform.position, point) < minSpacing))
                    continue;
                // Points that Cover reports as covered, tested half a unit above the ground, are
                // skipped.
                Cover.GetCoverForPoint(point + Vector3.up * 0.5f, out _, out bool covered);
                if (covered) continue;
                return point;
            }

            return null;
        }

        internal static bool Create(TreePlanting planting, Vector3 point, long creator)
        {
            if (planting?.PlantPrefab == null) return false;
            var go = UnityEngine.Object.Instantiate(planting.PlantPrefab, point,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var nview = go != null ? go.GetComponent<ZNetView>() : null;
            var plant = go != null ? go.GetComponent<Plant>() : null;
            // If the new object lacks a valid network view or a Plant, it is destroyed and false
            // is returned.
            if (nview == null || !nview.IsValid() || plant == null)
            {
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
            // ReplantedTreeHealthPatch reads this ZDO flag. The field set below lives only on this
            // instance.
            nview.GetZDO().Set("hf_lumber_replant", true);

            // Replanted saplings do not need cultivated ground; discard the sapling if it is not healthy.
            plant.m_needCultivatedGround = false;
            // Health is evaluated right away. A sapling that is not Healthy is removed through its
            // network view, and false is returned.
            plant.UpdateHealth(10.0);
            if (plant.GetStatus() != Plant.Status.Healthy)
            {
                nview.Destroy();
                return false;
            }

            // The creator is set only after the sapling has passed the health check.
            go.GetComponent<Piece>()?.SetCreator(creator);
            return true;
        }

        private const int RingSlots = 12;
        private const float SeedSpacing = 1.5f;
        private const float PlantScanTtl = 0.5f;
        /// <summary>
        /// Gives 97 candidates: the site itself plus eight rings of twelve slots.
        /// </summary>
        private const int MaxCandidates = 8 * RingSlots + 1;
    }

    /// <summary>Keeps replanted saplings exempt from the cultivated-ground requirement.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    internal static class ReplantedTreeHealthPatch
    {
        /// <summary>
        /// Runs before every UpdateHealth call. Any instance whose ZDO carries hf_lumber_replant
        /// has its cultivated-ground requirement switched off again before the check.
        /// </summary>
        private static void Prefix(Plant __instance)
        {
            var nview = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("hf_lumber_replant", false))
                __instance.m_needCultivatedGround = false;
        }
    }
}
