// Stand-in for the engine's physics: colliders are boxes or spheres around their transform, and
// queries answer from the bounds of the enabled colliders of active objects. No simulation.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Only the transform's position is used here, so the box ignores rotation and scale and
        /// has no size. Unity gives the world-space box around the whole shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The size is multiplied by localScale and the rotation is ignored. Unity's bounds enclose
        /// the rotated box at its world (lossy) scale, so results differ under parent scale or a
        /// turned box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.localScale));
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The box always stands upright and ignores direction and scale. Unity aligns it with the
        /// capsule's axis.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, height, radius * 2f));
        /// <summary>The capsule's axis: 0 is X, 1 is Y (upright, the only one these bounds describe), 2 is Z.</summary>
        public int direction { get; set; } = 1;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Nothing integrates this velocity, so a body only moves through position, MovePosition or
        /// its transform.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        /// <summary>
        /// Force and Acceleration divide by mass without a timestep, so Acceleration still depends
        /// on mass. Unity scales both by the fixed delta time and leaves mass out of Acceleration.
        /// For example, force 10 on mass 2 in Force mode adds 5 here.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += mode == ForceMode.VelocityChange ? force : force / mass;
        /// <summary>A body sleeps while it does not move; waking it lets it move again.</summary>
        public bool IsSleeping() => m_sleeping;
        public void Sleep() => m_sleeping = true;
        public void WakeUp() => m_sleeping = false;
        private bool m_sleeping;
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        /// <summary>
        /// An unknown name is added as a new layer and its index is returned. Unity returns -1, and
        /// GetMask leaves such names out.
        /// </summary>
        public static int NameToLayer(string layerName) => Layers.IndexOf(layerName) is int i && i >= 0 ? i : Add(layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Layers.Count ? Layers[layer] : "";
        private static readonly List<string> Layers = new List<string> { "Default" };
        private static int Add(string name) { Layers.Add(name); return Layers.Count - 1; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;

        public static IEnumerable<Collider> All(int layerMask) =>
            GameObject.s_all.ToList().Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g.m_components.OfType<Collider>()).Where(c => c.enabled);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            All(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask);
            int n = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = AllLayers) => OverlapSphere(position, radius, layerMask).Length > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>Colliders whose bounds meet the box; a turned box is taken as the axis-aligned box around it.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return All(layerMask).Where(c => !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) && c.bounds.Intersects(box)).ToArray();
        }

        /// <summary>Transforms are read directly by every query, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        /// <summary>The nearest collider the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Every enabled collider the ray enters within maxDistance, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in All(layerMask))
            {
                if (query == QueryTriggerInteraction.Ignore && c.isTrigger) continue;
                Bounds b = c.bounds;
                float tmin = 0f, tmax = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (System.Math.Abs(d[i]) < 1e-8f) { miss = origin[i] < b.min[i] || origin[i] > b.max[i]; continue; }
                    float t1 = (b.min[i] - origin[i]) / d[i], t2 = (b.max[i] - origin[i]) / d[i];
                    tmin = System.Math.Max(tmin, System.Math.Min(t1, t2));
                    tmax = System.Math.Min(tmax, System.Math.Max(t1, t2));
                    miss = tmin > tmax;
                }
                // A ray that starts inside a box hits it at distance 0, where Unity reports no
                // hit. The normal is always against the ray, not the face's normal.
                if (!miss) hits.Add(new RaycastHit { point = origin + d * tmin, distance = tmin, collider = c, normal = -d });
            }
            return hits.ToArray();
        }

        /// <summary>Colliders whose bounds come within radius of the segment from point0 to point1.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in All(layerMask))
            {
                if (n == results.Length) break;
                if (query == QueryTriggerInteraction.Ignore && c.isTrigger) continue;
                Bounds b = c.bounds;
                for (int i = 0; i <= 16; i++)
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, i / 16f)) < radius * radius) { results[n++] = c; break; }
            }
            return n;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Unity returns the attached rigidbody's transform when there is one; this always gives
        /// the collider's own transform.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }
}

namespace UnityEngine
{
    /// <summary>What a collision reports: the other collider and the speed they met at.</summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
    }
}
