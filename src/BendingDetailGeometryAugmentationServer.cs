using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Properties;
using BendingDetails.Utils;

namespace BendingDetails
{
  /// <summary>
  /// Supplies the augmented geometry of bending detail tags. It also keeps one static set of
  /// annotation geometry collectors per document.
  /// </summary>
  internal class BendingDetailGeometryAugmentationServer : IGeometryAugmentationServer, IExternalServer
  {
    /// <summary>
    /// The external geometry tag of the body
    /// </summary>
    public static readonly ExternalGeometryId BodyExternalTag = new ExternalGeometryId("0");

    /// <summary>
    /// The external geometry tag of the first segment label dimensions.
    /// </summary>
    public static readonly int SegmentLabelsExternalTagMin = 1;

    /// <summary>
    /// The maximal tag of the segment labels.
    /// Technically we never would go even close to this but still we leave this much space
    /// to avoid conflicts with angular dimensions.
    /// </summary>
    public static readonly int SegmentLabelsExternalTagMax = SegmentLabelsExternalTagMin + 1000;

    /// <summary>
    /// The minimum external tag of the angular dimensions in the realistic bending detail.
    /// </summary>
    public static readonly int AngularDimsExternalTagMin = SegmentLabelsExternalTagMax + 1;

    /// <summary>
    /// The maximal external tag of the angular dimensions.
    /// </summary>
    public static readonly int AngularDimsExternalTagMax = AngularDimsExternalTagMin + 1000;

    /// <summary>
    /// The minimum external tag of the diameter dimensions in the realistic bending detail.
    /// </summary>
    public static readonly int DiameterDimsExternalTagMin = AngularDimsExternalTagMax + 1;

    /// <summary>
    /// The maximal external tag of the diameter dimensions.
    /// </summary>
    public static readonly int DiameterDimsExternalTagMax = DiameterDimsExternalTagMin + 1000;

    /// <summary>
    /// The GeometryAugmentationServer id.
    /// </summary>
    public static readonly Guid ServerId = new Guid("52391E2B-B85F-4D2F-94E0-7CACA94CB6AD");

    /// <summary>
    /// The vendor id.
    /// </summary>
    private static readonly string VendorId = "ADSK";

    public Guid GetServerId() => GetLocalServerId();

    ExternalServiceId IExternalServer.GetServiceId() => ExternalServices.BuiltInExternalServices.GeometryAugmentationService;

    public string GetName() => Resources.string_Bending_Detail_name;

    public string GetVendorId() => VendorId;

    public string GetDescription() => Resources.string_external_server_bend_description;

    private static Guid GetLocalServerId()
    {
      return ServerId;
    }

    ExternallyTaggedNonBReps IGeometryAugmentationServer.AugmentGeometry(Document document, ElementId viewId, ElementId target)
    {
      var result = new ExternallyTaggedNonBReps();
      if (document is null)
        return result;

      // Only IndependentTag targets produce geometry; anything else gets an empty result.
      if (!(document.GetElement(target) is IndependentTag tag))
        return result;

      return BendingDetailsGeometryAugmentationUtils.ComputeBendingDetailGeometry(tag);
    }

    IList<ForgeTypeId> IGeometryAugmentationServer.GetExtraSpecTypeDependencies(Document document, ElementId target)
    {
      if (document is null)
        return new List<ForgeTypeId>();

      if (!(document.GetElement(target) is IndependentTag tag))
        return new List<ForgeTypeId>();

      var subElements = BendingDetailsGeometryAugmentationUtils.createReinforcementSubElements(tag);
      return RebarUtils.getSpecTypeIdsFromRebarShapes(document, subElements);
    }

    IList<ElementId> IGeometryAugmentationServer.GetExtraAppearanceDependencies(Document document, ElementId target)
    {
      if (document is null)
        return Array.Empty<ElementId>();

      var el = document.GetElement(target);
      if (el is null)
        return Array.Empty<ElementId>();

      // The bending detail type and every type it refers to are appearance dependencies, so
      // changing any of them affects the tag's appearance.
      var type = document.GetElement(el.GetTypeId()) as RebarBendingDetailType;
      if (type is null)
        return Array.Empty<ElementId>();
      return new List<ElementId>()
      {
        type.Id,
        type.SegmentLengthDimensionTypeId,
        type.AngularDimensionTypeId,
        type.DiameterDimensionTypeId,
        type.RadialDimensionTypeId,
        type.TagTypeId,
      };

    }

    bool IGeometryAugmentationServer.ValidateElement(Document document, ElementId target)
    {
      if (document is null)
        return false;

      if (target == ElementId.InvalidElementId)
        return false;

      var el = document.GetElement(target);
      if (el is not IndependentTag)
        return false;

      return true;
    }

