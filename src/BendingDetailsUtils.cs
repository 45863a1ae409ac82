/*
 * Geometry helpers for bending details: a test for an almost-closed bar centerline, the text shown
 * for multiple values, a null-tolerant concatenation, outline measurement in a given frame, and
 * the cell fit test that ComputeGraphics calls on each pass. The outline helpers move the passed
 * geometry objects into the frame and back, so they change those objects while running.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using System.Collections.Generic;

namespace BendingDetails
{
    public static class BendingDetailsUtils
    {
        // Determine if the provided reinforcement bar has an almost closed contour (start point of the bar and end point of the bar
        // are located within a small distance)
        public static bool HasAlmostClosedContour(this Element reinfElem, int subelementKey)
        {
            if (reinfElem == null)
            {
                return false;
            }
            IList<Curve> innerCrvs;
            innerCrvs = ReinfUtilitiesWrapper.GetTransformedCenterlineCurvesAtIndex(reinfElem, false, true,
                                ReinforcementUtilities.RVTReinforcementFilletingOptions.NoBendDetailArcs, MultiplanarOption.IncludeOnlyPlanarCurves, subelementKey);
            if (innerCrvs != null && innerCrvs.Count > 1)
            {
                XYZ pt1 = innerCrvs[0].GetEndPoint(0);
                XYZ pt2 = innerCrvs[innerCrvs.Count - 1].GetEndPoint(1);
                if ((pt1 - pt2).GetLength() < DebugUtils.GetClosedContourTolerance())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the custom value when the document's settings use a custom indicator, otherwise
        /// the standard value, and empty when there are no settings.
        /// </summary>
        internal static string GetVariesValue(Document doc)
        {
            string varies = string.Empty;
            MultipleValuesIndicationSettings m = MultipleValuesIndicationSettings.GetMultipleValuesIndicationSettings(doc);
            if (m != null)
            {
                if (m.Custom)
                {
                    varies = m.CustomValue;
                }
                else
                {
                    varies = m.Value;
                }
            }
            return varies;
        }

        /// <summary>
        /// A null side yields the other side unchanged, and two null sides yield null.
        /// </summary>
        internal static IEnumerable<T> ConcatWithNullGuard<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first == null)
            {
                return second;
            }
            else if (second == null)
            {
                return first;
            }

            return first.Concat(second);
        }

        /// <summary>
        /// Identity frames are measured directly. Otherwise every object is moved by the inverse
        /// frame, measured, then moved back by the frame itself, so the outline is expressed in the
        /// frame's local axes. The objects must be enumerable twice and yield the same instances
        /// both times.
        /// </summary>
        internal static Outline ComputeWorldOutline(
            Transform coordinateSystem,
            IEnumerable<GeometryObject> geometryObjects)
        {
            if (coordinateSystem.IsIdentity)
            {
                return geometryObjects.GetNodesOutline(null);
            }

            Transform inverseCoordinateSystem = coordinateSystem.Inverse;

            foreach (GeometryObject node in geometryObjects)
            {
                BendingDetailInternals.TransformGNode(inverseCoordinateSystem, node);
            }

            Outline ret = geometryObjects.GetNodesOutline(null);

            foreach (GeometryObject node in geometryObjects)
            {
                BendingDetailInternals.TransformGNode(coordinateSystem, node);
            }

            return ret;
        }

        /// <summary>
        /// Maps the two corners of the local outline back through the frame; a null outline or an
        /// identity frame returns the measured outline unchanged.
        /// </summary>
        internal static Outline ComputeTransformedOutline(
            Transform coordinateSystem,
            IEnumerable<GeometryObject> geometryObjects)
        {
            Outline outline = ComputeWorldOutline(coordinateSystem, geometryObjects);
            if (coordinateSystem.IsIdentity || outline == null)
            {
                return outline;
            }

            outline.MinimumPoint = coordinateSystem.OfPoint(outline.MinimumPoint);
            outline.MaximumPoint = coordinateSystem.OfPoint(outline.MaximumPoint);

            return outline;
        }

        /// <summary>
        /// Measures body and annotation graphics together in the given frame; when there is no
        /// outline, neither axis fits.
        /// </summary>
        internal static bool IsComputedGraphicsFittingIntoCell(
            double cellWidth,
            double cellHeight,
            Transform coordinateSystem,
            IList<GeometryObject> bodyGraphics,
            IList<GeometryObject> annotationGraphics,
            out Outline outline,
            out bool widthFits,
            out bool heightFits)
        {
            outline = ComputeWorldOutline(coordinateSystem, bodyGraphics.ConcatWithNullGuard(annotationGraphics));
            if (outline == null)
            {
                widthFits = false;
                heightFits = false;
                return false;
            }
            // The comparison is strict, so a drawing exactly as tall as the cell does not fit.
            heightFits = outline.getHeightInXY().isStrictlyLessThan(cellHeight);
            widthFits = outline.getWidthInXY().isStrictlyLessThan(cellWidth);
            if (!heightFits || !widthFits)
            {
                return false;
            }
            return true;
        }
    }
}
