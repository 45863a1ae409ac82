// Stand-in for Revit: its internal rebar engine (ReinforcementUtilities.ReinfUtilitiesWrapper), computing every answer
// from the bar's data: the shape and its parameter values, the bar type, the hooks and cranks, the placement and layout.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ReinforcementUtilities
{
    public enum RVTReinforcementFilletingOptions { None = 0, NoBendDetailArcs, RemoveNonEssentialFillets, NO_FILLET, DoNotFilletCenterlinesForEquivalentLength }

    /// <summary>A dimension that a shape's family draws between two of its segments.</summary>
    public class ListeningDimensionInfo
    {
        public int edgeIdAtStart;
        public int edgeIdAtEnd;
        public int vertexIdAtStart = -1;
        public int vertexIdAtEnd = -1;
        public int refOnEgdeAtStart;
        public int refOnEgdeAtEnd = 1;
        public XYZ dimDir;
        public ElementId paramId = ElementId.InvalidElementId;
    }

    public static class ReinfUtilitiesWrapper
    {
        const double Tol = 1e-9;

        static RebarBarSet Bars(Element element) => element as RebarBarSet;

        /// <summary>A free form bar that follows its own path in the model.</summary>
        static bool IsPathBar(RebarBarSet bars) => bars is Rebar r && r.FreeForm && r.FreeFormPath != null && r.FreeFormPath.Count > 1;

        static int ValidIndex(Element element, int index)
        {
            if (index >= 0 || Bars(element) == null) return index;
            for (int i = 0; i < Bars(element).NumberOfBarPositions; i++)
                if (DoesBarExistAtPosition(element, i)) return i;
            return 0;
        }

        public static ElementId GetRebarShapeIdAtIndex(this Element element, int barIndex) => Bars(element)?.ShapeId ?? ElementId.InvalidElementId;
        public static ElementId GetHookAtIndexAtEnd(this Element element, int barIndex, int end) => Bars(element)?.HookTypeIds[end] ?? ElementId.InvalidElementId;
        public static ElementId GetCrankAtIndexAtEnd(this Element element, int barIndex, int end) => Bars(element)?.CrankTypeIds[end] ?? ElementId.InvalidElementId;
        public static ElementId GetEndTreatmentAtIndexAtEnd(this Element element, int barIndex, int end) => Bars(element)?.EndTreatmentTypeIds[end] ?? ElementId.InvalidElementId;
        public static double GetTerminationRotationAngleAtIndexAtEnd(this Element element, int barIndex, int end) => Bars(element)?.TerminationRotationAngles[end] ?? 0.0;
        public static int GetNumberOfBarPositions(this Element element) => Bars(element)?.NumberOfBarPositions ?? 0;

        public static bool DoesBarExistAtPosition(this Element element, int barPosition)
        {
            var bars = Bars(element);
            return bars != null && barPosition >= 0 && barPosition < bars.NumberOfBarPositions && !bars.HiddenBarPositions.Contains(barPosition);
        }

        static RebarBarType BarType(Element element) => element?.Document?.GetElement(element.GetTypeId()) as RebarBarType;
        static RebarShape Shape(Element element) => element?.Document?.GetElement(GetRebarShapeIdAtIndex(element, 0)) as RebarShape;

        public static double GetHookLengthAtIndex(this Element element, int barIndex, int end)
        {
            // The hook length here is always the hook type's straight line multiplier times the
            // bar's nominal diameter. Revit can also use a hook length set on the bar type for
            // that hook type.
            var hook = element?.Document?.GetElement(GetHookAtIndexAtEnd(element, barIndex, end)) as RebarHookType;
            var barType = BarType(element);
            return hook == null || barType == null ? 0.0 : hook.StraightLineMultiplier * barType.BarNominalDiameter;
        }

        static RebarCrankType Crank(Element element, int end) => element?.Document?.GetElement(GetCrankAtIndexAtEnd(element, 0, end)) as RebarCrankType;

        /// <summary>The length along the bar that the inclined part of a crank takes.</summary>
        public static double GetCrankLength(this Element element, int end)
        {
            var crank = Crank(element, end);
            return crank == null || crank.CrankAngle <= 0 ? 0.0 : crank.CrankOffset / Math.Tan(crank.CrankAngle);
        }

        /// <summary>The straight part of the bar beyond a crank.</summary>
        public static double GetCrankStraightLength(this Element element, int end) => Crank(element, end)?.CrankLength ?? 0.0;

        public static RebarBendData GetBendDataAtIndex(this Element element, int barIndex)
        {
            var barType = BarType(element);
            var data = new RebarBendData();
            if (barType == null) return data;
            data.BarModelDiameter = barType.BarModelDiameter;
            data.BarNominalDiameter = barType.BarNominalDiameter;
            data.BendRadius = barType.StandardBendDiameter / 2;
            data.HookBendRadius = barType.StandardHookBendDiameter / 2;
            for (int end = 0; end < 2; end++)
            {
                var hook = element.Document.GetElement(GetHookAtIndexAtEnd(element, barIndex, end)) as RebarHookType;
                double angle = hook?.HookAngle ?? 0.0, length = GetHookLengthAtIndex(element, barIndex, end);
                double rotation = GetTerminationRotationAngleAtIndexAtEnd(element, barIndex, end);
                var crank = Crank(element, end);
                if (end == 0) { data.HookAngle0 = angle; data.HookLength0 = length; data.HookRotation0 = rotation; }
                else { data.HookAngle1 = angle; data.HookLength1 = length; data.HookRotation1 = rotation; }
                if (crank != null)
                {
                    if (end == 0) { data.CrankLength0 = crank.CrankLength; data.CrankOffset0 = crank.CrankOffset; data.CrankAngle0 = crank.CrankAngle; }
                    else { data.CrankLength1 = crank.CrankLength; data.CrankOffset1 = crank.CrankOffset; data.CrankAngle1 = crank.CrankAngle; }
                }
            }
            return data;
        }

        /// <summary>Bend data whose cranks and diameters are scaled, with the given bend radius.</summary>
        public static RebarBendData ScaleCrankDimensions(RebarBendData bendData, double scale, double bendRadius)
        {
            RebarBendData d = bendData.Clone();
            d.CrankLength0 *= scale; d.CrankLength1 *= scale;
            d.CrankOffset0 *= scale; d.CrankOffset1 *= scale;
            d.BarModelDiameter *= scale; d.BarNominalDiameter *= scale;
            d.BendRadius = d.HookBendRadius = bendRadius;
            return d;
        }

        public static DoubleParameterValue GetParameterValueAtIndex(this Element element, int barIndex, ElementId paramId)
        {
            var bars = Bars(element);
            if (bars == null || paramId == null) return null;
            RebarShape shape = Shape(element);
            if (shape != null)
            {
                foreach (var formula in shape.FormulaParameters.Where(f => f.Value.Contains(paramId)).Select(f => f.Key))
                {
                    switch (formula)
                    {
                        case RebarShapeFormula.HookLength0: return new DoubleParameterValue(GetHookLengthAtIndex(element, barIndex, 0));
                        case RebarShapeFormula.HookLength1: return new DoubleParameterValue(GetHookLengthAtIndex(element, barIndex, 1));
                        case RebarShapeFormula.CrankStraightLength0:
                        case RebarShapeFormula.CrankLength0: return new DoubleParameterValue(GetCrankStraightLength(element, 0));
                        case RebarShapeFormula.CrankStraightLength1:
                        case RebarShapeFormula.CrankLength1: return new DoubleParameterValue(GetCrankStraightLength(element, 1));
                        case RebarShapeFormula.CrankOffsetLength0: return new DoubleParameterValue(Crank(element, 0)?.CrankOffset ?? 0.0);
                        case RebarShapeFormula.CrankOffsetLength1: return new DoubleParameterValue(Crank(element, 1)?.CrankOffset ?? 0.0);
                        case RebarShapeFormula.CrankAngledLength0: return new DoubleParameterValue(CrankAngledLength(element, 0));
                        case RebarShapeFormula.CrankAngledLength1: return new DoubleParameterValue(CrankAngledLength(element, 1));
                    }
                }
            }
            return bars.ParameterValues.TryGetValue(paramId, out double value) ? new DoubleParameterValue(value) : null;
        }

        static double CrankAngledLength(Element element, int end)
        {
            var crank = Crank(element, end);
            return crank == null || crank.CrankAngle <= 0 ? 0.0 : crank.CrankOffset / Math.Sin(crank.CrankAngle);
        }

        /// <summary>The format options of a parameter: the document's for the parameter's spec.</summary>
        public static FormatOptions GetParameterFormatOptions(this Element element, ElementId paramId)
        {
            var def = (element?.Document?.GetElement(paramId) as ParameterElement)?.GetDefinition();
            return def == null || def.GetDataType().Empty() ? null : element.Document.GetUnits().GetFormatOptions(def.GetDataType());
        }

        #region Centerlines

        static double ParamValue(RebarBarSet bars, ElementId paramId, double fallback) =>
            paramId != null && bars.ParameterValues.TryGetValue(paramId, out double v) ? v : fallback;

        /// <summary>The bar's path before bends: the polyline of a shape by segments (in the shape's plane) or of a free form bar (in the model).</summary>
        static List<XYZ> Polyline(RebarBarSet bars, RebarShapeDefinitionBySegments def)
        {
            var points = new List<XYZ> { XYZ.Zero };
            for (int i = 0; i < def.NumberOfSegments; i++)
            {
                RebarShapeSegment s = def.GetSegment(i);
                var lengthConstraint = s.Constraints.OfType<RebarShapeConstraintSegmentLength>().FirstOrDefault();
                double length = ParamValue(bars, lengthConstraint?.GetParamId(), 1.0);
                XYZ dir = new XYZ(s.FixedDirection.U, s.FixedDirection.V, 0).Normalize();
                points.Add(points[points.Count - 1] + dir * length);
            }
            return points;
        }

        /// <summary>The inner bend radius at a vertex of a shape by segments: its radius constraint, else the bar type's.</summary>
        static double VertexBendRadius(RebarBarSet bars, RebarShapeDefinitionBySegments def, int vertex, double standard)
        {
            var vx = def?.GetVertex(vertex);
            if (vx == null) return standard;
            foreach (RebarShapeConstraint c in vx.Constraints)
            {
                if (c is RebarShapeConstraintRadius) return ParamValue(bars, c.GetParamId(), standard);
                if (c is RebarShapeConstraintDiameter) return ParamValue(bars, c.GetParamId(), standard * 2) / 2;
            }
            return standard;
        }

        /// <summary>Lines between the points, joined by arcs of the given centerline radii at the inner points (when the fillets fit).</summary>
        internal static IList<Curve> FilletPolyline(IList<XYZ> points, Func<int, double> radiusAt, bool fillets)
        {
            var result = new List<Curve>();
            if (fillets)
            {
                try
                {
                    XYZ start = points[0];
                    for (int i = 1; i < points.Count; i++)
                    {
                        if (i == points.Count - 1) { result.Add(Line.CreateBound(start, points[i])); break; }
                        XYZ a = (points[i] - points[i - 1]).Normalize(), b = (points[i + 1] - points[i]).Normalize();
                        double turn = a.AngleTo(b);
                        if (turn < 1e-6 || turn > Math.PI - 1e-6) continue;
                        double r = radiusAt(i), t = r * Math.Tan(turn / 2);
                        if (t > points[i].DistanceTo(start) + Tol || t > points[i].DistanceTo(points[i + 1]) + Tol) throw new FilletDoesNotFit();
                        XYZ t1 = points[i] - a * t, t2 = points[i] + b * t;
                        result.Add(Line.CreateBound(start, t1));
                        result.Add(ArcThrough(t1, t2, a, b, r));
                        start = t2;
                    }
                    return result;
                }
                catch (Exception e) when (e is FilletDoesNotFit || e is Autodesk.Revit.Exceptions.ArgumentException)
                {
                    result.Clear();
                }
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].DistanceTo(points[i - 1]) < Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue) continue;
                result.Add(Line.CreateBound(points[i - 1], points[i]));
            }
            return result;
        }

        class FilletDoesNotFit : Exception { }

        /// <summary>The arc of radius r tangent at t1 to direction a and at t2 to direction b.</summary>
        static Arc ArcThrough(XYZ t1, XYZ t2, XYZ a, XYZ b, double r)
        {
            XYZ inward = (b - a * a.DotProduct(b)).Normalize();
            XYZ center = t1 + inward * r;
            XYZ mid = center + ((t1 + t2) / 2 - center).Normalize() * r;
            return Arc.Create(t1, t2, mid);
        }

        /// <summary>The normal of the plane of the curves (null when they are not planar); a straight bar gives the preferred normal.</summary>
        internal static XYZ CurvesNormal(IList<Curve> curves, XYZ preferred)
        {
            var dirs = new List<XYZ>();
            foreach (Curve c in curves)
            {
                if (c is Arc arc) { dirs.Add(arc.XDirection); dirs.Add(arc.YDirection); }
                else dirs.Add(((Line)c).Direction);
            }
            XYZ normal = null;
            for (int i = 0; i < dirs.Count && normal == null; i++)
                for (int j = i + 1; j < dirs.Count && normal == null; j++)
                {
                    XYZ n = dirs[i].CrossProduct(dirs[j]);
                    if (n.GetLength() > 1e-6) normal = n.Normalize();
                }
            if (normal == null)
            {
                XYZ d = dirs.FirstOrDefault() ?? XYZ.BasisX;
                XYZ p = preferred ?? XYZ.BasisZ;
                normal = (p - d * p.DotProduct(d)).Normalize();
                if (normal.IsZeroLength()) normal = (XYZ.BasisY - d * d.Y).Normalize();
                return normal;
            }
            if (preferred != null && normal.DotProduct(preferred) < 0) normal = -normal;
            foreach (XYZ d in dirs)
                if (Math.Abs(d.DotProduct(normal)) > 1e-6) return null;
            return normal;
        }

        /// <summary>The sense (+1 left, -1 right about the normal) of the bend next to an end of the curves; +1 when there is none.</summary>
        static double TurnSense(IList<Curve> curves, XYZ normal, bool atStart)
        {
            for (int k = 0; k + 1 < curves.Count; k++)
            {
                int i = atStart ? k : curves.Count - 2 - k;
                XYZ a = curves[i].ComputeDerivatives(1, true).BasisX, b = curves[i + 1].ComputeDerivatives(0, true).BasisX;
                double s = a.CrossProduct(b).DotProduct(normal);
                if (Math.Abs(s) > 1e-9 * a.GetLength() * b.GetLength()) return Math.Sign(s);
            }
            if (curves.Count == 1 && curves[0] is Arc arc) return Math.Sign(arc.Normal.DotProduct(normal));
            return 1.0;
        }

        static Curve Reverse(Curve c)
        {
            if (c is Line) return Line.CreateBound(c.GetEndPoint(1), c.GetEndPoint(0));
            return Arc.Create(c.GetEndPoint(1), c.GetEndPoint(0), c.Evaluate(0.5, true));
        }

        /// <summary>The hook at an end: its bend and its straight part, in the order of the bar.</summary>
        static IList<Curve> Hook(XYZ point, XYZ travel, XYZ axis, XYZ before, double centerRadius, double angle, double length, double rotation, bool atStart)
        {
            XYZ across = axis - travel * axis.DotProduct(travel); // a bend turns about an axis across the bar
            if (across.GetLength() < 1e-9) across = before.CrossProduct(travel); // the end segment runs along the axis: turn on in the plane of its bend
            axis = across.Normalize();
            XYZ side = axis.CrossProduct(travel).Normalize();
            XYZ center = point + side * centerRadius;
            Transform bend = Transform.CreateRotationAtPoint(axis, angle, center);
            XYZ end = bend.OfPoint(point);
            XYZ mid = Transform.CreateRotationAtPoint(axis, angle / 2, center).OfPoint(point);
            Curve arc = Arc.Create(point, end, mid);
            XYZ dir = bend.OfVector(travel);
            var curves = new List<Curve> { arc };
            if (length >= Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue)
                curves.Add(Line.CreateBound(end, end + dir * length));
            if (Math.Abs(rotation) > 1e-12)
            {
                Transform rot = Transform.CreateRotationAtPoint(travel, rotation, point);
                curves = curves.Select(c => c.CreateTransformed(rot)).ToList();
            }
            if (atStart)
            {
                curves.Reverse();
                curves = curves.Select(Reverse).ToList();
            }
            return curves;
        }

        /// <summary>The crank at an end: straight part, bend, inclined part, bend, and the end segment trimmed, in the order of the bar.</summary>
        static IList<Curve> Crank(Curve endSegment, bool atStart, XYZ normal, double straight, double offset, double angle, double centerRadius)
        {
            if (!(endSegment is Line line))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A crank needs a straight end segment.");
            XYZ p = line.GetEndPoint(atStart ? 0 : 1), far = line.GetEndPoint(atStart ? 1 : 0);
            XYZ outward = atStart ? -line.Direction : line.Direction;
            XYZ side = normal.CrossProduct(line.Direction).Normalize();
            double axial = offset / Math.Tan(angle);
            XYZ q = p + outward * axial + side * offset;
            XYZ s = q + outward * straight;
            var points = new List<XYZ> { far, p, q, s };
            IList<Curve> curves;
            try { curves = FilletPolylineStrict(points, centerRadius); }
            catch (Autodesk.Revit.Exceptions.ArgumentException e) { throw new Autodesk.Revit.Exceptions.InvalidOperationException(e.Message); }
            if (atStart)
            {
                curves = curves.Reverse().Select(Reverse).ToList();
            }
            return curves;
        }

        static IList<Curve> FilletPolylineStrict(IList<XYZ> points, double radius)
        {
            var result = new List<Curve>();
            XYZ start = points[0];
            for (int i = 1; i < points.Count - 1; i++)
            {
                XYZ a = (points[i] - points[i - 1]).Normalize(), b = (points[i + 1] - points[i]).Normalize();
                double t = radius * Math.Tan(a.AngleTo(b) / 2);
                if (t > points[i].DistanceTo(start) + Tol || t > points[i].DistanceTo(points[i + 1]) / (i + 1 < points.Count - 1 ? 2 : 1) + Tol)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The bend does not fit the crank.");
                XYZ t1 = points[i] - a * t, t2 = points[i] + b * t;
                result.Add(Line.CreateBound(start, t1));
                result.Add(ArcThrough(t1, t2, a, b, radius));
                start = t2;
            }
            result.Add(Line.CreateBound(start, points[points.Count - 1]));
            return result;
        }

        /// <summary>
        /// Adds the hooks of the bend data (an angle above 0) at the ends of the curves. Throws when a hook cannot be made:
        /// no curves, or a bend radius too small to hold the bar.
        /// </summary>
        public static IList<Curve> AddHooksToCurves(Document document, IList<Curve> curves, RebarBendData bendData, RebarShapeMultiplanarDefinition multiplanarDefinition)
        {
            if (curves == null || curves.Count == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There are no curves to add hooks to.");
            if (bendData.HookBendRadius < bendData.BarModelDiameter / 2 - Tol)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The hook's bend radius cannot hold the bar.");
            return AttachHooks(curves, bendData, XYZ.BasisZ);
        }

        /// <summary>The curves with the hooks of the bend data at their ends, turning with the bar's bends (in its plane, or the preferred one).</summary>
        static IList<Curve> AttachHooks(IList<Curve> curves, RebarBendData bendData, XYZ preferredNormal)
        {
            XYZ normal = CurvesNormal(curves, preferredNormal) ?? preferredNormal;
            double radius = bendData.HookBendRadius + bendData.BarModelDiameter / 2;
            var result = new List<Curve>();
            if (bendData.HookAngle0 > 0)
            {
                XYZ travel = -curves[0].ComputeDerivatives(0, true).BasisX.Normalize();
                double sense = -TurnSense(curves, normal, true);
                XYZ before = curves.Count > 1 ? -curves[1].ComputeDerivatives(0, true).BasisX : travel;
                result.AddRange(Hook(curves[0].GetEndPoint(0), travel, normal * sense, before, radius, bendData.HookAngle0, bendData.HookLength0, bendData.HookRotation0, true));
            }
            result.AddRange(curves);
            if (bendData.HookAngle1 > 0)
            {
                Curve last = curves[curves.Count - 1];
                XYZ travel = last.ComputeDerivatives(1, true).BasisX.Normalize();
                double sense = TurnSense(curves, normal, false);
                XYZ before = curves.Count > 1 ? curves[curves.Count - 2].ComputeDerivatives(1, true).BasisX : travel;
                result.AddRange(Hook(last.GetEndPoint(1), travel, normal * sense, before, radius, bendData.HookAngle1, bendData.HookLength1, bendData.HookRotation1, false));
            }
            return result;
        }

        /// <summary>Adds the cranks of the bend data (an angle above 0) at the ends of the curves. Throws when a crank cannot be made.</summary>
        public static IList<Curve> AddCrankToCurves(IList<Curve> curves, RebarBendData bendData)
        {
            if (curves == null || curves.Count == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There are no curves to add cranks to.");
            XYZ normal = CurvesNormal(curves, XYZ.BasisZ) ?? XYZ.BasisZ;
            double radius = bendData.BendRadius + bendData.BarModelDiameter / 2;
            var result = curves.ToList();
            if (bendData.CrankAngle0 > 0)
            {
                var crank = Crank(result[0], true, normal, bendData.CrankLength0, bendData.CrankOffset0, bendData.CrankAngle0, radius);
                result.RemoveAt(0);
                result.InsertRange(0, crank);
            }
            if (bendData.CrankAngle1 > 0)
            {
                var crank = Crank(result[result.Count - 1], false, normal, bendData.CrankLength1, bendData.CrankOffset1, bendData.CrankAngle1, radius);
                result.RemoveAt(result.Count - 1);
                result.AddRange(crank);
            }
            return result;
        }

        /// <summary>
        /// The arc of the given radius tangent to the two curves (lines), or null when it does not fit on them. The lines are trimmed to the
        /// arc's ends, so that line, arc, line make a chain (the callers put the arc between them and join or offset the chain).
        /// </summary>
        public static Curve ComputeFilletBetweenCurves(Curve curve1, Curve curve2, double radius)
        {
            if (!(curve1 is Line l1) || !(curve2 is Line l2) || !(radius > 0))
                return null;
            XYZ a = l1.Direction, b = l2.Direction;
            double turn = a.AngleTo(b);
            if (turn < 1e-6 || turn > Math.PI - 1e-6)
                return null;
            if (Line.CreateUnbound(l1.Origin, a).Intersect(Line.CreateUnbound(l2.Origin, b), out IntersectionResultArray ia) != SetComparisonResult.Overlap)
                return null;
            XYZ vertex = ia[0].XYZPoint;
            double t = radius * Math.Tan(turn / 2);
            if (t > vertex.DistanceTo(l1.GetEndPoint(0)) + 1e-9 || t > vertex.DistanceTo(l2.GetEndPoint(1)) + 1e-9)
                return null;
            try
            {
                Arc arc = ArcThrough(vertex - a * t, vertex + b * t, a, b, radius);
                l1.MakeBound(l1.m_p0, l1.ProjectRaw(vertex - a * t));
                l2.MakeBound(l2.ProjectRaw(vertex + b * t), l2.m_p1);
                return arc;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>The bar's curves in the shape's own plane (XY): segments and shape arcs, bends and, unless suppressed, the terminations.</summary>
        public static IList<Curve> GetReinforcementCurvesAsInFamily(this Element element, bool suppressHooks, RVTReinforcementFilletingOptions filleting,
            MultiplanarOption multiplanarOption, int barIndex)
        {
            var bars = Bars(element);
            if (bars == null) return new List<Curve>();
            Transform toFamily = FamilyFrame(bars).Inverse;
            return BarCurves(bars, suppressHooks, filleting, inFamily: true)
                .Select(c => IsPathBar(bars) ? c.CreateTransformed(toFamily) : c).ToList();
        }

        /// <summary>The bar at the index of its layout, in the model.</summary>
        public static IList<Curve> GetTransformedCenterlineCurvesAtIndex(this Element element, bool adjustForSelfIntersection, bool suppressHooks,
            RVTReinforcementFilletingOptions filleting, MultiplanarOption multiplanarOption, int barIndex)
        {
            var bars = Bars(element);
            if (bars == null) return new List<Curve>();
            barIndex = ValidIndex(element, barIndex);
            Transform t = Transform.CreateTranslation(LayoutNormal(bars) * (bars.Spacing * barIndex));
            if (!IsPathBar(bars)) t = t * bars.Placement;
            return BarCurves(bars, suppressHooks, filleting, inFamily: false).Select(c => c.CreateTransformed(t)).ToList();
        }

        static XYZ LayoutNormal(RebarBarSet bars)
        {
            return IsPathBar(bars) ? FamilyFrame(bars).BasisZ : bars.Placement.BasisZ.Normalize();
        }

        /// <summary>For a free form bar: a frame at its start, X along its first segment and Z normal to its plane.</summary>
        static Transform FamilyFrame(RebarBarSet bars)
        {
            if (!IsPathBar(bars)) return Transform.Identity;
            var r = (Rebar)bars;
            XYZ x = (r.FreeFormPath[1] - r.FreeFormPath[0]).Normalize();
            XYZ z = null;
            for (int i = 2; i < r.FreeFormPath.Count && z == null; i++)
            {
                XYZ n = x.CrossProduct(r.FreeFormPath[i] - r.FreeFormPath[i - 1]);
                if (n.GetLength() > 1e-9) z = n.Normalize();
            }
            if (z == null) { z = (XYZ.BasisZ - x * x.Z).Normalize(); if (z.IsZeroLength()) z = XYZ.BasisY; }
            return new Transform { Origin = r.FreeFormPath[0], BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
        }

        /// <summary>The curves of one bar: in the shape's plane for a shape bar, in the model for a free form bar.</summary>
        static IList<Curve> BarCurves(RebarBarSet bars, bool suppressHooks, RVTReinforcementFilletingOptions filleting, bool inFamily)
        {
            RebarShape shape = bars.Document.GetElement(bars.ShapeId) as RebarShape;
            RebarBarType barType = bars.Document.GetElement(bars.GetTypeId()) as RebarBarType;
            double d = barType?.BarModelDiameter ?? 0.0;
            double bendRadius = (barType?.StandardBendDiameter ?? 0.0) / 2;
            bool fillets = filleting != RVTReinforcementFilletingOptions.RemoveNonEssentialFillets;
            IList<Curve> curves;
            var rebar = bars as Rebar;
            if (IsPathBar(bars))
            {
                curves = FilletPolyline(rebar.FreeFormPath, i => bendRadius + d / 2, fillets);
            }
            else if (shape?.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments bySegments)
            {
                curves = FilletPolyline(Polyline(bars, bySegments), i => VertexBendRadius(bars, bySegments, i, bendRadius) + d / 2, fillets);
            }
            else if (shape?.GetRebarShapeDefinition() is RebarShapeDefinitionByArc byArc)
            {
                curves = ArcCurves(bars, shape, byArc);
            }
            else
            {
                return new List<Curve>();
            }
            if (curves.Count == 0) return curves;
            XYZ preferred = IsPathBar(bars) ? FamilyFrame(bars).BasisZ : XYZ.BasisZ;
            var data = GetBendDataAtIndex(bars, 0);
            if (!suppressHooks && (data.CrankAngle0 > 0 || data.CrankAngle1 > 0))
            {
                // the cranks take the end of the first and last segments (suppressed with the hooks: both are terminations)
                var trimmed = curves.ToList();
                if (data.CrankAngle0 > 0 && trimmed[0] is Line first)
                    trimmed[0] = Line.CreateBound(first.GetEndPoint(0) + first.Direction * (GetCrankLength(bars, 0) + data.CrankLength0), first.GetEndPoint(1));
                if (data.CrankAngle1 > 0 && trimmed[trimmed.Count - 1] is Line last)
                    trimmed[trimmed.Count - 1] = Line.CreateBound(last.GetEndPoint(0), last.GetEndPoint(1) - last.Direction * (GetCrankLength(bars, 1) + data.CrankLength1));
                curves = AddCrankToCurves(trimmed, data);
            }
            if (!suppressHooks && (data.HookAngle0 > 0 || data.HookAngle1 > 0))
                curves = AttachHooks(curves, data, preferred);
            return curves;
        }

        static double ArcRadius(RebarBarSet bars, RebarShape shape, RebarShapeDefinitionByArc def)
        {
            foreach (RebarShapeConstraint c in def.Constraints)
            {
                if (c is RebarShapeConstraintRadius) return ParamValue(bars, c.GetParamId(), 1.0);
                if (c is RebarShapeConstraintDiameter) return ParamValue(bars, c.GetParamId(), 2.0) / 2;
            }
            ElementId diameter = shape.GetFormulaParameters(RebarShapeFormula.SpiralDiameter).FirstOrDefault();
            return ParamValue(bars, diameter, 2.0) / 2;
        }

        /// <summary>The curves of a shape by arc: an arc (symmetric about Y), a lapped circle (two arcs), or a spiral (a circle per turn).</summary>
        static IList<Curve> ArcCurves(RebarBarSet bars, RebarShape shape, RebarShapeDefinitionByArc def)
        {
            double r = ArcRadius(bars, shape, def);
            var arcLength = def.Constraints.OfType<RebarShapeConstraintArcLength>().FirstOrDefault();
            var chord = def.Constraints.OfType<RebarShapeConstraintChordLength>().FirstOrDefault();
            switch (def.Type)
            {
                case RebarShapeDefinitionByArcType.Arc:
                {
                    double sweep = arcLength != null ? ParamValue(bars, arcLength.GetParamId(), Math.PI * r) / r
                        : chord != null ? 2 * Math.Asin(Math.Min(1, ParamValue(bars, chord.GetParamId(), r) / (2 * r))) : Math.PI;
                    sweep = Math.Min(sweep, 2 * Math.PI - 1e-3);
                    return new List<Curve> { Arc.Create(XYZ.Zero, r, Math.PI / 2 - sweep / 2, Math.PI / 2 + sweep / 2, XYZ.BasisX, XYZ.BasisY) };
                }
                case RebarShapeDefinitionByArcType.LappedCircle:
                {
                    double sweep = arcLength != null ? ParamValue(bars, arcLength.GetParamId(), 2.2 * Math.PI * r) / r : 2.2 * Math.PI;
                    sweep = Math.Max(2 * Math.PI + 1e-3, Math.Min(sweep, 4 * Math.PI - 1e-3));
                    return new List<Curve>
                    {
                        Arc.Create(XYZ.Zero, r, 0, sweep / 2, XYZ.BasisX, XYZ.BasisY),
                        Arc.Create(XYZ.Zero, r, sweep / 2, sweep, XYZ.BasisX, XYZ.BasisY),
                    };
                }
                default:
                {
                    double pitch = ParamValue(bars, shape.GetFormulaParameters(RebarShapeFormula.SpiralPitch).FirstOrDefault(), 0.5);
                    double height = ParamValue(bars, shape.GetFormulaParameters(RebarShapeFormula.SpiralHeight).FirstOrDefault(), pitch);
                    int turns = Math.Max(1, Math.Min(200, (int)Math.Round(height / Math.Max(pitch, 1e-6))));
                    return Enumerable.Range(0, turns)
                        .Select(k => (Curve)Arc.Create(new XYZ(0, 0, k * pitch), r, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)).ToList();
                }
            }
        }

        /// <summary>Whether the bar is planar, and the normal of its plane in the model.</summary>
        public static (bool, XYZ) GetBarBendingPlaneNormalAtIndex(this Element element, int barIndex)
        {
            var bars = Bars(element);
            if (bars == null) return (false, XYZ.Zero);
            if (IsPathBar(bars))
            {
                Transform frame = FamilyFrame(bars);
                IList<Curve> curves = GetTransformedCenterlineCurvesAtIndex(element, false, true, RVTReinforcementFilletingOptions.RemoveNonEssentialFillets, MultiplanarOption.IncludeOnlyPlanarCurves, barIndex);
                XYZ n = curves.Count == 0 ? null : CurvesNormal(curves, frame.BasisZ);
                return n == null ? (false, XYZ.Zero) : (true, n);
            }
            return (true, bars.Placement.BasisZ.Normalize());
        }

        /// <summary>Whether the shape describes the bar: the same kind of definition, and the same turns between segments.</summary>
        public static bool RebarShapeMatchesCurvesOfOneBar(RebarShape shape, Element element, int barIndex)
        {
            var bars = Bars(element);
            if (shape == null || bars == null) return false;
            if (shape.Id == bars.ShapeId) return true;
            RebarShape own = bars.Document.GetElement(bars.ShapeId) as RebarShape;
            if (own == null) return false;
            if (shape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc a1)
                return own.GetRebarShapeDefinition() is RebarShapeDefinitionByArc a2 && a1.Type == a2.Type;
            if (!(shape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments s1) || !(own.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments s2))
                return false;
            if (s1.NumberOfSegments != s2.NumberOfSegments) return false;
            Func<RebarShapeDefinitionBySegments, int, double> turn = (s, i) =>
            {
                UV u = s.GetSegment(i).FixedDirection, v = s.GetSegment(i + 1).FixedDirection;
                return Math.Atan2(u.U * v.V - u.V * v.U, u.U * v.U + u.V * v.V);
            };
            for (int i = 0; i + 1 < s1.NumberOfSegments; i++)
                if (Math.Abs(turn(s1, i) - turn(s2, i)) > 1e-6) return false;
            return true;
        }

        /// <summary>Whether every two consecutive segments of the shape are perpendicular or parallel.</summary>
        public static bool HasOnlyPerpendicularSegments(RebarShape shape)
        {
            if (!(shape?.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments s)) return false;
            for (int i = 0; i + 1 < s.NumberOfSegments; i++)
            {
                UV u = s.GetSegment(i).FixedDirection, v = s.GetSegment(i + 1).FixedDirection;
                double cross = Math.Abs(u.U * v.V - u.V * v.U), dot = Math.Abs(u.U * v.U + u.V * v.V);
                if (cross > 1e-9 && dot > 1e-9) return false;
            }
            return true;
        }

        /// <summary>
        /// A short line across the bar at the start or end of a segment (curve 2 * segmentNumber): at the point where the segment's line
        /// meets the next straight segment's line, or at the segment's own end next to a hook or at the bar's end.
        /// </summary>
        public static Curve GetReferenceLineForMeasuringSegment(int segmentNumber, bool atStart, IList<Curve> curves, XYZ normal,
            double barDiameter, double outOfPlaneBendDiameter, ElementId hookAtStart, ElementId hookAtEnd)
        {
            int idx = 2 * segmentNumber;
            if (curves == null || idx < 0 || idx >= curves.Count || !(curves[idx] is Line line)) return null;
            int neighbour = atStart ? idx - 2 : idx + 2;
            bool nextToHook = atStart ? (idx == 2 && hookAtStart != null && hookAtStart != ElementId.InvalidElementId)
                : (idx == curves.Count - 3 && hookAtEnd != null && hookAtEnd != ElementId.InvalidElementId);
            XYZ point = line.GetEndPoint(atStart ? 0 : 1);
            if (!nextToHook && neighbour >= 0 && neighbour < curves.Count && curves[neighbour] is Line other)
            {
                if (Line.CreateUnbound(line.Origin, line.Direction).Intersect(Line.CreateUnbound(other.Origin, other.Direction), out IntersectionResultArray r) == SetComparisonResult.Overlap)
                    point = r[0].XYZPoint;
            }
            XYZ across = normal.CrossProduct(line.Direction);
            if (across.IsZeroLength()) across = line.Direction.CrossProduct(Math.Abs(line.Direction.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX);
            double length = Math.Max(barDiameter, 2 * Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue);
            return Line.CreateBound(point, point + across.Normalize() * length);
        }

        #endregion

        public static IList<ListeningDimensionInfo> GetListeningDimensionInfos(RebarShape shape) => shape?.ListeningDimensions.ToList() ?? new List<ListeningDimensionInfo>();

        public static void AddGeometryObjectToExternallyTaggedNonBReps(ExternallyTaggedNonBReps result, ExternalGeometryId id, GeometryObject geometry, bool transformable)
        {
            if (geometry != null) result.Add(id, geometry, transformable);
        }

        public static void AddGeometryObjectsToExternallyTaggedNonBReps(ExternallyTaggedNonBReps result, ExternalGeometryId id, IList<GeometryObject> geometries, bool transformable)
        {
            foreach (GeometryObject g in geometries ?? new List<GeometryObject>())
                AddGeometryObjectToExternallyTaggedNonBReps(result, id, g, transformable);
        }
    }

    /// <summary>The default and the validation of the bending detail properties of schedules.</summary>
    public static class BendingDetailPropertiesWrapper
    {
        static ElementId FirstDimensionType(Document document, DimensionStyleType style) =>
            new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == style)?.Id ?? ElementId.InvalidElementId;

        static bool IsLineStyle(Document document, ElementId id)
        {
            Category lines = Category.GetCategory(document, BuiltInCategory.OST_Lines);
            return id == lines.Id || lines.SubCategories.Cast<Category>().Any(c => c.Id == id);
        }

        /// <summary>Properties with the document's first fitting dimension types and line style (when <paramref name="withDefaults"/>), or blank ones.</summary>
        public static BendingDetailCustomFieldProperties CreateBBDProperties(Document document, bool withDefaults)
        {
            var props = new BendingDetailCustomFieldProperties();
            if (!withDefaults) return props;
            Category lines = Category.GetCategory(document, BuiltInCategory.OST_Lines);
            props.LineStyleId = lines.SubCategories.Cast<Category>().FirstOrDefault()?.Id ?? lines.Id;
            props.SegmentLengthDimensionTypeId = FirstDimensionType(document, DimensionStyleType.Linear);
            props.AngularDimensionTypeId = FirstDimensionType(document, DimensionStyleType.Angular);
            props.RadialDimensionTypeId = FirstDimensionType(document, DimensionStyleType.Radial);
            props.DiameterDimensionTypeId = FirstDimensionType(document, DimensionStyleType.Diameter);
            props.ParametersDisplayOption = BendingDetailDisplayParametersOptions.ByRebarInstance;
            props.SegmentLengthDimensionsEnabled = true;
            props.SegmentLengthsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowDefaultNotAddedSegmentsLengthDimensions;
            props.SegmentLengthsForArcsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowDefaultNotAddedSegmentsLengthDimensions;
            props.SegmentLengthDimensionsOffset = 2.0 / 304.8;
            props.AngularDimensionsOffset = 3.0 / 304.8;
            props.AngularDimensionsDisplayOption = BendingDetailAngularDimensionsDisplayOptions.Hide90DegreesAngularDimensions;
            props.AngularDimensionsMeasurementOptions = BendingDetailAngularDimensionsMeasurementOptions.MeasureInside;
            props.MultipleValuesIndicatorOption = BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMinMaxDimensionsLabels;
            props.BendDiameterDimensionType = BendingDetailBendDiameterDimensionType.Diameter;
            return props;
        }

        /// <summary>An error message when the properties name a dimension type or line style that the schedule's document lacks, else empty.</summary>
        public static string validateBBDProperties(BendingDetailCustomFieldProperties props, ViewSchedule schedule)
        {
            Document document = schedule.Document;
            var types = new[]
            {
                ("segment length", props.SegmentLengthDimensionTypeId, DimensionStyleType.Linear),
                ("angular", props.AngularDimensionTypeId, DimensionStyleType.Angular),
                ("radial", props.RadialDimensionTypeId, DimensionStyleType.Radial),
                ("diameter", props.DiameterDimensionTypeId, DimensionStyleType.Diameter),
            };
            foreach (var (name, id, style) in types)
            {
                if (!(document.GetElement(id) is DimensionType type) || type.StyleType != style)
                    return $"The {name} dimension type is not a {style.ToString().ToLowerInvariant()} dimension type of the document.";
            }
            if (!IsLineStyle(document, props.LineStyleId))
                return "The line style is not a line style of the document.";
            return "";
        }
    }
}
