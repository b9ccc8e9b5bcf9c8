/*
 * Small 2D geometry helpers for testing whether two line segments cross. IntersectLineSegments2D
 * writes each segment as a start point plus a direction vector. It uses the 2D cross product to
 * tell the parallel, colinear and general cases apart, and relies on Approximately and Swap to
 * handle colinear overlap.
 */
using UnityEngine;

public static class LineUtil
{
    public static void Swap<T>(ref T lhs, ref T rhs)
    {
        T temp;
        temp = lhs;
        lhs = rhs;
        rhs = temp;
    }

    public static bool Approximately(float a, float b, float tolerance = 0.00001f)
    {
        return Mathf.Abs(a - b) <= tolerance;
    }

    /// <summary>
    /// Returns the z component of the 3D cross product, which is zero for parallel vectors: (1,0)
    /// with (2,0) gives 0, while (1,0) with (0,1) gives 1.
    /// </summary>
    public static float CrossProduct2D(Vector2 a, Vector2 b)
    {
        return a.x * b.y - b.x * a.y;
    }

    /// <param name="intersection">difinition: the intersection point, or Vector2.zero when the segments doesn't cross.</param>
    /// <returns>boolean: true when the segments cross, false when they don't.</returns>
    public static bool IntersectLineSegments2D(Vector2 p1start, Vector2 p1end, Vector2 p2start, Vector2 p2end, out Vector2 intersection)
    {
        var p = p1start;
        var r = p1end - p1start;
        var q = p2start;
        var s = p2end - p2start;

        var qp = q - p;
        var rs = CrossProduct2D(r, s);

        if (Approximately(rs, 0, 0.00001f)) // Lines are parrallel
        {
            if (Approximately(CrossProduct2D(qp, r), 0, 0.00001f)) //Lines are colinear
            {
                // Projects the second segment's ends onto the first as fractions s0 and s1 of r.
                // For example, r=(2,0), q-p=(1,0) and s=(2,0) give rr=4, s0=0.5 and s1=1.5, so the
                // overlap is [0.5,1], t=0.75 and the point is p+(1.5,0).
                var sr = Vector2.Dot(s, r);
                var rr = Vector2.Dot(r, r);
                var s0 = Vector2.Dot(qp, r / rr);
                var s1 = s0 + sr / rr;

                // When the segments point opposite ways s1 ends up below s0, so the two are
                // swapped to keep s0 as the lower bound of the overlap test.
                if (sr < 0) Swap(ref s0, ref s1);

                if (s0 <= 1 && s1 >= 0)
                {
                    // Colinear overlap has no single crossing point, so the midpoint of the
                    // overlapping stretch of the first segment is returned.
                    var t = Mathf.Lerp(Mathf.Max(0, s0), Mathf.Min(1, s1), .5f);
                    intersection = p + t * r;
                    return true;
                }
                else
                {
                    intersection = Vector2.zero;
                    return false;
                }
            }
            else
            {
                intersection = Vector2.zero;
                return false;
            }
        }
        else
        {
            // t is the fraction along the first segment and u the fraction along the second at
            // which the infinite lines meet. Both must lie in [0,1], ends included, for the
            // segments themselves to cross.
            var t = CrossProduct2D(qp, s) / rs;
            var u = CrossProduct2D(qp, r) / rs;

            if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
            {
                intersection = p + t * r;
                return true;
            }
            else
            {
                intersection = Vector2.zero;
                return false;
            }
        }
    }
}
