// Stand-in for Revit: geometry of Autodesk.Revit.DB (points, transforms, lines, arcs, planes, outlines), real math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public const double Tolerance = 1.0e-9;
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static XYZ Zero => new XYZ();
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public bool IsZeroLength() => GetLength() < Tolerance;
        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-300 ? new XYZ() : this / l;
        }
        public double DistanceTo(XYZ b) => (this - b).GetLength();
        public bool IsAlmostEqualTo(XYZ b) => IsAlmostEqualTo(b, Tolerance);
        public bool IsAlmostEqualTo(XYZ b, double tolerance) => DistanceTo(b) <= tolerance;

        /// <summary>The angle between the two vectors, in [0, PI].</summary>
        public double AngleTo(XYZ b)
        {
            double c = CrossProduct(b).GetLength();
            return Math.Atan2(c, DotProduct(b));
        }

        /// <summary>The angle from this vector to <paramref name="right"/> measured counterclockwise about <paramref name="normal"/>, in [0, 2 PI).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = this - n * DotProduct(n);
            XYZ b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", X, Y, Z);
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public override string ToString() => $"({U}, {V})";
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public Transform() { }
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rot = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Multiply(Transform right) => this * right;

        public static Transform operator *(Transform a, Transform b) => new Transform
        {
            Origin = a.OfPoint(b.Origin),
            BasisX = a.OfVector(b.BasisX),
            BasisY = a.OfVector(b.BasisY),
            BasisZ = a.OfVector(b.BasisZ),
        };

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-300)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse matrix are the cross products of the columns, divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) &&
            BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        /// <summary>The scale of the basis (the length of BasisX).</summary>
        public double Scale => BasisX.GetLength();

        /// <summary>True when the bases are mutually orthogonal and of equal length (angles are kept).</summary>
        public bool IsConformal
        {
            get
            {
                double lx = BasisX.GetLength(), ly = BasisY.GetLength(), lz = BasisZ.GetLength();
                double tol = 1e-9 * Math.Max(1, lx);
                return Math.Abs(lx - ly) < tol && Math.Abs(lx - lz) < tol &&
                    Math.Abs(BasisX.DotProduct(BasisY)) < tol * lx && Math.Abs(BasisY.DotProduct(BasisZ)) < tol * lx &&
                    Math.Abs(BasisX.DotProduct(BasisZ)) < tol * lx;
            }
        }

        public Transform ScaleBasis(double scale) => new Transform { Origin = Origin, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };

        public override string ToString() => $"Origin {Origin} X {BasisX} Y {BasisY} Z {BasisZ}";
    }

    public enum Visibility { Visible, Invisible }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        public Visibility Visibility { get; set; } = Visibility.Visible;

        /// <summary>Moves this object in place (Revit's internal graphics nodes can be transformed).</summary>
        internal abstract void ApplyTransform(Transform transform);

        /// <summary>Every point that bounds the object.</summary>
        internal abstract IEnumerable<XYZ> GetBoundingPoints();
    }

    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
        public UV UVPoint { get; internal set; }
    }

    public class IntersectionResultArray : IEnumerable
    {
        readonly List<IntersectionResult> m_items = new List<IntersectionResult>();
        public int Size => m_items.Count;
        public bool IsEmpty => m_items.Count == 0;
        [System.Runtime.CompilerServices.IndexerName("ResultAt")]
        public IntersectionResult this[int index] => m_items[index];
        public IntersectionResult get_Item(int index) => m_items[index];
        public void Append(IntersectionResult item) => m_items.Add(item);
        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public abstract class Curve : GeometryObject
    {
        internal double m_p0, m_p1;
        internal bool m_bound = true;

        /// <summary>Tolerance of the model: points closer than this are the same.</summary>
        internal const double VertexTolerance = 1.0e-6;

        public bool IsBound => m_bound;

        internal abstract XYZ EvalRaw(double t);
        internal abstract XYZ Derivative(double t, int order);
        internal abstract Curve CloneCurve();
        internal abstract double ProjectRaw(XYZ point);

        /// <summary>
        /// Only index 0 gives the start here, and any other index gives the end parameter. Revit
        /// accepts only 0 or 1 and throws for any other index.
        /// </summary>
        public double GetEndParameter(int index)
        {
            if (!m_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? m_p0 : m_p1;
        }

        public XYZ GetEndPoint(int index) => EvalRaw(GetEndParameter(index));

        public double Length => m_bound ? ArcLengthBetween(m_p0, m_p1) : double.PositiveInfinity;
        /// <summary>
        /// Here this is the exact Length. In Revit, ApproximateLength is a quick estimate that can
        /// differ from Length.
        /// </summary>
        public double ApproximateLength => Length;

        internal abstract double ArcLengthBetween(double t0, double t1);

        internal double ToRaw(double param, bool normalized) => normalized ? m_p0 + param * (m_p1 - m_p0) : param;

        public XYZ Evaluate(double parameter, bool normalized) => EvalRaw(ToRaw(parameter, normalized));

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = ToRaw(parameter, normalized);
            double k = normalized ? m_p1 - m_p0 : 1.0;
            return new Transform
            {
                Origin = EvalRaw(t),
                BasisX = Derivative(t, 1) * k,
                BasisY = Derivative(t, 2) * (k * k),
                BasisZ = Derivative(t, 3) * (k * k * k),
            };
        }

        public Curve CreateTransformed(Transform transform)
        {
            Curve c = CloneCurve();
            c.ApplyTransform(transform);
            return c;
        }

        public Curve Clone() => CloneCurve();

        public void MakeUnbound() => m_bound = false;

        public void MakeBound(double startParameter, double endParameter)
        {
            m_p0 = startParameter; m_p1 = endParameter; m_bound = true;
        }

        public void SetGraphicsStyleId(ElementId id) => GraphicsStyleId = id;

        public IntersectionResult Project(XYZ point)
        {
            double t = ProjectRaw(point);
            XYZ p = EvalRaw(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        /// <summary>Whether the raw parameter lies within the bounds of the curve (always true for unbound curves).</summary>
        internal abstract bool ContainsParameter(double t, out double normalizedT);

        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            Curve c = CreateOffsetInternal(offsetDist, referenceVector.Normalize());
            c.GraphicsStyleId = GraphicsStyleId;
            return c;
        }

        internal abstract Curve CreateOffsetInternal(double offsetDist, XYZ referenceVector);

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = null;
            List<XYZ> points;
            bool coincident;
            CurveIntersections.Intersect(this, curve, out points, out coincident);
            if (coincident)
                return SetComparisonResult.Equal;
            if (points.Count == 0)
                return SetComparisonResult.Disjoint;
            resultArray = new IntersectionResultArray();
            foreach (XYZ p in points)
            {
                double t1 = ProjectRaw(p), t2 = curve.ProjectRaw(p);
                resultArray.Append(new IntersectionResult { XYZPoint = p, Parameter = t1, UVPoint = new UV(t1, t2) });
            }
            return SetComparisonResult.Overlap;
        }

        internal override IEnumerable<XYZ> GetBoundingPoints()
        {
            if (!m_bound) yield break;
            int n = this is Line ? 1 : Math.Max(8, (int)Math.Ceiling((m_p1 - m_p0) / (Math.PI / 36)));
            for (int i = 0; i <= n; i++)
                yield return EvalRaw(m_p0 + (m_p1 - m_p0) * i / n);
        }

        public override string ToString()
        {
            return m_bound ? $"{GetType().Name} {GetEndPoint(0)} -> {GetEndPoint(1)}" : $"{GetType().Name} (unbound)";
        }
    }

    public class Line : Curve
    {
        XYZ m_origin;
        XYZ m_direction;

        Line() { }

        public XYZ Origin => m_origin;
        public XYZ Direction => m_direction;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return CreateBoundWithoutTolerance(endpoint1, endpoint2);
        }

        /// <summary>A bound line of any length: Revit's own dimension graphics are not held to the short curve tolerance.</summary>
        internal static Line CreateBoundWithoutTolerance(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            return new Line { m_origin = endpoint1, m_direction = (endpoint2 - endpoint1) / length, m_p0 = 0, m_p1 = length };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The direction is a zero vector.");
            return new Line { m_origin = origin, m_direction = direction.Normalize(), m_p0 = 0, m_p1 = 1, m_bound = false };
        }

        internal override XYZ EvalRaw(double t) => m_origin + m_direction * t;
        internal override XYZ Derivative(double t, int order) => order == 1 ? m_direction : XYZ.Zero;
        internal override double ArcLengthBetween(double t0, double t1) => Math.Abs(t1 - t0);
        internal override Curve CloneCurve() => (Line)MemberwiseClone();
        internal override double ProjectRaw(XYZ point)
        {
            double t = (point - m_origin).DotProduct(m_direction);
            return m_bound ? Math.Max(m_p0, Math.Min(m_p1, t)) : t;
        }

        internal override bool ContainsParameter(double t, out double normalizedT)
        {
            normalizedT = m_bound ? (t - m_p0) / (m_p1 - m_p0) : 0.5;
            return !m_bound || (t >= m_p0 - VertexTolerance && t <= m_p1 + VertexTolerance);
        }

        internal override void ApplyTransform(Transform transform)
        {
            XYZ start = transform.OfPoint(EvalRaw(m_p0));
            XYZ end = transform.OfPoint(EvalRaw(m_bound ? m_p1 : m_p0 + 1));
            double length = start.DistanceTo(end);
            m_origin = start;
            m_direction = (end - start) / length;
            if (m_bound) { m_p0 = 0; m_p1 = length; }
            else { m_p0 = 0; m_p1 = 1; }
        }

        internal override Curve CreateOffsetInternal(double offsetDist, XYZ referenceVector)
        {
            XYZ side = m_direction.CrossProduct(referenceVector);
            if (side.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The reference vector is parallel to the line.");
            var c = (Line)CloneCurve();
            c.m_origin = m_origin + side.Normalize() * offsetDist;
            return c;
        }
    }

    public class Arc : Curve
    {
        XYZ m_center, m_x, m_y;
        double m_radius;

        Arc() { }

        public XYZ Center => m_center;
        public double Radius => m_radius;
        public XYZ XDirection => m_x;
        public XYZ YDirection => m_y;
        public XYZ Normal => m_x.CrossProduct(m_y).Normalize();

        /// <summary>
        /// Revit requires xAxis and yAxis to be of unit length and orthogonal, and throws when they
        /// are not. This stub accepts any independent axes. It normalizes xAxis and removes from
        /// yAxis its part along xAxis. For example, xAxis (2,0,0) and yAxis (1,1,0) give x =
        /// (1,0,0) and y = (1,1,0) - (1,0,0)·1 = (0,1,0).
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (!(radius > 1e-9) || !(endAngle > startAngle) || endAngle - startAngle > 2 * Math.PI + 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The arc cannot be created from these arguments.");
            XYZ x = xAxis.Normalize();
            XYZ y = (yAxis - x * yAxis.DotProduct(x)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The axes of the arc are not independent.");
            return new Arc { m_center = center, m_radius = radius, m_x = x, m_y = y, m_p0 = startAngle, m_p1 = endAngle };
        }

        /// <summary>The arc from end0 to end1 that passes through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - pointOnArc;
            XYZ n = a.CrossProduct(b);
            if (n.GetLength() < 1e-12 * Math.Max(1, a.GetLength() * b.GetLength()) || end0.IsAlmostEqualTo(end1))
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear or coincident.");
            n = n.Normalize();
            // center: intersection of the perpendicular bisectors in the plane of the three points
            XYZ u = end1 - end0, v = pointOnArc - end0;
            XYZ uxv = u.CrossProduct(v);
            XYZ center = end0 + (uxv.CrossProduct(u) * v.DotProduct(v) + v.CrossProduct(uxv) * u.DotProduct(u)) / (2 * uxv.DotProduct(uxv));
            double radius = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            XYZ y = n.CrossProduct(x);
            var arc = new Arc { m_center = center, m_radius = radius, m_x = x, m_y = y, m_p0 = 0 };
            arc.m_p1 = arc.AngleOf(end1);
            if (arc.m_p1 < 1e-12) arc.m_p1 = 2 * Math.PI;
            return arc;
        }

        /// <summary>The angle of a point about the center, from XDirection, in [0, 2 PI).</summary>
        internal double AngleOf(XYZ point)
        {
            XYZ v = point - m_center;
            double a = Math.Atan2(v.DotProduct(m_y), v.DotProduct(m_x));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal override XYZ EvalRaw(double t) => m_center + (m_x * Math.Cos(t) + m_y * Math.Sin(t)) * m_radius;

        internal override XYZ Derivative(double t, int order)
        {
            switch (order % 4)
            {
                case 1: return (m_x * -Math.Sin(t) + m_y * Math.Cos(t)) * m_radius;
                case 2: return (m_x * -Math.Cos(t) - m_y * Math.Sin(t)) * m_radius;
                case 3: return (m_x * Math.Sin(t) - m_y * Math.Cos(t)) * m_radius;
                default: return (m_x * Math.Cos(t) + m_y * Math.Sin(t)) * m_radius;
            }
        }

        internal override double ArcLengthBetween(double t0, double t1) => Math.Abs(t1 - t0) * m_radius;
        internal override Curve CloneCurve() => (Arc)MemberwiseClone();

        /// <summary>The raw parameter in [p0, p0 + 2 PI) of the angle of a point.</summary>
        double UnwrapParameter(XYZ point)
        {
            double a = AngleOf(point);
            while (a < m_p0 - 1e-12) a += 2 * Math.PI;
            while (a >= m_p0 + 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        internal override double ProjectRaw(XYZ point)
        {
            XYZ n = Normal;
            XYZ v = point - m_center;
            v = v - n * v.DotProduct(n);
            if (v.GetLength() < 1e-12)
                return m_p0;
            double t = UnwrapParameter(m_center + v);
            if (!m_bound || t <= m_p1)
                return t;
            // outside the arc: the nearest end
            return EvalRaw(m_p0).DistanceTo(point) <= EvalRaw(m_p1).DistanceTo(point) ? m_p0 : m_p1;
        }

        internal override bool ContainsParameter(double t, out double normalizedT)
        {
            normalizedT = (t - m_p0) / (m_p1 - m_p0);
            double angularTolerance = VertexTolerance / m_radius;
            return !m_bound || (t >= m_p0 - angularTolerance && t <= m_p1 + angularTolerance);
        }

        internal bool ContainsPoint(XYZ point)
        {
            double t = UnwrapParameter(point);
            if (ContainsParameter(t, out _)) return true;
            return ContainsParameter(t - 2 * Math.PI, out _);
        }

        internal override void ApplyTransform(Transform transform)
        {
            double scale = transform.OfVector(m_x).GetLength();
            if (!transform.IsConformal)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An arc can only be moved by a conformal transform.");
            m_center = transform.OfPoint(m_center);
            m_x = transform.OfVector(m_x).Normalize();
            m_y = transform.OfVector(m_y).Normalize();
            m_radius *= scale;
        }

        internal override Curve CreateOffsetInternal(double offsetDist, XYZ referenceVector)
        {
            double dot = Normal.DotProduct(referenceVector);
            if (Math.Abs(Math.Abs(dot) - 1) > 1e-6)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The reference vector is not normal to the plane of the arc.");
            double radius = m_radius + (dot > 0 ? offsetDist : -offsetDist);
            if (!(radius > 1e-9))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The offset arc would have no radius.");
            var c = (Arc)CloneCurve();
            c.m_radius = radius;
            return c;
        }
    }

    /// <summary>Intersections of lines and arcs in 3D.</summary>
    internal static class CurveIntersections
    {
        const double Tol = 1.0e-6;

        public static void Intersect(Curve a, Curve b, out List<XYZ> points, out bool coincident)
        {
            points = new List<XYZ>();
            coincident = false;
            var candidates = new List<XYZ>();
            if (a is Line la && b is Line lb)
                coincident = LineLine(la, lb, candidates);
            else if (a is Line l1 && b is Arc c1)
                LineCircle(l1.Origin, l1.Direction, c1, candidates);
            else if (a is Arc c2 && b is Line l2)
                LineCircle(l2.Origin, l2.Direction, c2, candidates);
            else if (a is Arc ca && b is Arc cb)
                coincident = CircleCircle(ca, cb, candidates);
            if (coincident)
                return;
            foreach (XYZ p in candidates)
            {
                if (!OnCurve(a, p) || !OnCurve(b, p)) continue;
                if (points.Any(q => q.IsAlmostEqualTo(p, Tol))) continue;
                points.Add(p);
            }
        }

        static bool OnCurve(Curve c, XYZ p)
        {
            if (c is Arc arc)
                return arc.ContainsPoint(p);
            var line = (Line)c;
            double t = (p - line.Origin).DotProduct(line.Direction);
            return line.ContainsParameter(t, out _);
        }

        static bool LineLine(Line a, Line b, List<XYZ> result)
        {
            XYZ d1 = a.Direction, d2 = b.Direction, w = a.Origin - b.Origin;
            XYZ cross = d1.CrossProduct(d2);
            if (cross.GetLength() < 1e-9)
            {
                // parallel: coincident when collinear and overlapping
                XYZ off = w - d1 * w.DotProduct(d1);
                if (off.GetLength() > Tol) return false;
                if (!a.IsBound || !b.IsBound) return true;
                double s0 = (b.GetEndPoint(0) - a.Origin).DotProduct(d1), s1 = (b.GetEndPoint(1) - a.Origin).DotProduct(d1);
                double lo = Math.Max(a.GetEndParameter(0), Math.Min(s0, s1)), hi = Math.Min(a.GetEndParameter(1), Math.Max(s0, s1));
                if (hi - lo > Tol) return true;
                if (hi - lo > -Tol) result.Add(a.Origin + d1 * ((lo + hi) / 2));
                return false;
            }
            double b_ = d1.DotProduct(d2), d = d1.DotProduct(w), e = d2.DotProduct(w);
            double denom = 1 - b_ * b_;
            double t1 = (b_ * e - d) / denom, t2 = (e - b_ * d) / denom;
            XYZ p1 = a.Origin + d1 * t1, p2 = b.Origin + d2 * t2;
            if (p1.DistanceTo(p2) <= Tol)
                result.Add((p1 + p2) / 2);
            return false;
        }

        static void LineCircle(XYZ origin, XYZ dir, Arc arc, List<XYZ> result)
        {
            XYZ n = arc.Normal;
            double dn = dir.DotProduct(n);
            double h = (origin - arc.Center).DotProduct(n);
            if (Math.Abs(dn) < 1e-9)
            {
                if (Math.Abs(h) > Tol) return;
                XYZ o = origin - n * h;
                XYZ f = o - arc.Center;
                double bq = f.DotProduct(dir), cq = f.DotProduct(f) - arc.Radius * arc.Radius;
                double disc = bq * bq - cq;
                double tangentTol = 2 * Tol * arc.Radius;
                if (disc < -tangentTol) return;
                if (disc < tangentTol) { result.Add(o + dir * -bq); return; }
                double sq = Math.Sqrt(disc);
                result.Add(o + dir * (-bq - sq));
                result.Add(o + dir * (-bq + sq));
                return;
            }
            XYZ p = origin + dir * (-h / dn);
            if (Math.Abs(p.DistanceTo(arc.Center) - arc.Radius) <= Tol)
                result.Add(p);
        }

        static bool CircleCircle(Arc a, Arc b, List<XYZ> result)
        {
            XYZ na = a.Normal, nb = b.Normal;
            if (na.CrossProduct(nb).GetLength() < 1e-9)
            {
                if (Math.Abs((b.Center - a.Center).DotProduct(na)) > Tol) return false;
                XYZ dc = b.Center - a.Center;
                double d = dc.GetLength();
                if (d < Tol)
                {
                    if (Math.Abs(a.Radius - b.Radius) > Tol) return false;
                    // same circle: coincident when the arcs share more than a point
                    return a.ContainsPoint(b.Evaluate(0.5, true)) || b.ContainsPoint(a.Evaluate(0.5, true));
                }
                if (d > a.Radius + b.Radius + Tol || d < Math.Abs(a.Radius - b.Radius) - Tol) return false;
                double x = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
                double y2 = a.Radius * a.Radius - x * x;
                XYZ ex = dc / d, ey = na.CrossProduct(ex);
                XYZ mid = a.Center + ex * x;
                if (y2 <= Tol * Tol) { result.Add(mid); return false; }
                double y = Math.Sqrt(y2);
                result.Add(mid + ey * y);
                result.Add(mid - ey * y);
                return false;
            }
            // planes cross along a line: intersect it with the first circle, keep the points of the second
            XYZ dir = na.CrossProduct(nb).Normalize();
            double ha = na.DotProduct(a.Center), hb = nb.DotProduct(b.Center);
            double nn = na.DotProduct(nb);
            double det = 1 - nn * nn;
            XYZ point = na * ((ha - hb * nn) / det) + nb * ((hb - ha * nn) / det);
            var onA = new List<XYZ>();
            LineCircle(point, dir, a, onA);
            foreach (XYZ p in onA)
                if (Math.Abs(p.DistanceTo(b.Center) - b.Radius) <= Tol && Math.Abs((p - b.Center).DotProduct(nb)) <= Tol)
                    result.Add(p);
            return false;
        }
    }

    public class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            if (n.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The normal is a zero vector.");
            XYZ helper = Math.Abs(n.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            XYZ x = (helper - n * helper.DotProduct(n)).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ v = point - Origin;
            uv = new UV(v.DotProduct(XVec), v.DotProduct(YVec));
            distance = Math.Abs(v.DotProduct(Normal));
        }
    }

    public class Outline
    {
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.Y >= MinimumPoint.Y - tolerance && point.Z >= MinimumPoint.Z - tolerance &&
            point.X <= MaximumPoint.X + tolerance && point.Y <= MaximumPoint.Y + tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public override string ToString() => $"[{MinimumPoint} .. {MaximumPoint}]";
    }

    /// <summary>
    /// Revit's Color lets Red, Green and Blue be changed after construction. Here they are fixed
    /// once the color is made.
    /// </summary>
    public class Color
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    }
}
