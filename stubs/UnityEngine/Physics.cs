// Stand-in for Unity's physics (colliders, rigidbodies, ray and line casts against world boxes) and navigation (a flat floor).
using System;

namespace UnityEngine
{
    public class PhysicsMaterial : Object { }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public Bounds bounds => WorldBounds();
        internal abstract Bounds WorldBounds();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Renderer.WorldBox(new Bounds(center, size), transform.localToWorldMatrix);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds()
        {
            var s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds WorldBounds() => sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Renderer.WorldBox(sharedMesh.bounds, transform.localToWorldMatrix);
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousSpeculative = 3 }

    // No solver runs: the body keeps its settings and velocities, and its pose is its transform's.
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider == null ? null : collider.transform;
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal always counts triggers here; Unity does so only while
        /// Physics.queriesHitTriggers is left at its default of true.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction.normalized, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, out _);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(start, (end - start).normalized, (end - start).magnitude, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, out hitInfo);

        /// <summary>
        /// Does nothing here; Unity makes the two colliders ignore each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }
        public static void SyncTransforms() { }

        // The nearest entry into the world box of an enabled collider on a layer in the mask; a ray starting inside a box does not hit it.
        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, bool triggers, out RaycastHit hit)
        {
            hit = default;
            if (direction == Vector3.zero) return false;
            float best = float.PositiveInfinity;
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || (collider.isTrigger && !triggers) || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // Every collider is tested by its world bounds box, so spheres, meshes and rotated
                // boxes are hit on the axis-aligned box around them, where Unity would test the
                // actual shape.
                if (!Enter(collider.bounds, origin, direction, out float distance, out Vector3 normal) || distance > maxDistance || distance >= best) continue;
                best = distance;
                hit = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider };
            }
            return hit.collider != null;
        }

        static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float enter, out Vector3 normal)
        {
            enter = float.NegativeInfinity; normal = Vector3.zero;
            float exit = float.PositiveInfinity;
            Vector3 min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis], lo = min[axis], hi = max[axis];
                if (d == 0f) { if (o < lo || o > hi) return false; continue; }
                float t0 = (lo - o) / d, t1 = (hi - o) / d;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter)
                {
                    enter = t0;
                    normal = Vector3.zero;
                    normal[axis] = -Mathf.Sign(d);
                }
                exit = Math.Min(exit, t1);
            }
            return enter >= 0f && enter <= exit;
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    // The level is one flat floor at y = 0 (the stand-in level's floor top): every point above or below it within reach
    // samples onto it, and nothing blocks a path.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Mathf.Abs(sourcePosition.y) > maxDistance) return false;
            hit.position = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
