// Stand-in for the Unity engine's physics: flat ground at height 0, axis-aligned box colliders that
// the host's part places, bodies that move by their velocity, sweeps and capsule overlaps.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 normal; public float distance; }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t; t = t.parent) if (t.GetComponent<Rigidbody>() is { } body) return body;
                return null;
            }
        }
    }
    public class CapsuleCollider : Collider
    {
        public float radius = .5f, height = 2f;
        public Vector3 center;
        public int direction = 1;
        // World half extents of the capsule's box, which the sweep moves.
        internal Vector3 Extents()
        {
            var extents = new Vector3(radius, radius, radius);
            extents[direction] = Math.Max(height / 2, radius);
            var scale = transform.lossyScale;
            return Vector3.Scale(extents, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal (Vector3 min, Vector3 max) Bounds(Vector3 grow)
        {
            Vector3 middle = transform.TransformPoint(center), half = Vector3.Scale(size, transform.lossyScale) / 2 + grow;
            return (middle - half, middle + half);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
        /// <summary>Moves the body's capsule along direction and reports the nearest surface within maxDistance.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var capsule = GetComponent<CapsuleCollider>();
            if (!capsule) return false;
            Vector3 start = capsule.transform.TransformPoint(capsule.center), grow = capsule.Extents(), d = direction.normalized;
            // The ground is a box whose top is at height 0.
            var surfaces = Physics.Boxes().Where(box => box.attachedRigidbody != this).Select(box => box.Bounds(grow))
                .Append((new Vector3(-1e5f, -1e5f, -1e5f) - grow, new Vector3(1e5f, 0, 1e5f) + grow));
            bool hit = false;
            foreach (var (min, max) in surfaces)
                if (Physics.Ray(start, d, min, max, out float distance, out var normal) && distance <= maxDistance && (!hit || distance < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { distance = distance, normal = normal };
                }
            return hit;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new(0, -9.81f, 0);
        static readonly HashSet<(int, int)> ignoredLayers = new();
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new();
        public static void IgnoreLayerCollision(int layer1, int layer2) { ignoredLayers.Add((layer1, layer2)); ignoredLayers.Add((layer2, layer1)); }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains((layer1, layer2));
        public static void IgnoreCollision(Collider a, Collider b) { ignoredPairs.Add((a, b)); ignoredPairs.Add((b, a)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignoredPairs.Contains((a, b));
        internal static IEnumerable<BoxCollider> Boxes() => Loop.Live<BoxCollider>();

        /// <summary>Fills results with the boxes within radius of the segment point0–point1; returns how many.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (var box in Boxes())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || count == results.Length) continue;
                var (min, max) = box.Bounds(Vector3.zero);
                float Gap(float t)
                {
                    Vector3 p = Vector3.Lerp(point0, point1, t);
                    return new Vector3(Math.Max(0, Math.Max(min.x - p.x, p.x - max.x)), Math.Max(0, Math.Max(min.y - p.y, p.y - max.y)),
                        Math.Max(0, Math.Max(min.z - p.z, p.z - max.z))).magnitude;
                }
                // The gap between a segment and a box is convex along the segment, so a ternary search finds its least.
                float lo = 0, hi = 1;
                for (int step = 0; step < 40; step++)
                {
                    float a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3;
                    if (Gap(a) < Gap(b)) hi = b; else lo = a;
                }
                if (Gap(lo) < radius) results[count++] = box;
            }
            return count;
        }

        // Slab test of a ray against a box; a start inside the box is not a hit, as in a Unity sweep.
        internal static bool Ray(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
        {
            distance = float.NegativeInfinity; normal = default;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }
                float near = (min[axis] - origin[axis]) / direction[axis], far = (max[axis] - origin[axis]) / direction[axis];
                if (near > far) (near, far) = (far, near);
                if (near > distance) { distance = near; normal = default; normal[axis] = -Math.Sign(direction[axis]); }
                exit = Math.Min(exit, far);
            }
            if (distance > exit || distance < -1e-4f) return false;
            distance = Math.Max(0, distance);
            return true;
        }

        /// <summary>Moves every body on an active object by its velocity, with gravity, and stops it on the ground.</summary>
        public static void Simulate(float step)
        {
            foreach (var body in Loop.Live<Rigidbody>())
            {
                if (body.useGravity) body.linearVelocity += gravity * step;
                var next = body.position + body.linearVelocity * step;
                if (next.y < 0)
                {
                    next.y = 0;
                    body.linearVelocity = new Vector3(body.linearVelocity.x, Math.Max(0, body.linearVelocity.y), body.linearVelocity.z);
                }
                body.position = next;
            }
        }
    }
}
