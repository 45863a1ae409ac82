/*
 * Decides whether a reinforcement bar counts as 3D and builds the curves that draw a bar's body
 * from its centerlines. Is3DReinforcement first asks the reinforcement wrapper whether the bar at
 * the given subelement key bends in one plane, and only a planar bar goes on to the shape's
 * multiplanar definition. GetFullGeometryForCenterlinesForView either restyles copies of the
 * centerlines, or offsets them half a bar diameter to each side and closes both ends with cap
 * lines.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

namespace BendingDetails
{
    /// <summary>
    /// Reinforcement queries shared by the schedule field and the bending details.
    /// </summary>
    internal static class ReinforcementUtils
    {
        /// <summary>
        /// A bar is 3D when its curves do not lie in one plane, or, if asked, when its shape is multiplanar.
        /// </summary>
        internal static bool Is3DReinforcement(Element reinforcementElement, int subelementKey, bool considerMultiplanarBarsAs3D)
        {
            // A null element counts as not 3D rather than throwing.
            if (reinforcementElement == null)
                return false;

            // Only the planarity flag is used here; the normal returned with it is discarded.
            var (planar, _) = ReinfUtilitiesWrapper.GetBarBendingPlaneNormalAtIndex(reinforcementElement, subelementKey);
            if (!planar)
                return true;

            if (!considerMultiplanarBarsAs3D)
                return false;

            // The cast gives null when the id does not resolve to a RebarShape, and the
            // null-conditional below then returns false.
            var shape = reinforcementElement.Document.GetElement(ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(reinforcementElement, subelementKey)) as RebarShape;
            return shape?.GetMultiplanarDefinition() != null;
        }

        /// <summary>
        /// The bar's body drawn from its centerlines: the centerlines themselves, or, in detail, the two edges of the bar and its ends.
        /// </summary>
        internal static GeometryObject[] GetFullGeometryForCenterlinesForView(IList<Curve> centerlines, View view, Element reinforcementElement, int subelementKey,
            ElementId bodyGraphicsStyleId, ElementId hiddenGraphicsStyleId, bool onlyVisibleParts, bool detailed)
        {
            // Empty or null input gives an empty array, never null.
            if (centerlines == null || centerlines.Count == 0)
                return new GeometryObject[0];

            if (!detailed)
            {
                return centerlines.Select(curve =>
                {
                    // Each curve is cloned so that setting the style does not change the caller's
                    // curves.
                    Curve copy = curve.Clone();
                    copy.SetGraphicsStyleId(bodyGraphicsStyleId);
                    return (GeometryObject)copy;
                }).ToArray();
            }

            double halfDiameter = RebarUtils.GetBarDiameter(reinforcementElement) / 2.0;
            // The view direction is the fallback normal, kept when no arc and no pair of
            // non-parallel lines fixes the bar's plane, such as for a single straight bar.
            XYZ planeNormal = view.ViewDirection;
            Line firstLine = centerlines.OfType<Line>().FirstOrDefault();
            foreach (Curve curve in centerlines)
            {
                // For a line, the cross product with the first line is zero for that line itself
                // and for parallel ones, so the search goes on. For an L bar with lines along X
                // and then Y, it stops at Z.
                XYZ normal = curve is Arc arc ? arc.Normal : firstLine != null && curve is Line line ? firstLine.Direction.CrossProduct(line.Direction) : XYZ.Zero;
                if (!normal.IsZeroLength())
                {
                    planeNormal = normal.Normalize();
                    break;
                }
            }

            var edges = new List<GeometryObject>();
            IList<Curve>[] sides = { new List<Curve>(), new List<Curve>() };
            foreach (Curve curve in centerlines)
            {
                // Arcs are offset in their own plane, and lines in the common plane found above.
                XYZ normal = curve is Arc arc ? arc.Normal : planeNormal;
                for (int side = 0; side < 2; side++)
                {
                    // A centerline whose offset fails is left out of that side only, so the two
                    // sides can differ in length.
                    try
                    {
                        Curve edge = curve.CreateOffset(side == 0 ? halfDiameter : -halfDiameter, normal);
                        edge.SetGraphicsStyleId(bodyGraphicsStyleId);
                        sides[side].Add(edge);
                        edges.Add(edge);
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                    }
                }
            }

            // Caps join the start points of both sides' first edges and the end points of their
            // last edges, and are drawn only when both sides have at least one edge.
            for (int end = 0; end < 2 && sides[0].Count > 0 && sides[1].Count > 0; end++)
            {
                XYZ p0 = end == 0 ? sides[0].First().GetEndPoint(0) : sides[0].Last().GetEndPoint(1);
                XYZ p1 = end == 0 ? sides[1].First().GetEndPoint(0) : sides[1].Last().GetEndPoint(1);
                // When no cap line comes back, the end is left open.
                Line cap = MathUtils.CreateSafeBoundLine(p0, p1);
                if (cap != null)
                {
                    cap.SetGraphicsStyleId(bodyGraphicsStyleId);
                    edges.Add(cap);
                }
            }

            return edges.ToArray();
        }
    }
}
