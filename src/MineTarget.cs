/*
 * Wraps either a MineRock5 deposit or a Destructible boulder behind one interface. The interface
 * answers whether the rock can still be mined, where to approach it and how to hit it.
 * ClosestPoint picks the nearest exposed collider and stores it, and Damage aims the hit at that
 * stored collider, so ClosestPoint must run before Damage. A collider counts as exposed only when
 * its top rises above the terrain, which keeps buried parts of a rock from being chosen.
 */
using UnityEngine;

namespace Hearthfolk
{
    // One minable rock, deposit (MineRock5) or boulder (Destructible). The two types share no
    // useful base class, so this thin adapter exposes the small surface the settler needs.
    internal sealed class MineTarget
    {
        private readonly MineRock5 _vein;
        private readonly Destructible _boulder;
        /// <summary>
        /// Written by ClosestPoint and read by Damage. It stays null until ClosestPoint finds a
        /// usable, exposed collider.
        /// </summary>
        private Collider _selectedCollider;

        internal MineTarget(MineRock5 vein) { _vein = vein; }
        internal MineTarget(Destructible boulder) { _boulder = boulder; }

        internal bool IsVein { get { return _vein != null; } }
        internal GameObject GameObject { get { return _vein != null ? _vein.gameObject : (_boulder != null ? _boulder.gameObject : null); } }

        // Valid while the object is active and still has something to hit: a live exposed area for a
        // deposit, or remaining health and an exposed collider for a boulder.
        internal bool IsValid()
        {
            GameObject go = GameObject;
            if (go == null || !go.activeInHierarchy) return false;
            if (_vein != null) return HasExposedVeinArea();
            if (_boulder == null) return false;
            ZNetView nv = _boulder.m_nview;
            // The synced health in the ZDO wins. The component's m_health is the default when that
            // value is unset or no network view is valid.
            float hp = (nv != null && nv.IsValid()) ? nv.GetZDO().GetFloat(ZDOVars.s_health, _boulder.m_health) : _boulder.m_health;
            return hp > 0.0f && HasExposedCollider(go);
        }

        /// <summary>
        /// Returns 0 once the object is gone.
        /// </summary>
        internal int InstanceId { get { return GameObject != null ? GameObject.GetInstanceID() : 0; } }
        /// <summary>
        /// Needs a target whose object still exists, since GameObject is null otherwise.
        /// </summary>
        internal Vector3 Center { get { return GameObject.transform.position; } }
        internal int MinToolTier { get { return _vein != null ? _vein.m_minToolTier : (_boulder != null ? _boulder.m_minToolTier : 0); } }

        /// <summary>
        /// Accepts only objects a pickaxe can hurt that are also immune to both slash and chop. For
        /// example, a destructible whose chop modifier is Normal is rejected.
        /// </summary>
        internal static bool IsMineableRock(Destructible destructible)
        {
            HitData.DamageModifiers modifiers = destructible.m_damages;
            return modifiers.m_pickaxe != HitData.DamageModifier.Immune &&
                   modifiers.m_pickaxe != HitData.DamageModifier.Ignore &&
                   modifiers.m_slash == HitData.DamageModifier.Immune &&
                   modifiers.m_chop == HitData.DamageModifier.Immune;
        }

        // Nearest surface point on an exposed, usable collider. For a deposit only live hit areas count.
        internal Vector3 ClosestPoint(Vector3 from)
        {
            _selectedCollider = null;
            if (_vein != null && _vein.m_hitAreas != null)
            {
                Vector3 best = from;
                float bestDistance = float.MaxValue;
                foreach (MineRock5.HitArea area in _vein.m_hitAreas)
                {
                    if (!IsLiveExposedArea(area)) continue;
                    Vector3 candidate = SurfacePoint(area.m_collider, from);
                    float distance = Vector3.Distance(candidate, from);
                    // Only a strictly nearer candidate replaces the current best, so on equal
                    // distances the earlier area is kept.
                    if (distance >= bestDistance) continue;
                    _selectedCollider = area.m_collider;
                    best = candidate;
                    bestDistance = distance;
                }
                // Without an exposed area there is nothing to hit; keep the caller's position.
                return _selectedCollider != null ? best : from;
            }

            GameObject go = GameObject;
            if (go == null) return from;
            Collider[] colliders = go.GetComponentsInChildren<Collider>();
            Vector3 point = from;
            float distanceSoFar = float.MaxValue;
            foreach (Collider collider in colliders)
            {
                if (!IsUsableCollider(collider) || !IsExposed(collider)) continue;
                Vector3 candidate = SurfacePoint(collider, from);
                float distance = Vector3.Distance(candidate, from);
                if (distance >= distanceSoFar) continue;
                _selectedCollider = collider;
                point = candidate;
                distanceSoFar = distance;
            }
            // Unlike the deposit branch, a boulder with no exposed collider returns its own
            // position rather than the caller's.
            return _selectedCollider != null ? point : go.transform.position;
        }

