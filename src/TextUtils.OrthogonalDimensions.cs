using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BendingDetails.Utils;
using ReinforcementUtilities;
using RebarShape = Autodesk.Revit.DB.Structure.RebarShape;
using RebarShapeDefinitionByArc = Autodesk.Revit.DB.Structure.RebarShapeDefinitionByArc;
using RebarShapeDefinitionBySegments = Autodesk.Revit.DB.Structure.RebarShapeDefinitionBySegments;
using RebarShapeSegmentEndReferenceType = Autodesk.Revit.DB.Structure.RebarShapeSegmentEndReferenceType;
using RebarShapeSegment = Autodesk.Revit.DB.Structure.RebarShapeSegment;
using RebarShapeConstraint = Autodesk.Revit.DB.Structure.RebarShapeConstraint;
using RebarShapeConstraintProjectedSegmentLength = Autodesk.Revit.DB.Structure.RebarShapeConstraintProjectedSegmentLength;
using RebarShapeConstraintSegmentLength = Autodesk.Revit.DB.Structure.RebarShapeConstraintSegmentLength;

namespace BendingDetails
{
  using ParamIdConstraintPair = KeyValuePair<ElementId, IList<RebarShapeConstraint>>;
  using ConstraintEndRefTypePair = KeyValuePair<RebarShapeConstraint, RebarShapeSegmentEndReferenceType[]>;

  internal partial class TextUtils
  {
    /// <summary>
    /// Gets the constraints for the crank that are driven by a Crank offset/straight length formula.
    /// <param name="iEnd">0 for start, 1 for end</param>
    /// <param name="familyToView">the rebar shape to view transform</param>
    /// <returns>the list of computed constraints</returns>
    /// </summary>
    private IList<OrthogonalConstraintInfo> computeOrthogonalConstraintsForCrank(int iEnd, Transform familyToView)
    {
      // When the requested end has no crank, this list comes back empty.
      List<OrthogonalConstraintInfo> infos = new List<OrthogonalConstraintInfo>();

      // Info directions are stored in family coordinates because generateOrthogonalDimensions maps
      // them back with familyToView, so the view-space end direction is first converted with the
      // inverse.
      Transform viewToFamily = familyToView.Inverse;

      // An iEnd other than 0 or 1 passes both checks and is treated as the end when picking the
      // curve below.
      if (iEnd == 0 && m_crankAtStart == ElementId.InvalidElementId)
      {
        return infos;
      }
      else if (iEnd == 1 && m_crankAtEnd == ElementId.InvalidElementId)
      {
        return infos;
      }

      // The first curve is used for the start and the last curve for the end; that curve is
      // expected to be a Line.
      XYZ startDir = (iEnd == 0 ? m_curves[0] as Line : m_curves[m_curves.Count - 1] as Line).Direction;

      XYZ primaryDir = viewToFamily.OfVector(startDir).Normalize();
      // The secondary direction is perpendicular to the bar end within the XY plane. If it comes
      // out zero-length, that direction is skipped by the check below.
      XYZ secondaryDir = primaryDir.CrossProduct(XYZ.BasisZ).Normalize();

      // iDir 0 pairs the crank offset formula with the perpendicular direction, and iDir 1 pairs
      // the straight-length formula with the bar direction. The method therefore yields at most
      // two infos, in that order.
      for (int iDir = 0; iDir < 2; iDir++)
      {
        // Only the first parameter returned for each formula kind is dimensioned.
        ElementId parameter = iDir == 0 ? (BendingDetailInternals.GetParamsDefinedByCrankOffsetLengthFormulas(m_rebarShape, iEnd)).FirstOrDefault() :
            (BendingDetailInternals.GetParamsDefinedByCrankStraightLengthFormulas(m_rebarShape, iEnd)).FirstOrDefault();

        // FirstOrDefault gives null when no parameter is defined by that formula, so the direction
        // is skipped.
        if ((parameter == null) || parameter == ElementId.InvalidElementId)
          continue;

        OrthogonalConstraintInfo info = new OrthogonalConstraintInfo();
        info.direction = (iDir == 0) ? secondaryDir : primaryDir;

        if (info.direction.IsZeroLength())
          continue;

        // Crank dimensions always measure between exterior faces at both ends.
        info.startRefType = RebarShapeSegmentEndReferenceType.Exterior;
        info.endRefType = RebarShapeSegmentEndReferenceType.Exterior;

        // Fills the displayed name or value and its alternate text for the parameter.
        getParameterValueFormated(out info.parameterNameOrValue, out info.alternateParameterValue, parameter,
            false, false, false, false);

        infos.Add(info);
      }

      return infos;
    }
    /// <summary>
    /// Gets the constraint infos for the segment defined by the RebarShapeSegment structure.
    /// </summary>
    /// <param name="currentSeg">The current segment, expressed in view coordinates.</param>
    /// <returns>The list of computed constraints.</returns>
    private IList<OrthogonalConstraintInfo> computeOrthogonalConstraintInfos(SegmentInfo currentSeg)
    {
      IList<OrthogonalConstraintInfo> infos = new List<OrthogonalConstraintInfo>();

      // Orthogonal constraints.
      RebarShapeDefinitionBySegments segDef = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      // The SegmentInfo number is used directly as the shape-definition index once the crank shift
      // below is applied.
      int segmentNumber = currentSeg.segmentNumber; // 1-based index.
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        // A start crank shifts the index down by two. For example, 3 becomes 1, and any result
        // outside 0..NumberOfSegments-1 returns an empty list.
        segmentNumber -= 2;
      }
      if (segDef == null || segmentNumber >= segDef.NumberOfSegments || segmentNumber < 0)
      {
        return infos;
      }

