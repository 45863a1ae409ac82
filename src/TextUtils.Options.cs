using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using ReinforcementUtilities;

namespace BendingDetails
{
    partial class TextUtils
    {
        /// <summary>
        /// Consolidation point between all data we need to store for each permutation of schedule and real rebar
        /// Indeed, the maximum amount of data needed for real rebar is basically the same
        /// as needed only for schedule 
        /// Not all data is compulsory for real rebar nor schedule
        /// For example, some filters don't require the centerlines, others don't require the hooks, etc
        /// (see the filters of the SmartTag class for more details)
        /// </summary>
        public partial class BarData
        {
            /// <summary>
            /// The centerlines list is stored by reference, so later changes made by the caller to
            /// that list are seen here.
            /// </summary>
            public BarData(IList<Curve> centerlines, XYZ centerlinesNormal, bool almostClosedContour,
                           ElementId hookAtStart, ElementId hookAtEnd, ElementId crankAtStart, ElementId crankAtEnd, double barDiameter)
            {
                m_centerlines = centerlines;
                m_centerlinesNormal = centerlinesNormal;
                m_almostClosedContour = almostClosedContour;
                m_hookAtStart = hookAtStart;
                m_hookAtEnd = hookAtEnd;
                m_barDiameter = barDiameter;
                m_crankAtStart = crankAtStart;
                m_crankAtEnd = crankAtEnd;
            }
        }

        /// <summary>
        /// Options used when dimensioning segment lengths
        /// </summary>
        public struct SegmentLengthDimOptions
        {
            public bool m_segmentLengthsAsDimensions;
            public bool m_segmentLengthsForArcsAsDimensions;
            public bool m_keepTextOutside;
            public double m_segmentLengthDimensionsOffset;
            public bool m_segmentLengthForHooksEnabled;
            public bool m_otherDimsEnabled;
            public bool m_barRepresentedAsRibbon;
            public bool m_curvesAreScaled;
            public Transform m_isometricTransformation;
            public Transform m_rotAt90ToFitScheduleCell;
            public ElementId m_refLinesGStyleId;
            public Transform m_familyToViewTrf;
            /// <summary>
            /// The constructor parameters do not follow the field order: refLinesGStyleId comes
            /// after isometricTransformation, and the two transforms are optional trailing
            /// arguments.
            /// </summary>
            public SegmentLengthDimOptions(bool segmentLengthsAsDimensions, bool segmentLengthsForArcsAsDimensions, bool keepTextOutside, double segmentLengthDimensionsOffset,
                bool segmentLengthForHooksEnabled, bool orthogonalDimsEnabled, bool barRepresentedAsRibbon, bool curvesAreScaled, Transform isometricTransformation, ElementId refLinesGStyleId,
                Transform faimlyToViewTransform = null, Transform rotAt90ToFitScheduleCell = null)
            {
                m_segmentLengthsAsDimensions = segmentLengthsAsDimensions;
                m_segmentLengthsForArcsAsDimensions = segmentLengthsForArcsAsDimensions;
                m_segmentLengthDimensionsOffset = segmentLengthDimensionsOffset;
                m_segmentLengthForHooksEnabled = segmentLengthForHooksEnabled;
                m_keepTextOutside = keepTextOutside;
                // The orthogonalDimsEnabled argument is stored in m_otherDimsEnabled.
                m_otherDimsEnabled = orthogonalDimsEnabled;
                m_barRepresentedAsRibbon = barRepresentedAsRibbon;
                m_curvesAreScaled = curvesAreScaled;
                m_isometricTransformation = isometricTransformation;
                m_refLinesGStyleId = refLinesGStyleId;
                // Null transforms become the identity, so callers can always apply these fields
                // without null checks.
                m_rotAt90ToFitScheduleCell = rotAt90ToFitScheduleCell != null ? rotAt90ToFitScheduleCell : Transform.Identity;
                m_familyToViewTrf = faimlyToViewTransform != null ? faimlyToViewTransform : Transform.Identity;
            }
        }

