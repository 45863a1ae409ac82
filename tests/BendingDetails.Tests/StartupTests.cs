/*
 * Starts the add-in host and checks that it registers the custom field and geometry augmentation
 * servers and three updaters (two triggered by rebar, one by links), and that shutdown unregisters
 * the updater whose id is built from the GUID below.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Xunit;

namespace BendingDetails.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Updater GUID combined with the add-in GUID to form the id whose registration is checked
        /// before and after shutdown.
        /// </summary>
        static readonly Guid BendingDetailUpdaterGuid = new Guid("69c641d9-c838-42bb-983f-d30b8d01d4bb");

        [Fact]
        public void StartupRegistersTheServersAndUpdatersAndShutdownUnregisters()
        {
            Host host = Host.Start();

            Assert.Equal(ExternalServices.BuiltInExternalServices.CustomFieldService, host.FieldServer.GetServiceId());
            Assert.Equal("Bending Detail", host.FieldServer.GetCustomFieldInformation().FieldName);
            Assert.Equal(ExternalServices.BuiltInExternalServices.GeometryAugmentationService, host.AugmentationServer.GetServiceId());

            // Only updaters belonging to this add-in are counted, found by matching the add-in
            // GUID.
            var updaters = UpdaterRegistry.GetRegisteredUpdaters().Where(u => u.GetUpdaterId().GetAddInId().GetGUID() == host.AddInGuid).ToList();
            Assert.Equal(3, updaters.Count);
            // Casts each trigger key to an ElementCategoryFilter and compares its category id.
            Func<IUpdater, BuiltInCategory, bool> triggeredBy = (updater, category) =>
                UpdaterRegistry.GetTriggers(updater.GetUpdaterId()).Any(t => ((ElementCategoryFilter)t.Key).CategoryId == new ElementId(category));
            Assert.Equal(2, updaters.Count(u => triggeredBy(u, BuiltInCategory.OST_Rebar)));
            Assert.Equal(1, updaters.Count(u => triggeredBy(u, BuiltInCategory.OST_RvtLinks)));

            var deleteUpdaterId = new UpdaterId(new AddInId(host.AddInGuid), BendingDetailUpdaterGuid);
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(deleteUpdaterId));
            // Shutdown must report success and remove the updater registration.
            Assert.Equal(ExternalDBApplicationResult.Succeeded, host.AddIn.OnShutdown(host.Application));
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(deleteUpdaterId));
        }
    }
}
