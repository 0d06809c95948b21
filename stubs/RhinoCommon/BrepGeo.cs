// Stand-in for RhinoCommon (Rhino 3D's SDK), written for Norroria from the plug-in's calls; not Rhino's code.
// Internal polygon helpers of the polyhedral Brep: area vectors, faceting of edge curves, curve
// segments, point-in-region, ray and distance tests. Exact for straight pieces; curved
// edges are faceted at 5 degrees of turn (arcs exact at the facet points).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class Geo
    {
        internal static double Tol(double scale) => Math.Max(1e-6, 1e-9 * scale);

        /// <summary>Area vector (Newell) of a closed polygon given without its closing point.</summary>
        internal static Vector3d AreaVector(IList<Point3d> p)
        {
            double x = 0, y = 0, z = 0;
            if (p.Count < 3) return Vector3d.Zero;
            var o = p[0];
            for (int i = 1; i + 1 < p.Count; i++)
            {
                var a = p[i] - o; var b = p[i + 1] - o;
                x += a.Y * b.Z - a.Z * b.Y; y += a.Z * b.X - a.X * b.Z; z += a.X * b.Y - a.Y * b.X;
            }
            return new Vector3d(x / 2, y / 2, z / 2);
        }

        /// <summary>Points along a curve: the vertices of straight and polyline pieces, otherwise equal
        /// parameter steps of at most 5 degrees of turn. Start and end are the curve's own end points.</summary>
        internal static Point3d[] Facet(Curve c)
        {
            if (c is LineCurve) return new[] { c.PointAtStart, c.PointAtEnd };
            if (c.TryGetPolyline(out Polyline pl) && pl.Count >= 2) return pl.ToArray();
            if (!c.IsClosed && c.IsLinear(1e-9)) return new[] { c.PointAtStart, c.PointAtEnd };
            var dom = c.Domain;
            double turn = 0;
            var prev = c.TangentAt(dom.T0);
            for (int i = 1; i <= 48; i++)
            {
                var t = c.TangentAt(dom.ParameterAt(i / 48.0));
                if (prev.Length > 0 && t.Length > 0) turn += Vector3d.VectorAngle(prev, t);
                prev = t;
            }
            int n = Math.Max(2, Math.Min(360, (int)Math.Ceiling(turn / (Math.PI / 36) - 1e-9)));
            if (c.IsClosed) n = Math.Max(n, 12);
            var pts = new Point3d[n + 1];
            for (int i = 0; i <= n; i++) pts[i] = c.PointAt(dom.ParameterAt((double)i / n));
            pts[0] = c.PointAtStart; pts[n] = c.PointAtEnd;
            return pts;
        }

        /// <summary>The pieces of a curve: polylines as lines, composite curves exploded.</summary>
        internal static List<Curve> Segments(Curve c)
        {
            var res = new List<Curve>();
            Add(c, res, 0);
            return res;
        }

        static void Add(Curve c, List<Curve> res, int depth)
        {
            if (c == null) return;
            if (!(c is LineCurve) && !(c is ArcCurve) && c.TryGetPolyline(out Polyline pl) && pl.Count >= 2)
            {
                for (int i = 1; i < pl.Count; i++)
                    if (pl[i].DistanceTo(pl[i - 1]) > 1e-12) res.Add(new LineCurve(pl[i - 1], pl[i]));
                return;
            }
            if (c is PolyCurve && depth < 8)
            {
                var s = c.DuplicateSegments();
                if (s != null && s.Length > 0) { foreach (var x in s) Add(x, res, depth + 1); return; }
            }
            res.Add(c.DuplicateCurve());
        }

        /// <summary>A reversed copy of a curve (same shape, opposite direction).</summary>
        internal static Curve Reversed(Curve c)
        {
            var r = c.DuplicateCurve();
            r.Reverse();
            return r;
        }

        // ---- planar regions (a list of loops, even-odd) -----------------------------------------------

        internal static void Frame(Vector3d n, out Vector3d x, out Vector3d y)
        {
            x = Math.Abs(n.X) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            x = x - n * (x * n); x.Unitize();
            y = Vector3d.CrossProduct(n, x);
        }

        internal static double SegDist2(double u, double v, (double u, double v) a, (double u, double v) b)
        {
            double dx = b.u - a.u, dy = b.v - a.v, l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((u - a.u) * dx + (v - a.v) * dy) / l2)) : 0;
            double px = a.u + t * dx - u, py = a.v + t * dy - v;
            return Math.Sqrt(px * px + py * py);
        }

        internal static bool InsideEvenOdd(double u, double v, List<List<(double u, double v)>> loops)
        {
            bool inside = false;
            foreach (var l in loops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if ((l[i].v > v) != (l[j].v > v) && u < (l[j].u - l[i].u) * (v - l[i].v) / (l[j].v - l[i].v) + l[i].u)
                        inside = !inside;
            return inside;
        }

        static bool Region(List<List<Point3d>> region, out Point3d o, out Vector3d n, out Vector3d x, out Vector3d y)
        {
            o = region[0][0];
            n = Vector3d.Zero; foreach (var l in region) n = n + AreaVector(l);
            if (n.Length < 1e-14) n = AreaVector(region[0]);
            x = y = Vector3d.Zero;
            if (!n.Unitize()) return false;
            Frame(n, out x, out y);
            return true;
        }

        static List<List<(double u, double v)>> To2(List<List<Point3d>> region, Point3d o, Vector3d x, Vector3d y) =>
            region.Select(l => l.Select(p => { var d = p - o; return (d * x, d * y); }).ToList()).ToList();

        internal static double DistanceToRegion(Point3d p, List<List<Point3d>> region)
        {
            double best = double.MaxValue;
            if (Region(region, out var o, out var n, out var x, out var y))
            {
                var d = p - o;
                if (InsideEvenOdd(d * x, d * y, To2(region, o, x, y))) return Math.Abs(d * n);
            }
            foreach (var l in region)
                for (int i = 0; i < l.Count; i++)
                    best = Math.Min(best, SegDist3(p, l[i], l[(i + 1) % l.Count]));
            return best;
        }

        internal static double SegDist3(Point3d p, Point3d a, Point3d b)
        {
            var ab = b - a; double l2 = ab * ab;
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((p - a) * ab) / l2)) : 0;
            return p.DistanceTo(a + ab * t);
        }

        internal static int RayHits(Point3d p, Vector3d dir, List<List<Point3d>> region)
        {
            if (!Region(region, out var o, out var n, out var x, out var y)) return 0;
            double den = dir * n;
            if (Math.Abs(den) < 1e-12) return 0;
            double t = ((o - p) * n) / den;
            if (t <= 1e-12) return 0;
            var d = p + dir * t - o;
            return InsideEvenOdd(d * x, d * y, To2(region, o, x, y)) ? 1 : 0;
        }
    }
}
