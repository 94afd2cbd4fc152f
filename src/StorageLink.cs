/*
 * Keeps a settler's link to an assigned storage container in the settler's ZDO. The link is the
 * container's ZDOID under hf_storage, plus a recovery identity made of the container's prefab
 * name, position and creator. Set and Clear write the link, CopyAssignment copies all four fields
 * to another ZDO, and Resolve turns the link into a loaded Container. When the stored id no longer
 * resolves, Resolve looks for a loaded container with the same prefab and creator within
 * RecoveryRadius of the recorded position, and rewrites the id to it.
 */
using System;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// A resident replicates a single ZDO reference to its selected container, together with the
    /// container's prefab, position and creator so the link can be recovered if the reference changes.
    /// </summary>
    internal static class StorageLink
    {
        internal static void Set(ZDO ownerZdo, ZDOID containerId)
        {
            ownerZdo.Set("hf_storage", containerId);
            // The old identity is cleared first so a new id is never paired with the previous
            // chest's prefab and position. If the new container is not loaded, the identity stays
            // empty until a later Resolve finds the container by id.
            ClearRecoveryIdentity(ownerZdo);
            var container = ResolveInstance(containerId, null);
            if (container != null) StoreRecoveryIdentity(ownerZdo, container);
        }

        internal static void Clear(ZDO ownerZdo)
        {
            ownerZdo.Set("hf_storage", ZDOID.None);
            ClearRecoveryIdentity(ownerZdo);
        }

        internal static ZDOID GetId(ZDO ownerZdo) => ownerZdo.GetZDOID("hf_storage");

        internal static void CopyAssignment(ZDO source, ZDO destination)
        {
            destination.Set("hf_storage", source.GetZDOID("hf_storage"));
            destination.Set("hf_storage_pos", source.GetVec3("hf_storage_pos", Vector3.zero));
            destination.Set("hf_storage_prefab",
                source.GetString("hf_storage_prefab", string.Empty));
            destination.Set("hf_storage_creator", source.GetLong("hf_storage_creator", 0L));
        }

        internal static Container Resolve(ZDO ownerZdo, Component self)
        {
            var id = GetId(ownerZdo);
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            // Passing self makes sure the settler's own object is never accepted as its storage.
            var resolved = ResolveInstance(id, self);
            if (resolved != null)
            {
                // Keep the logical link authoritative, but store the last observed identity with it.
                StoreRecoveryIdentity(ownerZdo, resolved);
                return resolved;
            }
            // Without a recorded prefab there is nothing to match, so an unresolved id simply
            // yields null.
            string prefab = ownerZdo.GetString("hf_storage_prefab", string.Empty);
            if (string.IsNullOrEmpty(prefab)) return null;
            var position = ownerZdo.GetVec3("hf_storage_pos", Vector3.zero);
            long creator = ownerZdo.GetLong("hf_storage_creator", 0L);
            Container best = null;
            float bestDistance = RecoveryRadius;
            // A candidate must match the prefab name exactly (ordinal), have the same creator and
            // lie within RecoveryRadius. Among those the nearest wins, and ties go to the later
            // candidate. For example, with the record at (10,0,10), a chest 0.5 units away
            // qualifies and one 0.8 units away does not.
            foreach (var candidate in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsable(candidate, self)) continue;
                if (!string.Equals(MaterialFilters.PrefabName(candidate.gameObject), prefab,
                        StringComparison.Ordinal) ||
                    Creator(candidate) != creator) continue;
                float d = Vector3.Distance(candidate.transform.position, position);
                if (d <= bestDistance) { best = candidate; bestDistance = d; }
            }
            if (best == null) return null;
            var bestId = best.m_nview.GetZDO().m_uid;
            // The link is rewritten to the recovered container's id, so later calls resolve it
            // directly.
            ownerZdo.Set("hf_storage", bestId);
            StoreRecoveryIdentity(ownerZdo, best);
            Jotunn.Logger.LogInfo(
                "Hearthfolk[storage]: restored assigned chest " + prefab + " at " +
                $"{position.x:0.0}, {position.y:0.0}, {position.z:0.0} ({id} -> {bestId}).");
            return best;
        }

        /// <summary>
        /// Finds the loaded container for a ZDO id, rejecting settler caches and unusable objects.
        /// </summary>
        private static Container ResolveInstance(ZDOID id, Component self)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            if (go == null) return null;
            // Several vanilla containers add Container to a prefab child. Resolve the loaded
            // component, but still reject settler caches and objects marked for destruction.
            var container = go.GetComponent<Container>() ?? go.GetComponentInChildren<Container>(true);
            if (!IsUsable(container, self)) return null;
            return container;
        }

        private static bool IsUsable(Container container, Component self)
        {
            // A container is usable if it is not null, is not a settler's inventory, is not on the
            // asking object, is active in the hierarchy and has a valid network view.
            return container != null && !(container is SettlerInventory) &&
                   (self == null || container.gameObject != self.gameObject) &&
                   container.gameObject.activeInHierarchy && container.m_nview != null &&
                   container.m_nview.IsValid();
        }

        private static long Creator(Container container)
        {
            // The creator comes from a Piece on the container or on a parent. Without a Piece it
            // is 0, which then matches only containers whose creator also reads 0.
            var piece = container.GetComponent<Piece>() ?? container.GetComponentInParent<Piece>();
            return piece != null ? piece.GetCreator() : 0L;
        }

        private static void StoreRecoveryIdentity(ZDO settlerZdo, Container container)
        {
            string prefab = MaterialFilters.PrefabName(container.gameObject);
            // A container with no prefab name leaves the stored identity unchanged.
            if (string.IsNullOrEmpty(prefab)) return;
            settlerZdo.Set("hf_storage_pos", container.transform.position);
            settlerZdo.Set("hf_storage_prefab", prefab);
            settlerZdo.Set("hf_storage_creator", Creator(container));
        }

        private static void ClearRecoveryIdentity(ZDO settlerZdo)
        {
            settlerZdo.Set("hf_storage_pos", Vector3.zero);
            settlerZdo.Set("hf_storage_prefab", string.Empty);
            settlerZdo.Set("hf_storage_creator", 0L);
        }

        private const float RecoveryRadius = 0.75f;
    }
}
