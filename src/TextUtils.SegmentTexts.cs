/*
 * Builds the placement and the label text for each piece of a rebar shape drawn in a bending
 * detail. computeTextDirections and computeTextDirectionsForHook work from a list of SegmentInfo
 * entries and the shape's centerline curves in m_curves. They give each text a position, a base
 * direction projected into the view plane, and an up direction whose sign is chosen against
 * neighbouring curves. computeTextString picks the label for an entry by its SegmentType, reading
 * a length parameter from the shape definition through the get...Length helpers and
 * getParameterValueFormated. Several helpers subtract two from the segment number when a start
 * crank exists, and mirror it for a duplicated multiplanar shape with a start connector, so
 * displayed numbering maps back to the definition's segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

namespace BendingDetails
{
  internal partial class TextUtils
  {
    /// <summary>
    /// Returns a list of centerlines in which hook and crank curves bent out of the bar plane are
    /// rotated back into the plane whose normal is curvesNormal; the list starts as m_curves and
    /// only its end entries are replaced.
    /// </summary>
    IList<Curve> getCenterlinesWithBarTerminationInSamePlane(IList<Curve> curves,
    XYZ curvesNormal,
    ElementId hookAtStart,
    ElementId hookAtEnd,
    ElementId crankAtStart,
    ElementId crankAtEnd,
    RebarShapeMultiplanarDefinition multiplanar)
    {
      // An end is a candidate for flattening only when a hook id is set at that end.
      bool skipHookAtStart = hookAtStart != ElementId.InvalidElementId;
      bool skipHookAtEnd = hookAtEnd != ElementId.InvalidElementId;

      // Multiplanar rules override the hook flags: a duplicate shape keeps the end hook as it is,
      // and without a duplicate shape a start or end connector keeps that end's hook as it is.
      if (null != multiplanar)
      {
        if (multiplanar.IsDuplicateShapePresent)
        {
          skipHookAtEnd= false;
        }
        if (!multiplanar.IsDuplicateShapePresent && multiplanar.IsStartConnectorPresent)
        {
          skipHookAtStart = false;
        }
        if (!multiplanar.IsDuplicateShapePresent && multiplanar.IsEndConnectorPresent)
        {
          skipHookAtEnd= false;
        }
      }

      // local function which return transform to rotate around tangent at providede filletIndex in described direction until it come to same normal as curves
      Func<int, int, Transform> getRotationTransformToCurvesPlaneAroundTangent = delegate (int iEnd, int filletIdx)
      {
        // Identity is returned whenever no rotation applies: the fillet index is out of range, the
        // curve there is not an arc, or the arc normal is already parallel to curvesNormal.
        Transform tr = Transform.Identity;
        if (filletIdx < 0 || filletIdx >= curves.Count)
          return tr;
        Arc arc = curves[filletIdx] as Arc;
        if (arc is null)
          return tr;
        if (arc.Normal.IsParallelApproxTo(curvesNormal) != 0)
          return tr;
        // iEnd 0 means the bar start, so the line after the fillet is evaluated at its start; iEnd
        // 1 uses the line before the fillet at its end. In a chained curve list this is the point
        // where the line meets the fillet.
        int lineIdx = iEnd == 0 ? filletIdx + 1 : filletIdx - 1;
        if (lineIdx < 0 || lineIdx >= curves.Count)
          return tr;
        // Compute the derivative of the curve at the end
        Transform transform = curves[lineIdx].ComputeDerivatives(iEnd, true);
        // The vector tangent to the line
        XYZ tangent = transform.BasisX;
        // A point of the curve
        XYZ pt = transform.Origin;
        //Compute the signed angle
        double angle = arc.Normal.AngleOnPlaneTo(curvesNormal, tangent.Normalize());
        //build the rotation transform
        tr = Transform.CreateRotationAtPoint(tangent, angle, pt);
        // Rotating about that line's own tangent leaves the line in place, so only the fillet and
        // the curves toward the bar end move.
        return tr;
      };

      List<Curve> retVal = new List<Curve>();
      retVal.AddRange(m_curves);

      if (skipHookAtStart)
      {
        // rototate around tangent at first fillet it to curves plane
        Transform trAtStart = getRotationTransformToCurvesPlaneAroundTangent(0, 1);
        // The hook line and its fillet get the same transform so they stay joined after rotating.
        retVal[0] = curves[0].CreateTransformed(trAtStart);
        retVal[1] = curves[1].CreateTransformed(trAtStart);
      }
      if (skipHookAtEnd)
      {
        // rototate around tangent at last fillet it to curves plane
        Transform trAtEnd = getRotationTransformToCurvesPlaneAroundTangent(1, curves.Count - 2);
        retVal[curves.Count - 1] = curves[curves.Count - 1].CreateTransformed(trAtEnd);
        retVal[curves.Count - 2] = curves[curves.Count - 2].CreateTransformed(trAtEnd);
      }
      // A start crank has four curves before the pivot fillet at index 3, and all four are rotated
      // together; the Count >= 4 guard keeps indices 0 to 3 valid.
      if (m_crankAtStart != ElementId.InvalidElementId && curves.Count >= 4)
      {
        // rototate around tangent at first fillet it to curves plane
        Transform trAtStart = getRotationTransformToCurvesPlaneAroundTangent(0, 3);
        retVal[0] = curves[0].CreateTransformed(trAtStart);
        retVal[1] = curves[1].CreateTransformed(trAtStart);
        retVal[2] = curves[2].CreateTransformed(trAtStart);
        retVal[3] = curves[3].CreateTransformed(trAtStart);
      }
      // For an end crank the pivot fillet is at Count - 4, paired with the line before it. With 7
      // curves, the pivot is curve 3, the line is curve 2, and curves 3 to 6 are rotated.
      if (m_crankAtEnd != ElementId.InvalidElementId && curves.Count >= 4)
      {
        // rototate around tangent at last fillet it to curves plane
        Transform trAtEnd = getRotationTransformToCurvesPlaneAroundTangent(1, curves.Count - 4);
        retVal[curves.Count - 1] = curves[curves.Count - 1].CreateTransformed(trAtEnd);
        retVal[curves.Count - 2] = curves[curves.Count - 2].CreateTransformed(trAtEnd);
        retVal[curves.Count - 3] = curves[curves.Count - 3].CreateTransformed(trAtEnd);
        retVal[curves.Count - 4] = curves[curves.Count - 4].CreateTransformed(trAtEnd);
      }
      return retVal;
    }

    /// <summary>
    /// Reports whether the shape vertex for this segment number has any constraints; a non-segment
    /// definition, an out-of-range number or a missing vertex gives false. With a start crank, two
    /// crank segments come first in the display numbering, so display number 3 maps to vertex 1.
    /// </summary>
    bool isCustomFillet(int segmentNumber)
    {
      int segNumber = segmentNumber;
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        segNumber = segmentNumber - 2;
      }
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null == defBySeg || segNumber < 0 || segNumber >= defBySeg.NumberOfSegments)
      {
        return false;
      }
      
      RebarShapeVertex vertex = defBySeg.GetVertex(segNumber);
      if (null == vertex)
      {
        return false;
      }
      return (vertex.GetConstraints().Count > 0);
    }
    /// <summary>
    /// True only for a multiplanar shape with both a start connector and a duplicate shape; the
    /// length helpers then count segments from the other end.
    /// </summary>
    bool isMultiplanarDuplicateWithConnectorAtStart()
    {
      RebarShapeMultiplanarDefinition multplanar = m_rebarShape.GetMultiplanarDefinition();
      if (null == multplanar)
      {
        return false;
      }
      return (multplanar.IsStartConnectorPresent && multplanar.IsDuplicateShapePresent);
    }
    /// <summary>
    /// Computes position, baseDir (along the text) and upDir (the side the text is offset to) for
    /// allSegments[ii]. It reads the upDirection stored on the previous entry, so earlier entries
    /// must already hold their result.
    /// </summary>
    void computeTextDirections(IList<SegmentInfo> allSegments, int ii, bool hasStartConnector, out XYZ position, out XYZ baseDir, out XYZ upDir)
    {
      position = new XYZ();
      baseDir = new XYZ();
      upDir = new XYZ();

      Curve curve = allSegments[ii].curve;
      // Normalized derivatives at parameter 0.5 give the curve midpoint and its tangent; the
      // tangent is flattened into the view plane so the text runs along the bar as seen in the
      // view.
      var tr = curve.ComputeDerivatives(0.5, true);

      position = tr.Origin;
      baseDir = (tr.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter).Normalize();

      // The default up direction is perpendicular to the text within the view plane. The branches
      // below only choose its sign, except for connectors in non-isometric display and for custom
      // fillets and overlaps, which replace it.
      upDir = baseDir.CrossProduct(m_viewNorm).Normalize();
      if (allSegments[ii].type == SegmentType.multiplanarStart ||
        allSegments[ii].type == SegmentType.multiplanarEnd ||
        allSegments[ii].type == SegmentType.multiplanarConnector)
      {
        // A start connector looks at the following entry's curve at its start; an end or duplicate
        // connector looks at the preceding entry's curve at its end.
        int neighbour= allSegments[ii].type == SegmentType.multiplanarStart?ii+1:ii-1;
        Curve curveNeighbour = allSegments[neighbour].curve;
        var trNeighbour = curveNeighbour.ComputeDerivatives(allSegments[ii].type == SegmentType.multiplanarStart?0:1, true);
        // In isometric display only the side is chosen: upDir is flipped so it does not point
        // against ud, the neighbour's tangent oriented toward the connector.
        if (m_show3dBarsAsIsometric)
        {
          XYZ ud = allSegments[ii].type == SegmentType.multiplanarStart 
            ? (-trNeighbour.BasisX).Normalize()
            : (trNeighbour.BasisX).Normalize();
          if (ud.DotProduct(upDir) < 0)
          {
            upDir = upDir * -1;
          }
        }
        else
        {
          // Otherwise the text lies in the centerlines plane: up runs from the neighbour's end
          // toward the connector, base is perpendicular to it in that plane, and position moves
          // out by the radius of the adjacent m_curves entry, read as an arc.
          upDir = allSegments[ii].type == SegmentType.multiplanarStart ? (-trNeighbour.BasisX).Normalize() : (trNeighbour.BasisX).Normalize();
          baseDir = m_centerlinesPlaneNormal.CrossProduct(upDir).Normalize();

          int idxNeighbour= allSegments[ii].curveIdx;
          if (allSegments[ii].type == SegmentType.multiplanarStart)
            idxNeighbour++;
          else
            idxNeighbour--;
          position = trNeighbour.Origin + upDir * (m_curves[idxNeighbour] as Arc).Radius;
        }

      }
      else if (allSegments.Count == 1 && allSegments[0].type == SegmentType.segment)
      {
        // free form shape with single segment
        // upDirection should be normal as textDirection
        if (m_view.ViewType == ViewType.Schedule)
        {
          // directions of view and dirextion of bar can be in the same line
          // the result could be that the upDir is the same dorection as offset direction and texts stick together
          // to avoid that, we will swap offsets direction also
          double dot = upDir.DotProduct(m_viewYdir);
          // up direction normally orientated to the top in span [0;90>
          if (MathUtils.isStrictlyLessThan(dot, 0))
          {
            // span <90;180]
            upDir = upDir * -1;
          }
          // When up is perpendicular to the view's Y direction, the view's X direction decides the
          // sign instead. For example, a bar running vertically in the schedule gets its text
          // offset toward positive X.
          if (MathUtils.AlmostEqual(dot, 0))
          {
            dot = upDir.DotProduct(m_viewXdir);
            if (MathUtils.isStrictlyLessThan(dot, 0))
            {
              upDir = upDir * -1;
            }
          }
        }
        else if(m_view.ViewType == ViewType.Section)
        {
          // In a section view the single segment's text goes to the side opposite the default.
          upDir = upDir * -1;
        }
      }
      else if (allSegments[ii].type == SegmentType.arc)
      {
        // up direction should point outside
        XYZ normalPtArc = tr.Origin - (curve as Arc).Center;
        // Midpoint minus center is the outward radial direction; a negative dot means up points
        // toward the center.
        double dot = upDir.DotProduct(normalPtArc);
        if (MathUtils.isStrictlyLessThan(dot, 0))
        {
          upDir = upDir * -1;
        }
      }
      else if((allSegments[ii].segmentNumber == 0 && allSegments[ii].type == SegmentType.segment)
        || (allSegments[ii].segmentNumber == 0 && allSegments[ii].type == SegmentType.multiplanarStart))
      {
        // The following curve is normally the first fillet. If up has a positive component along
        // that fillet's projected midpoint tangent, up is flipped.
        int idxNextArc = allSegments[ii].curveIdx+1;
        if (m_curves.Count > idxNextArc)
        {
          var trNeighbour = m_curves[idxNextArc].ComputeDerivatives(0.5, true);
          XYZ intoDirNeighbour = (trNeighbour.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
          double dot = upDir.DotProduct(intoDirNeighbour);
          if (MathUtils.isStrictlyGreatherThan(dot, 0))
          {
            upDir = upDir * -1;
          }
        }
        else
        {
          // With no following curve, the preceding curve is used with the opposite sign test.
          int idxPrevArc = allSegments[ii].curveIdx - 1;
          var trNeighbour = m_curves[idxPrevArc].ComputeDerivatives(0.5, true);
          XYZ intoDirNeighbour = (trNeighbour.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
          double dot = upDir.DotProduct(intoDirNeighbour);
          if (MathUtils.isStrictlyLessThan(dot, 0))
          {
            upDir = upDir * -1;
          }
        }
        // we know it is first segment only fillet rotation case remains, let's always inverse it because dimensin is usualy placed between start of bar and first fillet
        if (allSegments[ii].type == SegmentType.segment
        && hasStartConnector)
          // if the rebar defines a start connector only and the connector is aligned with this segment
          // we display its text with opposite text direction
          upDir =upDir* -1;
      }
      else if (allSegments[ii].type == SegmentType.segment
        || allSegments[ii].type == SegmentType.fakeSegment
        || allSegments[ii].type == SegmentType.multiplanarConnector
        || allSegments[ii].type == SegmentType.multiplanarEnd)
      {
        // this string is positioned at the end of a filleted segment. It could be a hook as well
        // compute displacement out of the bar
        // compare if displacement changed direction againt this vector
        double dot = allSegments[ii - 1].upDirection.DotProduct(baseDir);
        // The previous entry is tested twice: whether its stored up direction leans along this
        // base direction, and whether this up direction points along the previous curve's
        // projected midpoint tangent.
        bool upDirGreater = MathUtils.isStrictlyGreatherThan(dot, 0);
        // get base direction for this segment

        var trPrev = allSegments[ii - 1].curve.ComputeDerivatives(0.5, true);

        XYZ vecPrev = (trPrev.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
        dot = vecPrev.DotProduct(upDir);
        bool upDirAlongPreviousSegment = MathUtils.isStrictlyGreatherThan(dot, 0);
        // Up is flipped exactly when both tests give the same result, both true or both false.
        if (upDirGreater)
        {
          if (upDirAlongPreviousSegment)
          {
            upDir = upDir *-1; // invert the up vector because it is in the way of the previous one
          }
        }
        else if (!upDirAlongPreviousSegment)
        {
          upDir = upDir * -1;// invert the up vector because it is in the way of the previous one
        }
        
        // This connector flip runs after the rule above, so it inverts whichever side that rule
        // chose.
        if (hasStartConnector)
        {
          if (allSegments[ii].type == SegmentType.segment
            || allSegments[ii].type == SegmentType.fakeSegment)
            upDir = upDir * -1;// we display dimnensions in opposite dorection if connector is present
        }

      }
      else if (allSegments[ii].type == SegmentType.customFillet
        || allSegments[ii].type == SegmentType.lappedCircleOverlap)
      {
        // Custom fillets and lapped circle overlaps point up radially outward through the arc
        // midpoint; baseDir keeps the projected tangent.
        Arc arc = allSegments[ii].curve as Arc;
        upDir = (position - arc.Center).Normalize();
      }
    }

    /// <summary>
    /// Computes the text directions for the hook at the bar start or end from the end curves of
    /// m_curves. It may mark the hook entry of allSegments as overlapping a segment and add to that
    /// entry's additinalOffset.
    /// </summary>
    void computeTextDirectionsForHook(IList<SegmentInfo> allSegments, bool hookAtStart, bool dimensionsAsText, double segmentLengthDimensionsOffset, out XYZ position, out XYZ baseDir, out XYZ upDir)
    {
      position = new XYZ();
      baseDir = new XYZ();
      upDir = new XYZ();


      // When the termination line runs along the centerlines plane normal and bars are not
      // isometric, the text is placed like a connector text. It goes from the start of curve 2, or
      // the end of curve Count - 3, toward the hook, offset by the radius of fillet curve 1 or
      // Count - 2.
      if (!m_show3dBarsAsIsometric && isBarTerminationLinePerpendicularToCenterlinesPlane(hookAtStart))
      {
        // special treatment 
        // bar termination is perpendicular to the first/last fillet
        int lineIdx = hookAtStart ? 2 : m_curves.Count - 3;
        Transform trLine = m_curves[lineIdx].ComputeDerivatives(hookAtStart ? 0 : 1, true);
        upDir = hookAtStart ? (-trLine.BasisX).Normalize() : (trLine.BasisX).Normalize();
        baseDir = m_centerlinesPlaneNormal.CrossProduct(upDir).Normalize();
        position = trLine.Origin + upDir * (m_curves[hookAtStart ? 1 : m_curves.Count-2] as Arc).Radius;
        return;
      }

      Curve curve = m_curves[hookAtStart?0:m_curves.Count-1];
      // For a stirrup or tie with an almost closed contour and no arc definition, directions come
      // from the tangent at the start of the termination curve.
      if (RebarStyle.StirrupTie == m_rebarShape.RebarStyle
        && m_almostClosedContour && !(m_rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc))
      {
        // if it is orientated by faces, ensure always text drawn on the inside of the stirrup
        var trStir = curve.ComputeDerivatives(0, true);
        baseDir = (trStir.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
        upDir = baseDir.CrossProduct(m_viewNorm).Normalize();
        if(m_centerlinesPlaneNormal.DotProduct(m_viewNorm).AlmostEqual(-1))
        {
          // we see front of bar in reverse direction than what was the orientation of bar at sketching
          upDir = upDir * -1;
        }

        // The start hook is compared with the last plain segment entry and the end hook with the
        // first, each found by scanning from that end of the list.
        int idxOfNeighbourSegment = 0;
        if (hookAtStart)
        {
          idxOfNeighbourSegment = allSegments.Count - 1;
          for (; idxOfNeighbourSegment >= 0; idxOfNeighbourSegment--)
          {
            if (allSegments[idxOfNeighbourSegment].type == SegmentType.segment)
              break;
          }
        }
        else
        {
          idxOfNeighbourSegment = 0;
          for (; idxOfNeighbourSegment < allSegments.Count; idxOfNeighbourSegment++)
          {
            if (allSegments[idxOfNeighbourSegment].type == SegmentType.segment)
              break;
          }
        }

        // we need to double check that text of hook is not drawed overlaped with the segment
        Line lineHook= curve as Line;
        Line lineFirstSeg= allSegments[idxOfNeighbourSegment].curve as Line;
        if (null != lineHook && null!= lineFirstSeg)
        {
          // both are lines
          double dot = lineHook.Direction.DotProduct(lineFirstSeg.Direction);
          // A dot near +1 or -1 means the two lines are parallel, in the same or the opposite
          // direction.
          if (dot.AlmostEqual(1) ||
            dot.AlmostEqual(-1))
          {
            // segment and hook lines are paralell => need to change orientation of texts
            allSegments[hookAtStart ? 0 : allSegments.Count - 1].hookOverlappedWithSegment= true;
            // As text, the hook label goes opposite the segment's stored side. As dimensions, it
            // takes the same side and is pushed further out by the dimension offset plus
            // getTextHeightPlusOffset().
            if (dimensionsAsText)
            {
              upDir = (allSegments[idxOfNeighbourSegment].upDirection * -1).Normalize();
            }
            else
            {
              upDir = allSegments[idxOfNeighbourSegment].upDirection.Normalize();
              allSegments[hookAtStart ? 0 : allSegments.Count - 1].additinalOffset += segmentLengthDimensionsOffset + getTextHeightPlusOffset();
            }
            // Returning keeps the overlap-adjusted upDir; baseDir stays the projected start
            // tangent computed above.
            return;
          }
        }
      }
      else
      {
        // Open shapes use the termination curve's midpoint tangent and choose the side against the
        // adjacent fillet. At the start, up is flipped if it has a positive component along curve
        // 1; at the end, if it has a negative one along curve Count - 2.
        var tr = curve.ComputeDerivatives(0.5, true);
        baseDir = (tr.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
        upDir = baseDir.CrossProduct(m_viewNorm).Normalize();
        if (hookAtStart)
        {
          var trNei = m_curves[1].ComputeDerivatives(0.5, true);
          XYZ intoDirNeighbour = (trNei.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
          double dot = upDir.DotProduct(intoDirNeighbour);
          if (MathUtils.isStrictlyGreatherThan(dot, 0))
          {
            upDir = upDir * -1;
          }
        }
        else
        {
          var trNei = m_curves[m_curves.Count - 2].ComputeDerivatives(0.5, true);
          XYZ intoDirNeighbour = (trNei.BasisX).projectVectorOnPlane(m_viewNorm, m_viewCenter);
          double dot = upDir.DotProduct(intoDirNeighbour);
          if (MathUtils.isStrictlyLessThan(dot, 0))
          {
            upDir = upDir * -1;
          }
        }
      }
    }

    /// <summary>
    /// True when the bar's end curve is a line parallel to the centerlines plane normal, that is,
    /// the termination leaves the plane; a non-zero IsParallelApproxTo result counts as parallel.
    /// </summary>
    bool isBarTerminationLinePerpendicularToCenterlinesPlane(bool atStart)
    {
      // if shape is described by arcs, the termination is always a part of arc
      // so it cannot be perpendicular to the centerlines plane
      if (m_curves[atStart?0:m_curves.Count-1] is not Line line)
        return false;
      if (line.Direction.Normalize().IsParallelApproxTo(m_centerlinesPlaneNormal) != 0)
        return true;
      return false;
    }

    /// <summary>
    /// True when the fillet next to the end, curve 1 or Count - 2, is an arc whose normal is
    /// parallel to the centerlines plane normal, so that bend lies in the plane.
    /// </summary>
    bool isBarTerminationInCenterlinesPlane(bool atStart)
    {
      if (m_curves[atStart ? 1 : m_curves.Count-2] is not Arc arc)
        return false;
      if (arc.Normal.Normalize().IsParallelApproxTo(m_centerlinesPlaneNormal) != 0)
        return true;
      return false;
    }


    /// <summary>
    /// Fills segment.content and segment.alternateContent with the label for the entry. Crank
    /// segments are checked first: with a start crank, numbers 0 and 1 get the crank straight and
    /// angled lengths; with an end crank, lastSegNumber and lastSegNumber - 1 get them. A type not
    /// matched by the switch leaves both strings unchanged.
    /// </summary>
    void computeTextString(ref SegmentInfo segment, int lastSegNumber)
    {
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        if (segment.type == SegmentType.segment
          && segment.segmentNumber == 0)
        {
          getCrankLength(0, out segment.content, out segment.alternateContent);
          return;
        }
        else if (segment.type == SegmentType.segment
          && segment.segmentNumber == 1)
        {
          getCrankAngledLength(0, out segment.content, out segment.alternateContent);
          return;
        }
      }
      if (m_crankAtEnd != ElementId.InvalidElementId)
      {
        if (segment.type == SegmentType.segment
          && segment.segmentNumber == lastSegNumber)
        {
          getCrankLength(1, out segment.content, out segment.alternateContent);
          return;
        }
        else if (segment.type == SegmentType.segment
          && segment.segmentNumber == lastSegNumber - 1)
        {
          getCrankAngledLength(1, out segment.content, out segment.alternateContent);
          return;
        }
      }

      switch (segment.type)
      {
        case SegmentType.segment:
        case SegmentType.segmentOtherMultiplanar:
          getSegmentLength(segment.segmentNumber, out segment.content, out segment.alternateContent);
          break;
        case SegmentType.fakeSegment:
        case SegmentType.fakeSegmentOtherMultiplanar:
          getFakeSegmentLength(segment.segmentNumber, segment.curveIdx, out segment.content, out segment.alternateContent);
          break;
        // Hooks pass end 0 for the start and 1 for the end, the same convention the crank helpers
        // use.
        case SegmentType.hookAtStart:
          getHookLength(0, out segment.content, out segment.alternateContent);
          break;
        case SegmentType.hookAtEnd:
          getHookLength(1, out segment.content, out segment.alternateContent);
          break;
        case SegmentType.multiplanarConnector:
        case SegmentType.multiplanarStart:
        case SegmentType.multiplanarEnd:
          getSegmentLengthForMultiplanarConnector(out segment.content, out segment.alternateContent);
          break;
        case SegmentType.arc:
        case SegmentType.arcOtherMultiplanar:
        case SegmentType.lappedCircleOverlap:
          getArcLength(out segment.content, out segment.alternateContent);
          break;
        case SegmentType.customFillet:
        case SegmentType.customFilletOtherMultiplanar:
          getCustomFilletLength(segment.segmentNumber, segment.curveIdx, out segment.content, out segment.alternateContent);
          break;
      }
    }

    /// <summary>
    /// A fake segment is a by-segments segment with any 180-degree bend constraint. Arc
    /// definitions, connector numbers, negative or out-of-range numbers and missing segments give
    /// false.
    /// </summary>
    bool isFakeSegment(int segmentNumber)
    {
      int segNumber = segmentNumber;
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        segNumber = segmentNumber - 2;
      }
      if (segNumber < 0)
      {
        return false;
      }
      if (m_rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc)
      {
        return false;
      }
      SegmentType type;
      // The connector check uses the crank-adjusted number, so it matches the definition's own
      // numbering.
      if (isMultiplanarConnectorSegment(segNumber, out type))
      {
        return false;
      }
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null == defBySeg || segNumber >= defBySeg.NumberOfSegments)
      {
        return false;
      }
      
      RebarShapeSegment segment = defBySeg.GetSegment(segNumber);
      if (null == segment)
      {
        return false;
      }
      IList<RebarShapeConstraint> constraints = segment.GetConstraints();
      foreach (RebarShapeConstraint constraint in constraints)
      {
        if (constraint is RebarShapeConstraint180DegreeBendArcLength
            || constraint is RebarShapeConstraint180DegreeBendRadius
            || constraint is RebarShapeConstraint180DegreeDefaultBend)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Maps a segment number to a connector type, leaving multiplanarType as segment when it
    /// returns false. -1 is the start connector when there is no duplicate shape. For a by-segments
    /// definition, NumberOfSegments is the end connector, or the duplicate connector if a duplicate
    /// shape exists. Other definitions use 1 for that position.
    /// </summary>
    bool isMultiplanarConnectorSegment(int segmentNumber, out SegmentType multiplanarType)
    {
      multiplanarType = SegmentType.segment;
      RebarShapeMultiplanarDefinition multplanar = m_rebarShape.GetMultiplanarDefinition();
      if (null == multplanar)
      {
        return false;
      }
      if (segmentNumber == -1 && multplanar.IsStartConnectorPresent && !multplanar.IsDuplicateShapePresent)
      {
        multiplanarType= SegmentType.multiplanarStart;
        return true;
      }
      int max = 1;
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null != defBySeg)
      {
        max = defBySeg.NumberOfSegments;
        if (segmentNumber== max && multplanar.IsEndConnectorPresent && !multplanar.IsDuplicateShapePresent)
        {
          multiplanarType=SegmentType.multiplanarEnd;
          return true;
        }
        if (segmentNumber == defBySeg.NumberOfSegments && multplanar.IsDuplicateShapePresent)
        {
          multiplanarType = SegmentType.multiplanarConnector;
          return true;
        }
        return false;
      }
      if (segmentNumber == 1 && multplanar.IsDuplicateShapePresent)
      {
        multiplanarType = SegmentType.multiplanarConnector;
        return true;
      }
      if (segmentNumber == 1 && multplanar.IsEndConnectorPresent && !multplanar.IsDuplicateShapePresent)
      {
        multiplanarType = SegmentType.multiplanarEnd;
        return true;
      }

      return false;
    }

    /// <summary>
    /// True for a multiplanar shape with a start connector and no duplicate shape.
    /// </summary>
    bool hasMultiplanarConnectorAtStartWithoutDuplicatePlane()
    {
      RebarShapeMultiplanarDefinition multplanar = m_rebarShape.GetMultiplanarDefinition();
      if (null == multplanar)
      {
        return false;
      }
      return (multplanar.IsStartConnectorPresent && !multplanar.IsDuplicateShapePresent);
    }

    /// <summary>
    /// Returns the text shown when a schedule field has multiple values: the field's custom text if
    /// its display type is UseCustomText, otherwise its multiple-values text. A null field gives an
    /// empty string.
    /// </summary>
    public static string getVariesText(ScheduleField scheduleField)
    {
      string content = "";
      if(null==scheduleField)
        return content;

      MultipleValuesIndicationSettings multipleValuesIndicationSettings
        = MultipleValuesIndicationSettings.GetMultipleValuesIndicationSettings(scheduleField.Schedule.Document);
      if (null != multipleValuesIndicationSettings)
      {
        if (multipleValuesIndicationSettings.Custom)
        {
          content = multipleValuesIndicationSettings.CustomValue;
        }
        else
        {
          content = multipleValuesIndicationSettings.Value;
        }
      }

      if (scheduleField.MultipleValuesDisplayType == ScheduleFieldMultipleValuesDisplayType.UseCustomText)
      {
        content = scheduleField.MultipleValuesCustomText;
      }
      else
      {
        content = scheduleField.MultipleValuesText;
      }
      return content;
    }
    /// <summary>
    /// Crank, crank angled and hook lengths read the shape parameter that RebarUtils reports for
    /// that end (0 start, 1 end) and format it through getParameterValueFormated.
    /// </summary>
    void getCrankLength(int end, out string strContent, out string strAlternateContent)
    {
      strContent = "";
      strAlternateContent = "";

      ElementId idParam = RebarUtils.GetParamIdForMeasuringCrankLength(m_rebarShape, end);
      getParameterValueFormated(out strContent, out strAlternateContent,
        idParam, false, false, false, false);
    }
    void getCrankAngledLength(int end, out string strContent, out string strAlternateContent)
    {
      strContent = "";
      strAlternateContent = "";

      ElementId idParam = RebarUtils.GetParamIdForMeasuringCrankAngledLength(m_rebarShape, end);
      getParameterValueFormated(out strContent, out strAlternateContent,
        idParam, false, false, false, false);
    }
    void getHookLength(int end, out string strContent, out string strAlternateContent)
    {
      strContent = "";
      strAlternateContent = "";

      ElementId idParam = RebarUtils.GetParamIdForMeasureingHook(m_rebarShape, end);
      getParameterValueFormated(out strContent, out strAlternateContent,
        idParam, false, false, false, false);
    }
    /// <summary>
    /// Formats the first segment-length constraint of the matching shape segment, leaving empty
    /// strings if there is no segment definition, the number is out of range, or no such constraint
    /// exists. Example: with a start crank, display number 4 becomes shape segment 2.
    /// </summary>
    void getSegmentLength(int segmentNumber, out string strContent, out string strAlternateContent)
    {
      int segNumber = segmentNumber;
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        segNumber = segmentNumber - 2;
      }
      strContent = "";
      strAlternateContent = "";
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null == defBySeg || segNumber >= defBySeg.NumberOfSegments)
      {
        return;
      }

      if (isMultiplanarDuplicateWithConnectorAtStart())
      {
        // The duplicated shape with a start connector counts from the far end, so the index is
        // mirrored: with 6 segments, 0 becomes 5 and 2 becomes 3.
        segNumber = defBySeg.NumberOfSegments - segNumber - 1;
      }

      RebarShapeSegment segment = defBySeg.GetSegment(segNumber);
      if (null == segment)
      {
        return;
      }
      IList<RebarShapeConstraint> constraints = segment.GetConstraints();
      foreach (RebarShapeConstraint constraint in constraints)
      {
        RebarShapeConstraintSegmentLength segConst = constraint as RebarShapeConstraintSegmentLength;
        if (null != segConst)
        {
          ElementId idParam = segConst.GetParamId();
          getParameterValueFormated(out strContent, out strAlternateContent,
            idParam, false, false, false, false);
          return;
        }
      }
    }
    /// <summary>
    /// Same lookup and renumbering as getSegmentLength, but reads the 180-degree bend arc length
    /// constraint that marks a fake segment.
    /// </summary>
    void getFakeSegmentLength(int segmentNumber, int curveIdx, out string strContent, out string strAlternateContent)
    {
      int segNumber = segmentNumber;
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        segNumber = segmentNumber - 2;
      }
      strContent = "";
      strAlternateContent = "";
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null == defBySeg || segNumber >= defBySeg.NumberOfSegments)
      {
        return;
      }
      if (isMultiplanarDuplicateWithConnectorAtStart())
      {
        segNumber = defBySeg.NumberOfSegments - segNumber - 1;
      }

      RebarShapeSegment segment = defBySeg.GetSegment(segNumber);
      if (null == segment)
      {
        return;
      }
      IList<RebarShapeConstraint> constraints = segment.GetConstraints();
      foreach (RebarShapeConstraint constraint in constraints)
      {
        RebarShapeConstraint180DegreeBendArcLength segConst = constraint as RebarShapeConstraint180DegreeBendArcLength;
        if (null != segConst)
        {
          ElementId idParam = segConst.GetParamId();
          getParameterValueFormated(out strContent, out strAlternateContent,
            idParam, false, false, false, false);
          return;
        }
      }
    }

    /// <summary>
    /// Unlike the other helpers, this loop does not stop at a match. Each segment-length constraint
    /// it finds overwrites the strings, so the last one found is kept, and it separately reports
    /// whether a 180-degree bend arc length constraint exists.
    /// </summary>
    void getFakeSegmentOverallLength(int segmentNumber, int curveIdx,
      out string strContent, out string strAlternateContent, out bool hasArcLengthContraint)
    {
      int segNumber = segmentNumber;
      if (m_crankAtStart != ElementId.InvalidElementId)
      {
        segNumber = segmentNumber - 2;
      }
      strContent = "";
      strAlternateContent = "";
      hasArcLengthContraint = false;
      RebarShapeDefinitionBySegments defBySeg = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
      if (null == defBySeg || segNumber >= defBySeg.NumberOfSegments)
      {
        return;
      }
      if (isMultiplanarDuplicateWithConnectorAtStart())
      {
        segNumber = defBySeg.NumberOfSegments - segNumber - 1;
      }

      RebarShapeSegment segment = defBySeg.GetSegment(segNumber);
      if (null == segment)
      {
        return;
      }
      IList<RebarShapeConstraint> constraints = segment.GetConstraints();
      foreach (RebarShapeConstraint constraint in constraints)
      {
        RebarShapeConstraintSegmentLength segConst = constraint as RebarShapeConstraintSegmentLength;
        if (null != segConst)
        {
          ElementId idParam = segConst.GetParamId();
          getParameterValueFormated(out strContent, out strAlternateContent,
            idParam, false, false, false, false);
        }
        RebarShapeConstraint180DegreeBendArcLength segConstWithLengthCircle = constraint as RebarShapeConstraint180DegreeBendArcLength;
        if (null != segConstWithLengthCircle)
        {
          hasArcLengthContraint = true;
        }
      }
    }
  }
}
