/*
 * Builds the linear dimensions and text labels that measure rebar segments in a bending detail,
 * and hands each result to a BendingDetailAnnotationGeometryCollector. The two termination methods
 * handle a hook, multiplanar segment or crank at the start or end of the bar. When bars are not
 * shown as isometric and that termination is out of plane, they emit only a text label. Otherwise
 * they move the curves into a segment frame, build reference lines there, call
 * generateLinearDimension and map the graphics back.
 * generateLinearDimensionForSegNextToFakeSegOrCustomFillet emits one dimension per segment-length
 * constraint, ordered by getAllConstraintsAndTextsForSegNearFakeSeg, with reference lines from the
 * two getRefLine helpers. All methods read shared class state such as m_barDiameter, m_viewNorm,
 * m_dimType and m_curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using BendingDetails.Utils;

namespace BendingDetails
{
    partial class TextUtils
    {
        /// <summary>
        /// Measures the start-side termination of the bar: the first multiplanar segment, a start
        /// hook, or a start crank. The result is either a plain label or a dimension (or dimension
        /// text only, when justText is set). It is added to the collector under a category chosen
        /// from the termination kind.
        /// </summary>
        void generateLinearDimensionForCurvesOutsideOfBarPlaneAtStart(SegmentInfo currentSeg, bool keepTextOutside, bool justText, double dimOffsetFromSettings, bool addHalfOfDiameterToOffset, bool hookOverlappedWithSegment, bool isA3dBar, bool curvesAreScaled, bool isForCrankAtStart, ElementId refLinesGStyleId, BendingDetailAnnotationGeometryCollector collector)
        {
            // A multiplanar start segment always counts as out of plane. A start hook or crank
            // counts only when its termination line is perpendicular to the centerlines plane (the
            // true argument selects the start end).
            bool outOfPlaneAtStart = currentSeg.type == SegmentType.multiplanarStart || (currentSeg.type == SegmentType.hookAtStart && isBarTerminationLinePerpendicularToCenterlinesPlane(true)) || (isForCrankAtStart && isBarTerminationLinePerpendicularToCenterlinesPlane(true));
            // Without isometric display, an out-of-plane termination gets only a text label filed
            // as SegmentLabel, whatever its kind, and the method returns before any reference
            // lines are built.
            if (!m_show3dBarsAsIsometric && outOfPlaneAtStart)
            {
                IList<GeometryObject> geoms = new List<GeometryObject>();
                generateTextForOutOfPlaneCurve(currentSeg, ref geoms);
                collector.AppendLabel(m_doc, BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel, geoms);
                return;
            }
            IList<Curve> curves = new List<Curve>();
            // The identity value is replaced by the transform returned just below; it is also what
            // gets inverted later, so both must stay the same transform.
            Transform viewPlaneToSegmentIsometricTransform = Transform.Identity;
            {
                // The call returns the transform into the segment's isometric frame, the curves to
                // measure and the up direction; the true argument asks for the start termination.
                XYZ upDir;
                (viewPlaneToSegmentIsometricTransform, curves, upDir) = computeModeltoViewTransformForBarTerminationOutOfPlane(currentSeg, isForCrankAtStart, true, isA3dBar);

                // The curves are moved into the segment frame so that the reference lines and the
                // dimension line are computed there; the finished graphic is mapped back with the
                // inverse of the same transform.
                for (int ii = 0; ii < curves.Count; ii++)
                    curves[ii] = curves[ii].CreateTransformed(viewPlaneToSegmentIsometricTransform);

                // For a crank the segment number comes from currentSeg; otherwise segment 0 of the
                // returned curves is measured. The start and end reference lines differ only in
                // the bool flag. Invalid ids are passed where the other call sites pass the hook
                // ids.
                var refStart = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
                    isForCrankAtStart ? currentSeg.segmentNumber : 0,
                    true,
                    curves,
                    m_viewNorm,
                    m_barDiameter,
                    m_outOfPlaneBendDiameter,
                    ElementId.InvalidElementId,
                    ElementId.InvalidElementId) as Line;
                var refEnd = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
                    isForCrankAtStart ? currentSeg.segmentNumber : 0,
                    false,
                    curves,
                    m_viewNorm,
                    m_barDiameter,
                    m_outOfPlaneBendDiameter,
                    ElementId.InvalidElementId,
                    ElementId.InvalidElementId) as Line;

                // A 3D bar is offset along the frame's Y basis; a planar one along upDir. The same
                // direction is used for the collector's offset correction and for AppendDimension.
                var dimLineDir = isA3dBar ? viewPlaneToSegmentIsometricTransform.BasisY : upDir;
                // The category is picked in two steps. justText chooses the Label or the Dimension
                // family, and crank, start hook or anything else chooses Segment, Hook or
                // Multiplanar. For example, a hookAtStart with justText false gives HookDimension.
                var categ = justText 
                    ? (isForCrankAtStart ? BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel : currentSeg.type == SegmentType.hookAtStart ? BendingDetailAnnotationGeometryCollector.Categories.HookLabel : BendingDetailAnnotationGeometryCollector.Categories.MultiplanarLabel)
                    : (isForCrankAtStart ? BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension : currentSeg.type == SegmentType.hookAtStart ? BendingDetailAnnotationGeometryCollector.Categories.HookDimension : BendingDetailAnnotationGeometryCollector.Categories.MultiplanarDimension);
                IList<GeometryObject> allGraphics = new List<GeometryObject>();
                // The dimension runs along curve curveIdx for a crank and along curve 0 otherwise.
                // Transform.Identity is passed because the curves are already in the segment
                // frame.
                generateLinearDimension(refStart,
                                        refEnd,
                                        curves[isForCrankAtStart ? currentSeg.curveIdx : 0],
                                        currentSeg.content,
                                        currentSeg.alternateContent,
                                        collector.GetCorrectedLinearOffset(m_doc, categ, dimLineDir, dimOffsetFromSettings),
                                        addHalfOfDiameterToOffset,
                                        keepTextOutside,
                                        justText,
                                        upDir,
                                        Transform.Identity,
                                        refLinesGStyleId,
                                        ref allGraphics);
                // The list stays empty when a reference line is null, or when creating the
                // dimension failed and reference display is off.
                if (allGraphics.Count > 0)
                {
                    // The first graphic is returned from the segment frame to the view frame; only
                    // this one entry is transformed here.
                    BendingDetailInternals.TransformGNode(viewPlaneToSegmentIsometricTransform.Inverse, allGraphics[0]);
                    // note: this is more of a hack: the hook text is moved above the line because it has the first C from "Hook" bellow it.
                    if (!isA3dBar)
                    {
                        // Only for an almost closed stirrup/tie contour and text-only output is
                        // the label slid along the first bar curve.
                        if (m_almostClosedContour && (m_rebarShape.RebarStyle == RebarStyle.StirrupTie) && justText)
                        {
                            if (curvesAreScaled)
                            {
                                // The text moves by the vector from the curve's midpoint
                                // (normalized parameter 0.5) to the point at GetHookTextRatio().
                                // For example, a ratio of 0.2 on a 10-unit straight curve moves
                                // the text 3 units toward the curve start.
                                var first = m_curves[0].Evaluate(0.5, true);
                                var wanted = m_curves[0].Evaluate(DebugUtils.GetHookTextRatio(), true);
                                var vec = (wanted - first);
                                 
                                BendingDetailInternals.MoveTextWithVec(vec, true, allGraphics[0]);
                            }
                            else
                            {
                                // When the curves are not scaled, the text is placed at the end of
                                // m_curves[0] at parameter 0, its start.
                                BendingDetailInternals.MoveTextAtTheEndOfLine(m_curves[0] as Line, 0, allGraphics[0]);
                            }
                        }
                    }
                    // Labels and dimensions go to separate collector calls; dimensions are also
                    // filed by their offset direction.
                    if (justText)
                        collector.AppendLabel(m_doc, categ, allGraphics);
                    else
                        collector.AppendDimension(categ, dimLineDir, allGraphics);
                }
            }
        }

        /// <summary>
        /// The end-side twin of the start method. It also treats a multiplanar connector as out of
        /// plane, measures segment 1 and curve 2 of the returned curves (crank cases below), and
        /// slides hook text along the last bar curve toward its end.
        /// </summary>
        void generateLinearDimensionForCurvesOutsideOfBarPlaneAtEnd(SegmentInfo currentSeg, bool keepTextOutside, bool justText, double dimOffsetFromSettings, bool addHalfOfDiameterToOffset, bool hookOverlappedWithSegment, bool isA3dBar, bool curvesAreScaled, bool isForCrankAtEnd, ElementId refLinesGStyleId, BendingDetailAnnotationGeometryCollector collector)
        {
            // Both multiplanarEnd and multiplanarConnector count as out of plane unconditionally;
            // an end hook or end crank counts only when its termination line is perpendicular to
            // the centerlines plane (false selects the end).
            bool outOfPlaneAtEnd = currentSeg.type == SegmentType.multiplanarEnd || currentSeg.type == SegmentType.multiplanarConnector || (currentSeg.type == SegmentType.hookAtEnd && isBarTerminationLinePerpendicularToCenterlinesPlane(false)) || (isForCrankAtEnd && isBarTerminationLinePerpendicularToCenterlinesPlane(false));
            // As at the start, an out-of-plane end without isometric display gets only a
            // SegmentLabel text, and the method returns early.
            if (!m_show3dBarsAsIsometric && outOfPlaneAtEnd)
            {
                IList<GeometryObject> geoms = new List<GeometryObject>();
                generateTextForOutOfPlaneCurve(currentSeg, ref geoms);
                collector.AppendLabel(m_doc, BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel, geoms);
                return;
            }
            IList<Curve> curves = new List<Curve>();
            Transform viewPlaneToSegmentIsometricTransform = Transform.Identity;
            {
                // The false argument asks for the end termination's frame, curves and up
                // direction.
                XYZ upDir;
                (viewPlaneToSegmentIsometricTransform, curves, upDir) = computeModeltoViewTransformForBarTerminationOutOfPlane(currentSeg, isForCrankAtEnd, false, isA3dBar);

                // The curves are moved into the segment frame; the inverse of this same transform
                // is applied to the result.
                for (int ii = 0; ii < curves.Count; ii++)
                    curves[ii] = curves[ii].CreateTransformed(viewPlaneToSegmentIsometricTransform);

                // Index choice: a crank on the last curve of m_curves measures segment 2; any
                // other case measures segment 1. The matching dimension curve below is 4 or 2. The
                // start and end reference lines use the same index.
                var refStart = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
                    isForCrankAtEnd ? (currentSeg.curveIdx == m_curves.Count - 1 ? 2 : 1) : 1,
                    true,
                    curves,
                    m_viewNorm,
                    m_barDiameter,
                    m_outOfPlaneBendDiameter,
                    ElementId.InvalidElementId,
                    ElementId.InvalidElementId) as Line;
                var refEnd = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
                    isForCrankAtEnd ? (currentSeg.curveIdx == m_curves.Count - 1 ? 2 : 1) : 1,
                    false,
                    curves,
                    m_viewNorm,
                    m_barDiameter,
                    m_outOfPlaneBendDiameter,
                    ElementId.InvalidElementId,
                    ElementId.InvalidElementId) as Line;

                // A 3D bar is offset along the frame's Y basis, otherwise along upDir, as at the
                // start.
                var dimLineDir = isA3dBar ? viewPlaneToSegmentIsometricTransform.BasisY : upDir;

                // Same category table as at the start, with hookAtEnd selecting the Hook
                // categories.
                var categ = justText
                    ? (isForCrankAtEnd ? BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel : currentSeg.type == SegmentType.hookAtEnd ? BendingDetailAnnotationGeometryCollector.Categories.HookLabel : BendingDetailAnnotationGeometryCollector.Categories.MultiplanarLabel)
                    : (isForCrankAtEnd ? BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension : currentSeg.type == SegmentType.hookAtEnd ? BendingDetailAnnotationGeometryCollector.Categories.HookDimension : BendingDetailAnnotationGeometryCollector.Categories.MultiplanarDimension);
                IList<GeometryObject> allGraphics = new List<GeometryObject>();
                // The dimension line is curve 4 for a crank on the last curve, and curve 2
                // otherwise, matching the segment index chosen for the references.
                generateLinearDimension(refStart,
                                        refEnd,
                                        curves[isForCrankAtEnd ? (currentSeg.curveIdx == m_curves.Count - 1 ? 4 : 2) : 2],
                                        currentSeg.content,
                                        currentSeg.alternateContent,
                                        collector.GetCorrectedLinearOffset(m_doc, categ, dimLineDir, dimOffsetFromSettings),
                                        addHalfOfDiameterToOffset,
                                        keepTextOutside,
                                        justText,
                                        upDir,
                                        Transform.Identity,
                                        refLinesGStyleId,
                                        ref allGraphics);
                // Nothing to transform or collect when no graphic was produced.
                if (allGraphics.Count == 0)
                    return;
                // The first graphic is returned from the segment frame to the view frame.
                BendingDetailInternals.TransformGNode(viewPlaneToSegmentIsometricTransform.Inverse, allGraphics[0]);
                if (!isA3dBar)
                {
                    // note: this is more of a hack: the hook text is moved above the line because it has the first C from "Hook" bellow it.
                    if (m_almostClosedContour && (m_rebarShape.RebarStyle == RebarStyle.StirrupTie) && justText)
                    {
                        // The text is slid along the last bar curve, mirroring the start case.
                        if (curvesAreScaled)
                        {
                            // The ratio is mirrored as 1 - ratio. A ratio of 0.2 targets parameter
                            // 0.8, so on a 10-unit straight curve the text moves 3 units toward
                            // the curve end.
                            var first = m_curves[m_curves.Count - 1].Evaluate(0.5, true);
                            var wanted = m_curves[m_curves.Count - 1].Evaluate(1.0 - DebugUtils.GetHookTextRatio(), true);
                            var vec = (wanted - first);

                            BendingDetailInternals.MoveTextWithVec(vec, true, allGraphics[0]);
                        }
                        else
                        {
                            // When the curves are not scaled, the text is placed at parameter 1,
                            // the end of the last curve.
                            BendingDetailInternals.MoveTextAtTheEndOfLine(m_curves[m_curves.Count - 1] as Line, 1, allGraphics[0]);
                        }
                    }
                }
                // Labels and dimensions are collected separately, as at the start.
                if (justText)
                    collector.AppendLabel(m_doc, categ, allGraphics);
                else
                    collector.AppendDimension(categ, dimLineDir, allGraphics);
            }
        }

        /// <summary>
        /// Builds one text object for a segment that can't be dimensioned in the view. It uses the
        /// segment's content, direction and up vector, is centered horizontally and bottom-aligned,
        /// and is lifted above the segment position by the dimension type's text-to-line distance.
        /// </summary>
        void generateTextForOutOfPlaneCurve(SegmentInfo currentSeg, ref IList<GeometryObject> allGraphics)
        {
            string font;
            double textSize;
            Color textColor;
            ElementId textTypeElemId;
            // The text properties are read from m_dimType, so the label matches the dimension
            // text.
            getTextproperties(out textTypeElemId, out font, out textSize, out textColor, m_dimType);

            Parameter param = m_dimType.GetParameter(ParameterTypeId.TextDistToLine);
            // The distance is in sheet units and is converted to model units by dividing by
            // m_modelToSheetScale; for example 0.01 at a scale of 0.02 gives 0.5. A missing
            // parameter gives no lift.
            double extraOffset = param == null ? 0.0 : param.AsDouble() * (1.0 / m_modelToSheetScale);

            var pos = currentSeg.position + currentSeg.upDirection * extraOffset;
            var geom = BendingDetailInternals.CreateTextGeometryObject(
                currentSeg.content,
                m_doc,
                textTypeElemId,
                font,
                textSize,
                textColor,
                m_modelToSheetScale,
                pos,
                currentSeg.baseDirection,
                currentSeg.upDirection,
                HorizontalTextAlignment.Center,
                VerticalTextAlignment.Bottom);
            // When no text object is created the list stays unchanged; the callers still pass it
            // to AppendLabel.
            if (geom != null)
            {
                allGraphics.Add(geom);
            }
        }

        /// <summary>
        /// Dimensions a segment that has a fake segment or custom fillet next to it. Each
        /// segment-length constraint on the matching shape segment gets one dimension. Constraints
        /// are processed from smallest to largest value, and each later one is stacked one text
        /// height farther out. In text-only mode only the first constraint is emitted.
        /// </summary>
        void generateLinearDimensionForSegNextToFakeSegOrCustomFillet(
            IList<SegmentInfo> allSegments, 
            int ii, 
            int segNumberForReferences,
            IList<Curve> centerlinesInSamePlane, 
            Transform segmentIsometric2ViewPlane, 
            double segmentLengthDimensionsOffsetFromSettings, 
            bool addHalfOfDiameterToOffset, 
            bool keepTextOutside, 
            bool justText,
            ElementId refLinesGStyleId,
            BendingDetailAnnotationGeometryCollector collector)
        {
            // Each tuple holds the constraint, its value and its two formatted texts, sorted by
            // ascending value; an empty list means nothing is drawn.
            IList<Tuple<RebarShapeConstraintSegmentLength, double, string, string> > lengthConsWithValues = getAllConstraintsAndTextsForSegNearFakeSeg(allSegments[ii].segmentNumber);

            // Declared outside the loop, so once set it applies to every later constraint. It is
            // only set in the single-constraint Exterior case below.
            double offsetForNonLastConstraints = 0.0;
            for (int kk = 0; kk < lengthConsWithValues.Count; kk++)
            {
                Line refStart = null;
                Line refEnd = null;

                // A fake segment or fillet before this one is only considered when it is at index
                // 1 or later; otherwise the regular reference from ReinfUtilitiesWrapper is used.
                if (ii - 1 > 0 && (allSegments[ii - 1].type == SegmentType.fakeSegment || allSegments[ii - 1].type == SegmentType.customFillet))
                {
                    // Reference type index 0 is the constraint's start end; a fake segment is
                    // handled via its arc radius, a custom fillet via the fillet helper.
                    if (allSegments[ii - 1].type == SegmentType.fakeSegment)
                        refStart = getRefLineForSegNextToFakeSeg(allSegments, ii, true, allSegments[ii].upDirection, lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(0));
                    else
                        refStart = getRefLineForSegNextToCustomFillet(allSegments, ii, segNumberForReferences, centerlinesInSamePlane, true, allSegments[ii].upDirection, lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(0));

                    // special case: the start segment is custom fillet and the distance constraitn is for the total distance of the segment
                    if (lengthConsWithValues.Count == 1 && lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(0) == RebarShapeSegmentEndReferenceType.Exterior)
                    {
                        // The neighbour's text is computed with the last real segment number,
                        // skipping a trailing end hook. Only whether its content is non-null
                        // matters here: that decides the extra offset.
                        var info = allSegments[ii - 1];
                        computeTextString(ref info, (allSegments[allSegments.Count - 1].type == SegmentType.hookAtEnd ? allSegments[allSegments.Count - 2].segmentNumber : allSegments[allSegments.Count - 1].segmentNumber));
                        if (info.content != null) // this check should always be true
                        {
                            // For example, a settings offset of 0.5, bar diameter 0.1 and
                            // addHalfOfDiameterToOffset give 0.55, so curOffset later becomes
                            // 1.05.
                            offsetForNonLastConstraints = segmentLengthDimensionsOffsetFromSettings + (addHalfOfDiameterToOffset ? m_barDiameter / 2.0 : 0.0);
                        }
                    }
                }
                // when the constraint is not SegmentStart for the fillet adjacent to this segment then we take the 
                // constraint from the regular segment adjacent to the fillet
                else
                    refStart = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(segNumberForReferences, true/*start*/, centerlinesInSamePlane, m_centerlinesPlaneNormal, m_barDiameter, m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;

                // A following fake segment or fillet is considered only when it is not the last
                // entry of allSegments.
                if (ii + 1 < allSegments.Count - 1 && (allSegments[ii + 1].type == SegmentType.fakeSegment || allSegments[ii + 1].type == SegmentType.customFillet))
                {
                    // Reference type index 1 is the constraint's end end.
                    if (allSegments[ii + 1].type == SegmentType.fakeSegment)
                        refEnd = getRefLineForSegNextToFakeSeg(allSegments, ii, false, allSegments[ii].upDirection, lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(1));
                    else
                        refEnd = getRefLineForSegNextToCustomFillet(allSegments, ii, segNumberForReferences, centerlinesInSamePlane, false, allSegments[ii].upDirection, lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(1));

                    // special case: the start segment is custom fillet and the distance constraitn is for the total distance of the segment
                    if (lengthConsWithValues.Count == 1 && lengthConsWithValues[kk].Item1.GetSegmentEndReferenceType(1) == RebarShapeSegmentEndReferenceType.Exterior)
                    {
                        // Same special case as at the start, checked against the segment after
                        // this one.
                        var info = allSegments[ii + 1];
                        computeTextString(ref info, (allSegments[allSegments.Count - 1].type == SegmentType.hookAtEnd ? allSegments[allSegments.Count - 2].segmentNumber : allSegments[allSegments.Count - 1].segmentNumber));
                        if (info.content != null) // this check should always be true
                        {
                            offsetForNonLastConstraints = segmentLengthDimensionsOffsetFromSettings + (addHalfOfDiameterToOffset ? m_barDiameter / 2.0 : 0.0);
                        }
                    }
                }
                // when the constraint is not SegmentStart for the fillet adjacent to this segment then we take the 
                // constraint from the regular segment adjacent to the fillet
                else
                    refEnd = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(segNumberForReferences, false /*end*/, centerlinesInSamePlane, m_centerlinesPlaneNormal, m_barDiameter, m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;

                // Example: settings offset 0.5, no extra offset, and text height plus gap 0.3. The
                // third constraint (kk = 2) lands at 0.5 + 2 × 0.3 = 1.1.
                double curOffset = segmentLengthDimensionsOffsetFromSettings + offsetForNonLastConstraints;
                if (kk != 0)
                    curOffset += kk * getTextHeightPlusOffset();  // special case: constraints that do not have segment ends as references to a fillet will have the text constraint expanded from the first one
                // Both categories are shared by label and dimension output for these segments.
                var categ = justText ? BendingDetailAnnotationGeometryCollector.Categories.NextToFakeOrCustomFillterLabel : BendingDetailAnnotationGeometryCollector.Categories.NextToFakeOrCustomFillterDimension;
                var textStart = lengthConsWithValues[kk].Item3;
                var textEnd = lengthConsWithValues[kk].Item4;
                // With alternate units placed to the right, both texts are merged into one string.
                // For example, "A" and "B" become "A B" with an empty second text.
                if (m_dimType != null && textEnd != "" && m_dimType.AlternateUnits == AlternateUnits.Right)
                {
                    textStart += " " + textEnd;
                    textEnd = "";
                }
                IList<GeometryObject> allGraphics = new List<GeometryObject>();
                // segmentIsometric2ViewPlane is passed so that generateLinearDimension builds the
                // dimension in the view plane and maps the graphic back.
                generateLinearDimension(refStart,
                                        refEnd,
                                        allSegments[ii].curve,
                                        textStart,
                                        textEnd,
                                        collector.GetCorrectedLinearOffset(m_doc, categ, allSegments[ii].upDirection, curOffset),
                                        addHalfOfDiameterToOffset,
                                        keepTextOutside,
                                        justText,
                                        allSegments[ii].upDirection,
                                        segmentIsometric2ViewPlane,
                                        refLinesGStyleId,
                                        ref allGraphics);
                if (justText)
                    collector.AppendLabel(m_doc, categ, allGraphics);
                else
                    collector.AppendDimension(categ, allSegments[ii].upDirection, allGraphics);
                // Text-only output stops after the first, smallest-valued constraint.
                if (justText)
                    break;
            }
        }

        /// <summary>
        /// Builds a short reference line across the bar at one end of segment ii, perpendicular to
        /// its tangent in the centerlines plane. A Straight reference sits at the segment endpoint;
        /// any other type is pushed outward past the neighbouring arc.
        /// </summary>
        Line getRefLineForSegNextToFakeSeg(IList<SegmentInfo> allSegments, int ii, bool bAtStart, XYZ offsetDir, RebarShapeSegmentEndReferenceType refType)
        {
            // Normalized parameter 0 is the segment start and 1 is its end.
            var der = allSegments[ii].curve.ComputeDerivatives((!bAtStart ? 1.0 : 0.0), true);
            var pos = der.Origin;
            // At the start the tangent is reversed, so it always points away from the segment.
            var outwardTangent = (der.BasisX * (bAtStart ? -1 : 1)).Normalize();
            var lnDir = outwardTangent.CrossProduct(m_centerlinesPlaneNormal).Normalize();
            // lnDir is made to point toward offsetDir. The line is built from +lnDir to -lnDir, so
            // its Direction is opposite to offsetDir. generateLinearDimension's sign and
            // translation still move the dimension toward offsetDir.
            if (MathUtils.isLessOrAlmostEqualThan(lnDir.DotProduct(offsetDir), 0.0))
                lnDir *= -1.0;
            var actualBarDiameter = m_barDiameter;
            // The line length is the bar diameter, but at least 1.1 × short-curve tolerance × view
            // scale. For example, tolerance 0.002 and scale 100 give a threshold of 0.2 and a
            // length of 0.22.
            if (MathUtils.isLessOrAlmostEqualThan(actualBarDiameter, m_doc.Application.ShortCurveTolerance * m_view.Scale))
                actualBarDiameter = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
            if (refType == RebarShapeSegmentEndReferenceType.Straight)
            {
                return Line.CreateBound(pos + lnDir * actualBarDiameter / 2.0, pos - lnDir * actualBarDiameter / 2.0);
            }
            // offset the position with the corresponding fillet radius and half of dimater
            var offsetForReference = ((allSegments[bAtStart ? ii - 1 : ii + 1].curve as Arc).Radius);
            pos = pos + outwardTangent * offsetForReference + outwardTangent * m_barDiameter / 2.0;
            return Line.CreateBound(pos + lnDir * actualBarDiameter / 2.0, pos - lnDir * actualBarDiameter / 2.0);
        }

        /// <summary>
        /// Same construction as the fake-segment helper for a Straight reference. For any other
        /// type it returns the regular reference line of segNumberForReferences, and offsetDir is
        /// then not used.
        /// </summary>
        Line getRefLineForSegNextToCustomFillet(IList<SegmentInfo> allSegments, int ii, int segNumberForReferences, IList<Curve> centerlinesInSamePlane, bool bAtStart, XYZ offsetDir, RebarShapeSegmentEndReferenceType refType)
        {
            // Normalized parameter 0 is the segment start and 1 is its end.
            var der = allSegments[ii].curve.ComputeDerivatives((!bAtStart ? 1.0 : 0.0), true);
            var pos = der.Origin;
            var outwardTangent = (der.BasisX * (bAtStart ? -1 : 1)).Normalize();
            var lnDir = outwardTangent.CrossProduct(m_centerlinesPlaneNormal).Normalize();
            // lnDir is oriented toward offsetDir, so the resulting Direction points away from it,
            // as in the fake-segment helper.
            if (MathUtils.isLessOrAlmostEqualThan(lnDir.DotProduct(offsetDir), 0.0))
                lnDir *= -1.0;
            var actualBarDiameter = m_barDiameter;
            if (MathUtils.isLessOrAlmostEqualThan(actualBarDiameter, m_doc.Application.ShortCurveTolerance * m_view.Scale))
                actualBarDiameter = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
            if (refType == RebarShapeSegmentEndReferenceType.Straight)
            {
                return Line.CreateBound(pos + lnDir * actualBarDiameter / 2.0, pos - lnDir * actualBarDiameter / 2.0);
            }

            // this is the regular line reference which extends along the fillet
            return ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(segNumberForReferences, bAtStart/*start*/, centerlinesInSamePlane, m_centerlinesPlaneNormal, m_barDiameter, m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;
        }

        /// <summary>
        /// Collects every segment-length constraint of the shape segment that matches the detail
        /// segment number. Each one is paired with its value read from the first subelement and its
        /// formatted texts, and kept sorted by ascending value.
        /// </summary>
        IList<Tuple<RebarShapeConstraintSegmentLength, double, string, string>> getAllConstraintsAndTextsForSegNearFakeSeg(int segmentNumber)
        {
            IList<Tuple<RebarShapeConstraintSegmentLength, double, string, string>> returnValues = new List<Tuple<RebarShapeConstraintSegmentLength, double, string, string>>();

            int actualSegNumber = segmentNumber;
            // With a start crank, the detail numbering is two ahead of the shape definition; for
            // example, detail segment 3 maps to shape segment 1.
            if (m_crankAtStart != ElementId.InvalidElementId)
                actualSegNumber = segmentNumber - 2;

            RebarShapeDefinitionBySegments rsds = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
            // A shape not defined by segments, or an index out of range, gives an empty list.
            if (rsds == null || actualSegNumber < 0 || actualSegNumber >= rsds.NumberOfSegments)
                return returnValues;
            
            if (isMultiplanarDuplicateWithConnectorAtStart())
            {
                // The index is mirrored. With 5 shape segments, index 1 becomes 3.
                actualSegNumber = rsds.NumberOfSegments - actualSegNumber - 1;
            }

            var segment = rsds.GetSegment(actualSegNumber);
            if (segment == null)
                return returnValues;

            var cons = segment.GetConstraints();
            foreach (var cn in cons)
            {
                RebarShapeConstraintSegmentLength lengthCons = cn as RebarShapeConstraintSegmentLength;
                if (lengthCons == null)
                    continue;

                ElementId paramId = lengthCons.GetParamId();
                // The value is read through the first subelement only, so m_subElems must hold at
                // least one entry.
                var element = m_doc.GetElement(m_subElems[0].ElementId);
                double lengthConsValue = (ReinfUtilitiesWrapper.GetParameterValueAtIndex(
                    element,
                    RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, element),
                    paramId) as DoubleParameterValue).Value;

                string textStart = ""; // first text
                string textEnd = ""; // second text is the alternative measure units (case when document has both)
                getParameterValueFormated(out textStart, out textEnd, paramId, false /*double the value*/, false /*half the value*/, false /*radius symbol*/, false /*diameter symbol*/);

                // now order by length values
                bool bInsertedInList = false;
                // Insertion sort: the new entry goes before the first entry whose value is greater
                // or almost equal. For example, 10 and 30 plus 20 give 10, 20, 30, and a second 20
                // is placed before the existing 20.
                for (int ll = 0; ll < returnValues.Count; ll++)
                {
                    if (MathUtils.isGreaterThanOrAlmostEqual(returnValues[ll].Item2, lengthConsValue)) // the smaller ones go first
                    {
                        var pair = new Tuple<RebarShapeConstraintSegmentLength, double, string, string>(lengthCons, lengthConsValue, textStart, textEnd);
                        returnValues.Insert(ll, pair);
                        bInsertedInList = true;
                        break;
                    }
                }
                if (!bInsertedInList)
                {
                    returnValues.Add(new Tuple<RebarShapeConstraintSegmentLength, double, string, string>(lengthCons, lengthConsValue, textStart, textEnd));
                }
            }
            return returnValues;
        }

        /// <summary>
        /// refStart and refEnd are added as referneces (display must be set before calling the method; geometry should be in model coordinates)
        /// </summary>
        void generateLinearDimension(Line refStart, Line refEnd, Curve dimLine, string content, string contentAlternateUnits, double dimOffset, bool addHalfOfDiameterToOffset, bool keepTextOutside, bool justText, XYZ upDir, Transform segmentIsometric2ViewPlane, ElementId refLinesGStyleId, ref IList<GeometryObject>allGraphics)
        {
            // Without both references nothing is added to allGraphics.
            if (refStart == null || refEnd == null)
                return;
            IList<Line> references = new List<Line>();
            // The copies are in view-plane coordinates. refStart itself stays in the caller's
            // frame for the sign and offset direction below.
            references.Add(refStart.CreateTransformed(segmentIsometric2ViewPlane) as Line);
            references.Add(refEnd.CreateTransformed(segmentIsometric2ViewPlane) as Line);

            // The sign makes the translation along refStart.Direction point toward upDir. For
            // example, a Direction opposite to upDir gives -1, and -1 × Direction points along
            // upDir.
            int distSign = upDir.DotProduct(refStart.Direction) > 0 ? 1: -1;
            // Example: dimOffset 0.5, bar diameter 0.1 with addHalfOfDiameterToOffset, and sign -1
            // give -0.55.
            var distOffset = distSign * (dimOffset + (addHalfOfDiameterToOffset ? m_barDiameter/2.0 : 0.0));
            // special case: compensate for the text offset
            if (!keepTextOutside)
            {
                // at the end nothing changes
                // at the start, the text is near the dimension line and we do the compensateion ONLY IF the side of the dimension lines was changed (text orientation is to inside)
                if ((!justText) && isDimesionTextOrientedToInside(((dimLine as Line).Direction.Normalize()), upDir))
                {
                    // The extra shift is one text height plus gap, in the same sign as the offset.
                    distOffset += getTextHeightPlusOffset() * distSign;
                }
            }
            // The dimension line is moved along the start reference direction, then mapped into
            // the view plane like the references.
            var myTr = Transform.CreateTranslation(refStart.Direction.Normalize() * distOffset);
            Line dimLineOffset = dimLine.CreateTransformed(myTr) as Line;
            dimLineOffset = MathUtils.TransformCurve(dimLineOffset, segmentIsometric2ViewPlane) as Line;

            IList<string> segments = new List<string>();
            segments.Add(content);

            GeometryObject newDimensionGraphic = null;
            try
            {
                // A creation failure of this exception type is treated as no dimension; reference
                // lines can still be added below.
                newDimensionGraphic = BendingDetailInternals.CreateLinearDimension(m_view, m_dimType, references, dimLineOffset, segments);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                newDimensionGraphic = null;
            }
            if (newDimensionGraphic != null)
            {
                // If the transform reversed the reference direction, the sign is flipped, so the
                // text side passed on still matches the offset side.
                if (MathUtils.isStrictlyLessThan(refStart.Direction.DotProduct(references[0].Direction), 0.0))
                    distSign *= -1;
                BendingDetailInternals.AlterDimensionGraphics(keepTextOutside||justText, false, dimLineOffset, references[0].Direction.Normalize() * distSign, content, contentAlternateUnits, m_doc, m_modelToSheetScale,
                justText, newDimensionGraphic);

                // The graphic is returned to the caller's frame, undoing
                // segmentIsometric2ViewPlane.
                BendingDetailInternals.TransformGNode( segmentIsometric2ViewPlane.Inverse, newDimensionGraphic);
                allGraphics.Add(newDimensionGraphic);
            }
            // The view-plane reference copies are shown with the given style, mapped back, and
            // appended after the dimension, or first when no dimension was created.
            if (m_showRefsForSegmentLengths)
            {
                references[0].Visibility = Visibility.Visible;
                references[0].SetGraphicsStyleId(refLinesGStyleId);
                references[1].Visibility = Visibility.Visible;
                references[1].SetGraphicsStyleId(refLinesGStyleId);
                BendingDetailInternals.TransformGNode( segmentIsometric2ViewPlane.Inverse, references[0]);
                BendingDetailInternals.TransformGNode( segmentIsometric2ViewPlane.Inverse, references[1]);
                allGraphics.Add(references[0]);
                allGraphics.Add(references[1]);
            } 
        }

        // determine if the text is to be placed above the line towards the shape 'inside'
        // dimLineRadNirection is expected to be a vec in view plane
        bool isDimesionTextOrientedToInside(XYZ dimLineDir, XYZ outsideDirection)
        {
            XYZ textDir = null;
            XYZ viewNorm = m_viewNorm;
            XYZ viewYdir = m_viewYdir;
            // Starting text direction: the view normal crossed with the dimension line direction,
            // before any flip.
            textDir = m_viewNorm.CrossProduct(dimLineDir);

            XYZ dimLineDir2d = MathUtils.vecDecompose(dimLineDir, viewNorm); // project in the plane passing through origin to handle also "dimLine" text
            XYZ textDir2d = MathUtils.vecDecompose(textDir, viewNorm);
            // A dimension line parallel to the view Y axis is handled with the TextAlignment
            // parameter; every other direction uses the view Y component.
            bool bIsHorizontalText = MathUtils.IsParallelTo(dimLineDir2d, viewYdir);
            if (bIsHorizontalText)
            {
                double xCoord = textDir2d.DotProduct(m_viewXdir);
                var param = m_dimType.GetParameter(ParameterTypeId.TextAlignment);
                int value = param == null ? 1 : param.AsInteger();
                // For values 2, 4 or 5, textDir ends on the positive view-X side. For any other
                // value, including 1 when the parameter is missing, it ends on the negative side.
                switch (value)
                {
                    case 2:
                    case 4:
                    case 5:
                        if (xCoord < 0.0) // text to the left of the dimension line
                            textDir *= -1.0;
                        break;
                    default:
                        if (xCoord > 0.0) // text to the right of the dimension line
                            textDir *= -1.0;
                        break;
                }

            }
            else
            {
                // Off the Y axis, textDir is made to point to positive view Y.
                double yCoord = textDir2d.DotProduct(viewYdir);
                if (yCoord < 0.0) // text bellow the dimension line
                    textDir *= -1.0;
            }

            // A text direction against outsideDirection means the text faces inside the shape.
            if (textDir.DotProduct(outsideDirection) < 0.0)
            {
                return true;
            }
            return false;
        }
    }
}
