/*
 * Sorts gathering targets into SettlerFlags categories by lowercase matches on the prefab name,
 * one flag per object. It also maps item shared names to the flags of the sources that yield them.
 * Allowed then tests a result against the flags a settler has enabled. In each classifier the
 * first matching test wins, so the order of the checks decides names that match more than one
 * word.
 */
using UnityEngine;

namespace Hearthfolk
{
    // Maps world objects and item names to the material categories a settler may gather.
    internal static class MaterialFilters
    {
        /// <summary>
        /// None passes whatever is enabled; otherwise any shared bit is enough. Example: with
        /// Birch|Oak enabled, Oak gives a nonzero AND and is allowed, while Pine gives zero and is
        /// refused.
        /// </summary>
        internal static bool Allowed(SettlerFlags enabled, SettlerFlags material)
        {
            return material == SettlerFlags.None || (enabled & material) != 0;
        }

        internal static SettlerFlags TreeFlag(GameObject go)
        {
            string n = PrefabName(go).ToLowerInvariant();
            if (n.Contains("beech")) return SettlerFlags.Beech;
            if (n.Contains("fir")) return SettlerFlags.Fir;
            if (n.Contains("pine")) return SettlerFlags.Pine;
            if (n.Contains("birch")) return SettlerFlags.Birch;
            if (n.Contains("oak")) return SettlerFlags.Oak;
            if (n.Contains("swamp")) return SettlerFlags.Swamp;
            if (n.Contains("ygga") || n.Contains("yggdrasil")) return SettlerFlags.Yggdrasil;
            if (n.Contains("ashland") || n.Contains("ashtree")) return SettlerFlags.AshTree;
            // Unrecognized trees return None, which Allowed accepts whatever the settings.
            return SettlerFlags.None;
        }

        internal static SettlerFlags RockFlag(GameObject go)
        {
            string n = PrefabName(go).ToLowerInvariant();
            if (n.Contains("copper")) return SettlerFlags.Copper;
            if (n.Contains("tin")) return SettlerFlags.Tin;
            if (n.Contains("silvervein")) return SettlerFlags.Silver;
            if (n.Contains("obsidian")) return SettlerFlags.Obsidian;
            if (n.Contains("mud") || n.Contains("giant")) return SettlerFlags.Iron;
            if (n.Contains("flametal")) return SettlerFlags.Flametal;
            // Any rock not matched above counts as Stone rather than None, so the Stone setting
            // decides it.
            return SettlerFlags.Stone;
        }

        internal static SettlerFlags ForageFlag(GameObject go)
        {
            string n = PrefabName(go).ToLowerInvariant();
            if (n.Contains("raspberr") || n.Contains("blueberr") || n.Contains("cloudberr") || n.Contains("berry")) return SettlerFlags.Berries;
            if (n.Contains("mushroom") || n.Contains("magecap") || n.Contains("jotunpuff") || n.Contains("smokepuff")) return SettlerFlags.Mushrooms;
            if (n.Contains("thistle") || n.Contains("dandelion") || n.Contains("fiddlehead")) return SettlerFlags.Herbs;
            if (n.Contains("seed") || n.Contains("barley") || n.Contains("flax")) return SettlerFlags.WildSeeds;
            // Pickables matching none of the lists above fall into Sundries.
            return SettlerFlags.Sundries;
        }

        internal static SettlerFlags PreyFlag(GameObject go)
        {
            string n = PrefabName(go).ToLowerInvariant();
            // These are prefix matches, unlike the substring checks in the other classifiers, so
            // only names that begin with these words are classified.
            if (n.StartsWith("boar")) return SettlerFlags.Boar;
            if (n.StartsWith("deer")) return SettlerFlags.Deer;
            if (n.StartsWith("crow") || n.StartsWith("seagull")) return SettlerFlags.Fowl;
            if (n.StartsWith("neck")) return SettlerFlags.Neck;
            if (n.StartsWith("hare")) return SettlerFlags.Hare;
            if (n.StartsWith("wolf")) return SettlerFlags.Wolf;
            if (n.StartsWith("lox")) return SettlerFlags.Lox;
            if (n.StartsWith("asksvin")) return SettlerFlags.Asksvin;
            // Creatures not listed return None.
            return SettlerFlags.None;
        }

        internal static string PrefabName(GameObject go)
        {
            if (go == null) return string.Empty;
            // Searching the parents lets a child collider's object resolve to its networked root.
            ZNetView nv = go.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid() && ZNetScene.instance != null)
            {
                // The prefab hash stored in the ZDO names the registered prefab, whatever the
                // instance itself is called.
                GameObject prefab = ZNetScene.instance.GetPrefab(nv.GetZDO().GetPrefab());
                if (prefab != null) return prefab.name;
            }
            // Fallback used when there is no valid network view or no scene.
            return Utils.GetPrefabName(go);
        }

        internal static SettlerFlags ItemFlag(string sharedName)
        {
            switch (sharedName)
            {
                // Fine wood maps to two sources, so Allowed passes it if either Birch or Oak is
                // enabled.
                case "$item_finewood": return SettlerFlags.Birch | SettlerFlags.Oak;
                case "$item_roundlog": return SettlerFlags.Pine;
                case "$item_ancientbark": return SettlerFlags.Swamp;
                case "$item_yggdrasilwood": return SettlerFlags.Yggdrasil;
                case "$item_ashwood": return SettlerFlags.AshTree;
                case "$item_stone": return SettlerFlags.Stone;
                case "$item_copperore": return SettlerFlags.Copper;
                case "$item_tinore": return SettlerFlags.Tin;
                case "$item_silverore": return SettlerFlags.Silver;
                case "$item_obsidian": return SettlerFlags.Obsidian;
                case "$item_ironscrap": return SettlerFlags.Iron;
                case "$item_flametalore": return SettlerFlags.Flametal;
                // Items not listed give None, which Allowed lets through.
                default: return SettlerFlags.None;
            }
        }
    }
}
