using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;
using BendingDetails.Properties;
using System;

namespace BendingDetails
{
  /// <summary>
  /// Implements the Bending Detail updater. This updater deletes bending detail if the host rebar gets deleted.
  /// </summary>
  internal class BendingDetailUpdater : IUpdater
  {
    private readonly AddInId AddinId;
    private readonly UpdaterId UpdaterId;
    
    /// <summary>
    /// Initialize the Bending Detail Updater members.
    /// </summary>
    public BendingDetailUpdater(AddInId id, out UpdaterId retUpdaterId)
    {
      AddinId = id;
      // The GUID is fixed so the updater id stays the same between sessions. The caller gets it
      // through the out parameter to register triggers.
      UpdaterId = new UpdaterId(AddinId, new Guid("69c641d9-c838-42bb-983f-d30b8d01d4bb"));
      retUpdaterId = UpdaterId;
    }

    /// <summary>
    /// Callback function for the updater. It ensures that whenever Rebar is getting deleted,
    /// bending detail will also get deleted
    /// </summary>
    /// <param name="data">handle to container holding information about what in document has been modified.</param>
    void IUpdater.Execute(UpdaterData data)
    {
      var document = data.GetDocument();
      var modifiedElemIds = data.GetModifiedElementIds();
      var idPairsToConsider = new List<KeyValuePair<ElementId, ElementId>>();

      // Get the pairs of ids that describes the host - bending detail pairs to check.
      foreach (var detail in new FilteredElementCollector(document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()) {
        // The collector returns every IndependentTag in the document, so only bending details go
        // on.
        if (detail != null && RebarBendingDetail.IsBendingDetail(detail)) {
          bool isRealisticDetail = RebarBendingDetail.IsRealisticBendingDetail(detail);
          foreach (var hostId in detail.GetTaggedLocalElementIds()) {
            // Realistic details on free-form rebar are checked on every run, whether or not the
            // host changed. All other pairs are checked only when the host is among the modified
            // ids.
            if (isRealisticDetail && document.GetElement(hostId) is Autodesk.Revit.DB.Structure.Rebar rebar
              && rebar.IsRebarFreeForm()) {
              idPairsToConsider.Add(new KeyValuePair<ElementId, ElementId>(hostId, detail.Id));
            }
            else {
              // for non-realistics bending details, having the host rebar only creates warnings if it is modifed, not deleted.
              if (modifiedElemIds.Contains(hostId)) {
                idPairsToConsider.Add(new KeyValuePair<ElementId, ElementId>(hostId, detail.Id));
              }
            }
          }
        }
      }

      var elementIdsToBeRemoved = new List<ElementId>();
      foreach (var idPair in idPairsToConsider) {

        // for realistic bending details, the host rebar needs to be a FreeFormBent.
        // Validate that the hostId is a rebar and if it needs validation.
        var rebar = document.GetElement(idPair.Key) as Autodesk.Revit.DB.Structure.Rebar;
        // Only free-form rebar that is not a FreeFormBent element leads to removal. A host that no
        // longer resolves to a Rebar, such as a deleted host, is skipped here.
        if (rebar != null && rebar.IsRebarFreeForm() && !RebarUtils.IsFreeFormBentElement(rebar)) {
          var tag = document.GetElement(idPair.Value) as IndependentTag;
          // Schematic bending details stay even on such rebar. A detail id that no longer resolves
          // to an IndependentTag is still queued for deletion.
          if (tag is null || !RebarBendingDetail.IsSchematicBendingDetail(tag)) {
            elementIdsToBeRemoved.Add(idPair.Value); // FreeForm has not any representation in the project - remove the Bending Detail
          }
        }
      }

      // An empty list posts no failure and deletes nothing.
      if (elementIdsToBeRemoved.Count == 0) {
        return;
      }
      // create a failure to report it to the user.
      var failure = new FailureMessage(BuiltInFailures.RebarBendingDetailFailures.RemoveBendingDetailWithInvalidRebarElement);
      // The failure marks the detail ids being deleted, not the rebar hosts.
      failure.SetFailingElements(elementIdsToBeRemoved);
      document.PostFailure(failure);
      document.Delete(elementIdsToBeRemoved);
    }

    /// <summary>
    /// This function returns a string that describes the functionality of BendingDetailUpdater.
    /// </summary>
    /// <returns>String to describe the functionality of updater</returns>
    public string GetAdditionalInformation()
    {
      return Resources.string_Bending_Detail_updater_GetAdditionalInformation;
    }

    /// <summary>
    /// Gets the priority for BendingDetailUpdater.
    /// </summary>
    /// <returns>The updater ChangePriority.</returns>
    public ChangePriority GetChangePriority()
    {
      return ChangePriority.FabricationPart;
    }

    /// <summary>
    /// Gets the updater Id for BendingDetailUpdater.
    /// </summary>
    /// <returns>The updater Id.</returns>
    UpdaterId IUpdater.GetUpdaterId()
    {
      return UpdaterId;
    }

    /// <summary>
    /// Gets the updater name.
    /// </summary>
    /// <returns>The updater name.</returns>
    public string GetUpdaterName()
    {
      return Resources.string_Bending_Detail_updater_Name;
    }
  }
}
