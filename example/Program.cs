// Does Revit's part for the BendingDetails add-in: loads it from its manifest, starts it, builds a small model
// (a bar of two segments), asks the registered servers for the schedule field and a bending detail, commits a change so the
// updaters run, closes the document and shuts the add-in down. Usage: BendingDetailsExample.exe [segment A in mm] [segment B in mm]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

/// <summary>
/// Plays the host's part end to end in one Main: it reads BendingDetails.addin from the
/// executable's folder, loads the assembly it names, calls OnStartup and lists the external servers
/// and updaters registered by then. It then builds a document holding an L-shaped bar. It asks the
/// first registered custom field server for a schedule cell, and the first registered geometry
/// augmentation server for a bending detail's geometry, printing both through Print. Next it moves
/// one movable annotation, changes segment B and commits, so matching updaters run before their
/// effects are printed. Finally it closes the document and calls OnShutdown. The steps must run in
/// this order, since each uses elements and servers made by the ones before it.
/// </summary>
static class Program
{
    /// <summary>
    /// Converts millimetres to feet, the unit the document's lengths are given in here, at 304.8 mm
    /// per foot; for example, the default A of 1500 mm becomes about 4.921 ft.
    /// </summary>
    static double Mm(double mm) => mm / 304.8;

    static int Main(string[] args)
    {
        // Lengths come from the first two arguments, read with the invariant culture so a dot is
        // the decimal separator whatever the machine's locale. Text that is not a number throws
        // FormatException, and missing arguments fall back to 1500 and 600 mm.
        double a = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 1500;
        double b = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 600;

        // 1. Read the manifest, load the assembly it names and create the application class, as Revit does.
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        // Only the first AddIn element under the manifest's root is used. If it, or its Assembly,
        // FullClassName or AddInId child, is absent, Element returns null and reading Value
        // throws.
        XElement addIn = XDocument.Load(Path.Combine(folder, "BendingDetails.addin")).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
        var application = (IExternalDBApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
        // The add-in id from the manifest is made the active one before OnStartup. The same
        // ControlledApplication later creates and closes the document and is passed to OnShutdown.
        var controlled = new ControlledApplication { ActiveAddInId = new AddInId(new Guid(addIn.Element("AddInId").Value)) };
        Console.WriteLine($"OnStartup: {application.OnStartup(controlled)}");
        foreach (ExternalService service in ExternalServiceRegistry.GetServices())
            foreach (Guid id in service.GetRegisteredServerIds())
                Console.WriteLine($"  {service.Name}: {service.GetServer(id).GetName()} ({id})");
        // Each trigger's filter is cast to ElementCategoryFilter and its category id back to
        // BuiltInCategory, so this listing expects category filters; a trigger with another kind
        // of filter throws InvalidCastException here.
        foreach (IUpdater updater in UpdaterRegistry.GetRegisteredUpdaters())
            Console.WriteLine($"  updater {updater.GetUpdaterName()}: " +
                string.Join(", ", UpdaterRegistry.GetTriggers(updater.GetUpdaterId()).Select(t => $"{(BuiltInCategory)((ElementCategoryFilter)t.Key).CategoryId.Value}/{t.Value}")));

        // 2. A document with a bar of two segments A and B.
        Document doc = controlled.NewProjectDocument();
        // Dimension types of all four styles are added to the document. Only the linear one is
        // kept in a variable, to become the segment length dimension type of the detail type
        // below.
        var linear = new DimensionType(doc, DimensionStyleType.Linear) { Name = "Linear" };
        new DimensionType(doc, DimensionStyleType.Angular) { Name = "Angular" };
        new DimensionType(doc, DimensionStyleType.Radial) { Name = "Radial" };
        new DimensionType(doc, DimensionStyleType.Diameter) { Name = "Diameter" };
        var paramA = new ParameterElement(doc, "A", SpecTypeId.ReinforcementLength);
        var paramB = new ParameterElement(doc, "B", SpecTypeId.ReinforcementLength);
        // Segment A runs along U and segment B along V, so the shape is an L. Each segment's
        // length is bound to its parameter by a segment length constraint, and the bar's values
        // for A and B are then set in feet.
        var segmentA = new RebarShapeSegment(new UV(1, 0));
        segmentA.Constraints.Add(new RebarShapeConstraintSegmentLength(paramA.Id));
        var segmentB = new RebarShapeSegment(new UV(0, 1));
        segmentB.Constraints.Add(new RebarShapeConstraintSegmentLength(paramB.Id));
        var shape = new RebarShape(doc, new RebarShapeDefinitionBySegments(new[] { segmentA, segmentB })) { Name = "L" };
        var barType = new RebarBarType(doc) { Name = "16 mm" };
        var rebar = new Rebar(doc, barType, shape, Transform.Identity);
        rebar.SetParameterValue(paramA.Id, Mm(a));
        rebar.SetParameterValue(paramB.Id, Mm(b));
        Console.WriteLine($"Rebar {rebar.Id}: shape {shape.Name}, A = {a} mm, B = {b} mm");

        // 3. A schedule with the Bending Detail field: the registered server gives the row's value and drawing.
        var fieldServer = (ICustomFieldServer)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CustomFieldService)
            .GetRegisteredServerIds().Select(id => ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CustomFieldService).GetServer(id)).First();
        // The field server is the first one registered for the custom field service, and First
        // throws InvalidOperationException if there is none. The field is added under the name the
        // server reports and tied to its server id; the server then initializes it before any
        // value is asked for.
        var schedule = new ViewSchedule(doc) { Name = "Rebar Schedule" };
        ScheduleField field = schedule.AddField(fieldServer.GetCustomFieldInformation().FieldName, fieldServer.GetServerId());
        fieldServer.InitializeCustomFieldData(field);
        // One row holding just the bar; the two lengths, 60 and 20 mm, are passed in feet (about
        // 0.197 and 0.066). The value and graphics calls each take a list of rows, and the first
        // result is taken for this single row.
        var row = new CustomFieldOneRowData(new List<ScheduleItem> { new ScheduleItem(rebar.Id) }, Mm(60), Mm(20));
        CustomFieldValue value = fieldServer.GetCustomFieldValue(new[] { row }, field)[0];
        Console.WriteLine($"Schedule field \"{field.ColumnHeading}\": {value.ValueComputationResult} \"{value.StringFieldValue}\"");
        CustomFieldGraphics graphics = fieldServer.GetCustomFieldGraphics(new[] { row }, field)[0];
        Console.WriteLine($"Schedule cell graphics (varies: {graphics.Varies}):");
        foreach (GeometryObject g in graphics.GetComputedGraphics()) Print(g, "  ");

