/*
 * Produces the curves and dimension annotations that draw one bar shape inside a schedule cell,
 * and resets the stored geometry transforms of bending details when their associated elements
 * change. ComputeGraphics reads the shape from the first subelement and builds a frame from the
 * schedule view axes; spiral bars get their spiral dimensions and return at once. Other bars go
 * through a fitting loop: a curves box is sized from the cell minus room for dimensions, curves
 * and annotations are generated, and the box shrinks by each overflow until everything fits, an
 * axis reaches its floor, or the pass limit is reached. The shared annotation collector is reset
 * before every pass.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Utils;
using ReinforcementUtilities;

namespace BendingDetails
{
    /// <summary>
    /// Revit updater whose Execute walks the elements reported as modified and clears all augmented
    /// geometry transforms of every bending detail associated with each of them, keyed by the
    /// geometry augmentation server's id.
    /// </summary>
    internal class ResetAugmentedGeometryTransformsUpdater : IUpdater
    {
        private readonly AddInId AddinId;
        private readonly UpdaterId UpdaterId;

        // Resets the bending detail transforms when modifying the linked instances
        // - otherwise these get stuck with old ones.
        public ResetAugmentedGeometryTransformsUpdater(AddInId id, out UpdaterId retUpdaterId)
        {
            AddinId = id;
            // The updater id pairs the given add-in id with a fixed GUID, so the same add-in id
            // always yields the same updater id; it is also handed back through the out parameter.
            UpdaterId = new(AddinId, new("91FC69D2-52BD-40E3-BEDD-E78747A97F42"));
            retUpdaterId = UpdaterId;
        }

        public void Execute(UpdaterData data)
        {
            var document = data.GetDocument();
            foreach (ElementId linkInstanceId in data.GetModifiedElementIds())
                foreach (ElementId detailId in BendingDetailInternals.GetAssociatedBendingDetails(document, linkInstanceId))
                    BendingDetailInternals.ResetAllAugmentedGeometryTransforms(document.GetElement(detailId), BendingDetailGeometryAugmentationServer.ServerId);
        }

        public string GetAdditionalInformation()
        {
            return string.Empty;
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Structure;
        }

        public UpdaterId GetUpdaterId()
        {
            return UpdaterId;
        }

        public string GetUpdaterName()
        {
            return "Reset Bending Details Geometry Transformations Updater";
        }
    }

    public static class BendingDetailGraphicsComputation
    {
        #region Internal Classes

        /// <summary>
        /// Output of ComputeGraphics: body curves, annotation geometry, and the curves box size of
        /// the pass that produced them, which can be passed back through Options.CurvesBoxWidth and
        /// CurvesBoxHeight together with ConsiderOnlyTheInitialCurvesBox.
        /// </summary>
        internal class Result
        {
            public IList<GeometryObject> BodyGeometry;
            public IList<GeometryObject> AnnotationGeometry;
            public double CurvesBoxWidth;
            public double CurvesBoxHeight;
        }

        /// <summary>
        /// Inputs for ComputeGraphics. Only the first entry of ReinfSubelements decides the shape,
        /// hooks and cranks drawn, while the whole list goes to the dimension text routines. Cell
        /// sizes and dimension offsets are multiplied by ViewScale before use.
        /// </summary>
        internal class Options
        {
            public IList<ReinfSubelement> ReinfSubelements;
            public Document Document;
            public double CellHeight;
            public double CellWidth;
            public double ViewScale = 1.0;
            public double? RotationAngleInViewPlaneInDegrees;
            public double? RotationAngleFor3DBarsInIsometricModeInDegrees;
            public XYZ OffsetInView;
            public ElementId GStyleId = ElementId.InvalidElementId;
            public ElementId ScheduleFieldScheduleId = ElementId.InvalidElementId;
            public string StrVaries = "";
            public BendingDetailDisplayParametersOptions ParametersDisplayOption;
            public BendingDetailFor3DShapesOptions RepresentationOf3DShapes;
            public BendingDetailCustomFieldMultipleValuesIndicatorOptions MultipleValuesIndicatorOption;
            public BendingDetailSegmentsRepresentation SegmentsRepresentation;
            public bool AngularDimensionsEnabled;
            public bool AngularDimensionsForHooksEnabled;
            public bool AngularDimensionsForCranksEnabled;
            public double AngularDimensionsOffset;
            public BendingDetailAngularDimensionsDisplayOptions AngularDimensionsDisplayOption;
            public BendingDetailAngularDimensionsMeasurementOptions AngularDimensionsMeasurementOptions;
            public BendingDetailDimensionTextPosition AngularDimensionTextPosition;
            public ElementId AngularDimensionTypeId = ElementId.InvalidElementId;
            public bool BendDiameterDimensionsEnabled;
            public bool BendDiameterDimensionsForHooksEnabled;
            public bool BendDiameterDimensionsForSegmentsEnabled;
            public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsForArcsDisplayOption;
            public BendingDetailBendDiameterDimensionType BendDiameterDimensionType;
            public ElementId BendDiameterDimensionTypeId = ElementId.InvalidElementId;
            public bool SegmentLengthDimensionsEnabled;
            public bool SegmentLengthDimensionsForHooksEnabled;
            public double SegmentLengthDimensionsOffset;
            public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsDisplayOption;
            public BendingDetailDimensionTextPosition SegmentLengthDimensionTextPosition;
            public bool OrthogonalAndOverallDimensionsEnabled;
            /// <summary>
            /// Optional collector; when null, ComputeGraphics creates its own. It is reset at the
            /// start of every fitting pass, so it ends up holding only the annotations of the last
            /// pass.
            /// </summary>
            public BendingDetailAnnotationGeometryCollector BendingDetailAnnotationGeometryCollector;
            public ElementId SegmentLengthDimensionTypeId = ElementId.InvalidElementId;
            public ElementId RadialDimensionTypeId = ElementId.InvalidElementId;
            public double CurvesBoxWidth;
            public double CurvesBoxHeight;
            /// <summary>
            /// When true, CurvesBoxWidth and CurvesBoxHeight are used as the box, and the first
            /// pass with curves is returned without the fit test.
            /// </summary>
            public bool ConsiderOnlyTheInitialCurvesBox;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Estimates the margin that segment length dimensions need beside the curves: the height
        /// of a one-character text built with the dimension type's text settings, plus the type's
        /// text-to-line distance, plus the user offset when all segment lengths are shown. For
        /// example, a text height of 0.01, a distance of 0.005 and an offset of 0.02 give 0.035. A
        /// shape with four or more segments doubles this to 0.07 and sets considerDimsOnAllParts,
        /// which makes ComputeGraphics subtract this margin from the cell instead of a tenth of it.
        /// </summary>
        private static double getRequiredSizeForDimension(
            DimensionType linearDimType,
            bool segmentLengthDimensionsEnabled,
            BendingDetailSegmentLengthsDisplayOptions segmentLenghtDisplayOptions,
            double segmentLengthDimensionsOffset,
            RebarShape rebarShape,
            out bool considerDimsOnAllParts)
        {
            considerDimsOnAllParts = false;

            if (!segmentLengthDimensionsEnabled)
            {
                return 0;
            }

            RebarShapeDefinitionBySegments bySegments = rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
            RebarShapeDefinitionByArc byArc = rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;

            // A single straight segment or a lapped circle needs no margin.
            if (bySegments != null && bySegments.NumberOfSegments == 1 ||
                byArc != null && byArc.Type == RebarShapeDefinitionByArcType.LappedCircle)
            {
                return 0;
            }

            double requiredOffset = 0;

            TextUtils.getTextproperties(out ElementId textTypeID, out string font, out double scaleFactor, out Color clr, linearDimType);
            // The dummy text is placed at the origin on the X and Y axes at unit scale only to
            // measure its height; if creation returns null, the text height adds nothing.
            GeometryObject txtDummyNode = ReinforcementUtilities.BendingDetailInternals.CreateTextGeometryObject("a", linearDimType.Document, textTypeID, font, scaleFactor, clr, 1.0, new XYZ(), XYZ.BasisX, XYZ.BasisY, HorizontalTextAlignment.Center, VerticalTextAlignment.Bottom);
            if (txtDummyNode != null)
            {
                Outline outline = ReinforcementUtilities.BendingDetailInternals.ComputeOutlineInView(txtDummyNode, null);
                requiredOffset += outline.getHeightInXY();
            }

            // A dimension type without this parameter contributes no text distance.
            Parameter offsetParameter = linearDimType?.GetParameter(ParameterTypeId.TextDistToLine);
            if (offsetParameter != null)
            {
                requiredOffset += offsetParameter.AsDouble();
            }

            if (segmentLenghtDisplayOptions == BendingDetailSegmentLengthsDisplayOptions.All)
            {
                requiredOffset += segmentLengthDimensionsOffset;
            }

            if (bySegments != null && bySegments.NumberOfSegments >= 4)
            {
                requiredOffset *= 2;
                considerDimsOnAllParts = true;
            }

            return requiredOffset;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// The caller gets one of these: the first pass that fits; a pass after which the
        /// overflowing axis cannot shrink further; the last allowed pass; or, when no curves could
        /// be computed, earlier geometry or a body-only drawing at full cell size.
        /// </summary>
        internal static Result ComputeGraphics(Options options)
        {
            BendingDetailAnnotationGeometryCollector bdAnnotationGeometryCollector;
            if (options.BendingDetailAnnotationGeometryCollector != null)
            {
                bdAnnotationGeometryCollector = options.BendingDetailAnnotationGeometryCollector;
            }
            else
            {
                bdAnnotationGeometryCollector = new BendingDetailAnnotationGeometryCollector();
            }

            // get the rebar shape associated to the first element of the list
            Element elem = options.Document.GetElement(options.ReinfSubelements[0].ElementId);
            // The stored subelement key is passed through getValidSubelementKey for this element,
            // and the result is used for every later shape, hook and crank lookup.
            int elemKey = RebarUtils.getValidSubelementKey(options.ReinfSubelements[0].SubelementKey, elem);
            RebarShape rebarShape = options.Document.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(elem, elemKey)) as RebarShape;

            bool is3DRebar = RebarUtils.Is3DReinforcement(elem, elemKey, true);

            bool displayParameters = options.ParametersDisplayOption == BendingDetailDisplayParametersOptions.Yes;
            bool show3dBarsAsIsometric = options.RepresentationOf3DShapes == BendingDetailFor3DShapesOptions.PerspectiveView;
            bool showMinimumMaximum = options.MultipleValuesIndicatorOption == BendingDetailCustomFieldMultipleValuesIndicatorOptions.Custom;

            // Unfolding and offsetting apply only to planar bars, and they exclude each other
            // because they test different SegmentsRepresentation values.
            bool unfoldCenterlines = (options.SegmentsRepresentation == BendingDetailSegmentsRepresentation.ApproximateLinearDimensions && !is3DRebar);
            bool offsetCenterlines = (options.SegmentsRepresentation == BendingDetailSegmentsRepresentation.AccurateLinearDimensions && !is3DRebar);

            DimensionType linearDimType = options.Document.GetElement(options.SegmentLengthDimensionTypeId) as DimensionType;
            DimensionType angularDimType = options.Document.GetElement(options.AngularDimensionTypeId) as DimensionType;

            // Cell dimensions are scaled by ViewScale: a CellWidth of 0.02 with a ViewScale of 50
            // gives 1.0.
            double cellHeight = options.CellHeight * options.ViewScale;
            double cellWidth = options.CellWidth * options.ViewScale;

            // ScheduleFieldScheduleId must name a View, because the next lines read its right, up
            // and view directions as the frame's axes.
            View scheduleView = (View)options.Document.GetElement(options.ScheduleFieldScheduleId);
            Transform rotTr = Transform.Identity;
            rotTr.BasisX = scheduleView.RightDirection;
            rotTr.BasisY = scheduleView.UpDirection;
            rotTr.BasisZ = scheduleView.ViewDirection;

            double rotationAngleIsometric = 0;
            // The isometric angle applies only to 3D bars shown in perspective view; otherwise it
            // stays 0.
            if (is3DRebar && show3dBarsAsIsometric && options.RotationAngleFor3DBarsInIsometricModeInDegrees.HasValue)
            {
                rotationAngleIsometric = options.RotationAngleFor3DBarsInIsometricModeInDegrees.Value;
            }

            double rotationAngleViewPlane = 0;
            if (options.RotationAngleInViewPlaneInDegrees.HasValue)
            {
                rotationAngleViewPlane = options.RotationAngleInViewPlaneInDegrees.Value;
                // The rotation about the view direction is composed on the left, so it acts after
                // the view frame and turns the whole drawing in the view plane by the given
                // degrees, converted to radians.
                rotTr = Transform.CreateRotation(scheduleView.ViewDirection, rotationAngleViewPlane * Math.PI / 180.0) * rotTr;
            }

            bool isSpiral = RebarUtils.isSpiralBar(rebarShape);

            // Spiral bars skip the fitting loop: the origin moves to OffsetInView when one is
            // given, spiral dimensions are built for the whole cell, and the cell size is reported
            // as the curves box.
            if (isSpiral)
            {
                if (options.OffsetInView != null)
                {
                    rotTr.Origin = options.OffsetInView;
                }
                TextUtils.SpiralDimensionsOptions spDimOptions = new(
                    options.SegmentLengthDimensionsEnabled,
                    options.SegmentLengthDimensionTextPosition == BendingDetailDimensionTextPosition.Outside,
                    options.SegmentLengthDimensionsOffset * options.ViewScale,
                    false,
                    options.GStyleId);

                IList<GeometryObject> spGeoms = TextUtils.ComputeScheduleSpiralDimensions(
                    options.ReinfSubelements, options.Document, options.ScheduleFieldScheduleId, null, linearDimType,
                    options.StrVaries, displayParameters, showMinimumMaximum,
                    spDimOptions, cellWidth, cellHeight, rotTr);

                return new Result()
                {
                    BodyGeometry = spGeoms,
                    AnnotationGeometry = Array.Empty<GeometryObject>(),
                    CurvesBoxHeight = cellHeight,
                    CurvesBoxWidth = cellWidth
                };
            }

            // nbOfIter bounds how many size-and-measure passes run; with zero or fewer, the loop
            // is skipped and the full-cell fallback at the end runs.
            int nbOfIter = DebugUtils.GetNumberOfScalingIterations();

            bool considerDimsOnAllParts = false;
            double offsetDims = getRequiredSizeForDimension(
                linearDimType,
                options.SegmentLengthDimensionsEnabled,
                options.SegmentLengthsDisplayOption,
                options.SegmentLengthDimensionsOffset * options.ViewScale,
                rebarShape,
                out considerDimsOnAllParts);
            // The initial box is the cell minus the dimension margin when considerDimsOnAllParts
            // is set, otherwise minus a tenth of the cell. A 1.0 by 0.5 cell gives 0.9 by 0.45, or
            // 0.93 by 0.43 with a 0.07 margin.
            double curvesBoxWidth = cellWidth - (considerDimsOnAllParts ? offsetDims : 0.1 * cellWidth);
            double curvesBoxHeight = cellHeight - (considerDimsOnAllParts ? offsetDims : 0.1 * cellHeight);
            double cellFactorWidth = DebugUtils.GetCellFactorWidth(is3DRebar, false);
            double cellFactorHeight = DebugUtils.GetCellFactorHeight(is3DRebar, false);
            bool increaseW = true;
            bool increaseH = true;

            // The box never goes below the cell times the per-axis factor. Reaching that floor
            // clears the increase flag, which marks the axis as unable to shrink further; with a
            // factor of 0.5 on a 1.0 cell, a width of 0.3 is raised to 0.5.
            if (curvesBoxWidth.isStrictlyLessThan(cellWidth * cellFactorWidth))
            {
                curvesBoxWidth = cellWidth * cellFactorWidth;
                increaseW = false;
            }

            if (curvesBoxHeight.isStrictlyLessThan(cellHeight * cellFactorHeight))
            {
                curvesBoxHeight = cellHeight * cellFactorHeight;
                increaseH = false;
            }

            // A caller-supplied box overrides all of the above and fixes both axes.
            if (options.ConsiderOnlyTheInitialCurvesBox)
            {
                curvesBoxWidth = options.CurvesBoxWidth;
                curvesBoxHeight = options.CurvesBoxHeight;
                increaseW = false;
                increaseH = false;
            }

            IList<GeometryObject> lastBodyGeometry = null;
            IList<GeometryObject> lastAnnotationGeometry = null;

            for (int nbOfIterActual = 1; nbOfIterActual <= nbOfIter; nbOfIterActual++)
            {
                // When both axes are at their floor, this pass is made the last one, so its result
                // is returned whether or not it fits.
                if (!increaseW && !increaseH)
                {
                    nbOfIterActual = nbOfIter;
                }

                IList<GeometryObject> bodyGraphics = new List<GeometryObject>();
                IList<GeometryObject> annotationGraphics = new List<GeometryObject>();

                // Clearing the collector keeps the annotations of a failed pass out of the next
                // one.
                bdAnnotationGeometryCollector.Reset();

                bool returnToOriginsNecessary = false;
                double totalScale = 1.0;
                Transform boxTransform = Transform.Identity;
                Transform originTransform;
                IList<Curve> crvs = ScheduleBarCurvesComputation.ComputeScaledCurves(
                    elem, elemKey, options.Document, curvesBoxWidth, curvesBoxHeight, options.ViewScale, show3dBarsAsIsometric, rotationAngleIsometric,
                    scheduleView, options.OffsetInView, rotationAngleViewPlane,
                    out returnToOriginsNecessary, out totalScale, out boxTransform, out originTransform);

                // When no curves come back, the pass is marked as the last one and the computation
                // runs once more with the same arguments.
                if (crvs == null || crvs.Count == 0)
                {
                    nbOfIterActual = nbOfIter;
                    crvs = ScheduleBarCurvesComputation.ComputeScaledCurves(
                        elem, elemKey, options.Document, curvesBoxWidth, curvesBoxHeight, options.ViewScale, show3dBarsAsIsometric, rotationAngleIsometric,
                        scheduleView, options.OffsetInView, rotationAngleViewPlane,
                        out returnToOriginsNecessary, out totalScale, out boxTransform, out originTransform);
                }

                // Outside isometric mode the box transform is discarded, so the plane normal and
                // the dimension options see only the view frame.
                if (!show3dBarsAsIsometric)
                {
                    boxTransform = Transform.Identity;
                }

                if (crvs == null || crvs.Count == 0)
                {
                    // If there are still no curves, earlier geometry is returned only when both a
                    // body list and an annotation list were stored. Otherwise the loop ends,
                    // because this pass was made the last, and the fallback below runs.
                    if (lastBodyGeometry != null && lastAnnotationGeometry != null)
                    {
                        return new Result()
                        {
                            BodyGeometry = lastBodyGeometry,
                            AnnotationGeometry = lastAnnotationGeometry,
                            CurvesBoxWidth = curvesBoxWidth,
                            CurvesBoxHeight = curvesBoxHeight
                        };
                    }
                }
                else
                {
                    // The bar diameter is scaled by the same factor as the curves, so offsets and
                    // dimension placement match the drawing.
                    double barDiameter = RebarUtils.GetBarDiameter(elem) * totalScale;
                    // Free-form bars kept straight are drawn without hooks or cranks, so all four
                    // ids become invalid.
                    ElementId idHookStart = RebarUtils.isRebarFreeFormKeepStraight(elem) ? ElementId.InvalidElementId : RebarUtils.GetHookId(elem, elemKey, 0);
                    ElementId idHookEnd = RebarUtils.isRebarFreeFormKeepStraight(elem) ? ElementId.InvalidElementId : RebarUtils.GetHookId(elem, elemKey, 1);
                    ElementId idCrankStart = RebarUtils.isRebarFreeFormKeepStraight(elem) ? ElementId.InvalidElementId : RebarUtils.GetCrankId(elem, elemKey, 0);
                    ElementId idCrankEnd = RebarUtils.isRebarFreeFormKeepStraight(elem) ? ElementId.InvalidElementId : RebarUtils.GetCrankId(elem, elemKey, 1);
                    // The drawing plane's normal is the local Z axis carried through the box and
                    // view transforms; outside isometric mode it equals the view direction, since
                    // the in-plane rotation keeps that axis.
                    XYZ planeNormal = (boxTransform * rotTr).OfVector(XYZ.BasisZ);
                    // A value of -1 means no point has been found outside the cell. Only unfolding
                    // changes it, and it is passed on to the angular dimension options.
                    int firstPointOutsideTheCellIndex = -1;


                    // Unfolding runs only for segment-defined shapes whose curves still need
                    // returning to their origins, and it clears that need. If the unfolded path
                    // went outside the cell, the floor factors switch to the other set, which then
                    // governs clamping on later passes.
                    if (unfoldCenterlines && returnToOriginsNecessary && (rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments) != null)
                    {
                        bool wentOutside = UnfoldAlgorithm.UnfoldCenterlines(ref crvs, planeNormal, idHookStart != ElementId.InvalidElementId, idHookEnd != ElementId.InvalidElementId, barDiameter, out firstPointOutsideTheCellIndex);
                        returnToOriginsNecessary = false;
                        if (wentOutside)
                        {
                            cellFactorWidth = DebugUtils.GetCellFactorWidth(false, true);
                            cellFactorHeight = DebugUtils.GetCellFactorHeight(false, true);
                        }
                    }

                    // Offsetting always switches to that other set of floor factors and clears the
                    // need to return to the origins.
                    if (offsetCenterlines && (rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments) != null)
                    {
                        OffsetAlgorithm.OffsetCenterlines(ref crvs, planeNormal, idHookStart != ElementId.InvalidElementId, idHookEnd != ElementId.InvalidElementId, barDiameter);
                        returnToOriginsNecessary = false;
                        cellFactorWidth = DebugUtils.GetCellFactorWidth(false, true);
                        cellFactorHeight = DebugUtils.GetCellFactorHeight(false, true);
                    }

                    foreach (Curve crv in crvs)
                    {
                        crv.SetGraphicsStyleId(options.GStyleId);
                        bodyGraphics.Add(crv);
                    }

                    // In this debug mode each curve also gets two offsets, half a bar diameter to
                    // either side in the drawing plane, outlining the bar's width. An offset that
                    // throws InvalidOperationException is left out.
                    if (ReinforcementUtilities.BendingDetailInternals.IsDebugModeSet("BendingDetailOnFineInSchedule"))
                    {
                        foreach (Curve crv in crvs)
                        {
                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    double h1 = barDiameter / 2.0;
                                    if (i == 0)
                                    {
                                        h1 *= -1;
                                    }
                                    Curve offsetCrv = crv.CreateOffset(h1, planeNormal);
                                    if (offsetCrv != null)
                                    {
                                        offsetCrv.SetGraphicsStyleId(options.GStyleId);
                                        offsetCrv.Visibility = Visibility.Visible;
                                        bodyGraphics.Add(offsetCrv);
                                    }
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                }
                            }
                        }
                    }

                    // BarData bundles the processed curves with hook, crank and diameter data, so
                    // the segment, angular and bend diameter routines below all place their text
                    // against the same geometry.
                    TextUtils.BarData bData = new(
                        crvs,
                        planeNormal,
                        returnToOriginsNecessary,
                        idHookStart,
                        idHookEnd,
                        idCrankStart,
                        idCrankEnd,
                        barDiameter);

                    if (options.SegmentLengthDimensionsEnabled)
                    {
                        // Segment offsets are scaled by ViewScale like the cell, which keeps them
                        // consistent with the margin estimated before the loop.
                        TextUtils.SegmentLengthDimOptions dimOptions = new(
                            options.SegmentLengthsDisplayOption == BendingDetailSegmentLengthsDisplayOptions.All,
                            options.SegmentLengthsForArcsDisplayOption == BendingDetailSegmentLengthsDisplayOptions.All,
                            options.SegmentLengthDimensionTextPosition == BendingDetailDimensionTextPosition.Outside,
                            options.SegmentLengthDimensionsOffset * options.ViewScale,
                            options.SegmentLengthDimensionsForHooksEnabled,
                            options.OrthogonalAndOverallDimensionsEnabled,
                            false, true, boxTransform, options.GStyleId, rotTr, originTransform);

                        TextUtils.computeDimensions(
                            options.ReinfSubelements, options.Document, options.ScheduleFieldScheduleId, bData,
                            linearDimType, options.StrVaries, displayParameters, show3dBarsAsIsometric, showMinimumMaximum, dimOptions, bdAnnotationGeometryCollector);
                    }

                    if (options.AngularDimensionsEnabled)
                    {
                        // Angle values are shown when the measurement option is Angle or when
                        // parameters are displayed; the outside-point index from unfolding is
                        // passed along.
                        TextUtils.AngularDimOptions angOptions = new(
                            options.AngularDimensionsForHooksEnabled,
                            options.AngularDimensionsDisplayOption == BendingDetailAngularDimensionsDisplayOptions.All,
                            options.AngularDimensionsOffset * options.ViewScale,
                            options.AngularDimensionTextPosition == BendingDetailDimensionTextPosition.Outside,
                            options.AngularDimensionsMeasurementOptions == BendingDetailAngularDimensionsMeasurementOptions.Angle || options.ParametersDisplayOption == BendingDetailDisplayParametersOptions.Yes,
                            firstPointOutsideTheCellIndex,
                            options.AngularDimensionsForCranksEnabled);

                        TextUtils.ComputeAngularDimensions(
                            options.ReinfSubelements, options.Document, options.ScheduleFieldScheduleId, bData,
                            angularDimType, options.StrVaries, displayParameters, show3dBarsAsIsometric, showMinimumMaximum, angOptions, bdAnnotationGeometryCollector);
                    }

                    if (options.BendDiameterDimensionsEnabled)
                    {
                        // Arcs are included in bend diameter dimensioning only when segment
                        // lengths and orthogonal/overall dimensions are both on and the shape is
                        // an arc bar.
                        bool considerArcs = options.SegmentLengthDimensionsEnabled && options.OrthogonalAndOverallDimensionsEnabled && RebarUtils.isArcBar(rebarShape);

                        TextUtils.BendingDiameterDimOptions diamOptions = new(
                            options.BendDiameterDimensionType == BendingDetailBendDiameterDimensionType.RadiusDiameter,
                            options.BendDiameterDimensionsForHooksEnabled,
                            options.BendDiameterDimensionsForSegmentsEnabled,
                            options.RadialDimensionTypeId,
                            options.BendDiameterDimensionTypeId,
                            true, considerArcs);

                        TextUtils.ComputeBendingDiameterDimensions(
                            options.ReinfSubelements, options.Document, options.ScheduleFieldScheduleId, bData,
                            options.StrVaries, displayParameters, show3dBarsAsIsometric, showMinimumMaximum, diamOptions, bdAnnotationGeometryCollector);
                    }

                    // The collector gathers annotations from all three routines, and they are
                    // copied into this pass's list.
                    foreach (GeometryObject annGeom in bdAnnotationGeometryCollector.GetAllGeometryObjects())
                    {
                        annotationGraphics.Add(annGeom);
                    }

                    Outline outline = new Outline(new XYZ(), new XYZ());

                    bool widthOK = false;
                    bool heightOK = false;
                    // The fit test measures body and annotations together in the rotated view
                    // frame against the full cell, not against the curves box. A caller-fixed box
                    // skips the test and returns at once.
                    if (options.ConsiderOnlyTheInitialCurvesBox || BendingDetailsUtils.IsComputedGraphicsFittingIntoCell(
                            cellWidth, cellHeight, rotTr, bodyGraphics, annotationGraphics,
                            out outline, out widthOK, out heightOK))
                    {
                        return new Result()
                        {
                            BodyGeometry = bodyGraphics,
                            AnnotationGeometry = annotationGraphics,
                            CurvesBoxWidth = curvesBoxWidth,
                            CurvesBoxHeight = curvesBoxHeight
                        };
                    }
                    else if (nbOfIterActual == nbOfIter || (!widthOK && heightOK && !increaseW) || (widthOK && !heightOK && !increaseH))
                    {
                        return new Result()
                        {
                            BodyGeometry = bodyGraphics,
                            AnnotationGeometry = annotationGraphics,
                            CurvesBoxWidth = curvesBoxWidth,
                            CurvesBoxHeight = curvesBoxHeight
                        };
                    }
                    else
                    {
                        // Only non-empty lists are remembered, as a fallback for a later pass that
                        // yields no curves.
                        if (bodyGraphics.Count > 0)
                        {
                            lastBodyGeometry = bodyGraphics;
                        }

                        if (annotationGraphics.Count > 0)
                        {
                            lastAnnotationGeometry = annotationGraphics;
                        }

                        // Each overflowing axis shrinks by its overflow plus a tenth of it: an
                        // outline 1.2 wide in a 1.0 cell shrinks the box by 0.22, for example from
                        // 0.9 to 0.68.
                        double diffWidth = outline.getWidthInXY() - cellWidth;
                        if (diffWidth.isStrictlyGreatherThan(0))
                        {
                            curvesBoxWidth -= (diffWidth + diffWidth / 10);
                        }

                        double diffHeight = outline.getHeightInXY() - cellHeight;
                        if (diffHeight.isStrictlyGreatherThan(0))
                        {
                            curvesBoxHeight -= (diffHeight + diffHeight / 10);
                        }

                        // The shrunken box is clamped to the floor again, possibly with the
                        // factors already switched by unfolding or offsetting.
                        if (curvesBoxWidth.isStrictlyLessThan(cellWidth * cellFactorWidth))
                        {
                            curvesBoxWidth = cellWidth * cellFactorWidth;
                            increaseW = false;
                        }

                        if (curvesBoxHeight.isStrictlyLessThan(cellHeight * cellFactorHeight))
                        {
                            curvesBoxHeight = cellHeight * cellFactorHeight;
                            increaseH = false;
                        }
                    }
                }
            }

            // Reached when a pass produced no curves and nothing earlier could be returned, or
            // when no pass ran at all. The curves are recomputed for the full cell, without any
            // margin for dimensions.
            bool returnToOriginsNecessary2 = false;
            double totalScale2 = 1.0;
            Transform boxTransform2 = Transform.Identity;
            Transform originTransform2;
            IList<Curve> crvs2 = ScheduleBarCurvesComputation.ComputeScaledCurves(
                elem, elemKey, options.Document, cellWidth, cellHeight, options.ViewScale, show3dBarsAsIsometric, rotationAngleIsometric,
                scheduleView, options.OffsetInView, rotationAngleViewPlane,
                out returnToOriginsNecessary2, out totalScale2, out boxTransform2, out originTransform2);

            if (crvs2 == null || crvs2.Count == 0)
            {
                // Stored geometry still takes precedence over an empty result.
                if (lastBodyGeometry != null && lastAnnotationGeometry != null)
                {
                    return new Result()
                    {
                        BodyGeometry = lastBodyGeometry,
                        AnnotationGeometry = lastAnnotationGeometry,
                        CurvesBoxWidth = curvesBoxWidth,
                        CurvesBoxHeight = curvesBoxHeight
                    };
                }

                // With nothing to draw, empty lists are returned; the reported box is the last one
                // from the loop, or the initial one.
                return new Result()
                {
                    BodyGeometry = Array.Empty<GeometryObject>(),
                    AnnotationGeometry = Array.Empty<GeometryObject>(),
                    CurvesBoxWidth = curvesBoxWidth,
                    CurvesBoxHeight = curvesBoxHeight
                };
            }
            else
            {
                // The fallback drawing carries only styled curves; no dimensions are computed.
                IList<GeometryObject> bodyGraphics = new List<GeometryObject>();

                foreach (Curve crv in crvs2)
                {
                    crv.SetGraphicsStyleId(options.GStyleId);
                    bodyGraphics.Add(crv);
                }

                return new Result()
                {
                    BodyGeometry = bodyGraphics,
                    AnnotationGeometry = Array.Empty<GeometryObject>(),
                    CurvesBoxWidth = curvesBoxWidth,
                    CurvesBoxHeight = curvesBoxHeight
                };
            }
        }
        #endregion
    }
}
