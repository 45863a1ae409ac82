/*
 * Constrains a drag to a ray: origin and direction are kept in the collector's local frame and
 * mapped back through the current computed coordinate system whenever a constrained value is
 * requested.
 */
namespace BendingDetails.Utils;

using Autodesk.Revit.DB;
using ReinforcementUtilities;

public class RayOffsetConstraint : OffsetConstraintBase
{
    public RayOffsetConstraint(BendingDetailAnnotationGeometryCollector collector, ExternalGeometryId geometryId, ElementId targetId, XYZ origin, XYZ rayDirection)
        : base(collector, geometryId, targetId)
    {
        this.LocalOrigin = collector.ComputedCoordinateSystem.Inverse.OfPoint(origin);
        this.LocalRayDirection = collector.ComputedCoordinateSystem.Inverse.OfVector(rayDirection);
    }

    private XYZ LocalOrigin { get; set; }

    private XYZ LocalRayDirection { get; set; }

    protected override XYZ GetConstrainedOffset(XYZ offset)
    {
        if (offset == null
            || this.Collector == null
            || this.LocalRayDirection == null
            || this.LocalOrigin == null)
        {
            return
                XYZ.Zero;
        }
        var rayDirection = this.Collector.ComputedCoordinateSystem.OfVector(this.LocalRayDirection);
        var origin = this.Collector.ComputedCoordinateSystem.OfPoint(this.LocalOrigin);
        // Signed length of offset minus origin along the direction, true length only for a unit
        // direction; e.g. origin (0,0,0), direction (1,0,0), offset (3,4,0) gives 3 and returns
        // (3,0,0).
        var projectionLength = rayDirection.DotProduct(offset - origin);
        // Zero or negative lengths, behind the origin, clamp to the origin itself.
        if(MathUtils.isLessOrAlmostEqualThan(projectionLength, 0))
        {
            return origin;
        }
        return
            origin + projectionLength * rayDirection.Normalize();
    }
}
