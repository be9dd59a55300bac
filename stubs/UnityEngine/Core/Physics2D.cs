// Stand-in for Unity's 2D physics: colliders and rigidbodies keep their values; Physics2D's point/area/circle
// overlap and line/ray queries test the colliders' shapes (box, circle) in world space.
// Nothing moves and no collision messages are sent by the stand-in itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set => transform.eulerAngles = new Vector3(0, 0, value); }
        /// <summary>
        /// MovePosition and the position setter write the Transform at once in this stub, unlike
        /// Unity, which moves the body during the next physics step and updates the Transform only
        /// afterwards.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds { get { var (min, max) = WorldBox(); return new Bounds((min + max) / 2f, max - min); } }
        internal Vector2 WorldCenter => transform.TransformPoint(offset);

        internal virtual (Vector2 min, Vector2 max) WorldBox() { var c = WorldCenter; return (c, c); }
        public virtual bool OverlapPoint(Vector2 point) { var (min, max) = WorldBox(); return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y; }
        // Fraction along start->end where the segment first touches the shape, or -1.
        internal virtual float SegmentHit(Vector2 start, Vector2 end) => Physics2D.SegmentBox(start, end, WorldBox());
        /// <summary>
        /// ClosestPoint clamps to the world bounding box for every shape in this stub, so a
        /// CircleCollider2D gives a point on its square box, unlike Unity, which gives a point on
        /// the circle's edge.
        /// </summary>
        public Vector2 ClosestPoint(Vector2 position) { var (min, max) = WorldBox(); return Vector2.Max(min, Vector2.Min(max, position)); }
        internal bool Queryable(int layerMask) =>
            isActiveAndEnabled && (layerMask & (1 << gameObject.layer)) != 0 && (Physics2D.queriesHitTriggers || !isTrigger);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        /// <summary>
        /// The box is always axis-aligned here and ignores the Transform's rotation, unlike Unity,
        /// where a BoxCollider2D turns with its object.
        /// </summary>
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
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); } }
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

    public struct ContactPoint2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
    }

    // Collision data a game stand-in or test builds and passes to OnCollisionEnter2D-style methods.
    public class Collision2D
    {
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector2 relativeVelocity { get; set; }
        public ContactPoint2D[] contacts { get; set; } = new ContactPoint2D[0];
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
    }

    public struct RaycastHit2D
    {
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
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider2D> Colliders(int layerMask) => Object.FindObjectsOfType<Collider2D>().Where(c => c.Queryable(layerMask));
        static bool BoxesOverlap((Vector2 min, Vector2 max) a, (Vector2 min, Vector2 max) b) =>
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
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers) => Colliders(layerMask).Where(c => c.OverlapPoint(point)).ToArray();

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
            Colliders(layerMask).Where(c => c is CircleCollider2D cc
                ? (cc.WorldCenter - point).magnitude <= cc.WorldRadius + radius
                : (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius).ToArray();
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();

        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers)
        {
            var box = (Vector2.Min(pointA, pointB), Vector2.Max(pointA, pointB));
            // Colliders are tested by their axis-aligned bounding boxes, so a circle whose box
            // corner reaches the area counts as a hit in this stub, unlike Unity, which tests the
            // shape itself.
            return Colliders(layerMask).Where(c => BoxesOverlap(c.WorldBox(), box)).ToArray();
        }
        public static int OverlapAreaNonAlloc(Vector2 pointA, Vector2 pointB, Collider2D[] results, int layerMask = DefaultRaycastLayers)
        {
            var found = OverlapAreaAll(pointA, pointB, layerMask);
            int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n;
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
        {
            var len = (end - start).magnitude; var dir = len > 0 ? (end - start) / len : Vector2.zero;
            // Every hit's normal is the reverse of the ray's direction in this stub, unlike Unity,
            // which gives the normal of the surface that was hit.
            return Colliders(layerMask).Select(c => (c, t: c.SegmentHit(start, end))).Where(x => x.t >= 0).OrderBy(x => x.t)
                .Select(x => new RaycastHit2D { collider = x.c, fraction = x.t, distance = x.t * len, point = start + (end - start) * x.t, normal = -dir }).ToArray();
        }
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => LinecastAll(start, end, layerMask).FirstOrDefault();
        /// <summary>
        /// An infinite distance is cut to 1e6 units in this stub, unlike Unity, which casts without
        /// a length limit.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Linecast(origin, origin + direction.normalized * (float.IsInfinity(distance) ? 1e6f : distance), layerMask);
    }
}
