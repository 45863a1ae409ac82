using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BendingDetails;
using BendingDetails.Utils;

namespace BendingDetails
{
  /// <summary>
  /// Implements the Bending Detail geometry updater. 
  /// This updater handles the realistic bending detail geometry updates.
  /// </summary>
  internal class BendingDetailGeometryUpdater : IUpdater
  {
    /// <summary>
    /// Compares tags by element id, so a tag reached through several modified ids is collected
    /// once.
    /// </summary>
    private class IndependentTagComparer : IEqualityComparer<IndependentTag>
    {
      public int Compare(IndependentTag x, IndependentTag y) {
        if (x == y)
          return 0;

        if (x is null || y is null)
          return -1;

        return x.Id < y.Id ? -1 : 1;
      }
      public bool Equals(IndependentTag x, IndependentTag y) => x?.Id == y?.Id;
      /// <summary>
      /// Requires a non-null tag, unlike Equals.
      /// </summary>
      public int GetHashCode(IndependentTag obj) => obj.Id.GetHashCode();

      public static IndependentTagComparer Comparer = new IndependentTagComparer();
    }

    private readonly AddInId AddinId;
    private readonly UpdaterId UpdaterId;

    /// <summary>
    /// Initialize the Bending Detail Updater members.
    /// </summary>
    public BendingDetailGeometryUpdater(AddInId id, out UpdaterId retUpdaterId)
    {
      AddinId = id;
      UpdaterId = new UpdaterId(AddinId, new Guid("76339BDB-88CA-430B-808F-DFE903879B98"));
      retUpdaterId = UpdaterId;
    }

    /// <summary>
    /// Gets all bending detail tags that should be considered for recalculation.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="modifiedElemIds">The modified elem ids.</param>
    /// <returns>The bending detail tags to recalculate.</returns>
    public static IList<IndependentTag> GetModifiableBendingDetails(Document document, params ElementId[] modifiedElemIds) {
      var result = new HashSet<IndependentTag>(IndependentTagComparer.Comparer);

      if (document is null || modifiedElemIds == null || !modifiedElemIds.Any())
        return new IndependentTag[] { };

      foreach (var id in modifiedElemIds) {
        var el = document.GetElement(id);
        if (RebarBendingDetail.IsBendingDetail(el)) {

          result.Add((IndependentTag)el);
        } else {
          foreach (var detail in ReinforcementUtilities.BendingDetailInternals.GetAssociatedBendingDetails(document, id)
            .Select((ElementId id) => {
              return document.GetElement(id);
            }).Where((Element elem) => {
              return RebarBendingDetail.IsBendingDetail(elem);
            }).Cast<IndependentTag>()) {
             
            result.Add(detail);
          }
        }
      }
      
      return result.ToArray();
    }

