/*
 * Keeps a dragged annotation on an arc: the constructor stores the arc and start point in the
 * local frame of the collector's computed coordinate system, and each request maps them back
 * through the current system, moves the start by the offset and snaps it onto the arc.
 */
namespace BendingDetails.Utils;

using Autodesk.Revit.DB;
using ReinforcementUtilities;
using System.Linq;

public class RadialOffsetConstraint : OffsetConstraintBase
{

    public RadialOffsetConstraint(BendingDetailAnnotationGeometryCollector collector, ExternalGeometryId geometryId, ElementId targetId, Arc path, XYZ originalPt)
        : base(collector, geometryId, targetId)
    {
        // Stored locally so that later changes to ComputedCoordinateSystem carry the arc along.
        this.LocalPath = path
            .CreateTransformed(collector.ComputedCoordinateSystem.Inverse) as Arc;
        this.LocalOriginalPoint = collector.ComputedCoordinateSystem.Inverse.OfPoint(originalPt);
    }

    private XYZ LocalOriginalPoint { get; set; }

    private Arc LocalPath
    {
        get;
        set;
    }

    protected override XYZ GetConstrainedOffset(XYZ offset)
    {
        if(offset == null || offset.IsZeroLength() || this.Collector == null)
        {
            return
                XYZ.Zero;
        }
        var path = this.LocalPath?.CreateTransformed(this.Collector.ComputedCoordinateSystem) as Arc;
        var originalPt = this.Collector.ComputedCoordinateSystem.OfPoint(this.LocalOriginalPoint);
        if (path == default
            || originalPt == null)
        {
            return
                XYZ.Zero;
        }
        var movedPoint = originalPt + offset;
        var startPt = path.Center;
        // A segment from the center through the moved point, twice the radius long, always reaches
        // the circle; e.g. center at origin, radius 1, original (1,0,0), offset (0,2,0) gives
        // moved (1,2,0) and a hit near (0.447,0.894,0).
        var endPt = startPt + (movedPoint - path.Center).Normalize() * path.Radius * 2;
        var crossLine = Line.CreateBound(startPt, endPt);
        XYZ constPt = null;
        if (path.Intersect(crossLine, out IntersectionResultArray results) == SetComparisonResult.Overlap)
        {
            constPt = results.Cast<IntersectionResult>()
                .OrderBy(inter => { return inter.XYZPoint.DistanceTo(movedPoint); })
                .FirstOrDefault()?.XYZPoint;
        }
        // When the arc does not span that direction, the nearest of its two ends and the original
        // point is taken instead.
        if (constPt == null)
        {
            XYZ[] prefPts = new[]
            {
                    path.GetEndPoint(0),
                    path.GetEndPoint(1),
                    originalPt,
                };
            constPt = prefPts
                .OrderBy(prefPt => { return prefPt.DistanceTo(movedPoint); })
                .FirstOrDefault();
        }
        // Returned as a displacement from the original point, e.g. (-0.553,0.894,0) for the
        // example above.
        return
            constPt - originalPt;
    }
}
