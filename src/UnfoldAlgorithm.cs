/*
 * Resolves a clash between the first and last main segments of a bent bar centerline, hooks
 * included, by rotating the start of the bar about its first bend. UnfoldCenterlines tests the two
 * end ribbons and searches small rotation angles in both directions, checking each with
 * isValidUnfoldSolution. applyUnfoldSolution then rotates the leading curves and rebuilds the
 * first bend as two lines meeting at a new corner, joined by a fillet of the old radius. One call
 * applies at most one rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MathUtils = BendingDetails.MathUtils;
using ReinfUtilitiesWrapper = ReinforcementUtilities.ReinfUtilitiesWrapper;

namespace BendingDetails
{
    /// <summary>
    /// Graphical section code specific to BendingDetails
    /// </summary>
    public static class UnfoldAlgorithm
    {
        /// <summary>
        /// Implements only 1 step of the unfold algorithm for the first 2 segments of the hook + the 2 hook segments
        /// </summary>
        /// <returns> returns false if lines are linear </returns>
        internal static bool UnfoldCenterlines(ref IList<Curve> centerlines, XYZ centerlinesNormal,
                                               bool hasHookAtStart, bool hasHookAtEnd, double barDiameter,
                                               out int idxUnfolded)
        {
            // idxUnfolded stays -1 unless a rotation is applied.
            idxUnfolded = -1;

            // Example: 9 curves with hooks at both ends give main segments 2 to 6.
            int idxCenterlinesFirstCurve = hasHookAtStart ? 2 : 0,
                idxCenterlinesLastCurve = hasHookAtEnd ? (centerlines.Count() - 3) : (centerlines.Count() - 1);

            IList<RibbonCurve> ribbonCurves = new List<RibbonCurve>();

            ribbonCurves.Add(new RibbonCurve(centerlines[idxCenterlinesFirstCurve],
                                             hasHookAtStart ? centerlines[1] : null,
                                             hasHookAtStart ? centerlines[0] : null,
                                             centerlinesNormal, barDiameter));
            ribbonCurves.Add(new RibbonCurve(centerlines[idxCenterlinesLastCurve],
                                             hasHookAtEnd ? centerlines[idxCenterlinesLastCurve + 1] : null,
                                             hasHookAtEnd ? centerlines[idxCenterlinesLastCurve + 2] : null,
                                             centerlinesNormal, barDiameter));

            // With no clash between the two end ribbons there is nothing to unfold, so the call
            // reports success without changing anything.
            if (!ribbonCurves[0].IntersectWith(ribbonCurves[1], false))
                return true;

            // The curve after the first main segment is taken as the first bend's arc and the next
            // as a line. The rotation pivots on the arc's centre, and nextSegDir is the fixed
            // reference for how far the bend opens.
            XYZ bendAxisPoint = (centerlines[idxCenterlinesFirstCurve + 1] as Arc).Center;
            XYZ nextSegDir = (centerlines[idxCenterlinesFirstCurve + 2] as Line).Direction.Normalize();

            bool didRotate = false;
            // Angles of 1, 4, 7 and so on up to 79 degrees are tried, each first positive and then
            // negative about the normal, stopping at the first that passes.
            for (int angleDegree = 1; angleDegree < 80 && !didRotate; angleDegree += 3)
            {
                for (int rotationStep = 0; rotationStep < 2 && !didRotate; rotationStep++)
                {
                    double angleInRadians = Math.PI * angleDegree / 180;
                    if (rotationStep == 1) angleInRadians *= -1;
                    Transform rotation = Transform.CreateRotationAtPoint(centerlinesNormal, angleInRadians, bendAxisPoint);

                    if (isValidUnfoldSolution(ribbonCurves[0], ribbonCurves[1], rotation, nextSegDir))
                    {
                        // Once an angle passes, extra degrees are tried from the largest down and
                        // the first that still passes is applied; an extra of 0 is the angle just
                        // accepted.
                        for (int extraDegrees = DebugUtils.GetUnfoldDegreeToAdd(); extraDegrees >= 0; extraDegrees--)
                        {
                            angleInRadians = Math.PI * (angleDegree + extraDegrees) / 180;
                            if (rotationStep == 1) angleInRadians *= -1;
                            rotation = Transform.CreateRotationAtPoint(centerlinesNormal, angleInRadians, bendAxisPoint);

                            if (isValidUnfoldSolution(ribbonCurves[0], ribbonCurves[1], rotation, nextSegDir))
                            {
                                didRotate = true;
                                applyUnfoldSolution(idxCenterlinesFirstCurve, rotation, ref centerlines);
                                idxUnfolded = idxCenterlinesFirstCurve;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private static bool isValidUnfoldSolution(RibbonCurve ribbonCurve1, RibbonCurve ribbonCurve2,
                                                  Transform rotation, XYZ nextSegDir)
        {
            // Only the first ribbon is rotated, and the candidate fails if that copy still clashes
            // with the last ribbon.
            RibbonCurve aux = ribbonCurve1.CreateTransformed(rotation);
            if (aux.IntersectWith(ribbonCurve2, false))
                return false;

            // Both angles run from the first segment's reversed direction to the next segment's
            // direction. Example: with 90 degrees before rotation, 95 after passes and 85 fails,
            // because the bend must open; results at or near 180 degrees fail as well.
            XYZ vectInPrevSegDir = (ribbonCurve1.Curve as Line).Direction.Normalize() * (-1);
            double angleInit = vectInPrevSegDir.AngleTo(nextSegDir);

            XYZ vectInCurrSegDir = (aux.Curve as Line).Direction.Normalize() * (-1);
            double angleCurrent = vectInCurrSegDir.AngleTo(nextSegDir);

            // we need to continue increasing the angle (not decreasing it)
            if (MathUtils.isGreaterThanOrAlmostEqual(angleInit, angleCurrent))
                return false;

            // this also implies that the rotation above does not cross the initial position
            if (MathUtils.isGreaterThanOrAlmostEqual(angleCurrent, Math.PI))
                return false;

            return true;
        }

        private static void applyUnfoldSolution(int idxLastRotated, Transform rotation,
                                                ref IList<Curve> centerlines)
        {
            // Curves 0 to idxLastRotated are the start hook line, its arc and the first main
            // segment, or only the first segment when there is no hook.
            for (int i = 0; i <= idxLastRotated; i++)
                centerlines[i] = centerlines[i].CreateTransformed(rotation);

            // The rebuild needs a line, the bend arc and another line; if they are missing, the
            // inverse transform restores the input positions.
            if (idxLastRotated + 2 >= centerlines.Count 
                || centerlines[idxLastRotated] as Line == null
                || centerlines[idxLastRotated+2] as Line == null )
            {
                // should never be here
                for (int i = 0; i <= idxLastRotated; i++)
                    centerlines[i] = centerlines[i].CreateTransformed(rotation.Inverse);
                return;
            }

            // Extending the rotated segment and the segment after the bend as unbound lines gives
            // their new corner. If the lines do not meet in one point, the rotated curves are kept
            // and the bend is not rebuilt.
            Line line1 = Line.CreateUnbound(
                centerlines[idxLastRotated].GetEndPoint(0),
                (centerlines[idxLastRotated] as Line).Direction);
            Line line2 = Line.CreateUnbound(
                centerlines[idxLastRotated + 2].GetEndPoint(0),
                (centerlines[idxLastRotated + 2] as Line).Direction);
            IntersectionResultArray intersect = null; 
            line1.Intersect(line2, out intersect);
            if (intersect == null || intersect.Size != 1)
                return;
            
            // If building the lines or the fillet throws ArgumentsInconsistentException, the
            // exception is swallowed, leaving the rotated curves and the old bend in place.
            try
            {
                // Each segment is cut or extended to the corner, keeping the rotated segment's
                // start and the far end of the next segment.
                Line bentLine1 = Line.CreateBound(centerlines[idxLastRotated].GetEndPoint(0),
                                                  intersect.get_Item(0).XYZPoint);

                Line bentLine2 = Line.CreateBound(intersect.get_Item(0).XYZPoint,
                                                  centerlines[idxLastRotated + 2].GetEndPoint(1));

                Curve fillet = ReinfUtilitiesWrapper.ComputeFilletBetweenCurves(
                                    bentLine1, bentLine2,
                                    (centerlines[idxLastRotated + 1] as Arc).Radius);
                if (fillet == null)
                {
                    // should never be here
                    for (int i = 0; i <= idxLastRotated; i++)
                        centerlines[i] = centerlines[i].CreateTransformed(rotation.Inverse);
                    return;
                }

                centerlines[idxLastRotated] = bentLine1;
                centerlines[idxLastRotated + 1] = fillet;
                centerlines[idxLastRotated + 2] = bentLine2;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
            {
            }
        }
    }
}
