// Plain stand-in for Unity's physics queries and colliders, written from Hearthfolk's calls.
// Queries answer from the bounds of the enabled colliders of active objects; the ground is a flat plane.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>The fixed layer names of the stand-in world, by index.</summary>
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net",
            "vehicle", "Default_small", "character_noenv", "smoke", "viewblock", "pathblock", "hitbox", "WaterVolume",
            "weapon", "blocker", "", "", "", ""
        };
        public int value;
        /// <summary>
        /// Layer names come from a fixed table here, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collision
    {
        public Collider collider;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World-space box around the collider, from its centre and size scaled by the transform.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        /// <summary>
        /// Gives the nearest point on the axis-aligned bounds, not on the collider's true shape as
        /// Unity does.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => enabled && gameObject.activeInHierarchy ? bounds.ClosestPoint(p) : p;
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) => Physics.Intersect(this, ray.origin, ray.direction, max, out hit);

        protected Bounds LocalBox(Vector3 center, Vector3 size)
        {
            var s = transform.lossyScale;
            var world = transform.TransformPoint(center);
            var extents = Vector3.Scale(new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)), size) * 0.5f;
            var r = transform.rotation;
            // Rotated box: the axis-aligned box around its eight corners.
            var b = new Bounds(world, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(world + r * new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z));
            return b;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => LocalBox(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// Scales the sphere per axis; Unity scales its radius by the largest axis of the scale.
        /// </summary>
        public override Bounds bounds => LocalBox(center, Vector3.one * radius * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>
        /// Always along the local y axis; Unity's capsule can also lie along x or z.
        /// </summary>
        public override Bounds bounds => LocalBox(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds => sharedMesh != null && sharedMesh.vertices.Length > 0
            ? LocalBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        /// <summary>
        /// UseGlobal drops triggers here, while Unity's default global setting lets queries hit
        /// them.
        /// </summary>
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction triggers) =>
            Host.Active().OfType<Collider>().Where(c => !c.m_destroyed && (mask & (1 << c.gameObject.layer)) != 0
                && c.enabled && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

        public static Collider[] OverlapSphere(Vector3 p, float radius) => OverlapSphere(p, radius, AllLayers);
        public static Collider[] OverlapSphere(Vector3 p, float radius, int mask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Live(mask, triggers).Where(c => c.bounds.SqrDistance(p) <= radius * radius).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float radius, Collider[] results, int mask = AllLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Fill(Live(mask, triggers).Where(c => SegmentDistance(c.bounds, a, b) <= radius).ToArray(), results);

        private static float SegmentDistance(Bounds box, Vector3 a, Vector3 b)
        {
            float best = float.MaxValue;
            // Tests nine evenly spaced points of the segment against the box, not the exact
            // capsule that Unity uses.
            for (int i = 0; i <= 8; i++) best = Math.Min(best, (float)Math.Sqrt(box.SqrDistance(Vector3.Lerp(a, b, i / 8f))));
            return best;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>Slab test of a ray against the collider's box.</summary>
        internal static bool Intersect(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds;
            float tMin = 0f, tMax = max;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis], lo = b.min[axis], hi = b.max[axis];
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                var n = Vector3.zero; n[axis] = -Math.Sign(d);
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                if (t1 > tMin) { tMin = t1; normal = n; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            // A ray that starts inside a box hits it at distance zero here; Unity's raycasts skip
            // colliders that contain the origin.
            hit = new RaycastHit { collider = c, distance = tMin, point = origin + dir * tMin, normal = normal == Vector3.zero ? -dir : normal };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(mask, triggers))
                if (Intersect(c, origin, dir, max, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, dir, max, mask, triggers).OrderBy(h => h.distance).ToArray(), results);

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, dir, max, mask, triggers);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, dir, out _, max, mask, triggers);

        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hit, max, mask, triggers);
    }
}