    /// <summary>
    /// Inclusive at both ends, unlike Enumerable.Range.
    /// </summary>
    static IEnumerable<int> GetRange(int start, int end) {
      for (int i = start; i <= end; i++)
        yield return (i);
    }

    IList<ExternalGeometryId> IGeometryAugmentationServer.GetAllUsableReferences(Document document, ElementId target)
    {
      // Enumerable.Range takes a count, not an end. Range(1, 1001) yields 1..1001, the same as the
      // inclusive segment label range only because the minimum is 1. The three ranges 1..1001,
      // 1002..2002 and 2003..3003 are disjoint, giving 3003 ids plus the body tag "0".
      var tagIds = System.Linq.Enumerable.Range(SegmentLabelsExternalTagMin, SegmentLabelsExternalTagMax)
        .Concat(GetRange(AngularDimsExternalTagMin, AngularDimsExternalTagMax))
        .Concat(GetRange(DiameterDimsExternalTagMin, DiameterDimsExternalTagMax))
        .Distinct().Select(i => new ExternalGeometryId(i.ToString()));
      return tagIds.Append(BodyExternalTag).ToArray();
    }

    /// <summary>
    /// Returns the list of tag ids of the symbols in the bending detail.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="target">The element id of the bending detail.</param>
    public IList<ExternalGeometryId> GetMovableReferences(Document document, ElementId target)
    {
      // Same ids as the usable references but without the body tag, so only labels and dimensions
      // can be moved.
      var movableTags = System.Linq.Enumerable.Range(SegmentLabelsExternalTagMin, SegmentLabelsExternalTagMax)
        .Concat(GetRange(AngularDimsExternalTagMin, AngularDimsExternalTagMax))
        .Concat(GetRange(DiameterDimsExternalTagMin, DiameterDimsExternalTagMax))
        .Distinct().Select(i => new ExternalGeometryId(i.ToString()));
      return movableTags.ToArray();

    }

    /// <summary>
    /// Gets or creates the collector from a given bending detail.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="targetId">The bending detail id.</param>
    public static BendingDetailAnnotationGeometryCollector GetOrCreateCollector(Document document, ElementId targetId) {

      if (document is null || targetId == null)
        return null;

      if (targetId == ElementId.InvalidElementId)
        return null;

      // Sets are keyed by the document's CreationGUID and created on first use, so a collector can
      // be requested before AddCollectorSet ran.
      if (!CollectorSets.TryGetValue(document.CreationGUID, out var set)) {
        CollectorSets.Add(document.CreationGUID, set = new BendingDetailAnnotationGeometryCollectorDocumentSet(document.CreationGUID));
      }

      return set.GetOrCreateCollector(document, targetId);
    }

    /// <summary>
    /// Removes the collector for the given id.
    /// </summary>
    public static void RemoveCollector(Document document, ElementId targetId) {
      if (document is null || targetId == null || targetId == ElementId.InvalidElementId)
        return;

      if (!CollectorSets.TryGetValue(document.CreationGUID, out var set)) {
        return;
      }

      set.RemoveCollector(targetId);
    }

    public static void AddCollectorSet(Document document) {
      if (document is null)
        return;

      if (CollectorSets.ContainsKey(document.CreationGUID))
        return;

      CollectorSets.Add(document.CreationGUID, new BendingDetailAnnotationGeometryCollectorDocumentSet(document.CreationGUID));
    }

    public static void RemoveCollectorSet(Document document) {
      if (document is null)
        return;

      // Removing a document that has no set leaves the dictionary unchanged.
      CollectorSets.Remove(document.CreationGUID);
    }

    public Transform GetCoordinateSystem(Document document, ElementId target)
    {
      return BendingDetailsGeometryAugmentationUtils.ComputeGeomeotryAugmentationCoordinateSystem(document.GetElement(target) as IndependentTag);
    }


    /// <summary>
    /// Static, so it is shared by every server instance. A document's collectors stay until
    /// RemoveCollectorSet is called for it.
    /// </summary>
    static Dictionary<Guid, BendingDetailAnnotationGeometryCollectorDocumentSet> CollectorSets = new Dictionary<Guid, BendingDetailAnnotationGeometryCollectorDocumentSet>();

    public void GetMoveConstraints(Document document, ElementId viewId, ElementId targetId,
      ExternalGeometryId geometryId, MoveConstraintSettings moveConstraintSettings) {
      if (document is null || viewId == null || targetId == null || geometryId is null || moveConstraintSettings == null)
        return;

      var collector = GetOrCreateCollector(document, targetId);
      var constraintDirection = collector.GetMoveDirection(geometryId);

      // A null direction leaves the move unconstrained.
      if (constraintDirection != null) {
        moveConstraintSettings.SetLineDir(constraintDirection, LineConstraintOptions.MOVE_ALONG_GIVEN_DIR);
      }
    }
  }
}
