/*
 * Finds the settlement containers a settler may use and chooses one that holds a given item.
 * IsManaged filters a container by state, distance from home, ownership and access. Managed
 * applies that filter to the cached scene containers. FindSupply prefers a given container before
 * falling back to the nearest other one with stock.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk.Jobs;

internal static class SettlementStorage
{
    internal static List<Container> Managed(SettlerController s)
    {
        var result = new List<Container>();
        foreach (var storage in SceneObjectCache.Get<Container>(1f))
            if (IsManaged(s, storage)) result.Add(storage);
        return result;
    }

    internal static bool IsManaged(SettlerController s, Container storage)
    {
        // Rejects settler inventories, inactive or unsynced objects, containers open here or
        // elsewhere, wagon or ship storage, and anything farther than WorkRadius from home in 3D
        // distance.
        if (storage == null || storage is SettlerInventory
            || !storage.gameObject.activeInHierarchy
            || storage.m_nview == null || !storage.m_nview.IsValid()
            || InUse(storage) || storage.m_wagon != null
            || storage.GetComponentInParent<Ship>() != null
            || Vector3.Distance(storage.transform.position, s.Home) > s.WorkRadius)
            return false;
        // The container must belong to a piece placed by a player, allow the settlement owner, and
        // pass the ward access check at its position.
        var piece = storage.GetComponent<Piece>()
                    ?? storage.GetComponentInParent<Piece>();
        return piece != null && piece.IsPlacedByPlayer()
               && storage.CheckAccess(s.SettlementOwnerId)
               && PrivateArea.CheckAccess(storage.transform.position, 0f, false, false);
    }

    /// <summary>
    /// A null container counts as in use; otherwise it is in use when open locally or when its
    /// synced in-use value is 1.
    /// </summary>
    internal static bool InUse(Container storage)
        => storage == null || storage.IsInUse()
           || (storage.m_nview != null && storage.m_nview.IsValid()
               && storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);

    /// <summary>
    /// Checks the settler's own inventory, any given container and item drawers; a null list skips
    /// containers.
    /// </summary>
    internal static bool HasSupply(SettlerController s, IEnumerable<Container>? storages, string sharedName)
        => s.InventoryItemCount(sharedName) > 0
           || (storages != null && storages.Any(storage => s.StorageItemCount(storage, sharedName) > 0))
           || ItemDrawerBridge.HasSupply(s, sharedName);

    internal static Container? FindSupply(SettlerController s, Container preferred, string sharedName)
    {
        // A stocked preferred container is returned even when another is closer. Otherwise the
        // nearest other stocked container wins, ties keep the first found, and null comes back
        // when none has stock.
        if (IsManaged(s, preferred) && s.StorageItemCount(preferred, sharedName) > 0)
            return preferred;
        Container? found = null;
        float best = float.MaxValue;
        foreach (var storage in Managed(s))
        {
            if (storage == preferred || s.StorageItemCount(storage, sharedName) <= 0)
                continue;
            float distance = s.DistanceTo(storage.transform.position);
            if (distance >= best) continue;
            found = storage; best = distance;
        }
        return found;
    }
}
