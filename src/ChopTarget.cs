using HarmonyLib;
using UnityEngine;

namespace Hearthfolk;
/// <summary>
/// Wraps exactly one of a tree, a felled log or a stump; each constructor sets one field, and every
/// member checks them in the order tree, log, stump.
/// </summary>
internal sealed class ChopTarget
    {
        private readonly TreeBase _tree;
        private readonly TreeLog _log;
        private readonly Destructible _stump;
        private Collider _aimCollider;
        private bool _aimColliderResolved;

        internal ChopTarget(TreeBase tree) => _tree = tree;
        internal ChopTarget(TreeLog log) => _log = log;
        internal ChopTarget(Destructible stump) => _stump = stump;

        internal bool IsLog => _log != null;
        internal bool IsStump => _stump != null;
        internal GameObject GameObject
        {
            get
            {
                if (_tree != null) return _tree.gameObject;
                if (_log != null) return _log.gameObject;
                return _stump != null ? _stump.gameObject : null;
            }
        }

        internal bool IsValid()
        {
            var target = GameObject;
            return target != null && target.activeInHierarchy;
        }

        /// <summary>
        /// Zero stands in when the target object is gone, so callers comparing ids should check
        /// validity first.
        /// </summary>
        internal int InstanceId => GameObject != null ? GameObject.GetInstanceID() : 0;

        /// <summary>
        /// Throws once the target object is destroyed; call IsValid first.
        /// </summary>
        internal Vector3 Center => GameObject.transform.position;

        internal int MinToolTier
        {
            get
            {
                if (_tree != null) return _tree.m_minToolTier;
                if (_log != null) return _log.m_minToolTier;
                // With no component set, any tool tier passes.
                return _stump != null ? _stump.m_minToolTier : 0;
            }
        }

        /// <summary>
        /// The nearest point ON the target's own collider, not its transform origin. Felled logs are
        /// the reason this matters: a log spans metres from its foot to its tip, so a distance measured
        /// from its origin overstates how far away it is. Physics names the nearest surface directly,
        /// so every kind of woodland target is measured the same way.
        /// </summary>
        internal Vector3 ClosestPoint(Vector3 from)
        {
            GameObject go = GameObject;
            if (go == null) return from;
            Collider col = ResolveAimCollider(go);
            if (col == null) return go.transform.position;
            // A concave MeshCollider cannot name its nearest surface, so measure against its bounds box.
            MeshCollider mesh = col as MeshCollider;
            if (mesh != null && !mesh.convex) return col.ClosestPointOnBounds(from);
            return col.ClosestPoint(from);
        }

        /// <summary>
        /// The collider whose nearest surface is the tree's body. A felled log carries several: its
        /// trunk, its branch stubs, and triggers. A tree's body is the biggest thing it has, so the
        /// largest enabled non-trigger collider is taken and cached while it exists.
        /// </summary>
        private Collider ResolveAimCollider(GameObject go)
        {
            // The cache is rebuilt when the chosen collider is destroyed, since Unity's null check
            // is true for destroyed objects.
            if (_aimColliderResolved && _aimCollider != null) return _aimCollider;
            _aimColliderResolved = true;
            _aimCollider = null;
            float bestVolume = -1f;
            Collider[] colliders = go.GetComponentsInChildren<Collider>();
            foreach (Collider candidate in colliders)
            {
                if (candidate == null || candidate.isTrigger || !candidate.enabled) continue;
                Vector3 size = candidate.bounds.size;
                float volume = size.x * size.y * size.z;
                // Strictly greater wins, so among equal volumes the first collider found is kept.
                if (volume <= bestVolume) continue;
                _aimCollider = candidate;
                bestVolume = volume;
            }
            return _aimCollider;
        }

        internal float ReadHealth()
        {
            ZNetView view = _tree != null ? _tree.m_nview : _log != null ? _log.m_nview
                : _stump != null ? _stump.m_nview : null;
            float fallback = _tree != null ? _tree.m_health : _log != null ? _log.m_health
                : _stump != null ? _stump.m_health : 0f;
            // Without a valid network view the local component value is used instead of the synced
            // health.
            if (view == null || !view.IsValid()) return fallback;
            return view.GetZDO().GetFloat(ZDOVars.s_health, fallback);
        }

        internal void Damage(HitData hit)
        {
            if (_tree != null) _tree.Damage(hit);
            else if (_log != null) _log.Damage(hit);
            else _stump?.Damage(hit);
        }

        /// <summary>
        /// Tree stumps are plain `Destructible`s without a tree or log component, so the prefab name
        /// is the signal that tells them apart.
        /// </summary>
        internal static bool IsTreeStump(Destructible destructible)
        {
            if (destructible == null) return false;
            if (destructible.GetComponent<TreeBase>() != null) return false;
            if (destructible.GetComponent<TreeLog>() != null) return false;
            // Stump prefabs are named with `Stub`; the conventional `Stump` spelling is covered as well.
            string name = MaterialFilters.PrefabName(destructible.gameObject).ToLowerInvariant();
            // Matching is case-insensitive because the prefab name is lowered first.
            return name.Contains("stub") || name.Contains("stump");
        }
    }
