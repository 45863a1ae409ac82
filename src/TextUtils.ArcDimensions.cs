using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Utils;
using ReinforcementUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace BendingDetails;

internal partial class TextUtils
{
    public static void ComputeAngularDimensions(IList<ReinfSubelement> subElems, Document doc, ElementId viewId,
        BarData barData, DimensionType dimType, string variesText, bool showParametersName,
        bool show3dBarsAsIsometric, bool showMinimumMaximum,
        AngularDimOptions angularDimOptions, BendingDetailAnnotationGeometryCollector collector)
    {
        // The static entry builds a per-call instance from the bar and view data; all work happens
        // on that instance.
        var textUtils = new TextUtils(subElems, doc, viewId, barData, dimType, variesText,
           showParametersName, show3dBarsAsIsometric, showMinimumMaximum);
        textUtils.computeAngularDimensionsInternal(angularDimOptions, collector);
    }


    internal static void ComputeBendingDiameterDimensions(IList<ReinfSubelement> reinfSubelements, Document document, ElementId viewId, BarData barData,
            string variesText, bool showParametersName, bool show3dBarsAsIsometric, bool showMinimumMaximum,
            BendingDiameterDimOptions options, BendingDetailAnnotationGeometryCollector collector)
    {
        // The dimension type follows options.m_radial, and the same type becomes m_dimType for the
        // instance.
        var dimType = document.GetElement(options.m_radial ? options.m_radialDimTypeId
            : options.m_diameterDimTypeId) as DimensionType;
        var textUtils = new TextUtils(reinfSubelements, document, viewId, barData, dimType, variesText,
            showParametersName, show3dBarsAsIsometric, showMinimumMaximum);
        textUtils.ComputeBendingDiameterDimensionsInternal(options, collector);
    }

    /// <summary>
    /// Build a reference line for an arc dimension, since the dimension reference lines for an arc have to be lines.
    /// </summary>
    /// <param name="index"> either 0 or 1, corresponds to the indexes of the ends of an arc</param>
    /// <returns>A new Line object</returns>
    private Line CalculateArcReferenceLine(Arc refArc, Arc dimensionArc, int index)
    {
        var p0 = refArc.GetEndPoint(index);
        // we add and subtract a small quantity to handle the case where start and end are the same points
        var tol = this.m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
        // dir points radially outward from the dimension arc's center, so p1 lands just outside
        // the dimension arc. The reference line then runs from the bar arc end across the
        // dimension arc.
        var dir = (dimensionArc.GetEndPoint(index) - dimensionArc.Center).Normalize() * tol;
        var p1 = dimensionArc.GetEndPoint(index) + dir;

        for (int i = 0; i < 20; i++)
        {
            if (!p0.IsAlmostEqualTo(p1, this.m_doc.Application.ShortCurveTolerance))
            {
                break;
            }

            // Each retry pushes p1 further out by a growing multiple of dir, so after k retries it
            // sits (1 + k(k+1)/2)·tol beyond the dimension arc end; with k = 3 that is 7·tol. The
            // loop stops after 20 tries, and the line is built from wherever p1 ended up.
            p1 += (i + 1) * dir;
        }

        return Line.CreateBound(p0, p1);
    }