      if (isMultiplanarDuplicateWithConnectorAtStart())
      {
        // For a multiplanar duplicate whose connector is at the start, the index is mirrored. For
        // example, with 4 segments, index 1 becomes 2.
        segmentNumber = segDef.NumberOfSegments - segmentNumber - 1;
      }

      RebarShapeSegment shapeSeg = segDef.GetSegment(segmentNumber);
      if (shapeSeg == null)
      {
        return infos;
      }

      IList<RebarShapeConstraint> constraints = shapeSeg.GetConstraints();
      // Only RebarShapeConstraintProjectedSegmentLength constraints become infos; every other
      // constraint type is ignored.
      foreach (RebarShapeConstraint constraint in constraints)
      {
        RebarShapeConstraintProjectedSegmentLength orthoC = constraint as RebarShapeConstraintProjectedSegmentLength;
        if (orthoC != null)
        {
          OrthogonalConstraintInfo info = new OrthogonalConstraintInfo();
          // The constraint direction is given in shape U,V coordinates and is stored as X,Y with
          // zero Z.
          info.direction = new XYZ(orthoC.Direction.U, orthoC.Direction.V, 0.0);

          getParameterValueFormated(out info.parameterNameOrValue, out info.alternateParameterValue, orthoC.GetParamId(),
              false, false, false, false);

          // Index 0 is the reference type at the segment start and index 1 at its end.
          info.startRefType = orthoC.GetSegmentEndReferenceType(0);
          info.endRefType = orthoC.GetSegmentEndReferenceType(1);

          infos.Add(info);
        }
      }