        /// <summary>
        /// Options used when dimensioning angles
        /// </summary>
        public struct AngularDimOptions
        {
            public bool m_dimHooks;
            public bool m_dimCranks;
            public bool m_hide90DegreeDims;
            public bool m_keepTextOutside;
            public double m_dimArcOffset;
            public bool m_measureInside;
            public int m_idxUnfolded;
            /// <summary>
            /// 0 = outside, 1 = inside, 2 = unfolded
            /// </summary>
            public AngularDimOptions(bool dimHooks, bool hide90DegreeDims, double dimArcOffset, bool keepTextOutside, bool measureInside, int idxUnfolded, bool dimCranks)
            {
                m_dimHooks = dimHooks;
                m_hide90DegreeDims = hide90DegreeDims;
                m_dimArcOffset = dimArcOffset;
                m_keepTextOutside = keepTextOutside;
                m_measureInside = measureInside;
                m_idxUnfolded = idxUnfolded;
                m_dimCranks = dimCranks;
            }
        }

        /// <summary>
        /// Options used when dimensioning bending diameter
        /// </summary>
        public struct BendingDiameterDimOptions
        {
            public bool m_dimHooks;
            public bool m_radial;
            public bool m_dimFillets;
            public bool m_dimOnCenterline;
            public bool m_avoidArcHeightDimension;
            public ElementId m_radialDimTypeId;
            public ElementId m_diameterDimTypeId;
            /// <summary>
            /// The first two arguments are radial then dimHooks, the reverse of the field order.
            /// </summary>
            public BendingDiameterDimOptions(bool radial, bool dimHooks, bool dimFillets, ElementId radialTypeId, ElementId diameterTypeId, bool dimOnCenterline, bool avoidArcHeightDimension)
            {
                m_dimHooks = dimHooks;
                m_dimFillets = dimFillets;
                m_radial = radial;
                m_radialDimTypeId = radialTypeId;
                m_diameterDimTypeId = diameterTypeId;
                m_dimOnCenterline = dimOnCenterline;
                m_avoidArcHeightDimension = avoidArcHeightDimension;
            }
        }

        /// <summary>
        /// Options used when dimensioning segment lengths of spiral rebar
        /// </summary>
        public struct SpiralDimensionsOptions
        {
            public bool m_segmentLengthDimensionsEnabled;
            public bool m_keepTextOutside;
            public double m_segmentLengthDimensionsOffset;
            public bool m_barRepresentedAsRibbon;
            public ElementId m_refLinesGStyleId;
            public SpiralDimensionsOptions(
                bool segmentLengthDimensionsEnabled, bool keepTextOutside, double segmentLengthDimensionsOffset, bool barRepresentedAsRibbon, ElementId refLinesGStyleId
                )
            {
                m_segmentLengthDimensionsEnabled = segmentLengthDimensionsEnabled;
                m_keepTextOutside = keepTextOutside;
                m_segmentLengthDimensionsOffset = segmentLengthDimensionsOffset;
                m_barRepresentedAsRibbon = barRepresentedAsRibbon;
                m_refLinesGStyleId = refLinesGStyleId;
            }
        }

        /// <summary>
        /// Types of elements that can be dimensioned
        /// </summary>
        private enum SegmentType
        {
            hookAtStart, hookAtEnd, multiplanarConnector, multiplanarStart, multiplanarEnd,

            segment, arc, segmentOtherMultiplanar, arcOtherMultiplanar,

            fakeSegment, fakeSegmentOtherMultiplanar,

            lappedCircleOverlap, customFillet, customFilletOtherMultiplanar, fillet,

            /// <summary>
            /// Because straightSegment is set to hookAtStart, it shares the value 0 with it, and
            /// segmentParallToCenterlines then takes the next value, 1, the same as hookAtEnd.
            /// Equality tests cannot tell these pairs apart, and one switch cannot use both names
            /// of a pair as case labels.
            /// </summary>
            straightSegment = hookAtStart, segmentParallToCenterlines
        }

