using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using ReinforcementUtilities;

namespace BendingDetails
{
    /// <summary>
    /// Fits one bar into a schedule cell: scale, add hooks, cranks and fillets, enlarge short
    /// segments, rotate, then map into the view.
    /// </summary>
    public static class ScheduleBarCurvesComputation
    {
        /// <summary>
        ///     Computes the bar curves to represent a bar based on the reinforcement element, the bar index, and the silhouette cell
        ///     of the schedule where the bar will be drawn.
        ///     The scaling factor includes zoom factor, it is not only scale to fit the cell.
        /// </summary>
        /// <param name="reinforcementElement"></param>
        /// <param name="barIndex"></param>
        /// <param name="cellWidth"></param>
        /// <param name="cellHeight"></param>
        /// <param name="viewScale"></param>
        /// <param name="show3dBarsAsIsometric"></param>
        /// <param name="rotationAngleInDegrees">
        ///     Contains the previous rotation around the 3D rotated, if any.
        ///     Otherwise it should be null or 0.
        /// </param>
        /// <param name="almostClosedContour"></param>
        /// <param name="scalingFactor"></param>
        /// <param name="rotation3DTrf"></param>
        /// <param name="rotAt90ToFitScheduleCell"></param>
        /// <returns></returns>
        internal static IList<Curve> ComputeScaledCurves(Element reinforcementElement, int barIndex,
            Document doc, double cellWidth, double cellHeight, double viewScale,
            bool show3dBarsAsIsometric, double rotationAngleInDegrees, View view, XYZ offsetInView,
            double rotationAngleInViewInDegrees, out bool almostClosedContour, out double scalingFactor,
            out Transform rotation3DTrf, out Transform rotAt90ToFitScheduleCell)
        {
            // The out values are set before any early return, so callers read identity transforms,
            // a factor of 1 and false when no shape is found.
            rotAt90ToFitScheduleCell = Transform.Identity;
            rotation3DTrf = Transform.Identity;
            scalingFactor = 1.0;
            IList<Curve> scaledCurves = new List<Curve>();
            almostClosedContour = false;

            var rebarShape = doc.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinforcementElement, barIndex)) as RebarShape;

            // A missing shape yields an empty list; null is returned only when filleting fails
            // twice.
            if (rebarShape == null)
                return scaledCurves;

            XYZ start = XYZ.Zero;
            XYZ end = new XYZ(cellWidth, cellHeight, 0);

