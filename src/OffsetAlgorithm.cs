/*
 * Spreads apart the segments of a bent bar centerline so that segments that are not neighbours do
 * not overlap once drawn with the bar's diameter. OffsetCenterlines wraps each main segment in a
 * RibbonCurve, with the hook arc and hook line attached to the end segments. It then tests each
 * ribbon against every earlier ribbon except its neighbour. On a collision it lengthens an earlier
 * straight segment by a distance from computeOffsetDist and shifts every ribbon after it by the
 * resulting translation. The list passed by reference is rebuilt from the ribbons only if some
 * offset was applied.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BendingDetails
{
    /// <summary>
    /// Graphical section code specific to BendingDetails
    /// </summary>
    public static class OffsetAlgorithm
    {
        /// <summary>
        /// With a hook, the first two entries are expected to be the hook line and its arc, and at
        /// the end the last two are the arc and the hook line.
        /// </summary>
        internal static void OffsetCenterlines(ref IList<Curve> centerlines, XYZ centerlinesNormal, bool hasHookAtStart,
                                               bool hasHookAtEnd, double barDiameter)
        {
            IList<RibbonCurve> ribbonCurves = new List<RibbonCurve>();

            // Example: with hooks at both ends and 9 curves, indices 0, 1, 7 and 8 are skipped.
            // Index 2 carries curves 1 and 0, and index 6 carries curves 7 and 8 and ends the
            // loop, giving 5 ribbons.
            for (int i = 0; i < centerlines.Count; i++)
            {
                if (hasHookAtStart == true && (i == 0 || i == 1))
                    continue;
                if (hasHookAtEnd == true && (i == (centerlines.Count - 2) || i == (centerlines.Count - 1)))
                    continue;

                Curve filletCurve = null,
                      hookLineCurve = null;
                // The first main segment owns the start hook, so the hook is tested with it and is
                // written back from it after offsetting.
                if (hasHookAtStart == true && i == 2)
                {
                    filletCurve = centerlines[1];
                    hookLineCurve = centerlines[0];
                }
                // The last main segment owns the end hook; breaking here ends the loop before the
                // two hook curves are reached.
                if (hasHookAtEnd == true && i == centerlines.Count - 3)
                {
                    filletCurve = centerlines[centerlines.Count - 2];
                    hookLineCurve = centerlines[centerlines.Count - 1];

                    ribbonCurves.Add(new RibbonCurve(centerlines[i], filletCurve, hookLineCurve,centerlinesNormal, barDiameter));
                    break;
                }

                ribbonCurves.Add(new RibbonCurve(centerlines[i], filletCurve, hookLineCurve, centerlinesNormal, barDiameter));
            }

            // Decides whether the list is rebuilt; if no collision was resolved, the caller's
            // centerlines stay untouched.
            bool didOffset = false;

            for (int ribbonCurveIdx = 0; ribbonCurveIdx < ribbonCurves.Count; ribbonCurveIdx++)
            {
                // Stopping before ribbonCurveIdx - 1 skips the direct neighbour, which shares an
                // end with the current ribbon; ribbons 0 and 1 are therefore never tested against
                // anything.
                for (int previousSegmentIdx = 0; previousSegmentIdx < ribbonCurveIdx - 1; previousSegmentIdx++)
                {
                    if (ribbonCurves[ribbonCurveIdx].IntersectWith(ribbonCurves[previousSegmentIdx], true))
                    {
                        // The segment two places back is the straight one before the previous
                        // bend. Lengthening it pushes everything after it away from the earlier
                        // ribbon.
                        int idxCurveThatShouldEnlarged = ribbonCurveIdx - 2;
                        if (!ribbonCurves[ribbonCurveIdx].IsLine())
                        {
                            // if the ribbon curve is a fillet enlarge the line before
                            idxCurveThatShouldEnlarged = ribbonCurveIdx - 3;
                        }

                        double offset = 0;
                        // The distance is measured along the segment being lengthened; 0 means no
                        // usable distance was found, but the debug extra below is still added.
                        offset = computeOffsetDist(ribbonCurves[previousSegmentIdx],
                                                   ribbonCurves[ribbonCurveIdx],
                                                   ribbonCurves[idxCurveThatShouldEnlarged],
                                                   centerlinesNormal);
                        
                        // for debug we can add extra offest here
                        offset += DebugUtils.GetOffsetNumberOfDiameters() * barDiameter;
                        
                        Transform translationToApplyIfModified = Transform.Identity;
                        
                        // The start hook flag is passed only when the lengthened segment is the
                        // first ribbon, the one that carries that hook.
                        ribbonCurves[idxCurveThatShouldEnlarged].enlargeCurve(offset, 
                                                                              hasHookAtStart && idxCurveThatShouldEnlarged == 0,
                                                                              out translationToApplyIfModified);
                        
                        // Every ribbon after the lengthened one, the current ribbon included, is
                        // moved by the same translation so the chain stays connected; later checks
                        // in these loops see the moved ribbons.
                        for (int i = idxCurveThatShouldEnlarged + 1; i < ribbonCurves.Count; i++)
                        {
                            ribbonCurves[i] = ribbonCurves[i].CreateTransformed(translationToApplyIfModified);
                        }
                        didOffset = true;
                    }
                }
            }

            if (didOffset)
            {
                // The hook line and arc go before the first ribbon's curve and the arc and hook
                // line after the last, restoring the input layout of the list.
                centerlines.Clear();
                for (int ribbonCurveIdx = 0; ribbonCurveIdx < ribbonCurves.Count; ribbonCurveIdx++)
                {
                    if (hasHookAtStart && ribbonCurveIdx == 0)
                    {
                        centerlines.Add(ribbonCurves[ribbonCurveIdx].HookLineCurve);
                        centerlines.Add(ribbonCurves[ribbonCurveIdx].FilletCurve);
                    }
                    centerlines.Add(ribbonCurves[ribbonCurveIdx].Curve);
                    if (hasHookAtEnd && ribbonCurveIdx == ribbonCurves.Count - 1)
                    {
                        centerlines.Add(ribbonCurves[ribbonCurveIdx].FilletCurve);
                        centerlines.Add(ribbonCurves[ribbonCurveIdx].HookLineCurve);
                    }
                }
            }
        }
        
         // compute the offset so that curveThatWillBeTranslated will not collide with curveThatShouldBeAvoided
        // If the offset is 0, nothing bad happened
        static double computeOffsetDist(RibbonCurve curveThatShouldBeAvoided,
                                        RibbonCurve curveThatWillBeTranslated, 
                                        RibbonCurve curveThatWillBeEnlarged,
                                        XYZ centerlinesNormal)
        {
            // Only a straight segment can be lengthened; for an arc no distance is computed.
            Line lineCurveThatWillBeEnlarged = curveThatWillBeEnlarged.Curve as Line; ;
            if (lineCurveThatWillBeEnlarged == null)
                return 0; // should never be here

            // align curveThatWillBeEnlarged to OX
            Transform XoY2alignedCurve = Transform.Identity;
            // In this frame X runs along the segment to lengthen, Z is the bar plane normal and
            // the origin is the segment's start, so X differences are distances along that
            // segment.
            XoY2alignedCurve.BasisX = lineCurveThatWillBeEnlarged.Direction.Normalize();
            XoY2alignedCurve.BasisY = centerlinesNormal.CrossProduct(XoY2alignedCurve.BasisX);
            XoY2alignedCurve.BasisZ = centerlinesNormal;
            XoY2alignedCurve.Origin = lineCurveThatWillBeEnlarged.GetEndPoint(0);

            // align curve to OX;
            // the new curve will be ribbon-shaped (line-fillet-line) but with different length and orientation
            System.Func<RibbonCurve, IList<XYZ>> outlineCornersOnXOY = (curve) =>
            {
                // The local frame sits at the curve's start point with X along its start tangent,
                // so the bounding box follows the curve's own orientation rather than world axes.
                Transform curve2XOY = Transform.Identity;
                Transform derivativesCurve = curve.Curve.ComputeDerivatives(0, true);
                curve2XOY.BasisX = derivativesCurve.BasisX.Normalize();
                curve2XOY.BasisY = centerlinesNormal.CrossProduct(curve2XOY.BasisX);
                curve2XOY.BasisZ = centerlinesNormal;
                curve2XOY.Origin = derivativesCurve.Origin;

                RibbonCurve ribbonCurve = curve.CreateTransformed(curve2XOY.Inverse);

                // The corners are listed as minimum, (maxX, minY), maximum, (minX, maxY), so
                // corners 3 and 2 form the top edge and corners 0 and 3 the left edge.
                Outline oulineOfRibbonCurve = ribbonCurve.ComputeOutline();

                IList<XYZ> outlineCorners = new List<XYZ>();
                outlineCorners.Add(oulineOfRibbonCurve.MinimumPoint);
                outlineCorners.Add(new XYZ(oulineOfRibbonCurve.MaximumPoint.X,
                                          oulineOfRibbonCurve.MinimumPoint.Y, 0));
                outlineCorners.Add(oulineOfRibbonCurve.MaximumPoint);
                outlineCorners.Add(new XYZ(oulineOfRibbonCurve.MinimumPoint.X,
                                          oulineOfRibbonCurve.MaximumPoint.Y, 0));
                
                // Each corner returns to world coordinates and then enters the frame of the
                // segment to lengthen, so both boxes are compared there.
                for (int i = 0; i < 4; i++)
                {
                    outlineCorners[i] = curve2XOY.OfPoint(outlineCorners[i]);
                    outlineCorners[i] = XoY2alignedCurve.Inverse.OfPoint(outlineCorners[i]);
                };

                return outlineCorners;
            };

            // now the curves are aligned with OX so we only need to intersect a vertical segment with another
            // in order to get the offset distance

            IList<XYZ> curveToAvoidPointsOnXOY = outlineCornersOnXOY(curveThatShouldBeAvoided);
            IList<XYZ> curveToTranslatePointsOnXOY = outlineCornersOnXOY(curveThatWillBeTranslated);

            // The line along the translated ribbon's top edge is intersected with lines parallel
            // to X through the avoided box's corners 0 and 3. The X gap between each corner and
            // its intersection is a candidate move.
            Line verticalLine = Line.CreateUnbound(curveToTranslatePointsOnXOY[2],
                                                  (curveToTranslatePointsOnXOY[2] - curveToTranslatePointsOnXOY[3]).Normalize());
            Line lineOX = Line.CreateUnbound(curveToAvoidPointsOnXOY[0], XYZ.BasisX);
            Line lineOXfourthPoint = Line.CreateUnbound(curveToAvoidPointsOnXOY[3], XYZ.BasisX);
            IntersectionResultArray resultIntersectOX = null;

            verticalLine.Intersect(lineOX, out resultIntersectOX);
            // Returns 0 when the lines do not meet in exactly one point, for example when the top
            // edge is parallel to X.
            if (resultIntersectOX == null || resultIntersectOX.Size != 1)
                return 0;

            IntersectionResultArray resultIntersectOXfourthPoint = null;
            verticalLine.Intersect(lineOXfourthPoint, out resultIntersectOXfourthPoint);
            if (resultIntersectOXfourthPoint == null || resultIntersectOXfourthPoint.Size != 1)
                return 0;

            double offsetIfTooCloseWithFirstPoint = System.Math.Abs(curveToAvoidPointsOnXOY[0].X -
                                                     resultIntersectOX.get_Item(0).XYZPoint.X);

            double offsetIfTooCloseWithFourthPoint = System.Math.Abs(curveToAvoidPointsOnXOY[3].X -
                                                     resultIntersectOXfourthPoint.get_Item(0).XYZPoint.X);
            // The larger of the two gaps is returned, so the move clears both the bottom and the
            // top corner of the avoided box.
            if (offsetIfTooCloseWithFirstPoint > offsetIfTooCloseWithFourthPoint)
                return offsetIfTooCloseWithFirstPoint;

            return offsetIfTooCloseWithFourthPoint;
        }
    }
}
