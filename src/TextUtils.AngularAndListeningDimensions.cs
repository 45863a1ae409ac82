/*
 * Builds bending-detail annotations for a rebar shape in a view: angular dimensions between
 * consecutive straight segments, length dimensions for every segment, and listening dimensions
 * that measure between two shape edges along a fixed direction. The geometry always comes from the
 * first sub element. The other sub elements are only compared with it to choose the "varies" text.
 * Each dimension asks the shared collector for a corrected offset first and is then appended to
 * it, so later dimensions can be placed around earlier ones. The static computeDimensions builds a
 * TextUtils and runs the segment pass; the listening pass runs at its end only when enabled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Utils;
using ReinforcementUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BendingDetails
{
    /// <summary>
    /// Utilitary methods to create dimensions and texts on the 
    /// RebarShape family instance
    /// </summary>
    partial class TextUtils
    {
        /// <summary>
        /// Adjusts the two extremes of a curve to satisfy the Revit creation requirements (not too 
        /// small).
        /// </summary>
        /// <param name="pntStart">The start of the curve</param>
        /// <param name="pntEnd">The end of the curve</param>
        private void adjustPointToBeOutsideOfShortCurveTolerance(XYZ pntStart, ref XYZ pntEnd)
        {
            // The short curve tolerance is in model units, so it is scaled by the view scale. For
            // example, with scale 50 the minimum is 50 times the tolerance. A shorter curve keeps
            // its start and direction, and its end moves to 110% of that minimum (55 times the
            // tolerance) so it clears the limit with a margin.
            double minLength = m_view.Scale * m_doc.Application.ShortCurveTolerance;
            if (MathUtils.isStrictlyLessThan(pntStart.DistanceTo(pntEnd), minLength))
            {
                var dirEnd = (pntEnd - pntStart).Normalize();
                double lenEnd = minLength + minLength / 10.0;
                pntEnd = pntStart + dirEnd * lenEnd;
            }
        }

        /// <summary>
        /// Compute all dimensions for angular dimensions of the curve.
        /// It analyzes also the case the curve is represented by two too separated focii.
        /// </summary>
        private void computeAngularDimensionsInternal(AngularDimOptions angularDimOptions, BendingDetailAnnotationGeometryCollector collector)
        {
            // Only the first sub element supplies the dimensioned geometry. The others are read
            // later only to detect a varying angle.
            var subElem = m_doc.GetElement(m_subElems[0].ElementId);
            var subElemKey = RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, subElem);
            // Free-form bars kept straight have no bends, so they get no angular dimensions.
            if (RebarUtils.isRebarFreeFormKeepStraight(subElem))
                return;

            var allSegments = computeAllSegments(subElem, subElemKey, false);
            // The loop stops one short of the end because each index is paired with a following
            // segment.
            for (int idx = 0; idx < allSegments.Count - 1; idx++)
            {
                ComputeOneSegmentAngularDimension(allSegments, idx, angularDimOptions, collector);
            }
        }

        /// <summary>
        /// This computes the angular dimension for a single segment index as
        /// formatted by computeAllSegments.  
        /// Note that if idx is a hook at start or a crank at start segment, it is expected that idx+1
        /// is the segment for the rest of that bar.
        /// </summary>
        private void ComputeOneSegmentAngularDimension(IList<SegmentInfo> allSegments, int segIdx, 
            AngularDimOptions angularDimOptions, BendingDetailAnnotationGeometryCollector collector)
        {
            // A valid pair needs segIdx and at least segIdx + 1 inside the list.
            if (segIdx < 0 || segIdx >= allSegments.Count || segIdx + 1 >= allSegments.Count)
                return;

            // Skip this special spot-elevation-dimensioned case.
            if (angularDimOptions.m_idxUnfolded - 1 == segIdx
                || (angularDimOptions.m_idxUnfolded == 0 && segIdx == 0))
                return;

            // The angle is measured against the next segment. If that segment is a custom fillet,
            // the one after it is used instead, so the fillet sits between the two legs.
            int idxDimPrimaryCurve = segIdx + 1;
            if (allSegments[segIdx + 1].type == SegmentType.customFillet)
            {
                idxDimPrimaryCurve = segIdx + 2;
            }

            if (allSegments[segIdx].curve as Arc != null)
            {
                return; // Don't try to dimension arcs or custom fillets...
            }

            // Hook angles are dimensioned only when the hook option is on and values are shown
            // rather than parameter names.
            bool dimHooksAsParam = angularDimOptions.m_dimHooks && !m_showParametersName;
            // If either side of the pair is a hook, the hook option must be on. Outside isometric
            // display, the hook must also lie in the centerlines plane; the boolean picks the
            // start or end termination.
            if (allSegments[segIdx].type == SegmentType.hookAtStart || allSegments[idxDimPrimaryCurve].type == SegmentType.hookAtEnd)
            {
                if(!dimHooksAsParam)
                    return;
                if(!m_show3dBarsAsIsometric && !isBarTerminationInCenterlinesPlane(allSegments[segIdx].type == SegmentType.hookAtStart))
                    return;
            }

            // A crank at start covers the pair beginning at index 0 or 1. A crank at end covers a
            // primary curve in the last two positions. For example, with 6 segments those
            // positions are indices 5 and 4.
            bool isCrankAtStart = m_crankAtStart != ElementId.InvalidElementId && (segIdx == 0 || segIdx == 1);
            bool isCranckAtEnd = m_crankAtEnd != ElementId.InvalidElementId && (idxDimPrimaryCurve == allSegments.Count - 1 || idxDimPrimaryCurve == allSegments.Count - 2);
            bool dimCranksAsParam = angularDimOptions.m_dimCranks && !m_showParametersName;
            if (isCrankAtStart || isCranckAtEnd)
            {
                if (!dimCranksAsParam)
                    return;
                if(!m_show3dBarsAsIsometric && !isBarTerminationInCenterlinesPlane(isCrankAtStart))
                    return;
            }

            // Multiplanar start, end and connector pieces are out of the drawing plane, so they
            // are dimensioned only in isometric display.
            if (allSegments[segIdx].type == SegmentType.multiplanarStart || allSegments[idxDimPrimaryCurve].type == SegmentType.multiplanarStart ||
                allSegments[idxDimPrimaryCurve].type == SegmentType.multiplanarEnd || allSegments[idxDimPrimaryCurve].type == SegmentType.multiplanarConnector)
            {
                if (!m_show3dBarsAsIsometric)
                    return;
            }

            // An out-of-plane multiplanar segment is dimensioned only against an end hook, and
            // only when hooks are dimensioned.
            if (allSegments[segIdx].type == SegmentType.segmentOtherMultiplanar &&
                !((allSegments[idxDimPrimaryCurve].type == SegmentType.hookAtEnd) && dimHooksAsParam))
                return;

            Line thisLine = allSegments[segIdx].curve as Line; //this line is definitely not an arc
            Line nextLine = allSegments[idxDimPrimaryCurve].curve as Line;//this also will never be an arc

            // The bend arc of this corner sits in m_curves just before the primary segment's
            // curve. Index 0 is excluded, and no arc there means there is no bend to dimension.
            int idxEndCurve = allSegments[idxDimPrimaryCurve].curveIdx - 1;
            Arc arcAtVertex = (idxEndCurve > 0 && idxEndCurve < m_curves.Count) ? m_curves[idxEndCurve] as Arc : null;
            if (arcAtVertex == null)
                return;

            if (thisLine == null || nextLine == null)
                return; // spiral rebar

            // do the dimension
            if (MathUtils.IsParallelTo(thisLine.Direction, nextLine.Direction))
            {
                return; // skip parallel
            }
            // Right angles are hidden only when values are shown. With parameter names, a 90
            // degree angle still gets its label.
            if (!m_showParametersName && angularDimOptions.m_hide90DegreeDims && 
                MathUtils.IsOrthogonalTo(thisLine.Direction, nextLine.Direction))
            {
                return; // skip 90 degree
            }

            string dimParamName = "";
            if (m_showParametersName)
            {
                // The name is looked up from the segment right after segIdx, even when the primary
                // curve was moved past a fillet.
                dimParamName = getAngularParamName(allSegments[segIdx + 1].segmentNumber);
                if (dimParamName == "")//It could be that no parameter name is available
                {
                    // No parameter here. Return so we don't mistakenly add a dimension...
                    return;
                }
            }

            // project curves to be sure they intersect
            var thisLineInf = Line.CreateUnbound(thisLine.Origin, thisLine.Direction);
            var nextLineInf = Line.CreateUnbound(nextLine.Origin, nextLine.Direction);

            // The legs stop where the bend begins, so their unbounded extensions are intersected
            // to find the theoretical corner. Anything other than exactly one point means there is
            // no corner.
            IntersectionResultArray iResults;
            thisLineInf.Intersect(nextLineInf, out iResults);
            if (iResults == null || iResults.Size != 1)
                return; // curves does not intersect

            XYZ p0 = null;
            XYZ p1 = null;
            XYZ vertex = null;
            #region Angular Dimension

            // The constraint is created in the chosen branch and handed to the collector again
            // when the dimension is appended.
            OffsetConstraintBase offsetConstraint = null;

            // When measuring inside, the dimension arc is centered on the corner and placed on the
            // bend side.
            if (angularDimOptions.m_measureInside)
            {
                XYZ intersectZ = iResults[0].XYZPoint;
                // This is the midpoint of the bend's chord, not the arc's geometric center. It
                // gives the direction from the corner into the bend.
                XYZ arcCenter = (arcAtVertex.GetEndPoint(0) + arcAtVertex.GetEndPoint(1)) / 2.0;
                // The angle between the legs is pi minus the bend sweep. For example, a 90 degree
                // bend (sweep pi/2) gives pi/2.
                double missingAngle = Math.Abs(Math.PI - (arcAtVertex.GetEndParameter(1) - arcAtVertex.GetEndParameter(0)));
                double chordDistance = arcAtVertex.GetEndPoint(0).DistanceTo(arcAtVertex.GetEndPoint(1)) / 2.0;
                // This is the distance from the chord midpoint to the corner. For a 90 degree bend
                // with half chord h, tan(pi/4) = 1, so the distance is h.
                double distArccenterToIntersection = chordDistance / Math.Tan(missingAngle / 2.0);
                double offsetCorrection = distArccenterToIntersection + angularDimOptions.m_dimArcOffset;
                // The dimension arc has length radius × missingAngle. Dividing by the angle gives
                // a radius whose arc is 10% longer than the scaled short curve tolerance. For
                // example, at pi/2 the radius is 1.1 × tolerance × scale / 1.571.
                double minOffsetCorrection = m_doc.Application.ShortCurveTolerance * 1.1 * m_view.Scale / missingAngle;
                offsetCorrection = Math.Max(minOffsetCorrection, offsetCorrection);

                // The difference of the two leg directions points across the corner. The
                // constraint is given the negated amount by which the wanted offset exceeds the
                // minimum.
                XYZ OffsetCorrectionDirection = (nextLine.Direction - thisLine.Direction).Normalize();
                offsetConstraint = collector.CreateAngleOffsetConstraint(BendingDetailAnnotationGeometryCollector.Categories.AngularDimension, OffsetCorrectionDirection, -(offsetCorrection - minOffsetCorrection));
                double correctedAngularOffset = collector.GetCorrectedAngularOffset(m_doc, offsetConstraint, OffsetCorrectionDirection, offsetCorrection);
                // The offset is clamped to at least 0.001 so the arc radius is never zero or
                // negative.
                correctedAngularOffset = Math.Max(0.001, correctedAngularOffset);

                // The arc's middle point is on the circle of that radius around the corner, toward
                // the chord midpoint.
                vertex = intersectZ + correctedAngularOffset * (arcCenter - intersectZ).Normalize();//this stuff is about the offset of the arc.
                var arc = Arc.Create(intersectZ, correctedAngularOffset, 0.0, 2.0 * Math.PI, arcAtVertex.XDirection, 
                    arcAtVertex.YDirection);//drawing a full circle to find an intersection
                // An unbounded line crosses the full circle twice. The crossing closest to the
                // bend start is kept as p0.
                thisLineInf.Intersect(arc, out iResults);
                double dist = double.MaxValue;
                for (int resultIdx = 0; resultIdx < iResults.Size; resultIdx++)
                {
                    XYZ p0Test = iResults[resultIdx].XYZPoint;
                    double distTest = p0Test.DistanceTo(arcAtVertex.GetEndPoint(0));
                    if (MathUtils.isStrictlyLessThan(distTest, dist))
                    {
                        p0 = p0Test; // save p0 as close as possible to arc start
                        dist = distTest;
                    }
                }
                if (p0 == null)
                    return;
                // Likewise, the crossing on the next leg closest to the bend end becomes p1.
                nextLineInf.Intersect(arc, out iResults);
                dist = double.MaxValue;
                for (int resultIdx = 0; resultIdx < iResults.Size; resultIdx++)
                {
                    XYZ p1Test = iResults[resultIdx].XYZPoint;
                    double distTest = p1Test.DistanceTo(arcAtVertex.GetEndPoint(1));
                    if (MathUtils.isStrictlyLessThan(distTest, dist))
                    {
                        p1 = p1Test; // save p1 as close as possible to arc end
                        dist = distTest;
                    }
                }
                if (p1 == null)
                    return;

            }
            else
            {
                XYZ intersectZ = iResults[0].XYZPoint;
                // In this branch the configured arc offset is the radius. A zero offset becomes
                // 0.001 so the arc can still be built.
                double chordDistance = MathUtils.AlmostEqual(angularDimOptions.m_dimArcOffset, 0.0) ? 0.001 : angularDimOptions.m_dimArcOffset;//makes sure there's SOME offset
                double missingAngle = Math.Abs(thisLine.Direction.AngleTo(nextLine.Direction));
                // Parallel directions would give a zero angle and a division by zero below, so pi
                // is used instead.
                if (MathUtils.AlmostEqual(missingAngle, 0.0))//if you're measuring outside of the bar, you end up getting a missing angle of 0.
                    missingAngle = Math.PI;
                double minOffsetCorrection = m_doc.Application.ShortCurveTolerance * 1.1 * m_view.Scale / missingAngle;
                double offsetCorrection = Math.Max(minOffsetCorrection, chordDistance);//takes the greater one

                // The sum of the leg directions is the outside bisector. For example, with
                // directions (1,0,0) and (0,1,0) it is (0.707,0.707,0). The signs then put p0 at
                // corner + r(1,0,0) and p1 at corner + r(0,1,0). The vertex lies along the
                // bisector at the same radius r.
                XYZ OffsetCorrectionDirection = (nextLine.Direction + thisLine.Direction).Normalize();
                offsetConstraint = collector.CreateAngleOffsetConstraint(BendingDetailAnnotationGeometryCollector.Categories.AngularDimension, OffsetCorrectionDirection, -(offsetCorrection - minOffsetCorrection));
                double correctedAngularOffset = collector.GetCorrectedAngularOffset(m_doc, offsetConstraint, OffsetCorrectionDirection, offsetCorrection);
                correctedAngularOffset = Math.Max(0.001, correctedAngularOffset);

                p0 = intersectZ + thisLine.Direction * Math.Sign(OffsetCorrectionDirection.DotProduct(thisLine.Direction)) * correctedAngularOffset;
                p1 = intersectZ + nextLine.Direction * Math.Sign(OffsetCorrectionDirection.DotProduct(nextLine.Direction)) * correctedAngularOffset;
                vertex = intersectZ + OffsetCorrectionDirection * correctedAngularOffset;

            }

            // All three points are at the corrected offset from the corner, so the arc is centered
            // on the corner.
            var arcDimLine = Arc.Create(p0, p1, vertex);
            // When text may go inside and it would face the inside, the arc is offset by the text
            // height plus spacing along its normal.
            if (!angularDimOptions.m_keepTextOutside)
            {
                XYZ dir01 = (p1 - p0).Normalize();
                XYZ dirVerto = (vertex - arcDimLine.Center).Normalize();
                if (isDimesionTextOrientedToInside(dir01, dirVerto))
                {
                    arcDimLine = arcDimLine.CreateOffset(getTextHeightPlusOffset(), arcDimLine.Normal.Normalize()) as Arc;
                }
            }

            string text = "";
            if (!m_showParametersName)
            {
                // The reference angle comes from the first sub element. Each other sub element
                // reads the lines on both sides of the same bend index. Any mismatch sets the
                // varies text. Missing or non-line geometry abandons the whole dimension.
                double refAngularSize = thisLine.Direction.AngleTo(nextLine.Direction);
                bool refAngularSizeVaries = false;
                for (int i = 1; i < m_subElems.Count; i++)
                {
                    Element subElementN = m_doc.GetElement(m_subElems[i].ElementId);
                    var curves = ReinfUtilitiesWrapper.GetTransformedCenterlineCurvesAtIndex(subElementN, false, false, default(RVTReinforcementFilletingOptions), MultiplanarOption.IncludeOnlyPlanarCurves, RebarUtils.getValidSubelementKey(m_subElems[i].SubelementKey, subElementN)); 
                    if (idxEndCurve - 1 < 0 || curves.Count <= idxEndCurve + 1)
                        return;
                    var thisLineN = curves[idxEndCurve - 1] as Line;
                    var nextLineN = curves[idxEndCurve + 1] as Line;
                    if (thisLineN == null || nextLineN == null)
                        return; // spiral rebar
                    double curAngularSize = thisLineN.Direction.AngleTo(nextLineN.Direction);
                    if (!MathUtils.AlmostEqual(refAngularSize, curAngularSize))
                    {
                        refAngularSizeVaries = true;
                        break;
                    }
                }
                // When every sub element shares the angle, the text stays empty.
                text = refAngularSizeVaries ? m_variesText : "";
            }
            else
            {
                text = dimParamName;
            }
            var angularDim = ReinforcementUtilities.BendingDetailInternals.CreateAngularDimension(m_view, m_dimType, arcDimLine, thisLine, nextLine, text);
            // The text side is taken from the direction running from the arc center to the arc's
            // midpoint.
            ReinforcementUtilities.BendingDetailInternals.AlterDimensionGraphics(angularDimOptions.m_keepTextOutside, false, arcDimLine, arcDimLine.Evaluate(0.5, true) - arcDimLine.Center, "", "", m_doc, m_modelToSheetScale, false, angularDim);

            // The dimension is stored under the same constraint that produced its offset.
            collector.AppendDimension(BendingDetailAnnotationGeometryCollector.Categories.AngularDimension, null, offsetConstraint, angularDim);

            #endregion
        }

        /// <summary>
        /// Find segment number from the associated rebar shape parameter (if any) 
        /// and return it as a string
        /// </summary>
        private string getAngularParamName(int segmentNumber)
        {
            // Angle parameters exist only on shapes defined by segments. Any other definition
            // yields an empty name.
            RebarShapeDefinitionBySegments rebarShapeDefBySegs = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
            if(rebarShapeDefBySegs == null)
                return "";

            if (segmentNumber < 0 || segmentNumber >= rebarShapeDefBySegs.NumberOfSegments)
                return "";
            var segment = rebarShapeDefBySegs.GetSegment(segmentNumber);
            var constraints = segment.GetConstraints();
            // Only the first angle-from-fixed-direction constraint counts. Its parameter element's
            // name is returned, or an empty string if that element is not found.
            foreach (var constraint in constraints)
            {
                RebarShapeConstraintAngleFromFixedDir constraintAngleFromFixedDir = constraint as RebarShapeConstraintAngleFromFixedDir;
                if (constraintAngleFromFixedDir == null)
                    continue;

                var eId = constraintAngleFromFixedDir.GetParamId();
                Element e = m_doc.GetElement(eId);
                return e != null ? e.Name : "";
            }

            return "";
        }

        /// <summary>
        /// Compute all dimensions of one curve of one sub element of the RebarShape using values of the sub element given index
        /// </summary>
        public static void computeDimensions(IList<ReinfSubelement> subElems, Document doc, ElementId viewId, BarData barData,
            DimensionType dimType, string variesText, bool showParametersName,
            bool show3dBarsAsIsometric, bool showMinimumMaximum, SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
        {
            // Only segment length dimensions and listening dimensions are produced from this
            // entry; angular dimensions are not.
            TextUtils utils = new TextUtils(subElems, doc, viewId, barData,
            dimType, variesText, showParametersName,
            show3dBarsAsIsometric, showMinimumMaximum);
            utils.computeSegDimensionsInternal(dimOptions, collector);
        }

        /// <summary>
        /// Compute the segment dimensions for all segments as formatted by computeAllSegments,
        /// then the listening dimensions if they are enabled.
        /// </summary>
        private void computeSegDimensionsInternal(SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
        {
            if (m_subElems.Count == 0 || m_doc == null || m_rebarShape == null)
                return;

            var subElem = m_doc.GetElement(m_subElems[0].ElementId);
            var subElemKey = RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, subElem);
            var allSegments = computeAllSegments(subElem, subElemKey, false);

            // The multiplanar duplicate check is made once and shared by every segment's
            // dimension.
            bool mergedPlanarDuplicate = isMultiplanarDuplicateWithConnectorAtStart();

            int idxSegParallelToCenterlines = -1;
            for (int idx = 0; idx < allSegments.Count; idx++)
            {
                var segInfo = allSegments[idx];
                // it can happen that the centerlines are parallel to a none-centerlines. 
                // Here we find a segment parallel to the centerlines and check if we need to add its dimension
                if (segInfo.type == SegmentType.segmentParallToCenterlines)
                {
                    // A segment parallel to the centerlines is deferred so its dimension is placed
                    // after all the others. If several occur, only the last index is kept.
                    idxSegParallelToCenterlines = idx;
                    continue;
                }

                computeOneSegmentDimension(allSegments, idx, mergedPlanarDuplicate, dimOptions, collector);
            } 

            // test that we need to add one for the parallel to centerlines segment
            if (idxSegParallelToCenterlines != -1)
            {
                computeOneSegmentDimension(allSegments, idxSegParallelToCenterlines, mergedPlanarDuplicate, dimOptions, collector);
            }

            if (dimOptions.m_otherDimsEnabled)
            {
                // Listening dimensions come last, after every segment length dimension has been
                // given to the collector.
                generateListeningDimensions(allSegments, dimOptions, collector);
            }
        }

        /// <summary>
        /// For each listening dimension of the shape, finds its start and end segments, builds
        /// reference lines at both ends and a dimension line in the non-isometric frame, and then
        /// moves them back to the view's frame to generate the dimension.
        /// </summary>
        private void generateListeningDimensions(IList<SegmentInfo> allSegments, SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
        {
            // listening dimensions are only supported for shapes defined by segments
            RebarShapeDefinitionBySegments rebarShapeDefBySegs = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
            if(rebarShapeDefBySegs == null)
                return;

            var listeningDims = ReinfUtilitiesWrapper.GetListeningDimensionInfos(m_rebarShape);
            if(listeningDims == null || listeningDims.Count == 0)
                return;

            // we need the centerlines on 2D but keeping the actual plane of the bar
            var centerlinesNonIsometric = getCenterlinesWithBarTerminationInSamePlane (m_curves, m_centerlinesPlaneNormal, m_hookAtStart, m_hookAtEnd, m_crankAtStart, m_crankAtEnd, m_rebarShape.GetMultiplanarDefinition());
            // The inverse of the isometric transform flattens each centerline back into the bar's
            // own plane, where the shape's listening data applies.
            Transform trfIsometric = dimOptions.m_isometricTransformation.Inverse; // we need it to go from isometric to default plane
            IList<Curve> notIsometricCurves = new List<Curve>();
            foreach (var curve in centerlinesNonIsometric)
            {
                notIsometricCurves.Add(curve.CreateTransformed(trfIsometric));
            }

            foreach (var listeningDim in listeningDims)
            {
                int fromIdx = -1;
                int toIdx = -1;

                for (int idx = 0; idx < allSegments.Count; idx++)
                {
                    // With a crank at start, segment numbers run two higher than the shape's edge
                    // ids. For example, segment 3 matches edge 1. Only plain segments can match.
                    int realSegmentNumber = m_crankAtStart != ElementId.InvalidElementId ? allSegments[idx].segmentNumber - 2 : allSegments[idx].segmentNumber;
                    if (allSegments[idx].type == SegmentType.segment && realSegmentNumber == listeningDim.edgeIdAtStart)
                        fromIdx = idx;
                    if (allSegments[idx].type == SegmentType.segment && realSegmentNumber == listeningDim.edgeIdAtEnd)
                        toIdx = idx;
                    if (fromIdx != -1 && toIdx != -1)
                        break;
                }

                // A listening dimension whose edges are not both found is silently skipped.
                if (fromIdx != -1 && toIdx != -1)
                {
                    var segStart = allSegments[fromIdx];
                    var segEnd = allSegments[toIdx];

                    // The shape's direction is mapped into the view. It is turned 90 degrees about
                    // the view normal when the detail is rotated to fit a schedule cell. dimNormal
                    // is perpendicular to it in the view plane.
                    XYZ dir = dimOptions.m_familyToViewTrf.OfVector(listeningDim.dimDir);
                    if (!dimOptions.m_rotAt90ToFitScheduleCell.IsIdentity)
                    {
                        Transform lRot = Transform.CreateRotation(m_viewNorm, Math.PI / 2.0);
                        dir = lRot.OfVector(dir);
                    }
                    XYZ dimNormal = dir.CrossProduct(m_viewNorm).Normalize();

                    // An id of -1 means that end is not at a vertex. The start then uses curve end
                    // 0 and the end uses curve end 1; otherwise the stored reference on the edge
                    // is used.
                    int offsetAtStartVertex = listeningDim.vertexIdAtStart == -1 ? 0 : listeningDim.refOnEgdeAtStart;
                    int offsetAtEndVertex = listeningDim.vertexIdAtEnd == -1 ? 1 : listeningDim.refOnEgdeAtEnd;

                    // With a hook at start, the segment number is raised by one before the
                    // centerline lookup, which doubles it.
                    Line refLineAtStart = GetReferenceLineForListeningDimension(m_hookAtStart != ElementId.InvalidElementId ? segStart.segmentNumber + 1 : segStart.segmentNumber, true, offsetAtStartVertex, dimNormal, listeningDim, notIsometricCurves);
                    Line refLineAtEnd = GetReferenceLineForListeningDimension(m_hookAtStart != ElementId.InvalidElementId ? segEnd.segmentNumber + 1 : segEnd.segmentNumber, false, offsetAtEndVertex, dimNormal, listeningDim, notIsometricCurves);

                    // The unbounded copies let projections land beyond the short reference lines.
                    var refLineAtStartInfinite = Line.CreateUnbound(refLineAtStart.GetEndPoint(0), refLineAtStart.Direction);
                    var refLineAtEndInfinite = Line.CreateUnbound(refLineAtEnd.GetEndPoint(0), refLineAtEnd.Direction);

                    var startSegCurveFamily = segStart.curve.CreateTransformed(trfIsometric);
                    var endSegCurveFamily = segEnd.curve.CreateTransformed(trfIsometric);

                    // At normalized parameter 0.5, BasisX is the tangent at each segment's middle.
                    var startSegCurveTransform = startSegCurveFamily.ComputeDerivatives(0.5, true);
                    var endSegCurveTransform = endSegCurveFamily.ComputeDerivatives(0.5, true);

                    // Each segment's chosen endpoint is projected onto the opposite reference
                    // line. project0 lies on the end reference and project1 on the start
                    // reference.
                    var resultRefAtEnd = refLineAtEndInfinite.Project(startSegCurveFamily.GetEndPoint(offsetAtStartVertex));
                    var resultRefAtStart = refLineAtStartInfinite.Project(endSegCurveFamily.GetEndPoint(offsetAtEndVertex));
                    if (resultRefAtStart != null && resultRefAtEnd != null)
                    {
                        var project0 = resultRefAtEnd.XYZPoint;
                        var project1 = resultRefAtStart.XYZPoint;

                        Line lin = null;
                        // When both segments run along dimNormal, the projection parameter is
                        // compared with the end segment's parameter range. Outside that range, the
                        // dimension line goes through the start endpoint; inside it, through the
                        // end endpoint.
                        if (MathUtils.IsParallelTo(dimNormal, startSegCurveTransform.BasisX) && MathUtils.IsParallelTo(dimNormal, endSegCurveTransform.BasisX))
                        {
                            if(MathUtils.isStrictlyLessThan(resultRefAtEnd.Parameter, endSegCurveFamily.GetEndParameter(0)) || MathUtils.isStrictlyGreatherThan(resultRefAtEnd.Parameter, endSegCurveFamily.GetEndParameter(1)))
                            {
                                lin = Line.CreateUnbound(startSegCurveFamily.GetEndPoint(offsetAtStartVertex), (project0 - startSegCurveFamily.GetEndPoint(offsetAtStartVertex)).Normalize());
                            }
                            else
                            {
                                lin = Line.CreateUnbound(endSegCurveFamily.GetEndPoint(offsetAtEndVertex), (project1 - endSegCurveFamily.GetEndPoint(offsetAtEndVertex)).Normalize());
                            }
                        }
                        else
                        {
                            // pTest is the start segment's midpoint moved along its up direction.
                            // sign0 and sign1 tell which side of the start tangent pTest and
                            // project1 fall on, seen along the view normal. The same side selects
                            // the line through the end endpoint.
                            XYZ pTest = (startSegCurveFamily.GetEndPoint(0) + startSegCurveFamily.GetEndPoint(1)) / 2.0 + segStart.upDirection;
                            int sign0 = Math.Sign(startSegCurveTransform.BasisX.Normalize().CrossProduct((pTest - startSegCurveFamily.GetEndPoint(0)).Normalize()).DotProduct(m_viewNorm));

                            int sign1 = Math.Sign(startSegCurveTransform.BasisX.Normalize().CrossProduct((project1 - startSegCurveFamily.GetEndPoint(0)).Normalize()).DotProduct(m_viewNorm));

                            if (sign1 == sign0)
                                lin = Line.CreateUnbound(endSegCurveFamily.GetEndPoint(offsetAtEndVertex), (project1 - endSegCurveFamily.GetEndPoint(offsetAtEndVertex)).Normalize());
                            else
                                lin = Line.CreateUnbound(startSegCurveFamily.GetEndPoint(offsetAtStartVertex), (project0 - startSegCurveFamily.GetEndPoint(offsetAtStartVertex)).Normalize());
                        }
                        string content="";
                        string alternateContent="";
                        // The text is the formatted value of the listening dimension's parameter.
                        getParameterValueFormated(out content, out alternateContent, listeningDim.paramId, false, false, false, false);

                        XYZ segUpDir = null;
                        // segUpDir points from the center of the whole centerline outline toward
                        // the dimension line. It is the side on which the dimension is stacked.
                        var segOutline = MathUtils.GetCurvesOutline(notIsometricCurves, m_view);
                        var projectOnRef = lin.Project((segOutline.MinimumPoint + segOutline.MaximumPoint)/ 2.0 ).XYZPoint;
                        segUpDir = (projectOnRef - (segOutline.MinimumPoint + segOutline.MaximumPoint)/ 2.0).Normalize();

                        // Inverting the inverse gives back the isometric transform, so the lines
                        // return to the view's frame.
                        Transform trfToFamily = trfIsometric.Inverse;
                        refLineAtStart = refLineAtStart.CreateTransformed(trfToFamily) as Line;
                        refLineAtEnd = refLineAtEnd.CreateTransformed(trfToFamily) as Line;
                        lin = lin.CreateTransformed(trfToFamily) as Line;

                        if (refLineAtStart == null || refLineAtEnd == null || lin == null)
                            continue;

                        double offset = dimOptions.m_segmentLengthDimensionsOffset;
                        // If any plain segment between the two edges has an up direction leaning
                        // toward segUpDir, the offset grows once by a text height plus spacing,
                        // however many such segments there are.
                        for (int i = fromIdx; i < toIdx; i++)
                        {
                            if (allSegments[i].type == SegmentType.segment && 
                                !MathUtils.isLessOrAlmostEqualThan(allSegments[i].upDirection.DotProduct(segUpDir), 0.0))
                            {
                                 offset += getTextHeightPlusOffset();
                                break;
                            }
                        }
                        IList<GeometryObject> textGeom = new List<GeometryObject>();
                        var category = BendingDetailAnnotationGeometryCollector.Categories.ListeningDimension;
                        // The collector adjusts the offset for this category and side before the
                        // geometry is generated and stored.
                        generateLinearDimension(refLineAtStart, refLineAtEnd, lin, content, alternateContent, collector.GetCorrectedLinearOffset(m_doc, category, segUpDir, offset),
                            false, dimOptions.m_keepTextOutside, false, segUpDir, trfIsometric, dimOptions.m_refLinesGStyleId, ref textGeom);
                        collector.AppendDimension(category, segUpDir, textGeom.ToArray());
                    }
                }
            }
        }

        private Line GetReferenceLineForListeningDimension(int segmentNumber, bool segmentAtStart, int segEnd, 
            XYZ refDir, ListeningDimensionInfo dimInfo, IList<Curve> centerlinesNonIsometric)
        {
            // Centerlines alternate with bends, so segment n is centerline 2n. For example,
            // segment 2 is centerline 4. A missing entry or a non-line there gives null.
            int centerlineIndex = 2 * segmentNumber;
            if (centerlineIndex < 0 || centerlineIndex >= centerlinesNonIsometric.Count || !(centerlinesNonIsometric[centerlineIndex] is Line))
                return null;

            // special case: the start or end of the bar is not a vertex, we simply return the corresponding centerline
            if ((dimInfo.vertexIdAtStart == -1 && segmentAtStart) || (dimInfo.vertexIdAtEnd == -1 && !segmentAtStart))
            {
                // At a non-vertex end, the centerline is moved half a bar diameter toward the
                // segment's exterior, so it marks the bar's outer face.
                var exteriorDir = getSegExteriorDir(centerlinesNonIsometric, segmentNumber, segEnd == 1);
                return centerlinesNonIsometric[centerlineIndex].CreateTransformed(Transform.CreateTranslation(exteriorDir * (m_barDiameter / 2.0))) as Line;
            }

            Line baseLine = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(segmentNumber, segEnd == 0, centerlinesNonIsometric,
                m_view.ViewDirection, m_barDiameter, m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;
            // The base line is rotated about its midpoint in the view plane until it lies along
            // refDir.
            var angle = baseLine.Direction.AngleOnPlaneTo(refDir, m_view.ViewDirection);
            //rotate the baseline around its middle to align it with the reference direction
            var t = Transform.CreateRotationAtPoint(m_view.ViewDirection, angle, baseLine.Evaluate(0.5, true));
            var rotatedLine = baseLine.CreateTransformed(t) as Line;
            // set translation to put the base line at the extremity of the expo
            int toTranslateEnd = MathUtils.isStrictlyGreatherThan(getSegExteriorDir(centerlinesNonIsometric, segmentNumber, segEnd == 1).DotProduct(baseLine.Direction), 0.0) ? 1 : 0;
            // The rotated endpoint nearest that base endpoint is found, so the translation moves
            // the line by the smallest amount.
            var endPointProj = MathUtils.isStrictlyLessThan(baseLine.GetEndPoint(toTranslateEnd).DistanceTo(rotatedLine.GetEndPoint(0)), baseLine.GetEndPoint(toTranslateEnd).DistanceTo(rotatedLine.GetEndPoint(1))) ? rotatedLine.GetEndPoint(0) : rotatedLine.GetEndPoint(1);
            // transform the line at the good outside 3d-location.
            return rotatedLine.CreateTransformed(Transform.CreateTranslation(baseLine.GetEndPoint(toTranslateEnd) - endPointProj)) as Line;
        }
    }
}
