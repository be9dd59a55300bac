// Stand-in for Unity's 2D physics: colliders and rigidbodies keep their values; Physics2D's point/area/circle
// overlap and line/ray queries test the colliders' shapes (box, circle, polygon, capsule as box) in world space.
// Nothing moves and no collision messages are sent by the stand-in itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodySleepMode2D { NeverSleep, StartAwake, StartAsleep }
    public enum CapsuleDirection2D { Vertical, Horizontal }

    public sealed class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public Vector2 velocity { get; set; }
        public Vector2 linearVelocity { get => velocity; set => velocity = value; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool simulated { get; set; } = true;
        public bool useAutoMass { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0; set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        public RigidbodyConstraints2D constraints { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodySleepMode2D sleepMode { get; set; } = RigidbodySleepMode2D.StartAwake;
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public float inertia { get; set; } = 1f;
        public Vector2 centerOfMass { get; set; }
        public Vector2 worldCenterOfMass => (Vector2)transform.position + centerOfMass;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set => transform.eulerAngles = new Vector3(0, 0, value); }
        bool m_Sleeping;
        public bool IsSleeping() => m_Sleeping;
        public bool IsAwake() => !m_Sleeping;
        public void Sleep() => m_Sleeping = true;
        public void WakeUp() => m_Sleeping = false;
        public void MovePosition(Vector2 p) => position = p;
        public void MoveRotation(float angle) => rotation = angle;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);
        public void AddForce(Vector2 force, ForceMode2D mode) { if (bodyType == RigidbodyType2D.Dynamic) velocity += force / Math.Max(mass, 1e-4f) * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime); }
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force) => AddForce(force, mode);
        public void AddRelativeForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) => AddForce(transform.rotation * (Vector3)force, mode);
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force) { if (bodyType == RigidbodyType2D.Dynamic) angularVelocity += torque / Math.Max(inertia, 1e-4f); }
        public bool OverlapPoint(Vector2 point) => GetComponentsInChildren<Collider2D>().Any(c => c.OverlapPoint(point));
        public Vector2 GetPoint(Vector2 world) => transform.InverseTransformPoint(world);
        public Vector2 GetRelativePoint(Vector2 local) => transform.TransformPoint(local);
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public float density { get; set; } = 1f;
        public bool usedByEffector { get; set; }
        public bool usedByComposite { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public float friction => sharedMaterial != null ? sharedMaterial.friction : 0.4f;
        public float bounciness => sharedMaterial != null ? sharedMaterial.bounciness : 0f;
        public Bounds bounds { get { var (min, max) = WorldBox(); return new Bounds((min + max) / 2f, max - min); } }
        internal Vector2 WorldCenter => transform.TransformPoint(offset);

        internal virtual (Vector2 min, Vector2 max) WorldBox() { var c = WorldCenter; return (c, c); }
        public virtual bool OverlapPoint(Vector2 point) { var (min, max) = WorldBox(); return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y; }
        // Fraction along start->end where the segment first touches the shape, or -1.
        internal virtual float SegmentHit(Vector2 start, Vector2 end) => Physics2D.SegmentBox(start, end, WorldBox());
        public Vector2 ClosestPoint(Vector2 position) { var (min, max) = WorldBox(); return Vector2.Max(min, Vector2.Min(max, position)); }
        public bool IsTouching(Collider2D collider) => collider != null && Physics2D.BoxesOverlap(WorldBox(), collider.WorldBox());
        public bool IsTouchingLayers(int layerMask = -1) => Physics2D.Colliders(layerMask).Any(c => c != this && IsTouching(c));
        public int OverlapCollider(ContactFilter2D filter, Collider2D[] results)
        {
            var hits = Physics2D.Colliders(filter.useLayerMask ? (int)filter.layerMask : -1).Where(c => c != this && IsTouching(c)).ToArray();
            int n = Math.Min(hits.Length, results.Length); Array.Copy(hits, results, n); return n;
        }
        internal bool Queryable(int layerMask) =>
            isActiveAndEnabled && (layerMask & (1 << gameObject.layer)) != 0 && (Physics2D.queriesHitTriggers || !isTrigger);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        public bool autoTiling { get; set; }
        internal override (Vector2 min, Vector2 max) WorldBox()
        {
            var c = WorldCenter; var s = transform.lossyScale;
            var half = new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)) / 2f + new Vector2(edgeRadius, edgeRadius);
            return (c - half, c + half);
        }
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        internal override (Vector2 min, Vector2 max) WorldBox()
        {
            var c = WorldCenter; var s = transform.lossyScale;
            var half = new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)) / 2f;
            return (c - half, c + half);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); } }
        internal override (Vector2 min, Vector2 max) WorldBox() { var c = WorldCenter; var r = new Vector2(WorldRadius, WorldRadius); return (c - r, c + r); }
        public override bool OverlapPoint(Vector2 point) => (point - WorldCenter).sqrMagnitude <= WorldRadius * WorldRadius;
        internal override float SegmentHit(Vector2 a, Vector2 b)
        {
            var c = WorldCenter; var r = WorldRadius; var d = b - a; var f = a - c;
            if (f.sqrMagnitude <= r * r) return 0f;
            float A = Vector2.Dot(d, d), B = 2 * Vector2.Dot(f, d), C = Vector2.Dot(f, f) - r * r;
            float disc = B * B - 4 * A * C;
            if (A == 0 || disc < 0) return -1;
            float t = (-B - (float)Math.Sqrt(disc)) / (2 * A);
            return t >= 0 && t <= 1 ? t : -1;
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        Vector2[][] m_Paths = { new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) } };
        public Vector2[] points { get => m_Paths[0]; set => m_Paths = new[] { value ?? new Vector2[0] }; }
        public int pathCount { get => m_Paths.Length; set => Array.Resize(ref m_Paths, value); }
        public Vector2[] GetPath(int index) => m_Paths[index] ?? new Vector2[0];
        public void SetPath(int index, Vector2[] points) { if (index >= m_Paths.Length) pathCount = index + 1; m_Paths[index] = points; }
        public int GetTotalPointCount() => m_Paths.Sum(p => p?.Length ?? 0);
        IEnumerable<Vector2[]> WorldPaths() => m_Paths.Where(p => p != null && p.Length > 0).Select(p => p.Select(v => (Vector2)transform.TransformPoint(v + offset)).ToArray());
        internal override (Vector2 min, Vector2 max) WorldBox()
        {
            var all = WorldPaths().SelectMany(p => p).ToArray();
            if (all.Length == 0) return base.WorldBox();
            return (all.Aggregate(Vector2.Min), all.Aggregate(Vector2.Max));
        }
        public override bool OverlapPoint(Vector2 p)
        {
            bool inside = false;
            foreach (var poly in WorldPaths())
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                    if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                        inside = !inside;
            return inside;
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = { new Vector2(-0.5f, 0), new Vector2(0.5f, 0) };
        public float edgeRadius { get; set; }
        public int pointCount => points.Length;
        internal override (Vector2 min, Vector2 max) WorldBox()
        {
            var w = points.Select(v => (Vector2)transform.TransformPoint(v + offset)).ToArray();
            if (w.Length == 0) return base.WorldBox();
            var r = new Vector2(edgeRadius, edgeRadius);
            return (w.Aggregate(Vector2.Min) - r, w.Aggregate(Vector2.Max) + r);
        }
    }

    public class CompositeCollider2D : Collider2D { }

    public struct ContactPoint2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float separation { get; set; }
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Rigidbody2D rigidbody { get; set; }
        public Vector2 relativeVelocity { get; set; }
    }

    // Collision data a game stand-in or test can build and pass to OnCollisionEnter2D-style methods.
    public class Collision2D
    {
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Rigidbody2D otherRigidbody => otherCollider != null ? otherCollider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector2 relativeVelocity { get; set; }
        public bool enabled { get; set; } = true;
        public ContactPoint2D[] contacts { get; set; } = new ContactPoint2D[0];
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
        public int GetContacts(ContactPoint2D[] results) { int n = Math.Min(results.Length, contacts.Length); Array.Copy(contacts, results, n); return n; }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useDepth, useNormalAngle;
        public LayerMask layerMask;
        public float minDepth, maxDepth, minNormalAngle, maxNormalAngle;
        public ContactFilter2D NoFilter() { useTriggers = true; useLayerMask = false; return this; }
        public void SetLayerMask(LayerMask mask) { layerMask = mask; useLayerMask = true; }
        public void ClearLayerMask() => useLayerMask = false;
    }

    public struct RaycastHit2D
    {
        public Vector2 centroid { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider { get; set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static SimulationMode2D simulationMode { get; set; }
        static readonly HashSet<(int, int)> s_IgnoredLayers = new HashSet<(int, int)>();

        internal static IEnumerable<Collider2D> Colliders(int layerMask) => Object.FindObjectsOfType<Collider2D>().Where(c => c.Queryable(layerMask));
        internal static bool BoxesOverlap((Vector2 min, Vector2 max) a, (Vector2 min, Vector2 max) b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y;
        internal static float SegmentBox(Vector2 a, Vector2 b, (Vector2 min, Vector2 max) box)
        {
            float t0 = 0, t1 = 1; var d = b - a;
            for (int i = 0; i < 2; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (a[i] < box.min[i] || a[i] > box.max[i]) return -1; continue; }
                float u0 = (box.min[i] - a[i]) / d[i], u1 = (box.max[i] - a[i]) / d[i];
                if (u0 > u1) { var tmp = u0; u0 = u1; u1 = tmp; }
                t0 = Math.Max(t0, u0); t1 = Math.Min(t1, u1);
                if (t0 > t1) return -1;
            }
            return t0;
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) => OverlapPointAll(point, layerMask).FirstOrDefault();
        public static Collider2D OverlapPoint(Vector2 point, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => OverlapPoint(point, layerMask);
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers) => Colliders(layerMask).Where(c => c.OverlapPoint(point)).ToArray();
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => OverlapPointAll(point, layerMask);
        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapPointAll(point, layerMask), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
            Colliders(layerMask).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius && (!(c is CircleCollider2D) || CircleTouches((CircleCollider2D)c, point, radius))).ToArray();
        static bool CircleTouches(CircleCollider2D c, Vector2 p, float r) { var (min, max) = c.WorldBox(); var cr = (max.x - min.x) / 2f; return (c.WorldCenter - p).magnitude <= cr + r; }
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => OverlapCircleAll(point, radius, layerMask);
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapCircleAll(point, radius, layerMask), results);

        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers)
        {
            var box = (Vector2.Min(pointA, pointB), Vector2.Max(pointA, pointB));
            return Colliders(layerMask).Where(c => BoxesOverlap(c.WorldBox(), box)).ToArray();
        }
        public static Collider2D OverlapArea(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers) => OverlapAreaAll(pointA, pointB, layerMask).FirstOrDefault();
        public static int OverlapAreaNonAlloc(Vector2 pointA, Vector2 pointB, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapAreaAll(pointA, pointB, layerMask), results);
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => OverlapAreaAll(point - size / 2f, point + size / 2f, layerMask);
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => OverlapBoxAll(point, size, angle, layerMask).FirstOrDefault();
        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapBoxAll(point, size, angle, layerMask), results);

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
        {
            var len = (end - start).magnitude; var dir = len > 0 ? (end - start) / len : Vector2.zero;
            return Colliders(layerMask).Select(c => (c, t: c.SegmentHit(start, end))).Where(x => x.t >= 0).OrderBy(x => x.t)
                .Select(x => new RaycastHit2D { collider = x.c, fraction = x.t, distance = x.t * len, point = start + (end - start) * x.t, normal = -dir, centroid = start + (end - start) * x.t }).ToArray();
        }
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => LinecastAll(start, end, layerMask).FirstOrDefault();
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Linecast(start, end, layerMask);
        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers) => Fill(LinecastAll(start, end, layerMask), results);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            LinecastAll(origin, origin + direction.normalized * (float.IsInfinity(distance) ? 1e6f : distance), layerMask);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers) => RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Raycast(origin, direction, distance, layerMask);
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Fill(RaycastAll(origin, direction, distance, layerMask), results);
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(origin, direction, distance, layerMask);
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(origin, direction, distance, layerMask);

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true) { }
        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => false;
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { if (ignore) s_IgnoredLayers.Add((Math.Min(layer1, layer2), Math.Max(layer1, layer2))); else s_IgnoredLayers.Remove((Math.Min(layer1, layer2), Math.Max(layer1, layer2))); }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        public static void SyncTransforms() { }
        public static bool Simulate(float step) => true;

        static int Fill<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
    }

    public enum SimulationMode2D { FixedUpdate, Update, Script }
}