    private GeometryObject? ComputeArcLengthDimensionForSegment(IList<SegmentInfo> allSegments, int ii,
      bool keepTextPositionAsDefault, bool barRepresentedAsRibbon, double offset,
      out Arc? dimensionArc, out Arc? extendedArcWithHooks)
    {
        dimensionArc = null;
        extendedArcWithHooks = null;
        // we are not doing anything about the curves that are a lap end-to-end, because we don't give data
        // about the curve in that segment.
        var currentSegment = allSegments[ii];
        // Only arc-like segments get an arc length dimension; both out arcs are null on this
        // return.
        if (currentSegment.type != SegmentType.arc &&
            currentSegment.type != SegmentType.lappedCircleOverlap &&
            currentSegment.type != SegmentType.fakeSegment &&
            currentSegment.type != SegmentType.customFillet)
        {
            return null;
        }

        var arc = currentSegment.curve as Arc;
        if (arc == null)
        {
            return null;
        }

        // Reuleaux's arcs are not always in their conventional order, so we give up shortening the arc dimension if 
        // we determine that we depend on the order of the points of the arc.
        // we determine the particular case that we take into account to shorten the arc dimension:
        // arcs with a hook at end or hook at start (this accounts for the fact that IFC rebar geometries don't
        // extend the arc geometry so that it is tangent to the hook end)
        if (currentSegment.type == SegmentType.arc)
        {
            var hasHookAtStart = false;
            var hasHookAtEnd = false;

            // The hook flags come from the whole bar's first and last segments, not from the
            // neighbours of ii. The neighbour checks below only cancel them at multiplanar
            // connectors.
            if (allSegments[0].type == SegmentType.hookAtStart)
            {
                hasHookAtStart = true;
            }

            if (allSegments[allSegments.Count - 1].type == SegmentType.hookAtEnd)
            {
                hasHookAtEnd = true;
            }

            // we don't take into account the element before if it is a multiplanar connector.
            if (ii > 0)
            {
                if (allSegments[ii - 1].type == SegmentType.multiplanarConnector)
                {
                    hasHookAtStart = false;
                }
            }

            // we don't take into account the element after if it is a multiplanar connector.
            if (ii < allSegments.Count - 1)
            {
                if (allSegments[ii + 1].type == SegmentType.multiplanarConnector)
                {
                    hasHookAtEnd = false;
                }
            }

            arc = extendArcToTakeHooksIntoAccount(arc, hasHookAtStart, hasHookAtEnd);
        }

        // The extended arc is handed back even when the method later returns null for empty text
        // or a failed arc. In that case dimensionArc stays null while extendedArcWithHooks is set.
        extendedArcWithHooks = arc;

        // finally check that there is something to put in the text
        if (allSegments[ii].content == "")
        {
            return null;
        }

        var offsetMax = offset;
        if (barRepresentedAsRibbon)
        {
            // For a ribbon the offset is measured from the bar's outer face rather than its
            // centerline.
            offsetMax += m_barDiameter / 2;
        }

        // get the center point of the dimension arc (in the middle of the arc length)
        // Once the dimension arc found we can move it so that the text is not on the side of the inside
        if (keepTextPositionAsDefault)
        {
            var transfo = arc.ComputeDerivatives(0.5, true);
            var radialDir = (transfo.Origin - arc.Center).Normalize();

            if (isDimesionTextOrientedToInside(transfo.BasisX.Normalize(), radialDir))
            {
                // Text that would read toward the center is pushed out by one more text height
                // plus its offset so it clears the bar.
                offsetMax += getTextHeightPlusOffset();
            }
        }

        try
        {
            // Same center, end parameters and X/Y directions as the bar arc, so the dimension arc
            // covers the same angular range at radius + offsetMax. For example, radius 10 with
            // offset 2 gives 12.
            dimensionArc = Arc.Create(arc.Center, arc.Radius + offsetMax,
              arc.GetEndParameter(0), arc.GetEndParameter(1),
              arc.XDirection, arc.YDirection);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
        {
            return null;
        }

        // we need to create two references that are lines
        // one that points inside, and one that points outside to dimension arc lengths.
        var dimRef0 = CalculateArcReferenceLine(arc, dimensionArc, 0);
        var dimRef1 = CalculateArcReferenceLine(arc, dimensionArc, 1);

        var lengthDim = ReinforcementUtilities.BendingDetailInternals.CreateArcLengthDimension(m_view, m_dimType,
          dimensionArc, arc, dimRef0, dimRef1, allSegments[ii].content);

        return lengthDim;
    }

    /// <summary>
    /// Extends an arc that should have its end points touching the hook bar geometry
    /// to where it touches the hook end, instead.
    ///
    /// This handles geometries from external data sources such as IFC, which cannot guarantee that the
    /// arc end points are tangent to the hook ends.
    /// </summary>
    /// <returns>A new arc, extended so that it touches the hook bar geometry.</returns>
    private Arc extendArcToTakeHooksIntoAccount(Arc refArc, bool hasHookAtStart, bool hasHookAtEnd)
    {
        // this arc is the reference for arc length dimension computation
        // we don't care about the X direction and Y direction here.
        Arc? infiniteRefArc = null;
        try
        {
            // A full circle on the same plane lets intersections be found beyond the current arc
            // ends, which is where the extended end points lie.
            infiniteRefArc = Arc.Create(refArc.Center, refArc.Radius, 0, 2 * Math.PI, refArc.XDirection, refArc.YDirection);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
        {
            return refArc;
        }

        Func<int, XYZ> extendArcEndToReachHook = (int iEnd) =>
        {
            // basically, we are extending the dimension so that it goes until the end of the curve containing the hook
            // this is made to not have an arc length dimension half outside of the hook.

            var outputPoint = refArc.GetEndPoint(iEnd);
            bool hasHook = iEnd == 0 ? hasHookAtStart : hasHookAtEnd;
            if (!hasHook)
            {
                return outputPoint;
            }

            // This relies on the bar curve list holding the hook line at the first/last index and
            // the hook bend arc right next to it.
            var adjacentCurveToHook = m_curves[iEnd == 0 ? 1 : m_curves.Count - 2] as Arc;
            var lineIntersectingHook = m_curves[iEnd == 0 ? 0 : m_curves.Count - 1] as Line;

            if (MathUtils.IsParallelTo(refArc.Normal, adjacentCurveToHook.Normal))
            {
                // the two curves are parallel
                // in this case, the dimension goes towards the center of the circle that defines the hook,
                // not its arc.
                Line? lineDir = null;
                // This is how far the hook bend's sweep is from a half turn. A value of at most
                // π/2 means a sweep between π/2 and 3π/2: for a 135° bend, |π − 3π/4| = π/4, so
                // the tangent construction below is used.
                var angle = Math.Abs(Math.PI - (adjacentCurveToHook.GetEndParameter(1) - adjacentCurveToHook.GetEndParameter(0)));
                if (MathUtils.isLessOrAlmostEqualThan(angle, Math.PI / 2))
                {
                    var d = refArc.Center.DistanceTo(adjacentCurveToHook.Center);

                    if (MathUtils.isGreaterThanOrAlmostEqual(d, adjacentCurveToHook.Radius))
                    {
                        // This is the angle at the reference arc's center between the
                        // center-to-center line and a line tangent to the hook circle. For a hook
                        // radius of 1 at distance 2 it is asin(0.5) = 30°. The d ≥ radius check
                        // above keeps the Asin argument within [-1, 1].
                        var angle2 = Math.Asin(adjacentCurveToHook.Radius / d);
                        Transform t = Transform.CreateRotationAtPoint(refArc.Normal, angle2, refArc.Center);
                        Transform tMinus = Transform.CreateRotationAtPoint(refArc.Normal, -angle2, refArc.Center);

                        XYZ p = t.OfPoint(adjacentCurveToHook.Center);
                        XYZ pMinus = tMinus.OfPoint(adjacentCurveToHook.Center);

                        IntersectionResult res = infiniteRefArc.Project(pMinus);
                        XYZ pInter = res.XYZPoint;
                        adjustPointToBeOutsideOfShortCurveTolerance(adjacentCurveToHook.Center, ref pInter);

                        var testLine = Line.CreateBound(pInter, adjacentCurveToHook.Center);
                        var results = new IntersectionResultArray();

                        // If the segment from the projected pMinus to the hook center crosses the
                        // hook arc, pMinus is the tangent on the hook's side and is used.
                        // Otherwise the +angle2 rotation is kept.
                        testLine.Intersect(adjacentCurveToHook, out results);

                        if (results != null && results.Size != 0)
                        {
                            p = pMinus;
                        }

                        lineDir = Line.CreateUnbound(refArc.Center, (p - refArc.Center).Normalize());
                    }
                }
                else
                {
                    // For sweeps outside that range, the line runs from the hook bend's midpoint
                    // toward its projection on the reference circle.
                    var point = adjacentCurveToHook.Evaluate(0.5, true);
                    var projectionOnRefArc = infiniteRefArc.Project(point).XYZPoint;
                    lineDir = Line.CreateUnbound(point, (projectionOnRefArc - point).Normalize());
                }

                // lineDir stays null when the reference center lies inside the hook circle.
                // Execution then falls through to the plane-projection block below instead of
                // returning.
                if (lineDir != null)
                {
                    var minDist1 = double.MaxValue;
                    lineDir.Intersect(infiniteRefArc, out var results1);

                    if (results1 != null)
                    {
                        for (int ii = 0; ii < results1.Size; ii++)
                        {
                            var currentPoint = results1[ii].XYZPoint;
                            // A line meets the full circle in up to two points. The one nearest
                            // the original arc end is kept, so the arc only grows on that end.
                            if (currentPoint.DistanceTo(refArc.GetEndPoint(iEnd)) < minDist1)
                            {
                                outputPoint = currentPoint;
                                minDist1 = currentPoint.DistanceTo(refArc.GetEndPoint(iEnd));
                            }
                        }
                    }

                    return outputPoint;
                }
            }

            {
                // project the hook line on the plane of the reference arc (the segment)
                // and intersect it with the arc.
                var plane = Plane.CreateByNormalAndOrigin(refArc.Normal, refArc.Center);

                var p0onPlane = MathUtils.ProjectPoint(plane, lineIntersectingHook.GetEndPoint(0));
                var p1onPlane = MathUtils.ProjectPoint(plane, lineIntersectingHook.GetEndPoint(1));

                var dir = (p1onPlane - p0onPlane).Normalize();
                // the hook is inclined vs the plane of the arc it is attached to - we try to intersect with
                // the other end of the arc it is attached to
                if (dir.IsZeroLength())
                {
                    p0onPlane = MathUtils.ProjectPoint(plane, adjacentCurveToHook.GetEndPoint(iEnd));
                    p1onPlane = MathUtils.ProjectPoint(plane, adjacentCurveToHook.GetEndPoint(1 - iEnd));

                    dir = (p1onPlane - p0onPlane).Normalize();

                    if (dir.IsZeroLength())
                    {
                        // this should not happen.
                        return outputPoint;
                    }
                }

                var lineDir = Line.CreateUnbound(p0onPlane, dir);

                var hookCurve = m_curves[iEnd == 0 ? 1 : m_curves.Count - 2] as Arc;
                var t = hookCurve.ComputeDerivatives(0, true).BasisX.Normalize();
                var t1 = hookCurve.ComputeDerivatives(1, true).BasisX.Normalize();

                // the hook curve might be a 180 degree arc, in which case we use another calculation
                if (t.DotProduct(t1).AlmostEqual(-1))
                {
                    Transform center = hookCurve.ComputeDerivatives(0.5, true);
                    lineDir = Line.CreateUnbound(center.Origin, center.BasisX);
                }

                var minDist = double.MaxValue;
                IntersectionResultArray results;
                lineDir.Intersect(infiniteRefArc, out results);

                if (results != null)
                {
                    for (int ii = 0; ii < results.Size; ii++)
                    {
                        var currentPoint = results[ii].XYZPoint;
                        if (currentPoint.DistanceTo(refArc.GetEndPoint(iEnd)) < minDist)
                        {
                            outputPoint = currentPoint;
                            minDist = currentPoint.DistanceTo(refArc.GetEndPoint(iEnd));
                        }
                    }
                }

                return outputPoint;
            }
        };

        var start = extendArcEndToReachHook(0);
        var end = extendArcEndToReachHook(1);

        try
        {
            // The original arc's midpoint is kept as the third point, so the rebuilt arc bulges on
            // the same side as before. Creation fails, and the input arc is returned, for example
            // when both ends have collapsed to one point.
            return Arc.Create(start, end, refArc.Evaluate(0.5, true));
        }
        catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
        {
            return refArc;
        }
    }

    private void ComputeBendingDiameterDimensionsInternal(
            BendingDiameterDimOptions options, BendingDetailAnnotationGeometryCollector collector)
    {
        // Only the first subelement drives the shape and segments.
        var rebar = m_doc.GetElement(m_subElems[0].ElementId);
        var subelementKey = RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, rebar);

        var rebarShapeId = ReinforcementUtilities.ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(rebar, subelementKey);

        var shape = m_doc.GetElement(rebarShapeId) as RebarShape;
        // Without a rebar shape nothing is generated.
        if (shape == null)
        {
            return;
        }

        var segments = computeAllSegments(rebar, subelementKey, computeFillets: true);

        // find arcs
        for (int i = 0; i < segments.Count; ++i)
        {
            var currentSegment = segments[i];
            // This returns rather than continues, so segments after a multiplanar connector get
            // nothing. Dimensions already appended for earlier segments stay in the collector.
            if (currentSegment.type == SegmentType.multiplanarConnector)
            {
                return; // for now, we don't generate radii for multiplanar bars.
            }

            // && binds tighter than ||. With a start crank, the first two segments count as the
            // start whatever their type.
            var isFirstSegment = (segments[i].type == SegmentType.hookAtStart ||
                            (m_crankAtStart != ElementId.InvalidElementId) && (i == 0 || i == 1));

            // segments[i + 1] is only read when i + 1 is the last index. The crank branch marks
            // the two segments before the end as last.
            var isLastSegment = i + 1 == (segments.Count - 1) && segments[i + 1].type == SegmentType.hookAtEnd ||
                (m_crankAtEnd != ElementId.InvalidElementId) && (i + 1 == segments.Count - 1 || i + 1 == segments.Count - 2);

            var skipFirstOrLast = isFirstSegment || isLastSegment;

            if (skipFirstOrLast && !m_show3dBarsAsIsometric)
            {
                if (!isBarTerminationInCenterlinesPlane(isFirstSegment))
                {
                    continue;
                }
            }

            // multiplanar segments are only dimensioned when 3d bars are shown as isometric
            var isMultiplanarStart = segments[i].type == SegmentType.multiplanarStart ||
                i + 1 <= segments.Count - 1 && segments[i + 1].type == SegmentType.multiplanarStart;
            var isMultiplanarEnd = i + 1 <= segments.Count - 1 && segments[i + 1].type == SegmentType.multiplanarEnd;
            var isMultiplanarConnector = i + 1 <= segments.Count - 1 && segments[i + 1].type == SegmentType.multiplanarConnector;

            if ((isMultiplanarStart || isMultiplanarEnd || isMultiplanarConnector) && !m_show3dBarsAsIsometric)
            {
                continue;
            }

            var arc = currentSegment.curve as Arc;
            if (arc == null)
            {
                continue; // not an arc? too bad!
            }

            if (!options.m_dimOnCenterline)
            {
                // the dimension will distinguish between bar around (radius  = arc.Radius - m_diameter / 2 )
                // and bar inside (radius  = arc.Radius + m_diameter / 2) as a start
                double radius = arc.Radius - m_barDiameter / 2;
                if (m_rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc)
                {
                    radius = arc.Radius + m_barDiameter / 2;
                }

                // for arcs, we need to reduce the radius dimension so it does not intersect
                // the centerline. (it would be the case for arc bars and stirrups)
                var dAngle = arc.Length / arc.Radius;
                // The swept angle is kept and the length is recomputed at the new radius. A
                // quarter arc at R 50 (length 78.5) gives 1.57 × 44 = 69.1. The arc is replaced
                // only when that is not shorter than the view-scaled short curve tolerance.
                var length = dAngle * radius;

                if (length.isGreaterThanOrAlmostEqual(m_doc.Application.ShortCurveTolerance * m_view.Scale))
                {
                    arc = Arc.Create(arc.Center, radius, arc.GetEndParameter(0), arc.GetEndParameter(1),

                       arc.XDirection, arc.YDirection);
                }
            }

            // hooks are only dimensioned when requested.
            if (i > 0 && segments[i - 1].type == SegmentType.hookAtStart && !options.m_dimHooks)
            {
                // this is the first portion of the stirrups. The length dimensions account for it.
                continue;
            }

            if (i + 1 < segments.Count && segments[i + 1].type == SegmentType.hookAtEnd && !options.m_dimHooks)
            {
                continue;
            }

            var isArcBendingRadius = currentSegment.type == SegmentType.fillet &&
                (segments[i - 1].type == SegmentType.hookAtStart || segments[i + 1].type == SegmentType.hookAtEnd);

            if (currentSegment.type == SegmentType.fillet && !options.m_dimFillets && !isArcBendingRadius)
            {
                continue;
            }
            // arc bars shorter than a half circle get a dedicated diameter dimension
            if (currentSegment.type == SegmentType.arc && RebarUtils.isArcBar(shape) &&
                MathUtils.isStrictlyLessThan(arc.Length, arc.Radius * Math.PI))
            {
                this.generateDiameterDimensionForArcBar(arc, segments, i, options, collector);
                continue;
            }

            if (segments[i].type == SegmentType.lappedCircleOverlap)
            {
                var end = arc.GetEndPoint(1);
                var start = arc.GetEndPoint(0);
                var middle = arc.Evaluate(0.5, true);
                // The midpoint is mirrored through the center, and the arc from end to start
                // through that point is the complementary arc of the same circle.
                var otherCenter = arc.Center - (middle - arc.Center);
                try
                {
                    arc = Arc.Create(end, start, otherCenter);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
                {
                    continue;
                }
            }

            bool obtainedFromRadiusConstraint;
            string dimensionText;
            string dimensionText2;
            this.getArcRadiusFromShapeParamFormatted(currentSegment, !options.m_radial, out obtainedFromRadiusConstraint, out dimensionText, out dimensionText2);
            if (dimensionText == "")
            {
                // An empty text ends the whole loop, so later arcs are not dimensioned either.
                return;
            }

            GeometryObject? dim = null;
            // set the point where we want the dimension to be.
            var pArc = arc.Evaluate(options.m_avoidArcHeightDimension ? 0.25 : 0.5, true);
            var dimCategory = BendingDetailAnnotationGeometryCollector.Categories.DiameterDimension;
            var pArc0 = pArc;
            collector.GetCorrectedRadialPtAndArc(m_doc, dimCategory, segments[i].type == SegmentType.lappedCircleOverlap, ref pArc, ref arc);
            // The constraint uses the uncorrected point together with the corrected arc.
            var diameterConstraint = collector.CreateRadialOffsetConstraint(dimCategory, arc, pArc0);

            if (m_showParametersName)
            {
                // With parameter names shown, radial vs diameter follows how the value was
                // obtained, not options.m_radial, and the type is read from options instead of
                // m_dimType.
                if (obtainedFromRadiusConstraint)
                {
                    dim = ReinforcementUtilities.BendingDetailInternals.CreateRadialDimension(
                        m_view, m_doc.GetElement(options.m_radialDimTypeId) as DimensionType, arc, pArc, dimensionText);
                }
                else
                {
                    dim = ReinforcementUtilities.BendingDetailInternals.CreateDiameterDimension(
                        m_view, m_doc.GetElement(options.m_diameterDimTypeId) as DimensionType, arc, pArc, dimensionText);
                }
            }
            else
            {
                if (options.m_radial)
                {
                    dim = ReinforcementUtilities.BendingDetailInternals.CreateRadialDimension(m_view, m_dimType, arc, pArc, dimensionText);
                }
                else
                {
                    dim = ReinforcementUtilities.BendingDetailInternals.CreateDiameterDimension(m_view, m_dimType, arc, pArc, dimensionText);
                }
            }

            var arcOrigUnmoved = arc.Center;
            var center = pArc;
            // The center is nudged so the line from pArc to it can be created as a bound line.
            adjustPointToBeOutsideOfShortCurveTolerance(center, ref arcOrigUnmoved);
            var Diameter = Line.CreateBound(center, arcOrigUnmoved);
            // This gives the direction perpendicular to the radius line within the arc's plane,
            // reversed.
            var dir = Diameter.Direction.Normalize().CrossProduct(arc.Normal.Normalize()) * -1;

            // the spot is always on the bottom of the arc - the m_avoidArcHeightDimension shifts the dimension to the left
            if (RebarUtils.isArcBar(m_rebarShape) && options.m_avoidArcHeightDimension && !options.m_radial)
            {
                ReinforcementUtilities.BendingDetailInternals.AlterDimensionGraphics(true, true, Diameter,
                    dir, dimensionText, dimensionText2, m_doc, m_modelToSheetScale, false, dim);

                // modify the dimension text position by moving it half-radius to the left
                var moveTextVec = (center - arcOrigUnmoved).Normalize() * arc.Radius / 2;
                ReinforcementUtilities.BendingDetailInternals.MoveTextWithVec(moveTextVec, false, dim);
            }
            else
            {
                ReinforcementUtilities.BendingDetailInternals.AlterDimensionGraphics(false, true, Diameter,
                    dir, dimensionText, dimensionText2, m_doc, m_modelToSheetScale, false, dim);
            }

            if (dim != null)
            {
                collector.AppendDimension(dimCategory, null, diameterConstraint, new GeometryObject[] { dim });
            }
        }
    }

    private void generateDiameterDimensionForArcBar(
          Arc arc, IList<SegmentInfo> allSegments, int segIdx, BendingDiameterDimOptions options,
        BendingDetailAnnotationGeometryCollector collector)
    {
        bool obtainedFromRadiusConstraint;
        string content;
        string content2;
        getArcRadiusFromShapeParamFormatted(allSegments[segIdx],
            !options.m_radial, out obtainedFromRadiusConstraint, out content, out content2);

        // With parameter names shown, the kind follows how the value was obtained.
        var radial = options.m_radial;
        if (m_showParametersName)
        {
            radial = obtainedFromRadiusConstraint;
        }

        var width = arc.Radius;
        if (options.m_avoidArcHeightDimension)
        {
            // dirty trick: for arc bars, we say that the closing leader is drawn under the bar
            // by default, but we want to forfeit it. We fake the width to be small enough to not touch
            // the bar, and we fake the direction to be 45 degrees or greater if it were to touch the arc

            // the following code looks for the closest distance between the arc center and the line that hits the arc at
            // the default dimension placement (50%), at a direction towards the normal.
            // That distance is used as the dimension Width

            // what is more, it changes the direction of the dimension so that it is now at 25% height of the bar, 
            // and not at 50% height

            var p0 = arc.GetEndPoint(0);
            var p1 = arc.GetEndPoint(1);
            var refLine = Line.CreateBound(p0, p1);

            // Find the intersection between the arc and the line parallel to the default direction
            var pRef = arc.Evaluate(0.25, true);
            var length = (pRef - arc.Center).GetLength();
            // we want the line of direction dirRef passing by pRef that is outside the arc
            if (MathUtils.isLessOrAlmostEqualThan(length, m_doc.Application.ShortCurveTolerance))
            {
                length = m_doc.Application.ShortCurveTolerance * 1.1 * m_view.Scale;
            }
            // The line runs from the 25 % point toward the center for one radius and is cut with
            // the chord. The distance to the chord minus one bar diameter becomes the width; for
            // 30 and a bar of 12 that is 18. Width stays the radius unless there is exactly one
            // intersection.
            var dirLine = Line.CreateBound(pRef, pRef + (arc.Center - pRef).Normalize() * length);
            IntersectionResultArray results = null;
            refLine.Intersect(dirLine, out results);

            if (results != null)
            {
                if (results.Size == 1)
                {
                    width = pRef.DistanceTo(results[0].XYZPoint) - m_barDiameter;
                }
            }
        }
        else
        {
            // shorten the width so it does not touch the bar and goes back a little bit towards
            // the center.
            IList<Curve> barCurves = new List<Curve>();
            var offsetCurveIdx = allSegments[segIdx].curveIdx;
            barCurves.Add(m_curves[offsetCurveIdx]);
            // A hook contributes the two curves next to the arc in the bar curve list, on either
            // side.
            if (segIdx != 0 && allSegments[segIdx - 1].type == SegmentType.hookAtStart)
            {
                barCurves.Add(m_curves[offsetCurveIdx - 1]);
                barCurves.Add(m_curves[offsetCurveIdx - 2]);
            }

            if (segIdx != allSegments.Count - 1 && allSegments[segIdx + 1].type == SegmentType.hookAtEnd)
            {
                barCurves.Add(m_curves[offsetCurveIdx + 1]);
                barCurves.Add(m_curves[offsetCurveIdx + 2]);
            }

            // build transform of arc
            var arc2dTransform = Transform.Identity;

            // This is a local frame: X along the chord, Z along the arc normal, origin at the
            // center. The Y extent of the curves in it is then the arc's height across the chord.
            arc2dTransform.BasisX = (arc.GetEndPoint(1) - arc.GetEndPoint(0)).Normalize();
            arc2dTransform.BasisY = arc2dTransform.BasisX.CrossProduct(arc.Normal.Normalize());
            arc2dTransform.BasisZ = arc.Normal.Normalize();
            arc2dTransform.Origin = arc.Center;

            // get 2d transform of arc.
            var inverseTransform = MathUtils.findTransformTo(arc2dTransform, Transform.Identity);
            // transform the bar Curves accordingly
            IList<Curve> barCurves2d = new List<Curve>();
            foreach (var c in barCurves)
            {
                barCurves2d.Add(c.CreateTransformed(inverseTransform));
            }

            // obtain the bounding box of the 2d transformed curves
            var outline = MathUtils.GetCurvesOutline(barCurves2d, null);
            // the width of the dimension is the max height of the arc, plus a degree of freedom
            width = outline.MaximumPoint.Y - outline.MinimumPoint.Y;
            // A third is added as margin: a height of 30 gives a width of 40.
            width += width / 3;
        }

        // 25 % keeps clear of the arc-height dimension; otherwise the midpoint is used.
        var p = arc.Evaluate(options.m_avoidArcHeightDimension ? 0.25 : 0.5, true); // 25 % of the arc

        var dimCategory = BendingDetailAnnotationGeometryCollector.Categories.DiameterDimensionForArcBar;

        var pOriginal = p;
        collector.GetCorrectedRadialPtAndArc(m_doc, dimCategory,
            false, ref p, ref arc);

        var diameterConstraint = collector.CreateRadialOffsetConstraint(dimCategory, arc, pOriginal);

        var dirMove = (p - arc.Center).Normalize();
        // The dimension line goes from the point on the arc inward toward the center by width.
        var pMove = p - dirMove * width;

        var dirNormaleArc = dirMove.CrossProduct(arc.Normal).Normalize();

        // the normal of the arc might not be parallel to the view normal. In that case, we compute the projected
        // height of the text along the view normal.
        dirNormaleArc = MathUtils.projectVectorOnPlane(dirNormaleArc, this.m_viewNorm, this.m_viewCenter).Normalize();

        adjustPointToBeOutsideOfShortCurveTolerance(p, ref pMove);
        var Diameter = Line.CreateBound(p, pMove);

        // now we need to compute the text position in the dimension.
        var type = this.m_doc.GetElement(
          radial ? options.m_radialDimTypeId : options.m_diameterDimTypeId) as DimensionType;
        ElementId textTypeId;
        string textFont;
        double textSize;
        Color textColor;
        getTextproperties(out textTypeId, out textFont, out textSize, out textColor, type);

        var textDistToLine = type.GetParameter(ParameterTypeId.TextDistToLine);
        // The text distance is a sheet value and is converted to model length through the
        // model-to-sheet scale. A missing parameter means no gap.
        double d = textDistToLine == null ? 0.0 : textDistToLine.AsDouble() * (1 / m_modelToSheetScale);
        // multiply by the height of the text in the direction normal to the plane.
        var pText = pMove + dirNormaleArc * d;

        var dirTextAxisZ = MathUtils.projectVectorOnPlane(dirMove, this.m_viewNorm, this.m_viewCenter).Normalize();

        var textGeo1 = ReinforcementUtilities.BendingDetailInternals.CreateTextGeometryObject(content, m_doc,
            textTypeId, textFont, textSize, textColor, m_modelToSheetScale,
            pText, dirTextAxisZ, dirNormaleArc,
            HorizontalTextAlignment.Left, VerticalTextAlignment.Middle);

        if (textGeo1 == null)
        {
            return;
        }

        var lengthText1 = ReinforcementUtilities.BendingDetailInternals.GetTextWidth(textGeo1);

        if (MathUtils.isStrictlyLessThan(Diameter.Length, lengthText1))
        {
            var tolLength = lengthText1 + lengthText1 / 10;
            pMove = p + (pMove - p).Normalize() * tolLength;
            Diameter = Line.CreateBound(p, pMove);
            pText = pMove + dirNormaleArc * d;
            textGeo1 = ReinforcementUtilities.BendingDetailInternals.CreateTextGeometryObject(content, m_doc,
                textTypeId, textFont, textSize, textColor, m_modelToSheetScale,
                pText, dirTextAxisZ, dirNormaleArc,
                HorizontalTextAlignment.Left, VerticalTextAlignment.Middle);

            if (textGeo1 == null)
            {
                return;
            }
        }

        GeometryObject? textGeo2 = null;
        if (content2 != "")
        {
            // the second text is placed on the other side of the dimension line
            var pText2 = pMove - dirNormaleArc * d;
            textGeo2 = ReinforcementUtilities.BendingDetailInternals.CreateTextGeometryObject(content2, m_doc,
                textTypeId, textFont, textSize, textColor, m_modelToSheetScale,
                pText2, dirTextAxisZ, dirNormaleArc,
                HorizontalTextAlignment.Left, VerticalTextAlignment.Top);
        }

        IList<GeometryObject> lines = new List<GeometryObject>();
        // Express the vector of the line as a function of the normal of the arc and dim direction.
        var arrowLines = ReinforcementUtilities.BendingDetailInternals.GetTickMarkGeometry(m_view, p, Diameter.Direction * -1, arc.Normal, type,
           m_modelToSheetScale, textGeo1.GraphicsStyleId);
        if (arrowLines != null)
        {
            lines.Add(arrowLines);
        }

        if (textGeo1 != null)
            lines.Add(textGeo1);
        if (textGeo2 != null)
            lines.Add(textGeo2);

        // finally add the line of the dimension
        Diameter.SetGraphicsStyleId(textGeo1.GraphicsStyleId);
        lines.Add(Diameter);

        collector.AppendDimension(dimCategory, null,
                diameterConstraint, new GeometryObject[]
            {
    ReinforcementUtilities.BendingDetailInternals.GroupGeometryObjects(lines)
            });
    }

}