      return infos;
    }
    /// <summary>
    /// Add orthogonal dimensions for the bar termination outside of the currently designated plane if there is no bend at the termination.
    /// </summary>
    /// <remarks>
    /// If the bar termination is a crank - orthogonal dimensions should list equal to the Offset and Straight values
    ///  and Clockwise rotation - orthogonal dimensions should list the value of the Angle where Ortho_Segment_Length parameter will define straight 
    /// </remarks>
    private void generateOrthogonalDimensionsForCrankOutsideOfPlane(SegmentInfo currentSeg, int segNumber, bool keepTextOutside,
        double dimOffsetFromSettings, bool barRepresentedAsRibbon, ElementId refLinesGStyleId, Transform rotAt90ToFitScheduleCell,
            Transform familyToView, BendingDetailAnnotationGeometryCollector manager)
    {
      // Nothing is drawn when bars are not shown isometric and the termination line is
      // perpendicular to the centerline plane. A segNumber of 1 selects the start termination.
      if (!m_show3dBarsAsIsometric && isBarTerminationLinePerpendicularToCenterlinesPlane(segNumber == 1)) { return; }
      IList<Curve> barCurves = new List<Curve>();

      // Compute the necessary transformations.
      XYZ barTerminationDir;
      // The tuple holds the model-to-view transform, the bar curves, and the termination
      // direction.
      var tmpPair = computeModeltoViewTransformForBarTerminationOutOfPlane(currentSeg,
          true, segNumber == 1, true);
      Transform modelToView = tmpPair.Item1;
      barCurves = tmpPair.Item2;
      barTerminationDir = tmpPair.Item3;

      // Bring the bar curves into the view.
      for (int iCurve = 0; iCurve < barCurves.Count; iCurve++)
      {
        // Each curve is replaced in place by its view-space copy.
        barCurves[iCurve] = barCurves[iCurve].CreateTransformed(modelToView);
      }

      SegmentInfo newSegInfo = currentSeg;
      // The new SegmentInfo targets barCurves[2], the second line in the alternating line/arc
      // list, so at least three curves are required.
      newSegInfo.segmentNumber = 1;
      newSegInfo.curveIdx = 2;
      newSegInfo.curve = barCurves[2];

      // First, generate the two other directions such that the three directions define a 3D space.
      XYZ barDir = segNumber == 1 ?
          (barCurves[0] as Line).Direction : (barCurves[barCurves.Count - 1] as Line).Direction;
      // Same construction as in computeOrthogonalConstraintsForCrank, so the directions line up
      // with the crank info order.
      XYZ primaryDir = familyToView.Inverse.OfVector(barDir).Normalize();
      XYZ secondaryDir = primaryDir.CrossProduct(XYZ.BasisZ).Normalize();

      // The first info (crank offset) gets the perpendicular direction and every later one gets
      // the bar direction.
      for (int iDir = 0; iDir < newSegInfo.orthogonalConstraintInfos.Count; iDir++)
      {
        OrthogonalConstraintInfo info = newSegInfo.orthogonalConstraintInfos[iDir];
        info.direction = (iDir == 0) ? secondaryDir : primaryDir;
        newSegInfo.orthogonalConstraintInfos[iDir] = info;
      }

      // Base and up directions and the position are moved into view space, matching the
      // transformed curves.
      newSegInfo.baseDirection = modelToView.OfVector(newSegInfo.baseDirection);
      newSegInfo.upDirection = modelToView.OfVector(newSegInfo.upDirection);
      newSegInfo.position = modelToView.OfPoint(newSegInfo.position);

      // The curves already lie in the view plane, so an identity isometric transform is passed.
      // The inverse model-to-view transform is applied afterwards to the generated dimension
      // through outOfPlane.
      Transform outOfPlane = modelToView.Inverse; // the bars are already in the view plane, so we don't use any segment to iso.
      generateOrthogonalDimensions(newSegInfo, 1, keepTextOutside, dimOffsetFromSettings, barRepresentedAsRibbon, Transform.Identity, refLinesGStyleId,
          rotAt90ToFitScheduleCell, familyToView, manager, barCurves, true, outOfPlane);
    }
    /// <summary>
    /// Generates the orthogonal constraints dimension for the segment defined by the RebarShapeSegment structure.
    /// </summary>
    private void generateOrthogonalDimensions(SegmentInfo currentSeg, int segNumber, bool keepTextOutside, double dimOffsetFromSettings,
        bool barRepresentedAsRibbon, Transform segmentIsometric2ViewPlane, ElementId refLinesGStyleId, Transform rotAt90ToFitScheduleCell,
            Transform familyToView, BendingDetailAnnotationGeometryCollector manager, IList<Curve> barCurves, bool curvesInSamePlane, Transform outOfPlane = null)
    {
      // When the curves are not coplanar, the hook and crank terminations are folded into the
      // centerline plane before reference lines are sought.
      IList<Curve> centerlines = curvesInSamePlane ? barCurves : getCenterlinesWithBarTerminationInSamePlane(barCurves, m_centerlinesPlaneNormal,
          m_hookAtStart,
          m_hookAtEnd, m_crankAtStart, m_crankAtEnd, m_rebarShape.GetMultiplanarDefinition());
      // Reference lines are computed in this isometric space and moved back with the inverse
      // transform before the dimension is generated.
      IList<Curve> centerlinesIso = new List<Curve>();
      foreach (Curve currCurve in centerlines)
      { //here centerlines are View's Curves
        centerlinesIso.Add(currCurve.CreateTransformed(segmentIsometric2ViewPlane));
      }

      foreach (OrthogonalConstraintInfo currOrthoInfo in currentSeg.orthogonalConstraintInfos)
      {
        // Direction from family to view coordinates, then optionally turned by the schedule-cell
        // rotation; a null or identity rotation is skipped.
        XYZ dimDir = familyToView.OfVector(currOrthoInfo.direction);
        if ((rotAt90ToFitScheduleCell != null) && !rotAt90ToFitScheduleCell.IsIdentity)
        {
          dimDir = rotAt90ToFitScheduleCell.OfVector(dimDir);
        }


        // Both reference lines are required; if either is missing, this info is skipped.
        Line refLineAtStart = GetReferenceLineForOrthogonalDimension(segNumber,
            true, centerlinesIso, currentSeg.upDirection, dimDir);
        Line refLineAtEnd = GetReferenceLineForOrthogonalDimension(segNumber,
            false, centerlinesIso, currentSeg.upDirection, dimDir);

        if (refLineAtStart == null || refLineAtEnd == null) { continue; }
        // The dimensioned bar termination must be a Line at curveIdx.
        Line barTermLine = barCurves[currentSeg.curveIdx] as Line;
        if (barTermLine == null) { continue; }

        barTermLine = barTermLine.CreateTransformed(segmentIsometric2ViewPlane) as Line;
        if (barTermLine == null) { continue; }

        Line refLineAlongBarTermination = null;
        XYZ dimOriginalDirection = currentSeg.upDirection;
        XYZ refPoint = null;

        // For the first or last curve, or the line two entries in from an end that carries a hook,
        // refPoint is the line midpoint shifted by upDirection.
        if ((currentSeg.curveIdx == 0) || (currentSeg.curveIdx == barCurves.Count - 1) ||
            (m_hookAtStart != ElementId.InvalidElementId && currentSeg.curveIdx == 2) ||
            (m_hookAtEnd != ElementId.InvalidElementId && currentSeg.curveIdx == barCurves.Count - 3))
        {
          refPoint = barTermLine.Evaluate(0.5, true) + currentSeg.upDirection;
        }
        else
        { //another segment has the same part as the ortho dimension
          // Otherwise the segment sits between neighbours at curveIdx-2 and curveIdx+2. If either
          // index falls outside the list, the info is skipped.
          if (currentSeg.curveIdx - 2 < 0 || currentSeg.curveIdx + 2 >= centerlinesIso.Count) { continue; }
          Curve segAbove = centerlinesIso[currentSeg.curveIdx - 2];
          Curve segBelow = centerlinesIso[currentSeg.curveIdx + 2];
          if (segAbove == null || segBelow == null) { continue; }

          XYZ aboveVec = segAbove.GetEndPoint(0) - barTermLine.Evaluate(0.5, true);

          XYZ belowVec = segBelow.GetEndPoint(1) - barTermLine.Evaluate(0.5, true);

          // If both neighbour ends lie on the same side of the midpoint along upDirection,
          // refPoint is placed on the opposite side. For example, two positive dot products give
          // midpoint minus upDirection.
          if (Math.Sign(currentSeg.upDirection.DotProduct(belowVec)) ==
              Math.Sign(currentSeg.upDirection.DotProduct(aboveVec)))
          {
            refPoint = barTermLine.Evaluate(0.5, true) - Math.Sign(currentSeg.upDirection.DotProduct(belowVec)) * currentSeg.upDirection;
          }
          else
          {
            // When the neighbours lie on opposite sides, the far end of the longer neighbour
            // becomes refPoint.
            refPoint = (MathUtils.isStrictlyGreatherThan(segAbove.ApproximateLength, segBelow.ApproximateLength))
                ? segAbove.GetEndPoint(0) : segBelow.GetEndPoint(1);
          }

          // The dimension direction follows the start reference line, flipped if needed so it
          // points toward refPoint.
          dimOriginalDirection = refLineAtStart.Direction;
          if ((MathUtils.isStrictlyLessThan(dimOriginalDirection.DotProduct((refPoint - barTermLine.Evaluate(0.5, true)).Normalize()), 0)))
          {
            dimOriginalDirection *= -1.0;
          }
        }

        // Sign of the side of the termination line on which refPoint lies, relative to the view
        // direction: +1, -1 or 0.
        int barTermordering = Math.Sign(barTermLine.Direction.CrossProduct((refPoint - barTermLine.GetEndPoint(0)).Normalize()).DotProduct
            (m_view.ViewDirection));
        Line projOnRef0 = Line.CreateUnbound(refLineAtStart.GetEndPoint(0), refLineAtStart.Direction);
        Line projOnRef1 = Line.CreateUnbound(refLineAtEnd.GetEndPoint(0), refLineAtEnd.Direction);
        XYZ refEnd0 = null;
        XYZ refEnd1 = null;
        // End 1 of the termination is projected onto the start reference line, and end 0 onto the
        // end reference line.
        IntersectionResult res = projOnRef0.Project(barTermLine.GetEndPoint(1));

        if (res != null)
        {
          refEnd0 = res.XYZPoint;
        }
        res = projOnRef1.Project(barTermLine.GetEndPoint(0));

        if (res != null)
        {
          refEnd1 = res.XYZPoint;
        }

        // A failed projection gets ordering 2, which never equals a Math.Sign result, so that side
        // can never be chosen.
        int refOrdering0 = (refEnd0 == null) ? 2 : Math.Sign(barTermLine.Direction.CrossProduct((refEnd0 - barTermLine.GetEndPoint(0)).Normalize()).DotProduct
            (m_view.ViewDirection));
        int refOrdering1 = (refEnd1 == null) ? 2 : Math.Sign(barTermLine.Direction.CrossProduct((refEnd1 - barTermLine.GetEndPoint(0)).Normalize()).DotProduct
            (m_view.ViewDirection));

        // alongEndIdx is 1 when the start-side projection lies on refPoint's side, and 0
        // otherwise.
        int alongEndIdx = refOrdering0 == barTermordering ? 1 : 0; // the projected points are from the opposite of along ref, i.e. opposite(0)=1

        if (refOrdering0 == barTermordering)
        {
          // The along-termination line passes through the end whose projection matches refPoint's
          // side. If neither side matches, the info is skipped.
          refLineAlongBarTermination = Line.CreateUnbound(barTermLine.GetEndPoint(1), dimDir);
        }
        else if (refOrdering1 == barTermordering)
        {
          refLineAlongBarTermination = Line.CreateUnbound(barTermLine.GetEndPoint(0), dimDir);
        }
        else
        {
          continue;
        }

        // The neighbour is the line two entries before (alongEndIdx 0) or after (1) in barCurves.
        // It is null when out of range or not a Line.
        Line neigbourLine = alongEndIdx == 0 ?
            (currentSeg.curveIdx - 2 < 0) ? null : barCurves[currentSeg.curveIdx - 2] as Line
            : (currentSeg.curveIdx + 2 >= barCurves.Count) ? null : barCurves[currentSeg.curveIdx + 2] as Line;

        if (neigbourLine != null)
        {
          // This is the angle between the reversed incoming direction and the outgoing direction.
          // A straight continuation gives pi, a 90-degree bend gives pi/2, and a 135-degree bend
          // gives pi/4, which takes the arc branch.
          double angleNeigBar = (alongEndIdx == 0) ? (-1.0 * neigbourLine.Direction).AngleTo(barTermLine.Direction)
              : (-1 * barTermLine.Direction).AngleTo(neigbourLine.Direction);

          if (MathUtils.isStrictlyLessThan(angleNeigBar, Math.PI / 2.0))
          {
            // The arc is painfully part of the midline so we need to project  the arc center
            // onto the ref line for measuring.
            Arc neigborArc = barCurves[(alongEndIdx == 0) ? currentSeg.curveIdx - 1 : currentSeg.curveIdx + 1] as Arc;
            XYZ arcCntrOnRef = refLineAlongBarTermination.Project(neigborArc.Center).XYZPoint;
            Line tmpBisect = Line.CreateUnbound(neigborArc.Center, arcCntrOnRef - neigborArc.Center);
            IntersectionResultArray intersectRes;
            neigborArc.Intersect(tmpBisect, out intersectRes);
            if (intersectRes != null && intersectRes.Size > 0)
            {
              XYZ arcPoint = intersectRes[0].XYZPoint;
              if (intersectRes.Size == 2)
              {
                XYZ otherPoint = intersectRes[1].XYZPoint;
                arcPoint = MathUtils.isStrictlyGreatherThan(arcPoint.DistanceTo(arcCntrOnRef), otherPoint.DistanceTo(arcCntrOnRef))
                    ? otherPoint : arcPoint;
              }
              refLineAlongBarTermination = Line.CreateUnbound(arcPoint, dimDir);
            }
          }
          else
          {
            // Intersect the neighbor line with the bar termination line.
            Line tmpNeigbourLine = Line.CreateUnbound(neigbourLine.GetEndPoint(0), neigbourLine.Direction);
            barTermLine.MakeUnbound();

            IntersectionResultArray resultArray;
            tmpNeigbourLine.Intersect(barTermLine, out resultArray);

            if (resultArray != null)
            {
              if (resultArray.Size == 1)
              {
                refLineAlongBarTermination = Line.CreateUnbound(resultArray[0].XYZPoint, dimDir);
              }
            }
          }
        }

        // Only the along line can still be null here; such infos are dropped.
        if (refLineAtStart == null || refLineAtEnd == null || refLineAlongBarTermination == null)
        {
          continue;
        }

        // The three lines are returned from isometric space to view space before the dimension
        // geometry is built.
        Transform nonPlanarToView = segmentIsometric2ViewPlane.Inverse;
        refLineAtStart = refLineAtStart.CreateTransformed(nonPlanarToView) as Line;
        refLineAtEnd = refLineAtEnd.CreateTransformed(nonPlanarToView) as Line;
        refLineAlongBarTermination = refLineAlongBarTermination.CreateTransformed(nonPlanarToView) as Line;

        IList<GeometryObject> dimRes = new List<GeometryObject>();
        // The offset is corrected by the collector for the OrthoDimension category and the
        // dimension direction before generation.
        generateLinearDimension(refLineAtStart, refLineAtEnd, refLineAlongBarTermination, currOrthoInfo.parameterNameOrValue,
            currOrthoInfo.alternateParameterValue, manager.GetCorrectedLinearOffset(m_doc, BendingDetailAnnotationGeometryCollector.Categories.OrthoDimension,
            dimOriginalDirection, dimOffsetFromSettings), barRepresentedAsRibbon, keepTextOutside, false,
            dimOriginalDirection, segmentIsometric2ViewPlane, refLinesGStyleId, ref dimRes);
        // With outOfPlane set, only the first generated geometry object is transformed back before
        // being appended.
        if (dimRes != null)
        {
          if (outOfPlane != null)
            BendingDetailInternals.TransformGNode(outOfPlane, dimRes[0]);
          manager.AppendDimension(BendingDetailAnnotationGeometryCollector.Categories.OrthoDimension,
                dimOriginalDirection, dimRes);
        }
      }
    }
    /// <summary>
    /// Gets the reference line for the start or the end reference of the current segment, for the orthogonal dimension generation.
    /// </summary>
    /// <param name="segmentIdx">The index of the segment to analyze in the compact centerlines list (line, arc, line, arc...).</param>
    /// <param name="atStart">True for the reference at the start of the segment, false for the end.</param>
    /// <param name="centerlines">The transformed centerlines, in the view plane.</param>
    /// <param name="upVec">The up direction of the segment.</param>
    /// <param name="dimDir">The direction of the orthogonal dimension.</param>
    /// <returns>The reference line, perpendicular to the dimension direction, or null if there is no view.</returns>
    private Line GetReferenceLineForOrthogonalDimension(int segmentIdx, bool atStart, IList<Curve> centerlines, XYZ upVec, XYZ dimDir)
    {
      // Without a view there is no view direction to orient against, so null is returned.
      if (m_view == null)
      {
        return null;
      }
      // Layout check: the segment entry at 2*segmentIdx must be an in-range Line, and the
      // neighbour entry two positions before (start) or after (end) must be in range. It has no
      // side effects, so calling it twice is harmless.
      Func<bool> layoutOk = () =>
      {
        if (2 * segmentIdx < 0 || 2 * segmentIdx >= centerlines.Count) { return false; }
        Line testLine = centerlines[2 * segmentIdx] as Line;
        if (testLine == null) { return false; }
        int neigbourIdx = atStart ? segmentIdx * 2 - 2 : segmentIdx * 2 + 2;
        if (neigbourIdx < 0 || neigbourIdx >= centerlines.Count) { return false; }
        return true;
      };
      // A reference line must run along offsetDir, perpendicular to the dimension direction within
      // the view plane.
      XYZ offsetDir = m_view.ViewDirection.CrossProduct(dimDir);
      offsetDir = offsetDir.Normalize();
      if (layoutOk())
      {
        // First choice: the neighbouring line itself, if parallel to offsetDir, shifted by half
        // the bar diameter toward its exterior. For example, segmentIdx 2 at start uses
        // centerlines[2] and the exterior of segment 1 oriented against segment 2.
        XYZ exterior = getSegExteriorDir(centerlines, (atStart) ? segmentIdx - 1 : segmentIdx + 1, atStart);
        Line neighbor = centerlines[(atStart) ? segmentIdx * 2 - 2 : segmentIdx * 2 + 2] as Line;
        if (neighbor != null && MathUtils.IsParallelTo(offsetDir, neighbor.Direction))
        {
          return neighbor.CreateTransformed(Transform.CreateTranslation(m_barDiameter / 2.0 * exterior)) as Line;
        }
      }

      if (layoutOk())
      {
        // Second choice: the library's measuring reference line for the neighbouring segment at
        // its end facing this segment, accepted only if parallel to offsetDir.
        Line neighbor = ReinforcementUtilities.ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
            (atStart) ? segmentIdx - 1 : segmentIdx + 1, !atStart, centerlines, m_view.ViewDirection, m_barDiameter,
            m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;

        if (neighbor != null && MathUtils.IsParallelTo(neighbor.Direction, offsetDir))
        {
          return neighbor;
        }
      }

      // Fallback: the segment's own measuring reference line, rotated in the view plane about its
      // midpoint until it aligns with offsetDir.
      Line line = ReinforcementUtilities.ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(segmentIdx, atStart, centerlines, m_view.ViewDirection,
          m_barDiameter, m_outOfPlaneBendDiameter, m_hookAtStart, m_hookAtEnd) as Line;

      double angleOnPlane = line.Direction.AngleOnPlaneTo(offsetDir, m_view.ViewDirection);
      Transform rotation = Transform.CreateRotationAtPoint(m_view.ViewDirection, angleOnPlane, line.Evaluate(0.5, true));
      Line rotated = line.CreateTransformed(rotation) as Line;
      /* translate the line end to keep the middle where it was, after rotation */
      int toTranslateEnd = MathUtils.isStrictlyGreatherThan(upVec.DotProduct(line.Direction), 0) ? 1 : 0;
      // Whichever rotated end is closer to that original end is used to compute the translation
      // back onto it.
      XYZ translation = MathUtils.isStrictlyLessThan(line.GetEndPoint(toTranslateEnd).DistanceTo(rotated.GetEndPoint(0)), line.GetEndPoint(toTranslateEnd).DistanceTo(rotated.GetEndPoint(1))) ?
          rotated.GetEndPoint(0) : rotated.GetEndPoint(1);

      return rotated.CreateTransformed(Transform.CreateTranslation(line.GetEndPoint(toTranslateEnd) - translation)) as Line;

    }
    /// <summary>
    /// gets the exterior direction of the segment at the index segmentIdx in the centerlines, if 2 overlapping segments use useNext to choose the segment
    /// to analyze
    /// </summary>
    /// <param name="centerlines">the centerlines</param>
    /// <param name="segmentIdx">the segment index</param>
    /// <param name="useNext">if we have 2 overlapping segments, finds the exterior dir in the segment at the previous index (false) or the next 
    /// index (true)</param>
    /// <returns>the exterior direction of the segment</returns>
    private XYZ getSegExteriorDir(IList<Curve> centerlines, int segmentIdx, bool useNext)
    {
      // The caller's layout check guarantees this index is in range.
      Curve segment = centerlines[2 * segmentIdx];
      if (segment == null) { return null; }
      int prevSegmentIdx = (2 * segmentIdx - 2);
      int nextSegmentIdx = (2 * segmentIdx + 2);
      Curve neigbor = null;
      // useNext false takes the previous segment and true takes the next; an out-of-range
      // neighbour leaves it null.
      if (!useNext && prevSegmentIdx >= 0 && prevSegmentIdx < centerlines.Count)
      {
        neigbor = centerlines[prevSegmentIdx];
      }
      else if (useNext && nextSegmentIdx >= 0 && nextSegmentIdx < centerlines.Count)
      {
        neigbor = centerlines[nextSegmentIdx];
      }

      // The midpoint tangent crossed with the view direction gives an in-plane normal. With no
      // neighbour, it is returned unoriented.
      Transform frene = segment.ComputeDerivatives(0.5, true);
      XYZ exterior = frene.BasisX.CrossProduct(m_view.ViewDirection).Normalize();
      if (neigbor == null) { return exterior; }
      // The neighbour tangent is taken at the joint, at the next segment's start (negated) or the
      // previous segment's end. The exterior is flipped so it points away from the side on which
      // the neighbour continues; a zero dot product keeps it as computed.
      Transform neighborFrene = neigbor.ComputeDerivatives((useNext) ? 0 : 1, true);
      XYZ neigborDir = useNext ? -neighborFrene.BasisX : neighborFrene.BasisX;
      if (MathUtils.isStrictlyLessThan(exterior.DotProduct(neigborDir), 0))
      {
        exterior = -exterior;
      }

      return exterior;
    }
  }
}
