// Stand-in for the Unity engine (see README.md): the world-space shapes of colliders and the geometry tests between them.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A collider's shape in world space: a core (an axis-aligned box, or a segment that may be a single
    /// point) grown by a radius. Boxes and meshes are boxes with radius 0; spheres are a point with a radius;
    /// capsules are a segment with a radius.
    /// </summary>
    internal struct WorldShape
    {
        internal bool valid;
        internal bool box;
        internal Vector3 center;
        internal Vector3 half;
        internal Vector3 a;
        internal Vector3 b;
        internal float radius;

        internal static WorldShape Box(Vector3 center, Vector3 half)
        {
            return new WorldShape { valid = true, box = true, center = center, half = Abs(half) };
        }

        internal static WorldShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new WorldShape { valid = true, box = false, a = a, b = b, radius = Mathf.Abs(radius) };
        }

        internal Vector3 min
        {
            get
            {
                if (box)
                {
                    return center - half;
                }
                return Vector3.Min(a, b) - new Vector3(radius, radius, radius);
            }
        }

        internal Vector3 max
        {
            get
            {
                if (box)
                {
                    return center + half;
                }
                return Vector3.Max(a, b) + new Vector3(radius, radius, radius);
            }
        }

        internal Bounds bounds
        {
            get
            {
                var result = new Bounds();
                result.SetMinMax(min, max);
                return result;
            }
        }

        internal void Translate(Vector3 delta)
        {
            center += delta;
            a += delta;
            b += delta;
        }

        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
    }

    internal static class Geometry
    {
        private const float Tiny = 1e-6f;

        /// <summary>Prefers the vertical axis when its penetration is within this much of the least one, so resting bodies are pushed up rather than sideways at seams.</summary>
        private const float VerticalPreference = 0.01f;

        internal static float Get(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        }

        internal static Vector3 Axis(int axis, float sign)
        {
            return axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
        }

        internal static Vector3 ClosestOnBox(Vector3 p, Vector3 center, Vector3 half)
        {
            return new Vector3(
                Mathf.Clamp(p.x, center.x - half.x, center.x + half.x),
                Mathf.Clamp(p.y, center.y - half.y, center.y + half.y),
                Mathf.Clamp(p.z, center.z - half.z, center.z + half.z));
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < Tiny * Tiny)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>The point of the shape's core nearest to p.</summary>
        internal static Vector3 ClosestOnCore(in WorldShape s, Vector3 p)
        {
            return s.box ? ClosestOnBox(p, s.center, s.half) : ClosestOnSegment(p, s.a, s.b);
        }

        /// <summary>The point of the shape nearest to p; a point inside is returned as it is.</summary>
        internal static Vector3 ClosestPoint(in WorldShape s, Vector3 p)
        {
            Vector3 q = ClosestOnCore(s, p);
            if (s.box)
            {
                return q;
            }
            Vector3 d = p - q;
            float dist = d.magnitude;
            if (dist <= s.radius)
            {
                return p;
            }
            return q + d * (s.radius / dist);
        }

        /// <summary>
        /// The gap between the surfaces of two shapes (negative when they overlap), with the normal
        /// pointing from b toward a and a point of contact between them.
        /// </summary>
        internal static float Separation(in WorldShape a, in WorldShape b, out Vector3 normal, out Vector3 point)
        {
            if (a.box && b.box)
            {
                return BoxBox(a.center, a.half, b.center, b.half, out normal, out point);
            }
            if (!a.box && b.box)
            {
                return SegmentBox(a, b, out normal, out point);
            }
            if (a.box)
            {
                float sep = SegmentBox(b, a, out normal, out point);
                normal = -normal;
                return sep;
            }
            return SegmentSegment(a, b, out normal, out point);
        }

        private static float BoxBox(Vector3 ca, Vector3 ha, Vector3 cb, Vector3 hb, out Vector3 normal, out Vector3 point)
        {
            Vector3 d = ca - cb;
            float ox = ha.x + hb.x - Mathf.Abs(d.x);
            float oy = ha.y + hb.y - Mathf.Abs(d.y);
            float oz = ha.z + hb.z - Mathf.Abs(d.z);
            // The overlap region (or the gap between the boxes) gives the contact point.
            Vector3 lo = Vector3.Max(ca - ha, cb - hb);
            Vector3 hi = Vector3.Min(ca + ha, cb + hb);
            point = (lo + hi) * 0.5f;
            if (ox > 0f && oy > 0f && oz > 0f)
            {
                int axis = LeastAxis(ox, oy, oz);
                float depth = axis == 0 ? ox : axis == 1 ? oy : oz;
                float s = Get(d, axis);
                normal = Axis(axis, s < 0f ? -1f : 1f);
                return -depth;
            }
            var gap = new Vector3(
                ox < 0f ? -ox * Mathf.Sign(d.x) : 0f,
                oy < 0f ? -oy * Mathf.Sign(d.y) : 0f,
                oz < 0f ? -oz * Mathf.Sign(d.z) : 0f);
            float dist = gap.magnitude;
            if (dist > Tiny)
            {
                normal = gap / dist;
                return dist;
            }
            // Touching faces: the axis with no overlap is the normal.
            int touching = ox <= oy && ox <= oz ? 0 : oy <= oz ? 1 : 2;
            normal = Axis(touching, Get(d, touching) < 0f ? -1f : 1f);
            return 0f;
        }

        private static int LeastAxis(float ox, float oy, float oz)
        {
            float least = Mathf.Min(ox, Mathf.Min(oy, oz));
            if (oy <= least + VerticalPreference)
            {
                return 1;
            }
            return ox <= oz ? 0 : 2;
        }

        /// <summary>Segment-cored shape s against box-cored shape b; the normal points from the box toward s.</summary>
        private static float SegmentBox(in WorldShape s, in WorldShape b, out Vector3 normal, out Vector3 point)
        {
            Vector3 p = ClosestOnSegmentToBox(s.a, s.b, b.center, b.half);
            Vector3 q = ClosestOnBox(p, b.center, b.half);
            Vector3 d = p - q;
            float dist = d.magnitude;
            if (dist > Tiny)
            {
                normal = d / dist;
                point = q;
                return dist - s.radius;
            }
            // The core is inside the box: the box around the whole shape is pushed out along its least penetration.
            Vector3 center = (s.min + s.max) * 0.5f;
            Vector3 half = (s.max - s.min) * 0.5f;
            float sep = BoxBox(center, half, b.center, b.half, out normal, out point);
            point = q;
            return sep;
        }

        /// <summary>
        /// The point of segment ab nearest to the box. Along the segment each axis's distance outside the box is
        /// piecewise linear, so the squared distance is a quadratic between the points where the segment crosses
        /// a face plane: each piece is minimised exactly.
        /// </summary>
        internal static Vector3 ClosestOnSegmentToBox(Vector3 a, Vector3 b, Vector3 center, Vector3 half)
        {
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            float dz = b.z - a.z;
            if (dx * dx + dy * dy + dz * dz < Tiny * Tiny)
            {
                return a;
            }
            float loX = center.x - half.x;
            float hiX = center.x + half.x;
            float loY = center.y - half.y;
            float hiY = center.y + half.y;
            float loZ = center.z - half.z;
            float hiZ = center.z + half.z;
            // The parameters where the segment crosses a face plane split it into quadratic pieces.
            Span<float> cuts = stackalloc float[8];
            int count = 0;
            cuts[count++] = 0f;
            cuts[count++] = 1f;
            AddCut(cuts, ref count, a.x, dx, loX);
            AddCut(cuts, ref count, a.x, dx, hiX);
            AddCut(cuts, ref count, a.y, dy, loY);
            AddCut(cuts, ref count, a.y, dy, hiY);
            AddCut(cuts, ref count, a.z, dz, loZ);
            AddCut(cuts, ref count, a.z, dz, hiZ);
            for (int i = 1; i < count; i++)
            {
                float key = cuts[i];
                int j = i - 1;
                while (j >= 0 && cuts[j] > key)
                {
                    cuts[j + 1] = cuts[j];
                    j--;
                }
                cuts[j + 1] = key;
            }
            float bestT = 0f;
            float bestF = float.PositiveInfinity;
            for (int i = 0; i + 1 < count; i++)
            {
                float t0 = cuts[i];
                float t1 = cuts[i + 1];
                float mid = (t0 + t1) * 0.5f;
                // On this piece each axis is below, inside or above the box: sum of squares of linear terms.
                float sab = 0f;
                float sbb = 0f;
                Piece(a.x, dx, loX, hiX, mid, ref sab, ref sbb);
                Piece(a.y, dy, loY, hiY, mid, ref sab, ref sbb);
                Piece(a.z, dz, loZ, hiZ, mid, ref sab, ref sbb);
                float t = sbb > 1e-12f ? Mathf.Clamp(-sab / sbb, t0, t1) : t0;
                float f = SqrOutside(a.x + dx * t, loX, hiX) + SqrOutside(a.y + dy * t, loY, hiY) + SqrOutside(a.z + dz * t, loZ, hiZ);
                if (f < bestF)
                {
                    bestF = f;
                    bestT = t;
                }
            }
            return new Vector3(a.x + dx * bestT, a.y + dy * bestT, a.z + dz * bestT);
        }

        private static void AddCut(Span<float> cuts, ref int count, float start, float d, float plane)
        {
            if (d > 1e-12f || d < -1e-12f)
            {
                float t = (plane - start) / d;
                if (t > 0f && t < 1f)
                {
                    cuts[count++] = t;
                }
            }
        }

        /// <summary>Adds the linear term a + b t of one axis's distance outside [lo, hi] (as the sums a*b and b*b) on the piece around mid.</summary>
        private static void Piece(float start, float d, float lo, float hi, float mid, ref float sab, ref float sbb)
        {
            float p = start + d * mid;
            if (p < lo)
            {
                float a0 = lo - start;
                sab += a0 * -d;
                sbb += d * d;
            }
            else if (p > hi)
            {
                float a0 = start - hi;
                sab += a0 * d;
                sbb += d * d;
            }
        }

        private static float SqrOutside(float p, float lo, float hi)
        {
            float d = p < lo ? lo - p : p > hi ? p - hi : 0f;
            return d * d;
        }

        internal static float SqrDistanceToBox(Vector3 p, Vector3 center, Vector3 half)
        {
            return (ClosestOnBox(p, center, half) - p).sqrMagnitude;
        }

        private static float SegmentSegment(in WorldShape s1, in WorldShape s2, out Vector3 normal, out Vector3 point)
        {
            ClosestBetweenSegments(s1.a, s1.b, s2.a, s2.b, out Vector3 c1, out Vector3 c2);
            Vector3 d = c1 - c2;
            float dist = d.magnitude;
            if (dist > Tiny)
            {
                normal = d / dist;
            }
            else
            {
                // The cores cross: any direction across both will do; up is preferred.
                Vector3 across = Vector3.Cross(s1.b - s1.a, s2.b - s2.a);
                normal = across.sqrMagnitude > Tiny ? across.normalized : Vector3.up;
                if (Vector3.Dot(normal, Vector3.up) < 0f)
                {
                    normal = -normal;
                }
            }
            point = c2 + normal * Mathf.Min(s2.radius, Mathf.Max(0f, dist));
            return dist - s1.radius - s2.radius;
        }

        /// <summary>The nearest points of segments p1q1 and p2q2 (each parameter clamped to its segment).</summary>
        internal static void ClosestBetweenSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s;
            float t;
            if (a <= Tiny && e <= Tiny)
            {
                c1 = p1;
                c2 = p2;
                return;
            }
            if (a <= Tiny)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Tiny)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > Tiny ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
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

        /// <summary>A ray from outside the shape to its surface; a ray that starts inside hits nothing, as in Unity.</summary>
        internal static bool Raycast(in WorldShape s, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            if (s.box)
            {
                return RayBox(s.center, s.half, origin, dir, maxDistance, out distance, out normal);
            }
            return RayCapsule(s.a, s.b, s.radius, origin, dir, maxDistance, out distance, out normal);
        }

        private static bool RayBox(Vector3 center, Vector3 half, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (!RayBoxSpan(center, half, origin, dir, out float tEnter, out _) || tEnter < 0f || tEnter > maxDistance)
            {
                return false;
            }
            // The face hit is on the first axis whose slab the ray enters last.
            for (int axis = 0; axis < 3; axis++)
            {
                float d = Get(dir, axis);
                if (Mathf.Abs(d) < 1e-9f)
                {
                    continue;
                }
                float o = Get(origin, axis);
                float t1 = (Get(center, axis) - Get(half, axis) - o) / d;
                float t2 = (Get(center, axis) + Get(half, axis) - o) / d;
                if (Mathf.Min(t1, t2) == tEnter)
                {
                    distance = tEnter;
                    normal = Axis(axis, d > 0f ? -1f : 1f);
                    return true;
                }
            }
            return false;
        }

        private static bool RayCapsule(Vector3 a, Vector3 b, float radius, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude < radius * radius)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            if (RaySphere(a, radius, origin, dir, out float t) && t < best)
            {
                best = t;
            }
            if ((b - a).sqrMagnitude > Tiny * Tiny)
            {
                if (RaySphere(b, radius, origin, dir, out t) && t < best)
                {
                    best = t;
                }
                Vector3 axis = b - a;
                float length = axis.magnitude;
                Vector3 u = axis / length;
                Vector3 m = origin - a;
                Vector3 mPerp = m - u * Vector3.Dot(m, u);
                Vector3 nPerp = dir - u * Vector3.Dot(dir, u);
                float qa = Vector3.Dot(nPerp, nPerp);
                float qb = 2f * Vector3.Dot(mPerp, nPerp);
                float qc = Vector3.Dot(mPerp, mPerp) - radius * radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + dir * t, u);
                    if (t >= 0f && along >= 0f && along <= length && t < best)
                    {
                        best = t;
                    }
                }
            }
            if (best > maxDistance)
            {
                return false;
            }
            distance = best;
            Vector3 p = origin + dir * best;
            Vector3 n = p - ClosestOnSegment(p, a, b);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }

        private static bool RaySphere(Vector3 center, float radius, Vector3 origin, Vector3 dir, out float t)
        {
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, dir);
            float c = Vector3.Dot(m, m) - radius * radius;
            t = 0f;
            if (c > 0f && b > 0f)
            {
                return false;
            }
            float disc = b * b - c;
            if (disc < 0f)
            {
                return false;
            }
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            return true;
        }

        /// <summary>
        /// A sphere of the given radius moved along the ray until it first touches the shape. A shape the sphere
        /// already overlaps at the start is not hit, as in Unity.
        /// </summary>
        internal static bool SphereCast(in WorldShape s, Vector3 origin, float radius, Vector3 dir, float maxDistance, out float distance, out Vector3 normal, out Vector3 point)
        {
            point = Vector3.zero;
            if (!s.box)
            {
                if (!RayCapsule(s.a, s.b, s.radius + radius, origin, dir, maxDistance, out distance, out normal))
                {
                    return false;
                }
                Vector3 c = origin + dir * distance;
                Vector3 q = ClosestOnSegment(c, s.a, s.b);
                point = q + normal * s.radius;
                return true;
            }
            distance = 0f;
            normal = Vector3.zero;
            if (SqrDistanceToBox(origin, s.center, s.half) <= radius * radius)
            {
                return false;
            }
            // The box grown by the radius bounds the search; the true (rounded) surface is found on the way in.
            Vector3 grown = s.half + new Vector3(radius, radius, radius);
            if (!RayBoxSpan(s.center, grown, origin, dir, out float t0, out float t1))
            {
                return false;
            }
            t0 = Mathf.Max(0f, t0);
            t1 = Mathf.Min(t1, maxDistance);
            if (t0 > t1)
            {
                return false;
            }
            float r2 = radius * radius;
            // Nearest approach along [t0, t1] (the distance is convex along a line).
            float lo = t0;
            float hi = t1;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f;
                float m2 = hi - (hi - lo) / 3f;
                if (SqrDistanceToBox(origin + dir * m1, s.center, s.half) <= SqrDistanceToBox(origin + dir * m2, s.center, s.half))
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }
            float nearest = (lo + hi) * 0.5f;
            if (SqrDistanceToBox(origin + dir * nearest, s.center, s.half) > r2)
            {
                return false;
            }
            // The first touch lies between the start and the nearest approach.
            lo = t0;
            hi = nearest;
            for (int i = 0; i < 40; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (SqrDistanceToBox(origin + dir * mid, s.center, s.half) <= r2)
                {
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }
            distance = hi;
            Vector3 centerAtHit = origin + dir * distance;
            point = ClosestOnBox(centerAtHit, s.center, s.half);
            Vector3 n = centerAtHit - point;
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }

        /// <summary>Where a ray (as a line) enters and leaves a box.</summary>
        private static bool RayBoxSpan(Vector3 center, Vector3 half, Vector3 origin, Vector3 dir, out float tEnter, out float tExit)
        {
            tEnter = float.NegativeInfinity;
            tExit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Get(origin, axis);
                float d = Get(dir, axis);
                float lo = Get(center, axis) - Get(half, axis);
                float hi = Get(center, axis) + Get(half, axis);
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                tEnter = Mathf.Max(tEnter, Mathf.Min(t1, t2));
                tExit = Mathf.Min(tExit, Mathf.Max(t1, t2));
            }
            return tEnter <= tExit && tExit >= 0f;
        }

        /// <summary>Whether the shape touches or overlaps a box with the given centre, half extents and orientation.</summary>
        internal static bool OverlapsOrientedBox(in WorldShape s, Vector3 center, Vector3 half, Quaternion orientation)
        {
            half = WorldShape.Abs(half);
            if (IsIdentity(orientation))
            {
                WorldShape query = WorldShape.Box(center, half);
                return Separation(s, query, out _, out _) <= 0f;
            }
            Quaternion inverse = Quaternion.Inverse(orientation);
            if (!s.box)
            {
                // In the box's own frame the box is axis-aligned and the segment keeps its radius.
                Vector3 a = inverse * (s.a - center);
                Vector3 b = inverse * (s.b - center);
                Vector3 p = ClosestOnSegmentToBox(a, b, Vector3.zero, half);
                return SqrDistanceToBox(p, Vector3.zero, half) <= s.radius * s.radius;
            }
            return BoxesOverlap(s.center, s.half, center, half, orientation);
        }

        private static bool IsIdentity(Quaternion q)
        {
            return Mathf.Abs(q.x) < 1e-6f && Mathf.Abs(q.y) < 1e-6f && Mathf.Abs(q.z) < 1e-6f;
        }

        /// <summary>Separating-axis test of an axis-aligned box against an oriented one.</summary>
        private static bool BoxesOverlap(Vector3 ca, Vector3 ha, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3 bx = rb * Vector3.right;
            Vector3 by = rb * Vector3.up;
            Vector3 bz = rb * Vector3.forward;
            Vector3 t = cb - ca;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis;
                if (i < 3)
                {
                    axis = Axis(i, 1f);
                }
                else if (i < 6)
                {
                    axis = i == 3 ? bx : i == 4 ? by : bz;
                }
                else
                {
                    Vector3 ea = Axis((i - 6) / 3, 1f);
                    int j = (i - 6) % 3;
                    axis = Vector3.Cross(ea, j == 0 ? bx : j == 1 ? by : bz);
                    if (axis.sqrMagnitude < 1e-8f)
                    {
                        continue;
                    }
                }
                float ra = ha.x * Mathf.Abs(axis.x) + ha.y * Mathf.Abs(axis.y) + ha.z * Mathf.Abs(axis.z);
                float rbProj = hb.x * Mathf.Abs(Vector3.Dot(axis, bx)) + hb.y * Mathf.Abs(Vector3.Dot(axis, by)) + hb.z * Mathf.Abs(Vector3.Dot(axis, bz));
                if (Mathf.Abs(Vector3.Dot(t, axis)) > ra + rbProj)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
