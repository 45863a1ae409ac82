/*
 * These tests exercise the bending detail custom schedule field server through a fresh model and
 * schedule per test. Each test adds the field, initializes its custom data, and then either reads
 * the field definition, round-trips and validates the stored properties, lists the field's
 * necessary data, or computes the value of one row of schedule items. The row value is the field
 * name when every item in the row is a like rebar. Unlike bars give CannotCompute, and rows of
 * non-rebar or linked elements give DoNothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace BendingDetails.Tests
{
    public class ScheduleFieldTests
    {
        /// <summary>
        /// An empty properties type that is not BendingDetailCustomFieldProperties, so validation
        /// is fed an object of the wrong kind.
        /// </summary>
        class OtherProperties : ICustomFieldProperties { }

        /// <summary>
        /// The field must be initialized before GetCustomFieldProperties is called, because the
        /// tests read the defaults that initialization stores. A new Model per call keeps stored
        /// properties from one test out of another.
        /// </summary>
        static (Model, ScheduleField) ScheduleWithField()
        {
            var model = new Model();
            var schedule = new ViewSchedule(model.Doc);
            ScheduleField field = schedule.AddField("Bending Detail", Host.FieldServerId);
            model.Host.FieldServer.InitializeCustomFieldData(field);
            return (model, field);
        }

        /// <summary>
        /// The server returns one value per row passed in, so giving it a single row with a 60 by
        /// 20 mm cell lets Single() pick out that row's value.
        /// </summary>
        static CustomFieldValue Value(Model model, ScheduleField field, params ScheduleItem[] items) =>
            model.Host.FieldServer.GetCustomFieldValue(new[] { new CustomFieldOneRowData(items, Model.Mm(60), Model.Mm(20)) }, field).Single();

        static ScheduleItem Item(Element element) => new ScheduleItem(element.Id);

        [Fact]
        public void FieldDefinitionAndStoredPropertiesRoundTrip()
        {
            var (model, field) = ScheduleWithField();
            ICustomFieldServer server = model.Host.FieldServer;
            CustomFieldInformation info = server.GetCustomFieldInformation();
            // Comparing a tuple checks the name, the string storage type and the sheet graphics
            // flag in one assertion.
            Assert.Equal(("Bending Detail", StorageType.String, true), (info.FieldName, info.StorageType, info.HasCustomGraphicRepresentationOnSheet));
            Assert.Equal(new ElementId(BuiltInCategory.OST_Rebar), info.GetApplicableCategories().Single());
            Assert.Equal("ADSK", server.GetVendorId());
            Assert.False(string.IsNullOrEmpty(server.GetName()) || string.IsNullOrEmpty(server.GetDescription()));

            // the defaults name the document's dimension types and line style
            var props = (BendingDetailCustomFieldProperties)server.GetCustomFieldProperties(field);
            // The expected order is linear, angular, radial, diameter, and it must match the order
            // of the property list exactly.
            Assert.Equal(new[] { model.Linear.Id, model.Angular.Id, model.Radial.Id, model.Diameter.Id },
                new[] { props.SegmentLengthDimensionTypeId, props.AngularDimensionTypeId, props.RadialDimensionTypeId, props.DiameterDimensionTypeId });
            // An empty message means the default properties pass validation.
            Assert.Equal("", server.ValidateCustomFieldProperties(props, field));

            // every property, changed from its default, comes back as stored
            var changed = new BendingDetailCustomFieldProperties
            {
                LineStyleId = Category.GetCategory(model.Doc, BuiltInCategory.OST_Lines).Id,
                ParametersDisplayOption = BendingDetailDisplayParametersOptions.ByRebarShape,
                SegmentsRepresentation = BendingDetailSegmentsRepresentation.Offset,
                RepresentaionOf3DShapes = BendingDetailFor3DShapesOptions.AsIsometricView,
                MultipleValuesIndicatorOption = BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMultipleValuesIndicator,
                SegmentLengthDimensionTypeId = new DimensionType(model.Doc, DimensionStyleType.Linear).Id,
                SegmentLengthDimensionsEnabled = false,
                SegmentLengthDimensionsForHooksEnabled = true,
                SegmentLengthDimensionsOffset = Model.Mm(7),
                SegmentLengthsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.All,
                SegmentLengthsForArcsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions,
                SegmentLengthDimensionTextPosition = BendingDetailDimensionTextPosition.Outside,
                OrthogonalAndOverallDimesionsEnabled = true,
                AngularDimensionTypeId = new DimensionType(model.Doc, DimensionStyleType.Angular).Id,
                AngularDimensionsEnabled = true,
                AngularDimensionsDisplayOption = BendingDetailAngularDimensionsDisplayOptions.ShowAll,
                AngularDimensionsForHooksEnabled = true,
                AngularDimensionsForCranksEnabled = true,
                AngularDimensionsOffset = Model.Mm(9),
                AngularDimensionsMeasurementOptions = BendingDetailAngularDimensionsMeasurementOptions.MeasureOutside,
                AngularDimensionTextPosition = BendingDetailDimensionTextPosition.Outside,
                RadialDimensionTypeId = new DimensionType(model.Doc, DimensionStyleType.Radial).Id,
                BendDiameterDimensionType = BendingDetailBendDiameterDimensionType.Radial,
                DiameterDimensionTypeId = new DimensionType(model.Doc, DimensionStyleType.Diameter).Id,
                BendDiameterDimensionsEnabled = true,
                BendDiameterDimensionsForHooksEnabled = true,
                BendDiameterDimensionsForSegmentsEnabled = true,
            };
            // Stores the changed set and then reads it back through the server, so the check
            // covers what was actually kept and not just the object in hand.
            server.SetCustomFieldProperties(changed, field);
            var read = (BendingDetailCustomFieldProperties)server.GetCustomFieldProperties(field);
            // Reflection reaches every public property. A property added to the class but left out
            // of the initializer keeps its default, so the NotEqual assertion fails for it.
            foreach (var property in typeof(BendingDetailCustomFieldProperties).GetProperties())
            {
                // Each changed value must differ from the default; otherwise a property the server
                // ignores would still seem to round-trip.
                Assert.NotEqual(property.GetValue(props), property.GetValue(changed));
                Assert.Equal(property.GetValue(changed), property.GetValue(read));
            }
        }

        [Fact]
        public void ValidationNamesTheWrongTypeOrAMissingDimensionTypeOrLineStyle()
        {
            var (model, field) = ScheduleWithField();
            ICustomFieldServer server = model.Host.FieldServer;
            // The message for a properties object of the wrong type must name the expected type.
            Assert.Contains("BendingDetailCustomFieldProperties", server.ValidateCustomFieldProperties(new OtherProperties(), field));

            var props = (BendingDetailCustomFieldProperties)server.GetCustomFieldProperties(field);
            // A linear dimension type in the angular slot must produce a message that mentions
            // "angular".
            props.AngularDimensionTypeId = model.Linear.Id;
            Assert.Contains("angular", server.ValidateCustomFieldProperties(props, field));

            // Reading fresh defaults again means the bad angular id from the previous step cannot
            // be what fails this check.
            props = (BendingDetailCustomFieldProperties)server.GetCustomFieldProperties(field);
            // A dimension type id where a line style is expected must produce a message that names
            // the line style.
            props.LineStyleId = model.Linear.Id;
            Assert.Contains("line style", server.ValidateCustomFieldProperties(props, field));
        }

        [Fact]
        public void NecessaryDataListsTheDimensionTypesLineStyleAndTheShapesSpecTypes()
        {
            var (model, field) = ScheduleWithField();
            // Adds a shape whose arc is constrained by a Length parameter. The third expected spec
            // type, Length, matches this parameter's spec.
            var radius = new ParameterElement(model.Doc, "R", SpecTypeId.Length);
            var arc = new RebarShapeDefinitionByArc(RebarShapeDefinitionByArcType.Arc);
            arc.Constraints.Add(new RebarShapeConstraintRadius(radius.Id));
            new RebarShape(model.Doc, arc);

            CustomFieldNecessaryData data = model.Host.FieldServer.GetCustomFieldNecessaryData(field);
            var props = (BendingDetailCustomFieldProperties)model.Host.FieldServer.GetCustomFieldProperties(field);
            // The element type ids are compared as an ordered sequence, in the same order as the
            // defaults in the first test.
            Assert.Equal(new[] { model.Linear.Id, model.Angular.Id, model.Radial.Id, model.Diameter.Id }, data.GetNecessaryElementTypeIds());
            Assert.Equal(new[] { props.LineStyleId }, data.GetNecessaryCategoryIds());
            // Order matters here as well: reinforcement length, then angle, then the shape
            // parameter's length spec.
            Assert.Equal(new[] { SpecTypeId.ReinforcementLength, SpecTypeId.Angle, SpecTypeId.Length }, data.GetNecessarySpecTypeIds());
        }

        [Fact]
        public void RowValueIsTheFieldNameForLikeBarsOnly()
        {
            var (model, field) = ScheduleWithField();
            Rebar bar = model.Bar(1500, 600);
            // Two L bars with different segment lengths (1500/600 and 1200/300) still count as
            // like bars, so the value computes.
            Assert.Equal(CustomFieldValueComputaionResult.Succeeds, Value(model, field, Item(bar), Item(model.Bar(1200, 300))).ValueComputationResult);
            // A row of one bar gets the field's own name as its string value.
            Assert.Equal("Bending Detail", Value(model, field, Item(bar)).StringFieldValue);

            // another shape
            RebarShape straight = model.Shape("straight", (new UV(1, 0), model.A));
            // A one-segment straight shape next to the L bar makes the row unlike, so it cannot be
            // computed.
            Assert.Equal(CustomFieldValueComputaionResult.CannotCompute, Value(model, field, Item(bar), Item(model.Bar(shape: straight))).ValueComputationResult);

            // other hooks, other termination rotations
            var hook90 = new RebarHookType(model.Doc, Math.PI / 2, 12);
            var hook135 = new RebarHookType(model.Doc, 3 * Math.PI / 4, 12);
            // All three bars share one shape. They differ only in the hook type at end 0, or in
            // the termination rotation at that end: π/2 on rotated, which has the same hook as
            // hooked.
            Rebar hooked = model.Bar(), otherHook = model.Bar(), rotated = model.Bar();
            hooked.HookTypeIds[0] = rotated.HookTypeIds[0] = hook90.Id;
            otherHook.HookTypeIds[0] = hook135.Id;
            rotated.TerminationRotationAngles[0] = Math.PI / 2;
            // A different hook type or a different termination rotation on an otherwise equal bar
            // makes the row CannotCompute.
            Assert.Equal(CustomFieldValueComputaionResult.CannotCompute, Value(model, field, Item(hooked), Item(otherHook)).ValueComputationResult);
            Assert.Equal(CustomFieldValueComputaionResult.CannotCompute, Value(model, field, Item(hooked), Item(rotated)).ValueComputationResult);

            // when the shape defines hooks and end treatments, the same shape is enough
            var settings = ReinforcementSettings.GetReinforcementSettings(model.Doc);
            // With both settings on, the hook difference stops mattering, and the same
            // hooked/otherHook pair now succeeds.
            settings.RebarShapeDefinesHooks = settings.RebarShapeDefinesEndTreatments = true;
            Assert.Equal(CustomFieldValueComputaionResult.Succeeds, Value(model, field, Item(hooked), Item(otherHook)).ValueComputationResult);
        }

        [Fact]
        public void RowsThatAreNotRebarOrAreLinkedDoNothing()
        {
            var (model, field) = ScheduleWithField();
            // An element that is not rebar gives DoNothing rather than a failure.
            Assert.Equal(CustomFieldValueComputaionResult.DoNothing, Value(model, field, Item(new Element(model.Doc))).ValueComputationResult);

            Document linked = model.Host.Application.NewProjectDocument();
            var link = new RevitLinkInstance(model.Doc, linked);
            var linkedBar = new Rebar(linked, new RebarBarType(linked), model.LShape, Transform.Identity);
            // A bar seen through a loaded link instance gives DoNothing, just like a non-rebar
            // row.
            Assert.Equal(CustomFieldValueComputaionResult.DoNothing, Value(model, field, new ScheduleItem(linkedBar.Id, -1, link.Id)).ValueComputationResult);

            // a row of bars in a link that is not loaded cannot be computed
            var unloaded = new RevitLinkInstance(model.Doc, null);
            // A link instance built with no document stands for an unloaded link. A row through it
            // gives CannotCompute, which is not the DoNothing of the loaded link.
            Assert.Equal(CustomFieldValueComputaionResult.CannotCompute, Value(model, field, new ScheduleItem(linkedBar.Id, -1, unloaded.Id), new ScheduleItem(linkedBar.Id, -1, unloaded.Id)).ValueComputationResult);
        }
    }
}