            bool hasHookAtStart = ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barIndex, 0) !=
                                  ElementId.InvalidElementId;

            bool hasHookAtEnd = ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barIndex, 1) !=
                                ElementId.InvalidElementId;

            bool hasCrankAtStart = ReinfUtilitiesWrapper.GetCrankAtIndexAtEnd(reinforcementElement, barIndex, 0) !=
                                   ElementId.InvalidElementId;

            bool hasCrankAtEnd = ReinfUtilitiesWrapper.GetCrankAtIndexAtEnd(reinforcementElement, barIndex, 1) !=
                                 ElementId.InvalidElementId;

            // Keep-straight free-form bars are drawn without hooks or cranks, even when the
            // element reports them.
            if (RebarUtils.isRebarFreeFormKeepStraight(reinforcementElement))
            {
                hasHookAtStart = false;
                hasHookAtEnd = false;
                hasCrankAtStart = false;
                hasCrankAtEnd = false;
            }

            IList<Curve> barCurves = ReinfUtilitiesWrapper.GetReinforcementCurvesAsInFamily(reinforcementElement, true,
                RVTReinforcementFilletingOptions.RemoveNonEssentialFillets, MultiplanarOption.IncludeOnlyPlanarCurves, barIndex);

            //Add hooks
            CalculateHooks(reinforcementElement, barIndex, 1, ref barCurves, 1, hasHookAtStart, hasHookAtEnd);

            //Add cranks
            CalculateCranks(reinforcementElement, barIndex, 1, ref barCurves, 1, hasCrankAtStart, hasCrankAtEnd);

            // ComputeOrientedOutline may rotate barCurves in place. The returned transform records
            // that turn so it can be repeated on curves read again.
            Outline barOutline = ComputeOrientedOutline(reinforcementElement, barIndex, barCurves, rebarShape,
                cellWidth, cellHeight, out rotAt90ToFitScheduleCell);

            var scalingTrf = ComputeScalingTrf(barOutline, cellWidth, cellHeight,
                reinforcementElement, barIndex, barCurves);

            // Hooks and cranks were added to barCurves at model size only to measure the outline.
            // When any exist, the curves are read again and given the same 90° turn, so the later
            // pass adds hooks and cranks once, at the scaled size. Without them, barCurves keeps
            // the turn ComputeOrientedOutline applied in place.
            if (hasHookAtStart || hasHookAtEnd || hasCrankAtStart || hasCrankAtEnd)
            {
                //Obtain bar curves again so we add hooks again (previously scaled already)
                barCurves = ReinfUtilitiesWrapper.GetReinforcementCurvesAsInFamily(reinforcementElement, true,
                    RVTReinforcementFilletingOptions.RemoveNonEssentialFillets, MultiplanarOption.IncludeOnlyPlanarCurves, barIndex);

                if (!rotAt90ToFitScheduleCell.IsIdentity)
                {
                    for (var k = 0; k < barCurves.Count; k++)
                    {
                        barCurves[k] = barCurves[k].TransformCurve(rotAt90ToFitScheduleCell);
                    }
                }
            }

            // The closed-contour test uses the unscaled curves, comparing the first start point
            // with the last end point.
            if (barCurves.Count > 1)
            {
                XYZ C = barCurves[0].GetEndPoint(0);
                XYZ D = barCurves[barCurves.Count - 1].GetEndPoint(1);

                if ((C - D).GetLength() < DebugUtils.GetClosedContourTolerance())
                {
                    almostClosedContour = true;
                }
            }

            //scale bar curves
            ScaleBarCurves(barCurves, scalingTrf, ref scaledCurves, doc.Application.ShortCurveTolerance);

            // Non-uniform bars get every short line enlarged. Otherwise only free ends are
            // enlarged, since ends with a hook or crank are rebuilt when those are added later.
            if (ShouldScaleNonUniform(reinforcementElement, barIndex))
            {
                //Enlarge the small segments from the scaled curves
                EnlargeSmallSegments(ref scaledCurves, viewScale);
            }
            else
            {
                if (!hasHookAtStart && !hasCrankAtStart)
                {
                    // Only the free start moves; the end point where the next curve joins stays in
                    // place.
                    var firstLine = EnlargeSegmentAtStart(scaledCurves[0] as Line, viewScale);
                    if (firstLine != null)
                    {
                        scaledCurves[0] = firstLine;
                    }
                }

                if (!hasHookAtEnd && !hasCrankAtEnd)
                {
                    var lastLine = EnlargeSegmentAtEnd(scaledCurves[scaledCurves.Count - 1] as Line, viewScale);
                    if (lastLine != null)
                    {
                        scaledCurves[scaledCurves.Count - 1] = lastLine;
                    }
                }
            }

            // For a uniform transform both diagonal terms are equal. For a non-uniform one the
            // smaller wins, e.g. 0.2 in X and 0.5 in Y give 0.2.
            scalingFactor = Math.Min(scalingTrf.BasisX.X, scalingTrf.BasisY.Y);

            var scaledCurvesFilleted = CalculateFillets(reinforcementElement, barIndex, scaledCurves, scalingFactor,
                viewScale);

            // Filleting returns null when a corner cannot be rounded. One more attempt is made
            // with newMinRadius passed as the factor, and a second null makes the whole method
            // return null.
            if (scaledCurvesFilleted == null)
            {
                //it could fail because the radius is too big, so give it another chance
                //with the minimum recommended radius
                double newMinRadius = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement, barIndex).BendRadius *
                                      scalingFactor;
                scaledCurves = CalculateFillets(reinforcementElement, barIndex, scaledCurves, newMinRadius, viewScale);

                //create fillets, it can fail, e.g. for a duplicated point in the schedule, we use project points and refine points
                //that caused the error
                if (scaledCurves == null)
                    return null;

                scaledCurvesFilleted = scaledCurves;
            }

            // For non-uniform bars, the factor used by the hook and crank pass below comes from
            // the outline rather than the transform. Example: an outline 2 wide and 0.5 tall in a
            // 1 by 1 cell gives min(0.5, 2) = 0.5.
            if (ShouldScaleNonUniform(reinforcementElement, barIndex))
            {
                var barOutlineWidth = barOutline.getWidthInXY();
                var barOutlineHeight = barOutline.getHeightInXY();

                var widthScale = MathUtils.AlmostEqual(barOutlineWidth, 0) ? 1.0 : cellWidth / barOutlineWidth;
                var heightScale = MathUtils.AlmostEqual(barOutlineHeight, 0) ? 1.0 : cellHeight / barOutlineHeight;
                scalingFactor = Math.Min(widthScale, heightScale);
            }

            // Do not enlarge the bars so much as to disfigure the original shape.
            var shouldEnlargeAtStart = MathUtils.AlmostEqual(viewScale, 1) ||
                                       scaledCurvesFilleted.First().Length / viewScale >
                                       doc.Application.ShortCurveTolerance;
            // Hook and crank radii grow with viewScale only when both end segments, divided back
            // by viewScale, are longer than the short curve tolerance. At a view scale of 1 they
            // always do.
            var shouldEnlargeAtEnd = MathUtils.AlmostEqual(viewScale, 1) ||
                                     scaledCurvesFilleted.Last().Length / viewScale > doc.Application.ShortCurveTolerance;

            CalculateHooks(reinforcementElement, barIndex,
                shouldEnlargeAtStart && shouldEnlargeAtEnd ? viewScale : 1,
                ref scaledCurvesFilleted, scalingFactor, hasHookAtStart, hasHookAtEnd);

            CalculateCranks(reinforcementElement, barIndex,
                shouldEnlargeAtStart && shouldEnlargeAtEnd ? viewScale : 1,
                ref scaledCurvesFilleted, scalingFactor, hasCrankAtStart, hasCrankAtEnd);

            // A hook or crank that could not be built in any way clears the list. The empty list
            // is returned as is, with no rotation or view transform.
            if (!scaledCurvesFilleted.Any())
            {
                return scaledCurvesFilleted;
            }

            if (hasCrankAtStart || hasCrankAtEnd)
            {
                if (hasCrankAtStart)
                {
                    // Indices 2 and Count-3 point into the four curves each crank contributes at
                    // its end of the list.
                    var firstLine = EnlargeSegmentAtStart(scaledCurvesFilleted[2] as Line, viewScale);
                    if (firstLine != null)
                    {
                        scaledCurvesFilleted[2] = firstLine;
                    }
                }

                if (hasCrankAtEnd)
                {
                    var lastLine = EnlargeSegmentAtEnd(
                        scaledCurvesFilleted[scaledCurvesFilleted.Count - 3] as Line, viewScale);
                    if (lastLine != null)
                    {
                        scaledCurvesFilleted[scaledCurvesFilleted.Count - 3] = lastLine;
                    }
                }

                // Enlarging moves one end of a line, so later curves are translated to meet it
                // again.
                ConnectChainOfCurves(ref scaledCurvesFilleted);
            }

            //We need to take the shape to family transformation in to account to be able to check wheter the arc direction
            // and ends coincide
            if (RebarUtils.isArcBar(rebarShape) &&
                !RebarUtils.Is3DReinforcement(reinforcementElement, barIndex, false))
            {
                // When the bar has a start hook, the arc is the third curve, after the two hook
                // curves.
                adjustCurvesForArcBar(ref scaledCurvesFilleted,
                    ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barIndex, 0) !=
                    ElementId.InvalidElementId);
            }

            if (show3dBarsAsIsometric)
            {
                // The pivot is the cell center: start (0,0,0) and end (width, height, 0) give
                // (width/2, height/2, 0).
                rotation3DTrf = RebarUtils.Get3DShapeRotation(reinforcementElement,
                    barIndex, rebarShape,
                    (start + end)/2,
                    rotationAngleInDegrees);

                if (!rotation3DTrf.IsIdentity)
                {
                    for (var k = 0; k < scaledCurvesFilleted.Count; k++)
                    {
                        scaledCurvesFilleted[k] = scaledCurvesFilleted[k].CreateTransformed(rotation3DTrf);
                    }
                }
            }

            bool firstCoordinateIsOutOfCell = false, secondCoordinateIsOutOfCell = false;

            // Hooks, fillets, enlarged ends and the 3D turn can push curves past the cell.
            // barOutline is replaced by the outline measured here, and a uniform rescale is
            // applied only if the curves overflow.
            bool fitsIntoCell = BendingDetailsUtils.IsComputedGraphicsFittingIntoCell(cellWidth, cellHeight, Transform.Identity,
                scaledCurvesFilleted.ToList<GeometryObject>(),
                null,
                out barOutline,
                out firstCoordinateIsOutOfCell, out secondCoordinateIsOutOfCell);

            if (!fitsIntoCell)
            {
                // This scale has no translation, so curves shrink toward the origin, not toward
                // their own center.
                scalingTrf = GetUniformScalingTrf(barOutline, cellWidth, cellHeight);

                for (var k = 0; k < scaledCurvesFilleted.Count; k++)
                {
                    scaledCurvesFilleted[k] = scaledCurvesFilleted[k].CreateTransformed(scalingTrf);
                }
            }

            var viewRight = view.RightDirection.Normalize();
            var viewUp = view.UpDirection.Normalize();
            var viewInto = view.ViewDirection.Normalize();

            // Maps local X, Y and Z onto the view's right, up and viewing directions.
            var viewTrf = Transform.Identity;
            viewTrf.BasisX = viewRight;
            viewTrf.BasisY = viewUp;
            viewTrf.BasisZ = viewInto;

            //It could be designed without the if, but we would apply a no rotation on top of the current transform
            //So it could be the case that there would be a small rotation of Identity Transform + error and, so not really identity.
            if (!MathUtils.AlmostEqual(rotationAngleInViewInDegrees, 0))
            {
                // Degrees to radians, e.g. 90 gives π/2. The rotation is about the view direction
                // and is applied after the basis change.
                var rotAlongView = Transform.CreateRotation(view.ViewDirection, rotationAngleInViewInDegrees*Math.PI / 180);

                viewTrf = rotAlongView * viewTrf;
            }

            //Set the offset
            if (offsetInView != null)
            {
                viewTrf.Origin = offsetInView;
            }

            if (show3dBarsAsIsometric && !rotation3DTrf.IsIdentity)
            {
                // Conjugating by viewTrf, after its origin is set, gives the caller the same 3D
                // turn expressed in view coordinates, offset included.
                rotation3DTrf = viewTrf * rotation3DTrf * viewTrf.Inverse;
            }

            if (!viewTrf.IsIdentity)
            {
                for (var k = 0; k < scaledCurvesFilleted.Count; k++)
                {
                    scaledCurvesFilleted[k] = scaledCurvesFilleted[k].CreateTransformed(viewTrf);
                }
            }

            return scaledCurvesFilleted;
        }

        /// <summary>
        ///     Add cranks to a given set of curves.
        /// </summary>
        /// <param name="reinforcementElement"></param>
        /// <param name="barIndex"></param>
        /// <param name="viewScale"></param>
        /// <param name="scaledCurves"></param>
        /// <param name="scalingFactor"></param>
        /// <param name="hasCrankAtStart"></param>
        /// <param name="hasCrankAtEnd"></param>
        private static void CalculateCranks(Element reinforcementElement, int barIndex, double viewScale,
            ref IList<Curve> scaledCurves, double scalingFactor, bool hasCrankAtStart, bool hasCrankAtEnd)
        {
            if (!hasCrankAtStart && !hasCrankAtEnd)
            {
                return;
            }

            double lengthAlongCurveToAdjustCurvesAtStart = 0;
            double lengthAlongCurveToAdjustCurvesAtEnd = 0;

            //This is the real length added by the crank
            if (hasCrankAtStart)
            {
                // Crank length plus its straight length, scaled: e.g. 0.3 + 0.2 at a factor of 0.5
                // gives 0.25 to trim.
                lengthAlongCurveToAdjustCurvesAtStart =
                    (ReinfUtilitiesWrapper.GetCrankLength(reinforcementElement, 0) +
                     ReinfUtilitiesWrapper.GetCrankStraightLength(reinforcementElement, 0)) * scalingFactor;
            }

            if (hasCrankAtEnd)
            {
                lengthAlongCurveToAdjustCurvesAtEnd =
                    (ReinfUtilitiesWrapper.GetCrankLength(reinforcementElement, 1) +
                     ReinfUtilitiesWrapper.GetCrankStraightLength(reinforcementElement, 1)) * scalingFactor;
            }

            // The first line is shortened at its start by the crank length only if more than the
            // short curve tolerance times viewScale would remain; otherwise it is kept whole. The
            // cast requires the first curve to be a Line.
            if (!MathUtils.AlmostEqual(lengthAlongCurveToAdjustCurvesAtStart, 0) &&
                !(scaledCurves[0].ApproximateLength - lengthAlongCurveToAdjustCurvesAtStart).isLessOrAlmostEqualThan(
                    reinforcementElement.Document.Application.ShortCurveTolerance * viewScale))
            {
                scaledCurves[0] = Line.CreateBound(
                    scaledCurves[0].GetEndPoint(0) +
                    ((Line) scaledCurves[0]).Direction*lengthAlongCurveToAdjustCurvesAtStart,
                    scaledCurves[0].GetEndPoint(1));
            }

            if (!MathUtils.AlmostEqual(lengthAlongCurveToAdjustCurvesAtEnd, 0) &&
                !(scaledCurves[scaledCurves.Count - 1].ApproximateLength -
                  lengthAlongCurveToAdjustCurvesAtEnd)
                    .isLessOrAlmostEqualThan(reinforcementElement.Document.Application.ShortCurveTolerance * viewScale))
            {
                scaledCurves[scaledCurves.Count - 1] = Line.CreateBound(
                    scaledCurves[scaledCurves.Count - 1].GetEndPoint(0),
                    scaledCurves[scaledCurves.Count - 1].GetEndPoint(1) -
                    ((Line) scaledCurves[scaledCurves.Count - 1]).Direction*lengthAlongCurveToAdjustCurvesAtEnd);
            }

            var filletRatioFromBarDiameter = DebugUtils.GetFilletRatioFromBarDiameter();
            // Radius = model diameter × fillet ratio × 0.5 × viewScale, e.g. 0.02 × 4 × 0.5 × 1 =
            // 0.04.
            var bendDataHookRadius = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement, barIndex)
                                         .BarModelDiameter*filletRatioFromBarDiameter*0.5*viewScale;
            //Set the bend data to the scaled one
            var newBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement, barIndex);
            newBendData = ReinfUtilitiesWrapper.ScaleCrankDimensions(newBendData, scalingFactor, bendDataHookRadius);
            var rebarShape =
                reinforcementElement.Document.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinforcementElement, barIndex)) as
                    RebarShape;

            // Without a shape, the end lines stay trimmed but no crank is added.
            if (rebarShape == null)
                return;

            Transform revitModelTransform = Transform.Identity;
            // For free-form bent bars the crank is built in model space, and every curve is then
            // mapped back to the family frame with the inverse transform.
            if (RebarUtils.IsFreeFormBentElement(reinforcementElement))
            {
                revitModelTransform = RebarUtils.ComputeTransformBetweenFamilyAndModel(reinforcementElement,
                    barIndex, false);
            }

            if (!revitModelTransform.IsIdentity)
            {
                var revitFamilyTransform = revitModelTransform.Inverse;

                IList<Curve> scaledCurvesModel = new List<Curve>();
                scaledCurves.ToList().ForEach(delegate(Curve curve)
                {
                    scaledCurvesModel.Add(curve.CreateTransformed(revitModelTransform));
                });

                try
                {
                    scaledCurvesModel = ReinfUtilitiesWrapper.AddCrankToCurves(scaledCurvesModel, newBendData);

                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    //try to consider a hook radius that is never too small to encapsulate the bar
                    if (DebugUtils.FailIfCannotCreateHookOrCrank())
                    {
                        return;
                    }

                    var originalBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement,
                        barIndex);
                    // The fallback sets both the bend radius and the hook bend radius to the
                    // element's hook bend radius times scalingFactor.
                    newBendData.BendRadius = newBendData.HookBendRadius =
                        originalBendData.HookBendRadius*scalingFactor;
                    scaledCurvesModel = ReinfUtilitiesWrapper.AddCrankToCurves(scaledCurvesModel, newBendData);
                }

                scaledCurves.Clear();

                foreach (var cur in scaledCurvesModel)
                {
                    scaledCurves.Add(cur.CreateTransformed(revitFamilyTransform));
                }
            }
            else
            {
                try
                {
                    scaledCurves = ReinfUtilitiesWrapper.AddCrankToCurves(scaledCurves, newBendData);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    //try to consider a hook radius that is never too small to encapsulate the bar
                    if (DebugUtils.FailIfCannotCreateHookOrCrank())
                    {
                        return;
                    }

                    var originalBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement,
                        barIndex);
                    newBendData.BendRadius = newBendData.HookBendRadius =
                        originalBendData.HookBendRadius*scalingFactor;
                    try
                    {
                        scaledCurves = ReinfUtilitiesWrapper.AddCrankToCurves(scaledCurves, newBendData);
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // When both attempts fail, the caller's list is emptied, since
                        // scaledCurves is passed by reference.
                        scaledCurves.Clear();
                        return;
                    }
                }
            }

            // Only straight planar shapes get their crank ends turned by the termination rotation.
            bool shapeCanBeStraightened = rebarShape.SimpleLine &&
                                          !RebarUtils.Is3DReinforcement(reinforcementElement, barIndex, false);
            if (shapeCanBeStraightened)
            {
                //Align curves
                var endDerivativesCrankLine =
                    hasCrankAtStart
                        ? scaledCurves[4].ComputeDerivatives(0, true)
                        : null;
                var startDerivativesCrankLine =
                    hasCrankAtEnd
                        ? scaledCurves[scaledCurves.Count - 5].ComputeDerivatives(1, true)
                        : null;

                var endRotationAngle =
                    hasCrankAtStart
                        ? ReinfUtilitiesWrapper.GetTerminationRotationAngleAtIndexAtEnd(reinforcementElement, barIndex,
                            0)
                        : 0;

                var startRotationAngle =
                    hasCrankAtEnd
                        ? ReinfUtilitiesWrapper.GetTerminationRotationAngleAtIndexAtEnd(reinforcementElement, barIndex,
                            1)
                        : 0;

                // Angles count as reversed when both are non-zero and one equals π minus the
                // other. Example: end π/3 and start 2π/3 give -π/3 for the end and -2π/3 + π = π/3
                // for the start, so both turn by π/3 in opposite senses.
                var reverseRotation = !MathUtils.AlmostEqual(endRotationAngle, 0) &&
                                      !MathUtils.AlmostEqual(startRotationAngle, 0) &&
                                      (MathUtils.AlmostEqual(endRotationAngle,
                                           Math.Abs(Math.PI - startRotationAngle)) || //same but in different direction
                                       MathUtils.AlmostEqual(startRotationAngle,
                                           Math.Abs(Math.PI - endRotationAngle))); //same but in different direction

                var endRotationAngleRad = reverseRotation
                    ? (
                        (endRotationAngle.isStrictlyLessThan(startRotationAngle))
                            ? -endRotationAngle
                            : -(endRotationAngle) + Math.PI)
                    : (-endRotationAngle);

                var startRotationAngleRad = reverseRotation
                    ? (
                        (startRotationAngle.isStrictlyLessThan(endRotationAngle))
                            ? -startRotationAngle
                            : -(startRotationAngle) + Math.PI)
                    : (-startRotationAngle);

                Transform rotationEnd = hasCrankAtStart
                    ? Transform.CreateRotationAtPoint(endDerivativesCrankLine.BasisX, endRotationAngleRad,
                        endDerivativesCrankLine.Origin)
                    : null;
                Transform rotationStart = hasCrankAtEnd
                    ? Transform.CreateRotationAtPoint(startDerivativesCrankLine.BasisX, startRotationAngleRad,
                        startDerivativesCrankLine.Origin)
                    : null;

                // The four crank curves at that end turn together about the tangent, so they stay
                // joined to the rest of the bar.
                if (hasCrankAtStart && !MathUtils.AlmostEqual(endRotationAngle, 0))
                {
                    scaledCurves[0] = scaledCurves[0].TransformCurve(rotationEnd);
                    scaledCurves[1] = scaledCurves[1].TransformCurve(rotationEnd);
                    scaledCurves[2] = scaledCurves[2].TransformCurve(rotationEnd);
                    scaledCurves[3] = scaledCurves[3].TransformCurve(rotationEnd);
                }

                if (hasCrankAtEnd && !MathUtils.AlmostEqual(startRotationAngle, 0))
                {
                    scaledCurves[scaledCurves.Count - 1] =
                        scaledCurves[scaledCurves.Count - 1].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 2] =
                        scaledCurves[scaledCurves.Count - 2].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 3] =
                        scaledCurves[scaledCurves.Count - 3].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 4] =
                        scaledCurves[scaledCurves.Count - 4].TransformCurve(rotationStart);
                }

                XYZ arcNormalStart = null;
                XYZ arcNormalEnd = null;

                if (RebarUtils.IsFreeFormBentElement(reinforcementElement))
                {
                    if (hasCrankAtStart)
                    {
                        // For free-form bent bars, curve 1 and curve Count-2 must be arcs, or
                        // reading Normal throws. Their normals decide a second turn.
                        arcNormalStart = (scaledCurves[1] as Arc).Normal;
                    }

                    if (hasCrankAtEnd)
                    {
                        arcNormalEnd = (scaledCurves[scaledCurves.Count - 2] as Arc).Normal;
                    }
                }

                // Turns the crank by the angle between its arc normal and Z. If that leaves the
                // normal off Z, π minus that angle is used instead.
                if (arcNormalStart != null && !arcNormalStart.IsParallelTo(XYZ.BasisZ))
                {
                    endRotationAngle = arcNormalStart.AngleTo(XYZ.BasisZ);

                    rotationEnd = Transform.CreateRotationAtPoint(endDerivativesCrankLine.BasisX, endRotationAngle,
                        endDerivativesCrankLine.Origin);

                    var checkNormal = rotationEnd.OfVector(arcNormalStart);

                    if (!checkNormal.IsParallelTo(XYZ.BasisZ))
                    {
                        endRotationAngle = Math.PI - endRotationAngle;

                        rotationEnd = Transform.CreateRotationAtPoint(endDerivativesCrankLine.BasisX, endRotationAngle,
                            endDerivativesCrankLine.Origin);
                    }

                    scaledCurves[0] = scaledCurves[0].TransformCurve(rotationEnd);
                    scaledCurves[1] = scaledCurves[1].TransformCurve(rotationEnd);
                    scaledCurves[2] = scaledCurves[2].TransformCurve(rotationEnd);
                    scaledCurves[3] = scaledCurves[3].TransformCurve(rotationEnd);
                }

                if (arcNormalEnd != null && !arcNormalEnd.IsParallelTo(XYZ.BasisZ))
                {
                    startRotationAngle = arcNormalEnd.AngleTo(XYZ.BasisZ);

                    rotationStart = Transform.CreateRotationAtPoint(startDerivativesCrankLine.BasisX, startRotationAngle,
                        startDerivativesCrankLine.Origin);

                    var checkNormal = rotationStart.OfVector(arcNormalEnd);

                    if (!checkNormal.IsParallelTo(XYZ.BasisZ))
                    {
                        startRotationAngle = Math.PI - startRotationAngle;

                        rotationStart = Transform.CreateRotationAtPoint(startDerivativesCrankLine.BasisX,
                            startRotationAngle,
                            startDerivativesCrankLine.Origin);
                    }

                    // Check that the arc normal is not colinear to basis Z, 
                    // then rotate on a point to ensure it is perpendicular to Z
                    scaledCurves[scaledCurves.Count - 1] =
                        scaledCurves[scaledCurves.Count - 1].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 2] =
                        scaledCurves[scaledCurves.Count - 2].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 3] =
                        scaledCurves[scaledCurves.Count - 3].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 4] =
                        scaledCurves[scaledCurves.Count - 4].TransformCurve(rotationStart);
                }
            }
        }

        /// <summary>
        ///     Add hooks to a given set of curves.
        /// </summary>
        /// <param name="reinforcementElement"></param>
        /// <param name="barIndex"></param>
        /// <param name="viewScale"></param>
        /// <param name="scaledCurves"></param>
        /// <param name="scalingFactor"></param>
        /// <param name="hasHookAtStart"></param>
        /// <param name="hasHookAtEnd"></param>
        private static void CalculateHooks(Element reinforcementElement, int barIndex, double viewScale,
            ref IList<Curve> scaledCurves, double scalingFactor, bool hasHookAtStart, bool hasHookAtEnd)
        {
            if (!hasHookAtStart && !hasHookAtEnd)
            {
                return;
            }

            var filletRatioFromBarDiameter = DebugUtils.GetFilletRatioFromBarDiameter();
            var bendDataHookRadius = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement, barIndex)
                                         .BarModelDiameter*filletRatioFromBarDiameter*0.5*viewScale;
            var newBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement, barIndex);
            // Diameters follow scalingFactor while both radii follow viewScale, so the bend radius
            // is set by the drawing scale, not by the bar size.
            newBendData.BarNominalDiameter = newBendData.BarNominalDiameter*scalingFactor;
            newBendData.BarModelDiameter = newBendData.BarModelDiameter*scalingFactor;
            newBendData.BendRadius = bendDataHookRadius;
            newBendData.HookBendRadius = bendDataHookRadius;

            // A zero hook angle on an end without a hook keeps AddHooksToCurves from adding one
            // there.
            if (!hasHookAtStart)
            {
                newBendData.HookAngle0 = 0;
            }
            if (!hasHookAtEnd)
            {
                newBendData.HookAngle1 = 0;
            }

            if (hasHookAtStart)
            {
                // Hook lengths come from this bar index and are scaled like the rest of the bar.
                newBendData.HookLength0 = ReinfUtilitiesWrapper.GetHookLengthAtIndex(reinforcementElement, barIndex, 0)*scalingFactor;
            }

            if (hasHookAtEnd)
            {
                newBendData.HookLength1 = ReinfUtilitiesWrapper.GetHookLengthAtIndex(reinforcementElement, barIndex, 1)*scalingFactor;
            }

            var rebarShape =
                reinforcementElement.Document.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinforcementElement, barIndex)) as
                    RebarShape;

            // Without a shape, the list is left as it came in.
            if (rebarShape == null)
                return;

            Transform revitModelTransform = Transform.Identity;
            if (RebarUtils.IsFreeFormBentElement(reinforcementElement))
            {
                revitModelTransform = RebarUtils.ComputeTransformBetweenFamilyAndModel(reinforcementElement, barIndex, false);
            }

            if (!revitModelTransform.IsIdentity)
            {
                var revitFamilyTransform = revitModelTransform.Inverse;

                IList<Curve> scaledCurvesModel = new List<Curve>();
                scaledCurves.ToList().ForEach(delegate(Curve curve)
                {
                    scaledCurvesModel.Add(curve.CreateTransformed(revitModelTransform));
                });

                try
                {
                    scaledCurvesModel = ReinfUtilitiesWrapper.AddHooksToCurves(reinforcementElement.Document,
                        scaledCurvesModel,
                        newBendData, rebarShape.GetMultiplanarDefinition());
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    //Try to consider a hook radius that is never too small to encapsulate the bar
                    if (DebugUtils.FailIfCannotCreateHookOrCrank())
                    {
                        return;
                    }

                    var originalBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement,
                        barIndex);
                    newBendData.BendRadius = newBendData.HookBendRadius = originalBendData.HookBendRadius*scalingFactor;
                    scaledCurvesModel = ReinfUtilitiesWrapper.AddHooksToCurves(reinforcementElement.Document,
                        scaledCurvesModel,
                        newBendData, rebarShape.GetMultiplanarDefinition());
                }

                scaledCurves.Clear();

                foreach (var cur in scaledCurvesModel)
                {
                    scaledCurves.Add(cur.CreateTransformed(revitFamilyTransform));
                }
            }
            else
            {
                try
                {
                    // Hook length shall not be nullified from BendData newBendData.
                    scaledCurves = ReinfUtilitiesWrapper.AddHooksToCurves(reinforcementElement.Document, scaledCurves,
                        newBendData,
                        rebarShape.GetMultiplanarDefinition());
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    //try to consider a hook radius that is never too small to encapsulate the bar
                    if (DebugUtils.FailIfCannotCreateHookOrCrank())
                    {
                        return;
                    }

                    var originalBendData = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinforcementElement,
                        barIndex);
                    newBendData.BendRadius = newBendData.HookBendRadius = originalBendData.HookBendRadius*scalingFactor;
                    try
                    {
                        scaledCurves = ReinfUtilitiesWrapper.AddHooksToCurves(reinforcementElement.Document,
                            scaledCurves,
                            newBendData, rebarShape.GetMultiplanarDefinition());
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        scaledCurves.Clear();
                        return;
                    }
                }
            }

            // Hook tails shorter than the minimum segment length times viewScale are lengthened.
            // If the end curve is not a Line, the slot becomes null; adjustCurvesForArcBar skips
            // null entries.
            if (hasHookAtStart)
            {
                scaledCurves[0] = EnlargeSegmentAtStart(scaledCurves[0] as Line, viewScale);
            }
            if (hasHookAtEnd)
            {
                scaledCurves[scaledCurves.Count - 1] = EnlargeSegmentAtEnd(
                    scaledCurves[scaledCurves.Count - 1] as Line,
                    viewScale);
            }

            bool shapeCanBeStraightened = rebarShape.SimpleLine &&
                                          !RebarUtils.Is3DReinforcement(reinforcementElement, barIndex, false);

            if (shapeCanBeStraightened)
            {
                //Align curves
                var endDerivativesHookLine =
                    hasHookAtStart
                        ? scaledCurves[2].ComputeDerivatives(0, true)
                        : null;
                var startDerivativesHookLine =
                    hasHookAtEnd
                        ? scaledCurves[scaledCurves.Count - 3].ComputeDerivatives(1, true)
                        : null;

                var endRotationAngle =
                    hasHookAtStart
                        ? ReinfUtilitiesWrapper.GetTerminationRotationAngleAtIndexAtEnd(reinforcementElement, barIndex,
                            0)
                        : 0;

                var startRotationAngle =
                    hasHookAtEnd
                        ? ReinfUtilitiesWrapper.GetTerminationRotationAngleAtIndexAtEnd(reinforcementElement, barIndex,
                            1)
                        : 0;

                var reverseRotation = !MathUtils.AlmostEqual(endRotationAngle, 0) &&
                                      !MathUtils.AlmostEqual(startRotationAngle, 0) &&
                                      (MathUtils.AlmostEqual(endRotationAngle,
                                           Math.Abs(Math.PI - startRotationAngle)) || //same but in different direction
                                       MathUtils.AlmostEqual(startRotationAngle,
                                           Math.Abs(Math.PI - endRotationAngle))); //same but in different direction

                var endRotationAngleRad = reverseRotation
                    ? (
                        (endRotationAngle.isStrictlyLessThan(startRotationAngle))
                            ? -endRotationAngle
                            : -(endRotationAngle) + Math.PI)
                    : (-endRotationAngle);

                var startRotationAngleRad = reverseRotation
                    ? (
                        (startRotationAngle.isStrictlyLessThan(endRotationAngle))
                            ? -startRotationAngle
                            : -(startRotationAngle) + Math.PI)
                    : (-startRotationAngle);

                Transform rotationEnd = hasHookAtStart
                    ? Transform.CreateRotationAtPoint(endDerivativesHookLine.BasisX, endRotationAngleRad,
                        endDerivativesHookLine.Origin)
                    : null;
                Transform rotationStart = hasHookAtEnd
                    ? Transform.CreateRotationAtPoint(startDerivativesHookLine.BasisX, startRotationAngleRad,
                        startDerivativesHookLine.Origin)
                    : null;

                // Only the two hook curves turn, about the tangent of the neighbouring bar curve.
                if (hasHookAtStart && !MathUtils.AlmostEqual(endRotationAngle, 0))
                {
                    scaledCurves[0] = scaledCurves[0].TransformCurve(rotationEnd);
                    scaledCurves[1] = scaledCurves[1].TransformCurve(rotationEnd);
                }

                if (hasHookAtEnd && !MathUtils.AlmostEqual(startRotationAngle, 0))
                {
                    scaledCurves[scaledCurves.Count - 1] =
                        scaledCurves[scaledCurves.Count - 1].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 2] =
                        scaledCurves[scaledCurves.Count - 2].TransformCurve(rotationStart);
                }

                XYZ arcNormalStart = null;
                XYZ arcNormalEnd = null;

                if (RebarUtils.IsFreeFormBentElement(reinforcementElement))
                {
                    if (hasHookAtStart)
                    {
                        // For free-form bent bars, curve 1 and curve Count-2 must be arcs, or
                        // reading Normal throws.
                        arcNormalStart = (scaledCurves[1] as Arc).Normal;
                    }

                    if (hasHookAtEnd)
                    {
                        arcNormalEnd = (scaledCurves[scaledCurves.Count - 2] as Arc).Normal;
                    }
                }

                if (arcNormalStart != null && !arcNormalStart.IsParallelTo(XYZ.BasisZ))
                {
                    endRotationAngle = arcNormalStart.AngleTo(XYZ.BasisZ);

                    rotationEnd = Transform.CreateRotationAtPoint(endDerivativesHookLine.BasisX, endRotationAngle,
                        endDerivativesHookLine.Origin);

                    var checkNormal = rotationEnd.OfVector(arcNormalStart);

                    if (!checkNormal.IsParallelTo(XYZ.BasisZ))
                    {
                        endRotationAngle = Math.PI - endRotationAngle;

                        rotationEnd = Transform.CreateRotationAtPoint(endDerivativesHookLine.BasisX, endRotationAngle,
                            endDerivativesHookLine.Origin);
                    }

                    scaledCurves[0] = scaledCurves[0].TransformCurve(rotationEnd);
                    scaledCurves[1] = scaledCurves[1].TransformCurve(rotationEnd);
                }

                if (arcNormalEnd != null && !arcNormalEnd.IsParallelTo(XYZ.BasisZ))
                {
                    startRotationAngle = arcNormalEnd.AngleTo(XYZ.BasisZ);

                    rotationStart = Transform.CreateRotationAtPoint(startDerivativesHookLine.BasisX, startRotationAngle,
                        startDerivativesHookLine.Origin);

                    var checkNormal = rotationStart.OfVector(arcNormalEnd);

                    if (!checkNormal.IsParallelTo(XYZ.BasisZ))
                    {
                        startRotationAngle = Math.PI - startRotationAngle;

                        rotationStart = Transform.CreateRotationAtPoint(startDerivativesHookLine.BasisX,
                            startRotationAngle,
                            startDerivativesHookLine.Origin);
                    }

                    // Check that the arc normal is not colinear to basis Z, 
                    // then rotate on a point to ensure it is perpendicular to Z
                    scaledCurves[scaledCurves.Count - 1] =
                        scaledCurves[scaledCurves.Count - 1].TransformCurve(rotationStart);
                    scaledCurves[scaledCurves.Count - 2] =
                        scaledCurves[scaledCurves.Count - 2].TransformCurve(rotationStart);
                }
            }
        }

        /// <summary>
        ///     Calculates fillets if any.
        /// </summary>
        /// <param name="reinfElem"></param>
        /// <param name="barIndex"></param>
        /// <param name="scaledCurves"></param>
        /// <param name="scalingFactor"></param>
        /// <param name="viewScale"></param>
        /// <returns></returns>
        private static IList<Curve> CalculateFillets(Element reinfElem, int barIndex,
            IList<Curve> scaledCurves, double scalingFactor, double viewScale)
        {
            // ret is the list passed in, so fillets are inserted into the caller's list, not into
            // a copy.
            IList<Curve> ret = scaledCurves;

            if (scaledCurves.Count < 2)
            {
                return ret;
            }

            var filletRadius = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinfElem, barIndex).BarModelDiameter*
                               DebugUtils.GetFilletRatioFromBarDiameter()*.5;

            for (var k = 0; k < ret.Count - 1; k++)
            {
                var curve1 = ret[k];
                var curve2 = ret[k + 1];

                if (curve1 == null || curve2 == null)
                {
                    continue;
                }

                // Tangents at the shared corner: the end of the first curve and the start of the
                // second.
                var curve1Derivatives = curve1.ComputeDerivatives(1, true);
                var curve2Derivatives = curve2.ComputeDerivatives(0, true);

                //only add fillet if the two curves are not parallel
                if (curve1Derivatives.BasisX.IsParallelTo(curve2Derivatives.BasisX))
                {
                    continue;
                }

                Curve fillet = null;
                // A non-positive radius skips the first try and goes straight to the minimum
                // radius.
                if (filletRadius.isStrictlyGreatherThan(0))
                {
                    fillet = ReinfUtilitiesWrapper.ComputeFilletBetweenCurves(curve1, curve2,
                        filletRadius*viewScale);
                }

                if (fillet == null)
                {
                    //it could fail because the radius is too big, so give it another chance
                    //with the minimum recommended radius
                    var minRadius = ReinfUtilitiesWrapper.GetBendDataAtIndex(reinfElem, barIndex).BendRadius*
                                    scalingFactor;
                    // The fallback radius is the bend radius times scalingFactor. A failure at any
                    // corner makes the whole call return null.
                    fillet = ReinfUtilitiesWrapper.ComputeFilletBetweenCurves(curve1, curve2, minRadius);

                    //create fillets, it can fail, e.g. for a duplicated point in the schedule, we use project points and refine points
                    //that caused the error
                    if (fillet == null)
                        return null;
                }

                // Insert(++k) places the fillet after curve1 and moves k onto it, so the next pair
                // starts at curve2. Example: [A, B, C] becomes [A, f, B, C], and the next pair is
                // B and C.
                ret.Insert(++k, fillet);
            }

            return ret;
        }

        /// <summary>
        ///     Scale the path of a bar with the given scaling transform. For geometries considered too short by Revit, a safe
        ///     length is given.
        ///     It is important to apply the same rigid transforms (rotations, translations) to all the curves. In this way, the
        ///     original relative positions are kept while the scale transform is applied, otherwise, for instance in arc curves
        ///     original reference Frame, we would have to calculate the relative distance to the arc center. It is much simpler to
        ///     keep original transformation and then scale.
        /// </summary>
        /// <param name="barCurves"></param>
        /// <param name="scalingTrf"></param>
        /// <param name="scaledCurves"></param>
        /// <param name="shortestCurveTolerance"></param>
        private static void ScaleBarCurves(IList<Curve> barCurves, Transform scalingTrf,
            ref IList<Curve> scaledCurves, double shortestCurveTolerance)
        {
            bool shouldConnect = false; //keep track of the need to connect once added all scaled elements

            foreach (var curve in barCurves)
            {
                Curve scaledCurve = null;

                // Curves whose scaled length would fall under the tolerance are not scaled. They
                // are rebuilt at a fixed minimum size, and the chain is reconnected afterwards.
                if (ScaledCurveIsTooShort(curve, scalingTrf, shortestCurveTolerance))
                {
                    //the smallest possible geometry for Revit (model) has been used
                    var lineToScale = curve as Line;

                    if (lineToScale != null)
                    {
                        //it is line, it is considered too short, but we need to fit a precision inside the graphics when we drawn on Autocad
                        //let's scale to minimum Revit reccomended size - do not intersect with cell margins critical mark, use 90% of
                        //critical segment length then.
                        var startPointTf = scalingTrf.OfPoint(lineToScale.GetEndPoint(0));
                        // The line keeps its scaled start point and direction and gets 90% of the
                        // minimum segment length, e.g. 0.009 for a minimum of 0.01.
                        scaledCurve = Line.CreateBound(startPointTf,
                            startPointTf + lineToScale.Direction*DebugUtils.GetMinSegLength()*0.9);
                        shouldConnect = true;
                    }
                    else
                    {
                        //it is an arc
                        var arcToScale = curve as Arc;
                        if (arcToScale != null)
                        {
                            // The radius is chosen so the arc length equals the minimum segment
                            // length: radius = length / sweep, e.g. 0.01 over π/2 gives about
                            // 0.0064. The center is the unscaled one, and the reconnection below
                            // moves the arc.
                            var newRadius = DebugUtils.GetMinSegLength()/
                                            (arcToScale.GetEndParameter(1) - arcToScale.GetEndParameter(0));
                            //assuming paramterization between 0 and 2PI and meters
                            scaledCurve = Arc.Create(arcToScale.Center, newRadius, arcToScale.GetEndParameter(0),
                                arcToScale.GetEndParameter(1), arcToScale.XDirection, arcToScale.YDirection);
                            shouldConnect = true;
                        }
                    }
                }
                else
                {
                    scaledCurve = curve.TransformCurve(scalingTrf);
                }

                if (scaledCurve != null)
                {
                    scaledCurves.Add(scaledCurve);
                }
            }

            if (shouldConnect)
            {
                // Each curve is translated so its start meets the previous end; directions and
                // lengths stay as built.
                ConnectChainOfCurves(ref scaledCurves);
            }
        }

        /// <summary>
        ///     Check if the scaled length is really below the allowed tolerance.
        /// </summary>
        /// <param name="originalCurve"></param>
        /// <param name="scalingTrf"></param>
        /// <param name="shortestCurveTolerance"></param>
        /// <returns></returns>
        private static bool ScaledCurveIsTooShort(Curve originalCurve, Transform scalingTrf,
            double shortestCurveTolerance)
        {
            var line = originalCurve as Line;
            if (line != null)
            {
                var pointStart = scalingTrf.OfPoint(line.GetEndPoint(0));
                var pointEnd = scalingTrf.OfPoint(line.GetEndPoint(1));
                // Line length is measured after transforming both end points, so a non-uniform
                // scale is taken into account.
                return
                    shortestCurveTolerance.isStrictlyGreatherThan(pointStart.DistanceTo(pointEnd));
            }

            var arc = originalCurve as Arc;
            if (arc != null)
            {
                // Arc length is radius × scale × sweep, e.g. 0.1 × 0.5 × π/2 ≈ 0.079.
                double arcRadius = arc.Radius*scalingTrf.Scale;
                return
                    shortestCurveTolerance.isStrictlyGreatherThan(
                        arcRadius*(arc.GetEndParameter(1) - arc.GetEndParameter(0)));
            }

            // Curves other than lines and arcs are never reported as too short.
            return false;
        }

        /// <summary>
        ///     Calculates an scaling based on cell width and height of the table cell and the bar dimension.
        ///     This applies the same scaling to widht and height, then it should be the same for height or widht. With this
        ///     scaling, the size is kept (but rotated/translated, and canvas snapped to graphics).
        ///     If bar is a Hook-bar, uses a non uniforms scaling due to inconsistency between the Revit data of the hooks and the
        ///     actual shape.
        /// </summary>
        /// <param name="outlineToScale">Outline that wraps the curves of the bar that need to fit in the table</param>
        /// <param name="cellWidth"></param>
        /// <param name="cellHeight"></param>
        /// <param name="reinfElem"></param>
        /// <param name="barIndex"></param>
        /// <param name="barCurves"></param>
        /// <returns>Transformation</returns>
        private static Transform ComputeScalingTrf(Outline outlineToScale, double cellWidth, double cellHeight,
            Element reinfElem, int barIndex, IList<Curve> barCurves)
        {
            var hasHookAtStart = RebarUtils.hasHookAtStart(reinfElem, barIndex);
            var hasHookAtEnd = RebarUtils.hasHookAtEnd(reinfElem, barIndex);
            if (!ShouldScaleNonUniform(reinfElem, barIndex))
            {
                return GetUniformScalingTrf(outlineToScale, cellWidth, cellHeight);
            }

            return GetNonUniformScalingTrf(cellWidth, cellHeight, barCurves, hasHookAtStart, hasHookAtEnd);
        }

        /// <summary>
        ///     Computes a uniform scaling transform that allows the bar described by the outline to fit into the cell.
        /// </summary>
        /// <param name="outlineToScale">Outline that wraps curves in the bar</param>
        /// <param name="cellWidth"></param>
        /// <param name="cellHeight"></param>
        /// <returns></returns>
        private static Transform GetUniformScalingTrf(Outline outlineToScale, double cellWidth, double cellHeight)
        {
            //compute scaling
            var barHeight = outlineToScale.getHeightInXY();
            var barWidth = outlineToScale.getWidthInXY();
            // Taking the smaller ratio makes both extents fit, and a zero extent counts as 1.
            // Example: a bar 4 by 1 in a 2 by 2 cell gives min(0.5, 2) = 0.5.
            double maxScale = Math.Min(!MathUtils.AlmostEqual(barWidth, 0) ? cellWidth/barWidth : 1.0,
                !MathUtils.AlmostEqual(barHeight, 0) ? cellHeight/barHeight : 1.0);

            Transform scalingTrf = Transform.Identity;
            // ScaleBasis leaves the origin at zero, so the scaling is about the origin.
            scalingTrf = scalingTrf.ScaleBasis(maxScale);

            return scalingTrf;
        }

        /// <summary>
        ///     Computes a non uniform scaling transform that allows the bar described by the given curves to fit into the cell.
        ///     Hooks are not taken into account when estimanting the scaling, because the hidden information in RVT.
        /// </summary>
        /// <param name="cellWidth"></param>
        /// <param name="cellHeight"></param>
        /// <param name="barCurves"></param>
        /// <param name="hasHookAtStart"></param>
        /// <param name="hasHookAtEnd"></param>
        /// <returns></returns>
        private static Transform GetNonUniformScalingTrf(double cellWidth, double cellHeight, IList<Curve> barCurves,
            bool hasHookAtStart, bool hasHookAtEnd)
        {
            IList<Curve> curvesToRefit = new List<Curve>();
            for (var i = 0; i < barCurves.Count; i++)
            {
                // End lines that carry hooks, and all arcs, are left out of the measured extent.
                if (hasHookAtStart && i == 0)
                {
                    continue;
                }
                if (hasHookAtEnd && i == barCurves.Count - 1)
                {
                    continue;
                }

                var line = barCurves[i] as Line;
                if (line != null)
                {
                    curvesToRefit.Add(line);
                }
            }

            //Get the dimensions of the curves except hooks with line information, so this is the maximum length
            var curvesLinesOutline = MathUtils.GetCurvesOutline(curvesToRefit);

            //compute scaling factors
            var curvesWidth = curvesLinesOutline == null ? 0 : curvesLinesOutline.getWidthInXY();
            var curvesHeight = curvesLinesOutline == null ? 0 : curvesLinesOutline.getHeightInXY();

            double widthScaling = MathUtils.AlmostEqual(curvesWidth, 0) ? 1.0 : cellWidth/curvesWidth;
            double heightScaling = MathUtils.AlmostEqual(curvesHeight, 0) ? 1.0 : cellHeight/curvesHeight;

            //we cannot ensure the fitting because of hooks, but we can ensure the lines fits
            Transform scalingTrf = Transform.Identity;
            scalingTrf.BasisX = new XYZ(widthScaling, 0, 0);
            scalingTrf.BasisY = new XYZ(0, heightScaling, 0);

            return scalingTrf;
        }

        /// <summary>
        ///     Find whether the non uniform scaling is needed given a bar curves.
        /// </summary>
        /// <param name="reinforcementElement"></param>
        /// <param name="barPositionIndex"></param>
        /// <returns></returns>
        private static bool ShouldScaleNonUniform(Element reinforcementElement, int barPositionIndex)
        {
            if (reinforcementElement == null)
                return false;

            // let's try to infer whether it is a hook bar
            var rebarShape = reinforcementElement.Document.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinforcementElement, barPositionIndex)) as RebarShape;

            if (rebarShape == null)
                return false;

            // Order matters. Cranked shapes are excluded first, then straight shapes qualify, then
            // only planar, segment-defined shapes that are not stirrups and have only
            // perpendicular segments.
            if (rebarShape.HasCrankAtStart ||
                rebarShape.HasCrankAtEnd) //avoid cranked bars since are being tracked with specific scaling procedure
            {
                return false;
            }
            if (rebarShape.SimpleLine) //it is a straight bar, which should be scaled not anysotropically
            {
                return true;
            }

            //free form rebar non-bounded to family generate from calculus, so this bars will be very thin
            //volume based rebar should not be rescaled
            if (!(rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments) ||
                RebarUtils.Is3DReinforcement(reinforcementElement, barPositionIndex, true))
            {
                return false;
            }

            return rebarShape.RebarStyle != RebarStyle.StirrupTie && ReinfUtilitiesWrapper.HasOnlyPerpendicularSegments(rebarShape);
        }

        /// <summary>
        ///     Increase the length of small segments.
        ///     In Platform API, the minimum curve of a bar length is 3 mm... Hook bars allows length of zero (completely flat hook
        ///     regarding the main curve).
        ///     We need to enlarge the small segments after been scaled. By increasing the length of the first curve we would
        ///     distort
        ///     the shape, so we need to translated any following parallel curves (so no change in the direction and in lengths).
        /// </summary>
        private static void EnlargeSmallSegments(ref IList<Curve> scaledCurves, double viewScale)
        {
            bool shouldConnectElements = false;
            // A null list makes i < Count false, so nothing runs.
            for (var i = 0; i < scaledCurves?.Count; i++)
            {
                if (!(scaledCurves[i] is Line))
                {
                    continue;
                }
                var line = scaledCurves[i] as Line;

                //enlarge if needed
                var enlargedLine = EnlargeSegmentAtEnd(line, viewScale);
                if (enlargedLine == null)
                {
                    continue;
                }

                //if enlarged, need to trim the next parallel segment
                var lengthEnlarged = enlargedLine.ApproximateLength - scaledCurves[i].ApproximateLength;

                for (var k = i + 1; k < scaledCurves?.Count; k++)
                {
                    var nextLine = scaledCurves[k] as Line;
                    if (nextLine == null)
                    {
                        continue;
                    }
                    if (!MathUtils.IsParallelTo(nextLine.Direction, enlargedLine.Direction))
                    {
                        continue;
                    }
                    // A partner that would drop below the minimum segment length is skipped, and
                    // the search moves on to the next parallel line.
                    var nextCurveTrimmed = TrimSegmentAtStart(nextLine, lengthEnlarged);
                    if (nextCurveTrimmed == null)
                    {
                        continue;
                    }
                    scaledCurves[k] = nextCurveTrimmed;
                    break;
                }
                scaledCurves[i] = enlargedLine;
                shouldConnectElements = true;
            }

            if (!shouldConnectElements)
            {
                return;
            }

            ConnectChainOfCurves(ref scaledCurves);
        }

        /// <summary>
        ///     Shortens a curve at the beginning with a specific amount (or what is left of the segment after removing it).
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="amountToTrim"></param>
        /// <returns></returns>
        private static Line TrimSegmentAtStart(Line segment, double amountToTrim)
        {
            if (segment == null)
            {
                return null;
            }

            var tolerance = DebugUtils.GetMinSegLength();

            // Returns null if less than the minimum segment length would remain; otherwise the end
            // point is kept. Example: 0.05 trimmed by 0.015 keeps 0.035.
            if (tolerance.isStrictlyGreatherThan(segment.ApproximateLength - amountToTrim))
            {
                return null;
            }

            var endPoint = segment.GetEndPoint(1);
            var newStart = endPoint - segment.Direction*(segment.ApproximateLength - amountToTrim);
            return Line.CreateBound(newStart, endPoint);
        }

        /// <summary>
        ///     Enlarge the segment at the beginning with an equal amount as the remaining part of the segment.
        ///     Returns the curve enlarged
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="viewScale"></param>
        /// <returns>The enlarged curve</returns>
        private static Line EnlargeSegmentAtStart(Line segment, double viewScale)
        {
            if (segment == null)
            {
                return null;
            }

            var tolerance = DebugUtils.GetMinSegLength()*viewScale;

            // Lines already at least the minimum length times viewScale come back as the same
            // instance. Shorter ones are rebuilt to exactly that length, keeping the end point and
            // direction.
            if (tolerance.isLessOrAlmostEqualThan(segment.ApproximateLength))
            {
                return segment;
            }

            var endPoint = segment.GetEndPoint(1);
            var newstart = endPoint - segment.Direction*tolerance;
            return Line.CreateBound(newstart, endPoint);
        }

        /// <summary>
        ///     Enlarge the segment at the end with an equal amount as the remaining part of the segment.
        ///     Returns the curve enlarged
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="viewScale"></param>
        /// <returns>The enlarged curve</returns>
        private static Line EnlargeSegmentAtEnd(Line segment, double viewScale)
        {
            if (segment == null)
            {
                return null;
            }

            var tolerance = DebugUtils.GetMinSegLength()*viewScale;

            // Same rule as at the start, but here the start point and direction are kept.
            if (tolerance.isLessOrAlmostEqualThan(segment.ApproximateLength))
            {
                return segment;
            }

            var startPoint = segment.GetEndPoint(0);
            var newEnd = startPoint + segment.Direction*tolerance;
            return Line.CreateBound(startPoint, newEnd);
        }

        /// <summary>
        /// Translates each curve so its start meets the end of the already moved previous curve, so
        /// a shift carries on down the chain. Example: a previous end at (1,0,0) and a next start
        /// at (1.2,0,0) give a shift of (-0.2,0,0).
        /// </summary>
        private static void ConnectChainOfCurves(ref IList<Curve> scaledCurves)
        {
            for (var l = 1; l < scaledCurves.Count; l++)
            {
                var pointEndPrevCurve = scaledCurves[l - 1].GetEndPoint(1);
                var pointStartNextCurve = scaledCurves[l].GetEndPoint(0);

                if (pointEndPrevCurve.IsAlmostEqualTo(pointStartNextCurve))
                {
                    continue;
                }

                var connectingTrf = Transform.CreateTranslation(pointEndPrevCurve - pointStartNextCurve);
                scaledCurves[l] = scaledCurves[l].TransformCurve(connectingTrf);
            }
        }

        /// <summary>
        ///     Computes an outlines that contains all curves of a bar. If the shape is simple, ensures it is oriented according
        ///     width and height of the output outline (vertical or horizontal).
        /// </summary>
        /// <param name="reinforcementElement"></param>
        /// <param name="subElemIdx"></param>
        /// <param name="barCurves"></param>
        /// <param name="rebarShape"></param>
        /// <param name="cellWidth"></param>
        /// <param name="cellHeight"></param>
        /// <param name="rotAt90ToFitScheduleCell"></param>
        /// <returns></returns>
        private static Outline ComputeOrientedOutline(Element reinforcementElement, int subElemIdx,
            IList<Curve> barCurves, RebarShape rebarShape, double cellWidth, double cellHeight,
            out Transform rotAt90ToFitScheduleCell)
        {
            rotAt90ToFitScheduleCell = Transform.Identity;
            Outline barOutline = MathUtils.GetCurvesOutline(barCurves);

            // 3D and multiplanar bars keep their orientation and an identity transform.
            if (rebarShape != null &&
                !RebarUtils.Is3DReinforcement(reinforcementElement, subElemIdx, true))
            {
                // Bend bar appears in bent position and vertical at start (before 2015)
                var barOutlineHeight = barOutline.getHeightInXY();
                var barOutlineWidth = barOutline.getWidthInXY();
                // Planar bars taller than wide are turned 90° about the outline center, e.g. 1
                // wide and 3 tall becomes 3 wide and 1 tall. barCurves is rotated in place, and so
                // is the outline.
                if (barOutlineHeight.isStrictlyGreatherThan(barOutlineWidth))
                {
                    rotAt90ToFitScheduleCell = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI/2.0,
                        (barOutline.MinimumPoint + barOutline.MaximumPoint)/2.0);
                    for (var k = 0; k < barCurves.Count; k++)
                    {
                        barCurves[k] = barCurves[k].TransformCurve(rotAt90ToFitScheduleCell);
                    }
                    barOutline.Transform(rotAt90ToFitScheduleCell);
                }
            }
            // For any other bar except bend bar, it remains same.

            return barOutline;
        }

        /// <summary>
        ///     Alters Autocad representation of the arc, making it coincident with the original open ends. Autocad API has issues
        ///     with the reference frame origin of the arcs and the clockwise/counter-clockwise, so it could draw arcs in a
        ///     different position.
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="hasHookAtStart"></param>
        private static void adjustCurvesForArcBar(ref IList<Curve> curves, bool hasHookAtStart )
        {
            // The arc is the third curve when a start hook precedes it. If there is no arc at that
            // index, nothing changes.
            var index = hasHookAtStart ? 2 : 0;
            if (curves.Count <= index ||
                ( (curves[index] as Arc) == null))
            {
                return; //nothing to do arc (got rid of the hooks earlier in the method, so the original reference frame has been broken...)
            }

            var arc = curves[index] as Arc;

            var arcOrigin = arc.GetEndPoint(0);
            var endPointDir = (arc.GetEndPoint(1) - arcOrigin).Normalize();

            //if equal to X axis dir, no need to transform anything at all, all set!
            if (MathUtils.IsParallelTo(endPointDir, XYZ.BasisX))
            {
                return;
            }

            // Builds a frame at the arc start with X along the chord and Z along the arc normal.
            // The transform MathUtils.findTransformTo gives between this frame and the global axes
            // at the same point is applied to every curve.
            Transform originalArcRef = Transform.CreateTranslation(arcOrigin);
            originalArcRef.BasisX = endPointDir;
            originalArcRef.BasisY = endPointDir.CrossProduct(arc.Normal);
            originalArcRef.BasisZ = arc.Normal;

            Transform globalRef = Transform.CreateTranslation(arcOrigin);
            globalRef.BasisX = XYZ.BasisX;
            globalRef.BasisY = XYZ.BasisY;
            globalRef.BasisZ = XYZ.BasisZ;

            var goGlobal = MathUtils.findTransformTo(originalArcRef, globalRef);

            for (var j = 0; j < curves.Count; j++)
            {
                //Hooks are set to null if not needed
                if (curves[j] == null)
                {
                    continue;
                }

                curves[j] = curves[j].CreateTransformed(goGlobal);
            }
        }
    }
}
