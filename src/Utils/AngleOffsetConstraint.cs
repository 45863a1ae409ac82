using Autodesk.Revit.DB;

namespace BendingDetails.Utils
{
    /// <summary>
    /// Keeps the offset of a dragged angular dimension along its positive direction, at least the minimal offset
    /// </summary>
    public class AngleOffsetConstraint : OffsetConstraintBase
    {
        /// <summary>
        /// New instance of constraint
        /// </summary>
        /// <param name="collector">Collector of geometry</param>
        /// <param name="geometryId">Id of external geometry</param>
        /// <param name="targetId">Element id of target</param>
        /// <param name="positiveDir">Positive direction (pay attention to the angle between offset vector and positive dir)</param>
        /// <param name="minOffset">Basic offset (new offset will be greater or equal)</param>
        public AngleOffsetConstraint(BendingDetailAnnotationGeometryCollector collector, ExternalGeometryId geometryId, ElementId targetId, XYZ positiveDir, double minOffset) : base(collector, geometryId, targetId)
        {
            // Stored in the detail's local frame so the direction follows the detail when it moves
            // or rotates; ComputedCoordinateSystem must be set at construction.
            LocalPositiveDirection = collector.ComputedCoordinateSystem.Inverse.OfVector(positiveDir);
            MinOffset = minOffset;
        }

        /// <summary>
        /// Positive direction of constraint
        /// </summary>
        XYZ LocalPositiveDirection { get; set; }
        /// <summary>
        /// Mininmal offset from target
        /// </summary>
        double MinOffset { get; set; }

        /// <summary>
        /// Sign of offset projection on positive dir
        /// </summary>
        /// <param name="positiveDirection"> Positive direction </param>
        /// <param name="offset"> Offset </param>
        /// <returns> The sign value </returns>
        private int GetSign(XYZ positiveDirection, XYZ offset)
        {
            // Positive dir . offset < 0 => -1, else 1
            if (positiveDirection.DotProduct(offset) < 0)
            {
                // A perpendicular offset (zero dot product) counts as positive.
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Get offset in positive direction
        /// </summary>
        /// <param name="offset">Proporsed offset</param>
        /// <returns> Fixed offset </returns>
        protected override XYZ GetConstrainedOffset(XYZ offset)
        {
            if (offset == null || Collector == null)
            {
                return XYZ.Zero;
            }

            // Recompute to actual coordinate system (it may move or rotate with parents)
            XYZ globalDirection = Collector.ComputedCoordinateSystem.OfVector(LocalPositiveDirection);
            // If it is not defined
            if (globalDirection == null)
            {
                return XYZ.Zero;
            }

            // Changed offset (is_same_direction * is_bigger_or_equal_to_minOffset * offset.Length) * offset
            double newOffsetDist = offset.GetLength() * GetSign(globalDirection, offset);
            // Uses the full offset length, not its projection: length 2 at 60° to the direction
            // gives 2, and against it gives -2. With MinOffset 0.5, -2 becomes 0.5 while 3 stays
            // 3.
            if (newOffsetDist < MinOffset)
            {
                newOffsetDist = MinOffset;
            }
            // The result always lies along the positive direction, whichever way the drag pointed.
            return newOffsetDist * globalDirection;
        }
    }
}