        internal float ReadHealth()
        {
            if (_boulder != null)
            {
                ZNetView nv = _boulder.m_nview;
                // Same ZDO-first health read as IsValid.
                return (nv != null && nv.IsValid()) ? nv.GetZDO().GetFloat(ZDOVars.s_health, _boulder.m_health) : _boulder.m_health;
            }
            if (_vein != null && _vein.m_hitAreas != null)
            {
                // Sum the remaining health of every area that is not yet broken.
                float total = 0.0f;
                foreach (MineRock5.HitArea area in _vein.m_hitAreas)
                {
                    // Example: areas at 40, 0 and 25 health give 65, because the broken area is
                    // skipped.
                    if (area.m_health > 0.0f) total += area.m_health;
                }
                return total;
            }
            return 0.0f;
        }

        internal void Damage(HitData hit)
        {
            if (_vein != null)
            {
                // The chosen area may have broken or become buried since ClosestPoint picked it;
                // in that case the hit is dropped.
                if (!IsSelectedColliderLive()) return;
                hit.m_hitCollider = _selectedCollider;
                hit.m_radius = 0.0f;
                _vein.Damage(hit);
            }
            else if (_boulder != null)
            {
                // This may be null if ClosestPoint found no exposed collider; the hit is still
                // passed to the boulder.
                hit.m_hitCollider = _selectedCollider;
                _boulder.Damage(hit);
            }
        }

        private bool HasExposedVeinArea()
        {
            if (_vein.m_hitAreas == null) return false;
            foreach (MineRock5.HitArea area in _vein.m_hitAreas)
            {
                if (IsLiveExposedArea(area)) return true;
            }
            return false;
        }

        private bool IsSelectedColliderLive()
        {
            if (_selectedCollider == null || _vein.m_hitAreas == null) return false;
            foreach (MineRock5.HitArea area in _vein.m_hitAreas)
            {
                if (area.m_collider == _selectedCollider) return IsLiveExposedArea(area);
            }
            return false;
        }

        private static bool IsLiveExposedArea(MineRock5.HitArea area)
        {
            return area != null && area.m_health > 0.0f && IsUsableCollider(area.m_collider) && IsExposed(area.m_collider);
        }

        private static bool HasExposedCollider(GameObject go)
        {
            foreach (Collider collider in go.GetComponentsInChildren<Collider>())
            {
                if (IsUsableCollider(collider) && IsExposed(collider)) return true;
            }
            return false;
        }

        private static bool IsUsableCollider(Collider collider)
        {
            return collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy;
        }

        private static bool IsExposed(Collider collider)
        {
            if (ZoneSystem.instance == null) return true;
            float ground = ZoneSystem.instance.GetGroundHeight(collider.bounds.center);
            // The top of the bounds must be more than 5 cm above the ground at the bounds center.
            // With ground at 30.00, a top at 30.03 counts as buried and a top at 30.10 as exposed.
            // With no zone system, every collider counts as exposed.
            return collider.bounds.max.y > ground + 0.05f;
        }

        private static Vector3 SurfacePoint(Collider collider, Vector3 from)
        {
            Vector3 toward = collider.bounds.center - from;
            if (toward.sqrMagnitude > 0.001f)
            {
                Ray ray = new Ray(from, toward.normalized);
                // Long enough to cross the whole bounds: a center 4 m away with extents of
                // magnitude 2 gives 6.5 m.
                float distance = toward.magnitude + collider.bounds.extents.magnitude + 0.5f;
                RaycastHit hit;
                if (collider.Raycast(ray, out hit, distance)) return hit.point;
            }
            MeshCollider mesh = collider as MeshCollider;
            // Reached when from sits at the center or the ray misses. Collider.ClosestPoint
            // supports only convex mesh colliders, so a concave mesh falls back to its bounding
            // box.
            return mesh != null && !mesh.convex ? collider.bounds.ClosestPoint(from) : collider.ClosestPoint(from);
        }
    }
}
