/*
 * Holds two nested types of the settler controller: the meal kinds a settler can be due, and a
 * remembered weapon identity that can be checked against a live inventory item.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        // ---------------------------------------------------------------- food

        // Which meal a settler is due. `None` rests.
        private enum MealKind
        {
            None,
            Dinner,
            Breakfast,
        }

        private sealed partial class CachedWeapon
        {
            internal string sharedName;
            internal string prefabName;
            internal int quality;

            /// <summary>
            /// An item matches on shared name with a non-empty stack; if a prefab name is stored,
            /// the prefab and quality must match too, with a stored quality below 1 read as 1.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData item)
            {
                return item != null
                    && item.m_shared.m_name == sharedName
                    && item.m_stack > 0
                    && (string.IsNullOrEmpty(prefabName)
                        || item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName &&
                           item.m_quality == Mathf.Max(1, quality));
            }
        }
    }
}
