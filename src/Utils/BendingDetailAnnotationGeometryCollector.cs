/*
 * Gathers the annotation geometry (labels and dimensions) and the body geometry for one bending
 * detail tag, and gives each annotation object an integer external id taken from a tag range split
 * per category. Ids come from a per-category base plus a running counter, so drag transforms
 * stored on the tag under those ids can be read back and used to shift or offset geometry before
 * it is appended. A collector made by CreateCollector syncs with the tag and uses stored offsets;
 * the public constructor has no target and must keep ignoring them. The usual order is: query
 * offsets or create constraints, append, extract the geometry, then Reset before the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

namespace BendingDetails.Utils
{
    public class BendingDetailAnnotationGeometryCollector
    {
        /// <summary>
        /// Labels are exactly the categories whose numeric value is below the barrier, so every
        /// label member must keep a value under 4 and every dimension member a value above it.
        /// </summary>
        private static bool IsLabelCategory(Categories category)
        {
            return category < Categories.LABEL_DIMENSION_BARRIER;
        }

        /// <summary>
        /// The numeric order matters twice: IsLabelCategory compares against the barrier, and the
        /// static constructor hands out tag bases in this order.
        /// </summary>
        public enum Categories
        {
            SegmentLabel = 0,
            HookLabel = 1,
            MultiplanarLabel = 2,
            NextToFakeOrCustomFillterLabel = 3,

            LABEL_DIMENSION_BARRIER = 4,

            SegmentDimension = 5,
            HookDimension = 6,
            OverallDimension = 7,
            OrthoDimension = 8,
            MultiplanarDimension = 9,
            NextToFakeOrCustomFillterDimension = 10,
            ListeningDimension = 11,
            AngularDimension = 12,
            DiameterDimensionForArcBar = 13,
            DiameterDimension = 14,
        }
        /// <summary>
        /// Returns the 14 real categories in ascending enum value, leaving out the barrier; a
        /// category's position in this list fixes its base tag.
        /// </summary>
        private static IList<Categories> GetValidCategoryValues()
        {
            return Enum.GetValues(typeof(Categories)).Cast<Categories>()
                .Where(val => val != Categories.LABEL_DIMENSION_BARRIER)
                .ToArray();
        }

        /// <summary>
        /// One appended annotation object; Id is both its key in Records and its external geometry
        /// id.
        /// </summary>
        private class AnnotationGeometryRecord
        {
            public GeometryObject GeometryObject { get; set; }
            public XYZ MoveDir { get; set; }
            public Categories Category { get; set; }
            public int Id { get; set; }
            public OffsetConstraintBase OffsetConstraint { get; set; }
        }

        /// <summary>
        /// Splits the tag range evenly across the categories using integer division. For example,
        /// if tagMax - tagMin were 1400, expandRate would be 100: SegmentLabel gets tagMin,
        /// HookLabel tagMin + 100, and DiameterDimension tagMin + 1300. Ids stay distinct across
        /// categories only while each category's counter stays below expandRate.
        /// </summary>
        static BendingDetailAnnotationGeometryCollector()
        {
            var validCategories = GetValidCategoryValues();
            var tagMin = BendingDetailGeometryAugmentationServer.SegmentLabelsExternalTagMin;
            var tagMax = BendingDetailGeometryAugmentationServer.DiameterDimsExternalTagMax;
            var expandRate = (tagMax - tagMin) / validCategories.Count;
            for (int iCategory = 0; iCategory < validCategories.Count; iCategory++)
            {
                BaseExternalTagByCategory.Add(validCategories[iCategory], tagMin + iCategory * expandRate);
            }
        }

        private List<GeometryObject> BodyGeometries { get; set; } = new List<GeometryObject>();
        /// <summary>
        /// Keyed by the external id, so appending the same id twice makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<int, AnnotationGeometryRecord> Records { get; set; } = new Dictionary<int, AnnotationGeometryRecord>();
        private Dictionary<Categories, int> CounterByCategory { get; set; } = new Dictionary<Categories, int>();
        /// <summary>
        /// The static field initializer runs before the static constructor body, so this dictionary
        /// exists when the constructor fills it.
        /// </summary>
        private static Dictionary<Categories, int> BaseExternalTagByCategory { get; set; } = new Dictionary<Categories, int>();
        /// <summary>
        /// Maps the string form of each id back to the integer key, so GetMoveDirection can look up
        /// a record from ExternalGeometryId.Id.
        /// </summary>
        private Dictionary<string, int> ExternalToInternalIdMap { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// IgnoreStoredOffsets is left at its default of false here, so this collector reads drag
        /// transforms from the tag. SyncWithRevitData throws if targetId does not resolve to an
        /// IndependentTag.
        /// </summary>
        private BendingDetailAnnotationGeometryCollector(Document document, ElementId targetId)
        {
            TargetId = targetId;
            var validCategories = GetValidCategoryValues();
            foreach (var cat in validCategories)
            {
                CounterByCategory.Add(cat, 0);
            }
            SyncWithRevitData(document);
        }
        /// <summary>
        /// With no target, IgnoreStoredOffsets has to stay true, because its setter rejects false
        /// while TargetId is invalid; every drag query then returns zero or identity.
        /// </summary>
        public BendingDetailAnnotationGeometryCollector()
        {
            CoordinateSystemInRevit = Transform.Identity;
            IsRealisticBendingDetailType = false;
            TargetId = ElementId.InvalidElementId;
            IgnoreStoredOffsets = true;
            var validCategories = GetValidCategoryValues();
            foreach (var cat in validCategories)
            {
                CounterByCategory.Add(cat, 0);
            }
        }

        public ElementId TargetId { get; private set; }
        private bool ignoreStoredOffsets;
        /// <summary>
        /// Turning stored offsets on requires a valid TargetId; setting true is always accepted.
        /// </summary>
        public bool IgnoreStoredOffsets
        {
            get
            {
                return ignoreStoredOffsets;
            }
            set
            {
                if (TargetId == ElementId.InvalidElementId && value != true)
                {
                    throw new InvalidOperationException("The StoredOffsets can only be set if TargetId is valid");
                }
                ignoreStoredOffsets = value;
            }
        }
        public Transform CoordinateSystemInRevit { get; set; }
        public Transform ComputedCoordinateSystem { get; set; }
        public bool IsRealisticBendingDetailType { get; set; }
        public int SegmentCountWithoutHooks { get; set; }
        /// <summary>
        /// Recomputes the coordinate system from the tag, makes both properties equal to it, and
        /// writes it back to the tag, so later drag transforms are read and written relative to
        /// this system.
        /// </summary>
        public void UpdateCoordinateSystem(Document document)
        {
            if (document is null || document.GetElement(TargetId) is not IndependentTag detailElem)
            {
                throw new InvalidOperationException("The CoordinateSystem can only be computed if TargetId is valid");
            }
            ComputedCoordinateSystem = BendingDetailsGeometryAugmentationUtils.ComputeGeomeotryAugmentationCoordinateSystem(detailElem);
            CoordinateSystemInRevit = ComputedCoordinateSystem;
            BendingDetailInternals.SetAugmentedGeometryCoordinateSystem(detailElem, BendingDetailGeometryAugmentationServer.ServerId, CoordinateSystemInRevit);
        }

        /// <summary>
        /// Throws when the target is not a tag. It returns quietly, leaving all properties
        /// unchanged, when the host element is missing or cannot compute centerline curves for the
        /// subelement.
        /// </summary>
        public void SyncWithRevitData(Document document)
        {
            var elem = document.GetElement(TargetId) as IndependentTag;
            if (elem is null)
            {
                throw new Exception("Couldn't find the element!");
            }
            ReinfSubelement reinfSubelement = BendingDetailsGeometryAugmentationUtils.CreateReinfSubelement(elem);
            var bendingDetailType = document.GetElement(elem.GetTypeId()) as RebarBendingDetailType;
            var host = document.GetElement(reinfSubelement.ElementId);
            if (host is null)
            {
                return;
            }
            if (!host.canComputeCenterlineCurves(reinfSubelement.SubelementKey))
            {
                return;
            }
            SyncWithRevitData(reinfSubelement, elem, bendingDetailType);
        }
        /// <summary>
        /// CoordinateSystemInRevit is the system stored on the tag, while ComputedCoordinateSystem
        /// is derived fresh from the tag, so the two may differ until UpdateCoordinateSystem is
        /// called. A null detail type leaves IsRealisticBendingDetailType as it was.
        /// </summary>
        internal void SyncWithRevitData(ReinfSubelement reinfSubelement, IndependentTag bendingDetailElem, RebarBendingDetailType bendingDetailType)
        {
            if (bendingDetailType != null)
            {
                IsRealisticBendingDetailType = bendingDetailType.DisplayMode == BendingDetailDisplayMode._3D;
            }
            SegmentCountWithoutHooks = BendingDetailsGeometryAugmentationUtils.ComputeNumberOfSegments(reinfSubelement, bendingDetailElem, suppressHooks: true);
            CoordinateSystemInRevit = BendingDetailInternals.GetAugmentedGeometryCoordinateSystem(bendingDetailElem, BendingDetailGeometryAugmentationServer.ServerId);
            ComputedCoordinateSystem = BendingDetailsGeometryAugmentationUtils.ComputeGeomeotryAugmentationCoordinateSystem(bendingDetailElem);
        }

        /// <summary>
        /// After ExtractIdentifiedGeometryObjects this returns nulls, because extraction clears
        /// each record's geometry.
        /// </summary>
        public IList<GeometryObject> GetAllGeometryObjects()
        {
            return Records.Select(record => record.Value.GeometryObject).ToArray();
        }
        /// <summary>
        /// Takes a snapshot of id/geometry pairs first and then nulls the geometry in every record.
        /// The records themselves are kept, so move directions and constraints stay available;
        /// calling this again returns the same ids paired with null.
        /// </summary>
        public IList<KeyValuePair<ExternalGeometryId, GeometryObject>> ExtractIdentifiedGeometryObjects()
        {
            var identifiedGeometryObjects = Records.Select(kv =>
            {
                ExternalGeometryId geometryId = new ExternalGeometryId(kv.Value.Id.ToString());
                GeometryObject geometry = kv.Value.GeometryObject;
                return new KeyValuePair<ExternalGeometryId, GeometryObject>(geometryId, geometry);
            }).ToArray();

            foreach (var recordIdx in Records.Keys)
            {
                Records[recordIdx].GeometryObject = null;
            }

            return identifiedGeometryObjects;
        }
        /// <summary>
        /// All body geometry goes out under the single BodyExternalTag; the list is copied and then
        /// cleared, so a second call returns an empty list.
        /// </summary>
        public KeyValuePair<ExternalGeometryId, IList<GeometryObject>> ExtractIdentifiedBodyGeometryObjects()
        {
            var bodyGeometries = new KeyValuePair<ExternalGeometryId, IList<GeometryObject>>(BendingDetailGeometryAugmentationServer.BodyExternalTag, BodyGeometries.ToArray());
            BodyGeometries.Clear();
            return bodyGeometries;
        }

        /// <summary>
        /// Each object takes the category's current id and then bumps the counter, so consecutive
        /// objects get consecutive ids; for example, two HookLabel objects get base + 0 and base +
        /// 1. A null array is ignored, and null entries are skipped without using up an id.
        /// </summary>
        private void Append(Categories category, XYZ moveDir, OffsetConstraintBase offsetConstraint, params GeometryObject[] geometryObjects)
        {
            if (geometryObjects is null)
            {
                return;
            }
            foreach (var geometryObject in geometryObjects)
            {
                if (geometryObject is null)
                {
                    continue;
                }
                int newId  = GetCurrentExternalId(category);
                var record = new AnnotationGeometryRecord() { Category = category, GeometryObject = geometryObject, MoveDir = moveDir, Id = newId, OffsetConstraint = offsetConstraint };
                Records.Add(record.Id, record);
                ExternalToInternalIdMap.Add(record.Id.ToString(), record.Id);
                BumpCategoryCounter(category);
            }
        }

        /// <summary>
        /// A null list becomes a null array, which Append ignores.
        /// </summary>
        public void AppendDimension(Categories category, XYZ moveDir, IList<GeometryObject> geometryObjects)
        { 
            AppendDimension(category, moveDir, geometryObjects?.ToArray());
        }
        public void AppendLabel(Document document, Categories category, IList<GeometryObject> geometryObjects)
        { 
            AppendLabel(document, category, geometryObjects?.ToArray());
        }

        /// <summary>
        /// Appends with no offset constraint, so GetOffsetConstraints will not report these
        /// records.
        /// </summary>
        public void AppendDimension(Categories category, XYZ moveDir, params GeometryObject[] geometryObjects)
        {
            AppendDimension(category, moveDir, null, geometryObjects);
        }

        public void AppendDimension(Categories category, XYZ moveDir, OffsetConstraintBase offsetConstraint, params GeometryObject[] geometryObjects)
        {
            Append(category, moveDir, offsetConstraint, geometryObjects);
        }
        /// <summary>
        /// The drag translation is looked up for the id the first object is about to receive, and
        /// that same translation moves every object in the call. Objects are transformed in place
        /// before they are recorded. Label records get no move direction and no constraint.
        /// </summary>
        public void AppendLabel(Document document, Categories category, params GeometryObject[] geometryObjects)
        {
            if (geometryObjects is null)
            {
                return;
            }
            Transform labelDragTranslation = Transform.CreateTranslation(GetCurrentDragVector(document, category));
            if (!labelDragTranslation.IsIdentity)
            {
                foreach (var geometry in geometryObjects)
                {
                    BendingDetailInternals.TransformGNode(labelDragTranslation, geometry);
                }
            }
            Append(category, null, null, geometryObjects);
        }

        /// <summary>
        /// List.AddRange throws ArgumentNullException for a null array, unlike the annotation
        /// append methods.
        /// </summary>
        public void AppendBodyGeometry(params GeometryObject[] geometryObjects)
        {
            BodyGeometries.AddRange(geometryObjects);
        }

        /// <summary>
        /// Labels return the settings offset unchanged, because their drag is applied as a
        /// translation in AppendLabel. For dimensions, the stored drag is projected onto moveDir:
        /// with settingsOffset 2, drag (0,3,0) and moveDir (0,1,0) the result is 5. moveDir is not
        /// normalized, so its length scales the added amount.
        /// </summary>
        public double GetCorrectedLinearOffset(Document document, Categories category, XYZ moveDir, double settingsOffset)
        {
            if (IsLabelCategory(category))
            {
                return settingsOffset;
            }
            double dragOffset = GetCurrentDragOffset(document, category, moveDir);
            return settingsOffset + dragOffset;
        }
        /// <summary>
        /// When stored offsets are ignored, the drag offset is 0 before offsetConstraint is used,
        /// so a null constraint from the Create methods is acceptable here.
        /// </summary>
        public double GetCorrectedLinearOffset(Document document, OffsetConstraintBase offsetConstraint, XYZ moveDir, double settingsOffset)
        {
            double dragOffset = GetCurrentDragOffset(document, offsetConstraint, moveDir);
            return settingsOffset + dragOffset;
        }
        public double GetCorrectedAngularOffset(Document document, OffsetConstraintBase offsetConstraint, XYZ positiveDir, double settingsOffset)
        {
            return settingsOffset + GetCurrentDragOffset(document, offsetConstraint, positiveDir);
        }
        
        /// <summary>
        /// Returns false and leaves both refs unchanged when there is no drag, which includes the
        /// case where stored offsets are ignored (identity). Otherwise it projects the dragged
        /// point radially onto the arc. On success, pt is the nearest intersection and arc may be
        /// replaced by the full-span arc. When the ray misses, pt snaps to whichever of the arc
        /// ends or the original point is nearest the dragged point, and the method returns false.
        /// </summary>
        public bool GetCorrectedRadialPtAndArc(Document document, Categories category, bool isLappedCircularOverlap, ref XYZ pt, ref Arc arc)
        {
            // A null transform also fails the pattern match, so both cases exit here.
            if (GetCurrentDragTransform(document, category)?.OfPoint(XYZ.Zero) is not XYZ moveOffset || moveOffset.IsZeroLength())
            {
                return false;
            }
            var correctedArc = arc;
            if (isLappedCircularOverlap)
            {
                // A lapped circular overlap is measured on an arc with the same center, radius and
                // axes over this fixed parameter span, not on the given arc's own span.
                correctedArc = Arc.Create(arc.Center, arc.Radius, 0, 6.280043714525997, arc.XDirection, arc.YDirection);
            }

            var offsetPt = pt + moveOffset;
            var rayStart = correctedArc.Center;
            // The ray starts at the center and is twice the radius long in the direction of the
            // dragged point, so it reaches past the circle on that side.
            var rayEnd = rayStart + (offsetPt - correctedArc.Center).Normalize() * correctedArc.Radius * 2;
            var ray = Line.CreateBound(rayStart, rayEnd);
            XYZ intersectionPt = null;
            if (correctedArc.Intersect(ray, out var intersections) == SetComparisonResult.Overlap)
            {
                intersectionPt = intersections.Cast<IntersectionResult>().OrderBy(inter => inter.XYZPoint.DistanceTo(offsetPt)).FirstOrDefault()?.XYZPoint;
            }
            if (intersectionPt is null)
            {
                var lastPreferredPt = new[] { arc.GetEndPoint(0), arc.GetEndPoint(1), pt }.OrderBy(prefPt => prefPt.DistanceTo(offsetPt)).FirstOrDefault();
                pt = lastPreferredPt;
                return false;
            }
            pt = intersectionPt;
            arc = correctedArc;
            return true;
        }

        /// <summary>
        /// With no direction, the result is the unsigned length of the drag vector; with one, it is
        /// the signed projection onto it.
        /// </summary>
        private double GetCurrentDragOffset(Document document, Categories category, XYZ upDir)
        {
            if (IgnoreStoredOffsets)
            {
                return 0;
            }
            var transform = GetCurrentDragTransform(document, category);
            var currentOffsetVector = transform.OfPoint(XYZ.Zero);
            if (upDir is null)
            {
                return currentOffsetVector.GetLength();
            }
            return upDir.DotProduct(currentOffsetVector);
        }

        private double GetCurrentDragOffset(Document document, OffsetConstraintBase offsetConstraint, XYZ upDir)
        {
            if (IgnoreStoredOffsets)
            {
                return 0;
            }
            var currenOffsetVector = offsetConstraint.GetConstrainedOffset(document);
            if (upDir is null)
            {
                return currenOffsetVector.GetLength();
            }
            return upDir.DotProduct(currenOffsetVector);
        }

        /// <summary>
        /// Reads the transform for the id the next appended object of this category will get, so it
        /// must be called before that object is appended; afterwards it refers to the following id.
        /// </summary>
        private Transform GetCurrentDragTransform(Document document, Categories category)
        {
            if (IgnoreStoredOffsets)
            {
                return Transform.Identity;
            }
            var curExternalTag = GetCurrentExternalId(category);
            ExternalGeometryId geometryId = new ExternalGeometryId(curExternalTag.ToString());
            var transform = GetDragTransform(document, geometryId);
            return transform;
        }

        /// <summary>
        /// The stored transform is local to the tag's augmentation system; multiplying by
        /// CoordinateSystemInRevit expresses it in Revit coordinates.
        /// </summary>
        public Transform GetDragTransform(Document document, ExternalGeometryId externalGeometryId)
        {
            var detailOffsetTransform = BendingDetailInternals.GetAugmentedGeometryTransform(document.GetElement(TargetId), BendingDetailGeometryAugmentationServer.ServerId, externalGeometryId);
            return CoordinateSystemInRevit * detailOffsetTransform;
        }

        public void SetDragTransform(Document document, ExternalGeometryId externalGeometryId, Transform offset)
        {
            // Stores the inverse system times offset, so GetDragTransform returns the same offset
            // as long as CoordinateSystemInRevit has not changed in between.
            BendingDetailInternals.SetAugmentedGeometryTransform(document.GetElement(TargetId), BendingDetailGeometryAugmentationServer.ServerId, externalGeometryId, CoordinateSystemInRevit.Inverse * offset);
        }

        private XYZ GetCurrentDragVector(Document document, Categories category)
        {
            return GetCurrentDragTransform(document, category).OfPoint(XYZ.Zero);
        }

        /// <summary>
        /// Calling this outside Append skips an id for that category.
        /// </summary>
        public void BumpCategoryCounter(Categories category)
        {
            CounterByCategory[category]++;
        }

        /// <summary>
        /// The barrier is in neither dictionary, so asking for it throws KeyNotFoundException.
        /// </summary>
        public int GetCurrentExternalId(Categories category)
        {
            return BaseExternalTagByCategory[category] + CounterByCategory[category];
        }

        /// <summary>
        /// The constraint is bound to the id the next appended object of this category will
        /// receive, so create it immediately before the matching AppendDimension call. It returns
        /// null when stored offsets are ignored.
        /// </summary>
        public RayOffsetConstraint CreateRayOffsetConstraint(Categories category, XYZ origin, XYZ dir)
        {
            if (IgnoreStoredOffsets)
            {
                return null;
            }
            var externalId = new ExternalGeometryId(GetCurrentExternalId(category).ToString());
            var rayConstraint =  new RayOffsetConstraint(this, externalId, TargetId, origin, dir);
            return rayConstraint;
        }

        public AngleOffsetConstraint CreateAngleOffsetConstraint(Categories category, XYZ positiveDir, double minOffset)
        {
            if (IgnoreStoredOffsets)
            {
                return null;
            }
            var externalId = new ExternalGeometryId(GetCurrentExternalId(category).ToString());
            var angleConstraint = new AngleOffsetConstraint(this, externalId, TargetId, positiveDir, minOffset);
            return angleConstraint;
        }

        public RadialOffsetConstraint CreateRadialOffsetConstraint(Categories category, Arc path, XYZ originalPt)
        {
            if (IgnoreStoredOffsets)
            {
                return null;
            }
            var externalId = new ExternalGeometryId(GetCurrentExternalId(category).ToString());
            var radialConstraint = new RadialOffsetConstraint(this, externalId, TargetId, path, originalPt);
            return radialConstraint;
        }

        /// <summary>
        /// Only records appended with a non-null constraint are included.
        /// </summary>
        public OffsetConstraintBase[] GetOffsetConstraints()
        {
            return Records.Select(record => record.Value.OffsetConstraint).Where(constraint => constraint != null).ToArray();
        }
        /// <summary>
        /// Counters go back to zero, so ids restart at each category's base. TargetId, the
        /// coordinate systems and the static bases are kept.
        /// </summary>
        public void Reset()
        {
            foreach (var key in CounterByCategory.Keys.ToArray())
            {
                CounterByCategory[key] = 0;
            }
            Records.Clear();
            ExternalToInternalIdMap.Clear();
            BodyGeometries.Clear();
        }

        /// <summary>
        /// Returns the zero vector for an unknown id, and null for label records, which have no
        /// move direction; otherwise it returns the normalized direction.
        /// </summary>
        public XYZ GetMoveDirection(ExternalGeometryId geometryId)
        {
            if (!ExternalToInternalIdMap.ContainsKey(geometryId.Id))
            {
                return XYZ.Zero;
            }
            return Records[ExternalToInternalIdMap[geometryId.Id]].MoveDir?.Normalize();
        }
        /// <summary>
        /// The only way to reach the private constructor, which syncs with the tag and throws if
        /// targetId is not an IndependentTag.
        /// </summary>
        public static BendingDetailAnnotationGeometryCollector CreateCollector(Document document, ElementId targetId)
        {
            return new BendingDetailAnnotationGeometryCollector(document, targetId);
        }
    }
}
