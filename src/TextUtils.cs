/*
 * Builds the lines, arcs and dimensions that draw a spiral rebar shape, either inside a schedule
 * cell or at a point in a drafting or similar view. Each of the two public static entry points
 * creates a TextUtils instance and then calls the matching private routine. The constructor stores
 * the bar data, the rebar shape of the first subelement, and the view's axes and scale in fields,
 * and both routines read those fields. The schedule routine sizes a bounding circle and a zigzag
 * chart to fit the cell. The view routine reads the spiral diameter from the element and draws
 * either a circle or a zigzag side view. Dimension text comes from getParameterValueFormated, and
 * generateLinearDimension appends each dimension to the result list, which is passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using Autodesk.Revit.DB;
using System.Windows.Forms;

namespace BendingDetails
{
    internal partial class TextUtils
    {
        /// <summary>
        /// Parameter ids used by the schedule routine when the rebar shape has no formula-defined
        /// height or pitch parameter; they are wrapped in new ElementId only when
        /// m_showParametersName is false.
        /// </summary>
        private const long SpiralHeightFallbackParameterId = -1017043;
        private const long SpiralPitchFallbackParameterId = -1017042;

        /// <summary>
        /// Subelements being drawn; only the first one is read here, both for the rebar shape and
        /// for the element whose parameters are queried.
        /// </summary>
        IList<ReinfSubelement> m_subElems;
        Document m_doc;
        RebarShape m_rebarShape;
        /// <summary>
        /// Equals 1 / view scale, so a view at scale 50 gives 0.02; it stays 1.0 when viewId does
        /// not resolve to a view.
        /// </summary>
        double m_modelToSheetScale;
        IList<Curve> m_curves;
        bool m_almostClosedContour;
        ElementId m_hookAtStart = null;
        ElementId m_hookAtEnd = null;
        double m_barDiameter = 0.0;
        double m_outOfPlaneBendDiameter;
        DimensionType m_dimType;
        string m_variesText;

        /// <summary>
        /// These defaults to the world axes and origin remain in place when viewId is not a View,
        /// because the constructor only overwrites them inside its null check.
        /// </summary>
        XYZ m_viewNorm = XYZ.BasisZ;
        XYZ m_viewXdir = XYZ.BasisX;
        XYZ m_viewYdir = XYZ.BasisY;
        XYZ m_viewCenter = XYZ.Zero;
        XYZ m_centerlinesPlaneNormal = XYZ.BasisZ;
        /// <summary>
        /// Stays null if viewId is not a View; both spiral routines read m_view.Scale or its
        /// directions, so they need it set on those paths.
        /// </summary>
        Autodesk.Revit.DB.View m_view;

        bool m_showRefsForSegmentLengths = false;
        bool m_showParametersName = false;
        bool m_show3dBarsAsIsometric = true;
        bool m_showMinimumMaximum = true;

        string m_prefix;
        string m_suffix;
        string m_prefixAlternate;
        string m_suffixAlternate;
        string m_symbolRadius = "";
        string m_symbolDiameter = "";
        int m_symbolRadiusLocation;
        int m_symbolDiameterLocation;
        ElementId m_crankAtStart = null;
        ElementId m_crankAtEnd = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="subElems">List of ReinfSubelement(s)</param>
        /// <param name="doc">Document</param>
        /// <param name="viewId">Id of the view in which we are creating the text. Can be ViewSchedule or a drafting view (for example)</param>
        /// <param name="barData">Bar data</param>
        /// <param name="dimType">Dim type</param>
        /// <param name="variesText">Varies text</param>
        /// <param name="showParametersName">If true displays parameters name instead of the value (that is set to default)</param>
        /// <param name="show3dBarsAsIsometric">If true, 3d bars are represented as iso curves</param>
        /// <param name="showMinimumMaximum">For certain rebar shapes (like 29,31, 53) we can show minimum, maximum for notch (setback) or schedule elevation</param>       
        private TextUtils(IList<ReinfSubelement> subElems, Document doc, ElementId viewId, BarData barData, DimensionType dimType, string variesText, bool showParametersName, bool show3dBarsAsIsometric, bool showMinimumMaximum)
        {
            // Must hold at least one entry, because m_subElems[0] is indexed below without a count
            // check.
            m_subElems = subElems;

            m_doc = doc;
            // Every barData-derived field falls back to null, false or zero when barData is null,
            // so a missing BarData still constructs an instance.
            m_curves = barData == null ? null : barData.m_centerlines;
            m_almostClosedContour = barData == null ? false : barData.m_almostClosedContour;
            // With no bar data the plane normal is the zero vector, not a unit vector, so it has
            // no usable direction.
            m_centerlinesPlaneNormal = barData == null ? new XYZ(0.0, 0.0, 0.0) : barData.m_centerlinesNormal.Normalize();
            m_hookAtStart = barData == null ? null : barData.m_hookAtStart;
            m_hookAtEnd = barData == null ? null : barData.m_hookAtEnd;
            m_crankAtStart = barData == null ? null : barData.m_crankAtStart;
            m_crankAtEnd = barData == null ? null : barData.m_crankAtEnd;
            m_barDiameter = barData == null ? 0.0 : barData.m_barDiameter;

            m_dimType = dimType;
            m_variesText = variesText;
            m_showParametersName = showParametersName;
            m_show3dBarsAsIsometric = show3dBarsAsIsometric;
            m_showMinimumMaximum = showMinimumMaximum;

            m_view = doc.GetElement(viewId) as Autodesk.Revit.DB.View;

            // The shape is resolved from the first subelement, after its key has been normalised
            // by getValidSubelementKey against the element.
            Element barElem = m_doc.GetElement(m_subElems[0].ElementId);
            int key = RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, barElem);
            ElementId rebarShapeId = ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(barElem, key);
            m_rebarShape = m_doc.GetElement(rebarShapeId) as RebarShape;

            // Default used when the view lookup below fails.
            m_modelToSheetScale = 1.0;
            
            Autodesk.Revit.DB.View activeView = doc.GetElement(viewId) as Autodesk.Revit.DB.View;
            if (activeView != null)
            {
                m_viewNorm = activeView.ViewDirection;
                // For a ViewSection the stored normal is flipped to point opposite ViewDirection;
                // the view routine later compares this normal with the bar's bending-plane normal.
                if (activeView is ViewSection)
                {
                    m_viewNorm *= -1.0;
                }
                m_viewXdir = activeView.RightDirection; //BasisX;
                m_viewYdir = activeView.UpDirection; //BasisY;
                m_viewCenter = activeView.Origin;
                // Example: a view at scale 1:100 makes m_modelToSheetScale 0.01.
                m_modelToSheetScale = 1.0 / activeView.Scale; // Document.ActiveView.Scale can't be zero               
            }

            // Reads a debug flag rather than a constructor argument, so it can differ from run to
            // run without any change to the callers.
            m_showRefsForSegmentLengths = BendingDetailInternals.IsDebugModeSet("BendingDetailShowReferences");

            // Runs last, after every field above has been assigned, including m_dimType.
            this.generateSuffixAndPrefixForDimType();
        }

        /// <summary>
        /// Compute spiral dimensions in schedule
        /// </summary>
        /// <param name="subElems">List of ReinfSubelement(s)</param>
        /// <param name="doc">Document</param>
        /// <param name="viewId">Id of the ViewSchedule</param>
        /// <param name="barData">Bar data</param>
        /// <param name="dimType">Dim type</param>
        /// <param name="variesText">Varies text</param>
        /// <param name="showParametersName">If true displays parameters name instead of the value (that is set to default)</param>
        /// <param name="showMinimumMaximum">For certain rebar shapes (like 29,31, 53) we can show minimum, maximum for notch (setback) or schedule elevation</param>
        /// <param name="spiralDimOptions">Spiral dim options</param>
        /// <param name="cellWidth">Cell width</param>
        /// <param name="cellHeight">Cell height</param>
        /// <param name="transform">Transform</param>
        public static IList<GeometryObject> ComputeScheduleSpiralDimensions(IList<ReinfSubelement> subElems, Document doc, ElementId viewId, BarData barData, DimensionType dimType, string variesText, bool showParametersName, bool showMinimumMaximum, SpiralDimensionsOptions spiralDimOptions, double cellWidth, double cellHeight, Transform transform)
        {
            // The isometric option is always passed as false here, because spirals are drawn by
            // the dedicated routines rather than as 3D curves.
            TextUtils textUtils = new TextUtils(subElems, doc, viewId, barData, dimType, variesText, showParametersName, false, showMinimumMaximum);
            return textUtils.computeScheduleSpiralDimensionsInternal(spiralDimOptions, cellWidth, cellHeight, transform);
        }

        /// <summary>
        /// Compute spiral dimensions in a view (drafting, image, etc)
        /// </summary>
        /// <param name="subElems">List of ReinfSubelement(s)</param>
        /// <param name="doc">Document</param>
        /// <param name="viewId">Id of the view</param>
        /// <param name="barData">Bar data</param>
        /// <param name="dimType">Dim type</param>
        /// <param name="variesText">Varies text</param>
        /// <param name="showParametersName">If true displays parameters name instead of the value (that is set to default)</param>
        /// <param name="showMinimumMaximum">For certain rebar shapes (like 29,31, 53) we can show minimum, maximum for notch (setback) or schedule elevation</param>
        /// <param name="spiralDimOptions">Spiral dim options</param>
        public static IList<GeometryObject> ComputeViewSpiralDimensions(IList<ReinfSubelement> subElems, Document doc, ElementId viewId, BarData barData, DimensionType dimType, string variesText, bool showParametersName, bool showMinimumMaximum, SpiralDimensionsOptions spiralDimOptions, XYZ positionInView, double rotationAngle)
        {
            // Same construction as the schedule entry; positionInView and rotationAngle go only to
            // the drawing routine, not to the instance.
            TextUtils textUtils = new TextUtils(subElems, doc, viewId, barData, dimType, variesText, showParametersName, false, showMinimumMaximum);
            return textUtils.computeViewSpiralDimensionsInternal(spiralDimOptions, positionInView, rotationAngle);
        }

        /// <summary>
        /// Compute spiral dimensions for schedule
        /// </summary>
        /// <param name="spiralDimOptions">Spiral dim options</param>
        /// <param name="cellWidth">Cell width</param>
        /// <param name="cellHeight">Cell height</param>
        /// <param name="transform">Transform</param>
        private IList<GeometryObject> computeScheduleSpiralDimensionsInternal(SpiralDimensionsOptions spiralDimOptions, double cellWidth, double cellHeight, Transform transform)
        {
            IList<GeometryObject> newGeoms = new List<GeometryObject>();

            // Filled by each getParameterValueFormated call and reused for every dimension in this
            // method.
            string strDim1 = "";
            string strDim2 = "";

            Line line;
            double offset = spiralDimOptions.m_segmentLengthDimensionsOffset;

            // With dimensions off the offset is zeroed, so the layout math below leaves no room
            // for dimension lines.
            if (spiralDimOptions.m_segmentLengthDimensionsEnabled == false)
            {
                offset = 0.0;
            }
            // Horizontally the cell holds the circle (2·side), then a gap, then the chart (side),
            // which gives the divisor 3; vertically it holds the circle's 2·side. Example: with a
            // cell 3.0 wide and 2.0 high, offset 0.1 and text height plus offset 0.2, side1 =
            // (2.7−0.2−0.6)/3 ≈ 0.633 and side2 = (1.8−0.1−0.2)/2 = 0.75.
            double side1 = (0.9 * cellWidth - 2 * offset - 3 * getTextHeightPlusOffset()) / 3;
            double side2 = (0.9 * cellHeight - offset - getTextHeightPlusOffset()) / 2;

            // The smaller fit wins, so both the circle and the chart stay within 90% of the cell;
            // in the example above, side becomes about 0.633.
            double side = Math.Min(side1, side2);
            if (MathUtils.isLessOrAlmostEqualThan(side, m_doc.Application.ShortCurveTolerance))
            {
                // A cell too small for usable geometry makes side 1.1 times the short-curve
                // tolerance times the view scale, keeping every curve built from it above the
                // tolerance.
                side = m_doc.Application.ShortCurveTolerance * 1.1 * m_view.Scale;
            }

            // A full circle centred at the local origin with radius side; all local coordinates
            // are later mapped into the cell by transform.
            Autodesk.Revit.DB.Arc bounding_circle = Autodesk.Revit.DB.Arc.Create(new XYZ(0, 0, 0), side, 0, Math.PI * 2, XYZ.BasisX, XYZ.BasisY);
            bounding_circle.SetGraphicsStyleId(spiralDimOptions.m_refLinesGStyleId);
            // Geometry is built in local cell coordinates and mapped through transform only when
            // one is supplied, so a null transform leaves everything around the origin.
            if (transform != null)
            {
                bounding_circle = MathUtils.TransformCurve(bounding_circle, transform) as Autodesk.Revit.DB.Arc;
            }
            newGeoms.Add(bounding_circle);

            if (spiralDimOptions.m_segmentLengthDimensionsEnabled)
            {
                // Dim diameter
                Line left1 = Line.CreateBound(new XYZ(-side, 0, 0), new XYZ(-side, 0.4, 0));
                // The two short vertical reference lines sit at x = ±side, the left and right
                // extremes of the circle, so the dimension between them measures its diameter.
                Line right1 = Line.CreateBound(new XYZ(side, 0, 0), new XYZ(side, 0.4, 0));

                 // Horizontal line one radius below the centre, along the bottom of the circle,
                 // passed as the third curve of the diameter dimension.
                 Curve botTemp1 = Line.CreateBound(new XYZ(-side, -side, 0), new XYZ(side, -side, 0));
              
                // Curves are transformed before generateLinearDimension is called, so
                // Transform.Identity is passed to it afterwards.
                if (transform != null)
                {
                    left1 = MathUtils.TransformCurve(left1, transform) as Line;
                    right1 = MathUtils.TransformCurve(right1, transform) as Line;
                    botTemp1 = MathUtils.TransformCurve(botTemp1, transform);
                }

                // A parameter driven by the spiral diameter formula takes priority; the radius
                // constraint is searched only when none exists.
                ElementId paramDefinedBySpiralDiameterFormula = BendingDetailInternals.GetParamDefinedBySpiralDiameterFormula(m_rebarShape);

                if (paramDefinedBySpiralDiameterFormula != ElementId.InvalidElementId)
                {
                    // Formats the diameter parameter into strDim1 and strDim2, which are then
                    // passed as the text of the diameter dimension.
                    getParameterValueFormated(out strDim1, out strDim2, paramDefinedBySpiralDiameterFormula);

                    generateLinearDimension(left1, right1, botTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(0.0, -1.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                }
                else
                {
                    ElementId paramDefinedByRadius = ElementId.InvalidElementId;

                    // The shape definition is cast to RebarShapeDefinitionByArc and its
                    // constraints are searched for a radius constraint.
                    RebarShapeDefinitionByArc rsa = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
                    IList<RebarShapeConstraint> rsConstraints = rsa.GetConstraints();
                    // No break is taken, so when several radius constraints exist the last one's
                    // parameter id is kept.
                    foreach (RebarShapeConstraint ct in rsConstraints)
                    {
                        RebarShapeConstraintRadius cr = ct as RebarShapeConstraintRadius;
                        if (cr != null)
                        {
                            paramDefinedByRadius = cr.GetParamId();
                        }
                    }

                    // In parameter-name mode the radius branch writes no dimension, so only the
                    // bounding circle marks the diameter.
                    if (m_showParametersName == false)
                    {
                        getParameterValueFormated(out strDim1, out strDim2, paramDefinedByRadius, true);

                        generateLinearDimension(left1, right1, botTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(0.0, -1.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                    }
                    // else we do not need to write "RadiusOrDiameter"
                }
            }
            //end of dim diameter


            //start to dim segment lengths
            double startSegmentX = -side - offset;
            // Chart extent along Y: it runs from −side−offset up to side, so example values side
            // 0.633 and offset 0.1 give a length of 1.366.
            double segmentLength = 2 * side + offset;
            // The chart starts to the right of the circle (x = side), after the offset plus room
            // for two text heights, and is side wide.
            double startChartX = side + offset + 2 * getTextHeightPlusOffset();
            double endChartX = startChartX + side;

            // Draws 12 lines: a horizontal cap at each end and 10 diagonals, each rising
            // 0.1·segmentLength. Trace: i=0 runs along y=start; i=1 from the chart's start edge at
            // y=start to its end edge at start+0.1L; i=2 goes back from the end edge at 0.1L to
            // the start edge at 0.2L; and so on up to i=10, which ends at 1.0L; i=11 caps at 1.0L.
            for (int i = 0; i < 12; i++)
            {
                // At i=0 the offset term i·0.1·segmentLength is zero, so this line is the flat top
                // cap.
                if (i == 0)
                {
                    line = Line.CreateBound(new XYZ(endChartX, startSegmentX, 0), new XYZ(startChartX, startSegmentX + i * 0.1 * segmentLength, 0));
                }
                else if (i == 11)
                {
                    // Closing cap at (i−1)·0.1 = 1.0·segmentLength, the same height where the i=10
                    // diagonal ends.
                    line = Line.CreateBound(new XYZ(startChartX, startSegmentX + (i - 1) * 0.1 * segmentLength, 0), new XYZ(endChartX, startSegmentX + (i - 1) * 0.1 * segmentLength, 0));
                }
                else if (i % 2 == 0)
                {
                    // Even steps run from the end edge back to the start edge, alternating with
                    // odd steps to form the zigzag.
                    line = Line.CreateBound(new XYZ(endChartX, startSegmentX + (i - 1) * 0.1 * segmentLength, 0), new XYZ(startChartX, startSegmentX + i * 0.1 * segmentLength, 0));
                }
                else
                {
                    line = Line.CreateBound(new XYZ(startChartX, startSegmentX + (i - 1) * 0.1 * segmentLength, 0), new XYZ(endChartX, startSegmentX + i * 0.1 * segmentLength, 0));
                }

                // The graphics style is set before transforming and the result is cast back to
                // Line, keeping the same kind of curve for newGeoms.
                line.SetGraphicsStyleId(spiralDimOptions.m_refLinesGStyleId);
                if (transform != null)
                {
                    line = MathUtils.TransformCurve(line, transform) as Line;
                }

                newGeoms.Add(line);

            }

            // Height and pitch dimensions are added only when segment-length dimensions are
            // enabled.
            if (spiralDimOptions.m_segmentLengthDimensionsEnabled)
            {
                Line top = Line.CreateBound(new XYZ(endChartX, startSegmentX, 0), new XYZ(startChartX, startSegmentX, 0));
                Line bottom = Line.CreateBound(new XYZ(endChartX, startSegmentX + segmentLength, 0), new XYZ(startChartX, startSegmentX + segmentLength, 0));
                Curve left = Line.CreateBound(new XYZ(endChartX, startSegmentX, 0), new XYZ(endChartX, startSegmentX + segmentLength, 0));

                // The lines at 0.4 and 0.6 of segmentLength bracket diagonals i=5 and i=6, one
                // full back-and-forth of the zigzag, so the dimension between them shows one
                // pitch.
                Line top1 = Line.CreateBound(new XYZ(startChartX, startSegmentX + 0.4 * segmentLength, 0), new XYZ(endChartX, startSegmentX + 0.4 * segmentLength, 0));
                Line bottom1 = Line.CreateBound(new XYZ(startChartX, startSegmentX + 0.6 * segmentLength, 0), new XYZ(endChartX, startSegmentX + 0.6 * segmentLength, 0));

                // The pitch dimension's third curve is 0.2·segmentLength long, the spacing between
                // top1 and bottom1.
                double pitchDir = 0.2 * segmentLength;
                // The same tolerance fallback as for side, so this curve still counts as a valid
                // line when segmentLength is tiny.
                if (MathUtils.isLessOrAlmostEqualThan(pitchDir, m_doc.Application.ShortCurveTolerance))
                {
                    pitchDir = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
                }
                // Vertical line on the chart's start edge spanning the pitch interval, passed as
                // the third curve of the pitch dimension.
                Curve bottomTemp1 = Line.CreateBound(new XYZ(startChartX, startSegmentX + 0.4 * segmentLength, 0), new XYZ(startChartX, startSegmentX + 0.4 * segmentLength + pitchDir, 0));

                if (transform != null)
                {
                    top = MathUtils.TransformCurve(top, transform) as Line;
                    bottom = MathUtils.TransformCurve(bottom, transform) as Line;
                    left = MathUtils.TransformCurve(left, transform);

                    top1 = MathUtils.TransformCurve(top1, transform) as Line;
                    bottom1 = MathUtils.TransformCurve(bottom1, transform) as Line;
                    bottomTemp1 = MathUtils.TransformCurve(bottomTemp1, transform);
                }

                // Set different dim types
                ElementId paramDefinedBySpiralHeightFormula = BendingDetailInternals.GetParamDefinedBySpiralHeightFormula(m_rebarShape);
                // The height dimension spans the whole chart, top cap to bottom cap, with the
                // vertical line at endChartX as its third curve and (1,0,0) as its direction
                // argument.
                if (paramDefinedBySpiralHeightFormula != ElementId.InvalidElementId)
                {
                    getParameterValueFormated(out strDim1, out strDim2, paramDefinedBySpiralHeightFormula);
                    generateLinearDimension(top, bottom, left, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(1.0, 0.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                }
                else if (m_showParametersName == false)
                {
                    // With no formula parameter, the fixed fallback id supplies the height text;
                    // in parameter-name mode nothing is drawn.
                    getParameterValueFormated(out strDim1, out strDim2, new ElementId(SpiralHeightFallbackParameterId));
                    generateLinearDimension(top, bottom, left, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(1.0, 0.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                }

                // Pitch follows the same pattern as height: formula parameter first, fallback id
                // second, with (−1,0,0) as its direction argument.
                ElementId paramDefinedBySpiralPitchFormula = BendingDetailInternals.GetParamDefinedBySpiralPitchFormula(m_rebarShape);
                if (paramDefinedBySpiralPitchFormula != ElementId.InvalidElementId)
                {
                    getParameterValueFormated(out strDim1, out strDim2, paramDefinedBySpiralPitchFormula);
                    generateLinearDimension(top1, bottom1, bottomTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(-1.0, 0.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                }
                else if (m_showParametersName == false)
                {
                    getParameterValueFormated(out strDim1, out strDim2, new ElementId(SpiralPitchFallbackParameterId));
                    generateLinearDimension(top1, bottom1, bottomTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, new XYZ(-1.0, 0.0, 0.0), Transform.Identity,spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                }
            }


            // Holds the circle, the 12 chart lines and whatever dimension geometry
            // generateLinearDimension appended.
            return newGeoms;
        }

        /// <summary>
        /// Compute spiral dimensions for view (drafting view, image, etc)
        /// </summary>
        /// <param name="spiralDimOptions">Spiral dim options</param>
        /// <param name="positionInView">Position in view</param>
        /// <param name="rotationAngle">Rotation angle</param>
        private IList<GeometryObject> computeViewSpiralDimensionsInternal(SpiralDimensionsOptions spiralDimOptions, XYZ positionInView, double rotationAngle)
        {
            IList<GeometryObject> newGeoms = new List<GeometryObject>();

            string strDim1 = "";
            string strDim2 = "";

            Line line;

            // Create a transform that allows to rotate the svg and the dimensions together
            Transform rotationTransform = Transform.Identity;
            // A rotation is built only for a non-zero angle; it turns about the view direction
            // through positionInView, so the drawing pivots around its own placement point.
            if (MathUtils.AlmostEqual(rotationAngle, 0.0) == false)
            {
                rotationTransform = Transform.CreateRotationAtPoint(m_view.ViewDirection, rotationAngle, positionInView);
            }

            // As in the schedule routine, disabling dimensions zeroes the offset passed to every
            // generateLinearDimension call.
            double offset = spiralDimOptions.m_segmentLengthDimensionsOffset;

            if (spiralDimOptions.m_segmentLengthDimensionsEnabled == false)
            {
                offset = 0.0;
            }
            // Assume that spirals are in correct view planes and different than spirals versions
                Element barElem = m_doc.GetElement(m_subElems[0].ElementId);
                // Bending-plane normal of the first subelement; its relation to m_viewNorm decides
                // between the end-on circle and the side-view zigzag.
                XYZ normal = ReinfUtilitiesWrapper.GetBarBendingPlaneNormalAtIndex(barElem, m_subElems[0].SubelementKey).Item2.Normalize();

                // Stays 0.0 only if neither source below sets it.
                double spiralDiameter = 0.0;
                ElementId paramDefinedBySpiralDiameterFormula = BendingDetailInternals.GetParamDefinedBySpiralDiameterFormula(m_rebarShape);
                if (paramDefinedBySpiralDiameterFormula != ElementId.InvalidElementId)
                {
                    // The value is read directly from the element at the normalised subelement key
                    // and cast to DoubleParameterValue.
                    spiralDiameter = (ReinfUtilitiesWrapper.GetParameterValueAtIndex(barElem, RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, barElem), paramDefinedBySpiralDiameterFormula) as DoubleParameterValue).Value;
                }
                else
                {
                    ElementId paramDefinedByRadius = ElementId.InvalidElementId;

                    RebarShapeDefinitionByArc rsa = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
                    // A shape whose definition is not arc-based yields an empty list, before any
                    // geometry is made.
                    if (rsa == null)
                    {
                        return newGeoms;
                    }
                    IList<RebarShapeConstraint> rsConstraints = rsa.GetConstraints();
                    // Unlike the schedule routine, this loop stops at the first radius constraint
                    // with a valid parameter id.
                    foreach (RebarShapeConstraint ct in rsConstraints)
                    {
                        RebarShapeConstraintRadius cr = ct as RebarShapeConstraintRadius;
                        if (cr != null)
                        {
                            paramDefinedByRadius = cr.GetParamId();
                            if (paramDefinedByRadius != ElementId.InvalidElementId)
                            {
                                break;
                            }
                        }
                    }

                    // Diameter is twice the radius parameter's value, so a radius of 0.5 gives a
                    // spiral diameter of 1.0.
                    double radius = (ReinfUtilitiesWrapper.GetParameterValueAtIndex(barElem, RebarUtils.getValidSubelementKey(m_subElems[0].SubelementKey, barElem), paramDefinedByRadius) as DoubleParameterValue).Value;
                    spiralDiameter = radius * 2.0;
                }

                // Parallel
                if (MathUtils.IsParallelTo(normal, m_viewNorm))
                {
                    // Spiral axis along the line of sight: the bar is drawn as a circle made of
                    // two half arcs in the view's X/Y axes.
                    List<Autodesk.Revit.DB.Arc> spiralArcs = new List<Autodesk.Revit.DB.Arc>();

                    double radius = spiralDiameter / 2.0;
                    // A near-zero radius is replaced by 1.1 times the short-curve tolerance times
                    // the view scale, so the arcs can still be created.
                    if (MathUtils.isLessOrAlmostEqualThan(radius, m_doc.Application.ShortCurveTolerance))
                    {
                        radius = m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1;
                    }

                    // Arcs are placed directly at positionInView in view coordinates and are not
                    // passed through rotationTransform.
                    spiralArcs.Add(Autodesk.Revit.DB.Arc.Create(positionInView, radius, 0.0, Math.PI, m_viewXdir, m_viewYdir));
                    spiralArcs.Add(Autodesk.Revit.DB.Arc.Create(positionInView, radius, Math.PI, Math.PI * 2.0, m_viewXdir, m_viewYdir));

                    if (spiralDimOptions.m_barRepresentedAsRibbon)
                    {
                        // In ribbon mode a second, inner circle sits one bar diameter inside,
                        // giving the bar a visible width.
                        double diameter = RebarUtils.GetBarDiameter(barElem);
                        spiralArcs.Add(Autodesk.Revit.DB.Arc.Create(positionInView, radius - diameter, 0.0, Math.PI, m_viewXdir, m_viewYdir));
                        spiralArcs.Add(Autodesk.Revit.DB.Arc.Create(positionInView, radius - diameter, Math.PI, Math.PI * 2.0, m_viewXdir, m_viewYdir));
                    }

                    foreach (Autodesk.Revit.DB.Arc arc in spiralArcs)
                    {
                        arc.SetGraphicsStyleId(spiralDimOptions.m_refLinesGStyleId);
                        newGeoms.Add(arc);
                    }

                    // Extreme left and right points of the circle along the view's right
                    // direction, used as the two ends of the diameter dimension.
                    XYZ left = positionInView - radius * m_view.RightDirection;
                    XYZ right = positionInView + radius * m_view.RightDirection;

                    // Dim diameter
                    if (paramDefinedBySpiralDiameterFormula != ElementId.InvalidElementId)
                    {
                        // This end-on branch draws a diameter dimension only when a diameter
                        // formula parameter exists and dimensions are enabled; the radius-derived
                        // value gets no dimension.
                        if (spiralDimOptions.m_segmentLengthDimensionsEnabled)
                        {
                            // Short vertical reference lines at the two extreme points, mirroring
                            // left1 and right1 in the schedule routine.
                            Line leftTemp1 = Line.CreateBound(left, left + 0.4 * m_view.UpDirection);

                            Line right1 = Line.CreateBound(right, right + 0.4 * m_view.UpDirection);
                            Curve botTemp1 = Line.CreateBound(left - radius * m_view.UpDirection, right - radius * m_view.UpDirection);

                            // Direction argument pointing down the view; it is rotated with the
                            // curves so the dimension stays on the same side after rotation.
                            XYZ userPos = -m_view.UpDirection;

                            if (rotationTransform != Transform.Identity)
                            {
                                leftTemp1 = (Line)MathUtils.TransformCurve(leftTemp1, rotationTransform);
                                right1 = (Line)MathUtils.TransformCurve(right1, rotationTransform);
                                botTemp1 = MathUtils.TransformCurve(botTemp1, rotationTransform);
                                userPos = rotationTransform.OfVector(userPos);
                            }

                            getParameterValueFormated(out strDim1, out strDim2, BendingDetailInternals.GetParamDefinedBySpiralDiameterFormula(m_rebarShape));
                            // An empty formatted string produces no dimension geometry.
                            if (!String.IsNullOrEmpty(strDim1))
                            {
                                generateLinearDimension(leftTemp1, right1, botTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, userPos, Transform.Identity, spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                            }
                        }
                    }
                }
                else
                {
                    // We have the steel normal to the PDV

                    XYZ segmentLength = 3 * spiralDiameter * m_view.UpDirection;

                    // Side view centred on positionInView: the chart is 3 diameters tall and 1
                    // diameter wide. Example: diameter 1 at the origin gives leftTop (−0.5, −1.5)
                    // and rightTop (0.5, −1.5) in view right/up terms.
                    XYZ leftTop = positionInView - segmentLength / 2 - spiralDiameter / 2 * m_view.RightDirection;
                    XYZ rightTop = leftTop + spiralDiameter * m_view.RightDirection;

                    // Same 12-line zigzag as the schedule chart, here stepping by 0.1 of the
                    // 3-diameter vector and starting from rightTop.
                    for (int i = 0; i < 12; i++)
                    {
                        if (i == 0)
                        {
                            // At i=0 this is the flat cap from rightTop to leftTop.
                            line = Line.CreateBound(rightTop, leftTop + i * 0.1 * segmentLength);
                        }
                        else if (i == 11)
                        {
                            line = Line.CreateBound(leftTop + (i - 1) * 0.1 * segmentLength, rightTop + (i - 1) * 0.1 * segmentLength);
                        }
                        else if (i % 2 == 0)
                        {
                            line = Line.CreateBound(rightTop + (i - 1) * 0.1 * segmentLength, leftTop + i * 0.1 * segmentLength);
                        }
                        else
                        {
                            line = Line.CreateBound(leftTop + (i - 1) * 0.1 * segmentLength, rightTop + i * 0.1 * segmentLength);
                        }

                        line.SetGraphicsStyleId(spiralDimOptions.m_refLinesGStyleId);
                        if (rotationTransform != Transform.Identity)
                        {
                            line = (Line)MathUtils.TransformCurve(line, rotationTransform);
                        }

                        newGeoms.Add(line);
                    }

                    // Dim DDs
                    if (spiralDimOptions.m_segmentLengthDimensionsEnabled)
                    {
                        // Height dimension between the two caps; its third curve runs along the
                        // right edge, from rightTop down the full segment length.
                        Line top = Line.CreateBound(rightTop, leftTop);
                        Line bottom = Line.CreateBound(rightTop + segmentLength, leftTop + segmentLength);
                        Curve left = Line.CreateBound(rightTop, rightTop + segmentLength);

                        XYZ heightUserPos = m_view.RightDirection;

                        // Pitch dimension between 0.4 and 0.6 of the length, the same one-pitch
                        // span as in the schedule chart, measured along the left edge.
                        Line top1 = Line.CreateBound(leftTop + 0.4 * segmentLength, rightTop + 0.4 * segmentLength);
                        Line bottom1 = Line.CreateBound(leftTop + 0.6 * segmentLength, rightTop + 0.6 * segmentLength);
                        Curve left1 = Line.CreateBound(leftTop + 0.4 * segmentLength, leftTop + 0.6 * segmentLength);

                        XYZ pitchUserPos = -m_view.RightDirection;

                        // DD3
                        Line leftTemp1 = Line.CreateBound(leftTop, leftTop + 0.4 * m_view.UpDirection);
                        // The diameter dimension sits on the first cap, between short vertical
                        // lines at its two ends.
                        Line rightTemp1 = Line.CreateBound(rightTop, rightTop + 0.4 * m_view.UpDirection);
                        Curve botTemp1 = Line.CreateBound(leftTop, rightTop);

                        // Direction arguments for the three dimensions are view vectors; each one
                        // is rotated with its curves when a rotation applies.
                        XYZ diam3UserPos = -m_view.UpDirection;

                        if (rotationTransform != Transform.Identity)
                        {
                            // DD1
                            top = (Line)MathUtils.TransformCurve(top, rotationTransform);
                            bottom = (Line)MathUtils.TransformCurve(bottom, rotationTransform);
                            left = MathUtils.TransformCurve(left, rotationTransform);
                            heightUserPos = rotationTransform.OfVector(heightUserPos);

                            //DD2
                            top1 = (Line)MathUtils.TransformCurve(top1, rotationTransform);
                            bottom1 = (Line)MathUtils.TransformCurve(bottom1, rotationTransform);
                            left1 = MathUtils.TransformCurve(left1, rotationTransform);
                            pitchUserPos = rotationTransform.OfVector(pitchUserPos);

                            // DD3
                            leftTemp1 = (Line)MathUtils.TransformCurve(leftTemp1, rotationTransform);
                            rightTemp1 = (Line)MathUtils.TransformCurve(rightTemp1, rotationTransform);
                            botTemp1 = MathUtils.TransformCurve(botTemp1, rotationTransform);
                            diam3UserPos = rotationTransform.OfVector(diam3UserPos);
                        }

                        // Set different dim types
                        getParameterValueFormated(out strDim1, out strDim2, BendingDetailInternals.GetParamDefinedBySpiralHeightFormula(m_rebarShape));
                        // Height, pitch and diameter are each drawn only when their formatted text
                        // is non-empty, so a shape lacking one of the formula parameters just
                        // omits that dimension.
                        if (!String.IsNullOrEmpty(strDim1))
                        {
                            generateLinearDimension(top, bottom, left, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, heightUserPos, Transform.Identity, spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                        }

                        // Pitch text comes from the pitch formula parameter; unlike the schedule
                        // routine, there is no fixed fallback id.
                        getParameterValueFormated(out strDim1, out strDim2, BendingDetailInternals.GetParamDefinedBySpiralPitchFormula(m_rebarShape));
                        if (!String.IsNullOrEmpty(strDim1))
                        {
                            generateLinearDimension(top1, bottom1, left1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, pitchUserPos, Transform.Identity, spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                        }

                        // Diameter text is looked up again from the shape rather than reused from
                        // paramDefinedBySpiralDiameterFormula.
                        getParameterValueFormated(out strDim1, out strDim2, BendingDetailInternals.GetParamDefinedBySpiralDiameterFormula(m_rebarShape));
                        if (!String.IsNullOrEmpty(strDim1))
                        {
                            generateLinearDimension(leftTemp1, rightTemp1, botTemp1, strDim1, strDim2, offset, false, spiralDimOptions.m_keepTextOutside, false, diam3UserPos, Transform.Identity, spiralDimOptions.m_refLinesGStyleId, ref newGeoms);
                        }
                    }
                }
            // Returns empty for a non-arc shape that has no diameter formula; otherwise it holds
            // the arcs or chart lines plus any dimensions.
            return newGeoms;
        }
    }
}
