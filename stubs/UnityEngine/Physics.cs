// Stand-in for the game engine (UnityEngine): box colliders tested by their bounds, and rigidbodies moved
// by forces and gravity above a flat floor at height 0. Layers are not modelled: every mask takes
// every collider. Written from what the mods and the stand-in games call; not the engine.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query scans all live colliders on each call, and the trigger argument is ignored
    /// because no collider here can be a trigger, unlike Unity.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The box at the object's position, unturned.</summary>
        public Bounds bounds => new Bounds(transform.position + center, size);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        private Vector3 force;

        /// <summary>
        /// The position is ignored, so no torque arises, unlike Unity.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position) => this.force += force;

        internal void Step(float deltaTime)
        {
            if (!isKinematic)
            {
                velocity += (force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * deltaTime;
                Vector3 next = transform.position + velocity * deltaTime;
                if (next.y < 0f)
                {
                    next.y = 0f;
                    velocity = Vector3.zero;
                }
                transform.position = next;
            }
            force = Vector3.zero;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static Collider[] Colliders => Object.FindObjectsOfType<Collider>();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
                                               QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders.Where(c => Vector3.Distance(c.ClosestPointOnBounds(position), position) <= radius).ToArray();

        /// <summary>Colliders near the segment, tested at points no further apart than half the radius.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
                                                QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int steps = 1 + (int)Math.Ceiling(Vector3.Distance(point0, point1) / (radius / 2f));
            return Enumerable.Range(0, steps + 1)
                .SelectMany(i => OverlapSphere(point0 + (point1 - point0) * i / steps, radius))
                .Distinct().ToArray();
        }

        /// <summary>The nearest collider box the ray enters within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = -1)
        {
            // A ray that starts inside a box hits it at distance 0 here, while Unity's Raycast
            // skips colliders that contain its origin.
            hitInfo = default;
            hitInfo.distance = float.MaxValue;
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Colliders)
            {
                Bounds box = collider.bounds;
                float near = 0f;
                float far = maxDistance;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(dir[axis]) < 1e-6f)
                    {
                        far = origin[axis] < box.min[axis] || origin[axis] > box.max[axis] ? -1f : far;
                        continue;
                    }
                    float a = (box.min[axis] - origin[axis]) / dir[axis];
                    float b = (box.max[axis] - origin[axis]) / dir[axis];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far && near < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { point = origin + dir * near, distance = near, collider = collider };
                }
            }
            return hitInfo.collider;
        }

        internal static void Simulate(float deltaTime)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                body.Step(deltaTime);
            }
        }
    }
}
