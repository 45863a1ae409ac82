namespace BendingDetails.Utils;

using Autodesk.Revit.DB;

/// <summary>
/// Specifies an object that constrains the offsets of bending details annnotations during their movement.
/// </summary>
public abstract class OffsetConstraintBase
{
    protected OffsetConstraintBase(
        BendingDetailAnnotationGeometryCollector collector,
        ExternalGeometryId geometryId,
        ElementId targetId)
    {
        this.Collector = collector;
        this.GeometryId = geometryId;
        this.TargetId = targetId;
    }

    private ExternalGeometryId GeometryId
    {
        get;
        set;
    }

    private ElementId TargetId
    {
        get;
        set;
    }

    /// <summary>
    /// Bending detail annotation geometry collector.
    /// </summary>
    protected BendingDetailAnnotationGeometryCollector Collector
    {
        get;
        set;
    }

    /// <summary>
    /// Computes the constrained offset for the given offset.
    /// </summary>
    /// <param name="offset">The current offset.</param>
    /// <returns>The constrained offset.</returns>
    protected abstract XYZ GetConstrainedOffset(XYZ offset);

    /// <summary>
    /// Applies the origin contraint to the grip and ppc.
    /// </summary>
    public void Execute(Document document)
    
    {
        if (document == null)
        {
            return;
        }
        // A missing drag transform yields a zero offset, so the constraint still applies.
        var offset = this.GetOffset(document);
        if (offset == null)
        {
            return;
        }
        var newOffset = this.GetConstrainedOffset(offset);
        // The transform is written back only when the constrained offset differs beyond tolerance.
        if (offset.IsAlmostEqualTo(newOffset))
        {
            return;
        }
        this.SetOffset(document, newOffset);
    }

    /// <param name="document">Document that contains the Drag Transform on Shape</param>
    /// <returns>The constrained offset.</returns>
    public XYZ GetConstrainedOffset(Document document)
    {
        var offset = this.GetOffset(document);
        return this.GetConstrainedOffset(offset);
    }

    private XYZ GetOffset(Document document)
    {
        if (document == null)
        {
            return
                XYZ.Zero;
        }
        var transform = this.GetOffsetTransform(document);
        if (transform != null)
        {
            // The image of the origin is the translation part: a translation by (2,3,0) gives
            // offset (2,3,0).
            return
                transform.OfPoint(XYZ.Zero);
        }
        return
            XYZ.Zero;
    }

    private Transform GetOffsetTransform(Document document)
    {
        return
            this.Collector.GetDragTransform(document, this.GeometryId);
    }

    private void SetOffset(Document document, XYZ offset)
    {
        if (offset == null)
        {
            return;
        }
        // This replaces the drag transform with a pure translation, so any rotation or scaling it
        // held is not kept.
        SetOffsetTransform(document, Transform.CreateTranslation(offset));
    }

    private void SetOffsetTransform(Document document, Transform transform)
    {
        this.Collector.SetDragTransform(document, this.GeometryId, transform);
    }
}
