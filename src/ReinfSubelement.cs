/*
 * Holds an immutable pair, an element id and an integer subelement key, both set once in the
 * constructor.
 */
using Autodesk.Revit.DB;

namespace BendingDetails
{
    internal class ReinfSubelement
    {
        public ReinfSubelement(ElementId elementId, int subelementKey)
        {
            ElementId = elementId;
            SubelementKey = subelementKey;
        }

        public ElementId ElementId { get; }
        public int SubelementKey { get; }
    }
}
