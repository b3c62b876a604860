// Stand-in for UnityEngine (Unity engine): Physics queries and the physics step, RaycastHit, QueryTriggerInteraction. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// Unity's RaycastHit also exposes transform, rigidbody, triangleIndex and texture coordinates,
    /// but only point, normal, distance and collider exist here.
    /// </summary>
    public struct RaycastHit
    {
        private Collider m_Collider;

        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            m_Collider = collider;
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly HashSet<(int, int)> s_IgnoredPairs = new HashSet<(int, int)>();
        private static readonly int[] s_IgnoredLayers = new int[32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        // Queries read the transforms directly, so there is nothing to flush.
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Nothing here has an IgnoreCollision or IgnoreLayerCollision setter, and nothing else
        /// fills these private sets, so both lookups return false and every pair of layers
        /// collides; in Unity they reflect IgnoreCollision calls and the project's layer collision
        /// matrix.
        /// </summary>
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_IgnoredPairs.Contains(PairKey(collider1, collider2));

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_IgnoredLayers[layer1] & (1 << layer2)) != 0;

        private static (int, int) PairKey(Collider a, Collider b) =>
            a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        internal static void ResetState()
        {
            s_IgnoredPairs.Clear();
            Array.Clear(s_IgnoredLayers, 0, s_IgnoredLayers.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(PhysicsShape.Box(center, orientation, Vector3.one, Vector3.zero, halfExtents * 2f), mask, queryTriggerInteraction), results);

        // Concave mesh colliders are not answered, as in Unity; the poses given replace the transforms' (scale stays the transform's).
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null || !colliderA.IsConvex || !colliderB.IsConvex
                || !colliderA.TryGetShape(positionA, rotationA, out PhysicsShape a) || !colliderB.TryGetShape(positionB, rotationB, out PhysicsShape b))
                return false;
            return PhysicsShape.Penetration(a, b, out direction, out distance);
        }

        private static bool Accepts(Collider collider, int layerMask, QueryTriggerInteraction query) =>
            collider.IsLive && (layerMask & (1 << collider.gameObject.layer)) != 0
            && (!collider.isTrigger || query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f)
                return hits;
            Vector3 d = direction.normalized;
            foreach (Collider collider in EngineLoop.s_Colliders)
                if (Accepts(collider, layerMask, query) && collider.TryGetShape(out PhysicsShape shape)
                    && shape.Raycast(origin, d, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit(origin + d * distance, normal, distance, collider));
            return hits;
        }

        private static List<Collider> Overlap(PhysicsShape query, int layerMask, QueryTriggerInteraction trigger)
        {
            var found = new List<Collider>();
            foreach (Collider collider in EngineLoop.s_Colliders)
                if (Accepts(collider, layerMask, trigger) && collider.TryGetShape(out PhysicsShape shape)
                    && PhysicsShape.Penetration(query, shape, out _, out _))
                    found.Add(collider);
            return found;
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        // The physics step: bodies move (kinematic ones to their MovePosition/MoveRotation targets), then dynamic
        // bodies are pushed out of the solid colliders of everything else, losing the velocity that points into them.
        internal static void Simulate(float dt)
        {
            Rigidbody[] bodies = EngineLoop.s_Bodies.ToArray();
            foreach (Rigidbody body in bodies)
                if (body.IsSimulated)
                    body.Integrate(dt);
            foreach (Rigidbody body in bodies)
                if (body.IsSimulated && !body.isKinematic && body.detectCollisions)
                    Depenetrate(body);
        }

        /// <summary>
        /// A contact here only moves this body out and removes the inward part of its linear
        /// velocity relative to the other surface; unlike Unity's solver, no bounciness, friction
        /// or angular response is applied.
        /// </summary>
        private static void Depenetrate(Rigidbody body)
        {
            var own = new List<Collider>();
            foreach (Collider collider in EngineLoop.s_Colliders)
                if (collider.IsLive && !collider.isTrigger && ReferenceEquals(collider.attachedRigidbody, body))
                    own.Add(collider);
            for (int pass = 0; pass < 4 && own.Count > 0; pass++)
            {
                bool moved = false;
                foreach (Collider mine in own)
                {
                    foreach (Collider other in EngineLoop.s_Colliders)
                    {
                        if (!other.IsLive || other.isTrigger || own.Contains(other)
                            || GetIgnoreLayerCollision(mine.gameObject.layer, other.gameObject.layer) || GetIgnoreCollision(mine, other))
                            continue;
                        Rigidbody otherBody = other.attachedRigidbody;
                        if (ReferenceEquals(otherBody, body) || (otherBody != null && !otherBody.detectCollisions))
                            continue;
                        if (!mine.TryGetShape(out PhysicsShape a) || !other.TryGetShape(out PhysicsShape b) || !PhysicsShape.BoundsOverlap(a, b)
                            || !PhysicsShape.Penetration(a, b, out Vector3 normal, out float depth))
                            continue;
                        // Only this body moves, by the whole depth, whatever the other body's
                        // mass; Unity's solver shares the correction between two dynamic bodies
                        // according to their masses.
                        body.transform.position += normal * depth;
                        Vector3 surface = otherBody != null ? otherBody.GetPointVelocity(a.Center) : Vector3.zero;
                        float into = Vector3.Dot(body.m_Velocity - surface, normal);
                        if (into < 0f)
                            body.m_Velocity -= normal * into;
                        moved = true;
                    }
                }
                if (!moved)
                    break;
            }
        }
    }

    // A collider's world shape: an oriented box, or a capsule (segment A-B swept by Radius; a sphere when A == B).
    internal struct PhysicsShape
    {
        public bool IsBox;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;
        public Vector3 A;
        public Vector3 B;
        public float Radius;

        public static PhysicsShape Box(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 center, Vector3 size)
        {
            Vector3 s = Vector3.Scale(scale, size);
            return new PhysicsShape
            {
                IsBox = true,
                Center = position + rotation * Vector3.Scale(scale, center),
                Rotation = rotation,
                Half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f,
            };
        }

        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius, Quaternion rotation) =>
            new PhysicsShape { Center = (a + b) * 0.5f, A = a, B = b, Radius = radius, Rotation = rotation };

        private Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        private float HalfOf(int i) => i == 0 ? Half.x : i == 1 ? Half.y : Half.z;

        public Bounds Bounds
        {
            get
            {
                if (!IsBox)
                {
                    Vector3 d = B - A;
                    return new Bounds(Center, new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)) + Vector3.one * (2f * Radius));
                }
                Vector3 extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = Axis(i) * HalfOf(i);
                    extents += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
                }
                return new Bounds(Center, extents * 2f);
            }
        }

        public static bool BoundsOverlap(PhysicsShape a, PhysicsShape b)
        {
            Bounds x = a.Bounds, y = b.Bounds;
            Vector3 d = x.center - y.center, e = x.extents + y.extents;
            return Mathf.Abs(d.x) <= e.x && Mathf.Abs(d.y) <= e.y && Mathf.Abs(d.z) <= e.z;
        }

        // Signed distance from p to the surface (negative inside) and the outward normal there.
        public float Distance(Vector3 p, out Vector3 normal)
        {
            if (!IsBox)
            {
                Vector3 diff = p - ClosestOnSegment(A, B, p);
                float length = diff.magnitude;
                normal = length > 1e-6f ? diff / length : Rotation * Vector3.up;
                return length - Radius;
            }
            Vector3 l = Quaternion.Inverse(Rotation) * (p - Center);
            Vector3 q = new Vector3(Mathf.Abs(l.x) - Half.x, Mathf.Abs(l.y) - Half.y, Mathf.Abs(l.z) - Half.z);
            if (q.x > 0f || q.y > 0f || q.z > 0f)
            {
                Vector3 outside = l - ClampToBox(l);
                float length = outside.magnitude;
                normal = Rotation * (outside / length);
                return length;
            }
            int axis = q.x > q.y ? (q.x > q.z ? 0 : 2) : (q.y > q.z ? 1 : 2);
            float coordinate = axis == 0 ? l.x : axis == 1 ? l.y : l.z;
            normal = Axis(axis) * (coordinate >= 0f ? 1f : -1f);
            return axis == 0 ? q.x : axis == 1 ? q.y : q.z;
        }

        private Vector3 ClampToBox(Vector3 l) =>
            new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));

        // Rays that start inside a shape do not hit it, as in Unity. The direction is normalized.
        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (Distance(origin, out _) < 0f)
                return false;
            float best = float.PositiveInfinity;
            if (IsBox)
            {
                Quaternion inverse = Quaternion.Inverse(Rotation);
                Vector3 o = inverse * (origin - Center), d = inverse * direction;
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                int hitAxis = -1;
                float sign = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, h = HalfOf(i);
                    if (Mathf.Abs(di) < 1e-9f)
                    {
                        if (Mathf.Abs(oi) > h)
                            return false;
                        continue;
                    }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    if (t1 > t2)
                        (t1, t2) = (t2, t1);
                    if (t1 > tMin)
                    {
                        tMin = t1;
                        hitAxis = i;
                        sign = di > 0f ? -1f : 1f;
                    }
                    tMax = Mathf.Min(tMax, t2);
                }
                if (hitAxis < 0 || tMin > tMax || tMin < 0f || tMin > maxDistance)
                    return false;
                distance = tMin;
                normal = Axis(hitAxis) * sign;
                return true;
            }
            best = Mathf.Min(RaySphere(origin, direction, A, Radius), RaySphere(origin, direction, B, Radius));
            Vector3 axisVector = B - A;
            float length = axisVector.magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = axisVector / length, m = origin - A;
                Vector3 dd = direction - u * Vector3.Dot(direction, u), mm = m - u * Vector3.Dot(m, u);
                float a = Vector3.Dot(dd, dd), b = Vector3.Dot(dd, mm), c = Vector3.Dot(mm, mm) - Radius * Radius;
                float discriminant = b * b - a * c;
                if (a > 1e-12f && discriminant >= 0f)
                {
                    float t = (-b - Mathf.Sqrt(discriminant)) / a;
                    float along = Vector3.Dot(m + direction * t, u);
                    if (t >= 0f && along >= 0f && along <= length)
                        best = Mathf.Min(best, t);
                }
            }
            if (float.IsInfinity(best) || best > maxDistance)
                return false;
            distance = best;
            Vector3 point = origin + direction * best;
            normal = (point - ClosestOnSegment(A, B, point)).normalized;
            return true;
        }

        private static float RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius)
        {
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - radius * radius;
            float discriminant = b * b - c;
            if ((c > 0f && b > 0f) || discriminant < 0f)
                return float.PositiveInfinity;
            return Mathf.Max(0f, -b - Mathf.Sqrt(discriminant));
        }

        // Direction and depth that move a out of b; false when they do not overlap.
        public static bool Penetration(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float depth)
        {
            if (a.IsBox && b.IsBox)
                return BoxBox(a, b, out direction, out depth);
            if (!a.IsBox && !b.IsBox)
            {
                ClosestSegmentSegment(a.A, a.B, b.A, b.B, out Vector3 pa, out Vector3 pb);
                Vector3 diff = pa - pb;
                float length = diff.magnitude;
                depth = a.Radius + b.Radius - length;
                direction = length > 1e-6f ? diff / length : Vector3.up;
                return depth > 0f;
            }
            if (!a.IsBox)
                return CapsuleBox(a, b, out direction, out depth);
            bool hit = CapsuleBox(b, a, out direction, out depth);
            direction = -direction;
            return hit;
        }

        // The box's signed distance is convex along the capsule's segment: a ternary search finds its deepest point.
        private static bool CapsuleBox(PhysicsShape capsule, PhysicsShape box, out Vector3 direction, out float depth)
        {
            float lo = 0f, hi = 1f;
            if ((capsule.B - capsule.A).sqrMagnitude > 1e-12f)
            {
                for (int i = 0; i < 48; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (box.Distance(Vector3.Lerp(capsule.A, capsule.B, m1), out _) < box.Distance(Vector3.Lerp(capsule.A, capsule.B, m2), out _))
                        hi = m2;
                    else
                        lo = m1;
                }
            }
            float distance = box.Distance(Vector3.Lerp(capsule.A, capsule.B, (lo + hi) * 0.5f), out direction);
            depth = capsule.Radius - distance;
            return depth > 0f;
        }

        // Separating axis test over the 15 axes; face axes win ties.
        private static bool BoxBox(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero;
            depth = float.PositiveInfinity;
            float bestScore = float.PositiveInfinity;
            Vector3 offset = b.Center - a.Center;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis = k < 3 ? a.Axis(k) : k < 6 ? b.Axis(k - 3) : Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                float length = axis.magnitude;
                if (length < 1e-5f)
                    continue;
                axis /= length;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Mathf.Abs(Vector3.Dot(a.Axis(i), axis)) * a.HalfOf(i);
                    rb += Mathf.Abs(Vector3.Dot(b.Axis(i), axis)) * b.HalfOf(i);
                }
                float along = Vector3.Dot(offset, axis);
                float overlap = ra + rb - Mathf.Abs(along);
                if (overlap <= 0f)
                {
                    depth = 0f;
                    direction = Vector3.zero;
                    return false;
                }
                float score = k < 6 ? overlap : overlap + 1e-4f;
                if (score < bestScore)
                {
                    bestScore = score;
                    depth = overlap;
                    direction = along > 0f ? -axis : axis;
                }
            }
            return true;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float lengthSquared = Vector3.Dot(ab, ab);
            return lengthSquared < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSquared);
        }

        private static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                s = t = 0f;
            }
            else if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denominator = a * e - b * b;
                    s = denominator > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
