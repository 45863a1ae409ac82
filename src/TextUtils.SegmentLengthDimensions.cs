/*
 * Builds an ordered list of SegmentInfo entries from the rebar's driving curves in m_curves, then
 * turns single entries of that list into segment-length dimensions or labels that are appended to
 * a BendingDetailAnnotationGeometryCollector. computeAllSegments walks the curves. It treats odd
 * indexes as bends between segments and tags each kept curve as a hook, fillet, segment, arc,
 * multiplanar or other-plane curve, fake segment, custom fillet or lapped-circle overlap, with a
 * running segment number. computeOneSegmentDimension must be given that list and an index into it.
 * It fills in the entry's text, constraints and text directions, writes the entry back into the
 * list, and then picks a generator by the entry's type. It may also call the fake-segment overall
 * dimension and the chord and arc-height helpers. All methods share the instance's curves, shape,
 * document, view, bar diameter and hook and crank ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Utils;
using ReinforcementUtilities;

namespace BendingDetails
{
  partial class TextUtils
  {
    #region Private members

    /// <summary>
    /// This function computes all possible segments in a multiplanar rebar element.
    /// </summary>
    /// <param name="reinforcementElement">The reinforcement element.</param>
    /// <param name="subelemKey">The sub element key.</param>
    /// <param name="computeFillets">True if fillets should be computed, false if fillets should be skipped.</param>
    /// <returns>List of all possible driving curves including fillets and hooks.</returns>
    IList<SegmentInfo> computeAllSegments(Element reinforcementElement, int subelemKey, bool computeFillets = false)
    {
      // These shape flags steer the walk below: circle and spiral bars skip ordinary segment
      // numbering, circle bars also get fillet entries beside their hooks and one overlap entry
      // after the loop, and arc bars get arc types instead of segment types.
      bool spiralBar = RebarUtils.isSpiralBar(m_rebarShape);
      bool arcBar = RebarUtils.isArcBar(m_rebarShape);
      bool circleBar = RebarUtils.isLappedCircleBar(m_rebarShape);

      IList<SegmentInfo> curvesInfo = new List<SegmentInfo>();
      // End index 0 is the start and 1 is the end. A valid hook id means that hook's curve is the
      // first or last entry of m_curves.
      bool hasHookAtStart = ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, subelemKey, 0) != ElementId.InvalidElementId;
      bool hasHookAtEnd = ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, subelemKey, 1) != ElementId.InvalidElementId;

      // A free-form bar kept straight yields just one entry, segment 0, for the first curve. The
      // hook flags are cleared so the circle-bar block below also acts as if there were no hooks.
      if(RebarUtils.isRebarFreeFormKeepStraight(reinforcementElement))
      {
        hasHookAtStart = false;
        hasHookAtEnd = false;
        SegmentInfo straightPath = new SegmentInfo();
        straightPath.segmentNumber = 0;
        straightPath.curveIdx = 0;
        straightPath.type = SegmentType.segment;
        straightPath.curve = m_curves[0];
        curvesInfo.Add(straightPath);
      }
      else
      {
        // With a start hook, curve 0 is the hook, curve 1 its bend and curve 2 the first real
        // segment, which is why the first segment is tested as ii == 2 further down.
        for(int ii = 0; ii < m_curves.Count; ii++)
        {
          SegmentInfo curveInfo = new SegmentInfo();
          // The start hook always gets number -3. For circle bars the bend after it (index 1) is
          // added here, because circle bars skip the normal loop body that would otherwise record
          // fillets.
          if(hasHookAtStart && ii == 0)
          {
            curveInfo.segmentNumber = -3;
            curveInfo.curveIdx = 0;
            curveInfo.type = SegmentType.hookAtStart;
            curveInfo.curve = m_curves[0];
            curvesInfo.Add(curveInfo);
            if(circleBar)
            {
              SegmentInfo filletSegmentInfo = new SegmentInfo();
              filletSegmentInfo.segmentNumber = -10;
              filletSegmentInfo.curveIdx = ii + 1;
              filletSegmentInfo.curve = m_curves[ii + 1];
              filletSegmentInfo.type = SegmentType.fillet;
              curvesInfo.Add(filletSegmentInfo);
            }
            continue;
          }
          else if(hasHookAtEnd && (ii == m_curves.Count - 1))
          {
            // if we are at the last element and have a hook (meaning from other side) we add fillet to previous non-circle segment
            if(circleBar)
            {
              // For circle bars the bend before the end hook (index ii - 1) is added first and the
              // hook entry, numbered -4, second. This keeps the end hook as the last list entry.
              SegmentInfo filletSegmentInfo = new SegmentInfo();
              filletSegmentInfo.segmentNumber = -10;
              filletSegmentInfo.curveIdx = ii - 1;
              filletSegmentInfo.curve = m_curves[ii - 1];
              filletSegmentInfo.type = SegmentType.fillet;
              curvesInfo.Add(filletSegmentInfo);
            }
            curveInfo = new SegmentInfo();
            curveInfo.segmentNumber = -4;
            curveInfo.curveIdx = m_curves.Count - 1;
            curveInfo.type = SegmentType.hookAtEnd;
            curveInfo.curve = m_curves[m_curves.Count - 1];
            curvesInfo.Add(curveInfo);
            continue;
          }

          // Circle and spiral bars add nothing for their body curves here. A lapped circle gets a
          // single overlap entry after the loop instead.
          if(circleBar || spiralBar)
          {
            continue;
          }

          // compute segment length style parameter, skip fillets
          if((ii % 2) != 0)
          {
            // fillets
            if(computeFillets)
            {
              // Fillet entries always carry -10 rather than a real segment number. When
              // computeFillets is false, the odd index is skipped without an entry.
              curveInfo.segmentNumber = -10;
              curveInfo.curveIdx = ii;
              curveInfo.curve = m_curves[ii];
              curveInfo.type = SegmentType.fillet;
              curvesInfo.Add(curveInfo);
            }
            continue;
          }

          // calculation of segment numbers for the following cases
          bool atMultiplanarEnd = hasHookAtStart ? ii == 2 : ii == 0;
          // Tentative numbering: start from -1 or 0, then derive the number from the nearest
          // earlier non-fillet entry. It counts down by one after an other-plane segment or arc,
          // and up by one otherwise. Example: previous segment 2, then a fillet entry, so step is
          // 2 and the new number is 3.
          curveInfo.segmentNumber = hasMultiplanarConnectorAtStartWithoutDuplicatePlane() ? -1 : 0;
          if(!atMultiplanarEnd)
          {
            SegmentInfo prevCurveInfo = curvesInfo[curvesInfo.Count - 1];
            int step = prevCurveInfo.type == SegmentType.fillet ? 2 : 1; // to compare against the previous non-fillet curve
            if(curvesInfo.Count > step - 1)
            {
              if(curvesInfo[curvesInfo.Count - step].type == SegmentType.arcOtherMultiplanar ||
                 curvesInfo[curvesInfo.Count - step].type == SegmentType.segmentOtherMultiplanar)
              {
                curveInfo.segmentNumber = curvesInfo[curvesInfo.Count - step].segmentNumber - 1;
              }
              else
              {
                curveInfo.segmentNumber = curvesInfo[curvesInfo.Count - step].segmentNumber + 1;
              }
            }
          }

          curveInfo.curveIdx = ii;
          curveInfo.curve = m_curves[ii];

          SegmentType additionlSegmentType;
          // The tentative number alone decides whether this curve is a multiplanar connector. If
          // it is, the returned type is used and the validity checks and renumbering below are
          // skipped.
          if(isMultiplanarConnectorSegment(curveInfo.segmentNumber, out additionlSegmentType))
          {
            curveInfo.type = additionlSegmentType;
            curvesInfo.Add(curveInfo);
            continue;
          }

          // Distance back to the nearest non-fillet entry: 1, or 2 when a fillet entry sits in
          // between. It stays 0 for the first segment, where the condition below is already
          // satisfied by atMultiplanarEnd.
          int lastCurveAddded = 0;
          if(!atMultiplanarEnd && curvesInfo.Count > 0)
          {
            SegmentInfo prevCurveInfo = curvesInfo[curvesInfo.Count - 1];
            lastCurveAddded = prevCurveInfo.type == SegmentType.fillet ? 2 : 1;
          }
          // A curve counts as an in-plane segment when it is the first one, or when the nearest
          // earlier non-fillet entry is a segment, arc or multiplanarStart. Its number is then
          // recomputed as 0 for the first segment or previous + 1, replacing the tentative value.
          if(atMultiplanarEnd ||
             (curvesInfo.Count > lastCurveAddded - 1 &&
               (curvesInfo[curvesInfo.Count - lastCurveAddded].type == SegmentType.segment ||
               (curvesInfo.Count > lastCurveAddded - 1 && curvesInfo[curvesInfo.Count - lastCurveAddded].type == SegmentType.arc)) ||
               (curvesInfo.Count > lastCurveAddded - 1 && curvesInfo[curvesInfo.Count - lastCurveAddded].type == SegmentType.multiplanarStart)))
          {
            //valid segment
            curveInfo.segmentNumber = atMultiplanarEnd ? 0 : curvesInfo[curvesInfo.Count - lastCurveAddded].segmentNumber + 1;
            // Arc bars record their in-plane pieces as arcs, so they are dimensioned later by arc
            // length rather than as straight lines.
            curveInfo.type = arcBar ? SegmentType.arc : SegmentType.segment;
            // A custom fillet describes the bend before this segment (curve ii - 1) and shares the
            // segment's number. If a plain fillet entry was just added for that bend, it is
            // replaced so the bend is listed only once.
            if(isCustomFillet(curveInfo.segmentNumber))
            {
              SegmentInfo customFilletSegmentInfo = new SegmentInfo();
              customFilletSegmentInfo.segmentNumber = curveInfo.segmentNumber;
              customFilletSegmentInfo.curveIdx = ii - 1;
              customFilletSegmentInfo.type = SegmentType.customFillet;
              customFilletSegmentInfo.curve = m_curves[ii - 1];
              if(curvesInfo.Count > 0 && curvesInfo[curvesInfo.Count - 1].type == SegmentType.fillet)
              {
                curvesInfo[curvesInfo.Count - 1] = customFilletSegmentInfo;
              }
              else
              {
                curvesInfo.Add(customFilletSegmentInfo);
              }
            }

            // When the number marks a fake segment, the bend before it becomes a fakeSegment entry
            // keeping the original number, and the real segment moves up by one. Example: number 2
            // gives fake entry 2 on curve ii - 1 and segment entry 3.
            if(isFakeSegment(curveInfo.segmentNumber))
            {
              curveInfo.segmentNumber++;
              SegmentInfo fakeSegmentInfo = new SegmentInfo();
              fakeSegmentInfo.segmentNumber = curveInfo.segmentNumber - 1;
              fakeSegmentInfo.curveIdx = ii - 1;
              fakeSegmentInfo.type = SegmentType.fakeSegment;
              fakeSegmentInfo.curve = m_curves[ii - 1];
              if (curvesInfo.Count > 0 && curvesInfo[curvesInfo.Count - 1].type == SegmentType.fillet)
              {
                curvesInfo[curvesInfo.Count - 1] = fakeSegmentInfo;
              }
              else
              {
                curvesInfo.Add(fakeSegmentInfo);
              }
            }
            // The segment is added after its custom-fillet or fake entry so the list stays in
            // curve order.
            curvesInfo.Add(curveInfo);
          }
          else if(curvesInfo.Count > 0)
          {
            // not valid curve possibly multiplanar
            // let's see if it's a connection to another plane, useful for multiplanar planar rebar
            SegmentInfo prevCurveInfo = curvesInfo[curvesInfo.Count - 1];
            int step = prevCurveInfo.type == SegmentType.fillet ? 2 : 1; // to compare against the previous non-fillet curve
            if(curvesInfo.Count > step - 1)
            {
              // Only a curve following a multiplanar connector or another other-plane segment is
              // kept as an other-plane curve, and numbering counts down. Example: connector
              // numbered 5 gives the next curve 4. A curve that passes neither test gets no entry
              // at all.
              if(curvesInfo[curvesInfo.Count - step].type == SegmentType.multiplanarConnector ||
                 curvesInfo[curvesInfo.Count - step].type == SegmentType.segmentOtherMultiplanar)
              {
                curveInfo.segmentNumber = curvesInfo[curvesInfo.Count - step].segmentNumber - 1;
                curveInfo.type = arcBar ? SegmentType.arcOtherMultiplanar : SegmentType.segmentOtherMultiplanar;

                if(isCustomFillet(curveInfo.segmentNumber))
                {
                  SegmentInfo customFilletSegmentInfo = new SegmentInfo();
                  customFilletSegmentInfo.segmentNumber = curveInfo.segmentNumber;
                  // On the other plane the custom fillet uses the following curve (ii + 1), unlike
                  // the in-plane case, which uses the preceding one.
                  customFilletSegmentInfo.curveIdx = ii + 1;
                  customFilletSegmentInfo.type = SegmentType.customFilletOtherMultiplanar;
                  customFilletSegmentInfo.curve = m_curves[ii + 1];
                  if(prevCurveInfo.type == SegmentType.fillet)
                  {
                    curvesInfo[curvesInfo.Count - 1] = customFilletSegmentInfo;
                  }
                  else
                  {
                    curvesInfo.Add(customFilletSegmentInfo);
                  }
                }

                // This mirrors the in-plane fake-segment case with the direction reversed.
                // Example: number -2 gives fake entry -2 and segment entry -3.
                if(isFakeSegment(curveInfo.segmentNumber))
                {
                  curveInfo.segmentNumber--;
                  SegmentInfo fakeSegmentInfo = new SegmentInfo();
                  fakeSegmentInfo.segmentNumber = curveInfo.segmentNumber + 1;
                  fakeSegmentInfo.curveIdx = ii - 1;
                  fakeSegmentInfo.type = SegmentType.fakeSegmentOtherMultiplanar;
                  fakeSegmentInfo.curve = m_curves[ii - 1];
                  if(prevCurveInfo.type == SegmentType.fillet)
                  {
                    curvesInfo[curvesInfo.Count - 1] = fakeSegmentInfo;
                  }
                  else
                  {
                    curvesInfo.Add(fakeSegmentInfo);
                  }
                }
                curvesInfo.Add(curveInfo);
              }
            }
          }
        }
      }

      // A lapped circle gets one overlap entry numbered 0, built from its first and last body arcs
      // with each hook and its bend skipped. Example: 7 curves with both hooks use arcs 2 and 4.
      if(circleBar)
      {
        SegmentInfo circleSegment = new SegmentInfo();
        circleSegment.segmentNumber = 0;
        int segStart = hasHookAtStart ? 2 : 0;
        int segEnd = hasHookAtEnd ? m_curves.Count - 3 : m_curves.Count - 1;
        if(m_curves.Count > segStart && m_curves.Count > segEnd)
        {
          circleSegment.curve = getLappedCircleOverlapCurve(m_curves[segStart] as Arc, m_curves[segEnd] as Arc, hasHookAtStart, hasHookAtEnd);
        }
        // When no overlap curve is available, the list is returned without the overlap entry.
        if(circleSegment.curve == null)
        {
          return curvesInfo;
        }

        circleSegment.type = SegmentType.lappedCircleOverlap;
        if(hasHookAtEnd)
        {
          // With an end hook, the last two entries are the bend and the hook added in the loop.
          // Inserting before them keeps hookAtEnd last, which computeOneSegmentDimension relies on
          // when it finds the last segment number.
          curvesInfo.Insert(curvesInfo.Count - 2, circleSegment);
        }
        else
        {
          curvesInfo.Add(circleSegment);
        }
      }

      return curvesInfo;
    }

    /// <summary>
    /// This method computes a text String for a segment, containing the length of driving curve. The text depends on settings and parameters.
    /// It gets the cached length from the segment info and get the param values from cash.
    /// </summary>
    /// <param name="allSegments">All possible segments.</param>
    /// <param name="ii">The current index to the allSegments.</param>
    /// <param name="hasStartConnector">True if rebar has start connector.</param>
    /// <param name="dimOptions">Other length options.</param>
    /// <param name="collector">Keep the generated graphics.</param>
    void computeOneSegmentDimension(IList<SegmentInfo> allSegments, int ii, bool hasStartConnector, SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
    {
      // The entry is worked on in a local and written back into allSegments twice. Both
      // write-backs happen before the list is passed to the text-direction helpers and before
      // later entries are processed.
      SegmentInfo segmentInfo = allSegments[ii];
      bool isOnOtherPlane = (segmentInfo.type == SegmentType.segmentOtherMultiplanar ||
       segmentInfo.type == SegmentType.arcOtherMultiplanar ||
       segmentInfo.type == SegmentType.fakeSegmentOtherMultiplanar ||
       segmentInfo.type == SegmentType.customFilletOtherMultiplanar);
      // Curves on another multiplanar plane get no dimension in this view.
      if(isOnOtherPlane)
      {
        // This curves will be placed on another plane, skip them
        return;
      }

      // Hooks are dimensioned only when the hook option is enabled. Otherwise they produce no
      // graphics at all.
      if(segmentInfo.type == SegmentType.hookAtStart || segmentInfo.type == SegmentType.hookAtEnd)
      {
        if(!dimOptions.m_segmentLengthForHooksEnabled)
        {
          return;
        }
      }

      // The number of the last real segment, which skips a trailing end hook. Example: entries
      // ending [segment 3, hookAtEnd -4] give lastIndx 3.
      int lastIndx = allSegments[allSegments.Count - 1].type == SegmentType.hookAtEnd ?
        allSegments[allSegments.Count - 2].segmentNumber :
        allSegments[allSegments.Count - 1].segmentNumber;
      computeTextString(ref segmentInfo, lastIndx);

      // List index 1 is treated as the start crank and index Count - 2 as the end crank. Each uses
      // crank constraints (0 = start, 1 = end) instead of the ordinary orthogonal constraints.
      if (m_crankAtStart != ElementId.InvalidElementId && ii == 1)
      {
        segmentInfo.orthogonalConstraintInfos = computeOrthogonalConstraintsForCrank(0, dimOptions.m_familyToViewTrf);
      }
      else if (m_crankAtEnd != ElementId.InvalidElementId && ii == allSegments.Count - 2)
      {
        segmentInfo.orthogonalConstraintInfos = computeOrthogonalConstraintsForCrank(1, dimOptions.m_familyToViewTrf);
      }
      else
      {
        segmentInfo.orthogonalConstraintInfos = computeOrthogonalConstraintInfos(segmentInfo);
      }
      allSegments[ii] = segmentInfo;

      // Lengths are drawn as labels outside the bar unless they are shown as dimensions. For
      // shapes defined by arc, arc lengths follow their own option instead.
      bool keepContentOutside = !dimOptions.m_segmentLengthsAsDimensions;
      bool keepArcLengthContentOutside = m_rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc ?
        !dimOptions.m_segmentLengthsForArcsAsDimensions :
        !dimOptions.m_segmentLengthsAsDimensions;

      // This snapshot holds the entry as written back after text and constraints. Its
      // hookOverlappedWithSegment is passed to the out-of-plane generators below.
      SegmentInfo innerSegmentInfo = allSegments[ii];
      if(innerSegmentInfo.type == SegmentType.hookAtStart || innerSegmentInfo.type == SegmentType.hookAtEnd)
      {
        // Compute its position based on the last segment (aka before hook)
        computeTextDirectionsForHook(allSegments, (ii == 0), keepContentOutside, dimOptions.m_segmentLengthDimensionsOffset,
          out segmentInfo.position, out segmentInfo.baseDirection, out segmentInfo.upDirection);
      }
      else
      {
        // Ordinary entries get their position and text directions from their neighbours in
        // allSegments, which is why the list was updated first.
        computeTextDirections(allSegments, ii, hasStartConnector, out segmentInfo.position, out segmentInfo.baseDirection, out segmentInfo.upDirection);
      }
      allSegments[ii] = segmentInfo;

      // The 3D test uses the first sub-element of m_subElems, not an element taken from the
      // segment entry.
      bool is3DRebar = RebarUtils.Is3DReinforcement(m_doc.GetElement(m_subElems[0].ElementId), m_subElems[0].SubelementKey, true);
      bool isFirstSegmentAndInside3DRebarAndHasCrank = is3DRebar && m_crankAtStart != ElementId.InvalidElementId &&
        (segmentInfo.segmentNumber == 1 || segmentInfo.segmentNumber == 0);
      // && binds tighter than ||, so this reads as (Count > 3 and matches the second-to-last
      // entry) or (Count > 2 and matches the last entry).
      bool isOneOfLastTwoSegments = allSegments.Count > 3 && segmentInfo.segmentNumber == allSegments[allSegments.Count - 2].segmentNumber ||
        allSegments.Count > 2 && segmentInfo.segmentNumber == allSegments[allSegments.Count - 1].segmentNumber;
      bool is3DRebarAndLastSegmentAndHasCrank = is3DRebar && isOneOfLastTwoSegments && m_crankAtEnd != ElementId.InvalidElementId;
      
      bool orthogonalDimsAreNeeded = dimOptions.m_otherDimsEnabled && segmentInfo.orthogonalConstraintInfos != null &&
        segmentInfo.orthogonalConstraintInfos.Count > 0;
      if (orthogonalDimsAreNeeded)
      {
        // A crank lying out of the bar plane gets only its crank dimensions. The method returns
        // here, so no length text or other dimension is produced for that entry.
        if (is3DRebar && (isFirstSegmentAndInside3DRebarAndHasCrank && (segmentInfo.segmentNumber == 1) ||
          is3DRebarAndLastSegmentAndHasCrank && segmentInfo.segmentNumber == allSegments.Count - 2))
        {
          generateOrthogonalDimensionsForCrankOutsideOfPlane(segmentInfo, segmentInfo.segmentNumber, dimOptions.m_keepTextOutside,
            dimOptions.m_segmentLengthDimensionsOffset, dimOptions.m_barRepresentedAsRibbon, dimOptions.m_refLinesGStyleId,
            dimOptions.m_rotAt90ToFitScheduleCell, dimOptions.m_familyToViewTrf, collector);
          return;
        }
        else
        {
          // Dimension numbering: add one when there is a start hook, then subtract one for each
          // fakeSegment before ii and add one for each multiplanarStart before ii. Example: start
          // hook, segment 2 and one earlier fake give 2.
          int num = m_hookAtStart != ElementId.InvalidElementId ? segmentInfo.segmentNumber + 1 : segmentInfo.segmentNumber; // then our dim numbers will be 1-based
          for(int mm = 0; mm < ii; mm++)
          {
            if(allSegments[mm].type == SegmentType.fakeSegment)
            {
              num--;
            }
            if(allSegments[mm].type == SegmentType.multiplanarStart)
            {
              num++;
            }
          }

          Transform transform = dimOptions.m_isometricTransformation.Inverse;
          generateOrthogonalDimensions(segmentInfo, num, dimOptions.m_keepTextOutside, dimOptions.m_segmentLengthDimensionsOffset, dimOptions.m_barRepresentedAsRibbon,
            transform, dimOptions.m_refLinesGStyleId, dimOptions.m_rotAt90ToFitScheduleCell, dimOptions.m_familyToViewTrf, collector, m_curves, false);
        }
      }

      bool content3D = dimOptions.m_barRepresentedAsRibbon;
      // This comes before the empty-content check, so a fake segment can get its overall dimension
      // even when it has no length text of its own.
      if (segmentInfo.type == SegmentType.fakeSegment && dimOptions.m_otherDimsEnabled)
      {
        generateOverallDimForFakeSegment(segmentInfo, dimOptions, content3D, collector);
      }

      if (segmentInfo.content == "")
      {
        // Not a valid dimension possibly only having orthogonal dimensions
        return;
      }

      // Branch order matters. Hooks, multiplanar pieces and cranks are caught first, and only then
      // are plain straight segments and arcs handled. The offset adds the dimension offset only
      // when lengths are shown as dimensions.
      if (segmentInfo.type == SegmentType.hookAtStart || segmentInfo.type == SegmentType.multiplanarStart || isFirstSegmentAndInside3DRebarAndHasCrank)
      {
        // curves at the start that lie outside of the bar plane, or a crank at start
        generateLinearDimensionForCurvesOutsideOfBarPlaneAtStart(segmentInfo, dimOptions.m_keepTextOutside, keepContentOutside, segmentInfo.additinalOffset + (keepContentOutside ? 0 : dimOptions.m_segmentLengthDimensionsOffset), content3D,
          innerSegmentInfo.hookOverlappedWithSegment, is3DRebar, dimOptions.m_curvesAreScaled, isFirstSegmentAndInside3DRebarAndHasCrank, dimOptions.m_refLinesGStyleId,
          collector);
      }
      else if (segmentInfo.type == SegmentType.hookAtEnd || segmentInfo.type == SegmentType.multiplanarConnector || segmentInfo.type == SegmentType.multiplanarEnd ||
        is3DRebarAndLastSegmentAndHasCrank)
      {
        // curves at the end that lie outside of the bar plane, or a crank at end
        generateLinearDimensionForCurvesOutsideOfBarPlaneAtEnd(segmentInfo, dimOptions.m_keepTextOutside, keepContentOutside, segmentInfo.additinalOffset + (keepContentOutside ? 0 : dimOptions.m_segmentLengthDimensionsOffset), content3D,
          innerSegmentInfo.hookOverlappedWithSegment, is3DRebar, dimOptions.m_curvesAreScaled, is3DRebarAndLastSegmentAndHasCrank, dimOptions.m_refLinesGStyleId,
          collector);
      }
      else if ((segmentInfo.curve as Line) != null && segmentInfo.type == SegmentType.segment)
      {
        // Same numbering rule as for orthogonal dimensions above.
        int num = m_hookAtStart != ElementId.InvalidElementId ? segmentInfo.segmentNumber + 1 : segmentInfo.segmentNumber; // then our dim numbers will be 1-based
        for(int mm = 0; mm < ii; mm++)
        {
          if(allSegments[mm].type == SegmentType.fakeSegment)
          {
            num--;
          }
          if(allSegments[mm].type == SegmentType.multiplanarStart)
          {
            num++;
          }
        }

        Transform transform = dimOptions.m_isometricTransformation.Inverse;

        Line l1 = null;
        Line l2 = null;
        // Reference lines are measured on the centerlines with the bar terminations in the same
        // plane. The result feeds both the special generator and the reference-line lookup.
        IList<Curve> centerlines = getCenterlinesWithBarTerminationInSamePlane(m_curves, m_centerlinesPlaneNormal, m_hookAtStart, m_hookAtEnd,
          m_crankAtStart, m_crankAtEnd, m_rebarShape.GetMultiplanarDefinition());

        // A segment next to a fake segment or custom fillet uses a dedicated generator. The bounds
        // never count the first or last list entry as such a neighbour.
        if ((ii + 1 < allSegments.Count - 1 && allSegments[ii + 1].type == SegmentType.fakeSegment) ||
          (ii - 1 > 0 && allSegments[ii - 1].type == SegmentType.fakeSegment) ||
          (ii + 1 < allSegments.Count - 1 && allSegments[ii + 1].type == SegmentType.customFillet) ||
          (ii - 1 > 0 && allSegments[ii - 1].type == SegmentType.customFillet))
        {
          generateLinearDimensionForSegNextToFakeSegOrCustomFillet(allSegments, ii, num, centerlines, transform,
            (keepContentOutside ? 0 : dimOptions.m_segmentLengthDimensionsOffset), content3D,
            dimOptions.m_keepTextOutside, keepContentOutside, dimOptions.m_refLinesGStyleId, collector);
        }
        else
        {
          // Reference lines at the start (true) and end (false) of segment num bound the linear
          // dimension.
          l1 = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
            num, true, centerlines, m_centerlinesPlaneNormal, m_barDiameter, m_outOfPlaneBendDiameter,
            m_hookAtStart, m_hookAtEnd) as Line;
          l2 = ReinfUtilitiesWrapper.GetReferenceLineForMeasuringSegment(
            num, false, centerlines, m_centerlinesPlaneNormal, m_barDiameter, m_outOfPlaneBendDiameter,
            m_hookAtStart, m_hookAtEnd) as Line;


          IList<GeometryObject> graphics = new List<GeometryObject>();
          // As labels, straight lengths go to the SegmentLabel category. As dimensions, they go to
          // SegmentDimension, with the offset corrected by the collector for that category and up
          // direction.
          BendingDetailAnnotationGeometryCollector.Categories dimArea = keepContentOutside ?
              BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel :
              BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension;
          generateLinearDimension(l1, l2, segmentInfo.curve, segmentInfo.content, segmentInfo.alternateContent,
            collector.GetCorrectedLinearOffset(m_doc, dimArea, segmentInfo.upDirection,
            (keepContentOutside ? 0 : dimOptions.m_segmentLengthDimensionsOffset)), content3D, dimOptions.m_keepTextOutside,
            keepContentOutside, segmentInfo.upDirection, transform, dimOptions.m_refLinesGStyleId, ref graphics);

          if(keepContentOutside)
          {
            collector.AppendLabel(m_doc, dimArea, graphics);
          }
          else
          {
            collector.AppendDimension(dimArea, segmentInfo.upDirection, graphics);
          }
        }
      }
      else if (segmentInfo.type == SegmentType.arc
               || segmentInfo.type == SegmentType.lappedCircleOverlap
               || segmentInfo.type == SegmentType.customFillet
               || segmentInfo.type == SegmentType.fakeSegment)
      {
        // Dimension arcs
        Arc outerArc = null;
        Arc innerArc = null;

        // The arc text keeps its position only when text is not forced outside and arc lengths are
        // drawn as dimensions.
        bool keepArcContentOutSide = !dimOptions.m_keepTextOutside && !keepArcLengthContentOutside;

        // Arc-length labels are stored under OverallDimension, unlike straight-segment labels,
        // which use SegmentLabel.
        BendingDetailAnnotationGeometryCollector.Categories dimArea = keepArcLengthContentOutside ?
            BendingDetailAnnotationGeometryCollector.Categories.OverallDimension :
            BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension;
        double corrOffset = keepArcLengthContentOutside ? 0 : (dimOptions.m_segmentLengthDimensionsOffset);
        OffsetConstraintBase ofsConstraint = null;
        if(keepArcLengthContentOutside)
            corrOffset = collector.GetCorrectedLinearOffset(m_doc, dimArea, null, corrOffset);
        else
        {
          // In dimension mode the offset is constrained along a ray that starts one arc radius
          // back from the normalized up direction. Example: radius 0.5 and up (0,1,0) give start
          // (0,-0.5,0). For a non-arc curve the radius stays 0.
          double barRadius = 0;
          if (segmentInfo.curve is Arc) barRadius = (segmentInfo.curve as Arc).Radius;
          var ofsDir = segmentInfo.upDirection.Normalize();
          var ofsStart = -ofsDir * barRadius;
          ofsConstraint = collector.CreateRayOffsetConstraint(dimArea, ofsStart, ofsDir);
     
          corrOffset = collector.GetCorrectedLinearOffset(m_doc, ofsConstraint, segmentInfo.upDirection, corrOffset);
        }

        // The outer arc supplies the radial direction at its midpoint for the text. The inner arc
        // is reused for the chord and arc-height dimensions.
        GeometryObject dimEl = ComputeArcLengthDimensionForSegment(allSegments, ii, keepArcContentOutSide, dimOptions.m_barRepresentedAsRibbon,
            corrOffset, out outerArc, out innerArc);

        if (dimEl != null && outerArc != null)
        {
          // ortogonal direction to outer arc
          var normalDir = outerArc.Evaluate(0.5, /* normalized */ true) - outerArc.Center;
          // The text position is removed unless the arc text keeps its position, as decided above.
          ReinforcementUtilities.BendingDetailInternals.AlterDimensionGraphics(
            /*removeTextPosition*/ !keepArcContentOutSide, false, outerArc, normalDir,
            allSegments[ii].content, allSegments[ii].alternateContent, m_doc, m_modelToSheetScale, keepArcLengthContentOutside, dimEl);

          if (keepArcLengthContentOutside)
            collector.AppendLabel(m_doc, dimArea, new GeometryObject[] { dimEl });
          else
            collector.AppendDimension(dimArea, segmentInfo.upDirection, ofsConstraint, new GeometryObject[] { dimEl });
        }

        // Chord
        if(segmentInfo.type == SegmentType.arc && RebarUtils.isArcBar(m_rebarShape) && dimOptions.m_otherDimsEnabled)
        {
          addChordDimension(innerArc, dimOptions, collector);
          addArcHeightDimension(innerArc, dimOptions, collector);
        }
      }
    }

    /// <summary>
    /// This method sets the overall dimension for fake segment i.e. the parameter of the arc that is on another plane to be "OverallDimension".
    /// </summary>
    /// <param name="segment">The segment.</param>
    /// <param name="dimOptions">The options.</param>
    /// <param name="addHalfOfDiameterToOffset">The offset should take half of the rebar diameter.</param>
    /// <param name="collector">Keep the generated graphics.</param>
    void generateOverallDimForFakeSegment(SegmentInfo segment, SegmentLengthDimOptions dimOptions, bool addHalfOfDiameterToOffset, BendingDetailAnnotationGeometryCollector collector)
    {
      String content = "";
      String alternateContent = "";
      bool isOverallConstraint = false;
      // Fills the text and reports whether the value comes from an overall constraint. Empty text
      // means no dimension.
      getFakeSegmentOverallLength(segment.segmentNumber, segment.curveIdx, out content, out alternateContent, out isOverallConstraint);
      if (content == "")
      {
        // Not valid
        return;
      }
      Arc arc = segment.curve as Arc;
      // Only fake segments whose curve is an arc get an overall dimension.
      if (arc == null)
        return;

      // here we assume that the arc always stacks vertically, meaning that the y coord different from arc end to start
      Func<double, XYZ> makePoint = (param) =>
      { var oPoint = arc.Evaluate(param, /* normalized */ true);
       
        // Pushes a point on the arc outward by half the bar diameter, so the dimension measures to
        // the outer face of the bar.
        return oPoint + (oPoint - arc.Center).Normalize() * m_barDiameter / 2.0;
      };
      var startPoint = makePoint(0);
      var endPoint = makePoint(1);
      var midPoint = arc.Evaluate(0.5, /* normalized */ true);
      var ortogonalDir = (midPoint - arc.Center).Normalize();
      // 1.1 times the document's short curve tolerance times the view scale, so the extension
      // lines stay longer than the shortest curve Line.CreateBound accepts.
      double endPointShift = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
      // compute the endpoints
      Line l1 = Line.CreateBound(startPoint, startPoint - ortogonalDir * endPointShift);
      Line l2 = Line.CreateBound(endPoint, endPoint - ortogonalDir * endPointShift);
      // here we again assume that the arc always stacks vertically, meaning that the y coord different from arc end to start
      var normalDirOrtoPlane = ortogonalDir.CrossProduct(arc.Normal).Normalize();
      // The measuring line is 2 units long and runs through the arc midpoint. Its direction,
      // perpendicular to both the outward direction and the arc normal, sets the axis along which
      // the dimension measures.
      Line l3 = Line.CreateBound(midPoint + normalDirOrtoPlane, midPoint - normalDirOrtoPlane);
      
      double offset = dimOptions.m_segmentLengthDimensionsOffset;
      // for an overall constraint, move the dimension further out
      if (isOverallConstraint)
      {
        if (dimOptions.m_segmentLengthsAsDimensions) offset += dimOptions.m_segmentLengthDimensionsOffset;
        offset += getTextHeightPlusOffset();
      }
      IList<GeometryObject> graphics = new List<GeometryObject>();
      generateLinearDimension(l1, l2, l3, content, alternateContent, collector.GetCorrectedLinearOffset(m_doc, BendingDetailAnnotationGeometryCollector.Categories.OverallDimension, ortogonalDir, offset), addHalfOfDiameterToOffset, dimOptions.m_keepTextOutside,
                              false, ortogonalDir, dimOptions.m_isometricTransformation.Inverse, dimOptions.m_refLinesGStyleId, ref graphics);
      collector.AppendDimension(BendingDetailAnnotationGeometryCollector.Categories.OverallDimension, ortogonalDir, graphics);
    }

    /// <summary>
    /// This method calculates and adds the additional arc height dimension to the bending details.
    /// </summary>
    /// <param name="arc">The base curve for arc.</param>
    /// <param name="dimOptions">The options.</param>
    /// <param name="collector">Keep the generated graphics.</param>
    void addArcHeightDimension(Arc arc, SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
    {
      if (arc == null)
        return;

      // Only shapes defined by arc have a sagitta. The first sagitta-length constraint found
      // supplies the formatted value, and with none the text stays empty and nothing is drawn.
      RebarShapeDefinitionByArc rbd = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
      if (rbd == null)
        return;

      String content = "";
      String alternateContent = "";

      // we need to find the sagitta length parameter
      IList<RebarShapeConstraint> rbs = rbd.GetConstraints();
      foreach(RebarShapeConstraint constraint in rbs)
      {
        RebarShapeConstraintSagittaLength sagittaConstraint = constraint as RebarShapeConstraintSagittaLength;
        if (sagittaConstraint != null)
        {
          ElementId id = sagittaConstraint.GetParamId();
          // find the value we need
          getParameterValueFormated(out content, out alternateContent, id, false, false);
          break;
        }
      }

      if (content == "")
        // not valid
        return;

      // The dimension spans from the chord midpoint to the arc midpoint pushed outward by half the
      // bar diameter, which is the bar's outer height above the chord.
      XYZ start = arc.GetEndPoint(0);
      XYZ end = arc.GetEndPoint(1);

      var midPoint = (start + end) / 2.0;

      var arcMidPoint = arc.Evaluate(0.5, /* normalized */ true);
      arcMidPoint = arcMidPoint + (arcMidPoint - arc.Center).Normalize() * m_barDiameter / 2.0;
      // Here dirToCenter is the unit chord direction from start to end. It is used both to build
      // the extension lines and as the offset direction.
      var dirToCenter = (end - start).Normalize();

      double endPointShift = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
      Line l1 = Line.CreateBound(end, end - dirToCenter * endPointShift);
      Line l2 = Line.CreateBound(arcMidPoint, arcMidPoint - dirToCenter * endPointShift);
      Line l3 = null;
      // When the chord midpoint and arc midpoint are too close for Line.CreateBound, the measuring
      // line falls back to one of length endPointShift ending at the arc midpoint.
      try
      {
        l3 = Line.CreateBound(midPoint, arcMidPoint);
      }
      catch(Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
      {
        XYZ dir = (arcMidPoint - midPoint).Normalize();
        l3 = Line.CreateBound(arcMidPoint - dir * endPointShift, arcMidPoint);
      }

      IList<GeometryObject> graphics = new List<GeometryObject>();
      BendingDetailAnnotationGeometryCollector.Categories dimArea = BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension;
      // No extra offset is requested; only the collector's correction for SegmentDimension along
      // the chord direction is applied.
      double offs = collector.GetCorrectedLinearOffset(m_doc, dimArea, dirToCenter, 0);
      generateLinearDimension(l1, l2, l3, content, alternateContent, offs, false,
                              dimOptions.m_keepTextOutside, false, dirToCenter, dimOptions.m_isometricTransformation.Inverse, dimOptions.m_refLinesGStyleId, ref graphics);
      collector.AppendDimension(dimArea, dirToCenter, graphics);
    }

    /// <summary>
    /// This method calculates and adds the additional chord length dimension to the bending details.
    /// </summary>
    /// <param name="arc">The base curve for arc.</param>
    /// <param name="dimOptions">The options.</param>
    /// <param name="collector">Keep the generated graphics.</param>
    void addChordDimension(Arc arc, SegmentLengthDimOptions dimOptions, BendingDetailAnnotationGeometryCollector collector)
    {
      if (arc == null)
        return;

      RebarShapeDefinitionByArc rbd = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
      if (rbd == null)
        return;

      String content = "";
      String alternateContent = "";

      // we need to find the parameter the has the start and end points
      IList<RebarShapeConstraint> rbs = rbd.GetConstraints();
      // The first chord-length constraint supplies the formatted value. With none, the text stays
      // empty and the method returns.
      foreach(RebarShapeConstraint constraint in rbs)
      {
        RebarShapeConstraintChordLength chordConstraint = constraint as RebarShapeConstraintChordLength;
        if (chordConstraint != null)
        {
          ElementId id = chordConstraint.GetParamId();
          // find the value we need
          getParameterValueFormated(out content, out alternateContent, id, false, false);
          break;
        }
      }

      if (content == "")
        // not valid
        return;

      XYZ start = arc.GetEndPoint(0);
      XYZ end = arc.GetEndPoint(1);

      var midPoint = arc.Evaluate(0.5, /* normalized */ true);

      // Direction from the arc midpoint toward the center. It is the offset direction for the
      // chord dimension.
      var dirToCenter = (arc.Center - midPoint).Normalize();
      var shiftedEnd = end;
      // Only the measuring line uses the possibly adjusted end point. The extension line at the
      // end below still starts at the arc's true end point.
      adjustPointToBeOutsideOfShortCurveTolerance(start, ref shiftedEnd);
      Line arcLine = Line.CreateBound(start, shiftedEnd);

      // Extension lines run from each chord end toward the arc's bulge, each 1.1 times the short
      // curve tolerance times the view scale long.
      var dirFromMidPoint = (midPoint - (start + end) / 2.0).Normalize();
      Line l1 = Line.CreateBound(start, start + dirFromMidPoint * m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1);
      Line l2 = Line.CreateBound(end, end + dirFromMidPoint * m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1);


      IList<GeometryObject> graphics = new List<GeometryObject>();

      // The chord dimension uses the segment-length offset, corrected by the collector for the
      // SegmentDimension category and the direction toward the center.
      generateLinearDimension(l1, l2, arcLine, content, alternateContent,
        collector.GetCorrectedLinearOffset(m_doc, BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension, dirToCenter, dimOptions.m_segmentLengthDimensionsOffset), false, dimOptions.m_keepTextOutside,
                              false, dirToCenter, dimOptions.m_isometricTransformation.Inverse, dimOptions.m_refLinesGStyleId, ref graphics);
      collector.AppendDimension(BendingDetailAnnotationGeometryCollector.Categories.SegmentDimension, dirToCenter, graphics);
    }
    #endregion
  }
}
