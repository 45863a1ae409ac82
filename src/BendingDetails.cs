/*
 * Registers the bending detail add-in with Revit's database application. At startup it hooks
 * document events, adds the schedule field server and the geometry augmentation server to their
 * services when those services exist, and registers three updaters with their triggers. Creating
 * or opening a document adds a collector set on the augmentation server, closing one removes the
 * set, and deleting elements removes their collectors, so the server's per-document data follows
 * each document's lifetime. Shutdown unregisters only the updater whose id is kept in a field.
 */
using System.Linq;
using BendingDetailsScheduleProperties;
using ReinforcementUtilities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.ApplicationServices;


namespace BendingDetails
{
    public class BendingDetails: IExternalDBApplication
    {
        /// <summary>
        /// Both server instances are created once per application and are the same objects that
        /// OnStartup adds to the services.
        /// </summary>
        readonly BendDetailScheduleFieldServer m_BBDScheduleServer = new BendDetailScheduleFieldServer();
        readonly BendingDetailGeometryAugmentationServer m_BBDGeometryAugmentationServer = new BendingDetailGeometryAugmentationServer();

        private BendingDetailUpdater m_DeleteBBDUpdater;
        /// <summary>
        /// Filled in through the updater constructor's out parameter, and kept so that OnShutdown
        /// can unregister that updater.
        /// </summary>
        private UpdaterId m_DeleteBBDUpdaterId;
        /// <summary>
        /// The geometry updater's id is held only in a local variable inside OnStartup.
        /// </summary>
        private BendingDetailGeometryUpdater m_BendingDetailGeometryUpdater;
        public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            // The geometry updater, the transform reset updater and the event handlers are left in
            // place here.
            UpdaterRegistry.UnregisterUpdater(m_DeleteBBDUpdaterId);
            return ExternalDBApplicationResult.Succeeded;
        }

        public ExternalDBApplicationResult OnStartup(ControlledApplication application)
        {
            // Event handlers are attached before anything else, so collector sets are managed for
            // every document opened or created after startup.
            application.DocumentCreated += Application_DocumentCreated;
            application.DocumentOpened += Application_DocumentOpened;
            application.DocumentClosing += Application_DocumentClosing;
            application.DocumentChanged += Application_DocumentChanged;

            ExternalService customFieldService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CustomFieldService);
            // If the service is not found, the server is not added and startup still reports
            // success.
            if (customFieldService != null)
                customFieldService.AddServer(m_BBDScheduleServer);

            ExternalService geometryAugmentationService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.GeometryAugmentationService);
            if (geometryAugmentationService != null)
                geometryAugmentationService.AddServer(m_BBDGeometryAugmentationServer);

            // Register updaters
            m_DeleteBBDUpdater = new BendingDetailUpdater(application.ActiveAddInId, out m_DeleteBBDUpdaterId);
            UpdaterRegistry.RegisterUpdater(m_DeleteBBDUpdater);

            // Attach "rebar deletion" update method to Rebar and Rebar shape elements
            ElementCategoryFilter forRebarFilter = new ElementCategoryFilter(BuiltInCategory.OST_Rebar);
            // The delete updater fires on any change to rebar, but on rebar shapes only when their
            // element type changes.
            UpdaterRegistry.AddTrigger(m_DeleteBBDUpdaterId, forRebarFilter, Element.GetChangeTypeAny());
            ElementCategoryFilter forRebarShapeFilter = new ElementCategoryFilter(BuiltInCategory.OST_RebarShape);
            UpdaterRegistry.AddTrigger(m_DeleteBBDUpdaterId, forRebarShapeFilter, Element.GetChangeTypeElementType());

            // The geometry updater fires when rebar geometry or leader length changes, when rebar
            // shapes change (hook orientation parameters included), when dimensions change
            // (segment dimension flag included), and on any change to rebar tags.
            m_BendingDetailGeometryUpdater = new BendingDetailGeometryUpdater(application.ActiveAddInId, out UpdaterId updaterId);
            UpdaterRegistry.RegisterUpdater(m_BendingDetailGeometryUpdater);

            UpdaterRegistry.AddTrigger(updaterId, forRebarFilter, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.REBAR_PARAM_LEADER_LENGTH)));
            UpdaterRegistry.AddTrigger(updaterId, forRebarFilter, Element.GetChangeTypeGeometry());
            UpdaterRegistry.AddTrigger(updaterId, forRebarShapeFilter, Element.GetChangeTypeElementType());
            UpdaterRegistry.AddTrigger(updaterId, forRebarShapeFilter, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.REBAR_SHAPE_HOOK_ORIENT_PERPENDICULAR)));
            UpdaterRegistry.AddTrigger(updaterId, forRebarShapeFilter, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.REBAR_SHAPE_HOOK_ORIENT_PARALLEL)));
            UpdaterRegistry.AddTrigger(updaterId, forRebarShapeFilter, Element.GetChangeTypeAny());
            ElementCategoryFilter forSegDimScheduleFilter = new ElementCategoryFilter(BuiltInCategory.OST_RevitDimensions);
            UpdaterRegistry.AddTrigger(updaterId, forSegDimScheduleFilter, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.DIM_IS_REINFORCING_SEGMENT_DIMENSION)));
            UpdaterRegistry.AddTrigger(updaterId, forSegDimScheduleFilter, Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(updaterId, new ElementCategoryFilter(BuiltInCategory.OST_RebarTags), Element.GetChangeTypeAny());
            // The third updater fires on any change to Revit link instances.
            ResetAugmentedGeometryTransformsUpdater resetAugmentedGeometryTransformsUpdater = new ResetAugmentedGeometryTransformsUpdater(application.ActiveAddInId, out UpdaterId resetTransformsUpdaterId);
            UpdaterRegistry.RegisterUpdater(resetAugmentedGeometryTransformsUpdater);
            UpdaterRegistry.AddTrigger(resetTransformsUpdaterId, new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks), Element.GetChangeTypeAny());
            return ExternalDBApplicationResult.Succeeded;
        }

        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (e != null)
            {
                // For each deleted id, the collector registered under it in the changed document
                // is removed.
                if (e.GetDeletedElementIds().Any())
                {
                    // if an element was deleted, remove its collector from augmentedGeometryCollectorsByElement
                    foreach (ElementId elementId in e.GetDeletedElementIds())
                    {
                        BendingDetailGeometryAugmentationServer.RemoveCollector(e.GetDocument(), elementId);
                    }
                }
            }
        }

        private void Application_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            if (e != null)
            {
                // Drops the whole collector set of the document that is closing.
                BendingDetailGeometryAugmentationServer.RemoveCollectorSet(e.Document);
            }
        }

        private void Application_DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            if (e != null)
            {
                // Each opened document gets its own collector set, the same as documents created
                // below.
                BendingDetailGeometryAugmentationServer.AddCollectorSet(e.Document);
            }
        }

        private void Application_DocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            if (e != null)
            {
                BendingDetailGeometryAugmentationServer.AddCollectorSet(e.Document);
            }
        }
    }
}
