// Stand-in for Unity's physics: box colliders, raycasts against them by layer, trigger callbacks, Rigidbody, LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        /// <summary>
        /// Always gives the collider's transform; Unity gives the attached Rigidbody's transform
        /// when the collider has one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;

        internal virtual bool Intersect(Ray ray, out float distance) { distance = 0f; return false; }
        internal virtual (Vector3 min, Vector3 max) Bounds() => (Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Slab test in the collider's own space; the distance along the world ray stays the same.
        internal override bool Intersect(Ray ray, out float distance)
        {
            var origin = transform.InverseTransformPoint(ray.origin) - center;
            var direction = transform.InverseTransformPoint(ray.origin + ray.direction) - center - origin;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > half[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // When the ray starts inside the box, near is negative and the exit distance counts as
            // a hit; Unity's raycasts don't detect colliders that contain the ray's origin.
            distance = near >= 0f ? near : far;
            return near <= far && far >= 0f;
        }

        internal override (Vector3 min, Vector3 max) Bounds()
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                corners.Add(transform.TransformPoint(center + Vector3.Scale(size / 2f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return (new Vector3(corners.Min(c => c.x), corners.Min(c => c.y), corners.Min(c => c.z)),
                new Vector3(corners.Max(c => c.x), corners.Max(c => c.y), corners.Max(c => c.z)));
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Moves the transform at once, with no velocity, gravity or collisions; Unity applies
        /// MovePosition during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public struct LayerMask
    {
        // The 32 layer names of the project's settings; 0 to 5 are Unity's own, the project names the others.
        public static readonly string[] layerNames = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" }
            .Concat(Enumerable.Repeat("", 26)).ToArray();

        public static int NameToLayer(string layerName) => Array.IndexOf(layerNames, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Live() =>
            GameObject.all.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => !c.destroyed && c.enabled);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (var collider in Live().Where(c => (layerMask & 1 << c.gameObject.layer) != 0))
                if (collider.Intersect(ray, out float distance) && distance <= best)
                {
                    best = distance;
                    hitInfo = new RaycastHit { collider = collider, distance = distance, point = ray.origin + ray.direction * distance };
                }
            return hitInfo.collider != null;
        }

        // Each fixed step: trigger colliders that start, keep or stop overlapping another collider.
        internal static void Step()
        {
            var bounds = Live().ToDictionary(c => c, c => c.Bounds());
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in bounds.Keys.Where(c => c.isTrigger))
            {
                var (min, max) = bounds[trigger];
                foreach (var other in bounds.Keys.Where(c => c.gameObject != trigger.gameObject))
                {
                    var (omin, omax) = bounds[other];
                    // Overlap is tested on world axis-aligned bounds, not the rotated box, and
                    // needs no Rigidbody on either side, whereas Unity tests the real shapes and
                    // sends trigger messages only when one object has a Rigidbody.
                    if (min.x <= omax.x && max.x >= omin.x && min.y <= omax.y && max.y >= omin.y && min.z <= omax.z && max.z >= omin.z)
                        now.Add((trigger, other));
                }
            }
            foreach (var pair in now)
                Send(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToList())
                if (!pair.Item1.destroyed && !pair.Item2.destroyed) Send(pair, "OnTriggerExit");
            touching.Clear();
            touching.UnionWith(now);
        }

        static void Send((Collider trigger, Collider other) pair, string message)
        {
            foreach (var b in pair.trigger.gameObject.components.OfType<MonoBehaviour>()) Player.Call(b, message, pair.other);
            foreach (var b in pair.other.gameObject.components.OfType<MonoBehaviour>()) Player.Call(b, message, pair.trigger);
        }

        internal static void Reset() => touching.Clear();
    }
}