        /// <summary>
        /// Internal class storing informations about some orthogonal dims constraining
        /// positions of textnotes being aligned on other text for better displays
        /// </summary>
        private struct OrthogonalConstraintInfo
        {
            public XYZ direction; // dimension direction
            public String parameterNameOrValue; // parameter name of dim is it has a dim type bringing it
            public String alternateParameterValue; // parameter name of dim is it has a dim type bringing it
            public RebarShapeSegmentEndReferenceType startRefType; //values a,b a1... of the matched segment, not of this class
            public RebarShapeSegmentEndReferenceType endRefType; //values a,b a1... of the matched segment, not of this class
        }

        /// <summary>
        /// Internal class storing informations about some texts dimensioning segment lengths
        /// </summary>
        private class SegmentInfo
        {
            public SegmentType type; // segment type
            /// <summary>
            /// The value -100 marks an entry that does not stand for a numbered segment.
            /// </summary>
            public int segmentNumber = -100; // used if representing a segment
            public Curve curve; // represented segment
            // Index of the subcurve in scheduleOccurs, to be used when drawing in view
            public int curveIdx = -1;
            public IList<OrthogonalConstraintInfo> orthogonalConstraintInfos; // list of infos about all orthogonals constraining this text

            public XYZ position = new XYZ(); // dimension position
            public XYZ baseDirection = new XYZ(); // dim direction
            public XYZ upDirection = new XYZ(); // up direction
            public string content = ""; // dim string content
            public string alternateContent = ""; // dim string content
            /// <summary>
            /// Extra distance added to the dimension offset, zero by default.
            /// </summary>
            public double additinalOffset = 0.0; // additionnal offset (e.g. used to avoid the big centerline and small increasing dims of spirals)
            public bool hookOverlappedWithSegment = false;
        }
    }

    /// <summary>
    /// For a given curve (the rebar centerline), 
    /// design a ribbon transforming a rebar in the ribbon form, with:
    /// - segments shifted of the diameter D
    /// - rounds being an annular sector of diameters 0 and D, each one ending at the beginning and end of shifted segments.
    /// Besides, offer the function to ease computation if a ribbon is overlapping on another one
    /// </summary>
    class RibbonCurve
    {
        // half of the minimal bar diameter needed to build a solid
        private const double HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID = 0.0025602645572916664;

        private Curve m_curve; // start / middle / end

        private Curve m_curvePerpStart;
        private bool m_curvePerpStartEnlarged;

        private Curve m_curvePerpEnd;
        private bool m_curvePerpEndEnlarged;

        private Curve m_curveOffset1; // offset
        private Curve m_curveOffset2; // offset

        private Curve m_filletCurve; // middle (full circle) / tube (full torus) 
        private Curve m_filletCurveOffset1; // offset
        private Curve m_filletCurveOffset2; // offset

        private Curve m_hookLineCurve; // 0 to 1
        private Curve m_hookLineCurveOffset1; // offset
        private Curve m_hookLineCurveOffset2; // offset

        private XYZ m_normalOnCurve;

        private double m_barDiameter;

        public XYZ Direction
        {
            get
            {
                // Returns null for any curve that is not a Line.
                return m_curve as Line == null ? null : (m_curve as Line).Direction;
            }
        }

        public Curve Curve
        {
            get { return m_curve; }
        }

        public Curve FilletCurve
        {
            get { return m_filletCurve; }
        }

        public Curve HookLineCurve
        {
            get { return m_hookLineCurve; }
        }

        public XYZ Normal
        {
            get { return m_normalOnCurve; }
        }

