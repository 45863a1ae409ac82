// Stand-in for Revit: reinforcement elements and bending detail types (Autodesk.Revit.DB.Structure), as plain data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ParameterValue
    {
    }

    public class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue(double value) { Value = value; }
        public double Value { get; set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum BendingDetailDisplayMode { schematic = 0, Realistic = 1, _3D = Realistic }
    public enum BendingDetailDimensionTextPosition { DimensionDefault = 0, Outside = 1, textAfterDimensionLine = Outside }
    public enum BendingDetailSegmentLengthsDisplayOptions { ShowDefaultNotAddedSegmentsLengthDimensions = 0, ShowSegmentsLengthsAsDimensions = 1, All = ShowSegmentsLengthsAsDimensions, PrimaryAndExtremeSegments = ShowSegmentsLengthsAsDimensions }
    public enum BendingDetailAngularDimensionsDisplayOptions { ShowAll = 0, Hide90DegreesAngularDimensions = 1, All = Hide90DegreesAngularDimensions, PrimaryAndExtremeBends = Hide90DegreesAngularDimensions }
    public enum BendingDetailAngularDimensionsMeasurementOptions { MeasureOutside = 0, MeasureInside = 1, Angle = MeasureInside, Interior = MeasureInside }
    public enum BendingDetailDisplayParametersOptions { ByRebarInstance = 0, LocationOfSegments = ByRebarInstance, ByRebarShape = 1, Yes = ByRebarShape }
    public enum BendingDetailFor3DShapesOptions { Projection = 0, AsIsometricView = 1, PerspectiveView = AsIsometricView, Display3DShapes = AsIsometricView, Represent3DShape = AsIsometricView }
    public enum BendingDetailSegmentsRepresentation { Standard = 0, Unfolded = 1, ApproximateLinearDimensions = Unfolded, Offset = 2, AccurateLinearDimensions = Offset }
    public enum BendingDetailBendDiameterDimensionType { Diameter = 0, Radial = 1, RadiusDiameter = Radial }
    public enum BendingDetailCustomFieldMultipleValuesIndicatorOptions { ShowMultipleValuesIndicator = 0, DoNotShowVariesIfMultipleValues = ShowMultipleValuesIndicator, ShowMinMaxDimensionsLabels = 1, Custom = ShowMinMaxDimensionsLabels, ShowVariesIfMultipleValues = ShowMinMaxDimensionsLabels }
    public enum BendingDetailTypeMultipleValuesIndicatorOptions { DoNotShowVariesIfMultipleValues = 0, ShowVariesIfMultipleValues = 1 }
    public enum BendingDetailLevelOfDetail { Coarse = 0, Detailed = 1, InheritedFromView = 2 }

    public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }
    public enum RebarStyle { Standard, StirrupTie }
    public enum RebarWorkInstructions { Bent, Straight, SpecialBar }
    public enum RebarShapeDefinitionByArcType { Arc, LappedCircle, Spiral }
    public enum RebarShapeSegmentEndReferenceType { Straight, Exterior }

    public class RebarBarType : ElementType
    {
        public RebarBarType(Document document) : base(document) { }
        public double BarModelDiameter { get; set; } = 16 / 304.8;
        public double BarNominalDiameter { get; set; } = 16 / 304.8;
        public double StandardBendDiameter { get; set; } = 64 / 304.8;
        public double StandardHookBendDiameter { get; set; } = 64 / 304.8;
    }

    public class RebarHookType : ElementType
    {
        public RebarHookType(Document document, double hookAngle, double straightLineMultiplier) : base(document)
        {
            HookAngle = hookAngle; StraightLineMultiplier = straightLineMultiplier;
        }
        /// <summary>The angle of the hook's bend, in radians.</summary>
        public double HookAngle { get; set; }
        /// <summary>The straight part of the hook, in bar diameters.</summary>
        public double StraightLineMultiplier { get; set; }
    }

    /// <summary>A crank at a bar end: a jog of the bar by an offset, at an angle.</summary>
    public class RebarCrankType : ElementType
    {
        public RebarCrankType(Document document, double crankLength, double crankOffset, double crankAngle) : base(document)
        {
            CrankLength = crankLength; CrankOffset = crankOffset; CrankAngle = crankAngle;
        }
        /// <summary>The straight part of the bar beyond the crank.</summary>
        public double CrankLength { get; set; }
        /// <summary>The distance by which the crank shifts the bar.</summary>
        public double CrankOffset { get; set; }
        /// <summary>The angle of the crank's inclined part, in radians.</summary>
        public double CrankAngle { get; set; }
    }

    public class EndTreatmentType : ElementType
    {
        public EndTreatmentType(Document document) : base(document) { }
    }

    public abstract class RebarShapeConstraint
    {
        readonly ElementId m_paramId;
        protected RebarShapeConstraint(ElementId paramId) { m_paramId = paramId ?? ElementId.InvalidElementId; }
        public ElementId GetParamId() => m_paramId;
    }

    public class RebarShapeConstraintSegmentLength : RebarShapeConstraint
    {
        readonly RebarShapeSegmentEndReferenceType m_start, m_end;
        public RebarShapeConstraintSegmentLength(ElementId paramId, RebarShapeSegmentEndReferenceType start = RebarShapeSegmentEndReferenceType.Exterior,
            RebarShapeSegmentEndReferenceType end = RebarShapeSegmentEndReferenceType.Exterior) : base(paramId) { m_start = start; m_end = end; }
        public RebarShapeSegmentEndReferenceType GetSegmentEndReferenceType(int end) => end == 0 ? m_start : m_end;
    }

    public class RebarShapeConstraintProjectedSegmentLength : RebarShapeConstraint
    {
        readonly RebarShapeSegmentEndReferenceType m_start, m_end;
        public RebarShapeConstraintProjectedSegmentLength(ElementId paramId, UV direction,
            RebarShapeSegmentEndReferenceType start = RebarShapeSegmentEndReferenceType.Exterior,
            RebarShapeSegmentEndReferenceType end = RebarShapeSegmentEndReferenceType.Exterior) : base(paramId)
        { Direction = direction; m_start = start; m_end = end; }
        public UV Direction { get; }
        public RebarShapeSegmentEndReferenceType GetSegmentEndReferenceType(int end) => end == 0 ? m_start : m_end;
    }

    public class RebarShapeConstraintRadius : RebarShapeConstraint { public RebarShapeConstraintRadius(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraintDiameter : RebarShapeConstraint { public RebarShapeConstraintDiameter(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraintArcLength : RebarShapeConstraint { public RebarShapeConstraintArcLength(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraintSagittaLength : RebarShapeConstraint { public RebarShapeConstraintSagittaLength(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraintChordLength : RebarShapeConstraint { public RebarShapeConstraintChordLength(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraint180DegreeBendArcLength : RebarShapeConstraint { public RebarShapeConstraint180DegreeBendArcLength(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraint180DegreeBendRadius : RebarShapeConstraint { public RebarShapeConstraint180DegreeBendRadius(ElementId paramId) : base(paramId) { } }
    public class RebarShapeConstraint180DegreeDefaultBend : RebarShapeConstraint { public RebarShapeConstraint180DegreeDefaultBend() : base(null) { } }
    public class RebarShapeConstraintAngleFromFixedDir : RebarShapeConstraint { public RebarShapeConstraintAngleFromFixedDir(ElementId paramId) : base(paramId) { } }

    public class RebarShapeSegment
    {
        /// <summary>A segment along a fixed direction of the shape's plane.</summary>
        public RebarShapeSegment(UV fixedDirection) { FixedDirection = fixedDirection; }
        public UV FixedDirection { get; set; }
        public IList<RebarShapeConstraint> Constraints { get; } = new List<RebarShapeConstraint>();
        public IList<RebarShapeConstraint> GetConstraints() => Constraints.ToList();
    }

    /// <summary>A vertex of a shape: vertex i starts segment i (the last one ends the last segment).</summary>
    public class RebarShapeVertex
    {
        public IList<RebarShapeConstraint> Constraints { get; } = new List<RebarShapeConstraint>();
        public IList<RebarShapeConstraint> GetConstraints() => Constraints.ToList();
    }

    public abstract class RebarShapeDefinition
    {
    }

    public class RebarShapeDefinitionBySegments : RebarShapeDefinition
    {
        readonly List<RebarShapeSegment> m_segments = new List<RebarShapeSegment>();
        readonly List<RebarShapeVertex> m_vertices = new List<RebarShapeVertex>();

        public RebarShapeDefinitionBySegments(IEnumerable<RebarShapeSegment> segments)
        {
            m_segments.AddRange(segments);
            for (int i = 0; i <= m_segments.Count; i++) m_vertices.Add(new RebarShapeVertex());
        }

        public int NumberOfSegments => m_segments.Count;
        public int NumberOfVertices => m_vertices.Count;
        /// <summary>
        /// An index out of range gives null in this stub, unlike Revit's GetSegment, which throws
        /// an ArgumentOutOfRangeException.
        /// </summary>
        public RebarShapeSegment GetSegment(int index) => index >= 0 && index < m_segments.Count ? m_segments[index] : null;
        /// <summary>
        /// An index out of range gives null in this stub, unlike Revit's GetVertex, which throws an
        /// ArgumentOutOfRangeException.
        /// </summary>
        public RebarShapeVertex GetVertex(int index) => index >= 0 && index < m_vertices.Count ? m_vertices[index] : null;
    }

    public class RebarShapeDefinitionByArc : RebarShapeDefinition
    {
        public RebarShapeDefinitionByArc(RebarShapeDefinitionByArcType type) { Type = type; }
        public RebarShapeDefinitionByArcType Type { get; }
        public IList<RebarShapeConstraint> Constraints { get; } = new List<RebarShapeConstraint>();
        public IList<RebarShapeConstraint> GetConstraints() => Constraints.ToList();
    }

    public class RebarShapeMultiplanarDefinition
    {
        public RebarShapeMultiplanarDefinition(ElementId depthParamId) { DepthParamId = depthParamId; }
        public ElementId DepthParamId { get; }
        public bool IsDuplicateShapePresent { get; set; }
        public bool IsStartConnectorPresent { get; set; }
        public bool IsEndConnectorPresent { get; set; }
    }

    /// <summary>A formula of a rebar shape whose value another part of the bar gives.</summary>
    public enum RebarShapeFormula
    {
        HookLength0, HookLength1,
        CrankLength0, CrankLength1, CrankAngledLength0, CrankAngledLength1,
        CrankOffsetLength0, CrankOffsetLength1, CrankStraightLength0, CrankStraightLength1,
        SpiralDiameter, SpiralHeight, SpiralPitch,
    }

    public class RebarShape : ElementType
    {
        readonly RebarShapeDefinition m_definition;

        public RebarShape(Document document, RebarShapeDefinition definition) : base(document)
        {
            m_definition = definition;
            Category = Category.GetCategory(document, BuiltInCategory.OST_RebarShape);
        }

        public RebarStyle RebarStyle { get; set; } = RebarStyle.Standard;
        public bool HasCrankAtStart { get; set; }
        public bool HasCrankAtEnd { get; set; }
        public RebarShapeMultiplanarDefinition MultiplanarDefinition { get; set; }

        /// <summary>The shape parameters that a formula defines (a hook length, a crank length, a spiral's diameter...).</summary>
        public IDictionary<RebarShapeFormula, IList<ElementId>> FormulaParameters { get; } = new Dictionary<RebarShapeFormula, IList<ElementId>>();

        /// <summary>The dimensions that the shape's family draws between its segments.</summary>
        public IList<ReinforcementUtilities.ListeningDimensionInfo> ListeningDimensions { get; } = new List<ReinforcementUtilities.ListeningDimensionInfo>();

        public bool SimpleLine => m_definition is RebarShapeDefinitionBySegments s && s.NumberOfSegments == 1;

        public RebarShapeDefinition GetRebarShapeDefinition() => m_definition;
        public RebarShapeMultiplanarDefinition GetMultiplanarDefinition() => MultiplanarDefinition;

        internal IList<ElementId> GetFormulaParameters(RebarShapeFormula formula) =>
            FormulaParameters.TryGetValue(formula, out var ids) ? ids.ToList() : new List<ElementId>();

        public IList<ElementId> GetParamsDefinedByHookFormulasAtEnd(int iEnd) => GetFormulaParameters(iEnd == 0 ? RebarShapeFormula.HookLength0 : RebarShapeFormula.HookLength1);
        public IList<ElementId> GetParamsDefinedByCrankLengthFormulas(int iEnd) => GetFormulaParameters(iEnd == 0 ? RebarShapeFormula.CrankLength0 : RebarShapeFormula.CrankLength1);
        public IList<ElementId> GetParamsDefinedByCrankAngledLengthFormulas(int iEnd) => GetFormulaParameters(iEnd == 0 ? RebarShapeFormula.CrankAngledLength0 : RebarShapeFormula.CrankAngledLength1);
    }

    public class RebarFreeFormAccessor
    {
        internal RebarFreeFormAccessor(Rebar rebar) { Rebar = rebar; }
        internal Rebar Rebar { get; }
        public RebarWorkInstructions WorkshopInstructions { get => Rebar.WorkshopInstructions; set => Rebar.WorkshopInstructions = value; }
    }

    /// <summary>
    /// The data of a set of bars: the bar type, the shape and its parameter values, the terminations at both ends,
    /// the placement of the shape's plane in the model and the layout of the bars.
    /// </summary>
    public abstract class RebarBarSet : Element
    {
        protected RebarBarSet(Document document, RebarBarType barType, RebarShape shape, Transform placement) : base(document)
        {
            TypeId = barType.Id;
            ShapeId = shape?.Id ?? ElementId.InvalidElementId;
            Placement = placement ?? Transform.Identity;
            Category = Category.GetCategory(document, BuiltInCategory.OST_Rebar);
        }

        public ElementId ShapeId { get; set; }
        /// <summary>Maps the shape's plane (XY) into the model.</summary>
        public Transform Placement { get; set; }
        public ElementId[] HookTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        public ElementId[] CrankTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        public ElementId[] EndTreatmentTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        /// <summary>The rotation of the termination (hook) at each end about the bar's end segment, in radians.</summary>
        public double[] TerminationRotationAngles { get; } = { 0.0, 0.0 };
        public IDictionary<ElementId, double> ParameterValues { get; } = new Dictionary<ElementId, double>();
        public int NumberOfBarPositions { get; set; } = 1;
        /// <summary>The distance between two bars of the set, along the normal of the shape's plane.</summary>
        public double Spacing { get; set; } = 0.5;
        public ISet<int> HiddenBarPositions { get; } = new HashSet<int>();

        public void SetParameterValue(ElementId parameterId, double value) => ParameterValues[parameterId] = value;

        public int GetBarIndexFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id && reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SUBELEMENT ? reference.BarIndex : -1;
    }

    public class Rebar : RebarBarSet
    {
        public Rebar(Document document, RebarBarType barType, RebarShape shape, Transform placement) : base(document, barType, shape, placement) { }

        /// <summary>A free form bar follows <see cref="FreeFormPath"/> (model points) instead of its shape's segments.</summary>
        public bool FreeForm { get; set; }
        public IList<XYZ> FreeFormPath { get; set; }
        public RebarWorkInstructions WorkshopInstructions { get; set; } = RebarWorkInstructions.Bent;

        public bool IsRebarFreeForm() => FreeForm;
        public RebarFreeFormAccessor GetFreeFormAccessor()
        {
            if (!FreeForm) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The rebar is not free form.");
            return new RebarFreeFormAccessor(this);
        }
    }

    public class RebarInSystem : RebarBarSet
    {
        public RebarInSystem(Document document, RebarBarType barType, RebarShape shape, Transform placement) : base(document, barType, shape, placement) { }
    }

    public class RebarBendData
    {
        public double BarNominalDiameter { get; set; }
        public double BarModelDiameter { get; set; }
        /// <summary>The inner radius of the bends between segments.</summary>
        public double BendRadius { get; set; }
        /// <summary>The inner radius of the hooks' bends.</summary>
        public double HookBendRadius { get; set; }
        /// <summary>The hooks' angles, in radians (0: no hook).</summary>
        public double HookAngle0 { get; set; }
        public double HookAngle1 { get; set; }
        public double HookLength0 { get; set; }
        public double HookLength1 { get; set; }
        /// <summary>The rotations of the hooks about the end segments, in radians.</summary>
        public double HookRotation0 { get; set; }
        public double HookRotation1 { get; set; }
        /// <summary>The cranks: straight length beyond the crank, offset and angle (0: no crank).</summary>
        public double CrankLength0 { get; set; }
        public double CrankLength1 { get; set; }
        public double CrankOffset0 { get; set; }
        public double CrankOffset1 { get; set; }
        public double CrankAngle0 { get; set; }
        public double CrankAngle1 { get; set; }

        public RebarBendData Clone() => (RebarBendData)MemberwiseClone();
    }

    public class ReinforcementSettings
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, ReinforcementSettings> s_settings =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, ReinforcementSettings>();

        /// <summary>
        /// In this stub the settings are a plain object, kept for each Document object and created
        /// with both flags false the first time it is asked for. In Revit, ReinforcementSettings is
        /// an element of the document.
        /// </summary>
        public static ReinforcementSettings GetReinforcementSettings(Document document) => s_settings.GetValue(document, d => new ReinforcementSettings());

        public bool RebarShapeDefinesHooks { get; set; }
        public bool RebarShapeDefinesEndTreatments { get; set; }
    }

    public class BendingDetailCustomFieldProperties : ICustomFieldProperties
    {
        public ElementId LineStyleId { get; set; } = ElementId.InvalidElementId;
        public BendingDetailDisplayParametersOptions ParametersDisplayOption { get; set; }
        public BendingDetailSegmentsRepresentation SegmentsRepresentation { get; set; }
        public BendingDetailFor3DShapesOptions RepresentaionOf3DShapes { get; set; }
        public BendingDetailCustomFieldMultipleValuesIndicatorOptions MultipleValuesIndicatorOption { get; set; }
        public ElementId SegmentLengthDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public bool SegmentLengthDimensionsEnabled { get; set; }
        public bool SegmentLengthDimensionsForHooksEnabled { get; set; }
        public double SegmentLengthDimensionsOffset { get; set; }
        public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsDisplayOption { get; set; }
        public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsForArcsDisplayOption { get; set; }
        public BendingDetailDimensionTextPosition SegmentLengthDimensionTextPosition { get; set; }
        public bool OrthogonalAndOverallDimesionsEnabled { get; set; }
        public ElementId AngularDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public bool AngularDimensionsEnabled { get; set; }
        public BendingDetailAngularDimensionsDisplayOptions AngularDimensionsDisplayOption { get; set; }
        public bool AngularDimensionsForHooksEnabled { get; set; }
        public bool AngularDimensionsForCranksEnabled { get; set; }
        public double AngularDimensionsOffset { get; set; }
        public BendingDetailAngularDimensionsMeasurementOptions AngularDimensionsMeasurementOptions { get; set; }
        public BendingDetailDimensionTextPosition AngularDimensionTextPosition { get; set; }
        public ElementId RadialDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public BendingDetailBendDiameterDimensionType BendDiameterDimensionType { get; set; }
        public ElementId DiameterDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public bool BendDiameterDimensionsEnabled { get; set; }
        public bool BendDiameterDimensionsForHooksEnabled { get; set; }
        public bool BendDiameterDimensionsForSegmentsEnabled { get; set; }
    }

    public class RebarBendingDetailType : ElementType
    {
        public RebarBendingDetailType(Document document) : base(document) { }

        public BendingDetailDisplayMode DisplayMode { get; set; } = BendingDetailDisplayMode.schematic;
        public BendingDetailLevelOfDetail DetailLevel { get; set; } = BendingDetailLevelOfDetail.InheritedFromView;
        /// <summary>The size of the schematic drawing, on paper.</summary>
        public double SchematicWidth { get; set; } = 40 / 304.8;
        public double SchematicHeight { get; set; } = 20 / 304.8;
        public ElementId TagTypeId { get; set; } = ElementId.InvalidElementId;
        public BendingDetailTypeMultipleValuesIndicatorOptions MultipleValuesIndicatorOption { get; set; } = BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues;
        public BendingDetailFor3DShapesOptions RepresentaionOf3DShapes { get; set; }
        public BendingDetailSegmentsRepresentation SegmentsRepresentation { get; set; }
        public ElementId SegmentLengthDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public bool SegmentLengthDimensionsEnabled { get; set; }
        public bool SegmentLengthDimensionsForHooksEnabled { get; set; }
        public double SegmentLengthDimensionsOffset { get; set; }
        public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsDisplayOption { get; set; }
        public BendingDetailSegmentLengthsDisplayOptions SegmentLengthsForArcsDisplayOption { get; set; }
        public BendingDetailDimensionTextPosition SegmentLengthDimensionTextPosition { get; set; }
        public bool OrthogonalAndOverallDimesionsEnabled { get; set; }
        public ElementId AngularDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public bool AngularDimensionsEnabled { get; set; }
        public bool AngularDimensionsForHooksEnabled { get; set; }
        public bool AngularDimensionsForCranksEnabled { get; set; }
        public double AngularDimensionsOffset { get; set; }
        public BendingDetailAngularDimensionsDisplayOptions AngularDimensionsDisplayOption { get; set; }
        public BendingDetailAngularDimensionsMeasurementOptions AngularDimensionsMeasurementOptions { get; set; }
        public BendingDetailDimensionTextPosition AngularDimensionTextPosition { get; set; }
        public ElementId RadialDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId DiameterDimensionTypeId { get; set; } = ElementId.InvalidElementId;
        public BendingDetailBendDiameterDimensionType BendDiameterDimensionType { get; set; }
        public bool BendDiameterDimensionsEnabled { get; set; }
        public bool BendDiameterDimensionsForHooksEnabled { get; set; }
        public bool BendDiameterDimensionsForSegmentsEnabled { get; set; }
    }

    public static class RebarBendingDetail
    {
        static RebarBendingDetailType TypeOf(Element element) =>
            element is IndependentTag tag ? tag.Document?.GetElement(tag.GetTypeId()) as RebarBendingDetailType : null;

        public static bool IsBendingDetail(Element element) => TypeOf(element) != null;
        public static bool IsRealisticBendingDetail(Element element) => TypeOf(element)?.DisplayMode == BendingDetailDisplayMode.Realistic;
        public static bool IsSchematicBendingDetail(Element element) => TypeOf(element)?.DisplayMode == BendingDetailDisplayMode.schematic;
        public static XYZ GetPosition(Element element) => (element as IndependentTag)?.TagHeadPosition;
    }
}
