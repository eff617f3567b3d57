// Stand-in for Unity's physics (UnityEngine): box and sphere colliders on layers, and the ray, line and sphere
// casts the plug-in makes, computed against every enabled collider of the current world (boxes axis-aligned).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal bool isTrigger;
        /// <summary>Distance along the unit direction at which a sphere of radius r first touches it, or infinity.</summary>
        internal virtual float Enter(Vector3 origin, Vector3 direction, float r) => float.PositiveInfinity;
    }
    public class BoxCollider : Collider
    {
        internal Vector3 size = Vector3.one;
        internal override float Enter(Vector3 origin, Vector3 direction, float r)
        {
            Vector3 c = transform.position, e = Vector3.Scale(size, transform.lossyScale) * .5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i] - c[i], d = direction[i], half = Math.Abs(e[i]) + r;
                if (Math.Abs(d) < 1e-8f) { if (Math.Abs(o) > half) return float.PositiveInfinity; continue; }
                float t1 = (-half - o) / d, t2 = (half - o) / d;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far && near >= 0 ? near : float.PositiveInfinity;
        }
    }
    public class SphereCollider : Collider
    {
        internal float radius = .5f;
        internal override float Enter(Vector3 origin, Vector3 direction, float r)
        {
            // The radius grows by the largest signed scale component, so a negative scale differs
            // from Unity, which takes the largest absolute component.
            var s = transform.lossyScale; float R = radius * Math.Max(s.x, Math.Max(s.y, s.z)) + r;
            var o = origin - transform.position; float b = Vector3.Dot(o, direction), disc = b * b - o.sqrMagnitude + R * R;
            float t = disc < 0 ? -1 : -b - (float)Math.Sqrt(disc);
            return t >= 0 ? t : float.PositiveInfinity;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct LayerMask
    {
        internal int value;
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Physics
    {
        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0 || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                float t = c.Enter(origin, direction, radius);
                // For a sphere cast the point is the sphere's centre at contact, origin plus
                // direction times t; Unity reports the contact point on the collider's surface
                // instead.
                if (t <= maxDistance) yield return new RaycastHit { point = origin + direction * t, distance = t, collider = c };
            }
        }
        static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hitInfo)
        {
            var list = hits.OrderBy(h => h.distance).ToList();
            hitInfo = list.FirstOrDefault();
            return list.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    }
}
