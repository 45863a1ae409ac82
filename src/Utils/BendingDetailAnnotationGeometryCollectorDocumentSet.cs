using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BendingDetails.Utils
{
    /// <summary>
    /// Collection of Annotation geometry collector instances
    /// </summary>
    public class BendingDetailAnnotationGeometryCollectorDocumentSet
    {
        /// <summary>
        /// Instances which implements line manipulation are not static, we have to build them at the runtime
        /// so it can create connections based on the document they're in
        /// </summary>
        Dictionary<ElementId, BendingDetailAnnotationGeometryCollector> AnnotationGeometryCollectors { get; set; } = new Dictionary<ElementId, BendingDetailAnnotationGeometryCollector>();

        /// <summary>
        /// The creation id is fixed here and cannot be changed from outside.
        /// </summary>
        public BendingDetailAnnotationGeometryCollectorDocumentSet(Guid documentCreationId)
        {
            DocumentCreationId = documentCreationId;
        }

        /// <summary>
        /// Id of initial document
        /// </summary>
        public Guid DocumentCreationId { get; private set; }

        /// <summary>
        /// When document is availlable anywhere we can initialize this object
        /// </summary>
        public BendingDetailAnnotationGeometryCollector GetOrCreateCollector(Document document,
                                                                             ElementId targetId)
        {
            // One collector per target element id; later calls return the stored one.
            if (!AnnotationGeometryCollectors.TryGetValue(targetId, out BendingDetailAnnotationGeometryCollector collector))
            {
                // The document is used only when the collector is first created; later calls
                // ignore it.
                collector = BendingDetailAnnotationGeometryCollector.CreateCollector(document, targetId);
                AnnotationGeometryCollectors.Add(targetId, collector);
            }

            return collector;
        }

        public void RemoveCollector(ElementId targetId)
        {
            // Removing an id that is not stored does nothing.
            AnnotationGeometryCollectors.Remove(targetId);
        }
    }
}