        public RibbonCurve(Curve curve, Curve filletCurve, Curve hookLineCurve, XYZ normalOnCurve, double barDiameter)
        {
            // CreateTransformed with the identity gives this object its own curve instances, so
            // enlargeCurve can replace or move geometry without touching the caller's curves.
            m_curve = curve.CreateTransformed(Transform.Identity);
            m_filletCurve = filletCurve != null ? filletCurve.CreateTransformed(Transform.Identity) : null;
            m_hookLineCurve = hookLineCurve != null ? hookLineCurve.CreateTransformed(Transform.Identity) : null;
            // The normal and diameter must be assigned before the offset and cap computations
            // below, which both read them.
            m_normalOnCurve = normalOnCurve;
            m_barDiameter = barDiameter;

            m_curveOffset1 = offsetCurve(m_curve, 1);
            m_curveOffset2 = offsetCurve(m_curve, -1);
            if (m_filletCurve != null)
            {
                m_filletCurveOffset1 = offsetCurve(m_filletCurve, 1);
                m_filletCurveOffset2 = offsetCurve(m_filletCurve, -1);
            }
            if (m_hookLineCurve != null)
            {
                m_hookLineCurveOffset1 = offsetCurve(m_hookLineCurve, 1);
                m_hookLineCurveOffset2 = offsetCurve(m_hookLineCurve, -1);
            }


            //
            // we have to make it correctly matching the 1/2 annular sector drawn with the offset curves
            //
            if (hookLineCurve == null)
            {
                m_curvePerpStart = computePerpOnCurveAtEnd(m_curve, 0, out m_curvePerpStartEnlarged);
                m_curvePerpEnd = computePerpOnCurveAtEnd(m_curve, 1, out m_curvePerpEndEnlarged);
                return;
            }

            if (isWithHookAtStart())
            {
                m_curvePerpStart = computePerpOnCurveAtEnd(hookLineCurve, 0, out m_curvePerpStartEnlarged);
                m_curvePerpEnd = computePerpOnCurveAtEnd(m_curve, 1, out m_curvePerpEndEnlarged);
            }
            else
            {
                m_curvePerpStart = computePerpOnCurveAtEnd(m_curve, 0, out m_curvePerpStartEnlarged);
                m_curvePerpEnd = computePerpOnCurveAtEnd(hookLineCurve, 1, out m_curvePerpEndEnlarged);
            }
        }

        /// <summary>
        /// iEnd is used as a normalized parameter, so it must be 0 or 1. The cap is a line of
        /// length D through that end, perpendicular to the tangent within the plane of the normal.
        /// </summary>
        private Curve computePerpOnCurveAtEnd(Curve segmentCurve, int iEnd, out bool wasEnlarged)
        {
            wasEnlarged = false;
            Transform matAtStartOnSegment = segmentCurve.ComputeDerivatives(iEnd, true);

            XYZ perpOffset = matAtStartOnSegment.BasisX.Normalize().CrossProduct(m_normalOnCurve).Normalize() * m_barDiameter / 2;
            // enlarge
            if (MathUtils.isLessOrAlmostEqualThan(m_barDiameter / 2, HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID))
            {
                // Bars thinner than the minimum get a cap of half-length 1.1 ×
                // HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID, about 0.00282, and are flagged enlarged so
                // intersection tests can fall back to the true width.
                perpOffset = perpOffset.Normalize() * HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID * 1.1;
                wasEnlarged = true;
                return Line.CreateBound(matAtStartOnSegment.Origin + perpOffset, matAtStartOnSegment.Origin - perpOffset);
            }

            return Line.CreateBound(matAtStartOnSegment.Origin + perpOffset, matAtStartOnSegment.Origin - perpOffset);
        }

        private bool isWithHookAtStart()
        {
            if (m_hookLineCurve == null || m_filletCurve == null)
                return false;
            // The hook is at start when the hook line's end coincides with the fillet's start.
            // Without a fillet, this always returns false.
            return m_hookLineCurve.Evaluate(1, true).IsAlmostEqualTo(m_filletCurve.Evaluate(0, true));
        }

        private bool isWithHookAtEnd()
        {
            if (m_hookLineCurve == null || m_filletCurve == null)
                return false;
            return m_hookLineCurve.Evaluate(0, true).IsAlmostEqualTo(m_filletCurve.Evaluate(1, true));
        }