    /// <summary>
    /// Executes the specified data.
    /// </summary>
    /// <param name="data">The data.</param>
    public void Execute(UpdaterData data)
    {
      var document = data.GetDocument();
      var modifiedElemIds = data.GetModifiedElementIds();

      foreach (var indyTag in GetModifiableBendingDetails(document, modifiedElemIds.ToArray())) {
        // Tags whose centerline curves cannot be computed are skipped entirely.
        if (BendingDetailsGeometryAugmentationUtils.CanComputeCenterlineCurves(indyTag)) {
          var collector = BendingDetailGeometryAugmentationServer.GetOrCreateCollector(document, indyTag.Id);

          // Update collector for bending detail types
          var type = data.GetDocument().GetElement(indyTag.GetTypeId()) as RebarBendingDetailType;
          // Without a bending detail type, the collector keeps its previous realistic flag.
          if (type != null) {
            collector.IsRealisticBendingDetailType = type.DisplayMode == BendingDetailDisplayMode.Realistic;
          }

          // for non-realistic bending detail types
          // reset angle and offset
          if (!collector.IsRealisticBendingDetailType) {
            // Non-realistic details always have a zero head offset and angle. They are written
            // only when not already zero, so an unchanged tag is not modified again.
            if (!indyTag.GetTagHeadRelativeOffset().IsZeroLength() ||
                !MathUtils.AlmostEqual(indyTag.GetTagHeadRelativeAngle(), 0)) {
              indyTag.SetTagHeadRelativeAngle(0);
              indyTag.SetTagHeadRelativeOffset(XYZ.Zero);
            }
          }

          var reinfSubElement = BendingDetailsGeometryAugmentationUtils.CreateReinfSubelement(indyTag);

          var isTypeChanged = data.IsChangeTriggered(indyTag.Id, Element.GetChangeTypeElementType());
          var isHostChanged = indyTag.GetTaggedReferences().Any() &&
            data.IsChangeTriggered(indyTag.GetTaggedReferences().FirstOrDefault()?.ElementId,
              Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.REBAR_HOST_LINE_ORIGIN_ELEM)));
          
          // Cached transforms are reset when the tag type changed, when the host's line origin
          // element parameter changed, or when the segment count (hooks suppressed) differs from
          // the collector's cached count.
          bool needsTransformReset = (isTypeChanged ||
                                      (collector.SegmentCountWithoutHooks != BendingDetailsGeometryAugmentationUtils.ComputeNumberOfSegments(reinfSubElement, indyTag, suppressHooks: true)))
                                      || isHostChanged;
          if (needsTransformReset) {
            // Number of segments changed for that realistic bending detail, internal cached transforms needs to be reset
            ReinforcementUtilities.BendingDetailInternals.ResetAllAugmentedGeometryTransforms(indyTag,
              BendingDetailGeometryAugmentationServer.ServerId);

            // Update the tag position
            ReinforcementUtilities.BendingDetailInternals.UpdateTagPositionForRealisticBendingDetail(indyTag.Id,
              indyTag.OwnerViewId, document);
          }

          bool hostWasModified = indyTag.GetTaggedReferences().Any() &&
              data.IsChangeTriggered(indyTag.GetTaggedReferences().FirstOrDefault()?.ElementId,
              Element.GetChangeTypeGeometry());
          // Captured before UpdateCoordinateSystem runs below, so the old-to-new rotation can be
          // built further down.
          var previousCoordinateSystem = collector.CoordinateSystemInRevit;
          if (hostWasModified || isTypeChanged) {
            if (collector.IsRealisticBendingDetailType) {
              var refs = indyTag.GetTaggedReferences();
              // A realistic bending detail keeps only its first tagged reference.
              if (refs.Count() > 1) {
                indyTag.RemoveReferences(refs.Skip(1).ToArray());
              }
              ReinforcementUtilities.BendingDetailInternals.ResetLeaderOptionsForRealisticBendingDetail(indyTag);
            }
          }
          // Handle tag change to show extra span lines
          else if (collector.IsRealisticBendingDetailType &&
              (data.IsChangeTriggered(indyTag.Id, Element.GetChangeTypeParameter(indyTag.get_Parameter(BuiltInParameter.TAG_IS_DISPLAY_BENDING_LINE))) ||
               (data.IsChangeTriggered(indyTag.Id, Element.GetChangeTypeParameter(indyTag.get_Parameter(BuiltInParameter.TAG_RELATIVE_LEADER_OFFSET_PARAM))) || data.IsChangeTriggered(indyTag.OwnerViewId, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.OWNER_VIEW)))))) {
              ReinforcementUtilities.BendingDetailInternals.UpdateTagPositionForRealisticBendingDetail(indyTag.Id, indyTag.OwnerViewId, document);
          }

          // Handle tag change to display host id or tag content has changed
          if (data.IsChangeTriggered(indyTag.Id, Element.GetChangeTypeAny()) || 
              data.IsChangeTriggered(indyTag.OwnerViewId, Element.GetChangeTypeAny()))
          {
            // Sync realistic bending detail geometry with the current document state
            collector.SyncWithRevitData(document);
            // Runs after the sync so the coordinate system reflects the synced geometry. The
            // offset constraints then use the updated system.
            collector.UpdateCoordinateSystem(document);
            // Recalculate realistic bending detail dimension lines positions
            foreach (var constraint in collector.GetOffsetConstraints()) {
              constraint.Execute(document);
            }
            // recalculate bend tag position if it is at default position, it should always stay at default position.
            if (indyTag.HasDefaultTagPosition()) {
              ReinforcementUtilities.BendingDetailInternals.UpdateTagPositionForRealisticBendingDetail(indyTag.Id, indyTag.OwnerViewId, document);
            }
          }
          
          bool isTagTypeSelected = type != null && type.TagTypeId != ElementId.InvalidElementId;
          bool headOptionChangedIfTagApplied = isTagTypeSelected && collector.IsRealisticBendingDetailType && indyTag.HeadAlignmentOption == TagHeadAlignment.Free;
          bool handleBarRepresentationChange = false;

