// Stand-in for the game engine's physics: colliders and rigidbodies hold their values; casts and
// overlaps test the live colliders' world bounds (boxes), so they hit only what the code put there.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>
        /// Setting this field does not run OnEnable or OnDisable as Unity's Collider.enabled
        /// property does; Live reads the flag only when a query runs.
        /// </summary>
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        protected virtual Bounds Local => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => transform.TransformBounds(Local);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class PhysicsMaterial : Object { public float staticFriction, dynamicFriction; }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        protected override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        protected override Bounds Local => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        protected override Bounds Local
        {
            get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh; public bool convex;
        protected override Bounds Local => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public Vector3 linearVelocity, angularVelocity, centerOfMass;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Only VelocityChange is applied as given here. Every other mode, including Impulse and
        /// Acceleration, is applied as Force, at f / mass * fixedDeltaTime. In Unity, Impulse gives
        /// f / mass, Acceleration gives f * fixedDeltaTime, and the change lands at the next
        /// physics step rather than at once.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => linearVelocity += mode == ForceMode.VelocityChange ? f : f / mass * Time.fixedDeltaTime;
        /// <summary>
        /// Empty here. Nothing in this stub sleeps, so neither WakeUp nor Sleep changes anything.
        /// </summary>
        public void WakeUp() { }
        public void Sleep() { }
    }

    public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>A layer's number; a name not seen yet gets the next free one.</summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            // A name that is not defined gets the next free slot here, up to 32 layers. Unity
            // instead returns -1 for a layer name that the project does not define.
            lock (Names) { int i = Names.IndexOf(name); if (i >= 0) return i; if (Names.Count >= 32) return -1; Names.Add(name); return Names.Count - 1; }
        }
        public static string LayerToName(int layer) { lock (Names) return layer >= 0 && layer < Names.Count ? Names[layer] : ""; }
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static int Fill(IEnumerable<Collider> found, Collider[] results) { int n = 0; foreach (var c in found) { if (n >= results.Length) break; results[n++] = c; } return n; }

        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Live(mask, q).Where(c => (c.bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 half, Collider[] results, Quaternion rot, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // The turned box's corners, without a Transform (one made here would stay among the live objects).
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) box.Encapsulate(center + rot * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Fill(Live(mask, q).Where(c => c.bounds.Intersects(box)), results);
        }

        /// <summary>Every collider whose bounds, grown by radius, the ray meets within its length, nearest first.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(mask, q))
            {
                var b = c.bounds; b.Expand(radius * 2f);
                // Slab starts tmin at 0, so a ray whose origin is inside a box hits it at distance
                // 0. Unity's Raycast does not detect colliders that contain the ray's origin.
                if (!Slab(b, origin, dir, out float t, out Vector3 n) || t > max) continue;
                hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = n });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.MaxValue; normal = -d; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) { t = 0; return false; } continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { t = 0; return false; }
            }
            t = tmin;
            if (axis >= 0) { normal = Vector3.zero; normal[axis] = d[axis] > 0 ? -1f : 1f; }
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(o, 0f, d, max, mask, q);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Copy(RaycastAll(o, d, max, mask, q), results);
        public static int SphereCastNonAlloc(Vector3 o, float r, Vector3 d, RaycastHit[] results, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Copy(SphereCastAll(o, r, d, max, mask, q), results);
        /// <summary>
        /// The mask defaults to -1, which includes the Ignore Raycast layer. Unity's Raycast
        /// defaults to DefaultRaycastLayers, which leaves that layer out.
        /// </summary>
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1) => First(RaycastAll(o, d, max, mask), out hit);
        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1) => RaycastAll(o, d, max, mask).Length > 0;
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1) => Raycast(ray.origin, ray.direction, out hit, max, mask);
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1) => First(SphereCastAll(o, r, d, max, mask, QueryTriggerInteraction.UseGlobal), out hit);
        static int Copy(RaycastHit[] hits, RaycastHit[] results) { int n = Math.Min(hits.Length, results.Length); Array.Copy(hits, results, n); return n; }
        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0; }
        /// <summary>
        /// The pair is stored as given, so (a, b) and (b, a) are separate entries. No query in this
        /// stub reads the set. In Unity the call stops contacts between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { lock (Ignored) if (ignore) Ignored.Add((a, b)); else Ignored.Remove((a, b)); }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public static class BoundsTransform
    {
        /// <summary>World box around a local box under this transform.</summary>
        public static Bounds TransformBounds(this Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }
}