        private Curve offsetCurve(Curve curveToOffset, int sign)
        {
            Curve offset = null;
            try
            {
                // Revit may refuse to offset a curve. The offset is then left null, and null
                // offsets are skipped when the intersection candidates are gathered.
                offset = curveToOffset.CreateOffset(m_barDiameter / 2 * sign, m_normalOnCurve);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            return offset;
        }

        public bool IsLine()
        {
            return m_curve as Line != null;
        }

        /// <summary>
        /// Check if a ribbon section overlaps with this one, 
        /// i.e. 
        /// - if one section is a line, then we check only on the segments 
        /// - if two arcs are parallel, then we have to do a projection
        /// - if two arcs are not parallel, then we use Revit framework
        /// </summary>
        public bool IntersectWith(RibbonCurve otherCurve, bool considerIntersectionOnlyIfNearToEnd = false)
        {
            // Passing false keeps the end caps, so ribbons meeting end to end are detected as
            // well.
            IList<Tuple<Curve, CurveType>> thisCurves = getAllCurvesThatCanBeIntersected(false);
            IList<Tuple<Curve, CurveType>> otherCurves = otherCurve.getAllCurvesThatCanBeIntersected(false);
            foreach (Tuple<Curve, CurveType> first in thisCurves)
            {
                foreach (Tuple<Curve, CurveType> second in otherCurves)
                {
                    // add option to consider intersection only if close ot end 
                    // (original = near to end of rebar)
                    bool onlyIfCloseToFirstCurveEnd = false;
                    bool onlyIfCloseToSecondCurveEnd = false;
                    // for curveend enlarged
                    bool onFirstDiameter = false; // boolean for considering intersection on diameter of the first segment
                    bool onSecondDiameter = false; // boolean for considering intersection on diameter of the second segment

                    // The near-end restriction applies only to segment curves and their offsets.
                    // Fillets, hook lines and caps always count wherever they intersect.
                    onlyIfCloseToFirstCurveEnd = considerIntersectionOnlyIfNearToEnd && first.Item2 == CurveType.segment;
                    onlyIfCloseToSecondCurveEnd = considerIntersectionOnlyIfNearToEnd && second.Item2 == CurveType.segment;
                    // The diameter restriction applies only to caps that were enlarged. Normal
                    // caps already have the true bar width.
                    onFirstDiameter = first.Item2 == CurveType.curvePerpOnSegmentEnlarged;
                    onSecondDiameter = second.Item2 == CurveType.curvePerpOnSegmentEnlarged;

                    if (areCurvesIntersectingNearEndOrOverlapped(first.Item1, second.Item1,
                        onlyIfCloseToFirstCurveEnd, onlyIfCloseToSecondCurveEnd, onFirstDiameter, onSecondDiameter))
                        return true;
                }
            }
            return false;
        }

        private IList<Tuple<Curve, CurveType>> getAllCurvesThatCanBeIntersected(bool ignoreCurvePerpOnSegment = false)
        {
            IList<Tuple<Curve, CurveType>> curvesItIntersect = new List<Tuple<Curve, CurveType>>();
            curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_curve, CurveType.segment));
            if (m_curveOffset1 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_curveOffset1, CurveType.segment));
            if (m_curveOffset2 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_curveOffset2, CurveType.segment));
            if (m_filletCurve != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_filletCurve, CurveType.fillet));
            if (m_filletCurveOffset1 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_filletCurveOffset1, CurveType.fillet));
            if (m_filletCurveOffset2 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_filletCurveOffset2, CurveType.fillet));
            if (m_hookLineCurve != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_hookLineCurve, CurveType.hookLine));
            if (m_hookLineCurveOffset1 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_hookLineCurveOffset1, CurveType.hookLine));
            if (m_hookLineCurveOffset2 != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_hookLineCurveOffset2, CurveType.hookLine));
            if (!ignoreCurvePerpOnSegment && m_curvePerpStart != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_curvePerpStart, m_curvePerpStartEnlarged ? CurveType.curvePerpOnSegmentEnlarged : CurveType.curvePerpOnSegment));
            if (!ignoreCurvePerpOnSegment && m_curvePerpEnd != null)
                curvesItIntersect.Add(new Tuple<Curve, CurveType>(m_curvePerpEnd, m_curvePerpEndEnlarged ? CurveType.curvePerpOnSegmentEnlarged : CurveType.curvePerpOnSegment));
            return curvesItIntersect;
        }

        private bool areCurvesIntersectingNearEndOrOverlapped(Curve curve1, Curve curve2,
            bool considerIntersectionOnlyIfCloseToFirstCurveEnd, bool considerIntersectionOnlyIfCloseToSecondCurveEnd, bool considerIntersectionOnFirstDiameter, bool considerIntersectionOnSecondDiameter
            )
        {
            var line1 = curve1 as Line;
            var line2 = curve2 as Line;
            if (line1 != null && line2 != null && line1.Direction.Normalize().IsParallelApproxTo(line2.Direction) != 0)
            {
                Func<Curve, Curve, int, bool, IntersectionResult> projectEndOnLine = (curveToProjectOn, curveToGetPointToProject, iEnd, useTheHalfDimaterEnd) =>
                {
                    IntersectionResult projection = null;
                    if (useTheHalfDimaterEnd)
                    {
                        var line = curveToGetPointToProject as Line;
                        XYZ pointToProject = line.Evaluate(0.5, true);
                        // For an enlarged cap, the ends of the cap line sit wider than the bar. So
                        // the points tested are taken D/2 either side of the cap middle, which
                        // keeps the overlap test to the real bar width rather than the enlarged
                        // cap.
                        pointToProject = iEnd == 0 ? pointToProject - line.Direction.Normalize() * m_barDiameter / 2 : pointToProject + line.Direction.Normalize() * m_barDiameter / 2;
                        projection = curveToProjectOn.Project(pointToProject);
                    }
                    else
                    {
                        projection = curveToProjectOn.Project(curveToGetPointToProject.GetEndPoint(iEnd));
                    }

                    return projection;
                };

                // Parallel lines are compared as one-dimensional ranges along an unbound line
                // through the start of curve2. Only the distance of line1's first point to that
                // line is checked, with D (not D/2) as the limit, so two ribbons of half-width D/2
                // touching side by side still count.
                Line unboundLine = Line.CreateUnbound(curve2.GetEndPoint(0), line2.Direction.Normalize());
                IntersectionResult projectionStart = projectEndOnLine(unboundLine, line1, 0, considerIntersectionOnFirstDiameter);
                if (projectionStart != null && MathUtils.isLessOrAlmostEqualThan(projectionStart.Distance, m_barDiameter))
                {
                    IntersectionResult projectionEnd = projectEndOnLine(unboundLine, line1, 1, considerIntersectionOnFirstDiameter);
                    IntersectionResult projectionOnSecondStart = projectEndOnLine(unboundLine, line2, 0, considerIntersectionOnSecondDiameter);
                    IntersectionResult projectionOnSecondEnd = projectEndOnLine(unboundLine, line2, 1, considerIntersectionOnSecondDiameter);

                    // If any projection fails, the pair is treated as not overlapping rather than
                    // risking a false hit.
                    if (projectionEnd == null || projectionOnSecondStart == null || projectionOnSecondEnd == null)
                        return false;

                    Func<double, double, double, bool> isBetween = (paramBetween, paramMin, paramMax) =>
                    {
                        // Min and max are taken so the test works whichever way each line runs
                        // along the projection line.
                        if (MathUtils.isLessOrAlmostEqualThan(paramBetween, Math.Max(paramMin, paramMax)) && MathUtils.isGreaterThanOrAlmostEqual(paramBetween, Math.Min(paramMin, paramMax)))
                            return true;
                        return false;
                    };

                    bool startIsOnTheSecond = isBetween(projectionStart.Parameter, projectionOnSecondStart.Parameter, projectionOnSecondEnd.Parameter);
                    bool endIsOnTheSecond = isBetween(projectionEnd.Parameter, projectionOnSecondStart.Parameter, projectionOnSecondEnd.Parameter);
                    bool startOfSecondIsOnFirst = isBetween(projectionOnSecondStart.Parameter, projectionStart.Parameter, projectionEnd.Parameter);
                    bool endOfSecondIsOnFirst = isBetween(projectionOnSecondEnd.Parameter, projectionStart.Parameter, projectionEnd.Parameter);

                    // Testing every end of each range against the other covers partial overlap and
                    // full containment in either direction. Touching ends count, because isBetween
                    // is inclusive with tolerance.
                    if (startIsOnTheSecond || endIsOnTheSecond || startOfSecondIsOnFirst || endOfSecondIsOnFirst)
                        return true;
                }
                return false;
            }

            IntersectionResultArray res = null;
            // For curves that are not both parallel lines, only the first intersection point,
            // res[0], is checked against the near-end and diameter filters below.
            SetComparisonResult r = curve1.Intersect(curve2, out res);

            if (r == SetComparisonResult.Disjoint)
                return false;

            if (res == null || res.Size == 0)
                return false;

            XYZ point = res[0].XYZPoint;
            Func<Curve, XYZ, bool> isNearAnExtremity = (curve, pointToConsider) =>
            {
                double distToExtr1 = (curve.GetEndPoint(0) - pointToConsider).GetLength();
                double distToExtr2 = (curve.GetEndPoint(1) - pointToConsider).GetLength();
                // An intersection counts as near an end when it lies within D times
                // DebugUtils.GetCloseToEndFactor() of either endpoint of the curve.
                if (MathUtils.isLessOrAlmostEqualThan(distToExtr1, m_barDiameter * DebugUtils.GetCloseToEndFactor()) || MathUtils.isLessOrAlmostEqualThan(distToExtr2, m_barDiameter * DebugUtils.GetCloseToEndFactor()))
                    return true;
                return false;
            };

            Func<Curve, XYZ, bool> isMiddleOnDiameter = (curve, pointToConsider) =>
            {
                double distToMiddle = (curve.Evaluate(0.5, true) - pointToConsider).GetLength();
                // Used for enlarged caps: the hit must fall within D/2 of the cap middle, i.e.
                // inside the real bar width.
                if (MathUtils.isLessOrAlmostEqualThan(distToMiddle, m_barDiameter / 2))
                    return true;
                return false;
            };

            if (considerIntersectionOnlyIfCloseToFirstCurveEnd && !isNearAnExtremity.Invoke(curve1, point))
                return false;
            if (considerIntersectionOnlyIfCloseToSecondCurveEnd && !isNearAnExtremity.Invoke(curve2, point))
                return false;
            if (considerIntersectionOnFirstDiameter && !isMiddleOnDiameter.Invoke(curve1, point))
                return false;
            if (considerIntersectionOnSecondDiameter && !isMiddleOnDiameter.Invoke(curve2, point))
                return false;
            return true;
        }

        public XYZ GetEndPoint(int iEnd)
        {
            return m_curve.GetEndPoint(iEnd);
        }

        public RibbonCurve CreateTransformed(Transform trf)
        {
            Curve curve = m_curve.CreateTransformed(trf);
            Curve fillet = m_filletCurve != null ? m_filletCurve.CreateTransformed(trf) : null;
            Curve hook = m_hookLineCurve != null ? m_hookLineCurve.CreateTransformed(trf) : null;
            // The normal is transformed with OfVector, so translations do not affect it. Offsets,
            // caps and enlarged flags are all recomputed by the constructor.
            return new RibbonCurve(curve, fillet, hook, trf.OfVector(m_normalOnCurve), m_barDiameter);
        }


        internal XYZ evaluate(double param, bool normalized)
        {
            return m_curve.Evaluate(param, normalized);
        }

        /// <summary>
        /// Enlarge this ribbon curve a bit long curve following its last and last but one point
        /// This is used when building curves even being with "InvalidOperationException"
        /// ('A root segment is 'tangent' to or 'reversed' at'), e.g. for spirals
        /// This returns the translation of the end of the curve (the transformation is identity if no projection was done for start or/and end
        /// This is used to transform other ribbon curves connectd on the same point
        /// the transformation on the basis is basically that, as we are enlarguing by translation on the same direction:
        /// new position = last position + (last position - old position) * factor
        /// =
        /// (1 - factor) * old position*t + factor * last position
        /// =
        /// factor * last content + (1 - factor) x old position
        /// </summary>
        internal void enlargeCurve(double offsetDist, bool avoidHookFilletAndCurve, out Transform trfToMoveOtherCurves)
        {
            // Only lines are enlarged. For arcs and other curves nothing changes and the identity
            // is returned.
            trfToMoveOtherCurves = Transform.Identity;
            var line = m_curve as Line;
            if (line == null)
                return;

            XYZ dir = line.Direction.Normalize();
            XYZ start = line.GetEndPoint(0);
            // A positive offsetDist lengthens the line past its end. The start point never moves,
            // so the start cap stays valid.
            XYZ newEnd = line.GetEndPoint(1) + dir * offsetDist;

            // enlarge if some segments are too small vs bar geometry
            if (MathUtils.isLessOrAlmostEqualThan(start.DistanceTo(newEnd), HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID))
            {
                double factor = HALF_MIN_BAR_DIAMETER_TO_BUILD_SOLID * 1.1;
                newEnd = start + dir * factor;
            }

            // The translation has the length of the gap between the old and new end, applied along
            // dir. For example, offsetDist 0.1 on a long line gives a translation of 0.1 × dir.
            double trfFactor = (line.GetEndPoint(1) - newEnd).GetLength();
            trfToMoveOtherCurves = Transform.CreateTranslation(dir * trfFactor);

            // attribute
            m_curve = Line.CreateBound(start, newEnd);
            // The offsets must be rebuilt because m_curve was replaced.
            m_curveOffset1 = offsetCurve(m_curve, 1);
            m_curveOffset2 = offsetCurve(m_curve, -1);

            // The fillet and hook line follow the moved end by the same translation unless
            // avoidHookFilletAndCurve is set.
            if (m_filletCurve != null && !avoidHookFilletAndCurve)
            {
                m_filletCurve = m_filletCurve.CreateTransformed(trfToMoveOtherCurves);
                m_filletCurveOffset1 = offsetCurve(m_filletCurve, 1);
                m_filletCurveOffset2 = offsetCurve(m_filletCurve, -1);
            }
            if (m_hookLineCurve != null && !avoidHookFilletAndCurve)
            {
                m_hookLineCurve = m_hookLineCurve.CreateTransformed(trfToMoveOtherCurves);
                m_hookLineCurveOffset1 = offsetCurve(m_hookLineCurve, 1);
                m_hookLineCurveOffset2 = offsetCurve(m_hookLineCurve, -1);
            }

            // This is the same as !isWithHookAtEnd() || !avoidHookFilletAndCurve. It is evaluated
            // after the fillet and hook have moved together, so their contact is unchanged. A cap
            // lying on a hook at end that was left in place is not moved.
            if (!isWithHookAtEnd() || (isWithHookAtEnd() && !avoidHookFilletAndCurve))
                MathUtils.TransformCurve(m_curvePerpEnd, trfToMoveOtherCurves);
        }

        internal Outline ComputeOutline()
        {
            // Caps are excluded from the outline, so enlarged caps do not widen it.
            var curves = this.getAllCurvesThatCanBeIntersected(true).Select((c) => { return c.Item1; }).ToList();
            return MathUtils.GetCurvesOutline(curves, null);
        }

        private enum CurveType
        {
            segment, fillet, hookLine, curvePerpOnSegment, curvePerpOnSegmentEnlarged
        }
    }
}
