// Stand-in for the game's engine (Unity): colliders, rigidbodies and raycasts against the scene's colliders in world space (no simulation).
using System;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        private const int IgnoreRaycastLayer = 2;

        /// <summary>The nearest hit along the ray among the enabled colliders of active objects in loaded scenes.
        /// A ray that starts inside a collider does not hit it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
                return false;
            var best = float.PositiveInfinity;
            foreach (var collider in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.gameObject.layer != IgnoreRaycastLayer))
            {
                var t = collider.Intersect(origin, dir);
                if (t >= 0f && t <= maxDistance && t < best)
                {
                    best = t;
                    hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = collider };
                }
            }
            return hitInfo.collider is not null;
        }

        /// <summary>Transforms are read directly by every query, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        /// <summary>Distance along a normalized ray to the first entry into a sphere, or -1.</summary>
        internal static float RaySphere(Vector3 origin, Vector3 dir, Vector3 center, float radius)
        {
            var oc = origin - center;
            var b = Vector3.Dot(oc, dir);
            var c = oc.sqrMagnitude - radius * radius;
            var h = b * b - c;
            if (c <= 0f || h < 0f)
                return -1f;
            var t = -b - MathF.Sqrt(h);
            return t >= 0f ? t : -1f;
        }

        /// <summary>Distance along a normalized ray to the first entry into the capsule around segment a–b, or -1.</summary>
        internal static float RayCapsule(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, float radius)
        {
            var ba = b - a;
            var oa = origin - a;
            var baba = Vector3.Dot(ba, ba);
            var along = baba > 0f ? Mathf.Clamp01(Vector3.Dot(oa, ba) / baba) : 0f;
            if ((a + ba * along - origin).sqrMagnitude <= radius * radius)
                return -1f;
            var best = float.PositiveInfinity;
            foreach (var end in new[] { RaySphere(origin, dir, a, radius), RaySphere(origin, dir, b, radius) })
                if (end >= 0f)
                    best = MathF.Min(best, end);
            var bard = Vector3.Dot(ba, dir);
            var qa = baba - bard * bard;
            if (baba > 0f && qa > 1e-8f)
            {
                var baoa = Vector3.Dot(ba, oa);
                var qb = baba * Vector3.Dot(dir, oa) - baoa * bard;
                var qc = baba * oa.sqrMagnitude - baoa * baoa - radius * radius * baba;
                var h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    var t = (-qb - MathF.Sqrt(h)) / qa;
                    var y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba)
                        best = MathF.Min(best, t);
                }
            }
            return float.IsPositiveInfinity(best) ? -1f : best;
        }

        /// <summary>Distance along a normalized world ray to the first entry into a box given in a transform's local space, or -1.</summary>
        internal static float RayBox(Transform transform, Vector3 origin, Vector3 dir, Vector3 center, Vector3 size)
        {
            // The local ray keeps the world ray's parameter, since the transform is affine.
            var localOrigin = transform.InverseTransformPoint(origin);
            var localDir = transform.InverseTransformPoint(origin + dir) - localOrigin;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (var i = 0; i < 3; i++)
            {
                float min = center[i] - MathF.Abs(size[i]) / 2f, max = center[i] + MathF.Abs(size[i]) / 2f;
                if (MathF.Abs(localDir[i]) < 1e-12f)
                {
                    if (localOrigin[i] < min || localOrigin[i] > max)
                        return -1f;
                    continue;
                }
                float t1 = (min - localOrigin[i]) / localDir[i], t2 = (max - localOrigin[i]) / localDir[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near <= far && near >= 0f ? near : -1f;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Distance along a normalized world ray to where it enters this collider, or -1.</summary>
        internal virtual float Intersect(Vector3 origin, Vector3 dir) => -1f;

        private protected float MaxScale(int skipAxis)
        {
            var scale = transform.lossyScale;
            var max = 0f;
            for (var i = 0; i < 3; i++)
                if (i != skipAxis)
                    max = MathF.Max(max, MathF.Abs(scale[i]));
            return max;
        }

        /// <summary>An upright capsule in local space: centre, radius and height along y, scaled as Unity scales capsules.</summary>
        private protected float CapsuleHit(Vector3 origin, Vector3 dir, Vector3 center, float radius, float height)
        {
            var worldRadius = radius * MaxScale(1);
            var half = MathF.Max(0f, height * MathF.Abs(transform.lossyScale.y) / 2f - worldRadius);
            var mid = transform.TransformPoint(center);
            var axis = transform.up * half;
            return Physics.RayCapsule(origin, dir, mid - axis, mid + axis, worldRadius);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override float Intersect(Vector3 origin, Vector3 dir) => Physics.RayBox(transform, origin, dir, center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override float Intersect(Vector3 origin, Vector3 dir) =>
            Physics.RaySphere(origin, dir, transform.TransformPoint(center), radius * MaxScale(-1));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override float Intersect(Vector3 origin, Vector3 dir) => CapsuleHit(origin, dir, center, radius, height);
    }

    /// <summary>Tested as the box around its object's mesh, or a unit box when the mesh has no vertices.</summary>
    public sealed class MeshCollider : Collider
    {
        internal override float Intersect(Vector3 origin, Vector3 dir)
        {
            var mesh = gameObject.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh is null || mesh.BoundsMin == mesh.BoundsMax)
                return Physics.RayBox(transform, origin, dir, Vector3.zero, Vector3.one);
            return Physics.RayBox(transform, origin, dir, (mesh.BoundsMin + mesh.BoundsMax) / 2f, mesh.BoundsMax - mesh.BoundsMin);
        }
    }

    /// <summary>The player's capsule (Unity's defaults: centre at the origin, radius 0.5, height 2).</summary>
    public sealed class CharacterController : Collider
    {
        internal override float Intersect(Vector3 origin, Vector3 dir) => CapsuleHit(origin, dir, Vector3.zero, 0.5f, 2f);
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }
}