          // If it is realistic bending and it has 3D representation for 3D shapes
          if (isTagTypeSelected && collector.IsRealisticBendingDetailType && type != null && type.RepresentaionOf3DShapes == BendingDetailFor3DShapesOptions.Represent3DShape) {
            // Check if there if the rebar that coordinate system refers to is 3D rebar or not.
            var hostElement = document.GetElement(reinfSubElement.ElementId);
            if (hostElement != null && RebarUtils.Is3DReinforcement(hostElement, reinfSubElement.SubelementKey, true)) {
              // If the host rebar changes from free form to 3D rebar, and vice versa
              // Then we need to change the offset of tag to cover 3D rebar correctly.
              handleBarRepresentationChange = true;
            }
          }

          // && binds tighter than ||, so this reads (!isHostChanged && hostWasModified) ||
          // headOptionChangedIfTagApplied || handleBarRepresentationChange. A host line origin
          // change is left to the transform reset above.
          if (collector.IsRealisticBendingDetailType &&
              (!isHostChanged && hostWasModified || headOptionChangedIfTagApplied || handleBarRepresentationChange)) {
            // If the tag is already at default position, the position is calculated from the
            // new geometry augmentation transform that has been reapplied already
            if (indyTag.HasDefaultTagPosition()) {
              ReinforcementUtilities.BendingDetailInternals.UpdateTagPositionForRealisticBendingDetail(indyTag.Id, indyTag.OwnerViewId, document);
            }
            else if (previousCoordinateSystem is not null) {
              // If the tag is not at default position, move the relative offset to match previous
              // and current coordinate system.
              var relativeOffset = indyTag.GetTagHeadRelativeOffset();
              // Maps the previous coordinate system onto the current one.
              var rotationTransform = collector.CoordinateSystemInRevit * previousCoordinateSystem.Inverse;
              if (document.GetElement(indyTag.OwnerViewId) is View viewForTag) {
                // Angle between the view's right direction and its rotated image, measured about
                // the view direction.
                double newRelativeAngle = MathUtils.VecAngle(viewForTag.RightDirection, rotationTransform.OfVector(viewForTag.RightDirection), viewForTag.ViewDirection);

                if (headOptionChangedIfTagApplied || handleBarRepresentationChange) {
                  switch (indyTag.GetHeadPositionOption()) {
                    case TagHeadPositionOptions.AlwaysHorizontal:
                    case TagHeadPositionOptions.UseBendingLine:
                      // With a rotation angle of 0, horizontal-style options get a head angle of
                      // PI/2 and the others get 0. In this branch the offset is rotated back by
                      // the inverse transform.
                      indyTag.SetTagHeadRelativeAngle(Math.PI / 2 - indyTag.RotationAngle);
                      break;
                    case TagHeadPositionOptions.AlwaysVertical:
                    case TagHeadPositionOptions.UseHostPlane:
                    case TagHeadPositionOptions.UseUserPlane:
                    default:
                      indyTag.SetTagHeadRelativeAngle(-indyTag.RotationAngle);
                      break;
                  }
                  indyTag.SetTagHeadRelativeOffset(rotationTransform.Inverse.OfVector(relativeOffset));
                }
                else {
                  // Otherwise the head keeps its position relative to the bar: the rotation is
                  // added to the angle and applied to the offset.
                  indyTag.SetTagHeadRelativeAngle(indyTag.GetTagHeadRelativeAngle() + newRelativeAngle);
                  indyTag.SetTagHeadRelativeOffset(rotationTransform.OfVector(relativeOffset));
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the updater name.
    /// </summary>
    /// <returns>The updater name.</returns>
    public string GetUpdaterName()
    {
      return "Bending Detail geometry updater";
    }

    /// <summary>
    /// Gets the updater for BendingDetailUpdater.
    /// </summary>
    /// <returns>The updater identifier.</returns>
    public UpdaterId GetUpdaterId()
    {
      return UpdaterId;
    }

    /// <summary>
    /// Gets the priority for BendingDetailUpdater.
    /// </summary>
    /// <returns>The updaters change priority.</returns>
    public ChangePriority GetChangePriority()
    {
      return ChangePriority.FabricationPart;
    }

    /// <summary>
    /// Gets the additional information for BendingDetailUpdater.
    /// </summary>
    /// <returns>A string indicating the updaters additional information.</returns>
    public string GetAdditionalInformation()
    {
      return string.Empty;
    }
  }
}
