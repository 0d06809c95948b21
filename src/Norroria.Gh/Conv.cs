/*
 * Converts a panel's geometry, profile and machining features into Rhino geometry: flat outline
 * curves for display, and a solid brep with the cuts applied. Local X, Y and height values become
 * world points through PanelGeom.LocalToWorld, and Pt and Vc turn V3 values into Rhino points and
 * vectors. SolidBrep starts from BoardBrep, which extrudes the profile or falls back to a box. It
 * then builds additive boxes for tenons and subtractive boxes, cylinders and extrusions for the
 * other features, unions the additions, subtracts the cutters and finally merges coplanar faces.
 * AddFeatureCurves draws the same features as outlines. It shares EdgeRect and the ear helpers
 * with SolidBrep, so the drawn relief circles sit where the solid cutters do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Norroria.Gh
{
    internal static class Conv
    {
        /// <summary>
        /// Distance by which cutters run past a face, an edge or a groove end. For example, a
        /// through cut spans from zlo − 0.02 to zhi + 0.02, and the kerf sweep's extra 0.04 is this
        /// value at each end.
        /// </summary>
        private const double Overcut = 0.02;

        /// <summary>
        /// Copies components one to one; the same V3 is read as a position or a direction depending
        /// on which of the two is called.
        /// </summary>
        public static Point3d Pt(V3 v) => new Point3d(v.X, v.Y, v.Z);
        public static Vector3d Vc(V3 v) => new Vector3d(v.X, v.Y, v.Z);

        /// <summary>Unwrap GH_Types.</summary>
        public static T Unwrap<T>(object o) where T : class
        {
            // A value that is already T is returned as is, and a GH_ObjectWrapper holding a T is
            // unwrapped; anything else, including null, gives null, so callers must check.
            if (o is T t) return t;
            if (o is Grasshopper.Kernel.Types.GH_ObjectWrapper w && w.Value is T t2) return t2;
            return null;
        }

        /// <summary>Rectangular board as a brep in world space.</summary>
        public static Brep BoardBrep(PanelGeom g)
        {
            var (zlo, zhi) = g.ZRange();
            // The third box interval is measured along this plane's normal (Ex × Ey), and the
            // first two along Ex for length L and Ey for width W.
            var plane = new Plane(Pt(g.Origin), Vc(g.Ex), Vc(g.Ey));
            var box = new Box(plane, new Interval(0, g.L), new Interval(0, g.W), new Interval(zlo, zhi));
            return box.ToBrep();
        }

        /// <summary>Board contour at height z: a circle, the exact segments and
        /// splines, or else the closed polyline through the profile points.</summary>
        internal static Curve ProfileCurve(PanelResult p, double z)
        {
            // Order of preference: a flagged circle with positive radius, then the joined exact
            // segments and splines, then the point polyline; null when there is no loop or nothing
            // usable.
            var loop = p.Profile; var g = p.Geom;
            if (loop == null) return null;
            if (loop.IsCircle && loop.R > 0)
                return new ArcCurve(new Circle(new Plane(Pt(g.LocalToWorld(loop.CX, loop.CY, z)),
                                                          Vc(g.Ex), Vc(g.Ey)), loop.R));
            List<Curve> parts = new List<Curve>();
            foreach (var es in loop.ExactSegments)
            {
                // Every point uses the same z, so the contour is planar at that height in the
                // board frame.
                Point3d a = Pt(g.LocalToWorld(es.X1, es.Y1, z)), b = Pt(g.LocalToWorld(es.X2, es.Y2, z));
                if (!es.IsArc) parts.Add(new LineCurve(a, b));
                else
                {
                    // Three-point arc through start, the (XM, YM) mid point and end; an arc
                    // failing IsValid, such as one through collinear points, is dropped and leaves
                    // a gap that the join below may not close.
                    Arc arc = new Arc(a, Pt(g.LocalToWorld(es.XM, es.YM, z)), b);
                    if (arc.IsValid) parts.Add(new ArcCurve(arc));
                }
            }
            foreach (var spl in loop.ExactSplines)
            {
                // A spline of degree d needs at least d + 1 control points (its order); a cubic
                // with fewer than 4 is skipped.
                if (spl.ControlPoints.Count < spl.Degree + 1) continue;
                // Arguments are dimension 3, the rational flag, order = degree + 1 and the control
                // point count.
                NurbsCurve nc = new NurbsCurve(3, spl.Rational, spl.Degree + 1, spl.ControlPoints.Count);
                for (int i = 0; i < spl.ControlPoints.Count; i++)
                {
                    var cp = spl.ControlPoints[i];
                    nc.Points.SetPoint(i, Pt(g.LocalToWorld(cp.X, cp.Y, z)), cp.Weight);
                }
                // Rhino expects point count + order − 2 knots, e.g. 4 + 4 − 2 = 6 for a cubic with
                // four points; only the overlap is copied, and IsValid decides whether the curve
                // is kept.
                int ni = Math.Min(nc.Knots.Count, spl.Knots.Count);
                for (int i = 0; i < ni; i++) nc.Knots[i] = spl.Knots[i];
                if (nc.IsValid) parts.Add(nc);
            }
            if (parts.Count > 0)
            {
                Curve[] joined = Curve.JoinCurves(parts, 0.01);
                // The first closed curve among the join results is preferred, even when the join
                // leaves other pieces.
                Curve closed = joined?.FirstOrDefault(c => c != null && c.IsClosed);
                if (closed != null) return closed;
                if (joined != null && joined.Length == 1) return joined[0]; // open contour: caller must reject
            }
            // Reached when no exact parts were built, or when the join gave neither a closed curve
            // nor a single piece.
            if (loop.Pts.Count < 3) return null;
            var world = loop.Pts.Select(q => Pt(g.LocalToWorld(q.Item1, q.Item2, z))).ToList();
            // Repeats the first point so the polyline closes on itself.
            world.Add(world[0]);
            return new PolylineCurve(world);
        }

        public static Brep BoardBrep(PanelResult p)
        {
            // A null panel gives null; a panel without a profile gets the plain rectangular box.
            if (p?.Profile == null) return p == null ? null : BoardBrep(p.Geom);
            var (zlo, zhi) = p.Geom.ZRange();
            // The contour is built at the bottom height and extruded along Ez by the thickness, so
            // the solid spans zlo to zhi.
            var contour = ProfileCurve(p, zlo);
            if (contour == null || !contour.IsClosed) return BoardBrep(p.Geom);
            // Extrude the contour; fall back to the rectangular board if capping fails.
            var path = Vc(p.Geom.Ez) * (zhi - zlo);
            // Each step is null-propagated, so a failed extrusion or cap ends up in the same
            // fallback as a non-solid result.
            Brep b = Surface.CreateExtrusion(contour, path)?.ToBrep()?.CapPlanarHoles(0.01);
            if (b == null || !b.IsSolid) return BoardBrep(p.Geom);
            // Turns the normals outward so the board enters the later booleans as a properly
            // oriented solid.
            if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }

        /// <summary>Curves representing cut outlines for a feature.</summary>
        public static void AddFeatureCurves(List<Curve> curves, PanelGeom g, PanelFeature f)
        {
            var (zlo, zhi) = g.ZRange();

            if (f is MortiseFeature m)
            {
                // The mortise is drawn on the face it is cut from, rotated by RotationDeg about
                // its centre (X, Y).
                double z = m.Face == FaceSide.Top ? zhi : zlo;
                double ang = Rhino.RhinoMath.ToRadians(m.RotationDeg);
                double ax = Math.Cos(ang), ay = Math.Sin(ang);
                double hx = m.SlotLength / 2, hy = m.SlotWidth / 2;
                var pts = new List<Point3d>();
                // Each corner offset (dx, dy) is rotated by the angle: at 90°, the corner (hx,
                // −hy) lands at (X + hy, Y + hx).
                foreach (var (dx, dy) in new[] { (-hx, -hy), (hx, -hy), (hx, hy), (-hx, hy), (-hx, -hy) })
                    pts.Add(Pt(g.LocalToWorld(m.X + dx * ax - dy * ay, m.Y + dx * ay + dy * ax, z)));
                curves.Add(new PolylineCurve(pts));
                if (m.Dogbone && m.DogboneRadius > 0)
                {
                    // The ear centre moves s = r/√2 inward on both axes, which puts it at distance
                    // r from the corner, so the circle passes through the corner; r = 3 gives s ≈
                    // 2.121. All four corners are drawn here regardless of the board edges.
                    double s = m.DogboneRadius / Math.Sqrt(2);
                    foreach (var (dx, dy) in new[] { (-hx + s, -hy + s), (hx - s, -hy + s), (hx - s, hy - s), (-hx + s, hy - s) })
                    {
                        var c = Pt(g.LocalToWorld(m.X + dx * ax - dy * ay, m.Y + dx * ay + dy * ax, z));
                        curves.Add(new ArcCurve(new Circle(new Plane(c, Vc(g.Ez)), m.DogboneRadius)));
                    }
                }
            }
            else if (f is GrooveFeature gr)
            {
                double z = gr.Face == FaceSide.Top ? zhi : zlo;
                double dx = gr.X2 - gr.X1, dy = gr.Y2 - gr.Y1;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // With ends (0,0) and (10,0) and width 4, the normal is (0,1), so the outline
                // corners are (0,2), (10,2), (10,−2) and (0,−2).
                double nx = -dy / len, ny = dx / len; // perpendicular in board plane
                double hw = gr.GrooveWidth / 2;
                var pts = new List<Point3d>
                {
                    Pt(g.LocalToWorld(gr.X1 + nx * hw, gr.Y1 + ny * hw, z)),
                    Pt(g.LocalToWorld(gr.X2 + nx * hw, gr.Y2 + ny * hw, z)),
                    Pt(g.LocalToWorld(gr.X2 - nx * hw, gr.Y2 - ny * hw, z)),
                    Pt(g.LocalToWorld(gr.X1 - nx * hw, gr.Y1 - ny * hw, z)),
                    Pt(g.LocalToWorld(gr.X1 + nx * hw, gr.Y1 + ny * hw, z)),
                };
                curves.Add(new PolylineCurve(pts));
                // An end extension of zero places the ears at the exact groove ends, without the
                // solid's overcut.
                if (gr.ReliefEars && gr.ReliefRadius > 0)
                    foreach (var ear in GrooveEars(gr, 0))
                        curves.Add(new ArcCurve(new Circle(new Plane(Pt(g.LocalToWorld(ear.X, ear.Y, z)), Vc(g.Ez)), gr.ReliefRadius)));
            }
            else if (f is KerfFeature kf)
            {
                // A kerf is drawn only as its centre line on the top face; its depth and slot
                // shape appear only in the solid.
                double z = zhi; // on the top face
                curves.Add(new LineCurve(Pt(g.LocalToWorld(kf.X1, kf.Y1, z)), Pt(g.LocalToWorld(kf.X2, kf.Y2, z))));
            }
            else if (f is TenonFeature tn)
            {
                // Drawn at mid-thickness, since the tenon added by SolidBrep spans the full
                // thickness.
                double z = (zlo + zhi) / 2;
                double hw = tn.TenonWidth / 2, len = tn.TenonLength;
                double dirx = 0, diry = 0, ox = 0, oy = 0;
                // Edge 0 is y = 0 pointing −Y, edge 1 is x = L pointing +X, edge 2 is y = W
                // pointing +Y, and any other index is x = 0 pointing −X; PositionOnEdge is
                // measured along that edge.
                switch (tn.EdgeIndex)
                {
                    case 0: ox = tn.PositionOnEdge; oy = 0; dirx = 0; diry = -1; break;
                    case 1: ox = g.L; oy = tn.PositionOnEdge; dirx = 1; diry = 0; break;
                    case 2: ox = tn.PositionOnEdge; oy = g.W; dirx = 0; diry = 1; break;
                    default: ox = 0; oy = tn.PositionOnEdge; dirx = -1; diry = 0; break;
                }
                // (px, py) is the outward direction turned by 90°, i.e. along the edge; for edge 1
                // the direction (1,0) gives (0,1), so the tenon width spans Y.
                double px = -diry, py = dirx;
                var pts = new List<Point3d>
                {
                    Pt(g.LocalToWorld(ox - px * hw, oy - py * hw, z)),
                    Pt(g.LocalToWorld(ox - px * hw + dirx * len, oy - py * hw + diry * len, z)),
                    Pt(g.LocalToWorld(ox + px * hw + dirx * len, oy + py * hw + diry * len, z)),
                    Pt(g.LocalToWorld(ox + px * hw, oy + py * hw, z)),
                    Pt(g.LocalToWorld(ox - px * hw, oy - py * hw, z)),
                };
                curves.Add(new PolylineCurve(pts));
                if (tn.RootDogboneRadius > 0)
                    foreach (var ear in TenonRootEars(g, tn.EdgeIndex, tn.PositionOnEdge, tn.TenonWidth / 2, tn.RootDogboneRadius))
                        curves.Add(new ArcCurve(new Circle(new Plane(Pt(g.LocalToWorld(ear.X, ear.Y, z)), Vc(g.Ez)), tn.RootDogboneRadius)));
            }
            else if (f is NotchFeature nf)
            {
                // A through notch is drawn at mid-thickness, and a pocket notch on its face.
                double z = nf.Through ? (zlo + zhi) / 2 : (nf.Face == FaceSide.Bottom ? zlo : zhi);
                // rectangle on the edge, cut inward
                var (x0, x1, y0, y1) = EdgeRect(g, nf.EdgeIndex, nf.PositionOnEdge, nf.Width, nf.Depth, false);
                var pts = new List<Point3d>
                {
                    Pt(g.LocalToWorld(x0, y0, z)), Pt(g.LocalToWorld(x1, y0, z)), Pt(g.LocalToWorld(x1, y1, z)), Pt(g.LocalToWorld(x0, y1, z)), Pt(g.LocalToWorld(x0, y0, z)),
                };
                curves.Add(new PolylineCurve(pts));
                if (nf.Dogbone && nf.DogboneRadius > 0)
                    foreach (var ear in NotchEars(g, nf.EdgeIndex, nf.PositionOnEdge, nf.Width / 2, nf.Depth, nf.DogboneRadius))
                        curves.Add(new ArcCurve(new Circle(new Plane(Pt(g.LocalToWorld(ear.X, ear.Y, z)), Vc(g.Ez)), nf.DogboneRadius)));
            }
            else if (f is HoleFeature hf)
            {
                double z = hf.Face == FaceSide.Bottom ? zlo : zhi;
                if (hf.Contour != null)
                {
                    // A contour replaces the round hole entirely; it is drawn through ProfileCurve
                    // by wrapping it in a temporary PanelResult.
                    curves.Add(ProfileCurve(new PanelResult { Geom = g, Profile = hf.Contour }, z));
                    return;
                }
                var pl = new Plane(Pt(g.LocalToWorld(hf.X, hf.Y, z)), Vc(g.Ex), Vc(g.Ey));
                curves.Add(new ArcCurve(new Circle(pl, hf.Diameter / 2)));
            }
        }

        /// <summary>Axis-aligned rectangle (local X,Y) for an edge cut. The
        /// rectangle overlaps the panel edge by 0.02 so the boolean stays continuous.
        /// </summary>
        public static (double x0, double x1, double y0, double y1) EdgeRect(PanelGeom g,
            int edge, double pos, double width, double len, bool outward)
        {
            // For example, edge 0 with pos 50, width 20 and length 10 gives (40, 60, −0.02, 10)
            // inward and (40, 60, −10, 0.02) outward; inward on edge 1 with L = 100 spans x from
            // 100 − len to 100.02.
            double hw = width / 2;
            switch (edge)
            {
                case 0: return outward ? (pos - hw, pos + hw, -len, Overcut) : (pos - hw, pos + hw, -Overcut, len);
                case 1: return outward ? (g.L - Overcut, g.L + len, pos - hw, pos + hw) : (g.L - len, g.L + Overcut, pos - hw, pos + hw);
                case 2: return outward ? (pos - hw, pos + hw, g.W - Overcut, g.W + len) : (pos - hw, pos + hw, g.W - len, g.W + Overcut);
                default: return outward ? (-len, Overcut, pos - hw, pos + hw) : (-Overcut, len, pos - hw, pos + hw);
            }
        }

        private static Brep LocalBoxBrep(PanelGeom g, double x1, double x2, double y1, double y2, double z1, double z2)
        {
            // Both corners are mapped to world space and the box is taken as their
            // world-axis-aligned extent, so the coordinate order of the inputs does not matter.
            var a = Pt(g.LocalToWorld(x1, y1, z1)); var b = Pt(g.LocalToWorld(x2, y2, z2));
            var box = new BoundingBox(new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                                      new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
            return Brep.CreateFromBox(box);
        }

        private static Brep LocalCyl(PanelGeom g, double cx, double cy, double z1, double z2, double r)
        {
            // Capped cylinder starting at height z1 and running z2 − z1 along Ez.
            return new Cylinder(new Circle(new Plane(Pt(g.LocalToWorld(cx, cy, z1)), Vc(g.Ez)), r), z2 - z1).ToBrep(true, true);
        }

        private static IEnumerable<(double X, double Y)> MortiseEars(PanelGeom g, double X, double Y,
            double hx, double hy, double r)
        {
            // Ears only at corners that lie inside the board; a corner on the
            // board edge needs none.
            double s = r / Math.Sqrt(2);
            // A corner gets an ear only when it lies more than 0.01 inside both board edges; with
            // X = 5 and hx = 5 the left side touches x = 0, so the two left corners get none.
            bool loX = X - hx > 0.01, hiX = X + hx < g.L - 0.01;
            bool loY = Y - hy > 0.01, hiY = Y + hy < g.W - 0.01;
            if (loX && loY) yield return (X - hx + s, Y - hy + s);
            if (hiX && loY) yield return (X + hx - s, Y - hy + s);
            if (hiX && hiY) yield return (X + hx - s, Y + hy - s);
            if (loX && hiY) yield return (X - hx + s, Y + hy - s);
        }

        private static IEnumerable<(double X, double Y, double UX, double UY)> GrooveEars(
            GrooveFeature gr, double endExtension)
        {
            // A zero-length groove has no direction and yields nothing. endExtension pushes both
            // ends outward along the groove axis.
            double dx = gr.X2 - gr.X1, dy = gr.Y2 - gr.Y1, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) yield break;
            double ux = dx / len, uy = dy / len, nx = -uy, ny = ux;
            double x1 = gr.X1 - ux * endExtension, y1 = gr.Y1 - uy * endExtension;
            double x2 = gr.X2 + ux * endExtension, y2 = gr.Y2 + uy * endExtension;
            double hw = gr.GrooveWidth / 2, s = gr.ReliefRadius / Math.Sqrt(2);
            // Each entry is a corner plus a diagonal (±u ± n) pointing into the groove. That
            // diagonal has length √2, so stepping s = r/√2 along it puts the centre r from the
            // corner. For example, r = 2 gives an offset of 2. The corner itself is returned as
            // UX, UY.
            foreach (var q in new[] { (x1 + nx * hw, y1 + ny * hw, ux - nx, uy - ny), (x2 + nx * hw, y2 + ny * hw, -ux - nx, -uy - ny),
                                      (x2 - nx * hw, y2 - ny * hw, -ux + nx, -uy + ny), (x1 - nx * hw, y1 - ny * hw, ux + nx, uy + ny) })
                yield return (q.Item1 + q.Item3 * s, q.Item2 + q.Item4 * s, q.Item1, q.Item2);
        }

        private static IEnumerable<(double X, double Y)> NotchEars(PanelGeom g,
            int edge, double pos, double hw, double depth, double r)
        {
            double s = r / Math.Sqrt(2); const double e = 0.01;
            // Edges 0 and 2 run along X with length L; edges 1 and 3 run along Y with width W.
            double edgeLength = edge == 0 || edge == 2 ? g.L : g.W;
            // A notch side within 0.01 of an edge end has no inner wall there, so that root corner
            // gets no ear.
            bool rootAtLo = pos - hw > e, rootAtHi = pos + hw < edgeLength - e;
            switch (edge)
            {
                // Root corners lie at the notch depth, e.g. (pos ± hw, depth) on edge 0; the
                // centres sit inside the notch at distance r from them.
                case 0: if (rootAtLo) yield return (pos - hw + s, depth - s); if (rootAtHi) yield return (pos + hw - s, depth - s); break;
                case 2: if (rootAtLo) yield return (pos - hw + s, g.W - depth + s); if (rootAtHi) yield return (pos + hw - s, g.W - depth + s); break;
                case 1: if (rootAtLo) yield return (g.L - depth + s, pos - hw + s); if (rootAtHi) yield return (g.L - depth + s, pos + hw - s); break;
                default: if (rootAtLo) yield return (depth - s, pos - hw + s); if (rootAtHi) yield return (depth - s, pos + hw - s); break;
            }
        }

        private static IEnumerable<(double X, double Y)> TenonRootEars(PanelGeom g, int edge,
            double pos, double hw, double r)
        {
            // Relief at the concave corners where the tenon meets the board edge.
            double s = r / Math.Sqrt(2), edgeLength = edge == 0 || edge == 2 ? g.L : g.W;
            // Centres sit outside the board beside the tenon, at distance r from each root corner.
            // The circle therefore reaches r − s into the board: for r = 2, s ≈ 1.414, so about
            // 0.586.
            bool rootAtLo = pos - hw > 0.01, rootAtHi = pos + hw < edgeLength - 0.01;
            switch (edge)
            {
                case 0: if (rootAtLo) yield return (pos - hw - s, -s); if (rootAtHi) yield return (pos + hw + s, -s); break;
                case 2: if (rootAtLo) yield return (pos - hw - s, g.W + s); if (rootAtHi) yield return (pos + hw + s, g.W + s); break;
                case 1: if (rootAtLo) yield return (g.L + s, pos - hw - s); if (rootAtHi) yield return (g.L + s, pos + hw + s); break;
                default: if (rootAtLo) yield return (-s, pos - hw - s); if (rootAtHi) yield return (-s, pos + hw + s); break;
            }
        }

        /// <summary>Build a cut-aware solid brep: board − features.</summary>
        public static Brep SolidBrep(PanelResult p)
            => SolidBrep(p, out _, out _);

        /// <summary>
        /// Build a cut-aware solid board. The counters report additive and
        /// subtractive cutters that could not be applied.
        /// </summary>
        public static Brep SolidBrep(PanelResult p, out int failedAdds, out int failedCuts)
        {
            // Accepts a boolean result when it is one valid brep, or when every piece after the
            // largest adds up to no more than max(1e-6, 1e-8 × largest volume). With a largest
            // volume of 1000 and stray pieces of 5e-6, the limit is 1e-5, so the result is
            // accepted. Otherwise it returns null, which triggers the fallbacks below.
            Func<Brep[], Brep> TrySingle = results =>
            {
                if (results == null || results.Length == 0) return null;
                var all = results.Where(item => item != null && item.IsValid).ToList();
                if (all.Count == 1) return all[0];
                if (all.Count == 0) return null;
                var ordered = all.OrderByDescending(item => Math.Abs(item.GetVolume())).ToList();
                double sourceVolume = Math.Abs(ordered[0].GetVolume());
                double unaccounted = ordered.Skip(1).Sum(item => Math.Abs(item.GetVolume()));
                return unaccounted <= Math.Max(1e-6, sourceVolume * 1e-8) ? ordered[0] : null;
            };
            failedAdds = 0;
            failedCuts = 0;
            PanelGeom g = p.Geom;
            var (zlo, zhi) = g.ZRange();
            var board = BoardBrep(p);

            // Collect additive cutters and subtractive cutters, then union each set.
            var addCutters = new List<Brep>();
            var rmCutters = new List<Brep>();
            foreach (var f in p.Features)
            {
                if (f is TenonFeature tn)
                {
                    // The outward rectangle becomes a full-thickness box unioned onto the board;
                    // its root ears are collected among the cuts.
                    var (x0, x1, y0, y1) = EdgeRect(g, tn.EdgeIndex, tn.PositionOnEdge, tn.TenonWidth, tn.TenonLength, true);
                    addCutters.Add(LocalBoxBrep(g, x0, x1, y0, y1, zlo, zhi));
                    if (tn.RootDogboneRadius > 0)
                        foreach (var ear in TenonRootEars(g, tn.EdgeIndex, tn.PositionOnEdge, tn.TenonWidth / 2, tn.RootDogboneRadius))
                            rmCutters.Add(LocalCyl(g, ear.X, ear.Y, zlo - Overcut, zhi + Overcut, tn.RootDogboneRadius));
                }
                else if (f is NotchFeature nf)
                {
                    var (x0, x1, y0, y1) = EdgeRect(g, nf.EdgeIndex, nf.PositionOnEdge, nf.Width, nf.Depth, false);
                    // Through notches span both faces plus overcut; a top pocket runs from zhi −
                    // PocketDepth to above the top, and a bottom pocket from below the bottom to
                    // zlo + PocketDepth. With zlo 0, zhi 18 and a top pocket of 6, this gives 12
                    // to 18.02.
                    double cz1 = nf.Through ? zlo - Overcut : (nf.Face == FaceSide.Top ? zhi - nf.PocketDepth : zlo - Overcut);
                    double cz2 = nf.Through ? zhi + Overcut : (nf.Face == FaceSide.Top ? zhi + Overcut : zlo + nf.PocketDepth);
                    rmCutters.Add(LocalBoxBrep(g, x0, x1, y0, y1, cz1, cz2));
                    if (nf.Dogbone && nf.DogboneRadius > 0)
                        foreach (var ear in NotchEars(g, nf.EdgeIndex, nf.PositionOnEdge, nf.Width / 2, nf.Depth, nf.DogboneRadius))
                            rmCutters.Add(LocalCyl(g, ear.X, ear.Y, cz1, cz2, nf.DogboneRadius));
                }
                else if (f is MortiseFeature m)
                {
                    bool alongX = m.AlongX;
                    // The solid box is axis-aligned in local space, with AlongX deciding whether
                    // SlotLength runs along X or along Y.
                    double hx = (alongX ? m.SlotLength : m.SlotWidth) / 2;
                    double hy = (alongX ? m.SlotWidth : m.SlotLength) / 2;
                    double cz1 = m.Through ? zlo - Overcut : (m.Face == FaceSide.Top ? zhi - m.PocketDepth : zlo - Overcut);
                    double cz2 = m.Through ? zhi + Overcut : (m.Face == FaceSide.Top ? zhi + Overcut : zlo + m.PocketDepth);
                    rmCutters.Add(LocalBoxBrep(g, m.X - hx, m.X + hx, m.Y - hy, m.Y + hy, cz1, cz2));
                    if (m.Dogbone && m.DogboneRadius > 0)
                        foreach (var ear in MortiseEars(g, m.X, m.Y, hx, hy, m.DogboneRadius))
                            rmCutters.Add(LocalCyl(g, ear.X, ear.Y, cz1, cz2, m.DogboneRadius));
                }
                else if (f is GrooveFeature gr)
                {
                    double hw = gr.GrooveWidth / 2;
                    double x0, x1, y0, y1;
                    // The axis is chosen by the larger extent, and the width is centred on the
                    // first end's Y or X; ends (0,10) and (50,12) give x from −0.02 to 50.02 and y
                    // from 10 − hw to 10 + hw.
                    if (Math.Abs(gr.X2 - gr.X1) >= Math.Abs(gr.Y2 - gr.Y1))
                    {
                        x0 = Math.Min(gr.X1, gr.X2) - Overcut; x1 = Math.Max(gr.X1, gr.X2) + Overcut; y0 = gr.Y1 - hw; y1 = gr.Y1 + hw;
                    }
                    else { y0 = Math.Min(gr.Y1, gr.Y2) - Overcut; y1 = Math.Max(gr.Y1, gr.Y2) + Overcut; x0 = gr.X1 - hw; x1 = gr.X1 + hw; }
                    double cz1 = gr.Face == FaceSide.Top ? zhi - gr.Depth : zlo - Overcut;
                    double cz2 = gr.Face == FaceSide.Top ? zhi + Overcut : zlo + gr.Depth;
                    rmCutters.Add(LocalBoxBrep(g, x0, x1, y0, y1, cz1, cz2));
                    if (gr.ReliefEars && gr.ReliefRadius > 0)
                        foreach (var ear in GrooveEars(gr, Overcut))
                            rmCutters.Add(LocalCyl(g, ear.X, ear.Y, cz1, cz2, gr.ReliefRadius));
                }
                else if (f is KerfFeature kf)
                {
                    // The kerf is modelled as its slot profile swept along the kerf line.
                    double dx = kf.X2 - kf.X1, dy = kf.Y2 - kf.Y1, len = Math.Sqrt(dx * dx + dy * dy);
                    // Degenerate kerfs are counted as failed cuts and skipped rather than aborting
                    // the whole solid.
                    if (len <= .01 || kf.Depth <= 0 || kf.SlotBoundary.Count < 3)
                    {
                        failedCuts++;
                        continue;
                    }
                    // (px, py) is the right-hand perpendicular; each SlotBoundary point's X
                    // offsets sideways along it, and its Z lifts from the kerf bottom at zhi −
                    // Depth.
                    double ux = dx / len, uy = dy / len, px = uy, py = -ux;
                    // The start point is pulled back by Overcut along the kerf direction.
                    double x0 = kf.X1 - ux * Overcut, y0 = kf.Y1 - uy * Overcut;
                    Func<V3, double, Point3d> at = (q, extraZ) => Pt(
                        g.LocalToWorld(x0 + px * q.X, y0 + py * q.X, zhi - kf.Depth + q.Z + extraZ));
                    // The profile opens with the first boundary point raised by Overcut, runs
                    // through the boundary, adds the last point raised by Overcut, then closes
                    // back to the start.
                    var pts = new List<Point3d>(); pts.Add(at(kf.SlotBoundary[0], Overcut));
                    pts.AddRange(kf.SlotBoundary.Select(q => at(q, 0)));
                    pts.Add(at(kf.SlotBoundary[kf.SlotBoundary.Count - 1], Overcut)); pts.Add(pts[0]);
                    // Sweeps len + 0.04 along the kerf direction, which covers the pulled-back
                    // start plus Overcut past the far end.
                    Vector3d sweep = Vc(g.Ex) * (ux * (len + .04)) + Vc(g.Ey) * (uy * (len + .04));
                    Brep cutter = Surface.CreateExtrusion(new PolylineCurve(pts), sweep)?.ToBrep().CapPlanarHoles(.001);
                    if (cutter == null || !cutter.IsValid || !cutter.IsSolid)
                    {
                        failedCuts++;
                        continue;
                    }
                    if (cutter.SolidOrientation == BrepSolidOrientation.Inward) cutter.Flip();
                    rmCutters.Add(cutter);
                }
                else if (f is HoleFeature hf)
                {
                    if (hf.Contour != null)
                    {
                        // A depth of zero or less cuts through from zlo − 0.02 to zhi + 0.02. A
                        // top cut of depth d spans zhi − d to zhi + 0.02, and a bottom cut spans
                        // zlo − 0.02 to zlo + d.
                        double z1 = hf.Depth <= 0 || hf.Face == FaceSide.Bottom ? zlo - Overcut : zhi - hf.Depth;
                        double z2 = hf.Depth <= 0 || hf.Face == FaceSide.Top ? zhi + Overcut : zlo + hf.Depth;
                        PanelResult cut = new PanelResult { Geom = g, Profile = hf.Contour };
                        var curve = ProfileCurve(cut, z1);
                        var path = Vc(g.Ez) * (z2 - z1);
                        Brep cutter = Surface.CreateExtrusion(curve, path)?.ToBrep()?.CapPlanarHoles(.001);
                        if (cutter == null || !cutter.IsSolid)
                        {
                            failedCuts++;
                            continue;
                        }
                        if (cutter.SolidOrientation == BrepSolidOrientation.Inward) cutter.Flip();
                        rmCutters.Add(cutter);
                        continue;
                    }
                    // Zero depth bores through; otherwise add 0.02 overtravel.
                    double boreDepth = hf.Depth <= 0 ? (zhi - zlo) + .04 : hf.Depth + Overcut;
                    boreDepth += .01; // exact-contact solid difference guard
                    double startZ = hf.Face == FaceSide.Top ? zhi : zlo;
                    // The bore direction points from the entry face into the board.
                    var dir = hf.Face == FaceSide.Top ? -Vc(g.Ez) : Vc(g.Ez);
                    var basePt = Pt(g.LocalToWorld(hf.X, hf.Y, startZ)) - dir * Overcut;
                    var cyl = new Cylinder(new Circle(new Plane(basePt, dir), hf.Diameter / 2), boreDepth);
                    rmCutters.Add(cyl.ToBrep(true, true));
                }
            }

            // Union the additive cutters with the board; fall back to one at a time.
            if (addCutters.Count > 0)
            {
                // All additions are first unioned in one call with the board.
                List<Brep> all = new List<Brep> { board }; all.AddRange(addCutters);
                var joined = TrySingle(Brep.CreateBooleanUnion(all, 0.01));
                if (joined != null) board = joined;
                else foreach (var cutter in addCutters)
                    {
                        Brep next = null;
                        // Tolerances are tried in this order, and the first result TrySingle
                        // accepts is kept; a tenon that never unions is counted and the board
                        // stays as it was.
                        foreach (double tol in new[] { .01, .001, .003, .03 })
                            if ((next = TrySingle(Brep.CreateBooleanUnion(new Brep[] { board, cutter }, tol))) != null)
                                break;
                        if (next != null) board = next; else failedAdds++;
                    }
            }
            if (rmCutters.Count > 0)
            {
                // Cutters are unioned first so the difference sees fewer pieces. The union is
                // accepted only if it is non-empty and valid; otherwise the original list is used.
                var parts = rmCutters;
                foreach (double tol in new[] { .01, .001, .003, .03 })
                {
                    var joined = Brep.CreateBooleanUnion(rmCutters, tol);
                    if (joined != null && joined.Length > 0 && !joined.Any(item => item == null || !item.IsValid))
                    {
                        parts = joined.ToList();
                        break;
                    }
                }
                // If the single difference is rejected, the parts are subtracted one by one.
                // failedCuts then counts parts, and after a successful union each part can be a
                // group of several cutters.
                var difference = TrySingle(Brep.CreateBooleanDifference(new Brep[] { board }, parts, 0.01));
                if (difference != null) board = difference;
                else foreach (var cutter in parts)
                    {
                        Brep next = null;
                        foreach (double tol in new[] { .01, .001, .003, .03 })
                            if ((next = TrySingle(Brep.CreateBooleanDifference(new Brep[] { board }, new[] { cutter }, tol))) != null)
                                break;
                        if (next != null) board = next; else failedCuts++;
                    }
            }

            // Merge coplanar faces left by the booleans; keep the merged brep only
            // when it stays valid, solid and of the same volume.
            var merged = board.DuplicateBrep();
            // The merge runs on a copy, so a rejected merge leaves the boolean result untouched.
            if (merged != null && merged.MergeCoplanarFaces(0.01))
            {
                double expected = Math.Abs(board.GetVolume());
                double mergedVolume = Math.Abs(merged.GetVolume());
                // The volume must match within max(1e-6, 1e-6 × expected); 5000 allows 0.005, and
                // a non-positive expected volume skips the check.
                bool volumeIntact = expected <= 0 || Math.Abs(mergedVolume - expected) <= Math.Max(1e-6, expected * 1e-6);
                if (merged.IsValid && merged.IsSolid && volumeIntact)
                {
                    board = merged;
                }
            }
            return board;
        }
    }
}
