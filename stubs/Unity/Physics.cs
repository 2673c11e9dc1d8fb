// Stand-in for the Unity engine's physics queries (Physics.OverlapSphere, Physics.SphereCastAll,
// Ray, RaycastHit, Collider, SphereCollider, BoxCollider, Rigidbody). No simulation: colliders
// are boxes and spheres, queried by distance to their world-space bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        protected virtual Vector3 LocalSize => Vector3.zero;
        public Bounds bounds
        {
            get
            {
                var size = Vector3.Scale(LocalSize, transform.lossyScale);
                var r = transform.rotation;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(b.center + r * new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * 0.5f);
                return b;
            }
        }
        internal float DistanceTo(Vector3 p)
        {
            // Distance is measured to the axis-aligned world bounds rather than the real shape, so
            // a rotated box or a sphere counts as its enclosing box, unlike Unity's exact collider
            // queries.
            var b = bounds; var q = Vector3.Max(b.min, Vector3.Min(p, b.max));
            return (p - q).magnitude;
        }
    }

    public sealed class SphereCollider : Collider { public float radius = 0.5f; protected override Vector3 LocalSize => Vector3.one * (radius * 2f); }
    public sealed class BoxCollider : Collider { public Vector3 size = Vector3.one; protected override Vector3 LocalSize => size; }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Nothing here moves bodies, so a velocity set on this field never changes the position.
        /// </summary>
        public Vector3 linearVelocity;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(c => c.DistanceTo(position) <= radius).ToArray();

        /// <summary>Sweeps the sphere along the ray in small steps; a hit's distance is the first step that touches.</summary>
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            // Hit distances are rounded to the step grid. A collider already touched at the start
            // reports distance 0 and the ray origin, where Unity reports point zero.
            int steps = Math.Max(1, (int)Math.Ceiling(maxDistance / Math.Max(radius * 0.25f, 0.01f)));
            foreach (var c in Candidates(layerMask, q))
                for (int i = 0; i <= steps; i++)
                {
                    float d = maxDistance * i / steps;
                    if (c.DistanceTo(ray.GetPoint(d)) > radius) continue;
                    hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
                    break;
                }
            return hits.ToArray();
        }
    }
}
