/*
 * Static extension helpers that answer questions about Revit reinforcement elements and rebar
 * shapes for bending details: bar diameter, hooks and cranks, free form state, shape kinds,
 * display rotations and the parameter data types that shapes use. Per-bar queries take a
 * subelement key and first pass it through getValidSubelementKey, so a key of -1 becomes the first
 * bar position that exists before ReinfUtilitiesWrapper is asked about that position.
 * ComputeTransformBetweenFamilyAndModel builds one frame on the first family curve and one on the
 * first model centerline curve, then relates them. The two getSpecTypeIdsFromRebarShapes overloads
 * walk shape definitions and gather each distinct parameter data type through
 * addSpecTypeIdFromConstraints and addSpecTypeIdFromParamId. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;


namespace BendingDetails
{
    /// <summary>
    /// Set of general utilities for handling rebars and bendings. 
    /// </summary>
    static public class RebarUtils
    {
        
        /// <summary>
        /// Looks up the element's type in its own document and returns that RebarBarType's model
        /// diameter in Revit internal length units. A null element, a missing document or a type
        /// that is not a RebarBarType all give 0.0, so callers must treat 0 as "no diameter" rather
        /// than expect an exception.
        /// </summary>
        internal static double GetBarDiameter(this Element reinforcementElement)
        {
            if (reinforcementElement == null || reinforcementElement.Document == null) { return 0.0; }

            RebarBarType reinfTypeElem = reinforcementElement.Document.GetElement(reinforcementElement.GetTypeId()) as RebarBarType;
            if (reinfTypeElem == null) { return 0.0; }

            return (reinfTypeElem.BarModelDiameter);
        }

        /// <summary>
        /// iEnd picks the bar end, 0 for the start and 1 for the end, as hasHookAtStart and
        /// hasHookAtEnd pass it. A null element gives InvalidElementId, which callers compare
        /// against to mean "no hook".
        /// </summary>
        internal static ElementId GetHookId(this Element reinforcementElement, int subElem, int iEnd)
        {
            if (reinforcementElement == null) { return ElementId.InvalidElementId; }
            int barPositionIndex = getValidSubelementKey(subElem, reinforcementElement);
            return ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barPositionIndex, iEnd);
        }

        /// <summary>
        /// Same pattern as GetHookId, but asks for the crank at the given bar position and end;
        /// InvalidElementId means no crank there.
        /// </summary>
        internal static ElementId GetCrankId(this Element reinforcementElement, int subElem, int iEnd)
        {
            if (reinforcementElement == null) { return ElementId.InvalidElementId; }
            int barPositionIndex = getValidSubelementKey(subElem, reinforcementElement);
            return ReinfUtilitiesWrapper.GetCrankAtIndexAtEnd(reinforcementElement, barPositionIndex, iEnd);
        }

        /// <summary>
        /// True when a hook id exists at end 0 of the resolved bar position.
        /// </summary>
        internal static bool hasHookAtStart(this Element reinforcementElement, int subElem)
        {
            if (reinforcementElement == null) { return false; }
            int barPositionIndex = getValidSubelementKey(subElem, reinforcementElement);
            return ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barPositionIndex, 0) != ElementId.InvalidElementId;
        }

        /// <summary>
        /// True when a hook id exists at end 1 of the resolved bar position.
        /// </summary>
        internal static bool hasHookAtEnd(this Element reinforcementElement, int subElem)
        {
            if (reinforcementElement == null) { return false; }
            int barPositionIndex = getValidSubelementKey(subElem, reinforcementElement);
            
            return ReinfUtilitiesWrapper.GetHookAtIndexAtEnd(reinforcementElement, barPositionIndex, 1) != ElementId.InvalidElementId;
        }
        /// <summary>
        /// True only for a free form Rebar whose workshop instructions are Bent; RebarInSystem,
        /// shape-driven rebar and other elements give false.
        /// </summary>
        internal static bool IsFreeFormBentElement(this Element reinforcementElement)
        {
            if (reinforcementElement == null) { return false; }
            Rebar reinfElement = reinforcementElement as Rebar;
            if (reinfElement == null) { return false; }

            return (reinfElement.IsRebarFreeForm() && reinfElement.GetFreeFormAccessor().WorkshopInstructions == RebarWorkInstructions.Bent);       
        }

        /// <summary>
        /// Builds a frame on the bar in model space and one on the same bar as drawn in its family,
        /// and returns the transform between them. Every case it cannot handle (null element, no
        /// curves, a non-planar bar, a zero normal, a straight unhooked free form bar) returns
        /// Identity, so callers always get a usable transform.
        /// </summary>
        internal static Transform ComputeTransformBetweenFamilyAndModel(this Element reinforcementElement, int barPositionIndex, bool useArcChord = false)
        {
            if (reinforcementElement == null) { return Transform.Identity; }

            // Family-space curves for the requested bar position, without filleting and including
            // multiplanar curves; the first of these anchors the family frame.
            var refCurves = reinforcementElement.GetReinforcementCurvesAsInFamily(true, RVTReinforcementFilletingOptions.None, 
                                                                                                        MultiplanarOption.IncludeAllMultiplanarCurves, barPositionIndex);
            if (refCurves.Count == 0) { return Transform.Identity; }

            // Any hook or crank at either end counts as a rounding; a straight free form bar with
            // one is not treated as flat and goes through the full frame computation.
            var hasRoundings = reinforcementElement.GetHookId(barPositionIndex, 0) != ElementId.InvalidElementId ||
                                  reinforcementElement.GetHookId(barPositionIndex, 1) != ElementId.InvalidElementId ||
                                  reinforcementElement.GetCrankId(barPositionIndex, 0) != ElementId.InvalidElementId ||
                                  reinforcementElement.GetCrankId(barPositionIndex, 1) != ElementId.InvalidElementId;
            
            // free form with single line and the parameter asks for line
            if ( reinforcementElement.IsFreeFormBentElement() && 
                refCurves.Count == 1 &&
                refCurves[0] is Line &&
                !hasRoundings)
            { 
                // in this case use flat transformation
                return Transform.Identity; ;
            }

            // Model-space centerline curves for the same bar position, with the same filleting and
            // multiplanar options as the family curves, so the first curve of each list describes
            // the same piece of bar.
            var curves = ReinfUtilitiesWrapper.GetTransformedCenterlineCurvesAtIndex(reinforcementElement, false, true, RVTReinforcementFilletingOptions.None, MultiplanarOption.IncludeAllMultiplanarCurves, barPositionIndex);
            if (curves.Count == 0){ return Transform.Identity; }

            Autodesk.Revit.DB.Arc arc;
            Autodesk.Revit.DB.Transform curveRefFrame;
            // With useArcChord and a first model curve that is an arc, the frame comes from the
            // chord alone and the family frame is not used. Example: an arc from (0,0,0) to
            // (2,0,0) centred at (1,-1,0) has its midpoint near (1,0.414,0), giving X=(1,0,0),
            // Y=(0,1,0), Z=(0,0,1) and origin (0,0,0).
            if (useArcChord)
            {
                arc = curves.First() as Autodesk.Revit.DB.Arc;
                if (arc != null)
                {
                    var p1 = arc.Evaluate(0, true);
                    var p2 = arc.Evaluate(1, true);
                    var middle = arc.Evaluate(0.5, true);
                    var t = Autodesk.Revit.DB.Transform.Identity;
                    t.BasisX = (p2 - p1).Normalize();
                    t.BasisY = (middle - arc.Center).Normalize();
                    t.BasisZ = t.BasisX.CrossProduct(t.BasisY);
                    t.Origin = p1;
                    return t;
                }
            }
            // ComputeDerivatives at normalized parameter 0 puts the origin at the curve start and
            // BasisX along the first derivative, which is not unit length and is normalized below.
            curveRefFrame = curves[0].ComputeDerivatives(0, true);

            // The bending plane normal becomes the model frame's Z; a bar with no single plane, or
            // a zero normal, cannot give a frame and returns Identity.
            var (planar, vec) = ReinfUtilitiesWrapper.GetBarBendingPlaneNormalAtIndex(reinforcementElement, barPositionIndex);
            if (!planar || vec == XYZ.Zero)
                return Transform.Identity;

            vec = vec.Normalize();

            // Y is made perpendicular to both the start tangent and the plane normal, so the model
            // frame has tangent, Y and normal as its axes.
            XYZ vecY = curveRefFrame.BasisX.Normalize().CrossProduct(vec).Normalize();

            var curveRefTransf = Transform.CreateTranslation(curveRefFrame.Origin);
            curveRefTransf.BasisX = curveRefFrame.BasisX.Normalize();
            curveRefTransf.BasisY = vecY;
            curveRefTransf.BasisZ = vec;

            


            // Family frame at the start of the first family curve, with X along its tangent and Z
            // fixed to global Z. Example: a tangent of (1,0,0) gives Y = (1,0,0) × (0,0,1) =
            // (0,-1,0).
            var famRefFrame = refCurves[0].ComputeDerivatives(0.0, true);
            var famRefTransf = Transform.CreateTranslation(famRefFrame.Origin);
            famRefTransf.BasisX = famRefFrame.BasisX.Normalize();
            famRefTransf.BasisY = famRefTransf.BasisX.CrossProduct(XYZ.BasisZ).Normalize();
            famRefTransf.BasisZ = XYZ.BasisZ;

            // findTransformTo relates the family frame to the model frame; its result is what
            // callers use to place family-space geometry on the model bar.
            return famRefTransf.findTransformTo(curveRefTransf);
        }

        /// <summary>
        /// True only for Rebar and RebarInSystem; any other element, and null, give false because
        /// the type tests fail.
        /// </summary>
        internal static bool IsRebarOrRebarInSystem(Element element)
        {
            if (element is Rebar || element is RebarInSystem) { return true; }
            return false;
        }

        /// <summary>
        /// A key of -1 stands for "any bar" and becomes the first position for which a bar exists.
        /// Example: with three positions where position 0 holds no bar, the result is 1. Any other
        /// key, or -1 when no bar exists at all, comes back unchanged, so -1 can still reach the
        /// wrapper calls.
        /// </summary>
        internal static int getValidSubelementKey(int subelementKey, Element reinforcementElement)
        {
            if(subelementKey == -1)
            {
                var barsCount = ReinfUtilitiesWrapper.GetNumberOfBarPositions(reinforcementElement);
                for (int i = 0; i < barsCount; i++)
                {
                    if(ReinfUtilitiesWrapper.DoesBarExistAtPosition(reinforcementElement,i))
                        return i;
                }
            }
            
            return subelementKey;
        }

        // check complex structures to decide if rebar object is rebarfreeform with instructions for keeping bends straight
        public static bool isRebarFreeFormKeepStraight(Element elem) 
        {
            // Only Rebar can be free form; other elements, non free form bars and a missing
            // accessor all give false.
            Rebar reinforcementElement = elem as Rebar;
            if (reinforcementElement == null) { return false; }
            if (!reinforcementElement.IsRebarFreeForm()) { return false; }

            RebarFreeFormAccessor accessor = reinforcementElement.GetFreeFormAccessor();
            if (accessor == null) { return false; }

           
            if (accessor.WorkshopInstructions != RebarWorkInstructions.Straight) { return false; }

            return true;
        }

        /// <summary>
        /// True only when the shape is defined by arc with type Arc; a null shape or a
        /// segment-defined shape gives false.
        /// </summary>
        public static bool isArcBar(RebarShape shape)
        {
            if (shape == null) { return false; }

            RebarShapeDefinitionByArc rebarShapeDefinitionByArc = shape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
            if (rebarShapeDefinitionByArc == null) { return false; }

            return (rebarShapeDefinitionByArc.Type == RebarShapeDefinitionByArcType.Arc);
        }

        /// <summary>
        /// Same test as isArcBar, matching the Spiral arc type.
        /// </summary>
        public static bool isSpiralBar(RebarShape shape)
        {
            if (shape == null) { return false; }

            RebarShapeDefinitionByArc rebarShapeDefinitionByArc = shape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
            if (rebarShapeDefinitionByArc == null) { return false; }

            return (rebarShapeDefinitionByArc.Type == RebarShapeDefinitionByArcType.Spiral);
        }

        /// <summary>
        /// Same test as isArcBar, matching the LappedCircle arc type.
        /// </summary>
        public static bool isLappedCircleBar(RebarShape shape)
        {
            if (shape == null) { return false; }

            RebarShapeDefinitionByArc rebarShapeDefinitionByArc = shape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
            if (rebarShapeDefinitionByArc == null) { return false; }

            return (rebarShapeDefinitionByArc.Type == RebarShapeDefinitionByArcType.LappedCircle);
        }


        /// <summary>
        /// Asks only for planar centerline curves at barIndex and reports whether at least one came
        /// back; a null list also counts as false.
        /// </summary>
        internal static bool canComputeCenterlineCurves(this Element @this, int barIndex)
        {
            IList<Curve> curves = ReinfUtilitiesWrapper.GetTransformedCenterlineCurvesAtIndex(@this, true, false, RVTReinforcementFilletingOptions.None, MultiplanarOption.IncludeOnlyPlanarCurves, barIndex);
            return curves != null && curves.Count > 0;
        }

        /// <summary>
        /// Gathers the distinct data types of the parameters that drive the shapes of the given
        /// subelements. Each shape is read once however many subelements use it, and the result
        /// lists types in the order they are first met. An empty input returns an empty list at
        /// once.
        /// </summary>
        internal static IList<ForgeTypeId> getSpecTypeIdsFromRebarShapes(Document document, IList<ReinfSubelement> reinfSubelements)
        {
            if (reinfSubelements.Count == 0)
                return new List<ForgeTypeId>();

            IList<ForgeTypeId> specTypeIds = new List<ForgeTypeId>();
            var processedShapeIds = new HashSet<ElementId>();
            foreach (var subelem in reinfSubelements)
            {
                // Each subelement names its host element by id; its key is resolved so -1 reads
                // the first existing bar's shape.
                Element reinfElement = document.GetElement(subelem.ElementId);
                int subelementKey = getValidSubelementKey(subelem.SubelementKey, reinfElement);
                ElementId shapeId = ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinfElement, subelementKey);
                // processedShapeIds keeps a shape shared by many bars from being walked again; the
                // types would be deduplicated anyway, so this only saves work.
                if (!processedShapeIds.Contains(shapeId))
                {
                    processedShapeIds.Add(shapeId);
                    var shape = document.GetElement(shapeId) as RebarShape;
                    if (shape != null)
                    {
                        RebarShapeDefinitionBySegments shapeDef = shape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
                        if (shapeDef != null)
                        {
                            // Segment constraints are read first, then vertex constraints; both
                            // can name driving parameters.
                            for (int i = 0; i < shapeDef.NumberOfSegments; i++)
                            {
                                RebarShapeSegment segment = shapeDef.GetSegment(i);
                                if (segment != null)
                                {
                                    IList<RebarShapeConstraint> constraints = segment.GetConstraints();
                                    addSpecTypeIdFromConstraints(document, constraints, ref specTypeIds);
                                }
                            }

                            for (int i = 0; i < shapeDef.NumberOfVertices; i++)
                            {
                                RebarShapeVertex vertex = shapeDef.GetVertex(i);
                                if (vertex != null)
                                {
                                    IList<RebarShapeConstraint> constraints = vertex.GetConstraints();
                                    addSpecTypeIdFromConstraints(document, constraints, ref specTypeIds);
                                }
                            }
                        }
                        else
                        {
                            // A shape that is not segment-defined may be arc-defined, whose
                            // constraints are read directly from the definition.
                            RebarShapeDefinitionByArc shapeDefByArc = shape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
                            if (shapeDefByArc != null)
                            {
                                IList<RebarShapeConstraint> constraints = shapeDefByArc.GetConstraints();
                                addSpecTypeIdFromConstraints(document, constraints, ref specTypeIds);
                            }
                        }

                        // A multiplanar shape also has a depth parameter whose type must be
                        // included.
                        var sdmp = shape.GetMultiplanarDefinition();
                        if (sdmp != null)
                        {
                            addSpecTypeIdFromParamId(document, sdmp.DepthParamId, ref specTypeIds);
                        }

                    }
                }
            }

            return specTypeIds;
        }

        /// <summary>
        /// Document-wide version: starts with ReinforcementLength and Angle, so those two always
        /// lead the list even when the document has no shapes, then adds the types used by every
        /// RebarShape in the document.
        /// </summary>
        internal static IList<ForgeTypeId> getSpecTypeIdsFromRebarShapes(Document doc)
        {
            IList<ForgeTypeId> specTypeIds = new List<ForgeTypeId>();
            specTypeIds.Add(SpecTypeId.ReinforcementLength);
            specTypeIds.Add(SpecTypeId.Angle);

            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(RebarShape));
            IList<Element> shapes = collector.ToElements();
            foreach (Element shapeElem in shapes)
            {
                RebarShape shape = shapeElem as RebarShape;
                if (shape != null)
                {
                    RebarShapeDefinitionBySegments shapeDef = shape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
                    if (shapeDef != null)
                    {
                        for(int i = 0; i < shapeDef.NumberOfSegments; i++) 
                        {
                            RebarShapeSegment segment = shapeDef.GetSegment(i);
                            if(segment != null)
                            {
                                IList<RebarShapeConstraint> constraints = segment.GetConstraints();
                                addSpecTypeIdFromConstraints(doc, constraints, ref specTypeIds);
                            }
                        }

                        for (int i = 0; i < shapeDef.NumberOfVertices; i++) 
                        {
                            RebarShapeVertex vertex = shapeDef.GetVertex(i);
                            if (vertex != null)
                            {
                                IList<RebarShapeConstraint> constraints = vertex.GetConstraints();
                                addSpecTypeIdFromConstraints(doc, constraints, ref specTypeIds);
                            }
                        }
                    }
                    
                    // Tried after the segment cast, so an arc-defined shape is read here and a
                    // segment-defined one only above.
                    RebarShapeDefinitionByArc shapeDefByArc = shape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
                    if (shapeDefByArc != null)
                    {
                        IList<RebarShapeConstraint> constraints = shapeDefByArc.GetConstraints();
                        addSpecTypeIdFromConstraints(doc, constraints, ref specTypeIds);
                    }

                    var sdmp = shape.GetMultiplanarDefinition();
                    if (sdmp != null)
                    {
                        addSpecTypeIdFromParamId(doc, sdmp.DepthParamId, ref specTypeIds);
                    }
                }                
            }

            return specTypeIds;
        }

        /// <summary>
        /// A null constraint list or document adds nothing; null entries inside the list are
        /// skipped.
        /// </summary>
        private static void addSpecTypeIdFromConstraints(Document doc, IList<RebarShapeConstraint> constraints, ref IList<ForgeTypeId> specTypeIds)
        {
            if (constraints == null || doc == null) { return; }

            foreach(RebarShapeConstraint constraint in constraints)
            {
                if (constraint != null)
                {
                    addSpecTypeIdFromParamId(doc, constraint.GetParamId(), ref specTypeIds);
                }
            }
        }

        /// <summary>
        /// Resolves the id to a ParameterElement; ids that do not lead to one, or whose definition
        /// or data type is missing or empty, add nothing.
        /// </summary>
        private static void addSpecTypeIdFromParamId(Document doc, ElementId paramId, ref IList<ForgeTypeId> specTypeIds)
        {
            if (doc == null) { return; }

            ParameterElement paramElem = doc.GetElement(paramId) as ParameterElement;
            if (paramElem == null) { return; }
            
            InternalDefinition def = paramElem.GetDefinition();
            if (def == null) { return; }
            
            ForgeTypeId specId = def.GetDataType();
            if (specId.Empty()) { return; }

            // The membership check keeps the list free of duplicates, so a type used by many
            // shapes appears once, at its first position.
            if (!specTypeIds.Contains(specId))
            {
                specTypeIds.Add(specId);
            }
        }

        /// <summary>
        /// Among the parameters set by hook formulas at end iEnd, returns the one whose element
        /// name sorts lowest by String.CompareTo. The first id is taken unconditionally, and later
        /// ones replace it only when their name compares strictly lower, so on equal names the
        /// earlier id stays. Example: names "B" then "A" give the id named "A". A null shape or no
        /// parameters gives InvalidElementId.
        /// </summary>
        public static ElementId GetParamIdForMeasureingHook(this RebarShape shape, int iEnd)
        {
            if (shape == null) return ElementId.InvalidElementId;
            var distanceParams = shape.GetParamsDefinedByHookFormulasAtEnd(iEnd);
            var distanceParam = ElementId.InvalidElementId;
            String distParamName = "";
            foreach (var p in distanceParams)
            {
                var element = shape.Document.GetElement(p);
                if (distanceParam == ElementId.InvalidElementId || distParamName.CompareTo(element.Name) > 0)
                {
                    distanceParam = p;
                    distParamName = element.Name;
                }
            }
            return distanceParam;
        }

        /// <summary>
        /// Same lowest-name selection as GetParamIdForMeasureingHook, over the parameters set by
        /// crank length formulas at end iEnd.
        /// </summary>
        public static ElementId GetParamIdForMeasuringCrankLength(this RebarShape shape, int iEnd)
        {
            if (shape == null) return ElementId.InvalidElementId;
            var distanceParams = shape.GetParamsDefinedByCrankLengthFormulas(iEnd);
            var distanceParam = ElementId.InvalidElementId;
            String distParamName = "";
            foreach (var p in distanceParams)
            {
                var element = shape.Document.GetElement(p);
                if (distanceParam == ElementId.InvalidElementId || distParamName.CompareTo(element.Name) > 0)
                {
                    distanceParam = p;
                    distParamName = element.Name;
                }
            }
            return distanceParam;
        }

        /// <summary>
        /// Same lowest-name selection, over the parameters set by crank angled length formulas at
        /// end iEnd.
        /// </summary>
        public static ElementId GetParamIdForMeasuringCrankAngledLength(this RebarShape shape, int iEnd)
        {
            if (shape == null) return ElementId.InvalidElementId;
            var distanceParams = shape.GetParamsDefinedByCrankAngledLengthFormulas(iEnd);
            var distanceParam = ElementId.InvalidElementId;
            String distParamName = "";
            foreach (var p in distanceParams)
            {
                var element = shape.Document.GetElement(p);
                if (distanceParam == ElementId.InvalidElementId || distParamName.CompareTo(element.Name) > 0)
                {
                    distanceParam = p;
                    distParamName = element.Name;
                }
            }
            return distanceParam;
        }


        internal static bool Is3DReinforcement(this Element reinforcementElement, int subelementKey, bool considerMultiplanarBarsAs3D)
        {

            // Resolves -1 to the first existing bar before delegating, so callers may pass the key
            // for a whole set.
            return ReinforcementUtils.Is3DReinforcement(reinforcementElement, getValidSubelementKey(subelementKey, reinforcementElement), considerMultiplanarBarsAs3D);
        }

        /// <summary>
        /// Builds a rotation about rotationCenter for showing a shape in 3D, using the view's
        /// right, up and view directions, or global X, Y and Z when no view is given. Planar,
        /// non-multiplanar bars and a null shape get Identity.
        /// </summary>
        internal static Transform Get3DShapeRotation(Element reinforcementElement, int subElemIdx, RebarShape rebarShape, XYZ rotationCenter, double rotationAngleInDegrees, Autodesk.Revit.DB.View view = null)
        {
            var identityTransformation = Transform.Identity;

            if (rebarShape == null){ return identityTransformation; }

            var rightDirection = view != null ? view.RightDirection : XYZ.BasisX;
            var upDirection = view != null ? view.UpDirection : XYZ.BasisY;
            var viewDirection = view != null ? view.ViewDirection : XYZ.BasisZ;

            var fixedAngle = 26.0;
            // An angle of almost 0 is replaced by 36 degrees, so a 3D shape is never drawn without
            // a turn; 36/180·π gives about 0.628 radians.
            var finalAngle = MathUtils.AlmostEqual(rotationAngleInDegrees, 0.0) ? 36.0 : rotationAngleInDegrees;

            // Multiplanar shapes tilt by -26 degrees about the right direction and turn about the
            // view direction; rotationFixed.Multiply(rotationParameter) applies the turn to a
            // point first and the tilt second.
            if (rebarShape.GetMultiplanarDefinition() != null)
            {

                var rotationFixed = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(rightDirection, -fixedAngle / 180.0 * Math.PI, rotationCenter);
                var rotationParameter = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(viewDirection, finalAngle / 180.0 * Math.PI, rotationCenter);

                return rotationFixed.Multiply(rotationParameter);
            }
            
            // Other 3D bars tilt by +26 degrees about the right direction and turn about the up
            // direction, in the same order as the multiplanar case.
            if (Is3DReinforcement(reinforcementElement, subElemIdx, false))
            {

                var rotationFixed = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(rightDirection, fixedAngle / 180.0 * Math.PI, rotationCenter);
                var rotationParameter = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(upDirection, finalAngle / 180.0 * Math.PI, rotationCenter);

                return rotationFixed.Multiply(rotationParameter);
            }

            return identityTransformation;
        }

        /// <summary>
        /// True only for a Rebar reporting free form; RebarInSystem and other elements give false
        /// whatever their geometry.
        /// </summary>
        internal static bool isRebarFreeForm(Element reinfElem)
        {
            Rebar reinforcementElement = reinfElem as Rebar;
            if (reinforcementElement == null) { return false; }

            return (reinforcementElement.IsRebarFreeForm());
        }


    }
}
