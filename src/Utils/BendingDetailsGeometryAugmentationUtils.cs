/*
 * Builds the geometry a rebar bending detail tag shows in its view (bar centerlines with segment,
 * angle and bend diameter labels, or in schematic mode a composed schematic cell or a single
 * "varies" text) and hands it to a per-tag annotation collector. The public entry
 * ComputeBendingDetailGeometry(IndependentTag) gets that collector from the augmentation server,
 * resets it, lets the overload fill it, then copies the identified objects into an
 * ExternallyTaggedNonBReps result. The filling overload resolves the first tagged bar, picks the
 * bars whose values feed the labels, and branches into schematic, spiral, 3D or planar handling.
 * The planar path and ComputeGeomeotryAugmentationCoordinateSystem build the same chain of
 * transforms: align the bar's bending plane with the view, rotate by the tag angle, and move to
 * the tag head.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using RDB = Autodesk.Revit.DB;
using RDBS = Autodesk.Revit.DB.Structure;
using RU = ReinforcementUtilities;
using RUR = ReinforcementUtilities.ReinfUtilitiesWrapper;
using RUBD = ReinforcementUtilities.BendingDetailInternals;
using MathUtils = BendingDetails.MathUtils;

namespace BendingDetails.Utils
{
	/// <summary>
	/// Static helpers, two of them extension methods (createReinforcementSubElements on
	/// IndependentTag and SameReinforcementShape on a subelement list), so the class has to stay a
	/// static non-generic class.
	/// </summary>
	public static class BendingDetailsGeometryAugmentationUtils
	{
		#region Constants

		/// <summary>
		/// Bar index used when a tagged reference does not resolve to a bar of a Rebar or
		/// RebarInSystem; IsValid treats it as "no subelement".
		/// </summary>
		private const Int32 InvalidSubElementIndex = -1;
		private const Int32 InvalidGeometryTag = -1;

		/// <summary>
		/// Shared result for a missing tag or a tag without references; it pairs the invalid
		/// element id with -1, so IsValid returns false for it.
		/// </summary>
		private static readonly ReinfSubelement InvalidReinfSubelement = new ReinfSubelement(RDB.ElementId.InvalidElementId, InvalidSubElementIndex);

		#endregion

		#region Types

		/// <summary>
		/// Both parts have to be set. A reference to a real element that is not a subelement
		/// reference keeps its element id but gets -1 as its key, and still fails here.
		/// </summary>
		internal static Boolean IsValid(ReinfSubelement reinfSubelement)
		{
			return reinfSubelement.ElementId != RDB.ElementId.InvalidElementId &&
			       reinfSubelement.SubelementKey != InvalidSubElementIndex;
		}

		/// <summary>
		/// Returns null for a null tag or an invalid subelement; otherwise packs the given curves,
		/// normal and closed-contour flag with the bar's hook and crank ids at both ends and its
		/// diameter. Each lookup first maps the stored key through getValidSubelementKey, so all
		/// four queries use the same normalized bar key.
		/// </summary>
		internal static TextUtils.BarData CreateBarData(
			Element bendingDetail,
			ReinfSubelement reinfSubelement,
			IList<Curve> barCenterlineCurves,
			XYZ centerlinesNormal,
			Boolean almostClosedContour)
		{
			if (bendingDetail is null)
				return null;

			if (!IsValid(reinfSubelement))
				return null;

			var reinfElem = bendingDetail.Document.GetElement(reinfSubelement.ElementId);

			ElementId hookStart = RebarUtils.GetHookId(reinfElem, RebarUtils.getValidSubelementKey(reinfSubelement.SubelementKey, reinfElem), 0); // from begining of curve
			ElementId hookEnd = RebarUtils.GetHookId(reinfElem, RebarUtils.getValidSubelementKey(reinfSubelement.SubelementKey, reinfElem), 1); // from end of curve
			ElementId crankStart = RebarUtils.GetCrankId(reinfElem, RebarUtils.getValidSubelementKey(reinfSubelement.SubelementKey, reinfElem), 0);	// from begining of curve
			ElementId crankEnd = RebarUtils.GetCrankId(reinfElem, RebarUtils.getValidSubelementKey(reinfSubelement.SubelementKey, reinfElem), 1);		// from end of curve
			Double diameter = RebarUtils.GetBarDiameter(reinfElem);

			TextUtils.BarData barData = new TextUtils.BarData(
				barCenterlineCurves, centerlinesNormal, almostClosedContour,
				hookStart, hookEnd, crankStart, crankEnd, diameter);

			return barData;
		}

		/// <summary>
		/// Resolves a bar index only for REFERENCE_TYPE_SUBELEMENT references on a Rebar or a
		/// RebarInSystem, using each element's GetBarIndexFromReference; a null reference, any
		/// other reference type or any other element kind gives -1.
		/// </summary>
		private static Int32 GetSubElementIndex(Document document, Reference reference)
		{
			if (reference is null)
				return InvalidSubElementIndex;

			if (reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_SUBELEMENT)
				return InvalidSubElementIndex;

			if (document.GetElement(reference) is Rebar rebar)
				return rebar.GetBarIndexFromReference(reference);

			if (document.GetElement(reference) is RebarInSystem rebarInSystem)
				return rebarInSystem.GetBarIndexFromReference(reference);

			// If kind we do not handle.
			return InvalidSubElementIndex;
		}

		/// <summary>
		/// Looks only at the first tagged reference. The element id is kept even when the index
		/// comes back -1, so the result can name a real element and still fail IsValid.
		/// </summary>
		internal static ReinfSubelement CreateReinfSubelement(IndependentTag tag)
		{
			if (tag is null)
				return InvalidReinfSubelement;

			IList<Reference> taggedReferences = tag.GetTaggedReferences();
			if (taggedReferences == null || taggedReferences.Count == 0)
				return InvalidReinfSubelement;

			// Grab first
			Reference taggedReference = taggedReferences.First();

			var elementId = taggedReference.ElementId;
			var subelID = GetSubElementIndex(tag.Document, taggedReference);

			return new ReinfSubelement(elementId, subelID);
		}

		/// <summary>
		/// Gives one subelement per tagged reference in the order the tag returns them, and an
		/// empty array for a null tag or no references. Entries can carry index -1; callers test
		/// Count and then validate entry 0 themselves.
		/// </summary>
		internal static IList<ReinfSubelement> createReinforcementSubElements(this IndependentTag tag)
		{
			if (tag is null)
				return Array.Empty<ReinfSubelement>();

			var references = tag.GetTaggedReferences();
			if (references is null || references.Count == 0)
				return Array.Empty<ReinfSubelement>();

			return references.Select(taggedReference =>
			{
				return new ReinfSubelement(taggedReference.ElementId, GetSubElementIndex(tag.Document, taggedReference));
			}).ToList();
		}

		/// <summary>
		/// Chooses either the view direction or its opposite as the normal that the bar's bending
		/// plane will be turned onto. A normal parallel to the view keeps its own side. Otherwise
		/// the normal is projected into the view plane and its angle from the view's right
		/// direction about the view direction picks the side: π/2, π and other angles in [0, π]
		/// give the opposite direction, while 0, 3π/2, 2π and angles above π give the view
		/// direction. A null view or normal yields the zero vector.
		/// </summary>
		private static XYZ ComputeViewAlignmentNorm(View view, XYZ barNormal)
		{
			// Values within MathUtils tolerance of zero count as 0, so a dot product that is
			// almost zero gives a zero sign.
			Int32 Sign(Double val)
			{
				if (MathUtils.AlmostEqual(val, 0.0))
				{
					return 0;
				}

				return val < 0.0 ? -1 : 1;
			}
			Boolean InRange(Double val, Double min, Double max)
			{
				return val >= min && val <= max;
			}

			if (view is null || barNormal is null)
				return XYZ.Zero;
			XYZ viewDir = view.ViewDirection;
			XYZ rightDir = view.RightDirection;

			if (MathUtils.IsParallelTo(viewDir, barNormal))
			{
				// Multiplying by the sign of the dot product gives the view direction pointing the
				// same way as the bar normal. For example barNormal = -viewDir gives a negative
				// dot and returns -viewDir, so the cross product taken later is zero and no
				// rotation follows.
				return viewDir * Sign(viewDir.DotProduct(barNormal));
			}

			viewDir = viewDir.Normalize();
			barNormal = barNormal.Normalize();

			// Removes the component along the view direction, leaving the normal's projection into
			// the view plane. With viewDir (0,0,1) and a normalized barNormal (0.707,0,0.707) this
			// is (0.707,0,0), which points along a right direction of (1,0,0), so the angle is 0
			// and the view direction is returned.
			XYZ alNorm = barNormal - viewDir.DotProduct(barNormal) * viewDir;

			Double angle = MathUtils.VecAngle(rightDir, alNorm.Normalize(), viewDir);
			if (MathUtils.AlmostEqual(angle, Math.PI / 2.0) || MathUtils.AlmostEqual(angle, Math.PI))
			{
				return viewDir * -1.0;
			}
			else if
			(
				 MathUtils.AlmostEqual(angle, 0.0) || MathUtils.AlmostEqual(angle, 3.0 * Math.PI / 2.0) || MathUtils.AlmostEqual(angle, 2.0 * Math.PI)
			 )
			{
				// bar normal == viewDir, this should never happen;
				return viewDir;
			}
			else if (InRange(angle, 0.0, Math.PI))
			{
				return viewDir * -1.0;
			}

			return viewDir;
		}

		/// <summary>
		/// Builds the rotation about a point that turns the bar normal onto the normal chosen by
		/// ComputeViewAlignmentNorm. The axis is the cross product of the two, so parallel normals
		/// or a zero alignment vector leave the identity; a null view also gives the identity.
		/// </summary>
		private static Transform ComputeBarToBendingLocalTransformAt(View view, XYZ barNormal, XYZ position)
		{
			if (view is null)
				return RDB.Transform.Identity;

			XYZ viewAlignmentNorm = ComputeViewAlignmentNorm(view, barNormal);

			XYZ rotationAxis = viewAlignmentNorm.CrossProduct(barNormal).Normalize();

			Transform rotation = RDB.Transform.Identity;
			if (!rotationAxis.IsZeroLength())
			{
				// Angle measured by MathUtils.VecAngle from the bar normal to the aligned normal
				// about the rotation axis.
				Double angle = MathUtils.VecAngle(barNormal, viewAlignmentNorm, rotationAxis);

				// Keep the angle between [0.0, Pi]
				if (MathUtils.isStrictlyLessThan(barNormal.DotProduct(viewAlignmentNorm), 0.0))
					for (; angle > Math.PI; angle -= Math.PI)
					{
						;
					}

				// An angle within tolerance of zero keeps the identity, so no rotation of nearly
				// zero is created.
				if (!MathUtils.AlmostEqual(angle, 0.0))
					rotation = RDB.Transform.CreateRotationAtPoint(rotationAxis, angle, position);
			}

			return rotation;
		}

		/// <summary>
		/// Composes the full bar-to-bending-detail transform. A Revit product applies its right
		/// factor first, so a point is turned about position into the view-aligned plane, shifted
		/// so that position goes to the origin, rotated by the tag's RotationAngle about the view
		/// direction and moved to the tag head. Example: position itself is fixed by the rotation
		/// about it, goes to the origin, stays there under the rotation and ends at
		/// TagHeadPosition. A null tag returns the identity.
		/// </summary>
		private static Transform ComputeBarToBendingGlobalTransformAt(
			IndependentTag bendingDetail, XYZ barNormal, XYZ position)
		{
			Transform result = RDB.Transform.Identity;

			if (bendingDetail is null)
				return result;

			var doc = bendingDetail.Document;

			RDB.View view = doc.GetElement(bendingDetail.OwnerViewId) as RDB.View;

			// Add transform for tag position. It is always to view xoy plane translation.
			RDB.Transform translation = RDB.Transform.CreateTranslation(bendingDetail.TagHeadPosition);

			// Add transform rotation for bending detail cs.
			RDB.Transform detailTagRotation = RDB.Transform.CreateRotation(
				view.ViewDirection, bendingDetail.RotationAngle);

			RDB.Transform barViewAlignment = ComputeBarToBendingLocalTransformAt(view, barNormal, position);

			// Create final transform.
			RDB.Transform finalTransform = translation * detailTagRotation * RDB.Transform.CreateTranslation(-position) * barViewAlignment;

			return finalTransform;
		}
		/// <summary>
		/// Family-to-model transform of one bar, taken from RebarUtils for Rebar and RebarInSystem;
		/// any other element returns the identity.
		/// </summary>
		internal static Transform ComputeBarFamilyToModelTransform(Element reinfElement, int barIndex)
		{
			if (reinfElement is Rebar rebar)
				return RebarUtils.ComputeTransformBetweenFamilyAndModel(rebar, barIndex, true);

			if (reinfElement is RebarInSystem rebarInSys)
				return RebarUtils.ComputeTransformBetweenFamilyAndModel(rebarInSys, barIndex, true);

			return RDB.Transform.Identity;
		}

		/// <summary>
		/// Label geometry for spiral bars. Options come from the tag's type and view, and the
		/// result is appended under the SegmentLabel category; a missing document, view or type
		/// leaves the collector untouched. The caller passes its detail-level flag as
		/// barRepresentedAsRibbon.
		/// </summary>
		internal static void ComputeSpiralGeometry(
			IndependentTag bendingDetail,
			IList<ReinfSubelement> allReinfSubElem,
			bool barRepresentedAsRibbon,
			BendingDetailAnnotationGeometryCollector collector)
		{
			if (bendingDetail is null) return;

			Document doc = bendingDetail.Document;
			if (doc is null) return;

			View view = doc.GetElement(bendingDetail.OwnerViewId) as View;
			if (view is null) return;

			RDBS.RebarBendingDetailType bendingDetailType = doc.GetElement(bendingDetail.GetTypeId()) as RDBS.RebarBendingDetailType;
			if (bendingDetailType is null) return;

			ElementId graphicsStyleElement = ElementId.InvalidElementId;
			// Curves use the projection graphics style of the OST_Curves category when the
			// category and style exist; otherwise the invalid id is kept.
			Category mepCurvesCategory = Category.GetCategory(doc, BuiltInCategory.OST_Curves);
			if (!(mepCurvesCategory is null))
			{
				GraphicsStyle graphicsStyle = mepCurvesCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
				if (!(graphicsStyle is null))
					graphicsStyleElement = graphicsStyle.Id;
			}

			DimensionType lengthDimType = doc.GetElement(bendingDetailType.SegmentLengthDimensionTypeId) as DimensionType;
			Boolean shouldDisplayVariesOptions = bendingDetailType.MultipleValuesIndicatorOption == RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues;

			// The type's dimension offset is multiplied by the view scale, so an offset of 0.01 in
			// a 1:50 view becomes 0.5 model units.
			TextUtils.SpiralDimensionsOptions segmentLabelOptions = new TextUtils.SpiralDimensionsOptions(
				bendingDetailType.SegmentLengthDimensionsEnabled,
				bendingDetailType.SegmentLengthDimensionTextPosition == RDBS.BendingDetailDimensionTextPosition.textAfterDimensionLine,
				bendingDetailType.SegmentLengthDimensionsOffset * view.Scale,
				barRepresentedAsRibbon,
				graphicsStyleElement);

			// The tag position and rotation are passed so labels are placed in the view; a null
			// list means nothing is appended.
			IList<RDB.GeometryObject> geometries = TextUtils.ComputeViewSpiralDimensions(allReinfSubElem, bendingDetail.Document, bendingDetail.OwnerViewId,
				null, lengthDimType, BendingDetailsUtils.GetVariesValue(doc), false, shouldDisplayVariesOptions, segmentLabelOptions,
				RDBS.RebarBendingDetail.GetPosition(bendingDetail), bendingDetail.RotationAngle);

			if (geometries != null)
				collector.AppendLabel(doc, BendingDetailAnnotationGeometryCollector.Categories.SegmentLabel, geometries);
		}

		/// <summary>
		/// The null-conditional chain stops at a null tag or null document, and the "as" cast turns
		/// any other element type into null, so all these cases answer false.
		/// </summary>
		internal static Boolean IsSchematicBendingDetail(IndependentTag bendingDetail)
		{
			RDBS.RebarBendingDetailType bendingDetailType =
				bendingDetail?.Document?.GetElement(bendingDetail?.GetTypeId()) as RDBS.RebarBendingDetailType;
			return bendingDetailType is not null && bendingDetailType.DisplayMode == BendingDetailDisplayMode.schematic;
		}

		/// <summary>
		/// Entry point. The collector is reset before collection so geometry from an earlier run
		/// does not carry over. Objects with their own identifier go in with the flag false; the
		/// body group goes in with the flag true only for non-schematic details. The out transform
		/// of the overload is not used here.
		/// </summary>
		internal static ExternallyTaggedNonBReps ComputeBendingDetailGeometry(IndependentTag bendingDetail)
		{
			var collector = BendingDetailGeometryAugmentationServer.GetOrCreateCollector(bendingDetail.Document, bendingDetail.Id);

			// Reset earlier annotation.
			collector.Reset();

			// Collect geometry.
			ComputeBendingDetailGeometry(bendingDetail, collector, out Transform familyToViewTransform);

			// Build result by transfering stored identifiers from the collector.
			var result = new ExternallyTaggedNonBReps();
			foreach (KeyValuePair<ExternalGeometryId, GeometryObject> identifiedGeometryObject in collector.ExtractIdentifiedGeometryObjects())
			{
				ReinforcementUtilities.ReinfUtilitiesWrapper.AddGeometryObjectToExternallyTaggedNonBReps(result, identifiedGeometryObject.Key, identifiedGeometryObject.Value, false);
			}

			KeyValuePair<ExternalGeometryId, IList<GeometryObject>> identifiedBodyGeometryObjects = collector.ExtractIdentifiedBodyGeometryObjects();
			Boolean isSchematicBendingDetail = IsSchematicBendingDetail(bendingDetail);
			ReinforcementUtilities.ReinfUtilitiesWrapper.AddGeometryObjectsToExternallyTaggedNonBReps(result, identifiedBodyGeometryObjects.Key, identifiedBodyGeometryObjects.Value, !isSchematicBendingDetail);

			return result;
		}

		/// <summary>
		/// Answers true for zero or one entry. Otherwise the first entry fixes a reference shape,
		/// which must resolve to a RebarShape, and every other entry must be a Rebar or
		/// RebarInSystem with the same shape id, a resolvable shape and curves that
		/// RebarShapeMatchesCurvesOfOneBar accepts for the reference shape. Example: two bars
		/// sharing a shape id but with curves the shape does not match give false.
		/// </summary>
		internal static Boolean SameReinforcementShape(this IList<ReinfSubelement> reinforcements, Document document)
		{
			if (reinforcements.Count <= 1)
				return true;

			ReinfSubelement refReinforcement = reinforcements.First();

			var refObj = document.GetElement(refReinforcement.ElementId);
			if (!RebarUtils.IsRebarOrRebarInSystem(refObj))
				return false;

			var refKeyIndex = RebarUtils.getValidSubelementKey(refReinforcement.SubelementKey, refObj);
			var refRebarShapeId = RUR.GetRebarShapeIdAtIndex(refObj, refKeyIndex);
			if (refRebarShapeId == RDB.ElementId.InvalidElementId)
				return false;

			var refRebarShape = document.GetElement(refRebarShapeId) as RebarShape;
			if (refRebarShape is null)
				return false;

			foreach (ReinfSubelement reinforcement in reinforcements.Skip(1))
			{
				Element obj = document.GetElement(reinforcement.ElementId);
				if (!RebarUtils.IsRebarOrRebarInSystem(obj))
					return false;

				var keyIndex = RebarUtils.getValidSubelementKey(reinforcement.SubelementKey, obj);
				var rebarShapeId = RUR.GetRebarShapeIdAtIndex(obj, keyIndex);
				if (rebarShapeId != refRebarShapeId)
					return false;

				var rebarShape = document.GetElement(rebarShapeId) as RebarShape;
				if (rebarShape is null)
					return false;

				var matchesCurves = RUR.RebarShapeMatchesCurvesOfOneBar(refRebarShape, obj, keyIndex);
				if (!matchesCurves)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Reads font id, name, size and color from the dimension type and creates a text object
		/// centered both ways at position along the given directions. The scale argument is passed
		/// on as its reciprocal, so a 1:50 view passes 0.02.
		/// </summary>
		public static GeometryObject CreateVariesTextGeometry(DimensionType dimType, String variesText, XYZ position, XYZ baseDirection, XYZ upDirection, Double scale)
		{
			RDB.ElementId fontId;
			String fontName;
			Double fontSize;
			Color fontColor;

			// This method call will initialize fontId, fontName, fontSize, fontColor.
			TextUtils.getTextproperties(out fontId, out fontName, out fontSize, out fontColor, dimType);

			GeometryObject result = RUBD.CreateTextGeometryObject(variesText, dimType.Document, fontId, fontName, fontSize, fontColor,
				1.0 / scale, position, baseDirection, upDirection, HorizontalTextAlignment.Center, VerticalTextAlignment.Middle);

			return result;
		}

		/// <summary>
		/// Fills the collector for one tag. familyToViewTransform stays the identity unless the
		/// planar or 3D path sets it. Every check before SyncWithRevitData returns with the
		/// collector untouched. Afterwards the bars feeding the labels are chosen, and the method
		/// ends in exactly one of the schematic, keep-straight, spiral or centerline branches.
		/// </summary>
		internal static void ComputeBendingDetailGeometry(IndependentTag bendingDetail, BendingDetailAnnotationGeometryCollector collector,
			out Transform familyToViewTransform)
		{
			familyToViewTransform = Transform.Identity;

			// Bars whose values feed the segment, angle and diameter labels; filled below and
			// replaced in the spiral case.
			IList<ReinfSubelement> reinfSubelements = new List<ReinfSubelement>();

			// Check parameters.
			if (bendingDetail is null)
				return;

			Document doc = bendingDetail.Document;
			if (doc is null)
				return;

			// Only entry 0 drives the drawn bar; the whole list is used only by the schematic
			// branch, for the shape comparison and as its graphics input.
			IList<ReinfSubelement> allReinfSubElem = bendingDetail.createReinforcementSubElements();

			if (allReinfSubElem.Count == 0)
				return;

			View view = doc.GetElement(bendingDetail.OwnerViewId) as View;
			if (view is null)
				return;

			RDBS.RebarBendingDetailType bbdType = doc.GetElement(bendingDetail.GetTypeId()) as RDBS.RebarBendingDetailType;
			if (bbdType is null)
				return;

			if (!IsValid(allReinfSubElem[0]))
				return;

			Element reinforcement = doc.GetElement(allReinfSubElem[0].ElementId);
			if (reinforcement is null)
				return;

			// Check reinforcement requirements
			if (!RebarUtils.canComputeCenterlineCurves(reinforcement, allReinfSubElem[0].SubelementKey))
				return;

			if (collector is null)
				return; // We should abort processing if collection is not initialized by the server.

			// Sync collector content and reuse Revit Rebar graphics if possible.

			collector.SyncWithRevitData(allReinfSubElem[0], bendingDetail, bbdType);

			//Determine graphics style of subelement curves
			ElementId graphicsStyleElement = ElementId.InvalidElementId;
			Category mepCurvesCategory = Category.GetCategory(doc, BuiltInCategory.OST_Curves);
			if (!(mepCurvesCategory is null))
			{
				GraphicsStyle graphicsStyle = mepCurvesCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
				if (!(graphicsStyle is null))
					graphicsStyleElement = graphicsStyle.Id;
			}

			// Normalized key used for shape lookup and for the 3D and planar curve extraction; the
			// raw key is still passed to canComputeCenterlineCurves and to the final full-geometry
			// call.
			var validKeyIndex = RebarUtils.getValidSubelementKey(allReinfSubElem[0].SubelementKey, doc.GetElement(allReinfSubElem[0].ElementId));

			var rebarShapeId = RUR.GetRebarShapeIdAtIndex(reinforcement, validKeyIndex);
			var rebarShape = doc.GetElement(rebarShapeId) as RebarShape;

			// Only the tagged bar counts when the type hides "varies" or the element is a
			// RebarInSystem. Otherwise every existing bar position of the element is added, but if
			// any existing bar has a shape id different from the tagged bar's, the list falls back
			// to the tagged bar alone. Example: four positions with position 2 missing give 0, 1,
			// 3; if bar 3 has another shape the list becomes just the tagged bar.
			if (bbdType.MultipleValuesIndicatorOption == RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.DoNotShowVariesIfMultipleValues ||
			    IsRebarWithUniformBars(reinforcement))
			{
				//Consider only indicated bar
				reinfSubelements.Add(allReinfSubElem[0]);
			}
			else
			{
				// Consider all bars of Rebar
				var numberOfBarsInMultiReinforcement = RUR.GetNumberOfBarPositions(reinforcement);
				var firstBarRebarShapeId = rebarShapeId;
				for (var barIndex = 0; barIndex < numberOfBarsInMultiReinforcement; barIndex++)
				{
					if (RUR.DoesBarExistAtPosition(reinforcement, barIndex))
					{
						// The bar is added before its shape is compared, so the Clear below also
						// drops it.
						reinfSubelements.Add(new ReinfSubelement(allReinfSubElem[0].ElementId, barIndex));

						var barRebarShapeId = RUR.GetRebarShapeIdAtIndex(doc.GetElement(allReinfSubElem[0].ElementId),
							RebarUtils.getValidSubelementKey(barIndex, doc.GetElement(allReinfSubElem[0].ElementId)));
						if (firstBarRebarShapeId != barRebarShapeId)
						{
							reinfSubelements.Clear();
							reinfSubelements.Add(allReinfSubElem[0]);
							break;
						}
					}
				}
			}

			// Schematic output is built twice when all tagged bars share a shape: a first pass
			// only measures, then the second pass is placed relative to the tag head and its body
			// geometry appended. With different shapes only a "varies" text is measured and
			// placed. Either way the method returns at the end of this branch.
			if (bbdType.DisplayMode == RDBS.BendingDetailDisplayMode.schematic)
			{
				// Maps local X, Y, Z onto the view's right, up and view directions with the origin
				// kept at zero; its inverse carries view-space vectors back into those local axes.
				var flatCsToActiveView = Transform.Identity;
				flatCsToActiveView.BasisX = view.RightDirection;
				flatCsToActiveView.BasisY = view.UpDirection;
				flatCsToActiveView.BasisZ = view.ViewDirection;

				// Apply transformation to valid coordonates system.
				var customFieldSettings = MultipleValuesIndicationSettings.GetMultipleValuesIndicationSettings(doc);
				// Text used both as StrVaries for the schematic graphics and as the label when
				// shapes differ.
				var variesText = customFieldSettings.Value;

				// See if we can merge schematic representation
				Boolean sameReinforcementShapes = allReinfSubElem.SameReinforcementShape(doc);
				// ParametersDisplayOption is fixed to LocationOfSegments, the type's
				// multiple-values option is mapped onto the custom field enum, and the view id is
				// given as ScheduleFieldScheduleId; the remaining values come from the type as
				// they are.
				BendingDetailGraphicsComputation.Options graphicsComputationOptions = new BendingDetailGraphicsComputation.Options()
				{
					ReinfSubelements = allReinfSubElem,
					Document = doc,
					ViewScale = view.Scale,
					CellHeight = bbdType.SchematicHeight,
					CellWidth = bbdType.SchematicWidth,
					ParametersDisplayOption = RDBS.BendingDetailDisplayParametersOptions.LocationOfSegments,
					RepresentationOf3DShapes = bbdType.RepresentaionOf3DShapes,
					MultipleValuesIndicatorOption = (bbdType.MultipleValuesIndicatorOption ==
					                                 RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues)
						? RDBS.BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues
						: RDBS.BendingDetailCustomFieldMultipleValuesIndicatorOptions.DoNotShowVariesIfMultipleValues,
					StrVaries = variesText,
					SegmentsRepresentation = bbdType.SegmentsRepresentation,
					GStyleId = graphicsStyleElement,
					ScheduleFieldScheduleId = view.Id,
					AngularDimensionsEnabled = bbdType.AngularDimensionsEnabled,
					AngularDimensionsForHooksEnabled = bbdType.AngularDimensionsForHooksEnabled,
					AngularDimensionsOffset = bbdType.AngularDimensionsOffset,
					AngularDimensionTypeId = bbdType.AngularDimensionTypeId,
					AngularDimensionsDisplayOption = bbdType.AngularDimensionsDisplayOption,
					AngularDimensionsMeasurementOptions = bbdType.AngularDimensionsMeasurementOptions,
					AngularDimensionTextPosition = bbdType.AngularDimensionTextPosition,
					BendDiameterDimensionsEnabled = bbdType.BendDiameterDimensionsEnabled,
					BendDiameterDimensionsForHooksEnabled = bbdType.BendDiameterDimensionsForHooksEnabled,
					BendDiameterDimensionsForSegmentsEnabled = bbdType.BendDiameterDimensionsForSegmentsEnabled,
					BendDiameterDimensionTypeId = bbdType.DiameterDimensionTypeId,
					SegmentLengthsForArcsDisplayOption = bbdType.SegmentLengthsForArcsDisplayOption,
					BendDiameterDimensionType = bbdType.BendDiameterDimensionType,
					SegmentLengthDimensionsEnabled = bbdType.SegmentLengthDimensionsEnabled,
					SegmentLengthDimensionsForHooksEnabled = bbdType.SegmentLengthDimensionsForHooksEnabled,
					SegmentLengthDimensionsOffset = bbdType.SegmentLengthDimensionsOffset,
					SegmentLengthDimensionTypeId = bbdType.SegmentLengthDimensionTypeId,
					SegmentLengthsDisplayOption = bbdType.SegmentLengthsDisplayOption,
					SegmentLengthDimensionTextPosition = bbdType.SegmentLengthDimensionTextPosition,
					RadialDimensionTypeId = bbdType.RadialDimensionTypeId,
					OrthogonalAndOverallDimensionsEnabled = bbdType.OrthogonalAndOverallDimesionsEnabled,
					BendingDetailAnnotationGeometryCollector = collector,
					AngularDimensionsForCranksEnabled = bbdType.AngularDimensionsForCranksEnabled,
				};

				Outline graphicsOutline;
				Double curvesBoxWidth = 0.0;
				Double curvesBoxHeight = 0.0;

				if (sameReinforcementShapes)
				{
					// Stored offsets are ignored for this measuring pass; r is used here only for
					// its outline and curve box size.
					collector.IgnoreStoredOffsets = true;

					// Compute body first as we need its dimensions to alter offset of metadata unless in metadata there is explicit offset.

					BendingDetailGraphicsComputation.Result r = BendingDetailGraphicsComputation.ComputeGraphics(graphicsComputationOptions);

					// Outline of the body and annotation geometry together after mapping through
					// the flat-to-view transform.
					graphicsOutline = BendingDetailsUtils.ComputeTransformedOutline(
						flatCsToActiveView,
						BendingDetailsUtils.ConcatWithNullGuard<GeometryObject>(r.BodyGeometry, r.AnnotationGeometry));

					curvesBoxWidth = r.CurvesBoxWidth;
					curvesBoxHeight = r.CurvesBoxHeight;
				}
				else
				{
					// A missing segment length dimension type ends the schematic branch with
					// nothing appended.
					DimensionType segLengthDimType = doc.GetElement(bbdType.SegmentLengthDimensionTypeId) as DimensionType;
					if (segLengthDimType is null)
						return;

					GeometryObject variesTextGeometry = CreateVariesTextGeometry(segLengthDimType, variesText, bendingDetail.TagHeadPosition,
						view.RightDirection, view.UpDirection, view.Scale);

					graphicsOutline = BendingDetailsUtils.ComputeTransformedOutline(
						flatCsToActiveView,
						new[] { variesTextGeometry });
				}

				// The outline corners are projected onto the view plane through the origin; half
				// their difference gives half extents and half their sum the center. Example: min
				// (0,0,0) and max (4,2,0) give half extents (2,1,0) and center (2,1,0).
				var viewPlane = Plane.CreateByNormalAndOrigin(view.ViewDirection, XYZ.Zero);
				var min = MathUtils.ProjectPoint(viewPlane, graphicsOutline.MinimumPoint);
				var max = MathUtils.ProjectPoint(viewPlane, graphicsOutline.MaximumPoint);

				var graphicsOffset = 0.5 * (max - min);

				// This should account for "flat" transform
				graphicsOffset = flatCsToActiveView.Inverse.OfVector(graphicsOffset);
				var centerOffset = 0.5 * (max + min);

				// The center is rotated by the tag angle about the view direction through the
				// origin, matching the rotation the graphics get.
				centerOffset = Transform.CreateRotation(view.ViewDirection, bendingDetail.RotationAngle).OfPoint(centerOffset);

				XYZ visibleComponentsOffset = XYZ.Zero;

				// With a tag type set, the graphics are shifted so they sit beside the tag's boxes
				// instead of on the tag head.
				if (bbdType.TagTypeId != RDB.ElementId.InvalidElementId)
				{
					// Construct csModelTransform to get the points of the boxes of visible components.
					Transform csModelTransform = Transform.CreateRotation(view.ViewDirection, bendingDetail.RotationAngle) * flatCsToActiveView;
					csModelTransform.Origin = bendingDetail.TagHeadPosition;

					Transform tagModelTransformInverse = csModelTransform.Inverse;

					XYZ[] tagBoxMiddlePoints = bendingDetail.GetTagBoxMiddlePoints(view).Select(
						pt =>
						{
							return tagModelTransformInverse.OfPoint(pt);
						}).ToArray();

					XYZ tagBoxOffset = XYZ.Zero;

					// Gap of 2.5 mm on paper times the view scale, converted to internal units; in
					// a 1:20 view that is 50 mm.
					Double offsetBetweenViewComponents = UnitUtils.ConvertToInternalUnits(5.0 / 2.0 * view.Scale, UnitTypeId.Millimeters);

					// The extreme middle point on the chosen side is pushed out by the gap plus
					// half the graphics extent, so the graphics' near edge ends one gap past the
					// box. Example for Top: highest Y of 3, gap 0.5 and half height 1 give Y =
					// 4.5. Any other option value leaves a zero offset.
					switch (bendingDetail.GetBendingDetailPositionOption())
					{
						case RDB.BendingDetailPositionOptions.Top:
							tagBoxOffset = tagBoxMiddlePoints.OrderBy(pt => pt.Y).Last() + RDB.XYZ.BasisY * (offsetBetweenViewComponents + Math.Abs(graphicsOffset.Y));
							break;
						case RDB.BendingDetailPositionOptions.Bottom:
							tagBoxOffset = tagBoxMiddlePoints.OrderBy(pt => pt.Y).First() - RDB.XYZ.BasisY * (offsetBetweenViewComponents + Math.Abs(graphicsOffset.Y));
							break;
						case RDB.BendingDetailPositionOptions.Right:
							tagBoxOffset = tagBoxMiddlePoints.OrderBy(pt => pt.X).Last() + RDB.XYZ.BasisX * (offsetBetweenViewComponents + Math.Abs(graphicsOffset.X));
							break;
						case RDB.BendingDetailPositionOptions.Left:
							tagBoxOffset = tagBoxMiddlePoints.OrderBy(pt => pt.X).First() - RDB.XYZ.BasisX * (offsetBetweenViewComponents + Math.Abs(graphicsOffset.X));
							break;
					}

					// OfVector uses only the basis and ignores the origin, so the result is a
					// model-space displacement from the tag head.
					tagBoxOffset = csModelTransform.OfVector(tagBoxOffset);
					visibleComponentsOffset += tagBoxOffset;
				}

				// Append graphics.
				if (sameReinforcementShapes)
				{
					// Stored offsets count again for the pass whose geometry is kept.
					collector.IgnoreStoredOffsets = false;

					// We have already computed geometry the first time with detailed metadata options.
					// So we can read geometry size readed there, compute and combine the offset and store optimized general metadata.
					// Rotation and offset are basically view adaptations of the generic metadata.

					graphicsComputationOptions.RotationAngleInViewPlaneInDegrees = bendingDetail.RotationAngle * 180.0 / Math.PI;
					// Tag head minus the rotated center, plus the tag box shift: a rotated center
					// of (2,1,0) and a head of (10,10,0) give (8,9,0) before that shift.
					graphicsComputationOptions.OffsetInView = bendingDetail.TagHeadPosition - centerOffset + visibleComponentsOffset;

					// Use saved width and height so that all bending details aply same size of text
					graphicsComputationOptions.CurvesBoxHeight = curvesBoxHeight;
					graphicsComputationOptions.CurvesBoxWidth = curvesBoxWidth;

					graphicsComputationOptions.ConsiderOnlyTheInitialCurvesBox = true;

					BendingDetailGraphicsComputation.Result result = BendingDetailGraphicsComputation.ComputeGraphics(graphicsComputationOptions);
					IList<GeometryObject> possibleTagGeometry = result.BodyGeometry;

					// Only the body geometry of this second result is appended.
					collector.AppendBodyGeometry(possibleTagGeometry.ToArray());

					// DEBUG: Display boundaries of the schematic display.
					if (Application.IsDebugModeSet("BendingDetailsSchematicDisplayBounds"))
					{
						IList<GeometryObject> cellGeometries = GenerateViewScaleDependentBB(
							bendingDetail.TagHeadPosition + visibleComponentsOffset,
							bbdType.SchematicWidth,
							bbdType.SchematicHeight,
							bendingDetail.RotationAngle,
							view,
							graphicsStyleElement);

						collector.AppendBodyGeometry(cellGeometries.ToArray());
					}
				}
				else
				{
					// Just push the geometry of "Varies" text label.

					DimensionType variesTextDimType = doc.GetElement(bbdType.SegmentLengthDimensionTypeId) as DimensionType;
					if (variesTextDimType is null)
						return;

					// Base and up directions follow the tag rotation, so the "varies" text turns
					// with the tag.
					Transform rotationAngleInView = Transform.CreateRotation(view.ViewDirection, bendingDetail.RotationAngle);

					XYZ variesTextUpDirection = rotationAngleInView.OfVector(view.UpDirection);
					XYZ variesTextBaseDirection = rotationAngleInView.OfVector(view.RightDirection);

					GeometryObject possibleTagGeometry = CreateVariesTextGeometry(variesTextDimType, variesText,
						bendingDetail.TagHeadPosition + visibleComponentsOffset, variesTextBaseDirection, variesTextUpDirection, view.Scale);

					collector.AppendBodyGeometry(possibleTagGeometry);
				}

				return; // Schematic bending detail - Revit no longer has any representation for it.
			}

			if (RebarUtils.isRebarFreeFormKeepStraight(reinforcement))
				return; // Check if there are no hooks for a straight bar

			// Detailed when the type says so, or when it inherits from the view and the view is
			// not Coarse; for example inherited in a Medium view counts as detailed.
			Boolean isDetailed = bbdType.DetailLevel == RDBS.BendingDetailLevelOfDetail.Detailed;
			if (bbdType.DetailLevel == RDBS.BendingDetailLevelOfDetail.InheritedFromView)
				isDetailed = view.DetailLevel != RDB.ViewDetailLevel.Coarse;

			Boolean isSpiralBar = RebarUtils.isSpiralBar(rebarShape);
			// Spiral bars use only the tagged bar and the spiral labels; no centerlines or other
			// labels are produced for them.
			if (isSpiralBar)
			{
				reinfSubelements.Clear();
				reinfSubelements.Add(allReinfSubElem[0]);

				ComputeSpiralGeometry(bendingDetail, reinfSubelements, isDetailed, collector);
				return;
			}

			// idxUnfolded stays -1 unless unfolding sets it, and isometricTransform stays the
			// identity on the planar path.
			XYZ plNormal = null;
			IList<Curve> barCenterlineCurves = null;

			Transform isometricTransform = Transform.Identity;
			Int32 idxUnfolded = -1;
			Boolean almostClosedContour = false;

			if (shouldRepresentAs3dBar(reinforcement, validKeyIndex, bbdType))
			{
				barCenterlineCurves = getBBDCenterlinesFor3DShapes(reinforcement, validKeyIndex, rebarShape, bendingDetail,
					view, out familyToViewTransform, out isometricTransform);
				// For 3D shapes the label plane normal is the view direction carried through the
				// isometric rotation.
				plNormal = isometricTransform.OfVector(view.ViewDirection);
				almostClosedContour = BendingDetailsUtils.HasAlmostClosedContour(reinforcement, validKeyIndex);
			}
			else
			{
				barCenterlineCurves = getBBDCenterlinesForPlanarShapes(reinforcement, validKeyIndex, rebarShape, bendingDetail,
					view, bbdType, out familyToViewTransform, out idxUnfolded, out plNormal, out almostClosedContour);
			}

			// Non-null here, since the tag and entry 0 were validated above.
			TextUtils.BarData barData = CreateBarData(bendingDetail, allReinfSubElem[0], barCenterlineCurves, plNormal, almostClosedContour);

			// Segment labels
			if (bbdType.SegmentLengthDimensionsEnabled &&
			    bbdType.SegmentLengthDimensionTypeId != RDB.ElementId.InvalidElementId)
			{
				TextUtils.SegmentLengthDimOptions segmentLabelOptions = new TextUtils.SegmentLengthDimOptions(
					bbdType.SegmentLengthsDisplayOption == RDBS.BendingDetailSegmentLengthsDisplayOptions.PrimaryAndExtremeSegments,
					bbdType.SegmentLengthsForArcsDisplayOption == RDBS.BendingDetailSegmentLengthsDisplayOptions.PrimaryAndExtremeSegments,
					bbdType.SegmentLengthDimensionTextPosition == RDBS.BendingDetailDimensionTextPosition.textAfterDimensionLine,
					bbdType.SegmentLengthDimensionsOffset * view.Scale,
					bbdType.SegmentLengthDimensionsForHooksEnabled,
					bbdType.OrthogonalAndOverallDimesionsEnabled,
					isDetailed, false, isometricTransform,
					RDB.ElementId.InvalidElementId, familyToViewTransform, null);

				ComputeSegmentLabelGeometries(bendingDetail, reinfSubelements, bbdType, barCenterlineCurves, segmentLabelOptions, barData, collector);
			}

			// Angle labels
			if (bbdType.AngularDimensionsEnabled && bbdType.AngularDimensionTypeId != RDB.ElementId.InvalidElementId)
				ComputeAngularDimensionGeometies(doc, reinfSubelements, view, bbdType, barData, idxUnfolded, collector);

			// Radius labels
			if (bbdType.BendDiameterDimensionsEnabled && bbdType.DiameterDimensionTypeId != RDB.ElementId.InvalidElementId)
			{
				ComputeBendingDiameterDimensionGeometies(doc, reinfSubelements, view, bbdType, barData, collector);
			}

			// Body geometry of the transformed centerlines; the same graphics style is given for
			// both style arguments and the raw subelement key is passed.
			var fullGeometryOfView = ReinforcementUtils.GetFullGeometryForCenterlinesForView(
				barCenterlineCurves,
				view,
				reinforcement,
				allReinfSubElem[0].SubelementKey,
				graphicsStyleElement,
				graphicsStyleElement,
				false, // Draw whole segments always.
				isDetailed);

			collector.AppendBodyGeometry(fullGeometryOfView);
		}

		/// <summary>
		/// Counts the tagged bar's centerline curves without fillets and limited to planar curves,
		/// passing suppressHooks on to the extraction. A null tag, invalid subelement, missing
		/// element or null curve list gives 0.
		/// </summary>
		internal static Int32 ComputeNumberOfSegments(ReinfSubelement reinfSubelement, IndependentTag bendingDetail, Boolean suppressHooks = false)
		{
			if (bendingDetail is null)
				return 0;

			if (!IsValid(reinfSubelement))
				return 0;

			var reinforcement = bendingDetail.Document.GetElement(reinfSubelement.ElementId);
			if (reinforcement is null)
				return 0;

			IList<Curve> curves =
			RUR.GetTransformedCenterlineCurvesAtIndex(reinforcement, false, suppressHooks,
				ReinforcementUtilities.RVTReinforcementFilletingOptions.NO_FILLET, RDBS.MultiplanarOption.IncludeOnlyPlanarCurves, reinfSubelement.SubelementKey);
			if (curves is null)
				return 0;

			return curves.Count;
		}

		/// <summary>
		/// Checks only the first tagged reference; a null tag gives an invalid subelement and false
		/// before the document is touched.
		/// </summary>
		internal static Boolean CanComputeCenterlineCurves(IndependentTag bendingDetail)
		{
			ReinfSubelement reinfSubElem = CreateReinfSubelement(bendingDetail);
			if (!IsValid(reinfSubElem))
				return false;

			var reinforcement = bendingDetail.Document.GetElement(reinfSubElem.ElementId);
			if (reinforcement is null)
				return false;

			return RebarUtils.canComputeCenterlineCurves(reinforcement, reinfSubElem.SubelementKey);
		}

		/// <summary>
		/// Any failed lookup yields the identity. Schematic details get the tag rotation applied to
		/// the flat view axes. Otherwise the result is built as in the planar path, from the center
		/// of the bar's view outline and its bending plane normal, composed with the
		/// family-to-model transform.
		/// </summary>
		internal static Transform ComputeGeomeotryAugmentationCoordinateSystem(IndependentTag bendingDetail)
		{
			// Transform of body geometry augmentation coordinate system to the familY coordinates

			// Check parameters.
			ReinfSubelement reinfSubElem = CreateReinfSubelement(bendingDetail);
			if (!IsValid(reinfSubElem))
				return Transform.Identity;

			Element reinforcement = bendingDetail.Document.GetElement(reinfSubElem.ElementId);
			if (reinforcement is null)
				return Transform.Identity;

			var view = bendingDetail.Document.GetElement(bendingDetail.OwnerViewId) as View;
			if (view is null)
				return Transform.Identity;

			RDBS.RebarBendingDetailType bbdType = bendingDetail.Document.GetElement(bendingDetail.GetTypeId()) as RDBS.RebarBendingDetailType;
			if (bbdType is null)
				return Transform.Identity;

			if (bbdType.DisplayMode == RDBS.BendingDetailDisplayMode.schematic)
			{
				Transform flatCsToActiveView = new Transform();
				flatCsToActiveView.BasisX = view.RightDirection;
				flatCsToActiveView.BasisY = view.UpDirection;
				flatCsToActiveView.BasisZ = view.ViewDirection;

				Transform flatCsWithRotationAroundActiveViewCenter = Transform.CreateRotation(view.ViewDirection, bendingDetail.RotationAngle);

				return flatCsWithRotationAroundActiveViewCenter * flatCsToActiveView;
			}

			IList<Curve> barCenterlineCurves = RUR.GetTransformedCenterlineCurvesAtIndex(reinforcement, false, false,
				ReinforcementUtilities.RVTReinforcementFilletingOptions.NO_FILLET, RDBS.MultiplanarOption.IncludeOnlyPlanarCurves, reinfSubElem.SubelementKey);
			Outline outlineOfBarCenterlines = MathUtils.GetCurvesOutline(barCenterlineCurves, view);

			var originInViewSpace = 0.5 * (outlineOfBarCenterlines.MaximumPoint + outlineOfBarCenterlines.MinimumPoint);

			// Align csBar and csBending while retaining the origin of bar CS.
			(Boolean barNormalFound, XYZ barNormal) = RUR.GetBarBendingPlaneNormalAtIndex(reinforcement, reinfSubElem.SubelementKey);
			// The normal is normalized only when it was found; otherwise the returned value is
			// used as it is.
			if (barNormalFound)
				barNormal = barNormal.Normalize();

			var barToBendingGlobalTransform = ComputeBarToBendingGlobalTransformAt(bendingDetail, barNormal, originInViewSpace);

			// Transform csBending into csModel.
			var bbdCSinModelCoordinates = barToBendingGlobalTransform * ComputeBarFamilyToModelTransform(reinforcement, reinfSubElem.SubelementKey);
			// Zeroing the origin leaves only the change of axes.
			bbdCSinModelCoordinates.Origin = XYZ.Zero;
			return bbdCSinModelCoordinates;
		}

		#endregion

		#region -- INTERNAL INFRASTRUCTURE --

		/// <summary>
		/// Transforms the tagged bar's planar centerlines into the bending detail, pivoting on the
		/// center of their view outline and aligning their bending plane with the view. Straight
		/// bars with a turned termination are then rotated into the plane. Finally the curves are
		/// unfolded or offset when the type asks for it and the shape qualifies. The type holds one
		/// representation value, so at most one of those two runs.
		/// </summary>
		private static IList<Curve> getBBDCenterlinesForPlanarShapes(Element reinforcementElement, Int32 subElemKey, RebarShape rebarShape, IndependentTag bendingDetail,
			View view, RDBS.RebarBendingDetailType rebarBendingDetailsType,
			out Transform familyToViewTransform, out Int32 idxUnfolded, out XYZ bbdPlaneNormal, out Boolean almostClosedContour)
		{
			idxUnfolded = -1;

			//Centerline curves in curve xoy plane
			IList<Curve> barCenterlineCurves = RUR.GetTransformedCenterlineCurvesAtIndex(reinforcementElement, false, false,
				ReinforcementUtilities.RVTReinforcementFilletingOptions.NO_FILLET,
				RDBS.MultiplanarOption.IncludeOnlyPlanarCurves, subElemKey);

			//The centroid of the bar.
			Outline outlineOfBarCenterlines = MathUtils.GetCurvesOutline(barCenterlineCurves, view);
			XYZ barCentroid = 0.5 * (outlineOfBarCenterlines.MaximumPoint + outlineOfBarCenterlines.MinimumPoint);

			// The normal of the bending plane of the bar.
			XYZ planeNormal = RUR.GetBarBendingPlaneNormalAtIndex(reinforcementElement, subElemKey).Item2.Normalize();

			// Create the transformation from bar to bending detail based on the bar orientation.
			var barToBendingDetailTransform = ComputeBarToBendingGlobalTransformAt(bendingDetail, planeNormal, barCentroid);

			// Compute the transformation of bar centerline in bending detail.
			familyToViewTransform = barToBendingDetailTransform * ComputeBarFamilyToModelTransform(reinforcementElement, subElemKey);
			IList<Curve> projectedBarCenterlines = barCenterlineCurves.Select(c => c.CreateTransformed(barToBendingDetailTransform)).ToList();

			// Compute normal of bending detail plane.
			bbdPlaneNormal = barToBendingDetailTransform.OfVector(planeNormal).Normalize();

			// Runs on the transformed curves, since it compares them with the bending detail plane
			// normal computed in that same space.
			bringStraightBarWithRotatedBarTerminationInViewPlane(reinforcementElement, subElemKey, rebarShape, bbdPlaneNormal, ref projectedBarCenterlines);

			Boolean hasHookStart = RebarUtils.GetHookId(reinforcementElement, subElemKey, 0) != RDB.ElementId.InvalidElementId;
			Boolean hasHookEnd = RebarUtils.GetHookId(reinforcementElement, subElemKey, 1) != RDB.ElementId.InvalidElementId;

			almostClosedContour = BendingDetailsUtils.HasAlmostClosedContour(reinforcementElement, subElemKey);

			// Unfold shape
			if (rebarBendingDetailsType.SegmentsRepresentation == RDBS.BendingDetailSegmentsRepresentation.Unfolded &&
			    !RebarUtils.Is3DReinforcement(reinforcementElement, subElemKey, false)
			    && rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments &&
			    rebarShape.GetMultiplanarDefinition() is null &&
			    almostClosedContour)
			{
				UnfoldAlgorithm.UnfoldCenterlines(ref projectedBarCenterlines, bbdPlaneNormal, hasHookStart, hasHookEnd,
					RebarUtils.GetBarDiameter(reinforcementElement), out idxUnfolded);

				almostClosedContour = false;
			}

			// Offsetting has the same shape requirements but not the closed-contour one, and also
			// clears the flag.
			if (rebarBendingDetailsType.SegmentsRepresentation == RDBS.BendingDetailSegmentsRepresentation.Offset)
			{
				if (!RebarUtils.Is3DReinforcement(reinforcementElement, subElemKey, false)
				    && rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments &&
				    rebarShape.GetMultiplanarDefinition() is null)
				{
					// Offset with reference to other segments in the shape - can be either clockwise or counter-clockwise.
					OffsetAlgorithm.OffsetCenterlines(ref projectedBarCenterlines, bbdPlaneNormal,
						hasHookStart, hasHookEnd, RebarUtils.GetBarDiameter(reinforcementElement));
					almostClosedContour = false;
				}
			}

			return projectedBarCenterlines;
		}

		/// <summary>
		/// Takes the curves in family coordinates, centers them on the X and Y of their bounding
		/// box center (Z is kept), lays them into the view axes with the origin at the tag
		/// position, then applies the 3D shape rotation from RebarUtils. Example: a center of
		/// (3,4,7) gives a shift of (-3,-4,0). The out family transform is only the view mapping;
		/// the rotation is returned separately.
		/// </summary>
		private static IList<Curve> getBBDCenterlinesFor3DShapes(Element reinforcementElement, Int32 subElemKey, RebarShape shape,
			IndependentTag bendingDetail, View view,
			out Transform familyToViewTransform, out Transform isometricTrf)
		{
			//Centerline curves in curve xoy plane
			IList<Curve> barCenterlineCurves = RUR.GetReinforcementCurvesAsInFamily(reinforcementElement, false, ReinforcementUtilities.RVTReinforcementFilletingOptions.NO_FILLET,
				RDBS.MultiplanarOption.IncludeOnlyPlanarCurves, subElemKey);

			//Resize CS (origin, XYZ)
			Outline outlineOfBarCenterlines = MathUtils.GetCurvesOutline(barCenterlineCurves);
			XYZ barCentroid = 0.5 * (outlineOfBarCenterlines.MaximumPoint + outlineOfBarCenterlines.MinimumPoint);
			barCentroid = new XYZ(barCentroid.X, barCentroid.Y, 0.0);

			Transform trfToBBxoCenter = Transform.CreateTranslation(-barCentroid);
			barCenterlineCurves = barCenterlineCurves.Select(c => c.CreateTransformed(trfToBBxoCenter)).ToList();

			// Centerline curves for bbd type display
			Transform XoY2View = Transform.Identity;
			XoY2View.BasisX = view.RightDirection.Normalize();
			XoY2View.BasisY = view.UpDirection.Normalize();
			XoY2View.BasisZ = view.ViewDirection.Normalize();

			// Translation after 3D rot. to tag head position is compensated now in bending location axis
			// We want to compensate it after 3D rot.
			XoY2View.Origin = RebarBendingDetail.GetPosition(bendingDetail);

			IList<Curve> projectedCurveLoop2View = barCenterlineCurves.Select(c => c.CreateTransformed(XoY2View)).ToList();

			XYZ tagHeadPoint = RebarBendingDetail.GetPosition(bendingDetail);
			Double rotationInViewPlaneInDegrees = bendingDetail.RotationAngle * 180.0 / Math.PI;

			var TRF = RebarUtils.Get3DShapeRotation(reinforcementElement, subElemKey, shape, tagHeadPoint, rotationInViewPlaneInDegrees,
				view);

			IList<Curve> newCurveLoop = projectedCurveLoop2View.Select(c => c.CreateTransformed(TRF)).ToList();

			familyToViewTransform = XoY2View;
			isometricTrf = TRF;

			return newCurveLoop;
		}

		/// <summary>
		/// True only when the type displays 3D shapes and RebarUtils reports the bar as 3D.
		/// </summary>
		private static Boolean shouldRepresentAs3dBar(Element reinforcementElement, Int32 subElemKey,
			RDBS.RebarBendingDetailType rebarBendingDetailsType)
		{
			if (rebarBendingDetailsType.RepresentaionOf3DShapes != RDBS.BendingDetailFor3DShapesOptions.Display3DShapes)
				return false;

			if (RebarUtils.Is3DReinforcement(reinforcementElement, subElemKey, true))
				return true;

			return false;
		}

		/// <summary>
		/// Only for simple-line shapes with a hook or crank: finds the termination's line and arc,
		/// measures how far the termination is turned out of the bending detail plane, and rotates
		/// every curve back by that angle about the bar direction. Terminations whose arc already
		/// lies in the plane give angle 0 and nothing changes.
		/// </summary>
		private static void bringStraightBarWithRotatedBarTerminationInViewPlane(Element reinfElem, int subElemKey,
			RDBS.RebarShape rebarShape, XYZ bbdPlaneNormal, ref IList<Curve> bbdCenterlines)
		{
			// If element is rebar with simple line and has termination
			if (rebarShape is null || !rebarShape.SimpleLine)
				return;

			//bring into xoy plane only hooks and cranks that are rotated around Z axis of independent tag
			Boolean barHasHookStart = RebarUtils.GetHookId(reinfElem, RebarUtils.getValidSubelementKey(subElemKey, reinfElem), 0) != RDB.ElementId.InvalidElementId; // from begining of curve
			Boolean barHasHookEnd = RebarUtils.GetHookId(reinfElem, RebarUtils.getValidSubelementKey(subElemKey, reinfElem), 1) != RDB.ElementId.InvalidElementId; // from end of curve
			Boolean barHasCrankStart = RebarUtils.GetCrankId(reinfElem, RebarUtils.getValidSubelementKey(subElemKey, reinfElem), 0) != RDB.ElementId.InvalidElementId;    // from start of curve
			Boolean barHasCrankEnd = RebarUtils.GetCrankId(reinfElem, RebarUtils.getValidSubelementKey(subElemKey, reinfElem), 1) != RDB.ElementId.InvalidElementId;		// from end of curve

			if (barHasHookStart || barHasHookEnd || barHasCrankStart || barHasCrankEnd)
			{
				Boolean barStart = barHasHookStart | barHasCrankStart;
				Boolean barEnd = barHasHookEnd | barHasCrankEnd;

				// First curve after the start fitting: a start hook occupies two curves (line then
				// arc), a start crank four, and without either the bar starts at curve 0.
				Int32 idxNextToFittingCurve = barHasHookStart ? 2 : barHasCrankStart ? 4 : 0;

				// Derivatives at the curve start give the tangent in BasisX and the start point as
				// the Origin, used as the rotation pivot.
				Transform tr_fitting = bbdCenterlines[idxNextToFittingCurve].ComputeDerivatives(0.0, true);

				// segment direction
				XYZ segDir = tr_fitting.BasisX.Normalize();

				// A nonzero IsParallelApproxTo result for the arc normal against the plane normal
				// gives 0. Otherwise the angle runs from the termination line to the in-plane
				// direction perpendicular to the bar, about the reversed bar direction.
				Func<Line, Arc, Double> angle = (Line terminationLine, Arc terminationFillet) =>
				{
					XYZ bbdTerminationPlaneNormal = terminationFillet.Normal.Normalize();
					if (MathUtils.IsParallelApproxTo(bbdTerminationPlaneNormal, bbdPlaneNormal) != 0)
						return 0.0;

					//primary direction = cross product of the bb_pl_normal and segment direction
					XYZ xyzPrimaryDirectionInCsSegment = bbdPlaneNormal.CrossProduct(segDir).Normalize();

					return MathUtils.VecAngle(terminationLine.Direction.Normalize(), xyzPrimaryDirectionInCsSegment, -segDir);
				};

				Double rotateBackToViewPlaneAngle = 0.0;

				if (barStart && !barEnd)
				{
					// Termination is either Line (and angle < PI / 2) or Arc (and angle of termination Fillet > 3 * PI / 4)
					rotateBackToViewPlaneAngle = angle(bbdCenterlines[barHasHookStart ? 0 : 2] as Line, bbdCenterlines[barHasHookStart ? 1 : 3] as Arc);
				}
				if (!barStart && barEnd)
				{
					// For an end-only termination the bar direction is reversed and the curves are
					// read from the end: line then arc for a hook at Count-1 and Count-2, for a
					// crank at Count-3 and Count-4.
					segDir *= -1;

					rotateBackToViewPlaneAngle = angle(bbdCenterlines[barHasHookEnd ? bbdCenterlines.Count - 1 : bbdCenterlines.Count - 3] as Line,
						bbdCenterlines[barHasHookEnd ? bbdCenterlines.Count - 2 : bbdCenterlines.Count - 4] as Arc);
				}
				if (barStart && barEnd)
				{
					//as expected you cannot bring bar into bending detail view when bar fractures as result
					if (MathUtils.IsParallelApproxTo((bbdCenterlines[1] as Arc).Normal.Normalize(), 
						(bbdCenterlines[bbdCenterlines.Count - 2] as Arc).Normal.Normalize()) == 0)
						return;
					rotateBackToViewPlaneAngle = angle(bbdCenterlines[barHasHookStart ? 0 : 2] as Line, bbdCenterlines[barHasHookStart ? 1 : 3] as Arc);
				}

				if (MathUtils.AlmostEqual(rotateBackToViewPlaneAngle, 0.0))
					return;

				Transform trf = Transform.CreateRotationAtPoint(-segDir, rotateBackToViewPlaneAngle, tr_fitting.Origin);

				for (Int32 i = 0; i < bbdCenterlines.Count; ++i)
				{
					bbdCenterlines[i] = bbdCenterlines[i].CreateTransformed(trf);
				}
			}
		}

		/// <summary>
		/// Reads the segment length dimension type and the 3D and "varies" flags from the type and
		/// hands them with an empty text value to TextUtils.computeDimensions, which writes into
		/// the collector.
		/// </summary>
		internal static void ComputeSegmentLabelGeometries(Element bendingDetail, IList<ReinfSubelement> allReinfSubElem, RDBS.RebarBendingDetailType bbdType,
			IList<Curve> barCenterlineCurves, TextUtils.SegmentLengthDimOptions dimOptions, TextUtils.BarData barData, BendingDetailAnnotationGeometryCollector collector)
		{
			if (bendingDetail is null)
				return;

			DimensionType type = bendingDetail.Document.GetElement(bbdType.SegmentLengthDimensionTypeId) as DimensionType;

			Boolean shouldCreate3DDimension = (bbdType.RepresentaionOf3DShapes == RDBS.BendingDetailFor3DShapesOptions.Display3DShapes);
			Boolean showVaried = (bbdType.MultipleValuesIndicatorOption == RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues);

			TextUtils.computeDimensions(allReinfSubElem, bendingDetail.Document, bendingDetail.OwnerViewId, barData, type, string.Empty,
				false, shouldCreate3DDimension, showVaried, dimOptions, collector);
		}

		/// <summary>
		/// Uses the tagged bar's shape to decide whether an arc bar with segment lengths and
		/// orthogonal/overall dimensions enabled is labelled only in its unfolded form; the radial
		/// flag, hook and segment switches and both dimension type ids go into the options.
		/// </summary>
		private static void ComputeBendingDiameterDimensionGeometies(Document document, IList<ReinfSubelement> allReinfSubElem, View view, RDBS.RebarBendingDetailType type,
			TextUtils.BarData bendingDetailsBarData, BendingDetailAnnotationGeometryCollector collector)
		{
			ElementId shapeId = RUR.GetRebarShapeIdAtIndex(document.GetElement(allReinfSubElem[0].ElementId),
				RebarUtils.getValidSubelementKey(allReinfSubElem[0].SubelementKey, document.GetElement(allReinfSubElem[0].ElementId)));

			RebarShape shape = document.GetElement(shapeId) as RebarShape;

			Boolean shouldRepresentBarOnlyWithUnfolded = type.SegmentLengthDimensionsEnabled && type.OrthogonalAndOverallDimesionsEnabled
														 && RebarUtils.isArcBar(shape);

			Boolean shouldCreate3DDimension = (type.RepresentaionOf3DShapes == RDBS.BendingDetailFor3DShapesOptions.Display3DShapes);
			Boolean showVaried = (type.MultipleValuesIndicatorOption == RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues);

			TextUtils.BendingDiameterDimOptions bddOptions = new TextUtils.BendingDiameterDimOptions(
				type.BendDiameterDimensionType == RDBS.BendingDetailBendDiameterDimensionType.Radial,
				type.BendDiameterDimensionsForHooksEnabled,
				type.BendDiameterDimensionsForSegmentsEnabled,
				type.RadialDimensionTypeId, type.DiameterDimensionTypeId,
				false, shouldRepresentBarOnlyWithUnfolded
				);

			TextUtils.ComputeBendingDiameterDimensions(allReinfSubElem, document, view.Id, bendingDetailsBarData, BendingDetailsUtils.GetVariesValue(document),
				false, shouldCreate3DDimension, showVaried, bddOptions,
				collector);
		}

		/// <summary>
		/// The angular offset is scaled by the view scale like the other offsets, and idxUnfolded
		/// is passed on so an unfolded shape is recognised.
		/// </summary>
		private static void ComputeAngularDimensionGeometies(Document document, IList<ReinfSubelement> allReinfSubElem, View view, RDBS.RebarBendingDetailType type,
			TextUtils.BarData bendingDetailsBarData, Int32 idxUnfolded, BendingDetailAnnotationGeometryCollector collector)
		{
			DimensionType angularDimType = document.GetElement(type.AngularDimensionTypeId) as DimensionType;

			Boolean shouldCreate3DDimension = (type.RepresentaionOf3DShapes == RDBS.BendingDetailFor3DShapesOptions.Display3DShapes);
			Boolean showVaried = (type.MultipleValuesIndicatorOption == RDBS.BendingDetailTypeMultipleValuesIndicatorOptions.ShowVariesIfMultipleValues);

			TextUtils.AngularDimOptions angularOptions = new TextUtils.AngularDimOptions(
				type.AngularDimensionsForHooksEnabled,
				type.AngularDimensionsDisplayOption == RDBS.BendingDetailAngularDimensionsDisplayOptions.PrimaryAndExtremeBends,
				type.AngularDimensionsOffset * view.Scale,
				type.AngularDimensionTextPosition == RDBS.BendingDetailDimensionTextPosition.textAfterDimensionLine,
				type.AngularDimensionsMeasurementOptions == RDBS.BendingDetailAngularDimensionsMeasurementOptions.Interior,
				idxUnfolded, type.AngularDimensionsForCranksEnabled
				);

			TextUtils.ComputeAngularDimensions(allReinfSubElem, document, view.Id, bendingDetailsBarData, angularDimType, BendingDetailsUtils.GetVariesValue(document),
				false, shouldCreate3DDimension, showVaried, angularOptions,
				collector);
		}

		/// <summary>
		/// True only for RebarInSystem, which makes the caller consider just the tagged bar.
		/// </summary>
		private static Boolean IsRebarWithUniformBars(Element reinforcementElement)
		{
			if (reinforcementElement is RebarInSystem)
				return true;

			return false;
		}

		/// <summary>
		/// DEBUG ONLY: Iterates over bottom left, bottom right, top right, top left - with respect to the view's axes.
		/// </summary>
		private static IList<GeometryObject> GenerateViewScaleDependentBB(XYZ center, Double width, Double height, Double rotation, View view, ElementId graphicsStyle)
		{
			Transform transform = Transform.CreateRotation(view.ViewDirection, rotation);
			XYZ upDirection = transform.OfVector(view.UpDirection);
			XYZ rightDirection = transform.OfVector(view.RightDirection);

			Double halfWidth = view.Scale * 0.5 * width;
			Double halfHeight = view.Scale * 0.5 * height;

			// Compute points
			XYZ topLeft = center + rightDirection * -halfWidth + upDirection * halfHeight;
			XYZ topRight = center + rightDirection * halfWidth + upDirection * halfHeight;
			XYZ bottomRight = center + rightDirection * halfWidth + upDirection * -halfHeight;
			XYZ bottomLeft = center + rightDirection * -halfWidth + upDirection * -halfHeight;

			List<GeometryObject> result = new List<GeometryObject>(4);

			Line l1 = Line.CreateBound(topLeft, topRight);
			l1.SetGraphicsStyleId(graphicsStyle);

			result.Add(l1);

			Line l2 = Line.CreateBound(topRight, bottomRight);
			l2.SetGraphicsStyleId(graphicsStyle);

			result.Add(l2);

			Line l3 = Line.CreateBound(bottomRight, bottomLeft);
			l3.SetGraphicsStyleId(graphicsStyle);

			result.Add(l3);

			Line l4 = Line.CreateBound(bottomLeft, topLeft);
			l4.SetGraphicsStyleId(graphicsStyle);

			result.Add(l4);

			return result;
		}

		#endregion

	}
}
