/*
 * Evaluates board-dimension formulas with a small recursive-descent parser, and provides the
 * geometry those numbers feed. The parser reads W, H, D, T(role) and P(name) through the callbacks
 * and fields of an EvaluationContext. PanelGeom places a board's length, width and thickness in
 * world space using an origin and three axis vectors. WorldBox turns that board into an
 * axis-aligned Box3. ContactFinder compares two such boxes axis by axis to find coincident faces
 * with enough planar overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Norroria
{
    /// <summary>Context used by formula expressions.</summary>
    public class EvaluationContext
    {
        public double W, H, D;                                   // Overall external width, height, and depth.
        public Func<PanelRole, double> GetThickness;             // Measured thickness by role.
        public Func<string, double> GetParam;                    // Template variables such as D1.
        public IReadOnlyDictionary<string, double> Overrides;    // Per-cabinet overrides.
    }

    /// <summary>
    /// Formula language for board dimensions, independent of the host UI's expression computer:
    ///   Numbers, W / H / D, T(role), P(name), + - * / ( ), and unary minus.
    /// All numbers use internal millimeters.
    /// </summary>
    public static class Formula
    {
        /// <summary>
        /// Parses and computes in a single pass. End then requires the whole string to be consumed,
        /// so "2 3" throws instead of returning 2. Example: "W-2*T(Side)" with W=600 and a Side
        /// thickness of 18 gives 600-36=564.
        /// </summary>
        public static double Eval(string src, EvaluationContext ctx)
        {
            var p = new Parser(src, ctx);
            double v = p.Expr();
            p.End();
            return v;
        }

        /// <summary>
        /// Precedence comes from the call chain: Expr handles + and -, Term handles * and /, and
        /// Factor handles atoms. Because Term sits below Expr, "2+3*4" gives 14. Each instance is
        /// single-use, since the cursor is never reset.
        /// </summary>
        private class Parser
        {
            private readonly string s;
            private readonly EvaluationContext ctx;
            /// <summary>
            /// Shared cursor into s. Every method advances it past what it consumed, and Err
            /// reports it as the error position.
            /// </summary>
            private int i;
            public Parser(string src, EvaluationContext c) { s = src; ctx = c; }

            private void Skip() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            public void End() { Skip(); if (i < s.Length) throw Err($"unexpected character '{s[i]}'"); }
            private Exception Err(string m) => new FormatException($"Formula \"{s}\" at position {i}: {m}");

            /// <summary>
            /// Operators are folded left to right, so "10-3-2" is (10-3)-2=5, not 9.
            /// </summary>
            public double Expr()
            {
                double v = Term();
                while (true)
                {
                    Skip();
                    if (i < s.Length && s[i] == '+') { i++; v += Term(); }
                    else if (i < s.Length && s[i] == '-') { i++; v -= Term(); }
                    else break;
                }
                return v;
            }
            /// <summary>
            /// Same left-to-right folding for * and /, so "8/2/2" gives 2.
            /// </summary>
            private double Term()
            {
                double v = Factor();
                while (true)
                {
                    Skip();
                    if (i < s.Length && s[i] == '*') { i++; v *= Factor(); }
                    else if (i < s.Length && s[i] == '/') { i++; v /= Factor(); }
                    else break;
                }
                return v;
            }
            private double Factor()
            {
                // Expr and Term skip whitespace only before looking for an operator, so leading
                // whitespace in front of an atom is dropped here.
                Skip();
                if (i >= s.Length) throw Err("unexpected end of expression");
                char ch = s[i];
                if (ch == '(') { i++; double v = Expr(); Expect(')'); return v; }
                // Unary minus recurses into Factor only, so it binds tighter than *. "-2*3" is
                // (-2)*3, and "--3" is 3.
                if (ch == '-') { i++; return -Factor(); }
                // Takes any run of digits and dots. Invariant culture makes '.' the decimal
                // separator on every machine, and a run such as "1.2.3" reaches double.Parse and
                // throws there.
                if (char.IsDigit(ch) || ch == '.')
                {
                    int st = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
                }
                if (char.IsLetter(ch) || ch == '_')
                {
                    int st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    string word = s.Substring(st, i - st);
                    // Whitespace is allowed between a name and its parenthesis, so "T (Side)" is a
                    // call.
                    Skip();
                    if (i < s.Length && s[i] == '(')
                    {
                        i++;
                        // The argument is the raw text up to the first ')', not a sub-expression,
                        // so it cannot contain parentheses. If no ')' follows, Expect throws.
                        int st2 = i;
                        while (i < s.Length && s[i] != ')') i++;
                        string arg = s.Substring(st2, i - st2).Trim();
                        Expect(')');
                        switch (word)
                        {
                            // Enum.Parse with this overload is case-sensitive, and an unknown role
                            // name throws ArgumentException rather than FormatException.
                            case "T": return ctx.GetThickness((PanelRole)Enum.Parse(typeof(PanelRole), arg));
                            case "P": return ctx.GetParam(arg);
                            default: throw Err("unknown function " + word + " (allowed: T(role), P(name))");
                        }
                    }
                    // Bare names are matched case-sensitively, so "w" is rejected.
                    switch (word)
                    {
                        case "W": return ctx.W;
                        case "H": return ctx.H;
                        case "D": return ctx.D;
                        default: throw Err("unknown variable " + word + " (allowed: W/H/D/T(role)/P(name))");
                    }
                }
                throw Err($"cannot parse '{ch}'");
            }
            private void Expect(char c) { Skip(); if (i >= s.Length || s[i] != c) throw Err("expected '" + c + "'"); i++; }
        }
    }

    /// <summary>Axis direction that starts at the panel origin in increasing U/V.</summary>
    public static class Ax
    {
        /// <summary>
        /// Any Axis value not listed above maps to (0,0,-1).
        /// </summary>
        public static V3 Vec(Axis a) => a switch
        {
            Axis.PlusX => new V3(1, 0, 0),
            Axis.MinusX => new V3(-1, 0, 0),
            Axis.PlusY => new V3(0, 1, 0),
            Axis.MinusY => new V3(0, -1, 0),
            Axis.PlusZ => new V3(0, 0, 1),
            _ => new V3(0, 0, -1),
        };
    }

    /// <summary>Axis-aligned bounding box in world coordinates.</summary>
    public struct Box3
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>
        /// Starts inverted, so the first Expand sets both the minimum and the maximum to that
        /// point.
        /// </summary>
        public static Box3 Empty => new Box3
        {
            MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue,
            MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue,
        };
        public void Expand(V3 p)
        {
            MinX = Math.Min(MinX, p.X); MaxX = Math.Max(MaxX, p.X);
            MinY = Math.Min(MinY, p.Y); MaxY = Math.Max(MaxY, p.Y);
            MinZ = Math.Min(MinZ, p.Z); MaxZ = Math.Max(MaxZ, p.Z);
        }
        /// <summary>
        /// Index 0 is X, 1 is Y, and any other value is Z. This lets ContactFinder loop over axes
        /// by number.
        /// </summary>
        public double Min(int i) => i == 0 ? MinX : i == 1 ? MinY : MinZ;
        public double Max(int i) => i == 0 ? MaxX : i == 1 ? MaxY : MaxZ;
    }

    /// <summary>
    /// A board's local frame: L runs along Ex, W along Ey and thickness along Ez, with Align
    /// deciding on which side of the origin the thickness lies.
    /// </summary>
    public class PanelGeom
    {
        public V3 Origin;            // World coordinates of local 0,0,0.
        public V3 Ex, Ey, Ez;        // Unit vectors of the local axes in world space.
        public double L, W, T;
        public PanelAlignment Align;

        /// <summary>Thickness direction for an align rule: Z in the local coordinate system.</summary>
        public (double Min, double Max) ZRange() => Align switch
        {
            PanelAlignment.Front => (0, T),
            PanelAlignment.Back => (-T, 0),
            _ => (-T / 2, T / 2),
        };
        public V3 LocalToWorld(double x, double y, double z) => Origin + Ex * x + Ey * y + Ez * z;
        /// <summary>
        /// The dot products undo LocalToWorld only while Ex, Ey and Ez are mutually perpendicular
        /// unit vectors.
        /// </summary>
        public (double X, double Y, double Z) WorldToLocal(V3 p)
        {
            var d = p - Origin;
            return (V3.Dot(d, Ex), V3.Dot(d, Ey), V3.Dot(d, Ez));
        }
        /// <summary>World-coordinate AABB used by contact judgment and verification.</summary>
        public Box3 WorldBox()
        {
            // Expands over all eight corners, because the local axes may point in negative world
            // directions. A board of L=600 with Ex=-X therefore spans X from Origin.X-600 to
            // Origin.X.
            var (zl, zh) = ZRange();
            var b = Box3.Empty;
            foreach (double x in new[] { 0.0, L })
                foreach (double y in new[] { 0.0, W })
                    foreach (double z in new[] { zl, zh })
                        b.Expand(LocalToWorld(x, y, z));
            return b;
        }
        public PanelGeom Clone() => new PanelGeom { Origin = Origin, Ex = Ex, Ey = Ey, Ez = Ez, L = L, W = W, T = T, Align = Align };
    }

    /// <summary>Contact between two boards and their 2D overlap on that plane.</summary>
    public class ContactInfo
    {
        public int NormalAxis;       // Global axis whose face planes coincide.
        public int DirSign;          // +1: B is above A; -1: A is above B.
        public double PlaneCoord;    // Coordinate of the contact plane along NormalAxis.
        public int AxisU, AxisV;     // The two global axes constituting the planar overlap.
        /// <summary>
        /// Bounds of the shared rectangle along AxisU and AxisV.
        /// </summary>
        public double ULo, UHi, VLo, VHi;
    }

    public static class ContactFinder
    {
        private const double Tol = 0.01;      // Parallel-thickness tolerance in millimeters; rejects false contacts.
        private const double MinOverlap = 1;  // Minimum valid overlap in millimeters; smaller values are treated as point contacts.

        /// <summary>
        /// Determines whether two boards are parallel and actually contact.
        /// Axis-aligned boxes are assumed.
        /// </summary>
        public static ContactInfo Find(Box3 A, Box3 B)
        {
            // Tries X, then Y, then Z as the contact normal, and returns the first axis that
            // matches.
            for (int n = 0; n < 3; n++)
            {
                // The other two axes, taken cyclically: n=0 gives (1,2), n=1 gives (2,0), and n=2
                // gives (0,1).
                int u = (n + 1) % 3, v = (n + 2) % 3;
                double ulo = Math.Max(A.Min(u), B.Min(u));
                double uhi = Math.Min(A.Max(u), B.Max(u));
                double vlo = Math.Max(A.Min(v), B.Min(v));
                double vhi = Math.Min(A.Max(v), B.Max(v));
                // Both in-plane overlaps must reach 1 mm. Boxes that only share an edge have an
                // overlap of 0 there and are skipped for this axis.
                if (uhi - ulo < MinOverlap || vhi - vlo < MinOverlap) continue;
                // A's upper face meets B's lower face. Example: A.MaxZ=18 and B.MinZ=18.005 gives
                // DirSign=1 and PlaneCoord=18.
                if (Math.Abs(A.Max(n) - B.Min(n)) < Tol)
                    return new ContactInfo
                    {
                        NormalAxis = n,
                        DirSign = 1,
                        PlaneCoord = A.Max(n),
                        AxisU = u,
                        AxisV = v,
                        ULo = ulo,
                        UHi = uhi,
                        VLo = vlo,
                        VHi = vhi
                    };
                // The mirror case, where B's upper face meets A's lower face; PlaneCoord again
                // comes from A.
                if (Math.Abs(B.Max(n) - A.Min(n)) < Tol)
                    return new ContactInfo
                    {
                        NormalAxis = n,
                        DirSign = -1,
                        PlaneCoord = A.Min(n),
                        AxisU = u,
                        AxisV = v,
                        ULo = ulo,
                        UHi = uhi,
                        VLo = vlo,
                        VHi = vhi
                    };
            }
            // Boxes that overlap in volume, are apart, or touch only over less than 1 mm all land
            // here.
            return null;
        }
    }
}
