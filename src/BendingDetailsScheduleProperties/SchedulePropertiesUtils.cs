/*
 * Saves the bending-detail display settings of a rebar schedule into a Revit extensible-storage
 * entity attached to the schedule, and reads them back into a BendingDetailCustomFieldProperties
 * object. Writing builds one Entity from the latest schema, registering that schema in memory
 * first if no loaded schema has its GUID, fills every field and attaches the entity to the
 * schedule. Reading searches the known schema GUIDs in order, takes the first one the schedule
 * holds a valid entity for, and rebuilds the properties field by field. Most two-valued option
 * enums are stored as one bool each, the segment representation as an int, and both offsets as
 * lengths in feet, so each field must be converted the same way in both directions. The field-name
 * constants are the only link between schema creation, writing and reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

namespace BendingDetailsScheduleProperties
{
    /// <summary>
    /// Stateless helper; every member is static and works through the schema registry that Revit
    /// keeps for the session plus the entity on the given schedule.
    /// </summary>
    public class SchedulePropertiesUtils
    {
        // Latest (current) Schema
        static readonly Guid _storageSchema_VER_Latest = new Guid("F8964451-F4F1-4EB7-BAFA-C9ADA217B279");
        /// <summary>
        /// Every schema GUID the reader recognises, searched in array order by GetSchemaAndEntity;
        /// the first entry whose schema is loaded and has a valid entity on the schedule wins, so a
        /// newer GUID added here has to come before older ones.
        /// </summary>
        static readonly Guid[] _storageSchema_ALL_GUIDS = new Guid[]
        {
            _storageSchema_VER_Latest
        };

        // Field Names
        static readonly string LineStyleId_Field = "LineStyleId";
        /// <summary>
        /// Field names are the keys shared by CreateSchema, storeBendingDetailsProperties and
        /// getBendingDetailProperties; a schema under a given GUID has one fixed set of names and
        /// types, so renaming a string or changing its stored type means documents that already
        /// hold data under the old layout no longer match it.
        /// </summary>
        static readonly string RepresentationByInstance_Field = "RepresentationByInstance";
        static readonly string RepresentationStandardUnfoldOffset_Field = "RepresentationStandardUnfoldOffset";
        static readonly string Representation3DBarsAsIsometric_Field = "RepresentationOf3DBarsAsIsometric";
        static readonly string VaryingRebarDimension_Field = "VaryingRebarDimension";

        /// <summary>
        /// Segment length dimension settings: a dimension type id, enable flags, a length offset
        /// and bool-encoded display choices.
        /// </summary>
        static readonly string SegmentLengthDimensionTypeId_Field = "LinearDimTypeId";
        static readonly string SegLengthDimEnabled_Field = "SegLengthDimEnabled";
        static readonly string SegLengthDimForHooksEnabled_Field = "SegLengthDimForHooksEnabled";
        static readonly string SegLengthDimOffset_Field = "SegLengthDimOffset";
        static readonly string SegLengthAsDims_Field = "SegLengthAsDims";
        static readonly string SegLengthForArcsAsDims_Field = "SegLengthForArcsAsDims";
        static readonly string SegLengthTextPositionOutside_Field = "SegLengthTextPositionOutside";

        /// <summary>
        /// The stored key string differs from the constant's own name; only the string value
        /// reaches the schema, so that value is the one that must stay unchanged.
        /// </summary>
        static readonly string OrthogonaAndOverallDimsEnabled_Field = "OrthogonalAndOverallDimsField";

        /// <summary>
        /// Angular dimension settings, laid out like the segment length group: type id, flags, a
        /// length offset and bool-encoded options.
        /// </summary>
        static readonly string AngularDimTypeId_Field = "AngularDimTypeId";
        static readonly string AngularDimEnabled_Field = "AngularDimEnabled";
        static readonly string AngularDimHide90degreeDims_Field = "AngularDimHide90DegreesDims";
        static readonly string AngularDimShowHooksDims_Field = "AngularDimShowHooksDims";
        static readonly string AngularDimShowCranksDims_Field = "AngularDimShowCranksDims";
        static readonly string AngularDimOffset_Field = "AngularDimOffset";
        static readonly string AngularDimMeasureInside_Field = "AngularDimMeasureInside";
        static readonly string AngularTextPositionOutside_Field = "AngularTextPositionOutside";

        /// <summary>
        /// Radial dimension type id plus a flag that, when false, makes the reader choose diameter
        /// dimensions instead of radial ones.
        /// </summary>
        static readonly string RadialDimTypeId_Field = "RadialDimTypeId";
        static readonly string RadialDimEnabled_Field = "RadialDimEnabled";

        /// <summary>
        /// Diameter dimension type id and the flag that turns bend diameter dimensions on or off as
        /// a whole.
        /// </summary>
        static readonly string DiameterDimTypeId_Field = "DiameterDimTypeId";
        static readonly string BendingDiameterDimEnabled_Field = "BendingDiameterDimEnabled";

        /// <summary>
        /// Per-case flags for placing bend diameter or radial dimensions on hooks and on fillets.
        /// </summary>
        static readonly string ShowBendingDiameterDimForHooks_Field = "ShowBendingDiameterDimForHooks";
        static readonly string ShowBendingDiameterDimForFillets_Field = "ShowBendingDiameterDimForFillets";

        // Schema Version and Name
        static readonly int _Version = 1;
        /// <summary>
        /// Schema names are this prefix followed by _Version, giving
        /// "BendingDetailScheduleProperties_1"; GetSchemaVersion strips the same prefix to get the
        /// number back.
        /// </summary>
        static readonly string _schemaNamePrefix = "BendingDetailScheduleProperties_";

        /// <summary>
        /// Stores required properties of Bending details in schedule
        /// </summary>
        /// <param name="schedule"></param>
        public static void initializeESEntity(ViewSchedule schedule)
        {
            // Builds a fresh properties object through CreateBBDProperties with a true flag and
            // immediately persists it, so the schedule carries a complete entity even before
            // anyone edits it.
            var properties = BendingDetailPropertiesWrapper.CreateBBDProperties(schedule.Document, true);
            // Goes through the same write path as any later save, so the schema is created on
            // first use and the caller needs an open transaction for the entity write.
            storeBendingDetailsProperties(properties, schedule);
        }

        /// <summary>
        /// Helper method that gets the bending detail properties of the schedule from its ExtensibleStorage entity
        /// </summary>
        /// <param name="schedule">The input schedule</param>
        /// <returns>The bending detail properties if successful</returns>
        public static BendingDetailCustomFieldProperties getBendingDetailProperties(ViewSchedule schedule)
        {
            // A null schedule gives null rather than an exception; callers must treat null as "no
            // stored settings".
            if (schedule == null)
                return null;

            // Both locals start as null so the checks below work whichever way GetSchemaAndEntity
            // returns.
            Schema schema = null;
            Entity bendingDetailScheduleEntity = null;

            // Finds the first known schema that the schedule holds an entity for; the schema that
            // comes back, not necessarily the latest one, is used for every field lookup below.
            GetSchemaAndEntity(schedule, out schema, out bendingDetailScheduleEntity);

            // Returns null when no known schema is loaded or the schedule has no entity for any of
            // them.
            if (schema == null || bendingDetailScheduleEntity == null) return null;

            // An entity that exists but is not valid is treated the same as no stored data.
            if (!bendingDetailScheduleEntity.IsValid()) return null;

            // Parses the version number from the schema name; a name without a numeric suffix
            // would throw here before any field is read.
            int schemaVersion = GetSchemaVersion(schema);
            var doc = schedule.Document;
            // Starts from a properties object made with a false flag; every property read below
            // overwrites its value, and any property not covered here keeps what
            // CreateBBDProperties gave it.
            BendingDetailCustomFieldProperties properties = BendingDetailPropertiesWrapper.CreateBBDProperties(doc, false);

            // Each setting follows the same two steps: look up the Field by its name constant,
            // then read it from the entity with the type it was declared with in CreateSchema.
            var lineStyleIdField = schema.GetField(LineStyleId_Field);
            properties.LineStyleId = bendingDetailScheduleEntity.Get<ElementId>(lineStyleIdField);

            // ParametersDisplayOption
            var representationByInstance = schema.GetField(RepresentationByInstance_Field);
            // Stored true means ByRebarInstance and false means ByRebarShape, matching the
            // comparison used when writing.
            properties.ParametersDisplayOption = bendingDetailScheduleEntity.Get<bool>(representationByInstance) ? BendingDetailDisplayParametersOptions.ByRebarInstance : BendingDetailDisplayParametersOptions.ByRebarShape;

            // SegmentsRepresentation
            var representationStandardUnfoldOffset = schema.GetField(RepresentationStandardUnfoldOffset_Field);
            // The int is cast straight to the enum; the cast itself accepts any integer, so the
            // stored value is whatever enum value was written, e.g. 2 comes back as the enum's
            // member with value 2.
            properties.SegmentsRepresentation = (BendingDetailSegmentsRepresentation)bendingDetailScheduleEntity.Get<int>(representationStandardUnfoldOffset);

            // RepresentaionOf3DBars
            var representationOf3DBars = schema.GetField(Representation3DBarsAsIsometric_Field);
            // True maps to AsIsometricView and false to Projection.
            properties.RepresentaionOf3DShapes = bendingDetailScheduleEntity.Get<bool>(representationOf3DBars) ? BendingDetailFor3DShapesOptions.AsIsometricView : BendingDetailFor3DShapesOptions.Projection;

            // VaryingRebarDimension
            var varyingRebarDimension = schema.GetField(VaryingRebarDimension_Field);
            // True restores ShowMultipleValuesIndicator, false restores
            // ShowMinMaxDimensionsLabels.
            properties.MultipleValuesIndicatorOption = bendingDetailScheduleEntity.Get<bool>(varyingRebarDimension) ? BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMultipleValuesIndicator : BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMinMaxDimensionsLabels;

            // SegmentLengthDimensionType
            var segmentLengthDimensionTypeId = schema.GetField(SegmentLengthDimensionTypeId_Field);
            // Element ids are stored as ElementId fields and come back as the same id; nothing
            // here checks that the element still exists in the document.
            properties.SegmentLengthDimensionTypeId = bendingDetailScheduleEntity.Get<ElementId>(segmentLengthDimensionTypeId);

            // SegLengthDimEnabled
            var segLengthDimEnabled = schema.GetField(SegLengthDimEnabled_Field);
            // Plain bool settings are copied without conversion.
            properties.SegmentLengthDimensionsEnabled = bendingDetailScheduleEntity.Get<bool>(segLengthDimEnabled);

            // SegLengthDimForHooksEnabled
            var segLengthDimForHooksEnabled = schema.GetField(SegLengthDimForHooksEnabled_Field);
            // Hook segment length flag, copied directly.
            properties.SegmentLengthDimensionsForHooksEnabled = bendingDetailScheduleEntity.Get<bool>(segLengthDimForHooksEnabled);

            // SegLengthDimOffset
            var segLengthDimOffset = schema.GetField(SegLengthDimOffset_Field);
            // Double fields carry a length spec, so they must be read with a length unit; reading
            // in feet returns the value as it was written, e.g. an offset written as 0.25 is read
            // back as 0.25.
            properties.SegmentLengthDimensionsOffset = bendingDetailScheduleEntity.Get<double>(segLengthDimOffset, UnitTypeId.Feet);

            // SegLengthAsDims
            var segLengthAsDims = schema.GetField(SegLengthAsDims_Field);
            // True restores ShowSegmentsLengthsAsDimensions; false restores
            // ShowDefaultNotAddedSegmentsLengthDimensions.
            properties.SegmentLengthsDisplayOption = bendingDetailScheduleEntity.Get<bool>(segLengthAsDims) ? BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions : BendingDetailSegmentLengthsDisplayOptions.ShowDefaultNotAddedSegmentsLengthDimensions;

            // SegLengthForArcsAsDims
            var segLengthForArcsAsDims = schema.GetField(SegLengthForArcsAsDims_Field);
            // Same bool-to-enum mapping as the field above, applied to the arc segment option.
            properties.SegmentLengthsForArcsDisplayOption = bendingDetailScheduleEntity.Get<bool>(segLengthForArcsAsDims) ? BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions : BendingDetailSegmentLengthsDisplayOptions.ShowDefaultNotAddedSegmentsLengthDimensions;

            // SegLengthTextPositionOutside
            var segLengthTextPositionOutside = schema.GetField(SegLengthTextPositionOutside_Field);
            // True means Outside and false means DimensionDefault for the segment length text.
            properties.SegmentLengthDimensionTextPosition = bendingDetailScheduleEntity.Get<bool>(segLengthTextPositionOutside) ? BendingDetailDimensionTextPosition.Outside : BendingDetailDimensionTextPosition.DimensionDefault;

            // OrthogonaAndOverallDimsEnabled_Field
            var orthogonaAndOverallDimsEnabled_Field = schema.GetField(OrthogonaAndOverallDimsEnabled_Field);
            // Orthogonal and overall dimensions flag, copied directly.
            properties.OrthogonalAndOverallDimesionsEnabled = bendingDetailScheduleEntity.Get<bool>(orthogonaAndOverallDimsEnabled_Field);

            // AngularDimTypeId
            var angularDimTypeId = schema.GetField(AngularDimTypeId_Field);
            // Angular dimension type id, read back as stored.
            properties.AngularDimensionTypeId = bendingDetailScheduleEntity.Get<ElementId>(angularDimTypeId);

            // AngularDimEnabled
            var angularDimEnabled = schema.GetField(AngularDimEnabled_Field);
            // Angular dimensions master flag.
            properties.AngularDimensionsEnabled = bendingDetailScheduleEntity.Get<bool>(angularDimEnabled);

            // AngularDimHide90degreeDims
            var angularDimHide90degreeDims = schema.GetField(AngularDimHide90degreeDims_Field);
            // True means Hide90DegreesAngularDimensions and false means ShowAll.
            properties.AngularDimensionsDisplayOption = bendingDetailScheduleEntity.Get<bool>(angularDimHide90degreeDims) ? BendingDetailAngularDimensionsDisplayOptions.Hide90DegreesAngularDimensions : BendingDetailAngularDimensionsDisplayOptions.ShowAll;

            // AngularDimShowHooksDims
            var angularDimShowHooksDims = schema.GetField(AngularDimShowHooksDims_Field);
            // Angular dimensions on hooks, copied directly.
            properties.AngularDimensionsForHooksEnabled = bendingDetailScheduleEntity.Get<bool>(angularDimShowHooksDims);

            // AngularDimShowCranksDims
            var angularDimShowCranksDims = schema.GetField(AngularDimShowCranksDims_Field);
            // Angular dimensions on cranks, copied directly.
            properties.AngularDimensionsForCranksEnabled = bendingDetailScheduleEntity.Get<bool>(angularDimShowCranksDims);

            // AngularDimOffset
            var angularDimOffset = schema.GetField(AngularDimOffset_Field);
            // Angular offset is a length field read in feet, the unit it was written with.
            properties.AngularDimensionsOffset = bendingDetailScheduleEntity.Get<double>(angularDimOffset, UnitTypeId.Feet);

            // AngularDimMeasureInside
            var angularDimMeasureInside = schema.GetField(AngularDimMeasureInside_Field);
            // True maps to MeasureInside and false to MeasureOutside.
            properties.AngularDimensionsMeasurementOptions = bendingDetailScheduleEntity.Get<bool>(angularDimMeasureInside) ? BendingDetailAngularDimensionsMeasurementOptions.MeasureInside : BendingDetailAngularDimensionsMeasurementOptions.MeasureOutside;

            // AngularTextPositionOutside
            var angularTextPositionOutside = schema.GetField(AngularTextPositionOutside_Field);
            // Same Outside or DimensionDefault mapping as the segment length text position.
            properties.AngularDimensionTextPosition = bendingDetailScheduleEntity.Get<bool>(angularTextPositionOutside) ? BendingDetailDimensionTextPosition.Outside : BendingDetailDimensionTextPosition.DimensionDefault;

            // RadialDimTypeId
            var radialDimTypeId = schema.GetField(RadialDimTypeId_Field);
            // Radial dimension type id, read back as stored.
            properties.RadialDimensionTypeId = bendingDetailScheduleEntity.Get<ElementId>(radialDimTypeId);

            // RadialDimEnabled
            var radialDimEnabled = schema.GetField(RadialDimEnabled_Field);
            // The radial flag picks the bend diameter dimension type: true gives Radial, false
            // gives Diameter.
            properties.BendDiameterDimensionType = bendingDetailScheduleEntity.Get<bool>(radialDimEnabled) ? BendingDetailBendDiameterDimensionType.Radial : BendingDetailBendDiameterDimensionType.Diameter;

            // DiameterDimTypeId
            var diameterDimTypeId = schema.GetField(DiameterDimTypeId_Field);
            // Diameter dimension type id, read back as stored.
            properties.DiameterDimensionTypeId = bendingDetailScheduleEntity.Get<ElementId>(diameterDimTypeId);

            // ShowBendingDiameterDimForHooks
            var showBendingDiameterDimForHooks = schema.GetField(ShowBendingDiameterDimForHooks_Field);
            // Hooks flag for bend diameter dimensions.
            properties.BendDiameterDimensionsForHooksEnabled = bendingDetailScheduleEntity.Get<bool>(showBendingDiameterDimForHooks);

            // The master bend diameter flag is read after the hooks flag; the order does not
            // matter because each field is looked up by name.
            var bendingDiameterDimEnabled = schema.GetField(BendingDiameterDimEnabled_Field);
            // Copied directly into BendDiameterDimensionsEnabled.
            properties.BendDiameterDimensionsEnabled = bendingDetailScheduleEntity.Get<bool>(bendingDiameterDimEnabled);

            // ShowBendingDiameterDimForFillets
            var showBendingDiameterDimForFillets = schema.GetField(ShowBendingDiameterDimForFillets_Field);
            // The fillets field fills BendDiameterDimensionsForSegmentsEnabled.
            properties.BendDiameterDimensionsForSegmentsEnabled = bendingDetailScheduleEntity.Get<bool>(showBendingDiameterDimForFillets);
            // All properties have now been filled from the entity.
            return properties;
        }

        /// <summary>
        /// Creates the extensible storage entity
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="schedule"></param>
        public static void storeBendingDetailsProperties(BendingDetailCustomFieldProperties properties, ViewSchedule schedule)
        {
            // Null input is ignored silently, so nothing is written and no existing entity on the
            // schedule changes.
            if (schedule == null || properties == null)
                return;

            //Create the schema
            if (GetLatestSchema() == null)
                CreateSchema(schedule.Document);

            // Re-reads the registry after the creation step just above it so writing always uses
            // the latest GUID, whether that schema was already loaded or was just built.
            Schema latestSchema = GetLatestSchema();

            // If the schema still cannot be found, the method returns without writing.
            if (latestSchema == null)
                return;

            // A new entity is always built from the latest schema, so saving also moves a schedule
            // whose data sat under an older recognised schema onto the current one.
            Entity ent = new Autodesk.Revit.DB.ExtensibleStorage.Entity(latestSchema);

            // LineStyleId
            var lineStyleIdField = latestSchema.GetField(LineStyleId_Field);
            // Each field must be set with the same type it was declared with in CreateSchema; the
            // reader relies on those types.
            ent.Set<ElementId>(lineStyleIdField, properties.LineStyleId);

            // ParametersDisplayOption
            var representationByInstance = latestSchema.GetField(RepresentationByInstance_Field);
            // Encodes the two-valued option as a bool: ByRebarInstance gives true, any other value
            // gives false.
            ent.Set<bool>(representationByInstance, properties.ParametersDisplayOption == BendingDetailDisplayParametersOptions.ByRebarInstance);
            
            // SegmentsRepresentation
            var representationStandardUnfoldOffset = latestSchema.GetField(RepresentationStandardUnfoldOffset_Field);
            // The enum's numeric value is stored as an int; the reader casts it back.
            ent.Set<int>(representationStandardUnfoldOffset, (int)properties.SegmentsRepresentation);

            // RepresentaionOf3DBars
            var representationOf3DBars = latestSchema.GetField(Representation3DBarsAsIsometric_Field);
            // AsIsometricView gives true; every other value is stored as false and is read back as
            // Projection.
            ent.Set<bool>(representationOf3DBars,properties.RepresentaionOf3DShapes == BendingDetailFor3DShapesOptions.AsIsometricView);

            // VaryingRebarDimension
            var varyingRebarDimension = latestSchema.GetField(VaryingRebarDimension_Field);
            // ShowMultipleValuesIndicator gives true; anything else is read back as
            // ShowMinMaxDimensionsLabels.
            ent.Set<bool>(varyingRebarDimension, properties.MultipleValuesIndicatorOption == BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMultipleValuesIndicator);

            // SegmentLengthDimensionType
            var segmentLengthDimensionTypeId = latestSchema.GetField(SegmentLengthDimensionTypeId_Field);
            // Segment length dimension type id, stored as an ElementId.
            ent.Set<ElementId>(segmentLengthDimensionTypeId, properties.SegmentLengthDimensionTypeId);

            // SegLengthDimEnabled
            var segLengthDimEnabled = latestSchema.GetField(SegLengthDimEnabled_Field);
            // Plain flags are stored as they are.
            ent.Set<bool>(segLengthDimEnabled, properties.SegmentLengthDimensionsEnabled);

            // SegLengthDimForHooksEnabled
            var segLengthDimForHooksEnabled = latestSchema.GetField(SegLengthDimForHooksEnabled_Field);
            // Hook segment length flag, stored as is.
            ent.Set<bool>(segLengthDimForHooksEnabled, properties.SegmentLengthDimensionsForHooksEnabled);

            // SegLengthDimOffset
            var segLengthDimOffset = latestSchema.GetField(SegLengthDimOffset_Field);
            // Length fields have to be written with a unit; feet is used here and when reading, so
            // a value of 0.25 goes in and comes out as 0.25.
            ent.Set<double>(segLengthDimOffset, properties.SegmentLengthDimensionsOffset, UnitTypeId.Feet);

            // SegLengthAsDims
            var segLengthAsDims = latestSchema.GetField(SegLengthAsDims_Field);
            // ShowSegmentsLengthsAsDimensions gives true; any other value is stored as false.
            ent.Set<bool>(segLengthAsDims, properties.SegmentLengthsDisplayOption == BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions);

            // SegLengthForArcsAsDims
            var segLengthForArcsAsDims = latestSchema.GetField(SegLengthForArcsAsDims_Field);
            // Same encoding for the arc segment lengths option.
            ent.Set<bool>(segLengthForArcsAsDims, properties.SegmentLengthsForArcsDisplayOption == BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions);

            // SegLengthTextPositionOutside
            var segLengthTextPositionOutside = latestSchema.GetField(SegLengthTextPositionOutside_Field);
            // Only Outside is stored as true; DimensionDefault and any other value are stored as
            // false.
            ent.Set<bool>(segLengthTextPositionOutside, properties.SegmentLengthDimensionTextPosition == BendingDetailDimensionTextPosition.Outside);

            // OrthogonaAndOverallDimsEnabled_Field
            var orthogonaAndOverallDimsEnabled_Field = latestSchema.GetField(OrthogonaAndOverallDimsEnabled_Field);
            // Orthogonal and overall dimensions flag, stored as is.
            ent.Set<bool>(orthogonaAndOverallDimsEnabled_Field,properties.OrthogonalAndOverallDimesionsEnabled);

            // AngularDimTypeId
            var angularDimTypeId = latestSchema.GetField(AngularDimTypeId_Field);
            // Angular dimension type id.
            ent.Set<ElementId>(angularDimTypeId, properties.AngularDimensionTypeId);

            // AngularDimEnabled
            var angularDimEnabled = latestSchema.GetField(AngularDimEnabled_Field);
            // Angular dimensions master flag.
            ent.Set<bool>(angularDimEnabled, properties.AngularDimensionsEnabled);

            // AngularDimHide90degreeDims
            var angularDimHide90degreeDims = latestSchema.GetField(AngularDimHide90degreeDims_Field);
            // Hide90DegreesAngularDimensions gives true; ShowAll gives false.
            ent.Set<bool>(angularDimHide90degreeDims, properties.AngularDimensionsDisplayOption == BendingDetailAngularDimensionsDisplayOptions.Hide90DegreesAngularDimensions);

            // AngularDimShowHooksDims
            var angularDimShowHooksDims = latestSchema.GetField(AngularDimShowHooksDims_Field);
            // Angular dimensions on hooks.
            ent.Set<bool>(angularDimShowHooksDims, properties.AngularDimensionsForHooksEnabled);

            // AngularDimShowCranksDims
            var angularDimShowCranksDims = latestSchema.GetField(AngularDimShowCranksDims_Field);
            // Angular dimensions on cranks.
            ent.Set<bool>(angularDimShowCranksDims, properties.AngularDimensionsForCranksEnabled);

            // AngularDimOffset
            var angularDimOffset = latestSchema.GetField(AngularDimOffset_Field);
            // Angular offset stored as a length in feet, like the segment offset.
            ent.Set<double>(angularDimOffset, properties.AngularDimensionsOffset, UnitTypeId.Feet);

            // AngularDimMeasureInside
            var angularDimMeasureInside = latestSchema.GetField(AngularDimMeasureInside_Field);
            // MeasureInside gives true; MeasureOutside gives false.
            ent.Set<bool>(angularDimMeasureInside, properties.AngularDimensionsMeasurementOptions == BendingDetailAngularDimensionsMeasurementOptions.MeasureInside);

            // AngularTextPositionOutside
            var angularTextPositionOutside = latestSchema.GetField(AngularTextPositionOutside_Field);
            // Outside gives true for the angular text position.
            ent.Set<bool>(angularTextPositionOutside, properties.AngularDimensionTextPosition == BendingDetailDimensionTextPosition.Outside);

            // RadialDimTypeId
            var radialDimTypeId = latestSchema.GetField(RadialDimTypeId_Field);
            // Radial dimension type id.
            ent.Set<ElementId>(radialDimTypeId, properties.RadialDimensionTypeId);

            //RadialDimEnabled
            var radialDimEnabled = latestSchema.GetField(RadialDimEnabled_Field);
            // Radial gives true; Diameter or any other type is stored as false and read back as
            // Diameter.
            ent.Set<bool>(radialDimEnabled, properties.BendDiameterDimensionType == BendingDetailBendDiameterDimensionType.Radial);

            // DiameterDimTypeId
            var diameterDimTypeId = latestSchema.GetField(DiameterDimTypeId_Field);
            // Diameter dimension type id.
            ent.Set<ElementId>(diameterDimTypeId, properties.DiameterDimensionTypeId);

            // ShowBendingDiameterDimForHooks
            var showBendingDiameterDimForHooks = latestSchema.GetField(ShowBendingDiameterDimForHooks_Field);
            // Hooks flag for bend diameter dimensions.
            ent.Set<bool>(showBendingDiameterDimForHooks, properties.BendDiameterDimensionsForHooksEnabled);

            // BendingDiameterDimEnabled
            var bendingDiameterDimEnabled = latestSchema.GetField(BendingDiameterDimEnabled_Field);
            // Master bend diameter dimensions flag.
            ent.Set<bool>(bendingDiameterDimEnabled, properties.BendDiameterDimensionsEnabled);

            // ShowBendingDiameterDimForFillets
            var showBendingDiameterDimForFillets = latestSchema.GetField(ShowBendingDiameterDimForFillets_Field);
            // Fillets flag, taken from BendDiameterDimensionsForSegmentsEnabled.
            ent.Set<bool>(showBendingDiameterDimForFillets, properties.BendDiameterDimensionsForSegmentsEnabled);

            // Attaching the entity replaces any entity of the same schema already on the schedule;
            // this changes the document, so it has to run inside an open transaction.
            schedule.SetEntity(ent);
        }

        /// <summary>
        /// Helper method to retrieve reference to a ExtensibleStorage schema and ExtensibleStorage entity that contains the bending detail properties of the schedule
        /// </summary>
        /// <param name="schedule">The input schedule</param>
        /// <param name="schema"></param>  
        /// <param name="entity"></param>  
        static void GetSchemaAndEntity(ViewSchedule schedule, out Schema schema, out Entity entity)
        {
            // Loops over every recognised GUID so data stored under an older schema can still be
            // found once more GUIDs are listed.
            for (int i = 0; i < _storageSchema_ALL_GUIDS.Length; i++)
            {
                // A schema that is not loaded in the session gives null and the loop moves on to
                // the next GUID.
                schema = GetSpecificSchema(_storageSchema_ALL_GUIDS[i]);

                if (schema != null)
                {
                    // The schedule may hold no data for this schema, in which case the entity that
                    // comes back is not valid and the search continues.
                    entity = schedule.GetEntity(schema);

                    // Returns as soon as a valid entity is found, with schema and entity both set.
                    if (entity != null && entity.IsValid())
                        return;
                }
            }

            // Both out parameters must be assigned on every path; when nothing is found they are
            // both null, which the caller checks.
            schema = null;
            entity = null;
        }

        /// <summary>
        /// Gets the version number from the schema name by removing a known prefix and parsing what
        /// is left.
        /// </summary>
        static int GetSchemaVersion(Schema schema)
        {
            string result = schema.SchemaName;
            // For the current naming, e.g. "BendingDetailScheduleProperties_1", removing the
            // prefix length from the start leaves "1".
            if (result.Contains(_schemaNamePrefix))
            {
                result = result.Remove(0, _schemaNamePrefix.Count());
            }
            else
            {
                // Names without the current prefix are assumed to start with this other prefix,
                // and that many characters are removed from the start.
                string remnant = "BendingDetailScheduleSetings_";
                result = result.Remove(0, remnant.Count());
            }
            // Convert.ToInt32 throws a FormatException if the remainder is not a whole number.
            int v = Convert.ToInt32(result);
            return v;
        }

        /// <summary>
        /// Gets the latest schema
        /// </summary>
        /// <returns>The latest schema</returns>
        static Schema GetLatestSchema()
        {
            // Looks only at schemas already loaded in the session; returns null until CreateSchema
            // has run or a document carrying the schema has been loaded.
            Schema schema = Schema.ListSchemas().FirstOrDefault(temp => temp.GUID == _storageSchema_VER_Latest);
            return schema;
        }

        /// <summary>
        /// Gets the schema by guid
        /// </summary>
        /// <returns>The specific schema</returns>
        static Schema GetSpecificSchema(Guid schemaGuid)
        {
            // Same registry search as GetLatestSchema, but for any GUID in the recognised list.
            Schema schema = Schema.ListSchemas().FirstOrDefault(temp => temp.GUID == schemaGuid);
            return schema;
        }

        /// <summary>
        /// Creates the schema and fields in the document
        /// </summary>
        /// <param name="doc">The host document</param>
        static void CreateSchema(Document doc)
        {
            // The schema is identified by the latest GUID; its name, access levels, vendor and
            // fields set up below have to match whatever layout is already stored under that GUID.
            SchemaBuilder schemaBuilder = new SchemaBuilder(_storageSchema_VER_Latest);

            // Read Access Level
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);

            // Write Access Level
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);

            // Vendor ID 
            schemaBuilder.SetVendorId("ADSK");

            // Schema Name - Allow for a number to be appended to the end of the name.
            schemaBuilder.SetSchemaName(getSchemaName());

            // Field Creation
            schemaBuilder.AddSimpleField(LineStyleId_Field, typeof(ElementId))?.SetDocumentation("The id of the line style that is used to draw the bending details. The field type is ElementId");
            // Field order here does not affect reading or writing, since every access goes through
            // GetField with a name.
            schemaBuilder.AddSimpleField(RepresentationByInstance_Field, typeof(bool))?.SetDocumentation("Identifies the representation of the bending detail. True for by Rebar Instance representation, false for by Rebar Shape representation. The field type is bool");
            // Documents the integer codes of the segment representation enum that
            // storeBendingDetailsProperties writes.
            schemaBuilder.AddSimpleField(RepresentationStandardUnfoldOffset_Field, typeof(int))?.SetDocumentation("Identifies the segment representation 0 - Standard, 1 - Unfold, 2 - offset. The field type is int");
            // Each bool's documented meaning matches the enum mapping in the read and write
            // methods.
            schemaBuilder.AddSimpleField(Representation3DBarsAsIsometric_Field, typeof(bool))?.SetDocumentation("Identifies the how bending detail represent 3d bars. True for isometriv view, false for plan view. The field type is bool");
            // True means the multiple-values indicator, false the min...max labels.
            schemaBuilder.AddSimpleField(VaryingRebarDimension_Field, typeof(bool))?.SetDocumentation("Identifies the how bending detail represent varying rebar dimensions.True for multiple values indication, false for calculate min...max. The field type is bool");

            // Element id fields hold references to dimension or line style types in the same
            // document.
            schemaBuilder.AddSimpleField(SegmentLengthDimensionTypeId_Field, typeof(ElementId))?.SetDocumentation("The id of the dimension style that is used to obtain properties for a text. The field type is ElementId");
            schemaBuilder.AddSimpleField(SegLengthDimEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables the segment length dimensions. The field type is bool");
            schemaBuilder.AddSimpleField(SegLengthDimForHooksEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables the segment length dimensions for hooks. The field type is bool");
            // The length spec on this double field is what lets the reader and writer pass
            // UnitTypeId.Feet to Get and Set.
            schemaBuilder.AddSimpleField(SegLengthDimOffset_Field, typeof(double))?.SetDocumentation("The distance between bar centerline and dimension line. The filed type is double").SetSpec(SpecTypeId.Length);
            schemaBuilder.AddSimpleField(SegLengthAsDims_Field, typeof(bool))?.SetDocumentation("Identifies if the segment length dimensions are shown as dimensions or texts. The field type is bool");
            schemaBuilder.AddSimpleField(SegLengthForArcsAsDims_Field, typeof(bool))?.SetDocumentation("Identifies if the segment length dimensions for arcs are shown as dimensions or texts. The field type is bool");
            schemaBuilder.AddSimpleField(SegLengthTextPositionOutside_Field, typeof(bool))?.SetDocumentation("Identifies if the text position is outiside of dimesnion line or default as dimension creates it. The field type is bool");

            schemaBuilder.AddSimpleField(OrthogonaAndOverallDimsEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables the orthogonal and overall segment dimensions. The field type is bool");

            schemaBuilder.AddSimpleField(AngularDimTypeId_Field, typeof(ElementId))?.SetDocumentation("The id of the angular dimension style. The field type is ElementId");
            schemaBuilder.AddSimpleField(AngularDimEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables angular dimensions for bending details in schedule. The field type is bool");
            schemaBuilder.AddSimpleField(AngularDimHide90degreeDims_Field, typeof(bool))?.SetDocumentation("Disables angular dimensions for 90 degrees angles. The field type is bool");
            schemaBuilder.AddSimpleField(AngularDimShowHooksDims_Field, typeof(bool))?.SetDocumentation("Enables/Disables angular dimensions to be placed on hooks. The field type is bool");
            schemaBuilder.AddSimpleField(AngularDimShowCranksDims_Field, typeof(bool))?.SetDocumentation("Enables/Disables angular dimensions to be placed on cranks. The field type is bool");
            // The angular offset also gets the length spec, for the same reason as the segment
            // offset.
            schemaBuilder.AddSimpleField(AngularDimOffset_Field, typeof(double))?.SetDocumentation("The angular dimension arc radius. The field type is double").SetSpec(SpecTypeId.Length);
            schemaBuilder.AddSimpleField(AngularDimMeasureInside_Field, typeof(bool))?.SetDocumentation("Angular dimensions measurement options. True - inside, False - outside. The field type is bool");
            schemaBuilder.AddSimpleField(AngularTextPositionOutside_Field, typeof(bool))?.SetDocumentation("Identifies if the text position is outiside of dimesnion line or default as dimension creates it. The field type is bool");

            schemaBuilder.AddSimpleField(RadialDimTypeId_Field, typeof(ElementId))?.SetDocumentation("The id of the radial dimension style. The field type is ElementId");
            // A false value means diameter dimensions, which is how the reader turns this bool
            // back into an enum.
            schemaBuilder.AddSimpleField(RadialDimEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables radial dimensions for bending details in schedule. If radial dimensions are disabled, implicitly diameter dimensions are enabled. The field type is bool");

            schemaBuilder.AddSimpleField(DiameterDimTypeId_Field, typeof(ElementId))?.SetDocumentation("The id of the diameter dimension style. The field type is ElementId");

            schemaBuilder.AddSimpleField(ShowBendingDiameterDimForHooks_Field, typeof(bool))?.SetDocumentation("Enables/Disables diameter or radial dimensions to be placed on hooks. The field type is bool");
            schemaBuilder.AddSimpleField(ShowBendingDiameterDimForFillets_Field, typeof(bool))?.SetDocumentation("Enables/Disables diameter or radial dimensions to be placed on fillets. The field type is bool");
            // The master bend diameter flag is declared last but is still found by name when
            // reading and writing.
            schemaBuilder.AddSimpleField(BendingDiameterDimEnabled_Field, typeof(bool))?.SetDocumentation("Enables/Disables diameter or radial dimensions for bending details in schedule. The field type is bool");

            //Schema Documentation Description
            schemaBuilder.SetDocumentation("This is the schema for the Bending Details custom field.");

            //Finish Creating Schema
            schemaBuilder.Finish();
        }

        /// <summary>
        /// Builds the schema name from the prefix and the version, giving
        /// "BendingDetailScheduleProperties_1" while _Version is 1.
        /// </summary>
        static string getSchemaName()
        {
            string v = _schemaNamePrefix + _Version.ToString();
            return v;
        }    
    }
}
