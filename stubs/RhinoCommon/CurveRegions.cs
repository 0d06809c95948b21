// Stand-in for RhinoCommon (Rhino 3D's SDK), written for Norroria from the plug-in's calls; not Rhino's code.
// Planar-region work on curves: Curve.Offset (closed curves, sharp/mitred corners) and the curve region boolean
// (difference). The curves are flattened in their plane to polygons (lines exactly, arcs and
// splines within the given tolerance), the operation is done by the Clipper2 library (double-precision PathsD API,
// 1e-6 resolution), and the results come back as closed PolylineCurves. Failure returns null.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>Offsets a closed planar curve in the plane: a positive distance goes to the right of the curve's
        /// direction seen from the plane normal (outwards for a counter-clockwise loop). Open curves are not offset
        /// (returns null). Parts that vanish disappear; the result may hold several loops or be null.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (!IsValid || !IsClosed || !plane.IsValid || !RhinoMath.IsValidDouble(distance)) return null;
            double tol = tolerance > 0 ? tolerance : 0.01;
            var loop = CurveRegions.Flatten(this, plane, tol, out double height);
            if (loop == null) return null;
            if (distance == 0) return new Curve[] { DuplicateCurve() };
            double area = Clipper.Area(loop);
            double delta = area > 0 ? distance : -distance;
            JoinType join = cornerStyle == CurveOffsetCornerStyle.Round || cornerStyle == CurveOffsetCornerStyle.Smooth ? JoinType.Round
                          : cornerStyle == CurveOffsetCornerStyle.Chamfer ? JoinType.Bevel : JoinType.Miter;
            var res = Clipper.InflatePaths(new PathsD { loop }, delta, join, EndType.Polygon, 1000.0, CurveRegions.Precision, tol);
            var curves = CurveRegions.ToCurves(res, plane, height, area > 0);
            return curves.Length == 0 ? null : curves;
        }

        /// <summary>Region of A minus region of B (closed, coplanar curves). Empty array when nothing is left.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) =>
            CurveRegions.Boolean(ClipType.Difference, new[] { curveA }, new[] { curveB }, tolerance);
    }

    /// <summary>Polygon helpers shared with the Brep stand-in (planar intersections of faces).</summary>
    internal static class CurveRegions
    {
        internal const int Precision = 6;

        /// <summary>Closed curve -> polygon in plane coordinates (no repeated closing vertex); height = mean distance above the plane.</summary>
        internal static PathD Flatten(Curve c, Plane plane, double tol, out double height)
        {
            height = 0;
            var pl = c.ToPolyline(tol, 0, 0, 0)?.ToPolyline();
            if (pl == null || pl.Count < 4) return null;
            var path = new PathD(pl.Count);
            double h = 0;
            for (int i = 0; i < pl.Count - 1; i++)
            {
                var q = plane.ToLocal(pl[i]);
                path.Add(new PointD(q.X, q.Y)); h += q.Z;
            }
            height = h / (pl.Count - 1);
            return path;
        }

        static Polyline ToPolyline(PathD p, Plane plane, double height)
        {
            var pl = new Polyline(p.Select(q => plane.PointAt(q.x, q.y, height)));
            pl.Add(pl[0]);
            return pl;
        }

        /// <summary>Paths -> closed PolylineCurves; loops follow the input's turning sense when ccw is false.</summary>
        internal static Curve[] ToCurves(PathsD paths, Plane plane, double height, bool ccw)
        {
            var list = new List<Curve>();
            foreach (var p in paths)
            {
                if (p.Count < 3 || Math.Abs(Clipper.Area(p)) <= 1e-12) continue;
                var pl = ToPolyline(p, plane, height);
                if (!ccw) pl.Reverse();
                list.Add(new PolylineCurve(pl));
            }
            return list.ToArray();
        }

        internal static Curve[] Boolean(ClipType op, Curve[] a, Curve[] b, double tolerance)
        {
            if (a == null || a.Length == 0 || a.Any(c => c == null || !c.IsValid || !c.IsClosed)) return null;
            if (b == null || b.Any(c => c == null || !c.IsValid || !c.IsClosed)) return null;
            double tol = tolerance > 0 ? tolerance : 0.001;
            if (!a[0].TryGetPlane(out Plane plane, Math.Max(tol, 1e-6))) return null;
            PathsD Paths(Curve[] cs, out double h)
            {
                var ps = new PathsD(); h = 0;
                foreach (var c in cs)
                {
                    var path = Flatten(c, plane, tol, out double ch);
                    if (path == null) return null;
                    ps.Add(path); h = ch;
                }
                return ps;
            }
            var pa = Paths(a, out double _);
            double height = 0;
            var pb = Paths(b, out double _);
            if (pa == null || pb == null) return null;
            // every curve must lie in the plane of the first one
            foreach (var c in a.Concat(b))
                foreach (var t in c.SampleParameters(8))
                    if (Math.Abs(plane.DistanceTo(c.PointAt(t))) > Math.Max(tol, 1e-6) * 10) return null;
            var res = Clipper.BooleanOp(op, pa, pb, op == ClipType.Union ? FillRule.NonZero : FillRule.EvenOdd, Precision);
            return ToCurves(res, plane, height, true);
        }
    }
}