        // 4. A plan view with a realistic bending detail of the bar: the registered augmentation server gives its geometry.
        var view = new ViewPlan(doc) { Name = "Plan", Scale = 50 };
        // The realistic detail type dimensions segment lengths with the linear dimension type,
        // offset by 3 mm (about 0.0098 ft).
        var detailType = new RebarBendingDetailType(doc)
        {
            Name = "Realistic", DisplayMode = BendingDetailDisplayMode.Realistic, SegmentLengthDimensionTypeId = linear.Id,
            SegmentLengthDimensionsEnabled = true, SegmentLengthDimensionsOffset = Mm(3),
        };
        // The tag refers to bar 0 of the rebar, is placed 3000 mm (about 9.84 ft) along X and
        // takes the realistic detail type through TypeId.
        var tag = new IndependentTag(doc, view, new[] { new Reference(rebar, 0) }, new XYZ(Mm(3000), 0, 0)) { TypeId = detailType.Id };
        var augmentationServer = (IGeometryAugmentationServer)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.GeometryAugmentationService)
            .GetServer(ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.GeometryAugmentationService).GetRegisteredServerIds().First());
        // The augmentation server returns the detail's geometry grouped by external geometry id,
        // and each id is printed before its objects.
        ExternallyTaggedNonBReps geometry = augmentationServer.AugmentGeometry(doc, view.Id, tag.Id);
        Console.WriteLine($"Bending detail {tag.Id} geometry:");
        foreach (ExternalGeometryId id in geometry.GetExternalGeometryIds())
            foreach (GeometryObject g in geometry.GetGeometry(id)) Print(g, $"  [{id}] ");

        // 5. The user drags an annotation of the bending detail (5 mm on paper, along the way it may move), then changes the
        //    bar's segment B; committing the change runs the updaters.
        ExternalGeometryId dragged = geometry.GetExternalGeometryIds().First(augmentationServer.GetMovableReferences(doc, tag.Id).Contains);
        // The dragged annotation is the first geometry id the server also lists as movable, and
        // First throws if none is. The server then fills moveSettings with the constraints on that
        // annotation's movement.
        var moveSettings = new MoveConstraintSettings();
        augmentationServer.GetMoveConstraints(doc, view.Id, tag.Id, dragged, moveSettings);
        // Five mm on paper at scale 50 is 250 mm in the model, about 0.820 ft. The drag follows
        // the constraint's line direction when one is given, otherwise the view's up direction.
        XYZ drag = (moveSettings.LineDirection ?? view.UpDirection) * Mm(5 * view.Scale);
        Transform detailCs = BendingDetailInternals.GetAugmentedGeometryCoordinateSystem(tag, augmentationServer.GetServerId()); // drags are kept in it
        // The stored transform is expressed in the detail's coordinate system, so the model-space
        // translation is first brought into it by the inverse of that system.
        BendingDetailInternals.SetAugmentedGeometryTransform(tag, augmentationServer.GetServerId(), dragged, detailCs.Inverse * Transform.CreateTranslation(drag));
        // The label offset is read before the change so it can be compared with the one after the
        // commit.
        XYZ labelOffset = tag.GetTagHeadRelativeOffset();
        // Segment B grows by 100 mm, for example from 600 to 700 mm.
        rebar.SetParameterValue(paramB.Id, Mm(b + 100));
        // Committing the bar's geometry change runs the updaters whose triggers match it; their
        // effects on the drag, the label and the detail are read below.
        doc.CommitChanges(new[] { new KeyValuePair<ElementId, ChangeType>(rebar.Id, Element.GetChangeTypeGeometry()) });
        // Multiplying by detailCs undoes the change of frame made when the drag was stored, so an
        // unchanged stored transform gives the drag back as its origin; a zero origin is reported
        // as a reset.
        XYZ storedDrag = (detailCs * BendingDetailInternals.GetAugmentedGeometryTransform(tag, augmentationServer.GetServerId(), dragged)).Origin;
        Console.WriteLine($"Annotation [{dragged}] dragged by {drag}; committed B = {b + 100} mm. The updaters:");
        Console.WriteLine($"  geometry updater: the drag {(storedDrag.IsZeroLength() ? "was reset (the segment count changed)" : $"is kept, {storedDrag} (same segment count)")}; " +
            $"tag label offset {labelOffset} -> {tag.GetTagHeadRelativeOffset()}{(tag.HasDefaultTagPosition() ? " (its default place above the bar)" : "")}");
        // The detail counts as kept when its id still resolves to an element after the commit. The
        // count covers every failure posted to the document so far.
        Console.WriteLine($"  bending detail updater: the bending detail is {(doc.GetElement(tag.Id) != null ? "kept (its bar can be drawn)" : "deleted")}, failures posted: {doc.GetPostedFailures().Count}");

        // 6. Close the document and shut the add-in down.
        controlled.CloseDocument(doc);
        // The count of updaters still registered is read after OnShutdown has run.
        Console.WriteLine($"OnShutdown: {application.OnShutdown(controlled)}; updaters left: {UpdaterRegistry.GetRegisteredUpdaters().Count}");
        return 0;
    }

    /// <summary>
    /// Prints one geometry object per line with its indent: lines, arcs and text with their points,
    /// and groups (dimensions named by kind) as a header followed by their children two spaces
    /// deeper, recursively. Objects of any other type print nothing.
    /// </summary>
    static void Print(GeometryObject g, string indent)
    {
        switch (g)
        {
            case Line line:
                Console.WriteLine($"{indent}line {line.GetEndPoint(0)} -> {line.GetEndPoint(1)}");
                break;
            case Arc arc:
                Console.WriteLine($"{indent}arc {arc.GetEndPoint(0)} -> {arc.GetEndPoint(1)}, center {arc.Center}, radius {arc.Radius:0.######}");
                break;
            case TextNode text:
                Console.WriteLine($"{indent}text \"{text.Content}\" at {text.Position}");
                break;
            case GraphicsGroup group:
                Console.WriteLine($"{indent}{(group is DimensionNode d ? d.Kind + " dimension" : "group")}:");
                foreach (GeometryObject child in group.GetGeometryObjects()) Print(child, indent + "  ");
                break;
        }
    }
}
